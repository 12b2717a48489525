/*
 * Shows a card album window: a static helper cuts the card catalog into pages of up to six cards
 * for each tab, and the dialog shows one page of slots beside the selected card, with its album
 * and backpack counts and deposit or withdraw controls. Server packets drive the state. Apply
 * installs a view, and an opening packet also resets the tab, page and selection. CloseFromServer
 * drops the view, and hiding the window any other way sends a close request. Transfer sets a
 * pending flag and enqueues a request; the controls stay disabled until the next accepted Apply
 * clears it. A second static class paints a framed gradient scaled from a 240 by 360 design.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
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

namespace Client.Scenes.Views;

// Catalog, collection filter and pages for the Maestro de cartas book
internal static class CardAlbumCatalogPresentation
{
    /// <summary>
    /// Captions indexed by filter number 0 to 4, the same index Type maps and Refresh uses for the
    /// chapter heading; the constructor gives tab 0 a two-line caption instead.
    /// </summary>
    public static readonly string[] Tabs =
    {
        "Tu colección", "Monstruos", "Magias", "Trampas", "Equipo"
    };

    /// <summary>
    /// Card ids put ahead of the rest of the catalog in page order; the first one matches the
    /// default selection used by the dialog.
    /// </summary>
    private static readonly int[] First =
    {
        1010, 1007, 1002, 1006, 1008, 1004
    };

    /// <summary>
    /// Filter 0 means no type restriction; any value outside 0 to 4 throws, so callers range-check
    /// first, as ChangeFilter does.
    /// </summary>
    public static CardType? Type(int filter) =>
        filter switch
        {
            0 => null,
            1 => CardType.Monster,
            2 => CardType.Spell,
            3 => CardType.Trap,
            4 => CardType.Equip,
            _ => throw new ArgumentOutOfRangeException(nameof(filter))
        };

    /// <summary>
    /// Chunking happens per type group, so a page never mixes types and the last page of each type
    /// may be short; for example, 8 monsters and 3 spells with filter 0 give pages of 6, 2 and 3
    /// cards.
    /// </summary>
    public static List<CardDefinition[]> Pages(int filter)
    {
        var type = Type(filter);
        // Put the featured cards first, then group the full catalog by type
        var catalog = CardCatalog.GetAll();
        // GroupBy keeps groups in the order their keys are first met and keeps element order
        // inside each group, so featured cards lead their type's group and the first featured
        // card's type leads the pages.
        return First.Select(CardCatalog.GetById)
            .Concat(catalog.Where(c => !First.Contains(c.Id)))
            .Where(c => !type.HasValue || c.Type == type.Value)
            .GroupBy(c => c.Type)
            .SelectMany(group => group.Chunk(6))
            .ToList();
    }

    /// <summary>
    /// Same test as the Where in Pages; Refresh uses it to count progress over the whole catalog
    /// rather than over the pages.
    /// </summary>
    public static bool Includes(int filter, CardDefinition card)
    {
        return !Type(filter).HasValue || card.Type == Type(filter).Value;
    }
}

// No-title window sized for the open "Maestro de cartas" art
public sealed class CardAlbumDialog : DXWindow
{
    /// <summary>
    /// The list instance is kept for the dialog's life and refilled in place by Apply and
    /// ChangeFilter.
    /// </summary>
    private readonly List<CardDefinition[]> _pages;
    private readonly CardAlbumCardControl _hero;
    private readonly DXLabel _progress;
    private readonly DXLabel _chapter;
    private readonly DXLabel _folio;
    private readonly DXLabel _albumCount;
    private readonly DXLabel _bagCount;
    private readonly DXLabel _message;
    private readonly DXNumberTextBox _quantity;
    private readonly DXButton _minus, _plus, _deposit, _withdraw, _previous, _next;
    /// <summary>
    /// The slot arrays are parallel and indexed by position 0 to 5, matching the six-card page size
    /// from Pages.
    /// </summary>
    private readonly DXControl[] _slots = new DXControl[6];
    private readonly CardAlbumCardControl[] _cards = new CardAlbumCardControl[6];
    private readonly DXLabel[] _names = new DXLabel[6];
    private readonly DXLabel[] _counts = new DXLabel[6];
    private readonly DXLabel[] _states = new DXLabel[6];
    private readonly CardAlbumBookButton[] _tabs = new CardAlbumBookButton[5];
    /// <summary>
    /// Last accepted server view; null when no session is open, which leaves every action disabled.
    /// </summary>
    private CardAlbumView _view;
    private int _selected = 1010;
    private int _page;
    private int _filter;
    /// <summary>
    /// Set when a transfer is sent and cleared by the next accepted Apply or by closing; while set,
    /// slot clicks, paging, tab changes and new transfers are ignored.
    /// </summary>
    private bool _pending;
    /// <summary>
    /// Reentrancy guard: RefreshActions writes _quantity.Value, which raises ValueChanged, whose
    /// handler would otherwise call RefreshActions again.
    /// </summary>
    private bool _rendering;
    /// <summary>
    /// Default until the first draw, rebuilt whenever it is not valid, released in DisposeTexture.
    /// </summary>
    private RenderTexture _skin;

    public override WindowType Type => WindowType.None;
    public override bool CustomSize => true;
    public override bool AutomaticVisibility => false;

    public CardAlbumDialog()
    {
        HasTitle = false;
        HasFooter = false;
        HasTopBorder = false;
        Movable = true;
        Border = false;
        Size = CardAlbumLayout.WindowSize;
        BackColour = Color.FromArgb(23, 20, 15);

        Label("MAESTRO DE CARTAS · BICHON", new Rectangle(144, 45, 305, 18), 8F,
            CardAlbumLayout.Muted);
        Label("ÁLBUM DE CARTAS", new Rectangle(137, 64, 319, 38), 24F,
            CardAlbumLayout.Ink);

        CloseButton.DrawImage = false;
        CloseButton.DrawTexture = false;
        CloseButton.FixedSize = true;
        CloseButton.PixelDetect = false;
        CloseButton.Border = false;
        CloseButton.Size = CardAlbumLayout.Close.Size;
        CloseButton.Location = CardAlbumLayout.Close.Location;
        SetButtonLabel(CloseButton, "×", 24F);
        _progress = Label("0 / 21", new Rectangle(383, 133, 58, 26),
            11F, CardAlbumLayout.Ink);
        _chapter = Label("Tu colección", new Rectangle(150, 131, 229, 29),
            17F, CardAlbumLayout.Ink, TextFormatFlags.Left);
        for (int i = 0; i < _tabs.Length; i++)
        {
            // Copy of the loop index so each click handler captures its own tab number.
            int filter = i;
            var tab = new CardAlbumBookButton(CardAlbumLayout.Tab(i), true) { Parent = this };
            SetButtonLabel(tab, i == 0 ? "Tu\ncolección" : CardAlbumCatalogPresentation.Tabs[i],
                10F);
            tab.Label.DrawFormat = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix;
            tab.MouseClick += (_, e) =>
            {
                // A null event argument is treated the same as a left click.
                if (e is null || e.Button == MouseButtons.Left) ChangeFilter(filter);
            };
            _tabs[i] = tab;
        }

        for (int slot = 0; slot < 6; slot++)
        {
            int local = slot;
            var bounds = CardAlbumLayout.Slot(slot);
            var button = new DXControl
            {
                Parent = this,
                Location = bounds.Location,
                Size = bounds.Size,
                DrawTexture = false,
                Border = false,
                IsControl = true
            };
            _slots[slot] = button;
            button.MouseClick += (_, e) =>
            {
                // Slots past the current page's length are hidden by Refresh, and this length
                // check keeps such clicks from indexing past the page.
                if ((e is null || e.Button == MouseButtons.Left) && !_pending
                    && local < _pages[_page].Length)
                    Select(_pages[_page][local].Id);
            };
            _cards[slot] = new CardAlbumCardControl(CardAlbumLayout.SlotArt.Size)
            {
                Parent = button,
                Location = CardAlbumLayout.SlotArt.Location
            };
            _names[slot] = Label("", new Rectangle(-2, 137, 102, 28), 8F,
                CardAlbumLayout.Ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix, button);
            // Clears the SingleLine flag that the Label helper always adds, so long card names can
            // wrap inside the 28-pixel plate.
            _names[slot].DrawFormat &= ~TextFormatFlags.SingleLine;
            _states[slot] = Label("", new Rectangle(-2, 165, 102, 13), 7F,
                CardAlbumLayout.Muted, TextFormatFlags.HorizontalCenter, button);
            _counts[slot] = Label("", new Rectangle(29, 115, 40, 18), 10F,
                CardAlbumLayout.Gold, TextFormatFlags.HorizontalCenter, button);
            // The count badge has its own background and border; Refresh shows it only when the
            // album holds at least one copy.
            _counts[slot].DrawTexture = true;
            _counts[slot].BackColour = Color.FromArgb(32, 29, 21);
            _counts[slot].Border = true;
            _counts[slot].BorderColour = Color.FromArgb(189, 161, 106);
        }

        _previous = Small("‹", CardAlbumLayout.Previous, () => ChangePage(-1));
        _folio = Label("1 / 5", new Rectangle(218, 551, 147, 26), 12F,
            CardAlbumLayout.Ink);
        _next = Small("›", CardAlbumLayout.Next, () => ChangePage(1));

        Label("CARTA SELECCIONADA", new Rectangle(519, 75, 280, 22), 12F,
            CardAlbumLayout.Ink);
        _hero = new CardAlbumCardControl(CardAlbumLayout.Hero.Size)
        {
            Parent = this,
            Location = CardAlbumLayout.Hero.Location
        };
        Label("En el álbum", new Rectangle(516, 442, 129, 18), 10F,
            CardAlbumLayout.Ink);
        Label("En la mochila", new Rectangle(668, 442, 127, 18), 10F,
            CardAlbumLayout.Ink);
        _albumCount = Label("0", new Rectangle(516, 459, 129, 30), 19F,
            CardAlbumLayout.Ink);
        _bagCount = Label("0", new Rectangle(668, 459, 127, 30), 19F,
            CardAlbumLayout.Ink);
        Label("Copias", new Rectangle(527, 504, 58, 28), 12F,
            CardAlbumLayout.Ink);
        // _quantity is assigned just below; the lambda reads it only when clicked, after
        // construction has finished.
        _minus = Small("−", CardAlbumLayout.Minus,
            () => SetQuantity(_quantity.Value - 1));
        // Starts at 1 to 99; RefreshActions later lowers MaxValue to what the selected card can
        // move.
        _quantity = new DXNumberTextBox
        {
            Parent = this,
            Location = new Point(623, 506),
            Size = new Size(69, 24),
            MinValue = 1,
            MaxValue = 99,
            Value = 1,
            Border = false,
            BackColour = Color.FromArgb(23, 22, 19),
            ForeColour = CardAlbumLayout.Gold
        };
        _quantity.TextBox.Font = new Font("Georgia", CEnvir.FontSize(15F));
        _quantity.TextBox.TextAlign = HorizontalAlignment.Right;
        _quantity.TextBox.BackColor = Color.FromArgb(23, 22, 19);
        _quantity.TextBox.ForeColor = CardAlbumLayout.Gold;
        // Typed edits re-evaluate button states; skipped while RefreshActions itself is writing
        // the value.
        _quantity.ValueChanged += (_, _) =>
        {
            if (!_rendering) RefreshActions();
        };
        _plus = Small("+", CardAlbumLayout.Plus,
            () => SetQuantity(_quantity.Value + 1));
        _deposit = Action("Guardar", CardAlbumLayout.StoreButton, () => Transfer(false));
        _withdraw = Action("Extraer", CardAlbumLayout.TakeButton, () => Transfer(true));
        Label("Al extraer, la carta vuelve a tu mochila.",
            new Rectangle(511, 591, 293, 20), 9F, CardAlbumLayout.Muted);
        _message = Label("", new Rectangle(504, 612, 300, 26), 8F, CardAlbumLayout.Ink);
        _message.DrawFormat = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
            | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix;

        Label("Las cartas extraídas se pueden intercambiar",
            new Rectangle(151, 617, 299, 25), 8F, CardAlbumLayout.Muted);
        Label("Colección del personaje", new Rectangle(614, 635, 184, 18), 8F,
            CardAlbumLayout.Muted, TextFormatFlags.Right);

        // Built last because Refresh reads _pages and returns early while it is null.
        _pages = CardAlbumCatalogPresentation.Pages(_filter);
        Refresh();
    }

    /// <summary>
    /// Every label gets VerticalCenter, SingleLine, NoPrefix and NoPadding added to the given
    /// horizontal alignment, and is parented to the dialog unless a slot button is passed.
    /// </summary>
    private DXLabel Label(string text, Rectangle bounds, float size, Color colour,
        TextFormatFlags align = TextFormatFlags.HorizontalCenter, DXControl parent = null)
    {
        return new DXLabel
        {
            Parent = parent ?? this,
            AutoSize = false,
            Location = bounds.Location,
            Size = bounds.Size,
            LocalizedText = text,
            Font = new Font("Georgia", CEnvir.FontSize(size)),
            ForeColour = colour,
            Outline = false,
            IsControl = false,
            PassThrough = true,
            DrawFormat = align | TextFormatFlags.VerticalCenter
                | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix
                | TextFormatFlags.NoPadding
        };
    }

    private void SetButtonLabel(DXButton button, string text, float size)
    {
        button.Label.LocalizedText = text;
        // Disposes the label's previous font before assigning a new one.
        button.Label.Font?.Dispose();
        button.Label.Font = new Font("Georgia", CEnvir.FontSize(size));
        button.Label.ForeColour = CardAlbumLayout.Gold;
        button.Label.Outline = false;
        button.Label.DrawFormat = TextFormatFlags.HorizontalCenter
            | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix
            | TextFormatFlags.SingleLine;
    }

    private DXButton Small(string text, Rectangle r, Action action)
    {
        var button = new CardAlbumBookButton(r, false) { Parent = this };
        // Buttons at most 32 pixels tall get a 17-point glyph, taller ones 22 points.
        SetButtonLabel(button, text, r.Height <= 32 ? 17F : 22F);
        button.MouseClick += (_, e) =>
        {
            if (e is null || e.Button == MouseButtons.Left) action();
        };
        return button;
    }

    private DXButton Action(string text, Rectangle r, Action action)
    {
        var button = new CardAlbumBookButton(r, false) { Parent = this };
        SetButtonLabel(button, text, 14F);
        button.MouseClick += (_, e) =>
        {
            if (e is null || e.Button == MouseButtons.Left) action();
        };
        return button;
    }

    /// <summary>
    /// An open packet is always accepted and resets tab, page, selection and quantity, then centres
    /// and shows the window. Other packets need the current session id and a revision not older
    /// than the current one; with revision 5 held, an update with 4 is dropped and one with 5 is
    /// applied.
    /// </summary>
    public void Apply(CardAlbumState packet)
    {
        if (packet?.View?.Entries is null)
            return;
        // Updates for a closed or different session are stale
        if (!packet.Open && (_view is null
            || packet.View.SessionId != _view.SessionId))
            return;
        // _view is non-null here, because a non-open packet with no current view has already
        // returned above.
        if (!packet.Open && packet.View.Revision < _view.Revision)
            return;
        _view = packet.View;
        // Any accepted state ends a pending transfer, whatever it contains.
        _pending = false;
        if (packet.Open)
        {
            _filter = 0;
            _pages.Clear();
            _pages.AddRange(CardAlbumCatalogPresentation.Pages(0));
            _page = 0;
            _selected = 1010;
            SetQuantity(1);
            // Centres on the game area, clamped at 0; a 1024-wide game and 800-wide window give x
            // = (1024 - 800) / 2 = 112, and a wider window stays at 0.
            Location = new Point(
                Math.Max(0, (GameScene.Game.Size.Width - Size.Width) / 2),
                Math.Max(0, (GameScene.Game.Size.Height - Size.Height) / 2));
            GameScene.Game.NPCBox.HideForCardAlbum();
            Visible = true;
            BringToFront();
        }
        // Replaced on every accepted packet, so a null message clears the previous text.
        _message.LocalizedText = packet.Message ?? "";
        Refresh();
    }

    public void CloseFromServer(CardAlbumClosed packet)
    {
        if (_view?.SessionId != packet.SessionId) return;
        // Clearing _view before hiding makes OnVisibleChanged return early, so no close request is
        // echoed back to the server.
        _view = null;
        _pending = false;
        Visible = false;
        GameScene.Game.NPCID = 0;
        if (!string.IsNullOrEmpty(packet.Message))
            GameScene.Game.ReceiveChat(packet.Message, MessageType.System,
                (List<ClientUserItem>)null);
    }

    public override void OnParentChanged(DXControl oldValue, DXControl newValue)
    {
        base.OnParentChanged(oldValue, newValue);
        // Keep the close button at its layout position after reparenting
        if (CloseButton != null)
            CloseButton.Location = CardAlbumLayout.Close.Location;
    }

    /// <summary>
    /// Hiding by any other route ends the session locally and, unless observing, sends a close
    /// request; the id is copied first because _view is cleared before the send.
    /// </summary>
    public override void OnVisibleChanged(bool oldValue, bool newValue)
    {
        base.OnVisibleChanged(oldValue, newValue);
        if (newValue || _view is null) return;
        string sessionId = _view.SessionId;
        _view = null;
        _pending = false;
        if (GameScene.Game != null) GameScene.Game.NPCID = 0;
        if (GameScene.Game is not null && !GameScene.Game.Observer)
            CEnvir.Enqueue(new CardAlbumClose { SessionId = sessionId });
    }

    /// <summary>
    /// A card missing from the view yields a new entry carrying only its id, so callers never get
    /// null.
    /// </summary>
    private CardAlbumEntry Entry(int id)
    {
        return _view?.Entries?.FirstOrDefault(c => c.CardId == id)
            ?? new CardAlbumEntry { CardId = id };
    }

    /// <summary>
    /// Each new selection resets the quantity to 1 and clears the status message.
    /// </summary>
    private void Select(int id)
    {
        _selected = id;
        SetQuantity(1);
        _message.LocalizedText = "";
        Refresh();
    }

    private void ChangePage(int change)
    {
        if (_pending) return;
        // Clamped to the valid range, so at either end the same page stays and its first card is
        // reselected; with 3 pages, page 2 plus 1 stays 2.
        _page = Math.Clamp(_page + change, 0, _pages.Count - 1);
        Select(_pages[_page][0].Id);
    }

    private void ChangeFilter(int filter)
    {
        // Ignores clicks on the active tab and indexes outside the tab range.
        if (_pending || filter == _filter || filter < 0 || filter >= _tabs.Length) return;
        _filter = filter;
        _pages.Clear();
        _pages.AddRange(CardAlbumCatalogPresentation.Pages(filter));
        _page = 0;
        Select(_pages[0][0].Id);
    }

    private void SetQuantity(long value)
    {
        if (_quantity == null) return;
        // Math.Clamp throws when the minimum exceeds the maximum, so the upper bound is kept at 1
        // or more.
        _quantity.Value = Math.Clamp(value, 1,
            Math.Max(1, _quantity.MaxValue));
        RefreshActions();
    }

    private void Refresh()
    {
        if (_pages is null) return;
        var filtered = CardCatalog.GetAll()
            .Where(c => CardAlbumCatalogPresentation.Includes(_filter, c)).ToArray();
        // Counts only cards with album copies among those the filter includes; 7 of 21 shows "7 /
        // 21".
        _progress.LocalizedText = $"{filtered.Count(c => Entry(c.Id).AlbumCount > 0)} / {filtered.Length}";
        _chapter.LocalizedText = CardAlbumCatalogPresentation.Tabs[_filter];
        for (int i = 0; i < _tabs.Length; i++)
            _tabs[i].Active = i == _filter;
        _folio.LocalizedText = $"— {_page + 1} / {_pages.Count} —";
        for (int slot = 0; slot < 6; slot++)
        {
            bool exists = slot < _pages[_page].Length;
            _slots[slot].Visible = exists;
            if (!exists) continue;
            var card = _pages[_page][slot];
            var entry = Entry(card.Id);
            _cards[slot].SetCard(card, entry.AlbumCount == 0, false);
            _names[slot].LiteralText = card.Name;
            // Precedence is album copies, then backpack copies, then discovered, then not yet
            // obtained.
            _states[slot].LocalizedText = entry.AlbumCount > 0 ? "En colección"
                : entry.InventoryCount > 0 ? "En mochila"
                : entry.Discovered ? "Sin copias" : "Sin conseguir";
            // Green marks a card held only in the backpack, ready to be stored.
            _states[slot].ForeColour = entry.AlbumCount == 0 && entry.InventoryCount > 0
                ? Color.FromArgb(48, 77, 45) : CardAlbumLayout.Muted;
            _counts[slot].LocalizedText = $"×{entry.AlbumCount}";
            _counts[slot].Visible = entry.AlbumCount > 0;
            bool selected = card.Id == _selected;
            _cards[slot].SelectionVisible = selected;
            _slots[slot].DrawTexture = selected;
            _slots[slot].BackColour = selected ? CardAlbumSelectionStyle.SlotWash : Color.Transparent;
            _names[slot].BackColour = selected ? CardAlbumSelectionStyle.NamePlate : Color.Transparent;
            _names[slot].ForeColour = selected ? CardAlbumSelectionStyle.NameInk : CardAlbumLayout.Ink;
        }

        var selectedEntry = Entry(_selected);
        // Hero identity is always visible; ownership controls only the reveal
        _hero.SetCard(CardCatalog.GetById(_selected), false,
            !CardAlbumPreviewPresentation.CanReveal(selectedEntry));
        _albumCount.LocalizedText = selectedEntry.AlbumCount.ToString();
        _bagCount.LocalizedText = selectedEntry.InventoryCount.ToString();
        RefreshActions();
    }

    public bool TransferPending => _pending;

    public void RefreshInventoryActions() => RefreshActions();

    /// <summary>
    /// MaxValue is min(99, max(1, depositable, withdrawable)). With 3 depositable and 0
    /// withdrawable it is 3, a quantity of 5 drops to 3, and only Guardar is enabled; with both 0
    /// it is 1 and both stay off. Nothing is enabled without a view, during a transfer, or while an
    /// inventory deposit is pending.
    /// </summary>
    private void RefreshActions()
    {
        if (_quantity is null || _deposit is null || _rendering) return;
        _rendering = true;
        try
        {
            var entry = Entry(_selected);
            _quantity.MaxValue = Math.Min(99,
                Math.Max(1, Math.Max(entry.DepositableCount, entry.WithdrawableCount)));
            _quantity.Value = Math.Clamp(_quantity.Value, 1, _quantity.MaxValue);
            bool ready = _view is not null && !_pending
                && !(GameScene.Game?.InventoryAlbumDepositPending ?? false);
            _quantity.Enabled = ready;
            _minus.Enabled = ready && _quantity.Value > 1;
            _plus.Enabled = ready && _quantity.Value < _quantity.MaxValue;
            _deposit.Enabled = ready && entry.DepositableCount >= _quantity.Value;
            _withdraw.Enabled = ready && entry.WithdrawableCount >= _quantity.Value;
            _previous.Enabled = ready && _page > 0;
            _next.Enabled = ready && _page + 1 < _pages.Count;
            foreach (var tab in _tabs) tab.Enabled = ready;
        }
        finally
        {
            // The finally resets the guard even if an update throws, so later refreshes are not
            // blocked.
            _rendering = false;
        }
    }

    private void Transfer(bool withdraw)
    {
        // The same conditions are checked again at send time, since a click can arrive after the
        // state changed.
        if (_view is null || _pending || GameScene.Game.Observer
            || GameScene.Game.InventoryAlbumDepositPending)
            return;
        var entry = Entry(_selected);
        int count = (int)_quantity.Value;
        // Re-checks the count against the chosen direction, so a transfer larger than the entry
        // allows is never sent.
        if (count < 1 || (withdraw ? entry.WithdrawableCount : entry.DepositableCount) < count)
            return;
        // Pending is set before RefreshActions so every control disables at once; the message
        // stays until the next Apply replaces it.
        _pending = true;
        _message.LocalizedText = "Guardando cambios…";
        RefreshActions();
        // The request carries the session id and revision of the view the choice was made on.
        CEnvir.Enqueue(new CardAlbumTransfer
        {
            SessionId = _view.SessionId,
            Revision = _view.Revision,
            CardId = _selected,
            Count = count,
            Withdraw = withdraw
        });
    }

    protected override void OnBeforeChildrenDraw()
    {
        base.OnBeforeChildrenDraw();
        // The art is drawn once into a locked texture: a premultiplied ARGB Bitmap wraps the
        // texture memory using its pitch as stride, so GDI+ writes straight into it. The using
        // declarations dispose graphics, bitmap and lock in reverse order when this block ends,
        // before the texture is presented.
        if (!_skin.IsValid)
        {
            // No title bar: draw the complete album art into the window surface
            _skin = RenderingPipelineManager.CreateTexture(Size,
                RenderTextureFormat.A8R8G8B8, RenderTextureUsage.None, RenderTexturePool.Default);
            using var texture = RenderingPipelineManager.LockTexture(_skin, TextureLockMode.WriteOnly);
            using var bitmap = new Bitmap(Size.Width, Size.Height, texture.Pitch,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb, texture.DataPointer);
            using var graphics = Graphics.FromImage(bitmap);
            CardAlbumSkin.Draw(graphics);
        }
        PresentTexture(_skin, Parent, DisplayArea, Color.White, this);
    }

    public override void DisposeTexture()
    {
        // Resetting to default makes the next draw rebuild the art.
        if (_skin.IsValid) RenderingPipelineManager.ReleaseTexture(_skin);
        _skin = default;
        base.DisposeTexture();
    }
}

// Framed gradient background scaled to the given size
internal static class CardAlbumHiddenSkin
{
    /// <summary>
    /// Drawn in a 240 by 360 design space scaled to size; 120 by 180 halves every coordinate. The
    /// gradient centre at 120, 155 sits above the vertical middle of 180, and the saved state is
    /// restored in finally so the caller's transform is untouched.
    /// </summary>
    public static void Draw(Graphics g, Size size)
    {
        var oldTransform = g.Save();
        try
        {
            g.ScaleTransform(size.Width / 240F, size.Height / 360F);
            var bounds = new Rectangle(10, 10, 220, 340);
            using var path = new GraphicsPath();
            path.AddRectangle(bounds);
            using var background = new PathGradientBrush(path);
            background.CenterPoint = new PointF(120F, 155F);
            background.CenterColor = Color.FromArgb(41, 38, 31);
            background.SurroundColors = new[] { Color.FromArgb(19, 18, 15) };
            g.FillRectangle(background, bounds);
            using var outer = new Pen(Color.FromArgb(70, 61, 42));
            using var inner = new Pen(Color.FromArgb(43, 39, 29));
            g.DrawRectangle(outer, bounds);
            g.DrawRectangle(inner, new Rectangle(16, 16, 208, 328));
        }
        finally
        {
            g.Restore(oldTransform);
        }
    }
}
