/*
 * Sends incoming chat lines either straight to the game scene or through a background translation
 * worker, and then shows translated lines in the order they arrived. ReceiveChat splits a message
 * into a speaker prefix and a body, swaps linked-item tags for numbered placeholders, gives the
 * message a sequence number and queues it on the worker. The worker callback, Complete, puts the
 * placeholders back and pushes the finished line onto a concurrent queue. ProcessPendingResults
 * moves finished lines into a sorted buffer and shows a line only once the next expected sequence
 * number has arrived. The catalog and worker are created on first use under one lock, and Dispose
 * stops new work and drops any buffered results.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Client.Envir;
using Client.Scenes;
using Library;

namespace Client.Translation
{
    public static class ChatTranslationManager
    {
        /// <summary>
        /// Sentinel code for "no translation": NormalizeTarget maps a blank setting to it, and
        /// GetAvailableLanguages always lists it first.
        /// </summary>
        public const string OffLanguage = "off";
        private static readonly string ModelRoot = Path.Combine(AppContext.BaseDirectory, "Data", "Translation", "Chat");
        private static readonly object SyncRoot = new();
        private static TranslationModelCatalog? _catalog;
        private static ChatTranslationWorker? _worker;
        /// <summary>
        /// Filled by Complete, which may run on the worker's thread, so this queue must be
        /// concurrent.
        /// </summary>
        private static readonly ConcurrentQueue<CompletedChat> Completed = new();
        /// <summary>
        /// Keyed by sequence number, so results that finish out of order wait here until the
        /// sequences before them arrive.
        /// </summary>
        private static readonly SortedDictionary<long, CompletedChat> Ordered = new();
        /// <summary>
        /// Incremented atomically before use, so the first number issued is 1, which matches the
        /// starting value of _nextDisplaySequence.
        /// </summary>
        private static long _lastIssuedSequence;
        private static long _nextDisplaySequence = 1;
        private static bool _disposed;
        /// <summary>
        /// Matches a bracketed run with no brackets or newlines, then a colon and digits, such as
        /// "[Sword:12]".
        /// </summary>
        private static readonly Regex LinkedItemPattern = new(@"\[[^\[\]\r\n]+:\d+\]", RegexOptions.Compiled);
        /// <summary>
        /// Only codes listed here are offered, even if the catalog reports other target languages.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> LanguageNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["en"] = "English", ["es"] = "Spanish", ["fr"] = "French", ["de"] = "German",
            ["it"] = "Italian", ["pt"] = "Portuguese", ["zh"] = "Chinese", ["ko"] = "Korean",
            ["ar"] = "Arabic", ["nl"] = "Dutch", ["ro"] = "Romanian", ["sv"] = "Swedish"
        };

        private sealed record ProtectedToken(string Placeholder, string Original);
        private sealed record ProtectedBody(string Text, IReadOnlyList<ProtectedToken> Tokens)
        {
            /// <summary>
            /// Succeeds only when each placeholder appears exactly once in the translation. A
            /// missing or repeated placeholder fails, and the caller then shows the original text.
            /// </summary>
            public bool TryRestore(string translated, out string restored)
            {
                restored = translated;
                foreach (ProtectedToken token in Tokens)
                {
                    int first = restored.IndexOf(token.Placeholder, StringComparison.Ordinal);
                    // The second search starts just past the first match, so any hit means the
                    // placeholder occurs twice.
                    if (first < 0 || restored.IndexOf(token.Placeholder, first + token.Placeholder.Length, StringComparison.Ordinal) >= 0)
                    {
                        restored = null!;
                        return false;
                    }
                    restored = restored.Replace(token.Placeholder, token.Original, StringComparison.Ordinal);
                }
                return true;
            }
        }

        private sealed record PendingChat(string OriginalText, string Prefix, ProtectedBody ProtectedBody,
            string TargetLanguage, MessageType Type, List<ClientUserItem>? LinkedItems);

        private sealed record CompletedChat(long Sequence, string Text, MessageType Type,
            List<ClientUserItem>? LinkedItems);

        public static IReadOnlyList<ChatTranslationLanguageOption> GetAvailableLanguages()
        {
            // If the catalog throws, the exception is swallowed and only "Off" is returned.
            // ReceiveChat then treats every language as unavailable.
            List<ChatTranslationLanguageOption> options = new() { new(OffLanguage, "Off") };
            try
            {
                foreach (string code in GetCatalog().GetAvailableTargetLanguages())
                {
                    if (LanguageNames.TryGetValue(code, out string? label))
                        options.Add(new(code, label));
                }
            }
            catch { }
            return options;
        }

        public static ChatTranslationLanguageOption GetConfiguredLanguageOption()
        {
            string configured = NormalizeTarget(Config.ChatTranslationLanguage);
            // An unknown or unsupported configured code falls back to the Off option.
            return GetAvailableLanguages().FirstOrDefault(option => option.Code == configured)
                ?? new(OffLanguage, "Off");
        }

        public static void ReceiveChat(string originalText, MessageType type, List<ClientUserItem>? linkedItems)
        {
            // With no game scene, the message is dropped entirely.
            if (GameScene.Game == null)
                return;

            string targetLanguage = NormalizeTarget(Config.ChatTranslationLanguage);
            // These lines pass through untranslated and unnumbered, so they are shown at once and
            // can appear ahead of translations that are still pending.
            if (targetLanguage == OffLanguage || !IsSafePlayerChannel(type) ||
                !TrySplitMessage(originalText, type, out string prefix, out string body))
            {
                GameScene.Game.ReceiveChat(originalText, type, linkedItems);
                return;
            }

            // The catalog is queried on every message, so a language that disappears from it stops
            // being translated.
            if (!GetAvailableLanguages().Any(option => option.Code == targetLanguage))
            {
                GameScene.Game.ReceiveChat(originalText, type, linkedItems);
                return;
            }

            ProtectedBody protectedBody = ProtectLinkedItems(body);
            // A number is issued only after every passthrough check, so each number is meant to
            // reach Complete exactly once.
            long sequence = Interlocked.Increment(ref _lastIssuedSequence);
            PendingChat pending = new(originalText, prefix, protectedBody, targetLanguage, type, linkedItems);
            ChatTranslationWorker? worker = GetWorker();
            // When there is no worker or the enqueue is refused, Complete runs right away with an
            // untranslated result. This fills the sequence slot, which keeps later lines from
            // stalling.
            if (worker == null || !worker.TryEnqueue(new(sequence, protectedBody.Text, targetLanguage,
                (completedSequence, result) => Complete(completedSequence, pending, result))))
            {
                Complete(sequence, pending, TranslationResult.Original(
                    protectedBody.Text, targetLanguage, null, 0, TimeSpan.Zero, "Worker unavailable."));
            }
        }

        public static void ProcessPendingResults()
        {
            while (Completed.TryDequeue(out CompletedChat? completed))
                Ordered[completed.Sequence] = completed;

            // Example: Ordered holds 3 and 4 and the next expected number is 2, so nothing is
            // shown. When 2 arrives, 2, 3 and 4 are shown and the next expected number becomes 5.
            while (Ordered.TryGetValue(_nextDisplaySequence, out CompletedChat? completed))
            {
                Ordered.Remove(_nextDisplaySequence++);
                GameScene.Game?.ReceiveChat(completed.Text, completed.Type, completed.LinkedItems);
            }
        }

        private static void Complete(long sequence, PendingChat pending, TranslationResult result)
        {
            string displayed = pending.OriginalText;
            // A failed translation or a failed placeholder restore shows the full original text,
            // prefix included.
            if (result.WasTranslated && pending.ProtectedBody.TryRestore(result.TranslatedText, out string restored))
                displayed = ComposeDisplayText(pending.OriginalText, pending.Prefix, restored, true);
            Completed.Enqueue(new(sequence, displayed, pending.Type, pending.LinkedItems));
        }

        internal static string ComposeDisplayText(string originalText, string prefix, string translatedBody, bool wasTranslated)
        {
            // Translated lines get a "[T] " marker before the original prefix. With the flag
            // false, the prefix and body are ignored.
            return wasTranslated ? "[T] " + prefix + translatedBody : originalText;
        }

        private static bool IsSafePlayerChannel(MessageType type)
        {
            // Each channel listed here has a matching split rule in TrySplitMessage.
            return type is MessageType.Normal or MessageType.Shout or MessageType.System or
                MessageType.GameMaster or MessageType.Group or MessageType.WhisperIn or
                MessageType.WhisperOut or MessageType.Guild or MessageType.Hint;
        }

        /// <summary>
        /// The prefix keeps its separator. Example: Normal "Bob: hi" finds ": " at 3 with length 2,
        /// giving prefix "Bob: " and body "hi".
        /// </summary>
        internal static bool TrySplitMessage(string text, MessageType type, out string prefix, out string body)
        {
            prefix = null!;
            body = null!;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            int index, length;
            switch (type)
            {
                case MessageType.GameMaster:
                    if (!text.StartsWith("/", StringComparison.Ordinal)) return false;
                    // Game master lines must start with "/" and are split at the first space, so
                    // the command word becomes the prefix.
                    index = text.IndexOf(' '); length = 1; break;
                case MessageType.WhisperIn:
                case MessageType.WhisperOut:
                    index = text.IndexOf("=> ", StringComparison.Ordinal); length = 3; break;
                case MessageType.Shout:
                    if (!text.StartsWith("(!)", StringComparison.Ordinal)) return false;
                    index = text.IndexOf(": ", StringComparison.Ordinal); length = 2; break;
                case MessageType.Group:
                    if (!text.StartsWith("(!@)", StringComparison.Ordinal)) return false;
                    index = text.IndexOf(": ", StringComparison.Ordinal); length = 2; break;
                case MessageType.Guild:
                    if (!text.StartsWith("(#)", StringComparison.Ordinal)) return false;
                    index = text.IndexOf(": ", StringComparison.Ordinal); length = 2; break;
                case MessageType.Normal:
                case MessageType.System:
                case MessageType.Hint:
                    index = text.IndexOf(": ", StringComparison.Ordinal); length = 2; break;
                default:
                    return false;
            }

            // An index of 0 means an empty speaker, and a separator at the very end leaves no
            // body; both cases are rejected.
            if (index <= 0 || index + length >= text.Length)
                return false;
            prefix = text.Substring(0, index + length);
            body = text.Substring(index + length);
            return !string.IsNullOrWhiteSpace(body);
        }

        private static ProtectedBody ProtectLinkedItems(string body)
        {
            List<ProtectedToken> tokens = new();
            string text = LinkedItemPattern.Replace(body, match =>
            {
                // Placeholders are numbered in match order. For example, "[A:1] and [B:2]" becomes
                // "__ITEM_0__ and __ITEM_1__".
                string placeholder = $"__ITEM_{tokens.Count}__";
                tokens.Add(new(placeholder, match.Value));
                return placeholder;
            });
            return new(text, tokens);
        }

        private static string NormalizeTarget(string targetLanguage)
        {
            return string.IsNullOrWhiteSpace(targetLanguage) ? OffLanguage : targetLanguage.Trim().ToLowerInvariant();
        }

        #region Translation worker

        private static TranslationModelCatalog GetCatalog()
        {
            lock (SyncRoot) return _catalog ??= new TranslationModelCatalog(ModelRoot);
        }

        private static ChatTranslationWorker? GetWorker()
        {
            lock (SyncRoot)
            {
                if (_disposed) return null;
                // If construction throws, null is returned and _worker stays unset, so the next
                // call tries to build the worker again.
                try { return _worker ??= new ChatTranslationWorker(GetCatalog()); }
                catch { return null; }
            }
        }

        public static void Dispose()
        {
            ChatTranslationWorker? worker;
            lock (SyncRoot)
            {
                if (_disposed) return;
                // Once this flag is set under the lock, GetWorker returns null, so later messages
                // go through the immediate-completion path.
                _disposed = true;
                worker = _worker;
                _worker = null;
            }
            // The worker is disposed outside the lock, so GetWorker callers are not blocked while
            // it shuts down.
            worker?.Dispose();
            Ordered.Clear();
            while (Completed.TryDequeue(out _)) { }
        }

        #endregion
    }
}
