// Stand-in for the Discord desktop app's local IPC socket, which the client's DiscordPresence (the
// DiscordRichPresence package) talks to. On Mono/Linux the package connects to the Unix domain
// socket "discord-ipc-0" in the first of $XDG_RUNTIME_DIR, $TMPDIR, $TMP, $TEMP that is set
// (else "/temp"); this program listens there. Each frame is opcode (int32 LE), length (int32 LE)
// and that many bytes of JSON. It answers the handshake with a READY dispatch, prints each
// SET_ACTIVITY it receives (the character name in "details", class and level in "state", or
// "cleared") and answers it, answers pings, and serves one client after another.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Discord
{
    internal static class Program
    {
        private const int Handshake = 0, Frame = 1, Close = 2, Ping = 3, Pong = 4;

        private static void Main()
        {
            string folder = new[] { "XDG_RUNTIME_DIR", "TMPDIR", "TMP", "TEMP" }
                .Select(Environment.GetEnvironmentVariable).FirstOrDefault(value => !string.IsNullOrEmpty(value)) ?? "/temp";
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "discord-ipc-0");
            File.Delete(path);

            using Socket listener = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixSocketEndPoint(path));
            listener.Listen(1);
            Console.CancelKeyPress += (_, _) => File.Delete(path);
            Console.WriteLine($"Discord stand-in listening on {path}");

            // Clients are served one after another in this stub, so a second client waits until
            // the first disconnects, whereas the Discord app keeps several local clients connected
            // at once.
            while (true)
            {
                using Socket socket = listener.Accept();
                using NetworkStream stream = new(socket);
                Console.WriteLine("client connected");
                try
                {
                    Serve(stream);
                }
                catch (Exception ex) when (ex is IOException or SocketException)
                {
                }
                Console.WriteLine("client disconnected");
            }
        }

        private static void Serve(Stream stream)
        {
            while (ReadFrame(stream, out int opcode, out string json))
            {
                switch (opcode)
                {
                    // Any client_id is accepted and answered with READY in this stub, whereas the
                    // Discord app refuses an unknown application id and closes the connection with
                    // an error.
                    case Handshake:
                        using (JsonDocument handshake = JsonDocument.Parse(json))
                            Console.WriteLine($"handshake from application {handshake.RootElement.GetProperty("client_id")}");
                        // The READY user is a fixed account (id "1") in this stub, where the
                        // Discord app sends the signed-in user.
                        WriteFrame(stream, Frame, "{\"cmd\":\"DISPATCH\",\"evt\":\"READY\",\"nonce\":null,\"data\":{\"v\":1," +
                            "\"config\":{\"cdn_host\":\"cdn.discordapp.com\",\"api_endpoint\":\"//discord.com/api\",\"environment\":\"production\"}," +
                            "\"user\":{\"id\":\"1\",\"username\":\"stand-in\",\"discriminator\":\"0\",\"avatar\":null}}}");
                        break;
                    case Frame:
                        using (JsonDocument command = JsonDocument.Parse(json))
                            Answer(stream, command.RootElement);
                        break;
                    case Ping:
                        WriteFrame(stream, Pong, json);
                        break;
                    case Close:
                        return;
                }
            }
        }

        private static void Answer(Stream stream, JsonElement command)
        {
            string cmd = command.GetProperty("cmd").GetString();
            string nonce = command.TryGetProperty("nonce", out JsonElement value) ? value.GetRawText() : "null";
            string data = "null";
            if (cmd == "SET_ACTIVITY")
            {
                JsonElement activity = command.GetProperty("args").TryGetProperty("activity", out JsonElement found) ? found : default;
                if (activity.ValueKind == JsonValueKind.Object)
                {
                    data = activity.GetRawText();
                    Console.WriteLine($"SET_ACTIVITY details=\"{Text(activity, "details")}\" state=\"{Text(activity, "state")}\"");
                }
                else
                    Console.WriteLine("SET_ACTIVITY cleared");
            }
            else
                Console.WriteLine($"{cmd} (answered with no data)");
            // Commands other than SET_ACTIVITY get null data here and never an error event, unlike
            // the Discord app, which answers a command it refuses with an ERROR event.
            WriteFrame(stream, Frame, $"{{\"cmd\":\"{cmd}\",\"evt\":null,\"nonce\":{nonce},\"data\":{data}}}");
        }

        private static string Text(JsonElement element, string name) =>
            element.TryGetProperty(name, out JsonElement value) ? value.GetString() : "";

        private static bool ReadFrame(Stream stream, out int opcode, out string json)
        {
            json = null;
            byte[] header = new byte[8];
            opcode = 0;
            if (!ReadExactly(stream, header))
                return false;
            opcode = BitConverter.ToInt32(header, 0);
            byte[] body = new byte[BitConverter.ToInt32(header, 4)];
            if (!ReadExactly(stream, body))
                return false;
            json = Encoding.UTF8.GetString(body);
            return true;
        }

        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            for (int read = 0, count; read < buffer.Length; read += count)
                if ((count = stream.Read(buffer, read, buffer.Length - read)) == 0)
                    return false;
            return true;
        }

        private static void WriteFrame(Stream stream, int opcode, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            byte[] frame = new byte[8 + body.Length];
            BitConverter.GetBytes(opcode).CopyTo(frame, 0);
            BitConverter.GetBytes(body.Length).CopyTo(frame, 4);
            body.CopyTo(frame, 8);
            stream.Write(frame, 0, frame.Length);
        }
    }

    /// <summary>
    /// A Unix domain socket address (family, then the path); net48 has no UnixDomainSocketEndPoint.
    /// </summary>
    internal sealed class UnixSocketEndPoint : EndPoint
    {
        private readonly string path;

        public UnixSocketEndPoint(string path)
        {
            this.path = path;
        }

        public override AddressFamily AddressFamily => AddressFamily.Unix;

        public override SocketAddress Serialize()
        {
            byte[] bytes = Encoding.UTF8.GetBytes(path);
            SocketAddress address = new(AddressFamily.Unix, 2 + bytes.Length + 1);
            for (int i = 0; i < bytes.Length; i++)
                address[2 + i] = bytes[i];
            return address;
        }

        // Connected peers are unnamed, so the listener's path stands for them.
        public override EndPoint Create(SocketAddress address) => new UnixSocketEndPoint(path);

        public override string ToString() => path;
    }
}
