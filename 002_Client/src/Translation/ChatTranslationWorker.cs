using System.Collections.Concurrent;
using System.Diagnostics;

namespace Client.Translation
{
    /// <summary>
    /// Translates chat lines one after another on its own thread. Each job's callback runs on that
    /// thread with the job's sequence number and its result.
    /// </summary>
    public sealed class ChatTranslationWorker : IDisposable
    {
        public sealed record Job(long Sequence, string Text, string TargetLanguage, Action<long, TranslationResult> Callback);

        private const int QueueCapacity = 256;
        /// <summary>Share of a line's words a source table must know for the line to count as that language.</summary>
        private const double MinimumCoverage = 0.5;
        private readonly TranslationModelCatalog catalog;
        private readonly BlockingCollection<Job> queue = new(QueueCapacity);
        private readonly Thread thread;

        public ChatTranslationWorker(TranslationModelCatalog catalog)
        {
            this.catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
            thread = new Thread(Run) { IsBackground = true, Name = "Chat translation" };
            thread.Start();
        }

        /// <summary>
        /// Queues a job. False when the queue is full or the worker is disposed; the callback is then never called.
        /// </summary>
        public bool TryEnqueue(Job job)
        {
            try
            {
                return queue.TryAdd(job);
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        private void Run()
        {
            foreach (Job job in queue.GetConsumingEnumerable())
            {
                TranslationResult result;
                try
                {
                    result = Translate(job);
                }
                catch (Exception ex)
                {
                    result = TranslationResult.Original(job.Text, job.TargetLanguage, null, 0, TimeSpan.Zero, ex.Message);
                }
                try
                {
                    job.Callback(job.Sequence, result);
                }
                catch { }
            }
        }

        private TranslationResult Translate(Job job)
        {
            Stopwatch watch = Stopwatch.StartNew();
            long workingSet = Environment.WorkingSet;
            IReadOnlyList<PhraseTable> models = catalog.GetModels(job.TargetLanguage);
            LanguageDetectionResult detection = DetectSource(job.Text, models, out PhraseTable model);
            if (!detection.IsReliable)
                return TranslationResult.Original(job.Text, job.TargetLanguage, detection.Language, detection.Confidence, watch.Elapsed, detection.Reason);

            string translated = model.Translate(job.Text);
            if (translated == job.Text)
                return TranslationResult.Original(job.Text, job.TargetLanguage, detection.Language, detection.Confidence, watch.Elapsed, "Nothing to translate.");

            return new(job.Text, translated, model.Source, job.TargetLanguage, true, model.Route, detection.Confidence,
                watch.Elapsed, Environment.WorkingSet - workingSet, null);
        }

        /// <summary>
        /// The source language is the one whose table knows most of the line's words.
        /// </summary>
        private static LanguageDetectionResult DetectSource(string text, IReadOnlyList<PhraseTable> models, out PhraseTable model)
        {
            List<string> words = PhraseTable.Words(text);
            var scores = models
                .Select(table => (Table: table, Coverage: words.Count == 0 ? 0 : (double)table.CountKnownWords(words) / words.Count))
                .OrderByDescending(score => score.Coverage)
                .ToList();
            model = scores.Count > 0 ? scores[0].Table : null;
            if (model == null)
                return new(null, 0, 0, false, "No model translates into this language.");

            double best = scores[0].Coverage;
            double margin = best - (scores.Count > 1 ? scores[1].Coverage : 0);
            bool reliable = best >= MinimumCoverage && margin > 0;
            string reason = $"{best:P0} of {words.Count} words known to the {model.Route} table.";
            return new(model.Source, best, margin, reliable, reason);
        }

        public void Dispose()
        {
            queue.CompleteAdding();
            thread.Join(TimeSpan.FromSeconds(2));
        }
    }
}
