using Client.Controls;
using Client.Envir;
using Client.Models;
using Client.Scenes.Views;
using Library;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace Client.Scenes
{
    /// <summary>
    /// The HUD: the modern player status panel (shown when its art is ready), the buff row, the belt's
    /// six shortcuts on the main panel (keys 1–6), the master/student bar, the quest tracker and the
    /// boss bar, which shows while the target is a boss.
    /// </summary>
    public sealed partial class GameScene
    {
        /// <summary>What the server told of each object (S.ObjectData), by ObjectID.</summary>
        public Dictionary<uint, ClientObjectData> DataDictionary { get; } = new Dictionary<uint, ClientObjectData>();
        public List<ClientUserQuest> Quests { get; } = new List<ClientUserQuest>();

        public BuffBox BuffBox { get; private set; }
        public BeltBox BeltBox { get; private set; }
        public PlayerStatusPanel PlayerStatusPanel { get; private set; }
        public BottomBeltPanel BottomBeltPanel { get; private set; }
        public MasterStudentBar MasterStudentBar { get; private set; }
        public QuestTrackerControl QuestTracker { get; private set; }
        public BossBarDialog BossBarDialog { get; private set; }

        partial void CreateHud()
        {
            BeltBox = new BeltBox { Parent = this, Visible = false };
            BuffBox = new BuffBox { Parent = this, Location = new Point(MainPanel.Location.X + 4, MainPanel.Location.Y - BuffBox.CellSize - 4) };
            PlayerStatusPanel = new PlayerStatusPanel { Parent = this };
            BottomBeltPanel = new BottomBeltPanel { Parent = MainPanel, Visible = true };
            BottomBeltPanel.Location = new Point(MainPanel.Size.Width - 100 - BottomBeltPanel.Size.Width, BottomBeltPanel.Location.Y);
            MasterStudentBar = new MasterStudentBar { Parent = this };
            QuestTracker = new QuestTrackerControl { Parent = this };
            QuestTracker.UpdateQuests(Quests);
            BossBarDialog = new BossBarDialog { Parent = this };
            LayoutHud();
            SizeChanged += (o, e) => LayoutHud();
            ProcessAction += ProcessHud;
        }

        private void LayoutHud()
        {
            PlayerStatusPanel.ApplyUserLayout();
            MasterStudentBar.LayoutForViewport(UISize);
            QuestTracker.LayoutForViewport(UISize, MiniMapBox.Location.Y + MiniMapBox.Size.Height + 6);
        }

        /// <summary>Each frame: the belt follows its linked bag items, and a boss target brings up the boss bar (which hides itself once its boss is gone).</summary>
        private void ProcessHud()
        {
            BeltBox.RefreshLinks(Inventory);
            if (!MapControl.Objects.Contains(BossBarDialog.Boss)) BossBarDialog.Boss = null;
            if (TargetObject == BossBarDialog.Boss || !BossBarDialog.IsBoss(TargetObject)) return;
            BossBarDialog.Boss = TargetObject;
            BossBarDialog.Visible = true;
        }

        /// <summary>Keys 1–6: uses the item in that belt slot, as its shortcut shows it.</summary>
        public void UseBeltShortcut(int slot)
        {
            if (BottomBeltPanel.GetShortcut(slot)?.Item != null && !Observer)
                CEnvir.Enqueue(new C.ItemUse { Link = new CellLinkInfo { GridType = GridType.Belt, Slot = slot, Count = 1 } });
        }

        public void UpdateObjectData(S.ObjectData p)
        {
            DataDictionary[p.ObjectID] = new ClientObjectData
            {
                ObjectID = p.ObjectID,
                MonsterInfo = Globals.MonsterInfoList.Binding.FirstOrDefault(x => x.Index == p.MonsterIndex),
                Health = p.Health,
                MaxHealth = p.MaxHealth,
                BossPhase = p.BossPhase,
                BossPhaseCount = p.BossPhaseCount,
                Stats = p.Stats,
            };
        }

        public void UpdateQuests(List<ClientUserQuest> quests)
        {
            Quests.Clear();
            Quests.AddRange(quests);
            QuestTracker.UpdateQuests(Quests);
        }

        public void UpdateBeltLinks(List<int> itemIndexes)
        {
            for (int slot = 0; slot < BeltBox.Links.Length; slot++)
                BeltBox.Links[slot] = slot < itemIndexes.Count ? itemIndexes[slot] : 0;
            BeltBox.RefreshLinks(Inventory);
        }
    }
}
