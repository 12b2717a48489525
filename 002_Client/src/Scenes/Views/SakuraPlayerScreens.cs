using Client.Controls;
using Shared.Rendering;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Client.Scenes.Views;

/// <summary>
/// Restyles an existing control tree in place. The constructor hides the owner's own texture and
/// border. Lift or LiftWindow then widens the owner and shifts its content. ReflowWorkshop,
/// Material and Watch optionally rearrange or reskin parts. Finish applies the skin, lays out the
/// header and installs a per-frame clamp. The skin is disposed when the owner raises Disposing.
/// </summary>
internal sealed class SakuraPlayerStyle : IDisposable
{
    internal readonly SakuraCommerceStyle Skin;
    /// <summary>
    /// For each container, the first child and child count seen at its last Apply, so Watch can
    /// skip reskinning when neither has changed.
    /// </summary>
    private readonly Dictionary<DXControl, (DXControl First, int Count)> watched = [];
    /// <summary>
    /// Filled only by ReflowWorkshop and consumed in Finish, so ReflowWorkshop must run before
    /// Finish for checkboxes to get their skinned bounds.
    /// </summary>
    private readonly Dictionary<DXCheckBox, Rectangle> checkBounds = [];
    private readonly DXControl owner;
    private readonly DXLabel title;
    private readonly DXButton close;
    private readonly string caption;
    private readonly bool quiet;
    internal SakuraSocialArtwork Art => Skin.Art;
    /// <summary>
    /// Stays at (0,0) until Lift runs; LiftWindow reads it right after calling Lift.
    /// </summary>
    internal Point ContentOffset { get; private set; }

    internal SakuraPlayerStyle(DXControl owner, DXLabel title, DXButton close, string caption, bool quiet = false)
    {
        this.owner = owner;
        this.title = title;
        this.close = close;
        this.caption = caption;
        this.quiet = quiet;
        Skin = new SakuraCommerceStyle(quiet);
        // The owner's own texture and border are switched off so the skin is the only thing drawn
        // for it.
        owner.DrawTexture = owner.Border = false;
        if (owner is DXImageControl image)
        {
            // The size is read before FixedSize is set and written back afterwards, so the control
            // keeps its current size once fixed.
            Size sourceSize = image.Size;
            image.FixedSize = true;
            image.Size = sourceSize;
            image.UseOffSet = image.DropShadow = image.DrawImage = image.PixelDetect = false;
        }
        if (owner is DXWindow window) window.DropShadow = false;
        // Ties the skin's lifetime to the owner, so callers need not dispose the style themselves.
        owner.Disposing += (_, _) => Dispose();
    }

    internal void LiftWindow(DXWindow window)
    {
        // The client area is moved by the same offset Lift applies to the children, keeping its
        // width and height.
        Rectangle original = window.ClientArea;
        Lift(original.Top);
        Rectangle client = new(original.X + ContentOffset.X, original.Y + ContentOffset.Y, original.Width, original.Height);
        window.ClientArea = client;
        // Each frame, the lifted client area is put back whenever something has changed it.
        owner.BeforeDraw += (_, _) => { if (window.ClientArea != client) window.ClientArea = client; };
    }

    internal void Lift(int oldTop, int minimumWidth = 340)
    {
        (DXControl Control, Point Location)[] children = [.. owner.Controls.Where(c => c != title && c != close).Select(c => (c, c.Location))];
        // Example: owner 300 wide with oldTop 40 gives width 340, top 36 and left 20, so the
        // height grows by 36 + 14 = 50. An oldTop of 76 or more gives top 0, and an owner already
        // 340 or wider gets left 0.
        int width = Math.Max(minimumWidth, owner.Size.Width);
        int top = Math.Max(0, 76 - oldTop);
        int left = (width - owner.Size.Width) / 2;
        ContentOffset = new Point(left, top);
        owner.Size = new Size(width, owner.Size.Height + top + 14);
        foreach ((DXControl child, Point location) in children) child.Location = new(location.X + left, location.Y + top);
    }

