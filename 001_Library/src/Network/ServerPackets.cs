using System.Drawing;

namespace Library.Network.ServerPackets
{
    public sealed class MasterStudentPresence : Packet
    {
        public ClientMasterStudentInfo Partner { get; set; }
        public bool IsMaster { get; set; }
        public bool InExperienceRange { get; set; }
        public int ExperienceRate { get; set; }
        public bool Dead { get; set; }
    }

    /// <summary>The answer to C.Login; when refused, Message says why.</summary>
    public sealed class Login : Packet
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    /// <summary>The account's characters, after login and after leaving the game.</summary>
    public sealed class CharacterList : Packet
    {
        public List<SelectInfo> Characters { get; set; } = new List<SelectInfo>();
    }

    /// <summary>The answer to C.StartGame: StartInformation, or null and the Message saying why not.</summary>
    public sealed class StartGame : Packet
    {
        public string Message { get; set; }
        public StartInformation StartInformation { get; set; }
    }

    /// <summary>Everything the game scene needs about its user when it starts.</summary>
    public sealed class StartInformation
    {
        public int Index { get; set; }
        public uint ObjectID { get; set; }
        public string Name { get; set; }
        public MirClass Class { get; set; }
        public MirGender Gender { get; set; }
        public int Level { get; set; }
        public long Experience { get; set; }
        public int MapIndex { get; set; }
        public Point Location { get; set; }
        public MirDirection Direction { get; set; }
        public int CurrentHP { get; set; }
        public int CurrentMP { get; set; }
        public Stats Stats { get; set; } = new Stats();
        public int InventorySize { get; set; }
        /// <summary>Bag items; Slot is the bag cell.</summary>
        public List<ClientUserItem> Inventory { get; set; } = new List<ClientUserItem>();
        /// <summary>Worn items; Slot is the EquipmentSlot.</summary>
        public List<ClientUserItem> Equipment { get; set; } = new List<ClientUserItem>();
        public long Gold { get; set; }
        public int GameGold { get; set; }
        public bool IsAdmin { get; set; }
        public bool Observer { get; set; }
        /// <summary>Time left on the auto-hunt allowance.</summary>
        public TimeSpan AutoTime { get; set; }
    }

    /// <summary>The answer to C.Logout in game: back to the select screen with this list.</summary>
    public sealed class GameLogout : Packet
    {
        public List<SelectInfo> Characters { get; set; } = new List<SelectInfo>();
    }

    /// <summary>The answer to C.Logout on the select screen: back to login.</summary>
    public sealed class SelectLogout : Packet
    {
    }

    public sealed class ObjectPlayer : Packet
    {
        public uint ObjectID { get; set; }
        public string Name { get; set; }
        public MirClass Class { get; set; }
        public MirGender Gender { get; set; }
        public int Level { get; set; }
        public Point Location { get; set; }
        public MirDirection Direction { get; set; }
    }

    public sealed class ObjectMonster : Packet
    {
        public uint ObjectID { get; set; }
        public int MonsterIndex { get; set; }
        public Point Location { get; set; }
        public MirDirection Direction { get; set; }
        public int CurrentHP { get; set; }
        public bool Dead { get; set; }
    }

    public sealed class ObjectNPC : Packet
    {
        public uint ObjectID { get; set; }
        public int NPCIndex { get; set; }
        public Point Location { get; set; }
        public MirDirection Direction { get; set; }
    }

    /// <summary>An item lying on the ground.</summary>
    public sealed class ObjectItem : Packet
    {
        public uint ObjectID { get; set; }
        public ClientUserItem Item { get; set; }
        public Point Location { get; set; }
    }

    public sealed class ObjectRemove : Packet
    {
        public uint ObjectID { get; set; }
    }

    /// <summary>Another object walked (Distance 1) or ran (2) to Location.</summary>
    public sealed class ObjectMove : Packet
    {
        public uint ObjectID { get; set; }
        public MirDirection Direction { get; set; }
        public Point Location { get; set; }
        public int Distance { get; set; }
    }

