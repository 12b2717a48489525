/*
 * Draws one card of a card duel and keeps its look in step with a CardDuelCardView. SetCard works
 * out whether the card is empty, face-down or face-up. It then sets the image indices, label text
 * and colours. Process rechecks texture readiness on every frame, so native frame, artwork and
 * back images replace the plain coloured box and placeholder glyph once they can be drawn.
 * Monsters in Defense position swap the card's width and height, and each child control asks the
 * owning card whether it is rotated and draws through its shared rotation transform. After the
 * children draw, shield, might and highlight overlays are painted, and the render pipeline's blend
 * and opacity state is saved and restored around them.
 */
using System;
using System.Drawing;
using System.Numerics;
using Client.Controls;
using Client.Envir;
using Library;
using Library.CardDuel;
using Shared.Envir;
using Shared.Rendering;

namespace Client.Scenes.Views
{
    public sealed class CardDuelCardControl : DXControl
    {
        /// <summary>
        /// Plain coloured backing behind the artwork area, tinted by card type. SetCard shows it
        /// only for face-up cards.
        /// </summary>
        private readonly CardDuelRotatableControl _artSurface;
        private readonly CardDuelRotatableImageControl _artImage;
        /// <summary>
        /// Fixed 54x49 artwork taken from the catalog's ImageIndex. RefreshCardFront shows it only
        /// while the main artwork is not ready.
        /// </summary>
        private readonly CardDuelRotatableImageControl _legacyArtImage;
        private readonly CardDuelRotatableImageControl _frameImage;
        private readonly CardDuelRotatableImageControl _cardBackImage;

        private readonly CardDuelRotatableLabel _nameLabel;
        private readonly CardDuelRotatableLabel _summaryLabel;
        /// <summary>
        /// Set together with _interactionSuppressed by SetZoneHighlight. A value other than None
        /// overrides the highlight the card would otherwise resolve.
        /// </summary>
        private CardDuelHighlight _zoneHighlight;
        private bool _interactionSuppressed;
        /// <summary>
        /// Placeholder glyph spanning the whole card. It shows while the card is face-down but the
        /// native back image is not ready yet.
        /// </summary>
        private readonly CardDuelRotatableLabel _temporaryBackLabel;
        /// <summary>
        /// Upright size of the card. All child layouts, fonts and transforms are computed from it,
        /// even while Size is swapped for Defense position.
        /// </summary>
        private readonly Size _normalSize;
        /// <summary>
        /// When above zero, IsMouseOver also accepts points inside HandHoverHitBounds, so the hover
        /// area grows by this amount.
        /// </summary>
        internal int HoverRestExtension { get; set; }

        private CardDuelCardView _card;
        private bool _defenseOrientation;
        private bool _hovered;
        private bool _selected;
        private bool _validTarget;
        private bool _invalidTarget;
        /// <summary>
        /// Last known native back/front visibility. The refresh methods compare against these and
        /// call UpdateVisualState only when one flips. While either is true, the fallback border is
        /// off and the background is transparent.
        /// </summary>
        private bool _nativeBackVisible;
        private bool _nativeFrontVisible;

        public CardDuelCardView Card => _card;
        public event EventHandler HoverEntered;
        public event EventHandler HoverExited;

        public bool Selected
        {
            get => _selected;
            set
            {
                // Returning on an unchanged value keeps repeated assignments from re-running
                // UpdateVisualState. ValidTarget and InvalidTarget follow the same pattern.
                if (_selected == value) return;
                _selected = value;
                UpdateVisualState();
            }
        }

        public bool ValidTarget
        {
            get => _validTarget;
            set
            {
                if (_validTarget == value) return;
                _validTarget = value;
                UpdateVisualState();
            }
        }

        public bool InvalidTarget
        {
            get => _invalidTarget;
            set
            {
                if (_invalidTarget == value) return;
                _invalidTarget = value;
                UpdateVisualState();
            }
        }

        /// <summary>
        /// Defaults to the hand card size from CardDuelLayout.
        /// </summary>
        public CardDuelCardControl()
            : this(new Size(CardDuelLayout.HandCardWidth, CardDuelLayout.HandCardHeight))
        {
        }

