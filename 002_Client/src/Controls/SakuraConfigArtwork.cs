/*
 * Supplies the drawing helpers for the Sakura configuration window: a two-panel background
 * surface, framed drawing, rules, buttons with a selected underline, check boxes and a cache of
 * fonts keyed by size. Drawing is handed to a map style and a social-artwork helper, and Dispose
 * releases both along with every cached font.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Client.Scenes.Views;

namespace Client.Controls
{
    internal sealed class SakuraConfigArtwork : IDisposable
    {
        internal static readonly Rectangle Crop = new(0, 0, 1560, 1040);
        internal static readonly Color Ink = SakuraCraftPainter.Ivory;
        internal static readonly Color Muted = Color.FromArgb(185, 171, 151);
        internal static readonly Color Rose = SakuraCraftPainter.Rose;
        internal static Bitmap CreateSurface() => CreateSizedSurface(new Size(780, 520));
        /// <summary>
        /// Two panels inset from the edges: for the default 780x520 surface, a 161-wide left column
        /// at (17,74) and a right area at (193,74) of 569x413.
        /// </summary>
        private static Bitmap CreateSizedSurface(Size size) => SakuraSocialArtwork.Surface(size, new[] { new Rectangle(17, 74, 161, size.Height - 107), new Rectangle(193, 74, size.Width - 211, size.Height - 107) });

        private readonly SakuraMapStyle render = new((size, _, _, _) => CreateSizedSurface(size));
        private readonly Dictionary<(float points, bool title), Font> fonts = new();
        private readonly SakuraSocialArtwork checks = new(null);

        internal Font Font(float points, bool title = false)
        {
            // Sizes below 7 points are raised to 7, so 5F and 7F share one cached font.
            var key = (Math.Max(7F, points), title);
            if (!fonts.TryGetValue(key, out var font)) fonts[key] = font = new Font("Georgia", key.Item1);
            return font;
        }

        internal void Draw(DXControl owner) => render.Frame(owner, Rectangle.Empty, Rectangle.Empty, false);
        internal void Close(DXControl owner) { }
        internal void Check(DXCheckBox control) => checks.Check(control, new Rectangle(0, 0, 16, 16), string.Empty);
        internal void Rule(DXControl owner, Rectangle bounds, bool vertical = false) => render.Fill(owner, bounds, SakuraCraftPainter.Bronze);
        internal void Button(DXControl owner, bool selected = false)
        {
            render.Button(owner);
            if (selected) render.Fill(owner, new Rectangle(3, owner.Size.Height - 3, Math.Max(1, owner.Size.Width - 6), 2), Rose);
        }
        public void Dispose() { render.Dispose(); checks.Dispose(); foreach (var font in fonts.Values) font.Dispose(); fonts.Clear(); }
    }
}
