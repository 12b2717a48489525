using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Client.Controls;
using Client.Envir;
using Library;
using Library.SystemModels;
using S = Library.Network.ServerPackets;

namespace Client.Scenes.Views
{
    /// <summary>
    /// Combining: three equal gems from the bag (linked into GemCell1-3) become one of the next tier,
    /// shown in ResultCell before it is confirmed. The workshop hosts it and drives it through its own
    /// list and action button; the server answers with S.NPCSocketCombine.
    /// </summary>
    public sealed class NPCSocketCombineDialog : DXControl
    {
        public DXItemCell GemCell1 { get; }
        public DXItemCell GemCell2 { get; }
        public DXItemCell GemCell3 { get; }
        public DXItemCell ResultCell { get; }
        public DXButton StartButton { get; }
        public bool IsOperating => _operation != 0;

        private DXItemCell[] Cells => new[] { GemCell1, GemCell2, GemCell3 };
        private long _operation;
        /// <summary>The gem the last combination made; shown as the result until new gems are chosen.</summary>
        private ClientUserItem _made;

        public NPCSocketCombineDialog()
        {
            Size = GemWorkshopDialog.WindowSize;
            DrawTexture = false;
            PassThrough = true;
            // The three gem circles and the result socket of the workshop's combining art.
            GemCell1 = Cell(new Point(343, 116), false);
            GemCell2 = Cell(new Point(292, 192), false);
            GemCell3 = Cell(new Point(393, 192), false);
            ResultCell = Cell(new Point(646, 288), true);
            StartButton = new DXButton { Parent = this, Location = new Point(574, 450), Size = new Size(192, 36), Label = { Text = "Combinar gemas" }, Enabled = false };
            StartButton.MouseClick += (o, e) => StartWorkshopOperation();
        }

        private DXItemCell Cell(Point location, bool readOnly)
        {
            DXItemGrid grid = new DXItemGrid { Parent = this, Location = location, GridSize = new Size(1, 1), GridType = GridType.None, ItemGrid = new ClientUserItem[1], ReadOnly = readOnly, AllowLink = !readOnly, Border = false, BackColour = Color.Empty };
            grid.Grid[0].ShowCountLabel = false;
            return grid.Grid[0];
        }

        /// <summary>The workshop gives its own action button, so this one only carries the ready state.</summary>
        public void EmbedInWorkshop()
        {
            Location = Point.Empty;
            Size = GemWorkshopDialog.WindowSize;
            StartButton.Visible = false;
        }

        /// <summary>The gem the chosen ones must all equal (the first chosen), or null.</summary>
        public ItemInfo GetInputInfo() => Cells.Select(x => x.Item?.Info).FirstOrDefault(x => x != null);

        public DXItemCell GetNextInputCell() => Cells.FirstOrDefault(x => x.Item == null);

        /// <summary>A bag gem (grid None: any listed one) that has a next tier, equals the gems chosen so far and finds a free cell.</summary>
        public bool CanUseGem(ClientUserItem item, GridType grid) =>
            !IsOperating && (grid == GridType.None || grid == GridType.Inventory) && NPCSocketDialog.IsEligibleInput(item) &&
            SocketRules.FindNextTier(item.Info, Globals.ItemInfoList.Binding) != null &&
            (GetInputInfo() == null || GetInputInfo() == item.Info) && GetNextInputCell() != null &&
            Cells.All(x => x.Item?.Index != item.Index);

        private ItemInfo Result()
        {
            ClientUserItem[] gems = Cells.Select(x => x.Item).ToArray();
            return gems.All(x => x?.Info != null && x.Info == gems[0].Info) && gems.Select(x => x.Index).Distinct().Count() == 3
                ? SocketRules.FindNextTier(gems[0].Info, Globals.ItemInfoList.Binding) : null;
        }

        public void StartWorkshopOperation()
        {
            ItemInfo result = Result();
            if (IsOperating || result == null || GameScene.Game?.Observer != false) return;
            ClientUserItem[] gems = Cells.Select(x => x.Item).ToArray();
            _operation = SocketOperationSequence.Next();
            CEnvir.Enqueue(new Library.Network.ClientPackets.NPCSocketCombine
            {
                OperationId = _operation,
                ExpectedResultInfoIndex = result.Index,
                Materials = gems.Select(x => new CellLinkInfo { GridType = GridType.Inventory, Slot = x.Slot, Count = 1 }).ToList(),
                MaterialIndexes = gems.Select(x => x.Index).ToList(),
                MaterialPurities = gems.Select(x => x.CurrentDurability).ToList(),
            });
        }

        /// <summary>Takes the answer to its own combination (false for any other operation's).</summary>
        public bool ProcessResult(S.NPCSocketCombine result)
        {
            if (!IsOperating || result.OperationId != _operation) return false;
            _operation = 0;
            if (result.Accepted)
            {
                ApplyItems(result.ClearedSlots, result.Items);
                foreach (DXItemCell cell in Cells) Unlink(cell);
                _made = result.Items?.FirstOrDefault(x => x.Slot == result.ResultSlot);
            }
            if (!string.IsNullOrEmpty(result.Message)) GameScene.Game?.ReceiveChat(result.Message, result.Accepted ? MessageType.Hint : MessageType.System);
            return true;
        }

        internal static void Unlink(DXItemCell cell)
        {
            cell.Link = null;
            cell.LinkedCount = 0;
            cell.RefreshItem();
        }

        /// <summary>Writes the server's bag changes into the bag grid: emptied slots first, then the changed or made items.</summary>
        internal static void ApplyItems(List<int> cleared, List<ClientUserItem> items)
        {
            DXItemCell[] bag = GameScene.Game?.InventoryBox?.Grid.Grid;
            if (bag == null) return;
            foreach (int slot in cleared ?? new List<int>()) if (slot >= 0 && slot < bag.Length) bag[slot].Item = null;
            foreach (ClientUserItem item in items ?? new List<ClientUserItem>()) if (item.Slot >= 0 && item.Slot < bag.Length) bag[item.Slot].Item = item;
        }

        public override void Process()
        {
            base.Process();
            if (!IsVisible) return;
            ItemInfo result = Result();
            if (GetInputInfo() != null) _made = null;
            ClientUserItem shown = result == null ? _made : ResultCell.Item?.Info == result ? ResultCell.Item : new ClientUserItem(result, 1);
            if (ResultCell.Item != shown) ResultCell.Item = shown;
            StartButton.Enabled = !IsOperating && result != null && GameScene.Game?.Observer == false;
        }
    }
}
