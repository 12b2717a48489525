using System.Collections.Generic;
using System.Drawing;

namespace Client.Controls
{
    /// <summary>A node of a tree: its children and whether they are shown.</summary>
    public class DXTreeNode
    {
        public List<DXTreeNode> Children { get; } = new List<DXTreeNode>();
        public bool Expanded { get; set; }
    }

    /// <summary>One row of a tree, with a button that expands or collapses its node.</summary>
    public class DXTreeRow : DXControl
    {
        public DXButton ExpandButton { get; }
        public DXTreeNode Node { get; }
        public bool Selected { get; set; }

        public DXTreeRow(DXTreeNode node)
        {
            Node = node;
            Size = new Size(200, 18);
            ExpandButton = new DXButton { Parent = this, Size = new Size(16, 16), Location = new Point(1, 1), Label = { Text = node.Children.Count > 0 ? (node.Expanded ? "−" : "+") : "·" } };
            ExpandButton.MouseClick += (o, e) =>
            {
                if (Node.Children.Count == 0) return;
                Node.Expanded = !Node.Expanded;
                ExpandButton.Label.Text = Node.Expanded ? "−" : "+";
            };
        }
    }
}
