/*
 * Plays a looping sequence of JPEG frames from an archive as a full-area backdrop, decoding frames
 * on a background task while the UI thread draws. Process swaps in a decoded pending bitmap, picks
 * the frame for the elapsed time and starts a single worker if none is running. DecodeFrames keeps
 * loading the most recently requested frame until it catches up, exchanging results with Process
 * through fields guarded by the gate lock. A decode or draw failure hides the control and raises
 * PlaybackFailed once.
 */
using Client.Envir;
using Shared.Rendering;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading.Tasks;

namespace Client.Controls
{
    /// <summary>Displays the authored animated Sakura login artwork.</summary>
    public sealed class SakuraLoginBackground : DXControl
    {
        public const int FrameCount = 336;
        public const int FramesPerSecond = 24;
        public static readonly Size FrameSize = new(1016, 720);
        public event EventHandler PlaybackFailed;

        private readonly LoginFrameArchive frames;
        /// <summary>
        /// Guards the fields the decode task shares with the UI thread.
        /// </summary>
        private readonly object gate = new();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private Bitmap current;
        private Bitmap backdrop;
        private Bitmap pending;
        private RenderTexture frameTexture;
        private RenderTexture backdropTexture;
        /// <summary>
        /// Set when current holds a bitmap not yet copied into frameTexture.
        /// </summary>
        private bool dirty = true;
        private bool decoding;
        private bool closed;
        private bool failed;
        private int requestedFrame;
        private Exception decodeError;

        private SakuraLoginBackground(LoginFrameArchive frames, Bitmap first, Bitmap backdrop)
        {
            this.frames = frames;
            this.current = first;
            this.backdrop = backdrop;
            CacheInParent = false;
            PassThrough = true;
            IsControl = false;
            DrawTexture = false;
        }

