/*
 * Reports whether a control's card-back image can be drawn at native size. It attaches the
 * CardDuel library lazily, then requires a non-negative index, a library size equal to the
 * control's size, and a valid texture. CardDuelLayout.NativeCardBackReady makes the final
 * decision. IO, argument and external errors while reading the library count as not ready instead
 * of being raised.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Client.Controls;
using Client.Envir;
using Library;
using Shared.Envir;
using Shared.Rendering;

namespace Client.Scenes.Views;

internal static class CardDuelCardBackArtwork
{
        public static bool IsReady(DXImageControl control)
        {
            RenderTexture texture = default;
            MirImage image = default;
            Rectangle? source = null;

            if (control.Library == null && CEnvir.LibraryList.TryGetValue(LibraryFile.CardDuel, out MirLibrary library))
                control.Library = library;

            if (control.Index < 0 || control.Library == null)
                return false;

            try
            {
                Size nativeSize = control.Library.GetSize(control.Index);
                // A size mismatch returns before any texture is requested.
                if (nativeSize != control.Size)
                    return false;

                bool textureReady = control.Library.TryGetTexture(control.Index, ImageType.Image, out image, out texture, out source) && texture.IsValid;
                return CardDuelLayout.NativeCardBackReady(control.Size, nativeSize, textureReady);
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is ExternalException)
            {
                return false;
            }
        }
}
