/*
 * Paints the gem crafting window's look with GDI+ and defines two button kinds that cache their
 * own GDI+ painting in render textures. GemCraftingSkin.Draw paints the whole backdrop in one
 * pass: leather texture, darkening veil, an ornate outer frame, a header band, three framed panels
 * and a faceted gem emblem. Each button paints into a Bitmap that wraps the locked memory of its
 * texture. It repaints only when that texture is invalid or a hash of its visible state has
 * changed; otherwise it presents the cached texture. DisposeTexture releases the texture and
 * resets the hash, so the next DrawControl paints again. Socket draws an empty slot with a dark
 * orb.
 */
using System.Drawing.Drawing2D;

namespace Client.Scenes.Views;

internal static class GemCraftingSkin
{
    /// <summary>
    /// Fixed canvas size; the background fills, outer frame, divider and ornate diamonds all take
    /// their coordinates from it.
    /// </summary>
    public static readonly Size WindowSize = new(770, 510);
    public static readonly Color Ink = Color.FromArgb(237, 221, 186);
    public static readonly Color Muted = Color.FromArgb(178, 161, 126);
    public static readonly Color Gold = Color.FromArgb(216, 174, 89);
    /// <summary>
    /// Panels sit side by side in window coordinates: Recipes spans x 18..204, Materials 214..544
    /// and Result 554..752, which leaves an 18 px right margin in the 770 px window. All three run
    /// from y 78 to 464.
    /// </summary>
    public static readonly Rectangle Recipes = new(18, 78, 186, 386);
    public static readonly Rectangle Materials = new(214, 78, 330, 386);
    public static readonly Rectangle Result = new(554, 78, 198, 386);

    public static void Draw(Graphics g)
    {
        // The solid base colour shows on its own when the embedded leather resource is missing,
        // because a null stream skips the texture fill.
        g.Clear(Color.FromArgb(24, 20, 16));
        using (var stream = typeof(GemCraftingSkin).Assembly.GetManifestResourceStream("Client.Assets.CardAlbum.leather.jpg"))
        {
            if (stream != null)
            {
                using var image = Image.FromStream(stream);
                using var texture = new TextureBrush(image);
                g.FillRectangle(texture, new Rectangle(Point.Empty, WindowSize));
            }
        }
        // A black veil at alpha 135 darkens the leather and the base colour together.
        using (var fade = new SolidBrush(Color.FromArgb(135, 8, 9, 9)))
            g.FillRectangle(fade, new Rectangle(Point.Empty, WindowSize));
        // The outer frame is inset 3 px and is the only ornate one, so it also gets the diamond
        // rows along its top and bottom edges.
        Frame(g, new Rectangle(3, 3, WindowSize.Width - 7, WindowSize.Height - 7), true);
        // The header is a horizontal gradient (angle 0) 56 px tall ending at y 68, which is 10 px
        // above the panels.
        using (var header = new LinearGradientBrush(new Rectangle(12, 12, WindowSize.Width - 24, 56), Color.FromArgb(61, 41, 24),
            Color.FromArgb(19, 19, 16), 0F))
            g.FillRectangle(header, 12, 12, WindowSize.Width - 24, 56);
        // Each panel gets a vertical gradient, a plain frame and a hairline 37 px below its top,
        // inset 12 px at each side, marking off a title row.
        foreach (var rect in new[] { Recipes, Materials, Result })
        {
            using var panel = new LinearGradientBrush(rect, Color.FromArgb(235, 31, 31, 26), Color.FromArgb(245, 16, 18, 17), 90F);
            g.FillRectangle(panel, rect);
            Frame(g, rect, false);
            using var hairline = new Pen(Color.FromArgb(115, 88, 48));
            g.DrawLine(hairline, rect.X + 12, rect.Y + 37, rect.Right - 12, rect.Y + 37);
        }
        using var divider = new Pen(Color.FromArgb(143, 107, 53));
        // The divider sits at y 475, below the panels' bottom edge at 464.
        g.DrawLine(divider, 30, WindowSize.Height - 35, WindowSize.Width - 30, WindowSize.Height - 35);
        // Antialiasing is switched on only here, so just the gem emblem is smoothed; the
        // rectangles and lines above use the mode the Graphics had. The setting stays on the
        // Graphics after Draw returns.
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The six points form a hexagon in the header's left corner. The three lines after the
        // outline join opposite vertices (0-3, 1-4, 5-2) to draw the facets.
        var gemPoints = new[] { new Point(34, 30), new Point(46, 20), new Point(62, 28), new Point(62, 44), new Point(47, 58), new Point(34, 43) };
        using var gem = new SolidBrush(Color.FromArgb(43, 102, 98));
        g.FillPolygon(gem, gemPoints);
        using var gemEdge = new Pen(Gold, 1.3F);
        g.DrawPolygon(gemEdge, gemPoints);
        g.DrawLine(gemEdge, 34, 30, 62, 44);
        g.DrawLine(gemEdge, 46, 20, 47, 58);
        g.DrawLine(gemEdge, 34, 43, 62, 28);
    }

