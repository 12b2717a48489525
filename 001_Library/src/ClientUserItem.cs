using System.Linq;
using Library.SystemModels;

namespace Library
{
    /// <summary>An item a character holds (bag, equipment) or that lies on the ground, as packets carry it.</summary>
    public sealed class ClientUserItem
    {
        public ItemInfo Info;

        public int Index { get; set; }
        public int InfoIndex { get; set; }
        public int Slot { get; set; }
        public long Count { get; set; }
        public int Level { get; set; }
        public int CurrentDurability { get; set; }
        public UserItemFlags Flags { get; set; }
        public Stats AddedStats { get; set; } = new Stats();
        public TimeSpan ExpireTime { get; set; }
        /// <summary>The item's open sockets; a slot without an entry is closed.</summary>
        public List<ClientItemSocket> Sockets { get; set; } = new List<ClientItemSocket>();

        /// <summary>Bag weight of the whole stack.</summary>
        [IgnorePropertyPacket]
        public int Weight => (int)((Info?.Weight ?? 0) * Count);

        public ClientUserItem()
        {
        }

        public ClientUserItem(ItemInfo info, long count)
        {
            Info = info;
            InfoIndex = info.Index;
            Count = count;
            Level = 1;
        }

        /// <summary>A copy of <paramref name="item"/> holding <paramref name="count"/>.</summary>
        public ClientUserItem(ClientUserItem item, long count)
        {
            Info = item.Info;
            Index = item.Index;
            InfoIndex = item.InfoIndex;
            Slot = item.Slot;
            Count = count;
            Level = item.Level;
            CurrentDurability = item.CurrentDurability;
            Flags = item.Flags;
            AddedStats = new Stats();
            AddedStats.Add(item.AddedStats, false);
            ExpireTime = item.ExpireTime;
            Sockets = item.Sockets.ToList();
        }

        [CompleteObject]
        public void Complete()
        {
            Info = Globals.ItemInfoList.Binding.FirstOrDefault(x => x.Index == InfoIndex);
        }
    }

    /// <summary>An open socket of an item and the gem set in it (null while empty).</summary>
    public sealed class ClientItemSocket
    {
        public int Slot { get; set; }
        public ClientUserItem Gem { get; set; }
    }

    /// <summary>A cell of an item grid, and how many of its stack an action takes.</summary>
    public sealed class CellLinkInfo
    {
        public GridType GridType { get; set; }
        public int Slot { get; set; }
        public long Count { get; set; }
    }
}
