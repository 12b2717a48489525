/*
 * Draws the card album's book buttons and card faces. CardAlbumBookButton paints its skin with
 * GDI+ directly into a locked dynamic texture, and repaints only when its active, enabled, hovered
 * or pressed state changes. CardAlbumCardControl shows a card in one of three modes: back, not yet
 * obtained, or face up. It places labels using rectangles defined on a 240x360 reference card and
 * scaled to its own size, shrinks the description text until it fits, and draws Dialogue library
 * artwork clipped to its ClipArea. Both classes release their cached textures in DisposeTexture,
 * so the next draw rebuilds them.
 */
using System.Drawing.Imaging;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Library;
using Library.CardDuel;
using DXControl = Client.Controls.DXControl;
using Shared.Rendering;
using Shared.Envir;

namespace Client.Scenes.Views;

internal sealed class CardAlbumBookButton : DXButton
{
    internal Rectangle SkinBounds { get; }
    internal bool IsTab { get; }
    public bool Active
    {
        get => _active;
        set
        {
            if (_active == value) return;
            _active = value;
            // Changing Active alters the painted skin, so the parent's cached child image is
            // invalidated; setting the same value does nothing.
            InvalidateParentChildCache();
        }
    }
    private bool _active;
    private Shared.Rendering.RenderTexture _texture;
    /// <summary>
    /// -1 matches no real state key, which forces the first draw to paint.
    /// </summary>
    private int _state = -1;
    public CardAlbumBookButton(Rectangle bounds, bool tab = false)
    {
        SkinBounds = bounds;
        IsTab = tab;
        Location = bounds.Location;
        Size = bounds.Size;
        FixedSize = true;
        PixelDetect = false;
        DrawImage = false;
        DrawTexture = false;
        Border = false;
        Label.Outline = false;
        Label.PassThrough = true;
        Label.Location = Point.Empty;
    }
    protected override internal void UpdateDisplayArea()
    {
        // The display area is just the local bounds offset by the parent's display area.
        var rectangle = new Rectangle(Location, Size);
        if (Parent is not null) rectangle.Offset(Parent.DisplayArea.Location);
        DisplayArea = rectangle;
    }
    public override void Process()
    {
        base.Process();
        // Disabled buttons use grey text, inactive tabs use Ink, and every other case uses Gold.
        if (Label is not null) Label.ForeColour = !IsEnabled ? Color.FromArgb(137, 128, 112) : IsTab && !Active ? CardAlbumLayout.Ink : CardAlbumLayout.Gold;
    }
    protected override void DrawControl()
    {
        var hovered = ReferenceEquals(MouseControl, this) && IsEnabled;
        var pressed = Pressed && IsEnabled;
        // Packs the four visual flags into a cache key: an enabled, hovered, inactive and
        // unpressed button gives 2 | 4 = 6.
        var state = (Active ? 1 : 0) | (IsEnabled ? 2 : 0) | (hovered ? 4 : 0) | (pressed ? 8 : 0);
        if (!_texture.IsValid || state != _state)
        {
            // Each time the key changes, the texture is recreated rather than repainted, and the
            // old one is released first.
            if (_texture.IsValid) RenderingPipelineManager.ReleaseTexture(_texture);
            _texture = RenderingPipelineManager.CreateTexture(Size, RenderTextureFormat.A8R8G8B8, RenderTextureUsage.Dynamic);
            // Wraps the locked texture memory in a premultiplied 32-bit Bitmap using the texture's
            // pitch, so GDI+ drawing lands directly in the texture; the lock is disposed before
            // the texture is presented.
            using (var locked = RenderingPipelineManager.LockTexture(_texture))
            using (var bitmap = new System.Drawing.Bitmap(Size.Width, Size.Height, locked.Pitch, PixelFormat.Format32bppPArgb, locked.DataPointer))
            using (var graphics = Graphics.FromImage(bitmap))
            {
                CardAlbumSkin.DrawButton(graphics, SkinBounds, IsTab, Active, IsEnabled, hovered, pressed);
                _state = state;
            }
        }
        PresentTexture(_texture, Parent, DisplayArea, Color.White, this);
    }
    public override void DisposeTexture()
    {
        if (_texture.IsValid) RenderingPipelineManager.ReleaseTexture(_texture);
        _texture = default;
        // Resetting _state guarantees that the skin is repainted once the texture is recreated.
        _state = -1;
        base.DisposeTexture();
    }
}

