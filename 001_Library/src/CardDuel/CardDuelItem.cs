/*
 * Links inventory items to card definitions. An item of type Card names its card through its Shape
 * value, and CreatePreview turns that definition into a face-up, Attack-position card view for
 * display.
 */
using Library.SystemModels;

namespace Library.CardDuel
{
    public static class CardDuelItem
    {
        public const string EvilApeName = "EvilApeCard";
        public const int StackSize = 99;

        public static CardDefinition GetDefinition(ItemInfo info)
        {
            if (info == null || info.ItemType != ItemType.Card)
                return null;

            // Shape is used as the catalog ID, so a Card item whose Shape matches no entry also
            // yields null.
            return CardCatalog.GetById(info.Shape);
        }

        public static CardDuelCardView CreatePreview(ItemInfo info)
        {
            CardDefinition card = GetDefinition(info);
            if (card == null)
                return null;

            // Only presence, identity, type and base stats are filled in; every other view field
            // keeps its default.
            return new CardDuelCardView
            {
                IsPresent = true,
                IsHidden = false,
                CardId = card.Id,
                Name = card.Name,
                CardType = card.Type,
                Attack = card.Attack,
                Defense = card.Defense,
                Position = CardPosition.Attack
            };
        }
    }
}
