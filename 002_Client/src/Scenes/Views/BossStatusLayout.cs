/*
 * Computes pixel rectangles for a boss health panel: a header with level, name, health bar and
 * expand button, an optional row of phase tokens, an expanded detail block of stats, resistances
 * and traits, and a centred row of status icons below. A layout is built once from the viewport
 * width and the phase and expanded flags, and callers then query its rectangles. Most positions
 * are measured from HeaderHeight, so adding the phase row shifts everything below it down by 24
 * pixels. A companion builder turns poison and buff data into status entries and gives iconless
 * poison states text markers.
 */
using Client.Controls;
using Client.Envir;
using Client.Scenes;
using Library;
using System.Collections.Generic;
using System.Drawing;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

namespace Client.Scenes.Views;


internal sealed class BossStatusLayout
{
    internal readonly int Width;
    internal readonly bool HasPhaseRow, Expanded;
    internal const int MaxStates = 10;
    internal const int MaxPhaseTokens = 6;

    internal float Scale => 1f;

    internal BossStatusLayout(bool semiBoss, int viewportWidth, bool phases = false, bool expanded = false)
    {
        // Width is the viewport minus a 16-pixel margin, capped at 340 for semi-bosses or 360
        // otherwise and never below 260; a 300-wide viewport gives 284, and a 200-wide one still
        // gives 260.
        Width = Math.Max(260, Math.Min(semiBoss ? 340 : 360, viewportWidth - 16));
        HasPhaseRow = phases;
        Expanded = expanded;
    }

    internal int HeaderHeight => HasPhaseRow ? 110 : 86;
        internal int PhaseTop => 86;
    internal int StatsTop => HeaderHeight + 57;
    internal int ResistTop => HeaderHeight + 64;
    internal int TraitsTop => HeaderHeight + 123;
    internal int DetailBottom => HeaderHeight + 155;

    internal int StatRows => 2;          // two-by-two stat rows
    internal int ResistRows => 2;        // two-by-four resistances

        internal int StatColumns => 2;
            internal int ResistColumns => 4;
internal int SeparatorTop => HeaderHeight + 119;
    internal Rectangle Level => new(12, 32, 54, 22);
    internal Rectangle Name => new(70, 30, Width - 112, 26);
    internal Rectangle Health => new(12, 61, Width - 24, 17);
    internal Rectangle HealthText => new(18, 61, Width - 80, 17);
    internal Rectangle Percent => new(Width - 62, 61, 46, 17);
    internal Rectangle Expand => new(Width - 37, 31, 25, 25);

    internal Rectangle PhaseContent => new(14, PhaseTop, Width - 28, 20);
    /// <summary>
    /// Centres the token strip together with its 108-pixel caption block: with Width 360 and 3
    /// tokens, (360 - (84 + 108)) / 2 = 84, so tokens sit at 84, 112 and 140 and the caption starts
    /// at 172.
    /// </summary>
    private int PhaseLeft(int count) => (Width - (count * 28 + 108)) / 2;
    internal Rectangle PhaseToken(int i, int count) => new(PhaseLeft(count) + i * 28, PhaseTop, 24, 20);
    internal Rectangle PhaseCaption(int count) => new(PhaseLeft(count) + count * 28 + 4, PhaseTop, 104, 20);
    /// <summary>
    /// Number of tokens that fit beside the caption, at least 1 and at most 6: Width 260 gives 140
    /// / 28 = 5, and Width 360 gives 8, which is capped to 6.
    /// </summary>
    internal int TokenCapacity => Math.Min(MaxPhaseTokens, Math.Max(1, (Width - 120) / 28));

    /// <summary>
    /// The phase row is already counted through HeaderHeight, so the expanded height is
    /// DetailBottom and the collapsed height is HeaderHeight.
    /// </summary>
    internal int FrameHeight(bool expanded, bool phases) => expanded ? DetailBottom : HeaderHeight;

    internal int StateColumns => MaxStates;
    /// <summary>
    /// The clamped count is at most MaxStates, so this is 0 for no states and 1 otherwise; for 7
    /// states, (7 + 9) / 10 = 1.
    /// </summary>
    internal int StateRows(int count) => (Math.Min(MaxStates, Math.Max(0, count)) + 9) / 10;
    private int StateTop(bool expanded) => expanded ? DetailBottom : HeaderHeight;
    /// <summary>
    /// The status row adds 26 pixels per row plus 6 of padding, and only when there are states:
    /// collapsed, with no phase row and 3 states, this gives 86 + 26 + 6 = 118.
    /// </summary>
    internal int Height(bool expanded, bool phases, int count) => FrameHeight(expanded, phases) + (count > 0 ? StateRows(count) * 26 + 6 : 0);