    internal void Finish()
    {
        // Auto-sized labels outside buttons, checkboxes and item cells are collected before the
        // skin changes them, so they can be given fixed single-line bounds afterwards.
        DXLabel[] lineToFit = [.. Walk(owner).OfType<DXLabel>()
            .Where(l => l.AutoSize && l.Parent is not DXButton && l.Parent is not DXCheckBox && l.Parent is not DXItemCell)];
        // Labels whose text exactly matches a StyleTerms entry (ordinal) go through
        // ApplyStyleText, and the rest are re-localised; a null text counts as empty here.
        foreach (DXLabel label in Walk(owner).OfType<DXLabel>())
            if (StyleTerms.Contains(label.Text ?? string.Empty)) label.ApplyStyleText(label.Text);
            else label.RefreshLocalizedText();
        Skin.Apply(owner);
        // Uses the rectangles computed by ReflowWorkshop, after Skin.Apply so the checkbox styling
        // is not overwritten.
        foreach ((DXCheckBox check, Rectangle bounds) in checkBounds) Skin.Check(check, bounds, check.Label.Text);
        foreach (DXItemCell cell in Walk(owner).OfType<DXItemCell>().Where(c => !c.Hidden))
        {
            cell.FixedBorder = true;
            cell.Border = true;
        }
        foreach (DXLabel label in lineToFit)
        {
            // Example: text measuring 98 needs 100. A label at X 30 in a 200-wide parent has 160
            // available, so a current width of 80 becomes min(160, max(80, 100)) = 100 at height
            // 20. Available space is never taken as less than 20.
            int required = TextRenderer.MeasureText(label.Text, label.Font, Size.Empty, TextFormatFlags.NoPadding
                | TextFormatFlags.SingleLine).Width + 2;
            int available = Math.Max(20, label.Parent.Size.Width - label.Location.X - 10);
            Art.Label(label, new(label.Location, new(Math.Min(available, Math.Max(label.Size.Width, required)), 20)));
        }
        title.Visible = close.Visible = true;
        // In quiet mode the header is drawn through Art directly with fixed positions; otherwise
        // Skin.Header lays out title and close.
        if (quiet)
        {
            Art.Label(title, new(16, 3, owner.Size.Width - 52, 28), 12, bold: true); title.ApplyStyleText(caption);
            Art.Button(close, new(owner.Size.Width - 31, 6, 22, 22), "×", false);
        }
        else Skin.Header(title, close, owner.Size, caption);
        owner.BeforeDraw += (_, _) =>
        {
            // Quiet mode re-pins title and close every frame, since the owner width may change
            // after Finish.
            if (quiet) { title.Location = new(16, 3); close.Location = new(owner.Size.Width - 31, 6); }
            if (owner.Parent == null) return;
            Size parent = owner.Parent.Size;
            // Keeps the owner inside its parent. Example: parent 800x600 and owner 340x400 at
            // (-10, 300) becomes (0, 200). An owner larger than its parent is pinned at 0 on that
            // axis.
            Point clamped = new(
                Math.Clamp(owner.Location.X, 0, Math.Max(0, parent.Width - owner.Size.Width)),
                Math.Clamp(owner.Location.Y, 0, Math.Max(0, parent.Height - owner.Size.Height)));
            if (owner.Location != clamped) owner.Location = clamped;
        };
    }

    /// <summary>
    /// Depth-first, root first. Each level iterates a copied child list, so the live list can
    /// change while the walk is under way.
    /// </summary>
    private static IEnumerable<DXControl> Walk(DXControl root)
    {
        yield return root;
        foreach (DXControl c in root.Controls.ToArray()) foreach (DXControl nested in Walk(c)) yield return nested;
    }

