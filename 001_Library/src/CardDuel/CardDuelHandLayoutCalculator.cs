/*
 * Computes the horizontal layout of a row of cards: the step between card left edges, the total
 * width, and the left offset that centres the row.
 */
using System;

namespace Library.CardDuel
{
    public static class CardDuelHandLayoutCalculator
    {
        public static float CalculatePitch(int cardCount, int cardWidth,
            int availableWidth, int normalPitch)
        {
            // Zero or one card needs no overlap, so the normal pitch is returned unchanged.
            if (cardCount <= 1)
                return normalPitch;

            // The pitch shrinks so the last card ends at availableWidth. For example, 5 cards of
            // width 100 in 400 with a normal pitch of 120 give (400 - 100) / 4 = 75. The result
            // goes negative when availableWidth is smaller than cardWidth.
            return Math.Min(normalPitch,
                (availableWidth - cardWidth) / (float)(cardCount - 1));
        }

        public static float CalculateContentWidth(int cardCount, int cardWidth,
            float pitch)
        {
            return cardCount <= 0 ? 0 : cardWidth + ((cardCount - 1) * pitch);
        }

        public static float CalculateStart(int cardCount, int cardWidth,
            int availableWidth, float pitch)
        {
            float contentWidth = CalculateContentWidth(cardCount, cardWidth, pitch);
            // The start is clamped at 0, so a row wider than the space begins at the left edge.
            // For example, 5 cards of width 100 at pitch 75 are 400 wide, which in a width of 400
            // gives a start of 0.
            return Math.Max(0, (availableWidth - contentWidth) / 2f);
        }
    }
}
