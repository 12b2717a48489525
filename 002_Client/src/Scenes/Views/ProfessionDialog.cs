/*
 * Builds a fixed-layout window with two sides: the learned professions are listed on the left, and
 * the selected one's name, level, experience bar, up to four stats and a note are shown on the
 * right. Plant and gem sub-lists can replace that details panel. Every control is first placed in
 * a 960 by 620 design space. The constructor records each control's design bounds and each label's
 * font in _layout and _fonts, and FitViewport then rescales everything by one factor to fit the
 * parent viewport. RefreshProfessions attaches profession data to the rows and calls Select, which
 * decides which panel is visible, fills its labels and refits fonts. The background skin is
 * painted into a texture once for each selected kind and window size.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using Client.Controls;
using Shared.Rendering;
using Client.Envir;
using Client.UserModels;
using Font = System.Drawing.Font;
using Size = System.Drawing.Size;
using Point = System.Drawing.Point;
using Library;

namespace Client.Scenes.Views;

public sealed class ProfessionDialog : DXWindow
{
    /// <summary>
    /// One navigation row per entry in ProfessionPresentation.Names, with the array index equal to
    /// the row's Kind. A row stays hidden until RefreshProfessions finds that profession learned.
    /// </summary>
    private readonly ProfessionNavigation[] _rows;
    private readonly DXControl _details;
    private readonly DXLabel _name, _description, _level, _experience, _remaining, _note, _empty, _listEmpty;
    private readonly DXLabel[] _statNames = new DXLabel[4];
    private readonly DXLabel[] _statValues = new DXLabel[4];
    private readonly DXLabel[] _statHints = new DXLabel[4];
    private readonly ProfessionProgress _progress;
    private readonly DXButton _plantListButton, _plantListBack;
    private readonly DXControl _plantList;
    private readonly DXLabel _plantListSummary;
    private readonly DXControl[] _plantRows;
    private readonly DXLabel[] _plantNames, _plantAmounts, _plantRequirements;
    private readonly ProfessionPlantPortrait[] _plantPortraits;
    private readonly DXButton _gemListButton, _gemListBack;
    private readonly DXControl _gemList;
    private readonly DXLabel _gemListSummary, _gemListEmpty;
    private readonly DXControl[] _gemRows;
    private readonly DXLabel[] _gemNames, _gemRequirements;
    private readonly ProfessionGemPortrait[] _gemPortraits;
    /// <summary>
    /// Cached background texture, rebuilt in OnBeforeChildrenDraw when the selected kind or window
    /// size differs from _skinKind and _skinSize.
    /// </summary>
    private RenderTexture _skin;
    /// <summary>
    /// -2 matches neither a real kind nor the -1 used for "nothing selected", so the skin is always
    /// repainted after DisposeTexture resets it.
    /// </summary>
    private int _skinKind = -2;
    private Size _skinSize;
    /// <summary>
    /// Stays 1 until FitViewport first runs, so ScaleBounds returns design bounds unchanged while
    /// the constructor builds controls.
    /// </summary>
    private float _layoutScale = 1F;
    /// <summary>
    /// Design-space bounds of every tracked control. It is still null during the constructor's
    /// first RefreshProfessions call, which is why writers check it for null.
    /// </summary>
    private System.Collections.Generic.Dictionary<DXControl, Rectangle> _layout;
    /// <summary>
    /// Unscaled font family, size and style of each tracked label. Every refit multiplies the
    /// stored size by _layoutScale, so refits never compound earlier shrinking.
    /// </summary>
    private System.Collections.Generic.Dictionary<DXLabel, (string Family, float Size, FontStyle Style)> _fonts;
    /// <summary>
    /// Upper bound on the layout scale: even on a very large viewport the window is drawn at no
    /// more than 75% of its design size.
    /// </summary>
    private const float PreferredScale = 0.75F;

    public override WindowType Type => WindowType.ProfessionBox;
    public override bool CustomSize => false;
    public override bool AutomaticVisibility => false;
    private ProfessionNavigation _selected;

    public ProfessionDialog()
    {
        HasFooter = HasTitle = Border = HasTopBorder = false;
        Size = ProfessionAppearance.WindowSize;
        BackColour = Color.FromArgb(12, 15, 17);

        Label(this, "PROFESIONES", new Rectangle(122, 20, 660, 42), 27, ProfessionAppearance.Ink, serif: true);
        Label(this, "MIS PROFESIONES", new Rectangle(34, 91, 207, 24), 13, ProfessionAppearance.Ink, serif: true);
        // The base close button is replaced by a navigation control of kind -1 so it uses the same
        // painted style. Left clicks and null event arguments both hide the window.
        CloseButton.Dispose();
        CloseButton = new ProfessionNavigation(-1, new Rectangle(899, 22, 36, 36)) { Parent = this, LocalizedHint = "Cerrar" };
        CloseButton.MouseClick += (_, e) => { if (e == null || e.Button == MouseButtons.Left) Visible = false; };
        // Initial positions follow the slot order at an 83 pixel pitch. RefreshProfessions later
        // repacks the visible rows into consecutive slots.
        _rows = Enumerable.Range(0, ProfessionPresentation.Names.Length).Select(i => new ProfessionNavigation(i, new Rectangle(22, 131 + i * 83, 233, 76)) { Parent = this, Visible = false }).ToArray();
        foreach (ProfessionNavigation row in _rows)
            row.MouseClick += (_, e) => { if (e == null || e.Button == MouseButtons.Left) Select(row); };
        _listEmpty = Label(this, "Esperando datos…", new Rectangle(34, 142, 209, 66), 11, ProfessionAppearance.Muted, true);

        // Full-window, pass-through container for every detail label. Select, ShowPlantList and
        // ShowGemList hide it as a whole when a sub-list or the empty message takes its place.
        _details = new DXControl { Parent = this, Location = Point.Empty, Size = Size, DrawTexture = false, Border = false, IsControl = false, PassThrough = true };
        _name = Label(_details, "", new Rectangle(288, 119, 260, 54), 32, ProfessionAppearance.Ink, serif: true);
        _description = Label(_details, "", new Rectangle(290, 179, 255, 61), 11, ProfessionAppearance.Ink, true);
        Label(_details, "NIVEL", new Rectangle(567, 130, 70, 22), 12, ProfessionAppearance.Ink, centre: true, serif: true);
        _level = Label(_details, "", new Rectangle(560, 148, 84, 43), 27, ProfessionAppearance.Ink, centre: true, serif: true);
        Label(_details, "EXPERIENCIA", new Rectangle(294, 254, 195, 28), 12, ProfessionAppearance.Ink, serif: true);
        _experience = Label(_details, "", new Rectangle(525, 254, 379, 28), 11, ProfessionAppearance.Ink);
        _experience.DrawFormat |= TextFormatFlags.Right;
        _progress = new ProfessionProgress { Parent = _details, Location = new Point(302, 287), Size = new Size(608, 15) };
        _remaining = Label(_details, "", new Rectangle(296, 307, 615, 26), 10, ProfessionAppearance.Ink, centre: true);
        Label(_details, "ESTADÍSTICAS DEL OFICIO", new Rectangle(294, 337, 394, 26), 12, ProfessionAppearance.Ink, serif: true);
        for (int i = 0; i < 4; i++)
        {
            // Two-by-two stat grid: i = 0 → (380, 378), 1 → (702, 378), 2 → (380, 472), 3 → (702,
            // 472). Select recomputes the same coordinates when it resizes the labels.
            int x = i % 2 == 0 ? 380 : 702, y = i < 2 ? 378 : 472;
            _statNames[i] = Label(_details, "", new Rectangle(x, y - 4, 210, 26), 10.5F, ProfessionAppearance.Ink);
            _statValues[i] = Label(_details, "", new Rectangle(x, y + 22, 210, 29), 20, ProfessionAppearance.Gold, serif: true);
            _statHints[i] = Label(_details, "", new Rectangle(x, y + 51, 208, 23), 8.5F, ProfessionAppearance.Ink, true);
        }
        _note = Label(_details, "", new Rectangle(338, 548, 572, 54), 10, ProfessionAppearance.Ink, true);
        // Parented to the window rather than _details, so the message can still show while the
        // details container is hidden.
        _empty = Label(this, "", new Rectangle(327, 251, 551, 110), 16, ProfessionAppearance.Ink, true, true, true);
        _plantListButton = new ProfessionPlantButton("Ver plantas disponibles ›", new Rectangle(300, 490, 610, 58)) { Parent = this, Visible = false, LocalizedHint = "Ver las plantas que puedes recolectar y su cantidad de material." };
        _plantListButton.MouseClick += (_, e) => { if (e == null || e.Button == MouseButtons.Left) ShowPlantList(); };

        // Covers the same area as the details panel, so showing it in place of _details swaps the
        // right-hand side.
        _plantList = new ProfessionPlantSurface() { Parent = this, Location = new Point(278, 89), Size = new Size(654, 512), Visible = false };
        Label(_plantList, "Plantas disponibles", new Rectangle(22, 15, 480, 43), 27, ProfessionAppearance.Ink, serif: true);
        _plantListBack = new ProfessionPlantButton("‹ Volver", new Rectangle(510, 9, 126, 36)) { Parent = _plantList };
        _plantListBack.MouseClick += (_, e) => { if (e == null || e.Button == MouseButtons.Left) HidePlantList(); };
        _plantListSummary = Label(_plantList, "", new Rectangle(22, 61, 420, 32), 11, ProfessionAppearance.Jade);
        Label(_plantList, "PLANTA", new Rectangle(24, 106, 330, 31), 11, ProfessionAppearance.Ink, serif: true);
        Label(_plantList, "NIVEL REQ.", new Rectangle(348, 106, 130, 31), 10, ProfessionAppearance.Ink, centre: true, serif: true);
        Label(_plantList, "POR PLANTA", new Rectangle(510, 106, 120, 31), 10, ProfessionAppearance.Ink, serif: true).DrawFormat |= TextFormatFlags.Right;
        // One row is pre-built per entry in HerbalismRules.Plants at a 40 pixel pitch.
        // RefreshPlantList fills and shows only the first rows, as many as there are plants the
        // current level allows.
        _plantRows = new DXControl[HerbalismRules.Plants.Count];
        _plantNames = new DXLabel[_plantRows.Length];
        _plantAmounts = new DXLabel[_plantRows.Length];
        _plantRequirements = new DXLabel[_plantRows.Length];
        _plantPortraits = new ProfessionPlantPortrait[_plantRows.Length];
        for (int i = 0; i < _plantRows.Length; i++)
        {
            _plantRows[i] = new ProfessionPlantSurface(true, i % 2 == 0) { Parent = _plantList, Location = new Point(16, 141 + i * 40), Size = new Size(622, 40), Visible = false };
            _plantPortraits[i] = new ProfessionPlantPortrait { Parent = _plantRows[i], Location = new Point(9, 2), Size = new Size(46, 36) };
            _plantNames[i] = Label(_plantRows[i], "", new Rectangle(72, 1, 250, 37), 12, ProfessionAppearance.Ink, serif: true);
            _plantRequirements[i] = Label(_plantRows[i], "", new Rectangle(332, 1, 130, 37), 12, ProfessionAppearance.Ink, centre: true);
            _plantAmounts[i] = Label(_plantRows[i], "", new Rectangle(492, 1, 122, 37), 11, ProfessionAppearance.Gold);
            _plantAmounts[i].DrawFormat |= TextFormatFlags.Right;
        }

        _gemListButton = new ProfessionPlantButton("Ver gemas disponibles ›", new Rectangle(289, 549, 637, 47)) { Parent = this, Visible = false, LocalizedHint = "Ver las gemas desbloqueadas con tu nivel de minería." };
        _gemListButton.MouseClick += (_, e) => { if (e == null || e.Button == MouseButtons.Left) ShowGemList(); };
        _gemList = new ProfessionPlantSurface(false, false, true) { Parent = this, Location = new Point(278, 89), Size = new Size(654, 512), Visible = false };
        Label(_gemList, "Gemas disponibles", new Rectangle(22, 15, 470, 43), 27, ProfessionAppearance.Ink, serif: true);
        _gemListBack = new ProfessionPlantButton("‹ Volver", new Rectangle(510, 9, 126, 36)) { Parent = _gemList };
        _gemListBack.MouseClick += (_, e) => { if (e == null || e.Button == MouseButtons.Left) HideGemList(); };
        _gemListSummary = Label(_gemList, "", new Rectangle(22, 61, 420, 32), 11, ProfessionAppearance.Jade);
        Label(_gemList, "GEMA", new Rectangle(24, 106, 330, 31), 11, ProfessionAppearance.Ink, serif: true);
        Label(_gemList, "NIVEL REQ.", new Rectangle(507, 106, 126, 31), 10, ProfessionAppearance.Ink, centre: true, serif: true);
        _gemListEmpty = Label(_gemList, "", new Rectangle(30, 160, 590, 84), 11, ProfessionAppearance.Muted, true);
        // One pre-built gem row per entry in ProfessionPresentation.MiningGemUnlocks, filled and
        // shown by RefreshGemList in the same way as the plant rows.
        _gemRows = new DXControl[ProfessionPresentation.MiningGemUnlocks.Count];
        _gemNames = new DXLabel[_gemRows.Length];
        _gemRequirements = new DXLabel[_gemRows.Length];
        _gemPortraits = new ProfessionGemPortrait[_gemRows.Length];
        for (int i = 0; i < _gemRows.Length; i++)
        {
            _gemRows[i] = new ProfessionPlantSurface(true, i % 2 == 0, true) { Parent = _gemList, Location = new Point(16, 141 + i * 40), Size = new Size(622, 40), Visible = false };
            _gemPortraits[i] = new ProfessionGemPortrait { Parent = _gemRows[i], Location = new Point(9, 2), Size = new Size(46, 36) };
            _gemNames[i] = Label(_gemRows[i], "", new Rectangle(72, 1, 250, 37), 12, ProfessionAppearance.Ink, serif: true);
            _gemRequirements[i] = Label(_gemRows[i], "", new Rectangle(491, 1, 126, 37), 12, ProfessionAppearance.Gold, centre: true);
        }

        // The order matters. The first refresh runs while _layout and _fonts are null, so it
        // records nothing. RememberLayout then captures every child's bounds and font at scale 1,
        // and only after that does FitViewport apply the real scale.
        RefreshProfessions(null);
        _layout = new Dictionary<DXControl, Rectangle>();
        _fonts = new Dictionary<DXLabel, (string, float, FontStyle)>();
        RememberLayout(this);
        FitViewport();
    }

    /// <summary>
    /// Shared label factory, also used by ProfessionNavigation. Sizes up to 14 are multiplied by
    /// 1.5 before CEnvir.FontSize and larger sizes pass through, e.g. 10 → 15 and 27 → 27. The
    /// result is floored at 7 points, Georgia is used for serif and Segoe UI otherwise, and the
    /// label's previous font is disposed.
    /// </summary>
    internal static DXLabel Label(DXControl parent, string text, Rectangle bounds, float size, Color colour, bool wrap = false, bool centre = false, bool serif = false)
    { DXLabel l = new() { Parent = parent, AutoSize = false, Location = bounds.Location, Size = bounds.Size, LocalizedText = text, ForeColour = colour, Outline = false, IsControl = false, PassThrough = true }; l.DrawFormat = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | (wrap ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine) | (centre ? TextFormatFlags.HorizontalCenter : 0); var old = l.Font; float actual = size <= 14F ? size * 1.5F : size; l.Font = new Font(serif ? "Georgia" : "Segoe UI", System.Math.Max(7F, CEnvir.FontSize(actual))); old?.Dispose(); return l; }

    public override void OnLanguageChanged()
    {
        base.OnLanguageChanged();
        // Re-selecting the same row rewrites every localized text and refits fonts to the new
        // wording, keeping any open sub-list open.
        if (_selected != null)
            Select(_selected);
    }

    /// <summary>
    /// Matches each row to the profession whose name equals that row's entry in
    /// ProfessionPresentation.Names, ignoring case. A null list means data has not arrived yet; an
    /// empty list means nothing is learned. Both cases hide every row.
    /// </summary>
    public void RefreshProfessions(System.Collections.Generic.List<ClientProfessionInfo> professions)
    {
        int visible = 0;
        foreach (ProfessionNavigation row in _rows)
        {
            row.Data = professions?.FirstOrDefault(p => p != null && string.Equals(p.Name, ProfessionPresentation.Names[row.Kind], System.StringComparison.OrdinalIgnoreCase));
            row.Visible = row.Data?.Learned == true;
            if (!row.Visible) continue;
            // Visible rows are packed with no gaps. For example, if only the rows of kinds 1 and 3
            // are learned, they land at design y 131 and 214.
            Rectangle bounds = new Rectangle(22, 131 + visible++ * 83, 233, 76);
            // Storing the packed bounds keeps the row in its packed slot when FitViewport later
            // rescales the whole layout.
            if (_layout != null) _layout[row] = bounds;
            row.Location = ScaleBounds(bounds).Location;
        }
        _listEmpty.Visible = visible == 0;
        _listEmpty.LocalizedText = professions == null ? "Esperando datos…" : "Aún no has aprendido\nninguna profesión.";
        _empty.LocalizedText = professions == null ? "Consultando tus profesiones…" : "Tu próximo oficio te espera\n\nCuando aprendas una profesión, podrás consultar aquí tu progreso y sus estadísticas.";
        // The current selection is kept while its row stays visible. Otherwise the first visible
        // row is selected, or null, which shows the empty message.
        Select(_selected?.Visible == true ? _selected : _rows.FirstOrDefault(r => r.Visible));
    }

    private void Select(ProfessionNavigation row)
    {
        // A sub-list stays open only when the same row is selected again with that list already
        // showing (kind 3 for plants, kind 0 for gems). Choosing any other row closes both lists
        // and returns to the details panel.
        bool showPlants = _plantList.Visible && row == _selected && row?.Kind == 3, showGems = _gemList.Visible && row == _selected && row?.Kind == 0;
        _selected = row;
        foreach (ProfessionNavigation item in _rows) item.Active = item == row;
        _plantList.Visible = showPlants;
        _plantListButton.Visible = row?.Kind == 3 && !showPlants;
        _gemList.Visible = showGems;
        _gemListButton.Visible = row?.Kind == 0 && !showGems;
        _details.Visible = row != null && !showPlants && !showGems;
        _empty.Visible = row == null;
        // Visibility of several children changed, so the cached child rendering must be rebuilt.
        InvalidateChildCache();
        if (row == null) return;
        ProfessionPresentation.View view = ProfessionPresentation.Describe(row.Kind, row.Data);
        _name.SetLocalizedTextKey("profession." + row.Kind, ProfessionPresentation.Names[row.Kind]);
        // Kind 2 uses a smaller 19-point base and word wrapping for its name. Writing the base
        // size into _fonts makes later refits in this method and in FitViewport start from it.
        float nameSize = System.Math.Max(7F, CEnvir.FontSize(row.Kind == 2 ? 19 : 32));
        if (_fonts != null)
            _fonts[_name] = ("Georgia", nameSize, FontStyle.Regular);
        _name.DrawFormat = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | (row.Kind == 2 ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine);
        SetFittedFont(_name, "Georgia", nameSize * _layoutScale, FontStyle.Regular);
        _description.LocalizedText = ProfessionPresentation.Descriptions[row.Kind];
        _level.LocalizedText = view.Level;
        _experience.LocalizedText = view.Experience;
        _remaining.LocalizedText = view.Remaining;
        _progress.Fraction = view.Progress;
        _note.LocalizedText = view.Note;
        // The note is hidden for kind 0 even when text exists, and for any kind whose view has no
        // note.
        _note.Visible = row.Kind != 0 && !string.IsNullOrEmpty(view.Note);
        for (int i = 0; i < 4; i++)
        {
            // Slots past view.Stats.Length are blanked and hidden, so a profession with two stats
            // shows only the top row of the grid.
            bool has = i < view.Stats.Length;
            _statNames[i].Visible = _statValues[i].Visible = has;
            _statNames[i].LocalizedText = has ? view.Stats[i].Name : "";
            _statValues[i].LocalizedText = has ? view.Stats[i].Value : "";
            _statHints[i].LocalizedText = has ? view.Stats[i].Hint : "";
            _statHints[i].Visible = has && !string.IsNullOrEmpty(view.Stats[i].Hint);
            // For kind 0, stat slot 3 gets a taller, wrapping name label (54 instead of 26 high).
            // Its value moves down by 26 to sit below it, for example from y 494 to 520 in the
            // second grid row.
            bool extended = row.Kind == 0 && i == 3;
            int x = i % 2 == 0 ? 380 : 702, y = i < 2 ? 378 : 472;
            _statNames[i].DrawFormat = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | (extended ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine);
            SetLayoutBounds(_statNames[i], new Rectangle(x, y - (extended ? 6 : 4), 210, extended ? 54 : 26));
            SetLayoutBounds(_statValues[i], new Rectangle(x, y + (extended ? 48 : 22), 210, extended ? 25 : 29));
        }
        if (showPlants) RefreshPlantList();
        if (showGems) RefreshGemList();
        // Text changed above, and a fitted font depends on the text, so every tracked label is
        // refitted from its stored base size.
        if (_fonts != null)
            foreach (var entry in _fonts)
                SetFittedFont(entry.Key, entry.Value.Family, entry.Value.Size * _layoutScale, entry.Value.Style);
    }

    private void ShowPlantList()
    {
        // Opens only for a selected, learned row of kind 3. This guard is what lets
        // RefreshPlantList read _selected.Data without a null check.
        if (_selected?.Kind != 3 || _selected.Data?.Learned != true) return;
        RefreshPlantList();
        _details.Visible = _plantListButton.Visible = false;
        _plantList.Visible = true;
        if (_fonts != null)
            foreach (var entry in _fonts)
                SetFittedFont(entry.Key, entry.Value.Family, entry.Value.Size * _layoutScale, entry.Value.Style);
    }

    private void RefreshPlantList()
    {
        // Requires _selected and its Data to be non-null. Both callers ensure this: ShowPlantList
        // through its guard, and Select only when the same learned row is re-selected.
        int level = _selected.Data.Level;
        // Keeps catalogue order and only the plants whose required level is at or below the
        // player's, so the number of shown rows grows with level.
        HerbalismRules.Plant[] plants = HerbalismRules.Plants.Where(p => p.RequiredLevel <= level).ToArray();
        _plantListSummary.LocalizedText = $"Nivel {level}";
        for (int i = 0; i < _plantRows.Length; i++)
        {
            _plantRows[i].Visible = i < plants.Length;
            if (i >= plants.Length)
            {
                _plantNames[i].LocalizedText = _plantAmounts[i].LocalizedText = _plantRequirements[i].LocalizedText = "";
                _plantPortraits[i].ImageIndex = -1;
            }
            else
            {
                HerbalismRules.Plant plant = plants[i];
                _plantNames[i].LiteralText = plant.Name;
                _plantRequirements[i].LocalizedText = plant.RequiredLevel.ToString();
                _plantPortraits[i].ImageIndex = ((int)plant.Image - 610) * 1000;
                // HerbalismRules.MaterialCount works out the amount from the player's level and
                // the plant's requirement. The label uses the singular only when the count is
                // exactly 1.
                int count = HerbalismRules.MaterialCount(level, plant.RequiredLevel);
                _plantAmounts[i].LocalizedText = count == 1 ? "1 unidad" : $"{count} unidades";
            }
        }
    }

    private void HidePlantList()
    {
        if (_plantList == null) return;
        _plantList.Visible = false;
        // Closing the list returns to the details panel and shows the list button again for a kind
        // 3 selection.
        _details.Visible = _selected != null;
        _plantListButton.Visible = _selected?.Kind == 3;
    }

    private void ShowGemList()
    {
        // Opens only for a selected, learned row of kind 0, which ensures that RefreshGemList has
        // data to read.
        if (_selected?.Kind != 0 || _selected.Data?.Learned != true) return;
        RefreshGemList();
        _details.Visible = _gemListButton.Visible = false;
        _gemList.Visible = true;
        if (_fonts != null)
            foreach (var entry in _fonts)
                SetFittedFont(entry.Key, entry.Value.Family, entry.Value.Size * _layoutScale, entry.Value.Style);
    }

    private void RefreshGemList()
    {
        ClientProfessionInfo data = _selected.Data;
        // Passes null for the binding when Globals.ItemInfoList is null. The returned array
        // decides how many gem rows are shown.
        var gems = ProfessionPresentation.MiningGems(data.Level, Globals.ItemInfoList?.Binding);
        _gemListSummary.LocalizedText = $"Nivel {data.Level} · Pureza {data.PurityMinimum}–{data.PurityMaximum}";
        _gemListEmpty.Visible = gems.Length == 0;
        // MiningGemUnlocks[0] is read on every refresh, so that list needs at least one entry.
        // Levels below its requirement get the unlock hint; otherwise an empty result is reported
        // as an empty catalogue.
        _gemListEmpty.LocalizedText = data.Level < ProfessionPresentation.MiningGemUnlocks[0].RequiredLevel ? $"Las gemas se desbloquean a partir del nivel {ProfessionPresentation.MiningGemUnlocks[0].RequiredLevel}." : "No hay gemas disponibles en el catálogo.";
        for (int i = 0; i < _gemRows.Length; i++)
        {
            bool has = i < gems.Length;
            _gemRows[i].Visible = has;
            _gemNames[i].LiteralText = has ? gems[i].Name : "";
            _gemRequirements[i].LocalizedText = has ? gems[i].RequiredLevel.ToString() : "";
            _gemPortraits[i].ImageIndex = has ? gems[i].Item.Image : -1;
        }
    }

    private void HideGemList()
    {
        if (_gemList == null) return;
        _gemList.Visible = false;
        // Details reappear only if the plant list is not also open, so two panels never overlap.
        _details.Visible = _selected != null && !_plantList.Visible;
        _gemListButton.Visible = _selected?.Kind == 0;
    }

    public override void OnKeyDown(KeyEventArgs e)
    {
        // While a sub-list is open, Escape closes that list and consumes the key instead of
        // reaching the base handling.
        if (e.KeyCode == Keys.Escape && _plantList.Visible) { HidePlantList(); e.Handled = true; return; }
        if (e.KeyCode == Keys.Escape && _gemList.Visible) { HideGemList(); e.Handled = true; return; }
        base.OnKeyDown(e);
    }

    public override void ApplySettings()
    {
        base.ApplySettings();
        FitViewport();
        KeepOnScreen();
    }

    /// <summary>
    /// Records the new design bounds before applying the scaled bounds, so the next FitViewport
    /// keeps the change instead of restoring constructor positions.
    /// </summary>
    private void SetLayoutBounds(DXControl control, Rectangle bounds)
    {
        if (_layout != null) _layout[control] = bounds;
        Rectangle scaled = ScaleBounds(bounds);
        control.Location = scaled.Location;
        control.Size = scaled.Size;
    }

    /// <summary>
    /// Walks the whole child tree recursively. Because it runs once in the constructor, controls
    /// created later are not rescaled by FitViewport unless registered through SetLayoutBounds.
    /// </summary>
    private void RememberLayout(DXControl parent)
    {
        foreach (DXControl control in parent.Controls)
        {
            _layout[control] = new Rectangle(control.Location, control.Size);
            if (control is DXLabel label)
                _fonts[label] = (label.Font.Name, label.Font.SizeInPoints, label.Font.Style);
            RememberLayout(control);
        }
    }

    /// <summary>
    /// Inside a GameScene the UI size is used; otherwise the parent's size, or Config.GameSize when
    /// there is no parent.
    /// </summary>
    private Size Viewport => Parent is GameScene scene ? scene.UISize : (Parent?.Size ?? Config.GameSize);

    /// <summary>
    /// Each coordinate is multiplied by _layoutScale and rounded to the nearest integer, with ties
    /// going to even; width and height are kept at least 1. For example, (22, 131, 233, 76) at 0.75
    /// becomes (16, 98, 175, 57).
    /// </summary>
    private Rectangle ScaleBounds(Rectangle bounds)
        => new((int)System.Math.Round(bounds.X * _layoutScale), (int)System.Math.Round(bounds.Y * _layoutScale), System.Math.Max(1, (int)System.Math.Round(bounds.Width * _layoutScale)), System.Math.Max(1, (int)System.Math.Round(bounds.Height * _layoutScale)));

    private void FitViewport()
    {
        if (_layout == null || Viewport.Width <= 0 || Viewport.Height <= 0) return;
        // Keeps an 8 pixel margin, takes the tighter of the width and height ratios against 960 by
        // 620, and caps the result at PreferredScale. For example, an 800×600 viewport gives
        // min(0.825, 0.955), capped to 0.75, while 640×480 gives min(0.658, 0.761) = 0.658.
        float scale = System.Math.Min(PreferredScale, System.Math.Min(System.Math.Max(1, Viewport.Width - 8) / 960F, System.Math.Max(1, Viewport.Height - 8) / 620F));
        // Runs every frame from Process, so an unchanged scale exits early and only re-clamps the
        // window position.
        if (System.Math.Abs(scale - _layoutScale) < .001F) { KeepOnScreen(); return; }
        _layoutScale = scale;
        // The window size itself is derived from the design size rather than stored in _layout.
        Size = ScaleBounds(new Rectangle(Point.Empty, ProfessionAppearance.WindowSize)).Size;
        foreach (var entry in _layout)
        {
            Rectangle bounds = ScaleBounds(entry.Value);
            entry.Key.Location = bounds.Location;
            entry.Key.Size = bounds.Size;
        }
        foreach (var entry in _fonts)
            SetFittedFont(entry.Key, entry.Value.Family, entry.Value.Size * scale, entry.Value.Style);
        InvalidateChildCache();
        KeepOnScreen();
    }

    private static void SetFittedFont(DXLabel label, string family, float size, FontStyle style)
    {
        // Wrapping and ellipsis flags are removed for measuring, so wrapped text is measured by
        // its own line breaks. Measuring against a 5000 pixel height lets the height comparison
        // below decide the fit.
        TextFormatFlags flags = label.DrawFormat & ~(TextFormatFlags.WordBreak | TextFormatFlags.SingleLine | TextFormatFlags.WordEllipsis | TextFormatFlags.EndEllipsis);
        Font candidate = null;
        for (int attempt = 0; attempt < 32; attempt++)
        {
            candidate?.Dispose();
            candidate = new Font(family, System.Math.Max(1F, size), style);
            // Empty text is measured as "Ag", so even a blank label gets a font whose line height
            // fits the label.
            Size measured = TextRenderer.MeasureText(string.IsNullOrEmpty(label.Text) ? "Ag" : label.Text, candidate, new Size(label.Size.Width, 5000), flags);
            if (measured.Width <= label.Size.Width && measured.Height <= label.Size.Height)
                break;
            // Shrinks by 5% per attempt. After 32 attempts the last candidate, about a fifth of
            // the starting size, is used even if it still does not fit.
            size *= .95F;
        }
        Font old = label.Font;
        label.Font = candidate;
        old?.Dispose();
    }

    public override void Process()
    {
        // Rescales while shown so viewport changes are picked up even without a resolution event.
        if (IsVisible) FitViewport();
        base.Process();
    }

    public override void ResolutionChanged()
    { base.ResolutionChanged(); FitViewport(); KeepOnScreen(); }

    private void KeepOnScreen()
    {
        Size view = Viewport;
        if (view.Width <= 0 || view.Height <= 0) return;
        // Clamps the window inside the viewport. A window larger than the view is pinned to 0 on
        // that axis. For example, x 900 with width 720 in a 1280-wide view becomes 560.
        Location = new Point(System.Math.Clamp(Location.X, 0, System.Math.Max(0, view.Width - Size.Width)), System.Math.Clamp(Location.Y, 0, System.Math.Max(0, view.Height - Size.Height)));
    }

    public override void OnIsVisibleChanged(bool oldValue, bool newValue)
    {
        base.OnIsVisibleChanged(oldValue, newValue);
        // Hiding the window also closes any open sub-list, so it reopens on the details panel.
        if (!newValue)
        {
            HidePlantList();
            HideGemList();
        }
        if (newValue)
        {
            FitViewport();
            KeepOnScreen();
            BringToFront();
        }
    }

    public override void OnSizeChanged(Size oldValue, Size newValue)
    {
        base.OnSizeChanged(oldValue, newValue);
        // The close button sits in the window itself and is repositioned from its design bounds
        // whenever the window size changes.
        if (CloseButton is ProfessionNavigation)
            CloseButton.Location = ScaleBounds(new Rectangle(899, 22, 36, 36)).Location;
    }

    public override void OnParentChanged(DXControl oldValue, DXControl newValue)
    {
        base.OnParentChanged(oldValue, newValue);
        if (CloseButton is ProfessionNavigation)
            CloseButton.Location = ScaleBounds(new Rectangle(899, 22, 36, 36)).Location;
        FitViewport();
    }

    protected override void OnBeforeChildrenDraw()
    {
        base.OnBeforeChildrenDraw();
        int kind = _selected?.Kind ?? -1;
        // The skin depends only on the selected kind and the window size, so it is repainted just
        // when one of those changes.
        if (!_skin.IsValid || kind != _skinKind || _skinSize != Size)
        {
            if (_skin.IsValid) RenderingPipelineManager.ReleaseTexture(_skin);
            _skin = RenderingPipelineManager.CreateTexture(Size);
            using TextureLock locked = RenderingPipelineManager.LockTexture(_skin, TextureLockMode.WriteOnly);
            using Bitmap bitmap = new(Size.Width, Size.Height, locked.Pitch, PixelFormat.Format32bppPArgb, locked.DataPointer);
            // The bitmap wraps the locked texture memory directly in premultiplied ARGB, so GDI+
            // drawing writes straight into the texture.
            using var graphics = Graphics.FromImage(bitmap);
            // Drawing uses 960 by 620 design coordinates and the transform maps them to the
            // current window size.
            graphics.ScaleTransform(Size.Width / 960F, Size.Height / 620F);
            ProfessionAppearance.Draw(graphics, kind);
            SakuraWorkshopFinish.Paint(graphics, ProfessionAppearance.WindowSize);
            _skinKind = kind;
            _skinSize = Size;
        }
        PresentTexture(_skin, Parent, DisplayArea, Color.White, this);
    }

    /// <summary>
    /// The skin presented in OnBeforeChildrenDraw forms the background beneath the child controls.
    /// </summary>
    public override void Draw()
    {
        if (!IsVisible) return;
        OnBeforeDraw();
        OnBeforeChildrenDraw();
        DrawChildControls();
        OnAfterDraw();
    }

    public override void DisposeTexture()
    {
        // Resetting _skinKind to -2 together with the texture makes the next draw repaint the
        // skin.
        if (_skin.IsValid) RenderingPipelineManager.ReleaseTexture(_skin);
        _skin = default;
        _skinKind = -2;
        base.DisposeTexture();
    }
}
