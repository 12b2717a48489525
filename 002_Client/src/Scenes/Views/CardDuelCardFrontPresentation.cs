/*
 * Maps a card's pixel size, and its type or id, to layout rectangles and image indexes for drawing
 * card fronts. Each method first classifies the size as hand (120x180), field (104x136) or pile
 * (104x144), with 96x120 as the fourth accepted size. The layout methods fall back to fixed 96x120
 * geometry for any other size, while the index methods return -1 for sizes that Supported rejects.
 * The text helpers decide what the summary strip shows and whether it is right-aligned.
 */
namespace Client.Scenes.Views
{
    internal static class CardDuelCardFrontPresentation
    {
        public static bool IsHand(System.Drawing.Size size) => size == new System.Drawing.Size(120, 180);
        public static bool IsField(System.Drawing.Size size) => size == new System.Drawing.Size(104, 136);
        public static bool IsPile(System.Drawing.Size size) => size == new System.Drawing.Size(104, 144);
        /// <summary>
        /// Sizes are matched exactly, so a size one pixel off all four counts as unsupported.
        /// </summary>
        public static bool Supported(System.Drawing.Size size) => IsHand(size) || IsField(size) || IsPile(size) || size == new System.Drawing.Size(96, 120);
        /// <summary>
        /// Field and pile use an 8-pixel inset and follow the card size: 104x136 gives (8, 24, 88,
        /// 84) and 104x144 gives (8, 24, 88, 92). There is no Supported check here, so an unknown
        /// size gets the fixed 96x120 rectangle.
        /// </summary>
        public static System.Drawing.Rectangle ArtworkBounds(System.Drawing.Size size) => IsHand(size)
            ? new System.Drawing.Rectangle(8, 28, 104, 102)
            : IsField(size) || IsPile(size)
                ? new System.Drawing.Rectangle(8, 24, size.Width - 16, size.Height - 52)
                : new System.Drawing.Rectangle(6, 22, 84, 70);

        public static System.Drawing.Rectangle NameBounds(System.Drawing.Size size) => IsHand(size)
            ? new System.Drawing.Rectangle(8, 5, 104, 20)
            : IsField(size) || IsPile(size)
                ? new System.Drawing.Rectangle(8, 4, size.Width - 16, 18)
                : new System.Drawing.Rectangle(6, 4, 84, 16);

        /// <summary>
        /// Outside the hand layout the strip sits 24 pixels above the bottom edge: field y 112,
        /// pile y 120, 96x120 y 96. The fallback keeps a fixed width of 84 but follows the height.
        /// </summary>
        public static System.Drawing.Rectangle SummaryBounds(System.Drawing.Size size) => IsHand(size)
            ? new System.Drawing.Rectangle(8, 150, 104, 22)
            : IsField(size) || IsPile(size)
                ? new System.Drawing.Rectangle(8, size.Height - 24, size.Width - 16, 18)
                : new System.Drawing.Rectangle(6, size.Height - 24, 84, 18);

        /// <summary>
        /// Centres a 54 by 49 box inside the artwork rectangle, and integer division drops odd
        /// halves. The hand art (8, 28, 104, 102) gives (8 + 50/2, 28 + 53/2) = (33, 54).
        /// </summary>
        public static System.Drawing.Point LegacyArtworkLocation(System.Drawing.Size size)
        {
            var art = ArtworkBounds(size);
            return new System.Drawing.Point(art.X + (art.Width - 54) / 2, art.Y + (art.Height - 49) / 2);
        }

