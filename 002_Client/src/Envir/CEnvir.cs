using Client.Controls;
using Client.Translation;
using Library;
using Library.Network;
using Library.SystemModels;
using Shared.Rendering;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace Client.Envir
{
    /// <summary>The client's environment: clock, randomness, texts, image libraries, outgoing packets, the main form and input state.</summary>
    public static class CEnvir
    {
        /// <summary>The time of the current frame, stamped once per loop pass.</summary>
        public static DateTime Now { get; private set; } = DateTime.Now;
        public static Random Random { get; } = new Random();
        public static StringMessages Language { get; } = new StringMessages();
        public static LibraryDictionary LibraryList { get; } = new LibraryDictionary();

        /// <summary>Packets waiting for the connection to send them.</summary>
        public static Queue<Packet> OutgoingPackets { get; } = new Queue<Packet>();

        /// <summary>The game server connection (CConnection.Connect opens it).</summary>
        public static CConnection Connection { get; set; }

        public static TargetForm Target { get; set; }
        public static Point MouseLocation { get; set; }
        public static bool Shift { get; set; }
        public static bool Ctrl { get; set; }
        public static bool Alt { get; set; }
        /// <summary>NPC bodies are drawn scaled (the window differs from the game size), so their sprites are sampled linearly.</summary>
        public static bool DrawNPC { get; set; }

        private static float dpi = 96F;

        /// <summary>One frame: stamp the time, process the scene, draw it into the back buffer and have the form show it.</summary>
        public static void GameLoop()
        {
            try
            {
                Now = DateTime.Now;
                Connection?.Process();
                ChatTranslationManager.ProcessPendingResults();
                DXControl.ActiveScene?.Process();
                RenderingPipelineManager.BeginFrame();
                DXControl.ActiveScene?.Draw();
            }
            catch (Exception ex)
            {
                SaveException(ex);
            }
            Target?.Invalidate();
        }

        public static void Enqueue(Packet packet)
        {
            if (packet != null) OutgoingPackets.Enqueue(packet);
        }

        /// <summary>A point size adjusted by Config.FontSizeMod and the screen's DPI, so text keeps its pixel size.</summary>
        public static float FontSize(float size) => (size + Config.FontSizeMod) * 96F / dpi;

        public static void SetDpi(float value) => dpi = value > 0 ? value : 96F;

        public static bool IsCurrencyItem(ItemInfo info) => info != null && info.ItemEffect == ItemEffect.Gold;

        /// <summary>Appends the exception, with the time, to Errors.txt beside the program.</summary>
        public static void SaveException(Exception ex)
        {
            try
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Errors.txt"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}{Environment.NewLine}");
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>The loaded libraries; indexing a library whose file is missing gives null (nothing to draw) instead of throwing.</summary>
    public sealed class LibraryDictionary : Dictionary<LibraryFile, MirLibrary>
    {
        public new MirLibrary this[LibraryFile file]
        {
            get => TryGetValue(file, out MirLibrary library) ? library : null;
            set => base[file] = value;
        }
    }
}
