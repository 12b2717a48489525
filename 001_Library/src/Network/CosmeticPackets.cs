using Library.Cosmetics;

namespace Library.Network.ClientPackets
{
    /// <summary>Asks for the wardrobe and look (RequestState), wears the unlocked ItemInfoIndex as Type, clears Type or hides/shows it.</summary>
    public sealed class CosmeticCommand : Packet
    {
        public CosmeticCommandAction Action { get; set; }
        public CosmeticType Type { get; set; }
        public int ItemInfoIndex { get; set; }
        public bool Hidden { get; set; }
    }
}

namespace Library.Network.ServerPackets
{
    /// <summary>A player's look, sent to everyone who sees them: the shapes shown (-1 = none) and the legacy wing shape (-1 = no wings).</summary>
    public sealed class CosmeticAppearance : Packet
    {
        public uint ObjectID { get; set; }
        public int Weapon { get; set; }
        public int Costume { get; set; }
        public int Helmet { get; set; }
        public int Wings { get; set; }
    }

    /// <summary>The player's whole wardrobe; each packet replaces the last.</summary>
    public sealed class CosmeticWardrobe : Packet
    {
        public List<ClientCosmeticUnlock> Unlocks { get; set; } = new List<ClientCosmeticUnlock>();
    }

    /// <summary>The answer to a CosmeticCommand.</summary>
    public sealed class CosmeticCommandResult : Packet
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
