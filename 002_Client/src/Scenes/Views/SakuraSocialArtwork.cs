/*
 * Styles game UI controls (labels, buttons, scroll bars, text inputs and check boxes) with a
 * shared look, and builds panel surface bitmaps. Each styling method sets size, position, fonts
 * and flags on every call. Draw handlers are attached only the first time a control is seen,
 * tracked in the per-type sets, so restyling a control again is allowed. Painting goes through one
 * SakuraMapStyle instance. Fonts are cached by their final size and are disposed together with
 * that painter in Dispose.
 */
using System.Drawing.Drawing2D;
using Client.Controls;
using Client.Envir;
using TextFormatFlags = System.Windows.Forms.TextFormatFlags;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

namespace Client.Scenes.Views;

internal sealed class SakuraSocialArtwork : IDisposable
{
    internal static readonly Color Ink = SakuraCraftPainter.Ivory;
    internal static readonly Color Gold = Color.FromArgb(185, 150, 99);
    internal static readonly Color Rose = SakuraCraftPainter.Rose;
    private readonly SakuraMapStyle render;
    private readonly Dictionary<float, Font> fonts = [];
    private readonly HashSet<DXButton> buttons = [];
    private readonly HashSet<DXVScrollBar> scrolls = [];
    private readonly HashSet<DXCheckBox> checks = [];
    private readonly Dictionary<DXTextBox, DXControl> fields = [];

    internal SakuraSocialArtwork(Func<Size, Rectangle, Rectangle, bool, Bitmap?>? factory = null)
        => render = new SakuraMapStyle(factory);

    /// <summary>
    /// The cache key is the scaled size after the 7-point floor, so two requests that both scale
    /// below 7 share one Font. Cached fonts are shared by every label that uses them and stay alive
    /// until Dispose.
    /// </summary>
    internal Font Font(float points)
    {
        float size = Math.Max(7F, CEnvir.FontSize(points));
        if (!fonts.TryGetValue(size, out Font? font))
            fonts[size] = font = new Font("Georgia", size);
        return font;
    }

    internal void Label(DXLabel label, Rectangle r, float points = 9.5F,
        Color? colour = null, bool centre = false, bool right = false, bool wrap = false, bool bold = false)
    {
        label.AutoSize = false;
        // Bold fonts are built fresh from the cached regular font and are not kept in the cache.
        label.Font = bold ? new Font(Font(points), FontStyle.Bold) : Font(points);
        label.Gradient = label.Border = label.Outline = false;
        label.DrawTexture = true;
        label.BackColour = Color.Transparent;
        label.ForeColour = colour ?? Ink;
        // Wrapped labels break on words; all other labels stay on one vertically centred line and
        // end with an ellipsis when they overflow.
        label.DrawFormat = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix |
            (wrap ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter) |
            (centre ? TextFormatFlags.HorizontalCenter : right ? TextFormatFlags.Right : TextFormatFlags.Left);
        label.Size = r.Size;
        label.Location = r.Location;
    }

    internal void Header(DXLabel title, DXButton close, Size size, string caption)
    {
        // The title spans from x 94 to 54 units short of the right edge, and the close button sits
        // 40 units from the right edge.
        Label(title, new Rectangle(94, 12, size.Width - 148, 28), 13F, Color.FromArgb(239, 211, 178), true);
        title.ApplyStyleText(caption);
        Button(close, new Rectangle(size.Width - 40, 13, 28, 27), string.Empty, false);
        DXControl? owner = title.Parent;
        // Before each draw the window is pulled back inside its parent (the scene's UISize for a
        // GameScene). For example, with an 800-wide canvas, a 300-wide window at X 600 moves to
        // 500, and one at X -20 moves to 0. A window wider than the canvas is pinned to 0.
        owner.BeforeDraw += (_, _) =>
        {
            if (owner.Parent == null) return;
            Size canvas = owner.Parent is GameScene scene ? scene.UISize : owner.Parent.Size;
            if (canvas.Width <= 0 || canvas.Height <= 0) return;
            Point clamped = new(Math.Clamp(owner.Location.X, 0, Math.Max(0, canvas.Width - owner.Size.Width)),
                Math.Clamp(owner.Location.Y, 0, Math.Max(0, canvas.Height - owner.Size.Height)));
            if (owner.Location != clamped) owner.Location = clamped;
        };
    }

