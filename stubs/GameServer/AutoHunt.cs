// Part of the game server stand-in: what auto-hunt asks of the server. Auto-time (the
// character's AutoTimeMinutes, plus Duration minutes for each auto-time item used: Shape
// AutoTimeItemShape) counts down only while the client has auto-hunt on (SetAutoHunt) and stops
// at zero; the time left goes to the client as AutoTimeChanged each second. The town's
// safe zone is every cell within SafeZoneRadius of the town point on the town map (Revive.cs);
// the client is told when the user steps in or out (SafeZoneChanged). A Sell page's NPC buys the
// bag items it deals in (NPCSell) and a page's goods are bought (NPCBuy), at Price per item
// (half back on a sale), with GoldChanged. The storage (StorageSize cells, StorageItems at start)
// is an item grid like the bag: ItemMove carries items in and out. A worn Sorcery Ring
// (Stat.SorceryRing) teleports to a map (TeleportRing), onto the asked cell or a free one.
using System;
using System.Drawing;
using System.Linq;
using System.Text.Json.Serialization;
using Library;
using Library.SystemModels;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace GameServer
{
    internal sealed partial class Settings
    {
        public int SafeZoneRadius { get; set; } = 9;
        public int StorageSize { get; set; } = 32;
        /// <summary>The Shape of the items whose use grants Stats[Duration] minutes of auto-time (the client's Config.AutoTimeItemShape).</summary>
        public int AutoTimeItemShape { get; set; } = 90;
    }

    internal sealed partial class Character
    {
        [JsonIgnore] public double AutoTimeLeft = -1;
        [JsonIgnore] public bool AutoHunting;
        [JsonIgnore] public bool? InSafeZone;
        [JsonIgnore] public ClientUserItem[] Storage;
    }

    internal sealed partial class Connection
    {
        /// <summary>What one item is worth at an NPC: 10 gold, doubled with each rarity step.</summary>
        private static long Price(ItemInfo info) => 10L << Math.Min(10, (int)info.Rarity);

        private void SendAutoHuntState()
        {
            Character character = _player.Character;
            if (character.AutoTimeLeft < 0) character.AutoTimeLeft = character.AutoTimeMinutes * 60;
            character.Storage ??= new ClientUserItem[Program.Settings.StorageSize];
            character.InSafeZone = null;
            character.AutoHunting = false; // until this client asks again (SetAutoHunt)
            Send(new S.AutoTimeChanged { AutoTime = (long)character.AutoTimeLeft });
            Send(new S.StorageItems { Items = character.Storage.Where(x => x != null).ToList(), Size = character.Storage.Length });
            AutoHuntTick(TimeSpan.Zero);
            Combat.Start();
        }

        /// <summary>An auto-time item from the bag grants its Duration in minutes; false for any other item.</summary>
        private bool UseAutoTimeItem(CellLinkInfo link)
        {
            ClientUserItem item = link?.GridType == GridType.Inventory ? Cell(GridType.Inventory, link.Slot) : null;
            if (item == null || item.Info.Shape != Program.Settings.AutoTimeItemShape || item.Info.Stats[Stat.Duration] <= 0) return false;
            Character character = _player.Character;
            character.AutoTimeLeft = Math.Max(0, character.AutoTimeLeft) + item.Info.Stats[Stat.Duration] * 60;
            if (--item.Count == 0) character.Bag[link.Slot] = null;
            Program.Log($"#{_id} {Who} uses {item.Info.ItemName}: {(long)character.AutoTimeLeft} s of auto-time");
            Send(new S.ItemChanged { Link = new CellLinkInfo { GridType = GridType.Inventory, Slot = link.Slot, Count = item.Count }, Success = true });
            Send(new S.AutoTimeChanged { AutoTime = (long)character.AutoTimeLeft });
            return true;
        }

        private void SetAutoHunt(bool enabled)
        {
            Character character = _player.Character;
            character.AutoHunting = enabled && character.AutoTimeLeft > 0;
            Program.Log($"#{_id} {Who} auto-hunt {(enabled ? "on" : "off")}: {(long)character.AutoTimeLeft} s of auto-time{(enabled && !character.AutoHunting ? ", none left" : "")}");
            Send(new S.AutoTimeChanged { AutoTime = (long)character.AutoTimeLeft });
        }

        /// <summary>Each world tick: the auto-time runs down while hunting, and the safe zone is kept.</summary>
        public void AutoHuntTick(TimeSpan elapsed)
        {
            if (_player == null) return;
            Character character = _player.Character;
            if (character.AutoHunting)
            {
                long before = (long)character.AutoTimeLeft;
                character.AutoTimeLeft = Math.Max(0, character.AutoTimeLeft - elapsed.TotalSeconds);
                if (character.AutoTimeLeft <= 0)
                {
                    character.AutoHunting = false;
                    Program.Log($"#{_id} {Who} has no auto-time left: auto-hunt stops");
                }
                if ((long)character.AutoTimeLeft != before) Send(new S.AutoTimeChanged { AutoTime = (long)character.AutoTimeLeft });
            }

            bool safe = _player.Map == Program.Settings.TownMap && Functions.InRange(_player.Location, new Point(Program.Settings.TownX, Program.Settings.TownY), Program.Settings.SafeZoneRadius);
            if (character.InSafeZone == safe) return;
            character.InSafeZone = safe;
            Send(new S.SafeZoneChanged { InSafeZone = safe });
        }

        private void NPCSell(C.NPCSell p)
        {
            NPCPage page = _player.NPCPage;
            long gold = 0;
            foreach (CellLinkInfo link in p.Links ?? new System.Collections.Generic.List<CellLinkInfo>())
            {
                ClientUserItem item = link.GridType == GridType.Inventory ? Cell(GridType.Inventory, link.Slot) : null;
                bool ok = page?.DialogType == NPCDialogType.Sell && item != null && item.Info.CanSell && (item.Flags & UserItemFlags.Locked) == 0
                          && (page.Types.Count == 0 || page.Types.Any(x => x.ItemType == item.Info.ItemType));
                long count = ok ? Math.Max(1, Math.Min(link.Count, item.Count)) : 0;
                if (ok)
                {
                    gold += Price(item.Info) / 2 * count;
                    if ((item.Count -= count) == 0) _player.Character.Bag[link.Slot] = null;
                }
                Program.Log($"#{_id} {Who} sells {count} {item?.Info.ItemName ?? "nothing"}: {(ok ? "ok" : "refused")}");
                Send(new S.ItemChanged { Link = new CellLinkInfo { GridType = GridType.Inventory, Slot = link.Slot, Count = item?.Count ?? 0 }, Success = ok });
            }
            if (gold == 0) return;
            _player.Character.Gold += gold;
            Send(new S.GoldChanged { Gold = _player.Character.Gold });
        }

        private void NPCBuy(C.NPCBuy p)
        {
            Character character = _player.Character;
            NPCGood good = _player.NPCPage?.Goods.FirstOrDefault(x => x.Index == p.Index);
            long amount = Math.Max(1, p.Amount), bought = 0;
            if (good?.Item != null)
                while (bought < amount && character.Gold >= Price(good.Item))
                {
                    ClientUserItem stack = character.Bag.FirstOrDefault(x => x != null && x.InfoIndex == good.Item.Index && x.Count < good.Item.StackSize);
                    int free = Array.IndexOf(character.Bag, null);
                    if (stack == null && free < 0) break;
                    long count = Math.Min(amount - bought, stack != null ? good.Item.StackSize - stack.Count : good.Item.StackSize);
                    count = Math.Min(count, character.Gold / Price(good.Item));
                    if (stack != null) stack.Count += count;
                    else stack = character.Bag[free] = Program.Slotted(Program.NewItem(good.Item.Index, count), free);
                    character.Gold -= Price(good.Item) * count;
                    bought += count;
                    Send(new S.ItemAcquired { Item = stack });
                }
            Program.Log($"#{_id} {Who} buys {bought} of {amount} {good?.Item?.ItemName ?? "(no such good)"}");
            if (bought > 0) Send(new S.GoldChanged { Gold = character.Gold });
            else Send(new S.Chat { Text = good == null ? "That is not for sale here." : "You cannot buy that now.", Type = MessageType.System });
        }

        private void TeleportRing(C.TeleportRing p)
        {
            MapInfo map = Map(p.Index);
            string refusal = Dead ? "The dead cannot teleport." : _player.Character.Stats()[Stat.SorceryRing] <= 0 ? "You wear no teleport ring."
                : map == null ? "There is no such map." : null;
            Program.Log($"#{_id} {Who} teleport ring to map {p.Index} at {p.Location}: {refusal ?? "ok"}");
            if (refusal != null)
            {
                Send(new S.Chat { Text = refusal, Type = MessageType.System });
                return;
            }

            Point location = p.Location;
            for (int tries = 0; !Free(map.Index, location) && tries < 1000; tries++)
                location = new Point(Combat.Random.Next(Program.Settings.MapWidth), Combat.Random.Next(Program.Settings.MapHeight));
            if (map.Index != _player.Map)
            {
                ChangeMap(map.Index, location);
                return;
            }
            _player.Location = location;
            Send(new S.UserLocation { Direction = _player.Direction, Location = location });
            Program.Broadcast(_player, new S.ObjectMove { ObjectID = _player.ObjectID, Direction = _player.Direction, Location = location, Distance = 1 });
        }

        private static bool Free(int map, Point cell) =>
            cell.X >= 0 && cell.Y >= 0 && cell.X < Program.Settings.MapWidth && cell.Y < Program.Settings.MapHeight &&
            !Program.Objects.Any(x => x.Blocking && x.Map == map && x.Location == cell);
    }
}
