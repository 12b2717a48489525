/*
 * Holds the game's shared data tables and a few effect light colours as statics. Each table is a
 * DBCollection created once and never replaced. GameData.Load finds these properties by reflection
 * and refills their Binding lists, reading each from the JSON array named like the property.
 */
using Library.SystemModels;
using MirDB;

namespace Library
{
    /// <summary>The game data every part reads, filled at start from the data file.</summary>
    public static class Globals
    {
        public static DBCollection<ItemInfo> ItemInfoList { get; } = new DBCollection<ItemInfo>();
        public static DBCollection<MonsterInfo> MonsterInfoList { get; } = new DBCollection<MonsterInfo>();
        public static DBCollection<MapInfo> MapInfoList { get; } = new DBCollection<MapInfo>();
        public static DBCollection<NPCInfo> NPCInfoList { get; } = new DBCollection<NPCInfo>();
        public static DBCollection<NPCPage> NPCPageList { get; } = new DBCollection<NPCPage>();
        public static DBCollection<QuestInfo> QuestInfoList { get; } = new DBCollection<QuestInfo>();
        public static DBCollection<MilestoneInfo> MilestoneInfoList { get; } = new DBCollection<MilestoneInfo>();
        public static DBCollection<MilestoneInfoTask> MilestoneTaskInfoList { get; } = new DBCollection<MilestoneInfoTask>();
        public static DBCollection<GemRecipeInfo> GemRecipeInfoList { get; } = new DBCollection<GemRecipeInfo>();

        /// <summary>Light colours of effects.</summary>
        public static readonly System.Drawing.Color FireColour = System.Drawing.Color.FromArgb(255, 140, 40), NoneColour = System.Drawing.Color.White,
            DarkColour = System.Drawing.Color.FromArgb(120, 60, 160), LightningColour = System.Drawing.Color.FromArgb(150, 190, 255);
    }
}

namespace MirDB
{
    /// <summary>A table of the game data; Binding is the list the game reads.</summary>
    public sealed class DBCollection<T>
    {
        /// <summary>
        /// GameData reaches this list through reflection by the name Binding, so renaming it stops
        /// loading.
        /// </summary>
        public List<T> Binding { get; } = new List<T>();
    }
}