        public CardDuelCardControl(Size cardSize)
        {
            _normalSize = cardSize;
            Size = cardSize;
            Border = true;
            BorderSize = 1F;
            IsControl = true;
            DrawTexture = true;
            BackColour = System.Drawing.Color.FromArgb(58, 38, 20);
            BorderColour = System.Drawing.Color.FromArgb(173, 123, 52);
            // Each child gets its upright location twice. The constructor argument is used when
            // drawing rotated, and Location is used when drawing upright.
            Rectangle artworkBounds = CardDuelCardFrontPresentation.ArtworkBounds(_normalSize);

            _artSurface = new CardDuelRotatableControl(this, artworkBounds.Location)
            {
                Parent = this,
                Location = artworkBounds.Location,
                Size = artworkBounds.Size,
                DrawTexture = true,
                BackColour = System.Drawing.Color.FromArgb(36, 30, 32),
                PassThrough = true,
                Visible = false
            };

            // DrawImage and Visible start off. RefreshCardFront turns both on only once
            // CardDuelCardFrontArtwork.IsReady accepts this control.
            _artImage = new CardDuelRotatableImageControl(this, artworkBounds.Location)
            {
                Parent = this,
                Location = artworkBounds.Location,
                Size = _artSurface.Size,
                FixedSize = true,
                LibraryFile = LibraryFile.CardArt,
                Index = -1,
                DrawImage = false,
                PixelDetect = false,
                PassThrough = true,
                Visible = false
            };

            Point legacyArtworkLocation = CardDuelCardFrontPresentation.LegacyArtworkLocation(_normalSize);
            _legacyArtImage = new CardDuelRotatableImageControl(this, legacyArtworkLocation)
            {
                Parent = this,
                Location = legacyArtworkLocation,
                Size = new Size(54, 49),
                FixedSize = true,
                LibraryFile = LibraryFile.CardArt,
                Index = -1,
                DrawImage = false,
                PixelDetect = false,
                PassThrough = true,
                Visible = false
            };

            // Size still equals _normalSize at this point, so the frame covers the whole upright
            // card.
            _frameImage = new CardDuelRotatableImageControl(this, Point.Empty)
            {
                Parent = this,
                Location = Point.Empty,
                Size = Size,
                FixedSize = true,
                LibraryFile = LibraryFile.CardArt,
                Index = -1,
                PixelDetect = false,
                PassThrough = true,
                Visible = false
            };

            Rectangle nameBounds = CardDuelCardFrontPresentation.NameBounds(_normalSize);
            _nameLabel = CreateLabel(
                nameBounds.Location,
                nameBounds.Size,
                System.Drawing.Color.FromArgb(244, 220, 158),
                6f,
                System.Drawing.FontStyle.Bold);
            // Replaces the font CreateLabel set. Hand cards get 7.5, other cards at least 104 wide
            // get 7, and smaller ones get 6. For example, a 104-wide field card gets 7.
            _nameLabel.Font = new System.Drawing.Font("Tahoma",
                CEnvir.FontSize(CardDuelCardFrontPresentation.IsHand(_normalSize) ? 7.5f : _normalSize.Width >= 104 ? 7f : 6f),
                System.Drawing.FontStyle.Bold);
            // Keeps long names on one line, cut with an ellipsis. SetCard never resets this
            // label's DrawFormat, unlike the summary's.
            _nameLabel.DrawFormat |= System.Windows.Forms.TextFormatFlags.SingleLine | System.Windows.Forms.TextFormatFlags.EndEllipsis;

            Rectangle summaryBounds = CardDuelCardFrontPresentation.SummaryBounds(_normalSize);
            _summaryLabel = CreateLabel(
                summaryBounds.Location,
                summaryBounds.Size,
                System.Drawing.Color.FromArgb(42, 28, 19),
                7f,
                System.Drawing.FontStyle.Bold);
            // Same size rule as the name, one step larger: 8.75 for hand cards, 8 for cards at
            // least 104 wide, 7 otherwise.
            _summaryLabel.Font = new System.Drawing.Font("Tahoma",
                CEnvir.FontSize(CardDuelCardFrontPresentation.IsHand(_normalSize) ? 8.75f : _normalSize.Width >= 104 ? 8f : 7f),
                System.Drawing.FontStyle.Bold);

            _cardBackImage = new CardDuelRotatableImageControl(this, Point.Empty)
            {
                Parent = this,
                Location = Point.Empty,
                Size = Size,
                FixedSize = true,
                LibraryFile = LibraryFile.CardArt,
                Index = CardDuelLayout.NativeCardBackIndex(_normalSize),
                PixelDetect = false,
                PassThrough = true,
                Visible = false
            };
            // Stays off until RefreshCardBack confirms the back texture is ready. BringToFront
            // places the back above the art and labels created before it.
            _cardBackImage.DrawImage = false;
            _cardBackImage.BringToFront();

            _temporaryBackLabel = CreateLabel(
                Point.Empty,
                _normalSize,
                System.Drawing.Color.FromArgb(223, 182, 107),
                18f,
                System.Drawing.FontStyle.Bold);
            _temporaryBackLabel.LocalizedText = "◆";
            _temporaryBackLabel.Visible = false;

            // Hover changes the border and highlight at once, and then listeners hear about it
            // through HoverEntered or HoverExited.
            MouseEnter += (_, _) =>
            {
                _hovered = true;
                UpdateVisualState();
                HoverEntered?.Invoke(this, EventArgs.Empty);
            };
            MouseLeave += (_, _) =>
            {
                _hovered = false;
                UpdateVisualState();
                HoverExited?.Invoke(this, EventArgs.Empty);
            };
            // Disabled cards use a different border and background, so the visuals must follow
            // enabled changes.
            EnabledChanged += (_, _) => UpdateVisualState();

            // Starting with no card hides every layer and gives the art surface its empty colour.
            SetCard(null);
        }

