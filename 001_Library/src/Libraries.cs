using System.IO;

namespace Library
{
    /// <summary>Where each image library lives, relative to the client's folder: Data/&lt;name&gt;.Zl.</summary>
    public static class Libraries
    {
        public static readonly Dictionary<LibraryFile, string> LibraryList = Enum.GetValues<LibraryFile>()
            .Where(file => file != LibraryFile.None)
            .ToDictionary(file => file, file => Path.Combine("Data", file + ".Zl"));
    }
}
