/*
 * Supplies fixed, hand-placed centres for 64 passive-tree nodes on a 1024 by 1000 canvas, plus a
 * base diameter for each node type. Positions are built once during static initialisation, where a
 * duplicate id throws and so fails the initialisation of the whole type. GetPosition looks a node
 * up by Id. Validate checks the table against the tree's actual node list.
 */
using System.Drawing;
using Library;

namespace Client.Scenes.Views;

internal static class PassiveTreeLayout
{
  public static readonly Size CanvasSize = new(1024, 1000);
  private static readonly IReadOnlyDictionary<int, Point> Positions = BuildPositions();

  public static Point GetPosition(PassiveTreeNode node)
  {
    ArgumentNullException.ThrowIfNull(node);
    // A missing id fails loudly instead of quietly placing the node at the default point.
    if (!Positions.TryGetValue(node.Id, out Point point)) throw new InvalidOperationException($"No passive-tree layout position for node {node.Id}.");
    return point;
  }

  public static int GetBaseDiameter(PassiveTreeNode node) => node.Type switch { PassiveNodeType.Start => 170, PassiveNodeType.Keystone => 82, PassiveNodeType.Notable => 70, _ => 60 };

  public static void Validate()
  {
    // Validate makes three checks: the position count matches the tree's node count, every tree
    // node has a position (GetPosition throws otherwise), and no two nodes share a point. Point
    // compares by value, so Distinct catches only exact overlaps, not near ones.
    if (Positions.Count != PassiveTree.Nodes.Count) throw new InvalidOperationException($"Passive-tree layout has {Positions.Count} positions for {PassiveTree.Nodes.Count} nodes.");
    foreach (PassiveTreeNode node in PassiveTree.Nodes) GetPosition(node);
    if (Positions.Values.Distinct().Count() != Positions.Count) throw new InvalidOperationException("Passive-tree layout contains overlapping node centres.");
  }

  private static IReadOnlyDictionary<int, Point> BuildPositions()
  {
    // Rows run up and down from node 0 at (512, 470). Each left-side row has a right-side twin
    // mirrored about x = 512, so paired x values sum to 1024, for example 334 and 690, or 418 and
    // 606. Moving one node without its twin breaks that symmetry.
    Dictionary<int, Point> positions = new();
    Add(positions, 1, 512, 36); Add(positions, 3, 512, 106); Add(positions, 7, 512, 176); Add(positions, 13, 512, 244); Add(positions, 19, 512, 312); Add(positions, 25, 512, 370);
    Add(positions, 2, 334, 74); Add(positions, 6, 358, 143); Add(positions, 12, 378, 212); Add(positions, 18, 398, 279); Add(positions, 24, 414, 346); Add(positions, 31, 420, 430);
    Add(positions, 5, 230, 132); Add(positions, 11, 270, 194); Add(positions, 17, 304, 258); Add(positions, 23, 330, 322); Add(positions, 30, 342, 390); Add(positions, 10, 208, 260); Add(positions, 29, 250, 404); Add(positions, 22, 162, 430);
    Add(positions, 4, 690, 74); Add(positions, 8, 666, 143); Add(positions, 14, 646, 212); Add(positions, 20, 626, 279); Add(positions, 26, 610, 346); Add(positions, 32, 604, 430);
    Add(positions, 9, 794, 132); Add(positions, 15, 754, 194); Add(positions, 21, 720, 258); Add(positions, 27, 694, 322); Add(positions, 33, 682, 390); Add(positions, 16, 816, 260); Add(positions, 34, 774, 404); Add(positions, 28, 862, 430);
    // Node 0 sits between the upper and lower halves.
    Add(positions, 0, 512, 470);
    Add(positions, 37, 418, 548); Add(positions, 36, 326, 588); Add(positions, 35, 222, 580); Add(positions, 42, 250, 650); Add(positions, 47, 280, 714); Add(positions, 52, 315, 773);
    Add(positions, 43, 408, 634); Add(positions, 48, 392, 698); Add(positions, 53, 404, 758); Add(positions, 57, 434, 828); Add(positions, 60, 424, 892);
    Add(positions, 38, 512, 570); Add(positions, 44, 512, 642); Add(positions, 49, 512, 706); Add(positions, 54, 512, 766); Add(positions, 58, 512, 828); Add(positions, 61, 512, 892); Add(positions, 63, 512, 960);
    Add(positions, 39, 606, 548); Add(positions, 40, 698, 588); Add(positions, 41, 802, 580); Add(positions, 46, 774, 650); Add(positions, 51, 744, 714); Add(positions, 56, 709, 773);
    Add(positions, 45, 616, 634); Add(positions, 50, 632, 698); Add(positions, 55, 620, 758); Add(positions, 59, 590, 828); Add(positions, 62, 600, 892);
    return positions;
  }

  private static void Add(IDictionary<int, Point> positions, int id, int x, int y)
  {
    // TryAdd is used instead of the indexer so that a repeated id throws rather than overwriting
    // the earlier position.
    if (!positions.TryAdd(id, new Point(x, y))) throw new InvalidOperationException($"Duplicate passive-tree layout position for node {id}.");
  }
}
