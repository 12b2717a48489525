// Stand-in server: the card duel engine, as plain as the rules the client's card school states.
// 8000 LP each, an opening hand of 5 and a draw of 1 at the start of each later turn (an empty deck
// loses), a hand of at most 8 (a card drawn into a full hand waits until its owner discards it or
// replaces a hand card), 5 monster and 5 support zones a side, one monster and one support (spell,
// trap or equip) from the hand per turn, no attack on the first turn. ATK against ATK destroys the
// weaker and its side loses the difference (a tie destroys both); ATK against DEF destroys the
// defender without damage, or costs the attacker's side the difference when DEF is higher. A
// defender with a set trap may answer each attack in a response window. Each card's effect comes
// from its CardCatalog definition. The card master (no connection) plays a plain hand: his best
// monster, one support, attacks he wins, end turn. Every action answers both players with their
// own CardDuelStateView (the other side's hand and face-down cards hidden).
using System;
using System.Collections.Generic;
using System.Linq;
using Library;
using Library.CardDuel;
using Library.Network;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace GameServer
{
    internal sealed class DuelCard
    {
        public CardInstance Instance;
        public CardDuelSide Owner;
        public int SetTurn;
        /// <summary>The monster a linked support works on (an equip, Red Poison, a Neutralize); 0 = none.</summary>
        public int LinkedTo;
        /// <summary>Turns the card's effect still lasts (0 = no limit).</summary>
        public int TurnsLeft;

        public CardDefinition Info => Instance.Definition;
        public int Id => Instance.InstanceId;
        public CardEffectType Effect => Info.EffectType;
    }

    internal sealed class CardDuelSide
    {
        /// <summary>Null for the card master.</summary>
        public readonly PlayerObject Player;
        public string Name;
        public int LifePoints = CardDuelMatch.StartLifePoints;
        public readonly IList<int> DeckList;
        public readonly List<DuelCard> Deck = new List<DuelCard>(), Hand = new List<DuelCard>(), Graveyard = new List<DuelCard>();
        public readonly DuelCard[] Monsters = new DuelCard[5], Supports = new DuelCard[5];
        public bool PlayedMonster, PlayedSupport;
        public DuelCard PendingDraw;
        public bool PendingReturn;
        public DateTime PendingDeadline;
        public CardDuelSide Other;

        public CardDuelSide(PlayerObject player, IList<int> deck)
        {
            Player = player;
            Name = player?.Character.Name;
            DeckList = deck;
        }
    }

    internal sealed class CardDuelMatch
    {
        public const int StartLifePoints = 8000, OpeningHand = 5, HandLimit = 8;
        private static readonly TimeSpan TurnTime = TimeSpan.FromSeconds(120), AnswerTime = TimeSpan.FromSeconds(20), NpcPause = TimeSpan.FromMilliseconds(900);
        private static readonly Random Random = new Random();

        /// <summary>An attack waiting for the defender's trap answer.</summary>
        private sealed class PendingAttack
        {
            public int Id;
            public DuelCard Attacker, Target;
            public List<int> Traps;
            public DateTime Deadline;
        }

        /// <summary>A resolved attack (or an effect's destruction) for the clients' animations.</summary>
        private sealed class Motion
        {
            public int Id, AttackerZone, TargetZone;
            public bool Effect;
            public CardDuelSide Attacking;
            public CardDuelCardView Attacker;
            public List<(CardDuelSide Side, int Zone, CardDuelCardView Card)> Destroyed = new List<(CardDuelSide, int, CardDuelCardView)>();
            public int AttackerBefore, AttackerAfter, DefenderBefore, DefenderAfter;
        }

        public readonly string Id = Guid.NewGuid().ToString("N");
        private readonly CardDuelSide[] _sides;
        private readonly bool _pvp;
        private CardDuelSide _current, _winner;
        private int _turn, _nextInstance, _nextAttack, _nextMotion;
        private bool _finished;
        private DateTime _turnDeadline, _npcNext;
        private PendingAttack _pending;
        private readonly List<Motion> _motions = new List<Motion>();

        public CardDuelMatch(CardDuelSide first, CardDuelSide second, bool pvp)
        {
            _sides = new[] { first, second };
            first.Other = second;
            second.Other = first;
            _pvp = pvp;
            foreach (CardDuelSide side in _sides)
            {
                foreach (int cardId in side.DeckList.OrderBy(x => Random.Next()))
                    side.Deck.Add(new DuelCard { Owner = side, Instance = new CardInstance { InstanceId = ++_nextInstance, Definition = CardCatalog.GetById(cardId), Zone = CardZone.Deck } });
                for (int i = 0; i < OpeningHand && side.Deck.Count > 0; i++)
                    Draw(side);
            }
        }

        public CardDuelSide Side(PlayerObject player) => _sides.FirstOrDefault(x => x.Player == player && player != null);

        public void Start()
        {
            _current = _sides[0];
            BeginTurn();
            Send(side => new S.CardDuelStart { State = View(side) });
        }

        #region Turns

        private void BeginTurn()
        {
            _turn++;
            _turnDeadline = DateTime.UtcNow + TurnTime;
            _npcNext = DateTime.UtcNow + NpcPause;
            _current.PlayedMonster = _current.PlayedSupport = false;
            foreach (DuelCard monster in _sides.SelectMany(x => x.Monsters).Where(x => x != null))
                monster.Instance.HasAttackedThisTurn = monster.Instance.PositionChangedThisTurn = false;
            if (_turn == 1) return;
            if (_current.Deck.Count == 0)
            {
                Finish(_current.Other, $"{_current.Name} no puede robar: su mazo está vacío.");
                return;
            }
            Draw(_current);
        }

        /// <summary>Draws the top card; into a full hand it waits as the pending draw.</summary>
        private void Draw(CardDuelSide side)
        {
            DuelCard card = side.Deck[side.Deck.Count - 1];
            side.Deck.RemoveAt(side.Deck.Count - 1);
            card.Instance.Zone = CardZone.Hand;
            if (side.Hand.Count < HandLimit) side.Hand.Add(card);
            else if (side.PendingDraw == null) side.PendingDraw = card;
            else ToGraveyard(card);
        }

        private void EndTurn()
        {
            // Effects counted in the ending side's turns (equips, Red Poison) and in its opponent's (TrapOctagon) tick down.
            foreach (CardDuelSide side in _sides)
                for (int zone = 0; zone < 5; zone++)
                {
                    DuelCard card = side.Supports[zone];
                    if (card == null || card.TurnsLeft <= 0 || card.Instance.FaceDown) continue;
                    bool counts = card.Info.DurationTarget == CardDurationTarget.Opponent ? side != _current : side == _current;
                    if (counts && --card.TurnsLeft == 0) RemoveSupport(side, zone);
                }
            _current = _current.Other;
            BeginTurn();
        }

        public void Finish(CardDuelSide winner, string reason)
        {
            if (_finished) return;
            _finished = true;
            _winner = winner;
            _pending = null;
            Cards.Matches.Remove(this);
            Program.Log($"Card duel {Id} ends: {reason} {winner.Name} wins.");
            foreach (CardDuelSide side in _sides)
                Cards.Message(side.Player, $"{reason} {(side == winner ? "¡Has ganado el duelo!" : "Has perdido el duelo.")}");
            Send(side => new S.CardDuelEnd { State = View(side) });
        }

        private bool CheckLifePoints()
        {
            CardDuelSide loser = _sides.FirstOrDefault(x => x.LifePoints <= 0);
            if (loser != null) Finish(loser.Other, $"{loser.Name} se ha quedado sin LP.");
            return loser != null;
        }

        public void Tick(DateTime now)
        {
            if (_finished) return;
            if (_pending != null && now >= _pending.Deadline) Resolve(0);
            else if (_sides.FirstOrDefault(x => x.PendingReturn && now >= x.PendingDeadline) is CardDuelSide late) ResolveDraw(late, CardDuelPendingDrawChoice.Discard, 0);
            else if (now >= _turnDeadline && _pending == null)
            {
                if (_current.PendingDraw != null) ResolveDraw(_current, CardDuelPendingDrawChoice.Discard, 0);
                Cards.Message(_current.Player, "Se acabó el tiempo del turno.");
                EndTurn();
            }
            else if (_sides.Any(x => x.Player == null) && now >= _npcNext)
            {
                _npcNext = now + NpcPause;
                if (!NpcMove()) return;
            }
            else return;
            if (!_finished) Send(side => new S.CardDuelState { State = View(side) });
        }

        #endregion

        #region Board

        private IEnumerable<DuelCard> Linked(DuelCard monster) =>
            _sides.SelectMany(x => x.Supports).Where(x => x != null && !x.Instance.FaceDown && x.LinkedTo == monster.Id);

        private bool Has(DuelCard monster, CardEffectType effect) => Linked(monster).Any(x => x.Effect == effect);

        public int Attack(DuelCard monster)
        {
            double attack = monster.Info.Attack;
            foreach (DuelCard card in Linked(monster))
                switch (card.Effect)
                {
                    case CardEffectType.IncreaseEquippedMonsterAttack: attack += card.Info.EffectValue; break;
                    case CardEffectType.MightTradeoff: attack *= 1 + card.Info.EffectValue / 100.0; break;
                    case CardEffectType.DefianceTradeoff: attack *= 1 - card.Info.EffectValue2 / 100.0; break;
                    case CardEffectType.ScaleAttackingMonsterAttackForCurrentAttack: attack *= card.Info.EffectValue / 100.0; break;
                }
            return Math.Max(0, (int)attack);
        }

        public int Defense(DuelCard monster)
        {
            double defense = monster.Info.Defense;
            foreach (DuelCard card in Linked(monster))
                switch (card.Effect)
                {
                    case CardEffectType.IncreaseEquippedMonsterDefense: defense += card.Info.EffectValue; break;
                    case CardEffectType.ScaleEquippedMonsterDefense: defense *= 1 + card.Info.EffectValue / 100.0; break;
                    case CardEffectType.MightTradeoff: defense *= 1 - card.Info.EffectValue2 / 100.0; break;
                    case CardEffectType.DefianceTradeoff: defense *= 1 + card.Info.EffectValue / 100.0; break;
                    case CardEffectType.ScaleMonsterDefense: defense *= 1 - card.Info.EffectValue / 100.0; break;
                }
            return Math.Max(0, (int)defense);
        }

        private static int ZoneOf(DuelCard[] zones, int instanceId) => instanceId > 0 ? Array.FindIndex(zones, x => x?.Id == instanceId) : -1;

        private static int FreeZone(DuelCard[] zones) => Array.IndexOf(zones, null);

        private void ToGraveyard(DuelCard card)
        {
            card.Instance = new CardInstance { InstanceId = card.Id, Definition = card.Info, Zone = CardZone.Graveyard };
            card.LinkedTo = card.TurnsLeft = 0;
            card.Owner.Graveyard.Add(card);
        }

        /// <summary>A monster leaves its zone; the supports linked to it go to the graveyard.</summary>
        private DuelCard RemoveMonster(CardDuelSide side, int zone)
        {
            DuelCard monster = side.Monsters[zone];
            side.Monsters[zone] = null;
            foreach (CardDuelSide s in _sides)
                for (int i = 0; i < 5; i++)
                    if (s.Supports[i] != null && s.Supports[i].LinkedTo == monster.Id) RemoveSupport(s, i);
            return monster;
        }

        private void RemoveSupport(CardDuelSide side, int zone)
        {
            DuelCard card = side.Supports[zone];
            side.Supports[zone] = null;
            ToGraveyard(card);
        }

        private void Destroy(CardDuelSide side, DuelCard monster, Motion motion)
        {
            int zone = Array.IndexOf(side.Monsters, monster);
            if (zone < 0) return;
            motion?.Destroyed.Add((side, zone, CardView(monster, false)));
            ToGraveyard(RemoveMonster(side, zone));
        }

        private DuelCard TakeFromHand(CardDuelSide side, int handIndex)
        {
            DuelCard card = side.Hand[handIndex];
            side.Hand.RemoveAt(handIndex);
            return card;
        }

        private void PlaceSupport(CardDuelSide side, DuelCard card, int zone, bool faceDown)
        {
            if (side.Supports[zone] != null) RemoveSupport(side, zone);
            side.Supports[zone] = card;
            card.Instance.Zone = CardZone.SpellTrap;
            card.Instance.FaceDown = faceDown;
            card.SetTurn = _turn;
            card.TurnsLeft = card.Info.DurationType == CardDurationType.Turns ? card.Info.DurationValue : 0;
        }

        #endregion

        #region Actions

        /// <summary>Applies one action of a side; a refused one is told to its player. Both sides get the new state.</summary>
        public void Apply(CardDuelSide side, Packet packet)
        {
            if (_finished) return;
            string refusal;
            try
            {
                refusal = Act(side, packet);
            }
            catch (ArgumentOutOfRangeException)
            {
                refusal = "Esa carta ya no está ahí.";
            }
            if (refusal != null)
            {
                Program.Log($"Card duel {Id}: {side.Name} {packet.GetType().Name} refused: {refusal}");
                Cards.Message(side.Player, refusal);
            }
            else Program.Log($"Card duel {Id}: {side.Name} {packet.GetType().Name}");
            if (!_finished) Send(s => new S.CardDuelState { State = View(s) });
        }

        private string Act(CardDuelSide side, Packet packet)
        {
            switch (packet)
            {
                case C.CardDuelSurrender:
                    Finish(side.Other, $"{side.Name} se rinde.");
                    return null;
                case C.CardDuelResolvePendingDraw p:
                    return ResolveDraw(side, p.Choice, p.HandInstanceId);
                case C.CardDuelActivateTrap p:
                    return _pending == null || p.PendingAttackId != _pending.Id || side != _current.Other
                        ? "No hay un ataque al que responder." : !_pending.Traps.Contains(p.TrapInstanceId) ? "Esa trampa no puede responder a este ataque." : Resolve(p.TrapInstanceId);
                case C.CardDuelPassTrap p:
                    return _pending == null || p.PendingAttackId != _pending.Id || side != _current.Other ? "No hay un ataque al que responder." : Resolve(0);
            }
            if (side != _current) return "No es tu turno.";
            if (_pending != null) return "Hay un ataque pendiente de respuesta.";
            if (side.PendingDraw != null) return "Primero resuelve la carta robada.";
            switch (packet)
            {
                case C.CardDuelEndTurn:
                    EndTurn();
                    return null;
                case C.CardDuelPlaceMonster p:
                    if (side.PlayedMonster) return "Ya jugaste un monstruo este turno.";
                    if (side.Hand[p.HandIndex].Info.Type != CardType.Monster || p.ZoneIndex < 0 || p.ZoneIndex > 4) return "Jugada no válida.";
                    PlaceMonster(side, TakeFromHand(side, p.HandIndex), p.ZoneIndex, p.Position);
                    side.PlayedMonster = true;
                    return null;
                case C.CardDuelPlaceTrap p:
                    return SupportFromHand(side, p.HandIndex, 0, CardType.Trap, p.ZoneIndex, () => { });
                case C.CardDuelSetSpell p:
                    return SupportFromHand(side, p.HandIndex, p.InstanceId, CardType.Spell, p.ZoneIndex, () => { });
                case C.CardDuelEquipFromHand p:
                {
                    int target = ZoneOf(side.Monsters, p.TargetMonsterInstanceId);
                    if (target < 0) return "Elige uno de tus monstruos boca arriba.";
                    DuelCard equip = side.Hand[p.HandIndex], monster = side.Monsters[target];
                    if (equip.Info.MaxStacks == 1 && Linked(monster).Any(x => x.Info.Id == equip.Info.Id)) return $"{monster.Info.Name} ya lleva {equip.Info.Name}.";
                    return SupportFromHand(side, p.HandIndex, p.EquipInstanceId, CardType.Equip, p.ZoneIndex, () => equip.LinkedTo = monster.Id);
                }
                case C.CardDuelActivateSpell p:
                {
                    if (side.PlayedSupport) return "Ya jugaste un apoyo desde la mano este turno.";
                    DuelCard spell = side.Hand[p.HandIndex];
                    if (spell.Id != p.InstanceId || spell.Info.Type != CardType.Spell) return "Jugada no válida.";
                    bool stays = spell.Info.DestinationAfterEffect == CardDestination.RemainOnField;
                    if (stays && (p.DestinationZoneIndex < 0 || p.DestinationZoneIndex > 4)) return "Elige una casilla de apoyo.";
                    side.Hand.RemoveAt(p.HandIndex);
                    string refusal = Activate(side, spell, p.OwnMonsterInstanceId, p.OpponentMonsterInstanceId, p.GraveyardMonsterInstanceId, p.ResurrectionZoneIndex, p.ResurrectionPosition);
                    if (refusal != null)
                    {
                        side.Hand.Insert(p.HandIndex, spell);
                        return refusal;
                    }
                    side.PlayedSupport = true;
                    if (stays) Stay(side, spell, p.DestinationZoneIndex);
                    else ToGraveyard(spell);
                    CheckLifePoints();
                    return null;
                }
                case C.CardDuelActivateSetSpell p:
                {
                    int zone = ZoneOf(side.Supports, p.InstanceId);
                    DuelCard spell = zone >= 0 ? side.Supports[zone] : null;
                    if (spell == null || !spell.Instance.FaceDown || spell.Info.Type != CardType.Spell) return "Jugada no válida.";
                    if (spell.SetTurn == _turn) return "No puedes activar una magia el mismo turno en que la colocaste.";
                    string refusal = Activate(side, spell, p.OwnMonsterInstanceId, p.OpponentMonsterInstanceId, p.GraveyardMonsterInstanceId, p.ResurrectionZoneIndex, p.ResurrectionPosition);
                    if (refusal != null) return refusal;
                    if (spell.Info.DestinationAfterEffect == CardDestination.RemainOnField) Stay(side, spell, zone);
                    else RemoveSupport(side, zone);
                    CheckLifePoints();
                    return null;
                }
                case C.CardDuelChangeMonsterPosition p:
                {
                    int zone = ZoneOf(side.Monsters, p.MonsterInstanceId);
                    if (zone < 0 || !CardDuelAttackRules.CanChangePosition(side.Monsters[zone].Instance, _turn)) return "Ese monstruo no puede cambiar de posición ahora.";
                    CardInstance monster = side.Monsters[zone].Instance;
                    monster.Position = monster.Position == CardPosition.Attack ? CardPosition.Defense : CardPosition.Attack;
                    monster.PositionChangedThisTurn = true;
                    return null;
                }
                case C.CardDuelMonsterAttack p:
                    return Declare(side, p.AttackerInstanceId, p.DefenderInstanceId);
                case C.CardDuelDirectAttack p:
                    return Declare(side, p.MonsterInstanceId, 0);
            }
            return "Acción desconocida.";
        }

        private void PlaceMonster(CardDuelSide side, DuelCard card, int zone, CardPosition position)
        {
            if (side.Monsters[zone] != null) ToGraveyard(RemoveMonster(side, zone));
            side.Monsters[zone] = card;
            card.Instance.Zone = CardZone.Monster;
            card.Instance.Position = position;
            card.Instance.FaceDown = false;
            card.Instance.SummonedTurn = _turn;
        }

        /// <summary>A trap, set spell or equip from the hand into a support zone (face down unless an equip).</summary>
        private string SupportFromHand(CardDuelSide side, int handIndex, int instanceId, CardType type, int zone, Action link)
        {
            if (side.PlayedSupport) return "Ya jugaste un apoyo desde la mano este turno.";
            DuelCard card = side.Hand[handIndex];
            if (card.Info.Type != type || instanceId != 0 && card.Id != instanceId || zone < 0 || zone > 4) return "Jugada no válida.";
            link();
            PlaceSupport(side, TakeFromHand(side, handIndex), zone, type != CardType.Equip);
            side.PlayedSupport = true;
            return null;
        }

        /// <summary>A spell whose effect lasts stays face up in its zone.</summary>
        private void Stay(CardDuelSide side, DuelCard spell, int zone)
        {
            if (side.Supports[zone] != spell) PlaceSupport(side, spell, zone, false);
            spell.Instance.FaceDown = false;
            spell.TurnsLeft = spell.Info.DurationType == CardDurationType.Turns ? spell.Info.DurationValue : 0;
        }

        /// <summary>Checks a spell's targets and applies its effect; a refusal changes nothing.</summary>
        private string Activate(CardDuelSide side, DuelCard spell, int ownId, int opponentId, int graveyardId, int resurrectionZone, CardPosition position)
        {
            CardDuelSide other = side.Other;
            int own = ZoneOf(side.Monsters, ownId), opponent = ZoneOf(other.Monsters, opponentId);
            switch (spell.Effect)
            {
                case CardEffectType.DrawCards:
                    for (int i = 0; i < spell.Info.EffectValue && side.Deck.Count > 0 && side.Hand.Count < HandLimit; i++)
                        Draw(side);
                    return null;
                case CardEffectType.RecoverController:
                    side.LifePoints = Math.Min(StartLifePoints, side.LifePoints + spell.Info.EffectValue);
                    return null;
                case CardEffectType.DamageOpponent:
                    other.LifePoints = Math.Max(0, other.LifePoints - spell.Info.EffectValue);
                    return null;
                case CardEffectType.PreventAttack:
                    return null;
                case CardEffectType.ScaleMonsterDefense:
                    if (opponent < 0 || Has(other.Monsters[opponent], spell.Effect)) return "Elige un monstruo rival sin envenenar.";
                    spell.LinkedTo = opponentId;
                    return null;
                case CardEffectType.ExchangeMonsterControl:
                    if (own < 0 || opponent < 0) return "Elige un monstruo tuyo y uno rival.";
                    (side.Monsters[own], other.Monsters[opponent]) = (other.Monsters[opponent], side.Monsters[own]);
                    return null;
                case CardEffectType.ReturnOpponentMonsterToHand:
                {
                    if (opponent < 0) return "Elige un monstruo rival.";
                    DuelCard monster = RemoveMonster(other, opponent);
                    CardDuelSide owner = monster.Owner;
                    monster.Instance = new CardInstance { InstanceId = monster.Id, Definition = monster.Info, Zone = CardZone.Hand };
                    if (owner.Hand.Count < HandLimit) owner.Hand.Add(monster);
                    else if (owner.PendingDraw == null)
                    {
                        owner.PendingDraw = monster;
                        owner.PendingReturn = true;
                        owner.PendingDeadline = DateTime.UtcNow + AnswerTime;
                    }
                    else ToGraveyard(monster);
                    return null;
                }
                case CardEffectType.ResurrectOwnMonster:
                {
                    DuelCard monster = side.Graveyard.FirstOrDefault(x => x.Id == graveyardId && x.Info.Type == CardType.Monster);
                    if (monster == null || resurrectionZone < 0 || resurrectionZone > 4 || side.Monsters[resurrectionZone] != null) return "Elige un monstruo de tu cementerio y una casilla libre.";
                    side.Graveyard.Remove(monster);
                    PlaceMonster(side, monster, resurrectionZone, position);
                    return null;
                }
                case CardEffectType.PurifyMonster:
                {
                    bool mine = own >= 0;
                    if (!mine && opponent < 0) return "Elige un monstruo.";
                    DuelCard monster = mine ? side.Monsters[own] : other.Monsters[opponent];
                    // Your monster loses its harmful links (and Might entirely); an enemy loses its equips.
                    foreach (CardDuelSide s in _sides)
                        for (int i = 0; i < 5; i++)
                        {
                            DuelCard card = s.Supports[i];
                            if (card == null || card.LinkedTo != monster.Id) continue;
                            bool harmful = card.Effect == CardEffectType.ScaleMonsterDefense || card.Effect == CardEffectType.ScaleAttackingMonsterAttackForCurrentAttack
                                || card.Effect == CardEffectType.MightTradeoff || card.Effect == CardEffectType.DefianceTradeoff;
                            if (mine ? harmful : card.Info.Type == CardType.Equip) RemoveSupport(s, i);
                        }
                    return null;
                }
            }
            return null;
        }

        private bool CanAttack(CardDuelSide side) =>
            _turn > 1 && side == _current && !side.Other.Supports.Any(x => x != null && !x.Instance.FaceDown && x.Effect == CardEffectType.PreventAttack);

        private string Declare(CardDuelSide side, int attackerId, int targetId)
        {
            int zone = ZoneOf(side.Monsters, attackerId), target = ZoneOf(side.Other.Monsters, targetId);
            if (!CanAttack(side)) return _turn == 1 ? "Quien empieza no puede atacar en el primer turno." : "No puedes atacar este turno.";
            if (zone < 0 || !CardDuelAttackRules.CanDeclareAttack(side.Monsters[zone].Instance, _turn)) return "Ese monstruo no puede atacar.";
            if (targetId == 0 ? side.Other.Monsters.Any(x => x != null) : target < 0) return targetId == 0 ? "No puedes atacar directamente mientras el rival tenga monstruos." : "Objetivo no válido.";
            DuelCard attacker = side.Monsters[zone];
            if (attacker.Instance.Position == CardPosition.Defense)
            {
                attacker.Instance.Position = CardPosition.Attack;
                attacker.Instance.PositionChangedThisTurn = true;
            }
            attacker.Instance.HasAttackedThisTurn = true;
            _pending = new PendingAttack
            {
                Id = ++_nextAttack, Attacker = attacker, Target = target >= 0 ? side.Other.Monsters[target] : null, Deadline = DateTime.UtcNow + AnswerTime,
                Traps = side.Other.Supports.Where(x => x != null && x.Instance.FaceDown && x.Info.Type == CardType.Trap && x.SetTurn < _turn
                    && (x.Effect != CardEffectType.DestroyAttackingMonster || x.Info.EffectValue == 0 || Attack(attacker) <= x.Info.EffectValue)).Select(x => x.Id).ToList(),
            };
            if (_pending.Traps.Count == 0) Resolve(0);
            else _npcNext = DateTime.UtcNow + NpcPause;
            return null;
        }

        /// <summary>Ends the pending attack: the defender's trap (0 = none) acts, then the combat if the attack still stands.</summary>
        private string Resolve(int trapId)
        {
            PendingAttack attack = _pending;
            _pending = null;
            CardDuelSide side = _current;
            CardDuelSide defender = side.Other;
            int attackerZone = Array.IndexOf(side.Monsters, attack.Attacker), reduce = 0;
            if (trapId != 0)
            {
                int trapZone = ZoneOf(defender.Supports, trapId);
                DuelCard trap = defender.Supports[trapZone];
                trap.Instance.FaceDown = false;
                Send(s => new S.CardDuelTrapActivation { Activation = new CardDuelTrapActivationView { MatchId = Id, Card = CardView(trap, false), Controller = s == defender ? CardDuelPlayer.Player : CardDuelPlayer.Opponent, ZoneIndex = trapZone } });
                Program.Log($"Card duel {Id}: {defender.Name} answers with {trap.Info.Name}");
                switch (trap.Effect)
                {
                    case CardEffectType.NegateAttack:
                        RemoveSupport(defender, trapZone);
                        return null;
                    case CardEffectType.DestroyAttackingMonster:
                        Motion motion = NewMotion(side, attack.Attacker, attackerZone, -1, true);
                        Destroy(side, attack.Attacker, motion);
                        RemoveSupport(defender, trapZone);
                        return null;
                    case CardEffectType.ReduceAttackingMonsterAttack:
                        reduce = trap.Info.EffectValue;
                        RemoveSupport(defender, trapZone);
                        break;
                    default: // Neutralize stays linked to the attacker
                        trap.LinkedTo = attack.Attacker.Id;
                        break;
                }
            }
            int attack_ = Math.Max(0, Attack(attack.Attacker) - reduce);
            Motion m = NewMotion(side, attack.Attacker, attackerZone, attack.Target == null ? -1 : Array.IndexOf(defender.Monsters, attack.Target), false);
            if (attack.Target == null) defender.LifePoints -= attack_;
            else if (attack.Target.Instance.Position == CardPosition.Attack)
            {
                int other = Attack(attack.Target);
                if (attack_ >= other) Destroy(defender, attack.Target, m);
                if (attack_ <= other) Destroy(side, attack.Attacker, m);
                if (attack_ > other) defender.LifePoints -= attack_ - other;
                if (attack_ < other) side.LifePoints -= other - attack_;
            }
            else
            {
                int defense = Defense(attack.Target);
                if (attack_ > defense && Has(attack.Attacker, CardEffectType.PierceDefense)) defender.LifePoints -= attack_ - defense;
                if (attack_ > defense) Destroy(defender, attack.Target, m);
                if (attack_ < defense) side.LifePoints -= defense - attack_;
            }
            foreach (CardDuelSide s in _sides) s.LifePoints = Math.Max(0, s.LifePoints);
            m.AttackerAfter = side.LifePoints;
            m.DefenderAfter = defender.LifePoints;
            CheckLifePoints();
            return null;
        }

        private Motion NewMotion(CardDuelSide side, DuelCard attacker, int attackerZone, int targetZone, bool effect)
        {
            Motion motion = new Motion
            {
                Id = ++_nextMotion, Effect = effect, Attacking = side, Attacker = CardView(attacker, false), AttackerZone = attackerZone, TargetZone = targetZone,
                AttackerBefore = side.LifePoints, AttackerAfter = side.LifePoints, DefenderBefore = side.Other.LifePoints, DefenderAfter = side.Other.LifePoints,
            };
            _motions.Add(motion);
            if (_motions.Count > 8) _motions.RemoveAt(0);
            return motion;
        }

        private string ResolveDraw(CardDuelSide side, CardDuelPendingDrawChoice choice, int handInstanceId)
        {
            DuelCard card = side.PendingDraw;
            if (card == null) return "No tienes ninguna carta pendiente.";
            if (side != _current && !side.PendingReturn) return "No es tu turno.";
            int replaced = side.Hand.FindIndex(x => x.Id == handInstanceId);
            if (choice == CardDuelPendingDrawChoice.Replace && replaced < 0) return "Elige la carta de tu mano que reemplazas.";
            side.PendingDraw = null;
            side.PendingReturn = false;
            if (choice == CardDuelPendingDrawChoice.Discard)
            {
                ToGraveyard(card);
                return null;
            }
            ToGraveyard(side.Hand[replaced]);
            side.Hand[replaced] = card;
            return null;
        }

        #endregion

        #region The card master

        /// <summary>One move of the card master when it is his to make; false when there was none.</summary>
        private bool NpcMove()
        {
            CardDuelSide npc = _sides.First(x => x.Player == null);
            if (_pending != null)
            {
                if (_current == npc) return false;
                Resolve(_pending.Traps.FirstOrDefault());
                return true;
            }
            if (npc.PendingDraw != null && (npc == _current || npc.PendingReturn))
            {
                ResolveDraw(npc, CardDuelPendingDrawChoice.Discard, 0);
                return true;
            }
            if (npc != _current) return false;

            DuelCard monster = npc.Hand.Where(x => x.Info.Type == CardType.Monster).OrderByDescending(x => x.Info.Attack).FirstOrDefault();
            int zone = FreeZone(npc.Monsters);
            if (zone < 0) zone = Array.IndexOf(npc.Monsters, npc.Monsters.OrderBy(Attack).First());
            if (!npc.PlayedMonster && monster != null && zone >= 0 && (npc.Monsters[zone] == null || npc.Monsters[zone].Info.Attack < monster.Info.Attack))
                return Npc(npc, new C.CardDuelPlaceMonster { HandIndex = npc.Hand.IndexOf(monster), ZoneIndex = zone, Position = monster.Info.Attack >= monster.Info.Defense ? CardPosition.Attack : CardPosition.Defense });

            int free = FreeZone(npc.Supports);
            DuelCard strongest = npc.Monsters.Where(x => x != null).OrderByDescending(Attack).FirstOrDefault();
            if (!npc.PlayedSupport && free >= 0)
                foreach (DuelCard card in npc.Hand)
                {
                    int index = npc.Hand.IndexOf(card);
                    if (card.Info.Type == CardType.Trap)
                        return Npc(npc, new C.CardDuelPlaceTrap { HandIndex = index, ZoneIndex = free });
                    if (card.Info.Type == CardType.Equip && strongest != null && !Linked(strongest).Any(x => x.Info.Id == card.Info.Id))
                        return Npc(npc, new C.CardDuelEquipFromHand { HandIndex = index, EquipInstanceId = card.Id, TargetMonsterInstanceId = strongest.Id, ZoneIndex = free });
                    if (card.Effect == CardEffectType.DamageOpponent || card.Effect == CardEffectType.RecoverController && npc.LifePoints < StartLifePoints
                        || card.Effect == CardEffectType.DrawCards && npc.Hand.Count < HandLimit - 1)
                        return Npc(npc, new C.CardDuelActivateSpell { HandIndex = index, InstanceId = card.Id, DestinationZoneIndex = -1 });
                }

            if (CanAttack(npc))
                foreach (DuelCard attacker in npc.Monsters.Where(x => x != null && x.Instance.Position == CardPosition.Attack && CardDuelAttackRules.CanDeclareAttack(x.Instance, _turn)))
                {
                    if (npc.Other.Monsters.All(x => x == null))
                        return Npc(npc, new C.CardDuelDirectAttack { MonsterInstanceId = attacker.Id });
                    DuelCard target = npc.Other.Monsters.Where(x => x != null && Attack(attacker) > (x.Instance.Position == CardPosition.Attack ? Attack(x) : Defense(x)))
                        .OrderBy(x => x.Instance.Position == CardPosition.Attack ? Attack(x) : Defense(x)).FirstOrDefault();
                    if (target != null) return Npc(npc, new C.CardDuelMonsterAttack { AttackerInstanceId = attacker.Id, DefenderInstanceId = target.Id });
                }
            EndTurn();
            return true;
        }

        private bool Npc(CardDuelSide npc, Packet action)
        {
            string refusal = Act(npc, action);
            if (refusal != null)
            {
                Program.Log($"Card duel {Id}: card master {action.GetType().Name} refused ({refusal}); he ends his turn");
                EndTurn();
            }
            return true;
        }

        #endregion

        #region Views

        private void Send(Func<CardDuelSide, Packet> packet)
        {
            foreach (CardDuelSide side in _sides.Where(x => x.Player != null))
                side.Player.Connection.Send(packet(side));
        }

        private static readonly CardDuelCardView Empty = new CardDuelCardView();

        private CardDuelCardView CardView(DuelCard card, bool hidden)
        {
            if (card == null) return Empty;
            CardInstance instance = card.Instance;
            if (hidden) return new CardDuelCardView { IsPresent = true, IsHidden = true, FaceDown = true, InstanceId = card.Id, CardType = CardType.Spell };
            bool monster = instance.Zone == CardZone.Monster;
            return new CardDuelCardView
            {
                IsPresent = true, CardId = card.Info.Id, InstanceId = card.Id, Name = card.Info.Name, CardType = card.Info.Type,
                Attack = monster ? Attack(card) : card.Info.Attack, Defense = monster ? Defense(card) : card.Info.Defense,
                Position = instance.Position, FaceDown = instance.FaceDown, HasAttackedThisTurn = instance.HasAttackedThisTurn,
                CanChangePosition = monster && _sides.Any(x => x == _current && x.Monsters.Contains(card)) && CardDuelAttackRules.CanChangePosition(instance, _turn),
                IsRedPoisoned = monster && Has(card, CardEffectType.ScaleMonsterDefense),
                HasMight = monster && Has(card, CardEffectType.MightTradeoff),
                HasDefiance = monster && Has(card, CardEffectType.DefianceTradeoff),
                HasMagicShield = monster && Has(card, CardEffectType.ScaleEquippedMonsterDefense),
                HasPersistentEffect = instance.Zone == CardZone.SpellTrap && !instance.FaceDown && (card.LinkedTo != 0 || card.TurnsLeft > 0 || card.Info.DestinationAfterEffect == CardDestination.RemainOnField),
                EquippedToInstanceId = instance.Zone == CardZone.SpellTrap ? card.LinkedTo : 0,
                DestinationAfterEffect = card.Info.DestinationAfterEffect,
            };
        }

        private CardDuelPlayer Relative(CardDuelSide viewer, CardDuelSide side) => side == viewer ? CardDuelPlayer.Player : CardDuelPlayer.Opponent;

        public CardDuelStateView View(CardDuelSide me)
        {
            CardDuelSide other = me.Other;
            bool myTurn = !_finished && _current == me, free = myTurn && _pending == null && me.PendingDraw == null;
            bool defending = _pending != null && _current.Other == me;
            return new CardDuelStateView
            {
                MatchId = Id, IsPvp = _pvp, PlayerName = me.Name, OpponentName = other.Name,
                PlayerLifePoints = me.LifePoints, OpponentLifePoints = other.LifePoints,
                PlayerTurn = myTurn, CurrentTurn = Relative(me, _current), TurnNumber = _turn,
                Phase = _finished ? CardDuelPhase.Finished : CardDuelPhase.Main, IsFinished = _finished, HasWinner = _winner != null, Winner = _winner == null ? default : Relative(me, _winner),
                PlayerDeckCount = me.Deck.Count, OpponentDeckCount = other.Deck.Count,
                PlayerGraveyard = me.Graveyard.Select(x => CardView(x, false)).ToList(), OpponentGraveyard = other.Graveyard.Select(x => CardView(x, false)).ToList(),
                PlayerGraveyardDisplayCard = me.Graveyard.Count > 0 ? CardView(me.Graveyard[me.Graveyard.Count - 1], false) : null,
                OpponentGraveyardDisplayCard = other.Graveyard.Count > 0 ? CardView(other.Graveyard[other.Graveyard.Count - 1], false) : null,
                PlayerMonsterZones = me.Monsters.Select(x => CardView(x, false)).ToList(),
                PlayerSpellTrapZones = me.Supports.Select(x => CardView(x, false)).ToList(),
                OpponentMonsterZones = other.Monsters.Select(x => CardView(x, x != null && x.Instance.FaceDown)).ToList(),
                OpponentSpellTrapZones = other.Supports.Select(x => CardView(x, x != null && x.Instance.FaceDown)).ToList(),
                PlayerHand = me.Hand.Select(x => CardView(x, false)).ToList(),
                PendingDrawCard = me.PendingDraw == null ? null : CardView(me.PendingDraw, false), HasPendingDraw = me.PendingDraw != null,
                PendingReturnToHand = me.PendingReturn, PendingReturnDeadlineUtc = me.PendingReturn ? me.PendingDeadline : default,
                HasPendingAttack = _pending != null, PendingAttackId = _pending?.Id ?? 0,
                PendingAttackDefender = _pending == null ? default : Relative(me, _current.Other),
                PendingAttackAttackerInstanceId = _pending?.Attacker.Id ?? 0, PendingAttackTargetMonsterInstanceId = _pending?.Target?.Id ?? 0,
                PendingAttackIsDirect = _pending != null && _pending.Target == null,
                PendingAttackValidTrapInstanceIds = defending ? _pending.Traps.ToList() : new List<int>(),
                HasPendingAttackDeadline = _pending != null, PendingAttackDeadlineUtc = _pending?.Deadline ?? default,
                HasTurnDeadline = !_finished, TurnDeadlineUtc = _turnDeadline,
                PlayerCanAttackThisTurn = free && CanAttack(me),
                PlayerCanPlayMonsterFromHandThisTurn = free && !me.PlayedMonster,
                PlayerCanPlaySupportFromHandThisTurn = free && !me.PlayedSupport,
                RecentAttackMotions = _motions.Select(x => new CardDuelAttackMotionView
                {
                    Id = x.Id, IsEffectDestruction = x.Effect, AttackingPlayer = Relative(me, x.Attacking), AttackerZone = x.AttackerZone, TargetZone = x.TargetZone,
                    Attacker = x.Attacker, HasLifePoints = true,
                    DestroyedMonsters = x.Destroyed.Select(d => new CardDuelBattleDestructionView { Controller = Relative(me, d.Side), ZoneIndex = d.Zone, Card = d.Card }).ToList(),
                    AttackerLifePointsBefore = x.AttackerBefore, AttackerLifePointsAfter = x.AttackerAfter, DefenderLifePointsBefore = x.DefenderBefore, DefenderLifePointsAfter = x.DefenderAfter,
                }).ToList(),
            };
        }

        #endregion
    }
}
