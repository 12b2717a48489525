/*
 * Draws the chat windows' Sakura artwork and works out where they sit on screen. Pieces are cut
 * from one embedded atlas and stretched as patches onto bitmaps twice their logical size; the wood
 * regions of that atlas are recoloured once, on first use. Prepare's 2x transform lets callers
 * give those patches in logical units. When SakuraCraftArtwork reports itself available, surface,
 * bridge and capsule requests go to it instead. Upload copies finished bitmaps into render
 * textures, and the texture DrawPatch draws them clipped to the control with scaled opacity.
 * Layout sizes come from Scale, the main panel width over 1024, so docks shrink with the HUD down
 * to 65%.
 */
using System.Runtime.InteropServices;
using Client.Controls;
using Client.Envir;
using Shared.Rendering;

namespace Client.Scenes.Views;
internal static class SakuraChatArtwork
{
    internal const string Resource = "Client.Assets.SakuraChat.chat-approved-atlas.png";
    internal static readonly Color Ivory = Color.FromArgb(237, 231, 217), Gold = Color.FromArgb(233, 204, 125);
    /// <summary>
    /// The image is cloned into 32bpp ARGB so SakuraHudWood.Apply and the patch drawing work on a
    /// known pixel layout whatever the PNG stores. The stream and the decoded bitmap are disposed,
    /// and only the clone is kept.
    /// </summary>
    internal static readonly Lazy<Bitmap> Atlas = new(() => { using Stream s = typeof(SakuraChatArtwork).Assembly.GetManifestResourceStream(Resource)!; using Bitmap b = new(s); var r = b.Clone(new Rectangle(Point.Empty, b.Size), System.Drawing.Imaging.PixelFormat.Format32bppArgb); SakuraHudWood.Apply(r, IsWood); return r; });
    /// <summary>
    /// Caches the text block height per font name, scaled size and dock kind. The footer is added
    /// on each lookup, so cached entries stay right when Scale changes the footer.
    /// </summary>
    private static readonly Dictionary<(string, float, bool), int> DockHeights = new();

    /// <summary>
    /// Marks the atlas pixels that SakuraHudWood recolours: the whole bridge band (x 27..1507, y
    /// 165..274), plus the outer frame borders of the two chat panels and their footer joint at y
    /// 586..598. The panel interiors are excluded.
    /// </summary>
    internal static bool IsWood(int x, int y) => x is >= 27 and < 1508 && y is >= 165 and < 275 || y is >= 417 and < 666 && ((x is >= 59 and < 815 && (x < 75 || x >= 799 || y < 432 || y >= 652 || y is >= 586 and < 599)) || (x is >= 1005 and < 1475 && (x < 1021 || x >= 1459 || y < 432 || y >= 652 || y is >= 586 and < 599)));
    /// <summary>
    /// Falls back to a width of 1024, giving 1, when no main panel exists. An 800-wide panel gives
    /// about 0.78, and panels narrower than about 666 stop at 0.65.
    /// </summary>
    internal static float Scale => Math.Clamp((GameScene.Game?.MainPanel?.Size.Width ?? 1024) / 1024f, .65f, 1f);
    /// <summary>
    /// At full scale this is 28. At the 0.65 floor, 28*0.65=18.2 rounds to 18, so the 24 minimum
    /// applies.
    /// </summary>
    internal static int FooterHeight => Math.Max(24, (int)Math.Round(28 * Scale));
    internal static int SystemDockFooter => FooterHeight;
    /// <summary>
    /// True only while the chat box is visible and its text box holds keyboard focus.
    /// </summary>
    internal static bool IsWriting { get { var c = GameScene.Game?.ChatTextBox; return c != null && c.IsVisible && c.TextBox != null && DXTextBox.ActiveTextBox == c.TextBox; } }

