/*
 * Classifies map file names, ignoring case, as the start island or the tutorial chain, and turns
 * departure seconds into a frame index. It also gates map changes: a tutorial target needs no
 * prior departure and an empty or tutorial origin, while a non-tutorial target from a tutorial
 * origin needs the completing flag.
 */
using System;

namespace Library;

/// <summary>Starter-island departure timeline and map transition constraints.</summary>
public static class IslandTravel
{
    public const int DurationMilliseconds = 10000;
    public const int FramesPerSecond = 24;
    /// <summary>
    /// Matches 10 seconds at 24 frames per second.
    /// </summary>
    public const int FrameCount = 240;
    public const string DestinationFile = "BichonProvince";

    public static bool IsStartIsland(string? file) => string.Equals(file, "startisland", StringComparison.OrdinalIgnoreCase);

    public static bool IsTutorialMap(string? file) =>
        IsStartIsland(file) ||
        string.Equals(file, "RottingCave", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(file, "D121", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(file, "D122", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(file, "D123", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Scales by frame rate and caps at the last frame: 2.5 s gives 60, 12 s gives 288, which is
    /// capped to 239, and NaN or negative input gives 0.
    /// </summary>
    public static int FrameAt(double seconds) => double.IsFinite(seconds) && seconds >= 0
        ? Math.Clamp((int)Math.Min(seconds * FramesPerSecond, 239), 0, FrameCount - 1)
        : 0;

    /// <summary>Once the island departure accepts a boat, confine that warp to the completing island and chained tutorial maps.</summary>
    public static bool CanChangeMap(string? origin, string target, bool departed, bool completing) => IsTutorialMap(target)
        ? !departed && (string.IsNullOrEmpty(origin) || IsTutorialMap(origin))
        : !IsTutorialMap(origin) || completing;
}
