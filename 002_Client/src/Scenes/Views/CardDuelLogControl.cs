/*
 * Shows the duel log as stacked labels inside a clipped viewport, with a vertical scrollbar that
 * moves them. RefreshHistory rebuilds every label when the history's revision differs from the one
 * last built, measuring each entry's wrapped height to stack them. PositionLines then shifts every
 * label by the scroll value whenever that value changes. If the view was already at the bottom,
 * scrolling follows the newest entry; otherwise the reader's offset is kept. A language change
 * clears the stored revision and rebuilds from the last history given.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Shared.Rendering;

namespace Client.Scenes.Views
{
    /// <summary>A transparent, clipped, mouse-wheelable viewport for durable duel events.</summary>
    internal sealed class CardDuelLogControl : DXControl
    {
        private readonly DXControl _viewport;
        private readonly DXVScrollBar _scroll;
        /// <summary>
        /// Last history passed in, kept so a language change can rebuild from it. It stays null
        /// until the first refresh.
        /// </summary>
        private CardDuelLogHistory localizedHistory;
        /// <summary>
        /// Each label with its unscrolled top, from which PositionLines subtracts the scroll value.
        /// </summary>
        private readonly List<(DXLabel Label, int Top)> _labels = [];
        /// <summary>
        /// Revision last built. It starts at -1, and OnLanguageChanged sets it back to -1 to force
        /// a rebuild.
        /// </summary>
        private int _revision = -1;

        public CardDuelLogControl()
        {
            Size = CardDuelLayout.LogBounds.Size;
            DrawTexture = false;
            Border = false;
            BackColour = System.Drawing.Color.Transparent;
            new CardDuelArtControl(CardDuelLayout.LogMasterImageIndex, Size) { Parent = this };

            new DXLabel
            {
                Parent = this,
                Location = CardDuelLayout.LogTitleBounds.Location,
                Size = CardDuelLayout.LogTitleBounds.Size,
                AutoSize = false,
                LocalizedText = "DUEL LOG",
                Font = new System.Drawing.Font("Georgia", CEnvir.FontSize(11F)),
                ForeColour = System.Drawing.Color.FromArgb(239, 219, 175),
                IsControl = false,
                DrawFormat = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix,
            };

            _viewport = new DXControl
            {
                Parent = this,
                Location = CardDuelLayout.LogViewportBounds.Location,
                Size = CardDuelLayout.LogViewportBounds.Size,
                DrawTexture = false,
                BackColour = System.Drawing.Color.Transparent,
                IsControl = true,
                Clip = true,
            };
            _scroll = new DXVScrollBar
            {
                Parent = this,
                Location = CardDuelLayout.LogScrollbarBounds.Location,
                Size = CardDuelLayout.LogScrollbarBounds.Size,
                VisibleSize = _viewport.Size.Height,
                Change = 32,
                HideWhenNoScroll = true,
                BorderColour = System.Drawing.Color.FromArgb(119, 92, 52),
                BackColour = System.Drawing.Color.FromArgb(20, 19, 17),
            };
            // Wheel events over the viewport or over the rest of the control both scroll. Any
            // change to the scroll value moves the labels.
            _scroll.ValueChanged += (o, e) => PositionLines();
            _viewport.MouseWheel += _scroll.DoMouseWheel;
            MouseWheel += _scroll.DoMouseWheel;
        }

        public override void OnLanguageChanged()
        {
            base.OnLanguageChanged();
            _revision = -1;
            if (localizedHistory != null)
                RefreshHistory(localizedHistory);
        }

        public void RefreshHistory(CardDuelLogHistory history)
        {
            localizedHistory = history;
            if (_revision == history.Revision)
                return;
            // Counts as at the bottom once Value reaches MaxValue - VisibleSize. For content
            // shorter than the viewport that limit is 0, so an empty or short log always follows
            // the latest entry.
            bool followLatest = _scroll.Value >= System.Math.Max(0, _scroll.MaxValue - _scroll.VisibleSize);
            int retainedOffset = _scroll.Value;
            // Old labels are disposed rather than reused, so every rebuild recreates all lines.
            foreach ((DXLabel label, _) in _labels)
                label.Dispose();
            _labels.Clear();
            int y = 0;
            foreach (CardDuelLogHistory.Entry entry in history.Entries)
            {
                // Each entry gets its own Font instance, which is handed to its label below.
                System.Drawing.Font font = new(Config.FontName, CEnvir.FontSize(CardDuelLayout.LogFontSize));
                var flags = TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis;
                const int minimumEntryHeight = 18;
                 // The height is the text wrapped at viewport width with a 2000-pixel height
                 // limit, but never less than 18.
                 int entryHeight = System.Math.Max(minimumEntryHeight,
                     Shared.Rendering.RenderingPipelineManager.MeasureText(entry.Render(), font,
                         new System.Drawing.Size(_viewport.Size.Width, 2000), flags).Height);
                DXLabel label = new()
                {
                    Parent = _viewport,
                    Location = new System.Drawing.Point(0, y),
                    Size = new System.Drawing.Size(_viewport.Size.Width, entryHeight),
                    AutoSize = false,
                    // Durable log entries are already localized fact values and
                    // must not be resolved as resource keys during render layout.
                    LiteralText = entry.Render(),
                    DrawFormat = flags,
                    ForeColour = EntryColour(entry.Colour),
                    IsControl = false,
                    PassThrough = true,
                    Outline = true,
                    OutlineColour = System.Drawing.Color.Black,
                };
                // Any font the label already holds is disposed before the entry's font replaces
                // it.
                label.Font?.Dispose();
                label.Font = font;
                _labels.Add((label, y));
                // Entries are 5 pixels apart. Heights of 18 and 36 put the second entry at 23 and
                // leave y at 64.
                y += entryHeight + 5;
            }
            _revision = history.Revision;
            // MaxValue is the total content height, including the trailing 5-pixel gap.
            _scroll.MaxValue = y;
            // When following, 300 pixels of content in a 198-pixel view scrolls to 102. Otherwise
            // the old offset is kept but clamped so it never passes the new end.
            _scroll.Value = followLatest ? System.Math.Max(0, y - _scroll.VisibleSize) :
                System.Math.Min(retainedOffset, System.Math.Max(0, y - _scroll.VisibleSize));
            PositionLines();
        }

        private void PositionLines()
        {
            foreach ((DXLabel label, int top) in _labels)
                label.Location = new System.Drawing.Point(0, top - _scroll.Value);
        }

        /// <summary>
        /// Any tone not listed uses the last, default colour.
        /// </summary>
        private static System.Drawing.Color EntryColour(CardDuelLogHistory.Tone tone) => tone switch
        {
            CardDuelLogHistory.Tone.Player => System.Drawing.Color.FromArgb(118, 204, 238),
            CardDuelLogHistory.Tone.Opponent => System.Drawing.Color.FromArgb(241, 165, 123),
            CardDuelLogHistory.Tone.Gain => System.Drawing.Color.FromArgb(124, 216, 165),
            CardDuelLogHistory.Tone.Loss => System.Drawing.Color.FromArgb(245, 133, 117),
            _ => System.Drawing.Color.FromArgb(232, 211, 168)
        };
    }
}
