/*
 * Turns packets into length-prefixed frames and back by reflection. GetFrame writes a placeholder
 * length, the type's id and then each property through WriteValue, which recurses into lists,
 * dictionaries and nested objects. Read checks the length, reads exactly that many bytes, maps the
 * id back to a type and rebuilds it with ReadObject, which uses the same property order and then
 * runs the [CompleteObject] methods. Property and method lists are cached per type behind locks so
 * that concurrent calls can share them. PacketExtensionRegistry keeps handler lists keyed by exact
 * packet type, and TryDispatch runs a copy of the list outside the lock.
 */
using System.Collections;
using System.Drawing;
using System.Linq;
using System.Reflection;

namespace Library.Network
{
    /// <summary>
    /// A message between client and server; its public properties are what goes on the wire, in
    /// declaration order ([IgnorePropertyPacket] ones are skipped, [CompleteObject] methods run
    /// after reading). A frame is an int length, then a ushort packet id, then the properties.
    /// </summary>
    public abstract class Packet
    {
        /// <summary>Every packet type of the Library, sorted by full name: the index is the id, so both ends agree.</summary>
        private static readonly Type[] Types = typeof(Packet).Assembly.GetTypes()
            .Where(t => t.IsSubclassOf(typeof(Packet)) && !t.IsAbstract)
            .OrderBy(t => t.FullName, StringComparer.Ordinal).ToArray();

        /// <summary>
        /// Maps each type back to its position in Types, which is the id written after the length
        /// prefix.
        /// </summary>
        private static readonly Dictionary<Type, ushort> Ids = Types.Select((t, i) => (t, i)).ToDictionary(x => x.t, x => (ushort)x.i);
        private static readonly Dictionary<Type, PropertyInfo[]> PropertyCache = new Dictionary<Type, PropertyInfo[]>();
        private static readonly Dictionary<Type, MethodInfo[]> CompleteCache = new Dictionary<Type, MethodInfo[]>();

        /// <summary>
        /// 16 * 1024 * 1024 is 16,777,216 bytes; Read rejects any larger length before it allocates
        /// the body buffer.
        /// </summary>
        public const int MaxFrameSize = 16 * 1024 * 1024;

        /// <summary>The whole frame of this packet: length prefix, id and properties.</summary>
        public byte[] GetFrame()
        {
            using MemoryStream stream = new MemoryStream();
            using BinaryWriter writer = new BinaryWriter(stream);
            // Reserves four bytes for the length, which is only known once every property has been
            // written.
            writer.Write(0);
            writer.Write(Ids[GetType()]);
            WriteObject(writer, this, GetType());
            writer.Flush();
            byte[] frame = stream.ToArray();
            // The length counts the id and the properties but not the prefix itself;
            // PassiveTreeReset, with no properties, gives a 6-byte frame whose length is 2.
            BitConverter.GetBytes(frame.Length - 4).CopyTo(frame, 0);
            return frame;
        }

        /// <summary>Reads one frame; null when the stream ends cleanly before a frame begins.</summary>
        public static Packet Read(Stream stream)
        {
            // allowEnd is true only here, so a connection that closes between frames yields null,
            // while a close partway through the prefix or the body throws.
            byte[] head = ReadExactly(stream, 4, true);
            if (head == null) return null;
            int length = BitConverter.ToInt32(head, 0);
            // Two is the least any frame can hold, because every frame carries at least its ushort
            // id.
            if (length < 2 || length > MaxFrameSize) throw new InvalidDataException($"Bad packet length {length}.");

            using BinaryReader reader = new BinaryReader(new MemoryStream(ReadExactly(stream, length, false)));
            ushort id = reader.ReadUInt16();
            // Reading past the end of the body while rebuilding the object makes BinaryReader
            // throw EndOfStreamException.
            if (id >= Types.Length) throw new InvalidDataException($"Unknown packet id {id}.");
            return (Packet)ReadObject(reader, Types[id]);
        }

        private static byte[] ReadExactly(Stream stream, int count, bool allowEnd)
        {
            byte[] buffer = new byte[count];
            // Stream.Read may return fewer bytes than asked for, so the loop keeps reading until
            // count bytes have arrived.
            for (int offset = 0; offset < count;)
            {
                int read = stream.Read(buffer, offset, count - offset);
                // A read of zero bytes means the stream has ended.
                if (read <= 0)
                {
                    if (allowEnd && offset == 0) return null;
                    throw new EndOfStreamException();
                }
                offset += read;
            }
            return buffer;
        }

