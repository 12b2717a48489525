/*
 * Holds an editable passive tree and the rules for spending points on it: how many points a level
 * grants, which nodes a race may take, and what stats an allocation yields. Reconcile rebuilds a
 * saved allocation against the current tree, CanAllocate checks one more node, and Calculate
 * totals the stats. Reconcile and CanAllocate rely on MatchesClass and Connected. CreateDefault
 * copies the built-in nodes and applies the default layout and icons.
 */
using System.Drawing;

namespace Library;

public sealed class PassiveTreeDefinition
{
    public int Schema { get; set; } = 1;
    public int ClassId { get; set; } = -1;
    public int Revision { get; set; } = 1;
    /// <summary>
    /// The default of 64 follows the built-in ids 0 to 63, so new nodes are numbered after them.
    /// </summary>
    public int NextNodeId { get; set; } = 64;
    public int MaximumPoints { get; set; } = PassiveTree.MaximumPoints;
    public int PointsPerLevel { get; set; } = 1;
    public List<PassiveTreeNode> Nodes { get; set; } = [];
    public List<PassiveTreeDecoration> Decorations { get; set; } = [];
    /// <summary>
    /// Indexed by node id in CreateDefault. Its 64 entries match the built-in ids 0 to 63, and
    /// every value is below the icon limit of 26 that Validate enforces.
    /// </summary>
    private static readonly int[] DefaultIcons =
    [
        0, 1, 2, 3, 4, 5, 2, 6, 7, 8,
        12, 5, 2, 6, 3, 4, 11, 12, 5, 10,
        13, 15, 2, 5, 6, 10, 14, 8, 4, 16,
        13, 2, 8, 7, 24, 16, 17, 9, 18, 19,
        20, 9, 21, 12, 6, 3, 22, 17, 20, 23,
        13, 18, 9, 6, 23, 3, 22, 12, 18, 7,
        17, 18, 24, 25
    ];

    public PassiveTreeNode? Find(int id)
        => Nodes.FirstOrDefault(n => n.Id == id);

    /// <summary>
    /// Computed in long to avoid overflow, then clamped. Example: level 50 with 2 points per level
    /// gives 98, which is capped to 60 when MaximumPoints is 60. Level 0 or 1 gives 0.
    /// </summary>
    public int Points(int level)
        => (int)Math.Min(MaximumPoints, Math.Max(0L, level - 1L) * PointsPerLevel);

    public static bool MatchesClass(PassiveTreeNode node, MirClass race)
        => Enum.IsDefined(race) && (node.Classes & (1 << (byte)race)) != 0;

    /// <summary>
    /// Id 0 counts as met without being in the set, because the core is never allocated. A node
    /// with no links, such as the core itself, is never connected.
    /// </summary>
    public static bool Connected(PassiveTreeNode node, ISet<int> allocated)
        => node.RequiredNodes.Length > 0 &&
           (node.RequireAllParents
               ? node.RequiredNodes.All(id => id == 0 || allocated.Contains(id))
               : node.RequiredNodes.Any(id => id == 0 || allocated.Contains(id)));

    /// <summary>
    /// Replays saved ids in ascending id order, repeating passes until none is added, so children
    /// can follow parents added in the same run. A node that cannot be afforded, lacks its race or
    /// level, or loses its parent is dropped. When points run short, lower ids win.
    /// </summary>
    public HashSet<int> Reconcile(IEnumerable<int> saved, MirClass race, int level)
    {
        HashSet<int> pending = (saved ?? []).ToHashSet();
        HashSet<int> allocated = [];
        int available = Points(level);
        bool progress;
        do
        {
            progress = false;
            foreach (PassiveTreeNode node in Nodes.OrderBy(n => n.Id))
                if (node.Id != 0 && pending.Contains(node.Id) && !allocated.Contains(node.Id) &&
                    MatchesClass(node, race) && level >= node.MinimumLevel &&
                    node.Cost <= available && Connected(node, allocated))
                {
                    allocated.Add(node.Id);
                    available -= node.Cost;
                    progress = true;
                }
        }
        while (progress);
        return allocated;
    }

    public bool CanAllocate(int id, ISet<int> allocated, MirClass race, int level)
    {
        PassiveTreeNode? node = Find(id);
        if (node == null || id == 0 || allocated.Contains(id) || !MatchesClass(node, race) || level < node.MinimumLevel || !Connected(node, allocated))
            return false;
        // Ids in the allocation that have no node add no cost.
        int spent = allocated.Sum(i => Find(i)?.Cost ?? 0);
        return spent + node.Cost <= Points(level);
    }

    public Stats Calculate(IEnumerable<int> allocated, bool? aura = null)
    {
        HashSet<int> ids = allocated.ToHashSet();
        Stats result = new();
        foreach (PassiveTreeNode node in Nodes)
        {
            // A null aura counts every allocated node; true or false keeps only nodes whose
            // GrantsAura matches.
            if (node.Id == 0 || !ids.Contains(node.Id) || aura.HasValue && node.GrantsAura != aura.Value)
                continue;

            result.Add(node.Stats, true);
        }
        return result;
    }

    public static PassiveTreeDefinition CreateDefault()
    {
        // The JSON round trip copies the nodes, so setting the layout below leaves the shared
        // PassiveTree.Nodes untouched.
        PassiveTreeDefinition definition = PassiveTreeCodec.Read(
            PassiveTreeCodec.Write(new PassiveTreeDefinition { Nodes = [.. PassiveTree.Nodes] }), validate: false);

        foreach (PassiveTreeNode node in definition.Nodes)
        {
            Point point = PassiveTreeDefaultLayout.GetPosition(node);
            node.X = point.X;
            node.Y = point.Y;
            node.Diameter = PassiveTreeDefaultLayout.GetBaseDiameter(node);
            node.Icon = DefaultIcons[node.Id];
        }

        return definition;
    }
}

public sealed class PassiveTreeDecoration
{
    public int X { get; set; }
    public int Y { get; set; }
    /// <summary>
    /// These defaults fall inside Validate's decoration ranges.
    /// </summary>
    public int ImageIndex { get; set; } = 289;
    public int ScalePercent { get; set; } = 20;
    public int Rotation { get; set; }
}
