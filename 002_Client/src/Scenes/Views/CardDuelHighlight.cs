/*
 * Names the highlight kinds, None through Target, available to card duel views.
 */
namespace Client.Scenes.Views
{
    internal enum CardDuelHighlight { None, Hover, Effect, Selected, Available, Attacker, Target }
}
