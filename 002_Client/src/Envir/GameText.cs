/*
 * Translates client text through a catalog loaded once from two embedded JSON resources, always
 * using the current language index. Dialog helpers keep the untranslated source on their labels
 * and re-measure when the label text changes. Controls register through Bind as weak references,
 * and ChangeLanguage refreshes them and then walks the active scene tree. LoginFrameArchive checks
 * a zip of numbered JPEG frames plus a backdrop when it opens, then decodes entries under a lock
 * until it is disposed.
 */
using Client.Controls;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Zircon.Localization;

namespace Client.Envir
{
    public static class GameText
    {
        /// <summary>
        /// Loaded in the static initializer, so a missing resource surfaces as a
        /// TypeInitializationException on first use of GameText.
        /// </summary>
        private static readonly PreparedTextCatalog Catalog = Load();
        /// <summary>
        /// Weak references let registered controls be collected; dead or disposed entries are
        /// pruned in Bind and ChangeLanguage.
        /// </summary>
        private static readonly List<WeakReference<DXControl>> Bindings = new List<WeakReference<DXControl>>();
        public static int Language { get; private set; }
        /// <summary>
        /// Incremented only when ChangeLanguage actually switches language; reselecting the current
        /// language leaves it unchanged.
        /// </summary>
        public static int Revision { get; private set; }
        public static bool Chinese => Language == 2;
        public static string BodyFont => Chinese ? "Microsoft YaHei UI" : "Georgia";

        private static PreparedTextCatalog Load()
        {
            Assembly assembly = typeof(GameText).Assembly;
            using Stream text = assembly.GetManifestResourceStream("Zircon.Localization.Texts.json") ?? throw new InvalidOperationException("Missing prepared game translations.");
            using Stream names = assembly.GetManifestResourceStream("Zircon.Localization.Names.json") ?? throw new InvalidOperationException("Missing protected names.");
            return new PreparedTextCatalog(text, names);
        }

        public static string T(string text) => Catalog.Text(text, Language);
        public static string K(string id, string fallback) => Catalog.Key(id, Language, fallback);
        public static string Page(string original, string fallback) => Catalog.Page(original, Language, fallback);
        public static string Format(string template, params object[] values) => string.Format(System.Globalization.CultureInfo.CurrentCulture, Catalog.Template(template, Language), values);
        /// <summary>
        /// The lookup key is the composite format string with its placeholders, and the arguments
        /// are reinserted afterwards: F($"Nivel {5}") looks up "Nivel {0}" and formats it with 5.
        /// </summary>
        public static string F(FormattableString text) => string.Format(System.Globalization.CultureInfo.CurrentCulture, Catalog.Template(text.Format, Language), text.GetArguments());
        /// <summary>
        /// Tries the whole text as one template first; if that returns the source unchanged, it
        /// normalises CRLF to LF and translates each line separately before joining them with "\n".
        /// Null returns null.
        /// </summary>
        public static string Lines(string source) => source is null ? null : Catalog.Template(source, Language) is var translated && translated != source ? translated : string.Join("\n", source.Replace("\r\n", "\n").Split('\n').Select(T));

        public static string MasterStudentPage(string source) => source is null ? null : string.Join("\n", source.Replace("\r\n", "\n").Split('\n').Select(line =>
        {
            Match required = Regex.Match(line, @"^\[(.*):(\d+)\]$");
            if (required.Success)
            {
                // A level of 100 or more, or digits too long to parse, leaves the line untouched:
                // "[X:12]" becomes "[T(X):12]", while "[X:150]" stays as it is.
                if (!int.TryParse(required.Groups[2].Value, out int level) || level >= 100) return line;
                return "[" + T(required.Groups[1].Value) + ":" + required.Groups[2].Value + "]";
            }
            Match gold = Regex.Match(line, @"^\{([^{}]+):Gold\}$");
            // Only the text before ":Gold" is translated; the marker itself is kept literally.
            if (gold.Success) return "{" + T(gold.Groups[1].Value) + ":Gold}";
            Match status = Regex.Match(line, @"^Nivel (\d+) · \{(Conectado|Desconectado):(PaleGreen|Silver)\}( · Graduado)?$");
            // The interpolation makes the key "Nivel {0} · {1}", with the level and the rebuilt
            // "{translated:Colour}" tag as arguments; the optional graduated suffix is translated
            // on its own.
            if (status.Success) return F($"Nivel {status.Groups[1].Value} · {"{" + T(status.Groups[2].Value) + ":" + status.Groups[3].Value + "}"}") + (status.Groups[4].Success ? " · " + T("Graduado") : "");
            return T(line);
        }));

