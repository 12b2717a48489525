/*
 * Lays out a row of caption buttons above a stack of pages and hides every page but the selected
 * one. Each DXTab owns a button, which it parents next to itself inside the DXTabControl, so
 * buttons and pages are siblings. A click on a button selects its page, and a caption change calls
 * back into the control. UpdateTabs recomputes button widths, positions and colours, and page
 * bounds, whenever the size, the selection, a parent or a caption changes.
 */
using System;
using System.Drawing;
using System.Linq;

namespace Client.Controls
{
    /// <summary>Holds DXTab pages under a row of their buttons; one page shows at a time.</summary>
    public class DXTabControl : DXControl
    {
        /// <summary>
        /// Buttons are this tall, and every page starts at this Y and is this much shorter than the
        /// control.
        /// </summary>
        public const int TabHeight = 22;

        public event EventHandler<EventArgs> SelectedTabChanged;
        public DXTab SelectedTab
        {
            get => _SelectedTab;
            set
            {
                // Reassigning the current page returns early, so SelectedTabChanged fires only on
                // a real change and does no relayout.
                if (_SelectedTab == value) return;
                _SelectedTab = value;
                // Assigning null hides every page.
                foreach (DXTab tab in Tabs) tab.Visible = tab == value;
                UpdateTabs();
                SelectedTabChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        private DXTab _SelectedTab;

        /// <summary>
        /// Rebuilt on each read from the child list, in that order; the buttons are DXButton and so
        /// are filtered out.
        /// </summary>
        public DXTab[] Tabs => Controls.OfType<DXTab>().ToArray();

        public override void OnSizeChanged(Size oValue, Size nValue)
        {
            base.OnSizeChanged(oValue, nValue);
            UpdateTabs();
        }

        /// <summary>Buttons side by side, each as wide as its caption, narrowed alike when the row is wider than the control; pages fill the rest.</summary>
        public void UpdateTabs()
        {
            DXTab[] tabs = Tabs;
            int[] widths = tabs.Select(tab => Math.Max(40, TextRendererWidth(tab.TabButton.Label) + 16)).ToArray();
            // room takes one pixel per tab for the gap that x += width + 1 leaves. Five 80-pixel
            // captions in a 200-wide control give captions 400 and room 195, so each button is
            // 80*195/400 = 39; they start at 0, 40, 80, 120 and 160, and the last ends at 199.
            int x = 0, captions = widths.Sum(), room = Math.Max(0, Size.Width - tabs.Length);
            for (int i = 0; i < tabs.Length; i++)
            {
                DXTab tab = tabs[i];
                DXButton button = tab.TabButton;
                // Scaling keeps each button in proportion to its caption and can go below the
                // 40-pixel minimum; integer division may leave a few pixels spare at the right.
                int width = captions > room ? widths[i] * room / captions : widths[i];
                button.Location = new Point(x, 0);
                button.Size = new Size(width, TabHeight);
                button.BackColour = tab == SelectedTab ? Color.FromArgb(96, 76, 46) : Color.FromArgb(40, 32, 22);
                x += width + 1;
                tab.Location = new Point(0, TabHeight);
                // Every page gets the same box below the row, with its height clamped at zero when
                // the control is shorter than TabHeight.
                tab.Size = new Size(Size.Width, Math.Max(0, Size.Height - TabHeight));
            }
        }

        /// <summary>
        /// Empty or null captions measure 0, which leaves the button at the 40-pixel minimum.
        /// </summary>
        private static int TextRendererWidth(DXLabel label)
            => string.IsNullOrEmpty(label.Text) ? 0 : System.Windows.Forms.TextRenderer.MeasureText(label.Text, label.Font).Width;
    }

    /// <summary>A page of a DXTabControl; its TabButton selects it.</summary>
    public class DXTab : DXControl
    {
        public DXButton TabButton { get; }

        public DXTab()
        {
            // The button stays hidden until the page is placed in a DXTabControl.
            TabButton = new DXButton { Visible = false };
            TabButton.MouseClick += (o, e) => { if (Parent is DXTabControl tabs) tabs.SelectedTab = this; };
            TabButton.Label.TextChanged += (o, e) => (Parent as DXTabControl)?.UpdateTabs();
        }

        public override void OnParentChanged(DXControl oValue, DXControl nValue)
        {
            base.OnParentChanged(oValue, nValue);
            // The button goes to the page's own parent rather than inside the page, so it lands in
            // the tab row. This is also why Dispose has to free it separately.
            TabButton.Parent = nValue;
            TabButton.Visible = nValue is DXTabControl;
            // If the page being moved away was the selected one, the old control falls back to the
            // first page Tabs then lists, or to null when it lists none.
            if (oValue is DXTabControl oldTabs && oldTabs.SelectedTab == this) oldTabs.SelectedTab = oldTabs.Tabs.FirstOrDefault();
            if (nValue is DXTabControl tabs)
            {
                // This is evaluated before the selection below. A page that joins a control with
                // no selection shows and becomes the selected one; a page that joins later is
                // hidden.
                Visible = tabs.SelectedTab == null;
                if (tabs.SelectedTab == null) tabs.SelectedTab = this;
                tabs.UpdateTabs();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) TabButton.Dispose();
            base.Dispose(disposing);
        }
    }
}
