/*
 * Draws the full-width HUD bar along the bottom of the game area. Every Process tick it copies the
 * user's name, level, class, HP, MP, cell and gold into its labels. It also turns the map's
 * weather name into an icon index and hint.
 */
using Client.Controls;
using Client.Envir;
using Client.Models;
using Library;
using System.Drawing;
using C = Library.Network.ClientPackets;

namespace Client.Scenes.Views
{
    /// <summary>The HUD bar along the bottom of the game scene: the user's name, level, health, mana, place and gold, and Log Out.</summary>
    public sealed class MainPanel : DXControl
    {
        private readonly DXLabel NameLabel, HealthLabel, ManaLabel, LocationLabel, GoldLabel;
        private readonly WeatherIconControl WeatherIcon;

        public MainPanel()
        {
            Size = new Size(Config.GameSize.Width, 56);
            // The bar is 56 pixels tall and anchored to the bottom edge. The chat controls are
            // placed from the same 56.
            Location = new Point(0, Config.GameSize.Height - Size.Height);
            BackColour = Color.FromArgb(220, 24, 20, 16);
            DrawTexture = true;
            Border = true;
            BorderColour = Color.FromArgb(152, 116, 59);

            NameLabel = new DXLabel { Parent = this, Location = new Point(10, 6), ForeColour = Color.FromArgb(231, 204, 140) };
            HealthLabel = new DXLabel { Parent = this, Location = new Point(10, 28), ForeColour = Color.FromArgb(255, 120, 110) };
            ManaLabel = new DXLabel { Parent = this, Location = new Point(130, 28), ForeColour = Color.FromArgb(120, 160, 255) };
            LocationLabel = new DXLabel { Parent = this, Location = new Point(250, 28), ForeColour = Color.Silver };
            GoldLabel = new DXLabel { Parent = this, Location = new Point(420, 28), ForeColour = Color.Gold };
            WeatherIcon = new WeatherIconControl { Parent = this, Location = new Point(560, 15) };

            // The button's right edge sits 10 pixels inside the bar's right end (80 wide, starting
            // 90 from the right).
            DXButton logout = new DXButton { Parent = this, Size = new Size(80, DefaultHeight), Location = new Point(Size.Width - 90, 16), Label = { Text = CEnvir.Language.LogOut } };
            logout.MouseClick += (o, e) => CEnvir.Enqueue(new C.Logout());
        }

        public override void Process()
        {
            base.Process();
            UserObject user = MapObject.User;
            // Until there is a user, the labels keep whatever text they last had.
            if (user == null) return;
            NameLabel.Text = $"{user.Name}  Lv {user.Level} {user.Class}";
            HealthLabel.Text = $"HP {user.CurrentHP}/{user.Stats[Stat.Health]}";
            ManaLabel.Text = $"MP {user.CurrentMP}/{user.Stats[Stat.Mana]}";
            LocationLabel.Text = $"{user.CurrentLocation.X}:{user.CurrentLocation.Y}";
            // N0 adds group separators and no decimals, so 1234567 shows as "1,234,567" in an
            // English culture.
            GoldLabel.Text = $"{user.Gold.Amount:N0} Gold";
            // The map's weather by its icon order (Cyclone and Tornado have none of their own: the storm's).
            string weather = GameScene.Game?.MapControl.Weather;
            // "Clear", a null name (no game) and any unknown name all map to icon 0.
            WeatherIcon.WeatherIndex = weather switch { "Rain" => 1, "Storm" or "Cyclone" or "Tornado" => 2, "Snow" => 3, "Fog" => 4, "BloodRain" => 5, "Meteor" => 6, "SandStorm" => 7, _ => 0 };
            // The hint is the raw weather name, so it is null when there is no game.
            WeatherIcon.Hint = weather;
        }
    }
}