    /// <summary>
    /// Lays the checkboxes out in three columns below the lowest input, then moves the action
    /// buttons under them. It does nothing with fewer than six checkboxes.
    /// </summary>
    internal void ReflowWorkshop()
    {
        DXCheckBox[] options = [.. owner.Controls.OfType<DXCheckBox>()];
        if (options.Length < 6) return;
        // These labels are hidden before the top is measured, so they do not push the checkbox
        // grid down.
        foreach (DXLabel label in owner.Controls.OfType<DXLabel>().Where(l => l.Text.Contains("Attack Element") || l.Text.Contains("Refine Options"))) label.Visible = false;
        // Top is the lowest bottom edge among visible grids, labels, combo boxes and text boxes,
        // plus 28; with none of these it is 160 + 28 = 188.
        int top = owner.Controls.Where(c => c != title && c != close && c.Visible
                && (c is DXItemGrid || c is DXLabel || c is DXComboBox || c is DXTextBox))
            .Select(c => c.Location.Y + c.Size.Height).DefaultIfEmpty(160).Max() + 28;
        // Example: width 400 gives cell 121. Option 4 lands in column 1 and row 1, at x 139 and y
        // top + 28, with size 113x18.
        int cell = (owner.Size.Width - 36) / 3;
        for (int i = 0; i < options.Length; i++)
        {
            Rectangle b = new(18 + (i % 3) * cell, top + (i / 3) * 28, cell - 8, 18);
            checkBounds[options[i]] = b;
            options[i].Location = b.Location;
        }
        // Rows are rounded up: 7 options give (7 + 2) / 3 = 3 rows, so buttons sit at top + 84 +
        // 16.
        int buttonTop = top + ((options.Length + 2) / 3) * 28 + 16;
        // Every button except close and the one labelled "Evaluate" moves to the new row, keeping
        // its X. The owner is then cut to 52 below that row.
        foreach (DXButton button in owner.Controls.OfType<DXButton>().Where(b => b != close && b.Label.Text != "Evaluate"))
            button.Location = new(button.Location.X, buttonTop);
        owner.Size = new(owner.Size.Width, buttonTop + 52);
    }

    internal void Material(DXItemGrid grid, string caption, Point position, int labelWidth = 126)
    {
        // The old grid position must be captured before the grid moves, because the caption search
        // is made against it.
        Point old = grid.Location;
        // Picks the nearest label at or above the old grid top and within 12 px horizontally. If
        // none is found, a new one is created on the owner.
        DXLabel? label = owner.Controls.OfType<DXLabel>().Where(l => l != title && l.Location.Y <= old.Y
                && Math.Abs(l.Location.X - old.X) < 12).OrderBy(l => old.Y - l.Location.Y).FirstOrDefault();
        grid.Location = position;
        label ??= new DXLabel { Parent = owner, IsControl = false };
        label.ApplyStyleText(caption);
        // The caption sits 28 px above the grid's new position, 24 px tall and labelWidth wide.
        Art.Label(label, new(position.X, position.Y - 28, labelWidth, 24));
    }

    internal void Watch(DXControl container)
    {
        List<DXControl> children = container.Controls;
        // A cheap change check on the first child reference and the count. A change that keeps
        // both the same does not trigger a reskin.
        var now = (First: children.FirstOrDefault(), children.Count);
        if (watched.TryGetValue(container, out var previous) && previous.First == now.First && previous.Count == now.Count) return;
        watched[container] = now;
        Skin.Apply(container);
    }

    internal void Frame()
    {
        Art.Frame(owner);
    }

    /// <summary>
    /// Matched exactly and case-sensitively against whole label texts in Finish.
    /// </summary>
    private static readonly HashSet<string> StyleTerms = new(StringComparer.Ordinal)
    {
        "Submit", "Retrieve", "Bind", "Reset", "Craft", "Select All", "Fragment", "Level Up", "Refine",
        "Evaluate", "Accessories", "Accessory", "Special", "Quality:", "Fragment Cost:", "Leveling Cost:",
        "Template / Weapon"
    };

