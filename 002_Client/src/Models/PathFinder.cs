using Library;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Client.Models
{
    /// <summary>One cell of a path.</summary>
    public sealed class Node
    {
        public Point Location { get; }
        public Node Parent { get; }

        public Node(Point location, Node parent)
        {
            Location = location;
            Parent = parent;
        }
    }

    /// <summary>
    /// Shortest eight-direction paths over the cells <c>validCell</c> accepts, searching no further
    /// than <c>range</c> cells from the start. The goal itself may be occupied (an NPC, a monster).
    /// </summary>
    public sealed class PathFinder
    {
        private readonly Func<Point, bool> ValidCell;
        private readonly int Range;

        public PathFinder(Func<Point, bool> validCell, int range)
        {
            ValidCell = validCell;
            Range = range;
        }

        /// <summary>The cells from start to end, both included; null when there is no way within range.</summary>
        public List<Node> FindPath(Point start, Point end)
        {
            Queue<Node> open = new Queue<Node>();
            HashSet<Point> seen = new HashSet<Point> { start };
            open.Enqueue(new Node(start, null));

            while (open.Count > 0)
            {
                Node node = open.Dequeue();
                if (node.Location == end)
                {
                    List<Node> path = new List<Node>();
                    for (Node n = node; n != null; n = n.Parent) path.Insert(0, n);
                    return path;
                }

                for (MirDirection d = MirDirection.Up; d <= MirDirection.UpLeft; d++)
                {
                    Point next = Functions.Move(node.Location, d);
                    if (Functions.Distance(start, next) > Range || !seen.Add(next)) continue;
                    if (next != end && !ValidCell(next)) continue;
                    open.Enqueue(new Node(next, node));
                }
            }
            return null;
        }
    }
}
