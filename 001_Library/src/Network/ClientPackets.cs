/*
 * Defines the messages the client sends to the server, each a Packet subclass with settable
 * properties and no logic. They cover sign-in and character start, walking and running, chat, NPC
 * pages, item handling, player-menu actions, and the card album, deck and duel. Duel packets sent
 * before a match name a player object or a ChallengeId. Every packet of a running duel names the
 * duel by MatchId, then picks cards by hand position, by instance id and by field zone.
 */
using System.Drawing;

namespace Library.Network.ClientPackets
{
    public sealed class Login : Packet
    {
        public string Account { get; set; }
        public string Password { get; set; }
    }

    /// <summary>Starts the character <see cref="CharacterIndex"/> (SelectInfo.CharacterIndex) of the logged-in account.</summary>
    public sealed class StartGame : Packet
    {
        public int CharacterIndex { get; set; }
    }

    /// <summary>In game: back to the character list; on the select screen: back to login.</summary>
    public sealed class Logout : Packet
    {
    }

    /// <summary>
    /// Walk and Run carry only a direction; the starting cell is not sent.
    /// </summary>
    public sealed class Walk : Packet
    {
        public MirDirection Direction { get; set; }
    }

    public sealed class Run : Packet
    {
        public MirDirection Direction { get; set; }
    }

    public sealed class Chat : Packet
    {
        public string Text { get; set; }
    }

    public sealed class NPCCall : Packet
    {
        /// <summary>
        /// The NPC is named by its map object id; the button presses that follow carry only a
        /// ButtonID.
        /// </summary>
        public uint ObjectID { get; set; }
    }

    /// <summary>A button of the open NPC page (NPCButton.ButtonID).</summary>
    public sealed class NPCButtonPress : Packet
    {
        public int ButtonID { get; set; }
    }

    /// <summary>
    /// Empty packets like this one, PickUp and TradeRequest carry their meaning by type alone.
    /// </summary>
    public sealed class NPCClose : Packet
    {
    }

    public sealed class ItemUse : Packet
    {
        /// <summary>
        /// Link points at the item's cell as a CellLinkInfo, the same type NPCSell uses for its
        /// items.
        /// </summary>
        public CellLinkInfo Link { get; set; }
    }

    public sealed class ItemMove : Packet
    {
        /// <summary>
        /// Both ends of a move are a grid and a slot: FromSlot is a position within FromGrid and
        /// ToSlot within ToGrid.
        /// </summary>
        public GridType FromGrid { get; set; }
        public GridType ToGrid { get; set; }
        public int FromSlot { get; set; }
        public int ToSlot { get; set; }
        public bool MergeItem { get; set; }
    }

    public sealed class ItemDrop : Packet
    {
        public CellLinkInfo Link { get; set; }
    }

    /// <summary>Picks up the items lying on the user's cell.</summary>
    public sealed class PickUp : Packet
    {
    }

    /// <summary>Player menu: invite the named player to the user's group.</summary>
    public sealed class GroupInvite : Packet
    {
        public string Name { get; set; }
    }

    /// <summary>Player menu: trade with the player the user faces.</summary>
    public sealed class TradeRequest : Packet
    {
    }

    /// <summary>Player menu: add the named player to the friend list.</summary>
    public sealed class FriendAdd : Packet
    {
        public string Name { get; set; }
    }

    public sealed class CardAlbumTransfer : Packet
    {
        /// <summary>
        /// Like CardDeckChange, a transfer names its session and revision and moves Count copies of
        /// CardId.
        /// </summary>
        public string SessionId { get; set; }
        public int Revision { get; set; }
        public int CardId { get; set; }
        public int Count { get; set; }
        /// <summary>True moves copies from the album to the bag, false from the bag to the album.</summary>
        public bool Withdraw { get; set; }
    }

    public sealed class CardAlbumClose : Packet
    {
        public string SessionId { get; set; }
    }

    public sealed class CardDeckChange : Packet
    {
        public string SessionId { get; set; }
        public int Revision { get; set; }
        public int CardId { get; set; }
        public int Count { get; set; }
        /// <summary>
        /// Remove picks the direction of the change for Count copies of CardId, as Withdraw does
        /// for the album.
        /// </summary>
        public bool Remove { get; set; }
    }

    public sealed class CardDeckClose : Packet
    {
        public string SessionId { get; set; }
    }

    public sealed class CardDuelChallengeRequest : Packet
    {
        /// <summary>
        /// A challenge goes to a map object by id, and the answer refers to it by ChallengeId; only
        /// once a match exists do packets carry MatchId.
        /// </summary>
        public uint TargetObjectID { get; set; }
    }

    public sealed class CardDuelChallengeAccept : Packet
    {
        public string ChallengeId { get; set; }
    }

