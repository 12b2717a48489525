// Part of the game server stand-in: what the client's HUD reads. The master/student partner is the
// other character in the game (the higher level is the master): each learns where the other is
// when entering, when the other moves and when the other leaves. A character's quest log comes
// from its settings (Quests: quest, tracked, task progress) and a kill task counts the kills of its
// monster (QuestTask.Monster). Each monster's data (health, stats, boss phase: the Demon Lord's
// by DemonLordRules) goes out when it is seen and whenever its health changes. The belt links
// bag slots (settings Belt: a bag slot per belt slot, -1 for none); the client links the Index of
// the item in each, sent again whenever it changes. ItemUse on a belt slot uses the linked bag item.
using System;
using System.Collections.Generic;
using System.Linq;
using Library;
using Library.SystemModels;
using S = Library.Network.ServerPackets;

namespace GameServer
{
    internal sealed class QuestSettings
    {
        public int Quest { get; set; }
        public bool Track { get; set; } = true;
        public bool Completed { get; set; }
        /// <summary>Progress by task Index.</summary>
        public Dictionary<int, long> Tasks { get; set; } = new Dictionary<int, long>();
    }

    internal sealed partial class Character
    {
        public List<QuestSettings> Quests { get; set; } = new List<QuestSettings>();
        public List<int> Belt { get; set; } = new List<int>();
    }

    internal static class Hud
    {
        static Hud() => Combat.MonsterKilled += QuestKill;

        /// <summary>Hooks the quest counting into combat once (called at every entry; the static constructor runs once).</summary>
        public static void Start() { }

        public static S.ObjectData ObjectData(MonsterObject monster)
        {
            long maximum = monster.Info.Stats[Stat.Health];
            bool phases = monster.Info.AI == DemonLordRules.AI;
            return new S.ObjectData
            {
                ObjectID = monster.ObjectID, MonsterIndex = monster.Info.Index, Health = Math.Max(0, monster.HP), MaxHealth = maximum,
                BossPhase = phases ? DemonLordRules.Phase(monster.HP, maximum) : 0, BossPhaseCount = phases ? 3 : 0, Stats = monster.Info.Stats,
            };
        }

        /// <summary>The map learns the monster's data (after its health changed or it rose again).</summary>
        public static void MonsterChanged(MonsterObject monster) => Program.Broadcast(monster, ObjectData(monster));

        private static void QuestKill(PlayerObject killer, MonsterObject monster)
        {
            if (killer == null) return;
            bool changed = false;
            foreach (QuestSettings quest in killer.Character.Quests.Where(x => !x.Completed))
                foreach (QuestTask task in Globals.QuestInfoList.Binding.FirstOrDefault(x => x.Index == quest.Quest)?.Tasks.Where(x => x.Monster == monster.Info) ?? Enumerable.Empty<QuestTask>())
                {
                    quest.Tasks.TryGetValue(task.Index, out long amount);
                    if (amount >= task.Amount) continue;
                    quest.Tasks[task.Index] = amount + 1;
                    changed = true;
                    Program.Log($"{killer.Character.Name}: quest {quest.Quest} task {task.Index} {amount + 1}/{task.Amount}");
                }
            if (changed) killer.Connection.SendQuestLog();
        }
    }

    internal sealed partial class Connection
    {
        /// <summary>At entry: the quest log, the belt links, the data of the monsters in sight and the master/student presence both ways.</summary>
        private void SendHudState()
        {
            Hud.Start();
            SendQuestLog();
            Send(new S.BeltLinks { ItemIndexes = _beltLinks = BeltLinks() });
            foreach (MonsterObject monster in Program.Objects.OfType<MonsterObject>().Where(x => x.Map == _player.Map))
                Send(Hud.ObjectData(monster));
            PresenceChanged();
        }

        public void SendQuestLog() => Send(new S.QuestLog
        {
            Quests = _player.Character.Quests.Select(q => new ClientUserQuest
            {
                QuestIndex = q.Quest, Track = q.Track, Completed = q.Completed,
                Tasks = q.Tasks.Select(t => new ClientUserQuestTask { TaskIndex = t.Key, Amount = t.Value }).ToList(),
            }).ToList(),
        });

        private PlayerObject Partner(PlayerObject player) => Program.Objects.OfType<PlayerObject>().FirstOrDefault(x => x != player);

        private static S.MasterStudentPresence Presence(PlayerObject player, PlayerObject partner, bool online) => new S.MasterStudentPresence
        {
            Partner = new ClientMasterStudentInfo
            {
                Name = partner.Character.Name, Level = partner.Character.Level, Online = online, X = partner.Location.X, Y = partner.Location.Y,
                MapName = Globals.MapInfoList.Binding.FirstOrDefault(x => x.Index == partner.Map)?.Description ?? partner.Map.ToString(),
            },
            IsMaster = partner.Character.Level > player.Character.Level,
            InExperienceRange = player.Map == partner.Map && Functions.InRange(player.Location, partner.Location, Program.Settings.ChatRange),
            Dead = partner.Connection.Dead,
        };

        /// <summary>This character entered, moved, died, revived, arrived by boat or changed level: both it and its partner learn where the other is.</summary>
        private void PresenceChanged()
        {
            PlayerObject partner = Partner(_player);
            if (partner == null) return;
            Send(Presence(_player, partner, true));
            partner.Connection.Send(Presence(partner, _player, true));
        }

        /// <summary>This character leaves: its partner sees it offline.</summary>
        private void PresenceLeft()
        {
            PlayerObject partner = Partner(_player);
            partner?.Connection.Send(Presence(partner, _player, false));
        }

        /// <summary>The links the client holds: the Index of the item in each linked bag slot.</summary>
        private List<int> _beltLinks = new List<int>();

        private List<int> BeltLinks() => Enumerable.Range(0, 6).Select(i => BeltItem(i)?.Index ?? 0).ToList();

        /// <summary>After each request: a linked bag slot that now holds another item (a stack used up, bought again, moved) gives the client its new link.</summary>
        private void BeltChanged()
        {
            if (_player == null) return;
            List<int> links = BeltLinks();
            if (!links.SequenceEqual(_beltLinks)) Send(new S.BeltLinks { ItemIndexes = _beltLinks = links });
        }

        private ClientUserItem BeltItem(int slot)
        {
            List<int> belt = _player.Character.Belt;
            int bag = slot >= 0 && slot < belt.Count ? belt[slot] : -1;
            return bag >= 0 && bag < _player.Character.Bag.Length ? _player.Character.Bag[bag] : null;
        }

        /// <summary>A belt slot is used as the bag item it links.</summary>
        private void BeltUse(CellLinkInfo link)
        {
            ClientUserItem item = BeltItem(link.Slot);
            Program.Log($"#{_id} {Who} uses belt slot {link.Slot}: {item?.Info.ItemName ?? "nothing linked"}");
            ItemUse(new CellLinkInfo { GridType = GridType.Inventory, Slot = item?.Slot ?? -1, Count = link.Count });
        }
    }
}
