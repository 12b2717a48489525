/*
 * Describes gem-crafting recipes and their ingredients as objects checked when built. A GemRecipe
 * owns a non-empty list of GemIngredient, each with a positive count, and derives Units from them.
 * The init-only members can be set only in an object initializer.
 */
namespace Library
{
    public sealed class GemIngredient
    {
        public string Name { get; }
        public int Count { get; }
        public int MaterialIndex { get; }
        public string? DarkStoneFamily { get; }

        public GemIngredient(string name, int count, int materialIndex, string? darkStoneFamily)
        {
            // Blank names and counts below 1 are rejected; MaterialIndex and DarkStoneFamily are
            // stored unchecked, and the family may be null.
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("An ingredient needs a name.", nameof(name));
            if (count < 1) throw new ArgumentException("An ingredient needs a count.", nameof(count));
            Name = name;
            Count = count;
            MaterialIndex = materialIndex;
            DarkStoneFamily = darkStoneFamily;
        }
    }

    public sealed class GemRecipe
    {
        public string Id { get; }
        public string Name { get; }
        public int Shape { get; }
        public string Description { get; }
        public IReadOnlyList<GemIngredient> Ingredients { get; }
        /// <summary>How many materials one craft takes.</summary>
        public int Units { get; }
        public bool IsBasic { get; init; }
        public int ScrollItemIndex { get; init; }
        public string OutputFamily { get; init; }

        public GemRecipe(string id, string name, int shape, string description, GemIngredient[] ingredients)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("A recipe needs an id.", nameof(id));
            if (ingredients == null || ingredients.Length == 0) throw new ArgumentException("A recipe needs ingredients.", nameof(ingredients));
            Id = id;
            Name = name;
            Shape = shape;
            Description = description ?? string.Empty;
            // Array.AsReadOnly wraps the caller's array without copying it, while Units is summed
            // once here: ingredients with counts 3 and 2 give 5.
            Ingredients = Array.AsReadOnly(ingredients);
            Units = ingredients.Sum(i => i.Count);
        }
    }
}
