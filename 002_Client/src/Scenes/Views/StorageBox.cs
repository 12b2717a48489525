using Client.Controls;
using Client.Envir;
using Client.UserModels;
using Library;
using System.Drawing;

namespace Client.Scenes.Views
{
    /// <summary>The storage the storage keeper's page opens (GameScene.Storage, sent by the server).</summary>
    public sealed class StorageBox : DXWindow
    {
        public override WindowType Type => WindowType.None;
        public override bool CustomSize => false;
        public override bool AutomaticVisibility => false;

        public DXItemGrid Grid { get; }

        public StorageBox()
        {
            TitleLabel.Text = "Storage";
            Grid = new DXItemGrid { Parent = this, GridType = GridType.Storage, GridSize = new System.Drawing.Size(8, 4) };
            SetClientSize(Grid.Size);
            Grid.Location = ClientArea.Location;
            Location = new Point(20, 300);
            foreach (DXItemCell cell in Grid.Grid) cell.ShowCountLabel = true;
        }

        public void SetItems(ClientUserItem[] storage)
        {
            Grid.ItemGrid = storage;
            foreach (DXItemCell cell in Grid.Grid) cell.Hidden = cell.Slot >= storage.Length;
        }
    }
}
