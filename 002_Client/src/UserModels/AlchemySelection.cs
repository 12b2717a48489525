/*
 * Models an alchemy crafting selection. A validated recipe view lists what each ingredient needs,
 * and AlchemySelection reserves inventory slots against those needs for a batch size. Inventory is
 * read through a slot-lookup callback and an optional slot-listing callback, so each placement,
 * availability refresh and reconciliation re-reads the current items. Reconcile trims or drops
 * reservations that no longer match the inventory or exceed the requirement, and placement calls
 * it first. Each visible change bumps Revision and sets or clears Message, so a view can tell when
 * to redraw.
 */
namespace Client.UserModels;

public sealed record AlchemyIngredient(int ItemId, string Name, int Image, int Amount);
public sealed record AlchemyInventoryItem(int Slot, long InstanceId, int ItemId, long Count, bool Available);
public sealed record AlchemyReservation(int Ingredient, int Slot, long InstanceId, int ItemId, long Count);

public sealed class AlchemyRecipeView
{
    public string Id { get; }
    public string Name { get; }
    public string ShortName { get; }
    public string Effect { get; }
    public string Duration { get; }
    public int Image { get; }
    public int OutputId { get; }
    public AlchemyColour Colour { get; }
    public bool Learned { get; }
    public bool Demonstration { get; }
    public IReadOnlyList<AlchemyIngredient> Ingredients { get; }
    public long? Gold { get; }

    public AlchemyRecipeView(string id, string name, string shortName, string effect,
        string duration, int image, AlchemyColour colour, bool learned,
        bool demonstration, IEnumerable<AlchemyIngredient>? ingredients = null,
        long? gold = null, int outputId = 0)
    {
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Recipe identity is required.");
        // A gold cost, when given, must lie between zero and this upper bound inclusive; a null
        // cost passes.
        if (gold is < 0 or > 93165374109644200L)
            throw new ArgumentOutOfRangeException(nameof(gold));
        AlchemyIngredient[]? values = ingredients?.ToArray();
        // A supplied list must be non-empty, each entry needs a positive ItemId and Amount and a
        // name, and no ItemId may appear twice, so a lookup by ItemId finds at most one
        // ingredient; two entries with ItemId 5 throw.
        if (values is not null && (values.Length == 0 || values.Any(i =>
                i.ItemId <= 0 || i.Amount <= 0 || string.IsNullOrWhiteSpace(i.Name)) ||
                values.Select(i => i.ItemId).Distinct().Count() != values.Length))
            throw new ArgumentException("Requirements must be positive and grouped by item.");

        Id = id; Name = name; ShortName = shortName; Effect = effect; Duration = duration;
        Image = image; Colour = colour; Learned = learned; Demonstration = demonstration;
        OutputId = outputId;
        // Ingredients is null when no list was passed, and AlchemySelection's null checks treat
        // such a recipe as not yet configured.
        Ingredients = values is null ? null! : Array.AsReadOnly(values);
        Gold = gold;
    }
}

public sealed class AlchemySelection
{
    public const int MaximumBatch = 99;
    private readonly Func<int, AlchemyInventoryItem?> _inventory;
    /// <summary>
    /// Without this callback no slots are listed, so RefreshAvailability and PlaceAvailable find
    /// nothing, though Place can still use an explicit slot.
    /// </summary>
    private readonly Func<IEnumerable<int>>? _inventorySlots;
    private readonly List<AlchemyReservation> _selected = new();
    /// <summary>
    /// Indexed in parallel with Recipe.Ingredients and rebuilt by RefreshAvailability.
    /// </summary>
    private long[] _available = Array.Empty<long>();

    public AlchemyRecipeView? Recipe { get; private set; }
    public int Batch { get; private set; } = 1;
    public long Revision { get; private set; }
    public string Message { get; private set; } = "";
    public IReadOnlyList<AlchemyReservation> Reservations => _selected.AsReadOnly();

    public AlchemySelection(Func<int, AlchemyInventoryItem?> inventory,
        Func<IEnumerable<int>>? inventorySlots = null)
    {
        _inventory = inventory ?? throw new ArgumentNullException(nameof(inventory));
        _inventorySlots = inventorySlots;
    }

    public long Available(int ingredient) =>
        ingredient < 0 || ingredient >= _available.Length ? 0 : _available[ingredient];