        /// <summary>
        /// The bases are two apart, so (frameBase - 57) / 2 gives an offset from 0 to 3 that is
        /// added to each size's start. For example, Spell (59) yields 81 for hand, 126 for field,
        /// 138 for pile and 60 for 96x120. An unlisted type or an unsupported size gives -1.
        /// </summary>
        public static int FrameIndex(Library.CardDuel.CardType type, System.Drawing.Size size)
        {
            if (!Supported(size)) return -1;
            int frameBase = type switch
            {
                Library.CardDuel.CardType.Monster => 57,
                Library.CardDuel.CardType.Spell => 59,
                Library.CardDuel.CardType.Trap => 61,
                Library.CardDuel.CardType.Equip => 63,
                _ => -1
            };
            return frameBase < 0
                ? -1
                : IsHand(size)
                    ? 80 + (frameBase - 57) / 2
                    : IsField(size)
                        ? 125 + (frameBase - 57) / 2
                        : IsPile(size)
                            ? 137 + (frameBase - 57) / 2
                            : frameBase + 1;
        }

        /// <summary>
        /// Each id in the if chain owns a block of four indexes: the block start for 96x120, then
        /// +1 for hand, +2 for field and +3 for pile. For example, id 1021 gives 429, 430, 431 and
        /// 432.
        /// </summary>
        public static int ArtworkIndex(int cardId, System.Drawing.Size size)
        {
            if (!Supported(size)) return -1;
            if (cardId == 1021)
                return IsHand(size) ? 430 : IsField(size) ? 431 : IsPile(size) ? 432 : 429;

            if (cardId == 2012) return IsHand(size) ? 416 : IsField(size) ? 417 : IsPile(size) ? 418 : 415;
            if (cardId == 2013) return IsHand(size) ? 423 : IsField(size) ? 424 : IsPile(size) ? 425 : 422;
            if (cardId == 4006) return IsHand(size) ? 409 : IsField(size) ? 410 : IsPile(size) ? 411 : 408;
            if (cardId == 2011) return IsHand(size) ? 395 : IsField(size) ? 396 : IsPile(size) ? 397 : 394;
            if (cardId == 4005) return IsHand(size) ? 402 : IsField(size) ? 403 : IsPile(size) ? 404 : 401;
            if (cardId == 2010) return IsHand(size) ? 387 : IsField(size) ? 388 : IsPile(size) ? 389 : 386;
            if (cardId == 4004) return IsHand(size) ? 379 : IsField(size) ? 380 : IsPile(size) ? 381 : 378;
            if (cardId == 2009) return IsHand(size) ? 372 : IsField(size) ? 373 : IsPile(size) ? 374 : 371;
            if (cardId == 4003) return IsHand(size) ? 365 : IsField(size) ? 366 : IsPile(size) ? 367 : 364;
            if (cardId == 2008) return IsHand(size) ? 337 : IsField(size) ? 338 : IsPile(size) ? 339 : 336;
            if (cardId == 1019) return IsHand(size) ? 344 : IsField(size) ? 345 : IsPile(size) ? 346 : 343;
            if (cardId == 1020) return IsHand(size) ? 351 : IsField(size) ? 352 : IsPile(size) ? 353 : 350;
            if (cardId == 2001) return IsHand(size) ? 358 : IsField(size) ? 359 : IsPile(size) ? 360 : 357;
            if (cardId == 4002) return IsHand(size) ? 330 : IsField(size) ? 331 : IsPile(size) ? 332 : 329;
            if (cardId == 3001) return IsHand(size) ? 323 : IsField(size) ? 324 : IsPile(size) ? 325 : 322;
            if (cardId == 2002) return IsHand(size) ? 316 : IsField(size) ? 317 : IsPile(size) ? 318 : 315;
            if (cardId == 2003) return IsHand(size) ? 309 : IsField(size) ? 310 : IsPile(size) ? 311 : 308;
            if (cardId == 1003) return IsHand(size) ? 302 : IsField(size) ? 303 : IsPile(size) ? 304 : 301;
            if (cardId == 1007) return IsHand(size) ? 189 : IsField(size) ? 190 : IsPile(size) ? 191 : 188;
            if (cardId == 1010) return IsHand(size) ? 196 : IsField(size) ? 197 : IsPile(size) ? 198 : 195;
            if (cardId == 1011) return IsHand(size) ? 203 : IsField(size) ? 204 : IsPile(size) ? 205 : 202;
            if (cardId == 1012) return IsHand(size) ? 210 : IsField(size) ? 211 : IsPile(size) ? 212 : 209;
            if (cardId == 2006) return IsHand(size) ? 217 : IsField(size) ? 218 : IsPile(size) ? 219 : 216;
            if (cardId == 1013) return IsHand(size) ? 224 : IsField(size) ? 225 : IsPile(size) ? 226 : 223;
            if (cardId == 1014) return IsHand(size) ? 231 : IsField(size) ? 232 : IsPile(size) ? 233 : 230;
            if (cardId == 1015) return IsHand(size) ? 238 : IsField(size) ? 239 : IsPile(size) ? 240 : 237;
            if (cardId == 1016) return IsHand(size) ? 245 : IsField(size) ? 246 : IsPile(size) ? 247 : 244;
            if (cardId == 1017) return IsHand(size) ? 252 : IsField(size) ? 253 : IsPile(size) ? 254 : 251;
            if (cardId == 1018) return IsHand(size) ? 259 : IsField(size) ? 260 : IsPile(size) ? 261 : 258;
            if (cardId == 3005) return IsHand(size) ? 266 : IsField(size) ? 267 : IsPile(size) ? 268 : 265;
            if (cardId == 1009) return IsHand(size) ? 182 : IsField(size) ? 183 : IsPile(size) ? 184 : 181;
            if (cardId == 1008) return IsHand(size) ? 175 : IsField(size) ? 176 : IsPile(size) ? 177 : 174;
            if (cardId == 1006) return IsHand(size) ? 168 : IsField(size) ? 169 : IsPile(size) ? 170 : 167;
            if (cardId == 1002) return IsHand(size) ? 161 : IsField(size) ? 162 : IsPile(size) ? 163 : 160;

            // The remaining ids map to odd bases from 65 to 77, which the tail turns into an
            // offset from 0 to 6. Id 1004 (base 75, offset 5) gives 96 in hand, 134 on the field,
            // 146 in a pile and 76 otherwise. Ids matched nowhere give -1.
            int index = cardId switch
            {
                1001 => 65,
                2004 => 67,
                3004 => 69,
                4001 => 71,
                2005 => 73,
                1004 => 75,
                1005 => 77,
                _ => -1
            };
            return index < 0 ? -1 : IsHand(size) ? 91 + (index - 65) / 2 : IsField(size) ? 129 + (index - 65) / 2 : IsPile(size) ? 141 + (index - 65) / 2 : index + 1;
        }

