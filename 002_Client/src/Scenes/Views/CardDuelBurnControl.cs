/*
 * Plays a burn animation for one card. The card is drawn once into an off-screen target the size
 * of the back buffer. On each frame, every 1-px column of that snapshot is copied down only to a
 * shrinking, noisy height, and a CPU-drawn flame texture is laid over it. The snapshot is captured
 * again when the back-buffer size or the card's display area changes. A failed capture ends the
 * animation through Finished, while a failed fire pass only stops the flames. The card's instance
 * id seeds the noise, so the burn edge stays the same for the whole animation.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Client.Controls;
using Client.Envir;
using Library.CardDuel;
using Shared.Rendering;

namespace Client.Scenes.Views;

internal sealed class CardDuelBurnControl : DXControl
{
        private readonly CardDuelCardControl _card;
        /// <summary>
        /// The render target holding the captured card. Its coordinates match the screen, because
        /// the card draws at its own DisplayArea.
        /// </summary>
        private RenderTargetResource _snapshot;
        /// <summary>
        /// The card's display area at capture time. It is used as the source offset into the
        /// snapshot and to detect movement.
        /// </summary>
        private Rectangle _capturedArea;
        private Size _bufferSize;
        private bool _captureFailed;
        private readonly long _started;
        private readonly int _seed;
        private RenderTexture _fireTexture;
        private int[] _firePixels;
        private bool _fireFailed;
        /// <summary>
        /// The whole-millisecond elapsed value last rasterized. The -1 start value forces the first
        /// frame to be drawn.
        /// </summary>
        private int _fireFrame = -1;

        public CardDuelBurnControl(CardDuelCardView card, long started)
        {
            _started = started;
            _seed = card.InstanceId;
            DrawTexture = false;
            Border = false;
            IsControl = false;
            PassThrough = true;
            CacheInParent = false;

            // The inner 104x136 card is a child of this control and supplies the artwork. This
            // control takes its size.
            _card = new CardDuelCardControl(new Size(104, 136))
            {
                Parent = this,
                Location = Point.Empty,
                IsControl = false,
                PassThrough = true,
            };
            _card.SetCard(card);
            _card.SetZoneHighlight(CardDuelHighlight.None, true);
            Size = _card.Size;
        }

        /// <summary>
        /// True once 600 ms have passed, or at once after a capture failure.
        /// </summary>
        public bool Finished => _captureFailed || Environment.TickCount64 - _started >= CardDuelBurnPresentation.DurationMilliseconds;

        public override void Draw()
        {
            if (!IsVisible || Finished) return;

            double elapsed = Environment.TickCount64 - _started;
            double progress = CardDuelBurnPresentation.Progress(elapsed);

            // If capture fails, nothing is drawn on this frame and Finished turns true.
            if (!EnsureSnapshot()) return;

            // Each column copies its own slice of the captured area from the top down to
            // RemainingHeight. Columns that have fully burned (height 0) are skipped.
            for (int x = 0; x < Size.Width; x++)
            {
                int width = Math.Min(CardDuelBurnPresentation.StripWidth, Size.Width - x);
                int height = CardDuelBurnPresentation.RemainingHeight(Size.Height, x, progress, _seed);
                if (height == 0) continue;

                Rectangle source = new Rectangle(_capturedArea.X + x, _capturedArea.Y, width, height);
                Rectangle destination = new Rectangle(DisplayArea.X + x, DisplayArea.Y, width, height);
                PresentTexture(_snapshot.Texture, source, Parent, destination, Color.White, this, 0, 0, 1f, true);
            }

            DrawFire(elapsed);
        }

        private void DrawFire(double elapsed)
        {
            if (_fireFailed) return;

            Size fireSize = CardDuelBurnPresentation.FireSize(Size);

            try
            {
                // The texture and pixel buffer are created on first use. A 104x136 card needs a
                // 112x176 texture, which is 19,712 ints.
                if (!_fireTexture.IsValid)
                {
                    _fireTexture = RenderingPipelineManager.CreateTexture(fireSize, RenderTextureFormat.A8R8G8B8, RenderTextureUsage.None, RenderTexturePool.Managed);
                    _firePixels = new int[fireSize.Width * fireSize.Height];
                }

                // The fire is rasterized at most once per whole millisecond of elapsed time.
                // Repeated draws within the same millisecond reuse the texture.
                int frame = (int)elapsed;
                if (_fireFrame != frame)
                {
                    CardDuelBurnPresentation.RasterizeFire(Size, elapsed, _seed, _firePixels);

                    using (TextureLock textureLock = RenderingPipelineManager.LockTexture(_fireTexture, TextureLockMode.DiscardContents))
                    {
                        // Rows are copied one at a time because the locked pitch can be wider than
                        // Width × 4 bytes.
                        for (int y = 0; y < fireSize.Height; y++)
                            Marshal.Copy(_firePixels, y * fireSize.Width, IntPtr.Add(textureLock.DataPointer, y * textureLock.Pitch), fireSize.Width);
                    }

                    _fireFrame = frame;
                }

                // The texture reaches FireMarginX past each side and FireMarginTop above the card,
                // leaving room for flames that rise above the burn edge.
                Rectangle area = new Rectangle(DisplayArea.X - CardDuelBurnPresentation.FireMarginX, DisplayArea.Y - CardDuelBurnPresentation.FireMarginTop, fireSize.Width, fireSize.Height);
                PresentTexture(_fireTexture, Parent, area, Color.White, Parent, 0, 0, 1f, true);
            }
            catch (Exception ex)
            {
                // After any error the fire stays off for the rest of the animation, but the column
                // burn keeps running.
                _fireFailed = true;
                CEnvir.SaveException(ex);
            }
        }

        private bool EnsureSnapshot()
        {
            Size bufferSize = RenderingPipelineManager.GetBackBufferSize();
            // The existing snapshot is reused only while it is valid and neither the buffer size
            // nor the card position has changed.
            if (_snapshot.IsValid && _bufferSize == bufferSize && _capturedArea == _card.DisplayArea)
                return true;

            ReleaseSnapshot();

            RenderSurface previousSurface = RenderingPipelineManager.GetCurrentSurface();
            float previousOpacity = RenderingPipelineManager.GetOpacity();

            try
            {
                _snapshot = RenderingPipelineManager.CreateRenderTarget(bufferSize);
                RenderingPipelineManager.SetSurface(_snapshot.Surface);
                // The target is cleared to transparent so the snapshot holds only the card's
                // pixels.
                RenderingPipelineManager.Clear(RenderClearFlags.Target, Color.Transparent, 0f, 0, Array.Empty<Rectangle>());
                RenderingPipelineManager.SetOpacity(1f);

                // The card draws at its DisplayArea in screen coordinates. That is why
                // _capturedArea works directly as the source rectangle origin.
                _card.Draw();

                _capturedArea = _card.DisplayArea;
                _bufferSize = bufferSize;
                return true;
            }
            catch (Exception ex)
            {
                _captureFailed = true;
                CEnvir.SaveException(ex);
                return false;
            }
            finally
            {
                RenderingPipelineManager.SetSurface(previousSurface);
                RenderingPipelineManager.SetOpacity(previousOpacity);

                // A target created before the error is released, so a failed capture holds no GPU
                // resource.
                if (_captureFailed)
                    ReleaseSnapshot();
            }
        }

        private void ReleaseSnapshot()
        {
            if (_snapshot.IsValid)
                RenderingPipelineManager.ReleaseRenderTarget(_snapshot);

            // Resetting to default makes IsValid false, so the next EnsureSnapshot recreates the
            // target.
            _snapshot = default;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                ReleaseSnapshot();

                if (_fireTexture.IsValid)
                    RenderingPipelineManager.ReleaseTexture(_fireTexture);

                _fireTexture = default;
                _firePixels = null;
            }

            base.Dispose(disposing);
        }
}
