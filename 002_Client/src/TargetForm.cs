using Client.Controls;
using Client.Envir;
using Shared.Rendering;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Client
{
    /// <summary>
    /// The game window (CEnvir.Target). It shows the renderer's back buffer, which is Config.GameSize
    /// (the logical size) stretched to the client area, drives the loop at about 60 frames a second
    /// and hands mouse and keys, in logical coordinates, to the control framework.
    /// </summary>
    public sealed class TargetForm : Form
    {
        private readonly System.Windows.Forms.Timer frameTimer = new System.Windows.Forms.Timer { Interval = 15 };

        public TargetForm()
        {
            Text = "Client";
            ClientSize = Config.GameSize;
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Opaque, true);
            using (Graphics graphics = CreateGraphics()) CEnvir.SetDpi(graphics.DpiX);
            // The next frame is timed from the end of this one. Mono's X11 driver fires a due timer between queued
            // input events (Windows holds WM_TIMER until the queue is empty), so frames slower than the interval
            // would otherwise handle one input event per frame and starve painting.
            frameTimer.Tick += (o, e) =>
            {
                frameTimer.Stop();
                CEnvir.GameLoop();
                if (!IsDisposed) frameTimer.Start();
            };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            frameTimer.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            frameTimer.Stop();
            base.OnFormClosed(e);
        }

        public Rectangle LogicalToClient(Rectangle area)
        {
            float sx = ClientSize.Width / (float)Config.GameSize.Width, sy = ClientSize.Height / (float)Config.GameSize.Height;
            return Rectangle.Round(new RectangleF(area.X * sx, area.Y * sy, area.Width * sx, area.Height * sy));
        }

        public Point ClientToLogical(Point location)
        {
            if (ClientSize.Width <= 0 || ClientSize.Height <= 0) return location;
            return new Point(location.X * Config.GameSize.Width / ClientSize.Width, location.Y * Config.GameSize.Height / ClientSize.Height);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.InterpolationMode = InterpolationMode.Bilinear;
            RenderingPipelineManager.Present(e.Graphics, ClientRectangle);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            CEnvir.DrawNPC = ClientSize != Config.GameSize;
            Invalidate();
        }

        #region Input

        private MouseEventArgs Logical(MouseEventArgs e)
        {
            CEnvir.MouseLocation = ClientToLogical(e.Location);
            return new MouseEventArgs(e.Button, e.Clicks, CEnvir.MouseLocation.X, CEnvir.MouseLocation.Y, e.Delta);
        }

        protected override void OnMouseMove(MouseEventArgs e) => DXControl.HandleMouseMove(Logical(e));
        protected override void OnMouseDown(MouseEventArgs e) => DXControl.HandleMouseDown(Logical(e));
        protected override void OnMouseUp(MouseEventArgs e) => DXControl.HandleMouseUp(Logical(e));
        protected override void OnMouseClick(MouseEventArgs e) => DXControl.HandleMouseClick(Logical(e));
        protected override void OnMouseDoubleClick(MouseEventArgs e) => DXControl.HandleMouseDoubleClick(Logical(e));
        protected override void OnMouseWheel(MouseEventArgs e) => DXControl.HandleMouseWheel(Logical(e));

        private static void Modifiers(KeyEventArgs e)
        {
            CEnvir.Shift = e.Shift;
            CEnvir.Ctrl = e.Control;
            CEnvir.Alt = e.Alt;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            Modifiers(e);
            base.OnKeyDown(e);
            DXControl.HandleKeyDown(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            Modifiers(e);
            base.OnKeyUp(e);
            DXControl.HandleKeyUp(e);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            DXControl.HandleKeyPress(e);
        }

        #endregion
    }
}