    internal void Release()
    {
        // Forwards to the skin's Release; unlike Dispose, it leaves the watched map untouched.
        Skin.Release();
    }

    public void Dispose()
    {
        Skin.Dispose();
        watched.Clear();
    }
}

internal static class SakuraWorkshopFinish
{
    /// <summary>
    /// Only a 14 px band around the edge is painted from a surface built once per size and kept for
    /// later calls with the same size.
    /// </summary>
    internal static void Paint(System.Drawing.Graphics graphics, Size size)
    {
        if (!frames.TryGetValue(size, out Bitmap? frame)) frames.Add(size, frame = SakuraUtilityArtwork.Surface(size, true));
        System.Drawing.Drawing2D.GraphicsState state = graphics.Save();
        using Region border = new(new Rectangle(Point.Empty, size));
        // Example: 200x100 excludes (14,14,172,72). Math.Max keeps the excluded rectangle at least
        // 1x1 when a side is 28 or less.
        border.Exclude(new Rectangle(14, 14, Math.Max(1, size.Width - 28), Math.Max(1, size.Height - 28)));
        graphics.SetClip(border, System.Drawing.Drawing2D.CombineMode.Intersect);
        // SourceCopy writes the surface's pixels, alpha included, instead of blending them.
        // Restore at the end resets both the clip and this mode.
        graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
        graphics.DrawImage(frame, new Rectangle(Point.Empty, size));
        graphics.Restore(state);
    }

    private static readonly Dictionary<Size, Bitmap> frames = [];
}

/// <summary>
/// Draws with one atlas texture loaded on first use and a 1x1 white texture tinted for fills. Every
/// font it creates is kept and disposed together.
/// </summary>
internal sealed class SakuraQuestSkin : IDisposable
{
    internal const string Resource = "Client.Assets.SakuraCraft.npc-quest-atlas.png";
    internal static readonly Color Ink = Color.FromArgb(239, 221, 200), Rose = Color.FromArgb(241, 164, 184);
    private RenderTexture texture, solid;
    private readonly List<Font> fonts = [];

    /// <summary>
    /// Only two exact window sizes are accepted, each mapped from an atlas region twice its size;
    /// any other size throws.
    /// </summary>
    internal static (Rectangle Source, Rectangle Destination)[] Frame(Size size, params int[] rails)
    {
        if (size == new Size(410, 534))
            return [(new(0, 0, 820, 1068), new(System.Drawing.Point.Empty, size))];
        if (size == new Size(410, 240))
            return [(new(0, 1068, 820, 480), new(System.Drawing.Point.Empty, size))];
        throw new InvalidOperationException("Unexpected NPC quest window size.");
    }
    /// <summary>
    /// Nine-slice from the 64x64 atlas block starting at row 1548, with 6 px source corners.
    /// Example: a 40x20 button has d 3, dx [0,3,37,40] and dy [0,3,17,20], giving eight patches
    /// with the centre skipped.
    /// </summary>
    internal static (Rectangle Source, Rectangle Destination)[] ButtonFrame(Size b)
    {
        int d = Math.Min(3, Math.Min(b.Width, b.Height) / 2);
        int[] sx = [0, 6, 58, 64], dx = [0, d, b.Width - d, b.Width], dy = [0, d, b.Height - d, b.Height];
        List<(Rectangle, Rectangle)> parts = [];
        for (int r = 0; r < 3; r++) for (int c = 0; c < 3; c++) if (c != 1 || r != 1)
                    parts.Add((Rectangle.FromLTRB(sx[c], 1548 + sx[r], sx[c + 1], 1548 + sx[r + 1]),
                        Rectangle.FromLTRB(dx[c], dy[r], dx[c + 1], dy[r + 1])));
        return [.. parts];
    }

