using Library.SystemModels;

namespace Library
{
    /// <summary>A spell the user knows (UserObject.Magics), as packets carry it.</summary>
    public sealed class ClientUserMagic
    {
        public MagicInfo Info { get; set; }
        public int Level { get; set; }
    }
}

namespace Library.SystemModels
{
    public sealed class MagicInfo
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public MagicType Magic { get; set; }
    }
}
