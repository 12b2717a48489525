/*
 * Holds the game's data records: items, monsters, maps and regions, NPCs with their dialog pages,
 * quests and their tasks, milestones, and gem recipes. Records point at one another directly
 * rather than by number. A region holds its map; an NPC holds its region, entry page and current
 * quest; a page holds the pages its buttons and checks lead to; a recipe holds its output, scroll
 * and ingredient items. Code therefore reaches related data by following references. Lists and
 * Stats start non-null, so new records can be filled without creating them first.
 */
using System.Drawing;

namespace Library.SystemModels
{
    /// <summary>
    /// The socket rules read an entry's ItemName (the family is the part before " ("), ItemType,
    /// Shape, Rarity and Stats.
    /// </summary>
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
        public string Description { get; set; }
        /// <summary>
        /// Starts as an empty Stats, so reading a stat needs no null check unless the property is
        /// later set to null.
        /// </summary>
        public Stats Stats { get; set; } = new Stats();
        public RequiredClass RequiredClass { get; set; } = RequiredClass.All;
        public int Weight { get; set; }
        /// <summary>
        /// A new item holds one per stack unless this is set.
        /// </summary>
        public int StackSize { get; set; } = 1;
        public bool CanSell { get; set; } = true;
    }

    /// <summary>
    /// A quest task refers to one of these for the monster whose kills it counts.
    /// </summary>
    public sealed class MonsterInfo
    {
        public int Index { get; set; }
        public string MonsterName { get; set; }
        public MonsterImage Image { get; set; }
        public MonsterFlag Flag { get; set; }
        public int AI { get; set; }
        public int Level { get; set; }
        public bool IsBoss { get; set; }
        public bool IsSemiBoss { get; set; }
        public bool Undead { get; set; }
        public bool CanTame { get; set; }
        public int AttackDelay { get; set; }
        public int MoveDelay { get; set; }
        public Stats Stats { get; set; } = new Stats();
    }

    public sealed class MapInfo
    {
        public int Index { get; set; }
        public string FileName { get; set; }
        public string Description { get; set; }
        public string PlayerDescription { get; set; }
    }

    public sealed class MapRegion
    {
        public int Index { get; set; }
        public MapInfo Map { get; set; }
        /// <summary>The cell where the region's NPC stands.</summary>
        public Point Location { get; set; }
    }

    /// <summary>
    /// A quest's StartNPC and FinishNPC can point back at the NPC whose CurrentQuest holds it.
    /// References can therefore form cycles, and a recursive walk over them must track what it has
    /// visited.
    /// </summary>
    public sealed class NPCInfo
    {
        public int Index { get; set; }
        public string NPCName { get; set; }
        public int Image { get; set; }
        public MapRegion Region { get; set; }
        public NPCPage EntryPage { get; set; }
        /// <summary>The quest this NPC has for the player now (a travel-route marker carries it), if any.</summary>
        public QuestInfo CurrentQuest { get; set; }
        /// <summary>
        /// Null when the region or its map is missing, rather than an exception.
        /// </summary>
        public string RegionName => Region?.Map?.Description;
    }

    /// <summary>One page of an NPC's dialog: its text (Say) and where its buttons lead.</summary>
    public sealed class NPCPage
    {
        public int Index { get; set; }
        public string Description { get; set; }
        public string Say { get; set; }
        public NPCDialogType DialogType { get; set; }
        public NPCPage SuccessPage { get; set; }
        /// <summary>
        /// Every list on a new page starts empty, never null.
        /// </summary>
        public List<NPCButton> Buttons { get; set; } = new List<NPCButton>();
        public List<NPCCheck> Checks { get; set; } = new List<NPCCheck>();
        public List<NPCType> Types { get; set; } = new List<NPCType>();
        public List<NPCGood> Goods { get; set; } = new List<NPCGood>();
    }

    public sealed class NPCButton
    {
        public int ButtonID { get; set; }
        public NPCPage DestinationPage { get; set; }
    }

    public sealed class NPCCheck
    {
        public NPCPage FailPage { get; set; }
    }

    /// <summary>An item type the page deals in (sell, repair).</summary>
    public sealed class NPCType
    {
        public ItemType ItemType { get; set; }
    }

    public sealed class NPCGood
    {
        public int Index { get; set; }
        public ItemInfo Item { get; set; }
    }

    public sealed class QuestInfo
    {
        public int Index { get; set; }
        public string QuestName { get; set; }
        public NPCInfo StartNPC { get; set; }
        public NPCInfo FinishNPC { get; set; }
        /// <summary>
        /// Starts empty, so a new quest has no tasks until some are added.
        /// </summary>
        public List<QuestTask> Tasks { get; set; } = new List<QuestTask>();
    }

    /// <summary>One objective of a quest: Amount of Target (its text, looked up by GameText.QuestTarget).</summary>
    public sealed class QuestTask
    {
        public int Index { get; set; }
        public string Target { get; set; }
        public int Amount { get; set; }
        /// <summary>The monster whose kills a kill task counts.</summary>
        public MonsterInfo Monster { get; set; }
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
        /// <summary>
        /// Each ingredient pairs one material item with a count; the list starts empty.
        /// </summary>
        public List<GemRecipeIngredientInfo> Ingredients { get; set; } = new List<GemRecipeIngredientInfo>();
    }

    public sealed class GemRecipeIngredientInfo
    {
        public int Index { get; set; }
        public ItemInfo Material { get; set; }
        public int Count { get; set; }
    }
}
