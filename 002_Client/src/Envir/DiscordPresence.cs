/*
 * Publishes the current character's name, class and level as Discord Rich Presence through
 * DiscordRPC. A static facade owns one shared DiscordPresenceSession, whose elapsed-time stamp is
 * the process start time. The facade clears presence instead of updating when
 * Config.ShowDiscordActivity is off. The session opens a single RPC client on the first valid
 * update and skips repeats of the last published values. All of its state changes go through one
 * lock, and after Dispose it ignores further updates.
 */
using System;
using System.Diagnostics;
using DiscordRPC;
using DiscordRPC.IO;

namespace Client.Envir
{
    internal static class DiscordPresence
    {
        public const string ApplicationId = "YOUR_DISCORD_APPLICATION_ID";
        public const string ImageKey = "sakura_logo_v2";
        public const string DiscordInviteUrl = "https://discord.gg/your-invite";
        /// <summary>
        /// One session is shared by all calls, and its start time is fixed when this static field
        /// is initialised.
        /// </summary>
        private static readonly DiscordPresenceSession Session =new(
            ApplicationId,ImageKey,startedAtUtc:GetGameStartedAtUtc());

        private static DateTime GetGameStartedAtUtc()
        {
            // If the process start time cannot be read, the current UTC time is used, so elapsed
            // time then counts from initialisation.
            try{using var process=Process.GetCurrentProcess();return process.StartTime.ToUniversalTime();}
            catch{return DateTime.UtcNow;}
        }

        public static void UpdateCharacter(string characterName,string characterClass,int level)
        {
            // With the setting off, each update call clears any shown presence rather than leaving
            // stale data visible.
            if(!Config.ShowDiscordActivity){Clear();return;}
            Session.UpdateCharacter(characterName,characterClass,level);
        }

        public static void Clear() => Session.Clear();

        /// <summary>
        /// After Shutdown the session is stopped, so UpdateCharacter no longer publishes anything.
        /// </summary>
        public static void Shutdown() => Session.Dispose();
    }

    internal sealed class DiscordPresenceSession:IDisposable
    {
        private readonly string applicationId;
        private readonly string imageKey;
        private readonly int pipe;
        private readonly INamedPipeClient transport;
        private readonly DateTime sessionStartedAtUtc;
        private readonly object gate=new();
        private DiscordRpcClient client;
        private string lastName;
        private string lastClass;
        private int lastLevel;
        /// <summary>
        /// Set only by Dispose; once true, no new client is created and updates return early.
        /// </summary>
        private bool stopped;

        public DiscordPresenceSession(
            string applicationId,
            string imageKey,
            int pipe=-1,
            INamedPipeClient transport=null,
            DateTime? startedAtUtc=null)
        {
            this.applicationId=applicationId;
            this.imageKey=imageKey;
            this.pipe=pipe;
            this.transport=transport;
            // Converted to UTC so that a local time passed in still gives the right elapsed
            // duration.
            sessionStartedAtUtc=(startedAtUtc??DateTime.UtcNow).ToUniversalTime();
        }

        public void UpdateCharacter(string characterName,string characterClass,int level)
        {
            // A blank name or class, or a level below 1, is treated as no character and clears
            // presence instead.
            if(string.IsNullOrWhiteSpace(characterName)||
               string.IsNullOrWhiteSpace(characterClass)||
               level<1)
            {
                Clear();
                return;
            }

            lock(gate)
            {
                // Identical values already sent on a live client are skipped, so unchanged calls
                // do not resend presence.
                if(stopped||
                   (client!=null&&
                    lastName==characterName&&
                    lastClass==characterClass&&
                    lastLevel==level))
                    return;

                try
                {
                    // Keep one Discord RPC connection alive and refresh only presence data.
                    if(client==null)
                    {
                        // Created at most once per session, initialised right after creation and
                        // reused by later updates.
                        client=new DiscordRpcClient(applicationId,pipe,null,true,transport);
                        client.Initialize();
                    }

                    // The timestamp is the session start, so Discord shows time since launch
                    // rather than since the last update.
                    client.SetPresence(new RichPresence
                    {
                        Details=characterName,
                        Timestamps=new Timestamps(sessionStartedAtUtc),
                        State=characterClass+" · Nivel "+level,
                        Buttons=new[]{new DiscordRPC.Button
                        {
                            Label="Join Discord",
                            Url=DiscordPresence.DiscordInviteUrl
                        }},
                        Assets=new Assets
                        {
                            LargeImageKey=imageKey,
                            LargeImageText="Mir3 Online"
                        }
                    });

                    // The values are recorded only after SetPresence returns, so a failed send is
                    // retried on the next call.
                    lastName=characterName;
                    lastClass=characterClass;
                    lastLevel=level;
                }
                catch
                {
                    // Resetting the cache makes the next identical call retry instead of being
                    // skipped; the client itself is kept.
                    lastName=null;
                    lastClass=null;
                    lastLevel=0;
                }
            }
        }

        public void Clear()
        {
            lock(gate)
            {
                // With the cache cleared, the same character is published again on the next update
                // after a Clear.
                lastName=null;
                lastClass=null;
                lastLevel=0;

                // Errors from the RPC client are swallowed, so clearing presence does not throw to
                // the caller.
                try{client?.ClearPresence();}
                catch{}
            }
        }

        public void Dispose()
        {
            DiscordRpcClient oldClient;
            lock(gate)
            {
                if(stopped)return;
                stopped=true;
                // The client is detached under the lock but disposed outside it, so other callers
                // are not held up during disposal. The stopped flag makes a second Dispose a
                // no-op.
                oldClient=client;
                client=null;
                lastName=null;
                lastClass=null;
                lastLevel=0;
            }
            try{oldClient?.Dispose();}catch{}
        }
    }
}
