/*
 * Controls for the card deck window. A button and a list row each paint their skin once per visual
 * state into a cached render texture, and a card view draws card artwork from the card art library
 * on every frame. The button and row fold their flags into a small bit mask and rebuild the
 * texture only when the mask changes or the texture is invalid. On disposal they reset the mask to
 * -1 so the next draw rebuilds. The card view takes its card through SetCard, colours its optional
 * title by card type and paints a CardAlbumSelectionStyle frame over its artwork.
 */
using Client.Controls;
using Client.Envir;
using Library;
using Library.CardDuel;
using Shared.Rendering;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Client.Scenes.Views
{
    /// <summary>
    /// The look comes from CardDeckSkin, not from DXButton's image or texture paths, which the
    /// constructor switches off.
    /// </summary>
    internal sealed class CardDeckButton : DXButton
    {
        /// <summary>
        /// -1 can never equal a real mask (0 to 15), so the first draw always builds the texture.
        /// </summary>
        private int _state = -1;
        private RenderTexture _texture;

        public bool Active
        {
            get => _active;
            set
            {
                // Changing Active only invalidates the parent's child cache. The texture is
                // rebuilt when DrawControl sees the new mask.
                if (value == _active) return;
                _active = value;
                InvalidateParentChildCache();
            }
        }
        private bool _active;

        public CardDeckButton(Rectangle bounds)
        {
            Location = bounds.Location; Size = bounds.Size; FixedSize = true; PixelDetect = false;
            DrawImage = false; DrawTexture = false; Border = false;
            Label.PassThrough = true; Label.Outline = false;
        }

        /// <summary>
        /// The display area is Location shifted by the parent's display origin, with nothing else
        /// applied.
        /// </summary>
        protected internal override void UpdateDisplayArea()
        {
            var display = new Rectangle(Location, Size);
            if (Parent != null) display.Offset(Parent.DisplayArea.Location);
            DisplayArea = display;
        }

        public override void Process()
        {
            base.Process();
            // Reapplied every frame, so the label follows IsEnabled without a separate change
            // hook.
            Label.ForeColour = IsEnabled ? CardDeckLayout.Ink : Color.FromArgb(121, 113, 96);
        }

        public override void OnMouseWheel(MouseEventArgs e) => HandleMouseWheel(e);

        protected override void DrawControl()
        {
            // Hover and pressed only count while enabled, so a disabled button has a single look.
            bool hover = MouseControl == this && IsEnabled, pressed = Pressed && IsEnabled;
            // The bits are 1 active, 2 enabled, 4 hover and 8 pressed. An active, enabled, hovered
            // button gives 1 + 2 + 4 = 7.
            int state = (Active ? 1 : 0) | (IsEnabled ? 2 : 0) | (hover ? 4 : 0) | (pressed ? 8 : 0);
            if (!_texture.IsValid || state != _state)
            {
                if (_texture.IsValid) RenderingPipelineManager.ReleaseTexture(_texture);
                _texture = RenderingPipelineManager.CreateTexture(Size, RenderTextureFormat.A8R8G8B8);
                // The Bitmap wraps the locked texture memory with the lock's pitch, so GDI+ draws
                // straight into the texture. The using blocks dispose the Graphics and Bitmap
                // before the lock is released.
                using (var @lock = RenderingPipelineManager.LockTexture(_texture, TextureLockMode.WriteOnly))
                using (var canvas = new Bitmap(Size.Width, Size.Height, @lock.Pitch,
                    System.Drawing.Imaging.PixelFormat.Format32bppPArgb, @lock.DataPointer))
                using (var g = Graphics.FromImage(canvas))
                {
                    CardDeckSkin.DrawButton(g, Size, Active, IsEnabled, hover, pressed);
                    // The mask is recorded only after drawing finishes. If drawing throws, the old
                    // mask still differs and the next frame tries again.
                    _state = state;
                }
            }
            PresentTexture(_texture, Parent, DisplayArea, Color.White, this);
        }

        public override void DisposeTexture()
        {
            if (_texture.IsValid) RenderingPipelineManager.ReleaseTexture(_texture);
            // Resetting _state together with the texture makes the next DrawControl rebuild.
            _texture = default; _state = -1; base.DisposeTexture();
        }
    }

    /// <summary>
    /// Same cache-per-state pattern as CardDeckButton, with a two-bit mask: 1 for selected, 2 for
    /// missing.
    /// </summary>
    internal sealed class CardDeckRow : DXControl
    {
        private int _state = -1;
        private RenderTexture _texture;

        public bool Selected
        {
            get => _selected;
            set { if (value == _selected) return; _selected = value; InvalidateParentChildCache(); }
        }
        private bool _selected;

        public bool Missing
        {
            get => _missing;
            set { if (value == _missing) return; _missing = value; InvalidateParentChildCache(); }
        }
        private bool _missing;

        public CardDeckRow(Rectangle bounds)
        {
            Location = bounds.Location; Size = bounds.Size;
            DrawTexture = false; Border = false; IsControl = true;
        }

        protected override void DrawControl()
        {
            int state = (Selected ? 1 : 0) | (Missing ? 2 : 0);
            if (!_texture.IsValid || state != _state)
            {
                if (_texture.IsValid) RenderingPipelineManager.ReleaseTexture(_texture);
                _texture = RenderingPipelineManager.CreateTexture(Size, RenderTextureFormat.A8R8G8B8);
                using (var @lock = RenderingPipelineManager.LockTexture(_texture, TextureLockMode.WriteOnly))
                using (var canvas = new Bitmap(Size.Width, Size.Height, @lock.Pitch,
                    System.Drawing.Imaging.PixelFormat.Format32bppPArgb, @lock.DataPointer))
                using (var g = Graphics.FromImage(canvas))
                { CardDeckSkin.DrawRow(g, Size, Selected, Missing); _state = state; }
            }
            PresentTexture(_texture, Parent, DisplayArea, Color.White, this);
        }

        public override void DisposeTexture()
        {
            if (_texture.IsValid) RenderingPipelineManager.ReleaseTexture(_texture);
            _texture = default; _state = -1; base.DisposeTexture();
        }
    }

    /// <summary>
    /// In full mode it shows a title label, the art in a proportional window and the frame over the
    /// whole control. In thumbnail mode it shows only a cropped band of the art filling the
    /// control.
    /// </summary>
    internal sealed class CardDeckCardControl : DXControl
    {
        private CardDefinition _card;
        private readonly DXLabel _title;
        private readonly bool _thumbnail;

        public bool Dimmed
        {
            get => _dimmed;
            set { if (value == _dimmed) return; _dimmed = value; UpdateTitle(); InvalidateParentChildCache(); }
        }
        private bool _dimmed;

        public bool SelectionVisible
        {
            get => _selection;
            set { if (value == _selection) return; _selection = value; InvalidateParentChildCache(); }
        }
        private bool _selection;

        public CardDeckCardControl(Size size, bool thumbnail = false)
        {
            Size = size; _thumbnail = thumbnail; DrawTexture = false; Border = false; IsControl = false;
            PassThrough = true;
            // Only full-size cards get a title. Thumbnails keep _title null, and every use of the
            // title checks for that.
            if (!thumbnail)
                _title = new DXLabel
                {
                    Parent = this, AutoSize = false, Location = new Point(7, 3),
                    Size = new Size(size.Width - 14, 22), Font = new Font("Georgia",
                        CEnvir.FontSize(9F), FontStyle.Bold), Outline = false, IsControl = false,
                    PassThrough = true, DrawFormat = TextFormatFlags.HorizontalCenter |
                        TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix |
                        TextFormatFlags.NoPadding
                };
        }

        public void SetCard(CardDefinition card)
        {
            // The check is reference equality: the same instance returns early, but a different
            // instance with equal content still refreshes.
            if (ReferenceEquals(_card, card)) return;
            _card = card;
            // A null card clears the title text, and DrawControl then paints nothing.
            if (_title != null) { _title.LiteralText = card?.Name ?? ""; UpdateTitle(); }
            InvalidateParentChildCache();
        }

        private void UpdateTitle()
        {
            // Dimmed and empty cards use plain ink; otherwise the colour comes from the card's
            // type.
            if (_title != null)
                _title.ForeColour = Dimmed || _card == null
                    ? CardDeckLayout.Ink : CardDuelPreviewPresentation.NameColour(_card.Type);
        }

        /// <summary>
        /// Full-size art scales the (16, 48, 208, 192) window of a 240 by 246 preview, so a 120 by
        /// 123 control gives (8, 24, 104, 96). Thumbnails use the whole control.
        /// </summary>
        internal static Rectangle ArtArea(Size size, bool thumbnail)
        {
            // Album and shuffle cards match the normal-sized preview's art position. Hover
            // thumbnails are a cropped copy of that same artwork rather than a half-height slot.
            if (!thumbnail)
                return new Rectangle((int)System.Math.Round(size.Width * 16D / 240D),
                    (int)System.Math.Round(size.Height * 48D / 246D),
                    (int)System.Math.Round(size.Width * 208D / 240D),
                    (int)System.Math.Round(size.Height * 192D / 246D));
            return new Rectangle(Point.Empty, size);
        }

        protected override void DrawControl()
        {
            if (_card == null) return;
            // Dimming multiplies both the art and the frame by mid grey instead of hiding them.
            Color tint = Dimmed ? Color.FromArgb(105, 105, 105) : Color.White;
            Rectangle art = ArtArea(Size, _thumbnail), target = art; target.Offset(DisplayArea.Location);

            // A dark fill under the clipped art area gives transparent parts of the art a solid
            // backing.
            RenderingPipelineManager.FillRectangle(Rectangle.Intersect(target, ClipArea),
                Color.FromArgb(27, 24, 18));
            int artIndex = CardDuelPreviewPresentation.ArtIndex(_card.Id);
            // Thumbnails draw a band of the art starting 6% down and covering 55% of its height.
            // Full cards draw the art whole.
            Art(artIndex, art, tint, _thumbnail ? new RectangleF(0, .060f, 1, .550f)
                : (RectangleF?)null);
            // The frame is drawn last and stretches the top 68.3% of its image over the whole
            // control, so it sits on top of the art.
            if (!_thumbnail)
                Art(CardDuelPreviewPresentation.FrameIndex(_card.Type),
                    new Rectangle(Point.Empty, Size), tint,
                    new RectangleF(0, 0, 1, .68333334f));
        }

        protected override void DrawBorder()
        {
            base.DrawBorder();
            // The frame rectangles are control-local. Each is moved to screen space and clipped,
            // and empty results are skipped.
            if (!SelectionVisible) return;
            // Selection paints after the child artwork so it stays on top of it.
            foreach ((Rectangle bounds, Color ink) in CardAlbumSelectionStyle.Frame(Size))
            {
                Rectangle target = bounds; target.Offset(DisplayArea.Location);
                target = Rectangle.Intersect(target, ClipArea);
                if (target.Width > 0 && target.Height > 0)
                    RenderingPipelineManager.FillRectangle(target, ink);
            }
        }

        private void Art(int index, Rectangle local, Color tint, RectangleF? crop)
        {
            // A negative index, a missing card art library, or a texture that is not available or
            // not valid ends the draw silently.
            if (index < 0 || !CEnvir.LibraryList.TryGetValue(LibraryFile.CardArt,
                out MirLibrary library) || !library.TryGetTexture(index, Shared.Envir.ImageType.Image, out MirImage image, out RenderTexture texture,
                out Rectangle? source) || !texture.IsValid) return;
            // Each draw pushes the image's expiry forward by Config.CacheDuration.
            image.ExpireTime = CEnvir.Now + Config.CacheDuration;
            Rectangle target = local; target.Offset(DisplayArea.Location);
            Rectangle clipped = Rectangle.Intersect(target, ClipArea); if (clipped.Width <= 0 || clipped.Height <= 0) return;
            // Without a source rectangle from the library, the image's full size is used.
            Rectangle sourceBounds = source ?? new Rectangle(Point.Empty, library.GetSize(index));
            if (crop.HasValue)
            {
                RectangleF fraction = crop.Value;
                // The int casts truncate the fractions. On a 300-pixel-tall source, the thumbnail
                // crop starts 18 pixels down and is 165 pixels tall.
                sourceBounds = new Rectangle(sourceBounds.X + (int)(fraction.X * sourceBounds.Width),
                    sourceBounds.Y + (int)(fraction.Y * sourceBounds.Height),
                    (int)(fraction.Width * sourceBounds.Width),
                    (int)(fraction.Height * sourceBounds.Height));
            }
            // ButtonSource gets the unclipped target, the clipped target and the source bounds,
            // and its result is the source rectangle. The texture is drawn into the clipped area
            // with the tint.
            RenderingPipelineManager.DrawTexture(texture,
                CardDuelPopupAppearance.ButtonSource(target, clipped, sourceBounds), clipped, tint);
        }
    }
}
