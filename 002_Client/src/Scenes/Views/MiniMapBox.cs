/*
 * Draws the whole map scaled into a 150×150 area after the window itself is drawn. Each object is
 * a 3-pixel dot coloured by race, and the user's dot is gold. A click on the area sets the
 * auto-hunt cell only after EnableLocationPicker has armed it, and the picker disarms after one
 * pick.
 */
using Client.Controls;
using Client.Envir;
using Client.Models;
using Client.UserModels;
using Library;
using Shared.Rendering;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Client.Scenes.Views
{
    /// <summary>
    /// The whole map in small (key N): a dot per object, the user's in gold. While the location
    /// picker is armed, a click on it sets the auto-hunt location (Config.AutoHuntLocationX/Y).
    /// </summary>
    public sealed class MiniMapBox : DXWindow
    {
        private const int MapPixels = 150;

        public override WindowType Type => WindowType.None;
        public override bool CustomSize => false;
        public override bool AutomaticVisibility => false;

        private bool picking;

        public MiniMapBox(MapControl map)
        {
            TitleLabel.Text = map.MapInfo?.Description;
            SetClientSize(new Size(MapPixels, MapPixels));
            Location = new Point(Config.GameSize.Width - Size.Width - 4, 4);
        }

        public void EnableLocationPicker() => picking = true;

        /// <summary>
        /// This is the client area on screen, built from DisplayArea. Both the click test and the
        /// dots use it.
        /// </summary>
        private Rectangle MapArea => new Rectangle(DisplayArea.X + ClientArea.X, DisplayArea.Y + ClientArea.Y, ClientArea.Width, ClientArea.Height);

        public override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            MapControl map = GameScene.Game?.MapControl;
            if (!picking || e == null || map == null || !MapArea.Contains(e.Location)) return;
            // The picker is cleared before anything is stored, so each EnableLocationPicker call
            // allows exactly one pick.
            picking = false;
            // Integer scaling from pixels to cells: on a 100-cell map, a click 75 pixels in gives
            // 75 × 100 / 150 = 50.
            Config.AutoHuntLocationX = (e.X - MapArea.X) * map.MapSize.Width / MapArea.Width;
            Config.AutoHuntLocationY = (e.Y - MapArea.Y) * map.MapSize.Height / MapArea.Height;
            // The chosen cell is confirmed in the chat log as a hint line.
            GameScene.Game.ReceiveChat($"{CEnvir.Language.AutoHuntLocationLabel}: {Config.AutoHuntLocationX}:{Config.AutoHuntLocationY}", MessageType.Hint);
        }

        protected override void OnAfterDraw()
        {
            base.OnAfterDraw();
            MapControl map = GameScene.Game?.MapControl;
            if (map == null) return;
            Rectangle area = MapArea;
            RenderingPipelineManager.FillRectangle(area, Color.FromArgb(160, 40, 60, 34));
            foreach (MapObject ob in map.Objects)
            {
                // The user's own dot is gold whatever its race; items and any other race draw
                // khaki.
                Color colour = ob == map.User ? Color.Gold : ob.Race switch
                {
                    ObjectType.Player => Color.DeepSkyBlue,
                    ObjectType.NPC => Color.LimeGreen,
                    ObjectType.Monster => Color.Red,
                    _ => Color.Khaki,
                };
                // This is the reverse scaling: cell 99 of 100 lands 99 × 150 / 100 = 148 pixels
                // in. The 3×3 dot is centred on that pixel, so an edge dot can spill one pixel
                // past the area.
                int x = area.X + ob.CurrentLocation.X * area.Width / map.MapSize.Width, y = area.Y + ob.CurrentLocation.Y * area.Height / map.MapSize.Height;
                RenderingPipelineManager.FillRectangle(new Rectangle(x - 1, y - 1, 3, 3), colour);
            }
        }
    }
}
