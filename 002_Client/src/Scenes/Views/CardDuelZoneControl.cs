/*
 * Builds one board zone out of three parts: a built-in frame image, a text placeholder label and a
 * hosted card control. Each highlight flag setter skips unchanged values and otherwise calls
 * UpdateVisualState. That method pushes the target flags and the resolved highlight down to the
 * card control and decides whether the zone may be cached in its parent. An empty zone paints its
 * own highlight in OnAfterDraw, while an occupied zone leaves that to the card control. SetCard
 * and SetFieldArtAvailable between them decide which of the frame, the label and the card are
 * visible.
 */
using Client.Controls;
using Client.Envir;
using Library;
using Library.CardDuel;
using Microsoft.Win32;
using System.Drawing;
using System.Windows.Forms;
using S = System;

namespace Client.Scenes.Views
{
    public sealed class CardDuelZoneControl : DXControl
    {
        private readonly DXLabel _zoneLabel;
        private readonly CardDuelCardControl _cardControl;
        private readonly CardDuelArtControl _zoneFrame;
        /// <summary>
        /// Placeholder text that is put back on the label whenever the zone becomes empty.
        /// </summary>
        private readonly string _label;
        /// <summary>
        /// Affects the highlight only while interaction is not suppressed; see CurrentHighlight.
        /// </summary>
        private bool _hovered;
        private bool _selected;
        private bool _validTarget;
        private bool _invalidTarget;
        private bool _interactionSuppressed;
        private bool _attackerHighlight;
        private bool _targetHighlight;
        private bool _linkedHighlight;
        /// <summary>
        /// Set by SetFieldArtAvailable. While it is true, SetCard keeps the placeholder label
        /// hidden even for an empty zone.
        /// </summary>
        private bool _fieldArtAvailable;

        public int ZoneIndex { get; }
        public CardDuelCardControl CardControl => _cardControl;

