/*
 * Draws text with TextRenderer into a cached texture that the control shows, with an optional
 * outline drawn one pixel around the text and an optional top-to-bottom colour gradient. The text
 * comes from one of three sources: a catalogue string, a delegate or literal text.
 * RefreshLocalizedText rebuilds it from whichever of the first two was set last. Each appearance
 * setter clears TextureValid so that CreateTexture repaints the text, and setters that can change
 * the measured size also call UpdateSize, so an AutoSize label follows GetSize. CreateTexture
 * builds a Bitmap through RenderText, which stacks Layer bitmaps made from rasterizer coverage,
 * and copies it row by row into a locked dynamic texture.
 */
using Client.Envir;
using Shared.Rendering;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Client.Controls
{
    /// <summary>
    /// Text drawn with GDI (TextRenderer, so it matches MeasureText) into the control's cached
    /// texture, with an optional one-pixel outline. AutoSize fits the control to its text.
    /// </summary>
    public class DXLabel : DXControl
    {
        /// <summary>
        /// AutoSize is set before Font, so its UpdateSize returns early on the null font. A new
        /// label has no text, so later size updates give Size.Empty until Text is set.
        /// </summary>
        public DXLabel()
        {
            DrawTexture = true;
            AutoSize = true;
            Outline = true;
            OutlineColour = Color.Black;
            Font = new Font(Config.FontName, CEnvir.FontSize(8F));
            DrawFormat = TextFormatFlags.WordBreak;
        }

        public event EventHandler<EventArgs> TextChanged;
        /// <summary>
        /// The setter skips equal values. It marks the texture stale and resizes before raising
        /// TextChanged, so handlers already see the new Size.
        /// </summary>
        public override string Text
        {
            get => _Text;
            set
            {
                if (_Text == value) return;
                _Text = value;
                TextureValid = false;
                UpdateSize();
                TextChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        private string _Text;

        /// <summary>Catalogue text: shown translated, and translated again on a language change.</summary>
        public string LocalizedText
        {
            get => _LocalizedText;
            // Unlike the other setters this one has no equality check, so assigning the same
            // string translates it again. Clearing _LanguageText makes this string the one
            // RefreshLocalizedText uses.
            set
            {
                _LocalizedText = value;
                _LanguageText = null;
                Bind();
                Text = value == null ? null : GameText.T(value);
            }
        }
        private string _LocalizedText;

        /// <summary>Text built by a delegate that is run again on a language change.</summary>
        public Func<string> LanguageText
        {
            get => _LanguageText;
            // The delegate runs at once. A null delegate sets Text to null.
            set
            {
                _LanguageText = value;
                _LocalizedText = null;
                Bind();
                Text = value?.Invoke();
            }
        }
        private Func<string> _LanguageText;

        /// <summary>Text shown as given (a name, a number): never translated.</summary>
        public string LiteralText
        {
            get => Text;
            // Clearing both sources means a later language change leaves this text as it is.
            set { _LocalizedText = null; _LanguageText = null; Text = value; }
        }

        /// <summary>
        /// This goes through LocalizedText, so the style text is translated and follows language
        /// changes.
        /// </summary>
        public void ApplyStyleText(string text) => LocalizedText = text;

        /// <summary>Text looked up by catalogue id (fallback when the id is missing), again on a language change.</summary>
        public void SetLocalizedTextKey(string id, string fallback) => LanguageText = () => GameText.K(id, fallback);

        /// <summary>
        /// The setters clear each other, so at most one source is set. When neither is set (literal
        /// text), Text stays unchanged.
        /// </summary>
        public override void RefreshLocalizedText()
        {
            base.RefreshLocalizedText();
            if (_LanguageText != null) Text = _LanguageText();
            else if (_LocalizedText != null) Text = GameText.T(_LocalizedText);
        }

        public Font Font
        {
            get => _Font;
            set { if (_Font == value) return; _Font = value; TextureValid = false; UpdateSize(); }
        }
        private Font _Font;

        public bool AutoSize
        {
            get => _AutoSize;
            set { if (_AutoSize == value) return; _AutoSize = value; UpdateSize(); }
        }
        private bool _AutoSize;

        public bool Outline
        {
            get => _Outline;
            // The outline adds 2 px to each axis in GetSize, so toggling it resizes an AutoSize
            // label.
            set { if (_Outline == value) return; _Outline = value; TextureValid = false; UpdateSize(); }
        }
        private bool _Outline;

        public Color OutlineColour
        {
            get => _OutlineColour;
            // A colour change repaints only, because the size stays the same.
            set { if (_OutlineColour == value) return; _OutlineColour = value; TextureValid = false; }
        }
        private Color _OutlineColour;

        public TextFormatFlags DrawFormat
        {
            get => _DrawFormat;
            set { if (_DrawFormat == value) return; _DrawFormat = value; TextureValid = false; UpdateSize(); }
        }
        private TextFormatFlags _DrawFormat;

        /// <summary>Shades the text from GradientTopColour to GradientBottomColour (by default its colour to a darker tone).</summary>
        public bool Gradient
        {
            get => _Gradient;
            set { if (_Gradient == value) return; _Gradient = value; TextureValid = false; }
        }
        private bool _Gradient;
        public Color GradientTopColour
        {
            get => _GradientTopColour;
            // Color.Empty means CreateTexture uses ForeColour for the top.
            set { _GradientTopColour = value; TextureValid = false; }
        }
        private Color _GradientTopColour = Color.Empty;
        public Color GradientBottomColour
        {
            get => _GradientBottomColour;
            // Color.Empty means CreateTexture darkens the top colour to 3/5 for the bottom.
            set { _GradientBottomColour = value; TextureValid = false; }
        }
        private Color _GradientBottomColour = Color.Empty;

        public int PaddingBottom
        {
            get => _PaddingBottom;
            // The padding is added to the height only.
            set { if (_PaddingBottom == value) return; _PaddingBottom = value; UpdateSize(); }
        }
        private int _PaddingBottom;

        /// <summary>
        /// With AutoSize off, the size stays whatever the owner set.
        /// </summary>
        private void UpdateSize()
        {
            if (!AutoSize || Font == null) return;
            Size = GetSize(Text, Font, Outline, PaddingBottom);
        }

        /// <summary>
        /// For example, text measured at 40x14 with an outline becomes 42x16, and a PaddingBottom
        /// of 3 gives 42x19. Null or empty text gives Size.Empty, so an empty AutoSize label
        /// shrinks to 0x0.
        /// </summary>
        public static Size GetSize(string text, Font font, bool outline, int paddingBottom)
        {
            if (string.IsNullOrEmpty(text)) return Size.Empty;
            Size size = TextRenderer.MeasureText(text, font);
            if (outline) size = new Size(size.Width + 2, size.Height + 2);
            return new Size(size.Width, size.Height + paddingBottom);
        }

        /// <summary>The size the label's text takes when wrapped at the given width.</summary>
        public static Size GetHeight(DXLabel label, int width)
        {
            // The text is measured wrapped at the given width with unbounded height, and WordBreak
            // is always added. The outline's 2 px are counted but PaddingBottom is not, unlike
            // GetSize.
            Size size = TextRenderer.MeasureText(label.Text ?? string.Empty, label.Font, new Size(width, int.MaxValue), label.DrawFormat | TextFormatFlags.WordBreak);
            if (label.Outline) size = new Size(size.Width + 2, size.Height + 2);
            return size;
        }

        /// <summary>
        /// This holds the same handle as ControlTexture. Its default value (IsValid false) means no
        /// texture exists yet.
        /// </summary>
        private RenderTexture labelTexture;

        /// <summary>The label paints its texture with GDI+ through a lock rather than as a render target.</summary>
        protected override void CreateTexture()
        {
            // A zero-sized label returns here with TextureValid left as it was, so no texture is
            // created.
            if (Size.Width <= 0 || Size.Height <= 0) return;
            // A new texture is made only when none exists or the size changed. Otherwise the
            // existing one is repainted in place.
            if (!labelTexture.IsValid || TextureSize != Size)
            {
                DisposeTexture();
                TextureSize = Size;
                ControlTexture = labelTexture = RenderingPipelineManager.CreateTexture(Size, RenderTextureFormat.A8R8G8B8, RenderTextureUsage.Dynamic, RenderTexturePool.Managed);
                RenderingPipelineManager.RegisterControlCache(this);
            }
            Color top = GradientTopColour.IsEmpty ? ForeColour : GradientTopColour;
            // Without Gradient the bottom equals the top, so every row gets the same colour. With
            // Gradient and no bottom colour set, a top of (255,200,100,50) gives a bottom of
            // (255,120,60,30).
            Color bottom = !Gradient ? top : GradientBottomColour.IsEmpty ? Color.FromArgb(top.A, top.R * 3 / 5, top.G * 3 / 5, top.B * 3 / 5) : GradientBottomColour;
            // Passing Color.Empty as the outline (alpha 0) tells RenderText to skip the outline.
            using (Bitmap text = RenderText(Text, Font, Size, Gradient ? top : ForeColour, Outline ? OutlineColour : Color.Empty, DrawFormat, bottom, BackColour))
            using (TextureLock locked = RenderingPipelineManager.LockTexture(labelTexture, TextureLockMode.WriteOnly))
            {
                // The 32bpp ARGB layout matches the A8R8G8B8 texture byte for byte. Rows are
                // copied one at a time because the bitmap Stride and the texture Pitch need not
                // equal Width*4.
                BitmapData data = text.LockBits(new Rectangle(Point.Empty, Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                byte[] row = new byte[Size.Width * 4];
                for (int y = 0; y < Size.Height; y++)
                {
                    Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                    Marshal.Copy(row, 0, IntPtr.Add(locked.DataPointer, y * locked.Pitch), row.Length);
                }
                text.UnlockBits(data);
            }
            TextureValid = true;
            RefreshTextureExpiry();
        }

        public override void DisposeTexture()
        {
            // Resetting to default makes the next CreateTexture see !IsValid and allocate a new
            // texture.
            if (labelTexture.IsValid) RenderingPipelineManager.ReleaseTexture(labelTexture);
            labelTexture = default;
            base.DisposeTexture();
        }

        /// <summary>
        /// GDI text carries no alpha, so it is drawn white on black and the brightness becomes the
        /// coverage (SharpUITextRasterizer); the outline is that layer drawn in the outline colour
        /// one pixel around.
        /// </summary>
        internal static Bitmap RenderText(string text, Font font, Size size, Color colour, Color outline, TextFormatFlags format, Color bottom, Color back)
        {
            // The bitmap is at least 1x1, because Bitmap rejects zero dimensions.
            Bitmap result = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height), PixelFormat.Format32bppArgb);
            bool outlined = outline.A > 0;
            // Outlined text is laid out 1 px inside the edges so that the offset outline copies
            // stay inside the bitmap. For example, 42x16 gives a text rectangle of (1,1,40,14).
            Rectangle bounds = outlined ? new Rectangle(1, 1, size.Width - 2, size.Height - 2) : new Rectangle(Point.Empty, size);
            using Graphics g = Graphics.FromImage(result);
            g.Clear(back.A > 0 ? back : Color.Transparent);
            // With no text or no font, the cleared background is returned.
            if (string.IsNullOrEmpty(text) || font == null) return result;
            // The outline layer uses the outline colour at both ends, so it has no gradient. It is
            // drawn at the eight neighbouring offsets, and the main layer is drawn over it at
            // (0,0).
            if (outlined)
                using (Bitmap layer = Layer(text, font, size, bounds, outline, outline, format))
                    for (int x = -1; x <= 1; x++)
                        for (int y = -1; y <= 1; y++)
                            if (x != 0 || y != 0) g.DrawImageUnscaled(layer, x, y);
            using (Bitmap layer = Layer(text, font, size, bounds, colour, bottom, format))
                g.DrawImageUnscaled(layer, 0, 0);
            return result;
        }

        private static Bitmap Layer(string text, Font font, Size size, Rectangle bounds, Color ink, Color bottom, TextFormatFlags format)
        {
            // The rasterizer's coverage is the alpha; each covered pixel takes the ink colour
            // straight (not premultiplied) in an Argb bitmap that GDI+ blends correctly. A
            // gradient recolours each row from the ink colour at the top to the bottom colour.
            using Bitmap surface = SharpUITextRasterizer.CreateSurface(text, font, size, bounds, Color.FromArgb(ink.A, 255, 255, 255), format);
            Bitmap layer = new Bitmap(surface.Width, surface.Height, PixelFormat.Format32bppArgb);
            Rectangle all = new Rectangle(Point.Empty, surface.Size);
            BitmapData source = surface.LockBits(all, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            BitmapData target = layer.LockBits(all, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            byte[] row = new byte[all.Width * 4];
            for (int y = 0; y < all.Height; y++)
            {
                // t runs from 0 on the top row to 1 on the bottom row, and a single-row surface
                // uses 0. For example, with height 15, row 7 gives t = 0.5, so red going from 255
                // to 120 becomes 187 after truncation.
                float t = all.Height > 1 ? y / (float)(all.Height - 1) : 0F;
                byte r = (byte)(ink.R + (bottom.R - ink.R) * t), g = (byte)(ink.G + (bottom.G - ink.G) * t), b = (byte)(ink.B + (bottom.B - ink.B) * t);
                Marshal.Copy(IntPtr.Add(source.Scan0, y * source.Stride), row, 0, row.Length);
                for (int i = 0; i < row.Length; i += 4)
                    if (row[i + 3] != 0) { row[i] = b; row[i + 1] = g; row[i + 2] = r; }
                Marshal.Copy(row, 0, IntPtr.Add(target.Scan0, y * target.Stride), row.Length);
            }
            surface.UnlockBits(source);
            layer.UnlockBits(target);
            return layer;
        }
    }
}
