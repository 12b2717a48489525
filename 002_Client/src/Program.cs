using Client.Controls;
using Client.Envir;
using Client.Scenes;
using Client.Translation;
using Library;
using Shared.Rendering;
using System;
using System.IO;
using System.Windows.Forms;

namespace Client
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                // The config is read first because GameSize and Language are used below.
                ConfigReader.Load();
                using (TargetForm form = new TargetForm())
                {
                    CEnvir.Target = form;
                    RenderingPipelineManager.ResetBackBuffer(Config.GameSize);
                    DataLibraryCatalog.Load();
                    GameText.ChangeLanguage(Config.Language);
                    GameData.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "GameData.json"));
                    CConnection.Connect(out _);
                    DXControl.ActiveScene = new LoginScene();
                    // This blocks until the form closes. The shutdown calls after it run only on a
                    // normal exit.
                    Application.Run(form);
                    ChatTranslationManager.Dispose();
                    DiscordPresence.Shutdown();
                }
                // The config is saved only when no exception escaped. An exception is logged and
                // rethrown instead.
                ConfigReader.Save();
            }
            catch (Exception ex)
            {
                CEnvir.SaveException(ex);
                throw;
            }
        }
    }
}
