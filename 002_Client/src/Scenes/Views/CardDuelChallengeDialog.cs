/*
 * Displays an incoming card-duel challenge with the challenger's name, a countdown and accept and
 * decline buttons. A prompt state object holds the challenge id and deadline. ShowChallenge starts
 * it and centres the dialog, and Process refreshes the countdown and disables the buttons once no
 * response is allowed. A click sends accept or decline with the id from TryBeginResponse, then
 * hides the dialog. ApplyResult closes the dialog for ending states of the current challenge and
 * forwards messages to chat. DrawControl draws a nine-slice frame and lays a parchment panel over
 * it.
 */
using Client.Controls;
using Client.Envir;
using Library.CardDuel;
using Library.Network.ClientPackets;
using Shared.Rendering;
using System;
using System.Drawing;
using System.Windows.Forms;
using DXControl = Client.Controls.DXControl;
using ButtonLabelStyle = Client.Controls.ButtonLabelStyle;
using ButtonType = Client.Controls.ButtonType;
using DXButton = Client.Controls.DXButton;
using DXLabel = Client.Controls.DXLabel;

namespace Client.Scenes.Views
{
    public sealed class CardDuelChallengeDialog : DXControl
    {
        /// <summary>
        /// These are the edges of the nine-slice grid. The Frame arrays cut the source image, and
        /// the Window arrays place each cell in the 360x206 dialog. Cell (column, row) spans
        /// entries index and index + 1. The centre column therefore takes 56 source pixels (48 to
        /// 104) and stretches them to 264 (48 to 312), while the corners keep their size.
        /// </summary>
        private static readonly int[] FrameColumns = { 0, 48, 104, 152 };
        private static readonly int[] FrameRows = { 0, 32, 244, 260 };
        private static readonly int[] WindowColumns = { 0, 48, 312, 360 };
        private static readonly int[] WindowRows = { 0, 32, 190, 206 };

        private readonly DXLabel _title;
        private readonly DXLabel _timer;
        private readonly DXButton _acceptButton;
        private readonly DXButton _declineButton;
        /// <summary>
        /// Holds the current challenge id and deadline and decides whether a response is still
        /// allowed. The buttons, the timer and the results all consult it.
        /// </summary>
        private readonly Library.CardDuel.CardDuelChallengePromptState _challenge = new();

        public CardDuelChallengeDialog()
        {
            Size = new Size(360, 206);
            DrawTexture = false;
            Border = false;
            Movable = false;
            Modal = false;

            var heading = new DXLabel
            {
                Parent = this,
                LocalizedText = "Duelo de cartas",
                Location = Point.Empty,
                Size = new Size(Size.Width, 26),
                AutoSize = false,
                Font = new Font(Config.FontName, CEnvir.FontSize(10f), FontStyle.Regular),
                ForeColour = Constants.PrimaryColour,
                Outline = true,
                OutlineColour = Color.Black,
                DrawFormat = TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix,
                IsControl = false
            };

            _title = new DXLabel
            {
                Parent = this,
                Location = new Point(24, 49),
                Size = new Size(Size.Width - 48, 24),
                AutoSize = false,
                Font = new Font(Config.FontName, CEnvir.FontSize(10f), FontStyle.Bold),
                DrawFormat = TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix,
                ForeColour = Constants.PrimaryColour,
                Outline = true,
                OutlineColour = Color.Black
            };

            var invitation = new DXLabel
            {
                Parent = this,
                LocalizedText = "te ha retado a un duelo de cartas.",
                Location = new Point(24, 77),
                Size = new Size(Size.Width - 48, 24),
                AutoSize = false,
                Font = new Font(Config.FontName, CEnvir.FontSize(9f), FontStyle.Regular),
                DrawFormat = TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix,
                ForeColour = Color.FromArgb(225, 219, 202),
                Outline = true,
                OutlineColour = Color.Black
            };

            _timer = new DXLabel
            {
                Parent = this,
                Location = new Point(24, 113),
                Size = new Size(Size.Width - 48, 22),
                AutoSize = false,
                Font = new Font(Config.FontName, CEnvir.FontSize(8f), FontStyle.Regular),
                DrawFormat = TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix,
                ForeColour = Constants.PrimaryColour,
                Outline = true,
                OutlineColour = Color.Black
            };

            // Both buttons are 134 wide, so x 34 and x 192 leave a 34-pixel margin on each side of
            // the 360-wide dialog (192 + 134 = 326).
            _acceptButton = CreateButton("Aceptar", 34);
            _declineButton = CreateButton("Declinar", 192);

            // The packet is sent only when TryBeginResponse succeeds, and it carries the id that
            // call returns. Otherwise the click does nothing and the dialog stays open.
            _acceptButton.MouseClick += (_, e) =>
            {
                if (!_challenge.TryBeginResponse(CEnvir.Now, out var blockedChallengeID)) return;
                SetResponseButtonsEnabled(false);
                CEnvir.Enqueue(new CardDuelChallengeAccept { ChallengeId = blockedChallengeID });
                Visible = false;
            };
            _declineButton.MouseClick += (_, e) =>
            {
                if (!_challenge.TryBeginResponse(CEnvir.Now, out var declinedChallengeID)) return;
                SetResponseButtonsEnabled(false);
                CEnvir.Enqueue(new CardDuelChallengeDecline { ChallengeId = declinedChallengeID });
                Visible = false;
            };
        }