        /// <summary>
        /// The normal hit test wins first. The extended area applies only to a visible,
        /// interactive, non-pass-through control with a parent, and only inside the parent's
        /// display area, so it never reaches outside the parent.
        /// </summary>
        public override bool IsMouseOver(Point p)
        {
            if (base.IsMouseOver(p)) return true;
            return HoverRestExtension > 0 && IsVisible && IsControl
                && !PassThrough && Parent is not null && Parent.DisplayArea.Contains(p)
                && CardDuelLayout.HandHoverHitBounds(DisplayArea, HoverRestExtension).Contains(p);
        }

        /// <summary>
        /// Stores the card and rebuilds every child's index, visibility, text and colour. A null
        /// card is treated like an absent one.
        /// </summary>
        public void SetCard(CardDuelCardView card)
        {
            _card = card;
            // Hidden implies face-down, and both need the card to be present. Reads of card
            // members below sit behind faceUp or present.
            bool present = card is not null && card.IsPresent;
            bool hidden = present && card.IsHidden;
            bool faceDown = present && (hidden || card.FaceDown);
            bool faceUp = CardDuelCardFrontPresentation.FaceUp(present, hidden, faceDown);
            bool defenseOrientation = faceUp && card.CardType == CardType.Monster && card.Position == CardPosition.Defense;
            // Rotation is applied before the indices so that Size is already swapped when the
            // children are next refreshed.
            SetDefenseOrientation(defenseOrientation);
            // Indices become -1 when the card is not face-up. IsReady rejects negative indices, so
            // the frame and artwork hide on the next refresh.
            _frameImage.Index = faceUp ? CardDuelCardFrontPresentation.FrameIndex(card.CardType, _normalSize) : -1;
            _artImage.Index = faceUp ? CardDuelCardFrontPresentation.ArtworkIndex(card.CardId, _normalSize) : -1;
            // An id missing from the catalog gives -1, which leaves the legacy art hidden.
            _legacyArtImage.Index = faceUp ? (CardCatalog.GetById(card.CardId)?.ImageIndex ?? -1) : -1;
            // Refreshes the back at once rather than waiting for the next Process call.
            RefreshCardBack();

            _nameLabel.Visible = faceUp;
            _summaryLabel.Visible = faceUp;
            _artSurface.Visible = faceUp;

            _nameLabel.LiteralText = faceUp ? card.Name ?? string.Empty : string.Empty;
            _summaryLabel.LocalizedText = faceUp ? CardDuelCardFrontPresentation.Summary(card.CardType, card.Attack, card.Defense) : string.Empty;
            // Rebuilt on every call. Right alignment applies only to face-up cards whose type and
            // size SummaryRightAligned accepts. All other cards are centred.
            _summaryLabel.DrawFormat = System.Windows.Forms.TextFormatFlags.VerticalCenter
                | (faceUp && CardDuelCardFrontPresentation.SummaryRightAligned(card.CardType, _normalSize)
                    ? System.Windows.Forms.TextFormatFlags.Right
                    : System.Windows.Forms.TextFormatFlags.HorizontalCenter)
                | System.Windows.Forms.TextFormatFlags.SingleLine
                | System.Windows.Forms.TextFormatFlags.NoPrefix;
            // Red-poisoned face-up monsters tint both artwork images red. Every other case resets
            // the tint to white.
            _legacyArtImage.ForeColour = _artImage.ForeColour = faceUp && card.CardType == CardType.Monster && card.IsRedPoisoned
                ? System.Drawing.Color.FromArgb(255, 85, 85) : System.Drawing.Color.White;
            // The empty, hidden and per-type colours only show while the native images are not
            // drawn over them.
            _artSurface.BackColour = !present
                ? System.Drawing.Color.FromArgb(28, 24, 23)
                : hidden ? System.Drawing.Color.FromArgb(24, 28, 42) : CardSurfaceColour(card.CardType);

            // UpdateVisualState runs even when RefreshCardFront finds no flip, because the new
            // card can change CacheInParent through HasMight or HasDefiance.
            RefreshCardFront();
            UpdateVisualState();
        }

