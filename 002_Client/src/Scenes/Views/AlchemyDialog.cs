/*
 * Shows a fixed 720x465 crafting window and runs alchemy brews from it. The skin is painted into
 * one cached texture, and invisible hit buttons plus item icons sit on top to take clicks. Clicks
 * and drops change the AlchemySelection, which holds the chosen recipe, the batch and the reserved
 * bag stacks. RefreshControls then moves, shows, enables and sets hints on the buttons from that
 * state. A craft starts a shared AlchemyBrewSequence in one of two modes: live mode sends a
 * numbered request through CraftRequested and waits for ApplyLiveResult, while preview mode
 * confirms at once and only raises PreviewCompleted. Process drives the brew each frame, cancels
 * it when materials or conditions change, and handles its completion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using Client.Controls;
using Client.UserModels;
using Library;
using Library.Network.ServerPackets;
using Shared;
using Shared.Rendering;

#pragma warning disable CA1416
namespace Client.Scenes.Views;

/// <summary>
/// Window painted by the skin, with invisible hit buttons and icons for its clickable parts.
/// </summary>
public sealed class AlchemyDialog : DXWindow
{
    /// <summary>
    /// Recipe rows per page; the first RecipePageSize entries of _icons belong to these rows.
    /// </summary>
    public const int RecipePageSize = 6;
    public static readonly Rectangle FooterPanelBounds = new(180, 378, 524, 51);
    public static readonly Rectangle CloseButtonBounds = new(683, 14, 23, 20);
    /// <summary>
    /// Recipe and batch captured when a brew starts; Process compares them with the live selection
    /// to detect changes mid-brew.
    /// </summary>
    private AlchemyRecipeView? _brewingRecipe;
    private int _brewingQuantity;
    /// <summary>
    /// Id of the live request in flight, or 0 when there is none; CancelLiveBrew and
    /// ApplyLiveResult both treat 0 as "no operation".
    /// </summary>
    private long _liveOperation;
    /// <summary>
    /// Only ever pre-incremented before use, so the first issued id is 1 and never collides with
    /// the 0 sentinel.
    /// </summary>
    private long _operationCounter;
    /// <summary>
    /// _awaitingAcceptance is true from sending a live request until any result arrives;
    /// _liveCompleted marks a success whose animation is still running.
    /// </summary>
    private bool _awaitingAcceptance, _liveCompleted;
    private string? _liveResultMessage;
    /// <summary>
    /// Hit buttons keyed by string id; RefreshControls and DropInventoryAt look them up by these
    /// exact keys.
    /// </summary>
    private readonly Dictionary<string, DXButton> _actions;
    private readonly List<AlchemyIcon> _icons;
    private readonly AlchemyAppearance _appearance;
    /// <summary>
    /// Cached textures: _surface holds the whole painted skin and _effects holds the 380x265
    /// animation area.
    /// </summary>
    private Shared.Rendering.RenderTexture _surface, _effects;
    /// <summary>
    /// _skinState is the hash of the state last painted into _surface, and int.MinValue forces a
    /// repaint; _effectFrame is the last animation frame drawn.
    /// </summary>
    private int _skinState, _effectFrame;
    private AlchemyColour _effectColour;
    /// <summary>
    /// Clock time at which Process next re-reads bag availability, so the throttle is 0.15 seconds.
    /// </summary>
    private double _nextInventoryRefresh;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private long _lastBrewRevision;

    public override WindowType Type => WindowType.None;
    public override bool CustomSize => false;
    public override bool AutomaticVisibility => false;
    public AlchemySelection Selection { get; }
    public IReadOnlyList<AlchemyRecipeView> Recipes { get; private set; } = [];
    public bool LearnedTab { get; private set; }
    public int RecipeOffset { get; private set; }
    public int IngredientOffset { get; private set; }
    /// <summary>Current held stack in the shared inventory view.</summary>
    public Func<int?>? PickedInventorySlot { get; set; }
    public Action? ReleasePickedItem { get; set; }
    public double? AnimationSeconds { get; set; }
    public bool Animate { get; set; }
    public Func<long>? AvailableGold { get; set; }
    public Func<bool>? LiveContextValid { get; set; }
    public Action<long, AlchemyRecipeView, int, IReadOnlyList<AlchemyReservation>>? CraftRequested { get; set; }
    public Action<long>? CraftCancelled { get; set; }
    /// <summary>
    /// Setting a CraftRequested handler is what switches the dialog from preview mode to live mode.
    /// </summary>
    public bool LiveEnabled => CraftRequested != null;
    /// <summary>
    /// Busy while the brew sequence runs or while a live request has no answer yet; most mutating
    /// methods return early when this holds.
    /// </summary>
    public bool IsOperating => Brew.IsBusy || _awaitingAcceptance;
    /// <summary>
    /// A missing LiveContextValid or AvailableGold delegate makes the lifted comparison false, so
    /// CanCraft is false.
    /// </summary>
    public bool CanCraft => LiveEnabled && !IsOperating && LiveContextValid?.Invoke() == true
        && Selection.MaterialsReady && AvailableGold?.Invoke() >= Selection.TotalGold;
    public bool PreviewCraftingEnabled { get; set; }
    /// <summary>
    /// Preview crafting needs no gold or context check, and it is only offered when no live handler
    /// exists.
    /// </summary>
    public bool CanPreviewCraft => !LiveEnabled && PreviewCraftingEnabled && !IsOperating && Selection.MaterialsReady;
    public AlchemyBrewSequence Brew { get; } = new();
    public event EventHandler<AlchemyPreviewResultEventArgs>? PreviewCompleted;
    public string? PreviewNotice { get; private set; }
    /// <summary>
    /// AnimationSeconds overrides the stopwatch when set, so brew timing and effects can be driven
    /// from outside.
    /// </summary>
    private double CurrentSeconds => AnimationSeconds ?? _clock.Elapsed.TotalSeconds;

    public IReadOnlyDictionary<string, DXButton> Actions => this._actions;

    /// <summary>
    /// Filters by the current tab on every read and returns a new array each time; the indices used
    /// for paging refer to this filtered list.
    /// </summary>
    public IReadOnlyList<AlchemyRecipeView> VisibleRecipes =>
        this.Recipes.Where(r => r.Learned == this.LearnedTab).ToArray();

    /// <summary>
    /// The skin paints the whole 720x465 window; the children are the silent hit areas it draws as
    /// buttons and the item icons (six recipe rows, then three ingredient slots). The selection
    /// reserves bag stacks read through <paramref name="inventory"/>.
    /// </summary>
    public AlchemyDialog(Func<int, AlchemyInventoryItem?> inventory, Func<IEnumerable<int>>? inventorySlots = null)
    {
        // The selection wraps the inventory delegates; every placement and availability count
        // below goes through it.
        this.Selection = new AlchemySelection(inventory, inventorySlots);
        this._appearance = new AlchemyAppearance();
        this._actions = new Dictionary<string, DXButton>();
        this._icons = new List<AlchemyIcon>();
        this.HasTitle = false;
        // The window's own close button is hidden; the skin draws one and the "close" hit area at
        // CloseButtonBounds takes its clicks.
        this.CloseButton.Visible = false;
        this.Size = new Size(720, 465);

        this.Action("close", CloseButtonBounds, "Cerrar", this.OnCloseClicked);
        this.Action("basic", new Rectangle(17, 60, 70, 30), "Recetas básicas", this.OnBasicTabClicked);
        this.Action("learned", new Rectangle(91, 60, 70, 30), "Recetas aprendidas", this.OnLearnedTabClicked);
        for (int row = 0; row < RecipePageSize; row++)
        {
            // Copies the loop variable so each lambda keeps its own row; a C# for-loop variable is
            // shared by every iteration's closure.
            int visible = row;
            // The initial 57-pixel stride is replaced by RefreshControls, and rows past the end of
            // the list are hidden, so the index stays in range when clicked.
            this.Action("recipe" + row, new Rectangle(17, 98 + row * 57, 144, 52), "",
                () => this.SelectRecipe(this.VisibleRecipes[this.RecipeOffset + visible].Id));
        }
        this.Action("previous-recipes", new Rectangle(17, 392, 70, 24), "Recetas anteriores", this.OnPreviousRecipesClicked);
        this.Action("next-recipes", new Rectangle(91, 392, 70, 24), "Recetas siguientes", this.OnNextRecipesClicked);

        // Slot 0 uses named handlers: a left click places the held stack and a right click
        // removes; the id "ingredient" has no number, unlike slots 1 and 2.
        this.Action("ingredient", this.IngredientSlotBounds(0), "", this.OnIngredientClicked).MouseClick += this.OnIngredientMouseClick;
        for (int slot = 1; slot < 3; slot++)
        {
            // The other two slots act like the first one on their own ingredient.
            int visible = slot;
            this.Action("ingredient" + slot, this.IngredientSlotBounds(slot), "", () =>
            {
                if (this.PickedInventorySlot?.Invoke() is int picked)
                {
                    // Holding Ctrl places the whole held stack instead of a single item.
                    this.Place(this.IngredientOffset + visible, picked, Control.ModifierKeys.HasFlag(Keys.Control));
                    this.ReleasePickedItem?.Invoke();
                }
            }).MouseClick += (_, e) =>
            {
                // Right click takes items back out of this slot, and Ctrl removes everything
                // placed there; this is blocked while brewing.
                if (!this.IsOperating && e?.Button == MouseButtons.Right)
                {
                    this.Selection.Remove(this.IngredientOffset + visible, Control.ModifierKeys.HasFlag(Keys.Control));
                    this.RefreshControls();
                }
            };
        }
        for (int slot = 0; slot < 3; slot++)
        {
            int visible = slot;
            Rectangle bounds = this.IngredientSlotBounds(slot);
            // The 21-pixel strip at the right of each slot is a separate "add" button that fills
            // the ingredient from the bag; RefreshControls narrows the slot button so the two do
            // not overlap.
            this.Action("add-ingredient" + slot, new Rectangle(bounds.Right - 21, bounds.Y, 21, bounds.Height), "",
                () => this.PlaceAvailable(this.IngredientOffset + visible));
        }
        this.Action("previous-ingredient", new Rectangle(163, 380, 16, 22), "Ingredientes anteriores", this.OnPreviousIngredientClicked);
        this.Action("next-ingredient", new Rectangle(705, 380, 13, 22), "Ingredientes siguientes", this.OnNextIngredientClicked);
        this.Action("minus", new Rectangle(474, 405, 24, 21), "Menos", this.OnMinusClicked);
        this.Action("plus", new Rectangle(542, 405, 24, 21), "Más", this.OnPlusClicked);
        this.Action("craft", new Rectangle(580, 403, 120, 25), "Fabricar", this.OnCraftClicked);

        // Nine icons: indices 0 to 5 are 28x28 recipe icons and 6 to 8 are 18x18 ingredient icons,
        // addressed later as RecipePageSize + slot.
        for (int icon = 0; icon < RecipePageSize + 3; icon++)
        {
            this._icons.Add(new AlchemyIcon { Parent = this, Size = icon < RecipePageSize ? new Size(28, 28) : new Size(18, 18) });
        }

        // Hiding the dialog must cancel any brew and release reservations, so this handler is
        // attached before the first refresh.
        this.VisibleChanged += this.OnDialogVisibleChanged;
        this.AlignCloseButton();
        this.RefreshControls();
    }

    private void OnCloseClicked()
    {
        this.Visible = false;
    }

    private void OnBasicTabClicked()
    {
        this.SelectTab(learned: false);
    }

    private void OnLearnedTabClicked()
    {
        this.SelectTab(learned: true);
    }

    private void OnPreviousRecipesClicked()
    {
        // Steps back one page and stops at 0; for example an offset of 6 becomes 0.
        this.RecipeOffset = Math.Max(0, this.RecipeOffset - RecipePageSize);
        this.RefreshControls();
    }

    private void OnNextRecipesClicked()
    {
        // Clamps to the start of the last page. With 13 visible recipes, (13 - 1) / 6 * 6 = 12, so
        // an offset of 6 moves to 12 and stays there; with no recipes the result is 0.
        this.RecipeOffset = Math.Min(Math.Max(0, val2: this.VisibleRecipes.Count - 1) / RecipePageSize * RecipePageSize, this.RecipeOffset + RecipePageSize);
        this.RefreshControls();
    }

    private void OnIngredientClicked()
    {
        // Does nothing unless an inventory item is currently held.
        int? picked = this.PickedInventorySlot?.Invoke();
        if (!picked.HasValue)
        {
            return;
        }

        this.Place(this.IngredientOffset, picked.Value, Control.ModifierKeys.HasFlag(Keys.Control));
        // The held item is released after the place attempt whether or not it succeeded.
        this.ReleasePickedItem?.Invoke();
    }

    private void OnIngredientMouseClick(object? _, MouseEventArgs? e)
    {
        if (this.IsOperating || e is null || e.Button != MouseButtons.Right)
        {
            return;
        }

        this.Selection.Remove(this.IngredientOffset, Control.ModifierKeys.HasFlag(Keys.Control));
        this.RefreshControls();
    }

    private void OnPreviousIngredientClicked()
    {
        // The ingredient view moves in steps of three, matching the three visible slots.
        this.IngredientOffset = Math.Max(0, this.IngredientOffset - 3);
        this.RefreshControls();
    }

    private void OnNextIngredientClicked()
    {
        // The upper bound is the last ingredient index rather than a page start. With 5
        // ingredients, an offset of 0 becomes 3, which shows ingredients 3 and 4; with no recipe
        // the bound is 0.
        this.IngredientOffset = Math.Min((this.Selection.Recipe?.Ingredients?.Count ?? 1) - 1, this.IngredientOffset + 3);
        this.RefreshControls();
    }

    private void OnMinusClicked()
    {
        // The batch buttons are only enabled within 1 to 99 by RefreshControls; SetBatch receives
        // the raw value.
        this.Selection.SetBatch(this.Selection.Batch - 1);
        this.RefreshControls();
    }

    private void OnPlusClicked()
    {
        this.Selection.SetBatch(this.Selection.Batch + 1);
        this.RefreshControls();
    }

    private void OnCraftClicked()
    {
        if (this.LiveEnabled)
        {
            this.BeginLiveBrew();
        }
        else
        {
            this.BeginPreviewBrew();
        }
    }

    private void OnDialogVisibleChanged(object? _, EventArgs? __)
    {
        // Closing cancels a live request (which notifies CraftCancelled), stops the brew, clears
        // all reservations and drops the held item.
        if (!this.Visible)
        {
            this.CancelLiveBrew();
            this.Brew.Cancel();
            this.PreviewNotice = "";
            this.Selection.Clear();
            this.ReleasePickedItem?.Invoke();
            this.RefreshControls();
            return;
        }

        this.RefreshControls();
        // On show, the window is pulled back inside its parent if it was left partly off-screen.
        this.KeepOnScreen();
    }

    public Rectangle IngredientBounds => IngredientSlotBounds(0);

    /// <summary>
    /// Slots sit 176 pixels apart and are 171 wide, so slot 2 spans x 533 to 704.
    /// </summary>
    public Rectangle IngredientSlotBounds(int visible) =>
        new(181 + visible * 176, 380, 171, 22);

    private DXButton Action(string id, Rectangle area, string hint, Action onClick)
    {
        // Each hit area is an invisible button; its hint is the only text the user sees for it.
        var control = new AlchemyHitButton { Parent = this, Location = area.Location, Size = area.Size, LocalizedHint = hint };
        control.MouseClick += (_, e) =>
        {
            // Only left clicks (or a null args object) trigger the action; right clicks are
            // handled by the extra MouseClick handlers on the ingredient slots.
            if (e is null || e.Button == MouseButtons.Left)
            {
                onClick();
            }
        };
        // Dictionary.Add throws on a duplicate id, so each id must be registered once.
        _actions.Add(id, control);
        return control;
    }

    public void SelectTab(bool learned)
    {
        // Switching tabs is refused during a brew so that the brew's recipe cannot change
        // underneath it.
        if (this.IsOperating)
        {
            return;
        }

        this.Brew.Cancel();
        this.PreviewNotice = "";
        this.LearnedTab = learned;
        this.RecipeOffset = 0;
        this.IngredientOffset = 0;
        // Selects the first recipe of the new tab, or null when the tab is empty.
        this.Selection.Select(this.VisibleRecipes.FirstOrDefault());
        this.ReleasePickedItem?.Invoke();
        this.RefreshControls();
    }

    public void SelectRecipe(string id)
    {
        if (this.IsOperating)
        {
            return;
        }

        // Looks only in the current tab; an id from the other tab is ignored.
        AlchemyRecipeView? recipe = this.VisibleRecipes.FirstOrDefault(r => r.Id == id);
        if (recipe is null)
        {
            return;
        }

        this.Brew.Cancel();
        this.PreviewNotice = "";
        this.Selection.Select(recipe);
        this.IngredientOffset = 0;
        this.ReleasePickedItem?.Invoke();
        this.RefreshControls();
    }

    public bool Place(int ingredient, int inventorySlot, bool wholeStack = false)
    {
        if (this.IsOperating)
        {
            return false;
        }

        // The selection decides whether the stack fits; the refresh then updates counts and hints
        // either way.
        bool placed = this.Selection.Place(ingredient, inventorySlot, wholeStack);
        this.RefreshControls();
        return placed;
    }

    public bool PlaceFromInventory(int slot)
    {
        if (this.IsOperating)
        {
            return false;
        }

        // Places the bag slot's whole stack; the selection chooses the matching ingredient.
        bool placed = this.Selection.PlaceFromInventory(slot, wholeStack: true);
        this.RefreshControls();
        return placed;
    }

    public bool PlaceAvailable(int ingredient)
    {
        if (this.IsOperating)
        {
            return false;
        }

        // Fills the ingredient from whatever the bag holds; the held item is released only if
        // something was placed.
        bool placed = this.Selection.PlaceAvailable(ingredient);
        if (placed)
        {
            this.ReleasePickedItem?.Invoke();
        }

        this.RefreshControls();
        return placed;
    }

    public void RefreshRecipes(IEnumerable<AlchemyRecipeView> recipes)
    {
        if (this.IsOperating)
        {
            return;
        }

        // Keeps the current selection by id if it is still on the visible tab, otherwise falls
        // back to the first visible recipe; both offsets reset to 0.
        string? selected = this.Selection.Recipe?.Id;
        this.Recipes = Array.AsReadOnly(recipes.ToArray());
        AlchemyRecipeView? recipe = this.VisibleRecipes.FirstOrDefault(r => r.Id == selected) ?? this.VisibleRecipes.FirstOrDefault();
        this.Selection.Select(recipe);
        this.IngredientOffset = 0;
        this.RecipeOffset = 0;
        this.RefreshControls();
    }

    public bool BeginLiveBrew()
    {
        // Reconciles the selection with the bag first, so the CanCraft check sees current stacks.
        this.Selection.Reconcile();
        if (!this.IsVisible || !this.CanCraft || !this.Brew.Start(this.CurrentSeconds))
        {
            this.RefreshControls();
            return false;
        }

        // Captures recipe and batch so Process can cancel if either changes while the request is
        // pending.
        this._brewingRecipe = this.Selection.Recipe;
        this._brewingQuantity = this.Selection.Batch;
        // Each request gets a new id; ApplyLiveResult discards results carrying any other id.
        this._liveOperation = ++this._operationCounter;
        this._awaitingAcceptance = true;
        this._liveCompleted = false;
        this.PreviewNotice = "";
        this.ReleasePickedItem?.Invoke();
        // The controls are locked before the request is sent, so a handler that answers
        // synchronously meets a busy dialog.
        this.RefreshControls();
        // CraftRequested is non-null here because CanCraft requires LiveEnabled; the reservations
        // are copied into an array for the handler.
        this.CraftRequested!(this._liveOperation, this._brewingRecipe!, this._brewingQuantity,
            this.Selection.Reservations.ToArray());
        return true;
    }

    private void CancelLiveBrew()
    {
        // The id is read and zeroed before notifying, so a result arriving afterwards for this id
        // no longer matches.
        long operation = this._liveOperation;
        this._liveOperation = 0;
        this._awaitingAcceptance = this._liveCompleted = false;
        if (operation != 0)
        {
            this.CraftCancelled?.Invoke(operation);
        }
    }

    public void ApplyLiveResult(NPCAlchemyResult result)
    {
        // Drops stale or unsolicited results: the id must match the current request, and 0 means
        // none is pending.
        if (result.OperationId != this._liveOperation || this._liveOperation == 0)
        {
            return;
        }

        // Any matching result ends the wait. AlreadyRunning changes nothing else, so the brew and
        // operation id stay as they were.
        this._awaitingAcceptance = false;
        if (result.Status == AlchemyCraftStatus.Success)
        {
            // On success the brew is confirmed and advanced to now; the notice and selection clear
            // are left to Process when the brew completes.
            this._liveCompleted = true;
            this._liveResultMessage = result.Message;
            this.Brew.Confirm(this.Brew.Operation, true);
            this.Brew.Advance(this.CurrentSeconds);
        }
        else if (result.Status != AlchemyCraftStatus.AlreadyRunning)
        {
            // On failure the operation is dropped without calling CraftCancelled, the brew stops,
            // the server message is shown and reservations are released.
            this._liveOperation = 0;
            this.Brew.Cancel();
            this.PreviewNotice = result.Message;
            this.Selection.Clear();
        }

        this.RefreshControls();
    }

    public bool BeginPreviewBrew()
    {
        this.Selection.Reconcile();
        if (!this.IsVisible || !this.CanPreviewCraft || !this.Brew.Start(this.CurrentSeconds))
        {
            this.RefreshControls();
            return false;
        }

        this._brewingRecipe = this.Selection.Recipe;
        this._brewingQuantity = this.Selection.Batch;
        this.PreviewNotice = "";
        // With no server involved, the brew is confirmed immediately and simply runs its animation
        // to completion.
        this.Brew.Confirm(this.Brew.Operation, true);
        this.ReleasePickedItem?.Invoke();
        this.RefreshControls();
        return true;
    }

    public bool DropInventoryAt(Point screenPoint, int inventorySlot, bool wholeStack = false)
    {
        if (!this.IsVisible || this.IsOperating)
        {
            return false;
        }

        for (int visible = 0; visible < 3; visible++)
        {
            // Slot 0's key has no number, and slots 1 and 2 use "ingredient1" and "ingredient2".
            DXButton button = this._actions[visible == 0 ? "ingredient" : "ingredient" + visible];
            // Only shown, enabled slots accept drops, so empty slots beyond the ingredient count
            // are skipped.
            if (button.IsVisible && button.IsEnabled && button.DisplayArea.Contains(screenPoint))
            {
                return this.Place(this.IngredientOffset + visible, inventorySlot, wholeStack);
            }
        }

        return false;
    }

    /// <summary>
    /// Process passes false because it already refreshes availability on its own 0.15-second timer.
    /// </summary>
    private void RefreshControls(bool refreshInventory = true)
    {
        if (refreshInventory)
        {
            this.Selection.RefreshAvailability();
            this._nextInventoryRefresh = this._clock.Elapsed.TotalSeconds + 0.15;
        }

        IReadOnlyList<AlchemyRecipeView> recipes = this.VisibleRecipes;
        // With six or more visible recipes, rows shrink to a 47-pixel stride and 46-pixel height,
        // so row 5 ends at y 379, above the page buttons at 392; at most five rows use the 57
        // stride.
        int recipeStride = recipes.Count > 5 ? 47 : 57;
        for (int row = 0; row < RecipePageSize; row++)
        {
            int recipe = this.RecipeOffset + row;
            bool visible = recipe < recipes.Count;
            this._actions["recipe" + row].Location = new Point(17, 98 + row * recipeStride);
            this._actions["recipe" + row].Size = new Size(144, recipeStride == 47 ? 46 : 52);
            this._icons[row].Location = new Point(23, 108 + row * recipeStride);
            this._actions["recipe" + row].Visible = visible;
            this._icons[row].Visible = visible;
            // An ImageIndex of -1 clears the icon for a hidden row.
            this._icons[row].ImageIndex = visible ? recipes[recipe].Image : -1;
            if (visible)
            {
                this._actions["recipe" + row].LocalizedHint = recipes[recipe].Name;
            }
        }
        this._actions["previous-recipes"].Visible = this._actions["next-recipes"].Visible = recipes.Count > RecipePageSize;
        this._actions["previous-recipes"].Enabled = this.RecipeOffset > 0;
        this._actions["next-recipes"].Enabled = this.RecipeOffset + RecipePageSize < recipes.Count;

        int ingredients = this.Selection.Recipe?.Ingredients?.Count ?? 0;
        // Keeps the offset between 0 and the last ingredient index, for example after switching to
        // a recipe with fewer ingredients.
        this.IngredientOffset = Math.Clamp(this.IngredientOffset, 0, Math.Max(0, val2: ingredients - 1));
        this._actions["previous-ingredient"].Visible = this._actions["next-ingredient"].Visible = ingredients > 3;
        this._actions["previous-ingredient"].Enabled = this.IngredientOffset > 0;
        this._actions["next-ingredient"].Enabled = this.IngredientOffset + 3 < ingredients;
        this._actions["ingredient"].Enabled = ingredients > 0;
        if (ingredients > 0)
        {
            // Slot 0 hint: the later loop overwrites it with the per-slot text that includes the
            // bag count.
            this._actions["ingredient"].LocalizedHint = this.Selection.Recipe!.Ingredients[this.IngredientOffset].Name + ": " +
                this.Selection.Placed(this.IngredientOffset) + " / " + this.Selection.Required(this.IngredientOffset) +
                " · Mochila: clic derecho para completar · Aquí: clic para añadir uno, clic derecho para retirar";
        }

        for (int visible = 0; visible < 3; visible++)
        {
            int ingredient = this.IngredientOffset + visible;
            bool current = ingredient < ingredients;
            Rectangle slot = this.IngredientSlotBounds(visible);
            DXButton remove = this._actions[visible == 0 ? "ingredient" : "ingredient" + visible];
            remove.Visible = current;
            remove.Enabled = current && !this.IsOperating;
            remove.Location = slot.Location;
            // The slot button loses its right 21 pixels, which belong to the matching
            // add-ingredient button.
            remove.Size = new Size(slot.Width - 21, slot.Height);

            DXButton add = this._actions["add-ingredient" + visible];
            add.Visible = current;
            // Add is offered only while the ingredient is short and the bag holds more than is
            // already placed; for example 2 placed of 5 with 3 in the bag allows it.
            add.Enabled = current && !this.IsOperating && this.Selection.Placed(ingredient) < this.Selection.Required(ingredient)
                && this.Selection.Available(ingredient) > this.Selection.Placed(ingredient);

            this._icons[RecipePageSize + visible].Visible = current;
            this._icons[RecipePageSize + visible].Location = new Point(slot.X + 2, slot.Y + 1);
            this._icons[RecipePageSize + visible].ImageIndex = current ? this.Selection.Recipe!.Ingredients[ingredient].Image : -1;
            // The icon is dimmed when none is placed and none is available.
            this._icons[RecipePageSize + visible].Ghost = this.Selection.Placed(ingredient) == 0 && this.Selection.Available(ingredient) == 0;
            if (current)
            {
                remove.LocalizedHint = this.Selection.Recipe!.Ingredients[ingredient].Name + ": "
                    + this.Selection.Placed(ingredient) + " / " + this.Selection.Required(ingredient)
                    + " · En mochila: " + this.Selection.Available(ingredient)
                    + " · Mochila: clic derecho para completar · Aquí: clic derecho para retirar";
                add.LocalizedHint = this.Selection.Recipe!.Ingredients[ingredient].Name
                    + " · En mochila: " + this.Selection.Available(ingredient)
                    + " · Colocados: " + this.Selection.Placed(ingredient) + "/" + this.Selection.Required(ingredient)
                    + " · + añade lo que falta, sin consumir hasta fabricar.";
            }
        }

        this._actions["minus"].Enabled = this.Selection.Recipe != null && this.Selection.Batch > 1;
        this._actions["plus"].Enabled = this.Selection.Recipe != null && this.Selection.Batch < 99;
        this._actions["craft"].Enabled = this.CanCraft || this.CanPreviewCraft;
        foreach (KeyValuePair<string, DXButton> action in this._actions)
        {
            // Tabs and recipe rows are locked during a brew; the StartsWith match also covers
            // "recipe0" to "recipe5".
            if (action.Key == "basic" || action.Key == "learned" || action.Key.StartsWith("recipe"))
            {
                action.Value.Enabled = !this.IsOperating;
            }
        }

        if (this.IsOperating)
        {
            // During a brew every remaining editing control is forced off, overriding the
            // enablement computed above.
            foreach (string id in new[]
            {
                "ingredient", "ingredient1", "ingredient2", "previous-ingredient",
                "next-ingredient", "minus", "plus", "previous-recipes", "next-recipes"
            })
            {
                this._actions[id].Enabled = false;
            }
        }

        // Button layout and states are drawn by the skin, so any refresh forces a repaint of the
        // cached surface.
        this._skinState = int.MinValue;
    }

    private void AlignCloseButton()
    {
        // Also runs from the parent and size overrides, which may fire while _actions is still
        // null during construction; the null-conditional skips them then.
        if (this._actions?.TryGetValue("close", out DXButton? button) == true)
        {
            button.Location = CloseButtonBounds.Location;
            button.Size = CloseButtonBounds.Size;
            this._skinState = int.MinValue;
        }
    }

    public override void OnParentChanged(DXControl oldValue, DXControl newValue)
    {
        base.OnParentChanged(oldValue, newValue);
        this.AlignCloseButton();
    }

    public override void OnSizeChanged(Size oldValue, Size newValue)
    {
        base.OnSizeChanged(oldValue, newValue);
        this.AlignCloseButton();
    }

    public override void OnLanguageChanged()
    {
        base.OnLanguageChanged();
        // Hints and labels painted into the skin may depend on language, so the cached surface is
        // invalidated.
        this._skinState = int.MinValue;
        this.InvalidateParentChildCache();
    }

    private void KeepOnScreen()
    {
        if (Parent == null)
        {
            return;
        }

        // Clamps the position so the window fits inside its parent. For a 1024x768 parent, X is
        // kept between 0 and 304 and Y between 0 and 303; a parent smaller than the window pins it
        // to 0.
        this.Location = new Point(
            Math.Clamp(value: this.Location.X, 0, Math.Max(0, val2: this.Parent!.Size.Width - this.Size.Width)),
            Math.Clamp(value: this.Location.Y, 0, Math.Max(0, val2: this.Parent!.Size.Height - this.Size.Height)));
    }

    public override void Process()
    {
        base.Process();
        if (!this.IsVisible)
        {
            return;
        }

        // The revision is taken before reconciling so the check below catches changes made by
        // Reconcile or by the availability refresh.
        long revision = this.Selection.Revision;
        this.Selection.Reconcile();
        if (this._clock.Elapsed.TotalSeconds >= this._nextInventoryRefresh)
        {
            this.Selection.RefreshAvailability();
            this._nextInventoryRefresh = this._clock.Elapsed.TotalSeconds + 0.15;
        }
        long brewRevision = this.Brew.Revision;
        // A running brew is cancelled when materials fall short, the recipe or batch changed, or
        // in live mode the context becomes invalid or gold drops below the cost. A null
        // LiveContextValid counts as invalid, while a null AvailableGold never triggers it. Once
        // success is recorded, this check is skipped.
        if (this.IsOperating && !this._liveCompleted && (!this.Selection.MaterialsReady || this.Selection.Recipe != this._brewingRecipe || this.Selection.Batch != this._brewingQuantity
            || (this.LiveEnabled && (this.LiveContextValid?.Invoke() != true || AvailableGold?.Invoke() < Selection.TotalGold))))
        {
            this.CancelLiveBrew();
            this.Brew.Cancel();
            this.PreviewNotice = "Elaboración cancelada: han cambiado los materiales o las condiciones.";
        }
        this.Brew.Advance(this.CurrentSeconds);
        // On completion, live mode shows the stored server message and clears the consumed
        // reservations; preview mode announces a simulated result and raises PreviewCompleted.
        if (this.Brew.TakeCompletion())
        {
            if (this.LiveEnabled)
            {
                this._liveOperation = 0;
                this._liveCompleted = false;
                this.PreviewNotice = this._liveResultMessage;
                this.Selection.Clear();
            }
            else
            {
                this.PreviewNotice = $"Recibido: {this._brewingRecipe!.Name} ×{this._brewingQuantity} (simulación).";
                this.PreviewCompleted?.Invoke(this, new(this._brewingRecipe!.Id, this._brewingRecipe.Name, this._brewingQuantity));
            }
        }
        // Gold and context come from delegates without a revision, so a mismatch in the craft
        // button's state also triggers a refresh.
        if (this.Selection.Revision != revision || this.Brew.Revision != brewRevision || this._actions["craft"].Enabled != (this.CanCraft || this.CanPreviewCraft))
        {
            this.RefreshControls(refreshInventory: false);
        }

        this.KeepOnScreen();
    }

    protected override void DrawControl()
    {
        // The hash covers everything the skin shows, including the hovered control and the brew
        // fill in hundredths; any change repaints, otherwise the cached texture is reused.
        int state = HashCode.Combine(this.Selection.Revision, this.LearnedTab, this.IngredientOffset,
            this.RecipeOffset, MouseControl, Size, this.Brew.Revision, (int)(this.Brew.Fill * 100));
        if (!this._surface.IsValid || state != this._skinState)
        {
            if (!this._surface.IsValid)
            {
                this._surface = RenderingPipelineManager.CreateTexture(Size);
            }

            // Using declarations dispose in reverse order: graphics, then the bitmap, then the
            // lock, so the locked memory outlives the bitmap that wraps it.
            using var lock_ = RenderingPipelineManager.LockTexture(this._surface, Shared.Rendering.TextureLockMode.WriteOnly);
            // The bitmap points straight at the locked texture memory with its pitch, so painting
            // writes into the texture with no copy.
            using var bitmap = new Bitmap(Size.Width, Size.Height, lock_.Pitch, PixelFormat.Format32bppPArgb, lock_.DataPointer);
            using var graphics = Graphics.FromImage(bitmap);
            this._appearance.Paint(graphics, this);
            this._skinState = state;
        }

        PresentTexture(this._surface, Parent, DisplayArea, Color.White, this);
    }

    protected override void OnBeforeChildrenDraw()
    {
        base.OnBeforeChildrenDraw();
        // Effects are only drawn when animation is on and a recipe is selected.
        if (!this.Animate || this.Selection.Recipe == null)
        {
            return;
        }

        double seconds = this.CurrentSeconds;
        // Effects run at 20 frames per second, and the frame number wraps every 6000 seconds; for
        // example 12.34 seconds gives frame 246.
        int frame = (int)(seconds * 20) % 120000;
        if (!this._effects.IsValid || frame != this._effectFrame || this._effectColour != this.Selection.Recipe.Colour ||
            this._lastBrewRevision != this.Brew.Revision)
        {
            var size = new Size(380, 265);
            if (!this._effects.IsValid)
            {
                this._effects = RenderingPipelineManager.CreateTexture(size);
            }

            using var lock_ = RenderingPipelineManager.LockTexture(this._effects, Shared.Rendering.TextureLockMode.WriteOnly);
            using var bitmap = new Bitmap(size.Width, size.Height, lock_.Pitch, PixelFormat.Format32bppPArgb, lock_.DataPointer);
            using var graphics = Graphics.FromImage(bitmap);
            graphics.Clear(Color.Transparent);
            // Shifts the origin so PaintAnimation can draw in window coordinates while the texture
            // covers only the window area starting at (195, 60).
            graphics.TranslateTransform(-195, -60);
            this._appearance.PaintAnimation(graphics, this.Selection.Recipe.Colour, seconds, this.Brew);
            this._effectFrame = frame;
            this._effectColour = this.Selection.Recipe.Colour;
            this._lastBrewRevision = this.Brew.Revision;
        }

        // Presented at the same 195, 60 offset as the translation above, and before the children,
        // so the buttons and icons draw over the effects.
        PresentTexture(this._effects, Parent, new Rectangle(this.DisplayArea.X + 195, this.DisplayArea.Y + 60, 380, 265),
            Color.White, this);
    }

    public override void DisposeTexture()
    {
        if (this._surface.IsValid)
        {
            RenderingPipelineManager.ReleaseTexture(this._surface);
        }

        if (this._effects.IsValid)
        {
            RenderingPipelineManager.ReleaseTexture(this._effects);
        }

        // Resets the handles to default so IsValid fails and both textures are recreated and
        // repainted on the next draw.
        this._surface = this._effects = default;
        this._skinState = int.MinValue;
        this._effectFrame = -1;
        base.DisposeTexture();
    }

    public override void Draw()
    {
        if (!this.IsVisible)
        {
            return;
        }

        // Draw order is skin, then effects, then children, then after-draw, so the layers stack
        // from back to front.
        this.OnBeforeDraw();
        this.DrawControl();
        this.OnBeforeChildrenDraw();
        this.DrawChildControls();
        this.OnAfterDraw();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposing also cancels any pending live request, which notifies CraftCancelled, and
            // releases reservations before the appearance is disposed.
            this.CancelLiveBrew();
            this.Selection?.Clear();
            this._appearance?.Dispose();
        }

        base.Dispose(disposing);
    }
}

/// <summary>
/// Invisible, silent, fixed-size button used only as a hit area; its label is hidden and passes
/// input through, and DrawControl draws nothing.
/// </summary>
internal sealed class AlchemyHitButton : DXButton
{
    internal AlchemyHitButton()
    {
        this.FixedSize = true;
        this.UseOffSet = this.Border = this.DrawTexture = this.DrawImage = this.PixelDetect = false;
        this.Sound = default;
        this.Label.Visible = this.Label.IsControl = false;
        this.Label.PassThrough = true;
    }

    protected override void DrawControl()
    {
    }
}