        private DXButton CreateButton(string text, int x)
        {
            return new DXButton
            {
                Parent = this,
                Location = new Point(x, 157),
                Size = new Size(134, DefaultHeight),
                ButtonType = ButtonType.Default,
                LabelStyle = ButtonLabelStyle.Gold,
                Label = { LocalizedText = text }
            };
        }

        public void ShowChallenge(string challengeID, string challengerName, DateTime deadline)
        {
            _challenge.BeginInvitation(challengeID, deadline);
            _title.LiteralText = challengerName;
            SetResponseButtonsEnabled(_challenge.CanRespond(CEnvir.Now));

            // Centres against the scene layout size when parented to the active scene, otherwise
            // against the parent. A 1024x768 layout gives (332, 281). Math.Max pins the dialog to
            // the top-left corner when the parent is smaller than it.
            var presentationSize = Parent == ActiveScene ? SceneLayoutSize : Parent.Size;
            Location = new Point(
                Math.Max(0, (presentationSize.Width - Size.Width) / 2),
                Math.Max(0, (presentationSize.Height - Size.Height) / 2));
            Visible = true;
            BringToFront();
            RefreshTimer();
        }

        /// <summary>
        /// None is ignored entirely, including its message. The listed ending states close the
        /// dialog only if CompleteIfCurrent accepts the id, so a result for an older challenge
        /// leaves a newer prompt open. Other states change nothing visible, but any non-empty
        /// message still goes to chat as a system line.
        /// </summary>
        public void ApplyResult(string challengeID, CardDuelChallengeState state, string message)
        {
            if (state == CardDuelChallengeState.None) return;

            if ((state == CardDuelChallengeState.Declined
                || state == CardDuelChallengeState.Expired
                || state == CardDuelChallengeState.AlreadyActive
                || state == CardDuelChallengeState.NotOnline
                || state == CardDuelChallengeState.TargetUnavailable)
                && _challenge.CompleteIfCurrent(challengeID))
                ResetVisualState();

            if (!string.IsNullOrEmpty(message))
                GameScene.Game.ReceiveChat(message, Library.MessageType.System);
        }

        public void ClearChallenge()
        {
            _challenge.Clear();
            ResetVisualState();
        }

        /// <summary>
        /// Runs only while the dialog is visible. Once CanRespond is false, the countdown is forced
        /// to 0 and both buttons are disabled, but this method does not hide the dialog.
        /// </summary>
        public override void Process()
        {
            base.Process();
            if (!Visible) return;

            RefreshTimer();
            if (!_challenge.CanRespond(CEnvir.Now))
            {
                _timer.LocalizedText = "Tiempo restante: 0 s";
                SetResponseButtonsEnabled(false);
            }
        }

        private void RefreshTimer()
        {
            // Rounds the remaining time up, so 2.1 s left shows 3 s; a deadline that has passed
            // shows 0.
            int remaining = Math.Max(0, (int)Math.Ceiling((_challenge.Deadline - CEnvir.Now).TotalSeconds));
            _timer.LocalizedText = $"Tiempo restante: {remaining} s";
        }

