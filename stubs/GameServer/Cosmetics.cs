// Stand-in server: cosmetics. Each character's wardrobe (the unlocked cosmetics, which is worn,
// which parts are hidden) comes from the settings ("Cosmetics"). A player's look is the worn,
// unhidden cosmetic of each part (its item's Shape), else the worn weapon or helmet, else none
// (-1); it is sent to everyone on the map when the player enters or changes it, and the players
// already there are sent to the newcomer. Equip, Clear and SetHidden are answered with a result.
// The client has no wardrobe window, so the chat line "@cosmetic equip|clear|hide|show <part>
// [<item index>]" sends the same command as the packet.
using System;
using System.Collections.Generic;
using System.Linq;
using Library;
using Library.Cosmetics;
using Library.SystemModels;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace GameServer
{
    internal sealed partial class Character
    {
        public List<ClientCosmeticUnlock> Cosmetics { get; set; } = new List<ClientCosmeticUnlock>();
    }

    internal sealed partial class Connection
    {
        private static S.CosmeticAppearance Appearance(PlayerObject player)
        {
            Character character = player.Character;
            int Shape(CosmeticType type, EquipmentSlot? slot)
            {
                ClientCosmeticUnlock worn = character.Cosmetics.FirstOrDefault(x => x.Type == type && x.Equipped && !x.Hidden);
                ItemInfo info = worn != null ? Globals.ItemInfoList.Binding.FirstOrDefault(x => x.Index == worn.ItemInfoIndex) : slot != null ? character.Worn[(int)slot]?.Info : null;
                return info?.Shape ?? -1;
            }
            return new S.CosmeticAppearance
            {
                ObjectID = player.ObjectID, Weapon = Shape(CosmeticType.Weapon, EquipmentSlot.Weapon), Costume = Shape(CosmeticType.Costume, null),
                Helmet = Shape(CosmeticType.Helmet, EquipmentSlot.Helmet), Wings = Shape(CosmeticType.Wings, null),
            };
        }

        /// <summary>On entering the game: the wardrobe, this player's look to all on the map, theirs to this player.</summary>
        private void SendCosmetics()
        {
            Send(new S.CosmeticWardrobe { Unlocks = _player.Character.Cosmetics });
            Program.Broadcast(_player, Appearance(_player), true);
            foreach (PlayerObject other in Program.Players(_player.Map).Where(x => x != _player))
                Send(Appearance(other));
        }

        private void CosmeticCommand(C.CosmeticCommand p)
        {
            List<ClientCosmeticUnlock> unlocks = _player.Character.Cosmetics;
            ClientCosmeticUnlock unlock = unlocks.FirstOrDefault(x => x.Type == p.Type && x.ItemInfoIndex == p.ItemInfoIndex);
            string refusal = null, done;
            switch (p.Action)
            {
                case CosmeticCommandAction.RequestState:
                    Send(new S.CosmeticWardrobe { Unlocks = unlocks });
                    Send(Appearance(_player));
                    return;
                case CosmeticCommandAction.Equip:
                    if (unlock == null) refusal = $"You have not unlocked that {p.Type} cosmetic.";
                    else foreach (ClientCosmeticUnlock x in unlocks.Where(x => x.Type == p.Type)) x.Equipped = x == unlock;
                    done = $"{p.Type} cosmetic worn.";
                    break;
                case CosmeticCommandAction.Clear:
                    if (!unlocks.Any(x => x.Type == p.Type && x.Equipped)) refusal = $"You wear no {p.Type} cosmetic.";
                    else foreach (ClientCosmeticUnlock x in unlocks.Where(x => x.Type == p.Type)) x.Equipped = false;
                    done = $"{p.Type} cosmetic removed.";
                    break;
                case CosmeticCommandAction.SetHidden:
                    if (!unlocks.Any(x => x.Type == p.Type)) refusal = $"You have no {p.Type} cosmetic.";
                    else foreach (ClientCosmeticUnlock x in unlocks.Where(x => x.Type == p.Type)) x.Hidden = p.Hidden;
                    done = $"{p.Type} cosmetic {(p.Hidden ? "hidden" : "shown")}.";
                    break;
                default:
                    refusal = done = "Unknown cosmetic command.";
                    break;
            }

            Program.Log($"#{_id} {Who} cosmetic {p.Action} {p.Type} {p.ItemInfoIndex}: {refusal ?? done}");
            Send(new S.CosmeticCommandResult { Success = refusal == null, Message = refusal ?? done });
            if (refusal != null) return;
            Send(new S.CosmeticWardrobe { Unlocks = unlocks });
            Program.Broadcast(_player, Appearance(_player), true);
        }

        /// <summary>"@cosmetic equip|clear|hide|show &lt;part&gt; [&lt;item index&gt;]" in chat; false for other chat.</summary>
        private bool CosmeticChat(string text)
        {
            string[] words = text?.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) ?? new string[0];
            if (words.Length == 0 || words[0] != "@cosmetic") return false;
            string[] actions = { "equip", "clear", "hide", "show" };
            int action = words.Length > 1 ? Array.IndexOf(actions, words[1].ToLowerInvariant()) : -1;
            int item = 0;
            if (action < 0 || words.Length < 3 || !Enum.TryParse(words[2], true, out CosmeticType type) || (action == 0 && (words.Length < 4 || !int.TryParse(words[3], out item))))
            {
                Send(new S.Chat { Text = "Usage: @cosmetic equip|clear|hide|show <Weapon|Costume|Helmet|Wings> [<item index>]", Type = MessageType.System });
                return true;
            }
            CosmeticCommand(new C.CosmeticCommand
            {
                Action = action == 0 ? CosmeticCommandAction.Equip : action == 1 ? CosmeticCommandAction.Clear : CosmeticCommandAction.SetHidden,
                Type = type, ItemInfoIndex = item, Hidden = action == 2,
            });
            return true;
        }
    }
}
