/*
 * Shows embedded selection artwork as a centred crop that fills the control at the viewport's
 * aspect ratio. TryCreate loads and validates the image into a premultiplied bitmap and returns
 * null instead of throwing. DrawControl uploads the bitmap to a texture on demand and draws the
 * crop. A draw exception is stored rather than thrown, and it stops further drawing. The next
 * Process call reports it by hiding the control and raising RenderFailed, while DisposeTexture and
 * Dispose release the texture and the bitmap separately.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using Client.Scenes.Views;
using Shared.Rendering;

namespace Client.Controls
{
    public sealed class SakuraSelectBackground : DXControl
    {
        internal const string ResourceName = "Client.Assets.SakuraSelect.selection-background.png";

        private Bitmap artwork;
        private RenderTexture texture;
        /// <summary>
        /// Set by a failed draw; from then on DrawControl returns early and Process reports it.
        /// </summary>
        private Exception failure;

        public event EventHandler RenderFailed;
        /// <summary>
        /// Counts texture uploads; it grows again each time the texture has to be recreated after
        /// DisposeTexture.
        /// </summary>
        internal int Uploads { get; private set; }
        internal Size ArtworkSize => artwork?.Size ?? Size.Empty;

        /// <summary>
        /// Private so instances come only from TryCreate; the control takes ownership of source and
        /// disposes it in Dispose.
        /// </summary>
        private SakuraSelectBackground(Bitmap source)
        {
            artwork = source;
            PassThrough = true;
            IsControl = false;
            DrawTexture = false;
            CacheInParent = false;
        }

        internal static Bitmap LoadArtwork()
        {
            using var stream = typeof(SakuraSelectBackground).Assembly.GetManifestResourceStream(ResourceName)
                ?? throw new InvalidOperationException("Selection artwork is missing.");
            using var loaded = new Bitmap(stream);
            // Accepts 1024x720 up to 8192x8192; anything outside throws, which TryCreate turns
            // into null.
            if (loaded.Width < 1024 || loaded.Height < 720 || loaded.Width > 8192 || loaded.Height > 8192)
                throw new InvalidOperationException("Invalid selection artwork dimensions.");

            // Redraws into 32bpp premultiplied ARGB with SourceCopy so alpha is copied rather than
            // blended; the decoded bitmap and stream are disposed on return.
            var canonical = new Bitmap(loaded.Width, loaded.Height, PixelFormat.Format32bppPArgb);
            using var g = Graphics.FromImage(canonical);
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            g.DrawImageUnscaled(loaded, 0, 0);
            return canonical;
        }

        internal static SakuraSelectBackground TryCreate()
        {
            try { return new(LoadArtwork()); }
            catch (Exception ex)
            {
                Trace.TraceWarning("Selection artwork unavailable: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Trims width or height around the centre to match the viewport ratio. Example: image
        /// 1920x1080 in viewport 1024x768 has ratio 1.778 &gt; 1.333, so width = round(1080*1.333)
        /// = 1440 and the result is (240, 0, 1440, 1080). Any non-positive size yields
        /// Rectangle.Empty.
        /// </summary>
        internal static Rectangle Crop(Size image, Size viewport)
        {
            if (image.Width <= 0 || image.Height <= 0 || viewport.Width <= 0 || viewport.Height <= 0)
                return Rectangle.Empty;

            var viewportRatio = (double)viewport.Width / viewport.Height;
            var imageRatio = (double)image.Width / image.Height;
            int width = image.Width, height = image.Height;
            if (imageRatio > viewportRatio)
                width = Math.Clamp((int)Math.Round(height * viewportRatio), 1, image.Width);
            else
                height = Math.Clamp((int)Math.Round(width / viewportRatio), 1, image.Height);

            return new Rectangle((image.Width - width) / 2, (image.Height - height) / 2, width, height);
        }

        protected override void DrawControl()
        {
            if (artwork == null || failure != null) return;
            try
            {
                // Uploads lazily on first draw, and again after DisposeTexture resets the field.
                if (!texture.IsValid)
                {
                    texture = SakuraChatArtwork.Upload(artwork);
                    Uploads++;
                }
                RenderingPipelineManager.RegisterControlCache(this);
                RefreshTextureExpiry();

                var target = Client.Envir.CEnvir.Target;
                // Uses the client-pixel size when a target exists, otherwise the logical area, so
                // the crop ratio follows the client area the control covers.
                var viewport = target?.LogicalToClient(DisplayArea).Size ?? DisplayArea.Size;
                SakuraChatArtwork.DrawPatch(texture, Crop(artwork.Size, viewport), DisplayArea, this);
            }
            catch (Exception ex) { failure = ex; }
        }

        public override void Process()
        {
            base.Process();
            // Reports at most once, since setting Visible false makes later calls return here.
            if (failure == null || !Visible) return;

            Trace.TraceWarning("Selection artwork render failed: {0}", failure.Message);
            Visible = false;
            RenderFailed?.Invoke(this, EventArgs.Empty);
        }

        public override void DisposeTexture()
        {
            if (texture.IsValid) RenderingPipelineManager.ReleaseTexture(texture);
            texture = default;
            base.DisposeTexture();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                artwork?.Dispose();
                artwork = null;
                // Drops subscribers so the disposed control holds no references to them.
                RenderFailed = null;
            }
            base.Dispose(disposing);
        }
    }
}
