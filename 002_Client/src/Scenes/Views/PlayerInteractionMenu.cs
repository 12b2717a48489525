/*
 * Provides a context menu of six actions for another player on the map. PlayerInteractionLayout
 * holds the fixed geometry of the 220×336 frame, the button captions, the on-screen placement and
 * the face-to-face check used for trade. The menu loads an optional artwork library and falls back
 * to bordered flat controls when the file is missing or has the wrong size. ShowFor stores the
 * target, fills in the labels and places the menu near the cursor. Each button goes through
 * Execute, which checks the target again, enforces the observer and trade rules, hides the menu,
 * and then sends a packet or opens a dialog. Process hides the menu whenever the target stops
 * qualifying.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Client.Models;
using Library;
using Library.Network.ClientPackets;
using Shared.Rendering;

namespace Client.Scenes.Views;

#region Zircon artwork layout
internal static class PlayerInteractionLayout
{
    /// <summary>
    /// Every rectangle below is in frame coordinates, measured from the menu's top-left corner.
    /// </summary>
    internal static readonly Size FrameSize = new Size(220, 336);
    internal static readonly Rectangle Name = new Rectangle(13, 10, 163, 23);
    internal static readonly Rectangle Details = new Rectangle(12, 43, 196, 19);
    internal static readonly Rectangle Close = new Rectangle(180, 8, 31, 31);
    /// <summary>
    /// The constructor casts each index from 0 to 5 to PlayerInteractionAction, so every index
    /// needs both a Button rectangle and a Caption case.
    /// </summary>
    internal const int ActionCount = 6;

    /// <summary>
    /// Rows are 28 px tall and start 39 or 40 px apart. An index outside 0–5 throws.
    /// </summary>
    internal static Rectangle Button(int index) => index switch
    {
        0 => new Rectangle(28, 81, 164, 28),
        1 => new Rectangle(28, 121, 164, 28),
        2 => new Rectangle(28, 160, 164, 28),
        3 => new Rectangle(28, 199, 164, 28),
        4 => new Rectangle(28, 238, 164, 28),
        5 => new Rectangle(28, 277, 164, 28),
        _ => throw new ArgumentOutOfRangeException(nameof(index)),
    };

    /// <summary>
    /// Returns the label shown to the user for each action. An unlisted action throws, which would
    /// make the constructor fail.
    /// </summary>
    internal static string Caption(PlayerInteractionAction action) => action switch
    {
        PlayerInteractionAction.Inspect => "Inspeccionar",
        PlayerInteractionAction.InviteGroup => "Invitar a grupo",
        PlayerInteractionAction.Trade => "Comerciar",
        PlayerInteractionAction.Message => "Enviar mensaje",
        PlayerInteractionAction.AddFriend => "Añadir amigo",
        PlayerInteractionAction.CardDuel => "Duelo de cartas",
        _ => throw new ArgumentOutOfRangeException(nameof(action)),
    };

    /// <summary>
    /// Keeps the whole frame inside the viewport. With a 1024-wide viewport, x is limited to 804.
    /// If the viewport is smaller than the frame, Math.Max pins the frame to 0.
    /// </summary>
    internal static Point ClampLocation(Point location, Size viewport) =>
        new Point(Math.Clamp(location.X, 0, Math.Max(0, viewport.Width - FrameSize.Width)),
                  Math.Clamp(location.Y, 0, Math.Max(0, viewport.Height - FrameSize.Height)));

    /// <summary>
    /// Places the menu 8 px right of and below the cursor, and flips to the other side on an axis
    /// that would overflow. In a 1024×768 viewport with the mouse at (900,100), 900+8+220 exceeds
    /// 1024, so x becomes 672, while y stays 108.
    /// </summary>
    internal static Point PlaceNear(Point mouse, Size viewport) =>
        ClampLocation(new Point(
            mouse.X + 8 + FrameSize.Width <= viewport.Width ? mouse.X + 8 : mouse.X - FrameSize.Width - 8,
            mouse.Y + 8 + FrameSize.Height <= viewport.Height ? mouse.Y + 8 : mouse.Y - FrameSize.Height - 8),
            viewport);

    /// <summary>
    /// Both players must face opposite directions, meaning their directions differ by 4 mod 8. The
    /// target must also stand on the tile one step ahead of the user. For example, a user at
    /// (10,10) facing 2 and a target at (11,10) facing 6 passes.
    /// </summary>
    internal static bool FacingForTrade(Point user, int facing, Point target, int targetFacing)
    {
        // MirDirection is clock-wise from north: 0 up, 1 up-right, 2 right, ... 7 up-left.
        if (facing is < 0 or > 7 || targetFacing != (facing + 4) % 8) return false;
        // A horizontal direction may have a north/south tile component; use its horizontal axis.
        int x = facing is 1 or 2 or 3 ? 1 : facing is 5 or 6 or 7 ? -1 : 0;
        // South-facing directions 3, 4 and 5 step +1 in y, and north-facing directions 0, 1 and 7
        // step −1, which matches screen coordinates.
        int y = facing is 3 or 4 or 5 ? 1 : facing is 0 or 1 or 7 ? -1 : 0;
        return target == new Point(user.X + x, user.Y + y);
    }
}
#endregion

/// <summary>Right-click context menu over another player. Every command delegates to existing packets/dialogs.</summary>
public sealed class PlayerInteractionMenu : DXControl
{
    /// <summary>
    /// Each button's position in the array is the index it was built from, and therefore the action
    /// it was cast to.
    /// </summary>
    readonly DXButton[] _actions = new DXButton[PlayerInteractionLayout.ActionCount];
    readonly DXLabel _targetLabel, _detailsLabel;
    /// <summary>
    /// Null when the artwork file is absent or failed to load. The border, the button styling, the
    /// close caption and Draw all branch on this.
    /// </summary>
    MirLibrary _artwork;
    /// <summary>
    /// Set by ShowFor and cleared by HideMenu. HasTarget reads it every frame.
    /// </summary>
    PlayerObject _target;

    public PlayerInteractionMenu()
    {
        Size = PlayerInteractionLayout.FrameSize;
        BackColour = Color.FromArgb(13, 14, 13);
        BorderColour = Color.FromArgb(152, 116, 59);
        Opacity = 1F;
        Modal = false;
        CacheInParent = false;
        Sort = true;
        string artworkPath = Path.Combine(AppContext.BaseDirectory, "Data", "PlayerInteraction.Zl");
        try
        {
            // A missing file is not treated as an error. The menu simply uses the fallback look.
            if (File.Exists(artworkPath))
            {
                _artwork = new MirLibrary(artworkPath);
                _artwork.ReadLibrary();
                // Frame 0 must exactly match FrameSize, because all the button and label
                // rectangles are fixed to that layout.
                if (_artwork.GetSize(0) != Size)
                    throw new InvalidDataException("PlayerInteraction.Zl: unexpected frame size");
            }
        }
        catch (Exception ex)
        {
            // Any load failure disposes the partially read library, logs the exception and
            // continues in fallback mode.
            _artwork?.Dispose();
            _artwork = null;
            CEnvir.SaveException(ex);
        }
        DrawTexture = true;
        // The border is drawn only in fallback mode. With artwork, the frame image supplies the
        // edges.
        Border = _artwork is null;
        _targetLabel = MakeLabel(PlayerInteractionLayout.Name, 10F);
        _detailsLabel = MakeLabel(PlayerInteractionLayout.Details, 8F);
        _detailsLabel.ForeColour = Color.FromArgb(183, 164, 124);

        for (int i = 0; i < _actions.Length; i++)
        {
            var action = (PlayerInteractionAction)i;
            DXButton button = MakeButton(PlayerInteractionLayout.Caption(action),
                                         PlayerInteractionLayout.Button(i));
            // The action is a local declared inside the loop, so each lambda captures its own
            // action rather than the final one. Only left clicks run it.
            button.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) Execute(action); };
            _actions[i] = button;
        }
        // In fallback mode the close button shows a text glyph; with artwork it has no text. It is
        // not part of the action array, so it bypasses Execute.
        DXButton close = MakeButton(_artwork is null ? "×" : "", PlayerInteractionLayout.Close);
        close.Hint = "Cerrar";
        close.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) HideMenu(); };
        // The button at index 2 carries a hint stating the trade requirement: both players
        // together and facing each other.
        _actions[2].Hint = "Ambos jugadores deben estar juntos y frente a frente.";
    }

    DXLabel MakeLabel(Rectangle bounds, float size)
    {
        var label = new DXLabel
        {
            Parent = this,
            Location = bounds.Location,
            Size = bounds.Size,
            AutoSize = false,
            IsControl = false,
            ForeColour = Color.FromArgb(227, 188, 99),
            DrawFormat = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding
        };
        // The default font is disposed when the method returns, after the label has switched to
        // the new Tahoma font.
        using var old = label.Font;
        label.Font = new Font("Tahoma", size);
        return label;
    }

    DXButton MakeButton(string text, Rectangle bounds)
    {
        // The buttons draw no image. With artwork they also draw no texture or border, so the
        // frame art behind them shows through.
        var button = new DXButton { Parent = this, Index = -1, FixedSize = true, DrawImage = false, Location = bounds.Location,
            Size = bounds.Size, DrawTexture = _artwork is null, Border = _artwork is null, BackColour = Color.FromArgb(12, 13, 12),
            BorderColour = Color.FromArgb(152, 116, 59), Label = { Text = text, ForeColour = Color.FromArgb(227, 188, 99) } };
        using var old = button.Label.Font;
        button.Label.Font = new Font("Tahoma", 9F);
        button.Label.DrawFormat = TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
        // Hovering turns on a translucent highlight. Leaving restores DrawTexture to true only in
        // fallback mode.
        button.MouseEnter += (_, _) => { button.DrawTexture = true; button.BackColour = Color.FromArgb(95, 108, 77, 33); button.Label.ForeColour = Color.FromArgb(255, 221, 147); };
        button.MouseLeave += (_, _) => { button.DrawTexture = _artwork is null; button.BackColour = Color.FromArgb(12, 13, 12); button.Label.ForeColour = Color.FromArgb(227, 188, 99); };
        return button;
    }

    /// <summary>
    /// The target counts only while it is not the user, is still in the map's object list and is
    /// visible. A missing game or map control counts as no target.
    /// </summary>
    bool HasTarget() => _target is not null && _target != MapObject.User &&
                        (GameScene.Game?.MapControl?.Objects.Contains(_target) ?? false) && _target.Visible;

    void Execute(PlayerInteractionAction action)
    {
        // The target is checked again because it may have left or vanished since the menu opened.
        if (!Visible || !HasTarget()) { HideMenu(); return; }
        GameScene game = GameScene.Game;
        // In observer mode, every action except Inspect is refused with a chat notice, and the
        // menu stays open.
        if (game.Observer && action != PlayerInteractionAction.Inspect)
        {
            game.ReceiveChat("Esta acción no está disponible en modo espectador.", MessageType.System);
            return;
        }

        // Takes a local copy because HideMenu below sets _target to null before the switch uses
        // it.
        PlayerObject target = _target;
        if (action == PlayerInteractionAction.Trade)
        {
            UserObject user = MapObject.User;
            // Trade also requires both players to be alive and to pass the face-to-face check.
            if (user is null || user.Dead || target.Dead ||
                !PlayerInteractionLayout.FacingForTrade(user.CurrentLocation, (int)user.Direction,
                                                        target.CurrentLocation, (int)target.Direction))
            {
                game.ReceiveChat("Para comerciar, ambos debéis estar juntos y frente a frente.", MessageType.System);
                return;
            }
            // Counts players other than the user on the target's tile. The target itself always
            // counts, so any second occupant makes the count at least 2 and blocks the trade.
            int sameCell = game.MapControl.Objects.OfType<PlayerObject>()
                .Count(p => p != user && p.CurrentLocation == target.CurrentLocation);
            if (sameCell != 1)
            {
                game.ReceiveChat("Hay varios jugadores en esa casilla. Separaos para comerciar.", MessageType.System);
                return;
            }
        }

        // The menu hides before any action is sent, so it never stays open behind an opened
        // dialog.
        HideMenu();
        switch (action)
        {
            case PlayerInteractionAction.Inspect:
                game.InspectPlayer(target);
                break;
            case PlayerInteractionAction.InviteGroup:
                CEnvir.Enqueue(new GroupInvite { Name = target.Name });
                break;
            case PlayerInteractionAction.Trade:
                // The trade packet carries no fields.
                CEnvir.Enqueue(new TradeRequest());
                break;
            case PlayerInteractionAction.Message:
                game.ChatTextBox.StartPM(target.Name);
                break;
            case PlayerInteractionAction.AddFriend:
                CEnvir.Enqueue(new FriendAdd { Name = target.Name });
                break;
            case PlayerInteractionAction.CardDuel:
                // The card duel challenge names its target by ObjectID, while the group and friend
                // packets use the player's name.
                CEnvir.Enqueue(new CardDuelChallengeRequest { TargetObjectID = target.ObjectID });
                break;
        }
    }

    public void ShowFor(PlayerObject target, Point mouseLocation)
    {
        // A null target or the user themselves closes the menu instead of opening it.
        if (target is null || target == MapObject.User) { HideMenu(); return; }
        _target = target;
        // _target must be assigned first, because HasTarget reads the field rather than the
        // parameter.
        if (!HasTarget()) { HideMenu(); return; }
        _targetLabel.Text = target.Name;
        // The hint shows the title on a second line only when the title is not empty.
        Hint = string.IsNullOrEmpty(target.Title) ? target.Name : target.Name + "\n" + target.Title;
        // Unlisted classes fall back to the enum name.
        string className = target.Class switch
        {
            MirClass.Warrior => "Guerrero",
            MirClass.Wizard => "Mago",
            MirClass.Taoist => "Taoísta",
            MirClass.Assassin => "Asesino",
            _ => target.Class.ToString()
        };
        _detailsLabel.Text = $"{className} · Nivel {target.Level}";
        for (int i = 0; i < _actions.Length; i++)
            _actions[i].Enabled = !GameScene.Game.Observer || i == 0;
        Location = PlayerInteractionLayout.PlaceNear(mouseLocation, SceneLayoutSize);
        Visible = true;
        BringToFront();
    }

    /// <summary>
    /// Clearing the target makes HasTarget fail, so Process and Execute ignore the menu until
    /// ShowFor runs again.
    /// </summary>
    void HideMenu() { Visible = false; _target = null; }

    /// <summary>
    /// Runs each frame. It closes the menu when the target no longer qualifies and re-clamps the
    /// position in case the scene layout size has changed.
    /// </summary>
    public override void Process()
    {
        base.Process();
        if (!Visible) return;
        if (!HasTarget()) { HideMenu(); return; }
        Location = PlayerInteractionLayout.ClampLocation(Location, SceneLayoutSize);
    }

    public override void OnMouseClick(MouseEventArgs e)
    {
        // A click outside the menu's display area closes the menu instead of reaching the buttons.
        // A null event is passed to the base handler.
        if (e is not null && !DisplayArea.Contains(e.Location)) { HideMenu(); return; }
        base.OnMouseClick(e);
    }

    public override void OnKeyDown(KeyEventArgs e)
    {
        // Escape closes a visible menu and marks the key as handled so it goes no further.
        if (Visible && e.KeyCode == Keys.Escape) { HideMenu(); e.Handled = true; return; }
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Fallback mode uses the base drawing. With artwork, frame 0 is drawn over the control's
    /// background, and the child controls are drawn last so the labels and buttons appear on top of
    /// the art.
    /// </summary>
    public override void Draw()
    {
        if (_artwork is null) { base.Draw(); return; }
        if (!IsVisible) return;
        OnBeforeDraw();
        DrawControl();
        if (_artwork.TryGetTexture(0, Shared.Envir.ImageType.Image, out MirImage image, out RenderTexture texture, out Rectangle? source))
            PresentTexture(texture, source, this, DisplayArea, Color.White, this, 0, 0, 1F, true);
        OnBeforeChildrenDraw();
        DrawChildControls();
        OnAfterDraw();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _artwork?.Dispose();
            _artwork = null;
            _target = null;
        }
        base.Dispose(disposing);
    }
}
