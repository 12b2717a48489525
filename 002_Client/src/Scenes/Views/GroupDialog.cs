using Client.Controls;
using Client.UserModels;
using System.Collections.Generic;

namespace Client.Scenes.Views
{
    /// <summary>The group window: the names of the players in the user's group. The stand-in server forms no groups, so it stays empty and hidden.</summary>
    public sealed class GroupDialog : DXWindow
    {
        public List<string> Members { get; } = new List<string>();

        public override WindowType Type => WindowType.None;
        public override bool CustomSize => false;
        public override bool AutomaticVisibility => false;

        public GroupDialog()
        {
            TitleLabel.Text = "Group";
        }
    }
}
