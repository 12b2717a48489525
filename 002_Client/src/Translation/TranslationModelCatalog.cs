// Stand-in: the chat translation models this catalogue loads do not exist here. Each model folder
// under Data/Translation/Chat is named "<source>-<target>" (e.g. "es-en") and holds a plain phrase
// table, phrases.tsv: one "phrase<TAB>translation" per line ('#' starts a comment line). PhraseTable
// translates the longest known phrase first, then word by word, and keeps what it does not know.
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;

namespace Client.Translation
{
    public sealed class TranslationModelCatalog
    {
        public const string TableFileName = "phrases.tsv";
        private readonly string root;
        private readonly ConcurrentDictionary<string, PhraseTable> loaded = new(StringComparer.OrdinalIgnoreCase);

        public TranslationModelCatalog(string root)
        {
            this.root = root;
        }

        public IEnumerable<string> GetAvailableTargetLanguages()
        {
            return GetModelFolders().Select(model => model.Target).Distinct().ToList();
        }

        /// <summary>
        /// Every model that translates into the target language, each loaded once and kept.
        /// </summary>
        internal IReadOnlyList<PhraseTable> GetModels(string targetLanguage)
        {
            return GetModelFolders()
                .Where(model => model.Target == targetLanguage)
                .Select(model => loaded.GetOrAdd(model.Folder, folder => PhraseTable.Load(model.Source, model.Target, Path.Combine(folder, TableFileName))))
                .ToList();
        }

        private IEnumerable<(string Source, string Target, string Folder)> GetModelFolders()
        {
            if (!Directory.Exists(root))
                yield break;

            foreach (string folder in Directory.GetDirectories(root))
            {
                string[] pair = Path.GetFileName(folder).ToLowerInvariant().Split('-');
                if (pair.Length == 2 && pair[0].Length > 0 && pair[1].Length > 0 && pair[0] != pair[1] &&
                    File.Exists(Path.Combine(folder, TableFileName)))
                    yield return (pair[0], pair[1], folder);
            }
        }
    }

    internal sealed class PhraseTable
    {
        // A token is a run of letters, digits, '_' or '\'', or any other single non-space character.
        private static readonly Regex TokenPattern = new(@"[\p{L}\p{N}_']+|\S", RegexOptions.Compiled);
        // Placeholders a caller puts in the text (e.g. "__ITEM_0__") are neither words nor phrases.
        private static readonly Regex PlaceholderPattern = new(@"^__\w+__$", RegexOptions.Compiled);
        private readonly Dictionary<string, string> phrases = new(StringComparer.Ordinal);
        private readonly HashSet<string> vocabulary = new(StringComparer.Ordinal);
        private int longestPhrase;

        public string Source { get; }
        public string Target { get; }
        public string Route => Source + "-" + Target;

        private PhraseTable(string source, string target)
        {
            Source = source;
            Target = target;
        }

        public static PhraseTable Load(string source, string target, string path)
        {
            PhraseTable table = new(source, target);
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                int tab = line.IndexOf('\t');
                if (tab <= 0 || line.StartsWith("#", StringComparison.Ordinal))
                    continue;

                List<string> tokens = Tokenize(line.Substring(0, tab)).Select(match => match.Value.ToLowerInvariant()).ToList();
                if (tokens.Count == 0)
                    continue;
                table.phrases[string.Join(" ", tokens)] = line.Substring(tab + 1).Trim();
                table.longestPhrase = Math.Max(table.longestPhrase, tokens.Count);
                table.vocabulary.UnionWith(tokens.Where(IsWord));
            }
            return table;
        }

        /// <summary>
        /// The lower-cased words of a text, for language detection.
        /// </summary>
        public static List<string> Words(string text)
        {
            return Tokenize(text).Select(match => match.Value.ToLowerInvariant()).Where(IsWord).ToList();
        }

        public int CountKnownWords(IEnumerable<string> words) => words.Count(vocabulary.Contains);

        public string Translate(string text)
        {
            List<Match> tokens = Tokenize(text);
            StringBuilder output = new();
            int copied = 0;
            for (int i = 0; i < tokens.Count;)
            {
                string translation = null;
                int length = Math.Min(longestPhrase, tokens.Count - i);
                // Longest phrase first; a single unknown token is kept as it is.
                for (; length > 0; length--)
                {
                    string key = string.Join(" ", tokens.Skip(i).Take(length).Select(match => match.Value.ToLowerInvariant()));
                    if (phrases.TryGetValue(key, out translation))
                        break;
                }
                if (length == 0)
                {
                    i++;
                    continue;
                }

                Match first = tokens[i], last = tokens[i + length - 1];
                output.Append(text, copied, first.Index - copied);
                // "Hola" gives "Hello", "hola" gives "hello".
                if (translation.Length > 0 && char.IsUpper(first.Value[0]))
                    translation = char.ToUpperInvariant(translation[0]) + translation.Substring(1);
                output.Append(translation);
                copied = last.Index + last.Length;
                // A phrase translated to nothing (e.g. "¿") takes the space after it with it.
                if (translation.Length == 0)
                    while (copied < text.Length && char.IsWhiteSpace(text[copied])) copied++;
                i += length;
            }
            output.Append(text, copied, text.Length - copied);
            return output.ToString();
        }

        private static List<Match> Tokenize(string text) => TokenPattern.Matches(text).Cast<Match>().ToList();

        private static bool IsWord(string token) => token.Any(char.IsLetter) && !PlaceholderPattern.IsMatch(token);
    }
}
