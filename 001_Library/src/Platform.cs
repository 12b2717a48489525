using System.Collections;
using System.Text.RegularExpressions;

namespace System
{
    /// <summary>
    /// The .NET 5+ members the project calls, written for net48 as C# 14 extension members so the calling lines stay as they are.
    /// </summary>
    public static class PlatformExtensions
    {
        extension(Math)
        {
            public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
            public static long Clamp(long value, long min, long max) => value < min ? min : value > max ? max : value;
            public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
            public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
            public static decimal Clamp(decimal value, decimal min, decimal max) => value < min ? min : value > max ? max : value;
        }

        extension(double)
        {
            public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        }

        extension(Enum)
        {
            public static bool IsDefined<T>(T value) where T : struct, Enum => Enum.IsDefined(typeof(T), value);
            public static T[] GetValues<T>() where T : struct, Enum => (T[])Enum.GetValues(typeof(T));
        }

        extension(ArgumentNullException)
        {
            public static void ThrowIfNull(object? argument, string? paramName = null)
            {
                if (argument == null) throw new ArgumentNullException(paramName);
            }
        }

        extension(ObjectDisposedException)
        {
            public static void ThrowIf(bool condition, object instance)
            {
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
                return result.Append(text, start, text.Length - start).ToString();
            }
        }

        extension<TKey, TValue>(IDictionary<TKey, TValue> dictionary)
        {
            public bool TryAdd(TKey key, TValue value)
            {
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
        public static float Sqrt(float x) => (float)Math.Sqrt(x);
        public static float Sin(float x) => (float)Math.Sin(x);
        public static float Cos(float x) => (float)Math.Cos(x);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Pow(float x, float y) => (float)Math.Pow(x, y);
        public static float Floor(float x) => (float)Math.Floor(x);
        public static float Round(float x) => (float)Math.Round(x);
        public static float Min(float x, float y) => Math.Min(x, y);
        public static float Max(float x, float y) => Math.Max(x, y);
    }
}
