using Client.Scenes;
using Library;
using S = Library.Network.ServerPackets;

namespace Client.Envir
{
    /// <summary>The gem workshop's and the professions' server packets.</summary>
    public sealed partial class CConnection
    {
        /// <summary>Cutting and combining share the answer; the combination takes its own operation's, cutting the rest.</summary>
        private void Process(S.NPCSocketCombine p)
        {
            if (GameScene.Game != null && !GameScene.Game.NPCSocketCombineBox.ProcessResult(p)) GameScene.Game.GemCraftingBox.ProcessResult(p);
        }

        private void Process(S.NPCSocket p) => GameScene.Game?.NPCSocketBox.ProcessResult(p);

        private void Process(S.GemRecipes p)
        {
            if (GameScene.Game == null) return;
            GameScene.Game.LearnedGemRecipes = p.Recipes ?? new List<string>();
            GameScene.Game.GemCraftingBox.RefreshRecipes(p.LearnedId);
        }

        private void Process(S.Professions p)
        {
            if (GameScene.Game == null) return;
            GameScene.Game.Professions = p.ProfessionList ?? new List<ClientProfessionInfo>();
            GameScene.Game.ProfessionBox.RefreshProfessions(GameScene.Game.Professions);
        }
    }
}
