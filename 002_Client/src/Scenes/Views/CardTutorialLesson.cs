/*
 * Immutable records for a tutorial lesson and its exercises of prompt, choices and hints.
 * Exercises defaults to null when omitted.
 */
using S = System;
using Library.CardDuel;

namespace Client.Scenes.Views
{
    public sealed record CardTutorialExercise(string Prompt, string[] Choices, int Correct, string Success, string[] Hints);
    public sealed record CardTutorialLesson(string Id, string Title, string Goal, CardTutorialScene Scene, string[] Beats, string Note, CardTutorialExercise[]? Exercises = null);
}
