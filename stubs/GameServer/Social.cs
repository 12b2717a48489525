// Part of the game server stand-in: the player menu's social requests, answered plainly. A group
// invitation, a trade request (to the player one step ahead facing back) and a friend request reach
// the other player as a system chat line and the asker gets the result; "/Name text" whispers to
// that player; an inspection answers InspectInfo with what the server holds of the other player.
// Friends last while the server runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Library;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace GameServer
{
    internal sealed partial class Character
    {
        [JsonIgnore] public readonly HashSet<string> Friends = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    internal sealed partial class Connection
    {
        private void Tell(string text) => Send(new S.Chat { Text = text, Type = MessageType.System });

        private static PlayerObject Online(string name) =>
            Program.Objects.OfType<PlayerObject>().FirstOrDefault(x => string.Equals(x.Character.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>"/Name text" (the player menu's message): a whisper to that player; false for other chat.</summary>
        private bool Whisper(string text)
        {
            string[] words = text?.StartsWith("/", StringComparison.Ordinal) == true ? text.Substring(1).Split(new[] { ' ' }, 2) : null;
            if (words == null || words.Length < 2 || string.IsNullOrWhiteSpace(words[1])) return false;
            PlayerObject target = Online(words[0]);
            Program.Log($"#{_id} {Who} whispers to {words[0]}: {(target == null ? "not online" : words[1])}");
            if (target == null) Tell($"{words[0]} is not online.");
            else
            {
                Send(new S.Chat { Text = $"To {target.Character.Name}: {words[1]}", Type = MessageType.WhisperOut });
                target.Connection.Send(new S.Chat { Text = $"{Who} whispers: {words[1]}", Type = MessageType.WhisperIn });
            }
            return true;
        }

        private void GroupInvite(string name)
        {
            PlayerObject target = Online(name);
            string result = target == null ? $"{name} is not online." : target == _player ? "You cannot invite yourself." : $"You invite {target.Character.Name} to your group.";
            Program.Log($"#{_id} {Who} group invite to {name}: {result}");
            Tell(result);
            if (target != null && target != _player) target.Connection.Tell($"{Who} invites you to join their group.");
        }

        private void TradeRequest()
        {
            // The player one step ahead who faces back, as PlayerInteractionLayout.FacingForTrade asks.
            System.Drawing.Point ahead = Functions.Move(_player.Location, _player.Direction, 1);
            PlayerObject target = Program.Players(_player.Map).FirstOrDefault(x => x != _player && x.Location == ahead && x.Direction == Functions.ShiftDirection(_player.Direction, 4));
            string result = target == null ? "Nobody faces you to trade with." : $"You ask {target.Character.Name} to trade.";
            Program.Log($"#{_id} {Who} trade request: {result}");
            Tell(result);
            target?.Connection.Tell($"{Who} wants to trade with you.");
        }

        private void FriendAdd(string name)
        {
            PlayerObject target = Online(name);
            string result = target == null ? $"{name} is not online." : target == _player ? "You cannot add yourself."
                : !_player.Character.Friends.Add(target.Character.Name) ? $"{target.Character.Name} is already your friend." : $"{target.Character.Name} is now your friend.";
            Program.Log($"#{_id} {Who} friend add {name}: {result} ({_player.Character.Friends.Count} friends)");
            Tell(result);
            if (result.EndsWith("now your friend.", StringComparison.Ordinal)) target.Connection.Tell($"{Who} added you as a friend.");
        }

        private void Inspect(uint objectID)
        {
            PlayerObject target = Program.Players(_player.Map).FirstOrDefault(x => x.ObjectID == objectID);
            Program.Log($"#{_id} {Who} inspects {target?.Character.Name ?? "object " + objectID}");
            if (target == null)
            {
                Tell("That player is not here.");
                return;
            }
            Character character = target.Character;
            Send(new S.InspectInfo
            {
                Name = character.Name, Class = character.Class, Gender = character.Gender, Level = character.Level,
                MapName = Map(target.Map)?.Description, Equipment = character.Worn.Where(x => x != null).ToList(),
            });
        }
    }
}
