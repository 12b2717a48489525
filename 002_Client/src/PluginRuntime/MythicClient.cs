/*
 * Holds the client's copy of the Mythic dungeon state and the controls that display it. Three
 * server packets, registered when the assembly loads, each replace one part of the shared static
 * state: the dungeon list, the current run or the last command result. Each handler then builds
 * any missing controls through EnsureUi, refreshes them and raises its matching event. Outgoing
 * actions become MythicCommand packets, which are dropped when there is no connection. Reset
 * clears every part of the state and raises all three events so listeners redraw with empty data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Client.Scenes;
using Client.Scenes.Views;
using Library.Mythic;
using Library.Network;
using Library.Network.ClientPackets;
using Library.Network.ServerPackets;

namespace Client.PluginRuntime
{
    public static class MythicClient
    {
        /// <summary>
        /// Only ProcessCatalog and Reset change this list, and both clear it first, so each catalog
        /// replaces the previous one instead of adding to it.
        /// </summary>
        private static readonly List<ClientMythicDungeonInfo> DungeonItems = new();

        /// <summary>
        /// This is the scene the cached controls were built for. When GameScene.Game becomes a
        /// different instance, EnsureUi drops all three control references so new ones are created
        /// under the new scene.
        /// </summary>
        private static GameScene _uiScene;
        private static MythicDialog _dialog;
        private static MythicTracker _tracker;
        private static DXButton _hudButton;

        public static IReadOnlyList<ClientMythicDungeonInfo> Dungeons => DungeonItems;
        public static ClientMythicRunInfo Run { get; private set; } = new();
        public static string LastRequestId { get; private set; }
        public static string LastMessage { get; private set; }
        public static bool LastCommandAccepted { get; private set; }

        public static event EventHandler CatalogChanged;
        public static event EventHandler RunChanged;
        public static event EventHandler CommandResultChanged;

        /// <summary>
        /// A module initializer runs once when the assembly loads, so these handlers are in place
        /// before any Mythic packet can be received.
        /// </summary>
        [ModuleInitializer]
        internal static void RegisterPackets()
        {
            PacketExtensionRegistry.Register<CConnection, MythicCatalog>(ProcessCatalog);
            PacketExtensionRegistry.Register<CConnection, MythicRunUpdate>(ProcessRunUpdate);
            PacketExtensionRegistry.Register<CConnection, MythicCommandResult>(ProcessCommandResult);
        }

        public static void RequestState()
        {
            Send(new MythicCommand { Action = MythicCommandAction.RequestState });
        }

        public static void Start(int dungeonId, int keyInventorySlot)
        {
            Send(new MythicCommand
            {
                Action = MythicCommandAction.Start,
                DungeonId = dungeonId,
                KeyInventorySlot = keyInventorySlot
            });
        }

        public static void Abandon()
        {
            Send(new MythicCommand { Action = MythicCommandAction.Abandon });
        }

        public static void ClaimReward()
        {
            Send(new MythicCommand { Action = MythicCommandAction.ClaimReward });
        }

        public static void ToggleWindow()
        {
            EnsureUi();
            if (_dialog == null || _dialog.IsDisposed)
                return;

            // Fresh state is requested only when the window is about to open, not when it closes.
            if (!_dialog.Visible)
                RequestState();

            _dialog.RefreshDisplay();
            _dialog.Visible = !_dialog.Visible;
        }

        public static void Reset()
        {
            DungeonItems.Clear();
            Run = new ClientMythicRunInfo();
            LastRequestId = null;
            LastMessage = null;
            LastCommandAccepted = false;

            // Reset keeps the controls alive. The button stays disabled until a catalog arrives
            // that contains an enabled dungeon.
            if (_hudButton != null && !_hudButton.IsDisposed)
                _hudButton.Enabled = false;

            if (_dialog != null && !_dialog.IsDisposed)
                _dialog.Visible = false;

            if (_tracker != null && !_tracker.IsDisposed)
                _tracker.SetRun(Run);

            CatalogChanged?.Invoke(null, EventArgs.Empty);
            RunChanged?.Invoke(null, EventArgs.Empty);
            CommandResultChanged?.Invoke(null, EventArgs.Empty);
        }

        private static void Send(MythicCommand packet)
        {
            if (CEnvir.Connection == null || packet == null)
                return;

            CEnvir.Connection.Enqueue(packet);
        }

        private static void ProcessCatalog(CConnection connection, MythicCatalog packet)
        {
            DungeonItems.Clear();
            if (packet?.Dungeons != null)
                DungeonItems.AddRange(packet.Dungeons);

            EnsureUi();

            if (_hudButton != null && !_hudButton.IsDisposed)
                _hudButton.Enabled = DungeonItems.Any(x => x.Enabled);

            if (_dialog != null && !_dialog.IsDisposed)
                _dialog.RefreshDisplay();

            CatalogChanged?.Invoke(connection, EventArgs.Empty);
        }

        private static void ProcessRunUpdate(CConnection connection, MythicRunUpdate packet)
        {
            // A missing packet or a missing Run becomes an empty run, so Run is never null when it
            // is passed to the tracker.
            Run = packet?.Run ?? new ClientMythicRunInfo();

            EnsureUi();
            // The tracker is updated even when it is hidden, while the dialog below is redrawn
            // only when it is visible.
            if (_tracker != null && !_tracker.IsDisposed)
                _tracker.SetRun(Run);

            if (_dialog != null && !_dialog.IsDisposed && _dialog.Visible)
                _dialog.RefreshDisplay();

            RunChanged?.Invoke(connection, EventArgs.Empty);
        }

        private static void ProcessCommandResult(CConnection connection, MythicCommandResult packet)
        {
            LastRequestId = packet?.RequestId;
            LastMessage = packet?.Message;
            // A missing packet is recorded as a rejected command.
            LastCommandAccepted = packet?.Accepted ?? false;

            EnsureUi();
            if (_dialog != null && !_dialog.IsDisposed && _dialog.Visible)
                _dialog.RefreshDisplay();

            CommandResultChanged?.Invoke(connection, EventArgs.Empty);
        }

        private static void EnsureUi()
        {
            GameScene scene = GameScene.Game;
            // Without a live game scene and main panel, nothing is built. The handlers still
            // update state and raise events, and the controls are created on a later call.
            if (scene == null || scene.IsDisposed || scene.MainPanel == null)
                return;

            if (!ReferenceEquals(_uiScene, scene))
            {
                _uiScene = scene;
                _dialog = null;
                _tracker = null;
                _hudButton = null;
            }

            if (_dialog == null || _dialog.IsDisposed)
            {
                _dialog = new MythicDialog
                {
                    Parent = scene,
                    Visible = false
                };
                _dialog.LoadSettings();
            }

            if (_tracker == null || _tracker.IsDisposed)
            {
                _tracker = new MythicTracker
                {
                    Parent = scene,
                    Location = new Point(Math.Max(10, scene.Size.Width - 360), 90)
                };
                _tracker.SetRun(Run);
            }

            if (_hudButton == null || _hudButton.IsDisposed)
            {
                _hudButton = new DXButton
                {
                    Parent = scene.MainPanel,
                    Location = new Point(608, 25),
                    Size = new Size(36, DXControl.SmallButtonHeight),
                    ButtonType = ButtonType.SmallButton,
                    Label = { Text = "M+" },
                    Hint = "Mythic+ Dungeons",
                    Enabled = DungeonItems.Any(x => x.Enabled)
                };
                // The click handler is attached only when a new button is created, so one button
                // never gets it twice.
                _hudButton.MouseClick += (_, _) => ToggleWindow();
            }
        }
    }
}
