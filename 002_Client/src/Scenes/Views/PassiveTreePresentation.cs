/*
 * Maps a node, the sets of allocated and pending ids and the available points to a visual state.
 * It then maps each state to a colour and a Spanish caption, and each node family to a branch
 * colour.
 */
using System.Drawing;
using Library;

namespace Client.Scenes.Views;

internal static class PassiveTreePresentation
{
  public static readonly Color Jade = Color.FromArgb(80, 226, 199);
  public static readonly Color Gold = Color.FromArgb(238, 186, 83);

  public static PassiveVisualState State(PassiveTreeNode node, ISet<int> allocated, ISet<int> pending, int points)
  {
    // Checks run in priority order: node 0 always counts as allocated, and being allocated
    // outranks being pending.
    if (node.Id == 0 || allocated.Contains(node.Id)) return PassiveVisualState.Allocated;
    if (pending.Contains(node.Id)) return PassiveVisualState.Pending;
    // Any unallocated prerequisite locks the node, while node 0 is skipped because it always
    // counts as allocated. For example, an unlocked node with cost 2 shows NoPoints when only 1
    // point is available.
    if (node.RequiredNodes != null) foreach (int id in node.RequiredNodes) if (id != 0 && !allocated.Contains(id)) return PassiveVisualState.Locked;
    return points >= node.Cost ? PassiveVisualState.Available : PassiveVisualState.NoPoints;
  }

  /// <summary>
  /// Locked and any other unlisted state fall through to grey.
  /// </summary>
  public static Color Colour(PassiveVisualState state) => state switch
  {
    PassiveVisualState.Allocated => Jade,
    PassiveVisualState.Available => Gold,
    PassiveVisualState.Pending => Color.FromArgb(150, 185, 255),
    PassiveVisualState.NoPoints => Color.FromArgb(167, 146, 109),
    _ => Color.FromArgb(125, 133, 139)
  };

  public static Color BranchColour(PassiveNodeFamily family) => family switch
  {
    PassiveNodeFamily.Blood => Color.FromArgb(242, 153, 95),
    PassiveNodeFamily.Frost => Color.FromArgb(108, 192, 231),
    PassiveNodeFamily.Storm => Color.FromArgb(231, 193, 106),
    PassiveNodeFamily.Void => Color.FromArgb(182, 150, 235),
    _ => Jade
  };

  public static string Caption(PassiveVisualState state) => state switch
  {
    PassiveVisualState.Allocated => "ADQUIRIDO",
    PassiveVisualState.Available => "DISPONIBLE",
    PassiveVisualState.Pending => "CONFIRMANDO…",
    PassiveVisualState.NoPoints => "SIN PUNTOS",
    _ => "BLOQUEADO"
  };
}