        /// <summary>
        /// Returns null instead of throwing when the archive, the first frame or the backdrop
        /// cannot be loaded, releasing whatever was already opened.
        /// </summary>
        public static SakuraLoginBackground TryCreate(string archivePath)
        {
            Bitmap first = null;
            Bitmap backdrop = null;
            LoginFrameArchive archive = null;
            try
            {
                archive = new LoginFrameArchive(archivePath, FrameCount);
                first = archive.Load(FramePath(0), FrameSize);
                backdrop = archive.Load("backdrop.jpg", new Size(508, 360));
                return new SakuraLoginBackground(archive, first, backdrop);
            }
            catch (Exception ex)
            {
                first?.Dispose();
                backdrop?.Dispose();
                archive?.Dispose();
                Trace.TraceWarning("Sakura login unavailable: {0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Frame 7 maps to frame-0007.jpg.
        /// </summary>
        private static string FramePath(int frame) => $"frame-{frame:D4}.jpg";

        /// <summary>
        /// The loop lasts 336/24 = 14 seconds; at 15.5 seconds the position is 1.5 seconds into the
        /// loop, giving frame 36. NaN, infinite and negative times give frame 0.
        /// </summary>
        public static int FrameAt(double seconds)
        {
            if (!double.IsFinite(seconds) || seconds < 0) return 0;
            return (int)(seconds % (FrameCount / (double)FramesPerSecond) * FramesPerSecond);
        }

        /// <summary>
        /// Scales uniformly to fit and then centres: a 1016x720 frame in an 800x600 area scales by
        /// about 0.787 to 800x567, offset about 16.5 pixels down. Empty sizes give
        /// RectangleF.Empty.
        /// </summary>
        public static RectangleF Fit(Size image, Rectangle bounds)
        {
            if (image.Width <= 0 || image.Height <= 0 || bounds.Width <= 0 || bounds.Height <= 0) return RectangleF.Empty;
            var scale = Math.Min((float)bounds.Width / image.Width, (float)bounds.Height / image.Height);
            var width = image.Width * scale;
            var height = image.Height * scale;
            return new RectangleF(bounds.X + (bounds.Width - width) / 2F,
                bounds.Y + (bounds.Height - height) / 2F, width, height);
        }

        public override void Process()
        {
            base.Process();
            if (closed || failed) return;

            lock (gate)
            {
                if (decodeError != null) { failed = true; }
                else
                {
                    // The previous bitmap is disposed here, on the UI thread, only once a newer
                    // decoded one is ready.
                    if (pending != null) { current.Dispose(); current = pending; pending = null; dirty = true; }
                    var frame = FrameAt(clock.Elapsed.TotalSeconds);
                    if (frame != requestedFrame)
                    {
                        requestedFrame = frame;
                        // Only one worker runs at a time; a running worker picks up the new
                        // requestedFrame itself.
                        if (!decoding)
                        {
                            decoding = true;
                            Task.Run(DecodeFrames);
                        }
                    }
                    return;
                }
            }

            // Reached only once decodeError is set; failed keeps later calls from repeating this.
            Visible = false;
            Trace.TraceWarning("Sakura login playback stopped: {0}", decodeError.Message);
            PlaybackFailed?.Invoke(this, EventArgs.Empty);
        }

        private void DecodeFrames()
        {
            while (true)
            {
                int frame;
                // Reads the latest request under the lock, then decodes outside it so Process is
                // not blocked by the load.
                lock (gate)
                {
                    if (closed) { decoding = false; return; }
                    frame = requestedFrame;
                }

                Bitmap next;
                try { next = frames.Load(FramePath(frame), FrameSize); }
                catch (Exception ex)
                {
                    lock (gate) { decodeError = ex; decoding = false; }
                    return;
                }

                lock (gate)
                {
                    if (closed) { next.Dispose(); decoding = false; return; }
                    // A decoded frame that Process has not yet taken is dropped in favour of the
                    // newer one.
                    pending?.Dispose();
                    pending = next;
                    // If Process asked for another frame during the load, the loop decodes again.
                    if (requestedFrame == frame) { decoding = false; return; }
                }
            }
        }

        /// <summary>
        /// The texture is created lazily at the bitmap's size, and the locked memory is wrapped in
        /// a premultiplied ARGB bitmap using the lock's pitch so GDI+ draws straight into it.
        /// </summary>
        private static void Upload(ref RenderTexture texture, Bitmap bitmap)
        {
            if (!texture.IsValid) texture = RenderingPipelineManager.CreateTexture(bitmap.Size);
            using var texture_lock = RenderingPipelineManager.LockTexture(texture, TextureLockMode.ReadWrite);
            using var wrapper = new Bitmap(bitmap.Width, bitmap.Height, texture_lock.Pitch, PixelFormat.Format32bppPArgb, texture_lock.DataPointer);
            using var graphics = Graphics.FromImage(wrapper);
            graphics.DrawImageUnscaled(bitmap, 0, 0);
        }

        protected override void DrawControl()
        {
            if (closed || failed) return;
            try
            {
                if (!backdropTexture.IsValid) Upload(ref backdropTexture, backdrop);
                if (dirty || !frameTexture.IsValid) { Upload(ref frameTexture, current); dirty = false; }
                RenderingPipelineManager.RegisterControlCache(this);
                RefreshTextureExpiry();
                var previousFilter = RenderingPipelineManager.GetTextureFilter();
                var previousOpacity = RenderingPipelineManager.GetOpacity();
                try
                {
                    RenderingPipelineManager.SetTextureFilter(TextureFilterMode.Linear);
                    RenderingPipelineManager.SetOpacity(Opacity);
                    // The backdrop is stretched over the whole DisplayArea, and the frame is drawn
                    // over it letterboxed by Fit, both with linear filtering.
                    RenderingPipelineManager.DrawTexture(backdropTexture, new Rectangle(Point.Empty, backdrop.Size), DisplayArea, Color.White);
                    RenderingPipelineManager.DrawTexture(frameTexture, new Rectangle(Point.Empty, FrameSize), Fit(FrameSize, DisplayArea), Color.White);
                }
                finally
                {
                    RenderingPipelineManager.SetOpacity(previousOpacity);
                    RenderingPipelineManager.SetTextureFilter(previousFilter);
                }
            }
            catch (Exception ex) { lock (gate) decodeError = ex; }
        }

        public override void DisposeTexture()
        {
            if (frameTexture.IsValid) RenderingPipelineManager.ReleaseTexture(frameTexture);
            if (backdropTexture.IsValid) RenderingPipelineManager.ReleaseTexture(backdropTexture);
            // Clearing the handles and marking dirty makes the next DrawControl recreate and
            // refill both textures.
            frameTexture = backdropTexture = default;
            dirty = true;
            base.DisposeTexture();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // closed is set under the lock so a running decode task disposes its result and
                // exits instead of publishing it.
                lock (gate) { closed = true; pending?.Dispose(); pending = null; }
                current?.Dispose(); current = null;
                backdrop?.Dispose(); backdrop = null;
                frames.Dispose();
                PlaybackFailed = null;
                clock.Stop();
            }
            base.Dispose(disposing);
        }
    }
}