    /// <summary>
    /// Every call creates and keeps a new font, so fonts pile up until Dispose. Wrapping text
    /// breaks on words; otherwise it is single-line, vertically centred and ellipsised.
    /// </summary>
    internal void Label(DXLabel label, Rectangle b, float points = 10, bool centre = false, bool wrap = false)
    {
        Font f = NPCGoodsDialog.GoodsFont(points); fonts.Add(f);
        label.AutoSize = false; label.Font = f; label.Gradient = label.Border = label.Outline = false; label.DrawTexture = true; label.BackColour = Color.Transparent;
        label.ForeColour = Ink; label.DrawFormat = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding
            | (wrap ? TextFormatFlags.WordBreak : TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter)
            | (centre ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Default);
        label.Location = b.Location; label.Size = b.Size;
    }
    /// <summary>
    /// Framed buttons use 10 pt labels, others 9 pt. Each call with frame set adds another
    /// BeforeDraw handler to the button.
    /// </summary>
    internal void Button(DXButton button, Rectangle b, string text, bool frame = false)
    {
        button.LabelStyle = ButtonLabelStyle.None; button.FixedSize = true; button.DrawTexture = button.DrawImage = button.PixelDetect = button.Border = false;
        button.UseOffSet = false; button.ImageOffset = System.Drawing.Point.Empty;
        button.Location = b.Location; button.Size = b.Size; Label(button.Label, new(System.Drawing.Point.Empty, b.Size), frame ? 10 : 9, true);
        button.Label.Text = text;
        if (frame) button.BeforeDraw += (_, _) =>
        {
            // The hover look applies only while the mouse is over an enabled button; disabled
            // buttons get grey text.
            bool hot = DXControl.MouseControl == button && button.IsEnabled;
            Fill(button, Rectangle.Inflate(new Rectangle(Point.Empty, button.Size), -1, -1), hot ? Color.FromArgb(35, 27, 21) : Color.FromArgb(8, 11, 9));
            Draw(button, ButtonFrame(button.Size));
            button.Label.ForeColour = !button.IsEnabled ? Color.FromArgb(126, 119, 106) : hot ? SakuraCraftPainter.Rose : Ink;
        };
    }
    internal void Scroll(DXVScrollBar scroll)
    {
        // The arrows are 12x13 at each end and the thumb is 12 wide. A 2 px track is filled from y
        // 13 to 13 px above the bottom.
        scroll.Border = scroll.DrawTexture = scroll.ShowBackgroundSlider = false;
        scroll.HideWhenNoScroll = true;
        Button(scroll.UpButton, new(0, 0, 12, 13), "▴");
        Button(scroll.DownButton, new(0, scroll.Size.Height - 13, 12, 13), "▾");
        Button(scroll.PositionBar, new(0, 16, 12, 18), string.Empty);
        scroll.BeforeDraw += (_, _) => Fill(scroll, new(5, 13, 2, Math.Max(1, scroll.Size.Height - 26)), Color.FromArgb(76, 61, 43));
        scroll.PositionBar.BeforeDraw += (_, _) => Fill(scroll.PositionBar, new(3, 1, 6, Math.Max(1, scroll.PositionBar.Size.Height - 2)), SakuraCraftPainter.Bronze);
    }
    /// <summary>
    /// Copies row by row because the bitmap stride and texture pitch can differ; a pitch shorter
    /// than one 32-bit row throws.
    /// </summary>
    private static RenderTexture Upload(Bitmap bitmap)
    {
        RenderTexture t = RenderingPipelineManager.CreateTexture(bitmap.Size);
        using TextureLock l = RenderingPipelineManager.LockTexture(t, TextureLockMode.WriteOnly);
        var data = bitmap.LockBits(new(Point.Empty, bitmap.Size), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            byte[] row = new byte[bitmap.Width * 4];
            if (l.Pitch < row.Length) throw new InvalidOperationException("Quest texture pitch.");
            for (int y = 0; y < bitmap.Height; y++)
            {
                Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                Marshal.Copy(row, 0, IntPtr.Add(l.DataPointer, y * l.Pitch), row.Length);
            }
        }
        finally { bitmap.UnlockBits(data); }
        return t;
    }
    internal void Draw(DXControl owner, (Rectangle Source, Rectangle Destination)[] patches)
    {
        // The texture starts invalid, so the atlas is loaded and size-checked on the first Draw
        // and again after Release.
        if (!texture.IsValid)
        {
            using Stream stream = typeof(SakuraQuestSkin).Assembly.GetManifestResourceStream(Resource)!;
            using Bitmap b = new(stream);
            if (b.Size != new Size(820, 1612)) throw new InvalidOperationException("Unexpected NPC quest artwork size.");
            texture = Upload(b);
        }
        // Filter and opacity are saved and restored in finally, so the global render state is the
        // same after drawing even if a patch throws.
        TextureFilterMode filter = RenderingPipelineManager.GetTextureFilter();
        float opacity = RenderingPipelineManager.GetOpacity();
        try
        {
            RenderingPipelineManager.SetTextureFilter(TextureFilterMode.PointClamp);
            RenderingPipelineManager.SetOpacity(owner.Opacity);
            foreach ((Rectangle a, Rectangle b) in patches) Patch(texture, a, b, owner, Color.White);
        }
        finally { RenderingPipelineManager.SetTextureFilter(filter); RenderingPipelineManager.SetOpacity(opacity); }
    }
    internal void Fill(DXControl owner, Rectangle b, Color colour)
    {
        // A 1x1 white pixel tinted by colour serves every solid fill.
        if (!solid.IsValid) { using Bitmap c = new(1, 1); c.SetPixel(0, 0, Color.White); solid = Upload(c); }
        Patch(solid, new(0, 0, 1, 1), b, owner, colour);
    }
    private static void Patch(RenderTexture t, Rectangle source, Rectangle destination, DXControl owner, Color colour)
    {
        // Destinations are relative to the control; they are moved into display space and clipped
        // to ClipArea before drawing.
        destination.Offset(owner.DisplayArea.Location);
        Rectangle clipped = Rectangle.Intersect(destination, owner.ClipArea);
        if (clipped.Width <= 0 || clipped.Height <= 0 || destination.Width <= 0 || destination.Height <= 0) return;
        // Maps the clipped part back into the source. Example: an 820-wide source drawn 410 wide
        // at X 100 and clipped from X 150 has sx 2, so it starts at source X 100. Disabled owners
        // are tinted grey instead of the given colour.
        float sx = (float)source.Width / destination.Width, sy = (float)source.Height / destination.Height;
        Rectangle u = Rectangle.FromLTRB(source.X + (int)Math.Floor((clipped.X - destination.X) * sx),
            source.Y + (int)Math.Floor((clipped.Y - destination.Y) * sy), Math.Min(source.Right, source.X + (int)Math.Ceiling((clipped.Right - destination.X) * sx)),
            Math.Min(source.Bottom, source.Y + (int)Math.Ceiling((clipped.Bottom - destination.Y) * sy)));
        RenderingPipelineManager.DrawTexture(t, u, clipped, owner.IsEnabled ? colour : Color.FromArgb(100, 100, 100));
    }
    internal void Release()
    {
        if (texture.IsValid) RenderingPipelineManager.ReleaseTexture(texture);
        if (solid.IsValid) RenderingPipelineManager.ReleaseTexture(solid);
        // Resetting to default makes the next Draw or Fill upload again.
        texture = solid = default;
    }
    public void Dispose()
    {
        // Fonts made by Label are disposed only here.
        Release(); foreach (Font f in fonts) f.Dispose(); fonts.Clear();
    }
}

