/*
 * A gem-crafting panel where the player picks a recipe from a basic or advanced tab, selects
 * matching inventory items as materials, previews the resolved gem and sends a combine request to
 * the server. Tab, recipe and material clicks change `_recipe` and `_selected`, and then
 * `RefreshView` rebuilds every label and row from those two fields and the current inventory.
 * `RefreshView` also stores an inventory signature, which `Craft` and the throttled `Process` poll
 * compare against to catch inventory changes. `Craft` sets `_pending`, which freezes recipe and
 * material changes until `ProcessResult` arrives with the same operation id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Library;
using Library.SystemModels;

namespace Client.Scenes.Views
{
    public sealed class GemCraftingDialog : DXControl
    {
        /// <summary>
        /// Number of visible recipe and material rows. The scroll bars use them as their visible
        /// size, and a row's list index is the scroll value plus the row number.
        /// </summary>
        private const int RecipeRows = 3, MaterialRows = 3;
        private readonly DXVScrollBar _recipeScroll, _materialScroll;
        private readonly DXLabel _requirements, _selection, _empty, _name, _rarity, _mean, _nextTier;
        private readonly DXLabel _description, _status;
        private readonly DXItemCell _resultIcon;
        private readonly GemWorkshopButton _craft, _clear;
        private readonly GemWorkshopButton[] _recipes = new GemWorkshopButton[RecipeRows];
        private readonly CardDeckRow[] _rows = new CardDeckRow[MaterialRows];
        private readonly DXItemCell[] _icons = new DXItemCell[MaterialRows];
        private readonly DXLabel[] _names = new DXLabel[MaterialRows], _purities = new DXLabel[MaterialRows];
        private readonly GemWorkshopButton[] _pick = new GemWorkshopButton[MaterialRows];
        private readonly GemWorkshopRecipeTab _basicTab, _advancedTab;
        /// <summary>
        /// Keyed by inventory slot. It stores the item index and durability as they were when
        /// picked, so `RefreshView` can drop a pick whose slot now holds a different item or
        /// purity.
        /// </summary>
        private readonly Dictionary<int, (int Index, int Durability)> _selected = new();
        /// <summary>
        /// Eligible inventory entries for the current recipe, rebuilt on every refresh. The
        /// material rows read from it starting at `_materialScroll.Value`.
        /// </summary>
        private List<(int Slot, ClientUserItem Item)> _materials = new();
        /// <summary>
        /// Inventory slot shown by each material row, or -1 for a hidden row. Click handlers read
        /// it at click time, so they act on the right slot after scrolling.
        /// </summary>
        private readonly int[] _rowSlots = new int[MaterialRows];
        private GemRecipe _recipe;
        private ItemInfo _output;
        private IReadOnlyList<GemRecipe> _availableRecipes = Array.Empty<GemRecipe>();
        /// <summary>
        /// `_refreshing` blocks nested `RefreshView` calls, for example from the scroll
        /// `ValueChanged` handlers. `_pending` stays true from sending a combine until the matching
        /// server result arrives.
        /// </summary>
        private bool _refreshing, _pending;
        /// <summary>
        /// Id of the last combine sent. Only a result carrying this id clears `_pending`.
        /// </summary>
        private long _operation;
        /// <summary>
        /// Inventory signature taken at the last refresh. `Craft` and `Process` compare against it.
        /// </summary>
        private string _signature;
        /// <summary>
        /// Earliest time at which `Process` compares signatures again.
        /// </summary>
        private DateTime _nextRefresh;

        public bool AdvancedRecipes { get; private set; }
        public bool IsOperating => _pending;

        /// <summary>
        /// `_craft` is assigned near the end, so any `RefreshView` triggered while controls are
        /// still being built returns early. The closing `RefreshRecipes` call does the first full
        /// fill.
        /// </summary>
        public GemCraftingDialog()
        {
            Size = GemWorkshopDialog.WindowSize;
            Movable = false;
            Sort = false;
            PassThrough = true;
            DrawTexture = false;

            _basicTab = new GemWorkshopRecipeTab(new Rectangle(24, 314, 64, 28), "Básicas") 
            { 
                Parent = this, 
                LocalizedHint = "Recetas disponibles para todos" 
            };
            _advancedTab = new GemWorkshopRecipeTab(new Rectangle(91, 314, 77, 28), "Avanzadas") 
            { 
                Parent = this, 
                LocalizedHint = "Recetas aprendidas mediante pergamino" 
            };
            _basicTab.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) SelectRecipeTab(false); };
            _advancedTab.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) SelectRecipeTab(true); };

            Label("TUS MATERIALES", new Rectangle(570, 64, 197, 23), 11, GemCraftingSkin.Ink);
            Label("RESULTADO", new Rectangle(575, 235, 193, 23), 11, GemCraftingSkin.Ink);
            Label("RECETA Y PUREZA", new Rectangle(276, 325, 262, 23), 11, GemCraftingSkin.Ink);
            _recipeScroll = Scroll(new Rectangle(241, 346, 14, 126), RecipeRows);
            _materialScroll = Scroll(new Rectangle(763, 96, 13, 123), MaterialRows);
            // Scrolling only redraws, because the row-to-index mapping is recomputed inside
            // `RefreshView`.
            _recipeScroll.ValueChanged += (s, e) => RefreshView();
            _materialScroll.ValueChanged += (s, e) => RefreshView();

            for (var i = 0; i < RecipeRows; i++)
            {
                // Copy of the loop variable, so each lambda captures its own row number.
                var row = i;
                // The recipe index is worked out at click time: with the scroll at 2, row 1 picks
                // recipe 3.
                _recipes[i] = Button("", new Rectangle(24, 345 + i * 43, 213, 39), () => ChooseRecipe(_recipeScroll.Value + row), 10);
                _recipes[i].MouseWheel += (s, e) => Wheel(_recipeScroll, e);
            }

            _requirements = Label("", new Rectangle(279, 351, 254, 54), 11, GemCraftingSkin.Ink, true);
            _selection = Label("", new Rectangle(279, 408, 176, 24), 10, GemCraftingSkin.Gold);
            _clear = Button("Vaciar", new Rectangle(463, 407, 70, 26), () =>
            {
                // Clearing is ignored while a combine awaits the server's answer.
                if (_pending) return;
                _selected.Clear();
                _status.LocalizedText = string.Empty;
                RefreshView();
            }, 10);

            for (var i = 0; i < MaterialRows; i++)
            {
                var row = i;
                _rows[i] = new CardDeckRow(new Rectangle(570, 96 + i * 42, 190, 40)) { Parent = this };
                _rows[i].MouseWheel += (s, e) => Wheel(_materialScroll, e);
                // The row, its icon and its pick button all toggle the slot in `_rowSlots`. A
                // hidden row holds -1, which `Toggle` rejects.
                _rows[i].MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) Toggle(_rowSlots[row]); };
                _icons[i] = Icon(_rows[i], new Point(0, 0));
                _icons[i].MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) Toggle(_rowSlots[row]); };
                _icons[i].MouseWheel += (s, e) => Wheel(_materialScroll, e);
                _names[i] = Label("", new Rectangle(36, 0, 125, 19), 9, GemCraftingSkin.Ink, parent: _rows[i]);
                _purities[i] = Label("", new Rectangle(36, 19, 125, 19), 9, GemCraftingSkin.Muted, parent: _rows[i]);
                _pick[i] = Button("+", new Rectangle(164, 7, 24, 27), () => Toggle(_rowSlots[row]), 13, _rows[i]);
                _pick[i].MouseWheel += (s, e) => Wheel(_materialScroll, e);
            }
            _empty = Label("No tienes materiales para esta receta.\n\nConsíguelos minando y vuelve al taller.", new Rectangle(578, 99, 181, 117), 10, GemCraftingSkin.Muted, true);

            _resultIcon = Icon(this, new Point(646, 288));
            _name = Label("", new Rectangle(575, 341, 188, 28), 10, GemCraftingSkin.Ink, true);
            _name.DrawFormat |= TextFormatFlags.HorizontalCenter;
            _rarity = Label("", new Rectangle(575, 370, 188, 23), 12, GemCraftingSkin.Gold);
            _rarity.DrawFormat |= TextFormatFlags.HorizontalCenter;
            Label("Pureza media:", new Rectangle(574, 395, 100, 23), 9, GemCraftingSkin.Muted);
            _mean = Label("—", new Rectangle(675, 392, 79, 28), 15, GemCraftingSkin.Ink);
            _nextTier = Label("", new Rectangle(575, 421, 188, 24), 9, GemCraftingSkin.Gold);
            _nextTier.DrawFormat |= TextFormatFlags.HorizontalCenter;
            // Starts the hint empty, since no rarity is known yet.
            SetNextTier(null);
            _description = Label("", new Rectangle(279, 440, 254, 38), 10, GemCraftingSkin.Muted, true);
            _craft = Button("Tallar gema", new Rectangle(574, 450, 192, 36), Craft, 13);

            var statusPanel = new DXControl
            {
                Parent = this,
                Location = new Point(185, 275),
                Size = new Size(353, 37),
                BackColour = Color.FromArgb(225, 15, 13, 10), DrawTexture = true, Border = true,
                BorderColour = Color.FromArgb(111, 87, 45), IsControl = false
            };
            _status = Label("Selecciona materiales con +. Solo se gastan al tallar.",
                new Rectangle(8, 3, 337, 31), 9, GemCraftingSkin.Ink, true, statusPanel);
            // Builds the recipe list and runs the first real refresh, now that `_craft` exists.
            RefreshRecipes();
        }

        /// <summary>
        /// Display-only label that lets clicks pass through. `wrap` chooses word-breaking, or a
        /// single line cut off with an ellipsis.
        /// </summary>
        private DXLabel Label(string text, Rectangle r, float size, Color color, bool wrap = false, DXControl parent = null) => new()
        {
            Parent = parent ?? this, Location = r.Location, AutoSize = false, Size = r.Size, LocalizedText = text,
            Font = new Font("Georgia", CEnvir.FontSize(size)), ForeColour = color, Outline = false, IsControl = false,
            PassThrough = true,
            DrawFormat = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | (wrap ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis)
        };

        /// <summary>
        /// Builds a workshop button that runs `click` only for the left mouse button.
        /// </summary>
        private GemWorkshopButton Button(string text, Rectangle r, Action click, float size, DXControl parent = null)
        {
            var button = new GemWorkshopButton(r) { Parent = parent ?? this, Label = { LocalizedText = text, Font = new Font("Georgia", CEnvir.FontSize(size)), Outline = false } };
            button.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) click(); };
            return button;
        }

        /// <summary>
        /// Wraps a one-cell, read-only, non-linking item grid so it can draw a single item, and
        /// returns that cell.
        /// </summary>
        private DXItemCell Icon(DXControl parent, Point point)
        {
            var grid = new DXItemGrid { Parent = parent, Location = point, GridSize = new Size(1, 1), GridType = GridType.None, ItemGrid = new ClientUserItem[1], ReadOnly = true, AllowLink = false, Border = false, BackColour = Color.Empty };
            var icon = grid.Grid[0]; icon.ShowCountLabel = false; icon.FixedBorder = false; return icon;
        }

        /// <summary>
        /// Scroll bar that moves one step per change, with its visible size equal to the row count.
        /// </summary>
        private DXVScrollBar Scroll(Rectangle r, int visible) => new() { Parent = this, Location = r.Location, Size = r.Size, VisibleSize = visible, Change = 1 };
        /// <summary>
        /// Wheel down (negative delta) moves one row forward and wheel up moves one back, whatever
        /// the delta's size.
        /// </summary>
        private static void Wheel(DXVScrollBar scroll, MouseEventArgs e) { if (e.Delta != 0) scroll.Value += e.Delta < 0 ? 1 : -1; }

        /// <summary>
        /// Stores a text delegate instead of a fixed string. A null rarity gives empty text.
        /// </summary>
        private void SetNextTier(Rarity? rarity) =>
            _nextTier.LanguageText = () => rarity is { } grade
                ? GemWorkshopPreview.NextTierHint(grade) : string.Empty;

        /// <summary>
        /// Truncates instead of rounding: 45.9 shows as "45".
        /// </summary>
        private static string FormatPurity(decimal purity) => Math.Truncate(purity).ToString("0");

        /// <summary>
        /// Uses the result's own description when it is an insert gem with non-blank text.
        /// Otherwise it falls back to the recipe's description, and to empty text when both are
        /// missing.
        /// </summary>
        private string EffectDescription(ItemInfo result) =>
            (SocketRules.IsInsertGem(result) && !string.IsNullOrWhiteSpace(result.Description)
                ? result.Description : _recipe?.Description) ?? string.Empty;

        /// <summary>
        /// Maps shape code 0, 1 or 2 to a target label and colour. Any other code is shown as
        /// special use.
        /// </summary>
        private static (string Text, Color Colour) RecipeTarget(GemRecipe recipe) => recipe.Shape switch
        {
            0 => ("Arma y armadura", GemCraftingSkin.Gold),
            1 => ("Arma", Color.FromArgb(167, 201, 221)),
            2 => ("Armadura", Color.FromArgb(167, 207, 175)),
            _ => ("Uso especial", GemCraftingSkin.Muted)
        };

        /// <summary>
        /// Rarities not listed here, including the lowest, use the default ink colour.
        /// </summary>
        private static Color RarityColour(Rarity rarity) => rarity switch
        {
            Rarity.Uncommon => Color.PaleGreen,
            Rarity.Epic => Color.CornflowerBlue,
            Rarity.Rare => Color.MediumPurple,
            Rarity.Legendary => Color.Gold,
            Rarity.Mythical => Color.OrangeRed,
            _ => GemCraftingSkin.Ink
        };

        /// <summary>
        /// Falls back to an empty array when no game scene exists, so callers index and count
        /// without null checks.
        /// </summary>
        private ClientUserItem[] Inventory => GameScene.Game?.Inventory ?? Array.Empty<ClientUserItem>();
        /// <summary>
        /// A null item is passed on as null info with durability 0.
        /// </summary>
        private static int MaterialPurity(ClientUserItem item) => GemCraftingRules.MaterialPurity(item?.Info, item?.CurrentDurability ?? 0);

        /// <summary>
        /// An item qualifies only if the socket dialog accepts it, its purity is valid and it
        /// matches an ingredient of the current recipe. With no recipe chosen, nothing qualifies.
        /// </summary>
        private bool Eligible(ClientUserItem item) =>
            NPCSocketDialog.IsEligibleInput(item) &&
            GemCraftingRules.ValidPurity(MaterialPurity(item)) &&
            (_recipe?.Ingredients.Any(i => GemCraftingRules.IsMaterial(item.Info, i)) ?? false);

        /// <summary>
        /// Writes one field per slot, with empty fields for empty slots, so positions are kept. A
        /// change in item, count, durability, flags or expiry in any slot changes the string.
        /// </summary>
        private string Signature() => string.Join("|", Inventory.Select((item, slot) =>
            item?.Info is { } info
                ? $"{slot}:{item.Index}:{info.Index}:{item.Count}:{item.CurrentDurability}:{item.Flags}:{item.ExpireTime}"
                : string.Empty));

        /// <summary>
        /// While a combine is pending, the selection and status are left untouched, so reopening
        /// during the wait loses nothing.
        /// </summary>
        public void Open()
        {
            Visible = true;
            if (!_pending)
            {
                _selected.Clear();
                _status.LocalizedText = "Selecciona materiales con +. Solo se gastan al tallar.";
            }
            RefreshRecipes();
        }

        /// <summary>
        /// `learnedId` names a recipe just learned. If it is known, the tab switches to match it
        /// and that recipe is selected. The tab switch is skipped while a combine is pending.
        /// </summary>
        public void RefreshRecipes(string learnedId = null)
        {
            var all = GemCraftingRules.Recipes;
            if (!_pending && learnedId != null)
            {
                var learned = all.FirstOrDefault(r => r.Id == learnedId && GemCraftingRules.IsKnown(r, GameScene.Game?.LearnedGemRecipes));
                if (learned != null) AdvancedRecipes = !learned.IsBasic;
            }
            // Keeps known recipes of the current tab. The "vibration-stone" recipe sorts first,
            // then shape 1, shape 2 and the rest; ties keep their order from
            // `GemCraftingRules.Recipes`.
            _availableRecipes = all
                .Where(r => r.IsBasic != AdvancedRecipes && GemCraftingRules.IsKnown(r, GameScene.Game?.LearnedGemRecipes))
                .OrderBy(r => r.Id == "vibration-stone" ? 0 : r.Shape == 1 ? 1 : r.Shape == 2 ? 2 : 3).ToArray();
            // While pending, the list is refreshed but the current recipe and selection stay
            // fixed.
            if (!_pending)
            {
                var oldId = _recipe?.Id;
                // Chooses the learned id first, then the previous recipe, then the first available
                // recipe. The last case covers a tab switch, where the old id is absent.
                _recipe = _availableRecipes.FirstOrDefault(r => r.Id == (learnedId ?? oldId)) ?? _availableRecipes.FirstOrDefault();
                // A different recipe makes the old picks meaningless, so they are dropped and the
                // material list goes back to the top.
                if (oldId != _recipe?.Id)
                {
                    _selected.Clear();
                    _materialScroll.Value = 0;
                    _status.LocalizedText = string.Empty;
                }
                if (learnedId != null && _recipe != null)
                {
                    // The max is set here because `RefreshView`, which usually sets it, runs only
                    // afterwards. The offset puts the recipe in the bottom visible row: index 5
                    // gives 5 - 3 + 1 = 3, showing 3 to 5, and index 1 gives max(0, -1) = 0.
                    _recipeScroll.MaxValue = _availableRecipes.Count;
                    _recipeScroll.Value = Math.Max(0, Array.FindIndex(_availableRecipes.ToArray(), r => r.Id == _recipe.Id) - RecipeRows + 1);
                }
            }
            RefreshView();
        }

        public void SelectRecipeTab(bool advanced)
        {
            // Does nothing while pending or when that tab is already active.
            if (_pending || AdvancedRecipes == advanced) return;
            AdvancedRecipes = advanced;
            _selected.Clear();
            _recipeScroll.Value = _materialScroll.Value = 0;
            _status.LocalizedText = string.Empty;
            RefreshRecipes();
        }

        /// <summary>
        /// `index` points straight into `_availableRecipes`. Clicks on positions past the end are
        /// ignored.
        /// </summary>
        private void ChooseRecipe(int index)
        {
            if (_pending || index < 0 || index >= _availableRecipes.Count) return;
            _recipe = _availableRecipes[index];
            _selected.Clear();
            _materialScroll.Value = 0;
            _status.LocalizedText = string.Empty;
            RefreshView();
        }

        /// <summary>
        /// Entry point for picks made outside this panel, honoured only while it is shown.
        /// </summary>
        public void SelectFromInventory(int slot) { if (IsVisible) Toggle(slot); }

        private void Toggle(int slot)
        {
            // Rejects the pick while pending, unless `Observer` is exactly false (so a null game
            // also rejects), and for out-of-range slots, including -1 from hidden rows.
            if (_pending || GameScene.Game?.Observer != false || slot < 0 || slot >= Inventory.Length) return;
            // Clicking a slot that is already picked unpicks it.
            if (_selected.Remove(slot)) { RefreshView(); return; }
            var item = Inventory[slot];
            if (!Eligible(item)) return;
            var ingredient = _recipe.Ingredients.Single(i => GemCraftingRules.IsMaterial(item.Info, i));
            // Counts picked slots holding the same ingredient. If an ingredient needs 2 and 2 are
            // picked, a third is refused with a message.
            var count = _selected.Keys.Count(s => s < Inventory.Length && GemCraftingRules.IsMaterial(Inventory[s]?.Info, ingredient));
            if (count >= ingredient.Count) { _status.LocalizedText = $"Ya has elegido {ingredient.Count} × {ingredient.Name}. Quita uno para cambiar su pureza."; return; }
            // Records the item index and purity now, for the staleness check in `RefreshView`.
            _selected[slot] = (item.Index, item.CurrentDurability); _status.LocalizedText = string.Empty; RefreshView();
        }

        /// <summary>
        /// Rebuilds every visible element from `_recipe`, `_selected` and the current inventory.
        /// </summary>
        private void RefreshView()
        {
            // `_craft` is null until the constructor finishes.
            if (_refreshing || _craft == null) return;
            _refreshing = true;
            try
            {
                _basicTab.Active = !AdvancedRecipes;
                _advancedTab.Active = AdvancedRecipes;
                _basicTab.Enabled = _advancedTab.Enabled = !_pending;
                // With no recipe in this tab, lists and actions are hidden or disabled. The
                // signature is still stored, so `Process` does not keep refreshing.
                if (_recipe == null)
                {
                    foreach (var row in _rows) row.Visible = false;
                    foreach (var button in _recipes) button.Visible = false;
                    _recipeScroll.Visible = _materialScroll.Visible = false;
                    _empty.Visible = true;
                    _empty.LocalizedText = AdvancedRecipes
                        ? "Todavía no conoces recetas avanzadas.\n\nAprende un pergamino desde la mochila."
                        : "No hay recetas básicas disponibles.";
                    _requirements.LocalizedText = _selection.LocalizedText = _description.LocalizedText = string.Empty;
                    _name.LocalizedText = AdvancedRecipes ? "Sin recetas avanzadas" : "Sin recetas básicas";
                    _rarity.LocalizedText = string.Empty;
                    SetNextTier(null);
                    _mean.LocalizedText = "—";
                    _output = null; _resultIcon.Item = null;
                    _clear.Enabled = _craft.Enabled = false;
                    _status.LocalizedText = AdvancedRecipes
                        ? "Aprende un pergamino para añadir recetas a Avanzadas." : "Las recetas básicas aparecerán en esta pestaña.";
                    _signature = Signature();
                    return;
                }
                _empty.LocalizedText = "No tienes materiales para esta receta.\n\nConsigue los ingredientes indicados y vuelve al taller.";
                var inventory = Inventory;
                // Iterates over a copy so entries can be removed. A pick is dropped when its slot
                // is out of range, no longer eligible, or holds another item or purity than when
                // picked.
                foreach (var chosen in _selected.ToArray())
                    if (chosen.Key >= inventory.Length || !Eligible(inventory[chosen.Key]) ||
                        inventory[chosen.Key].Index != chosen.Value.Index || inventory[chosen.Key].CurrentDurability != chosen.Value.Durability)
                    {
                        _selected.Remove(chosen.Key);
                        // The pending "waiting" status is not overwritten.
                        if (!_pending) _status.LocalizedText = "Un material ha cambiado. Revisa la selección antes de tallar.";
                    }
                // Taken after pruning, so `Craft` compares against the inventory this preview was
                // built from.
                _signature = Signature();
                // Sorting by name and then purity groups copies of a material in rising purity.
                // The item index breaks remaining ties.
                _materials = inventory.Select((item, slot) => (Slot: slot, Item: item)).Where(x => Eligible(x.Item)).OrderBy(x => x.Item.Info.ItemName)
                    .ThenBy(x => MaterialPurity(x.Item)).ThenBy(x => x.Item.Index).ToList();
                _recipeScroll.MaxValue = _availableRecipes.Count;
                // Scroll bars appear only when a list is longer than its visible rows.
                _recipeScroll.Visible = _availableRecipes.Count > RecipeRows;
                _materialScroll.MaxValue = _materials.Count;
                _materialScroll.Visible = _materials.Count > MaterialRows;
                for (var i = 0; i < RecipeRows; i++)
                {
                    var index = _recipeScroll.Value + i;
                    var button = _recipes[i];
                    // Buttons past the end of the list are hidden.
                    button.Visible = index < _availableRecipes.Count;
                    if (!button.Visible) continue;
                    var recipe = _availableRecipes[index];
                    button.Label.LiteralText = recipe.Name;
                    button.Active = recipe.Id == _recipe.Id;
                    button.Enabled = !_pending;
                    var target = RecipeTarget(recipe);
                    button.Subtitle = target.Text;
                    button.SubtitleColour = target.Colour;
                }
                // One line per ingredient in the form "name   picked / needed".
                _requirements.LiteralText = string.Join("\n", _recipe.Ingredients.Select(ingredient =>
                    $"{ingredient.Name}   {_selected.Keys.Count(s => GemCraftingRules.IsMaterial(inventory[s].Info, ingredient))} / {ingredient.Count}"));
                // Shows a count until the picks equal `Units`, then the purities in slot order.
                // With `Units` 3 and 2 picks it reads "2 / 3"; a purity of 45678 becomes 45.678
                // and then "45".
                _selection.LocalizedText = _selected.Count != _recipe.Units
                    ? $"Elegidos: {_selected.Count} / {_recipe.Units}"
                    : "Purezas: " + string.Join(", ", _selected.Keys.OrderBy(s => s).Select(s => FormatPurity(MaterialPurity(inventory[s]) / 1000m)));
                _empty.Visible = _materials.Count == 0;
                for (var i = 0; i < MaterialRows; i++)
                {
                    // Sets -1 before the visibility check, so a hidden row maps to no slot.
                    var index = _materialScroll.Value + i; _rows[i].Visible = index < _materials.Count; _rowSlots[i] = -1;
                    if (!_rows[i].Visible) continue;
                    var entry = _materials[index]; var chosen = _selected.ContainsKey(entry.Slot); _rowSlots[i] = entry.Slot; _rows[i].Selected = chosen;
                    // Built with count 1, so the cell shows one item.
                    _icons[i].Item = new ClientUserItem(entry.Item, 1);
                    _names[i].LiteralText = entry.Item.Info.ItemName;
                    // `DarkStone` items are labelled with an equivalent purity.
                    _purities[i].LocalizedText = (entry.Item.Info.ItemType == ItemType.DarkStone ? "Pureza equiv. " : "Pureza ")
                        + FormatPurity(MaterialPurity(entry.Item) / 1000m) + (chosen ? " ✓" : "");
                    _purities[i].ForeColour = chosen ? Color.FromArgb(161, 212, 177) : GemCraftingSkin.Muted;
                    _pick[i].Label.LocalizedText = chosen ? "−" : "+";
                    _pick[i].Active = chosen;
                    var required = _recipe.Ingredients.Single(x => GemCraftingRules.IsMaterial(entry.Item.Info, x));
                    var countForMaterial = _selected.Keys.Count(s => GemCraftingRules.IsMaterial(inventory[s].Info, required));
                    // Enabled to unpick, or to pick while this ingredient's quota is not yet
                    // filled. Unpicked rows whose ingredient is full are marked as missing.
                    _pick[i].Enabled = !_pending && (chosen || countForMaterial < required.Count);
                    _rows[i].Missing = !chosen && countForMaterial >= required.Count;
                }

                // Slot order is used here and in `Craft`, so the preview and the request list the
                // materials in the same order.
                var selectedItems = _selected.Keys.OrderBy(s => s).Select(s => inventory[s]).ToArray();
                // A null result is treated as not yet craftable: the panel shows a prompt and the
                // craft button stays off.
                _output = GemCraftingRules.Resolve(_recipe, selectedItems.Select(i => i.Info).ToArray(), selectedItems.Select(i => i.CurrentDurability).ToArray(), Globals.ItemInfoList.Binding);
                _resultIcon.Item = _output == null ? null : new ClientUserItem(_output, 1);
                _name.LiteralText = _output?.ItemName ?? _recipe.Name;
                _rarity.LocalizedText = _output?.Rarity.ToString() ?? "Elige los materiales";
                _rarity.ForeColour = _output == null ? GemCraftingSkin.Muted : RarityColour(_output.Rarity);
                _mean.LocalizedText = _output == null
                    ? "—"
                    : FormatPurity(GemCraftingRules.MeanPurity(selectedItems.Select(i => i.Info).ToArray(), selectedItems.Select(i => i.CurrentDurability).ToArray()));
                _description.LocalizedText = EffectDescription(_output);
                SetNextTier(_output?.Rarity);
                // Crafting needs a resolved result, no pending operation and `Observer` exactly
                // false.
                _craft.Enabled = !_pending && _output != null && GameScene.Game?.Observer == false;
                _craft.Label.LocalizedText = _pending ? "Tallando…" : "Tallar gema";
                _clear.Enabled = !_pending && _selected.Count > 0;
                // Fills in the status only when it is empty, so messages set earlier in this
                // refresh or by callers remain.
                if (string.IsNullOrEmpty(_status.Text)) _status.LocalizedText = _output == null
                    ? "Selecciona materiales con +. Solo se gastan al tallar."
                    : $"Al tallar se consumen {_recipe.Units} unidades y recibes 1 gema. Resultado garantizado.";
            }
            finally { _refreshing = false; }
        }

        /// <summary>
        /// Sends a combine only for the inventory state that the player last saw previewed.
        /// </summary>
        private void Craft()
        {
            if (_pending || GameScene.Game?.Observer != false) return;
            // If the inventory changed since the preview, the panel refreshes and asks for another
            // click. That refresh stores the new signature, so the next click goes through.
            if (Signature() != _signature) { RefreshView(); _status.LocalizedText = "La mochila ha cambiado. Revisa el resultado y vuelve a confirmar."; return; }
            // Refreshes again so `_output` matches the current, pruned selection.
            RefreshView();
            if (_output == null) return;
            // Takes slots in ascending order, the same order as the preview. It claims a new
            // operation id and marks the request pending before sending.
            var slots = _selected.Keys.OrderBy(s => s).ToArray(); var inventory = Inventory; _operation = SocketOperationSequence.Next(); _pending = true;
            // Each material is one unit from an inventory slot. The expected result index, item
            // indexes and purities send along exactly what the preview was built from.
            var packet = new Library.Network.ClientPackets.NPCSocketCombine { OperationId = _operation, CraftRecipeId = _recipe.Id, ExpectedResultInfoIndex = _output.Index, Materials = slots.Select(s => new CellLinkInfo { GridType = GridType.Inventory, Slot = s, Count = 1 }).ToList(), MaterialIndexes = slots.Select(s => inventory[s].Index).ToList(), MaterialPurities = slots.Select(s => inventory[s].CurrentDurability).ToList() };
            // Refreshing after setting `_pending` disables the controls and shows the crafting
            // label.
            _status.LocalizedText = "Esperando la confirmación del servidor…"; RefreshView();
            CEnvir.Enqueue(packet);
        }

        /// <summary>
        /// On acceptance, writes the server's slot changes into the inventory grid and clears the
        /// picks. Only a result with the current operation id ends the wait.
        /// </summary>
        public void ProcessResult(Library.Network.ServerPackets.NPCSocketCombine result)
        {
            if (result.Accepted)
            {
                // Cleared slots are emptied before returned items are placed, so a slot that is
                // both cleared and refilled ends up holding the new item.
                foreach (var slot in result.ClearedSlots ?? new List<int>()) if (slot >= 0 && slot < Inventory.Length) GameScene.Game.InventoryBox.Grid.Grid[slot].Item = null;
                foreach (var item in result.Items ?? new List<ClientUserItem>()) if (item.Slot >= 0 && item.Slot < Inventory.Length) GameScene.Game.InventoryBox.Grid.Grid[item.Slot].Item = item;
                _selected.Clear();
            }
            // A result for an older operation leaves the current wait in place.
            if (result.OperationId == _operation) _pending = false;
            // The message is set after the refresh so it is the status that remains shown.
            RefreshView(); _status.LocalizedText = result.Message ?? string.Empty;
            // The returned item in `ResultSlot` replaces the preview with the gem actually made.
            var resultItem = result.Accepted ? result.Items?.FirstOrDefault(item => item.Slot == result.ResultSlot) : null;
            if (resultItem?.Info != null)
            {
                _resultIcon.Item = new ClientUserItem(resultItem, 1);
                _name.LocalizedText = resultItem.Info.ItemName;
                _rarity.LocalizedText = resultItem.Info.Rarity.ToString();
                // A check mark replaces the mean purity once the gem is made.
                _mean.LocalizedText = "✓";
                _rarity.ForeColour = RarityColour(resultItem.Info.Rarity);
                _description.LocalizedText = EffectDescription(resultItem.Info);
                SetNextTier(resultItem.Info.Rarity);
            }
            // When the panel is hidden, the message goes to system chat so it is still seen.
            if (!IsVisible && !string.IsNullOrEmpty(result.Message)) GameScene.Game.ReceiveChat(result.Message, MessageType.System);
        }

        /// <summary>
        /// Polls at most every 150 ms while visible and refreshes when the inventory signature has
        /// changed, catching changes made outside this panel.
        /// </summary>
        public override void Process()
        {
            base.Process();
            if (!IsVisible || CEnvir.Now < _nextRefresh) return;
            _nextRefresh = CEnvir.Now + TimeSpan.FromMilliseconds(150);
            if (Signature() != _signature) RefreshView();
        }
    }
}
