/*
 * Pure checks for whether a monster may change position or declare an attack. One version works on
 * a card instance together with the current turn number; the other works on a card view that
 * already carries a CanChangePosition flag.
 */
using System;

namespace Library.CardDuel
{
    public static class CardDuelAttackRules
    {
        /// <summary>
        /// Requires a face-up monster in a monster zone that was summoned before this turn and has
        /// neither changed position nor attacked this turn. For example, SummonedTurn 5 fails on
        /// turn 5 and passes on turn 6.
        /// </summary>
        public static bool CanChangePosition(CardInstance card, int turn)
        {
            return !(card == null ||
                card.Definition.Type != CardType.Monster ||
                card.Zone != CardZone.Monster ||
                card.FaceDown ||
                card.SummonedTurn >= turn ||
                card.PositionChangedThisTurn ||
                card.HasAttackedThisTurn);
        }

        /// <summary>
        /// Attack position alone is enough to attack. A monster in Defense position may attack only
        /// if CanChangePosition also holds, which adds the summoning-turn and position-change
        /// checks; any other position gives false.
        /// </summary>
        public static bool CanDeclareAttack(CardInstance card, int turn)
        {
            return !(card == null ||
                card.Definition.Type != CardType.Monster ||
                card.Zone != CardZone.Monster ||
                card.FaceDown ||
                card.HasAttackedThisTurn) &&
                (card.Position == CardPosition.Attack ||
                    (card.Position == CardPosition.Defense &&
                        CanChangePosition(card, turn)));
        }

        /// <summary>
        /// The view version checks IsPresent and IsHidden instead of the zone, and it trusts the
        /// view's CanChangePosition instead of recomputing it. A null view gives false.
        /// </summary>
        public static bool CanDeclareAttack(CardDuelCardView card)
        {
            return card == null || !card.IsPresent || card.IsHidden || card.FaceDown ||
                card.CardType != CardType.Monster || card.HasAttackedThisTurn ? false :
                card.Position == CardPosition.Attack ||
                    (card.Position == CardPosition.Defense && card.CanChangePosition);
        }
    }
}
