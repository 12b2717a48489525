// Part of the game server stand-in: the guide book's boat to Bichon Province (Library.IslandTravel).
// A character whose settings unlock the trip (BichonTravelUnlocked) may take it from any map but
// the destination; the departure answers IslandTravelStart with the destination map, and after
// IslandTravel.DurationMilliseconds the player arrives there (MapChanged, then the objects of that
// map). ChangeMap is the one way a player changes map (the boat, the town revive).
using System;
using System.Drawing;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading;
using Library;
using Library.SystemModels;
using S = Library.Network.ServerPackets;

namespace GameServer
{
    internal sealed partial class Character
    {
        public bool BichonTravelUnlocked { get; set; }
        /// <summary>The boat under way (its arrival timer): set at the departure, cleared on arrival.</summary>
        [JsonIgnore] public Timer Boat;
    }

    internal sealed partial class Connection
    {
        private static MapInfo Map(int index) => Globals.MapInfoList.Binding.FirstOrDefault(x => x.Index == index);

        private static MapInfo BichonProvince =>
            Globals.MapInfoList.Binding.FirstOrDefault(x => string.Equals(x.FileName, IslandTravel.DestinationFile, StringComparison.OrdinalIgnoreCase));

        private bool BichonTravelUnlocked()
        {
            Character character = _player.Character;
            MapInfo destination = BichonProvince;
            return character.BichonTravelUnlocked && !Dead && destination != null && destination.Index != _player.Map &&
                   IslandTravel.CanChangeMap(Map(_player.Map)?.FileName, destination.FileName, character.Boat != null, completing: true);
        }

        private void SendTravelState() => Send(new S.GuideBookTravelState { Unlocked = BichonTravelUnlocked() });

        private void BichonProvinceTravel()
        {
            bool ok = BichonTravelUnlocked();
            Program.Log($"#{_id} {Who} asks for the boat to {IslandTravel.DestinationFile}: {(ok ? "departs" : "refused")}");
            if (!ok)
            {
                Send(new S.Chat { Text = "You cannot travel to Bichon Province now.", Type = MessageType.System });
                SendTravelState();
                return;
            }

            PlayerObject traveller = _player;
            MapInfo destination = BichonProvince;
            traveller.Character.Boat = new Timer(_ =>
            {
                lock (Program.World)
                {
                    traveller.Character.Boat.Dispose();
                    traveller.Character.Boat = null;
                    if (_player != traveller) return;
                    ChangeMap(destination.Index, new Point(Program.Settings.TownX, Program.Settings.TownY));
                    Program.Log($"#{_id} {Who} arrives in {destination.Description}");
                    SendTravelState();
                    PresenceChanged();
                }
            }, null, IslandTravel.DurationMilliseconds, Timeout.Infinite);
            Send(new S.IslandTravelStart { DestinationMap = destination.Index });
            SendTravelState();
        }

        /// <summary>Takes the player off their map and puts them on <paramref name="map"/> at <paramref name="location"/>.</summary>
        private void ChangeMap(int map, Point location)
        {
            Program.Broadcast(_player, new S.ObjectRemove { ObjectID = _player.ObjectID });
            _player.Map = _player.Character.Map = map;
            _player.Location = location;
            Send(new S.MapChanged { MapIndex = map, Location = location, Direction = _player.Direction });
            foreach (MapObject ob in Program.Objects.Where(x => x.Map == map && x != _player))
                Send(ob.Appear());
            Program.Broadcast(_player, _player.Appear());
        }
    }
}
