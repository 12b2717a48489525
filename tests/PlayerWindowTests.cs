/*
 * Tests player-facing windows of a GameScene with no network; Sent() reads packets from
 * CEnvir.OutgoingPackets and empties the queue. The pure PlayerInteractionLayout helpers are
 * checked first: the trade facing rule and menu placement. Then the player menu is opened on
 * another player added to the map. The revive box is driven by death, gold and revive events, and
 * the guide book's travel button by the travel state.
 */
using System.Drawing;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Client.Models;
using Client.Scenes;
using Client.Scenes.Views;
using Library;
using Library.Network;
using Xunit;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace Tests;

/// <summary>The player menu's placement and trade rules and what each of its actions sends; the revive window's balance and one-request guard; the guide book's travel button.</summary>
[Collection("Controls")]
public class PlayerWindowTests
{
    private static readonly MouseEventArgs Click = new(MouseButtons.Left, 1, 0, 0, 0);

    /// <summary>
    /// Empties the queue as it reads, so each check sees only what was sent since the previous
    /// call.
    /// </summary>
    private static Packet[] Sent()
    {
        Packet[] sent = CEnvir.OutgoingPackets.ToArray();
        CEnvir.OutgoingPackets.Clear();
        return sent;
    }

    /// <summary>
    /// In each allowed row the target is on the adjacent tile ahead and the two facings differ by
    /// 4. The same facing, a gap of two tiles, or a mismatched pair is refused.
    /// </summary>
    [Theory]
    [InlineData(10, 10, 2, 11, 10, 6, true)]
    [InlineData(10, 10, 1, 11, 9, 5, true)]
    [InlineData(10, 10, 2, 11, 10, 2, false)]
    [InlineData(10, 10, 2, 12, 10, 6, false)]
    [InlineData(10, 10, 8, 10, 9, 4, false)]
    public void TradeNeedsOppositeFacingsOneTileAhead(int x, int y, int facing, int targetX, int targetY, int targetFacing, bool allowed)
        => Assert.Equal(allowed, PlayerInteractionLayout.FacingForTrade(new Point(x, y), facing, new Point(targetX, targetY), targetFacing));

    [Fact]
    public void MenuOpensBesideTheCursorAndFlipsAtTheEdge()
    {
        // The menu opens 8 px right of and below the cursor. Near the right edge it moves to the
        // left side, and a cursor off the screen is clamped, giving (580, 0).
        Assert.Equal(new Point(108, 108), PlayerInteractionLayout.PlaceNear(new Point(100, 100), new Size(800, 600)));
        Assert.Equal(new Point(472, 108), PlayerInteractionLayout.PlaceNear(new Point(700, 100), new Size(800, 600)));
        Assert.Equal(new Point(580, 0), PlayerInteractionLayout.PlaceNear(new Point(900, -50), new Size(800, 600)));
    }