    internal static int DockHeight(bool system)
    {
        // System docks use the 9 pt font and others 10 pt, both passed through CEnvir.FontSize, so
        // a change of font name or size produces a new cache key.
        var key = (Config.FontName, CEnvir.FontSize(system ? 9.0F : 10.0F), system);
        if (DockHeights.TryGetValue(key, out var cached)) return (system ? SystemDockFooter : FooterHeight) + cached;
        using Font font = new(key.Item1, key.Item2);
        // Line pitch is the measured height of "Ag" plus 2; system docks show 9 rows and others 7.
        // With a 15-pixel measurement, a chat dock is 24 + 17*7 = 143 plus a 28 footer, 171 in
        // total.
        int line = TextRenderer.MeasureText("Ag", font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Height + 2, rows = system ? 9 : 7;
        cached = 24 + (line * rows);
        DockHeights[key] = cached;
        return (system ? SystemDockFooter : FooterHeight) + cached;
    }

    internal static Rectangle BridgeBounds(MainPanel hud)
    {
        // MainPanel owns the display scale. Keep the chat bridge inside that HUD,
        // immediately beneath its sapphire/cherry rail.
        float s = hud.Size.Width / 2172F;
        // Offsets are in the HUD art's 2172-wide space, scaled by s. A 1448-wide HUD gives
        // s≈0.667, so the bridge starts 3 pixels below the top and is 57 tall.
        return new Rectangle(hud.DisplayArea.X, hud.DisplayArea.Top + (int)Math.Round(5 * s), hud.Size.Width, Math.Max(1, (int)Math.Round(86 * s)));
    }

    internal static Rectangle DockBounds(MainPanel hud, bool system, Size viewport, int height)
    {
        // The side panels are bright at both endpoints and occupy y=5..91. The
        // center is an almost continuous dark box; use its lower border as the
        // visual support line for every docked conversation.
        _ = BridgeBounds(hud);
        // System docks are 355 scaled units wide (minimum 260), other docks 416 (minimum 280), and
        // neither is wider than the viewport.
        int width = system ? Math.Max(260, (int)Math.Round(355 * Scale)) : Math.Max(280, (int)Math.Round(416 * Scale));
        width = Math.Min(width, viewport.Width);
        // The system dock's right edge is pinned at 1005 scaled units, so it grows leftward; other
        // docks start at 60 scaled units.
        int left = hud.Location.X + (system ? (int)Math.Round(1005 * Scale) - width : (int)Math.Round(60 * Scale));
        // The support line lies 79 art units below the HUD top. Subtracting the game scene's
        // display Y puts it in the coordinates of the returned rectangle.
        int supportY = hud.DisplayArea.Top + (int)Math.Round(79 * hud.Size.Width / 2172F), localSupport = supportY - (GameScene.Game?.DisplayArea.Y ?? 0);
        // The height is at least the font-based dock height and at least FooterHeight+42, and is
        // capped at the support line. If the support line is higher than that minimum, the minimum
        // wins and the top clamps to 0.
        int h = Math.Clamp(Math.Max(height, DockHeight(system)), FooterHeight + 42, Math.Max(FooterHeight + 42, localSupport));
        // The dock's bottom rests on the support line, and left is clamped so the full width stays
        // inside the viewport.
        return new Rectangle(Math.Clamp(left, 0, Math.Max(0, viewport.Width - width)), Math.Max(0, localSupport - h), width, h);
    }

    internal static Bitmap CreateBridgeSurface(int width, bool left, bool right)
    {
        // SakuraCraft is the HUD family and already contains faithful bright
        // bridges needed for an arbitrary adaptive window width.  Do not copy
        // Chat's darker wood bridge into SakuraCraft.
        if (SakuraCraftArtwork.Available) return SakuraCraftArtwork.Bridge(width, FooterHeight, left, right, Scale);
        // Draw the complete Chat bridge so the side panel can
        // continue up beneath the sapphire/cherry rail.  The dark interior ends
        // where it meets the panel; only its hairline edges remain as context.
        int bridgeHeight = FooterHeight + Math.Max(4, (int)Math.Round(6 * Scale));
        Bitmap result = new(width * 2, bridgeHeight * 2, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using Graphics g = Graphics.FromImage(result); Prepare(g);
        // xs are atlas column boundaries of the bridge strip. dx are the matching destination
        // positions in a 1024-wide layout, scaled to width when drawn.
        int[] xs = { 27, 98, 620, 730, 1120, 1175, 1440, 1508 };
        int panelWidth = Math.Max(260, (int)Math.Round(355 * Scale));
        // Converts the system dock's scaled left edge back to 1024 units. At Scale 1 the panel is
        // 355 wide, so this is 650 and the columns around it move to 621..660.
        float rightStart = 1005 - (panelWidth / Scale);
        float[] dx = { 0, 59, 453, 489, rightStart - 29, rightStart + 10, 981, 1024 };
        int[] ys = { 165, 247, 275 };
        // Match the generic shadow top edge exactly, keeping the combination
        // at zero gap so both surfaces stay continuous.
        float[] dy = { 0, FooterHeight + 1, bridgeHeight };
        for (int xi = 0; xi < xs.Length - 1; xi++) for (int yi = 0; yi < ys.Length - 1; yi++)
            {
                // Columns 0..2 follow left and columns 4..6 follow right; column 3, the middle
                // span, is never exposed. An unexposed column skips its upper row and draws only
                // the lower footer row.
                bool exposed = xi <= 2 ? left : xi >= 4 && right;
                if (yi == 0 && !exposed) continue;
                DrawPatch(g, new Rectangle(xs[xi], ys[yi], xs[xi + 1] - xs[xi], ys[yi + 1] - ys[yi]), RectangleF.FromLTRB(dx[xi] * width / 1024F, dy[yi], dx[xi + 1] * width / 1024F, dy[yi + 1]));
            }
        return result;
    }

    internal static Bitmap CreateSurface(Size size, bool docked, bool transparent, bool system)
    {
        if (SakuraCraftArtwork.Available) return SakuraCraftArtwork.Chat(size, docked, transparent, system, FooterHeight);
        Bitmap result = new(Math.Max(1, size.Width * 2), Math.Max(1, size.Height * 2), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        // Docked surfaces return blank, and transparent ones return after Prepare, so neither
        // receives atlas art.
        if (docked) return result;
        using Graphics g = Graphics.FromImage(result); Prepare(g); if (transparent) return result;
        // Source panels in the atlas: the system panel is 470x249 at x 1005 and the chat panel
        // 756x249 at x 59, both in the y range that IsWood frames.
        Rectangle panel = system ? new Rectangle(1005, 417, 470, 249) : new Rectangle(59, 417, 756, 249);
        float m = 5; int[] xs = { panel.Left, panel.Left + 16, panel.Right - 16, panel.Right };
        // Frame borders 16 atlas pixels wide are squeezed into a 5-unit margin, while the interior
        // stretches to fill the size.
        float[] dx = { 0, m, size.Width - m, size.Width };
        int[] ys = { panel.Top, panel.Top + 15, 586, 599, panel.Bottom - 14, panel.Bottom };
        // Keep the footer boundary identical to ExchangeFooter, offset only by
        // a thin wood joint, so Social/Magic/Chat panels stack as one family.
        float footerTop = size.Height - FooterHeight;
        // The atlas joint rows 586..598 are drawn 4 units tall, starting FooterHeight above the
        // bottom. For a 300-tall surface with a 28 footer, the joint spans 272..276.
        float[] dy = { 0, m, footerTop, footerTop + 4, size.Height - m, size.Height };
        // Draws a 3 by 5 grid of patches. If the surface is shorter than its footer, some rows get
        // non-positive height and DrawPatch drops them.
        for (int xi = 0; xi < 3; xi++) for (int yi = 0; yi < 5; yi++) DrawPatch(g, Rectangle.FromLTRB(xs[xi], ys[yi], xs[xi + 1], ys[yi + 1]), RectangleF.FromLTRB(dx[xi], dy[yi], dx[xi + 1], dy[yi + 1]));
        return result;
    }

    internal static void Capsule(Graphics g, RectangleF area, bool longField = false)
    {
        if (SakuraCraftArtwork.Available) { SakuraCraftArtwork.Capsule(g, area); return; }
        // Long fields use a 535-wide atlas capsule and others a 192-wide one. Both are 61 tall
        // with 12-pixel corners.
        Rectangle s = longField ? new Rectangle(63, 819, 535, 61) : new Rectangle(622, 819, 192, 61);
        int[] xs = { s.Left, s.Left + 12, s.Right - 12, s.Right }, ys = { s.Top, s.Top + 12, s.Bottom - 12, s.Bottom };
        // The corner size is 5 units, cut to a third of the height for short areas so that the top
        // and bottom corners never overlap.
        float m = Math.Min(5, area.Height / 3); float[] dx = { area.Left, area.Left + m, area.Right - m, area.Right }, dy = { area.Top, area.Top + m, area.Bottom - m, area.Bottom };
        for (int xi = 0; xi < 3; xi++) for (int yi = 0; yi < 3; yi++) DrawPatch(g, Rectangle.FromLTRB(xs[xi], ys[yi], xs[xi + 1], ys[yi + 1]), RectangleF.FromLTRB(dx[xi], dy[yi], dx[xi + 1], dy[yi + 1]));
    }

    /// <summary>
    /// Returns a blank double-size bitmap with no atlas art drawn on it.
    /// </summary>
    internal static Bitmap CreateSystemFooter(Size size, int footer)
        => new(size.Width * 2, size.Height * 2, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

    internal static Bitmap CreateShadow(Size size)
    {
        // Smoothstep: 0 at 0 and 1 at 1, with flat ends so the fade shows no hard edge.
        static float Smooth(float v) { v = Math.Clamp(v, 0, 1); return v * v * (3 - 2 * v); }
        Bitmap result = new(Math.Max(2, size.Width * 2), Math.Max(2, size.Height * 2), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        byte[] row = new byte[result.Width * 4];
        var data = result.LockBits(new Rectangle(Point.Empty, result.Size), System.Drawing.Imaging.ImageLockMode.WriteOnly, result.PixelFormat);
        try
        {
            for (int y = 0; y < result.Height; y++)
            {
                // Alpha rises over the top 48 pixel rows and stays full below them; horizontally
                // it fades over 52 pixels from each side. At y=12 mid-row, v=0.25 gives 0.15625
                // and alpha 165*0.15625≈26.
                float vertical = Smooth(y / 48F);
                for (int x = 0; x < result.Width; x++)
                {
                    float horizontal = Smooth(Math.Min(x, result.Width - 1 - x) / 52F);
                    int i = x * 4;
                    // A near-black colour, written in memory order blue, green, red, then alpha.
                    row[i] = 5; row[i + 1] = 6; row[i + 2] = 5;
                    row[i + 3] = (byte)Math.Round(165 * vertical * horizontal);
                }
                // Each row is written at Scan0 plus y*Stride because the stride can exceed
                // width*4.
                Marshal.Copy(row, 0, data.Scan0 + (data.Stride * y), row.Length);
            }
        }
        finally { result.UnlockBits(data); }
        return result;
    }

    /// <summary>
    /// Every surface bitmap here is twice its logical size, and the 2x transform lets patch
    /// destinations be given in logical units.
    /// </summary>
    internal static void Prepare(Graphics g) { g.ScaleTransform(2, 2); g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality; }
    /// <summary>
    /// Patches with zero or negative size are skipped; the first call decodes and recolours the
    /// atlas.
    /// </summary>
    private static void DrawPatch(Graphics g, Rectangle source, RectangleF destination) { if (destination.Width > 0 && destination.Height > 0) g.DrawImage(Atlas.Value, destination, source, GraphicsUnit.Pixel); }

    internal static RenderTexture Upload(Bitmap source)
    {
        var texture = RenderingPipelineManager.CreateTexture(source.Size);
        try
        {
            using var lck = RenderingPipelineManager.LockTexture(texture);
            var data = source.LockBits(new Rectangle(Point.Empty, source.Size), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // Rows are copied one at a time because the bitmap stride and the texture pitch can
            // differ.
            try { byte[] row = new byte[source.Width * 4]; for (int y = 0; y < source.Height; y++) { Marshal.Copy(data.Scan0 + (y * data.Stride), row, 0, row.Length); Marshal.Copy(row, 0, lck.DataPointer + (y * lck.Pitch), row.Length); } }
            finally { source.UnlockBits(data); }
            return texture;
        }
        catch { if (texture.IsValid) RenderingPipelineManager.ReleaseTexture(texture); throw; }
    }

    internal static void Draw(RenderTexture texture, Size native, Rectangle destination, DXControl control, float opacity = 1) => DrawPatch(texture, new Rectangle(Point.Empty, native), destination, control, opacity);
    internal static void DrawPatch(RenderTexture texture, Rectangle source, Rectangle destination, DXControl control, float opacity = 1)
    {
        Rectangle clip = Rectangle.Intersect(destination, control.ClipArea);
        // Nothing is drawn when the destination misses the control's clip area, the texture is
        // invalid, or opacity is 0 or less.
        if (!texture.IsValid || clip.Width <= 0 || clip.Height <= 0 || destination.Width <= 0 || destination.Height <= 0 || opacity <= 0) return;
        float sx = (float)source.Width / destination.Width, sy = (float)source.Height / destination.Height;
        // Maps the clipped area back into source pixels, flooring the start and ceiling the end,
        // capped at the source edge. A 200-wide source drawn 100 wide gives sx=2, so a clip
        // starting 10 pixels in crops from 20 source pixels in.
        Rectangle crop = Rectangle.FromLTRB(source.Left + (int)Math.Floor((clip.Left - destination.Left) * sx), source.Top + (int)Math.Floor((clip.Top - destination.Top) * sy),
            Math.Min(source.Right, source.Left + (int)Math.Ceiling((clip.Right - destination.Left) * sx)), Math.Min(source.Bottom, source.Top + (int)Math.Ceiling((clip.Bottom - destination.Top) * sy)));
        // Filter and opacity are pipeline-wide settings, so they are restored in finally. Opacity
        // multiplies the inherited value, so 0.5 under a 0.8 parent draws at 0.4.
        var filter = RenderingPipelineManager.GetTextureFilter(); var parent = RenderingPipelineManager.GetOpacity();
        try { RenderingPipelineManager.SetTextureFilter(TextureFilterMode.Anisotropic); RenderingPipelineManager.SetOpacity(parent * opacity); RenderingPipelineManager.DrawTexture(texture, crop, clip, Color.White); }
        finally { RenderingPipelineManager.SetTextureFilter(filter); RenderingPipelineManager.SetOpacity(parent); }
    }
}
