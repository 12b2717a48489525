using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Library;
using S = Library.Network.ServerPackets;

namespace Client.Scenes.Views
{
    /// <summary>
    /// Socketing: a weapon or armour from the bag (TargetCell), a gem (GemCell) and one of three
    /// sockets. A shape 0 gem opens a closed socket; any other gem is set into an open one, destroying
    /// the gem it replaces. The workshop hosts it; the server answers with S.NPCSocket.
    /// </summary>
    public sealed class NPCSocketDialog : DXControl
    {
        public const int SocketCount = 3;

        public DXItemCell TargetCell { get; }
        public DXItemCell GemCell { get; }
        public DXButton StartButton { get; }
        /// <summary>The chosen socket, 0 to 2; -1 while none is chosen.</summary>
        public int SelectedSocket { get; private set; } = -1;
        public bool IsOperating => _operation != 0;

        private long _operation;

        public NPCSocketDialog()
        {
            Size = GemWorkshopDialog.WindowSize;
            DrawTexture = false;
            PassThrough = true;
            // The anvil of the socketing scene and the gem plate of the workshop art.
            TargetCell = Cell(new Point(343, 132));
            GemCell = Cell(new Point(646, 105));
            for (int i = 0; i < SocketCount; i++)
            {
                int socket = i;
                // The three socket squares the workshop art draws at x = 576, 642 and 708.
                DXControl square = new DXControl { Parent = this, Location = new Point(576 + i * 66, 309), Size = new Size(54, 54), DrawTexture = false, LocalizedHint = "Elige este hueco" };
                square.MouseClick += (o, e) => { if (e.Button == MouseButtons.Left && !IsOperating) SelectedSocket = socket; };
            }
            StartButton = new DXButton { Parent = this, Location = new Point(574, 450), Size = new Size(192, 36), Label = { Text = "Engarzar gema" } };
            StartButton.MouseClick += (o, e) => StartWorkshopOperation();
        }

        private DXItemCell Cell(Point location)
        {
            DXItemGrid grid = new DXItemGrid { Parent = this, Location = location, GridSize = new Size(1, 1), GridType = GridType.None, ItemGrid = new ClientUserItem[1], AllowLink = true, Border = false, BackColour = Color.Empty };
            grid.Grid[0].ShowCountLabel = false;
            return grid.Grid[0];
        }

        /// <summary>A bag item the workshop may take: present and not locked.</summary>
        public static bool IsEligibleInput(ClientUserItem item) =>
            item?.Info != null && item.Count > 0 && (item.Flags & UserItemFlags.Locked) == 0;

        /// <summary>The workshop gives its own action button.</summary>
        public void EmbedInWorkshop()
        {
            Location = Point.Empty;
            Size = GemWorkshopDialog.WindowSize;
            StartButton.Visible = false;
        }

        /// <summary>
        /// A socket gem that suits the chosen target: a shape 0 gem needs a closed socket, any other a
        /// weapon (shape 1) or armour (shape 2) gem for it. With <paramref name="notify"/> a refusal is
        /// told in the chat.
        /// </summary>
        public bool CanUseGem(ClientUserItem gem, bool notify)
        {
            ClientUserItem target = TargetCell.Item;
            string refusal = IsOperating || !IsEligibleInput(gem) || !SocketRules.IsActive(gem.Info) ? "Elige una gema de tu mochila."
                : target == null ? null
                : gem.Info.Shape == 0 ? (target.Sockets.Count >= SocketCount ? "Todos los huecos ya están abiertos." : null)
                : gem.Info.Shape != (target.Info.ItemType == ItemType.Weapon ? 1 : 2) ? (target.Info.ItemType == ItemType.Weapon ? "Esa gema es para armaduras." : "Esa gema es para armas.")
                : null;
            if (refusal != null && notify) GameScene.Game?.ReceiveChat(refusal, MessageType.System);
            return refusal == null;
        }

        public void StartWorkshopOperation()
        {
            ClientUserItem target = TargetCell.Item, gem = GemCell.Item;
            if (IsOperating || target == null || gem == null || SelectedSocket < 0 || GameScene.Game?.Observer != false || !CanUseGem(gem, true)) return;
            _operation = SocketOperationSequence.Next();
            CEnvir.Enqueue(new Library.Network.ClientPackets.NPCSocket
            {
                OperationId = _operation,
                Target = new CellLinkInfo { GridType = GridType.Inventory, Slot = target.Slot, Count = 1 },
                Gem = new CellLinkInfo { GridType = GridType.Inventory, Slot = gem.Slot, Count = 1 },
                Socket = SelectedSocket,
            });
        }

        /// <summary>Takes the answer to its own socketing (false for any other operation's).</summary>
        public bool ProcessResult(S.NPCSocket result)
        {
            if (!IsOperating || result.OperationId != _operation) return false;
            _operation = 0;
            if (result.Accepted)
            {
                NPCSocketCombineDialog.ApplyItems(result.ClearedSlots, result.Items);
                NPCSocketCombineDialog.Unlink(GemCell);
                TargetCell.RefreshItem();
            }
            if (!string.IsNullOrEmpty(result.Message)) GameScene.Game?.ReceiveChat(result.Message, result.Accepted ? MessageType.Hint : MessageType.System);
            return true;
        }

        public override void Process()
        {
            base.Process();
            if (!IsVisible) return;
            StartButton.Enabled = !IsOperating && TargetCell.Item != null && GemCell.Item != null && SelectedSocket >= 0 && GameScene.Game?.Observer == false;
        }
    }
}
