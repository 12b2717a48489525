/*
 * Immutable outcome of one translation attempt: both texts, both languages, route, detection
 * confidence, elapsed time, change in working set and any error.
 */
using System;

namespace Client.Translation
{
    public sealed record TranslationResult(
        string OriginalText,
        string TranslatedText,
        string SourceLanguage,
        string TargetLanguage,
        bool WasTranslated,
        string Route,
        double DetectionConfidence,
        TimeSpan Elapsed,
        long WorkingSetDeltaBytes,
        string Error)
    {
        /// <summary>
        /// Builds an untranslated result: the text is unchanged, the route is "ORIGINAL", the
        /// memory delta is zero, and the reason goes in Error.
        /// </summary>
        public static TranslationResult Original(string text, string targetLanguage, string sourceLanguage,
            double confidence, TimeSpan elapsed, string reason) =>
            new(text, text, sourceLanguage, targetLanguage, false, "ORIGINAL", confidence, elapsed, 0L, reason);
    }
}
