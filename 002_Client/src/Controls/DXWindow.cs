/*
 * Base for the framed windows. It sets the frame's look, pins the close button to the top right
 * and derives ClientArea from the size and the title, footer and top-border flags. It also records
 * placement per WindowType in a static dictionary that lasts for the run. Recording starts only
 * after LoadSettings, so sizes set during construction are not stored; after that, every size,
 * location or visibility change overwrites the entry. Subclasses supply Type and say whether size
 * and visibility are restored.
 */
using Client.UserModels;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Client.Controls
{
    /// <summary>
    /// A movable window with an optional title (DXWindowTitleLabel), close button and footer.
    /// ClientArea is the space between header and footer; SetClientSize sizes the window around it.
    /// </summary>
    public abstract class DXWindow : DXControl
    {
        public static int HeaderSize => 30;
        public static int FooterSize => 48;
        private const int Edge = 10;

        /// <summary>Placement kept per window type while the client runs.</summary>
        private static readonly Dictionary<WindowType, (Point Location, Size Size, bool Visible)> Settings = new Dictionary<WindowType, (Point, Size, bool)>();

        public abstract WindowType Type { get; }
        public abstract bool CustomSize { get; }
        public abstract bool AutomaticVisibility { get; }

        public DXLabel TitleLabel { get; protected set; }
        public DXButton CloseButton { get; protected set; }

        public bool HasTitle
        {
            get => _HasTitle;
            set { if (_HasTitle == value) return; _HasTitle = value; TitleLabel.Visible = value; UpdateClientArea(); }
        }
        private bool _HasTitle = true;

        public bool HasFooter
        {
            get => _HasFooter;
            set { if (_HasFooter == value) return; _HasFooter = value; UpdateClientArea(); }
        }
        private bool _HasFooter;

        public bool HasTopBorder
        {
            get => _HasTopBorder;
            set { if (_HasTopBorder == value) return; _HasTopBorder = value; UpdateClientArea(); }
        }
        private bool _HasTopBorder = true;

        /// <summary>Recomputed from the window size; a window with its own chrome may set it.</summary>
        public Rectangle ClientArea { get; set; }

        protected DXWindow()
        {
            DrawTexture = true;
            BackColour = Color.FromArgb(240, 24, 20, 16);
            Border = true;
            BorderColour = Color.FromArgb(152, 116, 59);
            DropShadow = true;
            Movable = true;
            Sort = true;

            TitleLabel = new DXWindowTitleLabel { Parent = this };
            CloseButton = new DXButton
            {
                Parent = this,
                Size = new Size(22, 20),
                Label = { Text = "X" },
                BackColour = Color.FromArgb(90, 30, 20),
                Hint = "Close",
            };
            // Closing only hides the window; it stays alive, and its hidden state is stored.
            CloseButton.MouseClick += (o, e) => Visible = false;

            Size = new Size(300, 200);
        }

        public override void OnSizeChanged(Size oValue, Size nValue)
        {
            base.OnSizeChanged(oValue, nValue);
            // A 300-wide window puts the 22-wide button at X 272, 6px from the right edge.
            CloseButton.Location = new Point(nValue.Width - CloseButton.Size.Width - 6, 5);
            UpdateClientArea();
            Store();
        }

        public override void OnLocationChanged(Point oValue, Point nValue)
        {
            base.OnLocationChanged(oValue, nValue);
            Store();
        }

        public override void OnVisibleChanged(bool oValue, bool nValue)
        {
            base.OnVisibleChanged(oValue, nValue);
            if (nValue) BringToFront();
            Store();
        }

        /// <summary>
        /// The top is 30 with a title, else 10 for the top border, else 0. The bottom is 48 with a
        /// footer, else a 10 edge.
        /// </summary>
        private int Top => HasTitle ? HeaderSize : HasTopBorder ? Edge : 0;
        private int Bottom => HasFooter ? FooterSize : Edge;

        /// <summary>
        /// A 300x200 window with a title and no footer gives (10, 30, 280, 160). Math.Max keeps
        /// very small windows from getting negative sizes.
        /// </summary>
        private void UpdateClientArea() => ClientArea = new Rectangle(Edge, Top, Math.Max(0, Size.Width - Edge * 2), Math.Max(0, Size.Height - Top - Bottom));

        /// <summary>
        /// Inverse of UpdateClientArea: 280x160 gives 300x200. It uses the current flags, so set
        /// HasTitle and HasFooter first.
        /// </summary>
        public void SetClientSize(Size clientSize) => Size = new Size(clientSize.Width + Edge * 2, clientSize.Height + Top + Bottom);

        /// <summary>Escape clicks the close button of the top-most window that has one.</summary>
        public override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled || e.KeyCode != Keys.Escape || !CloseButton.IsVisible || !CloseButton.IsEnabled) return;
            // Runs the close button's click handlers with null arguments, so any handler added to
            // it must cope with that.
            CloseButton.OnMouseClick(null);
            e.Handled = true;
        }

        private bool loaded;
        private void Store()
        {
            // Nothing is recorded before LoadSettings, or for WindowType.None.
            if (loaded && Type != WindowType.None) Settings[Type] = (Location, Size, Visible);
        }

        /// <summary>Puts the window where it was last left (this run), then applies it.</summary>
        public void LoadSettings()
        {
            loaded = true;
            if (Type == WindowType.None) return;
            // The first window of a type to load keeps its own placement and records it as the
            // entry.
            if (!Settings.ContainsKey(Type)) { Store(); return; }
            ApplySettings();
        }

        public virtual void ApplySettings()
        {
            // Location is always restored; size and visibility only when the subclass allows. Each
            // assignment fires its change handler, which records the entry again.
            if (!Settings.TryGetValue(Type, out var setting)) return;
            Location = setting.Location;
            if (CustomSize) Size = setting.Size;
            if (AutomaticVisibility) Visible = setting.Visible;
        }

        /// <summary>Called when the scene's size changes: keeps the window inside it.</summary>
        public virtual void ResolutionChanged()
        {
            if (Parent == null) return;
            // With an 800x600 parent, a 300x200 window at (700, -5) moves to (500, 0). A window
            // larger than the parent goes to 0 on that axis.
            Location = new Point(Math.Max(0, Math.Min(Location.X, Parent.Size.Width - Size.Width)), Math.Max(0, Math.Min(Location.Y, Parent.Size.Height - Size.Height)));
        }
    }
}