    /// <summary>
    /// Draws three nested rectangles, inset 0, 2 and 4 px, then four gold rivets 7 px in from each
    /// corner.
    /// </summary>
    private static void Frame(Graphics g, Rectangle r, bool ornate)
    {
        // DrawRectangle with a 1 px pen covers Width+1 pixels, so shrinking by one keeps the outer
        // line inside the given area. r is a copy, so the caller's rectangle is unchanged.
        r.Width--; r.Height--;
        using var shadow = new Pen(Color.FromArgb(104, 75, 37));
        g.DrawRectangle(shadow, r);
        using var gold = new Pen(Color.FromArgb(191, 147, 73));
        g.DrawRectangle(gold, Rectangle.Inflate(r, -2, -2));
        using var inner = new Pen(Color.FromArgb(55, 40, 24));
        g.DrawRectangle(inner, Rectangle.Inflate(r, -4, -4));
        // Each rivet is a 4x4 ellipse centred on its point, which is why 2 is subtracted from x
        // and y.
        foreach (var x in new[] { r.Left + 7, r.Right - 7 })
            foreach (var y in new[] { r.Top + 7, r.Bottom - 7 })
            {
                using var rivet = new SolidBrush(Gold);
                g.FillEllipse(rivet, x - 2, y - 2, 4, 4);
            }
        if (!ornate) return;
        // The diamonds use WindowSize, not r, so they always sit at y 8 and y 501. With x running
        // 350, 364 up to 420, each row gets six diamonds, each 10 px wide and 6 px tall, drawn
        // with the gold pen.
        foreach (var y in new[] { 8, WindowSize.Height - 9 })
            for (var x = 350; x <= 420; x += 14)
                g.DrawPolygon(gold, new[] { new Point(x, y), new Point(x + 5, y - 3), new Point(x + 10, y), new Point(x + 5, y + 3) });
    }
}

/// <summary>
/// A button that hides its base label and image and paints itself. Navigation buttons reserve a
/// left column of about 40 px and stay transparent unless hovered or active.
/// </summary>
internal sealed class GemWorkshopButton : Client.Controls.DXButton
{
    private Shared.Rendering.RenderTexture _texture;
    /// <summary>
    /// With an invalid texture, the first DrawControl paints no matter what _state holds; -1 is
    /// also the value DisposeTexture restores.
    /// </summary>
    private int _state = -1;
    public bool Navigation { get; set; }
    /// <summary>
    /// These setters return early on an unchanged value, so InvalidateParentChildCache runs only on
    /// a real change.
    /// </summary>
    public bool Active { get => _active; set { if (_active == value) return; _active = value; InvalidateParentChildCache(); } }
    public string Subtitle { get => _subtitle; set { if (_subtitle == value) return; _subtitle = value; InvalidateParentChildCache(); } }
    public Color SubtitleColour { get => _subtitleColour; set { if (_subtitleColour == value) return; _subtitleColour = value; InvalidateParentChildCache(); } }
    private bool _active;
    private string _subtitle = string.Empty;
    private Color _subtitleColour = GemCraftingSkin.Muted;

