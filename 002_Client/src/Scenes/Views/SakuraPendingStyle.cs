/*
 * Restyles an existing DXWindow with Sakura artwork and keeps it inside its parent's area. The
 * window's own border, shadow and texture are turned off, and SakuraSocialArtwork draws its
 * surface through Surface, which outlines the given section rectangles and, for windows without a
 * close button, paints a plainer header. Window events keep it consistent: a parent change moves
 * the resize subscription to the new parent, visibility changes and parent resizes refit the
 * position, each draw re-anchors the close button, and disposal disposes the style. Release only
 * forwards to the artwork and combo style, while Dispose also drops the parent subscription.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Client.Scenes.Views;

internal sealed class SakuraPendingStyle : IDisposable
{
    /// <summary>
    /// Built once, on first use by a window without a close button, and shared by every instance.
    /// </summary>
    private static readonly Lazy<Bitmap> QuietHeader = new(CreateQuietHeader);
    internal readonly SakuraSocialArtwork Art;
    private readonly DXWindow owner;
    private DXControl? watchedParent;
    /// <summary>
    /// One stored delegate, so the same instance can later be removed from a parent's SizeChanged.
    /// </summary>
    private readonly EventHandler<EventArgs> fitHandler;
    private SakuraCommerceStyle? comboStyle;

    internal SakuraPendingStyle(DXWindow window, string caption, Size size,
        params Rectangle[] sections)
    {
        owner = window;
        // Read once here, so later changes to the close button's visibility do not change which
        // header Surface paints.
        bool hasClose = window.CloseButton.Visible;
        Art = new SakuraSocialArtwork((artSize, _, _, _) => Surface(artSize, sections, hasClose));
        owner.Size = size;
        owner.Border = owner.DropShadow = owner.DrawTexture = false;
        Art.Header(owner.TitleLabel, owner.CloseButton, size, caption);
        // A 28×27 button placed 40 pixels from the right edge and 13 from the top.
        Art.Button(owner.CloseButton, new(size.Width - 40, 13, 28, 27), "×", false);
        Art.Label(owner.CloseButton.Label, new(Point.Empty, owner.CloseButton.Size), 15,
            null, true);
        fitHandler = (_, _) => Fit();
        owner.ParentChanged += (_, _) => WatchParent();
        owner.VisibleChanged += fitHandler;
        owner.BeforeDraw += (_, _)
            => owner.CloseButton.Location = new(owner.Size.Width - 40, 13);
        owner.Disposing += (_, _) => Dispose();
        WatchParent();
    }

    /// <summary>
    /// Assembles a 977×210 header from the source image, with a 100-pixel strip cut at y 1510 and
    /// flipped vertically laid over its top and top-right corner.
    /// </summary>
    private static Bitmap CreateQuietHeader()
    {
        using Bitmap source = SakuraCraftArtwork.Load("inventory-native.png");
        using Bitmap shine = source.Clone(new(0, 1510, 977, 100),
            PixelFormat.Format32bppArgb);
        shine.RotateFlip(RotateFlipType.RotateNoneFlipY);
        Bitmap result = new(977, 210, PixelFormat.Format32bppArgb);
        using Graphics g = Graphics.FromImage(result);
        SakuraCraftPainter.Prepare(g);
        // Stretches the 460-pixel-wide source span starting at x 260 across 717 pixels, filling
        // the area to the right of the 260-pixel left cap drawn last.
        g.DrawImage(source, new Rectangle(260, 0, 717, 210), new Rectangle(260, 0, 460, 210), GraphicsUnit.Pixel);
        g.DrawImage(shine, new Rectangle(260, 0, 717, 30), new Rectangle(260, 0, 717, 30), GraphicsUnit.Pixel);
        g.DrawImage(shine, new Rectangle(877, 0, 100, 100), new Rectangle(877, 0, 100, 100), GraphicsUnit.Pixel);
        g.DrawImage(source, new Rectangle(936, 100, 41, 110), new Rectangle(936, 210, 41, 110), GraphicsUnit.Pixel);
        g.DrawImage(source, new Rectangle(0, 0, 260, 210), new Rectangle(0, 0, 260, 210), GraphicsUnit.Pixel);
        return result;
    }

    internal static Bitmap Surface(Size size, Rectangle[] sections, bool hasClose = true)
    {
        Bitmap result = SakuraMapArtwork.Create(size, Rectangle.Empty, Rectangle.Empty, false);
        using Graphics g = Graphics.FromImage(result);
        // Every coordinate below is doubled on the bitmap, so sections and header widths are given
        // in window units.
        g.ScaleTransform(2, 2);
        if (!hasClose)
        {
            // SourceCopy makes the header pixels, alpha included, replace what the base artwork
            // drew there.
            g.CompositingMode = CompositingMode.SourceCopy;
            // Three-slice stretch: source columns 0–260, 260–720 and 720–977 map to 0–88,
            // 88–(width-87) and the last 87 units; for a width of 400 the targets are 0, 88, 313
            // and 400, each 71 units tall.
            int[] sourceX = [0, 260, 720, 977], targetX = [0, 88, size.Width - 87, size.Width];
            for (int i = 0; i < 3; i++)
                g.DrawImage(QuietHeader.Value,
                    new Rectangle(targetX[i], 0, targetX[i + 1] - targetX[i], 71),
                    new Rectangle(sourceX[i], 0, sourceX[i + 1] - sourceX[i], 210),
                    GraphicsUnit.Pixel);
            g.CompositingMode = CompositingMode.SourceOver;
        }
        using Pen border = new(SakuraCraftPainter.Bronze, .75f);
        foreach (Rectangle section in sections)
            g.DrawRectangle(border, section.X, section.Y, section.Width - 1, section.Height - 1);
        return result;
    }

    private void WatchParent()
    {
        // Unhooks the previous parent before switching, so an old parent's resizes no longer move
        // this window.
        if (watchedParent != null) watchedParent.SizeChanged -= fitHandler;
        watchedParent = owner.Parent;
        if (watchedParent != null) watchedParent.SizeChanged += fitHandler;
        Fit();
    }

    private void Fit()
    {
        if (owner.Parent == null || owner.IsDisposed) return;
        // Inside a GameScene the usable area is its UISize rather than its Size.
        Size area = owner.Parent is Client.Scenes.GameScene scene
            ? scene.UISize : owner.Parent.Size;
        // Skips fitting while the area has not been laid out yet.
        if (area.Width <= 0 || area.Height <= 0) return;
        // Clamps the window inside the area: in an area 800 wide a 300-wide window at x 650 moves
        // to 500, and a window wider than the area is pinned to 0.
        owner.Location = new(
            Math.Clamp(owner.Location.X, 0, Math.Max(0, area.Width - owner.Size.Width)),
            Math.Clamp(owner.Location.Y, 0, Math.Max(0, area.Height - owner.Size.Height)));
    }

    internal void Combo(DXComboBox combo)
    {
        // Created on the first combo box only, then reused for later ones.
        comboStyle ??= new(false);
        comboStyle.Combo(combo);
    }

    internal void Frame() => Art.Frame(owner);

    /// <summary>
    /// Does not remove the parent subscription; Dispose does that.
    /// </summary>
    internal void Release()
    {
        Art.Release();
        comboStyle?.Release();
    }

    public void Dispose()
    {
        if (watchedParent != null) watchedParent.SizeChanged -= fitHandler;
        watchedParent = null;
        Art.Dispose();
        comboStyle?.Dispose();
        comboStyle = null;
    }

}
