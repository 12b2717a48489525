// Stand-in for the server-list web service that the launcher's "Refresh from Server" button reads
// (Config.ServerListUrl). It listens on 127.0.0.1 only and answers every GET with the "items" of
// ServerListSettings.json (beside this program) as {"items":[...]}. When the settings hold a
// Username, requests must carry matching HTTP Basic credentials, otherwise it answers 401.
// The settings are re-read for every request, so edits need no restart (except Port).
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;

namespace ServerList
{
    internal static class Program
    {
        private static readonly string SettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServerListSettings.json");

        private static void Main()
        {
            int port;
            using (JsonDocument settings = JsonDocument.Parse(File.ReadAllText(SettingsPath)))
                port = settings.RootElement.GetProperty("Port").GetInt32();

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"Server list stand-in on http://127.0.0.1:{port}/ (settings: {SettingsPath})");

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error: {ex.Message}");
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            using JsonDocument settings = JsonDocument.Parse(File.ReadAllText(SettingsPath));
            JsonElement root = settings.RootElement;
            string username = root.TryGetProperty("Username", out JsonElement user) ? user.GetString() ?? string.Empty : string.Empty;
            string password = root.TryGetProperty("Password", out JsonElement pass) ? pass.GetString() ?? string.Empty : string.Empty;

            if (username.Length > 0)
            {
                string expected = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(username + ":" + password));
                if (context.Request.Headers["Authorization"] != expected)
                {
                    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} -> 401 (credentials refused)");
                    context.Response.StatusCode = 401;
                    context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"ServerList\"");
                    return;
                }
            }

            byte[] body = Encoding.UTF8.GetBytes("{\"items\":" + root.GetProperty("items").GetRawText() + "}");
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} -> 200 ({root.GetProperty("items").GetArrayLength()} server(s))");
        }
    }
}
