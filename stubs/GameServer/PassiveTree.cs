// Stand-in server: the passive tree. One tree per playable class, first the class's part of
// PassiveTreeDefinition.CreateDefault (PassiveTreeClasses.Split); each character keeps the nodes
// it bought, and its points come from its level (PassiveTreeDefinition.Points). Buying is checked
// with PassiveTreeDefinition.CanAllocate, and an admin's save with PassiveTreeCodec.Validate (its
// message goes back when it refuses); a saved tree gets the next revision and is what every player
// of that class then receives. Every request is answered with S.PassiveTreeState; a purchase and
// a reset also send the character's stats, which add PassiveTree.CalculateStats of its nodes
// (S.StatsChanged). Nothing is saved: a restart brings the default trees back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Library;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace GameServer
{
    internal sealed partial class Character
    {
        /// <summary>The passive nodes bought; reconciled against the class tree each time it is read.</summary>
        public HashSet<int> PassiveNodes = new HashSet<int>();
    }

    internal sealed partial class Connection
    {
        private static readonly Dictionary<MirClass, PassiveTreeDefinition> PassiveTrees = new Dictionary<MirClass, PassiveTreeDefinition>();

        private static PassiveTreeDefinition PassiveTreeOf(MirClass race)
        {
            if (!PassiveTrees.TryGetValue(race, out PassiveTreeDefinition tree))
                PassiveTrees[race] = tree = PassiveTreeClasses.IsPlayable(race)
                    ? PassiveTreeClasses.Split(PassiveTreeDefinition.CreateDefault(), race) : PassiveTreeClasses.Disabled();
            return tree;
        }

        private void PassiveTreeRequest(C.PassiveTreeRequest p)
        {
            // Only an admin may look at another class's tree.
            MirClass race = p.PreviewClass && _account.Admin && PassiveTreeClasses.IsPlayable(p.Class) ? p.Class : _player.Character.Class;
            SendPassiveTree(race, null);
        }

        private void PassiveTreeAllocate(C.PassiveTreeAllocate p)
        {
            Character character = _player.Character;
            PassiveTreeDefinition tree = PassiveTreeOf(character.Class);
            HashSet<int> allocated = PassiveAllocated(character, tree);
            string refusal = p.Revision != tree.Revision ? "El árbol ha cambiado; vuelve a intentarlo."
                : !tree.CanAllocate(p.NodeId, allocated, character.Class, character.Level) ? "No puedes asignar ese nodo." : null;
            if (refusal == null) character.PassiveNodes.Add(p.NodeId);
            Program.Log($"#{_id} {Who} passive node {p.NodeId} (rev {p.Revision}): {refusal ?? "allocated"}");
            SendPassiveTree(character.Class, refusal ?? $"Asignado: {tree.Find(p.NodeId).Name}.");
            if (refusal == null) SendStats();
        }

        private void PassiveTreeReset()
        {
            int count = _player.Character.PassiveNodes.Count;
            _player.Character.PassiveNodes.Clear();
            Program.Log($"#{_id} {Who} resets {count} passive nodes");
            SendPassiveTree(_player.Character.Class, "Puntos devueltos.");
            SendStats();
        }

        /// <summary>The nodes or the level changed the character's stats: the client gets them again, health and mana no higher than the new maximum.</summary>
        private void SendStats()
        {
            Character character = _player.Character;
            Stats stats = character.Stats();
            character.HP = Math.Min(character.HP, stats[Stat.Health]);
            character.MP = Math.Min(character.MP, stats[Stat.Mana]);
            Program.Log($"#{_id} {Who} stats: {character.HP}/{stats[Stat.Health]} HP, {character.MP}/{stats[Stat.Mana]} MP");
            Send(new S.StatsChanged { Stats = stats, CurrentHP = character.HP, CurrentMP = character.MP });
        }

        private void PassiveTreeSave(C.PassiveTreeSave p)
        {
            string refusal = null;
            PassiveTreeDefinition current = PassiveTreeClasses.IsPlayable(p.Class) ? PassiveTreeOf(p.Class) : null, saved = null;
            if (!_account.Admin) refusal = "Solo un administrador puede guardar el árbol.";
            else if (current == null) refusal = "Raza sin árbol pasivo.";
            else if (p.Revision != current.Revision) refusal = $"El servidor tiene la revisión {current.Revision}; recarga antes de guardar.";
            else
            {
                try
                {
                    saved = PassiveTreeCodec.Read(p.DefinitionJson, false);
                    if (saved.ClassId != (int)p.Class) throw new ArgumentException("Raza del árbol no válida.");
                    saved.Revision = current.Revision + 1;
                    PassiveTreeCodec.Validate(saved);
                }
                catch (Exception ex) when (ex is ArgumentException || ex is JsonException)
                {
                    refusal = ex.Message;
                }
            }
            if (refusal == null) PassiveTrees[p.Class] = saved;
            Program.Log($"#{_id} {Who} saves the {p.Class} passive tree (rev {p.Revision}): {refusal ?? "revision " + saved.Revision}");
            MirClass race = current != null ? p.Class : _player.Character.Class;
            SendPassiveTree(race, refusal ?? $"Árbol de {PassiveTreeClasses.Name(race)} guardado (rev. {saved.Revision}).", refusal == null);
        }

        /// <summary>The character's nodes that the tree still allows, in the order they can be bought.</summary>
        private static HashSet<int> PassiveAllocated(Character character, PassiveTreeDefinition tree)
        {
            HashSet<int> allocated = tree.Reconcile(character.PassiveNodes, character.Class, character.Level);
            character.PassiveNodes = allocated;
            return allocated;
        }

        private void SendPassiveTree(MirClass race, string message, bool saved = false)
        {
            Character character = _player.Character;
            PassiveTreeDefinition tree = PassiveTreeOf(race);
            // Another class's tree (an admin's preview) shows nothing bought.
            HashSet<int> allocated = race == character.Class ? PassiveAllocated(character, tree) : new HashSet<int>();
            int total = tree.Points(character.Level);
            Send(new S.PassiveTreeState
            {
                Class = race,
                CanEdit = _account.Admin,
                DefinitionJson = PassiveTreeCodec.Write(tree),
                Revision = tree.Revision,
                AllocatedNodes = allocated.ToList(),
                AvailablePoints = total - allocated.Sum(id => tree.Find(id)?.Cost ?? 0),
                TotalPoints = total,
                Stats = tree.Calculate(allocated),
                SaveSucceeded = saved,
                Message = message,
            });
        }
    }
}
