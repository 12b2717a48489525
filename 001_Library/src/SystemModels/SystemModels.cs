using System.Drawing;

namespace Library.SystemModels
{
    public sealed class ItemInfo
    {
        public int Index { get; set; }
        public string ItemName { get; set; }
        public ItemType ItemType { get; set; }
        public ItemEffect ItemEffect { get; set; }
        public int Shape { get; set; }
        public int Image { get; set; }
        public Rarity Rarity { get; set; }
        public int GemCraftingPurity { get; set; }
        public Stats Stats { get; set; } = new Stats();
    }

    public sealed class MonsterInfo
    {
        public int Index { get; set; }
        public string MonsterName { get; set; }
        public MonsterImage Image { get; set; }
        public MonsterFlag Flag { get; set; }
        public int AI { get; set; }
        public Stats Stats { get; set; } = new Stats();
    }

    public sealed class MapInfo
    {
        public int Index { get; set; }
        public string FileName { get; set; }
        public string Description { get; set; }
    }

    public sealed class MapRegion
    {
        public int Index { get; set; }
        public MapInfo Map { get; set; }
    }

    public sealed class NPCInfo
    {
        public int Index { get; set; }
        public string NPCName { get; set; }
        public MapRegion Region { get; set; }
    }

    public sealed class QuestInfo
    {
        public int Index { get; set; }
        public string QuestName { get; set; }
        public NPCInfo StartNPC { get; set; }
        public NPCInfo FinishNPC { get; set; }
    }

    public sealed class MilestoneInfo
    {
        public int Index { get; set; }
    }

    public sealed class MilestoneInfoTask
    {
        public int Index { get; set; }
    }

    public sealed class GemRecipeInfo
    {
        public bool Enabled { get; set; }
        public string RecipeId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public ItemInfo OutputItem { get; set; }
        public bool IsBasic { get; set; }
        public ItemInfo ScrollItem { get; set; }
        public List<GemRecipeIngredientInfo> Ingredients { get; set; } = new List<GemRecipeIngredientInfo>();
    }

    public sealed class GemRecipeIngredientInfo
    {
        public int Index { get; set; }
        public ItemInfo Material { get; set; }
        public int Count { get; set; }
    }
}
