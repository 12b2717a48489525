/*
 * Replaces the body artwork of one NPC appearance with images from the Castle library and gives it
 * a single six-frame standing animation. The library lookup and the size and offset check of its
 * six images run only on the first qualifying call. The result is cached in the two static fields,
 * so later calls either reuse the checked library or return at once without retrying.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Client.Envir;
using Library;
using Shared;
using Shared.Rendering;

namespace Client.Models
{
    internal static class CarniceroHDVisual
    {
        private static MirLibrary artwork;
        private static bool attempted;

        internal static void Apply(NPCObject npc)
        {
            // Only an NPC with image 11, body shape 11 and body offset 100, outside any castle and
            // with a body library already set, is changed.
            if (npc.NPCInfo == null || npc.NPCInfo.Image != 11 || npc.Castle != null ||
                npc.BodyOffSet != 100 || npc.BodyShape != 11 || npc.BodyLibrary == null) return;
            if (!attempted)
            {
                attempted = true;
                try
                {
                    CEnvir.LibraryList.TryGetValue(LibraryFile.Castle, out artwork);
                    if (artwork == null) return;
                    // Images 1100 to 1105 must each measure 100×140 with offset (-24, -52). One
                    // mismatch throws, and the catch clears the cached library, so the NPC keeps
                    // its own body.
                    for (int i = 0; i < 6; i++)
                        if (artwork.GetSize(1100 + i) != new System.Drawing.Size(100, 140) ||
                            artwork.GetOffSet(1100 + i) != new System.Drawing.Point(-24, -52))
                            throw new System.IO.InvalidDataException("Unexpected Carnicero artwork dimensions.");
                }
                catch (Exception exception) when (exception is System.IO.IOException ||
                        exception is UnauthorizedAccessException || exception is System.IO.InvalidDataException)
                { artwork = null; }
            }
            if (artwork == null) return;
            npc.BodyLibrary = artwork;
            npc.Frames = new Dictionary<MirAnimation, Frame>
            {
                [MirAnimation.Standing] = new Frame(0, 6, 0, TimeSpan.FromMilliseconds(2000D / 3D)),
            };
        }
    }
}