        public static DXMessageBox MessageBox(string source, string caption, DXMessageBoxButtons buttons = DXMessageBoxButtons.OK)
            => MessageBox(() => Lines(source), caption, buttons);
        public static DXMessageBox MessageBox(Func<string> source, string caption, DXMessageBoxButtons buttons = DXMessageBoxButtons.OK)
        {
            var box = new DXMessageBox(source(), T(caption), buttons);
            // The labels keep the untranslated caption and the source delegate rather than the
            // text shown now.
            box.TitleLabel.LocalizedText = caption;
            box.Label.LanguageText = source;
            void fit()
            {
                box.Label.DrawFormat = System.Windows.Forms.TextFormatFlags.WordBreak | System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.HorizontalCenter;
                // Height comes from measuring the wrapped text at the fixed
                // DXMessageBox.TextWidth, plus 8 pixels of padding.
                box.Label.Size = new Size(DXMessageBox.TextWidth, System.Windows.Forms.TextRenderer.MeasureText(box.Label.Text, box.Label.Font, new Size(DXMessageBox.TextWidth, int.MaxValue), box.Label.DrawFormat).Height + 8);
                box.SetClientSize(box.Label.Size);
            }
            fit();
            // Running fit again on TextChanged resizes the box when the translated text changes
            // length.
            box.Label.TextChanged += delegate { fit(); };
            return box;
        }

        public static DXInputWindow InputWindow(string source, string caption)
        {
            var input = new DXInputWindow(T(source), T(caption));
            input.Label.LocalizedText = source;
            input.TitleLabel.LocalizedText = caption;
            void fit()
            {
                input.Label.DrawFormat = System.Windows.Forms.TextFormatFlags.WordBreak | System.Windows.Forms.TextFormatFlags.NoPrefix | System.Windows.Forms.TextFormatFlags.HorizontalCenter;
                // Same measuring as the message box, but at a fixed width of 300 with 4 pixels of
                // padding. The client height adds 30 for the value box.
                input.Label.Size = new Size(300, System.Windows.Forms.TextRenderer.MeasureText(input.Label.Text, input.Label.Font, new Size(300, int.MaxValue), input.Label.DrawFormat).Height + 4);
                input.SetClientSize(new Size(300, input.Label.Size.Height + 30));
                input.Label.Location = input.ClientArea.Location;
                input.ValueTextBox.Location = new Point(input.ClientArea.Left + 50, input.ClientArea.Top + input.Label.Size.Height + 10);
                // The buttons sit either side of the centre: at width 340, Confirm starts at x 80
                // and Cancel at x 180, both 43 pixels above the bottom edge.
                input.ConfirmButton.Location = new Point(input.Size.Width / 2 - 90, input.Size.Height - 43);
                input.CancelButton.Location = new Point(input.Size.Width / 2 + 10, input.Size.Height - 43);
            }
            fit();
            input.Label.TextChanged += delegate { fit(); };
            return input;
        }

