/*
 * Checks the prepared text catalog's lookups and cache, the GameText helpers for multi-line and
 * master-student text, and the login frame archive's checks on a zip of JPEG frames. Catalog
 * builds a catalog from four in-memory JSON entries and a list of protected names. Archive writes
 * a temporary zip, which a test may change before it is closed.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Text;
using Client.Envir;
using Xunit;
using Zircon.Localization;

namespace Tests;

public class ClientStartTests
{
    /// <summary>
    /// The default names list protects one name; passing "[]" leaves that same text open to
    /// translation.
    /// </summary>
    private static PreparedTextCatalog Catalog(string names = "[\"Sakura\"]") => new(
        new MemoryStream(Encoding.UTF8.GetBytes("""
        [
          { "Id": "status.online", "Source": "Conectado", "English": "Online", "Spanish": "Conectado", "Chinese": "在线" },
          { "Id": "npc.name.Almacen", "Source": "", "English": "Storage", "Spanish": "Almacén", "Chinese": "" },
          { "Id": "gold", "Source": "Has ganado {0} de oro en {1}", "English": "In {1} you gained {0} gold", "Spanish": "", "Chinese": "" },
          { "Id": "hero", "Source": "Sakura", "English": "Cherry", "Spanish": "Sakura", "Chinese": "樱花" }
        ]
        """)),
        new MemoryStream(Encoding.UTF8.GetBytes(names)));

    [Fact]
    public void CatalogTranslatesExactTextIdsPatternsAndLeavesProtectedNames()
    {
        PreparedTextCatalog catalog = Catalog();
        // Text finds an entry by any of its texts, and LanguageIndex accepts both a full language
        // name and a short code.
        Assert.Equal("Online", catalog.Text("Conectado", PreparedTextCatalog.LanguageIndex("English")));
        Assert.Equal("在线", catalog.Text("Online", PreparedTextCatalog.LanguageIndex("zh")));
        // Index 1 gives the Spanish text here. Index 2's Chinese text is empty, so the fallback is
        // returned, just as for a missing id.
        Assert.Equal("Almacén", catalog.Key("npc.name.Almacen", 1, "Almacen"));
        Assert.Equal("Almacen", catalog.Key("npc.name.Almacen", 2, "Almacen"));
        Assert.Equal("fallback", catalog.Key("missing", 0, "fallback"));
        // The source pattern's {0} and {1} are captured and placed in the English order.
        Assert.Equal("In Bichon you gained 500 gold", catalog.Text("Has ganado 500 de oro en Bichon", 0));
        // A matched pattern without a translation leaves the text as it is.
        Assert.Equal("Has ganado 500 de oro en Bichon", catalog.Text("Has ganado 500 de oro en Bichon", 1));
        // A protected name stays as it is, even though the catalog has an entry for it.
        Assert.Equal("Sakura", catalog.Text("Sakura", 0));
        Assert.Equal("Cherry", Catalog("[]").Text("Sakura", 0));
    }

    [Fact]
    public void CatalogCacheIsDroppedAtItsLimit()
    {
        PreparedTextCatalog catalog = Catalog();
        // CacheLimit misses fill the cache; the next miss clears it and leaves only itself.
        for (int i = 0; i < PreparedTextCatalog.CacheLimit; i++) catalog.Text("miss " + i, 0);
        Assert.Equal(PreparedTextCatalog.CacheLimit, catalog.CachedCount);
        catalog.Text("one more miss", 0);
        Assert.Equal(1, catalog.CachedCount);
    }

    [Fact]
    public void GameTextTranslatesLinesAndMasterStudentPages()
    {
        // English is set through shared GameText state before the checks below.
        GameText.ChangeLanguage("English");
        // Lines translates each line and joins them with \n, dropping the \r.
        Assert.Equal("Online\nWarrior", GameText.Lines("Conectado\r\nGuerrero"));
        Assert.Equal("Level {0} · {1}", GameText.Lines("Nivel {0} · {1}"));
        // In the page, names inside brackets and braces are translated, but the expected text
        // keeps the second bracketed line untranslated.
        Assert.Equal("[Warrior:45]\n[Guerrero:100]\n{Warrior:Gold}\nLevel 12 · {Online:PaleGreen} · Graduated",
            GameText.MasterStudentPage("[Guerrero:45]\n[Guerrero:100]\n{Guerrero:Gold}\nNivel 12 · {Conectado:PaleGreen} · Graduado"));
    }

    /// <summary>
    /// Writes frames named frame-0000.jpg onwards, plus backdrop.jpg, each the same 4 × 2 JPEG, to
    /// a new temp file and returns its path.
    /// </summary>
    private static string Archive(int frames, Action<ZipArchive> change = null)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
        using MemoryStream jpeg = new();
        using (Bitmap bitmap = new(4, 2)) bitmap.Save(jpeg, ImageFormat.Jpeg);
        using ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Update);
        foreach (string name in Enumerable.Range(0, frames).Select(i => $"frame-{i:D4}.jpg").Append("backdrop.jpg"))
            using (Stream entry = zip.CreateEntry(name).Open()) entry.Write(jpeg.ToArray(), 0, (int)jpeg.Length);
        // Runs while the zip is still open, so any changes are saved with the archive.
        change?.Invoke(zip);
        return path;
    }

    [Fact]
    public void LoginFrameArchiveLoadsCheckedFramesOnly()
    {
        using (LoginFrameArchive archive = new(Archive(3), 3))
        {
            // A frame loads when its size matches; a size mismatch throws InvalidDataException.
            using (Bitmap frame = archive.Load("frame-0002.jpg", new Size(4, 2))) Assert.Equal(new Size(4, 2), frame.Size);
            Assert.Throws<InvalidDataException>(() => archive.Load("frame-0001.jpg", new Size(8, 8)));
            // After Dispose, Load throws ObjectDisposedException; the using block then disposes a
            // second time.
            archive.Dispose();
            Assert.Throws<ObjectDisposedException>(() => archive.Load("frame-0001.jpg", new Size(4, 2)));
        }
        // Opening is refused for too few frames, for an extra entry, and for a frame replaced by
        // an empty entry.
        Assert.Throws<InvalidDataException>(() => new LoginFrameArchive(Archive(2), 3));
        Assert.Throws<InvalidDataException>(() => new LoginFrameArchive(Archive(3, zip => zip.CreateEntry("extra.jpg")), 3));
        Assert.Throws<InvalidDataException>(() => new LoginFrameArchive(Archive(3, zip => { zip.GetEntry("frame-0001.jpg").Delete(); zip.CreateEntry("frame-0001.jpg"); }), 3));
    }
}