        /// <summary>
        /// Selects public instance properties with both a getter and a setter and no index
        /// parameters, and orders them by MetadataToken so they follow declaration order; sender
        /// and receiver share the same types, so the order matches on both ends.
        /// </summary>
        private static PropertyInfo[] Properties(Type type)
        {
            lock (PropertyCache)
            {
                if (!PropertyCache.TryGetValue(type, out PropertyInfo[] properties))
                    PropertyCache[type] = properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                        .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && !p.IsDefined(typeof(IgnorePropertyPacketAttribute), true))
                        .OrderBy(p => p.MetadataToken).ToArray();
                return properties;
            }
        }

        /// <summary>
        /// Collects parameterless instance methods marked [CompleteObject], public or not; a marked
        /// method that takes parameters is skipped without error.
        /// </summary>
        private static MethodInfo[] CompleteMethods(Type type)
        {
            lock (CompleteCache)
            {
                if (!CompleteCache.TryGetValue(type, out MethodInfo[] methods))
                    CompleteCache[type] = methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                        .Where(m => m.IsDefined(typeof(CompleteObjectAttribute), true) && m.GetParameters().Length == 0).ToArray();
                return methods;
            }
        }

        private static void WriteObject(BinaryWriter writer, object value, Type type)
        {
            foreach (PropertyInfo property in Properties(type))
                WriteValue(writer, property.GetValue(value), property.PropertyType);
        }

        private static object ReadObject(BinaryReader reader, Type type)
        {
            // Passing true also allows a non-public parameterless constructor; nested types such
            // as StartInformation are built the same way.
            object value = Activator.CreateInstance(type, true);
            foreach (PropertyInfo property in Properties(type))
                property.SetValue(value, ReadValue(reader, property.PropertyType));
            // These methods run only after every property is set, so they see the whole object.
            foreach (MethodInfo method in CompleteMethods(type))
                method.Invoke(value, null);
            return value;
        }

        /// <summary>
        /// Reference and Nullable types get a one-byte presence flag first, while plain value types
        /// get none; a null string writes a single false, and "ab" writes true, a length byte of 2
        /// and two characters.
        /// </summary>
        internal static void WriteValue(BinaryWriter writer, object value, Type type)
        {
            Type underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null || !type.IsValueType)
            {
                writer.Write(value != null);
                if (value == null) return;
                type = underlying ?? type;
            }

            switch (value)
            {
                // Every enum goes out as eight bytes whatever its underlying type, and ReadValue
                // turns it back with Enum.ToObject.
                case Enum v: writer.Write(Convert.ToInt64(v)); return;
                case bool v: writer.Write(v); return;
                case byte v: writer.Write(v); return;
                case sbyte v: writer.Write(v); return;
                case short v: writer.Write(v); return;
                case ushort v: writer.Write(v); return;
                case char v: writer.Write(v); return;
                case float v: writer.Write(v); return;
                case double v: writer.Write(v); return;
                case decimal v: writer.Write(v); return;
                case string v: writer.Write(v); return;
                // ToBinary keeps the DateTime's Kind, which FromBinary restores.
                case DateTime v: writer.Write(v.ToBinary()); return;
                case TimeSpan v: writer.Write(v.Ticks); return;
                case Point v: writer.Write(v.X); writer.Write(v.Y); return;
                case Size v: writer.Write(v.Width); writer.Write(v.Height); return;
                case Color v: writer.Write(v.ToArgb()); return;
            }

            // Every primitive that reaches this point costs eight bytes, so an int takes 8.
            // Convert.ToInt64 throws for a ulong above long.MaxValue, so ulong is reinterpreted
            // instead: ulong.MaxValue goes out as -1, and ReadValue casts it back.
            if (type.IsPrimitive) // int, uint, long, ulong
            {
                writer.Write(value is ulong u ? unchecked((long)u) : Convert.ToInt64(value));
                return;
            }

            // Dictionaries are checked before lists; the key and value types come from the
            // declared type, then the count and each pair follow, each part flagged if it is a
            // reference type.
            if (value is IDictionary dictionary)
            {
                Type[] args = type.GetGenericArguments();
                writer.Write(dictionary.Count);
                foreach (DictionaryEntry entry in dictionary)
                {
                    WriteValue(writer, entry.Key, args[0]);
                    WriteValue(writer, entry.Value, args[1]);
                }
                return;
            }

            if (value is IList list)
            {
                // Arrays take their element type from the array type and lists from the first
                // generic argument, so the declared type decides how each item is written.
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                writer.Write(list.Count);
                foreach (object item in list)
                    WriteValue(writer, item, element);
                return;
            }

