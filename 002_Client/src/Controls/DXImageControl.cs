/*
 * Draws one image from a loaded image library over the base control drawing, sizing the control to
 * the image unless FixedSize is set. Changing the library, the index or FixedSize re-sizes the
 * control through UpdateSize. Drawing saves the pipeline's opacity and blend state, applies
 * blending, fading or grayscale for this image alone, then restores them in a finally.
 */
using Client.Envir;
using Library;
using Shared.Envir;
using Shared.Rendering;
using System;
using System.Drawing;

namespace Client.Controls
{
    /// <summary>
    /// Draws one image of a MirLibrary. Unless FixedSize is set the control takes the image's size.
    /// </summary>
    public class DXImageControl : DXControl
    {
        public DXImageControl()
        {
            DrawImage = true;
            ImageOpacity = 1F;
            ForeColour = Color.White;
        }

        public LibraryFile LibraryFile
        {
            get => _LibraryFile;
            set
            {
                _LibraryFile = value;
                // When the file is not in CEnvir.LibraryList, Library becomes null and the control
                // draws no image.
                CEnvir.LibraryList.TryGetValue(value, out MirLibrary library);
                Library = library;
            }
        }
        private LibraryFile _LibraryFile;

        public MirLibrary Library
        {
            get => _Library;
            set { if (_Library == value) return; _Library = value; UpdateSize(); }
        }
        private MirLibrary _Library;

        public int Index
        {
            get => _Index;
            set { if (_Index == value) return; _Index = value; UpdateSize(); }
        }
        private int _Index;

        public bool FixedSize
        {
            get => _FixedSize;
            set { if (_FixedSize == value) return; _FixedSize = value; UpdateSize(); }
        }
        private bool _FixedSize;

        public event EventHandler<EventArgs> DrawImageChanged;
        public bool DrawImage
        {
            get => _DrawImage;
            set { if (_DrawImage == value) return; _DrawImage = value; DrawImageChanged?.Invoke(this, EventArgs.Empty); }
        }
        private bool _DrawImage;

        /// <summary>Hit test on the image's visible pixels rather than its rectangle.</summary>
        public bool PixelDetect { get; set; }
        /// <summary>Draw at the image's own offset.</summary>
        public bool UseOffSet { get; set; }
        public Point ImageOffset { get; set; }
        public float ImageOpacity { get; set; }
        public bool GrayScale { get; set; }
        public bool Blend { get; set; }
        public BlendMode BlendMode { get; set; } = BlendMode.NORMAL;
        public float RenderScale { get; set; } = 1F;

        private void UpdateSize()
        {
            // An empty size from the library leaves Size as it was. Scaled sizes truncate: a 33x20
            // image at RenderScale 1.5 gives 49x30.
            if (FixedSize || Library == null || Index < 0) return;
            Size size = Library.GetSize(Index);
            if (!size.IsEmpty) Size = RenderScale == 1F ? size : new Size((int)(size.Width * RenderScale), (int)(size.Height * RenderScale));
        }

        public override bool IsMouseOver(Point p)
        {
            if (!base.IsMouseOver(p)) return false;
            // Pixel detection runs only when enabled with an image; the point is made local to
            // DisplayArea before asking the library.
            if (!PixelDetect || Library == null || !DrawImage) return true;
            return Library.VisiblePixel(Index, new Point(p.X - DisplayArea.X, p.Y - DisplayArea.Y), true);
        }

        protected override void DrawControl()
        {
            base.DrawControl();
            DrawMirTexture();
        }

        protected virtual void DrawMirTexture()
        {
            if (!DrawImage || Library == null || Index < 0) return;
            // The library may give a source rectangle within a shared texture; when it does not,
            // the whole image size is used.
            if (!Library.TryGetTexture(Index, ImageType.Image, out MirImage image, out RenderTexture texture, out Rectangle? source) || !texture.IsValid) return;
            Rectangle area = DisplayArea;
            if (UseOffSet) area.Offset(Library.GetOffSet(Index));
            area.Offset(ImageOffset);
            Size size = source?.Size ?? Library.GetSize(Index);
            area.Size = size;
            float opacity = RenderingPipelineManager.GetOpacity();
            bool blending = RenderingPipelineManager.IsBlending();
            float rate = RenderingPipelineManager.GetBlendRate();
            BlendMode mode = RenderingPipelineManager.GetBlendMode();
            try
            {
                // With Blend, ImageOpacity is passed as the blend rate; without it, it multiplies
                // the inherited opacity.
                if (Blend) RenderingPipelineManager.SetBlend(true, ImageOpacity, BlendMode);
                else if (ImageOpacity < 1F) RenderingPipelineManager.SetOpacity(opacity * ImageOpacity);
                if (GrayScale) RenderingPipelineManager.EnableGrayscaleEffect();
                PresentTexture(texture, source ?? new Rectangle(Point.Empty, size), Parent, area, IsEnabled ? ForeColour : Color.FromArgb(75, 75, 75), this, 0, 0, RenderScale);
            }
            finally
            {
                if (GrayScale) RenderingPipelineManager.DisableSpriteShaderEffect();
                if (Blend) RenderingPipelineManager.SetBlend(blending, rate, mode);
                RenderingPipelineManager.SetOpacity(opacity);
            }
            // Pushing the image's expiry forward on each draw keeps it in the library's cache
            // while it is shown.
            image.ExpireTime = CEnvir.Now + Config.CacheDuration;
        }
    }
}
