/*
 * Checks the GM panel through a live GameScene. Tests find panel buttons by their label text,
 * click them, confirm through the newest open message box, and read the GMPanelRequest packets the
 * panel sends. Sent drains the shared packet queue on each call, so each assertion sees only what
 * went out since the previous call. The file also runs the blood rain emitter in real time and
 * checks the map's weather effects.
 */
using System.Drawing;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Client.Models;
using Client.Models.Particles;
using Client.Scenes;
using Client.Scenes.Views;
using Library;
using Xunit;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace Tests;

/// <summary>The GM panel's request rules and the weather emitters' particles, through the first commit's panel and emitters.</summary>
[Collection("Controls")]
public class GMTests
{
    static GMTests() => GameData.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "GameData.json"));

    /// <summary>
    /// Lists all descendants depth first, with each control before its own children.
    /// </summary>
    private static IEnumerable<DXControl> All(DXControl control) => control.Controls.SelectMany(x => All(x).Prepend(x));

    /// <summary>
    /// Takes the first control whose only child is a label with exactly this text, and clicks it
    /// with the left button.
    /// </summary>
    private static void Click(DXControl root, string text) =>
        All(root).First(x => x.Controls.OfType<DXLabel>().Any(l => l.Text == text) && x.Controls.Count() == 1).OnMouseClick(new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));

    /// <summary>
    /// Confirms the newest message box that is not yet disposed by clicking its Yes button.
    /// </summary>
    private static void Yes(DXControl scene) =>
        All(scene).OfType<DXMessageBox>().Last(x => !x.IsDisposed).YesButton.OnMouseClick(new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));

    private static List<C.GMPanelRequest> Sent()
    {
        List<C.GMPanelRequest> sent = CEnvir.OutgoingPackets.OfType<C.GMPanelRequest>().ToList();
        CEnvir.OutgoingPackets.Clear();
        return sent;
    }

    [Fact]
    public void PanelValidatesTokenisesAndKeepsOneOperationPending()
    {
        GameScene scene = new(new S.StartInformation { Name = "Sakura", MapIndex = 1, IsAdmin = true });
        try
        {
            GMPanelDialog panel = scene.GMPanelDialog;
            // F12 shows the panel for an admin, and the next GameLoop sends one request with no
            // Operation.
            scene.OnKeyDown(new KeyEventArgs(Keys.F12));
            Assert.True(panel.Visible);
            CEnvir.GameLoop();
            Assert.Null(Assert.Single(Sent()).Operation);

            // A confirmed operation goes out with a new sequence; a second one waits for its answer.
            Click(panel, "09   Servidor");
            Click(panel, "BloodRain");
            Yes(scene);
            // The confirmed click sends one operation, with the weather name as its only argument.
            C.GMPanelRequest weather = Assert.Single(Sent(), x => x.Operation != null);
            Assert.Equal("SETWEATHER|BloodRain", string.Join("|", weather.Arguments.Prepend(weather.Operation)));
            // While that operation waits for its answer, a second one only shows the pending
            // notice and sends nothing.
            Click(panel, "Snow");
            Assert.Contains(All(panel).OfType<DXLabel>(), x => x.Text == "Hay una operación pendiente de respuesta.");
            Assert.DoesNotContain(Sent(), x => x.Operation != null);
            // An answer carrying the pending Sequence ends the wait and shows OK with the server's
            // message.
            panel.UpdateData(new S.GMPanelData { Sequence = weather.Sequence, ActionMessage = "Clima: BloodRain.", ActionSucceeded = true });
            Assert.Contains(All(panel).OfType<DXLabel>(), x => x.Text == "OK · Clima: BloodRain.");

            // Validation before sending: a time that is no HH:mm never leaves.
            Click(panel, "08   Luz / hora");
            // 25:00 fails the HH:mm check, so nothing is sent and the range hint is shown.
            All(panel).OfType<DXTextBox>().First().TextBox.Text = "25:00";
            Click(panel, "Aplicar hora");
            Assert.Empty(Sent().Where(x => x.Operation != null));
            Assert.Contains(All(panel).OfType<DXLabel>(), x => x.Text == "Escribe una hora HH:mm entre 00:00 y 23:59.");

            // The console: '@', case and quoted arguments; an open quote is refused.
            Click(panel, "10   Actividad");
            DXTextBox console = All(panel).OfType<DXTextBox>().First();
            // The closing quote is missing, so the console refuses the line.
            console.TextBox.Text = "@message \"Kenji\" \"hola a todos";
            Click(panel, "Ejecutar");
            Assert.Contains(All(panel).OfType<DXLabel>(), x => x.Text == "Cierra las comillas del parámetro.");
            // With the quote closed, the command is sent in upper case without the '@', and each
            // quoted argument keeps its spaces.
            console.TextBox.Text = "@message \"Kenji\" \"hola a todos\"";
            Click(panel, "Ejecutar");
            Yes(scene);
            C.GMPanelRequest message = Assert.Single(Sent(), x => x.Operation != null);
            Assert.Equal("MESSAGE|Kenji|hola a todos", string.Join("|", message.Arguments.Prepend(message.Operation)));
            // Each operation gets a higher Sequence than the one before.
            Assert.True(message.Sequence > weather.Sequence);
        }
        finally
        {
            scene.Dispose();
            CEnvir.OutgoingPackets.Clear();
        }
    }

    [Fact]
    public void NonAdminF12OpensNothing()
    {
        GameScene scene = new(new S.StartInformation { Name = "Kenji", MapIndex = 1 });
        try
        {
            // For a non-admin, F12 does nothing. A panel made visible by force hides itself on its
            // next Process and sends nothing.
            scene.OnKeyDown(new KeyEventArgs(Keys.F12));
            scene.GMPanelDialog.Visible = true;
            scene.GMPanelDialog.Process();
            Assert.False(scene.GMPanelDialog.Visible);
            Assert.Empty(Sent());
        }
        finally { scene.Dispose(); }
    }

    [Fact]
    public void BloodDropsSplashThenEndAndTheMapRunsTheWeather()
    {
        GameScene scene = new(new S.StartInformation { Name = "Sakura", MapIndex = 1, Location = new Point(50, 50) });
        DXControl.ActiveScene = scene;
        try
        {
            BloodRain rain = new(Point.Empty);
            bool splashed = false;
            // Runs the emitter for about 1.6 seconds in 10 ms steps, noting whether any particle
            // took the blood splash style.
            for (DateTime end = DateTime.Now.AddSeconds(1.6); DateTime.Now < end; Thread.Sleep(10))
            {
                CEnvir.GameLoop();
                rain.Process();
                splashed |= rain.ParticleTypes.Any(t => t.Particles.Any(p => p.BloodSplashStyle));
            }
            Assert.True(splashed);
            // With generation stopped, all remaining particles must end within 5.5 seconds.
            rain.StopGeneration();
            for (DateTime end = DateTime.Now.AddSeconds(5.5); rain.HasParticles && DateTime.Now < end; Thread.Sleep(10))
            {
                CEnvir.GameLoop();
                rain.Process();
            }
            Assert.False(rain.HasParticles);

            // The server's "Tornado" weather is an extreme cyclone, which raises a tornado at once.
            scene.MapControl.SetWeather("Tornado");
            CEnvir.GameLoop();
            // After one loop, the first effect is a Cyclone and a Tornado is already among the
            // effects.
            Assert.IsType<Cyclone>(scene.MapControl.WeatherEffects[0]);
            Assert.Contains(scene.MapControl.WeatherEffects, x => x is Tornado);
            // Clear removes every weather effect.
            scene.MapControl.SetWeather("Clear");
            Assert.Empty(scene.MapControl.WeatherEffects);
        }
        finally { scene.Dispose(); }
    }
}
