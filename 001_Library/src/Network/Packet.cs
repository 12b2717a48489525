namespace Library.Network
{
    /// <summary>A message between client and server; its public properties are what goes on the wire.</summary>
    public abstract class Packet
    {
    }
}
