/*
 * Checks the card rules that need no scene: catalog lookup by id, type and item; the turn rules
 * for attacking and changing position; the one-answer challenge prompt; and the hand layout
 * numbers.
 */
using Library;
using Library.CardDuel;
using Library.SystemModels;
using Xunit;

namespace Tests;

public class CardRulesTests
{
    [Fact]
    public void CatalogFindsCardsByIdTypeAndItem()
    {
        IReadOnlyList<CardDefinition> all = CardCatalog.GetAll();
        // Ids are unique, and the per-type counts add up to the whole catalog.
        Assert.Equal(all.Count, all.Select(c => c.Id).Distinct().Count());
        Assert.Equal(all.Count, Enum.GetValues<CardType>().Sum(t => CardCatalog.GetByType(t).Count));
        Assert.Equal([3001, 3002, 3003, 3004, 3005], CardCatalog.GetByType(CardType.Trap).Select(c => c.Id).OrderBy(i => i));
        Assert.Equal(CardType.Equip, CardCatalog.GetById(CardCatalog.PowerElixirId).Type);
        // 2007 names no card, so the lookup returns null.
        Assert.Null(CardCatalog.GetById(2007));
        // An item maps to a card through its Shape only when its ItemType is Card.
        Assert.Same(CardCatalog.GetById(CardCatalog.EvilApeId), CardDuelItem.GetDefinition(new ItemInfo { ItemType = ItemType.Card, Shape = CardCatalog.EvilApeId }));
        Assert.Null(CardDuelItem.GetDefinition(new ItemInfo { ItemType = ItemType.Scroll, Shape = CardCatalog.EvilApeId }));
    }

    /// <summary>
    /// Cases for a monster summoned on turn 5. On turn 5 it cannot change position and attacks only
    /// from Attack position. On turn 6 a Defense monster that can still change position may attack.
    /// One that has already changed, has already attacked or lies face down cannot.
    /// </summary>
    [Theory]
    [InlineData(5, CardPosition.Attack, false, false, false, 5, false, true)]
    [InlineData(5, CardPosition.Defense, false, false, false, 5, false, false)]
    [InlineData(5, CardPosition.Defense, false, false, false, 6, true, true)]
    [InlineData(5, CardPosition.Attack, false, true, false, 6, false, true)]
    [InlineData(5, CardPosition.Defense, false, true, false, 6, false, false)]
    [InlineData(5, CardPosition.Attack, false, false, true, 6, false, false)]
    [InlineData(5, CardPosition.Defense, true, false, false, 6, false, false)]
    public void MonstersAttackAndChangePositionByTurnRules(int summoned, CardPosition position, bool faceDown, bool changed, bool attacked,
        int turn, bool canChange, bool canAttack)
    {
        var card = new CardInstance
        {
            Definition = CardCatalog.GetById(CardCatalog.ScarecrowId), Zone = CardZone.Monster, Position = position, FaceDown = faceDown,
            SummonedTurn = summoned, PositionChangedThisTurn = changed, HasAttackedThisTurn = attacked
        };
        Assert.Equal(canChange, CardDuelAttackRules.CanChangePosition(card, turn));
        Assert.Equal(canAttack, CardDuelAttackRules.CanDeclareAttack(card, turn));
        // The view form carries the CanChangePosition and attacked flags in place of turn numbers,
        // and it gives the same answer.
        var view = new CardDuelCardView
        {
            IsPresent = true, CardType = CardType.Monster, Position = position, FaceDown = faceDown,
            HasAttackedThisTurn = attacked, CanChangePosition = canChange
        };
        Assert.Equal(canAttack, CardDuelAttackRules.CanDeclareAttack(view));
        // A hidden card never declares an attack.
        view.IsHidden = true;
        Assert.False(CardDuelAttackRules.CanDeclareAttack(view));
    }

    [Fact]
    public void OnlyFieldMonstersAttack()
    {
        var spell = new CardInstance { Definition = CardCatalog.GetById(CardCatalog.FireBallId), Zone = CardZone.Monster };
        var inHand = new CardInstance { Definition = CardCatalog.GetById(CardCatalog.ScarecrowId), Zone = CardZone.Hand };
        // A spell in a monster zone, a monster in hand and null all answer false.
        Assert.False(CardDuelAttackRules.CanDeclareAttack(spell, 9));
        Assert.False(CardDuelAttackRules.CanDeclareAttack(inHand, 9));
        Assert.False(CardDuelAttackRules.CanChangePosition(null!, 9));
        Assert.False(CardDuelAttackRules.CanDeclareAttack((CardDuelCardView)null!));
    }

    [Fact]
    public void ChallengePromptAllowsOneResponseBeforeTheDeadline()
    {
        var state = new CardDuelChallengePromptState();
        var now = new DateTime(2026, 1, 1);
        // With no invitation there is nothing to answer.
        Assert.False(state.TryBeginResponse(now, out _));
        state.BeginInvitation("c1", now.AddSeconds(10));
        // The deadline itself is already too late to respond.
        Assert.False(state.CanRespond(now.AddSeconds(10)));
        Assert.True(state.TryBeginResponse(now, out string id));
        Assert.Equal("c1", id);
        // Only one response is allowed, and completion matches the challenge id with case counted.
        Assert.False(state.TryBeginResponse(now, out _));
        Assert.False(state.CompleteIfCurrent("C1"));
        Assert.True(state.CompleteIfCurrent("c1"));
        Assert.False(state.HasChallenge);
        // An invitation with a null id cannot be answered.
        state.BeginInvitation(null!, now.AddSeconds(10));
        Assert.False(state.CanRespond(now));
    }

    /// <summary>
    /// The expected numbers fit. 5 cards of width 100 in 400 overlap at a pitch of (400 - 100) / 4
    /// = 75 and start at 0. 3 cards keep the normal pitch of 90, span 2 × 90 + 100 = 280 and are
    /// centred at (1000 - 280) / 2 = 360. One card of 100 is centred at (400 - 100) / 2 = 150.
    /// </summary>
    [Theory]
    [InlineData(5, 100, 400, 90, 75f, 0f)]
    [InlineData(3, 100, 1000, 90, 90f, 360f)]
    [InlineData(1, 100, 400, 90, 90f, 150f)]
    public void HandCardsShrinkToFitAndCentre(int count, int width, int available, int normal, float pitch, float start)
    {
        Assert.Equal(pitch, CardDuelHandLayoutCalculator.CalculatePitch(count, width, available, normal));
        Assert.Equal(start, CardDuelHandLayoutCalculator.CalculateStart(count, width, available, pitch));
        // 10 cards at a pitch of 90 span 9 × 90 + 100 = 910, wider than 400, so they start at 0.
        Assert.Equal(0f, CardDuelHandLayoutCalculator.CalculateStart(10, 100, 400, 90));
    }
}
