/*
 * Holds the fixed layout and the procedural paint for card-duel popups, together with the panel
 * that uses them. CardDuelPopupAppearance supplies fixed rectangles, a texture index chosen by
 * exact size, a mapping from a clipped button to its source rectangle, selector placement clamped
 * to a 1280×960 area, and an ordered list of fills that build a panel surface. CardDuelPopupPanel
 * switches between master style and a plain bordered, translucent background. In master style,
 * OnClearTexture paints the Surface fills, and an art control is shown for the two sizes that have
 * a texture index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Client.Controls;
using Client.Envir;
using Client.Models;
using Shared;
using Shared.Rendering;

namespace Client.Scenes.Views;

internal static class CardDuelPopupAppearance
{
    /// <summary>
    /// One solid rectangle fill in panel-local coordinates.
    /// </summary>
    public readonly record struct Paint(Rectangle Bounds, Color Colour);

    public static Rectangle PendingBounds => new(448, 180, 384, 224);
    public static Rectangle PendingCardBounds => new(16, 28, 120, 180);
    public static Rectangle PendingTitleBounds => new(152, 12, 208, 36);
    public static Rectangle ReplaceBounds => new(152, 60, 208, 64);
    public static Rectangle DiscardBounds => new(152, 136, 208, 64);
    public static Size ResponseSize => new(240, 104);
    public static Rectangle ResponseTitleBounds => new(16, 8, 208, 24);
    public static Rectangle PassBounds => new(16, 32, 208, 64);

    /// <summary>
    /// The height is 48 for a single button and 100 for two: 48, a 4-pixel gap, then 48, matching
    /// the primary and secondary bounds.
    /// </summary>
    public static Size ContextSize(bool singleAction) => new(156, singleAction ? 48 : 100);
    public static Rectangle ContextPrimaryBounds => new(0, 0, 156, 48);
    public static Rectangle ContextSecondaryBounds => new(0, 52, 156, 48);

    /// <summary>
    /// Requires an exact, case-sensitive match with "ATTACK"; any other text gets 49.
    /// </summary>
    public static int ContextArtIndex(string text) => text == "ATTACK" ? 50 : 49;

    /// <summary>
    /// Maps the visible part of area to the same fraction of source. For example, if area spans x
    /// 0–200, clipped starts at 50, and source starts at X 0 with width 100, the source left edge
    /// is 25. Integer division truncates each edge.
    /// </summary>
    public static Rectangle ButtonSource(Rectangle area, Rectangle clipped, Rectangle source) => Rectangle.FromLTRB(
        source.X + (clipped.Left - area.Left) * source.Width / area.Width,
        source.Y + (clipped.Top - area.Top) * source.Height / area.Height,
        source.X + (clipped.Right - area.Left) * source.Width / area.Width,
        source.Y + (clipped.Bottom - area.Top) * source.Height / area.Height);

    /// <summary>
    /// Only the exact pending size of 384×224 and the exact response size of 240×104 have a
    /// texture; every other size gets -1.
    /// </summary>
    public static int TextureIndex(Size size)
    {
        if (size == PendingBounds.Size) return 98;
        return size == ResponseSize ? 99 : -1;
    }

    /// <summary>
    /// Insets by 14 on each side, so 384×224 becomes (14,14,356,196), the same size _stone is
    /// created with.
    /// </summary>
    public static Rectangle TextureBounds(Size size) => TextureIndex(size) < 0
        ? Rectangle.Empty
        : new Rectangle(14, 14, size.Width - 28, size.Height - 28);

    /// <summary>
    /// Centres the selector horizontally on the anchor. It is placed 4 pixels above the anchor when
    /// above is true, and centred vertically otherwise. For example, anchor (0,100,50,50) with size
    /// 156×48 and above set gives x = -53, clamped to 0, and y = 48. Math.Clamp throws if the size
    /// is larger than the 1280×960 area.
    /// </summary>
    public static Point SelectorLocation(Rectangle anchor, Size size, bool above)
    {
        var horizontal = anchor.Left + (anchor.Width - size.Width) / 2;
        var vertical = above
            ? anchor.Top - size.Height - 4
            : anchor.Top + (anchor.Height - size.Height) / 2;
        return new Point(
            Math.Clamp(horizontal, 0, 1280 - size.Width),
            Math.Clamp(vertical, 0, 960 - size.Height));
    }

    /// <summary>
    /// Order matters, because later fills paint over earlier ones: a base fill, then 1-pixel
    /// gradient rows, then six border rings, then corner ornaments. Row brightness is 19 + (H - y)
    /// * 7 / H, so at H = 224 the top row at y = 10 gets 25 and the last row at y = 213 gets 19.
    /// </summary>
    public static IEnumerable<Paint> Surface(Size size)
    {
        yield return new Paint(new Rectangle(Point.Empty, size), Color.FromArgb(12, 13, 14));
        for (var y = 10; y < size.Height - 10; y++)
        {
            var brightness = 19 + (size.Height - y) * 7 / size.Height;
            yield return new Paint(new Rectangle(10, y, size.Width - 20, 1), Color.FromArgb(brightness, brightness, brightness - 1));
        }

        var insets = new[] { 1, 2, 3, 5, 7, 8 };
        var colours = new[] { Color.FromArgb(44, 32, 21), Color.FromArgb(132, 99, 51), Color.FromArgb(73, 53, 32), Color.FromArgb(35, 27, 20), Color.FromArgb(103, 79, 45), Color.FromArgb(15, 15, 14) };
        // Each ring is four 1-pixel lines at its inset, taken from the paired insets and colours
        // arrays.
        for (var border = 0; border < insets.Length; border++)
        {
            var inset = insets[border];
            var width = size.Width - 2 * inset;
            var height = size.Height - 2 * inset;
            yield return new Paint(new Rectangle(inset, inset, width, 1), colours[border]);
            yield return new Paint(new Rectangle(inset, inset + height - 1, width, 1), colours[border]);
            yield return new Paint(new Rectangle(inset, inset, 1, height), colours[border]);
            yield return new Paint(new Rectangle(inset + width - 1, inset, 1, height), colours[border]);
        }

        // Each corner gets a 16×2 bar, a 2×16 bar and a 3×3 dot.
        foreach (var right in new[] { false, true })
        foreach (var bottom in new[] { false, true })
        {
            var x = right ? size.Width - 20 : 4;
            var y = bottom ? size.Height - 6 : 4;
            yield return new Paint(new Rectangle(x, y, 16, 2), Color.FromArgb(175, 137, 74));
            yield return new Paint(new Rectangle(right ? size.Width - 6 : 4, bottom ? size.Height - 20 : 4, 2, 16), Color.FromArgb(175, 137, 74));
            yield return new Paint(new Rectangle(right ? size.Width - 13 : 10, bottom ? size.Height - 13 : 10, 3, 3), Color.FromArgb(125, 94, 50));
        }
    }
}

internal sealed class CardDuelPopupPanel : DXControl
{
    private bool _masterStyle;
    private readonly CardDuelArtControl _stone;

    /// <summary>
    /// A change rebuilds the texture, refreshes the stone and invalidates the parent's cached child
    /// image; setting the current value does nothing.
    /// </summary>
    public bool MasterStyle
    {
        get => _masterStyle;
        set
        {
            if (_masterStyle == value) return;
            _masterStyle = value;
            DrawTexture = value;
            Border = !value;
            BackColour = value ? Color.FromArgb(12, 13, 14) : Color.FromArgb(245, 12, 9, 8);
            TextureValid = false;
            RefreshStone();
            InvalidateParentChildCache();
        }
    }

    /// <summary>
    /// _stone must exist before MasterStyle is set, because the setter calls RefreshStone. The
    /// field starts false, so assigning true runs the setter body.
    /// </summary>
    public CardDuelPopupPanel()
    {
        _stone = new CardDuelArtControl(98, new Size(356, 196)) { Parent = this, Visible = false };
        // The texture index depends on the exact size, so the stone is re-evaluated on every
        // resize.
        SizeChanged += (_, _) => RefreshStone();
        MasterStyle = true;
        IsControl = true;
        PassThrough = false;
    }

    private void RefreshStone()
    {
        if (_stone == null)
            return;
        // The stone shows only in master style and only when the current size has a texture index;
        // in every other case it stays hidden and is not repositioned.
        var index = CardDuelPopupAppearance.TextureIndex(Size);
        _stone.Visible = MasterStyle && index >= 0;
        if (!_stone.Visible) return;
        var bounds = CardDuelPopupAppearance.TextureBounds(Size);
        _stone.Index = index; _stone.Location = bounds.Location; _stone.Size = bounds.Size; _stone.RefreshAsset();
    }

    /// <summary>
    /// Only master style paints the Surface fills after the base clear; the plain style relies on
    /// BackColour and Border.
    /// </summary>
    protected override void OnClearTexture()
    {
        base.OnClearTexture();
        if (!_masterStyle) return;
        foreach (var paint in CardDuelPopupAppearance.Surface(Size))
            RenderingPipelineManager.FillRectangle(paint.Bounds, paint.Colour);
    }
}
