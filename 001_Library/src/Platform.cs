/*
 * Supplies, for .NET Framework 4.8, newer framework members that the rest of the code calls. These
 * are static helpers on Math, double, float, Enum, Environment, SHA256, two exception types and
 * RegexOptions; instance members on sequences, key/value pairs, strings, match collections, text
 * boxes and dictionaries; and the MathF and BitOperations classes. Each member computes its result
 * from the standard calls it wraps. The only shared state is the weak table behind
 * TextBox.PlaceholderText.
 */
using System.Collections;
using System.Text.RegularExpressions;

namespace System
{
    /// <summary>
    /// The .NET 5+ members the project calls, written for net48 as C# 14 extension members so the calling lines stay as they are.
    /// </summary>
    public static class PlatformExtensions
    {
        /// <summary>
        /// A ConditionalWeakTable holds each hint only as long as its text box lives, so a stored
        /// hint never keeps a box in memory.
        /// </summary>
        private static readonly Runtime.CompilerServices.ConditionalWeakTable<Windows.Forms.TextBox, string> Placeholders = new();

        extension(Math)
        {
            // The lower bound is tested first: Clamp(15, 0, 10) gives 10 and Clamp(-3, 0, 10)
            // gives 0.
            public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
            public static long Clamp(long value, long min, long max) => value < min ? min : value > max ? max : value;
            // For a NaN value both comparisons are false, so NaN comes back unchanged.
            public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
            public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
            public static decimal Clamp(decimal value, decimal min, decimal max) => value < min ? min : value > max ? max : value;
        }

        extension(double)
        {
            public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        }

        extension(float)
        {
            public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        }

        extension(Enum)
        {
            // The value is boxed and checked by the non-generic Enum.IsDefined, so a combination
            // of flags that has no named member returns false.
            public static bool IsDefined<T>(T value) where T : struct, Enum => Enum.IsDefined(typeof(T), value);
            public static T[] GetValues<T>() where T : struct, Enum => (T[])Enum.GetValues(typeof(T));
        }

        /// <summary>
        /// Divides the Stopwatch timestamp by ticks per millisecond. At a frequency of 10,000,000
        /// the divisor is 10,000, so timestamp 25,000,000 reads as 2,500 ms; only differences
        /// between readings mean anything.
        /// </summary>
        extension(Environment)
        {
            /// <summary>Milliseconds of a monotonic clock (the Stopwatch's), never wrapping.</summary>
            public static long TickCount64 => Diagnostics.Stopwatch.GetTimestamp() / (Diagnostics.Stopwatch.Frequency / 1000);
        }

        extension<T>(Collections.Generic.IEnumerable<T> source)
        {
            // Groups items into arrays of size items, with a shorter last one: seven items with
            // size 3 give three arrays of 3, 3 and 1. As an iterator, nothing runs, the size check
            // included, until enumeration starts.
            public Collections.Generic.IEnumerable<T[]> Chunk(int size)
            {
                if (size < 1) throw new ArgumentOutOfRangeException(nameof(size));
                Collections.Generic.List<T> chunk = new(size);
                foreach (T item in source)
                {
                    chunk.Add(item);
                    if (chunk.Count < size) continue;
                    // ToArray copies the buffer, so clearing and reusing the list leaves arrays
                    // already yielded intact.
                    yield return chunk.ToArray();
                    chunk.Clear();
                }
                // Yields the trailing partial group; an empty source yields no arrays at all.
                if (chunk.Count > 0) yield return chunk.ToArray();
            }

            // Pairs items by position as tuples and stops at the end of the shorter sequence.
            public Collections.Generic.IEnumerable<(T First, TSecond Second)> Zip<TSecond>(Collections.Generic.IEnumerable<TSecond> second) => Linq.Enumerable.Zip(source, second, (a, b) => (a, b));
        }

        extension<TKey, TValue>(Collections.Generic.KeyValuePair<TKey, TValue> pair)
        {
            // Lets a pair be taken apart by deconstruction, as in foreach ((key, value) in
            // dictionary).
            public void Deconstruct(out TKey key, out TValue value)
            {
                key = pair.Key;
                value = pair.Value;
            }
        }

        extension(Security.Cryptography.SHA256)
        {
            // Hashes from the stream's current position to its end, using a fresh SHA256 instance
            // that is disposed after each call.
            public static byte[] HashData(IO.Stream source)
            {
                using Security.Cryptography.SHA256 sha = Security.Cryptography.SHA256.Create();
                return sha.ComputeHash(source);
            }
        }