    /// <summary>
    /// Negative slots are dropped and duplicates removed, and the ascending order makes automatic
    /// placement fill the lowest slots first.
    /// </summary>
    private IEnumerable<int> InventorySlots() =>
        (_inventorySlots?.Invoke() ?? Enumerable.Empty<int>()).Where(slot => slot >= 0)
        .Distinct().OrderBy(slot => slot);

    public bool RefreshAvailability()
    {
        IReadOnlyList<AlchemyIngredient>? ingredients = Recipe?.Ingredients;
        // Totals usable units per ingredient across all listed slots, ignoring any reservations
        // already made.
        var available = new long[ingredients?.Count ?? 0];
        if (available.Length > 0)
            foreach (int slot in InventorySlots())
            {
                var item = _inventory(slot);
                if (item is null || item.Slot != slot || !item.Available || item.Count <= 0)
                    continue;
                for (int i = 0; i < ingredients!.Count; i++)
                    if (ingredients[i].ItemId == item.ItemId)
                        available[i] += Math.Min(item.Count, long.MaxValue - available[i]);
            }

        // Returns false and leaves Revision unchanged when the new totals equal the old ones.
        if (_available.SequenceEqual(available)) return false;
        _available = available;
        Revision++;
        return true;
    }

    /// <summary>
    /// Fills one ingredient from listed slots in ascending order, taking each slot's whole free
    /// remainder via Place until the requirement is met.
    /// </summary>
    public bool PlaceAvailable(int ingredient)
    {
        Reconcile();
        if (Required(ingredient) == 0) return Reject("Receta pendiente de configurar.");
        bool changed = false;
        foreach (int slot in InventorySlots())
        {
            if (Placed(ingredient) >= Required(ingredient)) break;
            var item = _inventory(slot);
            if (item is null || item.Slot != slot || !item.Available || item.Count <= 0 ||
                item.ItemId != Recipe!.Ingredients[ingredient].ItemId) continue;
            // Skips slots whose units are already all reserved, by any ingredient.
            if (item.Count > _selected.Where(r => r.Slot == slot).Sum(r => r.Count))
                changed |= Place(ingredient, slot, true);
        }
        RefreshAvailability();
        if (changed) Message = "";
        return changed;
    }

    /// <summary>
    /// Multiplies in long, so Amount 3 with Batch 4 gives 12; an unconfigured recipe or a bad index
    /// gives 0.
    /// </summary>
    public long Required(int ingredient) =>
        Recipe?.Ingredients is null || ingredient < 0 || ingredient >= Recipe.Ingredients.Count
            ? 0 : (long)Recipe.Ingredients[ingredient].Amount * Batch;

    public long Placed(int ingredient) => _selected.Where(r => r.Ingredient == ingredient).Sum(r => r.Count);
    /// <summary>
    /// checked makes an overflowing gold times batch throw OverflowException.
    /// </summary>
    public long? TotalGold => Recipe?.Gold is { } gold ? checked(gold * Batch) : null;
    /// <summary>
    /// True only when every ingredient's placed count equals its requirement exactly; a recipe with
    /// no ingredients is never ready.
    /// </summary>
    public bool MaterialsReady => Recipe?.Ingredients is { Count: > 0 } ingredients &&
        Enumerable.Range(0, ingredients.Count).All(i => Placed(i) == Required(i));

    /// <summary>
    /// Choosing a recipe, or null, resets the batch to 1 and drops every reservation before
    /// recomputing availability.
    /// </summary>
    public void Select(AlchemyRecipeView? recipe)
    {
        Recipe = recipe;
        Batch = 1;
        _selected.Clear();
        Message = "";
        Revision++;
        RefreshAvailability();
    }

    public void Clear()
    {
        _selected.Clear();
        Message = "";
        Revision++;
    }

    public void SetBatch(int batch)
    {
        // Out-of-range values are clamped, so 0 becomes 1 and 150 becomes 99.
        batch = Math.Clamp(batch, 1, MaximumBatch);
        if (Batch == batch)
            return;

        Batch = batch;
        // Lowering the batch trims reservations to the smaller requirement; raising it leaves them
        // short until more are placed.
        Reconcile();
        Message = "";
        Revision++;
    }

    /// <summary>
    /// Walks backwards from the newest reservation: a single removal takes one unit from the newest
    /// matching entry and stops, while all removes every entry for the ingredient; going backwards
    /// keeps RemoveAt from skipping entries.
    /// </summary>
    public void Remove(int ingredient, bool all = false)
    {
        for (int i = _selected.Count - 1; i >= 0; i--)
        {
            var item = _selected[i];
            if (item.Ingredient != ingredient) continue;
            if (all || item.Count == 1) _selected.RemoveAt(i);
            else _selected[i] = item with { Count = item.Count - 1 };
            if (!all) break;
        }
        Message = "";
        Revision++;
    }