        /// <summary>
        /// Readiness is rechecked on every frame while the card is visible. Native images can
        /// therefore appear once their textures become valid, without another SetCard call.
        /// </summary>
        public override void Process()
        {
            base.Process();
            if (!IsVisible) return;
            RefreshCardBack();
            RefreshCardFront();
        }

        /// <summary>
        /// Legacy art is shown only when the main artwork isn't ready. Text is dark on the frame
        /// and light without it, and the name is dark only on Monster and Trap frames. The
        /// visual state is refreshed only when frame readiness flips.
        /// </summary>
        private void RefreshCardFront()
        {
            bool faceUp = _card is not null && CardDuelCardFrontPresentation.FaceUp(
                _card.IsPresent, _card.IsHidden, _card.FaceDown);
            bool frameReady = faceUp && CardDuelCardFrontArtwork.IsReady(_frameImage);
            bool artReady = faceUp && CardDuelCardFrontArtwork.IsReady(_artImage);
            bool legacyReady = faceUp && !artReady
                && CardDuelCardFrontArtwork.IsReady(_legacyArtImage);
            _frameImage.DrawImage = _frameImage.Visible = frameReady;
            _artImage.DrawImage = _artImage.Visible = artReady;
            _legacyArtImage.DrawImage = _legacyArtImage.Visible = legacyReady;
            _summaryLabel.ForeColour = frameReady ? System.Drawing.Color.FromArgb(42, 28, 19)
                : System.Drawing.Color.FromArgb(244, 220, 158);
            _nameLabel.ForeColour = frameReady
                && (_card.CardType == CardType.Monster || _card.CardType == CardType.Trap)
                ? System.Drawing.Color.FromArgb(42, 28, 19)
                : System.Drawing.Color.FromArgb(255, 240, 204);
            if (_nativeFrontVisible == frameReady) return;
            _nativeFrontVisible = frameReady;
            UpdateVisualState();
        }

        private void RefreshCardBack()
        {
            // Same face-down rule as SetCard. The glyph fills in while the back image is not
            // ready.
            bool faceDown = _card is not null && _card.IsPresent && (_card.IsHidden || _card.FaceDown);
            bool shown = faceDown && CardDuelCardBackArtwork.IsReady(_cardBackImage);
            _cardBackImage.DrawImage = shown;
            _cardBackImage.Visible = shown;
            _temporaryBackLabel.Visible = faceDown && !shown;
            if (_nativeBackVisible == shown) return;
            _nativeBackVisible = shown;
            UpdateVisualState();
        }

        private void UpdateVisualState()
        {
            // Priority: disabled or invalid target, then selected, then valid target, then
            // hovered, then the default. For example, a selected and hovered card gets the gold of
            // selection.
            Color borderColor = !IsEnabled || _invalidTarget
                ? System.Drawing.Color.FromArgb(104, 87, 66)
                : _selected ? System.Drawing.Color.FromArgb(255, 214, 84)
                : _validTarget ? System.Drawing.Color.FromArgb(96, 220, 140)
                : _hovered ? System.Drawing.Color.FromArgb(238, 186, 78)
                : System.Drawing.Color.FromArgb(173, 123, 52);

            BorderColour = borderColor;
            // The flat border is drawn only when neither native image is visible.
            Border = !_nativeBackVisible && !_nativeFrontVisible;
            // Caching in the parent is turned off when the highlight is animated or the card has
            // might or defiance. Those overlays change over time (see DrawMight's pulse), so a
            // cached image would go stale.
            CacheInParent = !CardDuelHighlightStyle.Animated(CurrentHighlight)
                && _card?.HasMight != true && _card?.HasDefiance != true;
            // The background is transparent behind native images. Otherwise it is darker when
            // disabled and warmer when selected.
            BackColour = _nativeBackVisible || _nativeFrontVisible
                ? System.Drawing.Color.Transparent
                : !IsEnabled ? System.Drawing.Color.FromArgb(37, 30, 23)
                : _selected ? System.Drawing.Color.FromArgb(100, 63, 23) : System.Drawing.Color.FromArgb(58, 38, 20);
        }

        /// <summary>
        /// Does nothing when both values are unchanged. Otherwise the parent's child cache is
        /// invalidated because CacheInParent may have changed.
        /// </summary>
        internal void SetZoneHighlight(CardDuelHighlight role, bool suppressHover)
        {
            if (_zoneHighlight == role && _interactionSuppressed == suppressHover) return;
            _zoneHighlight = role;
            _interactionSuppressed = suppressHover;
            UpdateVisualState();
            InvalidateParentChildCache();
        }

