/*
 * Supplies the fixed layout, fonts, colours and text for a 240 by 360 card preview panel, all as
 * static members with no stored state. The text helpers first check CanShow, so a null, absent or
 * hidden card gives an empty string or false. DisplayDescription chooses between a short generated
 * effect line and the catalog description, and Stats fills the stats row only for monsters.
 * CoverSource fits a source image of any size into the art rectangle.
 */
using System;
using System.Drawing;
using Library.CardDuel;
using S = global::System;

namespace Client.Scenes.Views
{
    internal static class CardDuelPreviewPresentation
    {
        public const float NameFontSize = 11F;
        public const float TypeFontSize = 9F;
        public const float StatsFontSize = 10F;
        public const float DescriptionFontSize = 10F;
        public const float MinimumDescriptionFontSize = 9.5F;
        public const float SimpleEffectFontSize = 12F;
        public static Size Size => new(240, 360);
        public static Rectangle NameBounds => new(18, 10, 204, 28);
        public static Rectangle ArtBounds => new(16, 48, 208, 192);
        // This simple template uses a fixed compact body font rather than the player font preference.
        public static string FontFamily => Client.Envir.GameText.BodyFont;
        public static Rectangle TypeBounds => new(20, 244, 200, 20);
        /// <summary>
        /// Monster cards get a 48-pixel description box that ends at y 314, just above the stats
        /// row at y 320. Other types have no stats row, so their box is 84 pixels high and ends at
        /// y 350.
        /// </summary>
        public static Rectangle DescriptionBounds(bool monster) => new(20, 266, 200, monster ? 48 : 84);
        public static Rectangle StatsBounds => new(24, 320, 192, 22);
        /// <summary>
        /// A null, absent or hidden card is not showable, and the text helpers below all go through
        /// this check first.
        /// </summary>
        public static bool CanShow(CardDuelCardView card) => card != null && card.IsPresent && !card.IsHidden;
        public static string Description(CardDuelCardView card)
        {
            if (!CanShow(card)) return string.Empty;
            var definition = CardCatalog.GetById(card.CardId);
            // A card id that is missing from the catalog gives an empty fallback text instead of a
            // null dereference here.
            string text = definition?.Description ?? string.Empty;
            return Client.Envir.GameText.K($"card.{card.CardId}.description", text);
        }
        public static bool SimpleEffect(CardDuelCardView card)
            => CanShow(card) && card.CardId is 2001 or 2002 or 2004 or 4001 or 4002;
        public static string DisplayDescription(CardDuelCardView card)
        {
            if (!SimpleEffect(card)) return Description(card);
            var definition = CardCatalog.GetById(card.CardId);
            // The magnitude comes from the catalog's first effect parameter. For example, a value
            // of 500 on card 4001 gives "+500 ATTACK".
            int magnitude = definition.EffectParameter1;
            // Ids 2001 and 2004 both fall to the default arm, so they share the LP-gain text.
            return card.CardId switch
            {
                4001 => $"+{magnitude} ATTACK",
                4002 => $"+{magnitude} DEFENSE",
                2002 => $"−{magnitude} LP\nTO OPPONENT",
                _ => $"+{magnitude} LP",
            };
        }
        public static string Stats(CardDuelCardView card)
            => CanShow(card) && card.CardType == CardType.Monster ? $"ATK {card.Attack}   DEF {card.Defense}" : string.Empty;
        /// <summary>
        /// Any type outside the four listed maps to -1.
        /// </summary>
        public static int FrameIndex(CardType type) => type switch
        {
            CardType.Monster => 148,
            CardType.Spell => 149,
            CardType.Equip => 150,
            CardType.Trap => 151,
            _ => -1
        };
        /// <summary>
        /// Every listed id maps to a distinct value, and ids that are not listed give -1. The
        /// entries are not in id order, so check the whole table before adding one.
        /// </summary>
        public static int ArtIndex(int cardId) => cardId switch
        {
            1001 => 152,
            2004 => 153,
            3004 => 154,
            4001 => 155,
            2005 => 156,
            1004 => 157,
            1005 => 158,
            1002 => 164,
            1006 => 171,
            1008 => 178,
            1009 => 185,
            1007 => 192,
            1010 => 199,
            1011 => 206,
            1012 => 213,
            2006 => 220,
            1013 => 227,
            1014 => 234,
            1015 => 241,
            1016 => 248,
            1017 => 255,
            1018 => 262,
            3005 => 269,
            1003 => 305,
            2003 => 312,
            2002 => 319,
            4002 => 333,
            2008 => 340,
            1019 => 347,
            1020 => 354,
            2001 => 361,
            4003 => 368,
            2009 => 375,
            4004 => 382,
            3001 => 326,
            1021 => 433,
            2010 => 390,
            2011 => 398,
            4005 => 405,
            4006 => 412,
            2012 => 419,
            2013 => 426,
            _ => -1
        };
        /// <summary>
        /// Equip and Spell names use a light colour. Every other type uses the dark Ink.
        /// </summary>
        public static Color NameColour(CardType type) => type is CardType.Spell or CardType.Equip
            ? Color.FromArgb(255, 244, 214) : Ink;
        public static Color Ink => Color.FromArgb(42, 28, 19);
        /// <summary>
        /// Unknown types fall back to the same colour as Monster.
        /// </summary>
        public static Color ArtFallback(CardType type) => type switch
        {
            CardType.Monster => Color.FromArgb(55, 38, 29),
            CardType.Spell => Color.FromArgb(31, 57, 59),
            CardType.Equip => Color.FromArgb(57, 35, 58),
            CardType.Trap => Color.FromArgb(51, 48, 35),
            _ => Color.FromArgb(55, 38, 29)
        };
        /// <summary>
        /// Scales by the larger of the width and height ratios, so the art rectangle is fully
        /// covered, then returns the centred part of the source that maps onto it. For a 416 by 192
        /// source the ratios are 0.5 and 1.0, so the scale is 1.0 and the result is (104, 0, 208,
        /// 192), which trims 104 pixels from each side.
        /// </summary>
        public static RectangleF CoverSource(Size source)
        {
            float scale = Math.Max(ArtBounds.Width / (float)source.Width, ArtBounds.Height / (float)source.Height);
            float width = ArtBounds.Width / scale;
            float height = ArtBounds.Height / scale;
            return new((source.Width - width) / 2F, (source.Height - height) / 2F, width, height);
        }
    }
}
