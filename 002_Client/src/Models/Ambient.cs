using System;
using System.Drawing;
using System.Windows.Forms;

namespace Client.Models
{
    /// <summary>
    /// The weather kinds the server names (MapControl.Weather), as bits: an ambient effect tests a
    /// mask of the kinds that rule it out (ImmersiveLightMath.FirefliesAllowed).
    /// </summary>
    [Flags]
    public enum Weather
    {
        Clear = 0,
        Rain = 1 << 0,
        Storm = 1 << 1,
        Fog = 1 << 2,
        Snow = 1 << 3,
        BloodRain = 1 << 4,
        Meteor = 1 << 5,
        SandStorm = 1 << 6,
        Cyclone = 1 << 7,
        Tornado = 1 << 8,
    }

    /// <summary>
    /// Decides when a cached ambient layer (petals, light) must be drawn again: at once when it
    /// starts or stops animating, the view moves or resizes, or it was never drawn; while it
    /// animates, once every <c>cadence</c> milliseconds.
    /// </summary>
    public sealed class AmbientFrameClock
    {
        private bool rendered, active;
        private PointF origin;
        private Size viewport;
        private DateTime time;

        public void Reset() => rendered = false;

        public bool NeedsRefresh(bool active, PointF origin, Size viewport, DateTime now, long cadence)
        {
            if (!rendered || active != this.active || origin != this.origin || viewport != this.viewport) return true;
            // A clock that ran backwards also redraws.
            return active && (now < time || (now - time).TotalMilliseconds >= cadence);
        }

        public void MarkRendered(bool active, PointF origin, Size viewport, DateTime now)
        {
            rendered = true;
            this.active = active;
            this.origin = origin;
            this.viewport = viewport;
            time = now;
        }
    }

    /// <summary>
    /// How often, in milliseconds, ambient animation redraws: 30 times a second (the animation
    /// tick of ImmersiveLightMath) while the game window is in front, less often behind other
    /// windows, once a second while minimised or without a window.
    /// </summary>
    public static class AmbientDisplayCadence
    {
        public static long GetInterval(DateTime now, TargetForm target)
        {
            if (target == null || target.IsDisposed || target.WindowState == FormWindowState.Minimized) return 1000;
            return Form.ActiveForm == target ? 33 : 100;
        }
    }
}
