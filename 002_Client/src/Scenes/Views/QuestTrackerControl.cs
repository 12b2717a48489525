using Client.Controls;
using Client.Envir;
using Library;
using Shared.Rendering;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Client.Scenes.Views
{
    /// <summary>
    /// The HUD's quest tracker: the tracked quests of the log (QuestTrackerModel) drawn by
    /// QuestTrackerRenderer into this control's texture. The round button folds and unfolds it; the
    /// wheel, the arrows and the rail scroll it. It keeps its right edge at the scene's right.
    /// </summary>
    public sealed class QuestTrackerControl : DXControl
    {
        private const int Step = 24, Margin = 4;
        private readonly QuestTrackerRenderer renderer = new QuestTrackerRenderer();
        private IReadOnlyList<QuestTrackerEntry> entries = new List<QuestTrackerEntry>();
        private QuestTrackerLayout layout;
        private Size scene;
        private int top;
        private bool hover;
        private RenderTexture handle;

        public IReadOnlyList<QuestTrackerEntry> Entries => entries;
        public bool Expanded { get; private set; } = true;
        public int Scroll { get; private set; }

        public QuestTrackerControl()
        {
            DrawTexture = true;
            CacheInParent = false;
            Sort = false;
        }

        /// <summary>Rebuilds the rows from the quest log; an equivalent list keeps the current layout and scroll.</summary>
        public void UpdateQuests(IEnumerable<ClientUserQuest> quests)
        {
            List<QuestTrackerEntry> next = QuestTrackerModel.Create(Globals.QuestInfoList.Binding, quests, task => GameText.QuestTarget(task.Target));
            if (layout != null && QuestTrackerModel.Equivalent(entries, next)) return;
            entries = next;
            Relayout();
        }

        /// <summary>Sizes the tracker for the scene, its top at <paramref name="top"/>.</summary>
        public void LayoutForViewport(Size viewport, int top)
        {
            scene = viewport;
            this.top = top;
            Size = Expanded ? QuestTrackerLayout.Fit(viewport, top) : QuestTrackerLayout.FoldedSize;
            Location = new Point(Math.Max(0, viewport.Width - Size.Width - Margin), top);
            Relayout();
        }

        public void Toggle()
        {
            Expanded = !Expanded;
            LayoutForViewport(scene, top);
        }

        public void ScrollBy(int delta) => ScrollTo(Scroll + delta);

        private void ScrollTo(int value)
        {
            value = Math.Max(0, Math.Min(value, layout?.MaximumScroll ?? 0));
            if (value == Scroll) return;
            Scroll = value;
            TextureValid = false;
        }

        private void Relayout()
        {
            layout = renderer.Layout(Size, entries);
            Scroll = Math.Max(0, Math.Min(Scroll, layout.MaximumScroll));
            TextureValid = false;
        }

        private Point Local(MouseEventArgs e) => new Point(e.X - DisplayArea.X, e.Y - DisplayArea.Y);

        public override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e == null || e.Button != MouseButtons.Left || layout == null) return;
            Point p = Local(e);
            if (QuestTrackerLayout.ButtonContains(p, Size)) Toggle();
            else if (!Expanded) return;
            else if (layout.ScrollUp.Contains(p)) ScrollBy(-Step);
            else if (layout.ScrollDown.Contains(p)) ScrollBy(Step);
            else if (layout.Rail.Contains(p)) ScrollTo(layout.ScrollFromThumb(p.Y - layout.Thumb(0).Height / 2));
        }

        public override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (e != null && Expanded) ScrollBy(-Math.Sign(e.Delta) * Step);
        }

        public override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            SetHover(e != null && QuestTrackerLayout.ButtonContains(Local(e), Size));
        }

        public override void OnMouseLeave()
        {
            base.OnMouseLeave();
            SetHover(false);
        }

        private void SetHover(bool value)
        {
            if (hover == value) return;
            hover = value;
            TextureValid = false;
        }

        protected override void CreateTexture()
        {
            if (Size.Width <= 0 || Size.Height <= 0 || layout == null) return;
            if (!handle.IsValid || TextureSize != Size)
            {
                DisposeTexture();
                TextureSize = Size;
                ControlTexture = handle = RenderingPipelineManager.CreateTexture(Size);
                RenderingPipelineManager.RegisterControlCache(this);
            }
            // Drawn premultiplied, as libgdiplus keeps no drawing made on a straight-alpha bitmap over locked bits.
            using (TextureLock pixels = RenderingPipelineManager.LockTexture(handle, TextureLockMode.WriteOnly))
            using (Bitmap bitmap = new Bitmap(Size.Width, Size.Height, pixels.Pitch, PixelFormat.Format32bppPArgb, pixels.DataPointer))
            using (Graphics g = Graphics.FromImage(bitmap))
                renderer.Draw(g, Size, entries, layout, Scroll, Expanded, hover);
            TextureValid = true;
            RefreshTextureExpiry();
        }

        public override void DisposeTexture()
        {
            if (handle.IsValid)
            {
                RenderingPipelineManager.ReleaseTexture(handle);
                handle = default;
            }
            base.DisposeTexture();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing) renderer.Dispose();
        }
    }
}
