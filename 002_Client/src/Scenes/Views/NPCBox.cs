using Client.Controls;
using Client.Envir;
using Client.UserModels;
using Library;
using Library.SystemModels;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace Client.Scenes.Views
{
    /// <summary>
    /// An NPC's page as the server answers NPCCall: its Say text, and a button per [caption:id]
    /// link in it that sends NPCButtonPress. Closing it sends NPCClose.
    /// </summary>
    public sealed partial class NPCBox : DXWindow
    {
        private static readonly Regex Link = new Regex(@"\[([^\[\]:]+):(\d+)\]");

        public override WindowType Type => WindowType.None;
        public override bool CustomSize => false;
        public override bool AutomaticVisibility => false;

        public NPCPage Page { get; private set; }
        private readonly DXLabel PageLabel;
        private readonly List<DXButton> Buttons = new List<DXButton>();

        public NPCBox()
        {
            Size = new Size(480, 220);
            Location = new Point(20, 60);
            PageLabel = new DXLabel { Parent = this, AutoSize = false, Location = new Point(ClientArea.X + 4, ClientArea.Y + 4), Size = new Size(ClientArea.Width - 8, 120), IsControl = false };
        }

        public void Response(S.NPCResponse p)
        {
            Page = Globals.NPCPageList.Binding.FirstOrDefault(x => x.Index == p.Index);
            GameScene.Game.NPCID = p.ObjectID;
            TitleLabel.Text = GameScene.Game.MapControl.FindObject(p.ObjectID)?.Name;

            foreach (DXButton button in Buttons) button.Dispose();
            Buttons.Clear();

            string say = Page?.Say ?? string.Empty;
            string text = Link.Replace(say, string.Empty).Trim();
            PageLabel.Text = GameText.Page(text, text);
            MatchCollection links = Link.Matches(say);
            int x = ClientArea.X + 4, width = links.Count == 0 ? 0 : Math.Min(130, (ClientArea.Width - 8 - 6 * (links.Count - 1)) / links.Count);
            foreach (Match match in links)
            {
                int id = int.Parse(match.Groups[2].Value);
                DXButton button = new DXButton { Parent = this, Size = new Size(width, DefaultHeight), Location = new Point(x, ClientArea.Bottom - DefaultHeight - 4), Label = { Text = GameText.T(match.Groups[1].Value) } };
                button.MouseClick += (o, e) => CEnvir.Enqueue(new C.NPCButtonPress { ButtonID = id });
                Buttons.Add(button);
                x += width + 6;
            }
            Visible = true;
            if (Page?.DialogType == NPCDialogType.Alchemy) AlchemyWorkshop.Open(GameScene.Game.AlchemyDialog);
            if (Page?.DialogType == NPCDialogType.GemWorkshop) OpenGemWorkshop();
            // The repairer keeps the storage too; auto-hunt's town routine answers the pages it asked for.
            if (Page?.DialogType == NPCDialogType.Repair) GameScene.Game.StorageBox.Visible = true;
            GameScene.Game.AutoHuntManager?.OnNPCDialogOpened(Page);
        }

        /// <summary>In GameScene.Gems.cs, which joins the build with the gem workshop.</summary>
        partial void OpenGemWorkshop();

        /// <summary>Hides the page while the card album takes the screen, keeping the NPC session open.</summary>
        public void HideForCardAlbum()
        {
            keepSession = true;
            Visible = false;
            keepSession = false;
        }
        private bool keepSession;

        /// <summary>Hiding the page (close button, Escape) ends the NPC session.</summary>
        public override void OnVisibleChanged(bool oValue, bool nValue)
        {
            base.OnVisibleChanged(oValue, nValue);
            if (nValue || keepSession || GameScene.Game == null || GameScene.Game.NPCID == 0) return;
            GameScene.Game.NPCID = 0;
            CEnvir.Enqueue(new C.NPCClose());
        }
    }
}