        protected override void DrawControl()
        {
            MirImage frame = default;
            RenderTexture frameTexture = default;
            Rectangle? framePresentation = default;
            MirImage window = default;
            RenderTexture windowTexture = default;
            Rectangle? windowPresentation = default;
            // If the library or either texture is unavailable, the dialog falls back to a plain
            // window-colour fill of its clip area.
            if (!CEnvir.LibraryList.TryGetValue(Library.LibraryFile.Prguse3, out MirLibrary library)
                || !library.TryGetTexture(279, Shared.Envir.ImageType.Image, out frame, out frameTexture, out framePresentation)
                || !library.TryGetTexture(282, Shared.Envir.ImageType.Image, out window, out windowTexture, out windowPresentation))
            {
                RenderingPipelineManager.FillRectangle(ClipArea, Constants.WindowBackColour);
                return;
            }

            // Moving the expiry forward on each draw keeps both images cached while the dialog is
            // being drawn.
            frame.ExpireTime = window.ExpireTime = CEnvir.Now + Config.CacheDuration;
            Point frameOrigin = framePresentation?.Location ?? Point.Empty;
            // Opacity is shared renderer state, so it is restored in finally even if a draw
            // throws, and later controls keep their own opacity.
            float previousOpacity = RenderingPipelineManager.GetOpacity();
            RenderingPipelineManager.SetOpacity(Opacity);
            try
            {
                for (int row = 0; row < 3; row++)
                {
                    for (int column = 0; column < 3; column++)
                    {
                        // The middle of the bottom edge is tiled instead of stretched. Pieces 32
                        // wide from x 48 to 312 give eight full pieces and a last one 8 wide (312
                        // - 304), all cut from the same source start.
                        if (row == 2 && column == 1)
                        {
                            for (int x = 48; x < 312; x += 32)
                            {
                                int width = Math.Min(32, 312 - x);
                                DrawSlice(frameTexture,
                                    new Rectangle(frameOrigin.X + 48, frameOrigin.Y + 244, width, 16),
                                    new Rectangle(x, 190, width, 16));
                            }
                            continue;
                        }

                        // When source and destination sizes differ, the cell is stretched. For
                        // example, the middle row maps 212 source pixels (32 to 244) into 158 (32
                        // to 190).
                        Rectangle source = new(
                            frameOrigin.X + FrameColumns[column],
                            frameOrigin.Y + FrameRows[row],
                            FrameColumns[column + 1] - FrameColumns[column],
                            FrameRows[row + 1] - FrameRows[row]);
                        Rectangle local = new(
                            WindowColumns[column],
                            WindowRows[row],
                            WindowColumns[column + 1] - WindowColumns[column],
                            WindowRows[row + 1] - WindowRows[row]);
                        DrawSlice(frameTexture, source, local);
                    }
                }

                // The parchment is drawn last, so its 348x158 panel at (6, 32) covers the frame's
                // stretched middle.
                Point parchmentOrigin = windowPresentation?.Location ?? Point.Empty;
                DrawSlice(windowTexture,
                    new Rectangle(parchmentOrigin.X + 8, parchmentOrigin.Y + 70, 348, 158),
                    new Rectangle(6, 32, 348, 158));
            }
            finally
            {
                RenderingPipelineManager.SetOpacity(previousOpacity);
            }
        }

        /// <summary>
        /// Destinations are relative to the dialog. Offsetting them by DisplayArea moves them into
        /// draw space before they are clipped to ClipArea, and slices that are clipped away
        /// entirely are skipped.
        /// </summary>
        private void DrawSlice(RenderTexture texture, Rectangle source, Rectangle local)
        {
            local.Offset(DisplayArea.Location);
            Rectangle clipped = Rectangle.Intersect(local, ClipArea);
            if (clipped.Width <= 0 || clipped.Height <= 0) return;
            RenderingPipelineManager.DrawTexture(texture,
                CardDuelPopupAppearance.ButtonSource(local, clipped, source),
                clipped,
                Color.White);
        }

        private void SetResponseButtonsEnabled(bool enabled)
        {
            _acceptButton.Enabled = enabled;
            _declineButton.Enabled = enabled;
        }

        private void ResetVisualState()
        {
            Visible = false;
            SetResponseButtonsEnabled(false);
            _title.LocalizedText = string.Empty;
            _timer.LocalizedText = string.Empty;
        }

        public override void OnKeyDown(KeyEventArgs e)
        {
            // Escape only hides the dialog. It sends no response and leaves the prompt state as it
            // is.
            if (e.KeyCode == Keys.Escape)
            {
                Visible = false;
                e.Handled = true;
                return;
            }

            base.OnKeyDown(e);
        }
    }
}
