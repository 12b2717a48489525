/*
 * Provides pure geometry for the 412×153 player status frame. It holds fixed regions in frame
 * coordinates and computes bar fill widths and scale factors that fit the viewport. It also clamps
 * the frame's position and scales rectangles about an origin. Clip maps a clipped destination back
 * to the matching part of the source image, so a drawn region can be cut without distorting it.
 */
using Client.Scenes;
using System;
using System.Drawing;
using System.Windows.Forms;

using Client.Controls;
using Client.Envir;
using Client.Models;
using Client.UserModels;
using Library;
using Library.SystemModels;
using Point = System.Drawing.Point;

namespace Client.Scenes.Views
{
    #region Zircon artwork fidelity + exact viewport fit
    /// <summary>
    /// Geometry and scaling helpers for the player status HUD frame.
    /// </summary>
    internal static class PlayerStatusLayout
    {
        /// <summary>
        /// Every rectangle and point below is in unscaled frame coordinates. Scale maps them to the
        /// screen.
        /// </summary>
        internal static readonly Size FrameSize = new Size(412, 153);
        internal static readonly Rectangle Health = new Rectangle(146, 49, 231, 16);
        internal static readonly Rectangle Mana = new Rectangle(146, 77, 231, 13);
        internal static readonly Rectangle Portrait = new Rectangle(37, 30, 77, 78);
        internal static readonly Rectangle ClassPortrait = new Rectangle(32, 26, 86, 86);
        internal static readonly Point BuffOrigin = new Point(143, 98);

        /// <summary>
        /// Returns the filled width of a bar, rounded down and clamped to the range 0 to width.
        /// With 50 of 200 on a 231 px bar, 231×0.25 = 57.75 gives 57. A value above the maximum
        /// fills the whole bar. A non-positive maximum or width, or a NaN, gives 0.
        /// </summary>
        internal static int FillWidth(double value, double maximum, int width)
        {
            if (maximum <= 0 || width <= 0 || double.IsNaN(value) || double.IsNaN(maximum)) return 0;
            return (int)Math.Floor(width * Math.Clamp(value / maximum, 0, 1));
        }

        /// <summary>
        /// Divides the space left beside the minimap, less a 24 px margin, by the frame width and
        /// clamps the result to 0.1–1. In a 1024 px viewport with a 200 px minimap, 800/412 caps at
        /// 1.
        /// </summary>
        internal static float FitScale(int viewportWidth, int miniMapWidth) =>
            Math.Clamp((viewportWidth - miniMapWidth - 24F) / FrameSize.Width, 0.1F, 1F);

        /// <summary>
        /// Clamps the requested percent to 75–150. The viewport, less a 16 px horizontal and an 84
        /// px vertical margin, can then only shrink the result, with a floor of 0.1. At 150% in
        /// 1280×720, width allows 3.07 and height 4.16, so the result is 1.5.
        /// </summary>
        internal static float UserScale(Size viewport, int percent)
        {
            float socket = Math.Clamp(percent, 75, 150) / 100F;
            float width = Math.Max(1, viewport.Width - 16) / (float)FrameSize.Width;
            float height = Math.Max(1, viewport.Height - 84) / (float)FrameSize.Height;
            return Math.Max(.1F, Math.Min(socket, Math.Min(width, height)));
        }

        /// <summary>
        /// Keeps the scaled footprint inside the viewport while leaving the bottom 68 px free. A
        /// viewport that is too small pins the frame to 0.
        /// </summary>
        internal static Point ClampLocation(Point location, Size footprint, Size viewport) => new Point(
            Math.Clamp(location.X, 0, Math.Max(0, viewport.Width - footprint.Width)),
            Math.Clamp(location.Y, 0, Math.Max(0, viewport.Height - 68 - footprint.Height)));

        /// <summary>
        /// Scales each edge separately rather than the size, so rectangles that share an edge still
        /// share it after rounding.
        /// </summary>
        internal static Rectangle Scale(Rectangle rect, Point origin, float scale) => Rectangle.FromLTRB(
            origin.X + (int)Math.Round(rect.Left * scale),
            origin.Y + (int)Math.Round(rect.Top * scale),
            origin.X + (int)Math.Round(rect.Right * scale),
            origin.Y + (int)Math.Round(rect.Bottom * scale));

        /// <summary>
        /// Returns false when any input is empty or the clip removes everything. For a source of
        /// (0,0,100,100) drawn into (0,0,200,200) and clipped to (0,0,100,200), the ratio is 0.5
        /// and the source becomes (0,0,50,100).
        /// </summary>
        internal static bool Clip(
            Rectangle source,
            RectangleF destination,
            RectangleF clip,
            out Rectangle clippedSource,
            out RectangleF clippedDestination)
        {
            clippedSource = Rectangle.Empty;
            clippedDestination = RectangleF.Intersect(destination, clip);
            if (source.Width <= 0 || source.Height <= 0 || destination.Width <= 0 || destination.Height <= 0
                || clippedDestination.Width <= 0 || clippedDestination.Height <= 0) return false;
            float horizontal = source.Width / destination.Width;
            float vertical = source.Height / destination.Height;
            int left = source.Left + (int)Math.Round((clippedDestination.Left - destination.Left) * horizontal);
            int top = source.Top + (int)Math.Round((clippedDestination.Top - destination.Top) * vertical);
            int right = source.Left + (int)Math.Round((clippedDestination.Right - destination.Left) * horizontal);
            int bottom = source.Top + (int)Math.Round((clippedDestination.Bottom - destination.Top) * vertical);
            // The intersection keeps rounded edges from reaching past the original source.
            clippedSource = Rectangle.Intersect(source, Rectangle.FromLTRB(left, top, right, bottom));
            return clippedSource.Width > 0 && clippedSource.Height > 0;
        }
    }
    #endregion
}
