/*
 * Loads the image libraries listed in Library.Libraries.LibraryList and registers the ones found
 * on disk in CEnvir.LibraryList. Most identities open their own file. Those in the bank table are
 * read from a shared file under Data and cut down to a run of images, so several identities can
 * share one file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Library;
using Shared.Rendering;

namespace Client.Envir
{
    /// <summary>Loads image libraries, cutting some out of shared monster banks.</summary>
    internal static class DataLibraryCatalog
    {
        /// <summary>
        /// Maps an identity to its shared file, first image index and image count. For example,
        /// ShujinkoMonster62_3 takes images 680 to 1019 of Mon-62.Zl. Within each file, every Start
        /// equals the previous Start plus Count, so the slices do not overlap.
        /// </summary>
        private static readonly Dictionary<LibraryFile,(string Path,int Start,int Count)> Banks = new()
        {
            [LibraryFile.ElfMonster61] = ("Mon-61.Zl",0,8009),
            [LibraryFile.ShujinkoMonster62] = ("Mon-62.Zl",0,340),
            [LibraryFile.ShujinkoMonster62_2] = ("Mon-62.Zl",340,340),
            [LibraryFile.ShujinkoMonster62_3] = ("Mon-62.Zl",680,340),
            [LibraryFile.ShujinkoMonster62_4] = ("Mon-62.Zl",1020,340),
            [LibraryFile.ShujinkoMonster62_5] = ("Mon-62.Zl",1360,340),
            [LibraryFile.ShujinkoMonster62_6] = ("Mon-62.Zl",1700,340),
            [LibraryFile.ShujinkoMonster63] = ("Mon-63.Zl",0,1000),
            [LibraryFile.ShujinkoMonster63_2] = ("Mon-63.Zl",1000,1000),
            [LibraryFile.ShujinkoMonster63_3] = ("Mon-63.Zl",2000,1000),
            [LibraryFile.ShujinkoMonster63_4] = ("Mon-63.Zl",3000,6050)
        };

        internal const int ArmeroStart=27324;
        internal const int UtileroStart=27328;
        internal const int PocionesStart=27334;
        internal const int SastreStart=27338;

        /// <summary>
        /// Returns null when the file is missing, and the caller then skips that identity. A bank
        /// file holding fewer than Start+Count images throws InvalidDataException instead, after
        /// the library is disposed.
        /// </summary>
        internal static MirLibrary Open(LibraryFile identity,string normalPath,string root)
        {
            bool external=Banks.TryGetValue(identity,out var bank);
            // Bank files are looked up under root/Data, and normalPath is ignored for them.
            string candidate=Path.Combine(root,external?Path.Combine("Data",bank.Path):normalPath);
            if(!File.Exists(candidate))return null;
            var library=new MirLibrary(candidate);
            try
            {
                if(external)
                {
                    // The whole bank file is read here so its image array can be sliced; other
                    // libraries are returned without ReadLibrary being called here.
                    library.ReadLibrary();
                    if(library.Images==null||library.Images.Length<bank.Start+bank.Count)throw new InvalidDataException("Incomplete animation library: "+bank.Path);
                    // Example: Start 1020 and Count 340 keep images 1020–1359, renumbered 0–339 in
                    // the new array.
                    library.Images=library.Images.Skip(bank.Start).Take(bank.Count).ToArray();
                }
                return library;
            }
            catch{library.Dispose();throw;}
        }

        /// <summary>
        /// An exception from Open is not caught, so it stops the loop, and libraries after a
        /// truncated bank are not loaded.
        /// </summary>
        internal static void Load()
        {
            foreach(var entry in Library.Libraries.LibraryList)
            {
                var library=Open(entry.Key,entry.Value,AppContext.BaseDirectory);
                if(library!=null)CEnvir.LibraryList[entry.Key]=library;
            }
        }
    }
}