    public sealed class CardDuelChallengeDecline : Packet
    {
        public string ChallengeId { get; set; }
    }

    public sealed class CardDuelSurrender : Packet
    {
        public string MatchId { get; set; }
    }

    public sealed class CardDuelEndTurn : Packet
    {
        public string MatchId { get; set; }
    }

    public sealed class CardDuelPlaceMonster : Packet
    {
        public string MatchId { get; set; }
        /// <summary>
        /// HandIndex picks the card by its position in the hand, and ZoneIndex is the field slot it
        /// goes to.
        /// </summary>
        public int HandIndex { get; set; }
        public int ZoneIndex { get; set; }
        public Library.CardDuel.CardPosition Position { get; set; }
    }

    public sealed class CardDuelPlaceTrap : Packet
    {
        public string MatchId { get; set; }
        public int HandIndex { get; set; }
        public int ZoneIndex { get; set; }
    }

    public sealed class CardDuelSetSpell : Packet
    {
        public string MatchId { get; set; }
        public int HandIndex { get; set; }
        /// <summary>
        /// SetSpell and the other hand-spell packets send both HandIndex and InstanceId for the
        /// card.
        /// </summary>
        public int InstanceId { get; set; }
        public int ZoneIndex { get; set; }
    }

    public sealed class CardDuelEquipFromHand : Packet
    {
        public string MatchId { get; set; }
        public int HandIndex { get; set; }
        public int EquipInstanceId { get; set; }
        /// <summary>
        /// The equip card and the monster that receives it are both named by instance id.
        /// </summary>
        public int TargetMonsterInstanceId { get; set; }
        public int ZoneIndex { get; set; }
    }

    /// <summary>A spell from the hand; DestinationZoneIndex is the support zone of a spell that stays on the field (-1 = none).</summary>
    public sealed class CardDuelActivateSpell : Packet
    {
        public string MatchId { get; set; }
        public int HandIndex { get; set; }
        public int InstanceId { get; set; }
        /// <summary>
        /// With the -1 default, a sender that never sets this field asks for no field zone; the
        /// other target fields default to 0.
        /// </summary>
        public int DestinationZoneIndex { get; set; } = -1;
        public int OwnMonsterInstanceId { get; set; }
        public int OpponentMonsterInstanceId { get; set; }
        public int OpponentMonsterZoneIndex { get; set; }
        public int GraveyardMonsterInstanceId { get; set; }
        public int ResurrectionZoneIndex { get; set; }
        public Library.CardDuel.CardPosition ResurrectionPosition { get; set; }
    }

    /// <summary>A face-down spell on the field at ZoneIndex.</summary>
    public sealed class CardDuelActivateSetSpell : Packet
    {
        /// <summary>
        /// A set spell is already on the field, so it is named by instance and zone instead of a
        /// hand position; its target fields match CardDuelActivateSpell's.
        /// </summary>
        public string MatchId { get; set; }
        public int InstanceId { get; set; }
        public int ZoneIndex { get; set; }
        public int OwnMonsterInstanceId { get; set; }
        public int OpponentMonsterInstanceId { get; set; }
        public int OpponentMonsterZoneIndex { get; set; }
        public int GraveyardMonsterInstanceId { get; set; }
        public int ResurrectionZoneIndex { get; set; }
        public Library.CardDuel.CardPosition ResurrectionPosition { get; set; }
    }

    public sealed class CardDuelChangeMonsterPosition : Packet
    {
        public string MatchId { get; set; }
        public int MonsterInstanceId { get; set; }
    }

    public sealed class CardDuelMonsterAttack : Packet
    {
        public string MatchId { get; set; }
        public int AttackerInstanceId { get; set; }
        public int DefenderInstanceId { get; set; }
    }

    public sealed class CardDuelDirectAttack : Packet
    {
        public string MatchId { get; set; }
        public int MonsterInstanceId { get; set; }
    }

    public sealed class CardDuelActivateTrap : Packet
    {
        public string MatchId { get; set; }
        /// <summary>
        /// PendingAttackId names the attack being answered; passing sends the same id with no trap.
        /// </summary>
        public int PendingAttackId { get; set; }
        public int TrapInstanceId { get; set; }
    }

    public sealed class CardDuelPassTrap : Packet
    {
        public string MatchId { get; set; }
        public int PendingAttackId { get; set; }
    }

    public sealed class CardDuelResolvePendingDraw : Packet
    {
        public string MatchId { get; set; }
        /// <summary>
        /// Choice decides what happens to the pending draw; HandInstanceId matters only when it is
        /// Replace.
        /// </summary>
        public Library.CardDuel.CardDuelPendingDrawChoice Choice { get; set; }
        /// <summary>The hand card the pending one replaces (Replace only).</summary>
        public int HandInstanceId { get; set; }
    }
}