        private CardDuelHighlight CurrentHighlight
        {
            get
            {
                // Absent, disabled and invalid-target cards never highlight. A zone highlight
                // overrides the rest. Hover counts only when it is not suppressed, and a
                // persistent effect counts only while the card is face-up.
                if (_card?.IsPresent != true || !IsEnabled || _invalidTarget) return CardDuelHighlight.None;
                if (_zoneHighlight != CardDuelHighlight.None) return _zoneHighlight;
                return CardDuelHighlightStyle.Resolve(true, false, false, false, _selected, _validTarget,
                    _hovered && !_interactionSuppressed, !_card.IsHidden && !_card.FaceDown && _card.HasPersistentEffect);
            }
        }

        /// <summary>
        /// Time-based glow strength, read by the rotatable image controls to add a light pass over
        /// their textures.
        /// </summary>
        internal float HighlightLight =>
            CardDuelHighlightStyle.Light(CurrentHighlight, Environment.TickCount64);

        /// <summary>
        /// The shield and might overlays are drawn first and the highlight last, so the highlight
        /// sits on top.
        /// </summary>
        protected override void OnAfterDraw()
        {
            base.OnAfterDraw();
            DrawMagicShield();
            DrawMight();
            CardDuelHighlightPainter.Draw(DisplayArea, CurrentHighlight);
        }

        private void DrawMight()
        {
            bool defiance = _card?.HasDefiance ?? false;
            if (_card?.HasMight != true && !defiance) return;
            // Might and defiance overlays apply only to present, face-up monsters drawn at field
            // size.
            if (_card is not { IsPresent: true, IsHidden: false, FaceDown: false,
                    CardType: CardType.Monster } || !CardDuelCardFrontPresentation.IsField(_normalSize)) return;
            MirImage image = default;
            RenderTexture texture = default;
            Rectangle? source = default;
            // If the library, texture or its validity is missing, nothing is drawn and no error is
            // raised.
            if (!CEnvir.LibraryList.TryGetValue(LibraryFile.CardArt, out MirLibrary library)
                || library == null || !library.TryGetTexture(384, ImageType.Image,
                    out image, out texture, out source) || !texture.IsValid) return;

            // Anything but these exact dimensions skips the overlay. The mapping below scales by
            // image.Width/bounds.Width and relies on this size.
            if (image.Width != 1024 || image.Height != 1536) return;
            Point sourceOrigin = source?.Location ?? Point.Empty;
            // A 180x225 area centred horizontally, with its centre 11.25 below the card's centre.
            // For example, a 100x140 card gives (-40, -31.25, 180, 225).
            RectangleF bounds = new(
                _normalSize.Width / 2f - 90f, _normalSize.Height / 2f - 101.25f, 180f, 225f);
            // Four strips around the card's outer edge: 6 above, 6 below, and 18 on each side. The
            // top and bottom strips run wide enough to cover the corners, so only a ring of the
            // overlay outside the card face is drawn.
            RectangleF[] masks =
            {
                new(-18f, -6f, _normalSize.Width + 36, 6f),
                new(-18f, _normalSize.Height, _normalSize.Width + 36, 6f),
                new(-18f, 0f, 18f, _normalSize.Height),
                new(_normalSize.Width, 0f, 18f, _normalSize.Height)
            };
            // Saves the pipeline state so that the finally block can restore it even if drawing
            // throws.
            bool blending = RenderingPipelineManager.IsBlending();
            float blendRate = RenderingPipelineManager.GetBlendRate();
            BlendMode blendMode = RenderingPipelineManager.GetBlendMode();
            float opacity = RenderingPipelineManager.GetOpacity();
            try
            {
                RenderingPipelineManager.SetOpacity(1F);
                if (_card.HasDefiance)
                    RenderingPipelineManager.EnableColourGradeEffect(1.8F, 1F, 0F, System.Drawing.Color.FromArgb(150, 255, 20), 1F);
                // Cosine over a 2400 ms period. The channel is 241+14*cos, which ranges from 227
                // to 255: 255 at 0 ms and 227 at 1200 ms.
                float pulse = (float)Math.Cos(CEnvir.Now.TimeOfDay.TotalMilliseconds % 2400D * Math.PI * 2D / 2400D);
                int pulseChannel = (int)Math.Round(241 + 14 * pulse);
                Color pulseColour = System.Drawing.Color.FromArgb(255, pulseChannel, pulseChannel, pulseChannel);
                RenderingPipelineManager.SetBlend(true, 0.78F, BlendMode.NORMAL);
                foreach (RectangleF mask in masks)
                {
                    RectangleF visible = RectangleF.Intersect(bounds, mask);
                    // Maps the visible strip from overlay space into texture pixels. For example,
                    // a strip edge 22 units past bounds.Left maps to round(22*1024/180) = 125
                    // pixels past the source origin.
                    Rectangle textureBounds = Rectangle.FromLTRB(
                        sourceOrigin.X + (int)Math.Round((visible.Left - bounds.Left) * image.Width / bounds.Width),
                        sourceOrigin.Y + (int)Math.Round((visible.Top - bounds.Top) * image.Height / bounds.Height),
                        sourceOrigin.X + (int)Math.Round((visible.Right - bounds.Left) * image.Width / bounds.Width),
                        sourceOrigin.Y + (int)Math.Round((visible.Bottom - bounds.Top) * image.Height / bounds.Height));
                    // When rotated, the texture piece is scaled to the strip's size, placed at its
                    // upright position, and then turned with the card's Defense transform. Upright
                    // strips are drawn straight at the DisplayArea offset.
                    if (_defenseOrientation)
                    {
                        Matrix3x2 transform = Matrix3x2.CreateScale(visible.Width / textureBounds.Width, visible.Height / textureBounds.Height)
                            * Matrix3x2.CreateTranslation(visible.X, visible.Y)
                            * CreateDefenseTransform(Point.Empty);
                        RenderingPipelineManager.DrawTexture(texture, textureBounds, transform,
                            Vector3.Zero, Vector3.Zero, pulseColour);
                    }
                    else
                    {
                        RenderingPipelineManager.DrawTexture(texture, textureBounds, new RectangleF(
                            DisplayArea.X + visible.X, DisplayArea.Y + visible.Y, visible.Width, visible.Height), pulseColour);
                    }
                }
                // Flushing before the finally block makes the queued sprites draw with this
                // overlay's blend and shader settings.
                RenderingPipelineManager.FlushSprite();
            }
            finally
            {
                if (_card.HasDefiance)
                    RenderingPipelineManager.DisableSpriteShaderEffect();
                RenderingPipelineManager.SetBlend(blending, blendRate, blendMode);
                RenderingPipelineManager.SetOpacity(opacity);
            }
        }