        /// <summary>
        /// This setter and the other highlight setters below return early on an unchanged value, so
        /// assigning the same value again does not re-run UpdateVisualState.
        /// </summary>
        public bool Selected
        {
            get => _selected;
            set
            {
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

        public bool InteractionSuppressed
        {
            get => _interactionSuppressed;
            set
            {
                if (_interactionSuppressed == value) return;
                _interactionSuppressed = value;
                UpdateVisualState();
            }
        }

        public bool AttackerHighlight
        {
            get => _attackerHighlight;
            set
            {
                if (_attackerHighlight == value) return;
                _attackerHighlight = value;
                UpdateVisualState();
            }
        }

        public bool TargetHighlight
        {
            get => _targetHighlight;
            set
            {
                if (_targetHighlight == value) return;
                _targetHighlight = value;
                UpdateVisualState();
            }
        }

        public CardDuelZoneControl(int zoneIndex, string label, int frameImageIndex)
        {
            ZoneIndex = zoneIndex;
            _label = label;

            Size = CardDuelLayout.ZoneHostSize;
            Border = false;
            BorderSize = 2F;
            BorderColour = Color.FromArgb(117, 82, 40);
            BackColour = Color.FromArgb(0);
            IsControl = true;

            _zoneFrame = new CardDuelArtControl(frameImageIndex, new S::Drawing.Size(CardDuelLayout.ZoneWidth, CardDuelLayout.ZoneHeight))
            {
                Parent = this,
                Location = new Point(CardDuelLayout.ZoneHostPadding, CardDuelLayout.ZoneHostPadding),
                FixedSize = true,
                LibraryFile = LibraryFile.CardDuel,
                Index = frameImageIndex,
                PixelDetect = false,
                PassThrough = true,
            };
            // The frame is refreshed and then sent to the back, so the label and card control
            // added after it draw on top.
            _zoneFrame.RefreshAsset();
            _zoneFrame.SendToBack();

            _zoneLabel = new DXLabel
            {
                Parent = this,
                Location = new Point(7, 7),
                Size = new Size(28, 14),
                AutoSize = false,
                LocalizedText = label,
                ForeColour = Color.FromArgb(166, 130, 77),
                Outline = true,
                OutlineColour = Color.Black,
                Font = new Font(Config.FontName, CEnvir.FontSize(6F), FontStyle.Bold),
                DrawFormat = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix,
                IsControl = false,
            };

            _cardControl = new CardDuelCardControl(new Size(CardDuelLayout.ZoneCardWidth, CardDuelLayout.ZoneCardHeight))
            {
                Parent = this,
                Location = new Point((Size.Width - CardDuelLayout.ZoneCardWidth) / 2, (Size.Height - CardDuelLayout.ZoneCardHeight) / 2),
            };

            // Highlight state and parent caching are recomputed whenever the frame's image
            // changes.
            _zoneFrame.DrawImageChanged += (o, e) => UpdateVisualState();
            MouseEnter += (o, e) =>
            {
                _hovered = true;
                UpdateVisualState();
            };
            MouseLeave += (o, e) =>
            {
                _hovered = false;
                UpdateVisualState();
            };

            // Starts the zone empty, with the card hidden and the placeholder label shown, because
            // field art is still false at this point.
            SetCard(null);
        }

        public void SetCard(CardDuelCardView card)
        {
            // The frame asset is refreshed on every card update, whether the zone is occupied or
            // empty.
            _zoneFrame.RefreshAsset();

            // A card view that exists but is not present counts as empty, the same as null.
            bool hasCard = card != null && card.IsPresent;
            _cardControl.Visible = hasCard;
            _cardControl.SetCard(card);
            // The position is recomputed from the card control's current size on every call.
            _cardControl.Location = CardDuelLayout.HostedCardLocation(_cardControl.Size);

            // The placeholder shows only for an empty zone without field art. SetFieldArtAvailable
            // applies the same rule from its side.
            _zoneLabel.Visible = !hasCard && !_fieldArtAvailable;
            // The text is cleared while a card is present and restored from the stored label when
            // the zone is empty again.
            _zoneLabel.LocalizedText = hasCard ? string.Empty : _label;
            UpdateVisualState();
        }

        /// <summary>
        /// When an installed game-art bundle supplies this strip position, that
        /// art replaces the small built-in frame and the text placeholder.
        /// Empty or unavailable art leaves the built-in strip unchanged.
        /// </summary>
        internal void SetFieldArtAvailable(bool available)
        {
            _fieldArtAvailable = available;
            _zoneFrame.Visible = !available;
            _zoneLabel.Visible = !available && !(_cardControl.Card?.IsPresent ?? false);
            UpdateVisualState();
        }

        public bool LinkedHighlight
        {
            get => _linkedHighlight;
            set
            {
                if (_linkedHighlight == value) return;
                _linkedHighlight = value;
                UpdateVisualState();
            }
        }

        /// <summary>
        /// Target and linked highlights are merged into a single argument, and hover counts only
        /// while interaction is not suppressed.
        /// </summary>
        private CardDuelHighlight CurrentHighlight => CardDuelHighlightStyle.Resolve(
            IsEnabled,
            _invalidTarget,
            _attackerHighlight,
            _targetHighlight || _linkedHighlight,
            _selected,
            _validTarget,
            !_interactionSuppressed && _hovered);

        protected override void OnAfterDraw()
        {
            base.OnAfterDraw();
            // An occupied zone skips its own highlight, because UpdateVisualState has already
            // handed the same highlight to the card control.
            if (_cardControl.Card?.IsPresent == true) return;

            // The rectangle matches the frame's position: it is offset by the host padding inside
            // the display area and sized to the zone.
            CardDuelHighlightPainter.Draw(
                new Rectangle(DisplayArea.X + CardDuelLayout.ZoneHostPadding, DisplayArea.Y + CardDuelLayout.ZoneHostPadding, CardDuelLayout.ZoneWidth, CardDuelLayout.ZoneHeight),
                CurrentHighlight);
        }

        private void UpdateVisualState()
        {
            // The target flags reach the card only while the card control is enabled.
            _cardControl.ValidTarget = _validTarget && _cardControl.IsEnabled;
            _cardControl.InvalidTarget = _invalidTarget && _cardControl.IsEnabled;
            _cardControl.SetZoneHighlight(CurrentHighlight, _interactionSuppressed);

            // Every update turns the border off and makes the background transparent, overriding
            // the border settings made in the constructor.
            Border = false;
            BackColour = Color.Transparent;
            // Caching in the parent is turned off while the resolved highlight is animated or the
            // card has Might or Defiance.
            CacheInParent = !CardDuelHighlightStyle.Animated(CurrentHighlight) &&
                            _cardControl.Card?.HasMight != true &&
                            _cardControl.Card?.HasDefiance != true;
        }
    }
}
