/*
 * Finds the settings classes by reflection and loads or saves each one as an INI file. Load and
 * Save pick the marked classes, Entries lists each marked static property with its section and
 * key, and Read and Write turn text into the property's type and back using invariant culture.
 * Loading parses the whole file into a map keyed by section and key, then sets only the properties
 * whose keys it found. Saving edits the file's lines in place, so unrelated lines and comments
 * survive. The only shared state is the static properties themselves and the files.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Library
{
    /// <summary>
    /// Names the settings file of a static Config class, relative to the program's folder. Several
    /// programs may name the same file; each keeps only its own entries in it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ConfigPathAttribute : Attribute
    {
        public string Path { get; }

        public ConfigPathAttribute(string path)
        {
            Path = path;
        }
    }

    /// <summary>
    /// Marks a public static property as a settings entry: [Section] Key=Value. Key defaults to the
    /// property name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ConfigSectionAttribute : Attribute
    {
        public string Section { get; }
        public string? Key { get; set; }

        public ConfigSectionAttribute(string section)
        {
            Section = section;
        }
    }

    /// <summary>
    /// Reads and writes the [ConfigPath] classes of the running program as plain INI files
    /// (invariant culture). Load keeps the defaults of entries the file lacks; Save rewrites only
    /// the class's own entries and keeps every other line of the file.
    /// </summary>
    public static class ConfigReader
    {
        /// <summary>
        /// NoInlining makes GetCallingAssembly report the assembly whose code called Load, not the
        /// caller of that code.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Load()
        {
            foreach (Type type in ConfigTypes(Assembly.GetCallingAssembly()))
                Load(type);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Save()
        {
            foreach (Type type in ConfigTypes(Assembly.GetCallingAssembly()))
                Save(type);
        }

        private static IEnumerable<Type> ConfigTypes(Assembly calling)
        {
            // The entry assembly holds the program's Config; when there is none with one (a test
            // host), the assembly that called Load/Save does.
            Type[] types = FindConfigTypes(Assembly.GetEntryAssembly());
            return types.Length > 0 ? types : FindConfigTypes(calling);
        }

        private static Type[] FindConfigTypes(Assembly? assembly)
        {
            if (assembly == null) return Array.Empty<Type>();

            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // GetTypes throws if some types fail to load, but the exception's Types array
                // still holds the loaded ones, with nulls for the failures, so the rest are still
                // searched.
                types = ex.Types.Where(type => type != null).ToArray()!;
            }

            return types.Where(type => type.GetCustomAttribute<ConfigPathAttribute>() != null).ToArray();
        }

        /// <summary>
        /// The ConfigPath lookup cannot be null here, because these private methods only receive
        /// types that FindConfigTypes selected.
        /// </summary>
        private static string FilePath(Type type) =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, type.GetCustomAttribute<ConfigPathAttribute>()!.Path);

        /// <summary>
        /// For example, [ConfigSection("Network")] on a property named Port gives the entry Port
        /// under [Network].
        /// </summary>
        private static IEnumerable<(PropertyInfo Property, string Section, string Key)> Entries(Type type)
        {
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Static))
            {
                ConfigSectionAttribute? attribute = property.GetCustomAttribute<ConfigSectionAttribute>();
                if (attribute != null)
                    yield return (property, attribute.Section, attribute.Key ?? property.Name);
            }
        }

        private static void Load(Type type)
        {
            string path = FilePath(type);
            // With no file, every property keeps its current value.
            if (!File.Exists(path)) return;

            // Lookups ignore case, so "PORT=1" under [network] still matches Port in [Network].
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                // A header such as "[Network]" sets the section for the lines after it, and lines
                // before any header fall into the empty section. Lines starting with ';' or '#'
                // are skipped, as is any line whose '=' is missing or comes first. "Port = 7000"
                // is stored under the key "Network\nPort" with the value "7000". A repeated key
                // keeps its last value.
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Length > 0 && line[0] != ';' && line[0] != '#' && line.IndexOf('=') > 0)
                    values[section + "\n" + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }

            foreach ((PropertyInfo property, string entrySection, string key) in Entries(type))
            {
                if (!values.TryGetValue(entrySection + "\n" + key, out string? text)) continue;

                try
                {
                    // The caught exceptions cover bad numbers, out-of-range values, unknown enum
                    // names and a Size or Point with fewer than two parts. Any other exception
                    // propagates.
                    property.SetValue(null, Read(text, property.PropertyType));
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is ArgumentException || ex is IndexOutOfRangeException)
                {
                    // An unreadable value keeps the default.
                }
            }
        }

        private static void Save(Type type)
        {
            string path = FilePath(type);
            // Starting from the existing lines keeps comments and the entries other programs keep
            // in the same file.
            List<string> lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();

            foreach ((PropertyInfo property, string section, string key) in Entries(type))
            {
                string entry = key + "=" + Write(property.GetValue(null));
                int header = lines.FindIndex(line => string.Equals(line.Trim(), "[" + section + "]", StringComparison.OrdinalIgnoreCase));
                if (header < 0)
                {
                    // A missing section is appended after one blank separator line, unless the
                    // file already ends blank.
                    if (lines.Count > 0 && lines[lines.Count - 1].Trim().Length > 0) lines.Add(string.Empty);
                    lines.Add("[" + section + "]");
                    lines.Add(entry);
                    continue;
                }

                // last follows the section's last non-blank line. A new key for [Network] holding
                // "Host=a", a blank line and then "[Other]" therefore lands just after Host, ahead
                // of the blank line.
                int last = header, index = header + 1;
                for (; index < lines.Count && !lines[index].Trim().StartsWith("["); index++)
                {
                    string line = lines[index].Trim();
                    if (line.IndexOf('=') > 0 && string.Equals(line.Substring(0, line.IndexOf('=')).Trim(), key, StringComparison.OrdinalIgnoreCase))
                        break;
                    if (line.Length > 0) last = index;
                }

                // If the loop stopped on a matching key rather than on a header or the end of the
                // file, that line is overwritten: "port=1" becomes "Port=7000".
                if (index < lines.Count && !lines[index].Trim().StartsWith("["))
                    lines[index] = entry;
                else
                    lines.Insert(last + 1, entry);
            }

            string? folder = Path.GetDirectoryName(path);
            // Creates the folder of a path such as "Config/Client.ini" before writing.
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// Enum names match without regard to case. Color is a signed ARGB integer, so -16777216 is
        /// opaque black. Size and Point are "x,y": "800, 600" gives 800 and 600, and any further
        /// parts are ignored.
        /// </summary>
        private static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (type == typeof(TimeSpan)) return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(Color)) return Color.FromArgb(int.Parse(text, CultureInfo.InvariantCulture));
            if (type == typeof(Size) || type == typeof(Point))
            {
                string[] parts = text.Split(',');
                int x = int.Parse(parts[0].Trim(), CultureInfo.InvariantCulture), y = int.Parse(parts[1].Trim(), CultureInfo.InvariantCulture);
                return type == typeof(Size) ? new Size(x, y) : new Point(x, y);
            }

            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// This mirrors Read. The "o" and "c" formats and "R" for floats read back to equal values.
        /// A null becomes an empty line value.
        /// </summary>
        private static string Write(object? value) => value switch
        {
            null => string.Empty,
            DateTime date => date.ToString("o", CultureInfo.InvariantCulture),
            TimeSpan span => span.ToString("c", CultureInfo.InvariantCulture),
            Size size => size.Width.ToString(CultureInfo.InvariantCulture) + "," + size.Height.ToString(CultureInfo.InvariantCulture),
            Point point => point.X.ToString(CultureInfo.InvariantCulture) + "," + point.Y.ToString(CultureInfo.InvariantCulture),
            Color colour => colour.ToArgb().ToString(CultureInfo.InvariantCulture),
            float single => single.ToString("R", CultureInfo.InvariantCulture),
            double number => number.ToString("R", CultureInfo.InvariantCulture),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? string.Empty,
        };
    }
}