internal static class SakuraReferencePainter
{
    /// <summary>
    /// Scales by width alone. The top and bottom bands are drawn at full width, while middle bands
    /// draw only the left and right columns, so the centre shows what lies underneath. Example:
    /// width 281 on a 562-wide image gives scale 0.5, putting the left seam 57.5 in.
    /// </summary>
    internal static void Frame(Graphics g, Image image, RectangleF destination, int left, int right, int top, int bottom)
    {
        float scale = destination.Width / image.Width;
        bool seamLineArtwork = Equals(image.Size, new Size(562, 779));
        float[] columns = [0, left, image.Width - right, image.Width];
        // Artwork of exactly 562x779 gets an extra band boundary at source row 539, placed at a
        // fixed fraction of the destination height.
        float[] rows = seamLineArtwork ? [0, top, 539, image.Height - bottom, image.Height] : [0, top, image.Height - bottom, image.Height];
        float[] x = [destination.Left, destination.Left + left * scale, destination.Right - right * scale, destination.Right];
        float[] y = seamLineArtwork
            ? [destination.Top, destination.Top + top * scale, destination.Top + destination.Height * 447f / 608.8f,
                destination.Bottom - bottom * scale, destination.Bottom]
            : [destination.Top, destination.Top + top * scale, destination.Bottom - bottom * scale, destination.Bottom];
        for (int row = 0; row < rows.Length - 1; row++)
        {
            if (row == 0 || row == rows.Length - 2)
            {
                g.DrawImage(image, RectangleF.FromLTRB(destination.Left, y[row], destination.Right, y[row + 1]),
                    new(0, rows[row], image.Width, rows[row + 1] - rows[row]), GraphicsUnit.Pixel);
                continue;
            }
            foreach (int column in new[] { 0, 2 })
            {
                g.DrawImage(image, RectangleF.FromLTRB(x[column], y[row], x[column + 1], y[row + 1]),
                    RectangleF.FromLTRB(columns[column], rows[row], columns[column + 1], rows[row + 1]), GraphicsUnit.Pixel);
            }
        }
    }

