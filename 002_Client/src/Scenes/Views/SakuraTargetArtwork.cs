/*
 * Draws the target status panel artwork with GDI+ at twice the logical size, using bitmaps loaded
 * lazily from packaged assets and kept for the life of the process. Panel builds a rounded,
 * clipped cloth background with border strips cut from a window image. Divider, Circle and Field
 * add the rail lines, the round expand button and the dark value boxes. Target puts these together
 * using either the boss or the monster layout, then clears near-transparent pixels with
 * CleanAlpha.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Client.Scenes.Views;

internal static class SakuraTargetArtwork
{
    private static readonly Lazy<Bitmap> Window = new(() => SakuraCraftArtwork.Load("inventory-native.png"));
    private static readonly Lazy<Bitmap> Cloth = new(() => SakuraCraftArtwork.Load("background-original.png"));
    private static readonly Lazy<Bitmap> Rail = new(() =>
        Window.Value.Clone(new Rectangle(260, 0, 460, 28), PixelFormat.Format32bppPArgb));
    /// <summary>
    /// The loaded image is copied into a fresh premultiplied bitmap. GDI+ needs a stream-backed
    /// Bitmap to keep its stream open, and the copy lets the resource stream be closed right away.
    /// </summary>
    private static readonly Lazy<Bitmap> Crest = new(() =>
    {
        using Stream source = typeof(SakuraTargetArtwork).Assembly.GetManifestResourceStream(
            "Client.Assets.SakuraTargets.elite-crest.png")
            ?? throw new InvalidOperationException("Missing target crest.");
        using Bitmap loaded = new(source);
        Bitmap copy = new(loaded.Width, loaded.Height, PixelFormat.Format32bppPArgb);
        using Graphics g = Graphics.FromImage(copy);
        g.DrawImageUnscaled(loaded, 0, 0);
        return copy;
    });
    /// <summary>
    /// Finds the bounding box of crest pixels whose alpha is above 12, reading one row at a time
    /// through the stride. It returns Rectangle.Empty when no pixel passes, and Target then skips
    /// drawing the crest.
    /// </summary>
    private static readonly Lazy<Rectangle> CrestCrop = new(() =>
    {
        Bitmap bitmap = Crest.Value;
        int left = bitmap.Width, top = bitmap.Height, right = 0, bottom = 0;
        BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size),
            ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        try
        {
            byte[] pixels = new byte[bitmap.Width * 4];
            for (int y = 0; y < bitmap.Height; y++)
            {
                Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), pixels, 0, pixels.Length);
                for (int x = 0; x < bitmap.Width; x++)
                    if (pixels[x * 4 + 3] > 12)
                    {
                        left = Math.Min(left, x);
                        top = Math.Min(top, y);
                        right = Math.Max(right, x + 1);
                        bottom = Math.Max(bottom, y + 1);
                    }
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        return right > left && bottom > top ? Rectangle.FromLTRB(left, top, right, bottom) : Rectangle.Empty;
    });

    internal static Bitmap Panel(Size size)
    {
        // The bitmap is at least 2 by 2 and twice the logical size. The scale transform lets Panel
        // draw in logical units.
        Bitmap bitmap = new(Math.Max(2, size.Width * 2), Math.Max(2, size.Height * 2), PixelFormat.Format32bppPArgb);
        using Graphics g = Graphics.FromImage(bitmap);
        SakuraCraftPainter.Prepare(g);
        g.ScaleTransform(2F, 2F);
        Panel(g, new Rectangle(Point.Empty, size));
        return bitmap;
    }

    internal static void Panel(Graphics g, Rectangle bounds)
    {
        // Saving the state lets the translate and clips below be undone by the single Restore at
        // the end.
        GraphicsState state = g.Save();
        g.TranslateTransform(bounds.X, bounds.Y);
        Size size = bounds.Size;
        using GraphicsPath outer = SakuraCraftPainter.Round(new RectangleF(0, 0, size.Width, size.Height), 3F);
        g.SetClip(outer, CombineMode.Intersect);
        // The inner path is inset 2 units. It is filled dark first so that any transparent parts
        // of the cloth texture show dark rather than clear.
        using (GraphicsPath inner = SakuraCraftPainter.Round(
            new RectangleF(2, 2, size.Width - 4, size.Height - 4), 5F))
        {
            GraphicsState cloth = g.Save();
            g.SetClip(inner, CombineMode.Intersect);
            using (SolidBrush fill = new(Color.FromArgb(16, 16, 15))) g.FillPath(fill, inner);
            SakuraCraftPainter.Background(g, Cloth.Value, new Rectangle(Point.Empty, size));
            g.Restore(cloth);
        }
        using Bitmap source = Window.Value.Clone(new Rectangle(0, 1510, 977, 100), PixelFormat.Format32bppPArgb);
        using Bitmap horizontal = (Bitmap)source.Clone();
        // The same border strip serves as the bottom edge and, flipped vertically, as the top
        // edge.
        horizontal.RotateFlip(RotateFlipType.RotateNoneFlipY);
        int[] sx = { 0, 100, 877, 977 };
        // Three slices: 18-unit caps at each end are drawn from the strip's end columns, and the
        // middle stretches across the remaining width.
        int[] dx = { 0, 18, size.Width - 18, size.Width };
        using ImageAttributes wrap = new();
        // Flip tiling stops the edge pixels of a stretched source from bleeding in from the
        // opposite side of the image.
        wrap.SetWrapMode(WrapMode.TileFlipXY);
        void Copy(Bitmap image, Rectangle target, Rectangle source2)
            => g.DrawImage(image, target, source2.X, source2.Y, source2.Width, source2.Height,
                GraphicsUnit.Pixel, wrap);
        for (int i = 0; i < 3; i++)
        {
            Copy(horizontal, new(dx[i], 0, dx[i + 1] - dx[i], 18), new(sx[i], 0, sx[i + 1] - sx[i], 100));
            Copy(source, new(dx[i], size.Height - 18, dx[i + 1] - dx[i], 18),
                new(sx[i], 0, sx[i + 1] - sx[i], 100));
        }
        // The 6-unit side strips are only drawn when there is height left between the 18-unit top
        // and bottom edges.
        if (size.Height > 36)
        {
            Copy(Window.Value, new(0, 18, 6, size.Height - 36), new(0, 210, 41, 1300));
            Copy(Window.Value, new(size.Width - 6, 18, 6, size.Height - 36), new(936, 210, 41, 1300));
        }
        g.Restore(state);
    }

    internal static void Divider(Graphics g, Rectangle r)
    {
        if (r.Width < 1 || r.Height < 1) return;
        using TextureBrush rail = new(Rail.Value, WrapMode.TileFlipXY);
        // The rail texture is shrunk to 40 percent, and a thin bronze line directly below the
        // 2-unit rail stroke gives it an edge.
        rail.ScaleTransform(.4F, .4F);
        using Pen pen = new(rail, 2F);
        g.DrawLine(pen, r.Left, r.Top + 1, r.Right, r.Top + 1);
        using Pen edge = new(SakuraCraftPainter.Bronze, .6F);
        g.DrawLine(edge, r.Left, r.Top + 2, r.Right, r.Top + 2);
    }

    internal static void CleanAlpha(Bitmap bitmap)
    {
        BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size),
            ImageLockMode.ReadWrite, PixelFormat.Format32bppPArgb);
        try
        {
            byte[] pixels = new byte[bitmap.Width * 4];
            for (int y = 0; y < bitmap.Height; y++)
            {
                IntPtr line = IntPtr.Add(data.Scan0, y * data.Stride);
                Marshal.Copy(line, pixels, 0, pixels.Length);
                for (int x = 0; x < bitmap.Width; x++)
                    if (pixels[x * 4 + 3] <= 16)
                        pixels[x * 4] = pixels[x * 4 + 1] = pixels[x * 4 + 2] = pixels[x * 4 + 3] = 0;
                Marshal.Copy(pixels, 0, line, pixels.Length);
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }

    internal static void Circle(Graphics g, Rectangle bounds)
    {
        using GraphicsPath path = new();
        path.AddEllipse(bounds.X + 1, bounds.Y + 1, bounds.Width - 2, bounds.Height - 2);
        using SolidBrush fill = new(Color.FromArgb(10, 11, 9));
        g.FillPath(fill, path);
        using TextureBrush rail = new(Rail.Value, WrapMode.TileFlipXY);
        rail.ScaleTransform(.4F, .4F);
        using Pen pen = new(rail, 4F);
        g.DrawEllipse(pen, bounds.X + 3, bounds.Y + 3, bounds.Width - 6, bounds.Height - 6);
        using Pen edge = new(SakuraCraftPainter.BronzeLight, .8F);
        g.DrawEllipse(edge, bounds.X + 1, bounds.Y + 1, bounds.Width - 2, bounds.Height - 2);
    }

    private static void Field(Graphics g, Rectangle r)
    {
        using SolidBrush fill = new(Color.FromArgb(8, 11, 9));
        g.FillRectangle(fill, r);
        using Pen border = new(SakuraCraftPainter.Bronze, .8F);
        // Width - 1 and Height - 1 keep the outline inside r rather than one pixel past its right
        // and bottom edges.
        g.DrawRectangle(border, r.X, r.Y, r.Width - 1, r.Height - 1);
    }

    internal static Bitmap Target(Size size, bool boss, bool expanded, bool phases, int states)
    {
        Bitmap bitmap = new(size.Width * 2, size.Height * 2, PixelFormat.Format32bppPArgb);
        using Graphics g = Graphics.FromImage(bitmap);
        SakuraCraftPainter.Prepare(g);
        g.ScaleTransform(2F, 2F);
        // For bosses the panel starts 20 units lower, leaving the top strip free for the 156 by 31
        // crest centred above it.
        int shift = boss ? 20 : 0;
        Panel(g, new Rectangle(0, shift, size.Width, size.Height - shift));
        Rectangle level, health, expand;
        int headerHeight, statsTop, traits;
        if (boss)
        {
            var layout = new BossStatusLayout(false, size.Width + 16, phases, expanded);
            level = layout.Level;
            health = layout.Health;
            expand = layout.Expand;
            headerHeight = layout.HeaderHeight;
            statsTop = layout.StatsTop;
            traits = layout.TraitsTop;
            Rectangle crest = CrestCrop.Value;
            if (crest.Width > 0) g.DrawImage(Crest.Value, new Rectangle((size.Width - 156) / 2, 0, 156, 31),
                crest, GraphicsUnit.Pixel);
            if (phases) Divider(g, new Rectangle(12, layout.PhaseTop - 3, size.Width - 24, 3));
        }
        else
        {
            level = MonsterStatusLayout.Level;
            health = MonsterStatusLayout.Health;
            expand = MonsterStatusLayout.Expand;
            // Monster layout places the stats divider 32 units and the traits divider 100 units
            // below a header whose height depends on the number of states.
            headerHeight = MonsterStatusLayout.DetailsTop(states);
            statsTop = headerHeight + 32;
            traits = headerHeight + 100;
        }
        Field(g, level);
        Field(g, health);
        Circle(g, expand);
        using Pen arrow = new(SakuraCraftPainter.Ivory, 1.7F) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        int cx = expand.X + expand.Width / 2;
        int cy = expand.Y + expand.Height / 2;
        // The chevron points up when expanded and down when collapsed, centred on the expand
        // circle.
        g.DrawLines(arrow, expanded
            ? new[] { new Point(cx - 4, cy + 2), new Point(cx, cy - 2), new Point(cx + 4, cy + 2) }
            : new[] { new Point(cx - 4, cy - 2), new Point(cx, cy + 2), new Point(cx + 4, cy - 2) });
        if (expanded)
        {
            Divider(g, new Rectangle(10, headerHeight, size.Width - 20, 3));
            Divider(g, new Rectangle(12, statsTop, size.Width - 24, 3));
            Divider(g, new Rectangle(12, traits - 4, size.Width - 24, 3));
        }
        // The Graphics is released before CleanAlpha locks and rewrites the bitmap's pixels.
        g.Dispose();
        CleanAlpha(bitmap);
        return bitmap;
    }
}