        private void DrawMagicShield()
        {
            // Same gate as the might overlay: a present, face-up monster at field size with a
            // magic shield.
            if (_card?.HasMagicShield != true || !_card.IsPresent || _card.IsHidden || _card.FaceDown ||
                _card.CardType != CardType.Monster || !CardDuelCardFrontPresentation.IsField(_normalSize)) return;

            MirImage image = default;
            RenderTexture texture = default;
            Rectangle? source = default;
            if (!CEnvir.LibraryList.TryGetValue(LibraryFile.MonMagicEx, out MirLibrary library)
                || library == null || !library.TryGetTexture(850, ImageType.Image,
                    out image, out texture, out source) || !texture.IsValid)
                return;

            // A 64x88 region offset by 27,27 from the image's source origin.
            Rectangle frame = new((source?.X ?? 0) + 27, (source?.Y ?? 0) + 27, 64, 88);
            // Scales the region to the card's height and centres it horizontally. For example, a
            // 140-high, 100-wide card gives scale 1.59, a width of about 101.8 and an x of about
            // -0.9.
            float scale = _normalSize.Height / (float)frame.Height;
            float targetWidth = frame.Width * scale;
            float targetX = (_normalSize.Width - targetWidth) / 2F;
            bool blending = RenderingPipelineManager.IsBlending();
            float blendRate = RenderingPipelineManager.GetBlendRate();
            BlendMode blendMode = RenderingPipelineManager.GetBlendMode();
            float opacity = RenderingPipelineManager.GetOpacity();
            try
            {
                RenderingPipelineManager.SetOpacity(1F);
                RenderingPipelineManager.SetBlend(true, 0.65F, BlendMode.NORMAL);
                if (_defenseOrientation)
                {
                    Matrix3x2 transform = Matrix3x2.CreateScale(scale) * Matrix3x2.CreateTranslation(targetX, 0F)
                        * CreateDefenseTransform(Point.Empty);
                    RenderingPipelineManager.DrawTexture(texture, frame, transform, Vector3.Zero, Vector3.Zero, System.Drawing.Color.White);
                }
                else
                {
                    RenderingPipelineManager.DrawTexture(texture, frame, new RectangleF(
                        DisplayArea.X + targetX, DisplayArea.Y, targetWidth, _normalSize.Height), System.Drawing.Color.White);
                }
                RenderingPipelineManager.FlushSprite();
            }
            finally
            {
                RenderingPipelineManager.SetBlend(blending, blendRate, blendMode);
                RenderingPipelineManager.SetOpacity(opacity);
            }
            // Redraws the name and summary after the shield, so the text stays readable on top of
            // it. This happens only when the shield was drawn.
            _nameLabel.Draw();
            _summaryLabel.Draw();
        }