    /// <summary>Where the server has the user after a walk or run; a refused move sends the old cell.</summary>
    public sealed class UserLocation : Packet
    {
        public MirDirection Direction { get; set; }
        public Point Location { get; set; }
    }

    public sealed class Chat : Packet
    {
        public string Text { get; set; }
        public MessageType Type { get; set; }
        public List<ClientUserItem> LinkedItems { get; set; }
    }

    /// <summary>The NPC ObjectID shows its page Index (Globals.NPCPageList).</summary>
    public sealed class NPCResponse : Packet
    {
        public uint ObjectID { get; set; }
        public int Index { get; set; }
    }

    /// <summary>The cell's stack now holds Link.Count (0 = empty) after a use or drop; Success false leaves it as it was.</summary>
    public sealed class ItemChanged : Packet
    {
        public CellLinkInfo Link { get; set; }
        public bool Success { get; set; }
    }

    /// <summary>The answer to C.ItemMove: on Success the two cells swapped (or merged into ToSlot).</summary>
    public sealed class ItemMove : Packet
    {
        public GridType FromGrid { get; set; }
        public GridType ToGrid { get; set; }
        public int FromSlot { get; set; }
        public int ToSlot { get; set; }
        public bool MergeItem { get; set; }
        public bool Success { get; set; }
    }

    /// <summary>An item entered the bag at Item.Slot (a merge sends the stack's new total).</summary>
    public sealed class ItemAcquired : Packet
    {
        public ClientUserItem Item { get; set; }
    }

    /// <summary>The user's new level.</summary>
    public sealed class LevelChanged : Packet
    {
        public int Level { get; set; }
    }

    /// <summary>The user's new stats, with its health and mana (no higher than the new maximum).</summary>
    public sealed class StatsChanged : Packet
    {
        public Stats Stats { get; set; } = new Stats();
        public int CurrentHP { get; set; }
        public int CurrentMP { get; set; }
    }

    public sealed class HealthChanged : Packet
    {
        public uint ObjectID { get; set; }
        public int Change { get; set; }
    }

    public sealed class ManaChanged : Packet
    {
        public uint ObjectID { get; set; }
        public int Change { get; set; }
    }

    /// <summary>The album window's state; Open (re)opens it with a new session.</summary>
    public sealed class CardAlbumState : Packet
    {
        public bool Open { get; set; }
        public Library.CardDuel.CardAlbumView View { get; set; }
        public string Message { get; set; }
    }

    public sealed class CardAlbumClosed : Packet
    {
        public string SessionId { get; set; }
        public string Message { get; set; }
    }

    /// <summary>The deck window's state; Open (re)opens it with a new session.</summary>
    public sealed class CardDeckState : Packet
    {
        public bool Open { get; set; }
        public Library.CardDuel.CardDeckView View { get; set; }
        public string Message { get; set; }
    }

    public sealed class CardDeckClosed : Packet
    {
        public string SessionId { get; set; }
        public string Message { get; set; }
    }

    /// <summary>Another player challenges the user to a card duel; the reply must come before Deadline (UTC).</summary>
    public sealed class CardDuelChallenge : Packet
    {
        public string ChallengeId { get; set; }
        public string ChallengerName { get; set; }
        public DateTime Deadline { get; set; }
    }

    /// <summary>How a challenge ended or stands, for both players.</summary>
    public sealed class CardDuelChallengeResult : Packet
    {
        public string ChallengeId { get; set; }
        public Library.CardDuel.CardDuelChallengeState State { get; set; }
        public string Message { get; set; }
    }

    public sealed class CardDuelStart : Packet
    {
        public Library.CardDuel.CardDuelStateView State { get; set; }
    }

    public sealed class CardDuelState : Packet
    {
        public Library.CardDuel.CardDuelStateView State { get; set; }
    }

    public sealed class CardDuelEnd : Packet
    {
        public Library.CardDuel.CardDuelStateView State { get; set; }
    }

    public sealed class CardDuelTrapActivation : Packet
    {
        public Library.CardDuel.CardDuelTrapActivationView Activation { get; set; }
    }
}