    public GemWorkshopButton(Rectangle bounds)
    {
        // Base image, border and texture drawing are switched off, and the label is hidden,
        // because Paint draws the text itself with TextRenderer.
        FixedSize = true; DrawImage = Border = DrawTexture = PixelDetect = false;
        Location = bounds.Location; Size = bounds.Size;
        Label.PassThrough = true; Label.Outline = false; Label.Visible = false;
    }

    public override void Process()
    {
        base.Process();
        Label.ForeColour = IsEnabled ? GemCraftingSkin.Ink : Color.FromArgb(138, 128, 106);
        if (Navigation) { Label.Location = new Point(41, 0); Label.Size = new Size(Size.Width - 43, Size.Height); }
    }

    public override void OnMouseWheel(System.Windows.Forms.MouseEventArgs e) => HandleMouseWheel(e);

    internal void Paint(Graphics g)
    {
        // Active counts as hovered even when the button is disabled; mouse hover counts only while
        // enabled.
        var hovered = Active || (IsEnabled && MouseControl == this);
        // The area is inset 1 px and made 3 px smaller than the control, which leaves room for the
        // 2 px hover pen inside the bitmap.
        var r = new Rectangle(1, 1, Size.Width - 3, Size.Height - 3);
        // Non-navigation buttons always get a vertical fill, brown when enabled and grey-brown
        // when disabled.
        if (!Navigation)
        {
            using var fill = new LinearGradientBrush(r, IsEnabled ? Color.FromArgb(68, 35, 19) : Color.FromArgb(29, 27, 23), Color.FromArgb(15, 12, 10), 90F);
            g.FillRectangle(fill, r);
        }
        if (!Navigation || hovered)
        {
            using var frame = new Pen(hovered ? Color.FromArgb(247, 206, 116) : Color.FromArgb(127, 99, 53), hovered ? 2 : 1);
            g.DrawRectangle(frame, r);
            r.Inflate(-3, -3);
            using var inner = new Pen(Color.FromArgb(hovered ? 164 : 88, 111, 78, 31));
            g.DrawRectangle(inner, r);
            // Uses the outer pen to draw a 6 px bracket at each corner of the inner rectangle,
            // running inward along both edges.
            foreach (var x in new[] { r.Left, r.Right })
                foreach (var y in new[] { r.Top, r.Bottom })
                { g.DrawLine(frame, x, y, x + (x == r.Left ? 6 : -6), y); g.DrawLine(frame, x, y, x, y + (y == r.Top ? 6 : -6)); }
        }
        // The gleam fades from translucent gold at the left edge to transparent at the right.
        if (hovered && Navigation)
            using (var gleam = new LinearGradientBrush(new Rectangle(2, 2, Size.Width - 4, Size.Height - 4), Color.FromArgb(52, 236, 177, 57), Color.Transparent, 0F))
                g.FillRectangle(gleam, 2, 2, Size.Width - 4, Size.Height - 4);
        // With a subtitle, the title moves into an 18 px strip at y 3..21, and the subtitle fills
        // y 21 down to 4 px above the bottom.
        var text = Navigation ? new Rectangle(40, 0, Size.Width - 43, Size.Height) : new Rectangle(3, 0, Size.Width - 6, Size.Height);
        var subtitled = !Navigation && !string.IsNullOrEmpty(Subtitle);
        if (subtitled) text = new Rectangle(6, 3, Size.Width - 12, 18);
        System.Windows.Forms.TextRenderer.DrawText(g, Label.Text, Label.Font, text, IsEnabled ? GemCraftingSkin.Ink : Color.FromArgb(157, 145, 119), System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.VerticalCenter | System.Windows.Forms.TextFormatFlags.SingleLine | System.Windows.Forms.TextFormatFlags.EndEllipsis | System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.NoPadding);
        // The subtitle font is 80% of the label's size, and SubtitleColour applies only while the
        // button is enabled.
        if (subtitled)
            using (var small = new Font(Label.Font.FontFamily, Label.Font.Size * 0.8F))
                System.Windows.Forms.TextRenderer.DrawText(g, Client.Envir.GameText.T(Subtitle), small, new Rectangle(6, 21, Size.Width - 12, Size.Height - 25), IsEnabled ? SubtitleColour : Color.FromArgb(157, 145, 119), System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.VerticalCenter | System.Windows.Forms.TextFormatFlags.SingleLine | System.Windows.Forms.TextFormatFlags.EndEllipsis | System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.NoPadding);
    }

