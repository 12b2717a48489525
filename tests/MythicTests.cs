using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Client.PluginRuntime;
using Client.Scenes;
using Client.Scenes.Views;
using Library;
using Library.Mythic;
using Library.Network;
using Xunit;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace Tests;

/// <summary>Mythic+: the dialog's key and dungeon rules as the server's packets reach it, and the tracker's clock.</summary>
[Collection("Controls")]
public class MythicTests
{
    /// <summary>
    /// Runs once before any test here; Key() looks items up in Globals.ItemInfoList, so the data
    /// must already be loaded.
    /// </summary>
    static MythicTests() => GameData.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "GameData.json"));

    /// <summary>
    /// Only the control's direct DXLabel children are read; labels nested deeper are not included.
    /// </summary>
    private static string[] Texts(DXControl control) => control.Controls.OfType<DXLabel>().Select(x => x.Text).ToArray();

    /// <summary>
    /// Builds an item of count 1 from the item info with the given Index; First throws if the
    /// loaded data has no such index.
    /// </summary>
    private static ClientUserItem Key(int slot, int info, int level) => new(Globals.ItemInfoList.Binding.First(x => x.Index == info), 1) { Slot = slot, Level = level };

    /// <summary>
    /// Every dungeon gets the same 20-minute limit and kill targets; only id, name, key item, level
    /// range and Enabled differ.
    /// </summary>
    private static ClientMythicDungeonInfo Dungeon(int id, string name, int key, int minimum, int maximum, bool enabled = true) =>
        new() { Id = id, Name = name, Enabled = enabled, KeyItemInfoIndex = key, MinimumKeyLevel = minimum, MaximumKeyLevel = maximum, TimeLimitMinutes = 20, RequiredEnemyKills = 3, RequiredBossKills = 1 };

    [Fact]
    public void DialogOffersEachKeyTheEnabledDungeonsOfItsLevelAndStartsTheChosenOne()
    {
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint for the
        // client's Config.
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            Config.IPAddress = "127.0.0.1";
            Config.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The client connects before AcceptTcpClient runs; the listener queues the pending
            // connection, so the accept then returns at once.
            Assert.True(CConnection.Connect(out _));
            using TcpClient server = listener.AcceptTcpClient();
            NetworkStream stream = server.GetStream();
            void Answer(Packet p) { byte[] frame = p.GetFrame(); stream.Write(frame, 0, frame.Length); }
            // Polls every 5 ms and calls Process on the client connection so it handles frames
            // received so far; the test fails if the condition is still false after 5 seconds.
            void Pump(Func<bool> done)
            {
                for (Stopwatch clock = Stopwatch.StartNew(); !done(); Thread.Sleep(5))
                {
                    Assert.True(clock.ElapsedMilliseconds < 5000, "The client did not answer in time.");
                    CEnvir.Connection?.Process();
                }
            }

            // Bag: a +5 and a +12 key of the open dungeons, a key whose only dungeon is closed, a potion.
            GameScene scene = new(new S.StartInformation { Name = "Sakura", MapIndex = 1, InventorySize = 8, Inventory = { Key(0, 960, 5), Key(1, 961, 3), Key(3, 960, 12), Key(4, 1, 1) } });
            DXControl.ActiveScene = scene;
            // The +5 key of item 960 fits dungeon 1 (2–10) and dungeon 2 (5–15). The +12 key fits
            // only dungeon 2. The 961 key's only dungeon is disabled.
            Answer(new S.MythicCatalog { Dungeons = { Dungeon(1, "Sakura Catacombs", 960, 2, 10), Dungeon(2, "Demon Lord's Keep", 960, 5, 15), Dungeon(3, "Frozen Depths", 961, 2, 10, false) } });
            // The disabled dungeon still arrives in the catalogue, so the client holds all three.
            Pump(() => MythicClient.Dungeons.Count == 3);
            MythicClient.ToggleWindow();
            MythicDialog dialog = scene.Controls.OfType<MythicDialog>().Single();
            Assert.True(dialog.Visible);
            // Only two of the four bag items count as usable keys: the +3 key has only a closed
            // dungeon, and the potion is not a key.
            Assert.Contains("Mythic Keystone   +5   (1/2)", Texts(dialog));
            Assert.Contains("Dungeon: Demon Lord's Keep   (1/2)", Texts(dialog));

            DXButton Button(string text) => dialog.Controls.OfType<DXButton>().First(x => x.Label.Text == text);
            MouseEventArgs click = new(MouseButtons.Left, 1, 0, 0, 0);
            // ">" steps to the next key. At +12 only the 5–15 range holds, so one dungeon remains.
            Button(">").OnMouseClick(click);
            Assert.Contains("Mythic Keystone   +12   (2/2)", Texts(dialog));
            Assert.Contains("Dungeon: Demon Lord's Keep   (1/1)", Texts(dialog));

            Button("Start Mythic+").OnMouseClick(click);
            C.MythicCommand start;
            // Any RequestState commands the client sends are skipped until the first other command
            // arrives.
            do { Pump(() => stream.DataAvailable); start = Assert.IsType<C.MythicCommand>(Packet.Read(stream)); } while (start.Action == MythicCommandAction.RequestState);
            // Start carries dungeon 2 and slot 3, the slot of the +12 key.
            Assert.Equal((MythicCommandAction.Start, 2, 3), (start.Action, start.DungeonId, start.KeyInventorySlot));

            // An active run with a reward chest. After it, Start is disabled, Abandon and Claim
            // Reward are usable, and the tracker is shown.
            Answer(new S.MythicRunUpdate { Run = new ClientMythicRunInfo { Active = true, DungeonName = "Demon Lord's Keep", KeyLevel = 12, Deadline = DateTime.Now.AddMinutes(20), RewardChestAvailable = true } });
            Pump(() => MythicClient.Run.Active);
            Assert.False(Button("Start Mythic+").Enabled);
            Assert.True(Button("Abandon Run").Enabled && Button("Claim Reward").Visible && Button("Claim Reward").Enabled);
            Assert.True(scene.Controls.OfType<MythicTracker>().Single().Visible);

            // Logging out forgets the catalogue and the run and closes the windows.
            Answer(new S.GameLogout());
            // The logout packet takes the client back to the SelectScene.
            Pump(() => DXControl.ActiveScene is SelectScene);
            Assert.False(MythicClient.Run.Active || MythicClient.Dungeons.Count > 0 || dialog.Visible);
        }
        finally
        {
            // Disposes the connection and whichever scene is active at the end, GameScene or
            // SelectScene, so the next test in the collection does not inherit them.
            CEnvir.Connection?.Dispose();
            DXControl.ActiveScene?.Dispose();
            listener.Stop();
        }
    }

    /// <summary>
    /// Arguments are second offsets from now for the three-level, two-level and final deadlines. A
    /// negative offset means that deadline has already passed. The tier falls from +3 to +2 to +1
    /// as each deadline passes, and overtime shows -1.
    /// </summary>
    [Theory]
    [InlineData(120, 300, 600, false, "Time: 10:00", "Current key upgrade: +3")]
    [InlineData(-1, 300, 600, false, "Time: 10:00", "Current key upgrade: +2")]
    [InlineData(-1, -1, -1, false, "Time: 00:00", "Current key upgrade: +1")]
    [InlineData(-1, -1, -1, true, "Time: OVERTIME", "Current key result: -1")]
    public void TrackerCountsDownToTheDeadlineAndShowsTheKeyTierReached(int three, int two, int deadline, bool overtime, string time, string upgrade)
    {
        DateTime now = CEnvir.Now;
        MythicTracker tracker = new();
        tracker.SetRun(new ClientMythicRunInfo
        {
            Active = true, DungeonName = "Sakura Catacombs", KeyLevel = 5, EnemyKills = 37, EnemyTotal = 120, Overtime = overtime,
            ThreeLevelDeadline = now.AddSeconds(three), TwoLevelDeadline = now.AddSeconds(two), Deadline = now.AddSeconds(deadline),
        });
        tracker.Process();
        Assert.True(tracker.Visible);
        // Subset only requires these four texts among the labels. Enemy forces: 37/120 is 30.8%,
        // which is shown as 30%.
        Assert.Subset(new HashSet<string>(Texts(tracker)), new HashSet<string> { "Sakura Catacombs +5", time, upgrade, "Enemy forces: 30% (37/120)" });

        // A default run info, with Active not set, hides the tracker.
        tracker.SetRun(new ClientMythicRunInfo());
        Assert.False(tracker.Visible);
        tracker.Dispose();
    }
}
