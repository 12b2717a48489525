// Stand-in server: the card game's sessions. Each character keeps an album (copies stored per card,
// the cards it has discovered) and a deck (copies chosen from the album: exactly 40 to play, at most
// 3 of a card). The card master's NPC pages open the album and deck windows (a page whose Description
// is CardAlbum, CardDeck, CardDuelTrial or CardDuelDeck) and start duels against him; players
// challenge each other with a deadline. Every change answers with the state its window reads, with a
// new revision; a request against another session or an older revision is refused. Card copies are
// bag items (ItemType.Card, Shape = card id). Nothing is saved: a restart empties the albums.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Library;
using Library.CardDuel;
using Library.Network;
using Library.SystemModels;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace GameServer
{
    internal sealed class CardCollection
    {
        public readonly Dictionary<int, long> Album = new Dictionary<int, long>();
        public readonly Dictionary<int, int> Deck = new Dictionary<int, int>();
        public readonly HashSet<int> Discovered = new HashSet<int>();
        public string AlbumSession, DeckSession;
        public int AlbumRevision, DeckRevision;

        public long AlbumCount(int id) => Album.TryGetValue(id, out long count) ? count : 0;
        public int DeckCount(int id) => Deck.TryGetValue(id, out int count) ? count : 0;
        public int DeckTotal => Deck.Values.Sum();

        /// <summary>Why the deck can't be played (null = playable): exactly 40 cards, each backed by album copies.</summary>
        public string DeckProblem()
        {
            if (Deck.Any(x => x.Value > AlbumCount(x.Key))) return "Faltan copias en el álbum.";
            return DeckTotal == Cards.DeckSize ? null : $"El mazo tiene {DeckTotal}/{Cards.DeckSize} cartas.";
        }
    }

    internal sealed class CardChallenge
    {
        public string Id;
        public PlayerObject Challenger, Target;
        public DateTime Deadline;
    }

    internal static class Cards
    {
        public const int DeckSize = 40, MaxCopies = 3;
        public static readonly TimeSpan ChallengeTime = TimeSpan.FromSeconds(30);

        /// <summary>The card master's deck: lent for the trial duel, and his own in every duel.</summary>
        public static readonly int[] BorrowedDeck =
        {
            1001, 1001, 1001, 1006, 1006, 1006, 1007, 1007, 1007, 1008, 1008, 1008, 1009, 1009, 1009, 1012, 1012, 1012,
            1004, 1004, 1010, 1010, 1021, 1021, 2001, 2001, 2002, 2002, 2004, 2012, 3001, 3001, 3003, 3003, 3005,
            4001, 4001, 4002, 4002, 4004,
        };

        private static readonly Dictionary<Character, CardCollection> Collections = new Dictionary<Character, CardCollection>();
        private static readonly List<CardChallenge> Challenges = new List<CardChallenge>();
        public static readonly List<CardDuelMatch> Matches = new List<CardDuelMatch>();

        static Cards()
        {
            // Deadlines (challenges, turns, trap answers) and the card master's moves run on this clock.
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(250);
                    try
                    {
                        lock (Program.World) Tick();
                    }
                    catch (Exception ex)
                    {
                        Program.Log("Cards: " + ex);
                    }
                }
            }) { IsBackground = true, Name = "Cards" }.Start();
        }

        public static CardCollection Collection(Character character)
        {
            if (!Collections.TryGetValue(character, out CardCollection collection))
                Collections[character] = collection = new CardCollection();
            return collection;
        }

        public static void Message(PlayerObject player, string text) =>
            player?.Connection.Send(new S.Chat { Text = text, Type = MessageType.System });

        /// <summary>Handles a card packet of a player in the game; false when the packet isn't one.</summary>
        public static bool Process(PlayerObject player, Packet packet)
        {
            switch (packet)
            {
                case C.CardAlbumTransfer p: AlbumTransfer(player, p); return true;
                case C.CardAlbumClose p: if (Collection(player.Character).AlbumSession == p.SessionId) Collection(player.Character).AlbumSession = null; return true;
                case C.CardDeckChange p: DeckChange(player, p); return true;
                case C.CardDeckClose p: if (Collection(player.Character).DeckSession == p.SessionId) Collection(player.Character).DeckSession = null; return true;
                case C.CardDuelChallengeRequest p: Challenge(player, p.TargetObjectID); return true;
                case C.CardDuelChallengeAccept p: Answer(player, p.ChallengeId, true); return true;
                case C.CardDuelChallengeDecline p: Answer(player, p.ChallengeId, false); return true;
            }
            CardDuelMatch match = Matches.FirstOrDefault(x => x.Side(player) != null);
            if (match == null || !packet.GetType().Name.StartsWith("CardDuel", StringComparison.Ordinal)) return false;
            match.Apply(match.Side(player), packet);
            return true;
        }

        /// <summary>A page of the card master: opens a card window or starts a duel instead of showing the page.</summary>
        public static bool OpenFromPage(PlayerObject player, NPCPage page)
        {
            switch (page.Description)
            {
                case "CardAlbum": OpenAlbum(player); return true;
                case "CardDeck": OpenDeck(player); return true;
                case "CardDuelTrial": StartNpcDuel(player, BorrowedDeck); return true;
                case "CardDuelDeck":
                    CardCollection collection = Collection(player.Character);
                    string problem = collection.DeckProblem();
                    if (problem != null) Message(player, "Tu mazo no está listo: " + problem);
                    else StartNpcDuel(player, DeckCards(collection));
                    return true;
                default: return false;
            }
        }

        /// <summary>The player left the game: sessions end, a running duel is lost, open challenges lapse.</summary>
        public static void Leave(PlayerObject player)
        {
            CardCollection collection = Collection(player.Character);
            collection.AlbumSession = collection.DeckSession = null;
            CardDuelMatch match = Matches.FirstOrDefault(x => x.Side(player) != null);
            match?.Finish(match.Side(player).Other, $"{player.Character.Name} abandonó el duelo.");
            foreach (CardChallenge challenge in Challenges.Where(x => x.Challenger == player || x.Target == player).ToList())
                EndChallenge(challenge, CardDuelChallengeState.TargetUnavailable, $"{player.Character.Name} ya no está disponible.");
        }

        private static void Tick()
        {
            DateTime now = DateTime.UtcNow;
            foreach (CardChallenge challenge in Challenges.Where(x => now >= x.Deadline).ToList())
                EndChallenge(challenge, CardDuelChallengeState.Expired, "El desafío de duelo ha caducado.");
            foreach (CardDuelMatch match in Matches.ToList())
                match.Tick(now);
        }

        #region Album and deck

        private static ItemInfo CardItem(int cardId) =>
            Globals.ItemInfoList.Binding.FirstOrDefault(x => x.ItemType == ItemType.Card && x.Shape == cardId);

        private static IEnumerable<ClientUserItem> BagCopies(Character character, int cardId) =>
            character.Bag.Where(x => x != null && x.Info.ItemType == ItemType.Card && x.Info.Shape == cardId);

        /// <summary>How many copies of the card the bag can still take.</summary>
        private static long BagRoom(Character character, int cardId)
        {
            ItemInfo info = CardItem(cardId);
            if (info == null) return 0;
            return character.Bag.Count(x => x == null) * (long)info.StackSize + BagCopies(character, cardId).Sum(x => Math.Max(0, info.StackSize - x.Count));
        }

        private static CardAlbumView AlbumView(Character character)
        {
            CardCollection collection = Collection(character);
            CardAlbumView view = new CardAlbumView { SessionId = collection.AlbumSession, Revision = collection.AlbumRevision };
            foreach (CardDefinition card in CardCatalog.GetAll())
            {
                long album = collection.AlbumCount(card.Id), bag = BagCopies(character, card.Id).Sum(x => x.Count);
                if (album > 0 || bag > 0) collection.Discovered.Add(card.Id);
                view.Entries.Add(new CardAlbumEntry
                {
                    CardId = card.Id, AlbumCount = album, InventoryCount = bag, DepositableCount = bag,
                    WithdrawableCount = Math.Min(album, BagRoom(character, card.Id)), Discovered = collection.Discovered.Contains(card.Id),
                });
            }
            return view;
        }

        private static CardDeckView DeckView(Character character)
        {
            CardCollection collection = Collection(character);
            CardDeckView view = new CardDeckView
            {
                SessionId = collection.DeckSession, Revision = collection.DeckRevision, Entries = new List<CardDeckEntry>(),
                Total = collection.DeckTotal, Status = collection.DeckProblem() ?? "Mazo completo · Listo para jugar",
            };
            view.Playable = collection.DeckProblem() == null;
            foreach (CardDefinition card in CardCatalog.GetAll())
                view.Entries.Add(new CardDeckEntry
                {
                    CardId = card.Id, Count = collection.DeckCount(card.Id), AlbumCount = collection.AlbumCount(card.Id),
                    UsableCount = collection.AlbumCount(card.Id), Discovered = collection.Discovered.Contains(card.Id) || collection.AlbumCount(card.Id) > 0,
                });
            return view;
        }

        public static List<int> DeckCards(CardCollection collection) =>
            collection.Deck.SelectMany(x => Enumerable.Repeat(x.Key, x.Value)).ToList();

        private static void OpenAlbum(PlayerObject player)
        {
            CardCollection collection = Collection(player.Character);
            collection.AlbumSession = Guid.NewGuid().ToString("N");
            collection.AlbumRevision = 1;
            player.Connection.Send(new S.CardAlbumState { Open = true, View = AlbumView(player.Character) });
        }

        private static void OpenDeck(PlayerObject player)
        {
            CardCollection collection = Collection(player.Character);
            collection.DeckSession = Guid.NewGuid().ToString("N");
            collection.DeckRevision = 1;
            player.Connection.Send(new S.CardDeckState { Open = true, View = DeckView(player.Character) });
        }

        /// <summary>Closes the album and deck windows the server opened (a duel begins).</summary>
        public static void CloseWindows(PlayerObject player)
        {
            CardCollection collection = Collection(player.Character);
            if (collection.AlbumSession != null) player.Connection.Send(new S.CardAlbumClosed { SessionId = collection.AlbumSession });
            if (collection.DeckSession != null) player.Connection.Send(new S.CardDeckClosed { SessionId = collection.DeckSession });
            collection.AlbumSession = collection.DeckSession = null;
        }

        private static void AlbumTransfer(PlayerObject player, C.CardAlbumTransfer p)
        {
            Character character = player.Character;
            CardCollection collection = Collection(character);
            if (collection.AlbumSession == null || collection.AlbumSession != p.SessionId)
            {
                player.Connection.Send(new S.CardAlbumClosed { SessionId = p.SessionId, Message = "El álbum ya no está abierto." });
                return;
            }
            ItemInfo info = CardItem(p.CardId);
            long available = p.Withdraw ? Math.Min(collection.AlbumCount(p.CardId), BagRoom(character, p.CardId)) : BagCopies(character, p.CardId).Sum(x => x.Count);
            string refusal = p.Revision != collection.AlbumRevision ? "El álbum cambió; inténtalo de nuevo."
                : info == null ? "Esa carta no existe."
                : p.Count < 1 || p.Count > available ? (p.Withdraw ? "No hay tantas copias o no caben en la mochila." : "No tienes tantas copias en la mochila.")
                : null;
            if (refusal == null)
            {
                if (p.Withdraw) Withdraw(player, info, p.Count);
                else Deposit(player, p.CardId, p.Count);
                collection.Album[p.CardId] = collection.AlbumCount(p.CardId) + (p.Withdraw ? -p.Count : p.Count);
                collection.AlbumRevision++;
            }
            Program.Log($"{character.Name} album {(p.Withdraw ? "withdraw" : "deposit")} {p.Count}x{p.CardId}: {refusal ?? "ok"}");
            player.Connection.Send(new S.CardAlbumState
            {
                View = AlbumView(character),
                Message = refusal ?? $"{(p.Withdraw ? "Extraídas" : "Guardadas")} {p.Count} × {info.ItemName}.",
            });
            if (collection.DeckSession != null) player.Connection.Send(new S.CardDeckState { View = DeckView(character) });
        }

        /// <summary>Takes count copies out of the bag, last cells first; the client hears each cell's new count.</summary>
        private static void Deposit(PlayerObject player, int cardId, long count)
        {
            foreach (ClientUserItem stack in BagCopies(player.Character, cardId).Reverse().ToList())
            {
                if (count == 0) break;
                long take = Math.Min(count, stack.Count);
                count -= take;
                stack.Count -= take;
                if (stack.Count == 0) player.Character.Bag[stack.Slot] = null;
                player.Connection.Send(new S.ItemChanged { Link = new CellLinkInfo { GridType = GridType.Inventory, Slot = stack.Slot, Count = stack.Count }, Success = true });
            }
        }

        /// <summary>Puts count copies in the bag, topping up stacks first; the client hears each cell's stack.</summary>
        private static void Withdraw(PlayerObject player, ItemInfo info, long count)
        {
            ClientUserItem[] bag = player.Character.Bag;
            foreach (ClientUserItem stack in BagCopies(player.Character, info.Shape).ToList())
            {
                long add = Math.Min(count, info.StackSize - stack.Count);
                if (add <= 0) continue;
                count -= add;
                stack.Count += add;
                player.Connection.Send(new S.ItemAcquired { Item = stack });
            }
            for (int slot = 0; slot < bag.Length && count > 0; slot++)
            {
                if (bag[slot] != null) continue;
                long add = Math.Min(count, info.StackSize);
                count -= add;
                bag[slot] = Program.Slotted(Program.NewItem(info.Index, add), slot);
                player.Connection.Send(new S.ItemAcquired { Item = bag[slot] });
            }
        }

        private static void DeckChange(PlayerObject player, C.CardDeckChange p)
        {
            Character character = player.Character;
            CardCollection collection = Collection(character);
            if (collection.DeckSession == null || collection.DeckSession != p.SessionId)
            {
                player.Connection.Send(new S.CardDeckClosed { SessionId = p.SessionId, Message = "El mazo ya no está abierto." });
                return;
            }
            int count = collection.DeckCount(p.CardId), change = p.Remove ? -p.Count : p.Count;
            string refusal = p.Revision != collection.DeckRevision ? "El mazo cambió; inténtalo de nuevo."
                : CardCatalog.GetById(p.CardId) == null || p.Count < 1 ? "Esa carta no existe."
                : p.Remove ? (count < p.Count ? "Esa carta no está en el mazo." : null)
                : count + change > MaxCopies ? $"No puedes tener más de {MaxCopies} copias de una carta."
                : collection.DeckTotal + change > DeckSize ? $"El mazo no puede tener más de {DeckSize} cartas."
                : count + change > collection.AlbumCount(p.CardId) ? "No tienes copias libres de esa carta en el álbum."
                : null;
            if (refusal == null)
            {
                collection.Deck[p.CardId] = count + change;
                collection.DeckRevision++;
            }
            Program.Log($"{character.Name} deck {(p.Remove ? "remove" : "add")} {p.Count}x{p.CardId}: {refusal ?? "ok"} ({collection.DeckTotal}/{DeckSize})");
            player.Connection.Send(new S.CardDeckState { View = DeckView(character), Message = refusal ?? "Cambios guardados." });
        }

        #endregion

        #region Challenges and duels

        private static bool Busy(PlayerObject player) =>
            Matches.Any(x => x.Side(player) != null) || Challenges.Any(x => x.Challenger == player || x.Target == player);

        private static void Challenge(PlayerObject player, uint targetObjectID)
        {
            PlayerObject target = Program.Objects.OfType<PlayerObject>().FirstOrDefault(x => x.ObjectID == targetObjectID);
            CardDuelChallengeState state = target == null ? CardDuelChallengeState.NotOnline
                : target == player || target.Map != player.Map ? CardDuelChallengeState.TargetUnavailable
                : Busy(player) || Busy(target) ? CardDuelChallengeState.AlreadyActive
                : CardDuelChallengeState.Pending;
            string id = Guid.NewGuid().ToString("N");
            Program.Log($"{player.Character.Name} challenges {target?.Character.Name ?? targetObjectID.ToString()}: {state}");
            if (state != CardDuelChallengeState.Pending)
            {
                player.Connection.Send(new S.CardDuelChallengeResult
                {
                    ChallengeId = id, State = state,
                    Message = state == CardDuelChallengeState.AlreadyActive ? "Uno de los dos ya tiene un duelo o un desafío en curso." : "Ese jugador no puede recibir un desafío ahora.",
                });
                return;
            }
            CardChallenge challenge = new CardChallenge { Id = id, Challenger = player, Target = target, Deadline = DateTime.UtcNow + ChallengeTime };
            Challenges.Add(challenge);
            target.Connection.Send(new S.CardDuelChallenge { ChallengeId = id, ChallengerName = player.Character.Name, Deadline = challenge.Deadline });
            player.Connection.Send(new S.CardDuelChallengeResult { ChallengeId = id, State = state, Message = $"Has desafiado a {target.Character.Name} a un duelo de cartas." });
        }

        private static void Answer(PlayerObject player, string challengeId, bool accept)
        {
            CardChallenge challenge = Challenges.FirstOrDefault(x => x.Id == challengeId && x.Target == player);
            if (challenge == null) return; // already answered, lapsed or not this player's
            Program.Log($"{player.Character.Name} {(accept ? "accepts" : "declines")} the challenge of {challenge.Challenger.Character.Name}");
            if (!accept)
            {
                EndChallenge(challenge, CardDuelChallengeState.Declined, $"{player.Character.Name} rechazó el duelo.");
                return;
            }
            EndChallenge(challenge, CardDuelChallengeState.Accepted, $"{player.Character.Name} aceptó el duelo.");
            StartDuel(new CardDuelSide(challenge.Challenger, OwnOrBorrowed(challenge.Challenger)), new CardDuelSide(challenge.Target, OwnOrBorrowed(challenge.Target)), true);
        }

        private static void EndChallenge(CardChallenge challenge, CardDuelChallengeState state, string message)
        {
            Challenges.Remove(challenge);
            foreach (PlayerObject player in new[] { challenge.Challenger, challenge.Target })
                player.Connection.Send(new S.CardDuelChallengeResult { ChallengeId = challenge.Id, State = state, Message = message });
        }

        /// <summary>A player duels with his deck when it is playable, else with the card master's borrowed deck.</summary>
        private static IList<int> OwnOrBorrowed(PlayerObject player)
        {
            CardCollection collection = Collection(player.Character);
            if (collection.DeckProblem() == null) return DeckCards(collection);
            Message(player, "Tu mazo no está listo; juegas con el mazo prestado del Maestro de Cartas.");
            return BorrowedDeck;
        }

        private static void StartNpcDuel(PlayerObject player, IList<int> deck)
        {
            if (Busy(player))
            {
                Message(player, "Ya tienes un duelo o un desafío en curso.");
                return;
            }
            StartDuel(new CardDuelSide(player, deck), new CardDuelSide(null, BorrowedDeck) { Name = player.NPC?.Info.NPCName }, false);
        }

        private static void StartDuel(CardDuelSide first, CardDuelSide second, bool pvp)
        {
            CardDuelMatch match = new CardDuelMatch(first, second, pvp);
            Matches.Add(match);
            foreach (CardDuelSide side in new[] { first, second }.Where(x => x.Player != null))
                CloseWindows(side.Player);
            Program.Log($"Card duel {match.Id}: {first.Name} vs {second.Name}");
            match.Start();
        }

        #endregion
    }
}