        /// <summary>
        /// Any one of the three flags (absent, hidden or face down) is enough to keep the front
        /// from showing.
        /// </summary>
        public static bool FaceUp(bool present, bool hidden, bool faceDown) => present && !hidden && !faceDown;

        /// <summary>
        /// Only monsters at hand size right-align; the same card at field or pile size does not.
        /// </summary>
        public static bool SummaryRightAligned(Library.CardDuel.CardType type, System.Drawing.Size size) => type == Library.CardDuel.CardType.Monster && IsHand(size);

        /// <summary>
        /// Monsters show attack and defense, such as "1500 / 1200". The other listed types show a
        /// fixed upper-case word, and any unlisted type shows "CARD".
        /// </summary>
        public static string Summary(Library.CardDuel.CardType type, int attack, int defense) => type switch
        {
            Library.CardDuel.CardType.Monster => $"{attack} / {defense}",
            Library.CardDuel.CardType.Spell => "SPELL",
            Library.CardDuel.CardType.Trap => "TRAP",
            Library.CardDuel.CardType.Equip => "EQUIP",
            _ => "CARD"
        };

        /// <summary>
        /// A texture that is ready still counts as not ready when the drawn size differs from the
        /// expected one.
        /// </summary>
        public static bool Ready(System.Drawing.Size expected, System.Drawing.Size actual, bool textureReady) => expected == actual && textureReady;
    }
}
