/*
 * Turns a scroll position into an int Value and draws it as a slider between two arrow buttons.
 * Changes to Value, MinValue, MaxValue, VisibleSize, the size or HideWhenNoScroll all end in
 * UpdateBar, which sizes the slider in proportion to VisibleSize and places it by Value. Dragging
 * the slider runs the same mapping backwards. Arrow clicks, the wheel and track clicks all go
 * through the clamping Value setter.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Client.Controls
{
    /// <summary>
    /// Vertical scroll bar over a content of MaxValue - MinValue of which VisibleSize shows:
    /// Value runs from MinValue to MaxValue - VisibleSize. Arrows step by Change, the slider drags.
    /// </summary>
    public class DXVScrollBar : DXControl
    {
        public DXButton UpButton { get; }
        public DXButton DownButton { get; }
        public DXButton PositionBar { get; }

        public event EventHandler<EventArgs> ValueChanged;
        public int Value
        {
            get => _Value;
            set
            {
                // Clamps to MinValue..MaxValue - VisibleSize. When VisibleSize exceeds the range
                // (Min 0, Max 40, Visible 50), the upper bound is -10 and Math.Max yields 0.
                value = Math.Max(MinValue, Math.Min(MaxValue - VisibleSize, value));
                // Still redraws when the value is unchanged, because the Min, Max and VisibleSize
                // setters reassign Value just to reclamp and re-place the slider. ValueChanged
                // fires only on a real change.
                if (_Value == value) { UpdateBar(); return; }
                _Value = value;
                UpdateBar();
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        private int _Value;

        public int MinValue { get => _MinValue; set { _MinValue = value; Value = Value; } }
        private int _MinValue;
        public int MaxValue { get => _MaxValue; set { _MaxValue = value; Value = Value; } }
        private int _MaxValue;
        public int VisibleSize { get => _VisibleSize; set { _VisibleSize = value; Value = Value; } }
        private int _VisibleSize;
        public int Change { get; set; } = 10;

        public bool HideWhenNoScroll { get => _HideWhenNoScroll; set { _HideWhenNoScroll = value; UpdateBar(); } }
        private bool _HideWhenNoScroll;
        public bool ShowBackgroundSlider { get => DrawTexture; set => DrawTexture = value; }

        public DXVScrollBar()
        {
            DrawTexture = true;
            BackColour = Color.FromArgb(20, 18, 14);
            Size = new Size(14, 100);
            UpButton = new DXButton { Parent = this, Label = { Text = "▲" } };
            DownButton = new DXButton { Parent = this, Label = { Text = "▼" } };
            PositionBar = new DXButton { Parent = this, Movable = true, BackColour = Color.FromArgb(110, 90, 60) };
            UpButton.MouseClick += (o, e) => Value -= Change;
            DownButton.MouseClick += (o, e) => Value += Change;
            PositionBar.Moving += (o, e) =>
            {
                // Maps the dragged slider back to a value. With 14px arrows, a 72px track, an 18px
                // slider and a range of 150, Y 41 gives (41 - 14) * 150 / 54 = 75. When nothing
                // can scroll, UpdateBar snaps the slider back.
                int track = TrackLength - PositionBar.Size.Height;
                int range = MaxValue - VisibleSize - MinValue;
                if (track > 0 && range > 0) Value = MinValue + (int)Math.Round((PositionBar.Location.Y - UpButton.Size.Height) * (double)range / track);
                else UpdateBar();
            };
            MouseWheel += DoMouseWheel;
            UpdateBar();
        }

        private int TrackLength => Math.Max(0, Size.Height - UpButton.Size.Height - DownButton.Size.Height);

        public override void OnSizeChanged(Size oValue, Size nValue)
        {
            base.OnSizeChanged(oValue, nValue);
            UpdateBar();
        }

        private void UpdateBar()
        {
            // The constructor sets Size before the buttons exist, and OnSizeChanged lands here;
            // this check skips that first call.
            if (UpButton == null || DownButton == null || PositionBar == null) return;
            int w = Size.Width;
            UpButton.Size = DownButton.Size = new Size(w, Math.Min(w, Size.Height / 3));
            DownButton.Location = new Point(0, Size.Height - DownButton.Size.Height);
            int range = MaxValue - MinValue;
            int track = TrackLength;
            // The slider is track * VisibleSize / range long, but at least 12 (or the whole track
            // if that is shorter). At 100 high and 14 wide, the arrows are 14px and the track is
            // 72px. With Min 0, Max 200 and Visible 50, the slider is 18px, and Value 75 places it
            // at 14 + 54 * 75 / 150 = 41.
            int bar = range <= 0 ? track : Math.Max(Math.Min(12, track), Math.Min(track, (int)(track * (long)VisibleSize / range)));
            PositionBar.Size = new Size(w, bar);
            int scroll = range - VisibleSize;
            PositionBar.Location = new Point(0, UpButton.Size.Height + (scroll <= 0 ? 0 : (int)((track - bar) * (long)(Value - MinValue) / scroll)));
            PositionBar.Visible = scroll > 0;
            if (HideWhenNoScroll) Visible = scroll > 0;
        }

        /// <summary>One notch of the wheel scrolls by Change; up scrolls back.</summary>
        public void DoMouseWheel(object sender, MouseEventArgs e)
        {
            // A delta of ±120 at the usual 120 per notch moves by Change. A delta of -240 counts
            // as two notches and scrolls forward by twice Change; any smaller delta still counts
            // as one notch.
            Value -= Math.Sign(e.Delta) * Math.Max(1, Math.Abs(e.Delta) / SystemInformation.MouseWheelScrollDelta) * Change;
        }

        /// <summary>A click on the track pages towards it.</summary>
        public override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (!IsEnabled || e == null) return;
            // A click above the slider pages back by VisibleSize and a click below pages forward.
            // A click on the slider keeps the value and only redraws.
            Value += e.Y < PositionBar.DisplayArea.Top ? -VisibleSize : e.Y >= PositionBar.DisplayArea.Bottom ? VisibleSize : 0;
        }
    }
}