    protected override void DrawControl()
    {
        // Four flags are packed into bits 1, 2, 4 and 8 and then hashed with the text, font size,
        // subtitle and colour. For example, an active, enabled, hovered navigation button gives
        // 15. A change to any of these triggers a repaint.
        var sig = HashCode.Combine(((Active ? 1 : 0) | (IsEnabled ? 2 : 0) | (MouseControl == this ? 4 : 0) | (Navigation ? 8 : 0)), Label.Text, Label.Font.Size, Subtitle, SubtitleColour);
        if (!_texture.IsValid || sig != _state)
        {
            // The old texture is released before a new one is created, so each button holds at
            // most one texture.
            if (_texture.IsValid) Shared.Rendering.RenderingPipelineManager.ReleaseTexture(_texture);
            _texture = Shared.Rendering.RenderingPipelineManager.CreateTexture(Size, Shared.Rendering.RenderTextureFormat.A8R8G8B8, Shared.Rendering.RenderTextureUsage.RenderTarget, Shared.Rendering.RenderTexturePool.Default);
            // The Bitmap uses the lock's pitch as its stride and writes straight into texture
            // memory. Clearing to transparent matters because the lock discards the old contents.
            using var lock_ = Shared.Rendering.RenderingPipelineManager.LockTexture(_texture, Shared.Rendering.TextureLockMode.DiscardContents);
            using var bmp = new Bitmap(Size.Width, Size.Height, lock_.Pitch, System.Drawing.Imaging.PixelFormat.Format32bppPArgb, lock_.DataPointer);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                Paint(g);
                // _state is recorded only after Paint has finished.
                _state = sig;
            }
        }
        // The texture is presented on every call, whether it was repainted this time or not.
        PresentTexture(_texture, Parent, DisplayArea, Color.White, this);
    }

    public override void DisposeTexture()
    {
        if (_texture.IsValid) Shared.Rendering.RenderingPipelineManager.ReleaseTexture(_texture);
        _texture = default; _state = -1; base.DisposeTexture();
    }
}

/// <summary>
/// A recipe tab that paints itself with the same texture caching as GemWorkshopButton, using a
/// fixed 13 px Segoe UI font instead of Label.Font.
/// </summary>
internal sealed class GemWorkshopRecipeTab : Client.Controls.DXButton
{
    private Shared.Rendering.RenderTexture _texture;
    private int _state = -1;
    public bool Active { get => _active; set { if (_active == value) return; _active = value; InvalidateParentChildCache(); } }
    private bool _active;
    public GemWorkshopRecipeTab(Rectangle bounds, string text)
    {
        FixedSize = true; DrawImage = Border = DrawTexture = PixelDetect = false;
        // The label is hidden, and its text is painted by DrawControl.
        Location = bounds.Location; Size = bounds.Size; Label.LocalizedText = text; Label.Visible = false; Label.PassThrough = true;
    }