        /// <summary>
        /// Builds a fixed-size, centred, single-purpose label using Config.FontName. Callers may
        /// replace the font or format afterwards.
        /// </summary>
        private CardDuelRotatableLabel CreateLabel(Point location, Size size, Color colour, float fontSize, System.Drawing.FontStyle style)
        {
            return new CardDuelRotatableLabel(this, location)
            {
                Parent = this,
                Location = location,
                Size = size,
                AutoSize = false,
                ForeColour = colour,
                Outline = false,
                Font = new Font(Config.FontName, CEnvir.FontSize(fontSize), style),
                DrawFormat = System.Windows.Forms.TextFormatFlags.VerticalCenter
                    | System.Windows.Forms.TextFormatFlags.HorizontalCenter
                    | System.Windows.Forms.TextFormatFlags.NoPrefix,
                IsControl = false
            };
        }

        /// <summary>
        /// Swaps width and height for Defense, so an 80x120 card becomes 120x80. Returns early only
        /// when both the flag and the size already match.
        /// </summary>
        private void SetDefenseOrientation(bool defenseOrientation)
        {
            Size rotatedSize = defenseOrientation
                ? new Size(_normalSize.Height, _normalSize.Width)
                : _normalSize;
            if (_defenseOrientation == defenseOrientation && Size == rotatedSize) return;
            _defenseOrientation = defenseOrientation;
            Size = rotatedSize;
        }

        internal bool DefenseOrientation => _defenseOrientation;

        /// <summary>
        /// Moves a point from upright card space so the upright centre becomes the origin, rotates
        /// it 90 degrees, and then moves it to the centre of the swapped display area. For example,
        /// on an 80x120 card the upright top-left (-40,-60) rotates to (60,-40), which is the
        /// top-right of the 120x80 rotated card.
        /// </summary>
        internal Matrix3x2 CreateDefenseTransform(Point normalLocation)
        {
            float centerX = DisplayArea.Left + Size.Width / 2F;
            float centerY = DisplayArea.Top + Size.Height / 2F;
            return Matrix3x2.CreateTranslation(normalLocation.X - _normalSize.Width / 2F,
                    normalLocation.Y - _normalSize.Height / 2F)
                * Matrix3x2.CreateRotation(MathF.PI / 2F)
                * Matrix3x2.CreateTranslation(centerX, centerY);
        }

        /// <summary>
        /// Draws a texture through the Defense transform at the given opacity, and puts back the
        /// previous opacity afterwards. An invalid texture draws nothing.
        /// </summary>
        internal void DrawDefenseTexture(RenderTexture texture, Rectangle? sourceRectangle,
            Point normalLocation, System.Drawing.Color colour, float opacity)
        {
            if (!texture.IsValid) return;
            float oldOpacity = RenderingPipelineManager.GetOpacity();
            RenderingPipelineManager.SetOpacity(opacity);
            RenderingPipelineManager.DrawTexture(texture, sourceRectangle, CreateDefenseTransform(normalLocation),
                Vector3.Zero, Vector3.Zero, colour);
            RenderingPipelineManager.SetOpacity(oldOpacity);
        }

        /// <summary>
        /// Fallback face colours by card type. Unknown types share the default art-surface colour.
        /// </summary>
        private static System.Drawing.Color CardSurfaceColour(CardType type) => type switch
        {
            CardType.Monster => System.Drawing.Color.FromArgb(62, 42, 37),
            CardType.Spell => System.Drawing.Color.FromArgb(35, 58, 63),
            CardType.Trap => System.Drawing.Color.FromArgb(54, 48, 36),
            CardType.Equip => System.Drawing.Color.FromArgb(62, 39, 62),
            _ => System.Drawing.Color.FromArgb(36, 30, 32)
        };

    }

    /// <summary>
    /// Upright, it draws normally. In Defense position, it renders its own control texture through
    /// the owning card's transform, greyed when disabled.
    /// </summary>
    internal sealed class CardDuelRotatableControl : DXControl
    {
        private readonly CardDuelCardControl _card;
        private readonly Point _normalLocation;

        public CardDuelRotatableControl(CardDuelCardControl card, Point normalLocation)
        {
            _card = card;
            _normalLocation = normalLocation;
        }

        protected override void DrawControl()
        {
            if (!_card.DefenseOrientation)
            {
                base.DrawControl();
                return;
            }
            if (!DrawTexture) return;
            // Builds the control texture on demand so that a rotated draw always has something to
            // render.
            if (!TextureValid) CreateTexture();
            _card.DrawDefenseTexture(
                ControlTexture!,
                new Rectangle(Point.Empty, TextureSize),
                _normalLocation,
                IsEnabled ? System.Drawing.Color.White : System.Drawing.Color.FromArgb(75, 75, 75),
                Opacity);
        }
    }

    /// <summary>
    /// Same rotated-drawing pattern as CardDuelRotatableControl, applied to label text.
    /// </summary>
    internal sealed class CardDuelRotatableLabel : DXLabel
    {
        private readonly CardDuelCardControl _card;
        private readonly Point _normalLocation;