internal sealed class CardAlbumCardControl : DXControl
{
    /// <summary>
    /// Display copy of the current card, or null when nothing is shown; it keeps the id so the
    /// definition can be reloaded.
    /// </summary>
    private CardDuelCardView? _card;
    private bool _back, _unknown;
    public bool SelectionVisible
    {
        get => _selectionVisible;
        set
        {
            if (_selectionVisible == value) return;
            _selectionVisible = value;
            InvalidateParentChildCache();
        }
    }
    private bool _selectionVisible;
    private Shared.Rendering.RenderTexture _unknownTexture;
    private readonly DXLabel _name, _type, _description, _stats, _hiddenName, _question, _hiddenState;
    public CardAlbumCardControl(Size size)
    {
        Size = size;
        DrawTexture = false;
        Border = false;
        PassThrough = true;
        IsControl = false;
        _name = Label(CardDuelPreviewPresentation.NameBounds, CardDuelPreviewPresentation.NameFontSize, FontStyle.Bold);
        _type = Label(CardDuelPreviewPresentation.TypeBounds, CardDuelPreviewPresentation.TypeFontSize, FontStyle.Bold);
        _description = Label(CardDuelPreviewPresentation.DescriptionBounds(true), CardDuelPreviewPresentation.DescriptionFontSize, FontStyle.Regular);
        _stats = Label(CardDuelPreviewPresentation.StatsBounds, CardDuelPreviewPresentation.StatsFontSize, FontStyle.Bold);
        _hiddenName = HiddenLabel(CardAlbumPreviewPresentation.HiddenNameBounds, CardAlbumPreviewPresentation.HiddenNameFontSize, CardAlbumPreviewPresentation.NameInk);
        _question = HiddenLabel(CardAlbumPreviewPresentation.QuestionBounds, CardAlbumPreviewPresentation.QuestionFontSize, CardAlbumPreviewPresentation.QuestionInk);
        _hiddenState = HiddenLabel(CardAlbumPreviewPresentation.HiddenStateBounds, CardAlbumPreviewPresentation.HiddenStateFontSize, CardAlbumPreviewPresentation.StateInk);
        _question.LocalizedText = "?";
        _hiddenState.LocalizedText = "Sin conseguir";
    }
    /// <summary>
    /// Maps a rectangle from the 240x360 reference card onto the actual size: at 120x180, (24, 36,
    /// 96, 18) becomes (12, 18, 48, 9).
    /// </summary>
    private Rectangle Scale(Rectangle r) => new(
        (int)Math.Round(r.X * Size.Width / 240.0), (int)Math.Round(r.Y * Size.Height / 360.0),
        (int)Math.Round(r.Width * Size.Width / 240.0), (int)Math.Round(r.Height * Size.Height / 360.0));
    /// <summary>
    /// Face-up labels scale their font by the same width ratio used for their bounds.
    /// </summary>
    private DXLabel Label(Rectangle r, float size, FontStyle style) => new()
    {
        Parent = this, Location = Scale(r).Location, Size = Scale(r).Size, AutoSize = false,
        Font = new Font(CardDuelPreviewPresentation.FontFamily, CEnvir.FontSize(size * Size.Width / 240F), style),
        ForeColour = CardDuelPreviewPresentation.Ink, Outline = false, IsControl = false,
        PassThrough = true, DrawFormat = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix
    };
    /// <summary>
    /// Labels for the not-yet-obtained face start hidden, and SetCard shows them only in that mode.
    /// </summary>
    private DXLabel HiddenLabel(Rectangle bounds, float size, Color ink) => new()
    {
        Parent = this, AutoSize = false, Location = Scale(bounds).Location, Size = Scale(bounds).Size,
        Font = new Font(CardDuelPreviewPresentation.FontFamily, CEnvir.FontSize(size * Size.Width / 240F), FontStyle.Regular),
        ForeColour = ink, Outline = false, IsControl = false, PassThrough = true, Visible = false,
        DrawFormat = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding
    };
    public override void OnLanguageChanged()
    {
        base.OnLanguageChanged();
        // Rebuilds the current card from the catalog by id, with the same back and unknown flags,
        // so that localized text is refreshed.
        SetCard(_card is null ? null : CardCatalog.GetById(_card.CardId), _back, _unknown);
    }
    public void SetCard(CardDefinition? card, bool back, bool unknown = false)
    {
        _back = back;
        // The unknown mode applies only to a real card shown face up; a back or an empty card
        // ignores it.
        _unknown = card is not null && !back && unknown;
        _card = card is null ? null : new CardDuelCardView
        {
            IsPresent = true,
            CardId = card.Id,
            Name = card.Name,
            CardType = card.Type,
            Attack = card.Attack,
            Defense = card.Defense,
            IsHidden = _unknown
        };
        // Face-up labels show only for a real, face-up, known card, and hidden-face labels show
        // only in the unknown mode.
        foreach (var label in new[] { _name, _type, _description, _stats })
            label.Visible = card is not null && !back && !_unknown;
        foreach (var label in new[] { _hiddenName, _question, _hiddenState })
            label.Visible = _unknown;
        // Visibility has changed, so the parent's cached image is invalidated even when card is
        // null.
        InvalidateParentChildCache();
        if (card is null) return;
        if (_unknown)
        {
            // The unknown face shows only the card's name; type, description and stats are left
            // unset.
            _hiddenName.Text = card.Name;
            return;
        }
        _name.Text = card.Name;
        _name.ForeColour = CardDuelPreviewPresentation.NameColour(card.Type);
        _type.LocalizedText = card.Type.ToString().ToUpperInvariant();
        // Only monsters show attack and defence, and they use the description bounds meant for
        // cards with stats.
        var hasStats = card.Type == CardType.Monster;
        var classicEffect = CardDuelPreviewPresentation.SimpleEffect(_card!);
        _description.Location = Scale(CardDuelPreviewPresentation.DescriptionBounds(hasStats)).Location;
        _description.Size = Scale(CardDuelPreviewPresentation.DescriptionBounds(hasStats)).Size;
        _description.LocalizedText = CardDuelPreviewPresentation.DisplayDescription(_card!);
        // Simple effects are centred both ways, while other descriptions wrap from the top-left.
        _description.DrawFormat = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | (classicEffect ? TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter : TextFormatFlags.Default);
        const float baseSize = CardDuelPreviewPresentation.DescriptionFontSize;
        // Tries font sizes from the starting size downward in steps of 0.5, measuring the wrapped
        // text against the description box. The first size whose height fits is kept, and the
        // minimum size is kept even if the text still overflows.
        for (float size = classicEffect ? CardDuelPreviewPresentation.SimpleEffectFontSize : baseSize; size >= CardDuelPreviewPresentation.MinimumDescriptionFontSize; size -= 0.5F)
        {
            var candidate = new Font(CardDuelPreviewPresentation.FontFamily, CEnvir.FontSize(size * Size.Width / 240F), classicEffect ? FontStyle.Bold : FontStyle.Regular);
            var measured = RenderingPipelineManager.MeasureText(_description.Text, candidate, _description.Size, _description.DrawFormat);
            if (measured.Height <= _description.Size.Height || size == CardDuelPreviewPresentation.MinimumDescriptionFontSize)
            {
                var previous = _description.Font;
                _description.Font = candidate;
                // The replaced font and every rejected candidate are disposed, so no font is left
                // behind from the sizes that were tried.
                previous?.Dispose();
                break;
            }
            candidate.Dispose();
        }
        _stats.LocalizedText = CardDuelPreviewPresentation.Stats(_card!);
        // Overrides the earlier face-up visibility so that stats show only on monster cards.
        _stats.Visible = hasStats && !back;
        InvalidateParentChildCache();
    }
    protected override void DrawControl()
    {
        if (_card is null) return;
        // A card back draws Dialogue image 79 across the whole card with a grey tint.
        if (_back) { Art(79, new Rectangle(Point.Empty, Size), Color.FromArgb(170, 165, 155)); return; }
        if (_unknown) { DrawUnknown(); return; }
        var art = Scale(CardDuelPreviewPresentation.ArtBounds);
        var clippedArt = art;
        clippedArt.Offset(DisplayArea.Location);
        // Fills the art area with a type colour first, so the slot is still coloured if the art
        // image is missing; the art and then the frame are drawn over it.
        RenderingPipelineManager.FillRectangle(Rectangle.Intersect(clippedArt, ClipArea),
            CardDuelPreviewPresentation.ArtFallback(_card.CardType));
        Art(CardDuelPreviewPresentation.ArtIndex(_card.CardId), art, Color.White);
        Art(CardDuelPreviewPresentation.FrameIndex(_card.CardType), new Rectangle(Point.Empty, Size), Color.White);
    }
    protected override void DrawBorder()
    {
        base.DrawBorder();
        if (!SelectionVisible) return;
        // Adds the selection rectangles, converted to screen space and clipped, skipping any that
        // fall fully outside the clip area.
        foreach (var (relative, colour) in CardAlbumSelectionStyle.Frame(Size))
        {
            var absolute = relative;
            absolute.Offset(DisplayArea.Location);
            absolute = Rectangle.Intersect(absolute, ClipArea);
            if (absolute.Width > 0 && absolute.Height > 0)
                RenderingPipelineManager.FillRectangle(absolute, colour);
        }
    }
    private void DrawUnknown()
    {
        RenderingPipelineManager.FillRectangle(Rectangle.Intersect(DisplayArea, ClipArea), CardAlbumPreviewPresentation.Background);
        // For the unknown face, the frame is drawn with a tint over a flat background.
        Art(CardDuelPreviewPresentation.FrameIndex(_card!.CardType), new Rectangle(Point.Empty, Size), CardAlbumPreviewPresentation.FrameTint);
        // The hidden skin is painted once into a cached texture and reused until DisposeTexture
        // releases it.
        if (!_unknownTexture.IsValid)
        {
            _unknownTexture = RenderingPipelineManager.CreateTexture(Size, RenderTextureFormat.A8R8G8B8, RenderTextureUsage.Dynamic);
            using (var locked = RenderingPipelineManager.LockTexture(_unknownTexture))
            using (var bitmap = new System.Drawing.Bitmap(Size.Width, Size.Height, locked.Pitch, PixelFormat.Format32bppPArgb, locked.DataPointer))
            using (var graphics = Graphics.FromImage(bitmap))
            {
                // Clears the new texture before the skin is drawn into it.
                graphics.Clear(Color.Transparent);
                CardAlbumHiddenSkin.Draw(graphics, Size);
            }
        }
        PresentTexture(_unknownTexture, Parent, DisplayArea, Color.White, this);
    }
    public override void DisposeTexture()
    {
        if (_unknownTexture.IsValid) RenderingPipelineManager.ReleaseTexture(_unknownTexture);
        _unknownTexture = default;
        base.DisposeTexture();
    }
    private void Art(int index, Rectangle local, Color colour)
    {
        MirImage info = default;
        RenderTexture texture = default;
        Rectangle? rect = default;
        // Draws nothing for a negative index, a missing Dialogue library, or an image that cannot
        // yield a valid texture.
        if (index < 0 || !CEnvir.LibraryList.TryGetValue(LibraryFile.Dialogue, out var library) || !library.TryGetTexture(index, ImageType.Image, out info, out texture, out rect) || !texture.IsValid) return;
        // Extends the cached image's expiry so it stays loaded while the card keeps drawing it.
        info.ExpireTime = CEnvir.Now + Config.CacheDuration;
        var target = local;
        target.Offset(DisplayArea.Location);
        var clipped = Rectangle.Intersect(target, ClipArea);
        // Skips targets that fall fully outside the clip area.
        if (clipped.Width <= 0 || clipped.Height <= 0) return;
        // Derives the source rectangle for the visible part from the full target, the clipped
        // target and the image rectangle, falling back to the whole image size when no rectangle
        // is given.
        var source = CardDuelPopupAppearance.ButtonSource(target, clipped, rect ?? new Rectangle(Point.Empty, library.GetSize(index)));
        RenderingPipelineManager.DrawTexture(texture, source, clipped, colour);
    }
}
