/*
 * Turns loaded gem recipe definitions into validated GemRecipe records, decides which items count
 * as materials for an ingredient, and maps a set of materials with their purities to one socket
 * gem output. Recipes calls ReadCatalog each time it is read, so Find, FindByScroll and
 * ResolveVibrationStone check the definitions again on every call. Resolve checks the material
 * counts, turns each material into a raw purity through MaterialPurity, takes a rarity from those
 * purities, and then uses Result to pick the single matching output.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Library;

public static class GemCraftingRules
{
    public const string BlackIron = "Black Iron Ore";
    public const string Garnet = "Garnet";
    public const string VibrationStone = "Vibration Stone";
    /// <summary>
    /// ResolveVibrationStone looks up this id, so it resolves nothing unless a definition with this
    /// id passes ReadCatalog.
    /// </summary>
    public const string VibrationRecipeId = "vibration-stone";
    /// <summary>Recipes read from the loaded recipe definitions.</summary>
    public static IReadOnlyList<GemRecipe> Recipes => ReadCatalog(Globals.GemRecipeInfoList?.Binding);

    /// <summary>
    /// Definitions that fail any check are skipped, not reported. Uniqueness of ids and scrolls is
    /// counted over the whole array, disabled entries included.
    /// </summary>
    public static IReadOnlyList<GemRecipe> ReadCatalog(IEnumerable<SystemModels.GemRecipeInfo>? definitions)
    {
        // A null source becomes an empty array, so the result is an empty list.
        SystemModels.GemRecipeInfo[] catalog = definitions?.ToArray() ?? [];
        var recipes = new List<GemRecipe>();
        foreach (var info in catalog)
        {
            // Ingredient counts must be 1 to 12 and add up to at most 12, so counts of 8 and 5
            // (total 13) drop the recipe. Ores are keyed by index and dark stones by family, so
            // two stones of one family also drop it.
            if (info == null || !info.Enabled || string.IsNullOrWhiteSpace(info.RecipeId)
                || info.RecipeId.Length > 80 || catalog.Count(r => r?.RecipeId == info.RecipeId) != 1
                || string.IsNullOrWhiteSpace(info.Name) || !SocketRules.IsActive(info.OutputItem) || (byte)info.OutputItem.Rarity != 0
                || info.Ingredients == null || info.Ingredients.Count == 0
                || info.Ingredients.Any(i => !IsCraftingMaterial(i.Material) || i.Count is < 1 or > 12)
                || info.Ingredients.Sum(i => (long)i.Count) > 12
                || info.Ingredients.Select(i => i.Material.ItemType == ItemType.DarkStone ? "stone:" + SocketRules.FamilyName(i.Material) : "ore:" + i.Material.Index).Distinct(StringComparer.OrdinalIgnoreCase).Count() != info.Ingredients.Count
                || (!info.IsBasic && (!IsRecipeScroll(info.ScrollItem) || catalog.Count(r => r?.ScrollItem == info.ScrollItem) != 1)))
                continue;
            // If building the recipe throws ArgumentException, that definition is skipped like one
            // that failed a check.
            try
            {
                // Ingredients are ordered by their Index. A dark stone ingredient carries its
                // family as DarkStoneFamily and an ore carries null, and IsMaterial uses this to
                // choose how to match.
                recipes.Add(new GemRecipe(info.RecipeId, info.Name, info.OutputItem.Shape, info.Description,
                    info.Ingredients.OrderBy(i => i.Index).Select(i => new GemIngredient(
                        i.Material.ItemType == ItemType.DarkStone ? SocketRules.FamilyName(i.Material) : i.Material.ItemName,
                        i.Count, i.Material.Index,
                        i.Material.ItemType == ItemType.DarkStone ? SocketRules.FamilyName(i.Material) : null)).ToArray())
                {
                    // A basic recipe may have no scroll, in which case ScrollItemIndex is 0.
                    IsBasic = info.IsBasic,
                    ScrollItemIndex = info.ScrollItem?.Index ?? 0,
                    OutputFamily = SocketRules.FamilyName(info.OutputItem)
                });
            }
            catch (ArgumentException)
            {
            }
        }
        return recipes.AsReadOnly();
    }

    public static bool IsRecipeScroll(SystemModels.ItemInfo? info) =>
        info != null && info.ItemType == ItemType.Scroll && info.ItemEffect == ItemEffect.GemRecipeScroll;

    /// <summary>
    /// Basic recipes count as known to everyone. Other recipe ids are matched case-sensitively
    /// against the learned list.
    /// </summary>
    public static bool IsKnown(GemRecipe? recipe, IEnumerable<string>? learned) =>
        recipe != null && (recipe.IsBasic || (learned != null && learned.Contains(recipe.Id, StringComparer.Ordinal)));

    /// <summary>
    /// ReadCatalog keeps ids unique, so SingleOrDefault finds at most one recipe.
    /// </summary>
    public static GemRecipe? Find(string id, IEnumerable<SystemModels.GemRecipeInfo>? definitions) =>
        ReadCatalog(definitions).SingleOrDefault(r => r.Id == id);

    /// <summary>
    /// Only non-basic recipes are matched, by scroll index. An item that is not a recipe scroll
    /// gives null.
    /// </summary>
    public static GemRecipe? FindByScroll(SystemModels.ItemInfo? item, IEnumerable<SystemModels.GemRecipeInfo>? definitions) =>
        IsRecipeScroll(item) ? ReadCatalog(definitions).SingleOrDefault(r => !r.IsBasic && r.ScrollItemIndex == item!.Index) : null;

    public static GemRecipe? Find(string id) => Recipes.SingleOrDefault(r => r.Id == id);

    /// <summary>Only a regular ore, or a dark stone of 20, 40, 60, 80 or 100 purity with a published family, may serve as a crafting material.</summary>
    public static bool IsCraftingMaterial(SystemModels.ItemInfo? info) =>
        info?.ItemType == ItemType.Ore || (info?.ItemType == ItemType.DarkStone && info.GemCraftingPurity is 20 or 40 or 60 or 80 or 100 && !string.IsNullOrWhiteSpace(SocketRules.FamilyName(info)));

    public static bool IsMaterial(SystemModels.ItemInfo? info, GemIngredient? ingredient)
    {
        // An item that fails IsCraftingMaterial never matches, whatever the ingredient.
        if (ingredient == null || !IsCraftingMaterial(info)) return false;
        // A stone ingredient matches any dark stone of its family, ignoring case and purity.
        if (ingredient.DarkStoneFamily != null)
            return info!.ItemType == ItemType.DarkStone &&
                   string.Equals(SocketRules.FamilyName(info), ingredient.DarkStoneFamily, StringComparison.OrdinalIgnoreCase);
        // An ore matches by index when the ingredient has one, and otherwise by case-insensitive
        // name.
        return info!.ItemType == ItemType.Ore &&
               (ingredient.MaterialIndex > 0 ? info.Index == ingredient.MaterialIndex
                   : string.Equals(info.ItemName, ingredient.Name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Matches ores by name only, with no index or family check.
    /// </summary>
    public static bool IsMaterial(SystemModels.ItemInfo? info, string name) =>
        info?.ItemType == ItemType.Ore && string.Equals(info.ItemName, name, StringComparison.OrdinalIgnoreCase);

    public static bool IsVibrationMaterial(SystemModels.ItemInfo? info) =>
        IsMaterial(info, BlackIron) || IsMaterial(info, Garnet);

    /// <summary>Raw purity is stored in thousandths of a percent, from 1% to 100%.</summary>
    public static bool ValidPurity(int raw) => raw is >= 1000 and <= 100000;

    /// <summary>Returns the raw purity of a material: a dark stone's own purity scaled by 1000,
    /// otherwise the given durability when it is a valid purity, and 0 for anything else.</summary>
    public static int MaterialPurity(SystemModels.ItemInfo? info, int currentDurability) =>
        !IsCraftingMaterial(info) ? 0
            : info!.ItemType == ItemType.DarkStone ? info.GemCraftingPurity * 1000
            : !ValidPurity(currentDurability) ? 0 : currentDurability;

    /// <summary>Returns the one output whose shape, rarity and published family match a valid recipe.</summary>
    public static SystemModels.ItemInfo? Result(GemRecipe? recipe, Rarity rarity, IEnumerable<SystemModels.ItemInfo>? catalog) =>
        recipe == null || catalog == null ? null
            : catalog.Where(i => i != null && i.ItemType == ItemType.SocketGem && i.Shape == recipe.Shape && i.Rarity == rarity &&
                                  string.Equals(SocketRules.FamilyName(i), recipe.OutputFamily, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray() is { Length: 1 } res ? res[0] : null;

    /// <summary>Resolves materials and their purities against a recipe. Each ingredient must be
    /// met by exactly its count of materials, and every material must have a valid purity.</summary>
    public static SystemModels.ItemInfo? Resolve(GemRecipe? recipe, IReadOnlyList<SystemModels.ItemInfo>? materials, IReadOnlyList<int>? purities, IEnumerable<SystemModels.ItemInfo>? catalog)
    {
        // Both lists must have recipe.Units entries, and each ingredient must match exactly its
        // count. For example, a 3 ore plus 1 stone recipe needs four materials, of which exactly
        // three match the ore and one matches the stone.
        if (recipe == null || materials?.Count != recipe.Units || purities?.Count != recipe.Units ||
            recipe.Ingredients.Any(i => materials.Count(m => IsMaterial(m, i)) != i.Count)) return null;
        // Purities pair with materials by position. A dark stone's own purity replaces the
        // supplied value.
        var p = materials.Select((m, i) => MaterialPurity(m, purities[i])).ToArray();
        return p.Any(v => !ValidPurity(v)) ? null : Result(recipe, SocketRules.GetRarityFromPurities(p), catalog);
    }

    public static SystemModels.ItemInfo? ResolveVibrationStone(IReadOnlyList<SystemModels.ItemInfo>? materials, IReadOnlyList<int>? purities, IEnumerable<SystemModels.ItemInfo>? catalog)
        => Resolve(Find(VibrationRecipeId), materials, purities, catalog);

    /// <summary>
    /// Returns the average purity, in percent, of one to twelve raw purities.
    /// </summary>
    public static decimal MeanPurity(IReadOnlyList<int> purities)
    {
        // Throws for an empty list, more than twelve entries, or any raw value outside 1000 to
        // 100000.
        if (purities == null || purities.Count == 0 || purities.Count > 12 || purities.Any(p => !ValidPurity(p))) throw new ArgumentException("Valid material purities are required.");
        // Summing as long prevents int overflow. For example, 50000 and 70000 give 120000 / (2 ×
        // 1000) = 60 percent.
        return purities.Sum(p => (long)p) / ((decimal)purities.Count * 1000m);
    }

    public static decimal MeanPurity(IReadOnlyList<SystemModels.ItemInfo> materials, IReadOnlyList<int> currentDurabilities)
    {
        if (materials == null || currentDurabilities == null || materials.Count != currentDurabilities.Count) throw new ArgumentException("Matching materials and durability values are required.");
        // A purity-40 dark stone contributes 40000 whatever its durability. An ore whose
        // durability is not a valid purity becomes 0, which makes the call above throw.
        return MeanPurity(materials.Select((m, i) => MaterialPurity(m, currentDurabilities[i])).ToArray());
    }
}
