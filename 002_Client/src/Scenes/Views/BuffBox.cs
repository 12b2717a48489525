using Client.Controls;
using Client.Models;
using Library;
using System;
using System.Drawing;
using System.Linq;

namespace Client.Scenes.Views
{
    /// <summary>
    /// The user's visible buffs, one 27x27 cell each in a row. With the modern player HUD it sits at
    /// the HUD's buff origin and draws each cell in the HUD's buff frame.
    /// </summary>
    public sealed class BuffBox : DXControl
    {
        public const int CellSize = 27, Columns = 8;
        private PlayerStatusPanel hud;

        public BuffBox()
        {
            Size = new Size(CellSize * Columns, CellSize);
            PassThrough = true;
            DrawTexture = false;
        }

        public void AttachToPlayerHud(PlayerStatusPanel panel)
        {
            hud = panel;
            Location = new Point(panel.Location.X + (int)Math.Round(PlayerStatusLayout.BuffOrigin.X * panel.LayoutScale),
                panel.Location.Y + (int)Math.Round(PlayerStatusLayout.BuffOrigin.Y * panel.LayoutScale));
        }

        protected override void OnAfterDraw()
        {
            base.OnAfterDraw();
            if (hud == null || !hud.ModernStyleActive || MapObject.User == null) return;
            int count = Math.Min(Columns, MapObject.User.VisibleBuffs.Count);
            for (int i = 0; i < count; i++)
                hud.DrawBuffFrame(new Rectangle(DisplayArea.X + i * CellSize, DisplayArea.Y, CellSize, CellSize), ClipArea);
        }
    }
}
