using Client.Controls;
using Client.Envir;
using Client.Models;
using Client.Scenes.Views;
using Library;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using S = Library.Network.ServerPackets;

namespace Client.Scenes
{
    /// <summary>
    /// The scene while a character is in the world: the map with its objects, the HUD panel, the
    /// chat log and line, and the windows the game opens. <see cref="Game"/> is the running one.
    /// </summary>
    public sealed partial class GameScene : DXControl
    {
        public static GameScene Game;

        public MapControl MapControl { get; }
        public MainPanel MainPanel { get; }
        public ChatBox ChatBox { get; }
        public ChatTextBox ChatTextBox { get; }
        public NPCBox NPCBox { get; }
        public InventoryBox InventoryBox { get; }
        public MiniMapBox MiniMapBox { get; }
        public PlayerInteractionMenu PlayerInteractionMenu { get; }
        public AlchemyDialog AlchemyDialog { get; }
        public PassiveTreeDialog PassiveTreeDialog { get; }
        public GroupDialog GroupBox { get; }

        public UserObject User => MapObject.User;
        /// <summary>The bag by slot.</summary>
        public ClientUserItem[] Inventory { get; }
        /// <summary>Worn items by (int)EquipmentSlot.</summary>
        public ClientUserItem[] Equipment { get; } = new ClientUserItem[Enum.GetValues(typeof(EquipmentSlot)).Length];

        public MapObject TargetObject { get => MapObject.TargetObject; set => MapObject.TargetObject = value; }
        public MapObject MouseObject { get => MapObject.MouseObject; set => MapObject.MouseObject = value; }
        public MapObject MagicObject { get => MapObject.MagicObject; set => MapObject.MagicObject = value; }

        public bool Observer { get; set; }
        public bool IsAdmin { get; set; }
        public Size UISize => Size;
        public float UIScale => 1F;
        /// <summary>The NPC whose page is open (0 = none).</summary>
        public uint NPCID { get; set; }
        public DateTime PickUpTime { get; set; }
        public DateTime UseItemTime { get; set; }

        public GameScene(S.StartInformation info)
        {
            Game = this;
            Size = Config.GameSize;
            // Active from the start, so windows that place themselves in the active scene land here.
            ActiveScene = this;
            Observer = info.Observer;
            IsAdmin = info.IsAdmin;

            MapObject.User = new UserObject(info);
            Inventory = new ClientUserItem[Math.Max(0, info.InventorySize)];
            foreach (ClientUserItem item in info.Inventory.Where(x => x.Slot >= 0 && x.Slot < Inventory.Length)) Inventory[item.Slot] = item;
            foreach (ClientUserItem item in info.Equipment.Where(x => x.Slot >= 0 && x.Slot < Equipment.Length)) Equipment[item.Slot] = item;

            MapControl = new MapControl(Globals.MapInfoList.Binding.FirstOrDefault(x => x.Index == info.MapIndex)) { Parent = this, Size = Size };
            MapControl.AddObject(User);
            MainPanel = new MainPanel { Parent = this };
            ChatBox = new ChatBox { Parent = this };
            ChatTextBox = new ChatTextBox { Parent = this };
            NPCBox = new NPCBox { Parent = this, Visible = false };
            InventoryBox = new InventoryBox(Inventory) { Parent = this, Visible = false };
            MiniMapBox = new MiniMapBox(MapControl) { Parent = this };
            PlayerInteractionMenu = new PlayerInteractionMenu { Parent = this, Visible = false };
            AlchemyDialog = AlchemyWorkshop.Create(this);
            PassiveTreeDialog = new PassiveTreeDialog { Parent = this, Visible = false };
            GroupBox = new GroupDialog { Parent = this, Visible = false };
            CreateGemWindows();
            CreateCardWindows();
            CreatePlayerWindows();
            CreateHud();
            CreateGMWindows();
            CreateAutoHuntWindows();
            ReceiveChat(string.Format(CEnvir.Language.WelcomeFormat, User.Name, MapControl.MapInfo?.PlayerDescription ?? MapControl.MapInfo?.Description), MessageType.Hint);
            DiscordPresence.UpdateCharacter(User.Name, User.Class.ToString(), User.Level);
        }

        /// <summary>In GameScene.Gems.cs, which joins the build with the windows it creates.</summary>
        partial void CreateGemWindows();
        /// <summary>In GameScene.Cards.cs.</summary>
        partial void CreateCardWindows();

        /// <summary>In GameScene.Player.cs: the player windows (revive, guide book, auto-potion, island travel).</summary>
        partial void CreatePlayerWindows();
        /// <summary>In GameScene.GM.cs: the GM panel.</summary>
        partial void CreateGMWindows();
        /// <summary>In GameScene.Hud.cs: the HUD (player status, belt, master/student bar, quest tracker, boss bar).</summary>
        partial void CreateHud();
        /// <summary>In GameScene.AutoHunt.cs: the auto-hunt manager and dialog (key H), storage.</summary>
        partial void CreateAutoHuntWindows();

        public void ReceiveChat(string text, MessageType type, List<ClientUserItem> linkedItems = null) => ChatBox.ReceiveChat(text, type);

        /// <summary>The player menu's Inspect: asks the server, whose answer ShowInspect puts in the chat log.</summary>
        public void InspectPlayer(PlayerObject player) => CEnvir.Enqueue(new Library.Network.ClientPackets.Inspect { ObjectID = player.ObjectID });

        public ClientUserItem GetItem(GridType grid, int slot)
        {
            ClientUserItem[] items = ItemGrid(grid);
            return items != null && slot >= 0 && slot < items.Length ? items[slot] : null;
        }

        public void SetItem(GridType grid, int slot, ClientUserItem item)
        {
            ClientUserItem[] items = ItemGrid(grid);
            if (items == null || slot < 0 || slot >= items.Length) return;
            if (item != null) item.Slot = slot;
            items[slot] = item;
            ItemGridBox(grid)?.Grid[slot].RefreshItem();
        }

        /// <summary>Enter opens the chat line, I the bag, N the minimap, 1–6 use the belt.</summary>
        public override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // P opens and closes the passive tree (not while typing in a text box).
            if (!e.Handled && e.KeyCode == Keys.P && !(FocusControl is DXTextBox))
            {
                PassiveTreeDialog.Visible = !PassiveTreeDialog.Visible;
                e.Handled = true;
            }
            // F12 opens and closes the GM panel, for an admin only.
            if (!e.Handled && e.KeyCode == Keys.F12 && IsAdmin)
            {
                GMPanelDialog.Visible = !GMPanelDialog.Visible;
                e.Handled = true;
            }
            if (e.Handled || DXTextBox.ActiveTextBox != null) return;
            if (e.KeyCode == Keys.Enter) ChatTextBox.TextBox.SetFocus();
            else if (e.KeyCode == Keys.I) InventoryBox.Visible = !InventoryBox.Visible;
            else if (e.KeyCode == Keys.N) MiniMapBox.Visible = !MiniMapBox.Visible;
            else if (e.KeyCode >= Keys.D1 && e.KeyCode <= Keys.D6) UseBeltShortcut(e.KeyCode - Keys.D1);
            else return;
            e.Handled = true;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // A scene replaced by a new one (observing, another map) leaves the new scene's user alone.
            if (!disposing || Game != this) return;
            Game = null;
            DiscordPresence.Clear();
            MapObject.User = null;
            MapObject.TargetObject = MapObject.MouseObject = MapObject.MagicObject = null;
        }
    }
}