        public CardDuelRotatableLabel(CardDuelCardControl card, Point normalLocation)
        {
            _card = card;
            _normalLocation = normalLocation;
        }

        protected override void DrawControl()
        {
            if (!_card.DefenseOrientation)
            {
                base.DrawControl();
                return;
            }
            if (!DrawTexture) return;
            if (!TextureValid) CreateTexture();
            _card.DrawDefenseTexture(
                ControlTexture!,
                new Rectangle(Point.Empty, TextureSize),
                _normalLocation,
                IsEnabled ? System.Drawing.Color.White : System.Drawing.Color.FromArgb(75, 75, 75),
                Opacity);
        }
    }

    /// <summary>
    /// Image child that draws its library texture either normally or rotated, and then adds the
    /// card's highlight glow over it.
    /// </summary>
    internal sealed class CardDuelRotatableImageControl : DXImageControl
    {
        private readonly CardDuelCardControl _card;
        private readonly Point _normalLocation;

        public CardDuelRotatableImageControl(CardDuelCardControl card, Point normalLocation)
        {
            _card = card;
            _normalLocation = normalLocation;
        }

        protected override void DrawMirTexture()
        {
            MirImage image = default;
            RenderTexture texture = default;
            Rectangle? source = default;
            // If the library is missing or the texture is invalid, it returns before drawing, so
            // no glow is drawn either.
            if (Library == null || !Library.TryGetTexture(Index, ImageType.Image, out image, out texture,
                    out source) || !texture.IsValid) return;

            if (_card.DefenseOrientation)
                _card.DrawDefenseTexture(texture, source, _normalLocation,
                    IsEnabled ? ForeColour : System.Drawing.Color.FromArgb(75, 75, 75), ImageOpacity);
            else
                base.DrawMirTexture();

            // Adds the glow only when the light is positive and the control is enabled. Upright
            // images use the shared artwork light helper.
            float light = _card.HighlightLight;
            if (light <= 0F || !IsEnabled) return;
            if (!_card.DefenseOrientation)
            {
                CardDuelArtControl.DrawArtworkLight(texture, source, this,
                    new Rectangle(DisplayArea.Location, Size), light, ForeColour, false);
                return;
            }
            // When rotated, the texture is drawn again with Glow blending at the light rate, and
            // the saved pipeline state is restored afterwards.
            bool blending = RenderingPipelineManager.IsBlending();
            float blendRate = RenderingPipelineManager.GetBlendRate();
            BlendMode blendMode = RenderingPipelineManager.GetBlendMode();
            float opacity = RenderingPipelineManager.GetOpacity();
            try
            {
                RenderingPipelineManager.SetOpacity(1F);
                RenderingPipelineManager.SetBlend(true, light, BlendMode.Glow);
                _card.DrawDefenseTexture(texture, source, _normalLocation, ForeColour, 1F);
            }
            finally
            {
                RenderingPipelineManager.SetBlend(blending, blendRate, blendMode);
                RenderingPipelineManager.SetOpacity(opacity);
            }
        }
    }

    /// <summary>
    /// Decides whether a card-art image control can show its native texture. It is used for the
    /// frame and both artwork layers.
    /// </summary>
    internal static class CardDuelCardFrontArtwork
    {
        public static bool IsReady(DXImageControl control)
        {
            // Assigns the CardArt library to controls that have none, so later checks skip the
            // lookup.
            if (control.Library == null
                && CEnvir.LibraryList.TryGetValue(LibraryFile.CardArt, out MirLibrary library))
            {
                control.Library = library;
            }
            // The -1 that SetCard assigns to non-face-up cards always fails here.
            if (control.Index < 0 || control.Library == null) return false;
            try
            {
                Size textureSize = control.Library.GetSize(control.Index);
                // The texture's native size must match the control's fixed size exactly. For
                // example, the legacy art needs a 54x49 image, and a size mismatch keeps the
                // fallback visuals.
                if (textureSize != control.Size) return false;

                MirImage image = default;
                RenderTexture texture = default;
                Rectangle? source = default;
                // The final decision combines both sizes with whether the texture could be fetched
                // and is valid.
                return CardDuelCardFrontPresentation.Ready(
                    control.Size, textureSize,
                    control.Library.TryGetTexture(control.Index, ImageType.Image,
                        out image, out texture, out source) && texture.IsValid);
            }
            catch (Exception ex) when (ex is System.IO.IOException
                or ArgumentException or System.Runtime.InteropServices.ExternalException)
            {
                // I/O, argument and external exceptions count as not ready. Other exceptions
                // propagate.
                return false;
            }
        }
    }
}
