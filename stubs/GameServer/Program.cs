// Stand-in for the game server (the real one is not part of this project). It listens on
// 127.0.0.1 at the port of GameServerSettings.json (beside this program) and holds one small
// world in memory: the client's game data file (Data/GameData.json: items, the map, monsters,
// NPCs and their pages) plus its settings (accounts with passwords and an admin flag, their
// characters, where monsters and ground items lie). It answers login, the character list, start
// game, walking/running, chat, NPC calls, item use/move/drop/pick-up and logout, computing each
// answer from the request and the state; two or more clients can play at once and see each other.
// Nothing is saved: a restart brings the settings' world back.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Library;
using Library.Network;
using Library.SystemModels;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace GameServer
{
    internal sealed partial class Settings
    {
        public int Port { get; set; } = 7000;
        public string DataFile { get; set; } = "Data/GameData.json";
        public int MapWidth { get; set; } = 100;
        public int MapHeight { get; set; } = 100;
        public int InventorySize { get; set; } = 40;
        public int ChatRange { get; set; } = 18;
        public List<AccountSettings> Accounts { get; set; } = new List<AccountSettings>();
        public List<SpawnSettings> Monsters { get; set; } = new List<SpawnSettings>();
        public List<SpawnSettings> GroundItems { get; set; } = new List<SpawnSettings>();
    }

    internal sealed class AccountSettings
    {
        public string Account { get; set; }
        public string Password { get; set; }
        public bool Admin { get; set; }
        public List<Character> Characters { get; set; } = new List<Character>();
    }

    internal sealed class SpawnSettings
    {
        public int Monster { get; set; }
        public int Item { get; set; }
        public long Count { get; set; } = 1;
        public EquipmentSlot Slot { get; set; }
        public int Map { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        /// <summary>A bag item's durability (an ore's purity in thousandths of a percent).</summary>
        public int Durability { get; set; }
        /// <summary>A bag item's level (a Mythic+ key's level).</summary>
        public int Level { get; set; } = 1;
    }

    /// <summary>A character as the settings give it; its state lives on here between sessions.</summary>
    internal sealed partial class Character
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public MirClass Class { get; set; }
        public MirGender Gender { get; set; }
        public int Level { get; set; } = 1;
        public int Map { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public long Gold { get; set; }
        public int GameGold { get; set; }
        public int AutoTimeMinutes { get; set; }
        public List<SpawnSettings> Inventory { get; set; } = new List<SpawnSettings>();
        public List<SpawnSettings> Equipment { get; set; } = new List<SpawnSettings>();

        [JsonIgnore] public ClientUserItem[] Bag, Worn;
        [JsonIgnore] public int HP = -1, MP = -1;
        [JsonIgnore] public MirDirection Direction = MirDirection.Down;
        [JsonIgnore] public DateTime LastLogin;

        public SelectInfo SelectInfo() => new SelectInfo { CharacterIndex = Index, CharacterName = Name, Level = Level, Class = Class, Gender = Gender, Location = Map, LastLogin = LastLogin };

        /// <summary>Base health and mana by level plus what the worn items and the allocated passive nodes add.</summary>
        public Stats Stats()
        {
            Stats stats = new Stats();
            stats[Stat.Health] = 30 + Level * 10;
            stats[Stat.Mana] = 20 + Level * 5;
            stats[Stat.BagWeight] = 50 + Level * 5;
            stats[Stat.WearWeight] = 15 + Level;
            stats[Stat.HandWeight] = 15 + Level;
            stats[Stat.PickUpRadius] = 1;
            foreach (ClientUserItem item in Worn.Where(x => x != null))
                stats.Add(item.Info.Stats, true);
            stats.Add(PassiveTree.CalculateStats(PassiveNodes), true);
            return stats;
        }
    }

    internal abstract class MapObject
    {
        public uint ObjectID;
        public int Map;
        public Point Location;
        public MirDirection Direction = MirDirection.Down;
        public bool Blocking = true;

        public abstract Packet Appear();
    }

    internal sealed class NPCObject : MapObject
    {
        public NPCInfo Info;
        public override Packet Appear() => new S.ObjectNPC { ObjectID = ObjectID, NPCIndex = Info.Index, Location = Location, Direction = Direction };
    }

    internal sealed partial class MonsterObject : MapObject
    {
        public MonsterInfo Info;
        public int HP;
        public override Packet Appear() => new S.ObjectMonster { ObjectID = ObjectID, MonsterIndex = Info.Index, Location = Location, Direction = Direction, CurrentHP = HP };
    }

    internal sealed class ItemObject : MapObject
    {
        public ClientUserItem Item;
        public ItemObject() => Blocking = false;
        public override Packet Appear() => new S.ObjectItem { ObjectID = ObjectID, Item = Item, Location = Location };
    }

    internal sealed class PlayerObject : MapObject
    {
        public Connection Connection;
        public Character Character;
        public NPCObject NPC;
        public NPCPage NPCPage;
        public override Packet Appear() => new S.ObjectPlayer { ObjectID = ObjectID, Name = Character.Name, Class = Character.Class, Gender = Character.Gender, Level = Character.Level, Location = Location, Direction = Direction };
    }

    internal static class Program
    {
        public static Settings Settings;
        /// <summary>Every object in the world; all world state is read and changed under this lock.</summary>
        public static readonly List<MapObject> Objects = new List<MapObject>();
        public static readonly object World = new object();
        /// <summary>Accounts some connection is logged in with.</summary>
        public static readonly HashSet<AccountSettings> LoggedIn = new HashSet<AccountSettings>();
        private static uint _nextObjectID, _nextItemIndex;

        public static uint NextObjectID() => ++_nextObjectID;

        public static int NextItemIndex() => (int)++_nextItemIndex;

        public static ClientUserItem NewItem(int info, long count) =>
            new ClientUserItem(Globals.ItemInfoList.Binding.First(x => x.Index == info), count) { Index = NextItemIndex() };

        public static void Log(string text) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {text}");

        private static void Main()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            JsonSerializerOptions options = new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
            options.Converters.Add(new JsonStringEnumConverter());
            Settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path.Combine(folder, "GameServerSettings.json")), options);
            GameData.Load(Path.Combine(folder, Settings.DataFile));

            foreach (Character character in Settings.Accounts.SelectMany(x => x.Characters))
            {
                character.Bag = new ClientUserItem[Settings.InventorySize];
                character.Worn = new ClientUserItem[Enum.GetValues(typeof(EquipmentSlot)).Length];
                for (int i = 0; i < character.Inventory.Count; i++)
                {
                    character.Bag[i] = Slotted(NewItem(character.Inventory[i].Item, character.Inventory[i].Count), i);
                    character.Bag[i].CurrentDurability = character.Inventory[i].Durability;
                    character.Bag[i].Level = character.Inventory[i].Level;
                }
                foreach (SpawnSettings worn in character.Equipment)
                    character.Worn[(int)worn.Slot] = Slotted(NewItem(worn.Item, worn.Count), (int)worn.Slot);
            }
            foreach (NPCInfo npc in Globals.NPCInfoList.Binding.Where(x => x.Region?.Map != null))
                Objects.Add(new NPCObject { ObjectID = NextObjectID(), Info = npc, Map = npc.Region.Map.Index, Location = npc.Region.Location });
            foreach (SpawnSettings spawn in Settings.Monsters)
            {
                MonsterInfo info = Globals.MonsterInfoList.Binding.First(x => x.Index == spawn.Monster);
                Objects.Add(new MonsterObject { ObjectID = NextObjectID(), Info = info, HP = info.Stats[Stat.Health], Map = spawn.Map, Location = new Point(spawn.X, spawn.Y) });
            }
            foreach (SpawnSettings spawn in Settings.GroundItems)
                Objects.Add(new ItemObject { ObjectID = NextObjectID(), Item = NewItem(spawn.Item, spawn.Count), Map = spawn.Map, Location = new Point(spawn.X, spawn.Y) });

            TcpListener listener = new TcpListener(IPAddress.Loopback, Settings.Port);
            listener.Start();
            Connection.StartWorldTimer();
            Log($"Game server stand-in on 127.0.0.1:{Settings.Port}: {Settings.Accounts.Count} accounts, {Objects.Count} objects, data {Settings.DataFile}");
            for (int id = 1; ; id++)
            {
                Connection connection = new Connection(listener.AcceptTcpClient(), id);
                new Thread(connection.Run) { IsBackground = true, Name = "Connection " + id }.Start();
            }
        }

        public static ClientUserItem Slotted(ClientUserItem item, int slot)
        {
            if (item != null) item.Slot = slot;
            return item;
        }

        public static IEnumerable<PlayerObject> Players(int map) => Objects.OfType<PlayerObject>().Where(x => x.Map == map);

        public static void Broadcast(MapObject source, Packet packet, bool includeSource = false)
        {
            foreach (PlayerObject player in Players(source.Map))
                if (includeSource || player != source) player.Connection.Send(packet);
        }
    }

    internal sealed partial class Connection
    {
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly int _id;
        private AccountSettings _account;
        private PlayerObject _player;

        public Connection(TcpClient client, int id)
        {
            _client = client;
            _stream = client.GetStream();
            _id = id;
        }

        private string Who => _player != null ? _player.Character.Name : _account?.Account ?? "#" + _id;

        public void Send(Packet packet)
        {
            byte[] frame = packet.GetFrame();
            lock (_stream)
            {
                try { _stream.Write(frame, 0, frame.Length); }
                catch (IOException) { } // the reader thread sees the lost connection and cleans up
                catch (ObjectDisposedException) { }
            }
        }

        public void Run()
        {
            Program.Log($"#{_id} connected from {_client.Client.RemoteEndPoint}");
            try
            {
                Packet packet;
                while ((packet = Packet.Read(_stream)) != null)
                    lock (Program.World) { Process(packet); BeltChanged(); }
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is ObjectDisposedException)
            {
                Program.Log($"#{_id} {ex.GetType().Name}: {ex.Message}");
            }
            lock (Program.World)
            {
                LeaveGame();
                Program.Log($"#{_id} ({Who}) disconnected");
                if (_account != null) Program.LoggedIn.Remove(_account);
                _account = null;
            }
            _client.Close();
        }

        private void Process(Packet packet)
        {
            switch (packet)
            {
                case C.Login p: Login(p); break;
                case C.StartGame p: StartGame(p); break;
                case C.Logout when _observing != null: StopObserving(); break;
                case C.Logout: Logout(); break;
                case C.GMPanelRequest p when _account != null: GMPanel(p); break;
                case C.ObserverRequest p when _player != null: Observe(p.Name); break;
                case C.Chat when _player != null && ChatBanned(): break;
                case C.Walk p when _player != null: Move(p.Direction, 1); break;
                case C.Run p when _player != null: Move(p.Direction, 2); break;
                case C.Chat p when _player != null && (CombatChat(p.Text) || CosmeticChat(p.Text) || Whisper(p.Text)): break;
                case C.Chat p when _player != null: Chat(p.Text); break;
                case C.NPCCall p when _player != null: NPCCall(p.ObjectID); break;
                case C.NPCButtonPress p when _player?.NPCPage != null: NPCButton(p.ButtonID); break;
                case C.NPCClose when _player != null: _player.NPC = null; _player.NPCPage = null; break;
                case C.ItemUse p when _player != null && p.Link?.GridType == GridType.Belt: BeltUse(p.Link); break;
                case C.ItemUse p when _player != null && AlchemyScroll(p.Link) != null: LearnAlchemyRecipe(p.Link); break;
                case C.ItemUse p when _player != null && UseAutoTimeItem(p.Link): break;
                case C.ItemUse p when _player != null: ItemUse(p.Link); break;
                case C.NPCAlchemyCraft p when _player != null: AlchemyCraft(p); break;
                case C.NPCAlchemyCancel p when _player != null: AlchemyCancel(p.OperationId); break;
                case C.ItemMove p when _player != null: ItemMove(p); break;
                case C.ItemDrop p when _player != null: ItemDrop(p.Link); break;
                case C.PickUp when _player != null: PickUp(); break;
                case C.PassiveTreeRequest p when _player != null: PassiveTreeRequest(p); break;
                case C.PassiveTreeAllocate p when _player != null: PassiveTreeAllocate(p); break;
                case C.PassiveTreeReset when _player != null: PassiveTreeReset(); break;
                case C.PassiveTreeSave p when _player != null: PassiveTreeSave(p); break;
                case C.NPCSocketCombine p when _player != null: SocketCombine(p); break;
                case C.NPCSocket p when _player != null: Socket(p); break;
                case C.MythicCommand p when _player != null: MythicCommand(p); break;
                case C.CosmeticCommand p when _player != null: CosmeticCommand(p); break;
                case C.GroupInvite p when _player != null: GroupInvite(p.Name); break;
                case C.TradeRequest when _player != null: TradeRequest(); break;
                case C.FriendAdd p when _player != null: FriendAdd(p.Name); break;
                case C.Inspect p when _player != null: Inspect(p.ObjectID); break;
                case C.TownRevive when _player != null: Revive(true); break;
                case C.LocalRevive when _player != null: Revive(false); break;
                case C.GuideBookBichonProvinceTravel when _player != null: BichonProvinceTravel(); break;
                case C.SetAutoHunt p when _player != null: SetAutoHunt(p.Enabled); break;
                case C.Attack p when _player != null: Attack(p.Direction); break;
                case C.NPCSell p when _player != null: NPCSell(p); break;
                case C.NPCBuy p when _player != null: NPCBuy(p); break;
                case C.TeleportRing p when _player != null: TeleportRing(p); break;
                case Packet when _player != null && Cards.Process(_player, packet): break;
                default: Program.Log($"#{_id} ({Who}) ignored {packet.GetType().Name}"); break;
            }
        }

        private void Login(C.Login p)
        {
            if (_account != null) return;
            AccountSettings account = Program.Settings.Accounts.FirstOrDefault(x => string.Equals(x.Account, p.Account, StringComparison.OrdinalIgnoreCase));
            string refusal = account == null || account.Password != p.Password ? "Wrong account name or password."
                : Program.LoggedIn.Contains(account) ? "This account is already logged in." : null;
            refusal ??= GMLoginRefusal(account);
            Program.Log($"#{_id} login '{p.Account}': {refusal ?? "accepted"}");
            Send(new S.Login { Success = refusal == null, Message = refusal });
            if (refusal != null) return;

            _account = account;
            Program.LoggedIn.Add(account);
            Send(new S.CharacterList { Characters = account.Characters.Select(x => x.SelectInfo()).ToList() });
        }

        private void StartGame(C.StartGame p)
        {
            Character character = _account?.Characters.FirstOrDefault(x => x.Index == p.CharacterIndex);
            if (_player != null || character == null)
            {
                Send(new S.StartGame { Message = _account == null ? "Log in first." : _player != null ? "Already in the game." : "No such character." });
                return;
            }

            Stats stats = character.Stats();
            if (character.HP < 0) character.HP = stats[Stat.Health];
            if (character.MP < 0) character.MP = stats[Stat.Mana];
            character.LastLogin = DateTime.Now;
            _player = new PlayerObject { ObjectID = Program.NextObjectID(), Connection = this, Character = character, Map = character.Map, Location = new Point(character.X, character.Y), Direction = character.Direction };
            Program.Log($"#{_id} {character.Name} enters map {character.Map} at {_player.Location}");

            Send(new S.StartGame
            {
                StartInformation = new S.StartInformation
                {
                    Index = character.Index, ObjectID = _player.ObjectID, Name = character.Name, Class = character.Class, Gender = character.Gender,
                    Level = character.Level, MapIndex = character.Map, Location = _player.Location, Direction = _player.Direction,
                    CurrentHP = character.HP, CurrentMP = character.MP, Stats = stats, InventorySize = character.Bag.Length,
                    Inventory = character.Bag.Where(x => x != null).ToList(), Equipment = character.Worn.Where(x => x != null).ToList(),
                    Gold = character.Gold, GameGold = character.GameGold, IsAdmin = _account.Admin, AutoTime = TimeSpan.FromMinutes(character.AutoTimeMinutes),
                }
            });
            foreach (MapObject ob in Program.Objects.Where(x => x.Map == _player.Map))
                Send(ob.Appear());
            Program.Objects.Add(_player);
            Program.Broadcast(_player, _player.Appear());
            SendGemsAndProfessions();
            SendCosmetics();
            SendMythicState();
            SendPlayerState();
            SendAutoHuntState();
            SendWeather();
            SendHudState();
        }

        private void Logout()
        {
            if (_player != null)
            {
                LeaveGame();
                Send(new S.GameLogout { Characters = _account.Characters.Select(x => x.SelectInfo()).ToList() });
            }
            else if (_account != null)
            {
                Program.Log($"#{_id} {_account.Account} logs out");
                Program.LoggedIn.Remove(_account);
                _account = null;
                Send(new S.SelectLogout());
            }
        }

        private void LeaveGame()
        {
            if (_player == null) return;
            Cards.Leave(_player);
            Character character = _player.Character;
            character.X = _player.Location.X;
            character.Y = _player.Location.Y;
            character.Direction = _player.Direction;
            PresenceLeft();
            Program.Objects.Remove(_player);
            Program.Broadcast(_player, new S.ObjectRemove { ObjectID = _player.ObjectID });
            Program.Log($"#{_id} {character.Name} leaves the game at {_player.Location}");
            _player = null;
        }

        private bool Walkable(Point cell) =>
            cell.X >= 0 && cell.Y >= 0 && cell.X < Program.Settings.MapWidth && cell.Y < Program.Settings.MapHeight &&
            !Program.Objects.Any(x => x.Blocking && x.Map == _player.Map && x.Location == cell);

        private void Move(MirDirection direction, int distance)
        {
            Point destination = Functions.Move(_player.Location, direction, distance);
            bool ok = Enumerable.Range(1, distance).All(i => Walkable(Functions.Move(_player.Location, direction, i)));
            _player.Direction = direction;
            if (ok) _player.Location = destination;
            else Program.Log($"#{_id} {Who} cannot move {direction} to {destination}");

            Send(new S.UserLocation { Direction = _player.Direction, Location = _player.Location });
            if (ok) Program.Broadcast(_player, new S.ObjectMove { ObjectID = _player.ObjectID, Direction = direction, Location = destination, Distance = distance });
            if (ok) PresenceChanged();
        }

        private void Chat(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            Program.Log($"#{_id} {Who} says: {text}");
            S.Chat chat = new S.Chat { Text = $"{Who}: {text}", Type = MessageType.Normal };
            foreach (PlayerObject player in Program.Players(_player.Map).Where(x => Functions.InRange(x.Location, _player.Location, Program.Settings.ChatRange)))
                player.Connection.Send(chat);
        }

        private void NPCCall(uint objectID)
        {
            NPCObject npc = Program.Objects.OfType<NPCObject>().FirstOrDefault(x => x.ObjectID == objectID && x.Map == _player.Map);
            if (npc == null || npc.Info.EntryPage == null || !Functions.InRange(npc.Location, _player.Location, Program.Settings.ChatRange))
            {
                Program.Log($"#{_id} {Who} NPCCall {objectID}: no NPC in range");
                return;
            }
            Program.Log($"#{_id} {Who} NPCCall {objectID}: {npc.Info.NPCName} answers page {npc.Info.EntryPage.Index}");
            ShowPage(npc, npc.Info.EntryPage);
        }

        private void NPCButton(int buttonID)
        {
            NPCPage page = _player.NPCPage.Buttons.FirstOrDefault(x => x.ButtonID == buttonID)?.DestinationPage;
            Program.Log($"#{_id} {Who} NPC button {buttonID} on page {_player.NPCPage.Index}: {(page != null ? "page " + page.Index : "no page")}");
            if (page != null && Cards.OpenFromPage(_player, page)) return;
            if (page != null) ShowPage(_player.NPC, page);
        }

        private void ShowPage(NPCObject npc, NPCPage page)
        {
            _player.NPC = npc;
            _player.NPCPage = page;
            if (page.DialogType == NPCDialogType.Alchemy) SendAlchemyRecipes(null);
            Send(new S.NPCResponse { ObjectID = npc.ObjectID, Index = page.Index });
        }

        private ClientUserItem[] Grid(GridType grid) =>
            grid == GridType.Inventory ? _player.Character.Bag : grid == GridType.Equipment ? _player.Character.Worn : grid == GridType.Storage ? _player.Character.Storage : null;

        private ClientUserItem Cell(GridType grid, int slot)
        {
            ClientUserItem[] cells = Grid(grid);
            return cells != null && slot >= 0 && slot < cells.Length ? cells[slot] : null;
        }

        private static bool Fits(ClientUserItem item, int equipmentSlot) =>
            item == null || ((EquipmentSlot)equipmentSlot).ToString().StartsWith(item.Info.ItemType.ToString(), StringComparison.Ordinal);

        private void ItemUse(CellLinkInfo link)
        {
            ClientUserItem item = link == null ? null : Cell(link.GridType, link.Slot);
            if (link?.GridType == GridType.Inventory && LearnGemRecipe(item, link.Slot)) return;
            bool ok = link?.GridType == GridType.Inventory && item?.Info.ItemType == ItemType.Consumable;
            if (ok)
            {
                Stats stats = _player.Character.Stats();
                int health = Math.Min(item.Info.Stats[Stat.Health], stats[Stat.Health] - _player.Character.HP);
                int mana = Math.Min(item.Info.Stats[Stat.Mana], stats[Stat.Mana] - _player.Character.MP);
                _player.Character.HP += health;
                _player.Character.MP += mana;
                if (--item.Count == 0) _player.Character.Bag[link.Slot] = null;
                if (health != 0) Program.Broadcast(_player, new S.HealthChanged { ObjectID = _player.ObjectID, Change = health }, true);
                if (mana != 0) Send(new S.ManaChanged { ObjectID = _player.ObjectID, Change = mana });
            }
            Program.Log($"#{_id} {Who} uses {item?.Info.ItemName ?? "nothing"}: {(ok ? "ok" : "refused")}");
            Send(new S.ItemChanged { Link = new CellLinkInfo { GridType = link?.GridType ?? GridType.None, Slot = link?.Slot ?? 0, Count = item?.Count ?? 0 }, Success = ok });
        }

        private void ItemMove(C.ItemMove p)
        {
            ClientUserItem[] from = Grid(p.FromGrid), to = Grid(p.ToGrid);
            ClientUserItem moving = Cell(p.FromGrid, p.FromSlot), target = Cell(p.ToGrid, p.ToSlot);
            bool ok = moving != null && to != null && p.ToSlot >= 0 && p.ToSlot < to.Length && (p.FromGrid != p.ToGrid || p.FromSlot != p.ToSlot)
                && (p.ToGrid != GridType.Equipment || Fits(moving, p.ToSlot)) && (p.FromGrid != GridType.Equipment || Fits(target, p.FromSlot));
            bool merge = ok && p.MergeItem && target != null && target.InfoIndex == moving.InfoIndex && target.Count + moving.Count <= target.Info.StackSize;
            if (ok && p.MergeItem && !merge) ok = false;

            if (merge)
            {
                target.Count += moving.Count;
                from[p.FromSlot] = null;
            }
            else if (ok)
            {
                from[p.FromSlot] = Program.Slotted(target, p.FromSlot);
                to[p.ToSlot] = Program.Slotted(moving, p.ToSlot);
            }
            Program.Log($"#{_id} {Who} moves {p.FromGrid}[{p.FromSlot}] to {p.ToGrid}[{p.ToSlot}]{(p.MergeItem ? " (merge)" : "")}: {(ok ? "ok" : "refused")}");
            Send(new S.ItemMove { FromGrid = p.FromGrid, ToGrid = p.ToGrid, FromSlot = p.FromSlot, ToSlot = p.ToSlot, MergeItem = p.MergeItem, Success = ok });
        }

        private void ItemDrop(CellLinkInfo link)
        {
            ClientUserItem item = link == null ? null : Cell(link.GridType, link.Slot);
            long left = item?.Count ?? 0;
            if (item != null)
            {
                long count = Math.Max(1, Math.Min(link.Count, item.Count));
                ItemObject dropped = new ItemObject { ObjectID = Program.NextObjectID(), Map = _player.Map, Location = _player.Location, Item = new ClientUserItem(item, count) };
                left = item.Count -= count;
                if (left == 0) Grid(link.GridType)[link.Slot] = null;
                else dropped.Item.Index = Program.NextItemIndex();
                Program.Objects.Add(dropped);
                Program.Broadcast(_player, dropped.Appear(), true);
                Program.Log($"#{_id} {Who} drops {count} {item.Info.ItemName} at {_player.Location}");
            }
            Send(new S.ItemChanged { Link = new CellLinkInfo { GridType = link?.GridType ?? GridType.None, Slot = link?.Slot ?? 0, Count = left }, Success = item != null });
        }

        private void PickUp()
        {
            ClientUserItem[] bag = _player.Character.Bag;
            foreach (ItemObject ground in Program.Objects.OfType<ItemObject>().Where(x => x.Map == _player.Map && Functions.InRange(x.Location, _player.Location, _player.Character.Stats()[Stat.PickUpRadius])).ToList())
            {
                ClientUserItem stack = bag.FirstOrDefault(x => x != null && x.InfoIndex == ground.Item.InfoIndex && x.Count + ground.Item.Count <= x.Info.StackSize);
                int free = Array.IndexOf(bag, null);
                if (stack == null && free < 0)
                {
                    Send(new S.Chat { Text = "Your bag is full.", Type = MessageType.System });
                    break;
                }
                if (stack != null) stack.Count += ground.Item.Count;
                else stack = bag[free] = Program.Slotted(ground.Item, free);

                Program.Objects.Remove(ground);
                Program.Broadcast(_player, new S.ObjectRemove { ObjectID = ground.ObjectID }, true);
                Send(new S.ItemAcquired { Item = stack });
                Program.Log($"#{_id} {Who} picks up {ground.Item.Count} {ground.Item.Info.ItemName} into bag slot {stack.Slot}");
            }
        }
    }
}
