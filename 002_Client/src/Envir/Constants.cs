using System.Drawing;

namespace Client.Envir
{
    public static class Constants
    {
        /// <summary>Window titles and headings.</summary>
        public static readonly Color PrimaryColour = Color.FromArgb(231, 206, 152);
        /// <summary>The fill behind window contents.</summary>
        public static readonly Color WindowBackColour = Color.FromArgb(24, 20, 16);
    }
}
