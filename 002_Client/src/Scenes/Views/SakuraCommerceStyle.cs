/*
 * Restyles an existing control tree with Sakura artwork while keeping the controls' behaviour.
 * Apply walks the tree and styles each control once by its type. It remembers the control so later
 * calls reach only new ones, and combo boxes run Apply again on their list when it opens or
 * closes. Adjustments that depend on state are attached as BeforeDraw handlers, so checkmarks,
 * selection colours and header layout follow the current state and size. Hit tests the alpha of a
 * cached render of the surface, rebuilt when the owner's size changes.
 */
using System.Drawing;
using Client.Controls;

namespace Client.Scenes.Views;

/// <summary>
/// Applies the Sakura surfaces to the existing gameplay
/// controls without replacing their behavior.
/// </summary>
internal sealed class SakuraCommerceStyle : IDisposable
{
    internal readonly SakuraSocialArtwork Art;
    private readonly bool quiet;
    private Size maskSize;
    /// <summary>
    /// Cached double-resolution pixels of Surface at maskSize, 4 bytes per pixel.
    /// </summary>
    private byte[]? mask;
    /// <summary>
    /// decorated holds controls Apply has already styled; headers holds title parents that already
    /// have a layout handler.
    /// </summary>
    private readonly HashSet<DXControl> decorated = new(), headers = new();
    /// <summary>
    /// One added mark button per checkbox, so repeated Check calls reuse it.
    /// </summary>
    private readonly Dictionary<DXCheckBox, DXButton> checkMarks = new();

    /// <summary>
    /// The art's surface callback ignores its last three arguments and renders Surface at the
    /// requested size in the chosen mode.
    /// </summary>
    internal SakuraCommerceStyle(bool compact = false) { quiet = compact; Art = new((size, _, _, _) => Surface(size, quiet)); }

    internal static Bitmap Surface(Size size, bool compact)
    {
        // Full mode uses the social surface with no cut-out rectangles; compact mode uses the
        // utility surface.
        if (!compact) return SakuraSocialArtwork.Surface(size, Array.Empty<Rectangle>());
        return SakuraUtilityArtwork.Surface(size, true);
    }

    internal bool Hit(DXControl owner, Point point)
    {
        // The mask is rendered again only when none exists or the owner has been resized.
        if (mask == null || maskSize != owner.Size)
        {
            using Bitmap rendered = Surface(owner.Size, quiet);
            mask = SakuraMagicArtwork.Pixels(rendered);
            maskSize = owner.Size;
        }
        // Surfaces are double resolution, so the point's offset inside the owner is doubled; a
        // point 10,5 inside reads pixel 20,10.
        int x = (point.X - owner.DisplayArea.X) * 2, y = (point.Y - owner.DisplayArea.Y) * 2;
        // Points outside the surface miss. Inside it, the fourth byte of the pixel must exceed 16,
        // so nearly clear edges do not catch clicks.
        return x >= 0 && y >= 0 && x < maskSize.Width * 2 && y < maskSize.Height * 2 && mask[(y * maskSize.Width * 2 + x) * 4 + 3] > 16;
    }

    internal void Apply(DXControl root)
    {
        decorated.RemoveWhere(c => c.IsDisposed);
        // ToArray snapshots the tree because styling adds children, such as checkmark buttons,
        // while the loop runs.
        foreach (var control in Walk(root).ToArray())
        {
            // The root is never styled, and Add fails for controls already decorated, so each
            // control is styled once.
            if (control == root || !decorated.Add(control)) continue;
            switch (control)
            {
                case DXTreeRow row:
                    // The expander shows minus when expanded, plus when collapsed and a dot for
                    // leaves; it is set only at first decoration.
                    Art.Button(row.ExpandButton, new(row.ExpandButton.Location, new(18, 16)), row.Node.Children.Count > 0 ? (row.Node.Expanded ? "−" : "+") : "·");
                    row.BeforeDraw += (_, _) => { if (row.Selected) row.BackColour = Color.FromArgb(80, 132, 72, 90); };
                    break;
                case DXItemCell cell:
                    cell.FixedBorderColour = true;
                    cell.BorderColour = SakuraCraftPainter.Bronze;
                    break;
                case DXComboBox combo:
                    Combo(combo);
                    break;
                case DXListBoxItem item:
                    item.Size = new(item.Size.Width, 20);
                    Art.Label(item.Label, new(2, 0, Math.Max(1, item.Size.Width - 4), 20), 9, null, false, false, false);
                    item.BeforeDraw += (_, _) => { item.BackColour = item.Selected ? Color.FromArgb(132, 72, 90) : DXControl.MouseControl == item ? Color.FromArgb(55, 43, 32) : Color.Transparent; item.Label.ForeColour = SakuraSocialArtwork.Ink; };
                    break;
                case DXTextBox input:
                    Art.Input(input, new(input.Location, new(input.Size.Width, Math.Max(20, input.Size.Height))));
                    break;
                case DXVScrollBar scroll:
                    Art.Scroll(scroll, new(scroll.Location, scroll.Size), true);
                    break;
                case DXCheckBox check:
                    Check(check, new(check.Location, check.Size), check.Label.Text);
                    break;
                // Buttons whose label is empty or whitespace do not take this case.
                case DXButton button when !string.IsNullOrWhiteSpace(button.Label.Text):
                    Art.Button(button, new(button.Location, button.Size), button.Label.Text, true);
                    break;
                // Labels inside buttons, item cells, combos or checkboxes are left to their
                // owners, which style them in their own cases or in Combo and Check.
                case DXLabel label when label.Parent is not DXButton and not DXItemCell and not DXComboBox and not DXCheckBox:
                    Art.Label(label, new(label.Location, new(Math.Max(20, label.Size.Width), Math.Max(18, label.Size.Height))), 9, null, false, false, false);
                    break;
            }
        }
    }

