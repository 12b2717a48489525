/*
 * Client-side records for bundle and loot box items, group listings, master/student entries,
 * milestones with their tasks, and profession stats. Several of them receive only an index and, in
 * a method marked CompleteObject, resolve it to a shared definition. They do this by searching the
 * matching Globals list for an entry with an equal Index.
 */
using Library.Network;
using Library.SystemModels;
using System.Linq;

namespace Library
{
    #region Groups

    public class ClientBundleItemInfo
    {
        public ItemInfo? ItemInfo;
        public int ItemIndex { get; set; }
        public int Amount { get; set; }
        public int Slot { get; set; }


        [CompleteObject]
        public void OnComplete()
        {
            // First throws if no ItemInfo has this ItemIndex. The loot box and milestone lookups
            // instead leave their reference null when nothing matches.
            ItemInfo = Globals.ItemInfoList.Binding.First(x => x.Index == ItemIndex);
        }
    }

    public class ClientLootBoxItemInfo
    {
        public ItemInfo? ItemInfo;
        public int ItemIndex { get; set; }
        public int Amount { get; set; }
        public int Slot { get; set; }

        [CompleteObject]
        public void OnComplete()
        {
            ItemInfo = Globals.ItemInfoList.Binding.FirstOrDefault(x => x.Index == ItemIndex);
        }
    }

    public class ClientLookingForGroup
    {
        public string LeaderName { get; set; }
        public string GroupName { get; set; }
        public string GroupType { get; set; }
        /// <summary>
        /// CurrentCount has no setter and is always MemberInfo.Count, so three names give 3.
        /// MemberInfo starts as an empty list, so a new instance reports 0.
        /// </summary>
        [IgnorePropertyPacket]
        public int CurrentCount { get { return MemberInfo.Count; } }
        public int MaxCount { get; set; }

        public List<string> MemberInfo { get; set; } = new List<string>();
        public bool Enabled { get; set; }
    }

    public class ClientMasterStudentInfo
    {
        public string Name { get; set; }
        public int Level { get; set; }
        public bool Graduated { get; set; }
        public bool Online { get; set; }

        public string MapName { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
    }

    public class ClientUserMilestone
    {
        public MilestoneInfo? Info;
        public int Index { get; set; }
        public int InfoIndex { get; set; }

        [IgnorePropertyPacket]
        public DateTime LastSent { get; set; }

        [IgnorePropertyPacket]
        public DateTime LastUpdated { get; set; }

        public bool Active { get; set; }
        public bool Claimed { get; set; }
        public DateTime DateEarned { get; set; }

        /// <summary>
        /// DateEarned defaults to DateTime.MinValue, so a milestone counts as complete only once a
        /// later earned date has been set.
        /// </summary>
        [IgnorePropertyPacket]
        public bool IsComplete => DateEarned > DateTime.MinValue;

        /// <summary>
        /// Tasks has no initializer and stays null until assigned.
        /// </summary>
        public List<ClientUserMilestoneTask> Tasks { get; set; }

        [CompleteObject]
        public void Complete()
        {
            Info = Globals.MilestoneInfoList.Binding.FirstOrDefault(x => x.Index == InfoIndex);
        }
    }

    public class ClientUserMilestoneTask
    {
        public MilestoneInfoTask? Info;
        public int InfoTaskIndex { get; set; }
        public long Count { get; set; }

        [CompleteObject]
        public void Complete()
        {
            // Each task resolves its own definition, separately from its parent milestone's
            // lookup.
            Info = Globals.MilestoneTaskInfoList.Binding.FirstOrDefault(x => x.Index == InfoTaskIndex);
        }
    }

    public sealed class ClientProfessionInfo
    {
        public string Name { get; set; }
        public bool Learned { get; set; }
        public int Level { get; set; }
        public long Experience { get; set; }
        public long MaxExperience { get; set; }
        public int SpeedPercent { get; set; }
        public int PurityMinimum { get; set; }
        public int PurityMaximum { get; set; }
        public int DoubleExtractionChance { get; set; }
        public int TripleExtractionChance { get; set; }
        public int RareGemChance { get; set; }
        public int RareGemUnlockLevel { get; set; }
    }

    #endregion
}
