/*
 * Holds the fixed pixel geometry of a monster status window. Constant sizes and rectangles place
 * the header parts, and index-based functions lay out stat fields, a four-column resistance grid,
 * state icons and centered trait slots. It also scales icons to fit a slot, computes the health
 * bar fill width and maps delays to speed icon indices. The window height is the compact height,
 * plus the details height when expanded.
 */
using System;
using System.Drawing;

namespace Client.Scenes.Views;

internal static class MonsterStatusLayout
{
    internal static readonly Size HeaderSize = new(330, 98), DetailsSize = new(330, 132), ExpandedFrameSize = new(330, 230);
    internal static readonly Rectangle Level = new(14, 11, 58, 24), Name = new(78, 10, 180, 27), Health = new(14, 43, 302, 20), Expand = new(292, 11, 26, 26), Affinity = new(264, 13, 20, 22), DetailsContent = new(10, 6, 310, 118);
    internal const int CompactHeight = 98;
    internal static Rectangle StatField(int i) => new(14 + i * 104, 8, 96, 22);
    /// <summary>
    /// Fills four cells per row; for example, i=5 is column 1, row 1, at (92, 66).
    /// </summary>
    internal static Rectangle ResistanceIcon(int i) => new(14 + i % 4 * 78, 40 + i / 4 * 26, 22, 22);
    internal static Rectangle ResistanceValue(int i) { var r = ResistanceIcon(i); return new(r.X + 24, r.Y, 48, 22); }
    /// <summary>
    /// Centers count slots of width 26 with 8-pixel gaps; for example, count=3 spans 94 pixels from
    /// x=118, so slot 1 sits at x=152.
    /// </summary>
    internal static Rectangle TraitSlot(int i, int count) => new((HeaderSize.Width - (count * 26 + Math.Max(0, count - 1) * 8)) / 2 + i * 34, 102, 26, 24);
    internal static Rectangle FitIcon(Size native, Rectangle slot)
    {
        // A zero or negative native size gives an empty rectangle at the slot origin, which also
        // avoids dividing by zero.
        if (native.Width <= 0 || native.Height <= 0) return new(slot.Location, Size.Empty);
        // Fits the icon within the slot less 2 pixels and never enlarges past 1.5x; for example,
        // 10x10 in 26x24 scales to 15x15 at offset (5,4).
        var scale = Math.Min(1.5F, Math.Min((slot.Width - 2F) / native.Width, (slot.Height - 2F) / native.Height));
        var rendered = new Size((int)Math.Ceiling(native.Width * scale), (int)Math.Ceiling(native.Height * scale));
        return new(slot.X + (slot.Width - rendered.Width) / 2, slot.Y + (slot.Height - rendered.Height) / 2, rendered.Width, rendered.Height);
    }
    internal const int MaxStates = 10;
    /// <summary>
    /// The states count is ignored, so this always equals CompactHeight.
    /// </summary>
    internal static int DetailsTop(int states) => CompactHeight;
    internal static Size WindowSize(bool expanded, int states) => new(HeaderSize.Width, DetailsTop(states) + (expanded ? DetailsSize.Height : 0));
    internal static Rectangle State(int i) => new(14 + i * 29, 65, 26, 26);
    /// <summary>
    /// The clamped ratio keeps the fill within the bar; for example, hp 50 of 150 fills 100 pixels.
    /// </summary>
    internal static int FillWidth(long hp, long maximum) => maximum > 0 ? (int)Math.Floor(Health.Width * Math.Clamp(hp / (double)maximum, 0, 1)) : 0;
    /// <summary>
    /// For example, delay 1600 passes the 2500, 2000 and 1750 checks but fails 1500, so it gives
    /// 593.
    /// </summary>
    internal static int AttackSpeedIcon(int delay) => delay <= 0 ? 630 : delay < 2500 ? delay < 2000 ? delay < 1750 ? delay < 1500 ? delay < 1250 ? delay < 1000 ? 596 : 595 : 594 : 593 : 592 : 591 : 590;
    /// <summary>
    /// For example, delay 850 falls below 900 but not 800, so it gives 625.
    /// </summary>
    internal static int MoveSpeedIcon(int delay) => delay <= 0 ? 620 : delay < 2500 ? delay < 1500 ? delay < 1000 ? delay < 900 ? delay < 800 ? delay < 700 ? 627 : 626 : 625 : 624 : 623 : 622 : 621;
}
