/*
 * Draws one card pile, either a deck or a non-deck pile, as a fixed shadow image, up to three
 * stacked card-back layers, a face-up top card for non-deck piles only, a title and a count.
 * SetCount is the entry point that moves the top card and the layers to match the count and
 * decides whether a face-up card shows. RefreshCardBack then picks between the artwork card back
 * and a drawn fallback back. Process repeats that choice every frame while the pile is visible, so
 * the artwork replaces the fallback once CardDuelCardBackArtwork reports it ready. SetCount reads
 * every child the constructor creates.
 */
using System;
using Client.Controls;
using Client.Envir;
using Library;
using Shared;
using System.Windows.Forms;
using Library.CardDuel;
using System.Drawing;

namespace Client.Scenes.Views;

public sealed class CardDuelPileControl : DXControl
{
    private readonly DXLabel _titleLabel;
    private readonly DXLabel _countLabel;
    private readonly DXControl _cardBack;
    private readonly DXImageControl _cardBackImage;
    /// <summary>
    /// SetCount shows the first PileLayers(count) of these three layers and offsets each one from
    /// the top card by PileLayerOffset(index + 1).
    /// </summary>
    private readonly CardDuelArtControl[] _layers = new CardDuelArtControl[3];
    /// <summary>
    /// Decks never show a face-up card, so when a deck is non-empty its top always shows a card
    /// back.
    /// </summary>
    private readonly bool _isDeck;
    /// <summary>
    /// Clamped to zero or more by SetCount and read again on every frame by RefreshCardBack.
    /// </summary>
    private int _count;

    public CardDuelCardControl DisplayCard => _displayCard;
    /// <summary>
    /// Null for deck piles, so any caller of DisplayCard must handle null.
    /// </summary>
    private readonly CardDuelCardControl _displayCard;

    public CardDuelPileControl(string title, bool isDeck)
    {
        _isDeck = isDeck;
        Size = CardDuelLayout.PileHostSize;
        Border = false;
        DrawTexture = false;
        BackColour = Color.Transparent;
        PassThrough = true;

        // The shadow is not stored in a field, so SetCount never moves it and it stays at the
        // origin for the life of the control.
        var shadow = new CardDuelArtControl(isDeck ? CardDuelLayout.DeckMasterImageIndex : CardDuelLayout.GraveyardMasterImageIndex, new Size(CardDuelLayout.PileWidth, CardDuelLayout.PileHeight)) { Parent = this, Location = Point.Empty };

        for (var i = _layers.Length - 1; i >= 0; i--)
        {
            var cardSize = new Size(CardDuelLayout.PileCardWidth, CardDuelLayout.PileCardHeight);
            // Layer i is tinted with PileLayerTint(i + 1), so layer 0 uses tint 1 and layer 2 uses
            // tint 3.
            _layers[i] = new CardDuelArtControl(CardDuelLayout.NativeCardBackIndex(cardSize), cardSize)
            {
                Parent = this,
                ForeColour = CardDuelLayout.PileLayerTint(i + 1),
                Visible = false
            };
        }

        _displayCard = isDeck ? null : new CardDuelCardControl(new Size(CardDuelLayout.PileCardWidth, CardDuelLayout.PileCardHeight)) { Parent = this, Visible = false };

        _titleLabel = new DXLabel
        {
            Parent = this,
            Location = CardDuelLayout.PileTitleBounds.Location,
            Size = CardDuelLayout.PileTitleBounds.Size,
            AutoSize = false,
            LocalizedText = title,
            ForeColour = Color.FromArgb(250, 239, 214),
            Outline = true,
            OutlineColour = Color.FromArgb(22, 18, 13),
            Font = new Font("Tahoma", CEnvir.FontSize(12F), FontStyle.Bold),
            DrawFormat = TextFormatFlags.GlyphOverhangPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis,
            IsControl = false
        };

        // This is the drawn fallback back: a bordered box with an inset panel and a diamond label.
        // Its starting position is centred horizontally, and PileTopLocation replaces it on the
        // first SetCount.
        _cardBack = new DXControl
        {
            Parent = this,
            Location = new Point((Size.Width - CardDuelLayout.PileCardWidth) / 2, CardDuelLayout.PileCardY),
            Size = new Size(CardDuelLayout.PileCardWidth, CardDuelLayout.PileCardHeight),
            Border = true,
            BorderSize = 2F,
            BorderColour = Color.FromArgb(167, 113, 46),
            BackColour = Color.FromArgb(47, 28, 22),
            PassThrough = true
        };
        _cardBackImage = new DXImageControl
        {
            Parent = this,
            Location = _cardBack.Location,
            Size = _cardBack.Size,
            FixedSize = true,
            LibraryFile = LibraryFile.UI,
            Index = CardDuelLayout.NativeCardBackIndex(_cardBack.Size),
            PixelDetect = false,
            PassThrough = true,
            Visible = isDeck,
        };
        _cardBackImage.DrawImage = false;
        // DrawImage was just forced to false, so a deck starts with the fallback visible;
        // RefreshCardBack recomputes both flags later.
        _cardBack.Visible = isDeck && !_cardBackImage.DrawImage;
        // A 6-pixel inset on every side, which is why 12 is taken off each dimension.
        var cardBackInset = new DXControl
        {
            Parent = _cardBack,
            Location = new Point(6, 6),
            Size = new Size(_cardBack.Size.Width - 12, _cardBack.Size.Height - 12),
            Border = true,
            BorderSize = 1F,
            BorderColour = Color.FromArgb(111, 76, 37),
            BackColour = Color.FromArgb(33, 27, 28),
            PassThrough = true
        };
        _ = new DXLabel
        {
            Parent = _cardBack,
            Location = Point.Empty,
            Size = _cardBack.Size,
            AutoSize = false,
            LocalizedText = "◆",
            ForeColour = Color.FromArgb(174, 123, 51),
            Outline = true,
            OutlineColour = Color.Black,
            Font = new Font(Config.FontName, CEnvir.FontSize(16F), FontStyle.Bold),
            DrawFormat = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter,
            IsControl = false
        };

        _countLabel = new DXLabel
        {
            Parent = this,
            Location = CardDuelLayout.PileCountBounds.Location,
            Size = CardDuelLayout.PileCountBounds.Size,
            AutoSize = false,
            ForeColour = CardDuelLayout.PileCountColour,
            Outline = false,
            OutlineColour = Color.Black,
            Font = new Font("Georgia", CEnvir.FontSize(15F), FontStyle.Regular),
            DrawFormat = TextFormatFlags.GlyphOverhangPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix,
            IsControl = false
        };
    }