        /// <summary>
        /// The key uses the trimmed text, but the fallback keeps the untrimmed original; null or
        /// whitespace comes back unchanged.
        /// </summary>
        public static string QuestTarget(string original) => string.IsNullOrWhiteSpace(original) ? original : K("quest.target." + original.Trim(), original);
        public static string QuestTitle(string original) => original is null ? string.Empty : K("quest.title." + original, original);
        /// <summary>
        /// "Almacén" is keyed without its accent; every other name is used verbatim.
        /// </summary>
        public static string NPCName(string original) => string.IsNullOrEmpty(original) ? string.Empty : K("npc.name." + (original == "Almacén" ? "Almacen" : original), original);

        internal static void Bind(DXControl control)
        {
            // Pruning runs only once the list exceeds 4096 entries. Duplicate registrations are
            // not filtered.
            if (Bindings.Count > 4096)
            {
                Bindings.RemoveAll(w => !w.TryGetTarget(out DXControl c) || c.IsDisposed);
            }
            Bindings.Add(new WeakReference<DXControl>(control));
        }

        public static void ChangeLanguage(string selected)
        {
            int requested = PreparedTextCatalog.LanguageIndex(selected);
            if (requested == Language) return;
            Language = requested;
            Revision++;
            if (Bindings.Count > 0)
            {
                // Iterating backwards keeps RemoveAt from shifting entries that are still to be
                // visited.
                for (int i = Bindings.Count - 1; i >= 0; i--)
                {
                    if (!Bindings[i].TryGetTarget(out DXControl control) || control.IsDisposed) { Bindings.RemoveAt(i); continue; }
                    control.RefreshLocalizedText();
                }
                // The count is checked before pruning, so the tree is refreshed even if every
                // binding turned out to be dead.
                RefreshTree(DXControl.ActiveScene);
            }
        }

        private static void RefreshTree(DXControl control)
        {
            if (control is null || control.IsDisposed) return;
            // Children are refreshed before their parent. ToArray snapshots the collection so a
            // handler that changes Controls does not break the enumeration.
            foreach (DXControl child in control.Controls.ToArray()) RefreshTree(child);
            control.OnLanguageChanged();
        }
    }

    internal sealed class LoginFrameArchive : IDisposable
    {
        private readonly ZipArchive archive;
        private bool disposed;
        private readonly object gate = new object();

        internal LoginFrameArchive(string path, int count)
        {
            archive = ZipFile.OpenRead(path);
            try
            {
                // Exactly count + 1 entries are required: count 3 means frame-0000.jpg to
                // frame-0002.jpg plus backdrop.jpg.
                if (archive.Entries.Count != count + 1)
                    throw new InvalidDataException("Incomplete login archive.");
                for (int i = 0; i < count; i++) CheckEntry($"frame-{i:D4}.jpg");
                CheckEntry("backdrop.jpg");
            }
            catch
            {
                // Disposing before rethrowing releases the zip file when validation fails.
                archive.Dispose();
                throw;
            }
        }

        private void CheckEntry(string name)
        {
            ZipArchiveEntry entry = archive.GetEntry(name);
            // The uncompressed length must be between 1 byte and 8 MiB (8,388,608 bytes).
            if (entry == null || entry.Length <= 0 || entry.Length > 8 * 1024 * 1024)
                throw new InvalidDataException("Missing or oversized login frame: " + name);
        }

        internal Bitmap Load(string name, Size expectedSize)
        {
            // The lock serialises reads of the shared ZipArchive and keeps Load from running while
            // Dispose runs.
            lock (gate)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                ZipArchiveEntry entry = archive.GetEntry(name) ?? throw new InvalidDataException("Missing login frame.");
                using Stream stream = entry.Open();
                using Image image = Image.FromStream(stream);
                if (image.Size != expectedSize) throw new InvalidDataException("Unexpected login frame dimensions.");
                // The returned Bitmap is a new image that does not depend on the stream and image
                // disposed when this block ends, and the caller owns it.
                return new Bitmap(image);
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                // A repeated Dispose returns early, so the archive is closed only once.
                if (disposed) return;
                disposed = true;
                archive.Dispose();
            }
        }
    }
}
