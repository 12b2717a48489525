using System.Drawing;

namespace Library
{
    public static class Functions
    {
        /// <summary>Cells between two points, moving in eight directions.</summary>
        public static int Distance(Point a, Point b) => Math.Max(Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));
    }

    /// <summary>One animation: frames Start..Start+Count-1, Skip frames per direction, Duration per frame.</summary>
    public sealed class Frame
    {
        public int StartIndex { get; }
        public int FrameCount { get; }
        public int OffSet { get; }
        public TimeSpan Duration { get; }
        public bool StaticSpeed { get; set; }
        public bool Reversed { get; set; }

        public Frame(int startIndex, int frameCount, int offSet, TimeSpan duration)
        {
            StartIndex = startIndex;
            FrameCount = frameCount;
            OffSet = offSet;
            Duration = duration;
        }
    }

    public sealed record AlchemyMaterial(string Name, int Amount);

    /// <summary>The world's time of day as minutes past midnight, written HH:mm.</summary>
    public static class WorldLightClock
    {
        public static bool TryParse(string text, out int minute)
        {
            minute = 0;
            if (text == null || text.Length != 5 || text[2] != ':' ||
                !int.TryParse(text.Substring(0, 2), System.Globalization.NumberStyles.None, null, out int hours) ||
                !int.TryParse(text.Substring(3), System.Globalization.NumberStyles.None, null, out int minutes) ||
                hours > 23 || minutes > 59) return false;
            minute = hours * 60 + minutes;
            return true;
        }

        public static string Format(int minute) => $"{minute / 60:00}:{minute % 60:00}";
    }
}