    internal void Button(DXButton button, Rectangle r, string text, bool frame = true,
        Func<bool>? selected = null)
    {
        button.FixedSize = true;
        button.UseOffSet = button.Border = button.PixelDetect = button.DrawTexture = button.DrawImage = false;
        button.ImageOffset = Point.Empty;
        button.LabelStyle = ButtonLabelStyle.None;
        Label(button.Label, new Rectangle(Point.Empty, r.Size), 9.5F, centre: true);
        button.Label.ApplyStyleText(text);
        button.Size = r.Size;
        button.Location = r.Location;
        // Later calls still update the text, size and position, but the draw handler keeps the
        // frame and selected choices from the first call.
        if (!buttons.Add(button)) return;
        button.BeforeDraw += (_, _) =>
        {
            if (frame) render.Button(button);
            // A selected button gets a 2-unit rose bar 3 units above its bottom edge, inset 3
            // units on each side.
            if (selected?.Invoke() == true)
                render.Fill(button, new Rectangle(3, button.Size.Height - 3, button.Size.Width - 6, 2), Rose);
            // Disabled takes priority over hover when picking the label colour, so a disabled
            // button stays grey even under the mouse.
            button.Label.ForeColour = !button.IsEnabled ? Color.FromArgb(126, 119, 106) :
                ReferenceEquals(DXControl.MouseControl, button) ? Rose : Ink;
        };
    }

    internal void Scroll(DXVScrollBar scroll, Rectangle r, bool hide = true)
    {
        scroll.Size = r.Size;
        scroll.Location = r.Location;
        scroll.Border = scroll.DrawTexture = scroll.ShowBackgroundSlider = false;
        scroll.HideWhenNoScroll = hide;
        // The up and down buttons are 14 units tall and the position bar starts at 20 units; the
        // track drawn below leaves 14 units free at each end to match.
        Button(scroll.UpButton, new Rectangle(0, 0, r.Width, 14), "", frame: true);
        Button(scroll.DownButton, new Rectangle(0, r.Height - 14, r.Width, 14), "", frame: true);
        Button(scroll.PositionBar, new Rectangle(0, 14, r.Width, 20), "");
        if (!scrolls.Add(scroll)) return;
        scroll.BeforeDraw += (_, _) =>
            render.Fill(scroll, new(Math.Max(0, scroll.Size.Width / 2 - 1), 14, 2,
                Math.Max(1, scroll.Size.Height - 28)), Color.FromArgb(76, 61, 43));
        foreach ((DXButton button, bool up) in new[] { (scroll.UpButton, true), (scroll.DownButton, false) })
            button.BeforeDraw += (_, _) =>
            {
                foreach (Rectangle row in ScrollArrowRows(button.Size, up)) render.Fill(button, row, Ink);
            };
        scroll.PositionBar.BeforeDraw += (_, _) =>
            render.Fill(scroll.PositionBar, new(3, 2, Math.Max(2, scroll.PositionBar.Size.Width - 6),
                Math.Max(1, scroll.PositionBar.Size.Height - 4)), SakuraCraftPainter.Bronze);
    }

    private static IEnumerable<Rectangle> ScrollArrowRows(Size size, bool up)
    {
        // The arrow half-width is capped between 1 and 4, which gives half + 1 rows. For a 14 by
        // 14 button, half is min(4, 5) = 4. The up arrow then has row widths 1, 3, 5, 7, 9,
        // centred horizontally, with rows starting at y (14 - 5) / 2 = 4.
        int half = Math.Min(4, Math.Max(1, (size.Width - 4) / 2));
        for (int i = 0; i <= half; i++)
        {
            int width = 1 + 2 * (up ? i : half - i);
            yield return new Rectangle((size.Width - width) / 2, (size.Height - half - 1) / 2 + i, width, 1);
        }
    }

    /// <summary>
    /// Paints the same arrow rows as the scroll buttons, but on a plain Graphics with an ink brush
    /// instead of through the control painter.
    /// </summary>
    internal static void ScrollArrow(Graphics g, Rectangle bounds, bool up)
    {
        using SolidBrush brush = new(Ink);
        foreach (Rectangle row in ScrollArrowRows(bounds.Size, up))
        {
            row.Offset(bounds.Location);
            g.FillRectangle(brush, row);
        }
    }

