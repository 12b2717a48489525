// Part of the game server stand-in: combat, kept in this one place. A player's Attack strikes the
// living monster on the cell next to them in that direction (damage: half the level plus a roll
// of the worn MinDC..MaxDC); every change of health goes to the map as HealthChanged. A monster at
// 0 HP dies (ObjectDied), drops its spawn's Item (settings Monsters[].Item/Count) where it fell,
// lies there CorpseSeconds, and rises again at its spawn RespawnSeconds after dying. A living
// monster strikes a living player next to it every AttackDelay ms (2000 when its data has none)
// for a roll of its MinDC..MaxDC (at least 1); a player brought to 0 HP dies through
// Connection.Die. Other parts hook in through MonsterKilled (raised for every kill) and Kill.
// The world ticks every TickMilliseconds under Program.World: monsters act, corpses go, the dead
// rise, and each player's auto-hunt clock and safe zone are kept (AutoHunt.cs).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using Library;
using S = Library.Network.ServerPackets;

namespace GameServer
{
    internal sealed partial class Settings
    {
        public int CorpseSeconds { get; set; } = 4;
        public int RespawnSeconds { get; set; } = 12;
    }

    internal sealed partial class MonsterObject
    {
        public DateTime NextAttack, DeadTime;
        public bool Dead => HP <= 0;
        /// <summary>Where the settings put it (its drop and where it rises).</summary>
        public SpawnSettings Spawn;
    }

    internal static class Combat
    {
        private const int TickMilliseconds = 250;
        public static readonly Random Random = new Random();
        /// <summary>Raised for every monster killed, with the player who struck the last blow (null for none).</summary>
        public static event Action<PlayerObject, MonsterObject> MonsterKilled;

        private static Timer _timer;
        private static DateTime _lastTick;
        private static readonly List<MonsterObject> Fallen = new List<MonsterObject>();

        /// <summary>Starts the world's tick once (called when a player enters the game).</summary>
        public static void Start()
        {
            if (_timer != null) return;
            _lastTick = DateTime.Now;
            _timer = new Timer(_ => { lock (Program.World) Tick(); }, null, TickMilliseconds, TickMilliseconds);
        }

        /// <summary><paramref name="monster"/> loses <paramref name="damage"/> health; at 0 it dies by <paramref name="attacker"/>'s hand.</summary>
        public static void Damage(MonsterObject monster, int damage, PlayerObject attacker)
        {
            damage = Math.Min(Math.Max(1, damage), monster.HP);
            if (monster.Dead || damage <= 0) return;
            monster.HP -= damage;
            Program.Broadcast(monster, new S.HealthChanged { ObjectID = monster.ObjectID, Change = -damage });
            Hud.MonsterChanged(monster);
            Program.Log($"{attacker?.Character.Name ?? "?"} hits {monster.Info.MonsterName} for {damage} ({monster.HP} left)");
            if (monster.Dead) Kill(monster, attacker);
        }

        /// <summary>The monster dies where it stands: the map sees it fall and its drop appear.</summary>
        public static void Kill(MonsterObject monster, PlayerObject killer)
        {
            monster.HP = 0;
            monster.Blocking = false;
            monster.DeadTime = DateTime.Now;
            Fallen.Add(monster);
            Program.Broadcast(monster, new S.ObjectDied { ObjectID = monster.ObjectID, Location = monster.Location, Direction = monster.Direction });
            SpawnSettings spawn = SpawnOf(monster);
            if (spawn?.Item > 0)
            {
                ItemObject drop = new ItemObject { ObjectID = Program.NextObjectID(), Map = monster.Map, Location = monster.Location, Item = Program.NewItem(spawn.Item, spawn.Count) };
                Program.Objects.Add(drop);
                Program.Broadcast(drop, drop.Appear());
            }
            Program.Log($"{monster.Info.MonsterName} dies at {monster.Location}{(spawn?.Item > 0 ? $", dropping item {spawn.Item}" : "")}");
            MonsterKilled?.Invoke(killer, monster);
        }

        private static SpawnSettings SpawnOf(MonsterObject monster) =>
            monster.Spawn ??= Program.Settings.Monsters.FirstOrDefault(x => x.Monster == monster.Info.Index && x.Map == monster.Map && x.X == monster.Location.X && x.Y == monster.Location.Y);

        private static void Tick()
        {
            DateTime now = DateTime.Now;
            TimeSpan elapsed = now - _lastTick;
            _lastTick = now;

            List<PlayerObject> players = Program.Objects.OfType<PlayerObject>().ToList();
            foreach (MonsterObject monster in Program.Objects.OfType<MonsterObject>().Where(x => !x.Dead && now >= x.NextAttack).ToList())
            {
                PlayerObject target = players.FirstOrDefault(x => x.Map == monster.Map && !x.Connection.Dead && Functions.Distance(x.Location, monster.Location) == 1);
                if (target == null) continue;
                monster.NextAttack = now.AddMilliseconds(monster.Info.AttackDelay > 0 ? monster.Info.AttackDelay : 2000);
                int damage = Math.Max(1, Random.Next(monster.Info.Stats[Stat.MinDC], Math.Max(monster.Info.Stats[Stat.MinDC], monster.Info.Stats[Stat.MaxDC]) + 1));
                target.Connection.TakeDamage(damage, monster.Info.MonsterName);
            }

            foreach (MonsterObject monster in Fallen.ToList())
            {
                if (Program.Objects.Contains(monster) && now >= monster.DeadTime.AddSeconds(Program.Settings.CorpseSeconds))
                {
                    Program.Objects.Remove(monster);
                    Program.Broadcast(monster, new S.ObjectRemove { ObjectID = monster.ObjectID });
                }
                if (now < monster.DeadTime.AddSeconds(Program.Settings.RespawnSeconds)) continue;
                Fallen.Remove(monster);
                SpawnSettings spawn = SpawnOf(monster);
                monster.HP = monster.Info.Stats[Stat.Health];
                monster.Blocking = true;
                if (spawn != null) monster.Location = new Point(spawn.X, spawn.Y);
                if (!Program.Objects.Contains(monster)) Program.Objects.Add(monster);
                Program.Broadcast(monster, monster.Appear());
                Hud.MonsterChanged(monster);
                Program.Log($"{monster.Info.MonsterName} rises again at {monster.Location}");
            }

            foreach (PlayerObject player in players)
                player.Connection.AutoHuntTick(elapsed);
        }
    }

    internal sealed partial class Connection
    {
        private void Attack(MirDirection direction)
        {
            if (Dead) return;
            _player.Direction = direction;
            Point cell = Functions.Move(_player.Location, direction);
            MonsterObject monster = Program.Objects.OfType<MonsterObject>().FirstOrDefault(x => x.Map == _player.Map && x.Location == cell && !x.Dead);
            if (monster == null) return;
            Stats stats = _player.Character.Stats();
            Combat.Damage(monster, _player.Character.Level / 2 + Combat.Random.Next(stats[Stat.MinDC], Math.Max(stats[Stat.MinDC], stats[Stat.MaxDC]) + 1), _player);
        }

        /// <summary>The player loses <paramref name="damage"/> health to <paramref name="cause"/>, dying at 0.</summary>
        public void TakeDamage(int damage, string cause)
        {
            if (_player == null || Dead) return;
            Character character = _player.Character;
            int change = Math.Min(damage, character.HP);
            Program.Broadcast(_player, new S.HealthChanged { ObjectID = _player.ObjectID, Change = -change }, true);
            if (change < character.HP) character.HP -= change;
            else Die(cause);
        }
    }
}
