/*
 * Shows the six number-key shortcut cells of the belt over a 252x36 patch, painting the
 * BottomBelt.Zl artwork behind them when that file loads with the expected size. BottomBeltLayout
 * holds the fixed classic geometry, and the panel builds its cells once. ApplySakuraLayout and
 * RestoreClassicLayout then move those same cells between a caller-supplied layout and the classic
 * one. Each cell re-synchronizes its belt link whenever it processes, and again before GetShortcut
 * returns it or RefreshItems redraws it.
 */
using System.Drawing.Imaging;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Library;
using Shared.Envir;
using Shared.Rendering;

namespace Client.Scenes.Views;

internal static class BottomBeltLayout
{
    internal const int Count = 6;
    internal static readonly Rectangle Patch = new(6, 15, 252, 36);
    internal static Rectangle Cell(int slot)
    {
        if (slot < 0 || slot >= Count) throw new ArgumentOutOfRangeException(nameof(slot));
        // Cells are 36 pixels wide on a 40-pixel pitch starting at x = 8, so slot 5 spans 208..244
        // inside the 252-wide patch.
        return new(8 + slot * 40, 0, 36, 36);
    }

    /// <summary>
    /// Places status text just under the patch, raising taller labels but never above the patch
    /// bottom: a label height of 13 gives 53, while a height of 20 gives 66 - 20 = 46, which is
    /// raised to the patch bottom at 51.
    /// </summary>
    internal static int StatusTop(int labelHeight) => Math.Max(Patch.Bottom, Math.Min(53, 66 - labelHeight));

    /// <summary>
    /// Index 1 is a fixed middle slot. When focusVisible, index 0 and every other index share the
    /// row with it; otherwise each widens to 116, with index 0 spanning 14..130 and the others
    /// 134..250.
    /// </summary>
    internal static Rectangle StatusBounds(int index, bool focusVisible)
    {
        if (index == 1) return new(111, 51, 43, 13);
        if (index == 0) return new(14, 51, focusVisible ? 95 : 116, 13);
        return new(focusVisible ? 156 : 134, 51, focusVisible ? 94 : 116, 13);
    }
}

/// <summary>Six visible shortcut circles inside the central BottomBelt.Zl belt.</summary>
public sealed class BottomBeltPanel : DXControl
{
    private MirLibrary? _artwork;
    public DXItemCell[] Cells { get; } = new DXItemCell[BottomBeltLayout.Count];
    private readonly DXLabel[] _shortcutLabels = new DXLabel[BottomBeltLayout.Count];
    public bool IsReady => _artwork is not null;
    // While set, the cells use the Sakura layout and this control does not paint its artwork.
    private bool _sakuraLayout;

    public BottomBeltPanel()
    {
        Location = BottomBeltLayout.Patch.Location;
        Size = BottomBeltLayout.Patch.Size;
        DrawTexture = false;
        PassThrough = true;
        Sort = false;
        CacheInParent = false;
        Visible = false;

        // A missing file leaves _artwork null without an error, and IsReady stays false, so
        // BeforeDraw paints nothing.
        var artworkPath = Path.Combine(AppContext.BaseDirectory, "Data", "BottomBelt.Zl");
        try
        {
            if (File.Exists(artworkPath))
            {
                _artwork = new MirLibrary(artworkPath);
                _artwork.ReadLibrary();
                // Image 0 must match the 252x36 patch exactly, because BeforeDraw presents it over
                // the panel's own DisplayArea.
                if (_artwork.GetSize(0) != Size) throw new InvalidDataException("BottomBelt.Zl has an unexpected size.");
            }
        }
        catch (Exception ex)
        {
            // Any load failure disposes the partly read library and logs the exception, and the
            // cells are still built without artwork.
            _artwork?.Dispose();
            _artwork = null;
            CEnvir.SaveException(ex);
        }

        for (var slot = 0; slot < Cells.Length; slot++)
        {
            var cell = new DXItemCell
            {
                Parent = this,
                GridType = GridType.BeltShortcut,
                Slot = slot,
                Location = BottomBeltLayout.Cell(slot).Location,
                AllowLink = false,
                FixedBorder = true,
                FixedBorderColour = true,
                BorderColour = Color.FromArgb(130, 105, 66),
                CacheInParent = false,
                Sort = false
            };
            Cells[slot] = cell;
            // Each processing pass re-reads the cell's belt link, keeping the shown item in step
            // with the shortcut data.
            cell.ProcessAction = cell.SynchronizeBeltLink;
            _shortcutLabels[slot] = new DXLabel
            {
                Parent = cell,
                Text = (slot + 1).ToString(),
                Font = new Font(Config.FontName, CEnvir.FontSize(7F)),
                ForeColour = Color.FromArgb(233, 223, 198),
                Outline = true,
                IsControl = false,
                Location = new Point(0, -1)
            };
        }

        // Artwork is skipped in the Sakura layout and whenever loading failed.
        BeforeDraw += (_, _) =>
        {
            if (_sakuraLayout) return;
            if (!IsReady) return;
            MirImage image = default;
            RenderTexture texture = default;
            Rectangle? source = default;
            if (_artwork!.TryGetTexture(0, ImageType.Image, out image, out texture, out source))
                PresentTexture(texture, source, Parent, DisplayArea, Color.White, this);
        };
    }

