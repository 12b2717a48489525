/*
 * Runs a tree of self-drawn controls whose static state tracks the shown scene, the control under
 * the mouse and the control holding the mouse or keys. Input handlers hit-test from the top
 * visible modal control, or from the scene if none, and route mouse events to one control and key
 * events down the tree from the top-most child. Layout flows top-down: a Location, Size or Parent
 * change recomputes the screen DisplayArea, which re-places every descendant and re-cuts their
 * ClipArea to the nearest clipping ancestor. Each frame Process then Draw walk the visible tree; a
 * control paints its cached texture, then its children, then its border, and the scene adds the
 * hint last.
 */
using Client.Envir;
using Shared.Rendering;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Client.Controls
{
    /// <summary>
    /// Base of every control the client draws itself. Location is relative to the parent,
    /// DisplayArea is in screen pixels. The scene (ActiveScene) is the root; the main form forwards
    /// its mouse and key events to the static Handle* methods below.
    /// </summary>
    public class DXControl : IDisposable
    {
        #region Static

        public static int DefaultHeight => 24;
        public static int SmallButtonHeight => 18;

        public static DXControl ActiveScene
        {
            get => _ActiveScene;
            // Clearing MouseControl and FocusControl fires leave and lost-focus on the old scene's
            // controls; UpdateDisplayArea re-places the new scene's whole tree from its own
            // Location.
            set
            {
                if (_ActiveScene == value) return;
                DXControl old = _ActiveScene;
                _ActiveScene = value;
                MouseControl = null;
                FocusControl = null;
                value?.UpdateDisplayArea();
                // Edit boxes of the scene left behind come off the form.
                if (old != null) foreach (DXTextBox box in Descendants(old).OfType<DXTextBox>()) box.UpdateTextBox();
            }
        }
        private static DXControl _ActiveScene;

        /// <summary>The control under the mouse (or the one holding it while a button is down).</summary>
        public static DXControl MouseControl
        {
            get => _MouseControl;
            // The field is set before the callbacks run, so leave and enter handlers already see
            // the new MouseControl; leave always fires before enter.
            set
            {
                if (_MouseControl == value) return;
                DXControl old = _MouseControl;
                _MouseControl = value;
                old?.OnMouseLeave();
                value?.OnMouseEnter();
            }
        }
        private static DXControl _MouseControl;

        /// <summary>The control that pressed the mouse (captured until the button is released) or the text box being typed in.</summary>
        public static DXControl FocusControl
        {
            get => _FocusControl;
            // As with MouseControl, lost-focus on the old control runs before focus on the new
            // one, and both see the new value.
            set
            {
                if (_FocusControl == value) return;
                DXControl old = _FocusControl;
                _FocusControl = value;
                old?.OnLostFocus();
                value?.OnFocus();
            }
        }
        private static DXControl _FocusControl;

        /// <summary>
        /// One shared label, created on first use in DrawHint; it has no parent, so its Location is
        /// used directly as its screen position.
        /// </summary>
        private static DXLabel HintLabel;

        /// <summary>The top-most visible modal control; input outside it is blocked.</summary>
        public static DXControl ModalControl => ActiveScene == null ? null : FindModal(ActiveScene);
        /// <summary>
        /// Pre-order, depth-first, lazy: for a scene holding A (with child A1) and then B it yields
        /// A, A1, B. Each level walks a snapshot, so the tree may change during enumeration.
        /// </summary>
        internal static IEnumerable<DXControl> Descendants(DXControl control)
        {
            foreach (DXControl child in control.Controls.ToArray())
            {
                yield return child;
                foreach (DXControl descendant in Descendants(child)) yield return descendant;
            }
        }

        /// <summary>
        /// Walks children from last to first, top-most first, and recurses before testing the child
        /// itself, so a visible modal nested inside another modal wins over its ancestor. Hidden
        /// subtrees are skipped whole.
        /// </summary>
        private static DXControl FindModal(DXControl control)
        {
            for (int i = control.Controls.Count - 1; i >= 0; i--)
            {
                DXControl child = control.Controls[i];
                if (!child.IsVisible) continue;
                DXControl found = FindModal(child);
                if (found != null) return found;
                if (child.Modal) return child;
            }
            return null;
        }

        /// <summary>Deepest interactive control under the point, top-most first.</summary>
        public static DXControl HitTest(DXControl control, Point p)
        {
            // Only children under the point are descended into. A PassThrough control counts as
            // under the point only where one of its children is, so a click on the bare area of a
            // pass-through panel skips the panel and its parent is tried instead.
            if (control == null || !control.IsVisible) return null;
            for (int i = control.Controls.Count - 1; i >= 0; i--)
            {
                DXControl child = control.Controls[i];
                if (!child.IsMouseOver(p)) continue;
                DXControl found = HitTest(child, p);
                if (found != null) return found;
            }
            // A control with IsControl false or PassThrough set is never the result itself, though
            // its children can be.
            return control.IsControl && !control.PassThrough && control.IsMouseOver(p) ? control : null;
        }

        /// <summary>
        /// While a modal is visible, hit tests and keys start from it, so nothing outside it can be
        /// reached.
        /// </summary>
        private static DXControl InputRoot => ModalControl ?? ActiveScene;

        public static void HandleMouseMove(MouseEventArgs e)
        {
            // The && parts bind tighter than ||: moves go straight to the focus control while it
            // is dragging, or while a button is held and it is still the mouse control. The drag
            // then follows the cursor even off the control's area.
            if (FocusControl != null && FocusControl.IsMoving || e.Button != MouseButtons.None && FocusControl != null && FocusControl == MouseControl)
            {
                FocusControl.OnMouseMove(e);
                return;
            }
            MouseControl = HitTest(InputRoot, e.Location);
            MouseControl?.OnMouseMove(e);
        }
        public static void HandleMouseDown(MouseEventArgs e)
        {
            // Hit-tested again rather than trusting the last move, since the pointer may not have
            // moved since the scene changed.
            MouseControl = HitTest(InputRoot, e.Location);
            DXControl target = MouseControl;
            DXComboBox.CloseUnless(target);
            // Pressing empty space clears focus, except that a text box keeps it so typing carries
            // on.
            if (target == null) { if (!(FocusControl is DXTextBox)) FocusControl = null; return; }
            // Every Sort ancestor from the target upward is raised, so pressing a button inside a
            // sortable window raises the window. This happens before OnMouseDown runs.
            for (DXControl c = target; c != null; c = c.Parent)
                if (c.Sort) c.BringToFront();
            target.OnMouseDown(e);
        }
        public static void HandleMouseUp(MouseEventArgs e)
        {
            // A text box's focus is not a mouse capture, so the release then goes to the control
            // under the mouse.
            DXControl target = FocusControl != null && !(FocusControl is DXTextBox) ? FocusControl : MouseControl;
            target?.OnMouseUp(e);
            // After the release the hover state catches up with wherever the pointer ended during
            // the capture.
            MouseControl = HitTest(InputRoot, e.Location);
        }
        /// <summary>A click counts only where the button was released over the pressed control.</summary>
        public static void HandleMouseClick(MouseEventArgs e)
        {
            if (MouseControl != null && MouseControl.IsMouseOver(e.Location)) MouseControl.OnMouseClick(e);
        }
        public static void HandleMouseDoubleClick(MouseEventArgs e)
        {
            if (MouseControl != null && MouseControl.IsMouseOver(e.Location)) MouseControl.OnMouseDoubleClick(e);
        }
        public static void HandleMouseWheel(MouseEventArgs e)
        {
            // Goes to the control under the mouse, or the nearest parent that listens for the wheel.
            for (DXControl c = MouseControl; c != null; c = c.Parent)
                if (c.MouseWheel != null || c.GetType().GetMethod(nameof(OnMouseWheel)).DeclaringType != typeof(DXControl))
                {
                    c.OnMouseWheel(e);
                    return;
                }
        }
        /// <summary>Keys typed into a text box stay with it; other keys go through the scene (or the modal window).</summary>
        private static DXControl KeyTarget => DXTextBox.ActiveTextBox != null && DXTextBox.ActiveTextBox.TextBox.Focused ? DXTextBox.ActiveTextBox : InputRoot;
        /// <summary>
        /// With no scene KeyTarget is null and the key is dropped.
        /// </summary>
        public static void HandleKeyDown(KeyEventArgs e) => KeyTarget?.OnKeyDown(e);
        public static void HandleKeyUp(KeyEventArgs e) => KeyTarget?.OnKeyUp(e);
        public static void HandleKeyPress(KeyPressEventArgs e) => KeyTarget?.OnKeyPress(e);

        /// <summary>
        /// Draws a texture (the whole of it, or the source part) at the area's location, 1:1 times scale,
        /// clipped to the control's ClipArea and faded by the current opacity.
        /// </summary>
        public static void PresentTexture(RenderTexture texture, DXControl parent, Rectangle displayArea, Color colour, DXControl control, int offX = 0, int offY = 0, float scale = 1F, bool smooth = false)
            => PresentTexture(texture, null, parent, displayArea, colour, control, offX, offY, scale, smooth);
        /// <summary>
        /// Clipping example: a 100x50 source at scale 2 gives a 200x100 dest at (10,10); a ClipArea
        /// starting at x 60 cuts dest to (60,10,150,100); sx is 0.5, so the source becomes
        /// (25,0,75,50).
        /// </summary>
        public static void PresentTexture(RenderTexture texture, Rectangle? source, DXControl parent, Rectangle displayArea, Color colour, DXControl control, int offX = 0, int offY = 0, float scale = 1F, bool smooth = false)
        {
            if (!texture.IsValid) return;
            Rectangle src = source ?? new Rectangle(Point.Empty, texture.Size);
            RectangleF dest = new RectangleF(displayArea.X + offX, displayArea.Y + offY, src.Width * scale, src.Height * scale);
            // Rectangle.Ceiling makes a fractional dest count as outside when any part of it
            // crosses the clip edge.
            if (control != null && !control.ClipArea.Contains(Rectangle.Ceiling(dest)))
            {
                RectangleF clip = RectangleF.Intersect(dest, control.ClipArea);
                if (clip.Width <= 0 || clip.Height <= 0) return;
                // The source shrinks by the same fractions the destination was cut by.
                float sx = src.Width / dest.Width, sy = src.Height / dest.Height;
                src = Rectangle.Round(new RectangleF(src.X + (clip.X - dest.X) * sx, src.Y + (clip.Y - dest.Y) * sy, clip.Width * sx, clip.Height * sy));
                dest = clip;
            }
            // A sliver cut by the clip can round to zero source width or height, and is then not
            // drawn.
            if (src.Width <= 0 || src.Height <= 0) return;
            // The current filter is saved and put back after a smooth draw, so only this texture
            // is sampled linearly.
            TextureFilterMode filter = RenderingPipelineManager.GetTextureFilter();
            if (smooth) RenderingPipelineManager.SetTextureFilter(TextureFilterMode.Linear);
            RenderingPipelineManager.DrawTexture(texture, src, dest, colour);
            if (smooth) RenderingPipelineManager.SetTextureFilter(filter);
            // Each present pushes the control's texture expiry forward.
            control?.RefreshTextureExpiry();
        }

        #endregion

        #region Tree and layout

        /// <summary>
        /// List order is z-order: index 0 draws first and lies at the bottom; hit tests and key
        /// routing walk from the end.
        /// </summary>
        public List<DXControl> Controls { get; } = new List<DXControl>();

        public DXControl Parent
        {
            get => _Parent;
            set
            {
                if (_Parent == value) return;
                DXControl old = _Parent;
                _Parent = value;
                OnParentChanged(old, value);
            }
        }
        private DXControl _Parent;
        public event EventHandler<EventArgs> ParentChanged;
        /// <summary>
        /// Child-list membership is changed only here, so an override that skips base leaves
        /// Controls out of step with Parent. Position and derived visibility and enablement are
        /// then taken from the new parent.
        /// </summary>
        public virtual void OnParentChanged(DXControl oValue, DXControl nValue)
        {
            oValue?.Controls.Remove(this);
            nValue?.Controls.Add(this);
            oValue?.InvalidateChildCache();
            nValue?.InvalidateChildCache();
            UpdateDisplayArea();
            UpdateState();
            ParentChanged?.Invoke(this, EventArgs.Empty);
        }

        public Point Location
        {
            get => _Location;
            set
            {
                if (_Location == value) return;
                Point old = _Location;
                _Location = value;
                OnLocationChanged(old, value);
            }
        }
        private Point _Location;
        public event EventHandler<EventArgs> LocationChanged;
        /// <summary>
        /// UpdateDisplayArea cascades, so every descendant moves with this control.
        /// </summary>
        public virtual void OnLocationChanged(Point oValue, Point nValue)
        {
            UpdateDisplayArea();
            InvalidateParentChildCache();
            LocationChanged?.Invoke(this, EventArgs.Empty);
        }

        public Size Size
        {
            get => _Size;
            set
            {
                if (_Size == value) return;
                Size old = _Size;
                _Size = value;
                OnSizeChanged(old, value);
            }
        }
        private Size _Size;
        public event EventHandler<EventArgs> SizeChanged;
        public virtual void OnSizeChanged(Size oValue, Size nValue)
        {
            // The cached texture has the old size; CreateTexture reallocates when TextureSize
            // differs from Size.
            TextureValid = false;
            UpdateDisplayArea();
            InvalidateParentChildCache();
            SizeChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>The scene's drawing size: what layout code fits windows into.</summary>
        public Size SceneLayoutSize => ActiveScene?.Size ?? Config.GameSize;

        /// <summary>Screen rectangle. Setting it re-places the children.</summary>
        public Rectangle DisplayArea
        {
            get => _DisplayArea;
            protected set
            {
                // The clip is recomputed before the children are re-placed. Each child's
                // UpdateDisplayArea then sets its own DisplayArea, which runs the clip update
                // again for its subtree.
                _DisplayArea = value;
                UpdateClipAreaTree();
                foreach (DXControl control in Controls.ToArray())
                    control.UpdateDisplayArea();
            }
        }
        private Rectangle _DisplayArea;

        protected internal virtual void UpdateDisplayArea()
        {
            // Example: parent at (100,50), Location (10,20), Size 80x24 gives DisplayArea
            // (110,70,80,24).
            Rectangle area = new Rectangle(Location, Size);
            if (Parent != null) area.Offset(Parent.DisplayArea.Location);
            DisplayArea = area;
        }

        /// <summary>DisplayArea cut to the nearest parent whose Clip is set.</summary>
        public Rectangle ClipArea { get; private set; }
        public bool Clip
        {
            get => _Clip;
            // A control's own ClipArea does not depend on its own Clip, only its descendants' do;
            // that is why the whole subtree is recut.
            set { if (_Clip == value) return; _Clip = value; UpdateClipAreaTree(); }
        }
        private bool _Clip;

        /// <summary>
        /// Null when no ancestor, and not this control, clips.
        /// </summary>
        private Rectangle? ChildClip => Clip ? ClipArea : Parent?.ChildClip;

        public void UpdateClipAreaTree()
        {
            Rectangle? limit = Parent?.ChildClip;
            // Example: DisplayArea (110,70,80,24) under a clip limit of (100,50,50,100) gives
            // ClipArea (110,70,40,24).
            ClipArea = limit.HasValue ? Rectangle.Intersect(DisplayArea, limit.Value) : DisplayArea;
            foreach (DXControl control in Controls)
                control.UpdateClipAreaTree();
        }

        public void BringToFront()
        {
            // The last sibling is drawn last and hit first; nothing happens if it is already last.
            if (Parent == null) return;
            List<DXControl> siblings = Parent.Controls;
            if (siblings.Count > 0 && siblings[siblings.Count - 1] == this) return;
            siblings.Remove(this);
            siblings.Add(this);
            Parent.InvalidateChildCache();
        }

        public void SendToBack()
        {
            // Index 0 is drawn first and hit last.
            if (Parent == null || Parent.Controls.IndexOf(this) == 0) return;
            Parent.Controls.Remove(this);
            Parent.Controls.Insert(0, this);
        }

        #endregion

        #region State

        public bool Visible
        {
            get => _Visible;
            set
            {
                if (_Visible == value) return;
                _Visible = value;
                // The value is a bool that just changed, so the old value is its negation.
                OnVisibleChanged(!value, value);
            }
        }
        private bool _Visible = true;
        public event EventHandler<EventArgs> VisibleChanged;
        public virtual void OnVisibleChanged(bool oValue, bool nValue)
        {
            UpdateState();
            InvalidateParentChildCache();
            VisibleChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool Enabled
        {
            get => _Enabled;
            set
            {
                if (_Enabled == value) return;
                _Enabled = value;
                OnEnabledChanged(!value, value);
            }
        }
        private bool _Enabled = true;
        public event EventHandler<EventArgs> EnabledChanged;
        public virtual void OnEnabledChanged(bool oValue, bool nValue)
        {
            TextureValid = false;
            UpdateState();
            EnabledChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Visible here and in every parent.</summary>
        public bool IsVisible { get; private set; } = true;
        /// <summary>Enabled here and in every parent.</summary>
        public bool IsEnabled { get; private set; } = true;
        public event EventHandler<EventArgs> IsVisibleChanged, IsEnabledChanged;
        public virtual void OnIsVisibleChanged(bool oValue, bool nValue)
        {
            // Hiding releases hover and focus, so input stops going to a control that cannot be
            // seen. Hidden descendants get their own call through UpdateState.
            if (!nValue)
            {
                if (MouseControl == this) MouseControl = null;
                if (FocusControl == this) FocusControl = null;
            }
            IsVisibleChanged?.Invoke(this, EventArgs.Empty);
        }
        public virtual void OnIsEnabledChanged(bool oValue, bool nValue)
        {
            TextureValid = false;
            // A disabled control cannot keep the focus; losing it also ends any drag.
            if (!nValue && FocusControl == this) FocusControl = null;
            IsEnabledChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Uses the parent's derived flags, which the top-down recursion keeps current. Recursion
        /// stops where nothing changed: hiding a window turns each shown child's IsVisible off, but
        /// a child already hidden changes nothing and its subtree is not visited.
        /// </summary>
        private void UpdateState()
        {
            bool visible = Visible && (Parent == null || Parent.IsVisible);
            bool enabled = Enabled && (Parent == null || Parent.IsEnabled);
            bool visibleChanged = visible != IsVisible, enabledChanged = enabled != IsEnabled;
            IsVisible = visible;
            IsEnabled = enabled;
            if (visibleChanged) OnIsVisibleChanged(!visible, visible);
            if (enabledChanged) OnIsEnabledChanged(!enabled, enabled);
            if (!visibleChanged && !enabledChanged) return;
            foreach (DXControl control in Controls.ToArray())
                control.UpdateState();
        }

        public Color BackColour
        {
            get => _BackColour;
            // Any real change clears TextureValid, so the next draw repaints the cached texture.
            set { if (_BackColour == value) return; _BackColour = value; TextureValid = false; }
        }
        /// <summary>
        /// Color.Empty has alpha 0, so by default OnClearTexture fills no background.
        /// </summary>
        private Color _BackColour = Color.Empty;
        public Color ForeColour
        {
            get => _ForeColour;
            set { if (_ForeColour == value) return; _ForeColour = value; TextureValid = false; }
        }
        private Color _ForeColour = Color.White;

        public bool Border { get; set; }
        /// <summary>Border thickness in pixels.</summary>
        public float BorderSize { get; set; } = 1F;
        public Color BorderColour { get; set; } = Color.FromArgb(198, 166, 99);
        public bool DrawTexture { get; set; }
        public bool DropShadow { get; set; }
        /// <summary>
        /// Multiplied with the opacity inherited from the parents during Draw.
        /// </summary>
        public float Opacity { get; set; } = 1F;
        public bool IsControl { get; set; } = true;
        public bool PassThrough { get; set; }
        /// <summary>While visible, input goes only to this control and its children.</summary>
        public bool Modal { get; set; }
        /// <summary>Can be dragged with the left button.</summary>
        public bool Movable { get; set; }
        /// <summary>
        /// Set by OnMouseDown on a Movable control pressed with the left button; cleared on release
        /// or lost focus.
        /// </summary>
        public bool IsMoving { get; set; }
        /// <summary>Brought in front of its siblings when pressed.</summary>
        public bool Sort { get; set; }
        public object Tag { get; set; }
        public virtual string Text { get; set; }
        public string Hint { get; set; }
        /// <summary>
        /// Run on every Process pass, before the children are processed.
        /// </summary>
        public Action ProcessAction { get; set; }

        /// <summary>Hint given as catalogue text; translated now and again on a language change.</summary>
        public string LocalizedHint
        {
            get => _LocalizedHint;
            set
            {
                _LocalizedHint = value;
                // Hint holds the translated text now; Bind registers this control with GameText at
                // most once.
                Hint = value == null ? null : GameText.T(value);
                Bind();
            }
        }
        private string _LocalizedHint;

        /// <summary>Hint computed by a function; evaluated now and again on a language change.</summary>
        public Func<string> LanguageHint
        {
            get => _LanguageHint;
            set
            {
                _LanguageHint = value;
                Hint = value?.Invoke();
                Bind();
            }
        }
        private Func<string> _LanguageHint;

        private bool bound;
        protected void Bind()
        {
            if (bound) return;
            bound = true;
            GameText.Bind(this);
        }

        /// <summary>
        /// When both are set the function's result wins, as it is assigned last.
        /// </summary>
        public virtual void RefreshLocalizedText()
        {
            if (_LocalizedHint != null) Hint = GameText.T(_LocalizedHint);
            if (_LanguageHint != null) Hint = _LanguageHint();
        }

        /// <summary>Called on each control of the scene after a language change.</summary>
        public virtual void OnLanguageChanged() { }

        #endregion

        #region Texture cache

        /// <summary>The control's own drawing (background, text…), rebuilt when TextureValid is cleared.</summary>
        public RenderTexture ControlTexture { get; protected set; }
        /// <summary>
        /// Cleared by size, colour and enablement changes; DrawControl rebuilds the texture when it
        /// is false.
        /// </summary>
        public bool TextureValid { get; set; }
        public Size TextureSize { get; protected set; }
        public DateTime ExpireTime { get; set; }
        /// <summary>Kept for the views that state it; every child is drawn each frame, none is baked into a parent cache.</summary>
        public bool CacheInParent { get; set; } = true;
        public bool CacheChildControls { get; set; } = true;
        /// <summary>
        /// The render target behind ControlTexture; ownsTarget says whether one is held and must be
        /// released.
        /// </summary>
        private RenderTargetResource ownTarget;
        private bool ownsTarget;

        /// <summary>Children are drawn live every frame, so there is no child image to rebuild: a change shows on the next frame.</summary>
        public void InvalidateChildCache() { }
        public void InvalidateParentChildCache() => Parent?.InvalidateChildCache();

        public void RefreshTextureExpiry() => ExpireTime = CEnvir.Now + Config.CacheDuration;

        /// <summary>
        /// The target is reallocated only when none is held or Size changed; otherwise it is reused
        /// and repainted. With zero width or height nothing is created and TextureValid stays
        /// false, so this is tried again on each draw.
        /// </summary>
        protected virtual void CreateTexture()
        {
            if (Size.Width <= 0 || Size.Height <= 0) return;
            if (!ownsTarget || TextureSize != Size)
            {
                DisposeTexture();
                TextureSize = Size;
                ownTarget = RenderingPipelineManager.CreateRenderTarget(Size);
                ownsTarget = true;
                ControlTexture = ownTarget.Texture;
                RenderingPipelineManager.RegisterControlCache(this);
            }
            RenderSurface previous = RenderingPipelineManager.GetCurrentSurface();
            // Painting is done at full opacity so the fade is applied once, when the texture is
            // presented, and not twice.
            float opacity = RenderingPipelineManager.GetOpacity();
            try
            {
                RenderingPipelineManager.SetSurface(ownTarget.Surface);
                RenderingPipelineManager.SetOpacity(1F);
                // Cleared to transparent so whatever OnClearTexture leaves unpainted shows what
                // lies beneath.
                RenderingPipelineManager.Clear(RenderClearFlags.Target, Color.Transparent, 0F, 0, Array.Empty<Rectangle>());
                OnClearTexture();
            }
            finally
            {
                // Restored in finally so an exception while painting cannot leave later drawing on
                // this control's surface.
                RenderingPipelineManager.SetSurface(previous);
                RenderingPipelineManager.SetOpacity(opacity);
            }
            TextureValid = true;
            RefreshTextureExpiry();
        }

        /// <summary>Paints the texture while it is the current surface; (0,0) is the control's corner.</summary>
        protected virtual void OnClearTexture()
        {
            if (BackColour.A > 0) RenderingPipelineManager.FillRectangle(new Rectangle(Point.Empty, Size), BackColour);
        }

        public virtual void DisposeTexture()
        {
            // TextureSize is reset as well, so the next CreateTexture always allocates anew.
            if (ownsTarget) RenderingPipelineManager.ReleaseRenderTarget(ownTarget);
            ownsTarget = false;
            ownTarget = default;
            ControlTexture = default;
            TextureValid = false;
            TextureSize = Size.Empty;
        }

        #endregion

        #region Drawing

        public event EventHandler<EventArgs> BeforeDraw, BeforeChildrenDraw, AfterDraw;

        public virtual void Process()
        {
            // A snapshot is walked so a process action may add or remove controls; hidden or
            // disposed children and their subtrees are skipped.
            ProcessAction?.Invoke();
            foreach (DXControl control in Controls.ToArray())
                if (control.IsVisible && !control.IsDisposed) control.Process();
        }

        public virtual void Draw()
        {
            // Skipped when hidden or when wholly outside the clip inherited from the parent, so
            // off-screen parts of scrolled content cost nothing.
            if (!IsVisible || Parent?.ChildClip is Rectangle clip && !clip.IntersectsWith(DisplayArea)) return;
            float opacity = RenderingPipelineManager.GetOpacity();
            // Opacity compounds down the tree: a parent at 0.5 and a child at 0.6 draw the child
            // at 0.3. The finally restores it so siblings are unaffected.
            if (Opacity < 1F) RenderingPipelineManager.SetOpacity(opacity * Math.Max(0F, Opacity));
            try
            {
                // The border is drawn after the children, so it lies on top of them.
                OnBeforeDraw();
                DrawControl();
                OnBeforeChildrenDraw();
                DrawChildControls();
                DrawBorder();
                OnAfterDraw();
            }
            finally { RenderingPipelineManager.SetOpacity(opacity); }
            // The hint is drawn after the whole scene, above everything else.
            if (this == ActiveScene) DrawHint();
        }

        protected virtual void OnBeforeDraw() => BeforeDraw?.Invoke(this, EventArgs.Empty);
        protected virtual void OnBeforeChildrenDraw() => BeforeChildrenDraw?.Invoke(this, EventArgs.Empty);
        protected virtual void OnAfterDraw() => AfterDraw?.Invoke(this, EventArgs.Empty);

        protected virtual void DrawControl()
        {
            // The shadow is offset 5 px down and right and drawn first, so the control covers most
            // of it; it is not clipped.
            if (DropShadow) RenderingPipelineManager.FillRectangle(new Rectangle(DisplayArea.X + 5, DisplayArea.Y + 5, DisplayArea.Width, DisplayArea.Height), Color.FromArgb(90, 0, 0, 0));
            if (!DrawTexture) return;
            if (!TextureValid) CreateTexture();
            // A disabled control is tinted dark grey.
            PresentTexture(ControlTexture, Parent, DisplayArea, IsEnabled ? Color.White : Color.FromArgb(75, 75, 75), this);
        }

        protected virtual void DrawChildControls()
        {
            foreach (DXControl control in Controls.ToArray())
                if (control.IsVisible && !control.IsDisposed) control.Draw();
        }

        protected virtual void DrawBorder()
        {
            if (!Border || DisplayArea.Width <= 0 || DisplayArea.Height <= 0) return;
            Rectangle a = DisplayArea;
            // Rounded with a floor of 1: BorderSize 0.4 gives 1; 2.5 gives 2, since Math.Round
            // rounds halves to even.
            int t = Math.Max(1, (int)Math.Round(BorderSize));
            // Top, bottom, left and right strips, each cut to ClipArea; the corners overlap.
            foreach (Rectangle edge in new[] { new Rectangle(a.X, a.Y, a.Width, t), new Rectangle(a.X, a.Bottom - t, a.Width, t), new Rectangle(a.X, a.Y, t, a.Height), new Rectangle(a.Right - t, a.Y, t, a.Height) })
            {
                Rectangle clipped = Rectangle.Intersect(edge, ClipArea);
                if (clipped.Width > 0 && clipped.Height > 0) RenderingPipelineManager.FillRectangle(clipped, BorderColour);
            }
        }

        /// <summary>
        /// The control last found under the mouse and when it became so; a hint shows only after it
        /// stays the same for 400 ms.
        /// </summary>
        private static DateTime hintStart;
        private static DXControl hintControl;
        /// <summary>Deepest control under the point that has a hint, interactive or not.</summary>
        private static DXControl HintTest(DXControl control, Point p)
        {
            // Unlike HitTest this ignores IsControl and PassThrough, so non-interactive controls
            // such as labels can show hints.
            if (control == null || !control.IsVisible || !control.ClipArea.Contains(p)) return null;
            for (int i = control.Controls.Count - 1; i >= 0; i--)
            {
                DXControl found = HintTest(control.Controls[i], p);
                if (found != null) return found;
            }
            return string.IsNullOrEmpty(control.Hint) ? null : control;
        }

        private static void DrawHint()
        {
            // Falls back to MouseControl when nothing under the point has a hint.
            DXControl control = HintTest(InputRoot, CEnvir.MouseLocation) ?? MouseControl;
            if (control != hintControl) { hintControl = control; hintStart = CEnvir.Now; }
            if (control == null || string.IsNullOrEmpty(control.Hint) || CEnvir.Now < hintStart.AddMilliseconds(400) || !control.IsVisible) return;
            HintLabel ??= new DXLabel { BackColour = Color.FromArgb(230, 16, 16, 16), DrawTexture = true, Border = true, BorderColour = Color.FromArgb(152, 116, 59), Outline = false };
            HintLabel.Text = control.Hint;
            Point p = CEnvir.MouseLocation;
            Size scene = ActiveScene.Size;
            // Placed 14 px right of and 18 px below the cursor, then held inside the scene: with
            // the mouse at (790,590), a scene of 800x600 and a label of 120x20 it lands at
            // (680,580).
            HintLabel.Location = new Point(Math.Max(0, Math.Min(p.X + 14, scene.Width - HintLabel.Size.Width)), Math.Max(0, Math.Min(p.Y + 18, scene.Height - HintLabel.Size.Height)));
            HintLabel.Draw();
        }

        #endregion

        #region Mouse and keys

        public event EventHandler<MouseEventArgs> MouseClick, MouseDoubleClick, MouseDown, MouseUp, MouseMove, MouseWheel;
        public event EventHandler<EventArgs> MouseEnter, MouseLeave, Moving;
        public event EventHandler<KeyEventArgs> KeyDown, KeyUp;
        public event EventHandler<KeyPressEventArgs> KeyPress;
        private Point movePoint;

        public virtual bool IsMouseOver(Point p)
        {
            if (!IsVisible || !ClipArea.Contains(p)) return false;
            // A PassThrough control is over the point only where one of its children is.
            return !PassThrough || Controls.Any(c => c.IsMouseOver(p));
        }

        public virtual void OnMouseEnter() => MouseEnter?.Invoke(this, EventArgs.Empty);
        public virtual void OnMouseLeave() => MouseLeave?.Invoke(this, EventArgs.Empty);

        public virtual void OnMouseMove(MouseEventArgs e)
        {
            // movePoint is the grab offset from Location, so the same point of the control stays
            // under the cursor. With Location (100,100) and a press at (130,110) it is (30,10); a
            // move to (200,150) gives (170,140).
            if (IsMoving && e != null)
            {
                Point location = new Point(e.X - movePoint.X, e.Y - movePoint.Y);
                // A window may not be dragged off its parent.
                if (Parent != null)
                    location = new Point(Math.Max(0, Math.Min(location.X, Parent.Size.Width - Size.Width)), Math.Max(0, Math.Min(location.Y, Parent.Size.Height - Size.Height)));
                Location = location;
                Moving?.Invoke(this, EventArgs.Empty);
                return;
            }
            MouseMove?.Invoke(this, e);
        }

        public virtual void OnMouseDown(MouseEventArgs e)
        {
            if (!IsEnabled) return;
            // Taking focus is how the control captures the mouse until release; disabled controls
            // are skipped.
            FocusControl = this;
            if (Movable && e != null && e.Button == MouseButtons.Left)
            {
                IsMoving = true;
                movePoint = new Point(e.X - Location.X, e.Y - Location.Y);
            }
            MouseDown?.Invoke(this, e);
        }

        public virtual void OnMouseUp(MouseEventArgs e)
        {
            // This runs even on a disabled control, so a capture and drag are always ended.
            IsMoving = false;
            if (FocusControl == this) FocusControl = null;
            MouseUp?.Invoke(this, e);
        }

        public virtual void OnMouseClick(MouseEventArgs e)
        {
            if (!IsEnabled) return;
            MouseClick?.Invoke(this, e);
        }

        public virtual void OnMouseDoubleClick(MouseEventArgs e)
        {
            if (!IsEnabled) return;
            // Without a double-click handler the second click is treated as a single click, so
            // fast repeated clicks still register.
            if (MouseDoubleClick != null) MouseDoubleClick.Invoke(this, e);
            else OnMouseClick(e);
        }

        public virtual void OnMouseWheel(MouseEventArgs e) => MouseWheel?.Invoke(this, e);

        public virtual void OnFocus() { }
        /// <summary>
        /// Losing focus ends a drag, for example when the scene changes mid-drag.
        /// </summary>
        public virtual void OnLostFocus() => IsMoving = false;

        /// <summary>Keys go to the top-most children first and stop once handled.</summary>
        public virtual void OnKeyDown(KeyEventArgs e)
        {
            // The count is checked again each pass because a handler may remove children mid-loop.
            // The control's own KeyDown runs only if no child handled the key.
            for (int i = Controls.Count - 1; i >= 0 && !e.Handled; i--)
                if (i < Controls.Count && Controls[i].IsVisible && Controls[i].IsEnabled) Controls[i].OnKeyDown(e);
            if (!e.Handled) KeyDown?.Invoke(this, e);
        }
        public virtual void OnKeyUp(KeyEventArgs e)
        {
            for (int i = Controls.Count - 1; i >= 0 && !e.Handled; i--)
                if (i < Controls.Count && Controls[i].IsVisible && Controls[i].IsEnabled) Controls[i].OnKeyUp(e);
            if (!e.Handled) KeyUp?.Invoke(this, e);
        }
        public virtual void OnKeyPress(KeyPressEventArgs e)
        {
            for (int i = Controls.Count - 1; i >= 0 && !e.Handled; i--)
                if (i < Controls.Count && Controls[i].IsVisible && Controls[i].IsEnabled) Controls[i].OnKeyPress(e);
            if (!e.Handled) KeyPress?.Invoke(this, e);
        }

        #endregion

        #region Dispose

        public bool IsDisposed { get; private set; }
        public event EventHandler<EventArgs> Disposing;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Children are disposed from a snapshot, since each one leaves this list when its
            // Parent is cleared. Static input and scene references are cleared so nothing keeps
            // routing to a disposed control. IsDisposed is set last, after the Disposing event has
            // run.
            if (IsDisposed || !disposing) return;
            Disposing?.Invoke(this, EventArgs.Empty);
            foreach (DXControl control in Controls.ToArray()) control.Dispose();
            Parent = null;
            DisposeTexture();
            if (MouseControl == this) MouseControl = null;
            if (FocusControl == this) FocusControl = null;
            if (ActiveScene == this) ActiveScene = null;
            IsDisposed = true;
        }

        #endregion
    }
}