            // Only the declared type is known when reading, so a derived instance is refused here
            // rather than written with fields the reader would not expect.
            if (type.IsValueType) throw new NotSupportedException($"Packets cannot carry {type}.");
            WriteObject(writer, value, value.GetType() == type ? type : throw new NotSupportedException($"Packets carry {type}, not the derived {value.GetType()}."));
        }

        /// <summary>
        /// Mirrors WriteValue step by step: any change in one must be made in the other in the same
        /// order, or every later field is misread.
        /// </summary>
        internal static object ReadValue(BinaryReader reader, Type type)
        {
            Type underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null || !type.IsValueType)
            {
                if (!reader.ReadBoolean()) return null;
                type = underlying ?? type;
            }

            if (type.IsEnum) return Enum.ToObject(type, reader.ReadInt64());
            if (type == typeof(bool)) return reader.ReadBoolean();
            if (type == typeof(byte)) return reader.ReadByte();
            if (type == typeof(sbyte)) return reader.ReadSByte();
            if (type == typeof(short)) return reader.ReadInt16();
            if (type == typeof(ushort)) return reader.ReadUInt16();
            if (type == typeof(char)) return reader.ReadChar();
            if (type == typeof(float)) return reader.ReadSingle();
            if (type == typeof(double)) return reader.ReadDouble();
            if (type == typeof(decimal)) return reader.ReadDecimal();
            if (type == typeof(string)) return reader.ReadString();
            if (type == typeof(DateTime)) return DateTime.FromBinary(reader.ReadInt64());
            if (type == typeof(TimeSpan)) return new TimeSpan(reader.ReadInt64());
            if (type == typeof(Point)) return new Point(reader.ReadInt32(), reader.ReadInt32());
            if (type == typeof(Size)) return new Size(reader.ReadInt32(), reader.ReadInt32());
            if (type == typeof(Color)) return Color.FromArgb(reader.ReadInt32());
            // Convert.ChangeType throws OverflowException when the eight-byte value does not fit
            // the declared type, such as 5,000,000,000 read into an int.
            if (type.IsPrimitive) return Convert.ChangeType(type == typeof(ulong) ? unchecked((ulong)reader.ReadInt64()) : reader.ReadInt64(), type);

            if (type.IsArray)
            {
                // The count comes from the stream, so a negative count makes CreateInstance throw.
                Array array = Array.CreateInstance(type.GetElementType(), reader.ReadInt32());
                for (int i = 0; i < array.Length; i++)
                    array.SetValue(ReadValue(reader, type.GetElementType()), i);
                return array;
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                Type[] args = type.GetGenericArguments();
                IDictionary dictionary = (IDictionary)Activator.CreateInstance(type);
                for (int i = reader.ReadInt32(); i > 0; i--)
                {
                    object key = ReadValue(reader, args[0]);
                    // Keys are set through the indexer, so a key that appears twice keeps its last
                    // value.
                    dictionary[key] = ReadValue(reader, args[1]);
                }
                return dictionary;
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                for (int i = reader.ReadInt32(); i > 0; i--)
                    list.Add(ReadValue(reader, type.GetGenericArguments()[0]));
                return list;
            }

            if (type.IsValueType) throw new NotSupportedException($"Packets cannot carry {type}.");
            // Nested objects are read with their own property order and [CompleteObject] methods,
            // just as top-level packets are.
            return ReadObject(reader, type);
        }
    }

    /// <summary>
    /// Handlers for packets that plug-in code adds (registered from module initializers); a
    /// connection hands each received packet to <see cref="TryDispatch"/> first.
    /// </summary>
    public static class PacketExtensionRegistry
    {
        /// <summary>
        /// Handlers are keyed by the exact runtime type, because TryDispatch looks them up with
        /// packet.GetType().
        /// </summary>
        private static readonly Dictionary<Type, List<Action<object, Packet>>> Handlers = new Dictionary<Type, List<Action<object, Packet>>>();

        public static void Register<TConn, TPacket>(Action<TConn, TPacket> handler) where TPacket : Packet
        {
            lock (Handlers)
            {
                if (!Handlers.TryGetValue(typeof(TPacket), out List<Action<object, Packet>> list))
                    Handlers[typeof(TPacket)] = list = new List<Action<object, Packet>>();
                list.Add((connection, packet) =>
                {
                    // When the connection is not a TConn the handler is skipped, yet TryDispatch
                    // still returns true for the packet type.
                    if (connection is TConn conn) handler(conn, (TPacket)packet);
                });
            }
        }

        /// <summary>Runs the handlers registered for the packet's type; false when there are none.</summary>
        public static bool TryDispatch(object connection, Packet packet)
        {
            Action<object, Packet>[] handlers;
            lock (Handlers)
            {
                if (packet == null || !Handlers.TryGetValue(packet.GetType(), out List<Action<object, Packet>> list)) return false;
                // Copying under the lock lets the handlers run without holding it and lets a
                // handler register more handlers without changing the array being run.
                handlers = list.ToArray();
            }
            foreach (Action<object, Packet> handler in handlers)
                handler(connection, packet);
            return true;
        }
    }
}
