using Client.Scenes;
using S = Library.Network.ServerPackets;

namespace Client.Envir
{
    /// <summary>The card game's server packets: album, deck, duel challenges and duels.</summary>
    public sealed partial class CConnection
    {
        private void Process(S.CardAlbumState p) => GameScene.Game?.ReceiveCardAlbum(p);
        private void Process(S.CardAlbumClosed p) => GameScene.Game?.ReceiveCardAlbum(p);
        private void Process(S.CardDeckState p) => GameScene.Game?.CardDeckBox.Apply(p);
        private void Process(S.CardDeckClosed p) => GameScene.Game?.CardDeckBox.CloseFromServer(p);

        /// <summary>The deadline comes in UTC; the dialog compares it with CEnvir.Now, which is local time.</summary>
        private void Process(S.CardDuelChallenge p) => GameScene.Game?.CardDuelChallengeBox.ShowChallenge(p.ChallengeId, p.ChallengerName, p.Deadline.ToLocalTime());
        private void Process(S.CardDuelChallengeResult p) => GameScene.Game?.CardDuelChallengeBox.ApplyResult(p.ChallengeId, p.State, p.Message);

        /// <summary>A duel that begins ends any invitation still on screen.</summary>
        private void Process(S.CardDuelStart p)
        {
            if (GameScene.Game == null) return;
            GameScene.Game.CardDuelChallengeBox.ClearChallenge();
            GameScene.Game.CardDuelBox.StartDuel(p.State);
        }

        private void Process(S.CardDuelState p) => GameScene.Game?.CardDuelBox.UpdateState(p.State);
        private void Process(S.CardDuelEnd p) => GameScene.Game?.CardDuelBox.EndDuel(p.State);
        private void Process(S.CardDuelTrapActivation p) => GameScene.Game?.CardDuelBox.ShowTrapActivation(p.Activation);
    }
}
