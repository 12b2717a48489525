/*
 * Looks up the preview art index for a card definition by its Id in a fixed table. It returns -1
 * for a null definition or an Id not in the table.
 */
using System.Collections.Generic;
using Library.CardDuel;

namespace Client.Scenes.Views;

internal static class CardDuelPreviewArtworkCatalog
{
    /// <summary>
    /// Keyed by CardDefinition.Id. The table is exposed only through a read-only interface and is
    /// never changed after static initialisation.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, int> PreviewArtIndices =
        new Dictionary<int, int>
        {
            [1021] = 434,
            [4002] = 334,
            [2008] = 341,
            [1019] = 348,
            [1020] = 355,
            [2001] = 362,
            [4003] = 369,
            [2009] = 376,
            [4004] = 383,
            [2010] = 391,
            [2011] = 399,
            [4005] = 406,
            [4006] = 413,
            [2012] = 420,
            [2013] = 427,
            [3001] = 327,
            [2002] = 320,
            [2003] = 313,
            [1003] = 306,
            [1007] = 193,
            [1010] = 200,
            [1011] = 207,
            [1012] = 214,
            [2006] = 221,
            [1013] = 228,
            [1014] = 235,
            [1015] = 242,
            [1016] = 249,
            [1017] = 256,
            [1018] = 263,
            [3005] = 270,
            [1009] = 186,
            [1008] = 179,
            [1006] = 172,
            [1002] = 165,
            [1001] = 11,
            [2004] = 14,
            [4001] = 17,
            [3004] = 20,
            [2005] = 22,
            [1004] = 24,
            [1005] = 26
        };

    /// <summary>
    /// Callers must check for the -1 result. For example, Id 1021 gives 434, Id 9999 gives -1, and
    /// null gives -1.
    /// </summary>
    public static int GetPreviewArtIndex(CardDefinition definition)
    {
        if (definition is null)
            return -1;

        return PreviewArtIndices.TryGetValue(definition.Id, out var artIndex)
            ? artIndex
            : -1;
    }
}
