// Part of the game server stand-in: death and revival, the one path every way to die takes (the
// "@die" chat command, a monster's blow): Die() lays the player down and tells the map
// (ObjectDied, which opens the dead user's ReviveDialog); TownRevive gets them up free at the town
// point of the settings, LocalRevive where they fell for LocalReviveCost GameGold (GameGoldChanged).
// Both answer ObjectRevive to the map, which confirms the revive to the user.
using System;
using System.Drawing;
using System.Linq;
using Library;
using S = Library.Network.ServerPackets;

namespace GameServer
{
    internal sealed partial class Settings
    {
        public int TownMap { get; set; } = 1;
        public int TownX { get; set; } = 23;
        public int TownY { get; set; } = 20;
    }

    internal sealed partial class Connection
    {
        public const int LocalReviveCost = 50;

        public bool Dead => _player?.Character.HP == 0;

        /// <summary>The player dies where they stand (nothing happens to one already dead).</summary>
        public void Die(string cause)
        {
            if (_player == null || Dead) return;
            _player.Character.HP = 0;
            Program.Log($"#{_id} {Who} dies ({cause}) at {_player.Location}");
            MythicDeath();
            Program.Broadcast(_player, new S.ObjectDied { ObjectID = _player.ObjectID, Location = _player.Location, Direction = _player.Direction }, true);
            PresenceChanged();
        }

        /// <summary>At the start of the game: the guide book's travel state, and the death of one who left dead.</summary>
        private void SendPlayerState()
        {
            SendTravelState();
            if (Dead) Send(new S.ObjectDied { ObjectID = _player.ObjectID, Location = _player.Location, Direction = _player.Direction });
        }

        private void Revive(bool town)
        {
            Character character = _player.Character;
            string refusal = !Dead ? "You are not dead." : !town && character.GameGold < LocalReviveCost ? $"You need {LocalReviveCost} GameGold to revive here." : null;
            Program.Log($"#{_id} {Who} {(town ? "town" : "local")} revive: {refusal ?? "ok"}");
            if (refusal != null)
            {
                Send(new S.Chat { Text = refusal, Type = MessageType.System });
                return;
            }

            character.HP = character.Stats()[Stat.Health];
            if (!town)
            {
                character.GameGold -= LocalReviveCost;
                Send(new S.GameGoldChanged { GameGold = character.GameGold });
            }
            else if (_player.Map != Program.Settings.TownMap) ChangeMap(Program.Settings.TownMap, new Point(Program.Settings.TownX, Program.Settings.TownY));
            else _player.Location = new Point(Program.Settings.TownX, Program.Settings.TownY);
            Program.Broadcast(_player, new S.ObjectRevive { ObjectID = _player.ObjectID, Location = _player.Location, CurrentHP = character.HP }, true);
            PresenceChanged();
        }
    }
}