    internal void Input(DXTextBox text, Rectangle r, bool multiline = false)
    {
        text.Font = Font(9.5F);
        text.Border = false;
        text.BackColour = Color.FromArgb(8, 11, 9);
        text.TextBox.BackColor = Color.FromArgb(8, 11, 9);
        text.TextBox.ForeColor = Ink;
        if (!fields.TryGetValue(text, out DXControl? field))
        {
            // A separate bordered control acts as the visible box behind the text box. It is
            // created once per text box and then reused.
            field = new DXControl { Parent = text.Parent, DrawTexture = true, BackColour = text.BackColour,
                Border = true, BorderColour = SakuraCraftPainter.Bronze, IsControl = true };
            List<DXControl> controls = text.Parent.Controls;
            // The frame is moved to sit just before the text box in the parent's child list. The
            // child cache is then invalidated so the new order is picked up.
            controls.Remove(field);
            controls.Insert(Math.Max(0, controls.IndexOf(text)), field);
            text.Parent.InvalidateChildCache();
            fields[text] = field;
            // The frame copies the text box's border colour on every draw, so callers can recolour
            // the text box to restyle the box.
            field.BeforeDraw += (_, _) => field.BorderColour = text.BorderColour;
            // Clicking the frame's padding focuses the text box, but only when it is editable and
            // enabled.
            field.MouseDown += (_, _) => { if (text.Editable && text.IsEnabled) text.SetFocus(); };
            text.VisibleChanged += (_, _) => field.Visible = text.Visible;
        }
        // Unset borders and the default primary colour are replaced with bronze. Any other colour
        // the caller chose is kept.
        if (text.BorderColour == Color.Empty || text.BorderColour == Constants.PrimaryColour)
            text.BorderColour = SakuraCraftPainter.Bronze;
        field.Location = r.Location;
        field.Size = r.Size;
        field.Visible = text.Visible;
        text.Size = new Size(Math.Max(1, r.Width - 8), Math.Max(1, r.Height - 8));
        // The text box is inset 4 units on each side. Single-line fields are centred vertically;
        // for a 6-unit-tall rectangle the text box is 1 unit tall and sits (6 - 1) / 2 = 2 units
        // down.
        text.Location = new Point(r.X + 4, r.Y + (multiline ? 4 : (r.Height - text.Size.Height) / 2));
    }

    internal void Check(DXCheckBox check, Rectangle bounds, string caption)
    {
        check.Box.FixedSize = true;
        check.Box.Border = check.Box.PixelDetect = check.Box.DrawTexture = check.Box.DrawImage = false;
        Label(check.Label, new Rectangle(0, 0, Math.Max(0, bounds.Width - 24), bounds.Height));
        check.Label.ApplyStyleText(caption);
        check.LabelBoxPadding = 6;
        check.Box.Size = new Size(16, 16);
        check.Size = bounds.Size;
        check.Location = bounds.Location;
        check.Label.Location = Point.Empty;
        // The 16 by 16 box sits at the right edge and is centred vertically. The label takes the
        // remaining width, less 24 units.
        check.Box.Location = new Point(Math.Max(0, bounds.Width - 16), Math.Max(0, (bounds.Height - 16) / 2));
        if (!checks.Add(check)) return;
        check.Box.BeforeDraw += (_, _) =>
        {
            render.Button(check.Box);
            if (!check.Checked) return;
            // The tick is drawn from 2 by 2 squares: four step down-right from (3,7) to (6,10),
            // then seven step up-right from (6,10) to (12,4).
            for (int i = 0; i < 4; i++) render.Fill(check.Box, new(3 + i, 7 + i, 2, 2),
                Color.FromArgb(249, 207, 218));
            for (int i = 0; i < 7; i++) render.Fill(check.Box, new(6 + i, 10 - i, 2, 2),
                Color.FromArgb(249, 207, 218));
        };
    }

    internal void Frame(DXControl owner) => render.Frame(owner, Rectangle.Empty, Rectangle.Empty, false);
    internal void Fill(DXControl owner, Rectangle r, Color colour) => render.Fill(owner, r, colour);
    internal void Release() => render.Release();

    internal static Bitmap Surface(Size size, params Rectangle[] panels)
    {
        // Each panel is cut from a reference image as a 3 by 3 grid and drawn with 4-unit edges at
        // twice the scale. The centre cell is skipped, so the base artwork shows through inside
        // each panel.
        Bitmap bitmap = SakuraMapArtwork.Create(size, Rectangle.Empty, Rectangle.Empty, false);
        using Bitmap reference = SakuraCraftArtwork.Load("reference-stats-frame.png");
        using Graphics g = Graphics.FromImage(bitmap);
        SakuraCraftPainter.Prepare(g);
        g.ScaleTransform(2F, 2F);
        foreach (Rectangle panel in panels)
        {
            int[] source = { 0, 38, 483, 521 };
            int[] sourceRows = { 0, 46, 190, 220 };
            int[] target = { panel.Left, panel.Left + 4, panel.Right - 4, panel.Right };
            int[] targetRows = { panel.Top, panel.Top + 4, panel.Bottom - 4, panel.Bottom };
            for (int row = 0; row < 3; row++)
                for (int column = 0; column < 3; column++)
                    if (column != 1 || row != 1)
                        g.DrawImage(reference, Rectangle.FromLTRB(target[column], targetRows[row],
                            target[column + 1], targetRows[row + 1]), Rectangle.FromLTRB(source[column],
                            sourceRows[row], source[column + 1], sourceRows[row + 1]), GraphicsUnit.Pixel);
        }
        return bitmap;
    }

    public void Dispose()
    {
        render.Dispose();
        // Only cached regular fonts are disposed here. The registries are cleared, so controls
        // passed in afterwards are styled again from scratch.
        foreach (Font font in fonts.Values)
            font.Dispose();
        fonts.Clear();
        fields.Clear();
        buttons.Clear();
        scrolls.Clear();
        checks.Clear();
    }
}
