/*
 * Tracks playback and practice state for the current tutorial chapter. Playback time is kept in
 * seconds and split into beats of 3.75 s. Every mutating method increments Revision, which lets a
 * viewer repaint only after a change.
 */
using System;
using System.Collections.Generic;

namespace Client.Scenes.Views;

public sealed class CardTutorialSession
{
    public const double BeatSeconds = 3.75;
    public int Chapter { get; private set; }
    public double Seconds { get; private set; }
    public bool Playing { get; private set; }
    public bool Practicing { get; private set; }
    public int ExerciseIndex { get; private set; }
    public bool Solved { get; private set; }
    public bool LastAnswerCorrect { get; private set; }
    public string Feedback { get; private set; } = "";
    public int Revision { get; private set; }
    public readonly HashSet<string> Completed = new();
    public CardTutorialLesson Lesson => CardTutorialContent.Lessons[Chapter];
    public double Duration => Lesson.Beats.Length * BeatSeconds;
    /// <summary>
    /// Clamped to the last beat so the end of playback stays in range: with 4 beats, Seconds 15
    /// gives 4, clamped to 3.
    /// </summary>
    public int Beat => Math.Min(Lesson.Beats.Length - 1, (int)(Seconds / BeatSeconds));
    /// <summary>
    /// At the end of a 4-beat lesson this is 15/3.75 - 3 = 1.
    /// </summary>
    public double BeatProgress => Math.Clamp(Seconds / BeatSeconds - Beat, 0, 1);
    /// <summary>
    /// After the final correct answer ExerciseIndex equals the exercise count, so the index is
    /// clamped to keep the last exercise readable.
    /// </summary>
    public CardTutorialExercise Exercise => Lesson.Exercises[Math.Min(ExerciseIndex, Lesson.Exercises.Length - 1)];

    public void Select(int chapter) { Chapter = Math.Clamp(chapter, 0, CardTutorialContent.Lessons.Length - 1); Seconds = 0; Playing = true; Practicing = false; ExerciseIndex = 0; Solved = false; Feedback = ""; LastAnswerCorrect = false; Revision++; }
    /// <summary>
    /// Playing again from the end restarts at 0.
    /// </summary>
    public void TogglePlay() { if (Practicing) { Practicing = false; Feedback = ""; } if (Seconds >= Duration) Seconds = 0; Playing = !Playing; Revision++; }
    public void Replay() { Select(Chapter); Playing = true; Revision++; }
    public void Seek(double seconds) { Playing = false; Practicing = false; Feedback = ""; Seconds = double.IsFinite(seconds) ? Math.Clamp(seconds, 0, Duration) : 0; Revision++; }
    public void Advance(double delta)
    { if (!Playing || !double.IsFinite(delta) || delta < 0) return; Seconds = Math.Min(Duration, Seconds + delta); if (Seconds >= Duration) Playing = false; Revision++; }
    /// <summary>
    /// Seconds is set to Duration so the timeline shows the lesson as played through.
    /// </summary>
    public void Practice() { Playing = false; Practicing = true; ExerciseIndex = 0; Solved = false; Feedback = ""; LastAnswerCorrect = false; Seconds = Duration; Revision++; }
    public bool Answer(int choice)
    {
        // Invalid or late answers return false and leave Revision unchanged.
        if (!Practicing || Solved || choice < 0 || choice >= Exercise.Choices.Length) return false;
        LastAnswerCorrect = choice == Exercise.Correct;
        // Hints is indexed by the chosen choice, so it needs an entry for each choice.
        Feedback = LastAnswerCorrect ? Exercise.Success : Exercise.Hints[choice];
        // Completed is a set, so solving a lesson again adds no duplicate Id.
        if (LastAnswerCorrect) { ExerciseIndex++; if (ExerciseIndex >= Lesson.Exercises.Length) { Solved = true; Completed.Add(Lesson.Id); } }
        Revision++; return LastAnswerCorrect;
    }
}
