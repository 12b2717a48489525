/*
 * Runs a deck-building window that pages through the player's album cards on the left and lists
 * the cards already in the deck on the right. The window shows server snapshots of the deck: Apply
 * accepts a CardDeckState into _view, and Refresh rebuilds the album pages, then RefreshDeck fills
 * the deck rows, then RefreshActions sets which buttons are enabled. Adding or removing a copy
 * goes through Transfer, which sends one CardDeckChange tagged with the session and revision.
 * Transfer also sets _pending, which locks most input until the next accepted state or a close.
 * Process shows a card preview after a delay, and OnBeforeChildrenDraw paints a cached background
 * texture.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Client.UserModels;
using Library;
using Library.CardDuel;
using Library.Network.ClientPackets;
using Library.Network.ServerPackets;
using Shared.Rendering;

namespace Client.Scenes.Views
{
    public sealed class CardDeckDialog : DXWindow
    {
        /// <summary>
        /// Album pages, each an array of up to six cards shown in the six slots. Refresh replaces
        /// the contents in place. Every handler indexes _pages[_page], so the list is expected to
        /// hold at least one page, which may be empty.
        /// </summary>
        readonly List<CardDefinition[]> _pages;
        /// <summary>
        /// The six slot arrays run in parallel: index n in each belongs to the nth card of the
        /// current page.
        /// </summary>
        readonly DXControl[] _slots = new DXControl[6];
        readonly CardDeckCardControl[] _cards = new CardDeckCardControl[6];
        readonly DXLabel[] _counts = new DXLabel[6];
        readonly DXLabel[] _available = new DXLabel[6];
        readonly DXLabel[] _reasons = new DXLabel[6];
        readonly CardDeckButton[] _add = new CardDeckButton[6];
        /// <summary>
        /// Index of a tab equals the filter value passed to ChangeFilter, from 0 to 4.
        /// </summary>
        readonly CardDeckButton[] _tabs = new CardDeckButton[5];
        readonly DXLabel _progress;
        readonly DXLabel _summary;
        readonly DXLabel _folio;
        readonly DXLabel _status;
        readonly DXLabel _empty;
        readonly DXLabel _deckEmpty;
        /// <summary>
        /// The eight deck-row arrays run in parallel with each other. Row n shows the deck card at
        /// scroll value plus n.
        /// </summary>
        readonly CardDeckRow[] _rows = new CardDeckRow[8];
        readonly CardDeckCardControl[] _thumbnails = new CardDeckCardControl[8];
        readonly DXLabel[] _rowNames = new DXLabel[8];
        readonly DXLabel[] _rowCounts = new DXLabel[8];
        readonly CardDeckButton[] _rowMinus = new CardDeckButton[8];
        readonly CardDeckButton[] _rowPlus = new CardDeckButton[8];
        /// <summary>
        /// Card id shown in each deck row, or 0 for an empty row. Click handlers, Transfer and
        /// RefreshActions test this 0.
        /// </summary>
        readonly int[] _rowIds = new int[8];
        readonly CardDeckButton _previous, _next;
        readonly CardDeckScrollBar _deckScroll;
        readonly DXControl _progressFill;
        readonly DXControl _tooltip;
        readonly CardAlbumCardControl _preview;
        /// <summary>
        /// Last accepted server snapshot. It is null while the window is closed, which disables
        /// every action.
        /// </summary>
        CardDeckView _view;
        /// <summary>
        /// _page indexes _pages, _filter selects the tab, and _selected is the highlighted card id,
        /// where 0 means none.
        /// </summary>
        int _page, _filter, _selected;
        /// <summary>
        /// Card under the mouse and when hovering on it began. These drive the 350 ms preview delay
        /// in Process.
        /// </summary>
        int _hoverId;
        DateTime _hoverSince;
        /// <summary>
        /// Set by Transfer and cleared by Apply, CloseFromServer or hiding. While set, selection,
        /// paging, filtering and further transfers are ignored.
        /// </summary>
        bool _pending;
        /// <summary>
        /// Guards the scroll bar's ValueChanged handler so range changes made inside RefreshDeck
        /// don't trigger a second RefreshDeck.
        /// </summary>
        bool _refreshingDeck;
        /// <summary>
        /// Background texture, built lazily on first draw and rebuilt whenever it is no longer
        /// valid.
        /// </summary>
        RenderTexture _skin;
        public override WindowType Type => WindowType.None;
        public override bool CustomSize => true;
        public override bool AutomaticVisibility => false;
        public bool TransferPending => _pending;

        /// <summary>
        /// Builds every child control at fixed layout positions. It then seeds the pages and
        /// refreshes once so the empty state shows before any server data arrives.
        /// </summary>
        public CardDeckDialog()
        {
            HasTitle = false;
            HasFooter = false;
            HasTopBorder = false;
            Movable = true;
            Border = false;
            Size = CardDeckLayout.WindowSize;
            BackColour = Color.FromArgb(23, 20, 15);
            Label("MAESTRO DE CARTAS · BICHON", new Rectangle(300, 9, 400, 19), 10, CardDeckLayout.Muted, TextFormatFlags.HorizontalCenter);
            Label("MI MAZO", new Rectangle(365, 24, 270, 40), 24, CardDeckLayout.Ink, TextFormatFlags.HorizontalCenter);
            CloseButton.DrawImage = false;
            CloseButton.DrawTexture = false;
            CloseButton.FixedSize = true;
            CloseButton.PixelDetect = false;
            CloseButton.Border = false;
            CloseButton.Size = CardDeckLayout.Close.Size;
            CloseButton.Location = CardDeckLayout.Close.Location;
            ButtonText(CloseButton, "×", 20);
            Label("TUS CARTAS", new Rectangle(73, 76, 300, 30), 18, CardDeckLayout.Ink, TextFormatFlags.Left);
            Label("CARTAS EN EL MAZO", new Rectangle(613, 78, 242, 26), 15, CardDeckLayout.Ink, TextFormatFlags.Left);
            _progress = Label("0 / 40", new Rectangle(856, 73, 98, 34), 20, CardDeckLayout.Ink, TextFormatFlags.Right);
            DXControl bar = new DXControl { Parent = this, Location = CardDeckLayout.Progress.Location, Size = CardDeckLayout.Progress.Size, DrawTexture = true, BackColour = Color.FromArgb(15, 13, 9), Border = true, BorderColour = CardDeckLayout.Muted, IsControl = false, PassThrough = true };
            // Its width is set in Refresh, reaching 325 pixels at 40 cards.
            _progressFill = new DXControl { Parent = bar, Location = new Point(2, 2), Size = new Size(0, 9), DrawTexture = true, BackColour = Color.FromArgb(0xc7, 0x9c, 0x44), Border = false, IsControl = false, PassThrough = true };
            _summary = Label("", new Rectangle(604, 137, 350, 22), 9, CardDeckLayout.Ink, TextFormatFlags.HorizontalCenter);
            for (int i = 0; i < 5; i++)
            {
                // Copies the loop variable so each tab's lambda keeps its own filter value.
                int filter = i;
                _tabs[i] = Button(CardDeckPresentation.Tabs[i], CardDeckLayout.Tab(i), () => ChangeFilter(filter), 10);
            }
            for (int slot = 0; slot < 6; slot++)
            {
                int captured = slot;
                Rectangle panel = CardDeckLayout.Slot(slot);
                DXControl panelControl = new DXControl { Parent = this, Location = panel.Location, Size = panel.Size, DrawTexture = false, Border = false, IsControl = true };
                _slots[slot] = panelControl;
                // A page can hold fewer than six cards, so the slot index is checked against the
                // page length before it is used.
                panelControl.MouseClick += (o, e) => { if (Left(e) && !_pending && captured < _pages[_page].Length) Select(_pages[_page][captured].Id); };
                // Unlike a single click this does not test _pending, but Transfer returns early
                // while a change is pending.
                panelControl.MouseDoubleClick += (o, e) => { if (Left(e) && captured < _pages[_page].Length) Transfer(_pages[_page][captured].Id, false); };
                // Scrolling the wheel down (negative delta) moves to the next page, and up moves
                // to the previous one.
                panelControl.MouseWheel += (o, e) => ChangePage(e.Delta < 0 ? 1 : -1);
                _cards[slot] = new(CardDeckLayout.Card.Size, false) { Parent = panelControl, Location = CardDeckLayout.Card.Location };
                _counts[slot] = Label("", new Rectangle(0, 145, 164, 18), 10, CardDeckLayout.Ink, TextFormatFlags.HorizontalCenter, panelControl);
                _available[slot] = Label("", new Rectangle(0, 162, 138, 18), 9, CardDeckLayout.Gold, TextFormatFlags.HorizontalCenter, panelControl);
                _reasons[slot] = Label("", new Rectangle(0, 179, 164, 15), 8, CardDeckLayout.Muted, TextFormatFlags.HorizontalCenter, panelControl);
                _add[slot] = Button("+", new Rectangle(139, 162, 23, 23), () => { if (captured < _pages[_page].Length) Transfer(_pages[_page][captured].Id, false); }, 16, panelControl);
            }
            _previous = Button("‹", CardDeckLayout.Previous, () => ChangePage(-1), 23);
            _folio = Label("1 / 1", new Rectangle(240, 548, 133, 28), 13, CardDeckLayout.Ink, TextFormatFlags.HorizontalCenter);
            _next = Button("›", CardDeckLayout.Next, () => ChangePage(1), 23);
            Label("+ o doble clic para añadir · Pasa el ratón para ver la carta", new Rectangle(52, 583, 518, 19), 9, CardDeckLayout.Muted, TextFormatFlags.HorizontalCenter);
            DXControl deckList = new DXControl { Parent = this, Location = CardDeckLayout.DeckList.Location, Size = CardDeckLayout.DeckList.Size, IsControl = true, DrawTexture = false, Border = false };
            _deckScroll = new CardDeckScrollBar(CardDeckLayout.DeckScroll) { Parent = this };
            // Runs only for scrolling by the user. It hides the preview, because the row under the
            // mouse now shows a different card.
            _deckScroll.ValueChanged += delegate { if (!_refreshingDeck) { HidePreview(); RefreshDeck(); } };
            deckList.MouseWheel += _deckScroll.DoMouseWheel;
            for (int i = 0; i < 8; i++)
            {
                int row = i;
                CardDeckRow panel = new(CardDeckLayout.Row(i)) { Parent = this };
                _rows[i] = panel;
                // Clicking a deck row selects with fromDeck true, so the album also jumps to the
                // page holding that card.
                panel.MouseClick += (o, e) => { if (Left(e) && !_pending && _rowIds[row] != 0) Select(_rowIds[row], true); };
                panel.MouseWheel += _deckScroll.DoMouseWheel;
                _thumbnails[i] = new(new(66, 33), true) { Parent = panel, Location = new(3, 3) };
                _rowNames[i] = Label("", new Rectangle(76, 3, 135, 33), 10, CardDeckLayout.Ink, TextFormatFlags.Left, panel);
                // Both row buttons move a single copy. Transfer decides whether anything can move.
                _rowMinus[i] = Button("−", new Rectangle(215, 5, 29, 29), () => Transfer(_rowIds[row], true), 18, panel);
                _rowCounts[i] = Label("0", new Rectangle(246, 4, 45, 30), 15, CardDeckLayout.Ink, TextFormatFlags.HorizontalCenter, panel);
                _rowPlus[i] = Button("+", new Rectangle(296, 5, 29, 29), () => Transfer(_rowIds[row], false), 18, panel);
                _rowMinus[i].MouseWheel += _deckScroll.DoMouseWheel;
                _rowPlus[i].MouseWheel += _deckScroll.DoMouseWheel;
            }
            _status = Label("", new Rectangle(606, 540, 347, 36), 11, CardDeckLayout.Gold, TextFormatFlags.HorizontalCenter);
            _status.DrawFormat = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
            Label("Máximo 3 copias por carta", new Rectangle(611, 582, 337, 22), 10, CardDeckLayout.Muted, TextFormatFlags.HorizontalCenter);
            _empty = Label("No tienes cartas en el álbum.\nGuarda cartas desde la mochila para empezar.", new Rectangle(87, 273, 450, 85), 12, CardDeckLayout.Muted, TextFormatFlags.HorizontalCenter);
            _deckEmpty = Label("Tu mazo está vacío.\nAñade cartas con el + de la izquierda.", new Rectangle(620, 278, 313, 90), 12, CardDeckLayout.Muted, TextFormatFlags.HorizontalCenter);
            foreach (DXLabel label in new[] { _empty, _deckEmpty })
                label.DrawFormat = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
            _tooltip = new DXControl { Parent = this, Size = new(232, 344), DrawTexture = true, BackColour = Color.FromArgb(18, 16, 12), Border = true, BorderColour = CardDeckLayout.Gold, Visible = false, IsControl = false, PassThrough = true };
            _preview = new(new(224, 336)) { Parent = _tooltip, Location = new(4, 4) };
            // Seeds a page list without a view so the first Refresh and the slot handlers have a
            // page to index.
            _pages = CardDeckPresentation.Pages(null, 0);
            Refresh();
        }

        /// <summary>
        /// Null event args count as a left click, so calls made without a real mouse event still
        /// pass.
        /// </summary>
        static bool Left(MouseEventArgs e) => e == null || e.Button == MouseButtons.Left;
        /// <summary>
        /// Creates a fixed-size, single-line Georgia label scaled by CEnvir.FontSize. Labels are
        /// non-interactive and pass-through, so clicks and wheel events reach the slot panel or row
        /// beneath them.
        /// </summary>
        DXLabel Label(string text, Rectangle r, float size, Color colour, TextFormatFlags align = TextFormatFlags.HorizontalCenter, DXControl parent = null)
        {
            return new DXLabel { Parent = parent ?? this, AutoSize = false, Location = r.Location, Size = r.Size, LocalizedText = text, Font = new("Georgia", CEnvir.FontSize(size)), ForeColour = colour, Outline = false, IsControl = false, PassThrough = true, DrawFormat = align | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding };
        }
        /// <summary>
        /// Shrinks the font one point at a time from the requested size until the measured text
        /// height fits the button height minus 2, never going below 8. For example, a 29-pixel
        /// button accepts the first size whose text is at most 27 pixels high. The old label font
        /// is disposed after the new one is assigned.
        /// </summary>
        void ButtonText(DXButton b, string text, float size)
        {
            b.Label.LocalizedText = text;
            Font prior = b.Label.Font;
            while (size > 8)
            {
                using (Font candidate = new("Georgia", CEnvir.FontSize(size)))
                    if (TextRenderer.MeasureText(text, candidate).Height <= b.Size.Height - 2)
                        break;
                size -= 1;
            }
            b.Label.Font = new("Georgia", CEnvir.FontSize(size));
            prior?.Dispose();
            b.Label.ForeColour = CardDeckLayout.Ink;
            b.Label.Outline = false;
            b.Label.DrawFormat = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
        }
        /// <summary>
        /// Creates a layout button whose action runs only on a left click.
        /// </summary>
        CardDeckButton Button(string text, Rectangle r, Action action, float size, DXControl parent = null)
        {
            CardDeckButton b = new(r) { Parent = parent ?? this };
            ButtonText(b, text, size);
            b.MouseClick += (o, e) => { if (Left(e)) action(); };
            return b;
        }
        /// <summary>
        /// Returns the view's entry for the card, or a new entry with only CardId set when the card
        /// is absent or there is no view. This lets callers read counts without null checks.
        /// </summary>
        CardDeckEntry Entry(int id) => _view?.Entries.FirstOrDefault(e => e.CardId == id) ?? new() { CardId = id };

        /// <summary>
        /// Ignores packets without entries. A non-open update is accepted only for the current
        /// session and a revision not older than the current one. For example, with revision 5
        /// held, a packet with revision 4 is dropped and one with revision 5 is applied. An open
        /// packet is always accepted.
        /// </summary>
        public void Apply(CardDeckState packet)
        {
            if (packet?.View?.Entries == null) return;
            if (!packet.Open && (_view == null || packet.View.SessionId != _view.SessionId || packet.View.Revision < _view.Revision)) return;
            _view = packet.View;
            // Any accepted state ends a pending transfer, including one the server rejected.
            _pending = false;
            if (packet.Open)
            {
                // Opening starts fresh: the "all" filter, first page, top of the deck list, and no
                // selection.
                _filter = 0; _page = 0; _deckScroll.Value = 0; _selected = 0;
                // Centres the window on the game area. Math.Max keeps the top-left corner on
                // screen when the window is larger than the game.
                Location = new(Math.Max(0, (GameScene.Game.Size.Width - Size.Width) / 2), Math.Max(0, (GameScene.Game.Size.Height - Size.Height) / 2));
                GameScene.Game.NPCBox.HideForCardAlbum();
                Visible = true; BringToFront();
            }
            // Server messages go to system chat, except save confirmations, which are not echoed.
            if (!string.IsNullOrEmpty(packet.Message) && !CardDeckPresentation.IsSaveConfirmation(packet.Message))
                GameScene.Game?.ReceiveChat(packet.Message, MessageType.System);
            Refresh();
        }
        /// <summary>
        /// Ignores close packets for another session. _view is cleared before Visible is set to
        /// false, so OnVisibleChanged sees no view and does not send a CardDeckClose back.
        /// </summary>
        public void CloseFromServer(CardDeckClosed packet)
        {
            if (_view?.SessionId != packet.SessionId) return;
            _view = null; _pending = false; HidePreview();
            Visible = false;
            GameScene.Game.NPCID = 0;
            if (!string.IsNullOrEmpty(packet.Message))
                GameScene.Game.ReceiveChat(packet.Message, MessageType.System);
        }
        /// <summary>
        /// Puts the close button back at its layout position after the base handler has run.
        /// </summary>
        public override void OnParentChanged(DXControl oldValue, DXControl newValue)
        {
            base.OnParentChanged(oldValue, newValue);
            if (CloseButton != null)
                CloseButton.Location = CardDeckLayout.Close.Location;
        }
        /// <summary>
        /// When the window hides while a view is still held, it drops the view and pending state
        /// and resets the NPC id. It then tells the server the session is closed, unless the player
        /// is an observer. The session id is captured before _view is cleared so the packet can
        /// carry it.
        /// </summary>
        public override void OnVisibleChanged(bool oldValue, bool newValue)
        {
            base.OnVisibleChanged(oldValue, newValue);
            if (newValue) return;
            HidePreview();
            if (_view == null) return;
            string session = _view.SessionId;
            _view = null;
            _pending = false;
            if (GameScene.Game != null)
                GameScene.Game.NPCID = 0;
            if (GameScene.Game != null && !GameScene.Game.Observer)
                CEnvir.Enqueue(new CardDeckClose { SessionId = session });
        }
        /// <summary>
        /// From a deck row, this finds the album page holding the card. If the current filter hides
        /// the card, it switches to filter 0 and rebuilds the pages to search again. From the
        /// album, it scrolls the deck list so the card is visible. The position is -1 when the card
        /// is not in the deck, and EnsureVisible receives that as is.
        /// </summary>
        void Select(int id, bool fromDeck = false)
        {
            _selected = id;
            if (fromDeck)
            {
                int target = _pages.FindIndex(p => p.Any(c => c.Id == id));
                if (target < 0)
                {
                    _filter = 0;
                    _pages.Clear();
                    _pages.AddRange(CardDeckPresentation.Pages(_view, 0));
                    target = _pages.FindIndex(p => p.Any(c => c.Id == id));
                }
                if (target >= 0) _page = target;
            }
            else
            {
                CardDefinition[] cards = CardDeckPresentation.DeckCards(_view);
                int position = Array.FindIndex(cards, c => c.Id == id);
                _deckScroll.Value = CardDeckScrollPresentation.EnsureVisible(position, _deckScroll.Value, cards.Length);
            }
            Refresh();
        }
        /// <summary>
        /// Ignored while a transfer is pending or for an index outside the five tabs. Changing the
        /// filter resets the page and clears the selection.
        /// </summary>
        void ChangeFilter(int filter)
        {
            if (_pending || filter < 0 || filter >= 5) return;
            _filter = filter; _page = 0; _selected = 0;
            Refresh();
        }
        /// <summary>
        /// The page is clamped, so moving back from page 0 or forward from the last page leaves it
        /// unchanged.
        /// </summary>
        void ChangePage(int change)
        {
            if (_pending) return;
            _page = Math.Clamp(_page + change, 0, _pages.Count - 1);
            _selected = 0;
            Refresh();
        }
        /// <summary>
        /// Rebuilds the pages for the current filter and clamps _page, because a new view or filter
        /// can shrink the page count. The selection is kept only when it is on the current page;
        /// otherwise it falls to the page's first card, or 0 on an empty page.
        /// </summary>
        void Refresh()
        {
            if (_pages == null) return;
            HidePreview();
            _pages.Clear();
            _pages.AddRange(CardDeckPresentation.Pages(_view, _filter));
            _page = Math.Clamp(_page, 0, _pages.Count - 1);
            if (!_pages[_page].Any(c => c.Id == _selected))
                _selected = _pages[_page].FirstOrDefault()?.Id ?? 0;
            _progress.LocalizedText = $"{_view?.Total ?? 0} / 40";
            // Fill width is 325 pixels times the total over 40, clamped to 0..1. For example, 20
            // cards gives 162.5, and Math.Round's default round-to-even gives 162 pixels. A total
            // over 40 still gives the full 325.
            _progressFill.Size = new((int)Math.Round(325d * Math.Clamp((_view?.Total ?? 0) / 40d, 0d, 1d)), 9);
            _summary.LocalizedText = $"Monstruos {CardDeckPresentation.TypeCount(_view, CardType.Monster)} · Magias {CardDeckPresentation.TypeCount(_view, CardType.Spell)} · Trampas {CardDeckPresentation.TypeCount(_view, CardType.Trap)} · Equipo {CardDeckPresentation.TypeCount(_view, CardType.Equip)}";
            _status.LocalizedText = CardDeckPresentation.Status(_view);
            // The status text turns green only when the view reports the deck as playable.
            _status.ForeColour = _view?.Playable == true ? Color.FromArgb(174, 211, 136) : CardDeckLayout.Gold;
            _folio.LocalizedText = $"— {_page + 1} / {_pages.Count} —";
            _empty.Visible = _pages[_page].Length == 0;
            _empty.LocalizedText = _filter == 0 ? "No tienes cartas en el álbum.\nGuarda cartas desde la mochila para empezar." : "No tienes cartas de esta categoría en el álbum.";
            for (int i = 0; i < _tabs.Length; i++) _tabs[i].Active = i == _filter;
            // Slots beyond the page length are hidden. Each visible slot shows its deck count out
            // of 3 and how many copies can still be added, and dims the card when none can.
            for (int slot = 0; slot < 6; slot++)
            {
                bool visible = slot < _pages[_page].Length;
                _slots[slot].Visible = visible;
                if (!visible) continue;
                CardDefinition card = _pages[_page][slot];
                CardDeckEntry entry = Entry(card.Id);
                long addable = CardDeckPresentation.Addable(_view, entry);
                _cards[slot].SetCard(card);
                _cards[slot].Dimmed = addable == 0;
                _cards[slot].SelectionVisible = card.Id == _selected;
                _counts[slot].LocalizedText = $"En mazo: {entry.Count}/3";
                _available[slot].LocalizedText = $"Puedes añadir: {addable}";
                _available[slot].ForeColour = addable > 0 ? CardDeckLayout.Gold : CardDeckLayout.Ink;
                _reasons[slot].LocalizedText = CardDeckPresentation.UnavailableReason(_view, entry);
                // Uses the missing colour when the deck holds more copies than are usable.
                _reasons[slot].ForeColour = entry.Count > entry.UsableCount ? CardDeckLayout.Missing : CardDeckLayout.Muted;
            }
            RefreshDeck();
        }
        /// <summary>
        /// Setting the scroll range can change the scroll value. _refreshingDeck is set around that
        /// call so the ValueChanged handler does not re-enter here, and try/finally clears it even
        /// if SetRange throws.
        /// </summary>
        void RefreshDeck()
        {
            CardDefinition[] deck = CardDeckPresentation.DeckCards(_view);
            _refreshingDeck = true;
            try { _deckScroll.SetRange(deck.Length); }
            finally { _refreshingDeck = false; }
            _deckEmpty.Visible = deck.Length == 0;
            for (int row = 0; row < _rows.Length; row++)
            {
                // Row n shows deck card Value + n. For example, a scroll value of 3 fills the rows
                // with deck cards 3 to 10. Rows past the end get null, are hidden, and store id 0.
                CardDefinition card = deck.Skip(_deckScroll.Value + row).FirstOrDefault();
                _rows[row].Visible = card != null;
                _rowIds[row] = card?.Id ?? 0;
                if (card == null) continue;
                CardDeckEntry entry = Entry(card.Id);
                _thumbnails[row].SetCard(card);
                _rowNames[row].LiteralText = card.Name;
                _rowCounts[row].LocalizedText = entry.Count.ToString();
                _rows[row].Selected = card.Id == _selected;
                // A row is flagged missing with the same rule as the album slots: more copies in
                // the deck than are usable.
                _rows[row].Missing = entry.Count > entry.UsableCount;
                _rowNames[row].ForeColour = _rows[row].Missing ? CardDeckLayout.Missing : CardDeckLayout.Ink;
            }
            RefreshActions();
        }
        /// <summary>
        /// Public entry point that only re-evaluates the enabled states, without rebuilding pages
        /// or rows.
        /// </summary>
        public void RefreshInventoryActions() => RefreshActions();
        /// <summary>
        /// busy is true only when a view exists and no change is pending, and every control here
        /// requires it. Add buttons also need an addable copy, minus buttons a copy in the deck,
        /// and paging a neighbouring page.
        /// </summary>
        void RefreshActions()
        {
            if (_pages == null) return;
            bool busy = _view != null && !_pending;
            for (int i = 0; i < 6; i++)
                _add[i].Enabled = busy && i < _pages[_page].Length && CardDeckPresentation.Addable(_view, Entry(_pages[_page][i].Id)) > 0;
            for (int i = 0; i < 8; i++)
            {
                _rowMinus[i].Enabled = busy && _rowIds[i] != 0 && Entry(_rowIds[i]).Count > 0;
                _rowPlus[i].Enabled = busy && _rowIds[i] != 0 && CardDeckPresentation.Addable(_view, Entry(_rowIds[i])) > 0;
            }
            _previous.Enabled = busy && _page > 0;
            _next.Enabled = busy && _page + 1 < _pages.Count;
            _deckScroll.Enabled = busy;
            foreach (CardDeckButton tab in _tabs) tab.Enabled = busy;
        }
        /// <summary>
        /// Returns without sending when there is no view, a change is pending, the id is 0, or the
        /// game is missing or in observer mode. The amount is computed only to check that at least
        /// one copy can move, since the packet always asks for one copy. Pending is set and the
        /// controls are disabled before the packet is enqueued. The current revision is sent along
        /// with it.
        /// </summary>
        void Transfer(int id, bool remove)
        {
            if (_view == null || _pending || id == 0 || GameScene.Game?.Observer != false) return;
            CardDeckEntry entry = Entry(id);
            long amount = remove ? entry.Count : CardDeckPresentation.Addable(_view, entry);
            if (amount < 1) return;
            _selected = id;
            _pending = true;
            HidePreview();
            RefreshActions();
            CEnvir.Enqueue(new CardDeckChange { SessionId = _view.SessionId, Revision = _view.Revision, CardId = id, Count = 1, Remove = remove });
        }
        /// <summary>
        /// Resetting _hoverId makes the next hover restart the delay. The null check covers calls
        /// made before the constructor has created the tooltip.
        /// </summary>
        void HidePreview()
        {
            _hoverId = 0;
            if (_tooltip != null) _tooltip.Visible = false;
        }
        /// <summary>
        /// Walks up from the control under the mouse until it reaches this window. Reaching a
        /// button stops the walk, so hovering + or − shows no preview. A slot panel resolves to its
        /// page card and a row to its stored id.
        /// </summary>
        public override void Process()
        {
            base.Process();
            if (!IsVisible || _view == null || _pending)
            {
                HidePreview();
                return;
            }
            int id = 0;
            DXControl control = MouseControl;
            while (control != null && control != this)
            {
                if (control is DXButton) break;
                int slot = Array.IndexOf(_slots, control);
                if (slot >= 0 && slot < _pages[_page].Length)
                {
                    id = _pages[_page][slot].Id;
                    break;
                }
                int row = Array.FindIndex(_rows, r => r == control);
                if (row >= 0)
                {
                    id = _rowIds[row];
                    break;
                }
                control = control.Parent;
            }
            if (id == 0)
            {
                HidePreview();
                return;
            }
            // Moving onto a different card restarts the 350 ms timer and hides the preview until
            // that time has passed.
            if (id != _hoverId)
            {
                _hoverId = id;
                _hoverSince = CEnvir.Now;
                _tooltip.Visible = false;
            }
            if (CEnvir.Now - _hoverSince < TimeSpan.FromMilliseconds(350)) return;
            if (!_tooltip.Visible)
            {
                // The preview card is set once each time it appears. The last argument is true
                // when CanReveal rejects the entry.
                _preview.SetCard(CardCatalog.GetById(id), false, !CardDeckPresentation.CanReveal(Entry(id)));
                _tooltip.Visible = true;
                _tooltip.BringToFront();
            }
            // Converts the screen mouse position to UI-scale units, then to window-local
            // coordinates. For example, with scale 1.5 a mouse X of 900 becomes 600 minus
            // DisplayArea.X. The position is updated every frame while the preview is shown.
            float scale = GameScene.Game?.UIScale ?? 1F;
            Point mouse = new((int)Math.Floor(CEnvir.MouseLocation.X / scale) - DisplayArea.X, (int)Math.Floor(CEnvir.MouseLocation.Y / scale) - DisplayArea.Y);
            _tooltip.Location = CardDeckLayout.PreviewPosition(mouse, Size, _tooltip.Size);
        }
        /// <summary>
        /// Builds the skin texture the size of the window the first time, or whenever it is
        /// invalid. The locked texture memory is wrapped in a Bitmap using the lock pitch as
        /// stride, so GDI+ draws straight into it. The texture is then presented every frame before
        /// the children draw.
        /// </summary>
        protected override void OnBeforeChildrenDraw()
        {
            base.OnBeforeChildrenDraw();
            if (!_skin.IsValid)
            {
                _skin = RenderingPipelineManager.CreateTexture(Size, RenderTextureFormat.A8R8G8B8, RenderTextureUsage.None, RenderTexturePool.Default);
                using (TextureLock data = RenderingPipelineManager.LockTexture(_skin, TextureLockMode.DiscardContents))
                using (Bitmap image = new(Size.Width, Size.Height, data.Pitch, PixelFormat.Format32bppPArgb, data.DataPointer))
                using (Graphics g = Graphics.FromImage(image))
                    CardDeckSkin.Draw(g);
            }
            PresentTexture(_skin, Parent, DisplayArea, Color.White, this);
        }
        /// <summary>
        /// Releases the texture and resets it to default, so the next draw builds it again.
        /// </summary>
        public override void DisposeTexture()
        {
            if (_skin.IsValid) RenderingPipelineManager.ReleaseTexture(_skin);
            _skin = default;
            base.DisposeTexture();
        }
    }
}