        extension(ArgumentNullException)
        {
            // The parameter name is not filled in automatically; a caller that omits it gets an
            // exception with no name.
            public static void ThrowIfNull(object? argument, string? paramName = null)
            {
                if (argument == null) throw new ArgumentNullException(paramName);
            }
        }

        extension(ObjectDisposedException)
        {
            public static void ThrowIf(bool condition, object instance)
            {
                // The object name is the instance's full type name, or null when instance is null.
                if (condition) throw new ObjectDisposedException(instance?.GetType().FullName);
            }
        }

        extension(RegexOptions)
        {
            /// <summary>net48 has only the backtracking engine; callers keep their match timeout.</summary>
            public static RegexOptions NonBacktracking => RegexOptions.None;
        }

        extension(string text)
        {
            // Resumes the search just past each match, so matches never overlap: replacing "aa"
            // with "b" in "aaa" gives "ba". An empty oldValue is refused because the search would
            // match at the same position forever.
            public string Replace(string oldValue, string newValue, StringComparison comparisonType)
            {
                if (string.IsNullOrEmpty(oldValue)) throw new ArgumentException("The value cannot be empty.", nameof(oldValue));
                Text.StringBuilder result = new();
                int start = 0, index;
                while ((index = text.IndexOf(oldValue, start, comparisonType)) >= 0)
                {
                    result.Append(text, start, index - start).Append(newValue);
                    start = index + oldValue.Length;
                }
                // Appends what follows the last match, or the whole text when nothing matched.
                return result.Append(text, start, text.Length - start).ToString();
            }
        }

        /// <summary>
        /// Cast&lt;Match&gt; turns the non-generic collection into a typed sequence, so Select can
        /// run over it.
        /// </summary>
        extension(MatchCollection matches)
        {
            /// <summary>net48's MatchCollection is not an IEnumerable&lt;Match&gt;.</summary>
            public Collections.Generic.IEnumerable<TResult> Select<TResult>(Func<Match, TResult> selector) => Linq.Enumerable.Select(Linq.Enumerable.Cast<Match>(matches), selector);
        }

        extension(Windows.Forms.TextBox textBox)
        {
            /// <summary>The hint for an empty box. net48's TextBox has no cue text, so it is kept for the box but not drawn.</summary>
            public string PlaceholderText
            {
                get => Placeholders.TryGetValue(textBox, out string text) ? text : string.Empty;
                set
                {
                    // ConditionalWeakTable.Add throws for a key already present, so any old entry
                    // is removed first; null is stored as the empty string.
                    Placeholders.Remove(textBox);
                    Placeholders.Add(textBox, value ?? string.Empty);
                }
            }
        }

        extension<TKey, TValue>(IDictionary<TKey, TValue> dictionary)
        {
            public bool TryAdd(TKey key, TValue value)
            {
                // When the key exists, its value is left unchanged and false is returned.
                if (dictionary.ContainsKey(key)) return false;
                dictionary.Add(key, value);
                return true;
            }
        }
    }

    /// <summary>Single-precision maths (net48 has only Math).</summary>
    public static class MathF
    {
        public const float PI = (float)Math.PI;
        /// <summary>
        /// Each function computes in double and narrows the result to float.
        /// </summary>
        public static float Sqrt(float x) => (float)Math.Sqrt(x);
        public static float Sin(float x) => (float)Math.Sin(x);
        public static float Cos(float x) => (float)Math.Cos(x);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Pow(float x, float y) => (float)Math.Pow(x, y);
        public static float Floor(float x) => (float)Math.Floor(x);
        /// <summary>
        /// Math.Round rounds halves to the even neighbour: Round(2.5f) is 2 and Round(3.5f) is 4.
        /// </summary>
        public static float Round(float x) => (float)Math.Round(x);
        public static float Min(float x, float y) => Math.Min(x, y);
        public static float Max(float x, float y) => Math.Max(x, y);
    }
}

namespace System.Numerics
{
    /// <summary>Bit counting (net48's BitOperations is internal).</summary>
    public static class BitOperations
    {
        public static int PopCount(uint value)
        {
            int count = 0;
            // value &= value - 1 clears the lowest set bit, so the loop runs once per set bit:
            // 0b1011 becomes 0b1010, then 0b1000, then 0, giving 3.
            for (; value != 0; value &= value - 1) count++;
            return count;
        }
    }
}
