/*
 * Builds the connector curves drawn between passive-tree nodes, one cubic Bezier for each link
 * from a node to a node it requires. Rebuild takes the caller's position and radius functions and
 * bows each curve away from node 0's position. It trims both ends to the node rims and stores a
 * padded integer bounding box, then replaces the whole Edges array at once. Until the first
 * Rebuild the array is empty.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using Library;

namespace Client.Scenes.Views;

/// <summary>
/// Static connector geometry for the passive tree.
/// </summary>
internal sealed class PassiveTreeGraphCache
{
  public Edge[] Edges { get; private set; } = [];

  public void Rebuild(Func<PassiveTreeNode, PointF> position, Func<PassiveTreeNode, float> radius)
  {
    PointF Clip(PointF origin, PointF toward, float distance)
    {
      float dx = toward.X - origin.X, dy = toward.Y - origin.Y;
      float length = MathF.Sqrt((dx * dx) + (dy * dy));
      return new PointF(origin.X + ((dx / length) * distance), origin.Y + ((dy / length) * distance));
    }
    List<Edge> edges = new();
    // Node 0's position is the reference point that decides which way every curve bows.
    PointF centre = position(PassiveTree.GetNode(0));
    foreach (PassiveTreeNode child in PassiveTree.Nodes)
      foreach (int parentId in child.RequiredNodes ?? [])
      {
        PassiveTreeNode parent = PassiveTree.GetNode(parentId);
        PointF parentCentre = position(parent), childCentre = position(child);
        float dx = childCentre.X - parentCentre.X, dy = childCentre.Y - parentCentre.Y;
        float distance = MathF.Sqrt((dx * dx) + (dy * dy));
        // Centres under one unit apart get no edge, which also keeps the divisions by distance
        // below away from zero.
        if (distance < 1) continue;
        float normalX = -dy / distance, normalY = dx / distance;
        // This is the signed distance of the link's midpoint from the centre along the unit normal
        // (-dy, dx). Giving the offset the same sign pushes the curve further away from the
        // centre.
        float side = ((parentCentre.X + childCentre.X) / 2 - centre.X) * normalX + ((parentCentre.Y + childCentre.Y) / 2 - centre.Y) * normalY;
        // Bow size is 10% of the length, capped at 18: a 100-unit link bows 10 and a 300-unit link
        // bows 18. Links with almost no horizontal extent stay straight.
        float offset = Math.Abs(dx) < 0.1f ? 0 : Math.Min(18, distance * 0.10f) * (side < 0 ? -1 : 1);
        PointF control1 = new(parentCentre.X + (dx * 0.33f) + (normalX * offset), parentCentre.Y + (dy * 0.33f) + (normalY * offset));
        PointF control2 = new(parentCentre.X + (dx * 0.67f) + (normalX * offset), parentCentre.Y + (dy * 0.67f) + (normalY * offset));
        PointF start = Clip(parentCentre, control1, radius(parent));
        PointF end = Clip(childCentre, control2, radius(child));
        // A cubic Bezier stays inside the hull of its four points, so their extent padded by 8
        // covers the curve and the width of its stroke.
        float left = Math.Min(Math.Min(start.X, end.X), Math.Min(control1.X, control2.X)) - 8;
        float top = Math.Min(Math.Min(start.Y, end.Y), Math.Min(control1.Y, control2.Y)) - 8;
        float right = Math.Max(Math.Max(start.X, end.X), Math.Max(control1.X, control2.X)) + 8;
        float bottom = Math.Max(Math.Max(start.Y, end.Y), Math.Max(control1.Y, control2.Y)) + 8;
        edges.Add(new Edge { ParentId = parentId, ChildId = child.Id, Child = child, Start = start, Control1 = control1, Control2 = control2, End = end,
          Bounds = Rectangle.FromLTRB((int)Math.Floor(left), (int)Math.Floor(top), (int)Math.Ceiling(right), (int)Math.Ceiling(bottom)) });
      }
    Edges = edges.ToArray();
  }

  internal sealed class Edge
  {
    public int ParentId, ChildId;
    public PassiveTreeNode Child = null!;
    public PointF Start, Control1, Control2, End;
    public Rectangle Bounds;
  }
}