    [Fact]
    public void MenuActionsSendTheirRequestsAndTradeOnlyFaceToFace()
    {
        // The user stands at (10, 10) facing Right; the other player, one tile to the right, faces
        // Down, so the first trade attempt sends nothing and the menu stays open.
        GameScene scene = new(new S.StartInformation { ObjectID = 1, Name = "Sakura", MapIndex = 1, Location = new Point(10, 10), Direction = MirDirection.Right });
        try
        {
            PlayerObject kenji = new(new S.ObjectPlayer { ObjectID = 7, Name = "Kenji", Level = 12, Location = new Point(11, 10), Direction = MirDirection.Down });
            scene.MapControl.AddObject(kenji);
            PlayerInteractionMenu menu = scene.PlayerInteractionMenu;
            // Empties the queue, opens the menu for the other player, clicks the button captioned
            // for the action, and returns what that click sent.
            Packet[] Choose(PlayerInteractionAction action)
            {
                Sent();
                menu.ShowFor(kenji, new Point(5, 5));
                menu.Controls.OfType<DXButton>().Single(x => x.Label.Text == PlayerInteractionLayout.Caption(action)).OnMouseClick(Click);
                return Sent();
            }

            Assert.Empty(Choose(PlayerInteractionAction.Trade));
            Assert.True(menu.Visible);
            // Facing Left makes the two players face each other, so the trade request goes out and
            // the menu closes.
            kenji.Direction = MirDirection.Left;
            Assert.IsType<C.TradeRequest>(Assert.Single(Choose(PlayerInteractionAction.Trade)));
            Assert.False(menu.Visible);
            Assert.Equal("Kenji", Assert.IsType<C.GroupInvite>(Assert.Single(Choose(PlayerInteractionAction.InviteGroup))).Name);
            Assert.Equal("Kenji", Assert.IsType<C.FriendAdd>(Assert.Single(Choose(PlayerInteractionAction.AddFriend))).Name);
            // Card duel and inspect address object id 7, while the group invite and friend request
            // use the name.
            Assert.Equal(7u, Assert.IsType<C.CardDuelChallengeRequest>(Assert.Single(Choose(PlayerInteractionAction.CardDuel))).TargetObjectID);
            Assert.Equal(7u, Assert.IsType<C.Inspect>(Assert.Single(Choose(PlayerInteractionAction.Inspect))).ObjectID);
        }
        finally
        {
            scene.Dispose();
            // Emptying the queue after Dispose drops anything sent while the scene closed, so the
            // next test in the collection starts empty.
            Sent();
        }
    }

    [Fact]
    public void ReviveWindowOpensOnDeathAndSendsOneRequestUntilConfirmed()
    {
        // With 49 game gold, local revive is disabled; it becomes usable once gold reaches 50.
        GameScene scene = new(new S.StartInformation { ObjectID = 1, Name = "Sakura", MapIndex = 1, GameGold = 49, CurrentHP = 10 });
        try
        {
            Sent();
            // The death of object 1, the user's own id, opens the revive box.
            scene.ObjectDied(new S.ObjectDied { ObjectID = 1, Location = new Point(3, 4) });
            ReviveDialog box = scene.ReviveBox;
            DXButton[] buttons = box.Controls.OfType<DXButton>().Where(x => x != box.CloseButton).ToArray(); // town, local
            Assert.True(box.Visible && scene.User.Dead);
            Assert.True(buttons[0].Enabled);
            Assert.False(buttons[1].Enabled);

            scene.SetGameGold(50);
            Assert.True(buttons[1].Enabled);
            // Two clicks on local and one on town send a single LocalRevive; no further request
            // goes out until the revive arrives.
            buttons[1].OnMouseClick(Click);
            buttons[1].OnMouseClick(Click);
            buttons[0].OnMouseClick(Click);
            Assert.IsType<C.LocalRevive>(Assert.Single(Sent()));

            // The revive for the user's id hides the box and clears Dead.
            scene.ObjectRevive(new S.ObjectRevive { ObjectID = 1, Location = new Point(3, 4), CurrentHP = 30 });
            Assert.False(box.Visible || scene.User.Dead);
        }
        finally
        {
            scene.Dispose();
            Sent();
        }
    }

    [Fact]
    public void GuideBookSendsTheBoatOnlyWhenTheServerUnlocksIt()
    {
        GameScene scene = new(new S.StartInformation { ObjectID = 1, Name = "Sakura", MapIndex = 1 });
        try
        {
            GuideBookDialog book = scene.GuideBookBox;
            book.Visible = true;
            // The travel button is the second button two levels down inside the book.
            DXButton travel = book.Controls.SelectMany(x => x.Controls).SelectMany(x => x.Controls).OfType<DXButton>().ElementAt(1);
            Assert.False(travel.Enabled);
            scene.SetTravelState(true);
            Assert.True(travel.Enabled);
            Sent();
            // A click sends the travel request and closes the book.
            travel.OnMouseClick(Click);
            Assert.IsType<C.GuideBookBichonProvinceTravel>(Assert.Single(Sent()));
            Assert.False(book.Visible);
        }
        finally
        {
            scene.Dispose();
            Sent();
        }
    }
}
