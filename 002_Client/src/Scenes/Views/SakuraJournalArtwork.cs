/*
 * Builds and draws the artwork for a 755x465 journal window. Static methods paint page and button
 * bitmaps with GDI+ at twice the window's scale. Instance methods upload each bitmap once into a
 * texture field and draw it through Patch, which clips to the owning control and maps the visible
 * part back to source pixels. Label, Button and Scroll restyle existing controls, and Button and
 * Scroll hook BeforeDraw so their frames are repainted on every draw. Dispose releases the
 * textures and cached fonts and resets the fields, so a later draw uploads them again.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Client.Controls;
using Client.Envir;
using Shared.Rendering;
using Font = System.Drawing.Font;

namespace Client.Scenes.Views
{
    internal sealed class SakuraJournalArtwork : IDisposable
    {
        /// <summary>
        /// Region of the 1533x1026 page bitmap that holds the window at double scale: 1510/2 and
        /// 930/2 give WindowSize.
        /// </summary>
        internal static readonly Rectangle Crop = new Rectangle(14, 14, 1510, 930);
        internal static readonly Size WindowSize = new Size(755, 465);
        internal static readonly Color Ink = Color.FromArgb(242, 225, 205);
        internal static readonly Color Gold = Color.FromArgb(185, 150, 99);
        internal static readonly Color Rose = Color.FromArgb(211, 133, 152);
        private readonly Dictionary<float, Font> fonts = new Dictionary<float, Font>();
        private RenderTexture texture, backing, solid, button, rule;

        /// <summary>
        /// Converts page-bitmap coordinates to window coordinates by removing the crop origin and
        /// halving, with integer division. For example, (30, 205, 1450, 6) becomes (8, 95, 725, 3).
        /// </summary>
        internal static Rectangle Bounds(int x, int y, int w, int h)
        {
            return new Rectangle((x - Crop.X) / 2, (y - Crop.Y) / 2, w / 2, h / 2);
        }

        internal static Rectangle Bounds(Rectangle b)
        {
            return Bounds(b.X, b.Y, b.Width, b.Height);
        }

        /// <summary>
        /// Clamps the converted size to at least 7 and caches by that final size, so point values
        /// that map to the same size share one Font. The fonts are owned here and disposed in
        /// Dispose.
        /// </summary>
        internal Font Font(float points)
        {
            float size = Math.Max(7f, CEnvir.FontSize(points));
            Font result;
            if (!fonts.TryGetValue(size, out result)) fonts[size] = result = new Font("Georgia", size);
            return result;
        }

        internal void Label(DXLabel label, Rectangle bounds, float points = 10.5f, bool centre = false, bool wrap = false)
        {
            label.AutoSize = false; label.Font = Font(points); label.Gradient = label.Border = label.Outline = false;
            label.BackColour = Color.Transparent; label.ForeColour = Ink;
            // Non-wrapping labels stay on one line, centred vertically and ellipsised; wrapping
            // labels only break on words.
            label.DrawFormat = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | (wrap ? TextFormatFlags.WordBreak : TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter) | (centre ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Default);
            label.Location = bounds.Location; label.Size = bounds.Size;
        }

        internal void Button(DXButton control, Rectangle bounds, string caption, bool frame = true)
        {
            control.FixedSize = true; control.DrawTexture = control.DrawImage = control.PixelDetect = control.UseOffSet = control.Border = false;
            control.ImageOffset = Point.Empty; control.LabelStyle = ButtonLabelStyle.None; control.Location = bounds.Location; control.Size = bounds.Size;
            Label(control.Label, new Rectangle(Point.Empty, bounds.Size), 11f, true); control.Label.Text = caption;
            // On each draw this paints the nine-slice frame behind the caption. It also recolours
            // the caption: grey when disabled, Rose while the mouse is over this control,
            // otherwise Ink.
            if (frame) control.BeforeDraw += (_, __) => { DrawButton(control, new Rectangle(Point.Empty, control.Size)); control.Label.ForeColour = control.IsEnabled ? (DXControl.MouseControl == control ? Rose : Ink) : Color.FromArgb(126, 119, 106); };
        }

        /// <summary>
        /// Returns a new 64x64 bitmap that the caller must dispose; the source frame image is
        /// disposed here.
        /// </summary>
        internal static Bitmap CreateButtonSurface()
        {
            using (Bitmap frame = SakuraCraftArtwork.Load("reference-slot-frame.png"))
            {
                Bitmap result = new Bitmap(64, 64, PixelFormat.Format32bppArgb);
                result.SetResolution(96f, 96f);
                using (Graphics g = Graphics.FromImage(result))
                {
                    SakuraCraftPainter.Prepare(g); SakuraReferencePainter.Field(g, frame, new RectangleF(0f, 0f, 64f, 64f), 3f);
                    return result;
                }
            }
        }

        internal void DrawButton(DXControl owner, Rectangle destination, bool centre = true)
        {
            if (!button.IsValid) using (Bitmap frame = CreateButtonSurface()) button = SakuraChatArtwork.Upload(frame);
            // The margin is 3 pixels, capped at half the smaller side so opposite corners never
            // overlap. The 6-pixel source corners therefore shrink to 3. For a 14x14 button, x
            // becomes {L, L+3, L+11, L+14}.
            int margin = Math.Min(3, Math.Min(destination.Width, destination.Height) / 2);
            int[] source = { 0, 6, 58, 64 }, x = { destination.Left, destination.Left + margin, destination.Right - margin, destination.Right }, y = { destination.Top, destination.Top + margin, destination.Bottom - margin, destination.Bottom };
            // When centre is false, the middle cell is skipped and only the border is drawn.
            for (int row = 0; row < 3; row++)
                for (int column = 0; column < 3; column++)
                    if (centre || column != 1 || row != 1) Patch(button, Rectangle.FromLTRB(source[column], source[row], source[column + 1], source[row + 1]), Rectangle.FromLTRB(x[column], y[row], x[column + 1], y[row + 1]), owner, Color.White);
        }

        /// <summary>
        /// Stacks 14-pixel up and down buttons at the ends, with the position bar starting at y 15.
        /// A 4-pixel track fills the gap between the buttons, height minus 28, and at least 1.
        /// </summary>
        internal void Scroll(DXVScrollBar scroll)
        {
            scroll.Border = scroll.ShowBackgroundSlider = scroll.DrawTexture = false; scroll.HideWhenNoScroll = true;
            Button(scroll.UpButton, new Rectangle(0, 0, 14, 14), "▴");
            Button(scroll.DownButton, new Rectangle(0, Math.Max(14, scroll.Size.Height - 14), 14, 14), "▾");
            Button(scroll.PositionBar, new Rectangle(0, 15, 14, 22), "");
            scroll.BeforeDraw += (_, __) => Fill(scroll, new Rectangle(5, 14, 4, Math.Max(1, scroll.Size.Height - 28)), Color.FromArgb(110, 92, 74, 51));
        }

        /// <summary>
        /// Nine-slices the frame image across the full 1510x930 crop area, skipping the centre so
        /// the backdrop stays visible. Mirrored wrap mode keeps edge pixels from sampling outside
        /// the image while stretching.
        /// </summary>
        private static void OuterFrame(Graphics g, Bitmap frame)
        {
            int[] sourceX = { 0, 115, 382, 454 }, sourceY = { 0, 75, 386, 431 }, x = { 0, 170, 1403, 1510 }, y = { 0, 111, 863, 930 };
            using (ImageAttributes attrs = new ImageAttributes())
            {
                attrs.SetWrapMode(WrapMode.TileFlipXY);
                for (int row = 0; row < 3; row++)
                    for (int column = 0; column < 3; column++)
                        if (column != 1 || row != 1) g.DrawImage(frame, Rectangle.FromLTRB(x[column], y[row], x[column + 1], y[row + 1]), sourceX[column], sourceY[row], sourceX[column + 1] - sourceX[column], sourceY[row + 1] - sourceY[row], GraphicsUnit.Pixel, attrs);
            }
        }

        internal static Bitmap CreateSurface() { return CreatePage(true); }
        internal static Bitmap CreateMilestoneSurface() { return CreatePage(false); }

        /// <summary>
        /// Both pages share the frame, backdrop and top wood strip. The quests page also gets a
        /// vertical divider, four horizontal strips and a short second divider.
        /// </summary>
        private static Bitmap CreatePage(bool quests)
        {
            using (Bitmap frame = SakuraCraftArtwork.Load("reference-npc-frame.png"), wood = SakuraCraftArtwork.Load("reference-w-frame.png"), backdrop = SakuraCraftArtwork.Load("background-original.png"))
            {
                Bitmap result = new Bitmap(1533, 1026, PixelFormat.Format32bppArgb);
                result.SetResolution(96f, 96f);
                using (Graphics g = Graphics.FromImage(result))
                {
                    // The state is saved after the translation, so Restore undoes only the 2x
                    // scale and the rounded clip. The backdrop is drawn in window units, and the
                    // frame and wood strips are drawn in page pixels offset by the crop origin.
                    SakuraCraftPainter.Prepare(g); g.TranslateTransform(Crop.X, Crop.Y); GraphicsState state = g.Save(); g.ScaleTransform(2f, 2f);
                    using (GraphicsPath clip = SakuraCraftPainter.Round(new RectangleF(8f, 8f, 739f, 449f), 12f)) g.SetClip(clip);
                    SakuraCraftPainter.Background(g, backdrop, new RectangleF(0f, 0f, 755f, 465f)); g.Restore(state);
                    OuterFrame(g, frame);
                    Wood(30, 205, 1450);
                    if (quests)
                    {
                        Vertical(602, 211, 680, 10); foreach (int y in new[] { 300, 430, 576, 747 }) Wood(612, y, 865); Vertical(1066, 598, 140, 6);
                    }
                    return result;

                    // Wood stretches a 180x12 strip of the wood image into the rectangle; Vertical
                    // stretches a 12x300 strip.
                    void Wood(int x, int y, int width, int height = 6) { g.DrawImage(wood, new Rectangle(x, y, width, height), new Rectangle(100, 1, 180, 12), GraphicsUnit.Pixel); }
                    void Vertical(int x, int y, int height, int width = 8) { g.DrawImage(wood, new Rectangle(x, y, width, height), new Rectangle(2, 120, 12, 300), GraphicsUnit.Pixel); }
                }
            }
        }

        /// <summary>
        /// Uploads the selected page texture on first use, then draws its Crop region over the
        /// whole window at half size.
        /// </summary>
        internal void Frame(DXControl owner, bool quests)
        {
            if (quests) { if (!texture.IsValid) using (Bitmap surface = CreateSurface()) texture = SakuraChatArtwork.Upload(surface); Patch(texture, Crop, new Rectangle(Point.Empty, WindowSize), owner, Color.White); }
            else { if (!backing.IsValid) using (Bitmap surface = CreateMilestoneSurface()) backing = SakuraChatArtwork.Upload(surface); Patch(backing, Crop, new Rectangle(Point.Empty, WindowSize), owner, Color.White); }
        }

        internal void Rule(DXControl owner, Rectangle destination)
        {
            // Clones the same strip that Wood uses into its own texture, so stretching it never
            // samples neighbouring pixels.
            if (!rule.IsValid) using (Bitmap frame = SakuraCraftArtwork.Load("reference-w-frame.png"), surface = frame.Clone(new Rectangle(100, 1, 180, 12), PixelFormat.Format32bppArgb)) rule = SakuraChatArtwork.Upload(surface);
            Patch(rule, new Rectangle(0, 0, 180, 12), destination, owner, Color.White);
        }

        internal void Fill(DXControl owner, Rectangle destination, Color colour)
        {
            // A single white pixel, tinted by the colour argument, serves for any solid fill.
            if (!solid.IsValid) using (Bitmap surface = new Bitmap(1, 1)) { surface.SetPixel(0, 0, Color.White); solid = SakuraChatArtwork.Upload(surface); }
            Patch(solid, new Rectangle(0, 0, 1, 1), destination, owner, colour);
        }

        private static void Patch(RenderTexture t, Rectangle source, Rectangle destination, DXControl owner, Color colour)
        {
            // The destination is relative to the owner and becomes screen space here. Nothing
            // draws when either the clipped area or the destination is empty, which also avoids
            // dividing by zero below.
            destination.Offset(owner.DisplayArea.Location);
            Rectangle clipped = Rectangle.Intersect(destination, owner.ClipArea);
            if (clipped.Width <= 0 || clipped.Height <= 0 || destination.Width <= 0 || destination.Height <= 0) return;
            float sx = source.Width / (float)destination.Width, sy = source.Height / (float)destination.Height;
            // Maps the clipped rectangle back to source pixels in proportion. Starts are rounded
            // down, ends are rounded up, and ends are capped at the source edges. For example,
            // with a 64-wide source drawn 32 wide at x 100 and clipped from 110, sx is 2 and the
            // source starts at 20.
            Rectangle area = Rectangle.FromLTRB(source.X + (int)Math.Floor((clipped.X - destination.X) * sx), source.Y + (int)Math.Floor((clipped.Y - destination.Y) * sy), Math.Min(source.Right, source.X + (int)Math.Ceiling((clipped.Right - destination.X) * sx)), Math.Min(source.Bottom, source.Y + (int)Math.Ceiling((clipped.Bottom - destination.Y) * sy)));
            // The previous filter and opacity are restored in finally, so global render state is
            // unchanged even if the draw throws.
            TextureFilterMode previous = RenderingPipelineManager.GetTextureFilter(); float opacity = RenderingPipelineManager.GetOpacity();
            try { RenderingPipelineManager.SetTextureFilter(TextureFilterMode.Linear); RenderingPipelineManager.SetOpacity(owner.Opacity); RenderingPipelineManager.DrawTexture(t, area, clipped, colour); }
            finally { RenderingPipelineManager.SetTextureFilter(previous); RenderingPipelineManager.SetOpacity(opacity); }
        }

        public void Dispose()
        {
            // Only valid textures are released. The fields are then reset so that IsValid checks
            // trigger a fresh upload.
            foreach (RenderTexture t in new[] { texture, backing, solid, button, rule }) if (t.IsValid) RenderingPipelineManager.ReleaseTexture(t);
            texture = backing = solid = button = rule = default(RenderTexture);
            foreach (Font font in fonts.Values) font.Dispose();
            fonts.Clear();
        }
    }
}