    /// <summary>
    /// Fills black, then draws an eight-piece border from 4 px source corners stretched to
    /// border-wide edges; the skipped centre leaves the black showing.
    /// </summary>
    internal static void Field(Graphics g, Image frame, RectangleF rectangle, float border = 2)
    {
        using SolidBrush black = new(Color.FromArgb(8, 11, 9));
        g.FillRectangle(black, rectangle);
        float[] sx = [0, 4, frame.Width - 4, frame.Width], sy = [0, 4, frame.Height - 4, frame.Height];
        float[] dx = [rectangle.Left, rectangle.Left + border, rectangle.Right - border, rectangle.Right];
        float[] dy = [rectangle.Top, rectangle.Top + border, rectangle.Bottom - border, rectangle.Bottom];
        for (int r = 0; r < 3; r++)
            for (int c = 0; c < 3; c++)
                if (r != 1 || c != 1)
                    g.DrawImage(frame, RectangleF.FromLTRB(dx[c], dy[r], dx[c + 1], dy[r + 1]),
                        RectangleF.FromLTRB(sx[c], sy[r], sx[c + 1], sy[r + 1]), GraphicsUnit.Pixel);
    }

    internal static Bitmap Window(Image frame, Image background, Size size)
    {
        // Rendered at double resolution, with ScaleTransform(2, 2) so drawing uses logical units;
        // the caller owns the returned bitmap.
        Bitmap image = new(size.Width * 2, size.Height * 2, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        image.SetResolution(96, 96);
        using Graphics g = Graphics.FromImage(image);
        SakuraCraftPainter.Prepare(g); g.ScaleTransform(2, 2);
        // The background is clipped to a rounded rectangle inset 6 px, then the frame is drawn
        // over the full area with fixed slice sizes.
        using var rounded = SakuraCraftPainter.Round(new(6, 6, size.Width - 12, size.Height - 12), 10);
        var state = g.Save(); g.SetClip(rounded);
        SakuraCraftPainter.Background(g, background, new(0, 0, size.Width, size.Height));
        g.Restore(state);
        Frame(g, frame, new(0, 0, size.Width, size.Height), left: 115, right: 72, top: 75, bottom: 45);
        return image;
    }
}
