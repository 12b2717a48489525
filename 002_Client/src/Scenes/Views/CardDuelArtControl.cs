/*
 * Draws one image from the CardDuel library, but only once the library's size for that image
 * equals the control's fixed native size. It then adds a second, additive light pass on top. The
 * light's strength comes from an animated highlight role when one is set, and from a steady
 * brightness boost otherwise. Process and DrawControl both re-check the asset on every frame, so a
 * library that arrives late starts drawing without any extra call. Changing the role or the boost
 * rebuilds the parent's cached image. DrawArtworkLight puts blend, opacity and grayscale state
 * back as it found them, even when presenting throws.
 */
using System;
using System.Drawing;
using Client.Controls;
using Client.Envir;
using Library;
using Shared.Envir;
using Shared.Rendering;

namespace Client.Scenes.Views;

internal sealed class CardDuelArtControl : DXImageControl
{
        /// <summary>
        /// Held in 0..1 by the setter. It is read only when HighlightRole is None.
        /// </summary>
        private float _brightnessBoost;
        private CardDuelHighlight _highlightRole;

        internal CardDuelHighlight HighlightRole
        {
            get => _highlightRole;
            set
            {
                if (_highlightRole == value) return;

                _highlightRole = value;
                // When CardDuelHighlightStyle.Animated reports the role as animated, the control
                // leaves the parent's cache so its light can change from frame to frame. Other
                // roles go back to being cached.
                CacheInParent = !CardDuelHighlightStyle.Animated(value);
                // The parent's cached image still shows the old highlight, so it is rebuilt in
                // either case.
                InvalidateParentChildCache();
            }
        }

        public float BrightnessBoost
        {
            get => _brightnessBoost;
            set
            {
                // The value is clamped before the comparison. For example, setting 1.5 while the
                // boost is already 1 changes nothing and does not rebuild the parent cache.
                float clamped = Math.Clamp(value, 0f, 1f);
                if (_brightnessBoost == clamped) return;

                _brightnessBoost = clamped;
                InvalidateParentChildCache();
            }
        }

        /// <summary>
        /// DrawImage starts false, so nothing is drawn until RefreshAsset confirms that the library
        /// image has exactly nativeSize. The control passes input through and is not interactive.
        /// </summary>
        public CardDuelArtControl(int imageIndex, Size nativeSize)
        {
            FixedSize = true;
            Size = nativeSize;
            LibraryFile = LibraryFile.CardDuel;
            Index = imageIndex;
            DrawImage = false;
            DrawTexture = false;
            PixelDetect = false;
            PassThrough = true;
            IsControl = false;
        }

        internal void RefreshAsset()
        {
            // The library is attached lazily. If CardDuel is not yet in CEnvir.LibraryList,
            // Library stays null and the next frame tries again.
            if (Library == null && CEnvir.LibraryList.TryGetValue(LibraryFile.CardDuel, out MirLibrary library))
                Library = library;

            // For example, with Size 104x136 and a library size of 104x135, DrawImage stays false
            // and the base image is not drawn.
            DrawImage = Library != null && Library.GetSize(Index) == Size;
        }

        public override void Process()
        {
            base.Process();
            RefreshAsset();
        }

        protected override void DrawControl()
        {
            RefreshAsset();
            base.DrawControl();
        }

        protected override void DrawMirTexture()
        {
            base.DrawMirTexture();

            // With a role set, the strength is a 0.15 floor plus the role's time-based light.
            // Without a role, the clamped boost is used, so a boost of 0 skips the light pass.
            float strength = HighlightRole != CardDuelHighlight.None
                ? 0.15f + CardDuelHighlightStyle.Light(HighlightRole, Environment.TickCount64)
                : BrightnessBoost;

            MirImage image = default;
            RenderTexture texture = default;
            Rectangle? source = null;
            // The base image has already been drawn above, so an early return here only drops the
            // light pass.
            if (strength <= 0f || !IsEnabled || Library == null ||
                !Library.TryGetTexture(Index, ImageType.Image, out image, out texture, out source) || !texture.IsValid)
                return;

            // The same texture is drawn again over the control's on-screen area, tinted by
            // ForeColour and following the control's grayscale flag.
            DrawArtworkLight(texture, source, this, new Rectangle(DisplayArea.Location, Size), strength, ForeColour, GrayScale);
        }

        internal static void DrawArtworkLight(RenderTexture texture, Rectangle? source, DXControl control, Rectangle area, float strength, Color? tint = null, bool grayscale = false)
        {
            if (strength <= 0f) return;

            // This blend, opacity and effect state is shared by every later draw, so it is saved
            // here and restored in finally.
            bool oldBlending = RenderingPipelineManager.IsBlending();
            float oldRate = RenderingPipelineManager.GetBlendRate();
            BlendMode oldMode = RenderingPipelineManager.GetBlendMode();
            float oldOpacity = RenderingPipelineManager.GetOpacity();

            try
            {
                RenderingPipelineManager.SetOpacity(1f);
                // Opacity is forced to 1, so the blend rate alone sets how strong the HIGHLIGHT
                // pass is.
                RenderingPipelineManager.SetBlend(true, strength, BlendMode.HIGHLIGHT);
                if (grayscale)
                    RenderingPipelineManager.EnableGrayscaleEffect();

                DXControl.PresentTexture(texture, source, control.Parent, area, tint ?? Color.White, control, 0, 0, 1f, true);
            }
            finally
            {
                // The shader effect is turned off only when this call turned grayscale on.
                if (grayscale)
                    RenderingPipelineManager.DisableSpriteShaderEffect();

                RenderingPipelineManager.SetBlend(oldBlending, oldRate, oldMode);
                RenderingPipelineManager.SetOpacity(oldOpacity);
            }
        }
}
