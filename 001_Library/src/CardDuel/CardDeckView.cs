/*
 * Plain data holders for a deck listing: one entry per card ID with its count, album figures and
 * discovered flag, plus a revision, total, playable flag and status text. Nothing here computes or
 * checks these values.
 */
using System.Collections.Generic;

namespace Library.CardDuel
{
    public sealed class CardDeckEntry
    {
        public int CardId { get; set; }
        public int Count { get; set; }
        public long AlbumCount { get; set; }
        public long UsableCount { get; set; }
        public bool Discovered { get; set; }
    }

    public sealed class CardDeckView
    {
        public string SessionId { get; set; }
        public int Revision { get; set; }
        public List<CardDeckEntry> Entries { get; set; }
        public int Total { get; set; }
        public bool Playable { get; set; }
        public string Status { get; set; }
    }
}