    internal void Header(DXLabel title, DXButton close, Size size, string caption)
    {
        // The layout handler is attached once per parent. On each draw it places the title and the
        // 28x27 close button from the parent's current width.
        if (headers.Add(title.Parent)) { Art.Header(title, close, size, caption); title.Parent.BeforeDraw += (_, _) => { var s = title.Parent.Size; title.Location = new(94, 12); title.Size = new(s.Width - 148, 28); close.Location = new(s.Width - 40, 13); close.Size = new(28, 27); }; }
        Art.Label(title, new(94, 12, size.Width - 148, 28), 13, Color.FromArgb(239, 211, 178), true, false, false); title.ApplyStyleText(caption);
        Art.Button(close, new(size.Width - 40, 13, 28, 27), "×"); Art.Label(close.Label, new(Point.Empty, close.Size), 15, null, true, false, false);
    }

    internal void Check(DXCheckBox check, Rectangle bounds, string caption)
    {
        Art.Check(check, new(bounds.Location, new(bounds.Width, 18)), caption);
        // The stock box is hidden, and the label leaves 26 pixels on the right for the mark.
        check.Label.Size = new(Math.Max(1, bounds.Width - 26), 18); check.Box.Size = new(18, 18); check.Box.Visible = false;
        if (!checkMarks.TryGetValue(check, out var mark))
        {
            mark = new DXButton { Parent = check, IsControl = false, CanBePressed = false, Tag = check };
            checkMarks.Add(check, mark);
            Art.Button(mark, new(Math.Max(0, check.Size.Width - 18), 0, 18, 18), "", true);
            // The tick is two runs of 2x2 rose squares, drawn only while checked: four steps
            // down-right from (3,7), then seven steps up-right from (6,10) to (12,4).
            mark.BeforeDraw += (_, _) => { mark.Location = new(Math.Max(0, check.Size.Width - 18), 0); if (check.Checked) { for (int i = 0; i < 4; i++) Art.Fill(mark, new(3 + i, 7 + i, 2, 2), SakuraSocialArtwork.Rose); for (int i = 0; i < 7; i++) Art.Fill(mark, new(6 + i, 10 - i, 2, 2), SakuraSocialArtwork.Rose); } };
        }
        mark.Location = new(Math.Max(0, check.Size.Width - 18), 0);
    }

    /// <summary>
    /// Depth-first, parent before children, with each child list copied before recursing.
    /// </summary>
    private static IEnumerable<DXControl> Walk(DXControl root)
    { yield return root; foreach (var child in root.Controls.ToArray()) foreach (var node in Walk(child)) yield return node; }

    internal void Combo(DXComboBox combo)
    {
        combo.Background.Visible = false; combo.NormalHeight = 20; combo.DrawTexture = true;
        combo.BackColour = Color.FromArgb(8, 11, 9); combo.Border = true; combo.BorderColour = SakuraCraftPainter.Bronze;
        Art.Button(combo.DownArrow, new(combo.Size.Width - 20, 0, 20, 20), "", true);
        combo.DownArrow.BeforeDraw += (_, _) => SakuraUtilityArtwork.Arrow(Art, combo.DownArrow, false);
        Art.Label(combo.SelectedLabel, new(3, 0, Math.Max(1, combo.Size.Width - 26), 20), 9, null, false, false, false);
        combo.ListBox.BackColour = Color.FromArgb(13, 14, 12); combo.ListBox.BorderColour = SakuraCraftPainter.Bronze;
        // On each open or close the list is styled again for any new items. When opening, it is
        // kept inside its parent (1024x768 if it has none) and brought to the front.
        combo.ShowingChanged += (_, _) => { Apply(combo.ListBox); combo.ListBox.UpdateItems(); combo.ListBox.UpdateScrollBar(); if (combo.Showing) { var parent = combo.ListBox.Parent?.Size ?? new Size(1024, 768); combo.ListBox.Location = new(Math.Clamp(combo.ListBox.Location.X, 0, Math.Max(0, parent.Width - combo.ListBox.Size.Width)), Math.Clamp(combo.ListBox.Location.Y, 0, Math.Max(0, parent.Height - combo.ListBox.Size.Height))); combo.ListBox.UpdateClipAreaTree(); combo.ListBox.BringToFront(); } };
        Apply(combo.ListBox); combo.ListBox.UpdateItems(); combo.ListBox.UpdateScrollBar();
    }

    internal void Selection(DXControl row, Func<bool> selected)
    { row.BeforeDraw += (_, _) => { var active = selected(); row.DrawTexture = active; row.BackColour = Color.FromArgb(80, 132, 72, 90); row.Border = active; row.BorderColour = SakuraCraftPainter.Rose; }; }

    /// <summary>
    /// Keeps the decorated, header and checkmark sets, so a later Apply or Check does not attach
    /// handlers twice.
    /// </summary>
    internal void Release() { Art.Release(); mask = null; maskSize = Size.Empty; }
    public void Dispose() { Art.Dispose(); decorated.Clear(); headers.Clear(); checkMarks.Clear(); mask = null; }
}
