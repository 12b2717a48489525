/*
 * Fixed pixel geometry, colours and drawing helpers for the card album window, all measured on an
 * 880 by 704 canvas. CardAlbumLayout and CardAlbumPreviewPresentation only hand out coordinates
 * and colours. CardAlbumSelectionStyle turns a size into the bars of a selection frame.
 * CardAlbumSkin paints from one book picture scaled once to the window size, and DrawButton copies
 * whatever region of that picture it is given, so its source rectangles must be in window pixels.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Client.Scenes.Views
{
    internal static class CardAlbumLayout
    {
        /// <summary>
        /// The book picture is stretched to this size before any drawing, so layout rectangles and
        /// artwork pixels share one coordinate space.
        /// </summary>
        public static Size WindowSize => new Size(880, 704);

        public static Rectangle Book => new Rectangle(8, 12, 864, 679);
        public static Rectangle LeftPage => new Rectangle(127, 118, 334, 490);
        public static Rectangle RightPage => new Rectangle(500, 68, 313, 589);
        public static Rectangle Hero => new Rectangle(542, 102, 224, 336);
        /// <summary>
        /// Slots run three per row, 104 pixels apart across and 182 down: index 4 gives column 1,
        /// row 1, so x = 143 + 104 = 247 and y = 179 + 182 = 361.
        /// </summary>
        public static Rectangle Slot(int index) => new Rectangle(143 + (index % 3) * 104, 179 + (index / 3) * 182, 98, 178);
        public static Rectangle SlotArt => new Rectangle(4, 2, 90, 135);

        public static Rectangle StoreButton => new Rectangle(513, 543, 137, 44);
        public static Rectangle TakeButton => new Rectangle(664, 543, 138, 44);
        public static Rectangle Close => new Rectangle(827, 32, 41, 41);
        public static Rectangle Previous => new Rectangle(146, 546, 40, 40);
        public static Rectangle Next => new Rectangle(396, 546, 41, 40);
        public static Rectangle Minus => new Rectangle(588, 503, 32, 30);
        public static Rectangle Plus => new Rectangle(695, 503, 32, 30);

        /// <summary>
        /// Tab 0 has a larger rectangle of its own, and later tabs stack 68 pixels apart from y
        /// 176, so tab 2 sits at y 244.
        /// </summary>
        public static Rectangle Tab(int index) => index == 0
                ? new Rectangle(12, 94, 94, 73)
                : new Rectangle(24, 176 + (index - 1) * 68, 83, 65);

        public static Color Ink => Color.FromArgb(44, 32, 20);
        public static Color Muted => Color.FromArgb(95, 71, 43);
        public static Color Gold => Color.FromArgb(235, 216, 164);
    }

    internal static class CardAlbumPreviewPresentation
    {
        public const float HiddenNameFontSize = 11.7f;
        public const float QuestionFontSize = 79.2f;
        public const float HiddenStateFontSize = 10.8f;

        /// <summary>
        /// A null entry is never revealable. Otherwise discovery alone, or a positive album or
        /// inventory count, is enough.
        /// </summary>
        public static bool CanReveal(Library.CardDuel.CardAlbumEntry entry) => entry != null
            && (entry.Discovered || entry.AlbumCount > 0 || entry.InventoryCount > 0);

        public static Rectangle HiddenNameBounds => new Rectangle(24, 20, 192, 30);
        public static Rectangle QuestionBounds => new Rectangle(24, 100, 192, 160);
        public static Rectangle HiddenStateBounds => new Rectangle(24, 306, 192, 28);
        public static Color NameInk => Color.FromArgb(188, 170, 130);
        public static Color QuestionInk => Color.FromArgb(173, 148, 96);
        public static Color StateInk => Color.FromArgb(162, 144, 107);
        public static Color FrameTint => Color.FromArgb(82, 77, 67);
        public static Color Background => Color.FromArgb(23, 22, 17);
    }

    internal static class CardAlbumSelectionStyle
    {
        public const int FrameWidth = 4;

        public static Color Shadow => Color.FromArgb(49, 30, 12);
        public static Color Gold => Color.FromArgb(237, 190, 72);
        public static Color Highlight => Color.FromArgb(255, 238, 179);
        public static Color SlotWash => Color.FromArgb(45, 104, 65, 20);
        public static Color NamePlate => Color.FromArgb(73, 43, 20);
        public static Color NameInk => Color.FromArgb(255, 237, 183);

        /// <summary>Geometric horizontal and vertical bars avoid the stair-step staircasing caused
        /// by equal X/Y expansion while keeping all accent rectangles pixel-aligned.</summary>
        public static (Rectangle Bounds, Color Ink)[] Frame(Size size)
        {
            // The innermost ring (inset 3, width 1) leaves side bars of height size minus 8, so
            // below 9 pixels they would be zero or negative and no frame is returned.
            if (size.Width < 9 || size.Height < 9)
                return Array.Empty<(Rectangle, Color)>();

            var bars = new System.Collections.Generic.List<(Rectangle, Color)>();

            // Top and bottom bars span the ring's full width, while the side bars start below the
            // top bar and end above the bottom one, so no corner pixel is painted twice.
            void Ring(int inset, int width, Color ink)
            {
                int outerW = size.Width - inset * 2;
                int outerH = size.Height - inset * 2;

                bars.Add((new Rectangle(inset, inset, outerW, width), ink));
                bars.Add((new Rectangle(inset, size.Height - inset - width, outerW, width), ink));
                bars.Add((new Rectangle(inset, inset + width, width, outerH - width * 2), ink));
                bars.Add((new Rectangle(size.Width - inset - width, inset + width, width,
                    outerH - width * 2), ink));
            }

            // Three crisp strokes form a thicker glow: dark outer stroke, gold middle, bright inner stroke.
            Ring(0, 1, Shadow);
            // The insets chain: 1 pixel of shadow, 2 of gold from inset 1, then 1 of highlight
            // from inset 3. That is 4 pixels in all, matching FrameWidth, and 12 bars. For a 98 by
            // 178 slot the gold top bar is (1, 1, 96, 2) and its left bar is (1, 3, 2, 172).
            Ring(1, 2, Gold);
            Ring(3, 1, Highlight);
            return bars.ToArray();
        }
    }

    internal static class CardAlbumSkin
    {
        /// <summary>
        /// The picture is built on first use and shared by every later draw. It is stretched to the
        /// window size with bicubic filtering, so later copies can use unscaled pixel coordinates.
        /// </summary>
        private static readonly Lazy<Bitmap> Book = new Lazy<Bitmap>(() =>
        {
            using var stream = typeof(CardAlbumSkin).Assembly.GetManifestResourceStream("Client.Assets.CardAlbum.book.png");
            using var source = Image.FromStream(stream);
            var result = new Bitmap(CardAlbumLayout.WindowSize.Width, CardAlbumLayout.WindowSize.Height, PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(result);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(source, new Rectangle(Point.Empty, result.Size));
            return result;
        });

        public static void Draw(Graphics g)
        {
            g.DrawImageUnscaled(Book.Value, Point.Empty);
        }

        /// <summary>
        /// The source region is copied to the top-left of g, so g is the button's own surface. The
        /// layers stack in order: base copy, tab recolour, disabled grey, then the hover or press
        /// wash.
        /// </summary>
        public static void DrawButton(Graphics g, Rectangle source, bool tab, bool active, bool enabled, bool hover, bool pressed)
        {
            var target = new Rectangle(Point.Empty, source.Size);
            g.DrawImage(Book.Value, target, source, GraphicsUnit.Pixel);

            // The active tab gets a golden cap/edge while the rest of the tab keeps the aged paper colour.
            if (tab && active)
            using (var overlay = new GraphicsPath())
            {
                overlay.AddPolygon(new[]
                {
                    new Point(13, 5), new Point(source.Width - 5, 4),
                    new Point(source.Width - 4, source.Height - 12),
                    new Point(source.Width - 12, source.Height - 5), new Point(13, source.Height - 8)
                });
                // Saving the state lets Restore drop the polygon clip before the later layers.
                var state = g.Save();
                g.SetClip(overlay);
                using var recolour = new ImageAttributes();
                // A default ColorMatrix is the identity, so only red, green and blue are scaled
                // (0.54, 0.17, 0.12) and alpha passes through unchanged.
                recolour.SetColorMatrix(new ColorMatrix { Matrix00 = .54f, Matrix11 = .17f, Matrix22 = .12f });
                g.DrawImage(Book.Value, target, source.X, source.Y, source.Width, source.Height,
                    GraphicsUnit.Pixel, recolour);
                g.Restore(state);
            }

            // Disabled buttons are drawn faded to greyscale.
            if (!enabled && !tab)
            using (var attrs = new ImageAttributes())
            {
                // Each output channel becomes 0.21 R + 0.42 G + 0.07 B. The weights sum to 0.70,
                // so the grey is also darker than the source. Tabs skip this even when disabled.
                attrs.SetColorMatrix(new ColorMatrix(new[]
                {
                    new[]{.21f,.21f,.21f,0f,0f},
                    new[]{.42f,.42f,.42f,0f,0f},
                    new[]{.07f,.07f,.07f,0f,0f},
                    new[]{0f,0f,0f,1f,0f},
                    new[]{0f,0f,0f,0f,1f}}));
                g.DrawImage(Book.Value, target, source.X, source.Y, source.Width, source.Height, GraphicsUnit.Pixel, attrs);
            }

            // Pressed wins over hover: a 45-alpha black wash when pressed, otherwise a 24-alpha
            // warm wash, both inset 3 pixels.
            if (enabled && (hover || pressed))
                using (var brush = new SolidBrush(pressed ? Color.FromArgb(45, 0, 0, 0) : Color.FromArgb(24, 255, 218, 149)))
                    g.FillRectangle(brush, Rectangle.Inflate(target, -3, -3));
        }
    }
}
