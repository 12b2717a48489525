using System.Drawing;

namespace Library
{
    public static class Functions
    {
        /// <summary>Cells between two points, moving in eight directions.</summary>
        public static int Distance(Point a, Point b) => Math.Max(Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

        public static bool InRange(Point a, Point b, int range) => Distance(a, b) <= range;

        /// <summary>The point <paramref name="distance"/> cells from <paramref name="location"/> towards <paramref name="direction"/> (Up is -Y).</summary>
        public static Point Move(Point location, MirDirection direction, int distance = 1)
        {
            int d = (int)direction;
            int x = d is 1 or 2 or 3 ? 1 : d is 5 or 6 or 7 ? -1 : 0;
            int y = d is 7 or 0 or 1 ? -1 : d is 3 or 4 or 5 ? 1 : 0;
            return new Point(location.X + x * distance, location.Y + y * distance);
        }

        /// <summary>The nearest of the eight directions from <paramref name="source"/> towards <paramref name="destination"/>.</summary>
        public static MirDirection DirectionFromPoint(Point source, Point destination)
        {
            double angle = Math.Atan2(destination.X - source.X, source.Y - destination.Y) * 4 / Math.PI; // 0 = Up, clockwise
            return (MirDirection)(((int)Math.Round(angle) + 8) % 8);
        }

        public static MirDirection ShiftDirection(MirDirection direction, int shift) => (MirDirection)(((int)direction + shift % 8 + 8) % 8);

        public static double DegreesToRadians(double degrees) => degrees * Math.PI / 180D;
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
        /// <summary>The whole animation in milliseconds.</summary>
        public double Sum => FrameCount * Duration.TotalMilliseconds;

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

        /// <summary>
        /// The light stage at a minute of the day and the daylight (0 night … 1 day): dawn 05:00–07:00
        /// and dusk 19:00–22:00 ramp between night and day.
        /// </summary>
        public static (LightSetting, float) Evaluate(int minute)
        {
            minute = (minute % 1440 + 1440) % 1440;
            if (minute < 300 || minute >= 1320) return (LightSetting.Night, 0F);
            if (minute < 420) return (LightSetting.Dawn, (minute - 300) / 120F);
            if (minute < 1140) return (LightSetting.Day, 1F);
            return (LightSetting.Evening, 1F - (minute - 1140) / 180F);
        }

        public static string StageName(LightSetting stage) => stage switch
        {
            LightSetting.Dawn => "Amanecer",
            LightSetting.Day => "Día",
            LightSetting.Evening => "Atardecer",
            LightSetting.Night => "Noche",
            _ => "Automático",
        };
    }
}
