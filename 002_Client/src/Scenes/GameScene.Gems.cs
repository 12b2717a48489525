using System.Collections.Generic;
using Client.Scenes.Views;
using Library;

namespace Client.Scenes
{
    /// <summary>
    /// The gem workshop (opened by the Gem Cutter's page) and the professions window (opened by the
    /// guide book's button), with the learned gem recipes and the professions the server sends.
    /// </summary>
    public sealed partial class GameScene
    {
        public GemCraftingDialog GemCraftingBox { get; private set; }
        public NPCSocketCombineDialog NPCSocketCombineBox { get; private set; }
        public NPCSocketDialog NPCSocketBox { get; private set; }
        public GemWorkshopDialog GemWorkshopBox { get; private set; }
        public ProfessionDialog ProfessionBox { get; private set; }
        public List<string> LearnedGemRecipes { get; set; } = new List<string>();
        /// <summary>Null until the server sends them.</summary>
        public List<ClientProfessionInfo> Professions { get; set; }

        partial void CreateGemWindows()
        {
            GemCraftingBox = new GemCraftingDialog();
            NPCSocketCombineBox = new NPCSocketCombineDialog();
            NPCSocketBox = new NPCSocketDialog();
            GemWorkshopBox = new GemWorkshopDialog(GemCraftingBox, NPCSocketCombineBox, NPCSocketBox) { Parent = this, Visible = false };
            ProfessionBox = new ProfessionDialog { Parent = this, Visible = false };
        }
    }
}

namespace Client.Scenes.Views
{
    public sealed partial class NPCBox
    {
        partial void OpenGemWorkshop() => GameScene.Game.GemWorkshopBox.Open();
    }
}
