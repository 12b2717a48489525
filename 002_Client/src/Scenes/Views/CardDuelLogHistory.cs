/*
 * Keeps a capped, readable log of a card duel by comparing each new state snapshot with the one
 * before it. Observe copies the state into an immutable Observation, then compares it with the
 * previous one. It adds entries for life-point changes, changed zones, new graveyard cards, turn
 * changes, declared attacks and the duel's end. ObserveTrap depends on the last observation to
 * match the duel id. Each entry keeps its template and arguments so Render can localize it later,
 * and Revision rises on every change.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Client.Envir;
using Library;
using Library.CardDuel;

namespace Client.Scenes.Views;

internal sealed class CardDuelLogHistory
{
    /// <summary>
    /// When an Add pushes the count past this, the oldest entry is removed, so at most 160 remain.
    /// </summary>
    public const int MaxEntries = 160;

    private readonly List<Entry> _entries = new();
    /// <summary>
    /// Holds instance ids of traps already logged, so a repeated activation report is ignored until
    /// Clear.
    /// </summary>
    private readonly HashSet<int> _activatedTraps = new();
    /// <summary>
    /// Null until the first accepted snapshot or after Clear; while null, the next Observe starts a
    /// fresh log.
    /// </summary>
    private Observation? _previous;

    /// <summary>
    /// Marks an argument that Render should translate, as opposed to a card name inserted
    /// unchanged.
    /// </summary>
    private static Word W(string text)
    {
        return new Word(text);
    }

    internal enum Tone
    {
        Neutral,
        Player,
        Opponent,
        Gain,
        Loss
    }

    public IReadOnlyList<Entry> Entries => _entries.AsReadOnly();
    /// <summary>
    /// Rises on Clear and on every Add, so a view can compare it with the value it last drew.
    /// </summary>
    public int Revision { get; private set; }

    public void Clear()
    {
        _previous = null;
        _entries.Clear();
        _activatedTraps.Clear();
        Revision++;
    }

    private void Add(string text, Tone tone = Tone.Neutral, params object[] values)
    {
        // The formatted text is stored now, while the raw template and values are kept for Render.
        _entries.Add(new Entry(string.Format(text, values), tone, text, values));
        if (_entries.Count > MaxEntries) _entries.RemoveAt(0);
        Revision++;
    }

    internal sealed record Word(string Text)
    {
        public override string ToString()
        {
            return Text;
        }
    }

    internal sealed record Entry(string Text, Tone Colour, string Template, object[] Arguments)
    {
        public string Render()
        {
            // Word arguments are looked up under "log.word." plus their text, falling back to
            // GameText.T of that text; other arguments pass through unchanged.
            return GameText.Format(Template, Arguments.Select(a => a is Word word
                ? GameText.K("log.word." + word.Text, GameText.T(word.Text))
                : a).ToArray());
        }
    }

    private static string SafeName(string name)
    {
        // Strips control characters and trims; an empty result becomes "Card", and a 100-character
        // name becomes its first 80 characters plus "…".
        string value = new((name ?? string.Empty).Where(c => !char.IsControl(c)).ToArray());
        value = value.Trim();
        return value.Length == 0 ? "Card" : value.Length <= 80 ? value : value[..80] + "…";
    }

    /// <summary>
    /// Record equality compares all five fields, which is how Observe detects that a zone changed.
    /// </summary>
    private sealed record Card(bool Present, int Id, string Name, bool Concealed, CardPosition Position)
    {
    }

    /// <summary>
    /// Fields is ordered player monsters, player spell/trap, opponent monsters, opponent
    /// spell/trap; Graves is player then opponent.
    /// </summary>
    private sealed record Observation(
        string Match,
        int Turn,
        bool PlayerTurn,
        bool Ended,
        int PlayerLP,
        int OpponentLP,
        Card[][] Fields,
        Card[][] Graves,
        int PendingAttack)
    {
    }

    private static Card Copy(CardDuelCardView? card)
    {
        bool present = card != null && card.IsPresent;
        // A missing card counts as concealed, so its id, name and position are blanked and all
        // such cards compare equal.
        bool concealed = !present || card.IsHidden || card.FaceDown;
        return new Card(present, concealed ? 0 : card.InstanceId, concealed ? "Face-down card" : SafeName(card.Name), concealed, concealed ? 0 : card.Position);
    }

    private static Card[] Copy(List<CardDuelCardView>? cards)
    {
        return cards?.Select(Copy).ToArray() ?? Array.Empty<Card>();
    }

    public void Observe(CardDuelStateView state)
    {
        if (state == null || string.IsNullOrEmpty(state.MatchId)) return;
        var current = new Observation(
            state.MatchId,
            state.TurnNumber,
            state.PlayerTurn,
            state.IsFinished || state.Phase == CardDuelPhase.Finished,
            state.PlayerLifePoints,
            state.OpponentLifePoints,
            new[]
            {
                Copy(state.PlayerMonsterZones),
                Copy(state.PlayerSpellTrapZones),
                Copy(state.OpponentMonsterZones),
                Copy(state.OpponentSpellTrapZones)
            },
            new[]
            {
                Copy(state.PlayerGraveyard),
                Copy(state.OpponentGraveyard)
            },
            state.HasPendingAttack ? state.PendingAttackId : 0);

        // The first snapshot or a different match id resets the log.
        if (_previous == null || _previous.Match != current.Match)
        {
            Clear();
            Add("Duel started.");
        }
        else
        {
            // A lower turn number, or an unfinished state after a finished one, is dropped without
            // replacing _previous.
            if (current.Turn < _previous.Turn || (_previous.Ended && !current.Ended)) return;
            CompareLP("Player", _previous.PlayerLP, current.PlayerLP);
            CompareLP("Opponent", _previous.OpponentLP, current.OpponentLP);
            for (int side = 0; side < current.Fields.Length; side++)
            {
                bool isPlayer = side < 2;
                string owner = side < 2 ? "Player" : "Opponent";
                Tone tone = isPlayer ? Tone.Player : Tone.Opponent;
                for (int index = 0; index < current.Fields[side].Length; index++)
                {
                    var card = current.Fields[side][index];
                    var old = index < _previous.Fields[side].Length ? _previous.Fields[side][index] : null;
                    // Empty zones and unchanged cards are skipped, so a card leaving a zone adds
                    // no entry.
                    if (!card.Present || card == old) continue;
                    string location = side % 2 == 0 ? "M" : "S";
                    // For example, a visible card in the opponent's second monster zone logs
                    // "Opponent M2: <name> (<position>).".
                    Add("{0} {1}: {2}{3}.", tone, W(owner), location + (index + 1),
                        card.Concealed ? W("face-down card") : (object)card.Name,
                        card.Concealed ? string.Empty : (object)W(side % 2 == 0 ? $" ({card.Position})" : " (face-up)"));
                }
            }

            for (int side = 0; side < 2; side++)
            {
                // Graveyards are compared by sets of visible instance ids rather than by slot, so
                // reordering logs nothing new.
                var oldIds = _previous.Graves[side].Where(c => c.Present && !c.Concealed).Select(c => c.Id).ToHashSet();
                foreach (var card in current.Graves[side])
                    if (card.Present && !card.Concealed && !oldIds.Contains(card.Id))
                        Add("{0} Graveyard: {1}.", side == 0 ? Tone.Player : Tone.Opponent,
                            W(side == 0 ? "Player" : "Opponent"), card.Name);
            }
        }

        // After a reset _previous is null here, so the first snapshot of an unfinished duel also
        // logs its turn.
        if (!current.Ended && (_previous == null || current.Turn != _previous.Turn || current.PlayerTurn != _previous.PlayerTurn))
            Add("Turn {0}: {1}.", Tone.Neutral, current.Turn, W(current.PlayerTurn ? "Player" : "Opponent"));
        // The same pending attack id across several snapshots is logged once.
        if (current.PendingAttack != 0 && current.PendingAttack != _previous?.PendingAttack)
            AddDeclaredAttack(state, current);
        if (current.Ended)
        {
            // The ending is logged only on the first finished snapshot; a winner other than Player
            // gives "Duel lost.".
            if (_previous?.Ended != true)
                Add(state.HasWinner ? state.Winner == CardDuelPlayer.Player ? "Duel won." : "Duel lost." : "Duel ended.", Tone.Neutral);
        }

        _previous = current;
    }

    private void AddDeclaredAttack(CardDuelStateView state, Observation next)
    {
        // The attacker is taken to be the side opposite the defender.
        bool playerIsAttacker = state.PendingAttackDefender == CardDuelPlayer.Opponent;
        string attackerName = playerIsAttacker ? "Player" : "Opponent";
        string defenderName = playerIsAttacker ? "Opponent" : "Player";
        // Index 0 is the player's monster zones and 2 is the opponent's.
        string attacker = VisibleMonsterName(next.Fields[playerIsAttacker ? 0 : 2], state.PendingAttackAttackerInstanceId);
        string target = VisibleMonsterName(next.Fields[playerIsAttacker ? 2 : 0], state.PendingAttackTargetMonsterInstanceId);
        string template = state.PendingAttackIsDirect
            ? "{0}: {1} declares a direct attack on {2}."
            : "{0}: {1} declares an attack on {2}'s {3}.";
        Add(template, playerIsAttacker ? Tone.Player : Tone.Opponent,
            W(attackerName), attacker, W(defenderName), target);
    }

    private static string VisibleMonsterName(Card[] cards, int instanceId)
    {
        // A non-positive id, or a card that is hidden or not found, falls back to "Monster".
        if (instanceId <= 0) return "Monster";
        return cards.FirstOrDefault(c => c.Present && !c.Concealed && c.Id == instanceId)?.Name ?? "Monster";
    }

    private void CompareLP(string side, int previous, int current)
    {
        if (previous == current) return;
        // Widening to long keeps the subtraction from overflowing; 8000 to 7500 gives -500, logged
        // as "Player LP: -500 (7500).", while gains get an explicit "+".
        long delta = (long)current - previous;
        Add("{0} LP: {1}{2} ({3}).", delta > 0 ? Tone.Gain : Tone.Loss,
            W(side), delta > 0 ? "+" : string.Empty, delta, current);
    }

    public void ObserveTrap(CardDuelTrapActivationView activation)
    {
        // A trap is logged only against a live observation of the same match.
        if (_previous == null || _previous.Ended || activation == null || activation.MatchId != _previous.Match) return;
        if (activation.ZoneIndex < 0 || activation.ZoneIndex >= 5) return;
        var card = activation.Card;
        // Only a visible trap with a positive id passes, and HashSet.Add returning false skips
        // repeats.
        if (card == null || !card.IsPresent || card.IsHidden || card.FaceDown ||
            card.CardType != CardType.Trap || card.InstanceId <= 0 ||
            !_activatedTraps.Add(card.InstanceId)) return;
        bool player = activation.Controller == CardDuelPlayer.Player;
        Add("{0} activated {1}.", player ? Tone.Player : Tone.Opponent,
            W(player ? "Player" : "Opponent"), SafeName(card.Name));
    }
}
