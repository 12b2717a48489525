/*
 * Owns one TCP link to the game server. A background thread only reads packets into a concurrent
 * queue, while the loop thread calls Process each frame to send queued packets, dispatch received
 * ones and report a loss. Handlers are found by reflection, so a new Process overload in any part
 * of this partial class is enough to receive its packet type. Lost is set from either thread;
 * Disconnected makes disposal and the loss message happen once.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Client.Controls;
using Client.Models;
using Client.Scenes;
using Client.Translation;
using Library;
using Library.Network;
using S = Library.Network.ServerPackets;

namespace Client.Envir
{
    /// <summary>
    /// The TCP connection to the game server (Config.IPAddress:Config.Port). Packets are written as
    /// they are enqueued, read on a background thread and handed to their handler on the loop
    /// thread by <see cref="Process"/>: plug-in packets through PacketExtensionRegistry, the others
    /// to the Process overload of this class that takes their type.
    /// </summary>
    public sealed partial class CConnection : IDisposable
    {
        /// <summary>
        /// Built once from every non-public instance method named Process that takes a single
        /// Packet-typed parameter, keyed by that exact type. The parameter count excludes the
        /// parameterless Process.
        /// </summary>
        private static readonly Dictionary<Type, MethodInfo> Handlers = typeof(CConnection)
            .GetMethods(BindingFlags.NonPublic | BindingFlags.Instance)
            .Where(m => m.Name == nameof(Process) && m.GetParameters().Length == 1 && typeof(Packet).IsAssignableFrom(m.GetParameters()[0].ParameterType))
            .ToDictionary(m => m.GetParameters()[0].ParameterType);

        private readonly TcpClient Client;
        private readonly NetworkStream Stream;
        private readonly ConcurrentQueue<Packet> ReceiveList = new ConcurrentQueue<Packet>();
        /// <summary>
        /// Written by the reader thread and by Enqueue on failure, and read by the loop thread,
        /// hence volatile.
        /// </summary>
        private volatile bool Lost;

        public bool Connected { get; private set; }
        /// <summary>Set once the loss has been reported (or the connection closed on purpose).</summary>
        public bool Disconnected { get; private set; }

        public CConnection(string address, int port)
        {
            Client = new TcpClient { NoDelay = true };
            // Gives the server 5 seconds. A timeout throws here, and a failed connect surfaces as
            // an exception from Wait; Connect catches both.
            if (!Client.ConnectAsync(address, port).Wait(5000)) throw new TimeoutException($"No answer from {address}:{port}.");
            Stream = Client.GetStream();
            Connected = true;
            new Thread(ReceiveLoop) { IsBackground = true, Name = "Connection" }.Start();
        }

        /// <summary>Makes sure CEnvir.Connection is open, connecting when it is not; false with the reason when the server can't be reached.</summary>
        public static bool Connect(out string error)
        {
            error = null;
            // A null connection fails this pattern, as does a disposed one, since Dispose clears
            // Connected.
            if (CEnvir.Connection is { Connected: true }) return true;
            try
            {
                // Drops packets queued for the previous connection so they are not sent on the new
                // one.
                CEnvir.OutgoingPackets.Clear();
                CEnvir.Connection = new CConnection(Config.IPAddress, Config.Port);
                return true;
            }
            catch (Exception)
            {
                error = string.Format(CEnvir.Language.CannotConnectFormat, Config.IPAddress, Config.Port);
                return false;
            }
        }

        private void ReceiveLoop()
        {
            try
            {
                // Reads until Packet.Read returns null or throws; both paths end in Lost, which
                // the loop thread then reports.
                for (Packet p; (p = Packet.Read(Stream)) != null;)
                    ReceiveList.Enqueue(p);
            }
            catch (Exception) { }
            Lost = true;
        }

        public void Enqueue(Packet p)
        {
            if (!Connected || p == null) return;
            byte[] frame = p.GetFrame();
            try
            {
                // Writes synchronously on the caller's thread. The lock keeps frames from
                // different threads from interleaving, and a failed write only marks Lost.
                lock (Stream) Stream.Write(frame, 0, frame.Length);
            }
            catch (Exception) { Lost = true; }
        }

        /// <summary>Runs on the loop thread each frame: sends what CEnvir.Enqueue queued, dispatches what arrived, then reports a lost connection.</summary>
        public void Process()
        {
            while (CEnvir.OutgoingPackets.Count > 0) Enqueue(CEnvir.OutgoingPackets.Dequeue());

            // Stops once the connection is disposed, even by a handler partway through the queue,
            // and leaves the later packets unprocessed.
            while (!Disconnected && ReceiveList.TryDequeue(out Packet p))
            {
                try
                {
                    // Plug-in handlers get first refusal. A packet whose exact runtime type has no
                    // handler in either place is silently ignored.
                    if (PacketExtensionRegistry.TryDispatch(this, p)) continue;
                    // Invoke wraps a handler's exception in TargetInvocationException; the catch
                    // logs the inner exception and moves on to the next packet.
                    if (Handlers.TryGetValue(p.GetType(), out MethodInfo handler)) handler.Invoke(this, new object[] { p });
                }
                catch (Exception ex) { CEnvir.SaveException(ex is TargetInvocationException { InnerException: { } inner } ? inner : ex); }
            }

            // A loss is reported only after every packet already received has been dispatched, and
            // only once.
            if (!Lost || Disconnected || !ReceiveList.IsEmpty) return;
            Dispose();
            LoginScene.Show().ShowMessage(CEnvir.Language.ConnectionLost);
        }

        public void Dispose()
        {
            if (Disconnected) return;
            Disconnected = true;
            Connected = false;
            Client.Close();
            // Clears the global only if it still points here, so a late dispose of an old
            // connection leaves a newer one in place.
            if (CEnvir.Connection == this) CEnvir.Connection = null;
        }

        #region Handlers

        private void Process(S.Login p)
        {
            if (!p.Success) (DXControl.ActiveScene as LoginScene)?.ShowMessage(p.Message);
        }

        private void Process(S.CharacterList p) => SelectScene.Show(p.Characters);

        private void Process(S.StartGame p)
        {
            if (p.StartInformation == null)
            {
                (DXControl.ActiveScene as SelectScene)?.ShowMessage(p.Message);
                return;
            }
            // The old scene must be captured before the constructor replaces ActiveScene, and
            // disposed only afterwards.
            DXControl old = DXControl.ActiveScene;
            new GameScene(p.StartInformation); // it makes itself the active scene
            old?.Dispose();
        }

        private void Process(S.GameLogout p)
        {
            PluginRuntime.MythicClient.Reset();
            SelectScene.Show(p.Characters);
        }

        private void Process(S.SelectLogout p) => LoginScene.Show();

        private void Process(S.ObjectPlayer p) => GameScene.Game?.MapControl.AddObject(new PlayerObject(p));
        private void Process(S.ObjectMonster p) => GameScene.Game?.MapControl.AddObject(new MonsterObject(p));
        private void Process(S.ObjectNPC p) => GameScene.Game?.MapControl.AddObject(new NPCObject(p));
        private void Process(S.ObjectItem p) => GameScene.Game?.MapControl.AddObject(new ItemObject(p));
        private void Process(S.ObjectRemove p) => GameScene.Game?.MapControl.RemoveObject(p.ObjectID);

        private void Process(S.ObjectMove p) => GameScene.Game?.MapControl.FindObject(p.ObjectID)?.MoveTo(p.Location, p.Direction);

        private void Process(S.UserLocation p) => MapObject.User?.MoveTo(p.Location, p.Direction);

        private void Process(S.LevelChanged p)
        {
            if (MapObject.User == null) return;
            MapObject.User.Level = p.Level;
            DiscordPresence.UpdateCharacter(MapObject.User.Name, MapObject.User.Class.ToString(), p.Level);
        }

        private void Process(S.StatsChanged p)
        {
            if (MapObject.User == null) return;
            MapObject.User.Stats = p.Stats;
            MapObject.User.CurrentHP = p.CurrentHP;
            MapObject.User.CurrentMP = p.CurrentMP;
        }

        private void Process(S.Chat p) => ChatTranslationManager.ReceiveChat(p.Text, p.Type, p.LinkedItems);

        private void Process(S.NPCResponse p) => GameScene.Game?.NPCBox.Response(p);
        private void Process(S.NPCAlchemyResult p) => Scenes.Views.AlchemyWorkshop.Receive(p);
        private void Process(S.AlchemyRecipes p) => Scenes.Views.AlchemyWorkshop.Receive(p);
        private void Process(S.PassiveTreeState p) => GameScene.Game?.PassiveTreeDialog.UpdateState(p);

        private void Process(S.ItemAcquired p) => GameScene.Game?.SetItem(GridType.Inventory, p.Item.Slot, p.Item);

        private void Process(S.ItemChanged p)
        {
            if (!p.Success || GameScene.Game == null) return;
            ClientUserItem item = GameScene.Game.GetItem(p.Link.GridType, p.Link.Slot);
            // A count above zero replaces the stack with a copy at that count (5 becomes 3); zero
            // empties the slot. A slot that is empty locally is left alone.
            if (item != null) GameScene.Game.SetItem(p.Link.GridType, p.Link.Slot, p.Link.Count > 0 ? new ClientUserItem(item, p.Link.Count) : null);
        }

        private void Process(S.ItemMove p)
        {
            if (!p.Success || GameScene.Game == null) return;
            ClientUserItem from = GameScene.Game.GetItem(p.FromGrid, p.FromSlot), to = GameScene.Game.GetItem(p.ToGrid, p.ToSlot);
            // With MergeItem and both slots filled, 4 at the target plus 6 from the source gives
            // 10 at the target and an empty source. Otherwise the two slots swap, so a move onto
            // an empty slot leaves the source null.
            if (p.MergeItem && to != null && from != null)
            {
                GameScene.Game.SetItem(p.ToGrid, p.ToSlot, new ClientUserItem(to, to.Count + from.Count));
                GameScene.Game.SetItem(p.FromGrid, p.FromSlot, null);
                return;
            }
            GameScene.Game.SetItem(p.ToGrid, p.ToSlot, from);
            GameScene.Game.SetItem(p.FromGrid, p.FromSlot, to);
        }

        private void Process(S.HealthChanged p) => GameScene.Game?.MapControl.FindObject(p.ObjectID)?.ChangeHealth(p.Change);

        private void Process(S.ManaChanged p)
        {
            // Applies only to the user's own object, clamped to 0..Stats[Stat.Mana]. With a 100
            // max and 90 current, +25 gives 100 and -120 gives 0.
            if (MapObject.User != null && MapObject.User.ObjectID == p.ObjectID)
                MapObject.User.CurrentMP = Math.Max(0, Math.Min(MapObject.User.Stats[Stat.Mana], MapObject.User.CurrentMP + p.Change));
        }

        #endregion
    }
}
