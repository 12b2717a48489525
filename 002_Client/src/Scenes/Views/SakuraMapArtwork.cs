/*
 * Builds map window frames as bitmaps at twice the logical size, using artwork images that are
 * each loaded once on first use, and copies bitmaps into pitched pixel buffers. A frame is layered
 * in order: a background clipped to a rounded border, a transparent hole over the viewport, a
 * three-column header cap, a footer cap, stretched side strips, and an optional nine-slice around
 * the sidebar. SakuraMapStyle keeps the uploaded frame texture and asks its factory for a new
 * bitmap only when the owner size, viewport, sidebar or mini flag changes. Every draw goes through
 * Patch, which clips the target to the owner and crops the texture to match.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Client.Controls;
using Client.Envir;
using Library;
using Rectangle = System.Drawing.Rectangle;
using RectangleF = System.Drawing.RectangleF;
using Shared.Rendering;

namespace Client.Scenes.Views;

static class SakuraMapArtwork
{
    static readonly Lazy<Bitmap> Window = new(() => SakuraCraftArtwork.Load("inventory-native.png"));
    static readonly Lazy<Bitmap> Background = new(() => SakuraCraftArtwork.Load("background-original.png"));
    static readonly Lazy<Bitmap> Group = new(() => SakuraCraftArtwork.Load("reference-stats-frame.png"));
    static readonly Lazy<Bitmap> MiniHeader = new(CreateMiniHeader);

    static Bitmap CreateMiniHeader()
    {
        var result = new Bitmap(977, 210, PixelFormat.Format32bppArgb); result.SetResolution(96, 96);
        // The 100-row strip starting at row 1510 is flipped vertically so that its lower edge can
        // serve as the upper edge of the compact header.
        using var bottom = Window.Value.Clone(new Rectangle(0, 1510, 977, 100), PixelFormat.Format32bppArgb);
        bottom.RotateFlip(RotateFlipType.RotateNoneFlipY);
        using var graphics = Graphics.FromImage(result);
        SakuraCraftPainter.Prepare(graphics);
        // Later draws cover earlier ones. Source columns 260–720 (460 wide) are stretched over 717
        // pixels, and the unscaled left 260 columns are drawn last so they sit on top.
        graphics.DrawImage(Window.Value, new Rectangle(260, 0, 717, 210), new Rectangle(260,0,460,210), GraphicsUnit.Pixel);
        graphics.DrawImage(bottom, new Rectangle(260, 0, 717, 30), new Rectangle(260,0,717,30), GraphicsUnit.Pixel);
        graphics.DrawImage(bottom, new Rectangle(877, 0, 100, 100), new Rectangle(877,0,100,100), GraphicsUnit.Pixel);
        graphics.DrawImage(Window.Value, new Rectangle(936, 100, 41, 110), new Rectangle(936,210,41,110), GraphicsUnit.Pixel);
        graphics.DrawImage(Window.Value, new Rectangle(0,0,260,210), new Rectangle(0,0,260,210), GraphicsUnit.Pixel);
        return result;
    }

    /// <summary>
    /// Returns a new bitmap that the caller owns and must dispose. It is never smaller than 2×2,
    /// even for a zero size.
    /// </summary>
    internal static Bitmap Create(Size size, Rectangle viewport, Rectangle sidebar, bool mini)
    {
        var result = new Bitmap(Math.Max(2, size.Width * 2), Math.Max(2, size.Height * 2), PixelFormat.Format32bppArgb);
        result.SetResolution(96, 96);
        using var g = Graphics.FromImage(result);
        // Piece reads attributes and Cap reads left and right when they are called, not when they
        // are declared, so the values set further down apply.
        ImageAttributes attributes = null;
        int left = 0, right = 0;
        void Piece(Image source, RectangleF dst, Rectangle src) => g.DrawImage(source, Rectangle.Round(dst), src.X, src.Y, src.Width, src.Height, GraphicsUnit.Pixel, attributes);
        // Maps source columns 0–260, 260–720 and 720–977 onto 0..left, left..width−right and
        // width−right..width, so both ends keep their proportions and only the middle stretches.
        void Cap(Image source, int sy, int sh, RectangleF target)
        {
            var sources = new[] { 0, 260, 720, 977 }; var destinations = new[] { 0f, left, size.Width - right, size.Width };
            for (var i = 0; i < 3; i++)
                Piece(source, RectangleF.FromLTRB(destinations[i], target.Top, destinations[i + 1], target.Bottom), new Rectangle(sources[i], sy, sources[i + 1] - sources[i], sh));
        }
        try
        {
            SakuraCraftPainter.Prepare(g);
            // All later coordinates are logical, and the transform doubles them to match the
            // doubled bitmap.
            g.ScaleTransform(2, 2);
            using (var border = SakuraCraftPainter.Round(new RectangleF(3, 3, size.Width - 6, size.Height - 6), 6))
            {
                // The clip is restored straight away so that the caps and strips drawn afterwards
                // can reach beyond the rounded border.
                var save = g.Save(); g.SetClip(border); SakuraCraftPainter.Background(g, Background.Value, new RectangleF(PointF.Empty, size)); g.Restore(save);
            }
            // A mini frame of height 40 or less gets only its header. It gets no transparent hole,
            // footer, sides or outline.
            var headerOnly = mini && size.Height <= 40; var reveal = viewport.Width > 0 && viewport.Height > 0;
            if (!headerOnly && reveal)
            {
                // SourceCopy makes the transparent brush replace the pixels, because blending a
                // fully transparent colour would leave the background unchanged.
                var save = g.Save(); g.CompositingMode = CompositingMode.SourceCopy;
                using var clear = new SolidBrush(Color.Transparent); g.FillRectangle(clear, viewport); g.Restore(save);
            }
            // The end widths scale with the header height. For a mini header 38 high, left is
            // round(260·38/210) = 47 and right is round(257·38/210) = 47. For a full frame they
            // are 88 and 87.
            var topHeight = mini ? Math.Min(38, size.Height) : 71; left = mini ? (int)Math.Round(260 * topHeight / 210f) : 88; right = mini ? (int)Math.Round(257 * topHeight / 210f) : 87;
            var bottomHeight = mini ? 18 : 34; var side = mini ? 8 : 14;
            // Mirror-tiling samples taken past a source rectangle's edge keeps stretched pieces
            // from fading at their seams.
            attributes = new ImageAttributes(); attributes.SetWrapMode(WrapMode.TileFlipXY);
            Cap(mini ? MiniHeader.Value : Window.Value, 0, 210, new RectangleF(0, 0, size.Width, topHeight));
            if (!headerOnly)
            {
                Cap(Window.Value, 1510, 100, new RectangleF(0, size.Height - bottomHeight, size.Width, bottomHeight));
                // Both side strips take 41-pixel-wide, 1300-row columns from the window image and
                // fill the height between the two caps.
                Piece(Window.Value, new RectangleF(0, topHeight, side, size.Height-topHeight-bottomHeight), new Rectangle(0,210,41,1300));
                Piece(Window.Value, new RectangleF(size.Width-side, topHeight, side, size.Height-topHeight-bottomHeight), new Rectangle(936,210,41,1300));
                using var pen = new Pen(SakuraCraftPainter.Bronze, .75f);
                // Offsetting by half a unit on each side draws the outline just outside the
                // cleared viewport.
                if (reveal) g.DrawRectangle(pen, viewport.X - .5f, viewport.Y - .5f, viewport.Width + 1, viewport.Height + 1);
                if (!mini && sidebar.Width > 0 && sidebar.Height > 0)
                {
                    // The group frame is nine-sliced around the sidebar, grown by 2 horizontally
                    // and 1 vertically. The centre cell (1,1) is skipped so the inside keeps its
                    // background.
                    var area = Rectangle.Inflate(sidebar, 2, 1);
                    var sourceX = new[] { 0, 38, 483, 521 }; var sourceY = new[] { 0, 46, 190, 220 };
                    var destinationX = new[] { area.Left, area.Left + 14, area.Right - 14, area.Right }; var destinationY = new[] { area.Top, area.Top + 14, area.Bottom - 10, area.Bottom };
                    for (var y = 0; y < 3; y++) for (var x = 0; x < 3; x++) if (x != 1 || y != 1)
                        Piece(Group.Value, RectangleF.FromLTRB(destinationX[x], destinationY[y], destinationX[x + 1], destinationY[y + 1]), Rectangle.FromLTRB(sourceX[x], sourceY[y], sourceX[x + 1], sourceY[y + 1]));
                    g.DrawLine(pen, 18, viewport.Bottom + 2, size.Width - 18, viewport.Bottom + 2);
                }
            }
            return result;
        }
        finally { attributes?.Dispose(); }
    }

    /// <summary>
    /// Copies 4 bytes per pixel row by row into target, where each row starts pitch bytes after the
    /// previous one. The buffer must hold at least Height·pitch bytes. Rows pass through a managed
    /// array because Marshal.Copy has no pointer-to-pointer overload.
    /// </summary>
    internal static void CopyPixels(Bitmap source, nint target, int pitch)
    {
        var width = source.Width * 4;
        if (target == 0 || pitch < width) throw new ArgumentException("Invalid map texture buffer.");
        // Locking as 32bppArgb gives rows of exactly Width·4 bytes whatever the stored format is.
        // The source stride can differ from pitch, so each side is addressed by its own row step.
        var data = source.LockBits(new Rectangle(Point.Empty, source.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            var row = new byte[width];
            for (var y = 0; y < source.Height; y++)
            {
                Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, width);
                Marshal.Copy(row, 0, IntPtr.Add(target, y * pitch), width);
            }
        }
        finally { source.UnlockBits(data); }
    }
}

sealed class SakuraMapStyle : IDisposable
{
    /// <summary>
    /// The factory can be swapped in the constructor. Builds counts how many times it has been
    /// called, which shows whether the cache was reused.
    /// </summary>
    readonly Func<Size, Rectangle, Rectangle, bool, Bitmap> factory;
    RenderTexture frame, button, solid;
    Size size;
    Rectangle viewport, sidebar;
    bool mini;

    internal SakuraMapStyle(Func<Size, Rectangle, Rectangle, bool, Bitmap> create = null) => factory = create ?? SakuraMapArtwork.Create;
    internal int Builds { get; private set; }

    internal void Frame(DXControl owner, Rectangle map, Rectangle side, bool small)
    {
        // The frame is rebuilt only when the texture is missing or a layout input differs from the
        // one it was built with. The old texture is released first.
        if (!frame.IsValid || size != owner.Size || viewport != map || sidebar != side || mini != small)
        {
            if (frame.IsValid) RenderingPipelineManager.ReleaseTexture(frame);
            using var image = factory(owner.Size, map, side, small);
            frame = SakuraChatArtwork.Upload(image); size = owner.Size; viewport = map; sidebar = side; mini = small; Builds++;
        }
        // The doubled texture is drawn into the owner's logical size, so it is downscaled by half
        // with linear filtering.
        Patch(frame, new Rectangle(0,0,size.Width*2,size.Height*2), new Rectangle(Point.Empty,size), owner, Color.White);
    }

    internal void Button(DXControl owner)
    {
        if (!button.IsValid) using (var image = SakuraJournalArtwork.CreateButtonSurface()) button = SakuraChatArtwork.Upload(image);
        // Corners are capped at half the smaller side so they cannot overlap. For a 5×20 control
        // the corner is min(3, 5/2) = 2.
        var corner = Math.Min(3, Math.Min(owner.Size.Width, owner.Size.Height) / 2);
        // The same source splits (0, 6, 58, 64) are used for both axes, while the destination
        // splits use the control's width and height.
        var xs = new[]{0,6,58,64}; var ds = new[]{0,corner,owner.Size.Width-corner,owner.Size.Width}; var ys = new[]{0,corner,owner.Size.Height-corner,owner.Size.Height};
        for (var y = 0; y < 3; y++) for (var x = 0; x < 3; x++) Patch(button, Rectangle.FromLTRB(xs[x],xs[y],xs[x+1],xs[y+1]), Rectangle.FromLTRB(ds[x],ys[y],ds[x+1],ys[y+1]), owner, Color.White);
    }

    internal void Fill(DXControl owner, Rectangle bounds, Color colour)
    {
        // A single white texel, tinted by colour in Patch, gives a solid fill of any colour.
        if (!solid.IsValid) { using var image = new Bitmap(1, 1); image.SetPixel(0, 0, Color.White); solid = SakuraChatArtwork.Upload(image); }
        Patch(solid, new Rectangle(0,0,1,1), bounds, owner, colour);
    }

    /// <summary>
    /// Moves destination into display coordinates and intersects it with the owner's clip area. It
    /// then maps the visible part back onto source proportionally, rounding the start down and the
    /// end up, and clamps the result to source.
    /// </summary>
    static void Patch(RenderTexture texture, Rectangle source, Rectangle destination, DXControl owner, Color colour)
    {
        destination.Offset(owner.DisplayArea.Location);
        var area = Rectangle.Intersect(destination, owner.ClipArea); if (area.Width <= 0 || area.Height <= 0 || destination.Width <= 0 || destination.Height <= 0) return;
        var xRatio = source.Width / (float)destination.Width; var yRatio = source.Height / (float)destination.Height;
        // For example, a source 100 wide drawn 200 wide with 50 pixels clipped off the left gives
        // xRatio 0.5, so the crop starts 25 source pixels in.
        var crop = Rectangle.FromLTRB(source.X + (int)Math.Floor((area.Left-destination.Left)*xRatio), source.Y + (int)Math.Floor((area.Top-destination.Top)*yRatio),
            Math.Min(source.Right, source.X + (int)Math.Ceiling((area.Right-destination.Left)*xRatio)), Math.Min(source.Bottom, source.Y + (int)Math.Ceiling((area.Bottom-destination.Top)*yRatio)));
        var filter = RenderingPipelineManager.GetTextureFilter(); var opacity = RenderingPipelineManager.GetOpacity();
        // The global filter and opacity are saved and restored in finally so that later drawing is
        // unaffected. Disabled owners are drawn tinted grey.
        try { RenderingPipelineManager.SetTextureFilter(TextureFilterMode.Linear); RenderingPipelineManager.SetOpacity(owner.Opacity); RenderingPipelineManager.DrawTexture(texture, crop, area, owner.IsEnabled?colour:Color.FromArgb(100,100,100)); }
        finally { RenderingPipelineManager.SetTextureFilter(filter); RenderingPipelineManager.SetOpacity(opacity); }
    }

    /// <summary>
    /// Resetting the fields to default makes the next Frame, Button or Fill call upload fresh
    /// textures.
    /// </summary>
    internal void Release() { foreach (var texture in new[]{frame,button,solid}) if (texture.IsValid) RenderingPipelineManager.ReleaseTexture(texture); frame = button = solid = default; }
    public void Dispose() => Release();
}