    protected override void DrawControl()
    {
        var active = Active || (IsEnabled && MouseControl == this);
        // Size is part of this signature, so a resize also forces a new texture.
        var sig = HashCode.Combine(active, IsEnabled, Size, Label.Text);
        if (!_texture.IsValid || sig != _state)
        {
            if (_texture.IsValid) Shared.Rendering.RenderingPipelineManager.ReleaseTexture(_texture);
            _texture = Shared.Rendering.RenderingPipelineManager.CreateTexture(Size, Shared.Rendering.RenderTextureFormat.A8R8G8B8, Shared.Rendering.RenderTextureUsage.RenderTarget, Shared.Rendering.RenderTexturePool.Default);
            using var lock_ = Shared.Rendering.RenderingPipelineManager.LockTexture(_texture, Shared.Rendering.TextureLockMode.DiscardContents);
            using var bmp = new Bitmap(Size.Width, Size.Height, lock_.Pitch, System.Drawing.Imaging.PixelFormat.Format32bppPArgb, lock_.DataPointer);
            using var g = Graphics.FromImage(bmp);
            g.Clear(Color.Transparent);
            var r = new Rectangle(Point.Empty, Size);
            // The fill runs from alpha 220 at the top to 235 at the bottom, with brighter red and
            // green channels at the top while the tab is active or hovered.
            using var fill = new LinearGradientBrush(r, Color.FromArgb(220, active ? 75 : 41, active ? 59 : 36, 24), Color.FromArgb(235, 20, 19, 16), 90F);
            g.FillRectangle(fill, r);
            using var frame = new Pen(active ? Color.FromArgb(206, 164, 82) : Color.FromArgb(105, 82, 43));
            // The frame is drawn at Width-1 and Height-1 so the 1 px line stays inside the bitmap.
            g.DrawRectangle(frame, 0, 0, Size.Width - 1, Size.Height - 1);
            // The font is measured in pixels, so the text size does not depend on the display DPI.
            using var font = new Font("Segoe UI", 13F, FontStyle.Regular, GraphicsUnit.Pixel);
            System.Windows.Forms.TextRenderer.DrawText(g, Label.Text, font, r, IsEnabled ? Color.FromArgb(237, 221, 183) : Color.FromArgb(181, 170, 145), System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.VerticalCenter | System.Windows.Forms.TextFormatFlags.SingleLine | System.Windows.Forms.TextFormatFlags.EndEllipsis | System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.NoPadding);
            _state = sig;
        }
        PresentTexture(_texture, Parent, DisplayArea, Color.White, this);
    }

    public override void DisposeTexture()
    {
        if (_texture.IsValid) Shared.Rendering.RenderingPipelineManager.ReleaseTexture(_texture);
        _texture = default; _state = -1; base.DisposeTexture();
    }
}

internal static class GemWorkshopOrnaments
{
    /// <summary>
    /// Fills and rims the slot, adds an inner rim 3 px in, then centres a 36x36 orb in the inner
    /// area. For example, r = (0,0,50,50) gives an inner area of (3,3,44,44) and an orb at (7,7).
    /// An inner area smaller than 36 px makes the offset negative, so the orb extends past the
    /// rims.
    /// </summary>
    internal static void Socket(Graphics g, Rectangle r)
    {
        using var plate = new SolidBrush(Color.FromArgb(14, 14, 13));
        g.FillRectangle(plate, r);
        using var rim = new Pen(Color.FromArgb(180, 146, 77));
        g.DrawRectangle(rim, r);
        r.Inflate(-3, -3);
        using var inner = new Pen(Color.FromArgb(88, 70, 43));
        g.DrawRectangle(inner, r);
        var c = new Rectangle(r.X + (r.Width - 36) / 2, r.Y + (r.Height - 36) / 2, 36, 36);
        // At 55 degrees, the gradient runs from grey at the upper left to near black at the lower
        // right.
        using (var orb = new LinearGradientBrush(c, Color.FromArgb(65, 65, 60), Color.FromArgb(3, 4, 4), 55F))
            g.FillEllipse(orb, c);
        using var sheen = new Pen(Color.FromArgb(93, 88, 73));
        g.DrawEllipse(sheen, c);
    }
}
