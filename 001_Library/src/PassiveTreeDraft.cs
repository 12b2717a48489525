/*
 * Keeps an editable passive-tree copy and routes every edit through Change. Change serializes the
 * tree, runs the edit on a clone and compares the text before and after. Identical text records
 * nothing. Otherwise the old text goes onto an undo stack capped at 40, the redo stack is cleared
 * and the clone becomes Tree. Undo and Redo swap serialized snapshots between the two stacks, and
 * the editing methods check limits on Tree before calling Change.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Library;

public sealed class PassiveTreeDraft
{
    private readonly List<string> _undo = new(), _redo = new();
    public PassiveTreeDefinition Tree { get; private set; }
    public bool Dirty { get; private set; }
    /// <summary>
    /// Tree starts as a clone of source, not as source itself.
    /// </summary>
    public PassiveTreeDraft(PassiveTreeDefinition source) => Tree = PassiveTreeCodec.Clone(source);
    public void Change(Action<PassiveTreeDefinition> edit)
    {
        string before = PassiveTreeCodec.Write(Tree);
        var copy = PassiveTreeCodec.Clone(Tree);
        // The edit runs on the copy, so an exception thrown here leaves Tree, Dirty and both
        // stacks unchanged.
        edit(copy);
        if (PassiveTreeCodec.Write(copy) == before) return;
        _undo.Add(before);
        // Once a 41st snapshot is added the oldest is dropped, which keeps at most 40 undo steps.
        if (_undo.Count > 40) _undo.RemoveAt(0);
        // A new edit makes the redo history unusable, so it is discarded.
        _redo.Clear();
        Tree = copy;
        Dirty = true;
    }
    public bool Undo() => Restore(_undo, _redo);
    public bool Redo() => Restore(_redo, _undo);
    private bool Restore(List<string> source, List<string> destination)
    {
        if (source.Count == 0) return false;
        // The current state goes onto the opposite stack first, so Undo followed by Redo returns
        // to the same tree.
        destination.Add(PassiveTreeCodec.Write(Tree));
        Tree = PassiveTreeCodec.Read(source[^1], false);
        source.RemoveAt(source.Count - 1);
        Dirty = true;
        return true;
    }
    public int Add(int parentId, int x, int y, PassiveNodeType type = PassiveNodeType.Minor, int diameter = 90)
    {
        if (Tree.Nodes.Count >= PassiveTreeCodec.MaximumNodes) throw new ArgumentException("Máximo de 512 nodos.");
        if (Tree.NextNodeId >= int.MaxValue - 1) throw new ArgumentException("Se ha agotado el rango de IDs de nodos.");
        // The returned id is read from Tree before Change, while the lambda takes the node's Id
        // from the clone's own counter.
        int id = Tree.NextNodeId;
        Change(t =>
        {
            // An unknown parentId falls back to node 0, and parent! assumes that node exists.
            var parent = t.Find(parentId) ?? t.Find(0);
            t.Nodes.Add(new PassiveTreeNode
            {
                Id = t.NextNodeId++,
                Name = $"Nuevo nodo {id}",
                Description = "",
                X = x,
                Y = y,
                RequiredNodes = new[] { parent!.Id },
                Type = type,
                Diameter = diameter,
                RequireAllParents = false,
                Family = parent.Family,
                Icon = 6,
                Classes = parent.Classes,
                MinimumLevel = parent.MinimumLevel,
                Artwork = t.ClassId < 0 ? 289 : PassiveTreeClasses.Artwork((MirClass)t.ClassId)
            });
        });
        return id;
    }
    public void Delete(int id)
    {
        if (id == 0) throw new ArgumentException("El núcleo no se puede eliminar.");
        Change(t =>
        {
            t.Nodes.RemoveAll(n => n.Id == id);
            // Every remaining node loses the deleted id from its requirements, so no reference is
            // left dangling.
            foreach (var n in t.Nodes) n.RequiredNodes = n.RequiredNodes.Where(p => p != id).ToArray();
        });
    }
    public void ToggleParent(int childId, int parentId)
    {
        if (childId == 0 || childId == parentId || Tree.Find(childId) == null || Tree.Find(parentId) == null) throw new ArgumentException("Selecciona otro nodo como requisito; el núcleo no tiene requisitos.");
        Change(t =>
        {
            var child = t.Find(childId)!;
            // Toggling removes the link when it is present and appends it otherwise.
            if (child.RequiredNodes.Contains(parentId))
            {
                child.RequiredNodes = child.RequiredNodes.Where(id => id != parentId).ToArray();
                return;
            }
            // Throwing inside the lambda aborts the whole Change without recording history.
            if (child.RequiredNodes.Length >= 8) throw new ArgumentException("Máximo de 8 requisitos por nodo.");
            child.RequiredNodes = child.RequiredNodes.Append(parentId).ToArray();
        });
    }
    public void Clear() => Change(t =>
    {
        t.Decorations.Clear();
        // Only a start node 0 remains. Classes is a bitmask, so ClassId 2 gives 1 << 2 = 4 and a
        // negative ClassId gives 15.
        t.Nodes = [new PassiveTreeNode
        {
            Id = 0, Name = "Núcleo", Description = "Inicio del árbol.", Type = PassiveNodeType.Start,
            Cost = 0, Diameter = 263, Artwork = 285, X = 1500, Y = 1500,
            Classes = t.ClassId < 0 ? 15 : (1 << t.ClassId)
        }];
    });
    /// <summary>Pega nodos con IDs nuevos y conserva sus conexiones internas.</summary>
    public int[] Paste(IEnumerable<PassiveTreeNode> source, int dx = 80, int dy = 80)
    {
        // Node 0 is never pasted.
        var copy = source.Where(n => n.Id != 0).ToArray();
        if (copy.Length == 0) return [];
        // The long cast keeps the id-range check from overflowing.
        if (Tree.Nodes.Count + copy.Length > PassiveTreeCodec.MaximumNodes || (long)Tree.NextNodeId + copy.Length >= int.MaxValue)
            throw new ArgumentException("No hay espacio para pegar estos nodos.");
        var result = new List<int>();
        Change(t =>
        {
            // Each pasted id gets a fresh sequential id, for example 5→20 and 7→21 when NextNodeId
            // is 20. Duplicate ids make ToDictionary throw, which aborts the paste.
            var map = copy.ToDictionary(n => n.Id, _ => t.NextNodeId++);
            foreach (var n in PassiveTreeCodec.Clone(new PassiveTreeDefinition { Nodes = copy.ToList() }).Nodes)
            {
                if (t.ClassId >= 0) n.Classes = 1 << t.ClassId;
                n.Id = map[n.Id]; result.Add(n.Id);
                n.X = Math.Clamp(n.X + dx, -10000, 10000);
                n.Y = Math.Clamp(n.Y + dy, -10000, 10000);
                // Links to node 0 are kept and links inside the pasted set are remapped, while
                // links to nodes outside it are dropped.
                n.RequiredNodes = n.RequiredNodes.Where(p => p == 0 || map.ContainsKey(p)).Select(p => p == 0 ? 0 : map[p]).ToArray();
                t.Nodes.Add(n);
            }
        });
        return result.ToArray();
    }
    public void Move(IEnumerable<int> ids, int dx, int dy, bool snap)
    {
        var selected = ids.ToHashSet();
        Change(t => { foreach (var n in t.Nodes.Where(n => selected.Contains(n.Id)))
        { n.X = Math.Clamp(snap ? (int)Math.Round((n.X + dx) / 25.0) * 25 : n.X + dx, -10000, 10000);
          n.Y = Math.Clamp(snap ? (int)Math.Round((n.Y + dy) / 25.0) * 25 : n.Y + dy, -10000, 10000); } });
    }
    public void Rotate(IEnumerable<int> ids, double degrees)
    {
        var selected = ids.ToHashSet();
        Change(t =>
        {
            var nodes = t.Nodes.Where(n => n.Id != 0 && selected.Contains(n.Id)).ToArray();
            // Node 0 is excluded, and with fewer than two nodes nothing changes, so Change records
            // no history.
            if (nodes.Length < 2) return;
            // Nodes rotate about their centroid, so at 90 degrees an offset of (10,0) becomes
            // (0,10).
            double cx = nodes.Average(n => n.X), cy = nodes.Average(n => n.Y);
            double radians = degrees * Math.PI / 180;
            foreach (var n in nodes)
            {
                double x = n.X - cx, y = n.Y - cy;
                n.X = Math.Clamp((int)Math.Round(cx + x * Math.Cos(radians) - y * Math.Sin(radians)), -10000, 10000);
                n.Y = Math.Clamp((int)Math.Round(cy + x * Math.Sin(radians) + y * Math.Cos(radians)), -10000, 10000);
            }
        });
    }
}