    internal void ApplySakuraLayout(Size panelSize, Rectangle[] cells)
    {
        // The replacement layout must supply exactly one rectangle per existing cell, so each
        // shortcut keeps its slot number.
        if (cells is null || cells.Length != Cells.Length) throw new ArgumentException("The Sakura belt must retain its six existing shortcuts.", nameof(cells));
        _sakuraLayout = true;
        Location = Point.Empty;
        Size = panelSize;
        for (var slot = 0; slot < Cells.Length; slot++)
        {
            var cell = Cells[slot];
            cell.Location = cells[slot].Location;
            cell.Size = cells[slot].Size;
            cell.FixedBorder = false;
            cell.FitItemImageToCell = true;
            cell.BorderColour = Color.FromArgb(186, 132, 105);
            _shortcutLabels[slot].Location = new Point(3, 2);
            // Pins the count label to the cell's bottom-right corner, because the cell size has
            // just changed.
            cell.CountLabel.Location = new Point(cell.Size.Width - cell.CountLabel.Size.Width, cell.Size.Height - cell.CountLabel.Size.Height);
            cell.UpdateBorder();
        }
    }

    internal void RestoreClassicLayout()
    {
        _sakuraLayout = false;
        Location = BottomBeltLayout.Patch.Location;
        Size = BottomBeltLayout.Patch.Size;
        for (var slot = 0; slot < Cells.Length; slot++)
        {
            var cell = Cells[slot];
            cell.Location = BottomBeltLayout.Cell(slot).Location;
            cell.Size = BottomBeltLayout.Cell(slot).Size;
            cell.FixedBorder = true;
            cell.FitItemImageToCell = false;
            cell.BorderColour = Color.FromArgb(130, 105, 66);
            _shortcutLabels[slot].Location = new Point(0, -1);
            // An empty count label is left at the origin; otherwise it is pinned to the
            // bottom-right of the restored 36x36 cell.
            cell.CountLabel.Location = cell.CountLabel.Size.IsEmpty ? Point.Empty : new Point(cell.Size.Width - cell.CountLabel.Size.Width, cell.Size.Height - cell.CountLabel.Size.Height);
            cell.UpdateBorder();
        }
    }

    /// <summary>Returns the live cell for a physical number key while gameplay UI is available.</summary>
    public DXItemCell? GetShortcut(int slot)
    {
        // Returns null while the panel is hidden or for a slot outside 0..5. It synchronizes the
        // link first, so the caller acts on the current shortcut.
        if (!IsVisible || slot < 0 || slot >= Cells.Length) return null;
        Cells[slot].SynchronizeBeltLink();
        return Cells[slot];
    }

    public void RefreshItems()
    {
        // Skips cells that were never created or are already disposed.
        foreach (DXItemCell cell in Cells)
            if (cell is not null && !cell.IsDisposed)
            {
                cell.SynchronizeBeltLink();
                cell.RefreshItem();
            }
    }
    protected override void Dispose(bool disposing)
    {
        // The panel owns the artwork library and releases it only on managed disposal.
        if (disposing)
        {
            _artwork?.Dispose();
            _artwork = null;
        }
        base.Dispose(disposing);
    }
}
