using Client.Envir;
using Client.UserModels;
using Library;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace Client.Scenes.Views
{
    /// <summary>
    /// The alchemy window's owner in the game: it reads the bag and the gold for it, sends its brews
    /// and cancels, opens it from the alchemist's page and hands it the server's answers. While it
    /// is open, a left click in the bag holds that stack (a click on an ingredient slot then places
    /// one, Ctrl the stack) and a right click completes its ingredient from that stack.
    /// </summary>
    public static class AlchemyWorkshop
    {
        /// <summary>The advanced recipes the server says the user has learned.</summary>
        public static List<string> Learned { get; private set; } = new List<string>();

        public static AlchemyDialog Create(GameScene game)
        {
            AlchemyDialog dialog = new AlchemyDialog(slot => Bag(game, slot), () => Enumerable.Range(0, game.Inventory.Length))
            {
                Parent = game,
                Visible = false,
                Animate = true,
                AvailableGold = () => game.User.Gold.Amount,
                LiveContextValid = () => game.NPCID != 0 && game.NPCBox.Page?.DialogType == NPCDialogType.Alchemy,
                CraftRequested = (operation, recipe, quantity, reservations) => CEnvir.Enqueue(new C.NPCAlchemyCraft
                {
                    OperationId = operation,
                    RecipeId = recipe.Id,
                    Quantity = quantity,
                    Materials = reservations.Select(x => new CellLinkInfo { GridType = GridType.Inventory, Slot = x.Slot, Count = x.Count }).ToList(),
                }),
                CraftCancelled = operation => CEnvir.Enqueue(new C.NPCAlchemyCancel { OperationId = operation }),
            };
            dialog.Location = new Point(Math.Max(0, game.InventoryBox.Location.X - dialog.Size.Width), Math.Max(0, (game.Size.Height - dialog.Size.Height) / 2));

            DXItemCell held = null;
            Color border = Color.Empty;
            void Release()
            {
                if (held == null) return;
                held.BorderColour = border;
                held.FixedBorder = held.FixedBorderColour = false;
                held.UpdateBorder();
                held = null;
            }
            dialog.PickedInventorySlot = () => held?.Item != null ? held.Slot : null;
            dialog.ReleasePickedItem = Release;
            foreach (DXItemCell cell in game.InventoryBox.Grid.Grid)
                cell.MouseClick += (o, e) =>
                {
                    if (!dialog.IsVisible || dialog.IsOperating || cell.Item == null) return;
                    if (e?.Button == MouseButtons.Right)
                    {
                        dialog.PlaceFromInventory(cell.Slot);
                        return;
                    }
                    Release();
                    held = cell;
                    border = cell.BorderColour;
                    cell.BorderColour = AlchemyAppearance.Gold;
                    cell.FixedBorder = cell.FixedBorderColour = true;
                    cell.UpdateBorder();
                };
            return dialog;
        }

        private static AlchemyInventoryItem? Bag(GameScene game, int slot) =>
            game.GetItem(GridType.Inventory, slot) is ClientUserItem item ? new AlchemyInventoryItem(slot, item.Index, item.InfoIndex, item.Count, true) : null;

        /// <summary>The alchemist's page opened: the basic recipes and the learned ones.</summary>
        public static void Open(AlchemyDialog dialog)
        {
            dialog.RefreshRecipes(AlchemyBasicRecipes.Create(Learned));
            dialog.Visible = true;
            GameScene.Game.InventoryBox.Visible = true;
        }

        public static void Receive(S.AlchemyRecipes p)
        {
            Learned = p.Learned ?? new List<string>();
            if (GameScene.Game == null) return;
            if (GameScene.Game.AlchemyDialog.Visible) GameScene.Game.AlchemyDialog.RefreshRecipes(AlchemyBasicRecipes.Create(Learned));
            if (!string.IsNullOrEmpty(p.Message)) GameScene.Game.ReceiveChat(p.Message, MessageType.System);
        }

        public static void Receive(S.NPCAlchemyResult p)
        {
            if (GameScene.Game == null) return;
            GameScene.Game.User.Gold.Amount = p.Gold;
            GameScene.Game.AlchemyDialog.ApplyLiveResult(p);
        }
    }
}
