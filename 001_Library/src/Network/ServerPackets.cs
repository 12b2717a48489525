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
}