    private bool Reject(string message)
    {
        Message = message;
        Revision++;
        return false;
    }

    public bool PlaceFromInventory(int slot, bool wholeStack = true)
    {
        var item = _inventory(slot);
        if (item is null) return Reject("Ese objeto ya no está disponible.");
        // The first ingredient with the item's ItemId is used; -1 marks no match or no recipe.
        int ingredient = Recipe?.Ingredients?.ToList().FindIndex(i => i.ItemId == item.ItemId) ?? -1;
        return ingredient < 0 ? Reject("Ese material no corresponde a esta receta.") : Place(ingredient, slot, wholeStack);
    }

    public bool Place(int ingredient, int slot, bool wholeStack = false)
    {
        Reconcile();
        if (Recipe?.Ingredients is null || ingredient < 0 || ingredient >= Recipe.Ingredients.Count)
            return Reject("Receta pendiente de configurar.");

        var item = _inventory(slot);
        if (item is null || item.Slot != slot || !item.Available || item.Count <= 0)
            return Reject("Ese objeto ya no está disponible.");
        if (item.ItemId != Recipe.Ingredients[ingredient].ItemId)
            return Reject("Ese material no corresponde a esta receta.");

        // Example: required 10, placed 4, a stack of 8 with 3 units reserved elsewhere gives
        // remaining 6, free 5, amount 5; without wholeStack it becomes 1.
        long remaining = Required(ingredient) - Placed(ingredient);
        long alreadyUsed = _selected.Where(r => r.Slot == slot).Sum(r => r.Count);
        long amount = Math.Min(remaining, Math.Max(0, item.Count - alreadyUsed));
        if (!wholeStack) amount = Math.Min(amount, 1);
        // The message tells apart a requirement already met from a stack with no free units.
        if (amount <= 0)
            return Reject(remaining == 0 ? "Ya has colocado la cantidad necesaria." :
                "No quedan unidades en esa pila.");

        // Merges into an entry for the same ingredient, slot and instance, so a new instance in
        // that slot gets its own entry.
        int selected = _selected.FindIndex(r => r.Ingredient == ingredient && r.Slot == slot &&
            r.InstanceId == item.InstanceId);
        if (selected < 0) _selected.Add(new AlchemyReservation(ingredient, slot, item.InstanceId,
            item.ItemId, amount));
        else _selected[selected] = _selected[selected] with { Count = _selected[selected].Count + amount };
        Message = "";
        Revision++;
        return true;
    }

    /// <summary>
    /// Keeps each reservation at the least of its count, the stack's count and what its ingredient
    /// still needs after earlier entries; with a requirement of 5, entries of 3 and 4 leave 3 and
    /// 2.
    /// </summary>
    public void Reconcile()
    {
        bool changed = false;
        var used = new Dictionary<int, long>();
        // The index advances only when an entry is kept, because RemoveAt shifts later entries
        // down.
        for (int i = 0; i < _selected.Count;)
        {
            var reservation = _selected[i];
            var item = _inventory(reservation.Slot);
            used.TryGetValue(reservation.Ingredient, out long already);
            // A reservation is worth 0 if its item vanished, became unavailable, changed slot,
            // instance or item, or no longer matches its ingredient in the recipe.
            long valid = item is not null && item.Available && item.Slot == reservation.Slot &&
                         item.InstanceId == reservation.InstanceId && item.ItemId == reservation.ItemId &&
                         Recipe?.Ingredients is { } ingredients &&
                         reservation.Ingredient < ingredients.Count &&
                         ingredients[reservation.Ingredient].ItemId == item.ItemId
                ? Math.Min(reservation.Count, Math.Min(Math.Max(0, item.Count),
                    Math.Max(0, Required(reservation.Ingredient) - already)))
                : 0;
            if (valid == 0)
            {
                _selected.RemoveAt(i);
                changed = true;
                continue;
            }
            if (valid != reservation.Count)
            {
                _selected[i] = reservation with { Count = valid };
                changed = true;
            }
            used[reservation.Ingredient] = already + valid;
            i++;
        }
        // Message and Revision change only when some reservation was trimmed or removed.
        if (changed) { Message = "Selección actualizada: ha cambiado la mochila."; Revision++; }
    }
}
