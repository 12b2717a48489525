/*
 * Checks the packet layer in two ways: whole packets written as frames and read back from one
 * stream, and the serializer's WriteValue/ReadValue pair on single values. The first test loads
 * game data so that item references inside packets resolve to the shared Globals objects. It then
 * feeds the reader a truncated frame and a corrupted one. The second test round-trips a local
 * class holding one property of each awkward kind, then two shared client classes whose ignored
 * and read-only properties must not be carried.
 */
using System.Drawing;
using System.IO;
using Library;
using Library.Network;
using Library.SystemModels;
using Xunit;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace Tests;

public class NetworkTests
{
    /// <summary>
    /// One property per kind of field the serializer must carry: a colour, a size, a nullable that
    /// is set, one that is null, arrays of bytes and of strings with a null entry, the full ulong
    /// range, a double, a non-ASCII char and a nullable enum.
    /// </summary>
    public sealed class Kinds
    {
        public Color Colour { get; set; }
        public Size Size { get; set; }
        public int? Some { get; set; }
        /// <summary>
        /// None starts at 5, so if its null were lost it would read back as 5 rather than null.
        /// </summary>
        public int? None { get; set; } = 5;
        public byte[] Bytes { get; set; }
        public string[] Names { get; set; }
        public ulong Big { get; set; }
        public double Ratio { get; set; }
        public char Letter { get; set; }
        public MirDirection? Facing { get; set; }
    }

    /// <summary>
    /// Writes using the static type T, rewinds to the start, and reads back through the same type;
    /// the cast assumes ReadValue returns a T.
    /// </summary>
    private static T RoundTrip<T>(T value)
    {
        using MemoryStream stream = new();
        Packet.WriteValue(new BinaryWriter(stream), value, typeof(T));
        stream.Position = 0;
        return (T)Packet.ReadValue(new BinaryReader(stream), typeof(T));
    }

    [Fact]
    public void PacketsRoundTripThroughTheirFramesWithDataFromTheGameDataFile()
    {
        // Loading also links references: the first NPC's region map and entry page must be the
        // very objects held in the lists.
        GameData.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "GameData.json"));
        NPCInfo npc = Globals.NPCInfoList.Binding[0];
        Assert.Same(Globals.MapInfoList.Binding[0], npc.Region.Map);
        Assert.Same(Globals.NPCPageList.Binding.First(x => x.Index == npc.EntryPage.Index), npc.EntryPage);
        ItemInfo potion = Globals.ItemInfoList.Binding.First(x => x.ItemType == ItemType.Consumable);

        // Gold of 5_000_000_000 is beyond the int range, so this checks a long value survives the
        // frame.
        S.StartInformation info = new() { Name = "Sakura", Class = MirClass.Wizard, Location = new Point(22, 23), AutoTime = TimeSpan.FromMinutes(90), Gold = 5_000_000_000, IsAdmin = true };
        info.Stats[Stat.Health] = 330;
        info.Inventory.Add(new ClientUserItem(potion, 7) { Slot = 3 });
        DateTime lastLogin = new(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);

        using MemoryStream stream = new();
        // Three frames are written back to back into one stream, so each Packet.Read must consume
        // exactly one frame.
        foreach (Packet packet in new Packet[] { new S.StartGame { StartInformation = info }, new S.CharacterList { Characters = { new SelectInfo { CharacterName = "Kenji", LastLogin = lastLogin } } }, new C.Login { Account = "admin" } })
            stream.Write(packet.GetFrame(), 0, packet.GetFrame().Length);
        stream.Position = 0;

        S.StartInformation read = Assert.IsType<S.StartGame>(Packet.Read(stream)).StartInformation;
        Assert.Equal(("Sakura", MirClass.Wizard, new Point(22, 23), TimeSpan.FromMinutes(90), 5_000_000_000, true, 330), (read.Name, read.Class, read.Location, read.AutoTime, read.Gold, read.IsAdmin, read.Stats[Stat.Health]));
        ClientUserItem item = Assert.Single(read.Inventory);
        Assert.Same(potion, item.Info); // [CompleteObject] resolved the item from Globals
        Assert.Equal((7L, 3), (item.Count, item.Slot));
        Assert.Equal(lastLogin, Assert.Single(Assert.IsType<S.CharacterList>(Packet.Read(stream)).Characters).LastLogin);
        C.Login login = Assert.IsType<C.Login>(Packet.Read(stream));
        // Password is never set and reads back as null, so a null string survives the frame.
        Assert.Equal(("admin", null), (login.Account, login.Password));
        // At the end of the stream Read returns null rather than throwing.
        Assert.Null(Packet.Read(stream));

        byte[] frame = new C.Chat { Text = "hello" }.GetFrame();
        // One byte short of a full frame raises EndOfStreamException.
        Assert.Throws<EndOfStreamException>(() => Packet.Read(new MemoryStream(frame, 0, frame.Length - 1)));
        // Writing 60000 as a ushort over bytes 4 and 5 makes the frame one the reader rejects with
        // InvalidDataException.
        BitConverter.GetBytes((ushort)60000).CopyTo(frame, 4);
        Assert.Throws<InvalidDataException>(() => Packet.Read(new MemoryStream(frame)));
    }

    [Fact]
    public void SerializerCarriesEveryKindOfFieldAndSkipsIgnoredProperties()
    {
        Kinds kinds = RoundTrip(new Kinds { Colour = Color.FromArgb(10, 20, 30, 40), Size = new Size(3, 4), Some = 7, None = null, Bytes = [1, 2], Names = ["a", null], Big = ulong.MaxValue, Ratio = 0.25, Letter = 'ñ', Facing = MirDirection.UpLeft });
        // Colours are compared through ToArgb, since Color equality also compares how the colour
        // was made, not just its value.
        Assert.Equal((Color.FromArgb(10, 20, 30, 40).ToArgb(), new Size(3, 4), 7, (int?)null, ulong.MaxValue, 0.25, 'ñ', MirDirection.UpLeft), (kinds.Colour.ToArgb(), kinds.Size, kinds.Some, kinds.None, kinds.Big, kinds.Ratio, kinds.Letter, kinds.Facing));
        Assert.Equal(new byte[] { 1, 2 }, kinds.Bytes);
        Assert.Equal(new[] { "a", null }, kinds.Names);

        // First-commit classes: LastSent is [IgnorePropertyPacket]; CurrentCount is read-only and ignored.
        ClientUserMilestone milestone = RoundTrip(new ClientUserMilestone { InfoIndex = 4, LastSent = DateTime.Now, DateEarned = new DateTime(2025, 5, 6), Tasks = [new ClientUserMilestoneTask { InfoTaskIndex = 2, Count = 9 }] });
        // LastSent comes back as DateTime.MinValue. IsComplete is never set here, yet it reads
        // true.
        Assert.Equal((4, DateTime.MinValue, new DateTime(2025, 5, 6), true), (milestone.InfoIndex, milestone.LastSent, milestone.DateEarned, milestone.IsComplete));
        Assert.Equal(9, Assert.Single(milestone.Tasks).Count);
        ClientLookingForGroup group = RoundTrip(new ClientLookingForGroup { LeaderName = "Kenji", MemberInfo = ["Kenji", "Yuki"], MaxCount = 5 });
        // CurrentCount reads 2 from the two MemberInfo entries, even though the property itself is
        // not carried.
        Assert.Equal(("Kenji", 2, 5), (group.LeaderName, group.CurrentCount, group.MaxCount));
    }
}