        /// <summary>
        /// Two columns, each half the inner width, with rows 22 pixels apart; i = 3 lands in the
        /// right column of the second row.
        /// </summary>
        internal Rectangle Stat(int i) => new(14 + i % 2 * ((Width - 28) / 2), HeaderHeight + 9 + i / 2 * 22, (Width - 28) / 2 - 4, 20);
        internal Rectangle ResistIcon(int i) => new(14 + i % 4 * ((Width - 28) / 4), ResistTop + i / 4 * 26, 22, 22);
        internal Rectangle ResistValue(int i) => new(ResistIcon(i).X + 24, ResistIcon(i).Y, (Width - 28) / 4 - 26, 22);
        /// <summary>
        /// Centres count 26-wide trait slots separated by 8-pixel gaps, stepping 34 pixels per
        /// slot.
        /// </summary>
        internal Rectangle Trait(int i, int count) => new((Width - (count * 26 + Math.Max(0, count - 1) * 8)) / 2 + i * 34, TraitsTop, 26, 24);

    /// <summary>
    /// Centres up to MaxStates icons per row on a 26-pixel pitch below the frame; i % MaxStates
    /// picks the column and i / MaxStates picks the row.
    /// </summary>
    internal Rectangle State(int i, int count, bool expanded, bool phases) => new((Width - Math.Min(count, MaxStates) * 26) / 2 + i % MaxStates * 26, StateTop(expanded) + (i / MaxStates) * 26, 24, 24);

    /// <summary>
    /// Phases are shown only for a multi-phase boss whose current phase lies within 1..total.
    /// </summary>
    internal static bool HasPhases(int current, int total) => total > 1 && current >= 1 && current <= total;
    /// <summary>
    /// Picks the first phase of a capacity-sized window that keeps current near the middle without
    /// running past total: current 5, total 10 and capacity 6 give min(2, 5) = 2, so the window is
    /// 2..7; current 1 is clamped up to 1.
    /// </summary>
    internal static int FirstPhase(int current, int total, int capacity) => Math.Max(1, Math.Min(current - capacity / 2, total - capacity + 1));

    /// <summary>
    /// Health bar fill in pixels, with the ratio clamped to 0..1 and a result of 0 when maximum is
    /// not positive: 50 of 200 over 336 pixels gives 84.
    /// </summary>
    internal static int FillWidth(long hp, long maximum, int width) => maximum > 0 ? (int)(Math.Clamp((double)hp / maximum, 0d, 1d) * width) : 0;

    /// <summary>
    /// Scales an image to fit the slot less a 1-pixel margin on each side, enlarging by at most
    /// 1.5, and centres it. A 32x32 image in a 24x24 slot scales by 22/32 to 22x22 at offset 1,
    /// while a 10x10 image is capped at 15x15 at offset 4. An image with no size yields an empty
    /// rectangle at the slot corner.
    /// </summary>
    internal static Rectangle FitIcon(Size native, Rectangle slot)
    {
        if (native.Width <= 0 || native.Height <= 0) return new(slot.Location, Size.Empty);
        var scale = Math.Min(1.5f, Math.Min((float)(slot.Width - 2) / native.Width, (float)(slot.Height - 2) / native.Height));
        var size = new Size((int)Math.Ceiling(native.Width * scale), (int)Math.Ceiling(native.Height * scale));
        return new(slot.X + (slot.Width - size.Width) / 2, slot.Y + (slot.Height - size.Height) / 2, size.Width, size.Height);
    }

    /// <summary>
    /// Roman numerals cover 1 to 6, matching MaxPhaseTokens; any other value falls back to decimal.
    /// </summary>
    internal static string PhaseNumber(int n) => n switch { 1 => "I", 2 => "II", 3 => "III", 4 => "IV", 5 => "V", 6 => "VI", _ => n.ToString() };
}

internal static class BossStatusStates
{
    /// <summary>
    /// Post-processes the shared monster status list. It relies on that list beginning with one
    /// entry per set single-bit poison flag, in enum order, so that index walks those entries in
    /// step with the loop.
    /// </summary>
    internal static List<MonsterStatusState> Build(PoisonType poison, IEnumerable<BuffType> buffs, bool spanish)
    {
        var states = MonsterStatusStates.Build(poison, buffs, spanish);
        var index = 0;
        foreach (PoisonType flag in Enum.GetValues<PoisonType>())
        {
            // Skips zero, negative and multi-bit enum values so that only single flags advance
            // index.
            if ((int)flag <= 0 || ((int)flag & ((int)flag - 1)) != 0) continue;
            if (!poison.HasFlag(flag)) continue;
            var state = states[index];
            // An entry without an icon gets a short text marker from the ProgUse library; flags
            // not listed keep their existing mark.
            if (state.Icon < 0)
            {
                var marker = flag switch
                {
                    PoisonType.Green => "VG",
                    PoisonType.Red => "VR",
                    PoisonType.Paralysis => "L",
                    PoisonType.Stun => "P",
                    PoisonType.Silenced => "S",
                    PoisonType.LRParalysis => "M",
                    PoisonType.Frozen => "Q",
                    _ => state.Mark
                };
                states[index] = new MonsterStatusState(state.Icon, marker, state.Hint, LibraryFile.ProgUse);
            }
            index++;
        }
        return states;
    }
}
