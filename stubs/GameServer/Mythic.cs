// Stand-in server: Mythic+ dungeons. The settings' MythicDungeons are the catalogue, sent when the
// game starts and on request. A run starts with a key item from the bag (taken; its Level is the
// key level) for a dungeon that takes that key at that level; its timer runs from then. Every
// monster the player kills (Combat.MonsterKilled) counts as an enemy, a boss, or the final boss
// once the other objectives are done; every death (Die) is counted and costs DeathPenalty. The
// chat lines "@kill <monster>" and "@die" kill a monster near the player, or the player, at once.
// Killing the final boss opens the chest; claiming it gives the key back upgraded by the time
// tier (+3 / +2 / +1, -1 in overtime). Abandoning an unfinished run gives the key back one level
// lower. Each change is sent as MythicRunUpdate; each command is answered with MythicCommandResult.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading;
using Library;
using Library.Mythic;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace GameServer
{
    internal sealed partial class Settings
    {
        public List<ClientMythicDungeonInfo> MythicDungeons { get; set; } = new List<ClientMythicDungeonInfo>();
    }

    internal sealed partial class Character
    {
        [JsonIgnore] public ClientMythicRunInfo MythicRun;
        /// <summary>The key the run was started with (to give back) and the key levels the run's result adds.</summary>
        [JsonIgnore] public ClientUserItem MythicKey;
        [JsonIgnore] public int MythicUpgrade;
        [JsonIgnore] public Timer MythicTimer;
    }

    internal sealed partial class Connection
    {
        private static readonly TimeSpan DeathPenalty = TimeSpan.FromSeconds(5);
        private static int _mythicRequests;

        private static bool _mythicHooked;

        private void SendMythicState()
        {
            if (!_mythicHooked) Combat.MonsterKilled += MythicKill;
            _mythicHooked = true;
            Send(new S.MythicCatalog { Dungeons = Program.Settings.MythicDungeons });
            Send(new S.MythicRunUpdate { Run = _player.Character.MythicRun ?? new ClientMythicRunInfo() });
        }

        private void MythicCommand(C.MythicCommand p)
        {
            if (p.Action == MythicCommandAction.RequestState)
            {
                SendMythicState();
                return;
            }

            string message = p.Action == MythicCommandAction.Start ? MythicStart(p.DungeonId, p.KeyInventorySlot, out bool accepted)
                : p.Action == MythicCommandAction.Abandon ? MythicAbandon(out accepted)
                : p.Action == MythicCommandAction.ClaimReward ? MythicClaim(out accepted)
                : Refuse("Unknown Mythic+ command.", out accepted);
            string id = "M" + Interlocked.Increment(ref _mythicRequests);
            Program.Log($"#{_id} {Who} Mythic+ {p.Action} ({id}): {(accepted ? "accepted" : "refused")}: {message}");
            Send(new S.MythicCommandResult { RequestId = id, Accepted = accepted, Message = message });
        }

        private static string Refuse(string message, out bool accepted)
        {
            accepted = false;
            return message;
        }

        private string MythicStart(int dungeonId, int slot, out bool accepted)
        {
            Character character = _player.Character;
            ClientMythicDungeonInfo dungeon = Program.Settings.MythicDungeons.FirstOrDefault(x => x.Id == dungeonId);
            ClientUserItem key = Cell(GridType.Inventory, slot);
            int level = Math.Max(1, key?.Level ?? 0);
            int minimum = Math.Max(1, dungeon?.MinimumKeyLevel ?? 0), maximum = Math.Max(minimum, dungeon?.MaximumKeyLevel ?? 0);
            if (character.MythicRun != null) return Refuse("You already have a Mythic+ run; abandon it first.", out accepted);
            if (dungeon == null || !dungeon.Enabled) return Refuse("That Mythic+ dungeon is closed.", out accepted);
            if (key == null || key.InfoIndex != dungeon.KeyItemInfoIndex) return Refuse($"That item is not a key for {dungeon.Name}.", out accepted);
            if (level < minimum || level > maximum) return Refuse($"{dungeon.Name} takes keys from +{minimum} to +{maximum}.", out accepted);

            character.Bag[slot] = null;
            Send(new S.ItemChanged { Link = new CellLinkInfo { GridType = GridType.Inventory, Slot = slot, Count = 0 }, Success = true });

            DateTime now = DateTime.Now;
            TimeSpan limit = TimeSpan.FromMinutes(Math.Max(1, dungeon.TimeLimitMinutes));
            character.MythicKey = key;
            character.MythicRun = new ClientMythicRunInfo
            {
                Active = true, DungeonName = dungeon.Name, KeyLevel = level, Affixes = Affixes(level, now),
                Deadline = now + limit, TwoLevelDeadline = now + TimeSpan.FromTicks(limit.Ticks * 4 / 5), ThreeLevelDeadline = now + TimeSpan.FromTicks(limit.Ticks * 3 / 5),
                EnemyTotal = Math.Max(0, dungeon.RequiredEnemyKills), BossTotal = Math.Max(0, dungeon.RequiredBossKills),
            };
            character.MythicTimer = new Timer(_ => { lock (Program.World) MythicOvertime(character); }, null, limit, Timeout.InfiniteTimeSpan);
            MythicProgress();
            accepted = true;
            return $"{dungeon.Name} +{level} has begun: {limit.TotalMinutes:0} minutes.";
        }

        /// <summary>Fortified and Tyrannical take turns by week; Hardened joins from +4 and Relentless from +7.</summary>
        private static string Affixes(int level, DateTime now)
        {
            List<string> affixes = new List<string> { now.DayOfYear / 7 % 2 == 0 ? "Fortified" : "Tyrannical" };
            if (level >= 4) affixes.Add("Hardened");
            if (level >= 7) affixes.Add("Relentless");
            return string.Join(", ", affixes);
        }

        private static void MythicOvertime(Character character)
        {
            ClientMythicRunInfo run = character.MythicRun;
            if (run == null || run.FinalBossKilled || run.Overtime) return;
            run.Overtime = true;
            Program.Objects.OfType<PlayerObject>().FirstOrDefault(x => x.Character == character)?.Connection.Send(new S.MythicRunUpdate { Run = run });
        }

        /// <summary>Marks what the counts have reached and sends the run.</summary>
        private void MythicProgress()
        {
            ClientMythicRunInfo run = _player.Character.MythicRun;
            run.Overtime |= DateTime.Now > run.Deadline && !run.FinalBossKilled;
            if (run.EnemyKills >= run.EnemyTotal && run.BossKills >= run.BossTotal) run.ObjectivesComplete = run.FinalBossSpawned = true;
            Program.Log($"#{_id} {Who} Mythic+ {run.DungeonName} +{run.KeyLevel}: {run.EnemyKills}/{run.EnemyTotal} enemies, {run.BossKills}/{run.BossTotal} bosses, final boss {(run.FinalBossKilled ? "killed" : run.FinalBossSpawned ? "up" : "locked")}, {run.Deaths} deaths{(run.RewardClaimed ? ", chest claimed" : "")}");
            Send(new S.MythicRunUpdate { Run = run });
        }

        /// <summary>
        /// "@kill &lt;monster&gt;" (a living monster of that name near the player falls to them at once,
        /// through Combat.Kill: the Demon Lord is too strong to fight down here) and "@die" (the player
        /// dies, through Die); false for other chat.
        /// </summary>
        private bool CombatChat(string text)
        {
            string[] words = text?.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries) ?? new string[0];
            if (words.Length == 0 || (words[0] != "@kill" && words[0] != "@die")) return false;
            if (words[0] == "@die")
            {
                Send(new S.Chat { Text = "You die.", Type = MessageType.System });
                Die("@die");
                return true;
            }

            MonsterObject monster = Program.Objects.OfType<MonsterObject>().FirstOrDefault(x => x.Map == _player.Map && !x.Dead
                && string.Equals(x.Info.MonsterName, words.Length > 1 ? words[1] : null, StringComparison.OrdinalIgnoreCase) && Functions.InRange(x.Location, _player.Location, Program.Settings.ChatRange));
            Send(new S.Chat { Text = monster == null ? "There is no such monster near you." : $"You kill {monster.Info.MonsterName}.", Type = MessageType.System });
            if (monster != null) Combat.Kill(monster, _player);
            return true;
        }

        /// <summary>Combat.MonsterKilled: a kill by a player in a run counts as an enemy, a boss, or the final boss once the other objectives are done.</summary>
        private static void MythicKill(PlayerObject killer, MonsterObject monster)
        {
            ClientMythicRunInfo run = killer?.Character.MythicRun;
            if (run == null || run.FinalBossKilled) return;
            if (monster.Info.IsBoss && run.FinalBossSpawned)
            {
                DateTime now = DateTime.Now;
                run.FinalBossKilled = run.RewardChestAvailable = true;
                killer.Character.MythicUpgrade = now > run.Deadline ? -1 : now <= run.ThreeLevelDeadline ? 3 : now <= run.TwoLevelDeadline ? 2 : 1;
                killer.Character.MythicTimer?.Dispose();
            }
            else if (monster.Info.IsBoss) run.BossKills = Math.Min(run.BossTotal, run.BossKills + 1);
            else run.EnemyKills++;
            killer.Connection.MythicProgress();
        }

        /// <summary>Called by Die: a death in a run is counted and brings its deadlines DeathPenalty closer.</summary>
        private void MythicDeath()
        {
            ClientMythicRunInfo run = _player.Character.MythicRun;
            if (run == null || run.FinalBossKilled) return;
            run.Deaths++;
            run.Deadline -= DeathPenalty;
            run.TwoLevelDeadline -= DeathPenalty;
            run.ThreeLevelDeadline -= DeathPenalty;
            _player.Character.MythicTimer?.Change(run.Deadline > DateTime.Now ? run.Deadline - DateTime.Now : TimeSpan.Zero, Timeout.InfiniteTimeSpan);
            MythicProgress();
        }

        private string MythicClaim(out bool accepted)
        {
            Character character = _player.Character;
            ClientMythicRunInfo run = character.MythicRun;
            if (run?.RewardChestAvailable != true) return Refuse("There is no Mythic+ chest to claim.", out accepted);
            if (run.RewardClaimed) return Refuse("You have already claimed this chest.", out accepted);
            ClientUserItem key = GiveKey(Math.Max(1, run.KeyLevel + character.MythicUpgrade));
            if (key == null) return Refuse("Your bag is full.", out accepted);

            run.RewardClaimed = true;
            MythicProgress();
            accepted = true;
            return $"Chest claimed: {key.Info.ItemName} +{key.Level} ({(character.MythicUpgrade < 0 ? "-1, overtime" : "+" + character.MythicUpgrade)}).";
        }

        private string MythicAbandon(out bool accepted)
        {
            Character character = _player.Character;
            ClientMythicRunInfo run = character.MythicRun;
            if (run == null) return Refuse("You have no Mythic+ run.", out accepted);
            ClientUserItem key = run.FinalBossKilled ? null : GiveKey(Math.Max(1, run.KeyLevel - 1));
            if (!run.FinalBossKilled && key == null) return Refuse("Your bag is full: make room for your key.", out accepted);

            character.MythicTimer?.Dispose();
            character.MythicRun = null;
            Send(new S.MythicRunUpdate { Run = new ClientMythicRunInfo() });
            accepted = true;
            return key != null ? $"Run abandoned: your key drops to +{key.Level}." : run.RewardClaimed ? "Run closed." : "Run closed; the unclaimed chest is lost.";
        }

        /// <summary>The run's key, at <paramref name="level"/>, into the first free bag slot; null when the bag is full.</summary>
        private ClientUserItem GiveKey(int level)
        {
            ClientUserItem[] bag = _player.Character.Bag;
            int free = Array.IndexOf(bag, null);
            if (free < 0) return null;
            ClientUserItem key = bag[free] = Program.Slotted(new ClientUserItem(_player.Character.MythicKey, 1) { Level = level, Index = Program.NextItemIndex() }, free);
            Send(new S.ItemAcquired { Item = key });
            return key;
        }
    }
}
