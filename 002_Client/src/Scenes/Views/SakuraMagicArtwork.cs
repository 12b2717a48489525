/*
 * Loads embedded sakura magic artwork, checks it, and builds the surfaces the magic window paints:
 * a window frame, list row chrome, progress bars, control and scroll atlases, and a 48-pixel icon
 * atlas. The constructor loads the main art and the glyph sheet, reads the icon map, and makes the
 * art's outer background transparent. Every other surface is built on first use and cached in a
 * field. Each surface can be painted with GDI+ onto a Graphics, or uploaded once to a
 * RenderTexture and drawn through DrawPatch, which offsets, clips and crops the source.
 * ReleaseTextures drops only the GPU copies, while Dispose frees textures, bitmaps and fonts.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Client.Controls;
using Library;
using Shared.Rendering;
using Font = System.Drawing.Font;
using Image = System.Drawing.Image;
using Size = System.Drawing.Size;

namespace Client.Scenes.Views;

internal sealed class SakuraMagicArtwork : IDisposable
{
    internal static readonly Size WindowSize = new(420, 535);
    /// <summary>
    /// The list is 344 wide, matching ListWidth, so row chrome spans the whole list.
    /// </summary>
    internal static readonly Rectangle ListBounds = new(32, 99, 344, 411);
    internal const int RowHeight = 68, ListWidth = 344;
    internal static Rectangle KeyBounds => new(0, 30, 22, 18);
    internal static Rectangle IconBounds => new(12, 8, 48, 48);
    internal static Rectangle IconFrameBounds => new(10, 6, 52, 52);
    /// <summary>
    /// These are row-relative coordinates; the fill area sits 2 pixels inside on every side, giving
    /// 195 by 7 pixels.
    /// </summary>
    internal static Rectangle ProgressBounds => new(135, 45, 199, 11);
    /// <summary>
    /// The divider takes the last 3 pixels of each 68-pixel row, y 65 to 67.
    /// </summary>
    internal static Rectangle SeparatorBounds => new(0, RowHeight - 3, ListWidth, 3);
    internal static readonly Color Ink = Color.FromArgb(242, 225, 205), Rose = SakuraCraftPainter.Rose;
    /// <summary>
    /// Apart from art and glyphs, these bitmaps stay null until first requested; Dispose frees
    /// whichever exist.
    /// </summary>
    private Bitmap art, icons, glyphs, frame, uiIcons, rowChrome, progressPlate, progressFill, controlAtlas, scrollAtlas;
    /// <summary>
    /// The draw methods upload a bitmap whenever its texture reports IsValid false, and
    /// ReleaseTextures resets all of these to default.
    /// </summary>
    private RenderTexture artTexture, iconTexture, glyphTexture, frameTexture, rowTexture, plateTexture, fillTexture, controlTexture, scrollTexture, solidTexture;
    /// <summary>
    /// Magic type to a 128 by 128 cell whose origin comes from icons-map.json.
    /// </summary>
    private readonly Dictionary<MagicType, Rectangle> map = [];
    /// <summary>
    /// Keyed by size and style so repeated requests reuse one Font instance.
    /// </summary>
    private readonly Dictionary<(float Size, FontStyle Style), Font> fonts = [];
    private readonly Dictionary<MagicType, Rectangle> uiIconMap = [];
    /// <summary>
    /// The atlas file is read and verified once per process and shared by every instance; Lazy
    /// caches a thrown exception, so a bad atlas fails the same way on every later access.
    /// </summary>
    private static readonly Lazy<byte[]> preparedIconPixels = new(ReadPreparedIconPixels);

    internal IReadOnlyDictionary<MagicType, Rectangle> IconMap => this.map;

    /// <summary>
    /// Loaded on first access and kept until Dispose.
    /// </summary>
    internal Bitmap Icons => this.icons ??= Open("icons-approved.png");

    internal Bitmap Art => this.art;

    internal Bitmap Glyphs => this.glyphs;

    internal Bitmap UIIcons
    {
        // Building here means callers never see a null atlas.
        get
        {
            this.PrepareUIIcons();
            return this.uiIcons;
        }
    }

    internal IReadOnlyDictionary<MagicType, Rectangle> UIIconMap
    {
        get
        {
            this.PrepareUIIcons();
            return this.uiIconMap;
        }
    }

    internal SakuraMagicArtwork()
    {
        this.art = Open("magic-approved.png");
        this.glyphs = Open("glyphs-approved.png");
        // Later code uses fixed pixel coordinates in this image, such as the protected rectangle
        // in CleanExterior and the fill source in PrepareRow, so any other size is rejected.
        if (this.art.Size != new Size(1136, 1385))
            throw new InvalidDataException("Unexpected approved E resource dimensions.");
        using var data = Resource("icons-map.json");
        using var json = JsonDocument.Parse(data);

        // Dictionary.Add throws on a repeated MagicId, so a duplicate entry fails construction.
        foreach (var entry in json.RootElement.EnumerateArray())
            this.map.Add((MagicType)entry.GetProperty("MagicId").GetInt32(),
                new Rectangle(entry.GetProperty("X").GetInt32(), entry.GetProperty("Y").GetInt32(), 128, 128));

        // 123 is also the icon count the prepared atlas header must carry.
        if (this.map.Count != 123)
            throw new InvalidDataException("Incomplete approved magic icon mapping.");
        // Runs after both checks, so only validated art is changed.
        CleanExterior(this.art);
    }

    /// <summary>
    /// Turns a missing resource into InvalidDataException instead of a null stream.
    /// </summary>
    private static Stream Resource(string name) => typeof(SakuraMagicArtwork).Assembly.GetManifestResourceStream("Client.Assets.SakuraMagic." + name)
        ?? throw new InvalidDataException("Missing E artwork: " + name);

    private static Bitmap Open(string name)
    {
        using var stream = Resource(name);
        using var source = new Bitmap(stream);

        // Converting to Format32bppArgb gives the BGRA byte layout that Pixels, PutPixels and
        // Upload copy row by row.
        return source.Clone(new Rectangle(Point.Empty, source.Size), PixelFormat.Format32bppArgb);
    }

    internal Font Font(float size, FontStyle style = FontStyle.Regular)
    {
        // The base font comes from NPCGoodsDialog.GoodsFont and is disposed once the styled copy
        // exists. Cached fonts belong to this instance and are disposed in Dispose, so callers
        // must not dispose them.
        if (!this.fonts.TryGetValue((size, style), out var font))
        {
            using var source = NPCGoodsDialog.GoodsFont(size);
            this.fonts.Add((size, style), font = new Font(source, style));
        }

        return font;
    }

    private void PrepareUIIcons()
    {
        // The atlas is assigned last, so a non-null atlas means the map is already filled.
        if (this.uiIcons is not null) return;

        var pixels = preparedIconPixels.Value;
        // 416 by 832 holds an 8 by 16 grid of 52-pixel cells, 128 cells for 123 icons.
        using var prepared = new Bitmap(416, 832, PixelFormat.Format32bppArgb);
        PutPixels(prepared, pixels);
        var uiRects = new Dictionary<MagicType, Rectangle>();
        foreach (var item in this.map)
        {
            // Turns the 128-pixel cell position into a row-major index over 8 columns. A cell at
            // (256, 384) gives 3 * 8 + 2 = 26, and the target is (26 % 8 * 52 + 2, 26 / 8 * 52 +
            // 2) = (106, 158), 48 pixels square.
            var source = item.Value.Y / 128 * 8 + item.Value.X / 128;
            var target = new Rectangle(source % 8 * 52 + 2, source / 8 * 52 + 2, 48, 48);
            uiRects.Add(item.Key, target);
        }
        foreach (var item in uiRects)
            this.uiIconMap.Add(item.Key, item.Value);

        // The clone outlives the prepared bitmap, which is disposed when the method returns.
        this.uiIcons = prepared.Clone(new Rectangle(Point.Empty, prepared.Size), PixelFormat.Format32bppArgb);
    }

    private static byte[] ReadPreparedIconPixels()
    {
        // Fail instead of rendering a plausible but unverified table.
        using var data = Resource("icons-ui.bgra");
        // Layout: a uint tag, width 416, height 832, icon count 123, 32 unchecked bytes, a 32-byte
        // SHA-256 of icons-map.json, then raw BGRA pixels.
        using var reader = new BinaryReader(data);
        if (reader.ReadUInt32() != 826362197u || reader.ReadInt32() != 416 ||
            reader.ReadInt32() != 832 || reader.ReadInt32() != 123)
            throw new InvalidDataException("Unexpected prepared E icon atlas.");

        reader.ReadBytes(32);
        var expected = reader.ReadBytes(32);
        using var mapData = Resource("icons-map.json");
        // The hash ties the atlas to the exact map file, so editing the JSON without rebuilding
        // the atlas fails here.
        if (!SHA256.HashData(mapData).SequenceEqual(expected))
            throw new InvalidDataException("Regenerate the E icon atlas after changing its mapping.");
        var pixels = reader.ReadBytes(416 * 832 * 4);

        // ReadBytes returns a shorter array at end of stream, which catches truncation; the
        // position check rejects trailing data.
        if (pixels.Length != 416 * 832 * 4 ||
            data.Position != data.Length)
            throw new InvalidDataException("Incomplete prepared E icon atlas.");
        return pixels;
    }

    /// <summary>
    /// Copies each row into a tightly packed array of width * 4 bytes, skipping any stride padding.
    /// A 3-pixel-wide image gives 12 bytes per row in B, G, R, A order.
    /// </summary>
    internal static byte[] Pixels(Bitmap image)
    {
        var bytes = new byte[image.Width * image.Height * 4];
        var data = image.LockBits(new Rectangle(Point.Empty, image.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            for (var y = 0; y < image.Height; y++)
                Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), bytes, y * image.Width * 4, image.Width * 4);
        }
        finally
        {
            image.UnlockBits(data);
        }

        return bytes;
    }

    /// <summary>
    /// Does the reverse of Pixels; bytes must hold at least width * height * 4 entries or
    /// Marshal.Copy throws.
    /// </summary>
    private static void PutPixels(Bitmap image, byte[] bytes)
    {
        var data = image.LockBits(new Rectangle(Point.Empty, image.Size), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            for (var y = 0; y < image.Height; y++)
                Marshal.Copy(bytes, y * image.Width * 4, IntPtr.Add(data.Scan0, y * data.Stride), image.Width * 4);
        }
        finally
        {
            image.UnlockBits(data);
        }
    }

    /// <summary>
    /// Flood fills from every border pixel through 4-connected neighbours and sets alpha to 0 on
    /// each pixel reached. Reddish pixels and the protected inner rectangle stop the fill, so only
    /// background connected to the edge becomes transparent.
    /// </summary>
    private static void CleanExterior(Bitmap image)
    {
        var bytes = Pixels(image);
        int w = image.Width, h = image.Height;
        var visited = new bool[w * h];
        var queue = new Queue<int>();

        void Visit(int x, int y)
        {
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            var source = y * w + x;
            if (visited[source]) return;
            // Marking before the checks means blocking pixels are tested once and never queued.
            visited[source] = true;
            // The art interior, x 146 to 1006 and y 111 to 1238, is never cleared or crossed.
            if (x >= 146 && x < 1007 && y >= 111 && y < 1239) return;
            var offset = source * 4;
            int blue = bytes[offset], green = bytes[offset + 1], red = bytes[offset + 2];
            // Red must beat green by 10 and blue by 8. For example, (R 120, G 100, B 90) is kept
            // and blocks the fill, while (60, 55, 50) is cleared.
            if (red > green + 9 && red > blue + 7 && red > 40) return;
            bytes[offset + 3] = 0;
            queue.Enqueue(source);
        }

        // Seeds the fill from the top and bottom rows.
        for (var x = 0; x < w; x++) { Visit(x, 0); Visit(x, h - 1); }
        for (var y = 0; y < h; y++) { Visit(0, y); Visit(w - 1, y); }
        while (queue.Count > 0)
        {
            var source = queue.Dequeue();
            // Recovers x and y from the packed index.
            int x = source % w, y = source / w;
            Visit(x - 1, y); Visit(x + 1, y); Visit(x, y - 1); Visit(x, y + 1);
        }
        PutPixels(image, bytes);
    }

    internal void Patch(Graphics graphics, Rectangle source, Rectangle target)
    {
        using var attributes = new ImageAttributes();
        // TileFlipXY mirrors samples at the source edges, so scaling does not blend in pixels from
        // outside the patch.
        attributes.SetWrapMode(WrapMode.TileFlipXY);
        graphics.DrawImage(this.art, target, source.X, source.Y, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
    }

    internal Bitmap Frame(Size size)
    {
        // Cached per size; a new size disposes the old frame and rebuilds it.
        if (this.frame is not null && this.frame.Size == size) return this.frame;
        this.frame?.Dispose();
        this.frame = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(this.frame);
        graphics.Clear(Color.Transparent);
        SakuraCraftPainter.Prepare(graphics);
        using var cameo = SakuraMapArtwork.Create(size, Rectangle.Empty, Rectangle.Empty, false);
        graphics.DrawImage(cameo, new Rectangle(Point.Empty, size));
        using var source = SakuraCraftArtwork.Load("reference-stats-frame.png");
        // The stats panel starts at (29, 96) and leaves 23 pixels below it; a 535-high window
        // gives a panel from y 96 to 512.
        var panel = new Rectangle(29, 96, 350, size.Height - 119);
        // Nine-slice cut lines in the reference image. The 38-pixel side caps and the 46- and
        // 30-pixel top and bottom caps are all squeezed into 4-pixel borders.
        int[] sourceX = [0, 38, 483, 521], sourceY = [
            0, 46, 190, 220];
        int[] x = [panel.Left, panel.Left + 4, panel.Right - 4, panel.Right], y = [
            panel.Top, panel.Top + 4, panel.Bottom - 4, panel.Bottom];
        for (var row = 0; row < 3; row++)
            for (var column = 0; column < 3; column++)
                if (column != 1 || row != 1)
                    graphics.DrawImage(source, Rectangle.FromLTRB(x[column], y[row], x[column + 1], y[row + 1]),
                        Rectangle.FromLTRB(sourceX[column], sourceY[row], sourceX[column + 1], sourceY[row + 1]), GraphicsUnit.Pixel);
        using var rail = new SolidBrush(Color.FromArgb(76, 61, 43));
        // A 2-pixel rail at x 390 to 391 from y 115; at height 535 it is 389 pixels tall.
        graphics.FillRectangle(rail, 390, 115, 2, size.Height - 146);

        return this.frame;
    }

    /// <summary>
    /// Nine-slice helper. It draws the separate centre source inset by border on every side, then
    /// the eight edge and corner pieces, mapping sourceBorder source pixels onto border target
    /// pixels. The draw callback receives (source, target), so the same layout serves both GDI+ and
    /// texture drawing.
    /// </summary>
    private static void Panel(Rectangle source, Rectangle target, Rectangle centre, int sourceBorder, int border, Action<Rectangle, Rectangle> draw)
    {
        draw(centre, new Rectangle(target.X + border, target.Y + border, target.Width - border * 2, target.Height - border * 2));
        int[] sourceX = [source.X, source.X + sourceBorder, source.Right - sourceBorder, source.Right];
        int[] sourceY = [source.Y, source.Y + sourceBorder, source.Bottom - sourceBorder, source.Bottom];
        int[] targetX = [target.X, target.X + border, target.Right - border, target.Right];
        int[] targetY = [target.Y, target.Y + border, target.Bottom - border, target.Bottom];
        for (var row = 0; row < 3; row++)
            for (var column = 0; column < 3; column++)
                if (column != 1 || row != 1)
                    draw(Rectangle.FromLTRB(sourceX[column], sourceY[row], sourceX[column + 1], sourceY[row + 1]),
                        Rectangle.FromLTRB(targetX[column], targetY[row], targetX[column + 1], targetY[row + 1]));
    }

    private Bitmap Controls => this.controlAtlas ??= SakuraJournalArtwork.CreateButtonSurface();

    private static void ControlPanel(Rectangle target, Action<Rectangle, Rectangle> draw)
    {
        // A 64-pixel control tile: 6-pixel source borders drawn 2 pixels wide, and the centre
        // taken from (8, 8, 48, 48).
        Panel(new Rectangle(0, 0, 64, 64), target, new Rectangle(8, 8, 48, 48), 6, 2, draw);
    }

    private void ControlPatch(Graphics g, Rectangle source, Rectangle target)
    {
        g.DrawImage(this.Controls, target, source, GraphicsUnit.Pixel);
    }

    private void DrawControlPatch(DXControl owner, Rectangle source, Rectangle target)
    {
        if (!this.controlTexture.IsValid) this.controlTexture = Upload(this.Controls);
        // Targets are owner-relative, so they are moved to the owner's screen position.
        target.Offset(owner.DisplayArea.Location);
        DrawPatch(this.controlTexture, source, target, owner.ClipArea, owner.Opacity);
    }

    private void DrawColour(DXControl owner, Rectangle target, Color colour)
    {
        // A single white pixel, tinted by DrawPatch, draws any solid colour.
        if (!this.solidTexture.IsValid)
        {
            using var pixel = new Bitmap(1, 1);
            pixel.SetPixel(0, 0, Color.White);
            this.solidTexture = Upload(pixel);
        }
        target.Offset(owner.DisplayArea.Location);
        DrawPatch(this.solidTexture, new Rectangle(0, 0, 1, 1), target, owner.ClipArea, owner.Opacity, colour);
    }

    internal void Tab(Graphics g, Rectangle target, bool selected, bool active)
    {
        ControlPanel(target, (s, d) => this.ControlPatch(g, s, d));
        // A target of 100 by 30 at the origin gives a 94 by 2 bar at (3, 27).
        if (selected)
        {
            using var indicator = new SolidBrush(SakuraMagicArtwork.Rose);
            g.FillRectangle(indicator, target.X + 3, target.Bottom - 3,
                target.Width - 6, 2);
        }
    }

    internal void DrawTab(DXControl owner, bool selected, bool active)
    {
        ControlPanel(new Rectangle(Point.Empty, owner.Size), (s, d) => this.DrawControlPatch(owner, s, d));

        if (selected) DrawColour(owner, new Rectangle(3, owner.Size.Height - 3,
            owner.Size.Width - 6, 2), SakuraMagicArtwork.Rose);
    }

    internal void Badge(Graphics g, Rectangle target)
    {
        ControlPanel(target, (s, d) => this.ControlPatch(g, s, d));
    }

    internal void DrawBadge(DXControl owner, Rectangle target)
    {
        ControlPanel(target, (s, d) => this.DrawControlPatch(owner, s, d));
    }

    private Bitmap ScrollAtlas
    {
        get
        {
            // Layout: an up button at (0, 0), a down button at (32, 0), each 32 pixels square, and
            // a 32 by 64 thumb at (0, 32).
            if (this.scrollAtlas is not null) return this.scrollAtlas;
            this.scrollAtlas = new Bitmap(64, 96, PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(this.scrollAtlas);
            SakuraCraftPainter.Prepare(g);
            foreach (var placed in new[] {
                new Rectangle(0, 0, 32, 32),
                new Rectangle(32, 0, 32, 32),
                new Rectangle(0, 32, 32, 64) })
                ControlPanel(placed, (s, d) => this.ControlPatch(g, s, d));

            using var ink = new SolidBrush(SakuraMagicArtwork.Ink);
            // Upward triangle for the first button, then the downward one.
            g.FillPolygon(ink, [new Point(8, 22), new Point(16, 9), new Point(24, 22)]);
            g.FillPolygon(ink, [new Point(40, 10), new Point(48, 23), new Point(56, 10)]);
            using var bronze = new SolidBrush(SakuraCraftPainter.Bronze);
            g.FillRectangle(bronze, 10, 38, 12, 52);

            return this.scrollAtlas;
        }
    }

    /// <summary>
    /// A negative direction picks the up button, a positive one the down button, and zero the
    /// thumb.
    /// </summary>
    private static Rectangle ScrollSource(int direction)
        => direction < 0 ? new Rectangle(0, 0, 32, 32)
        : direction > 0 ? new Rectangle(32, 0, 32, 32)
        : new Rectangle(0, 32, 32, 64);

    internal void ScrollControl(Graphics g, Rectangle target, int direction)
    {
        g.DrawImage(this.ScrollAtlas, target, ScrollSource(direction), GraphicsUnit.Pixel);
    }

    internal void DrawScrollControl(DXControl owner, int direction)
    {
        if (!this.scrollTexture.IsValid) this.scrollTexture = Upload(this.ScrollAtlas);
        DrawPatch(this.scrollTexture, ScrollSource(direction), owner.DisplayArea, owner.ClipArea,
            owner.Opacity * (owner.IsEnabled ? 1 : 0.65f));
    }

    internal void IconFrame(Graphics g, Rectangle bounds)
    {
        ControlPanel(bounds, (source, target) =>
        {
            // Skipping ControlPanel's centre source leaves only the border, so the icon underneath
            // stays visible.
            if (source != new Rectangle(8, 8, 48, 48)) this.ControlPatch(g, source, target);
        });
    }

    internal void Progress(Graphics g, Rectangle target, float percent)
    {
        this.PrepareRow();
        g.DrawImage(this.progressPlate, target);
        // The plate's inner width times the clamped fraction. At width 199, 0.5 gives 97.5, which
        // Math.Round's default to-even rounding makes 98. The fill is then cropped from the left
        // of the fill bitmap, not stretched.
        var width = (int)Math.Round((target.Width - 4) * Math.Clamp(percent, 0, 1));
        if (width > 0)
            g.DrawImage(this.progressFill, new Rectangle(target.X + 2, target.Y + 2,
                width, target.Height - 4), new Rectangle(0, 0, width, this.progressFill.Height),
                GraphicsUnit.Pixel);
    }

    internal Bitmap RowChrome
    {
        get
        {
            this.PrepareRow();
            return this.rowChrome;
        }
    }

    private void PrepareRow()
    {
        // All three bitmaps are created before any drawing, so a non-null rowChrome means the
        // plate and fill exist too.
        if (this.rowChrome is not null) return;
        this.rowChrome = new Bitmap(ListWidth, RowHeight, PixelFormat.Format32bppArgb);
        this.progressPlate = new Bitmap(ProgressBounds.Width, ProgressBounds.Height, PixelFormat.Format32bppArgb);
        this.progressFill = new Bitmap(ProgressBounds.Width - 4, ProgressBounds.Height - 4, PixelFormat.Format32bppArgb);

        foreach (var surface in new[] { this.rowChrome, this.progressPlate, this.progressFill })
        using (var graphics = Graphics.FromImage(surface))
        {
            graphics.Clear(Color.Transparent);
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            if (ReferenceEquals(surface, this.rowChrome))
            {
                using var divider = SakuraCraftArtwork.Load("reference-w-frame.png");
                // A 180 by 12 strip of the reference frame is stretched into the 344 by 3 divider
                // at the row bottom.
                graphics.DrawImage(divider, SeparatorBounds, new Rectangle(100, 1, 180, 12), GraphicsUnit.Pixel);
                this.IconFrame(graphics, IconFrameBounds);
            }
            else if (ReferenceEquals(surface, this.progressPlate))
                ControlPanel(new Rectangle(Point.Empty, surface.Size),
                    (s, d) => this.ControlPatch(graphics, s, d));
            else
                this.Patch(graphics,
                    new Rectangle(465, 412, 200, 9),
                    new Rectangle(Point.Empty, surface.Size));
        }
    }

    private static RenderTexture Upload(Bitmap image)
    {
        // The texture matches the bitmap size; rows are copied with the texture's pitch, which can
        // differ from width * 4.
        var texture = RenderingPipelineManager.CreateTexture(image.Size);
        using (var entry = RenderingPipelineManager.LockTexture(texture, TextureLockMode.WriteOnly))
        {
            var bytes = Pixels(image);
            for (var y = 0; y < image.Height; y++)
                Marshal.Copy(bytes, y * image.Width * 4, IntPtr.Add(entry.DataPointer, y * entry.Pitch), image.Width * 4);
            return texture;
        }
    }

    internal static void DrawPatch(RenderTexture texture, Rectangle source, Rectangle target, Rectangle clip,
        float opacity = 1f, Color? tint = null)
    {
        // Clips the target to clip and samples only the matching part of source. Start edges are
        // floored and end edges ceiled, with the end capped at the source edge. For a 64-pixel
        // source drawn at 128 pixels with the clip starting 10 pixels in, the scale is 0.5 and
        // sampling starts 5 pixels in.
        if (target.Width <= 0 || target.Height <= 0) return;
        var drawn = Rectangle.Intersect(target, clip);
        if (drawn.Width <= 0 || drawn.Height <= 0) return;
        float scaleX = (float)source.Width / target.Width, scaleY = (float)source.Height / target.Height;
        var sample = Rectangle.FromLTRB(
            source.X + (int)Math.Floor((drawn.X - target.X) * scaleX),
            source.Y + (int)Math.Floor((drawn.Y - target.Y) * scaleY),
            Math.Min(source.Right, source.X + (int)Math.Ceiling((drawn.Right - target.X) * scaleX)),
            Math.Min(source.Bottom, source.Y + (int)Math.Ceiling((drawn.Bottom - target.Y) * scaleY)));

        // Saves the pipeline's filter and opacity; the finally block restores them even if drawing
        // throws.
        var filter = RenderingPipelineManager.GetTextureFilter();
        var opacityValue = RenderingPipelineManager.GetOpacity();
        try
        {
            // Point sampling keeps the pixel art crisp when scaled.
            RenderingPipelineManager.SetTextureFilter(TextureFilterMode.PointClamp);
            RenderingPipelineManager.SetOpacity(opacity);
            RenderingPipelineManager.DrawTexture(texture, sample, drawn, tint ?? Color.White);
        }
        finally
        {
            RenderingPipelineManager.SetTextureFilter(filter);
            RenderingPipelineManager.SetOpacity(opacityValue);
        }
    }

    internal void DrawFrame(DXControl owner)
    {
        // The frame is built at the owner's size and uploaded on the first draw.
        if (!this.frameTexture.IsValid) this.frameTexture = Upload(this.Frame(owner.Size));
        DrawPatch(this.frameTexture, new Rectangle(Point.Empty, owner.Size), owner.DisplayArea, owner.ClipArea, owner.Opacity);
    }

    internal void DrawRaw(DXControl owner, Rectangle source, Rectangle local, float opacity = 1f)
    {
        if (!this.artTexture.IsValid) this.artTexture = Upload(this.art);
        local.Offset(owner.DisplayArea.Location);
        DrawPatch(this.artTexture, source, local, owner.ClipArea, opacity * owner.Opacity);
    }

    internal void DrawGlyph(DXControl owner, int slot, Rectangle local)
    {
        if (!this.glyphTexture.IsValid) this.glyphTexture = Upload(this.glyphs);
        local.Offset(owner.DisplayArea.Location);
        // The glyph atlas uses a 64px cell, unlike the 128px map art.
        DrawPatch(this.glyphTexture, new Rectangle(slot % 4 * 64,
            slot / 4 * 64, 64, 64), local, owner.ClipArea, owner.Opacity);
    }

    internal bool HasIcon(MagicType magic) => this.map.ContainsKey(magic);

    internal void DrawIcon(DXControl owner, MagicType magic, float opacity, bool gray)
    {
        this.PrepareUIIcons();
        // A magic type without a mapping draws nothing.
        if (!this.uiIconMap.TryGetValue(magic, out var source)) return;

        if (!this.iconTexture.IsValid) this.iconTexture = Upload(this.uiIcons);
        try
        {
            // The grayscale effect is disabled in finally, so it never leaks into later draws.
            if (gray) RenderingPipelineManager.EnableGrayscaleEffect();
            DrawPatch(this.iconTexture, source, owner.DisplayArea, owner.ClipArea, opacity * owner.Opacity);
        }
        finally
        {
            if (gray) RenderingPipelineManager.DisableSpriteShaderEffect();
        }
    }

    internal void DrawRow(MagicCell cell)
    {
        this.PrepareRow();
        if (!this.rowTexture.IsValid) this.rowTexture = Upload(this.rowChrome);
        // The chrome is drawn at the cell's origin at its own 344 by 68 size.
        DrawPatch(this.rowTexture, new Rectangle(Point.Empty, this.rowChrome.Size), cell.DisplayArea, cell.ClipArea, cell.Opacity);

        if (cell.ExperienceBar.Visible)
        {
            if (!this.plateTexture.IsValid) this.plateTexture = Upload(this.progressPlate);
            if (!this.fillTexture.IsValid) this.fillTexture = Upload(this.progressFill);
            var bar = ProgressBounds;
            bar.Offset(cell.DisplayArea.Location);
            DrawPatch(this.plateTexture, new Rectangle(Point.Empty, this.progressPlate.Size), bar, cell.ClipArea, cell.Opacity);
            // Same arithmetic as Progress, using the cell's progress value as the fraction.
            var width = (int)Math.Round((bar.Width - 4) * cell.SakuraProgress());
            if (width > 0)
                DrawPatch(this.fillTexture, new Rectangle(0, 0, width, this.progressFill.Height),
                    new Rectangle(bar.X + 2, bar.Y + 2, width, bar.Height - 4),
                    cell.ClipArea, cell.Opacity);
        }
    }

    internal void ReleaseTextures()
    {
        // Only valid textures are released. Resetting every field to default makes the next draw
        // upload again from the cached bitmaps, which are kept.
        foreach (var texture in new[] { this.artTexture, this.iconTexture, this.glyphTexture,
            this.frameTexture, this.rowTexture, this.plateTexture, this.fillTexture,
            this.controlTexture, this.scrollTexture, this.solidTexture })
            if (texture.IsValid)
                RenderingPipelineManager.ReleaseTexture(texture);
        (this.artTexture, this.iconTexture, this.glyphTexture, this.frameTexture, this.rowTexture,
            this.plateTexture, this.fillTexture, this.controlTexture, this.scrollTexture, this.solidTexture) =
            (default, default, default, default, default, default, default, default, default, default);
    }

    public void Dispose()
    {
        // Textures go first, then every cached bitmap and font this instance owns.
        this.ReleaseTextures();
        this.frame?.Dispose();
        this.art?.Dispose();
        this.icons?.Dispose();
        this.glyphs?.Dispose();
        this.uiIcons?.Dispose();
        this.rowChrome?.Dispose();
        this.progressPlate?.Dispose();
        this.progressFill?.Dispose();
        this.controlAtlas?.Dispose();
        this.scrollAtlas?.Dispose();
        foreach (var font in this.fonts.Values) font.Dispose();
        this.fonts.Clear();
    }
}
