/*
 * Shows a death dialog that offers a free town revive or a local revive costing GameGold. The
 * constructor lays the controls out on a plain window, then InitialisePendingStyle places the same
 * controls again on styled artwork, and Draw uses that styled frame whenever it exists. Either
 * send action sets a pending flag that disables both buttons. ConfirmRevive or the next
 * ShowForDeath clears the flag. RefreshBalance derives both buttons' enabled state from the flag
 * and the current GameGold.
 */
using System.Drawing;
using System.Windows.Forms;
using Shared.Rendering;
using Client.Controls;
using Client.Envir;
using Client.UserModels;
using Library;
using Library.Network.ClientPackets;

namespace Client.Scenes.Views;

/// <summary>
/// Death dialog shown when the player's health reaches zero.
/// Offers two revive options:
///   • Town Revive — free
///   • Local Revive — costs 50 GameGold
/// </summary>
public sealed class ReviveDialog : DXWindow
{
    /// <summary>
    /// Used in the button captions, in RefreshBalance's affordability check, and again when the
    /// local revive is sent.
    /// </summary>
    private const long LocalReviveCost = 50;

    /// <summary>
    /// Null only until the constructor's final step. Draw falls back to the base window while it is
    /// null.
    /// </summary>
    private SakuraPendingStyle pendingStyle;

    private readonly DXLabel _messageLabel;
    private readonly DXLabel _balanceLabel;
    private readonly DXButton _townButton;
    private readonly DXButton _localButton;
    /// <summary>
    /// While set, both buttons stay disabled and both send methods return immediately.
    /// </summary>
    private bool _requestPending;

    /// <summary>
    /// Must run after the controls are created, because it moves and resizes them and replaces the
    /// captions set in the constructor.
    /// </summary>
    private void InitialisePendingStyle()
    {
        pendingStyle = new SakuraPendingStyle(
            this,
            "Resurrección",
            new Size(360, 242));
        SakuraSocialArtwork artwork = pendingStyle.Art;
        CloseButton.Visible = false;
        artwork.Label(_messageLabel, new Rectangle(24, 80, 312, 34), 9.5F, null, true, false, true);
        artwork.Button(_townButton, new Rectangle(34, 122, 292, 28), "Revivir en ciudad", true, null);
        artwork.Button(_localButton, new Rectangle(34, 158, 292, 28), $"Revivir aquí ({LocalReviveCost} GG)", true, null);
        artwork.Label(_balanceLabel, new Rectangle(24, 200, 312, 24), 9F, SakuraSocialArtwork.Gold, true);
    }

    /// <summary>
    /// The styled frame replaces the base window drawing. Child controls are still drawn after it,
    /// between the same before and after hooks.
    /// </summary>
    public override void Draw()
    {
        if (pendingStyle == null)
        {
            base.Draw();
            return;
        }
        if (!IsVisible)
        {
            return;
        }
        OnBeforeDraw();
        pendingStyle.Frame();
        OnBeforeChildrenDraw();
        DrawChildControls();
        OnAfterDraw();
    }

    /// <summary>
    /// Releases the style's resources together with the window's own texture.
    /// </summary>
    public override void DisposeTexture()
    {
        pendingStyle?.Release();
        base.DisposeTexture();
    }

    public override WindowType Type => WindowType.None;
    public override bool CustomSize => false;
    public override bool AutomaticVisibility => false;

    #region Constructor

    public ReviveDialog()
    {
        TitleLabel.Text = "RESURRECCIÓN";
        HasFooter = true;
        Movable = true;
        Border = true;
        CloseButton.Visible = false;

        // The positions below are offsets from ClientArea. The styled layout later overrides them.
        SetClientSize(new Size(285, 112));

        // Info text
        _messageLabel = new DXLabel
        {
            Parent = this,
            Text = "Has caído en combate. Elige dónde revivir:",
            ForeColour = Color.Wheat,
            Outline = true,
            OutlineColour = Color.Black,
            IsControl = false,
            Location = new Point(ClientArea.X + 12, ClientArea.Y + 10),
        };

        // Town revive button (free)
        _townButton = new DXButton
        {
            Parent = this,
            Location = new Point(ClientArea.X + 12, ClientArea.Y + 39),
            Size = new Size(123, DefaultHeight),
            LabelStyle = ButtonLabelStyle.Gold,
        };
        _townButton.Label.Text = "REVIVIR EN CIUDAD";
        // The handler does not check which mouse button was pressed.
        _townButton.MouseClick += (_, _) => SendTownRevive();

        // Local revive button (costs GG)
        _localButton = new DXButton
        {
            Parent = this,
            Location = new Point(ClientArea.X + 149, ClientArea.Y + 39),
            Size = new Size(123, DefaultHeight),
            LabelStyle = ButtonLabelStyle.Gold,
        };
        _localButton.Label.Text = $"REVIVIR AQUÍ ({LocalReviveCost} GG)";
        _localButton.MouseClick += (_, _) => SendLocalRevive();

        // Balance display
        _balanceLabel = new DXLabel
        {
            Parent = this,
            ForeColour = Constants.PrimaryColour,
            Outline = true,
            OutlineColour = Color.Black,
            IsControl = false,
            Location = new Point(ClientArea.X + 12, ClientArea.Y + 78),
        };

        // The balance is 0 when no game or user exists yet, so the local button starts disabled
        // until a later refresh.
        RefreshBalance();
        InitialisePendingStyle();
    }

    #endregion

    #region Public API

    /// <summary>Show the dialog when the player dies and refresh balance.</summary>
    public void ShowForDeath()
    {
        // A new death clears any flag left over from an earlier revive request.
        _requestPending = false;
        RefreshBalance();
        Visible = true;
        BringToFront();
    }

    /// <summary>
    /// Clearing the flag here matters because nothing else re-enables the buttons while the dialog
    /// is reused.
    /// </summary>
    public void ConfirmRevive()
    {
        _requestPending = false;
        Visible = false;
    }

    /// <summary>Update the balance display and local-revive affordability.</summary>
    public void RefreshBalance()
    {
        // A missing game, user or GameGold is treated as a balance of 0.
        long balance = GameScene.Game?.User?.GameGold?.Amount ?? 0;
        _balanceLabel.Text = $"Saldo: {balance:N0} GameGold";
        // A balance of 49 disables the local button and a balance of 50 enables it. Both buttons
        // stay disabled while a request is pending.
        _localButton.Enabled = !_requestPending && balance >= LocalReviveCost;
        _townButton.Enabled = !_requestPending;
    }

    #endregion

    #region Private helpers

    private void SendTownRevive()
    {
        if (_requestPending) return;
        // The flag is set before refreshing, so both buttons are disabled before the packet is
        // queued.
        _requestPending = true;
        RefreshBalance();
        CEnvir.Enqueue(new TownRevive());
        // The flag holds until ConfirmRevive (or the next death), so a second click sends nothing.
    }

    private void SendLocalRevive()
    {
        if (_requestPending) return;
        // The balance is read again at click time, since it may have dropped since the last
        // refresh. Too little sends no packet, posts a chat notice and refreshes the buttons.
        long balance = GameScene.Game?.User?.GameGold?.Amount ?? 0;
        if (balance < LocalReviveCost)
        {
            GameScene.Game.ReceiveChat($"Necesitas {LocalReviveCost:N0} GameGold para revivir aquí.", MessageType.System);
            RefreshBalance();
            return;
        }
        _requestPending = true;
        RefreshBalance();
        // Sent only after the flag is set and the buttons are disabled, mirroring the town path.
        CEnvir.Enqueue(new LocalRevive());
    }

    #endregion
}
