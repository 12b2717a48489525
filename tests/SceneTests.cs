/*
 * Runs the client's login and character-select flow against a loopback TcpListener that acts as
 * the server: the test reads each request the client sends, writes back server packets, and pumps
 * the client's connection until a scene shows the expected result. The steps depend on each other
 * and run in order: failed login, successful login with a character list, rejected game start,
 * logout, then the server closing the socket.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Client.Controls;
using Client.Envir;
using Client.Scenes;
using Library;
using Library.Network;
using Xunit;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace Tests;

/// <summary>The client's answers to the login and select packets, through its connection and scenes, against a socket standing in for the server.</summary>
[Collection("Controls")]
public class SceneTests
{
    /// <summary>
    /// Packets are handled only on the test thread, inside this loop. The condition is checked
    /// before each Process, so a condition that already holds returns at once without processing
    /// anything.
    /// </summary>
    private static void Pump(Func<bool> done)
    {
        for (Stopwatch clock = Stopwatch.StartNew(); !done(); Thread.Sleep(5))
        {
            Assert.True(clock.ElapsedMilliseconds < 5000, "The client did not answer in time.");
            CEnvir.Connection?.Process();
        }
    }

    [Fact]
    public void LoginAndSelectAnswersDriveTheScenes()
    {
        // Port 0 lets the OS choose a free port, which is then copied into Config so the client
        // connects to this listener.
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            Config.IPAddress = "127.0.0.1";
            Config.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            LoginScene login = LoginScene.Show();
            login.AccountTextBox.TextBox.Text = "admin";
            login.PasswordTextBox.TextBox.Text = "wrong";
            // AcceptTcpClient blocks until the client connects, so Login has to start the
            // connection before it.
            login.Login();
            using TcpClient server = listener.AcceptTcpClient();
            NetworkStream stream = server.GetStream();
            void Answer(Packet p) { byte[] frame = p.GetFrame(); stream.Write(frame, 0, frame.Length); }
            // Request waits until bytes arrive and then reads one packet from the stream.
            Packet Request() { Pump(() => stream.DataAvailable); return Packet.Read(stream); }

            Assert.Equal("wrong", Assert.IsType<C.Login>(Request()).Password);
            Answer(new S.Login { Success = false, Message = "Wrong account name or password." });
            Pump(() => login.MessageLabel.Text == "Wrong account name or password.");

            // Both answers are written before pumping, so a single pump handles both and ends on
            // the select scene.
            Answer(new S.Login { Success = true });
            Answer(new S.CharacterList { Characters = { new SelectInfo { CharacterIndex = 4, CharacterName = "Sakura" }, new SelectInfo { CharacterIndex = 9, CharacterName = "Yuki" } } });
            Pump(() => DXControl.ActiveScene is SelectScene);
            SelectScene select = (SelectScene)DXControl.ActiveScene;
            Assert.True(login.IsDisposed);
            Assert.Equal(new[] { "Sakura", "Yuki" }, select.Characters.Select(x => x.CharacterName));

            // The second entry is Yuki, so the request must carry its CharacterIndex 9, not the
            // list position 1.
            select.Select(select.Characters[1]);
            select.StartGame();
            Assert.Equal(9, Assert.IsType<C.StartGame>(Request()).CharacterIndex);
            Answer(new S.StartGame { Message = "No such character." });
            Pump(() => select.MessageLabel.Text == "No such character.");
            // A StartGame answer carrying a message leaves the select scene active.
            Assert.Same(select, DXControl.ActiveScene);

            CEnvir.Enqueue(new C.Logout());
            Assert.IsType<C.Logout>(Request());
            Answer(new S.SelectLogout());
            Pump(() => DXControl.ActiveScene is LoginScene);

            // Closing the server side makes the client drop its connection and show the
            // lost-connection text on the login scene.
            server.Close();
            Pump(() => CEnvir.Connection == null);
            Assert.Equal(CEnvir.Language.ConnectionLost, ((LoginScene)DXControl.ActiveScene).MessageLabel.Text);
        }
        finally
        {
            // Connection and scene are static, so they are torn down even when an assertion fails.
            CEnvir.Connection?.Dispose();
            DXControl.ActiveScene?.Dispose();
            listener.Stop();
        }
    }
}
