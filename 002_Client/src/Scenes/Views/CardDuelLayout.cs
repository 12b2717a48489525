/*
 * Central source of the duel screen's fixed pixel geometry and image-library indices for a 1280 by
 * 960 window, plus small helpers that turn duel state or control flags into positions, tints and
 * light levels. Most members are constants or expression-bodied properties that build a new
 * Rectangle, Size or Point on each read, so a caller can change the value it gets without
 * affecting others. Pile, log, HUD, header and result bounds are offsets inside their host art.
 * Zone, hand and action locations are built from the board-level constants. Hand positions come
 * from CardDuelHandLayoutCalculator, which works out the pitch and start for a given card count.
 */
using System;
using System.Drawing;

namespace Client.Scenes.Views
{
    internal static class CardDuelLayout
    {
        /// <summary>
        /// Indices into the duel image library. The list has gaps, such as 9, and is not in order,
        /// so each constant must match the slot the library really holds.
        /// </summary>
        public const int BackdropImageIndex = 0;
        public const int CardBackImageIndex = 1;
        public const int MonsterZoneFrameImageIndex = 2;
        public const int SpellTrapZoneFrameImageIndex = 3;
        public const int PileCardBackImageIndex = 4;
        public const int MonsterCardFrameImageIndex = 5;
        public const int SpellCardFrameImageIndex = 6;
        public const int EquipCardFrameImageIndex = 7;
        public const int TrapCardFrameImageIndex = 8;
        public const int MonsterPreviewFrameImageIndex = 10;
        public const int ScarecrowPreviewArtImageIndex = 11;
        public const int SpellPreviewFrameImageIndex = 12;
        public const int MassHealSmallArtImageIndex = 13;
        public const int MassHealPreviewArtImageIndex = 14;
        public const int EquipPreviewFrameImageIndex = 15;
        public const int IronSwordSmallArtImageIndex = 16;
        public const int IronSwordPreviewArtImageIndex = 17;
        public const int TrapPreviewFrameImageIndex = 18;
        public const int NeutralizeSmallArtImageIndex = 19;
        public const int NeutralizePreviewArtImageIndex = 20;
        public const int TrapOctagonSmallArtImageIndex = 21;
        public const int TrapOctagonPreviewArtImageIndex = 22;
        public const int ZumaGuardianSmallArtImageIndex = 23;
        public const int ZumaGuardianPreviewArtImageIndex = 24;
        public const int WoomaTaurusSmallArtImageIndex = 25;
        public const int WoomaTaurusPreviewArtImageIndex = 26;
        public const int BackdropV2ImageIndex = 27;
        public const int HeaderFrameV2ImageIndex = 28;
        public const int OpponentPanelV2ImageIndex = 29;
        public const int PlayerPanelV2ImageIndex = 30;
        public const int MonsterZoneV2ImageIndex = 31;
        public const int SupportZoneV2ImageIndex = 32;
        public const int PileFrameV2ImageIndex = 33;
        public const int LogFrameV2ImageIndex = 34;
        public const int EndTurnV2NormalImageIndex = 35;
        public const int EndTurnV2HoverImageIndex = 36;
        public const int EndTurnV2PressedImageIndex = 37;
        public const int SurrenderV2NormalImageIndex = 38;
        public const int SurrenderV2HoverImageIndex = 39;
        public const int SurrenderV2PressedImageIndex = 40;
        public const int FieldContinuityImageIndex = 41;
        public const int Backdrop1280ImageIndex = 42;
        public const int EndTurnMasterImageIndex = 49;
        public const int SurrenderMasterImageIndex = 50;
        public const int ResultMasterImageIndex = 51;
        public const int DeckMasterImageIndex = 52;
        public const int GraveyardMasterImageIndex = 53;
        public const int LogMasterImageIndex = 54;
        public const int CardBackHandV3ImageIndex = 55;
        public const int CardBackFieldV3ImageIndex = 56;
        /// <summary>
        /// NativeCardBackIndex also returns the unnamed slots 100, 112, 124 and 136 next to this
        /// one.
        /// </summary>
        public const int CardBackHand120ImageIndex = 79;
        /// <summary>
        /// Matches the 3, 6 and 9 pixel drops that PileLayerOffset gives layers 1 to 3.
        /// </summary>
        public const int PileLayerStepY = 3;
        public const int HeaderMasterImageIndex = 43;
        public const int HudMasterImageIndex = 44;
        public const int PortraitFrameMasterImageIndex = 45;
        public const int OpponentPortraitMasterImageIndex = 46;
        public const int PlayerPortraitMasterImageIndex = 47;
        public const int TurnBandMasterImageIndex = 48;
        public const float HudGlowWidth = 10f;
        public const int HudGlowCorner = 12;
        public const int WindowWidth = 1280, WindowHeight = 960, Margin = 16, HeaderY = 16, HeaderHeight = 144;
        /// <summary>
        /// The player panel's right edge is 920 + 344 = 1264, which leaves the same 16-pixel margin
        /// the opponent panel has on the left.
        /// </summary>
        public const int PlayerPanelWidth = 344, PlayerPanelHeight = 144, NpcPanelX = 16, PlayerPanelX = 920;
        public const int HeaderCenterX = 416, HeaderCenterWidth = 448, HeaderTitleY = 26, HeaderTitleHeight = 44;
        public const int HeaderTurnY = 76, HeaderTurnHeight = 28, HeaderTimerY = 108, HeaderTimerHeight = 36;
        public const int UtilityX = 16, UtilityWidth = 240, BoardX = 288, BoardVerticalOffset = -12, BoardY = 180;
        /// <summary>
        /// Five columns at a 144-pixel pitch span 4 * 144 + 128 = 704 pixels, equal to BoardWidth
        /// and ColumnFieldWidth.
        /// </summary>
        public const int BoardWidth = 704, BoardHeight = 576, ZoneWidth = 128, ZoneHeight = 128, ColumnPitch = 144;
        public const int ZoneColumnCount = 5, ZoneColumnsWidth = 704, BoardColumnPadding = 0, ColumnFieldX = 288;
        public const int ColumnFieldWidth = 704;
        public const int RowLabelHeight = 18, RowLabelGap = 6;
        public const int ZoneCardWidth = 104, ZoneCardHeight = 136, ZoneHostPadding = 4;
        public const int PreviewGap = 12, PreviewWidth = 240, PreviewHeight = 360;
        public const int PreviewLeftX = 0, PreviewRightMargin = 16, PreviewRightX = 1024, PreviewY = 288;
        /// <summary>
        /// Rows are 128 tall with 16-pixel gaps: 180 + 128 + 16 = 324 for the opponent monster row,
        /// and 484 + 128 + 16 = 628 for the player spell/trap row.
        /// </summary>
        public const int NpcSpellTrapY = 180, NpcMonsterY = 324, DividerY = 468, PlayerMonsterY = 484;
        public const int PlayerSpellTrapY = 628, PileWidth = 240, PileHeight = 216, PileCardWidth = 104;
        public const int PileCardHeight = 144, PileCardY = 40;
        public const int NpcDeckX = 16, NpcDeckY = 192, NpcGraveyardX = 16, NpcGraveyardY = 448;
        public const int PlayerDeckX = 1024, PlayerDeckY = 192, PlayerGraveyardX = 1024, PlayerGraveyardY = 448;
        public const int RightUtilityX = 1024;
        public const float LogFontSize = 10f;
        public const int HandPanelX = 288, HandPanelY = 756, HandPanelWidth = 704, HandPanelHeight = 188;
        /// <summary>
        /// HandNormalPitch is 120 + 16 = 136 and is passed to the calculator as the preferred
        /// spacing. Five cards at that pitch span 4 * 136 + 120 = 664 of the 704 available pixels.
        /// </summary>
        public const int HandCardWidth = 120, HandCardHeight = 180, HandGap = 16, HandNormalPitch = HandCardWidth + HandGap;
        public const int HandAvailableX = HandPanelX, HandAvailableWidth = 704, HandCardY = 8;
        public const int HandHoverLift = 8, ActionY = 704, ActionButtonWidth = 208;
        public const int ActionButtonHeight = 64, ActionGap = 16, ActionStartX = 1040;
        /// <summary>
        /// Negative life points are shown as zero, so -300 formats as "LP  0".
        /// </summary>
        public static string FormatLifePoints(int lifePoints) => $"LP  {Math.Max(0, lifePoints)}";
        public static bool UseTemporaryGeometry => true;
        public static bool UseBackdropImage => true;
        public static Rectangle FieldArtBounds => new(272, 164, 736, 608);
        public static Size ActionArtSize => new(ActionButtonWidth, 56);
        public static Size ActionMasterArtSize => new(ActionButtonWidth, ActionButtonHeight);
        /// <summary>
        /// Picks a pre-rendered card back only for an exact size match, and any other size gives
        /// -1. For example, 120 by 180 gives 79 and 100 by 100 gives -1.
        /// </summary>
        public static int NativeCardBackIndex(Size size) =>
            size == new Size(HandCardWidth, HandCardHeight) ? CardBackHand120ImageIndex
                : size == new Size(96, 144) ? CardBackHandV3ImageIndex
                : size == new Size(96, 120) ? CardBackFieldV3ImageIndex
                : size == new Size(112, 128) ? 100
                : size == new Size(HandCardWidth, 136) ? 112
                : size == new Size(104, 136) ? 124
                : size == new Size(104, 144) ? 136
                : -1;
        /// <summary>
        /// A native card back is used only when the card size has an index, the loaded asset has
        /// that same size, and the texture is ready.
        /// </summary>
        public static bool NativeCardBackReady(Size cardSize, Size assetSize, bool textureReady) =>
            NativeCardBackIndex(cardSize) >= 0 && cardSize == assetSize && textureReady;
        /// <summary>
        /// The pile title and count use PileHeight (216) as their width, and the count sits at y
        /// 216. This makes PileHostSize 240 wide and 216 + 24 = 240 tall.
        /// </summary>
        public static Rectangle PileTitleBounds => new(12, 12, PileHeight, 28);
        public static Rectangle PileCountBounds => new(12, PileHeight, PileHeight, 24);
        public static Size PileHostSize => new(PileWidth, PileCountBounds.Bottom);
        public static Color PileCountColour => Color.FromArgb(201, 170, 112);
        public static string PileCountText(int count) => Math.Max(0, count).ToString();
        /// <summary>
        /// Extra layers drawn under the top card: 0 or 1 cards give none, 2 cards give 1, and 4 or
        /// more cap at 3.
        /// </summary>
        public static int PileLayers(int count) => count > 1 ? Math.Min(count - 1, 3) : 0;
        public static Point PileTopLocation(int count) => new(68, PileCardY);
        /// <summary>
        /// Each layer moves a little left or right while dropping 3 pixels per layer. Layer 0 and
        /// any unknown layer keep the top card's position.
        /// </summary>
        public static Point PileLayerOffset(int layer) => layer switch
        {
            1 => new(-2, 3),
            2 => new(2, 6),
            3 => new(-1, 9),
            _ => Point.Empty
        };
        public static Color PileLayerTint(int layer)
        {
            // Layer 1 gives 180, layer 2 gives 150 and layer 3 gives 120, so deeper layers look
            // darker. Layer 0 would be 210, but the clamp caps it at 180.
            int channel = Math.Clamp(210 - layer * 30, 120, 180);
            return Color.FromArgb(channel, channel, channel);
        }
        /// <summary>
        /// The panel is centred across the window, since 430 + 420 / 2 = 640. The title is centred
        /// inside it, since 90 + 240 / 2 = 210.
        /// </summary>
        public static Rectangle ResultPanelBounds => new(430, 393, 420, 150);
        public static Rectangle ResultTitleBounds => new(90, 25, 240, 62);
        public static Rectangle ResultHintBounds => new(88, 99, 244, 24);
        public static Color ActionMasterTint(bool enabled, bool hovered, bool pressed)
        {
            // A disabled button is dimmed to 130. When enabled, pressed (170) outranks hovered
            // (255), and the resting value is 225.
            int channel = !enabled ? 130 : pressed ? 170 : hovered ? 255 : 225;
            return Color.FromArgb(channel, channel, channel);
        }
        public static float HudArtworkLight(bool active) => active ? 0.8f : 0;
        /// <summary>
        /// True only while the player's turn is active in a duel that has not finished.
        /// </summary>
        public static bool TurnBandIsRed(Library.CardDuel.CardDuelStateView state) =>
            IsTurnPanelActive(state, Library.CardDuel.CardDuelPlayer.Player);
        /// <summary>
        /// The band lights at 0.8 on either side's active turn. It stays dark when there is no
        /// state, when the duel is finished, or when the current turn is neither side.
        /// </summary>
        public static float TurnBandArtworkLight(Library.CardDuel.CardDuelStateView state) =>
            IsTurnPanelActive(state, Library.CardDuel.CardDuelPlayer.Opponent) ||
            IsTurnPanelActive(state, Library.CardDuel.CardDuelPlayer.Player) ? 0.8f : 0;
        /// <summary>
        /// Hover glow applies only to an enabled, hovered button that is not pressed, so pressing
        /// it removes the glow.
        /// </summary>
        public static float ActionArtworkLight(bool enabled, bool hovered, bool pressed) =>
            enabled && hovered && !pressed ? 0.35f : 0;
        public static Size PlayerPanelArtSize => new(PlayerPanelWidth, PlayerPanelHeight);
        /// <summary>
        /// Header art spans x 416 to 864 and is 160 tall from the top edge. The header content
        /// bounds are offsets inside it, so the master title starts at x 416 + 102 = 518.
        /// </summary>
        public static Rectangle HeaderArtBounds => new(HeaderCenterX, 0, HeaderCenterWidth, 160);
        public static Rectangle HeaderTurnBandBounds => HeaderContentBounds(110, 68, 228, 32);
        public static Rectangle HeaderMasterTitleBounds => HeaderContentBounds(102, 21, 244, 42);
        public static Rectangle HeaderMasterTurnBounds => HeaderContentBounds(114, 70, 220, 26);
        public static Rectangle HeaderMasterTimerBounds => HeaderContentBounds(182, 103, 84, 42);
        private static Rectangle HeaderContentBounds(int x, int y, int width, int height) =>
            new(HeaderArtBounds.X + x, HeaderArtBounds.Y + y, width, height);
        /// <summary>
        /// HUD elements mirror for the right-hand panel. The portrait moves from x 12 to 220, and
        /// the text column moves from 132 to 12, so the text always sits on the side away from the
        /// portrait.
        /// </summary>
        public static Rectangle HudPortraitBounds(bool right) => new(right ? 220 : 12, 16, 112, 112);
        public static Rectangle HudPortraitFrameBounds(bool right) => new(right ? 212 : 4, 8, 128, 128);
        public static Rectangle HudNameBounds(bool right) => new(right ? 12 : 132, 19, 200, 30);
        public static Rectangle HudRoleBounds(bool right) => new(right ? 12 : 132, 50, 200, 24);
        public static Rectangle HudLifePointsBounds(bool right) => new(right ? 12 : 132, 78, 200, 45);
        public static Rectangle HudHighlightBounds => new(8, 8, 328, 128);
        /// <summary>
        /// A null state, a finished or complete duel, or any panel value other than Opponent or Player
        /// gives false.
        /// </summary>
        public static bool IsTurnPanelActive(Library.CardDuel.CardDuelStateView state,
            Library.CardDuel.CardDuelPlayer panel)
        {
            return state is not null && !state.IsFinished && state.Phase != Library.CardDuel.CardDuelPhase.Finished &&
                (panel == Library.CardDuel.CardDuelPlayer.Opponent || panel == Library.CardDuel.CardDuelPlayer.Player) &&
                state.CurrentTurn == panel;
        }
        public static Size LogArtSize => new(240, 228);
        public static Rectangle ZoneHighlightBounds => new(3, 3, 122, 122);
        /// <summary>
        /// Padding of 4 on each side makes a 136 by 136 host. HostedCardLocation centres a 104 by
        /// 136 card in it at (16, 0).
        /// </summary>
        public static Size ZoneHostSize => new(ZoneWidth + 2 * ZoneHostPadding, ZoneHeight + 2 * ZoneHostPadding);
        public static Point HostedCardLocation(Size card) => new((ZoneHostSize.Width - card.Width) / 2, (ZoneHostSize.Height - card.Height) / 2);
        /// <summary>
        /// Moves the zone location up and left by the padding so the host's inner area lines up
        /// with the zone. For example, column 0 in row 484 gives (284, 480).
        /// </summary>
        public static Point ZoneHostLocation(int index, int y)
        {
            Point p = ZoneLocation(index, y);
            p.Offset(-ZoneHostPadding, -ZoneHostPadding);
            return p;
        }
        /// <summary>
        /// The log sits at (16, 688) and ends at y 944. Inside it, the 192-wide viewport and the
        /// scrollbar at x 212 are separated by an 8-pixel gap.
        /// </summary>
        public static Rectangle LogBounds => new(Margin, 688, UtilityWidth, 256);
        public static Rectangle LogTitleBounds => new(12, 10, 216, 24);
        public static Rectangle LogViewportBounds => new(12, 42, 192, 198);
        public static Rectangle LogScrollbarBounds => new(212, 42, 16, 198);
        /// <summary>
        /// Extends the raised card's hit box down by the lift, so the area the card left when it
        /// rose still counts as over the card.
        /// </summary>
        public static Rectangle HandHoverHitBounds(Rectangle raisedBounds, int lift) => new Rectangle(raisedBounds.X, raisedBounds.Y, raisedBounds.Width, raisedBounds.Height + lift);
        /// <summary>
        /// Labels sit above their row, so row 484 puts its label top at 484 - 18 - 6 = 460.
        /// </summary>
        public static int RowLabelY(int rowY) => rowY - RowLabelHeight - RowLabelGap;
        /// <summary>
        /// Just below the hand cards: 756 + 8 + 180 = 944.
        /// </summary>
        public static int HandLabelY => HandPanelY + HandCardY + HandCardHeight;
        /// <summary>
        /// Buttons stack downward 64 + 16 = 80 pixels apart, so index 1 is at (1040, 784).
        /// </summary>
        public static Point ActionLocation(int index) => new(ActionStartX, ActionY + index * (ActionButtonHeight + ActionGap));
        /// <summary>
        /// Centres a card in a 128 by 128 zone. A card taller than the zone gets a negative y: 104
        /// by 136 gives (12, -4).
        /// </summary>
        public static Point CenterCard(Size card) => new((ZoneWidth - card.Width) / 2, (ZoneHeight - card.Height) / 2);
        /// <summary>
        /// Column 2 gives x 288 + 2 * 144 = 576.
        /// </summary>
        public static Point ZoneLocation(int index, int y) => new(ColumnFieldX + index * ColumnPitch, y);
        /// <summary>
        /// The calculator returns a start relative to the available strip, which is then offset by
        /// HandAvailableX and rounded to a whole pixel.
        /// </summary>
        public static int HandStartX(int count)
        {
            float pitch = HandPitch(count);
            float start = Library.CardDuel.CardDuelHandLayoutCalculator.CalculateStart(
                count, HandCardWidth, HandAvailableWidth, pitch);
            return (int)Math.Round(HandAvailableX + start);
        }
        public static float HandPitch(int count) =>
            Library.CardDuel.CardDuelHandLayoutCalculator.CalculatePitch(
                count, HandCardWidth, HandAvailableWidth, HandNormalPitch);
        /// <summary>
        /// Each card's x is rounded from the float start plus index times pitch. HandStartX and
        /// HandPitch each call the calculator again on every use.
        /// </summary>
        public static int HandCardX(int index, int count) =>
            (int)Math.Round(HandStartX(count) + index * HandPitch(count));
    }
}
