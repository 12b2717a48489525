/*
 * Checks the card windows' client behaviour. Album deposits and closes are driven through a
 * GameScene, while catalog paging and deck limits go through static presentation helpers. Duel log
 * and attack motion histories are built from successive duel states, and the file also covers the
 * Escape key in a duel and the tutorial session and renderer. Scene tests read sent packets from
 * the shared CEnvir.OutgoingPackets queue and clear it in finally, so one test's packets never
 * reach another. Being in the Controls collection, these tests run one at a time with the
 * collection's other tests, which use the same global queue.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Client.Envir;
using Client.Scenes;
using Client.Scenes.Views;
using Library;
using Library.CardDuel;
using Xunit;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace Tests;

/// <summary>The card windows' jobs, through the first commit's windows, presentation and history classes.</summary>
[Collection("Controls")]
public class CardClientTests
{
    static CardClientTests() => GameData.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "GameData.json"));

    [Fact]
    public void BagDepositGoesToTheOpenAlbumSessionAndWaitsForItsAnswer()
    {
        GameScene scene = new(new S.StartInformation { Name = "Yuki", MapIndex = 1 });
        try
        {
            // A card item whose Shape of 1001 matches the album entry's CardId, in a stack of 4.
            var card = new ClientUserItem(Globals.ItemInfoList.Binding.First(x => x.ItemType == ItemType.Card && x.Shape == 1001), 4);
            // With no album session open the deposit is refused. The queue is then cleared of
            // anything the scene sent while starting.
            Assert.False(scene.DepositToAlbum(card));
            CEnvir.OutgoingPackets.Clear();

            var view = new CardAlbumView { SessionId = "s1", Revision = 3 };
            view.Entries.Add(new CardAlbumEntry { CardId = 1001, InventoryCount = 4, DepositableCount = 4 });
            // Opening session s1 at revision 3 shows the album box and lets card 1001 take up to 4
            // copies.
            scene.ReceiveCardAlbum(new S.CardAlbumState { Open = true, View = view });
            Assert.True(scene.CardAlbumBox.Visible);

            // The second call still returns true but sends nothing more, because the first deposit
            // is pending. The single packet carries the session and revision from the view and the
            // whole stack of 4.
            Assert.True(scene.DepositToAlbum(card));
            Assert.True(scene.DepositToAlbum(card));
            C.CardAlbumTransfer sent = Assert.Single(CEnvir.OutgoingPackets.OfType<C.CardAlbumTransfer>());
            Assert.Equal(("s1", 3, 1001, 4, false), (sent.SessionId, sent.Revision, sent.CardId, sent.Count, sent.Withdraw));
            Assert.True(scene.InventoryAlbumDepositPending);

            // A new state for the same session at revision 4 clears the pending flag.
            scene.ReceiveCardAlbum(new S.CardAlbumState { View = new CardAlbumView { SessionId = "s1", Revision = 4 } });
            Assert.False(scene.InventoryAlbumDepositPending);
            // Closing the session hides the box, and deposits are refused again.
            scene.ReceiveCardAlbum(new S.CardAlbumClosed { SessionId = "s1" });
            Assert.False(scene.CardAlbumBox.Visible);
            Assert.False(scene.DepositToAlbum(card));
        }
        finally
        {
            scene.Dispose();
            CEnvir.OutgoingPackets.Clear();
        }
    }
    [Fact]
    public void AlbumTabsPageTheCatalogBySixWithoutMixingTypes()
    {
        // Tab 0 pages the whole catalog: 9 pages, starting with card 1010.
        List<CardDefinition[]> all = CardAlbumCatalogPresentation.Pages(0);
        Assert.Equal(1010, all[0][0].Id);
        Assert.Equal(9, all.Count);
        Assert.All(all, page => Assert.True(page.Length <= 6 && page.All(c => c.Type == page[0].Type)));
        // The pages of each other tab hold exactly the cards that Includes assigns to that tab, no
        // more and no fewer.
        for (int tab = 1; tab < CardAlbumCatalogPresentation.Tabs.Length; tab++)
            Assert.Equal(CardCatalog.GetAll().Count(c => CardAlbumCatalogPresentation.Includes(tab, c)), CardAlbumCatalogPresentation.Pages(tab).Sum(p => p.Length));
        // Tab 4's 7 cards need at least two pages of six.
        Assert.Equal(7, CardAlbumCatalogPresentation.Pages(4).Sum(p => p.Length));
    }

    /// <summary>
    /// Rows: 10 cards with 2 copies and 3 usable leave room for one more. 3 copies already refuse a
    /// fourth, even with 5 usable. A 40-card deck takes nothing. 1 copy with 1 usable has no free
    /// copy left.
    /// </summary>
    [Theory]
    [InlineData(10, 2, 3, 1)]   // one more copy of a card
    [InlineData(10, 3, 5, 0)]   // a fourth copy is refused
    [InlineData(40, 1, 3, 0)]   // a full deck takes nothing
    [InlineData(10, 1, 1, 0)]   // no free album copy
    public void DeckAddsUpToFortyCardsAndThreeCopies(int total, int count, long usable, long addable)
    {
        var view = new CardDeckView { Total = total, Entries = new List<CardDeckEntry>() };
        Assert.Equal(addable, CardDeckPresentation.Addable(view, new CardDeckEntry { CardId = 1001, Count = count, AlbumCount = usable, UsableCount = usable }));
    }

    /// <summary>
    /// A face-up monster in Attack position with instance id 7, which State places in the player's
    /// first zone.
    /// </summary>
    private static CardDuelCardView Boar() => new() { IsPresent = true, InstanceId = 7, CardId = 1012, Name = "BlackBoar", CardType = CardType.Monster, Position = CardPosition.Attack };

    /// <summary>
    /// Builds a duel state for match "m" with the player at 8000 LP, one monster, and the given
    /// motions in its recent attack list.
    /// </summary>
    private static CardDuelStateView State(int turn, bool playerTurn, int opponentLp, params CardDuelAttackMotionView[] motions)
    {
        var state = new CardDuelStateView { MatchId = "m", TurnNumber = turn, PlayerTurn = playerTurn, PlayerLifePoints = 8000, OpponentLifePoints = opponentLp };
        state.PlayerMonsterZones.Add(Boar());
        state.RecentAttackMotions.AddRange(motions);
        return state;
    }

    [Fact]
    public void DuelLogAndMotionsFollowTheStatesOfADirectAttack()
    {
        var log = new CardDuelLogHistory();
        var motions = new CardDuelAttackMotionHistory();
        var old = new CardDuelAttackMotionView { Id = 1 };
        // Motion 1 already exists in the first state; seeding the motion history with that state
        // keeps it from being reported as new.
        CardDuelStateView start = State(3, true, 8000, old);
        log.Observe(start);
        motions.Seed(start);

        // A direct attack (TargetZone -1) that drops the defender from 8000 to 6700 LP.
        var attack = new CardDuelAttackMotionView { Id = 2, Attacker = Boar(), AttackingPlayer = CardDuelPlayer.Player, AttackerZone = 0, TargetZone = -1, HasLifePoints = true, DefenderLifePointsBefore = 8000, DefenderLifePointsAfter = 6700 };
        CardDuelStateView hit = State(3, true, 6700, old, attack);
        log.Observe(hit);
        // Only motion 2 is new, and observing the same state again yields nothing.
        Assert.Equal(new[] { attack }, motions.Observe(hit));
        Assert.Empty(motions.Observe(hit));
        log.Observe(State(4, false, 6700, old, attack));

        // The log holds a start line, one line per turn and one for the LP change, 6700 - 8000 =
        // -1300, with the new total in brackets.
        Assert.Equal(new[] { "Duel started.", "Turn 3: Player.", "Opponent LP: -1300 (6700).", "Turn 4: Opponent." }, log.Entries.Select(e => e.Text));
    }

    [Fact]
    public void EscapeInADuelSendsTheSurrenderLikeItsCloseButton()
    {
        GameScene scene = new(new S.StartInformation { Name = "Yuki", MapIndex = 1 });
        try
        {
            CEnvir.OutgoingPackets.Clear();
            scene.CardDuelBox.StartDuel(State(3, true, 8000));
            // Escape sends exactly one surrender for match "m" and leaves the duel box open.
            scene.OnKeyDown(new System.Windows.Forms.KeyEventArgs(System.Windows.Forms.Keys.Escape));
            Assert.Equal("m", Assert.IsType<C.CardDuelSurrender>(Assert.Single(CEnvir.OutgoingPackets)).MatchId);
            Assert.True(scene.CardDuelBox.Visible);
        }
        finally
        {
            scene.Dispose();
            CEnvir.OutgoingPackets.Clear();
        }
    }

    [Fact]
    public void TutorialPlaysPausesStepsAndChecksAnswers()
    {
        var session = new CardTutorialSession();
        // Selecting lesson 6 starts playback.
        session.Select(6);
        Assert.True(session.Playing);
        // 1.5 beats of elapsed time lands in beat 1.
        session.Advance(CardTutorialSession.BeatSeconds * 1.5);
        Assert.Equal(1, session.Beat);
        // While paused, ten seconds of elapsed time do not move the beat.
        session.TogglePlay();
        session.Advance(10);
        Assert.Equal(1, session.Beat);
        // Seeking to the start of the following beat moves to beat 2.
        session.Seek((session.Beat + 1) * CardTutorialSession.BeatSeconds);
        Assert.Equal(2, session.Beat);

        session.Practice();
        CardTutorialExercise first = session.Exercise;
        // The choice after the correct one, wrapping round, is wrong whenever there are two or
        // more choices. Its hint becomes the feedback.
        int wrong = (first.Correct + 1) % first.Choices.Length;
        Assert.False(session.Answer(wrong));
        Assert.Equal(first.Hints[wrong], session.Feedback);
        // Answering correctly as many times as the lesson has exercises solves it and adds its id
        // to Completed.
        for (int i = 0; i < session.Lesson.Exercises.Length; i++) Assert.True(session.Answer(session.Exercise.Correct));
        Assert.True(session.Solved);
        Assert.Contains(session.Lesson.Id, session.Completed);

        // Every lesson's scene draws at each beat and while practising.
        using var renderer = new CardTutorialRenderer();
        // Every lesson is drawn into one 1120 × 760 bitmap, once mid-beat for each beat and once
        // more after Practice when the lesson has exercises.
        using var bitmap = new Bitmap(1120, 760);
        using Graphics g = Graphics.FromImage(bitmap);
        for (int lesson = 0; lesson < CardTutorialContent.Lessons.Length; lesson++)
        {
            session.Select(lesson);
            for (int beat = 0; beat < session.Lesson.Beats.Length; beat++)
            {
                session.Seek((beat + 0.5) * CardTutorialSession.BeatSeconds);
                renderer.Draw(g, bitmap.Size, session, "chapter" + lesson);
            }
            if (session.Lesson.Exercises != null) session.Practice();
            renderer.Draw(g, bitmap.Size, session, "answer0");
        }
        // A non-transparent pixel at (10, 10) shows the renderer drew something.
        Assert.NotEqual(0, bitmap.GetPixel(10, 10).A);
    }
}
