using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Client.Models;
using Client.Scenes.Views;
using Library;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace Client.Scenes
{
    /// <summary>
    /// Auto-hunt's side of the scene: the manager (ticked each frame), its dialog (key H),
    /// the storage grid it reads, and the plain attack a player makes on the target next to it.
    /// </summary>
    public sealed partial class GameScene
    {
        public AutoHuntManager AutoHuntManager { get; private set; }
        public AutoHuntDialog AutoHuntBox { get; private set; }
        public AutoSkillBox AutoSkillBox { get; } = new AutoSkillBox();
        public StorageBox StorageBox { get; private set; }
        public ClientUserItem[] Storage { get; private set; } = new ClientUserItem[0];

        /// <summary>True on the frames a walk step may be sent (every 100 ms), so paths don't flood the server.</summary>
        public bool MoveFrame { get; private set; }
        private DateTime moveFrameTime;

        partial void CreateAutoHuntWindows()
        {
            AutoHuntManager = new AutoHuntManager(this);
            StorageBox = new StorageBox { Parent = this, Visible = false };
            AutoHuntBox = new AutoHuntDialog { Parent = this, Visible = false };
            AutoHuntBox.OnTimerChanged(User.AutoTime);
            // A hunt left on at the last exit goes on: the server counts the time down again.
            if (Config.AutoHuntEnabled) CEnvir.Enqueue(new C.SetAutoHunt { Enabled = true });
            ProcessAction += ProcessAutoHunt;
            KeyDown += (o, e) =>
            {
                if (e.KeyCode != Keys.H || FocusControl is DXTextBox) return;
                AutoHuntBox.Visible = !AutoHuntBox.Visible;
                e.Handled = true;
            };
        }

        /// <summary>Each frame: the move frame, the manager, and a blow at the target when it stands next to the user.</summary>
        private void ProcessAutoHunt()
        {
            MoveFrame = CEnvir.Now >= moveFrameTime;
            if (MoveFrame) moveFrameTime = CEnvir.Now.AddMilliseconds(100);
            AutoHuntManager?.Update();

            if (User == null || !CanAttackTarget(TargetObject) || Functions.Distance(User.CurrentLocation, TargetObject.CurrentLocation) != 1) return;
            User.AttemptAction(new ObjectAction(MirAction.Attack1, Functions.DirectionFromPoint(User.CurrentLocation, TargetObject.CurrentLocation), User.CurrentLocation));
        }

        /// <summary>A living monster that is nobody's pet, while the user is alive and playing.</summary>
        public bool CanAttackTarget(MapObject ob) =>
            ob is MonsterObject monster && !monster.Dead && string.IsNullOrEmpty(monster.PetOwner) && User != null && !User.Dead && !Observer;

        /// <summary>The user's class may use the item and the user is alive.</summary>
        public bool CanUseItem(ClientUserItem item) =>
            item?.Info != null && User != null && !User.Dead && (item.Info.RequiredClass & (RequiredClass)(1 << (int)User.Class)) != 0;

        /// <summary>The stand-in world has no spells (UserObject.Magics stays empty), so a cast only reports itself.</summary>
        public void UseMagic(MagicType magic)
        {
            if (User?.Magics.ContainsKey(magic) == true) ReceiveChat($"{magic}: no spell takes effect in this world.", MessageType.Hint);
        }

        private ClientUserItem[] ItemGrid(GridType grid) =>
            grid == GridType.Inventory ? Inventory : grid == GridType.Equipment ? Equipment : grid == GridType.Storage ? Storage : null;

        private DXItemGrid ItemGridBox(GridType grid) =>
            grid == GridType.Inventory ? InventoryBox.Grid : grid == GridType.Storage ? StorageBox.Grid : null;

        public void SetAutoTime(long seconds)
        {
            User.AutoTime = seconds;
            AutoHuntBox.OnTimerChanged(seconds);
        }

        public void SetStorage(S.StorageItems p)
        {
            Storage = new ClientUserItem[Math.Max(0, p.Size)];
            foreach (ClientUserItem item in p.Items)
                if (item.Slot >= 0 && item.Slot < Storage.Length) Storage[item.Slot] = item;
            StorageBox.SetItems(Storage);
        }
    }
}

namespace Client.Scenes.Views
{
    /// <summary>The auto-hunt skills (AutoHuntDialog's Auto Skills tab) cast on the target in range.</summary>
    public sealed class AutoSkillBox
    {
        public void AutoSkills()
        {
            if (Config.AutoPoison) GameScene.Game.AutoHuntManager?.AutoPoison();
        }
    }
}