    /// <summary>
    /// A negative count becomes 0. When the count is 0, no face-up card shows and RefreshCardBack
    /// hides both forms of the back. The face-up card shows only when the pile is non-empty and the
    /// view is present, not hidden and not face down; in every other case SetCard(null) clears it.
    /// </summary>
    public void SetCount(int count, CardDuelCardView displayCard = null)
    {
        _count = Math.Max(0, count);
        var topLocation = CardDuelLayout.PileTopLocation(_count);
        _cardBack.Location = _cardBackImage.Location = topLocation;
        for (var i = 0; i < _layers.Length; i++)
        {
            // Which layers are visible depends only on the count. Every layer is repositioned,
            // even when it is hidden.
            _layers[i].Visible = i < CardDuelLayout.PileLayers(_count);
            var offset = CardDuelLayout.PileLayerOffset(i + 1);
            _layers[i].Location = new Point(topLocation.X + offset.X, topLocation.Y + offset.Y);
        }
        if (_displayCard != null)
        {
            var front = _count > 0 && displayCard is { IsPresent: true, IsHidden: false, FaceDown: false };
            _displayCard.SetCard(front ? displayCard : null);
            _displayCard.Visible = front;
            _displayCard.Location = topLocation;
            // BringToFront raises the face-up card above the layers and the back, which share the
            // same top location.
            if (front) _displayCard.BringToFront();
        }
        // This must run after _displayCard.Visible is set, because RefreshCardBack reads that
        // flag.
        RefreshCardBack();
        _countLabel.LocalizedText = CardDuelLayout.PileCountText(_count);
    }

    public void SetTitle(string title) => _titleLabel.LocalizedText = title ?? string.Empty;

    /// <summary>
    /// The artwork may become ready after SetCount has run, so the choice of back is made again on
    /// every frame.
    /// </summary>
    public override void Process()
    {
        base.Process();
        if (IsVisible)
            RefreshCardBack();
    }

    private void RefreshCardBack()
    {
        // A back is wanted only when the pile is non-empty and either it is a deck or no face-up
        // card is showing. When it is wanted, exactly one of the image and the fallback is
        // visible; otherwise both are hidden. For example, a non-deck pile with count 4 and a
        // face-up top card gives desired false, so neither back is drawn.
        var desired = _count > 0 && (_isDeck || _displayCard?.Visible != true);
        var ready = desired && CardDuelCardBackArtwork.IsReady(_cardBackImage);
        _cardBackImage.DrawImage = ready;
        _cardBackImage.Visible = ready;
        _cardBack.Visible = desired && !ready;
    }
}
