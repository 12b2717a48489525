/*
 * Shows a two-sided card duel in one fixed 1280×960 window. It draws the board, hand, piles,
 * life-point panels and header from server state snapshots, and turns the player's clicks into
 * duel packets sent with CEnvir.Enqueue. StartDuel applies the first snapshot at once; UpdateState
 * and EndDuel go through PresentState, which queues each later snapshot with the attack motions
 * derived from it. Process then plays flights, burns and life-point drops in turn and calls
 * ApplyState only when a step's animations end. Selection state lives in fields such as
 * _selectedHandIndex, the five spell target modes and _placementRequestPending, and
 * UpdateCardPlacementVisuals recomputes every highlight from them after each change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Client.UserModels;
using Library;
using Library.CardDuel;
using Library.Network.ClientPackets;
using Shared.Envir;
using Shared.Rendering;

namespace Client.Scenes.Views
{
    public sealed class CardDuelDialog : DXWindow
    {
        /// <summary>
        /// Turns each observed state into the attack motions since the state before it. It is
        /// seeded whenever a duel starts or animation is skipped, so the next Observe compares
        /// against the state just applied.
        /// </summary>
        private readonly CardDuelAttackMotionHistory _motionHistory = new();
        /// <summary>
        /// States waiting to be applied behind their animations, in arrival order. PresentState
        /// drops the whole queue and applies directly once 16 are waiting.
        /// </summary>
        private readonly Queue<MotionStep> _motionSteps = new();
        /// <summary>
        /// The step now being played, or null between steps; ProcessAttackMotion dequeues the next
        /// step only while this is null.
        /// </summary>
        private MotionStep _motionStep;
        /// <summary>
        /// A detached copy of the attacking card that moves across the dialog during a flight,
        /// while the real zone card is hidden.
        /// </summary>
        private CardDuelCardControl _motionCard;
        /// <summary>
        /// Full-dialog layer shown in front of the board while a flight, burn or damage count runs,
        /// and hidden again once none of them is active.
        /// </summary>
        private DXControl _motionInputShield;
        /// <summary>
        /// The zone card hidden during a flight; EndAttackMotion shows it again only if it still
        /// holds a present card.
        /// </summary>
        private CardDuelCardControl _motionOriginal;
        /// <summary>
        /// _motionOrigin is the flying card's top-left in dialog coordinates; _motionTarget is the
        /// center of the target zone or of the defender's life-points box.
        /// </summary>
        private Point _motionOrigin, _motionTarget;
        /// <summary>
        /// Environment.TickCount64 value, in milliseconds, at which the current flight began.
        /// </summary>
        private long _motionStarted;
        private bool _motionActive;
        private CardDuelAttackMotionView _currentMotion;
        /// <summary>
        /// Set once the flight passes StrikeMilliseconds, so battle damage starts exactly once per
        /// flight.
        /// </summary>
        private bool _damageStarted;
        /// <summary>
        /// Burn controls drawn over destroyed monsters; at most two are held at once, and finished
        /// ones are disposed each frame by ProcessBattleBurn.
        /// </summary>
        private readonly List<CardDuelBurnControl> _battleBurns = new();
        /// <summary>
        /// Zone cards hidden under a burn; ClearBattleBurn shows each again only if its control
        /// still exists and holds a present card.
        /// </summary>
        private readonly List<CardDuelCardControl> _burnHiddenCards = new();

        private readonly CardDuelPlayerPanel _npcPanel;
        private readonly CardDuelPlayerPanel _playerPanel;
        private readonly CardDuelLogControl _logControl;
        private readonly CardDuelLogHistory _logHistory = new();
        /// <summary>
        /// Looked up from CEnvir.LibraryList on the first draw and kept once found; while the
        /// lookup fails, it is retried every frame.
        /// </summary>
        private MirLibrary _backdropLibrary;
        /// <summary>
        /// Last value pushed to the zones, so SetFieldArtAvailable walks the twenty zones only when
        /// the value changes.
        /// </summary>
        private bool _fieldArtAvailable;
        private DXLabel _turnLabel;
        private CardDuelArtControl _turnBand;
        private DXLabel _timerLabel;
        private readonly DXLabel _handLabel;
        private readonly DXLabel _opponentSpellTrapLabel;
        private readonly DXLabel _opponentMonsterLabel;
        private readonly DXLabel _playerMonsterLabel;
        private readonly DXLabel _playerSpellTrapLabel;
        private readonly DXControl _handPanel;
        private readonly List<CardDuelCardControl> _handCards = new();
        private readonly List<CardDuelZoneControl> _playerMonsterZones = new();
        private readonly List<CardDuelZoneControl> _npcMonsterZones = new();
        private readonly List<CardDuelZoneControl> _playerSpellTrapZones = new();
        private readonly List<CardDuelZoneControl> _npcSpellTrapZones = new();
        private readonly CardDuelPileControl _npcDeck;
        private readonly CardDuelPileControl _npcGraveyard;
        private readonly CardDuelPileControl _playerDeck;
        private readonly CardDuelPileControl _playerGraveyard;
        private readonly DXButton _endTurnButton;
        private readonly DXButton _surrenderButton;
        private readonly CardDuelCardPreviewControl _cardPreview;
        private readonly DXControl _resultOverlay;
        private readonly DXControl _resultPanel;
        private readonly DXLabel _resultLabel;
        private readonly DXControl _pendingDrawPanel;
        private readonly DXLabel _pendingDrawLabel;
        private readonly CardDuelCardControl _pendingDrawCard;
        private readonly DXButton _pendingDrawReplaceButton;
        private readonly DXButton _pendingDrawDiscardButton;
        /// <summary>
        /// One popup reused for every context action: attack or defense placement, activate or set
        /// for a hand spell, change position, activate for a set spell, and the trap response pass.
        /// </summary>
        private CardDuelPopupPanel _positionSelector;
        private DXButton _trapPassButton;
        private DXLabel _trapResponseTitle;
        private DXButton _primaryContextButton;
        private DXButton _secondaryContextButton;
        private readonly CardDuelCardControl _activatedTrapCard;
        /// <summary>
        /// The last applied state; null before a duel and after ResetTransientState. Every rule
        /// check reads this rather than any queued state.
        /// </summary>
        private CardDuelStateView _state;
        /// <summary>
        /// Index into the current hand, -1 when no hand card is selected; ApplyState clears it on
        /// every state because the hand controls are rebuilt then.
        /// </summary>
        private int _selectedHandIndex = -1;
        private CardType? _selectedPlacementType;
        /// <summary>
        /// Own monster zone chosen for a monster from hand, set before the ATTACK/DEFENSE popup
        /// opens over it; -1 until then.
        /// </summary>
        private int _pendingMonsterZoneIndex = -1;
        /// <summary>
        /// Own monster picked as an equip target; the spell/trap destination is taken only after
        /// this is set.
        /// </summary>
        private int _selectedEquipTargetMonsterZoneIndex = -1;
        /// <summary>
        /// Own field monster selected for a position change or an attack, -1 when none.
        /// </summary>
        private int _selectedFieldMonsterZoneIndex = -1;
        /// <summary>
        /// Own face-down spell selected for activation from the field, -1 when none.
        /// </summary>
        private int _selectedFieldSpellTrapZoneIndex = -1;
        /// <summary>
        /// After SET on a hand spell, the next own spell/trap zone click sets it there.
        /// </summary>
        private bool _spellSetMode;
        /// <summary>
        /// After ACTIVATE on a spell that remains on the field, the next own spell/trap zone click
        /// picks where it stays.
        /// </summary>
        private bool _spellActivationDestinationMode;
        /// <summary>
        /// True from the moment a request packet is enqueued until the next applied state clears
        /// it; every submit path checks it first, so one selection sends one request.
        /// </summary>
        private bool _placementRequestPending;
        private CardDuelCardControl _hoveredHandCard;
        /// <summary>
        /// In replace mode a hand click names the hand card to give up for the pending card,
        /// instead of selecting a card to play.
        /// </summary>
        private bool _pendingDrawReplaceMode;
        /// <summary>
        /// Instance id of the pending card last shown; when a different id arrives, replace mode is
        /// dropped.
        /// </summary>
        private int _pendingDrawInstanceId;
        /// <summary>
        /// The hand card sent as the replacement, kept so it stays marked while the request is out.
        /// </summary>
        private int _pendingDrawReplacementInstanceId;
        /// <summary>
        /// While a trap is being shown, hovering does not change the preview; Process ends the
        /// showing once _trapPresentationUntil passes.
        /// </summary>
        private bool _trapPresentationActive;
        private DateTime _trapPresentationUntil;
        private const int TrapPresentationMilliseconds = 2000;

        /// <summary>
        /// Life-point tracks that animate from a before value to an after value; the panels show
        /// Value(now) from these rather than the state's numbers.
        /// </summary>
        private readonly CardDuelDamagePresentation _playerLp = new();
        private readonly CardDuelDamagePresentation _opponentLp = new();
        private DXLabel _playerDamageLabel;
        private DXLabel _opponentDamageLabel;

        /// <summary>
        /// Interchange takes two clicks: an own monster first, stored in _interchangeOwnId, then an
        /// opponent monster, which sends the packet.
        /// </summary>
        private bool _selectingInterchange;
        /// <summary>
        /// True when the spell was set on the field rather than played from the hand; it decides
        /// which packet type is sent.
        /// </summary>
        private bool _interchangeFromField;
        private int _interchangeOwnId;
        /// <summary>
        /// Instance id of the spell being used; before sending, the code checks that this card is
        /// still in the selected hand slot or zone.
        /// </summary>
        private int _interchangeSourceId;
        private DXLabel _interchangePrompt;

        /// <summary>
        /// Purification takes one click on a face-up monster on either side.
        /// </summary>
        private bool _selectingPurification;
        private bool _purificationFromField;
        private int _purificationSourceId;
        private DXLabel _purificationPrompt;

        /// <summary>
        /// Red Poison takes one click on an opponent monster; _redPoisonDestination is the own
        /// spell/trap zone picked before it when played from hand.
        /// </summary>
        private bool _selectingRedPoison;
        private bool _redPoisonFromField;
        private int _redPoisonSourceId;
        private int _redPoisonDestination = -1;
        private DXLabel _redPoisonPrompt;

        /// <summary>
        /// Repulsion takes one click on an opponent monster, and the clicked zone index is sent
        /// along with the instance id.
        /// </summary>
        private bool _selectingRepulsion;
        private bool _repulsionFromField;
        private int _repulsionSourceId;
        private int _repulsionDestination = -1;
        private DXLabel _repulsionPrompt;

        /// <summary>
        /// Resurrection runs in two stages: a paged picker for a graveyard monster and its
        /// position, then, while _resurrectionChoosingZone is true, a click on an empty own monster
        /// zone.
        /// </summary>
        private bool _selectingResurrection;
        private bool _resurrectionFromField;
        private bool _resurrectionChoosingZone;
        private int _resurrectionSourceId;
        private int _resurrectionMonsterId;
        /// <summary>
        /// Zero-based page of six picker cards, clamped to the valid range by
        /// RefreshResurrectionPage.
        /// </summary>
        private int _resurrectionPage;
        private CardPosition? _resurrectionPosition;
        private DXControl _resurrectionOverlay;
        private DXControl _resurrectionPanel;
        private DXLabel _resurrectionPages;
        private DXLabel _resurrectionSummary;
        private DXLabel _resurrectionPrompt;
        private DXButton _resurrectionPrevious;
        private DXButton _resurrectionNext;
        private DXButton _resurrectionConfirm;
        private DXButton _resurrectionAttack;
        private DXButton _resurrectionDefense;
        /// <summary>
        /// The six fixed picker card controls, refilled on every page.
        /// </summary>
        private readonly List<CardDuelCardControl> _resurrectionCards = new();
        /// <summary>
        /// Graveyard monsters offered by the picker, highest catalog attack first.
        /// </summary>
        private List<CardDuelCardView> _resurrectionChoices = new();

        public override WindowType Type => WindowType.None;
        public override bool CustomSize => true;
        /// <summary>
        /// In this class Visible is set by StartDuel, EndDuel, DismissFinalResult and
        /// RequestSurrender.
        /// </summary>
        public override bool AutomaticVisibility => false;

        /// <summary>
        /// True after a surrender packet was sent; it stays true until ResetTransientState, so
        /// further Close or Surrender clicks send nothing.
        /// </summary>
        public bool SurrenderRequested { get; private set; }
        /// <summary>
        /// Empty between duels; every update after StartDuel, each trap activation and EndDuel is
        /// dropped unless its MatchId equals this one in an ordinal comparison.
        /// </summary>
        public string MatchId { get; private set; } = string.Empty;

        /// <summary>
        /// One queued state with the attack motions found for it: the motions play first, then the
        /// life points are reconciled, then the state is applied.
        /// </summary>
        private sealed class MotionStep
        {
            public CardDuelStateView State;
            public Queue<CardDuelAttackMotionView> Motions;
            /// <summary>
            /// Set when reconciliation starts, so a step that waits on a life-point drop does not
            /// restart the drop on the next frame.
            /// </summary>
            public bool LifePointsReconciled;
        }

        /// <summary>
        /// Builds every control once; later states only update them, except the hand cards, which
        /// are rebuilt per state. The closing calls raise the close button and disable End Turn
        /// until a state arrives.
        /// </summary>
        public CardDuelDialog()
        {
            HasFooter = false;
            HasTitle = false;
            HasTopBorder = true;
            DropShadow = true;
            Movable = true;
            // Fixed size; OnBeforeChildrenDraw draws the backdrop image only when its size equals
            // this one.
            Size = new Size(1280, 960);
            BackColour = Color.FromArgb(12, 8, 7);

            // Closing the window is a surrender request while the duel runs, and a dismissal once
            // it is finished.
            CloseButton.MouseClick += (o, e) => RequestSurrender();

            _npcPanel = new CardDuelPlayerPanel(false) { Parent = this, Location = new Point(16, 16) };
            _playerPanel = new CardDuelPlayerPanel(true) { Parent = this, Location = new Point(920, 16) };
            // A click on the opponent panel is how a direct attack is declared.
            _npcPanel.MouseClick += (o, e) => OpponentPanelClicked(e);

            CreateHeader();

            _logControl = new CardDuelLogControl { Parent = this, Location = CardDuelLayout.LogBounds.Location };

            // Decorative frame around the board area; no reference to it is kept.
            new DXControl
            {
                Parent = this,
                Location = new Point(284, 176),
                Size = new Size(712, 584),
                BorderSize = 2F,
                BorderColour = Color.FromArgb(76, 53, 31),
                BackColour = Color.FromArgb(0, 0, 0, 0),
                Border = false,
                PassThrough = true,
            };

            // The row labels start hidden because CreateSectionLabel sets Visible false; only the
            // opponent spell/trap label is shown again, by ResetInterchangeSelection, and the
            // selection prompts cover its place.
            _opponentSpellTrapLabel = CreateSectionLabel("NPC SPELL / TRAP", CardDuelLayout.RowLabelY(CardDuelLayout.NpcSpellTrapY), Color.FromArgb(174, 127, 72));
            _opponentMonsterLabel = CreateSectionLabel("NPC MONSTER FIELD", CardDuelLayout.RowLabelY(CardDuelLayout.NpcMonsterY), Color.FromArgb(207, 154, 71));
            _playerMonsterLabel = CreateSectionLabel("PLAYER MONSTER FIELD", CardDuelLayout.RowLabelY(CardDuelLayout.PlayerMonsterY), Color.FromArgb(207, 154, 71));
            _playerSpellTrapLabel = CreateSectionLabel("PLAYER SPELL / TRAP", CardDuelLayout.RowLabelY(CardDuelLayout.PlayerSpellTrapY), Color.FromArgb(174, 127, 72));

            // Five zones per row; the char becomes the zone name prefix, giving M1 to M5 for
            // monster rows and S1 to S5 for support rows.
            CreateZones(_npcMonsterZones, CardDuelLayout.NpcMonsterY, 'M', CardDuelLayout.MonsterZoneV2ImageIndex);
            CreateZones(_npcSpellTrapZones, CardDuelLayout.NpcSpellTrapY, 'S', CardDuelLayout.SupportZoneV2ImageIndex);
            CreateZones(_playerMonsterZones, CardDuelLayout.PlayerMonsterY, 'M', CardDuelLayout.MonsterZoneV2ImageIndex);
            CreateZones(_playerSpellTrapZones, CardDuelLayout.PlayerSpellTrapY, 'S', CardDuelLayout.SupportZoneV2ImageIndex);

            // The index is copied into zoneIndex because a lambda captures the for variable
            // itself, which holds the final count by the time a click fires. Both the zone host
            // and its card control get the handler, so a click on either reaches the same method.
            for (int i = 0; i < _playerMonsterZones.Count; i++)
            {
                int zoneIndex = i;
                _playerMonsterZones[i].MouseClick += (o, e) => PlayerMonsterZoneClicked(zoneIndex, e);
                _playerMonsterZones[i].CardControl.MouseClick += (o, e) => PlayerMonsterZoneClicked(zoneIndex, e);
            }

            // Opponent monster zones route to attack targeting and to the spell target modes.
            for (int i = 0; i < _npcMonsterZones.Count; i++)
            {
                int zoneIndex = i;
                _npcMonsterZones[i].MouseClick += (o, e) => OpponentMonsterZoneClicked(zoneIndex, e);
                _npcMonsterZones[i].CardControl.MouseClick += (o, e) => OpponentMonsterZoneClicked(zoneIndex, e);
            }

            // Only the player's spell/trap zones get handlers; the opponent's spell/trap zones
            // display and highlight only.
            for (int i = 0; i < _playerSpellTrapZones.Count; i++)
            {
                int zoneIndex = i;
                _playerSpellTrapZones[i].MouseClick += (o, e) => PlayerSpellTrapZoneClicked(zoneIndex, e);
                _playerSpellTrapZones[i].CardControl.MouseClick += (o, e) => PlayerSpellTrapZoneClicked(zoneIndex, e);
            }

            // Decks get no display card in SetCount, only a count; graveyards also show their top
            // display card.
            _npcDeck = CreatePile("NPC DECK", CardDuelLayout.NpcDeckX, CardDuelLayout.NpcDeckY, true);
            _npcGraveyard = CreatePile("NPC GRAVE", CardDuelLayout.NpcGraveyardX, CardDuelLayout.NpcGraveyardY, false);
            _playerDeck = CreatePile("PLAYER DECK", CardDuelLayout.PlayerDeckX, CardDuelLayout.PlayerDeckY, true);
            _playerGraveyard = CreatePile("PLAYER GRAVE", CardDuelLayout.PlayerGraveyardX, CardDuelLayout.PlayerGraveyardY, false);
            // Only the graveyard display cards get hover previews; the deck piles get none.
            AttachCardHover(_npcGraveyard.DisplayCard);
            AttachCardHover(_playerGraveyard.DisplayCard);

            // Initial text; ApplyState replaces it for every state, with the player's name outside
            // PvP when one is known.
            _handLabel = new DXLabel
            {
                Parent = this,
                Location = new Point(288, CardDuelLayout.HandLabelY),
                Size = new Size(704, 14),
                AutoSize = false,
                LocalizedText = "PLAYER HAND 0/8",
                ForeColour = Color.FromArgb(220, 171, 84),
                Outline = true,
                OutlineColour = Color.Black,
                Font = new Font(Config.FontName, CEnvir.FontSize(8F), FontStyle.Bold),
                DrawFormat = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix,
                IsControl = false,
            };

            _handPanel = new DXControl
            {
                Parent = this,
                Location = new Point(CardDuelLayout.HandPanelX, CardDuelLayout.HandPanelY),
                Size = new Size(CardDuelLayout.HandPanelWidth, CardDuelLayout.HandPanelHeight),
                BorderSize = 2F,
                BorderColour = Color.FromArgb(121, 82, 39),
                BackColour = Color.FromArgb(0, 0, 0, 0),
                Border = false,
                PassThrough = true,
            };

            // Index 0 picks the End Turn art and position, any other index the Surrender art.
            _endTurnButton = CreateActionButton("END TURN", 0);
            _endTurnButton.MouseClick += (o, e) => RequestEndTurn(e);

            _surrenderButton = CreateActionButton("SURRENDER", 1);
            _surrenderButton.MouseClick += (o, e) => RequestSurrender();

            CreatePositionSelector();
            // The out parameters fill readonly fields, which C# lets a constructor assign this
            // way.
            _pendingDrawPanel = CreatePendingDrawPanel(out _pendingDrawLabel, out _pendingDrawCard, out _pendingDrawReplaceButton, out _pendingDrawDiscardButton);

            _cardPreview = new CardDuelCardPreviewControl { Parent = this, Visible = false };
            // Shown at an activating trap's zone by ShowTrapActivation; it is disabled and passes
            // through, so it takes no input.
            _activatedTrapCard = new CardDuelCardControl(new Size(104, 136)) { Parent = this, Visible = false, Enabled = false, PassThrough = true };

            // Covers the whole dialog behind the result panel while a final result shows;
            // ResetTransientState hides it again.
            _resultOverlay = new DXControl
            {
                Parent = this,
                Location = Point.Empty,
                Size = Size,
                Border = false,
                BackColour = Color.FromArgb(0, 0, 0, 0),
                IsControl = true,
                PassThrough = false,
                Visible = false,
                Enabled = false,
            };

            _resultPanel = new DXControl
            {
                Parent = this,
                Location = CardDuelLayout.ResultPanelBounds.Location,
                Size = CardDuelLayout.ResultPanelBounds.Size,
                Border = false,
                BorderSize = 2F,
                BorderColour = Color.FromArgb(214, 163, 65),
                DrawTexture = true,
                BackColour = Color.FromArgb(255, 13, 10, 10),
                IsControl = true,
                PassThrough = false,
                Visible = false,
                Enabled = false,
            };

            // Panel art added before the title and hint labels, which are created after it.
            new CardDuelArtControl(CardDuelLayout.ResultMasterImageIndex, CardDuelLayout.ResultPanelBounds.Size) { Parent = _resultPanel, Location = Point.Empty };

            _resultLabel = new DXLabel
            {
                Parent = _resultPanel,
                Location = CardDuelLayout.ResultTitleBounds.Location,
                Size = CardDuelLayout.ResultTitleBounds.Size,
                AutoSize = false,
                ForeColour = Color.FromArgb(255, 224, 126),
                Outline = true,
                OutlineColour = Color.Black,
                Font = new Font("Georgia", CEnvir.FontSize(30F), FontStyle.Regular),
                DrawFormat = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix,
                IsControl = false,
            };

            new DXLabel
            {
                Parent = _resultPanel,
                Location = CardDuelLayout.ResultHintBounds.Location,
                Size = CardDuelLayout.ResultHintBounds.Size,
                AutoSize = false,
                LocalizedText = "CLICK TO CONTINUE",
                ForeColour = Color.FromArgb(211, 178, 111),
                Outline = true,
                OutlineColour = Color.Black,
                Font = new Font("Georgia", CEnvir.FontSize(9.5F), FontStyle.Regular),
                DrawFormat = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix,
                IsControl = false,
            };

            // Any click on the result panel dismisses it, but DismissFinalResult acts only while
            // the state is a final result.
            _resultPanel.MouseClick += (o, e) => DismissFinalResult();

            // The shield, flying card and damage labels are created after the board controls, then
            // the close button is raised above everything.
            CreateAttackMotionControls();
            CreateDamageControls();
            CloseButton.BringToFront();
            // End Turn stays disabled until a state says it is the player's turn.
            SetActionButtonsEnabled(false);
        }

        /// <summary>
        /// Runs each frame: the base update, then the animation queue, then the end of an expired
        /// trap showing, then the countdown text, which is recomputed from the deadline every
        /// frame.
        /// </summary>
        public override void Process()
        {
            base.Process();
            ProcessAttackMotion();

            if (_trapPresentationActive && CEnvir.Now >= _trapPresentationUntil)
                EndTrapPresentation(true);

            UpdateTurnTimer();
        }

        /// <summary>
        /// Builds the popup for a drawn card that does not go straight into the hand: REPLACE
        /// enters a mode where a hand click names the card to give up, DISCARD sends the discard
        /// choice at once.
        /// </summary>
        private DXControl CreatePendingDrawPanel(out DXLabel instruction, out CardDuelCardControl pendingCard, out DXButton replaceButton, out DXButton discardButton)
        {
            DXControl panel = new CardDuelPopupPanel
            {
                Parent = this,
                Location = CardDuelPopupAppearance.PendingBounds.Location,
                Size = CardDuelPopupAppearance.PendingBounds.Size,
                IsControl = true,
                PassThrough = false,
                Visible = false,
                Enabled = false,
            };

            instruction = new DXLabel
            {
                Parent = panel,
                Location = CardDuelPopupAppearance.PendingTitleBounds.Location,
                Size = CardDuelPopupAppearance.PendingTitleBounds.Size,
                AutoSize = false,
                LocalizedText = "PENDING DRAW",
                ForeColour = Color.FromArgb(250, 239, 214),
                Outline = true,
                OutlineColour = Color.FromArgb(22, 18, 13),
                Font = new Font("Tahoma", CEnvir.FontSize(11F), FontStyle.Bold),
                DrawFormat = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix,
                IsControl = false,
            };

            pendingCard = new CardDuelCardControl(CardDuelPopupAppearance.PendingCardBounds.Size)
            {
                Parent = panel,
                Location = CardDuelPopupAppearance.PendingCardBounds.Location,
            };
            AttachCardHover(pendingCard);

            replaceButton = CreatePopupButton(panel, "REPLACE", CardDuelPopupAppearance.ReplaceBounds.Location, false);
            discardButton = CreatePopupButton(panel, "DISCARD", CardDuelPopupAppearance.DiscardBounds.Location, true);
            replaceButton.MouseClick += (o, e) => BeginPendingDrawReplace();
            discardButton.MouseClick += (o, e) => SubmitPendingDrawDiscard();

            return panel;
        }

        /// <summary>
        /// Shared builder for popup buttons: red picks art index 50, otherwise 49, and a compact
        /// button takes the context button size and a 9 point font instead of the action art size
        /// and 13 points.
        /// </summary>
        private DXButton CreatePopupButton(DXControl parent, string text, Point location, bool red, bool compact = false)
        {
            int index = red ? 50 : 49;
            DXButton button = new CardDuelActionButton(index, index, index)
            {
                Parent = parent,
                Location = location,
                Size = compact ? CardDuelPopupAppearance.ContextPrimaryBounds.Size : CardDuelLayout.ActionMasterArtSize,
                ButtonType = ButtonType.SmallButton,
                Label = { LocalizedText = text },
            };
            button.LabelStyle = ButtonLabelStyle.None;

            // Font holds an unmanaged GDI handle, so the label's default font is disposed once it
            // has been replaced.
            Font oldFont = button.Label.Font;
            button.Label.Font = new Font("Georgia", CEnvir.FontSize(compact ? 9F : 13F), FontStyle.Regular);
            oldFont?.Dispose();

            button.Label.AutoSize = false;
            button.Label.Location = Point.Empty;
            button.Label.Size = button.Size;
            button.Label.ForeColour = Color.FromArgb(245, 233, 208);
            button.Label.Outline = true;
            button.Label.OutlineColour = Color.Black;
            button.Label.DrawFormat = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;
            return button;
        }

        /// <summary>
        /// Hiding the dialog drops running animations, panel highlights, the turn band tint and the
        /// log; match and selection state remain until ResetTransientState runs.
        /// </summary>
        public override void OnVisibleChanged(bool oValue, bool nValue)
        {
            base.OnVisibleChanged(oValue, nValue);

            if (!nValue)
            {
                ClearAttackMotion();
                _npcPanel?.ClearHighlights();
                _playerPanel?.ClearHighlights();
                UpdateTurnBand(null);
            }

            if (!nValue && _logControl != null)
            {
                _logHistory.Clear();
                _logControl.RefreshHistory(_logHistory);
            }
        }

        /// <summary>
        /// Begins a match. ResetTransientState clears the old MatchId, so ApplyState is called with
        /// isNewMatch true to skip the match check, and the motion history is seeded so the first
        /// UpdateState compares against this board. A null state is ignored.
        /// </summary>
        public void StartDuel(CardDuelStateView state)
        {
            if (state == null) return;

            ResetTransientState();
            ApplyState(state, true);
            _motionHistory.Seed(state);
            Visible = true;
        }

        /// <summary>
        /// Draws the backdrop and the field art beneath the child controls on every frame. Each
        /// image is drawn only when its library size equals the size it must fill, and whether the
        /// field art was drawn is pushed to every zone through SetFieldArtAvailable.
        /// </summary>
        protected override void OnBeforeChildrenDraw()
        {
            base.OnBeforeChildrenDraw();

            if (_backdropLibrary == null && !CEnvir.LibraryList.TryGetValue(LibraryFile.CardDuel, out _backdropLibrary))
            {
                SetFieldArtAvailable(false);
                return;
            }

            RenderTexture backdropTexture = default;
            Rectangle? backdropSource = default;
            MirImage image = default;
            if (_backdropLibrary.GetSize(CardDuelLayout.Backdrop1280ImageIndex) == Size && _backdropLibrary.TryGetTexture(CardDuelLayout.Backdrop1280ImageIndex, ImageType.Image, out image, out backdropTexture, out backdropSource))
                PresentTexture(backdropTexture, backdropSource, Parent, DisplayArea, Color.White, this, 0, 0, 1F, true);

            Rectangle fieldBounds = CardDuelLayout.FieldArtBounds;
            RenderTexture fieldTexture = default;
            Rectangle? fieldSource = default;
            bool available = _backdropLibrary.GetSize(CardDuelLayout.FieldContinuityImageIndex) == fieldBounds.Size && _backdropLibrary.TryGetTexture(CardDuelLayout.FieldContinuityImageIndex, ImageType.Image, out image, out fieldTexture, out fieldSource);
            SetFieldArtAvailable(available);
            if (!available) return;

            // FieldArtBounds is relative to the dialog; offsetting it by DisplayArea.Location puts
            // it in the same space as DisplayArea, which the backdrop uses directly.
            fieldBounds.Offset(DisplayArea.Location);
            PresentTexture(fieldTexture, fieldSource, Parent, fieldBounds, Color.White, this, 0, 0, 1F, true);
        }

        /// <summary>
        /// Returns early when the value is unchanged, so the per-frame call from
        /// OnBeforeChildrenDraw reaches the zones only on a change.
        /// </summary>
        private void SetFieldArtAvailable(bool available)
        {
            if (_fieldArtAvailable == available) return;

            _fieldArtAvailable = available;
            foreach (var zones in new[] { _npcMonsterZones, _npcSpellTrapZones, _playerMonsterZones, _playerSpellTrapZones })
                foreach (var zone in zones)
                    zone.SetFieldArtAvailable(available);
        }

        /// <summary>
        /// Every later snapshot goes through PresentState, which may hold it behind animations
        /// before ApplyState runs.
        /// </summary>
        public void UpdateState(CardDuelStateView state)
        {
            PresentState(state);
        }

        /// <summary>
        /// Acts only on the current match. A finished state with a winner is queued like any
        /// update, so its last attack still animates before the result panel appears; any other end
        /// applies the state at once, hides the window and resets.
        /// </summary>
        public void EndDuel(CardDuelStateView state)
        {
            if (state == null || MatchId.Length == 0 || !string.Equals(MatchId, state.MatchId, StringComparison.Ordinal)) return;

            if (IsFinalResultState(state))
                PresentState(state);
            else
                ApplyState(state);

            if (!IsFinalResultState(state))
            {
                Visible = false;
                ResetTransientState();
            }
        }

        /// <summary>
        /// Puts the dialog back into its between-duels state. CancelCardPlacementSelection runs
        /// while _state is still set, so the highlights are cleared against the old board before
        /// _state becomes null; MatchId is cleared too, so updates are dropped until the next
        /// StartDuel.
        /// </summary>
        private void ResetTransientState()
        {
            ClearAttackMotion();
            _npcPanel.ClearHighlights();
            _playerPanel.ClearHighlights();
            _logHistory.Clear();
            _logControl.RefreshHistory(_logHistory);
            CancelCardPlacementSelection();
            ClearPendingAttackHighlight();
            _state = null;
            UpdateTurnBand(null);
            MatchId = string.Empty;
            SurrenderRequested = false;
            _cardPreview.HidePreview();
            // false hides the preview instead of restoring it to a hovered hand card.
            EndTrapPresentation(false);
            _resultOverlay.Visible = false;
            _resultOverlay.Enabled = false;
            _resultPanel.Visible = false;
            _resultPanel.Enabled = false;
            _resultLabel.LocalizedText = string.Empty;
            _pendingDrawPanel.Visible = false;
            _pendingDrawPanel.Enabled = false;
            _pendingDrawCard.SetCard(null);
            _pendingDrawReplaceMode = false;
            _pendingDrawInstanceId = 0;
            _pendingDrawReplacementInstanceId = 0;
            // Re-enables the close button that RequestSurrender disabled.
            CloseButton.Enabled = true;
            _timerLabel.LocalizedText = string.Empty;
            _timerLabel.ForeColour = Color.FromArgb(201, 170, 112);
            SetActionButtonsEnabled(false);
        }

        /// <summary>
        /// Applies a snapshot to every control. Outside a new match, the state is ignored unless
        /// MatchId is set and matches. CancelCardPlacementSelection runs first and clears
        /// _placementRequestPending, so each applied state is what unlocks input after a sent
        /// request.
        /// </summary>
        private void ApplyState(CardDuelStateView state, bool isNewMatch = false)
        {
            if (state == null || !isNewMatch && (MatchId.Length == 0 || !string.Equals(MatchId, state.MatchId, StringComparison.Ordinal))) return;

            CancelCardPlacementSelection();
            _state = state;
            UpdateTurnBand(state);
            _logHistory.Observe(state);
            _logControl.RefreshHistory(_logHistory);
            MatchId = state.MatchId ?? string.Empty;

            bool opponentActive = CardDuelLayout.IsTurnPanelActive(state, CardDuelPlayer.Opponent);
            bool playerActive = CardDuelLayout.IsTurnPanelActive(state, CardDuelPlayer.Player);
            // Empty or whitespace names fall back to fixed labels; the opponent's fallback depends
            // on whether the duel is PvP.
            string playerName = string.IsNullOrWhiteSpace(state.PlayerName) ? "PLAYER" : state.PlayerName;
            string opponentName = string.IsNullOrWhiteSpace(state.OpponentName) ? (state.IsPvp ? "OPPONENT" : "CARD MASTER ALPHA") : state.OpponentName;

            _npcPanel.SetState(state.IsPvp ? "OPPONENT DUELIST" : "NPC DUELIST", opponentName, state.OpponentLifePoints, opponentActive);
            _playerPanel.SetState(state.IsPvp ? "LOCAL DUELIST" : "UNRANKED", playerName, state.PlayerLifePoints, playerActive);
            // Resets both life-point tracks to the state's numbers and hides the damage labels, so
            // the panels show the exact values once a state is applied.
            SeedLifePoints(state);

            _turnLabel.LocalizedText = state.PlayerTurn ? "PLAYER TURN" : "OPPONENT TURN";
            _turnLabel.ForeColour = state.PlayerTurn ? Color.FromArgb(156, 217, 255) : Color.FromArgb(255, 189, 168);
            // Runs here so the header follows the new state without waiting a frame; Process
            // refreshes it every frame after.
            UpdateTurnTimer();

            _opponentSpellTrapLabel.LocalizedText = state.IsPvp ? "OPPONENT SPELL / TRAP" : "NPC SPELL / TRAP";
            _opponentMonsterLabel.LocalizedText = state.IsPvp ? "OPPONENT MONSTER FIELD" : "NPC MONSTER FIELD";
            _playerMonsterLabel.LocalizedText = "PLAYER MONSTER FIELD";
            _playerSpellTrapLabel.LocalizedText = "PLAYER SPELL / TRAP";

            _npcDeck.SetTitle(state.IsPvp ? "OPPONENT DECK" : "NPC DECK");
            _npcGraveyard.SetTitle(state.IsPvp ? "OPPONENT GRAVE" : "NPC GRAVE");
            _playerDeck.SetTitle("PLAYER DECK");
            _playerGraveyard.SetTitle("PLAYER GRAVE");

            // Decks show a count only; graveyards also pass their display card.
            _npcDeck.SetCount(state.OpponentDeckCount, null);
            _npcGraveyard.SetCount(state.OpponentGraveyard.Count, state.OpponentGraveyardDisplayCard);
            _playerDeck.SetCount(state.PlayerDeckCount, null);
            _playerGraveyard.SetCount(state.PlayerGraveyard.Count, state.PlayerGraveyardDisplayCard);

            UpdateZones(_npcMonsterZones, state.OpponentMonsterZones);
            UpdateZones(_npcSpellTrapZones, state.OpponentSpellTrapZones);
            UpdateZones(_playerMonsterZones, state.PlayerMonsterZones);
            UpdateZones(_playerSpellTrapZones, state.PlayerSpellTrapZones);
            // Recomputed after the zones get their cards, because it finds the attacker and target
            // among the cards now held by the zone controls.
            UpdatePendingAttackHighlight();

            // UpdateHand writes a generic hand label, which the next statement overwrites with the
            // player's name when one applies.
            UpdateHand(state.PlayerHand);
            _handLabel.LocalizedText = state.IsPvp || string.IsNullOrWhiteSpace(state.PlayerName)
                ? $"PLAYER HAND {state.PlayerHand.Count}/8"
                : $"{playerName} HAND {state.PlayerHand.Count}/8";

            // Must run after _state is set, since it reads _state.PendingReturnToHand for the
            // panel title.
            UpdatePendingDraw(state.PendingDrawCard);
            UpdateCardPlacementVisuals();

            // When the player must answer an attack, the PASS popup is shown over the board; a
            // click on a valid set trap answers instead.
            bool trapResponse = IsPendingTrapResponse();
            // End Turn is enabled only on the player's own turn with no pending attack or draw;
            // Surrender is handled inside SetActionButtonsEnabled.
            SetActionButtonsEnabled(state.PlayerTurn && !state.IsFinished && !state.HasPendingAttack && !state.HasPendingDraw);
            if (trapResponse)
                ShowTrapResponseSelector();

            bool finalResult = IsFinalResultState(state);
            _resultOverlay.Visible = finalResult;
            _resultOverlay.Enabled = finalResult;
            _resultPanel.Visible = finalResult;
            _resultPanel.Enabled = finalResult;

            // A final result ends any trap showing and the preview, writes the won or lost text,
            // and raises the overlay, the panel and the close button in that order, so the close
            // button ends up in front.
            if (finalResult)
            {
                EndTrapPresentation(false);
                _cardPreview.HidePreview();
                bool won = state.Winner == CardDuelPlayer.Player;
                _resultLabel.LocalizedText = won ? "WINNER" : "LOSE";
                _resultLabel.ForeColour = won ? Color.FromArgb(255, 224, 126) : Color.FromArgb(226, 94, 76);
                _turnLabel.LocalizedText = won ? "DUEL WON" : "DUEL LOST";
                _turnLabel.ForeColour = _resultLabel.ForeColour;
                SetActionButtonsEnabled(false);
                CloseButton.Enabled = true;
                _resultOverlay.BringToFront();
                _resultPanel.BringToFront();
                CloseButton.BringToFront();
                return;
            }

            // Clears leftover result text for a state that is not final.
            _resultLabel.LocalizedText = string.Empty;
        }

        /// <summary>
        /// Final means the Finished phase together with a winner; a finished state without a winner
        /// is not shown as a result.
        /// </summary>
        private static bool IsFinalResultState(CardDuelStateView state)
        {
            return state != null && state.Phase == CardDuelPhase.Finished && state.HasWinner;
        }

        /// <summary>
        /// Writes the header countdown. A pending attack deadline takes priority over the turn
        /// deadline, and a pending return-to-hand deadline overrides both. Seconds are rounded up
        /// and floored at zero: a deadline 12.3 seconds away shows 13, one already passed shows 0.
        /// The text turns red once the deadline is 10 seconds away or less.
        /// </summary>
        private void UpdateTurnTimer()
        {
            if (_state == null) return;

            // For a finished duel the early return also leaves ApplyState's DUEL WON or DUEL LOST
            // text in the turn label.
            if (_state.IsFinished || _state.Phase == CardDuelPhase.Finished)
            {
                _timerLabel.LocalizedText = string.Empty;
                _timerLabel.ForeColour = Color.FromArgb(201, 170, 112);
                return;
            }

            bool response = _state.HasPendingAttackDeadline;
            bool hasDeadline = response ? _state.HasPendingAttackDeadline : _state.HasTurnDeadline;
            DateTime deadline = response ? _state.PendingAttackDeadlineUtc : _state.TurnDeadlineUtc;
            // The turn label is rewritten every frame here, so ApplyState's turn text lasts only
            // until the next frame.
            _turnLabel.LocalizedText = response ? "RESPONSE" : _state.PlayerTurn ? "PLAYER TURN" : "OPPONENT TURN";

            // default(DateTime) means there is no return deadline.
            if (_state.PendingReturnDeadlineUtc != default)
            {
                hasDeadline = true;
                deadline = _state.PendingReturnDeadlineUtc;
                _turnLabel.LocalizedText = "HAND CHOICE";
            }

            _timerLabel.LocalizedText = hasDeadline ? Math.Max(0, (int)Math.Ceiling((deadline - CEnvir.Now.ToUniversalTime()).TotalSeconds)).ToString() : "--";
            _timerLabel.ForeColour = hasDeadline && deadline <= CEnvir.Now.ToUniversalTime().AddSeconds(10) ? Color.FromArgb(255, 105, 82) : Color.FromArgb(201, 170, 112);
        }

        /// <summary>
        /// Only a final result can be dismissed; any other state ignores the call.
        /// </summary>
        private void DismissFinalResult()
        {
            if (!IsFinalResultState(_state)) return;

            Visible = false;
            ResetTransientState();
        }

        /// <summary>
        /// Close and Surrender both land here. A finished duel is dismissed instead; otherwise the
        /// surrender is sent once, both buttons are disabled, and the window is kept visible.
        /// </summary>
        private void RequestSurrender()
        {
            if (_state == null) return;

            if (_state.IsFinished)
            {
                DismissFinalResult();
                return;
            }

            if (SurrenderRequested) return;

            SurrenderRequested = true;
            _surrenderButton.Enabled = false;
            CloseButton.Enabled = false;
            CEnvir.Enqueue(new CardDuelSurrender { MatchId = MatchId });
            Visible = true;
        }

        /// <summary>
        /// Only a left click counts, and a null event passes too. End Turn is refused during a
        /// pending attack or draw, on the opponent's turn or without a match; the button stays
        /// disabled until the next state enables it again.
        /// </summary>
        private void RequestEndTurn(MouseEventArgs e)
        {
            if (e != null && e.Button != MouseButtons.Left) return;
            if (_state == null || _state.IsFinished || _state.HasPendingAttack || _state.PendingDrawCard != null || !_state.PlayerTurn || MatchId.Length == 0) return;

            CancelCardPlacementSelection();
            _endTurnButton.Enabled = false;
            CEnvir.Enqueue(new CardDuelEndTurn { MatchId = MatchId });
        }

        /// <summary>
        /// Builds the header art, the turn band and the title, and creates the turn and timer
        /// labels.
        /// </summary>
        private void CreateHeader()
        {
            new CardDuelArtControl(CardDuelLayout.HeaderMasterImageIndex, CardDuelLayout.HeaderArtBounds.Size) { Parent = this, Location = CardDuelLayout.HeaderArtBounds.Location };

            _turnBand = new CardDuelArtControl(CardDuelLayout.TurnBandMasterImageIndex, CardDuelLayout.HeaderTurnBandBounds.Size) { Parent = this, Location = CardDuelLayout.HeaderTurnBandBounds.Location };

            DXControl titleHost = new DXControl
            {
                Parent = this,
                Location = CardDuelLayout.HeaderMasterTitleBounds.Location,
                Size = CardDuelLayout.HeaderMasterTitleBounds.Size,
                Border = false,
                DrawTexture = false,
                PassThrough = true,
            };

            DXLabel duelTitle = new DXLabel
            {
                Parent = titleHost,
                Location = Point.Empty,
                Size = titleHost.Size,
                AutoSize = false,
                LocalizedText = "CARD DUEL",
                ForeColour = Color.FromArgb(255, 222, 142),
                Gradient = true,
                GradientTopColour = Color.FromArgb(255, 239, 183),
                GradientBottomColour = Color.FromArgb(190, 118, 36),
                Outline = true,
                OutlineColour = Color.Black,
                Font = new Font("Georgia", CEnvir.FontSize(23F), FontStyle.Regular),
                DrawFormat = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix,
                IsControl = false,
            };

            // Finds the largest font that fits the title: it starts at the scaled 23 point size,
            // at least 16, and steps down by 0.5 until the measured text fits with 4 pixels to
            // spare in each direction. At a scaled size of 23 that is at most 15 tries, 23 down to
            // 16; if none fits, 16 is used. Each rejected font is disposed as soon as it fails.
            void FitTitle()
            {
                Font fitted = null;
                for (float size = Math.Max(16F, CEnvir.FontSize(23F)); size >= 16F; size -= 0.5F)
                {
                    var font = new Font(GameText.BodyFont, size, FontStyle.Regular);
                    var measured = DXLabel.GetSize(duelTitle.Text, font, duelTitle.Outline, 0);
                    if (measured.Width <= duelTitle.Size.Width - 4 && measured.Height <= duelTitle.Size.Height - 4)
                    {
                        fitted = font;
                        break;
                    }
                    font.Dispose();
                }

                fitted ??= new Font(GameText.BodyFont, 16F, FontStyle.Regular);

                Font oldFont = duelTitle.Font;
                duelTitle.Font = fitted;
                oldFont?.Dispose();
            }

            // The title is refitted whenever its text changes, and the Georgia font from the
            // initializer is replaced by the fitted BodyFont at once.
            duelTitle.TextChanged += (o, e) => FitTitle();
            FitTitle();

            _turnLabel = CreateHeaderLabel(CardDuelLayout.HeaderMasterTurnBounds.Location, CardDuelLayout.HeaderMasterTurnBounds.Size, Color.FromArgb(233, 242, 255), 14F);
            _timerLabel = CreateHeaderLabel(CardDuelLayout.HeaderMasterTimerBounds.Location, CardDuelLayout.HeaderMasterTimerBounds.Size, Color.FromArgb(201, 170, 112), 25F);
        }

        /// <summary>
        /// A null state, as between duels, takes whatever CardDuelLayout returns for null; a red
        /// band is drawn in grayscale with a red tint.
        /// </summary>
        private void UpdateTurnBand(CardDuelStateView state)
        {
            if (_turnBand == null) return;

            bool red = CardDuelLayout.TurnBandIsRed(state);
            _turnBand.GrayScale = red;
            _turnBand.ForeColour = red ? Color.FromArgb(255, 72, 52) : Color.White;
            _turnBand.BrightnessBoost = CardDuelLayout.TurnBandArtworkLight(state);
        }

        private DXLabel CreateHeaderLabel(Point location, Size size, Color colour, float fontSize)
        {
            return new DXLabel
            {
                Parent = this,
                Location = location,
                Size = size,
                AutoSize = false,
                ForeColour = colour,
                Outline = true,
                OutlineColour = Color.Black,
                Font = new Font("Georgia", CEnvir.FontSize(fontSize), FontStyle.Regular),
                DrawFormat = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix,
                IsControl = false,
            };
        }

        private DXLabel CreateSectionLabel(string text, int y, Color colour)
        {
            return new DXLabel
            {
                Parent = this,
                Location = new Point(288, y),
                Size = new Size(704, 18),
                AutoSize = false,
                LocalizedText = text,
                Visible = false,
                ForeColour = colour,
                Outline = true,
                OutlineColour = Color.Black,
                Font = new Font(Config.FontName, CEnvir.FontSize(7F), FontStyle.Bold),
                DrawFormat = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix,
                IsControl = false,
            };
        }

        /// <summary>
        /// Creates the five zones of one row at the given y, each with hover previews on its card.
        /// </summary>
        private void CreateZones(List<CardDuelZoneControl> destination, int y, char zonePrefix, int frameImageIndex)
        {
            for (int i = 0; i < 5; i++)
            {
                var zone = new CardDuelZoneControl(i, $"{zonePrefix}{i + 1}", frameImageIndex)
                {
                    Parent = this,
                    Location = CardDuelLayout.ZoneHostLocation(i, y),
                };
                AttachCardHover(zone.CardControl);
                destination.Add(zone);
            }
        }

        private CardDuelPileControl CreatePile(string title, int x, int y, bool isDeck)
        {
            return new CardDuelPileControl(title, isDeck) { Parent = this, Location = new Point(x, y) };
        }

        private DXButton CreateActionButton(string text, int index)
        {
            int artIndex = index == 0 ? CardDuelLayout.EndTurnMasterImageIndex : CardDuelLayout.SurrenderMasterImageIndex;
            DXButton button = new CardDuelActionButton(artIndex, artIndex, artIndex)
            {
                Parent = this,
                Location = CardDuelLayout.ActionLocation(index),
                Size = new Size(208, 64),
                ButtonType = ButtonType.SmallButton,
                DrawTexture = false,
                Border = false,
                PixelDetect = false,
                Label = { LocalizedText = text },
            };
            button.LabelStyle = ButtonLabelStyle.None;

            Font oldFont = button.Label.Font;
            button.Label.Font = new Font("Georgia", CEnvir.FontSize(index == 0 ? 16F : 15F), FontStyle.Regular);
            oldFont?.Dispose();

            button.Label.AutoSize = false;
            button.Label.Location = Point.Empty;
            button.Label.Size = button.Size;
            button.Label.Outline = true;
            button.Label.OutlineColour = Color.Black;
            button.Label.DrawFormat = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;
            return button;
        }

        /// <summary>
        /// Builds the shared popup once; ShowContextSelector later resizes it and swaps text, art
        /// and which buttons are visible. PASS goes to ContextPrimaryClicked, which sends a pass
        /// whenever a trap response is pending.
        /// </summary>
        private void CreatePositionSelector()
        {
            _positionSelector = new CardDuelPopupPanel
            {
                Parent = this,
                Size = CardDuelPopupAppearance.ContextSize(false),
                IsControl = true,
                Visible = false,
            };

            _primaryContextButton = CreatePopupButton(_positionSelector, "ATTACK", CardDuelPopupAppearance.ContextPrimaryBounds.Location, true, true);
            _secondaryContextButton = CreatePopupButton(_positionSelector, "DEFENSE", CardDuelPopupAppearance.ContextSecondaryBounds.Location, false, true);
            _primaryContextButton.MouseClick += (o, e) => ContextPrimaryClicked();
            _secondaryContextButton.MouseClick += (o, e) => ContextSecondaryClicked();

            _trapResponseTitle = new DXLabel
            {
                Parent = _positionSelector,
                Location = CardDuelPopupAppearance.ResponseTitleBounds.Location,
                Size = CardDuelPopupAppearance.ResponseTitleBounds.Size,
                AutoSize = false,
                LocalizedText = "TRAP RESPONSE",
                Visible = false,
                Font = new Font("Tahoma", CEnvir.FontSize(10.5F), FontStyle.Bold),
                ForeColour = Color.FromArgb(250, 239, 214),
                Outline = true,
                OutlineColour = Color.FromArgb(22, 18, 13),
                DrawFormat = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix,
                IsControl = false,
            };

            _trapPassButton = CreatePopupButton(_positionSelector, "PASS", CardDuelPopupAppearance.PassBounds.Location, false);
            _trapPassButton.Visible = false;
            _trapPassButton.MouseClick += (o, e) => ContextPrimaryClicked();
        }

        /// <summary>
        /// Only End Turn follows the argument. Surrender is re-enabled whenever no surrender was
        /// sent and the duel is not finished, and this method never disables it; RequestSurrender
        /// does that.
        /// </summary>
        private void SetActionButtonsEnabled(bool enabled)
        {
            _endTurnButton.Enabled = enabled;
            if (!SurrenderRequested && (_state == null || !_state.IsFinished))
                _surrenderButton.Enabled = true;
        }

        /// <summary>
        /// Zone i gets card i, or null when the list is null or shorter, which empties the zone.
        /// </summary>
        private static void UpdateZones(List<CardDuelZoneControl> zones, List<CardDuelCardView> cards)
        {
            for (int i = 0; i < zones.Count; i++)
            {
                CardDuelCardView card = cards != null && i < cards.Count ? cards[i] : null;
                zones[i].SetCard(card);
            }
        }

        /// <summary>
        /// Hand controls are disposed and recreated for each state, so their click and hover
        /// handlers go with them. The preview is hidden unless a trap is being shown, and the
        /// hovered card is forgotten because its control is being disposed.
        /// </summary>
        private void UpdateHand(List<CardDuelCardView> cards)
        {
            if (!_trapPresentationActive)
                _cardPreview.HidePreview();

            _hoveredHandCard = null;
            foreach (var handCard in _handCards)
                handCard.Dispose();
            _handCards.Clear();

            int count = cards?.Count ?? 0;
            _handLabel.LocalizedText = $"PLAYER HAND {count}/8";

            if (cards == null) return;

            for (int i = 0; i < cards.Count; i++)
            {
                var handCard = new CardDuelCardControl
                {
                    Parent = _handPanel,
                    Location = new Point(CardDuelLayout.HandCardX(i, cards.Count) - CardDuelLayout.HandPanelX, CardDuelLayout.HandCardY),
                };
                handCard.SetCard(cards[i]);
                AttachCardHover(handCard);

                // Copied for the closure, as with the zone handlers.
                int handIndex = i;
                handCard.MouseClick += (o, e) => HandCardClicked(handIndex, e);
                _handCards.Add(handCard);
            }

            RestoreHandZOrder();
        }

        /// <summary>
        /// Shows the pending draw popup for a present, visible card and hides it otherwise. A new
        /// instance id restarts the choice, so replace mode from an earlier card does not carry
        /// over; while a request is out, the panel and its buttons stay disabled.
        /// </summary>
        private void UpdatePendingDraw(CardDuelCardView pendingCard)
        {
            if (pendingCard == null || !pendingCard.IsPresent || pendingCard.IsHidden)
            {
                _pendingDrawPanel.Visible = false;
                _pendingDrawPanel.Enabled = false;
                _pendingDrawCard.SetCard(null);
                _pendingDrawReplaceMode = false;
                _pendingDrawInstanceId = 0;
                _pendingDrawReplacementInstanceId = 0;
                return;
            }

            if (_pendingDrawInstanceId != pendingCard.InstanceId)
            {
                _pendingDrawReplaceMode = false;
                _pendingDrawInstanceId = pendingCard.InstanceId;
                _pendingDrawReplacementInstanceId = 0;
            }

            _pendingDrawCard.SetCard(pendingCard);
            _pendingDrawPanel.Visible = true;
            _pendingDrawPanel.Enabled = !_placementRequestPending;
            _pendingDrawReplaceButton.Enabled = !_pendingDrawReplaceMode && !_placementRequestPending;
            _pendingDrawDiscardButton.Enabled = !_placementRequestPending;
            // The title is the replace prompt while choosing, otherwise different text for a
            // monster returned to hand than for a plain draw.
            _pendingDrawLabel.LocalizedText = _pendingDrawReplaceMode ? "SELECT A HAND CARD" : _state.PendingReturnToHand ? "RETURNED MONSTER" : "PENDING DRAW";
        }

        /// <summary>
        /// A hand click does one of two things. While a pending draw exists, it works only in
        /// replace mode and sends that hand card as the replacement. Otherwise it selects the card
        /// for play on the player's turn: clicking the same card again deselects it, and a spell
        /// opens the ACTIVATE/SET popup at once.
        /// </summary>
        private void HandCardClicked(int handIndex, MouseEventArgs e)
        {
            if (CancelInterchangeOnRightClick(e)) return;
            if (e != null && e.Button != MouseButtons.Left) return;

            if (_state?.PendingDrawCard != null)
            {
                if (_placementRequestPending || !_pendingDrawReplaceMode || handIndex < 0 || handIndex >= _state.PlayerHand.Count) return;

                CardDuelCardView replacement = _state.PlayerHand[handIndex];
                if (replacement == null || !replacement.IsPresent || replacement.IsHidden) return;

                _placementRequestPending = true;
                _pendingDrawReplacementInstanceId = replacement.InstanceId;
                _pendingDrawPanel.Enabled = false;
                CEnvir.Enqueue(new CardDuelResolvePendingDraw { MatchId = MatchId, Choice = CardDuelPendingDrawChoice.Replace, HandInstanceId = replacement.InstanceId });
                return;
            }

            if (_placementRequestPending || IsAnyPendingAttack() || _state == null || _state.IsFinished || _state.HasPendingDraw || !_state.PlayerTurn || handIndex < 0 || handIndex >= _state.PlayerHand.Count) return;

            CardDuelCardView card = _state.PlayerHand[handIndex];
            // Hidden cards and card types other than the four playable ones clear any selection
            // instead of selecting.
            if (card == null || !card.IsPresent || card.IsHidden ||
                card.CardType != CardType.Monster && card.CardType != CardType.Trap && card.CardType != CardType.Spell && card.CardType != CardType.Equip)
            {
                CancelCardPlacementSelection();
                return;
            }

            if (_selectedHandIndex == handIndex)
            {
                CancelCardPlacementSelection();
                return;
            }

            // Drops any spell target mode, then resets every other selection field, so this hand
            // card is the only selection.
            ResetInterchangeSelection();
            _selectedHandIndex = handIndex;
            _selectedPlacementType = card.CardType;
            _pendingMonsterZoneIndex = -1;
            _selectedEquipTargetMonsterZoneIndex = -1;
            _selectedFieldMonsterZoneIndex = -1;
            _selectedFieldSpellTrapZoneIndex = -1;
            _spellSetMode = false;
            _spellActivationDestinationMode = false;
            _positionSelector.Visible = false;
            UpdateCardPlacementVisuals();

            // Monsters, traps and equips open no popup here; UpdateCardPlacementVisuals marks
            // their valid zones, and the next zone click continues.
            if (card.CardType == CardType.Spell)
                ShowSpellActionSelector(_handCards[handIndex]);
        }

        /// <summary>
        /// Routes a click on an own monster zone by mode, first match wins: interchange,
        /// resurrection zone pick, purification, the two opponent-only modes (ignored), equip
        /// target, field monster selection when nothing from hand is selected, and last a zone for
        /// a monster from hand, which opens the ATTACK/DEFENSE popup over it.
        /// </summary>
        private void PlayerMonsterZoneClicked(int zoneIndex, MouseEventArgs e)
        {
            if (CancelInterchangeOnRightClick(e)) return;
            if (e != null && e.Button != MouseButtons.Left) return;
            if (IsAnyPendingAttack()) return;

            if (_selectingInterchange)
            {
                SelectInterchangeMonster(zoneIndex, false);
                return;
            }

            if (_selectingResurrection)
            {
                SelectResurrectionZone(zoneIndex);
                return;
            }

            if (_selectingPurification)
            {
                SelectPurificationMonster(zoneIndex, false);
                return;
            }

            // Red Poison and Repulsion only target opponent monsters, so own zone clicks are
            // ignored while either is active.
            if (_selectingRedPoison || _selectingRepulsion) return;

            if (_selectedPlacementType == CardType.Equip)
            {
                SelectEquipTarget(zoneIndex);
                return;
            }

            if (_selectedHandIndex < 0 && !_selectedPlacementType.HasValue)
            {
                SelectFieldMonsterForPositionChange(zoneIndex);
                return;
            }

            // Placing a monster from hand needs the state's permission flag for this turn; without
            // it the click does nothing.
            if (_selectedPlacementType == CardType.Monster && (_state == null || !_state.PlayerCanPlayMonsterFromHandThisTurn)) return;

            if (_placementRequestPending || _selectedHandIndex < 0 || _selectedPlacementType != CardType.Monster || zoneIndex < 0 || zoneIndex >= _playerMonsterZones.Count) return;

            _pendingMonsterZoneIndex = zoneIndex;
            UpdateCardPlacementVisuals();

            CardDuelZoneControl zone = _playerMonsterZones[zoneIndex];
            ShowContextSelector("ATTACK", "DEFENSE", new Rectangle(zone.Location, zone.Size), false);
        }

        /// <summary>
        /// Selects an own face-up monster, or deselects it on a second click. It can be selected
        /// when it may change position or may attack; the CHANGE POSITION popup appears only in the
        /// first case, so an attack-only selection waits for a target click.
        /// </summary>
        private void SelectFieldMonsterForPositionChange(int zoneIndex)
        {
            if (_placementRequestPending || IsAnyPendingAttack() || _state == null || _state.IsFinished || !_state.PlayerTurn || !CanSelectFieldMonster(zoneIndex)) return;

            if (_selectedFieldMonsterZoneIndex == zoneIndex)
            {
                CancelCardPlacementSelection();
                return;
            }

            _selectedFieldMonsterZoneIndex = zoneIndex;
            _positionSelector.Visible = false;
            UpdateCardPlacementVisuals();

            if (IsValidPositionChangeTarget(zoneIndex))
            {
                CardDuelZoneControl zone = _playerMonsterZones[zoneIndex];
                ShowContextSelector("CHANGE POSITION", string.Empty, new Rectangle(zone.Location, zone.Size), false, true);
            }
        }

        /// <summary>
        /// Records the equip target only; the packet is sent on the next own spell/trap zone click.
        /// </summary>
        private void SelectEquipTarget(int zoneIndex)
        {
            if (_placementRequestPending || _state == null || _state.IsFinished || !_state.PlayerCanPlaySupportFromHandThisTurn || _selectedHandIndex < 0 ||
                _selectedPlacementType != CardType.Equip || !IsValidEquipTarget(zoneIndex)) return;

            _selectedEquipTargetMonsterZoneIndex = zoneIndex;
            UpdateCardPlacementVisuals();
        }

        /// <summary>
        /// Sends a position change for the selected monster and hides the popup; the selection
        /// itself stays until the next state.
        /// </summary>
        private void SubmitPositionChange()
        {
            if (_placementRequestPending || _state == null || _state.IsFinished || !_state.PlayerTurn || !IsValidPositionChangeTarget(_selectedFieldMonsterZoneIndex)) return;

            CardDuelCardView monster = _state.PlayerMonsterZones[_selectedFieldMonsterZoneIndex];
            _placementRequestPending = true;
            _positionSelector.Visible = false;
            CEnvir.Enqueue(new CardDuelChangeMonsterPosition { MatchId = MatchId, MonsterInstanceId = monster.InstanceId });
        }

        /// <summary>
        /// Direct attack: allowed only when the selected monster may attack and every opponent
        /// monster zone is empty.
        /// </summary>
        private void OpponentPanelClicked(MouseEventArgs e)
        {
            if (CancelInterchangeOnRightClick(e)) return;
            if (e != null && e.Button != MouseButtons.Left) return;
            if (_placementRequestPending || IsAnyPendingAttack() || !IsValidDirectAttackSelection()) return;

            CardDuelCardView attacker = _state.PlayerMonsterZones[_selectedFieldMonsterZoneIndex];
            _placementRequestPending = true;
            _positionSelector.Visible = false;
            CEnvir.Enqueue(new CardDuelDirectAttack { MatchId = MatchId, MonsterInstanceId = attacker.InstanceId });
        }

        /// <summary>
        /// Spell target modes are checked first, and each one that is active takes the click;
        /// otherwise the click is an attack by the selected own monster on a face-up opponent
        /// monster.
        /// </summary>
        private void OpponentMonsterZoneClicked(int zoneIndex, MouseEventArgs e)
        {
            if (CancelInterchangeOnRightClick(e)) return;
            if (e != null && e.Button != MouseButtons.Left) return;

            if (_selectingInterchange)
            {
                SelectInterchangeMonster(zoneIndex, true);
                return;
            }

            if (_selectingRedPoison)
            {
                SelectRedPoisonMonster(zoneIndex);
                return;
            }

            if (_selectingRepulsion)
            {
                SelectRepulsionMonster(zoneIndex);
                return;
            }

            if (_selectingPurification)
            {
                SelectPurificationMonster(zoneIndex, true);
                return;
            }

            if (_placementRequestPending || IsAnyPendingAttack() || !IsValidMonsterAttackSelection() || !IsValidMonsterAttackTarget(zoneIndex)) return;

            CardDuelCardView attacker = _state.PlayerMonsterZones[_selectedFieldMonsterZoneIndex];
            CardDuelCardView defender = _state.OpponentMonsterZones[zoneIndex];
            _placementRequestPending = true;
            _positionSelector.Visible = false;
            CEnvir.Enqueue(new CardDuelMonsterAttack { MatchId = MatchId, AttackerInstanceId = attacker.InstanceId, DefenderInstanceId = defender.InstanceId });
        }

        /// <summary>
        /// Sends both the hand index and the instance ids of the equip and its target, together
        /// with the chosen spell/trap zone.
        /// </summary>
        private void SubmitEquipPlacement(int spellTrapZoneIndex)
        {
            if (_placementRequestPending || _state == null || _state.IsFinished || !_state.PlayerCanPlaySupportFromHandThisTurn || _selectedHandIndex < 0 ||
                _selectedPlacementType != CardType.Equip || _selectedEquipTargetMonsterZoneIndex < 0 || !IsValidEquipTarget(_selectedEquipTargetMonsterZoneIndex) ||
                spellTrapZoneIndex < 0 || spellTrapZoneIndex >= _state.PlayerSpellTrapZones.Count) return;

            CardDuelCardView equip = _state.PlayerHand[_selectedHandIndex];
            CardDuelCardView target = _state.PlayerMonsterZones[_selectedEquipTargetMonsterZoneIndex];
            _placementRequestPending = true;
            CEnvir.Enqueue(new CardDuelEquipFromHand
            {
                MatchId = MatchId,
                HandIndex = _selectedHandIndex,
                EquipInstanceId = equip.InstanceId,
                TargetMonsterInstanceId = target.InstanceId,
                ZoneIndex = spellTrapZoneIndex,
            });
        }

        /// <summary>
        /// One button with several meanings, first match wins: pass a trap response, change
        /// position, activate a set spell, place a monster in attack position, activate a spell
        /// from hand.
        /// </summary>
        private void ContextPrimaryClicked()
        {
            if (IsPendingTrapResponse())
            {
                SubmitTrapPass();
                return;
            }

            if (_selectedFieldMonsterZoneIndex >= 0)
            {
                SubmitPositionChange();
                return;
            }

            if (_selectedFieldSpellTrapZoneIndex >= 0)
            {
                SubmitFieldSpellActivation();
                return;
            }

            if (_selectedPlacementType == CardType.Monster)
            {
                SubmitMonsterPlacement(CardPosition.Attack);
                return;
            }

            if (_selectedPlacementType == CardType.Spell)
                SubmitSpellActivation();
        }

        /// <summary>
        /// The second button places a monster in defense or starts SET for a spell; it does nothing
        /// during a trap response, where ShowContextSelector hides it.
        /// </summary>
        private void ContextSecondaryClicked()
        {
            if (IsPendingTrapResponse()) return;

            if (_selectedPlacementType == CardType.Monster)
            {
                SubmitMonsterPlacement(CardPosition.Defense);
                return;
            }

            if (_selectedPlacementType == CardType.Spell)
                BeginSpellSet();
        }

        /// <summary>
        /// Sends hand index, zone and position; the zone must be one chosen through
        /// PlayerMonsterZoneClicked.
        /// </summary>
        private void SubmitMonsterPlacement(CardPosition position)
        {
            if (_placementRequestPending || _state == null || _state.IsFinished || !_state.PlayerCanPlayMonsterFromHandThisTurn || _selectedHandIndex < 0 || _pendingMonsterZoneIndex < 0 ||
                _selectedPlacementType != CardType.Monster || _pendingMonsterZoneIndex >= _playerMonsterZones.Count) return;

            _placementRequestPending = true;
            _positionSelector.Visible = false;
            CEnvir.Enqueue(new CardDuelPlaceMonster { MatchId = MatchId, HandIndex = _selectedHandIndex, ZoneIndex = _pendingMonsterZoneIndex, Position = position });
        }

        /// <summary>
        /// Spell target modes block these zones. During a trap response a click picks the trap to
        /// activate; with no hand card and no field monster selected it selects a set spell;
        /// otherwise it picks a destination for the selected hand card.
        /// </summary>
        private void PlayerSpellTrapZoneClicked(int zoneIndex, MouseEventArgs e)
        {
            if (CancelInterchangeOnRightClick(e)) return;
            if (e != null && e.Button != MouseButtons.Left) return;
            if (_selectingInterchange || _selectingRedPoison || _selectingRepulsion || _selectingPurification) return;

            if (IsPendingTrapResponse())
            {
                SubmitTrapResponse(zoneIndex);
                return;
            }

            if (_selectedHandIndex < 0 && _selectedFieldMonsterZoneIndex < 0)
            {
                SelectFieldSpell(zoneIndex);
                return;
            }

            SelectSpellTrapDestination(zoneIndex);
        }

        /// <summary>
        /// Selects a face-down spell on the own field, or deselects it on a second click, clears
        /// every other selection and opens the ACTIVATE popup above the zone.
        /// </summary>
        private void SelectFieldSpell(int zoneIndex)
        {
            if (_placementRequestPending || _state == null || _state.IsFinished || !_state.PlayerTurn || !IsValidFieldSpell(zoneIndex)) return;

            if (_selectedFieldSpellTrapZoneIndex == zoneIndex)
            {
                CancelCardPlacementSelection();
                return;
            }

            _selectedHandIndex = -1;
            _selectedPlacementType = null;
            _pendingMonsterZoneIndex = -1;
            _selectedEquipTargetMonsterZoneIndex = -1;
            _selectedFieldMonsterZoneIndex = -1;
            _selectedFieldSpellTrapZoneIndex = zoneIndex;
            _spellSetMode = false;
            _spellActivationDestinationMode = false;
            UpdateCardPlacementVisuals();

            CardDuelZoneControl zone = _playerSpellTrapZones[zoneIndex];
            ShowContextSelector("ACTIVATE", string.Empty, new Rectangle(zone.Location, zone.Size), true, true);
        }

        /// <summary>
        /// Activates the selected set spell. Card ids 2006, 2008, 2009, 2011 and 2010 each enter
        /// their own target mode first and send later with the chosen target; any other set spell
        /// is sent at once with its zone.
        /// </summary>
        private void SubmitFieldSpellActivation()
        {
            if (_placementRequestPending || _state == null || _state.IsFinished || !_state.PlayerTurn || !IsValidFieldSpell(_selectedFieldSpellTrapZoneIndex)) return;

            CardDuelCardView spell = _state.PlayerSpellTrapZones[_selectedFieldSpellTrapZoneIndex];

            if (spell.CardId == 2006)
            {
                BeginInterchangeSelection(true);
                return;
            }

            if (spell.CardId == 2008)
            {
                BeginRedPoisonSelection(true);
                return;
            }

            if (spell.CardId == 2009)
            {
                BeginRepulsionSelection(true);
                return;
            }

            if (spell.CardId == 2011)
            {
                BeginPurificationSelection(true);
                return;
            }

            if (spell.CardId == 2010)
            {
                BeginResurrectionSelection(true);
                return;
            }

            _placementRequestPending = true;
            _positionSelector.Visible = false;
            // The popup is hidden, but the field selection stays until the next state clears it.
            CEnvir.Enqueue(new CardDuelActivateSetSpell { MatchId = MatchId, InstanceId = spell.InstanceId, ZoneIndex = _selectedFieldSpellTrapZoneIndex });
        }

        /// <summary>
        /// Uses the clicked zone for the selected hand card: an equip is sent once its target is
        /// chosen, a spell in destination mode is activated to that zone, a spell in set mode is
        /// set there, and a trap is placed there. Each path checks the support-play flag, the
        /// activation path inside SubmitSpellActivation.
        /// </summary>
        private void SelectSpellTrapDestination(int zoneIndex)
        {
            if (_placementRequestPending || _state == null || _state.IsFinished || _selectedHandIndex < 0 || zoneIndex < 0 || zoneIndex >= _playerSpellTrapZones.Count) return;

            if (_selectedPlacementType == CardType.Equip)
            {
                if (!_state.PlayerCanPlaySupportFromHandThisTurn) return;

                SubmitEquipPlacement(zoneIndex);
                return;
            }

            if (_selectedPlacementType == CardType.Spell && _spellActivationDestinationMode)
            {
                SubmitSpellActivation(zoneIndex);
                return;
            }

            if (_selectedPlacementType == CardType.Spell && _spellSetMode)
            {
                if (!_state.PlayerCanPlaySupportFromHandThisTurn) return;

                CardDuelCardView spell = _state.PlayerHand[_selectedHandIndex];
                _placementRequestPending = true;
                CEnvir.Enqueue(new CardDuelSetSpell { MatchId = MatchId, HandIndex = _selectedHandIndex, InstanceId = spell.InstanceId, ZoneIndex = zoneIndex });
                return;
            }

            if (_selectedPlacementType != CardType.Trap) return;
            if (!_state.PlayerCanPlaySupportFromHandThisTurn) return;

            _placementRequestPending = true;
            _positionSelector.Visible = false;
            CEnvir.Enqueue(new CardDuelPlaceTrap { MatchId = MatchId, HandIndex = _selectedHandIndex, ZoneIndex = zoneIndex });
        }

        /// <summary>
        /// Activates the selected hand spell. Card ids 2006, 2009, 2011 and 2010 enter their target
        /// modes before any destination is asked. A spell that remains on the field first asks for
        /// a zone: the call with -1 turns on destination mode, and the later zone click calls back
        /// with that index. Any other spell is sent, with -1 as destination when none was asked.
        /// </summary>
        private void SubmitSpellActivation(int destinationZoneIndex = -1)
        {
            if (_placementRequestPending || _state == null || _state.IsFinished || !_state.PlayerCanPlaySupportFromHandThisTurn || _selectedHandIndex < 0 ||
                _selectedPlacementType != CardType.Spell) return;

            CardDuelCardView spell = _state.PlayerHand[_selectedHandIndex];

            if (spell.CardId == 2006)
            {
                BeginInterchangeSelection(false);
                return;
            }

            if (spell.CardId == 2009)
            {
                BeginRepulsionSelection(false);
                return;
            }

            if (spell.CardId == 2011)
            {
                BeginPurificationSelection(false);
                return;
            }

            if (spell.CardId == 2010)
            {
                BeginResurrectionSelection(false);
                return;
            }

            if (destinationZoneIndex < 0 && spell.DestinationAfterEffect == CardDestination.RemainOnField)
            {
                _spellActivationDestinationMode = true;
                _positionSelector.Visible = false;
                UpdateCardPlacementVisuals();
                return;
            }

            // 2008 is checked after the destination step, so it enters its mode carrying the zone.
            // Example: activated with -1, it enters destination mode; a click on zone 3 calls back
            // with 3, which BeginRedPoisonSelection stores. With no destination asked, -1 is
            // stored, and the hand path in SelectRedPoisonMonster only sends with a destination of
            // 0 or more.
            if (spell.CardId == 2008)
            {
                BeginRedPoisonSelection(false, destinationZoneIndex);
                return;
            }

            _placementRequestPending = true;
            _positionSelector.Visible = false;
            // DestinationZoneIndex stays -1 for spells that do not remain on the field.
            CEnvir.Enqueue(new CardDuelActivateSpell { MatchId = MatchId, HandIndex = _selectedHandIndex, InstanceId = spell.InstanceId, DestinationZoneIndex = destinationZoneIndex });
        }

        /// <summary>
        /// Replace mode is allowed on the player's turn or while a returned monster must be placed;
        /// it makes hand cards pickable and disables its own button.
        /// </summary>
        private void BeginPendingDrawReplace()
        {
            if (_placementRequestPending || _state == null || _state.IsFinished || _state.PendingDrawCard == null || !_state.PlayerTurn && !_state.PendingReturnToHand) return;

            _pendingDrawReplaceMode = true;
            _pendingDrawReplacementInstanceId = 0;
            _pendingDrawLabel.LocalizedText = "SELECT A HAND CARD";
            _pendingDrawReplaceButton.Enabled = false;
            UpdateCardPlacementVisuals();
        }

        /// <summary>
        /// Discard is sent at once with no hand card; the panel stays disabled until the next
        /// state.
        /// </summary>
        private void SubmitPendingDrawDiscard()
        {
            if (_placementRequestPending || _state == null || _state.IsFinished || _state.PendingDrawCard == null || !_state.PlayerTurn && !_state.PendingReturnToHand) return;

            _placementRequestPending = true;
            _pendingDrawPanel.Enabled = false;
            CEnvir.Enqueue(new CardDuelResolvePendingDraw { MatchId = MatchId, Choice = CardDuelPendingDrawChoice.Discard, HandInstanceId = 0 });
        }

        /// <summary>
        /// Only switches to set mode; the packet goes out on the next own spell/trap zone click.
        /// </summary>
        private void BeginSpellSet()
        {
            if (_placementRequestPending || _state == null || _state.IsFinished || !_state.PlayerCanPlaySupportFromHandThisTurn || _selectedHandIndex < 0 ||
                _selectedPlacementType != CardType.Spell) return;

            _spellSetMode = true;
            _positionSelector.Visible = false;
            UpdateCardPlacementVisuals();
        }

        /// <summary>
        /// Hand cards sit inside the hand panel, so the popup anchor is converted to dialog
        /// coordinates first.
        /// </summary>
        private void ShowSpellActionSelector(CardDuelCardControl cardControl)
        {
            Point location = GetDialogLocation(cardControl);
            Rectangle anchor = new Rectangle(location, cardControl.Size);
            ShowContextSelector("ACTIVATE", "SET", anchor, true);
        }

        /// <summary>
        /// The player must respond only when an attack is pending and the player defends;
        /// IsAnyPendingAttack is true for an attack by either side.
        /// </summary>
        private bool IsPendingTrapResponse()
        {
            return _state != null && !_state.IsFinished && _state.HasPendingAttack && _state.PendingAttackDefender == CardDuelPlayer.Player;
        }

        private bool IsAnyPendingAttack()
        {
            return _state != null && !_state.IsFinished && _state.HasPendingAttack;
        }

        /// <summary>
        /// A zone qualifies when it holds a present, visible, face-down trap whose instance id is
        /// in the state's list of valid traps; with no list, none qualify.
        /// </summary>
        private bool IsValidPendingTrapZone(int zoneIndex)
        {
            if (!IsPendingTrapResponse() || _state.PlayerSpellTrapZones == null || zoneIndex < 0 || zoneIndex >= _state.PlayerSpellTrapZones.Count) return false;

            CardDuelCardView trap = _state.PlayerSpellTrapZones[zoneIndex];
            if (trap == null || !trap.IsPresent || trap.IsHidden || !trap.FaceDown || trap.CardType != CardType.Trap) return false;
            if (_state.PendingAttackValidTrapInstanceIds == null) return false;

            for (int i = 0; i < _state.PendingAttackValidTrapInstanceIds.Count; i++)
                if (_state.PendingAttackValidTrapInstanceIds[i] == trap.InstanceId)
                    return true;

            return false;
        }

        /// <summary>
        /// The pass popup uses the response style and is anchored on the whole board rectangle.
        /// </summary>
        private void ShowTrapResponseSelector()
        {
            ShowContextSelector("PASS", string.Empty, new Rectangle(CardDuelLayout.BoardX, CardDuelLayout.BoardY, CardDuelLayout.BoardWidth, CardDuelLayout.BoardHeight), false, true, true);
        }

        /// <summary>
        /// The activation names the trap by instance id and the attack by the state's
        /// PendingAttackId.
        /// </summary>
        private void SubmitTrapResponse(int zoneIndex)
        {
            if (_placementRequestPending || !IsValidPendingTrapZone(zoneIndex)) return;

            CardDuelCardView trap = _state.PlayerSpellTrapZones[zoneIndex];
            _placementRequestPending = true;
            _positionSelector.Visible = false;
            CEnvir.Enqueue(new CardDuelActivateTrap { MatchId = MatchId, PendingAttackId = _state.PendingAttackId, TrapInstanceId = trap.InstanceId });
        }

        /// <summary>
        /// A pass also carries PendingAttackId, so it refers to the same attack as the response
        /// selector.
        /// </summary>
        private void SubmitTrapPass()
        {
            if (_placementRequestPending || !IsPendingTrapResponse()) return;

            _placementRequestPending = true;
            _positionSelector.Visible = false;
            CEnvir.Enqueue(new CardDuelPassTrap { MatchId = MatchId, PendingAttackId = _state.PendingAttackId });
        }

        /// <summary>
        /// Reconfigures the shared popup. Response style shows the title and PASS button and hides
        /// the normal ones; otherwise the primary button's art comes from its text, and the
        /// secondary button shows unless singleAction is set. The location is computed from the
        /// anchor and the final size, so the size is set first.
        /// </summary>
        private void ShowContextSelector(string primaryText, string secondaryText, Rectangle anchor, bool aboveAnchor, bool singleAction = false, bool trapResponseStyle = false)
        {
            _positionSelector.MasterStyle = trapResponseStyle;
            _positionSelector.Border = false;
            _positionSelector.DrawTexture = trapResponseStyle;
            if (!trapResponseStyle)
                _positionSelector.BackColour = Color.Transparent;

            _positionSelector.Size = trapResponseStyle ? CardDuelPopupAppearance.ResponseSize : CardDuelPopupAppearance.ContextSize(singleAction);
            _primaryContextButton.Visible = !trapResponseStyle;
            _trapPassButton.Visible = trapResponseStyle;
            _trapResponseTitle.Visible = trapResponseStyle;

            _primaryContextButton.Label.LocalizedText = primaryText;
            int artIndex = CardDuelPopupAppearance.ContextArtIndex(primaryText);
            _primaryContextButton.Index = artIndex;
            _primaryContextButton.HoverIndex = artIndex;
            _primaryContextButton.PressedIndex = artIndex;
            _secondaryContextButton.Label.LocalizedText = secondaryText;
            _primaryContextButton.Location = CardDuelPopupAppearance.ContextPrimaryBounds.Location;
            _secondaryContextButton.Location = CardDuelPopupAppearance.ContextSecondaryBounds.Location;
            _secondaryContextButton.Visible = !singleAction && !trapResponseStyle;

            _positionSelector.Location = CardDuelPopupAppearance.SelectorLocation(anchor, _positionSelector.Size, aboveAnchor);
            _positionSelector.Visible = true;
            _positionSelector.BringToFront();
            CloseButton.BringToFront();
        }

        /// <summary>
        /// A missing list or an out-of-range index counts as not empty, so such a zone is never
        /// offered.
        /// </summary>
        private bool IsEmptyPlayerMonsterZone(int zoneIndex)
        {
            if (_state?.PlayerMonsterZones == null || zoneIndex < 0 || zoneIndex >= _state.PlayerMonsterZones.Count) return false;

            CardDuelCardView card = _state.PlayerMonsterZones[zoneIndex];
            return card == null || !card.IsPresent;
        }

        /// <summary>
        /// A present, visible, face-up monster; this is also the base check for a position change.
        /// </summary>
        private bool IsValidEquipTarget(int zoneIndex)
        {
            if (_state?.PlayerMonsterZones == null || zoneIndex < 0 || zoneIndex >= _state.PlayerMonsterZones.Count) return false;

            CardDuelCardView card = _state.PlayerMonsterZones[zoneIndex];
            return card != null && card.IsPresent && !card.IsHidden && !card.FaceDown && card.CardType == CardType.Monster;
        }

        private bool IsValidPositionChangeTarget(int zoneIndex)
        {
            return IsValidEquipTarget(zoneIndex) && _state.PlayerMonsterZones[zoneIndex].CanChangePosition;
        }

        private bool CanSelectFieldMonster(int zoneIndex)
        {
            if (_state?.PlayerMonsterZones == null || zoneIndex < 0 || zoneIndex >= _state.PlayerMonsterZones.Count) return false;

            CardDuelCardView card = _state.PlayerMonsterZones[zoneIndex];
            if (card == null || !card.IsPresent || card.IsHidden || card.FaceDown || card.CardType != CardType.Monster) return false;
            if (IsValidPositionChangeTarget(zoneIndex)) return true;

            // A monster that cannot change position is still selectable when the player may attack
            // this turn and CardDuelAttackRules allows it to declare an attack.
            return _state.PlayerCanAttackThisTurn && CardDuelAttackRules.CanDeclareAttack(card);
        }

        /// <summary>
        /// False while a hand card is selected, so a hand selection and a field selection never
        /// combine into an attack.
        /// </summary>
        private bool IsValidMonsterAttackSelection()
        {
            if (_state == null || _state.IsFinished || !_state.PlayerTurn || !_state.PlayerCanAttackThisTurn || _placementRequestPending || _selectedHandIndex >= 0 ||
                _selectedFieldMonsterZoneIndex < 0 || _selectedFieldMonsterZoneIndex >= _state.PlayerMonsterZones.Count) return false;

            return CardDuelAttackRules.CanDeclareAttack(_state.PlayerMonsterZones[_selectedFieldMonsterZoneIndex]);
        }

        private bool IsValidMonsterAttackTarget(int zoneIndex)
        {
            if (!IsValidMonsterAttackSelection() || _state.OpponentMonsterZones == null || zoneIndex < 0 || zoneIndex >= _state.OpponentMonsterZones.Count) return false;

            CardDuelCardView card = _state.OpponentMonsterZones[zoneIndex];
            return card != null && card.IsPresent && !card.IsHidden && !card.FaceDown && card.CardType == CardType.Monster;
        }

        /// <summary>
        /// A direct attack is valid only when no opponent monster zone holds a present card.
        /// </summary>
        private bool IsValidDirectAttackSelection()
        {
            if (!IsValidMonsterAttackSelection()) return false;

            foreach (var card in _state.OpponentMonsterZones)
                if (card != null && card.IsPresent)
                    return false;

            return true;
        }

        /// <summary>
        /// Only face-down spells count, so a face-up spell on the field is never selected for
        /// activation here.
        /// </summary>
        private bool IsValidFieldSpell(int zoneIndex)
        {
            if (_state?.PlayerSpellTrapZones == null || zoneIndex < 0 || zoneIndex >= _state.PlayerSpellTrapZones.Count) return false;

            CardDuelCardView card = _state.PlayerSpellTrapZones[zoneIndex];
            return card != null && card.IsPresent && !card.IsHidden && card.FaceDown && card.CardType == CardType.Spell;
        }

        /// <summary>
        /// Recomputes every hand and zone highlight from the selection fields and _state. With a
        /// pending draw, every zone is cleared and locked and only the replacement hand card can be
        /// marked. Otherwise the flags below decide each row's targets, selection and lock, and
        /// each active spell target mode then overrides the rows it uses, so those Update calls
        /// must stay last.
        /// </summary>
        private void UpdateCardPlacementVisuals()
        {
            for (int i = 0; i < _handCards.Count; i++)
            {
                // Example: with a pending draw and replace mode on, only the hand card whose
                // instance id was sent as the replacement is marked; the selected index is
                // ignored.
                _handCards[i].Selected = _state?.PendingDrawCard != null
                    ? _pendingDrawReplaceMode && _handCards[i].Card != null && _handCards[i].Card.InstanceId == _pendingDrawReplacementInstanceId
                    : i == _selectedHandIndex;
            }
            RestoreHandZOrder();

            if (_state?.PendingDrawCard != null)
            {
                foreach (var zone in _playerMonsterZones)
                {
                    zone.ValidTarget = false;
                    zone.InvalidTarget = false;
                    zone.Selected = false;
                    zone.InteractionSuppressed = true;
                }
                foreach (var zone in _playerSpellTrapZones)
                {
                    zone.ValidTarget = false;
                    zone.InvalidTarget = false;
                    zone.Selected = false;
                    zone.InteractionSuppressed = true;
                }
                foreach (var zone in _npcMonsterZones)
                {
                    zone.ValidTarget = false;
                    zone.InvalidTarget = false;
                    zone.InteractionSuppressed = true;
                }
                foreach (var zone in _npcSpellTrapZones)
                {
                    zone.ValidTarget = false;
                    zone.InvalidTarget = false;
                    zone.InteractionSuppressed = true;
                }
                _npcPanel.ValidTarget = false;
                return;
            }

            bool pendingAttack = IsAnyPendingAttack();
            bool trapResponse = IsPendingTrapResponse();
            bool canPlayMonster = _state?.PlayerCanPlayMonsterFromHandThisTurn ?? false;
            bool canPlaySupport = _state?.PlayerCanPlaySupportFromHandThisTurn ?? false;

            // Each flag also requires the matching permission from the state, so a selection the
            // state no longer allows shows no targets.
            bool monsterSelected = canPlayMonster && _selectedHandIndex >= 0 && _selectedPlacementType == CardType.Monster;
            bool trapSelected = canPlaySupport && _selectedHandIndex >= 0 && _selectedPlacementType == CardType.Trap;
            bool spellSelected = canPlaySupport && _selectedHandIndex >= 0 && _selectedPlacementType == CardType.Spell;
            bool equipSelected = canPlaySupport && _selectedHandIndex >= 0 && _selectedPlacementType == CardType.Equip;
            bool spellSet = spellSelected && _spellSetMode;
            bool spellDestination = spellSelected && _spellActivationDestinationMode;
            bool equipTargetChosen = equipSelected && _selectedEquipTargetMonsterZoneIndex >= 0;
            bool handSelection = monsterSelected | trapSelected | spellSelected | equipSelected;
            bool fieldMonsterSelected = _selectedHandIndex < 0 && _selectedFieldMonsterZoneIndex >= 0;
            bool fieldSpellSelected = _selectedHandIndex < 0 && _selectedFieldSpellTrapZoneIndex >= 0;
            bool attackSelection = fieldMonsterSelected && IsValidMonsterAttackSelection();

            for (int i = 0; i < _playerMonsterZones.Count; i++)
            {
                bool equipTarget = IsValidEquipTarget(i);
                var zone = _playerMonsterZones[i];
                // Every own monster zone is a target for a monster from hand; for an equip, only
                // valid targets, and only until one is chosen.
                zone.ValidTarget = monsterSelected || equipSelected && !equipTargetChosen && equipTarget;
                zone.InvalidTarget = false;
                zone.Selected = monsterSelected && i == _pendingMonsterZoneIndex || equipTargetChosen && i == _selectedEquipTargetMonsterZoneIndex || i == _selectedFieldMonsterZoneIndex;
                zone.InteractionSuppressed = pendingAttack || trapSelected || spellSelected || fieldSpellSelected || equipSelected && (equipTargetChosen || !equipTarget);
            }

            for (int i = 0; i < _playerSpellTrapZones.Count; i++)
            {
                // Every own spell/trap zone is a destination for a trap, a spell being set or
                // placed after activation, or an equip whose target is chosen.
                bool destination = trapSelected || spellSet || spellDestination || equipTargetChosen;
                var zone = _playerSpellTrapZones[i];
                zone.InvalidTarget = false;
                // During a trap response only the valid traps are targets, whatever else is
                // selected.
                zone.ValidTarget = trapResponse ? IsValidPendingTrapZone(i) : destination;
                zone.Selected = fieldSpellSelected && i == _selectedFieldSpellTrapZoneIndex;

                if (trapResponse)
                {
                    zone.InteractionSuppressed = !IsValidPendingTrapZone(i);
                }
                else
                {
                    // The row is locked while an attack is pending, while a monster from hand
                    // waits for a zone, before an equip target is chosen, or while a spell waits
                    // at its popup; a selected field monster locks it too, and a selected set
                    // spell leaves only its own zone clickable.
                    bool blocked = pendingAttack || monsterSelected || equipSelected && !equipTargetChosen || spellSelected && !spellSet && !spellDestination;
                    zone.InteractionSuppressed = blocked || fieldMonsterSelected || fieldSpellSelected && i != _selectedFieldSpellTrapZoneIndex;
                }
            }

            for (int i = 0; i < _npcMonsterZones.Count; i++)
            {
                // Opponent monsters are targets only for an attack-ready selected monster, and
                // only face-up monsters qualify.
                bool target = attackSelection && IsValidMonsterAttackTarget(i);
                _npcMonsterZones[i].ValidTarget = target;
                _npcMonsterZones[i].InvalidTarget = false;
                _npcMonsterZones[i].InteractionSuppressed = pendingAttack || handSelection || fieldMonsterSelected && !target;
            }

            foreach (var zone in _npcSpellTrapZones)
            {
                zone.ValidTarget = false;
                zone.InvalidTarget = false;
                zone.InteractionSuppressed = pendingAttack || handSelection || fieldMonsterSelected;
            }

            // The opponent panel is a direct-attack target unless the player is answering a trap.
            _npcPanel.ValidTarget = !trapResponse && IsValidDirectAttackSelection();

            UpdateInterchangeTargets();
            UpdateRedPoisonTargets();
            UpdateRepulsionTargets();
            UpdatePurificationTargets();
            UpdateResurrectionTargets();
        }

        /// <summary>
        /// Clears every selection, all spell target modes and the request lock, hides the popup and
        /// refreshes the highlights. ApplyState calls it for each state, so the lock lasts only
        /// until the next applied state.
        /// </summary>
        private void CancelCardPlacementSelection()
        {
            ResetInterchangeSelection();
            _selectedFieldSpellTrapZoneIndex = -1;
            _selectedHandIndex = -1;
            _selectedPlacementType = null;
            _pendingMonsterZoneIndex = -1;
            _selectedEquipTargetMonsterZoneIndex = -1;
            _selectedFieldMonsterZoneIndex = -1;
            _spellSetMode = false;
            _spellActivationDestinationMode = false;
            _placementRequestPending = false;
            if (_positionSelector != null)
                _positionSelector.Visible = false;
            UpdateCardPlacementVisuals();
        }

        private void ClearPendingAttackHighlight()
        {
            _npcPanel.TargetHighlight = false;
            _playerPanel.TargetHighlight = false;

            foreach (var zone in _npcMonsterZones)
            {
                zone.AttackerHighlight = false;
                zone.TargetHighlight = false;
            }

            foreach (var zone in _playerMonsterZones)
            {
                zone.AttackerHighlight = false;
                zone.TargetHighlight = false;
            }
        }

        /// <summary>
        /// Marks the attacker and, for a monster attack, its target, matching instance ids against
        /// the cards now in the zones; a direct attack marks the defending player's panel instead.
        /// Which row holds the attacker depends on who defends.
        /// </summary>
        private void UpdatePendingAttackHighlight()
        {
            ClearPendingAttackHighlight();

            if (_state == null || _state.IsFinished || !_state.HasPendingAttack || _state.PendingAttackAttackerInstanceId <= 0) return;

            bool playerDefends = _state.PendingAttackDefender == CardDuelPlayer.Player;
            var attackerZones = playerDefends ? _npcMonsterZones : _playerMonsterZones;
            var defenderZones = playerDefends ? _playerMonsterZones : _npcMonsterZones;

            foreach (var zone in attackerZones)
            {
                CardDuelCardView card = zone.CardControl.Card;
                if (card != null && card.IsPresent && !card.IsHidden && card.InstanceId == _state.PendingAttackAttackerInstanceId)
                {
                    zone.AttackerHighlight = true;
                    break;
                }
            }

            if (_state.PendingAttackIsDirect)
            {
                (playerDefends ? _playerPanel : _npcPanel).TargetHighlight = true;
                return;
            }

            if (_state.PendingAttackTargetMonsterInstanceId <= 0) return;

            foreach (var zone in defenderZones)
            {
                CardDuelCardView card = zone.CardControl.Card;
                if (card != null && card.IsPresent && !card.IsHidden && card.InstanceId == _state.PendingAttackTargetMonsterInstanceId)
                {
                    zone.TargetHighlight = true;
                    return;
                }
            }
        }

        private void AttachCardHover(CardDuelCardControl cardControl)
        {
            cardControl.HoverEntered += CardControl_HoverEntered;
            cardControl.HoverExited += CardControl_HoverExited;
        }

        /// <summary>
        /// A hovered hand card is lifted even during a trap showing; the preview and equipment link
        /// change only when no trap is shown, and empty or hidden cards hide the preview.
        /// </summary>
        private void CardControl_HoverEntered(object sender, EventArgs e)
        {
            if (sender is not CardDuelCardControl cardControl) return;

            if (cardControl.Parent == _handPanel)
            {
                _hoveredHandCard = cardControl;
                RestoreHandZOrder();
            }

            if (_trapPresentationActive) return;

            CardDuelCardView card = cardControl.Card;
            HighlightLinkedEquipment(card);

            if (card == null || !card.IsPresent || card.IsHidden)
            {
                _cardPreview.HidePreview();
                return;
            }

            _cardPreview.SetCard(card);
            // The preview may stay invisible after SetCard; it is positioned only when it is
            // shown.
            if (!_cardPreview.Visible) return;

            PositionPreview(cardControl);
        }

        /// <summary>
        /// Clears the equipment link, lowers the hand card the pointer left, and hides the preview
        /// unless a trap is being shown.
        /// </summary>
        private void CardControl_HoverExited(object sender, EventArgs e)
        {
            HighlightLinkedEquipment(null);

            if (sender is CardDuelCardControl cardControl && cardControl == _hoveredHandCard)
            {
                _hoveredHandCard = null;
                RestoreHandZOrder();
            }

            if (!_trapPresentationActive)
                _cardPreview.HidePreview();
        }

        /// <summary>
        /// Shows a trap at its zone for TrapPresentationMilliseconds. The activation must be a
        /// present, face-up trap for the current match while the duel is unfinished; it is logged,
        /// drawn over the zone and previewed, and Process ends the showing when the time runs out.
        /// </summary>
        public void ShowTrapActivation(CardDuelTrapActivationView activation)
        {
            if (activation == null || activation.Card == null || !activation.Card.IsPresent || activation.Card.IsHidden || activation.Card.FaceDown ||
                activation.Card.CardType != CardType.Trap || MatchId.Length == 0 || !string.Equals(MatchId, activation.MatchId, StringComparison.Ordinal) ||
                _state == null || _state.IsFinished || _state.Phase == CardDuelPhase.Finished) return;

            // Ends any earlier showing without restoring the hovered preview, so a new trap
            // replaces the old one.
            EndTrapPresentation(false);

            var zones = activation.Controller == CardDuelPlayer.Player ? _playerSpellTrapZones : _npcSpellTrapZones;
            // An out-of-range zone index drops the activation before it is logged.
            if (activation.ZoneIndex < 0 || activation.ZoneIndex >= zones.Count) return;

            CardDuelZoneControl zone = zones[activation.ZoneIndex];
            _logHistory.ObserveTrap(activation);
            _logControl.RefreshHistory(_logHistory);

            _activatedTrapCard.SetCard(activation.Card);
            Point location = GetDialogLocation(zone);
            location.Offset(CardDuelLayout.HostedCardLocation(_activatedTrapCard.Size));
            _activatedTrapCard.Location = location;
            _activatedTrapCard.Visible = true;
            _activatedTrapCard.BringToFront();

            _cardPreview.SetCard(activation.Card);
            if (_cardPreview.Visible)
                PositionPreview(zone);

            _trapPresentationActive = true;
            _trapPresentationUntil = CEnvir.Now.AddMilliseconds(TrapPresentationMilliseconds);
            _cardPreview.BringToFront();
            CloseButton.BringToFront();
        }

        /// <summary>
        /// Hides the trap card and clears the timer. With restoreHoveredPreview true and a hand
        /// card still hovered, the preview returns to that card; otherwise it is hidden. Returns
        /// early when nothing is being shown.
        /// </summary>
        private void EndTrapPresentation(bool restoreHoveredPreview)
        {
            if (!_trapPresentationActive && !_activatedTrapCard.Visible) return;

            _trapPresentationActive = false;
            _trapPresentationUntil = DateTime.MinValue;
            _activatedTrapCard.SetCard(null);
            _activatedTrapCard.Visible = false;

            if (!restoreHoveredPreview || _hoveredHandCard == null)
            {
                _cardPreview.HidePreview();
                return;
            }

            CardDuelCardView card = _hoveredHandCard.Card;
            if (card == null || !card.IsPresent || card.IsHidden)
            {
                _cardPreview.HidePreview();
                return;
            }

            _cardPreview.SetCard(card);
            if (_cardPreview.Visible)
                PositionPreview(_hoveredHandCard);
        }

        /// <summary>
        /// Restacks the hand: each card is lifted by HandHoverLift when hovered and lowered
        /// otherwise, and removing and re-adding it moves it to the end of the panel's child list
        /// in hand order. The hovered card, or when none the selected one, is re-added last, after
        /// all the others; the panel's child cache is then invalidated.
        /// </summary>
        private void RestoreHandZOrder()
        {
            if (_handPanel == null || _handCards.Count == 0) return;

            foreach (var handCard in _handCards)
            {
                bool hovered = handCard == _hoveredHandCard;
                handCard.HoverRestExtension = hovered ? CardDuelLayout.HandHoverLift : 0;
                handCard.Location = new Point(handCard.Location.X, CardDuelLayout.HandCardY - (hovered ? CardDuelLayout.HandHoverLift : 0));
                _handPanel.Controls.Remove(handCard);
                _handPanel.Controls.Add(handCard);
            }

            CardDuelCardControl top = _hoveredHandCard;
            if (top == null && _selectedHandIndex >= 0 && _selectedHandIndex < _handCards.Count)
                top = _handCards[_selectedHandIndex];

            if (top != null)
            {
                _handPanel.Controls.Remove(top);
                _handPanel.Controls.Add(top);
            }

            _handPanel.InvalidateChildCache();
        }

        /// <summary>
        /// The preview always goes to the fixed PreviewRightX/PreviewY point, whatever control is
        /// passed, and the close button is raised above it.
        /// </summary>
        private void PositionPreview(DXControl cardControl)
        {
            _cardPreview.Location = new Point(CardDuelLayout.PreviewRightX, CardDuelLayout.PreviewY);
            _cardPreview.BringToFront();
            CloseButton.BringToFront();
        }

        /// <summary>
        /// Converts a control's position into dialog coordinates by adding each Location up the
        /// parent chain until this dialog. Example: a card at (10, 20) inside a panel at (300, 700)
        /// gives (310, 720).
        /// </summary>
        private Point GetDialogLocation(DXControl control)
        {
            Point location = Point.Empty;
            for (DXControl current = control; current != null && current != this; current = current.Parent)
                location.Offset(current.Location);
            return location;
        }

        /// <summary>
        /// Creates the full-size input shield and the flying card, both hidden until a motion
        /// starts; the flying card is 104×136 like the activated trap card.
        /// </summary>
        private void CreateAttackMotionControls()
        {
            _motionInputShield = new() { Parent = this, Location = Point.Empty, Size = Size, Visible = false, Enabled = false, IsControl = true, PassThrough = false, DrawTexture = false, Border = false, BackColour = Color.Transparent };
            _motionCard = new(new(104, 136)) { Parent = this, Visible = false, IsControl = false, PassThrough = true, CacheInParent = false };
        }

        /// <summary>
        /// Entry for each later snapshot of the current match. When the window is hidden or motions
        /// are turned off, the state is applied directly and the history reseeded; when 16 steps
        /// are already waiting, the queue is dropped the same way so the board catches up.
        /// Otherwise the state and its motions are queued and processing starts at once.
        /// </summary>
        private void PresentState(CardDuelStateView state)
        {
            if (state == null || MatchId.Length == 0 || state.MatchId != MatchId) return;
            // Observe runs in every case; the skip paths then Seed the history with this same
            // state.
            var motions = _motionHistory.Observe(state);
            if (!Visible || !CardDuelAttackMotionPresentation.Enabled)
            {
                ClearAttackMotion();
                _motionHistory.Seed(state);
                ApplyState(state);
                return;
            }
            if (_motionSteps.Count >= 16)
            {
                ClearAttackMotion();
                _motionHistory.Seed(state);
                ApplyState(state);
                return;
            }
            // The motions are copied into a new queue that the step consumes one by one.
            _motionSteps.Enqueue(new() { State = state, Motions = new(motions) });
            ProcessAttackMotion();
        }

        /// <summary>
        /// Drives one frame of the animation queue. An active flight moves the card, starts damage
        /// at the strike time and, when its duration ends, hands over to the burn. While damage or
        /// a burn runs, nothing new starts. Steps are then consumed in a loop: each motion is
        /// started, then life points are reconciled, then the state is applied; the loop returns as
        /// soon as anything animates.
        /// </summary>
        private void ProcessAttackMotion()
        {
            if (_motionCard == null) return;
            ProcessLifePoints();
            ProcessBattleBurn();
            if (_motionActive)
            {
                // Elapsed time comes from Environment.TickCount64, so the flight follows real time
                // rather than the frame count.
                double elapsed = Environment.TickCount64 - _motionStarted;
                if (!_damageStarted && elapsed >= CardDuelAttackMotionPresentation.StrikeMilliseconds)
                {
                    _damageStarted = true;
                    // Damage is started as of the strike time, not the current tick: with the
                    // strike at 300 ms and this frame at 316 ms, the tracks start from 300.
                    StartBattleDamage(_currentMotion, _motionStarted + CardDuelAttackMotionPresentation.StrikeMilliseconds);
                }
                if (elapsed < CardDuelAttackMotionPresentation.DurationMilliseconds)
                {
                    // Offset receives the card's center at its origin and the target center; the
                    // returned offset is added to the origin top-left.
                    var offset = CardDuelAttackMotionPresentation.Offset(new(_motionOrigin.X + _motionCard.Size.Width / 2, _motionOrigin.Y + _motionCard.Size.Height / 2), _motionTarget, elapsed);
                    _motionCard.Location = new(_motionOrigin.X + offset.X, _motionOrigin.Y + offset.Y);
                    return;
                }
                var motion = _currentMotion;
                // The burn is started as of the flight's end for the same reason.
                long time = _motionStarted + CardDuelAttackMotionPresentation.DurationMilliseconds;
                EndAttackMotion();
                StartBattleBurn(motion, time);
            }
            if (DamageActive || BurnActive) return;

            while (true)
            {
                if (_motionStep == null)
                {
                    if (_motionSteps.Count == 0) return;
                    _motionStep = _motionSteps.Dequeue();
                }
                if (_motionStep.Motions.Count > 0)
                {
                    var motion = _motionStep.Motions.Dequeue();
                    // A motion that ValidEffect rejects is animated as a flight; one that it
                    // accepts skips the flight, locks input and goes straight to its burn from the
                    // current tick.
                    if (!CardDuelAttackMotionPresentation.ValidEffect(motion))
                    {
                        StartAttackMotion(motion);
                    }
                    else
                    {
                        CancelCardPlacementSelection();
                        _placementRequestPending = true;
                        _cardPreview.HidePreview();
                        StartBattleBurn(motion, Environment.TickCount64);
                    }
                    // When neither a flight nor a burn started, the loop continues with the next
                    // motion in the same frame.
                    if (_motionActive || BurnActive) return;
                    continue;
                }
                // After the last motion, the life points move from the tracks' After values to the
                // state's; if that starts a drop, the step waits, and the flag keeps the next
                // frame from starting it again.
                if (!_motionStep.LifePointsReconciled)
                {
                    _motionStep.LifePointsReconciled = true;
                    ReconcileLifePoints(_motionStep.State);
                    if (DamageActive) return;
                }
                var state = _motionStep.State;
                _motionStep = null;
                // The shield is lowered and the burns cleared before the state is applied, so
                // ApplyState works on a board without leftover fire or shield.
                _motionInputShield.Visible = _motionInputShield.Enabled = false;
                ClearBattleBurn();
                ApplyState(state);
            }
        }

        /// <summary>
        /// Starts a flight: input is locked, the flying card copies the attacker and starts over
        /// the attacker's zone, and its target is the center of the defending monster's zone or,
        /// for a direct attack, the center of the defender's life-points box. The real card is
        /// hidden during the flight.
        /// </summary>
        private void StartAttackMotion(CardDuelAttackMotionView motion)
        {
            if (!CardDuelAttackMotionPresentation.Valid(motion)) return;
            bool playerAttack = motion.AttackingPlayer == CardDuelPlayer.Player;
            var attackerZones = playerAttack ? _playerMonsterZones : _npcMonsterZones;
            var attackerZone = attackerZones[motion.AttackerZone];
            CancelCardPlacementSelection();
            _placementRequestPending = true;
            _cardPreview.HidePreview();
            _motionCard.SetCard(motion.Attacker);
            _motionCard.SetZoneHighlight(CardDuelHighlight.Attacker, true);
            _motionOrigin = GetDialogLocation(attackerZone);
            _motionOrigin.Offset(CardDuelLayout.HostedCardLocation(_motionCard.Size));
            if (motion.TargetZone < 0)
            {
                var panel = playerAttack ? _npcPanel : _playerPanel;
                var target = CardDuelLayout.HudLifePointsBounds(!playerAttack);
                var location = GetDialogLocation(panel);
                _motionTarget = new(location.X + target.X + target.Width / 2, location.Y + target.Y + target.Height / 2);
            }
            else
            {
                var zone = (playerAttack ? _npcMonsterZones : _playerMonsterZones)[motion.TargetZone];
                var location = GetDialogLocation(zone);
                _motionTarget = new(location.X + zone.Size.Width / 2, location.Y + zone.Size.Height / 2);
            }
            // When the zone still shows the attacker in defense but the motion has it in attack,
            // the zone gets the motion's card first, so the hidden original matches the flying
            // copy.
            if (attackerZone.CardControl.Card?.InstanceId == motion.Attacker.InstanceId && attackerZone.CardControl.Card.Position == CardPosition.Defense && motion.Attacker.Position == CardPosition.Attack) attackerZone.SetCard(motion.Attacker);
            _motionOriginal = attackerZone.CardControl.Card?.InstanceId == motion.Attacker.InstanceId && attackerZone.CardControl.Visible ? attackerZone.CardControl : null;
            if (_motionOriginal != null) _motionOriginal.Visible = false;
            _motionCard.Location = _motionOrigin;
            _motionInputShield.Visible = _motionInputShield.Enabled = true;
            _motionInputShield.BringToFront();
            _motionCard.Visible = true;
            _motionCard.BringToFront();
            CloseButton.BringToFront();
            _motionStarted = Environment.TickCount64;
            _currentMotion = motion;
            _damageStarted = false;
            _motionActive = true;
        }

        /// <summary>
        /// Shows the hidden zone card again if it still holds a present card, hides the flying
        /// card, and keeps the shield up only while damage or a burn still runs.
        /// </summary>
        private void EndAttackMotion()
        {
            if (_motionOriginal != null && !_motionOriginal.IsDisposed) _motionOriginal.Visible = _motionOriginal.Card?.IsPresent == true;
            _motionOriginal = null;
            _motionActive = false;
            _currentMotion = null;
            if (_motionCard != null)
            {
                _motionCard.Visible = false;
                _motionCard.SetCard(null);
            }
            if (_motionInputShield != null)
                _motionInputShield.Visible = _motionInputShield.Enabled = DamageActive || BurnActive;
        }

        /// <summary>
        /// Drops every animation and queued step and reseeds the life-point tracks from _state, so
        /// the panels return to the applied values. The motion history is cleared as well, and
        /// StartDuel and PresentState seed it again afterwards.
        /// </summary>
        private void ClearAttackMotion()
        {
            ClearBattleBurn();
            SeedLifePoints(_state);
            EndAttackMotion();
            _motionSteps?.Clear();
            _motionStep = null;
            _motionHistory?.Clear();
        }

        private bool BurnActive => _battleBurns?.Count > 0;

        /// <summary>
        /// Starts a burn on each destroyed monster that CardDuelBurnPresentation accepts, skipping
        /// duplicate instance ids and stopping once two burns are held. The zone card is hidden
        /// under the fire when it still shows that monster or a hidden card. The shield goes up
        /// only if a burn is still active after finished ones are removed.
        /// </summary>
        private void StartBattleBurn(CardDuelAttackMotionView motion, long started)
        {
            if (!CardDuelBurnPresentation.Enabled || motion?.DestroyedMonsters == null) return;
            var targets = new HashSet<int>();
            foreach (var destroyed in motion.DestroyedMonsters)
            {
                if (!CardDuelBurnPresentation.Valid(destroyed) || !targets.Add(destroyed.Card.InstanceId)) continue;
                // The cap counts burns already held as well as the ones added in this call.
                if (_battleBurns.Count >= 2) break;
                var zone = (destroyed.Controller == CardDuelPlayer.Player ? _playerMonsterZones : _npcMonsterZones)[destroyed.ZoneIndex];
                var card = zone.CardControl;
                if (card.Visible && (card.Card?.InstanceId == destroyed.Card.InstanceId || card.Card?.IsHidden == true))
                {
                    card.Visible = false;
                    _burnHiddenCards.Add(card);
                }
                // Zone highlights are cleared so they do not show around the fire.
                zone.AttackerHighlight = zone.TargetHighlight = false;
                var fire = new CardDuelBurnControl(destroyed.Card, started) { Parent = this };
                var location = GetDialogLocation(zone);
                location.Offset(CardDuelLayout.HostedCardLocation(fire.Size));
                fire.Location = location;
                _battleBurns.Add(fire);
                fire.BringToFront();
            }
            ProcessBattleBurn();
            if (BurnActive)
            {
                _motionInputShield.Visible = _motionInputShield.Enabled = true;
                _motionInputShield.BringToFront();
                foreach (var fire in _battleBurns) fire.BringToFront();
                CloseButton.BringToFront();
            }
        }

        /// <summary>
        /// Runs backwards so RemoveAt does not shift the entries still to be checked.
        /// </summary>
        private void ProcessBattleBurn()
        {
            if (_battleBurns == null) return;
            for (int i = _battleBurns.Count - 1; i >= 0; i--)
            {
                if (!_battleBurns[i].Finished) continue;
                _battleBurns[i].Dispose();
                _battleBurns.RemoveAt(i);
            }
        }

        /// <summary>
        /// Disposes every fire and shows each hidden card again if its control still exists and
        /// holds a present card.
        /// </summary>
        private void ClearBattleBurn()
        {
            if (_battleBurns != null)
            {
                foreach (var fire in _battleBurns) fire.Dispose();
                _battleBurns.Clear();
            }
            if (_burnHiddenCards == null) return;
            foreach (var card in _burnHiddenCards)
                if (!card.IsDisposed) card.Visible = card.Card?.IsPresent == true;
            _burnHiddenCards.Clear();
        }

        /// <summary>
        /// True while either life-point track is animating at the current tick.
        /// </summary>
        private bool DamageActive
        {
            get
            {
                long now = Environment.TickCount64;
                return (_playerLp?.Active(now) ?? false) || (_opponentLp?.Active(now) ?? false);
            }
        }

        /// <summary>
        /// Two identical labels, one per side; ProcessLifePoints positions and shows them.
        /// </summary>
        private void CreateDamageControls()
        {
            DXLabel Create()
            {
                return new DXLabel
                {
                    Parent = this,
                    AutoSize = false,
                    Size = new Size(200, 38),
                    Font = new Font("Georgia", CEnvir.FontSize(22F), FontStyle.Bold),
                    ForeColour = Color.FromArgb(255, 93, 73),
                    Outline = true,
                    OutlineColour = Color.Black,
                    DrawFormat = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix,
                    Visible = false,
                    IsControl = false,
                    PassThrough = true,
                    CacheInParent = false,
                };
            }

            _playerDamageLabel = Create();
            _opponentDamageLabel = Create();
        }

        /// <summary>
        /// A null state seeds both tracks with 0; the damage labels are hidden either way.
        /// </summary>
        private void SeedLifePoints(CardDuelStateView state)
        {
            _playerLp?.Seed(state?.PlayerLifePoints ?? 0);
            _opponentLp?.Seed(state?.OpponentLifePoints ?? 0);
            if (_playerDamageLabel != null) _playerDamageLabel.Visible = false;
            if (_opponentDamageLabel != null) _opponentDamageLabel.Visible = false;
        }

        /// <summary>
        /// Starts both tracks at the impact time from the before and after values in the motion;
        /// the attacker's track runs too, so damage to the attacker is shown as well.
        /// </summary>
        private void StartBattleDamage(CardDuelAttackMotionView motion, long impactTime)
        {
            if (motion?.HasLifePoints != true) return;

            bool playerAttack = motion.AttackingPlayer == CardDuelPlayer.Player;
            var attackerTrack = playerAttack ? _playerLp : _opponentLp;
            var defenderTrack = playerAttack ? _opponentLp : _playerLp;
            attackerTrack.Start(motion.AttackerLifePointsBefore, motion.AttackerLifePointsAfter, impactTime);
            defenderTrack.Start(motion.DefenderLifePointsBefore, motion.DefenderLifePointsAfter, impactTime);
            ProcessLifePoints();
        }

        /// <summary>
        /// Moves each track from its last After value to the state's life points as of now; any
        /// difference shows as another drop, during which input is locked and the shield raised.
        /// </summary>
        private void ReconcileLifePoints(CardDuelStateView state)
        {
            long now = Environment.TickCount64;
            _playerLp.Start(_playerLp.After, state.PlayerLifePoints, now);
            _opponentLp.Start(_opponentLp.After, state.OpponentLifePoints, now);

            if (DamageActive)
            {
                CancelCardPlacementSelection();
                _placementRequestPending = true;
                _cardPreview.HidePreview();
                _motionInputShield.Visible = _motionInputShield.Enabled = true;
                _motionInputShield.BringToFront();
                CloseButton.BringToFront();
            }

            ProcessLifePoints();
        }

        /// <summary>
        /// Pushes each track's current value to its panel and places its label: the text is the
        /// damage with a minus sign, x is the panel's life-points box x, y starts 144 pixels below
        /// the panel's top and rises by Rise(now), and opacity follows the track.
        /// </summary>
        private void ProcessLifePoints()
        {
            if (_playerDamageLabel == null) return;

            long now = Environment.TickCount64;

            void Update(CardDuelDamagePresentation track, CardDuelPlayerPanel panel, DXLabel label, bool right)
            {
                panel.SetDisplayedLifePoints(track.Value(now));
                label.Visible = track.Active(now);
                if (!label.Visible) return;

                label.LocalizedText = $"−{track.Damage}";
                Point location = GetDialogLocation(panel);
                Rectangle bounds = CardDuelLayout.HudLifePointsBounds(right);
                label.Location = new Point(location.X + bounds.X, location.Y + 144 - track.Rise(now));
                label.Opacity = track.Opacity(now);
                label.BringToFront();
            }

            Update(_playerLp, _playerPanel, _playerDamageLabel, true);
            Update(_opponentLp, _npcPanel, _opponentDamageLabel, false);
        }

        /// <summary>
        /// Every selection prompt sits where the opponent spell/trap row label is, and that label
        /// is hidden while a prompt shows.
        /// </summary>
        private DXLabel CreateSelectionPrompt()
        {
            return new DXLabel
            {
                Parent = this,
                AutoSize = false,
                Location = new Point(288, CardDuelLayout.RowLabelY(CardDuelLayout.NpcSpellTrapY)),
                Size = new Size(704, 18),
                ForeColour = Color.Wheat,
                BackColour = Color.FromArgb(235, 22, 18, 14),
                Outline = true,
                OutlineColour = Color.Black,
                Font = new Font("Georgia", CEnvir.FontSize(9F)),
                DrawFormat = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix,
                IsControl = false,
            };
        }

        /// <summary>
        /// Enters interchange mode from a set spell when fromField is true, otherwise from the
        /// selected hand spell. The source instance id is stored so the final send can check the
        /// same card is still there. The prompt is created on first use.
        /// </summary>
        private void BeginInterchangeSelection(bool fromField)
        {
            if (_placementRequestPending || IsAnyPendingAttack() || _state == null || _state.IsFinished || !_state.PlayerTurn) return;

            // fromField reads the selected spell/trap zone, otherwise the selected hand slot;
            // callers reach here only with that index set.
            CardDuelCardView source = fromField ? _state.PlayerSpellTrapZones[_selectedFieldSpellTrapZoneIndex] : _state.PlayerHand[_selectedHandIndex];
            _selectingInterchange = true;
            _interchangeFromField = fromField;
            _interchangeOwnId = 0;
            _interchangeSourceId = source.InstanceId;
            _spellSetMode = false;
            _spellActivationDestinationMode = false;
            _positionSelector.Visible = false;

            _interchangePrompt ??= CreateSelectionPrompt();

            _opponentSpellTrapLabel.Visible = false;
            _interchangePrompt.LocalizedText = "Interchange: elige tu monstruo. Clic derecho para cancelar.";
            _interchangePrompt.Visible = true;
            _interchangePrompt.BringToFront();
            UpdateCardPlacementVisuals();
        }

        /// <summary>
        /// Ends all five spell target modes, not just interchange, and shows the opponent row label
        /// again; CancelCardPlacementSelection relies on this one call for all of them.
        /// </summary>
        private void ResetInterchangeSelection()
        {
            ResetRedPoisonSelection();
            ResetRepulsionSelection();
            ResetResurrectionSelection();
            ResetPurificationSelection();
            _selectingInterchange = false;
            _interchangeOwnId = 0;
            _interchangeSourceId = 0;
            if (_interchangePrompt != null)
                _interchangePrompt.Visible = false;
            _opponentSpellTrapLabel.Visible = true;
            HighlightLinkedEquipment(null);
        }

        /// <summary>
        /// A right click cancels any target mode unless a request is already out; returns true when
        /// it used the click, so callers stop there.
        /// </summary>
        private bool CancelInterchangeOnRightClick(MouseEventArgs e)
        {
            bool selecting = _selectingInterchange || _selectingRedPoison || _selectingRepulsion || _selectingResurrection || _selectingPurification;
            if (!selecting || _placementRequestPending || e == null || e.Button != MouseButtons.Right) return false;

            CancelCardPlacementSelection();
            return true;
        }

        /// <summary>
        /// Interchange takes any present, visible monster with a positive instance id, face-down
        /// ones included.
        /// </summary>
        private static bool CanExchange(CardDuelCardView card)
        {
            return card?.IsPresent == true && !card.IsHidden && card.InstanceId > 0 && card.CardType == CardType.Monster;
        }

        /// <summary>
        /// The first click must be on an own monster and records it; the second must be on an
        /// opponent monster and sends the packet. Before sending, the own monster must still be on
        /// the field and the source spell still in its zone or hand slot, otherwise the selection
        /// is cancelled.
        /// </summary>
        private void SelectInterchangeMonster(int zoneIndex, bool opponent)
        {
            if (!_selectingInterchange || _placementRequestPending || _state == null || _state.IsFinished || !_state.PlayerTurn || IsAnyPendingAttack()) return;

            var zones = opponent ? _state.OpponentMonsterZones : _state.PlayerMonsterZones;
            if (zoneIndex < 0 || zoneIndex >= zones.Count || !CanExchange(zones[zoneIndex])) return;

            if (!opponent)
            {
                _interchangeOwnId = zones[zoneIndex].InstanceId;
                _interchangePrompt.LocalizedText = "Interchange: elige el monstruo rival. Clic derecho para cancelar.";
                UpdateCardPlacementVisuals();
                return;
            }

            // An opponent click before an own monster is chosen does nothing.
            if (_interchangeOwnId == 0) return;

            bool ownStillPresent = false;
            foreach (var card in _state.PlayerMonsterZones)
                if (CanExchange(card) && card.InstanceId == _interchangeOwnId)
                    ownStillPresent = true;

            if (!ownStillPresent)
            {
                CancelCardPlacementSelection();
                return;
            }

            if (_interchangeFromField)
            {
                if (!IsValidFieldSpell(_selectedFieldSpellTrapZoneIndex) || _state.PlayerSpellTrapZones[_selectedFieldSpellTrapZoneIndex].InstanceId != _interchangeSourceId)
                {
                    CancelCardPlacementSelection();
                    return;
                }

                CEnvir.Enqueue(new CardDuelActivateSetSpell
                {
                    MatchId = MatchId,
                    InstanceId = _interchangeSourceId,
                    ZoneIndex = _selectedFieldSpellTrapZoneIndex,
                    OwnMonsterInstanceId = _interchangeOwnId,
                    OpponentMonsterInstanceId = zones[zoneIndex].InstanceId,
                });
            }
            else
            {
                if (!_state.PlayerCanPlaySupportFromHandThisTurn || _selectedHandIndex < 0 || _selectedHandIndex >= _state.PlayerHand.Count || _state.PlayerHand[_selectedHandIndex].InstanceId != _interchangeSourceId)
                {
                    CancelCardPlacementSelection();
                    return;
                }

                CEnvir.Enqueue(new CardDuelActivateSpell
                {
                    MatchId = MatchId,
                    HandIndex = _selectedHandIndex,
                    InstanceId = _interchangeSourceId,
                    OwnMonsterInstanceId = _interchangeOwnId,
                    OpponentMonsterInstanceId = zones[zoneIndex].InstanceId,
                });
            }

            _placementRequestPending = true;
            // The mode stays on with a waiting prompt until the next state clears it through
            // CancelCardPlacementSelection.
            _interchangePrompt.LocalizedText = "Intercambiando monstruos…";
            UpdateInterchangeTargets();
        }

        /// <summary>
        /// Overrides the general highlights while interchange is active: own monsters stay targets,
        /// opponent monsters become targets only after an own one is chosen, and everything is
        /// locked while a request is out.
        /// </summary>
        private void UpdateInterchangeTargets()
        {
            if (!_selectingInterchange || _state == null) return;

            for (int i = 0; i < _playerMonsterZones.Count; i++)
            {
                CardDuelCardView card = _state.PlayerMonsterZones[i];
                bool valid = !_placementRequestPending && CanExchange(card);
                _playerMonsterZones[i].ValidTarget = valid;
                _playerMonsterZones[i].Selected = card?.InstanceId == _interchangeOwnId && _interchangeOwnId > 0;
                _playerMonsterZones[i].InteractionSuppressed = !valid;
            }

            for (int i = 0; i < _npcMonsterZones.Count; i++)
            {
                bool valid = !_placementRequestPending && _interchangeOwnId > 0 && CanExchange(_state.OpponentMonsterZones[i]);
                _npcMonsterZones[i].ValidTarget = valid;
                _npcMonsterZones[i].InteractionSuppressed = !valid;
            }

            foreach (var zone in _playerSpellTrapZones)
            {
                zone.ValidTarget = false;
                zone.InteractionSuppressed = true;
            }

            foreach (var zone in _npcSpellTrapZones)
            {
                zone.ValidTarget = false;
                zone.InteractionSuppressed = true;
            }

            _npcPanel.ValidTarget = false;
        }

        /// <summary>
        /// When the hovered card is a face-up equip, the monster it is equipped to gets a linked
        /// highlight on either side; any other hover clears it.
        /// </summary>
        private void HighlightLinkedEquipment(CardDuelCardView hovered)
        {
            int equippedTo = hovered?.IsPresent == true && !hovered.IsHidden && !hovered.FaceDown && hovered.CardType == CardType.Equip ? hovered.EquippedToInstanceId : 0;

            for (int i = 0; i < _playerMonsterZones.Count; i++)
                _playerMonsterZones[i].LinkedHighlight = equippedTo > 0 && _state != null && _state.PlayerMonsterZones[i]?.InstanceId == equippedTo;

            for (int i = 0; i < _npcMonsterZones.Count; i++)
                _npcMonsterZones[i].LinkedHighlight = equippedTo > 0 && _state != null && _state.OpponentMonsterZones[i]?.InstanceId == equippedTo;
        }

        /// <summary>
        /// Purification takes present, visible, face-up monsters on either side.
        /// </summary>
        private static bool CanPurifyView(CardDuelCardView card)
        {
            return card?.IsPresent == true && !card.IsHidden && !card.FaceDown && card.CardType == CardType.Monster;
        }

        private void BeginPurificationSelection(bool fromField)
        {
            if (_placementRequestPending || IsAnyPendingAttack() || _state == null || _state.IsFinished || !_state.PlayerTurn || _state.HasPendingDraw) return;

            CardDuelCardView source = fromField ? _state.PlayerSpellTrapZones[_selectedFieldSpellTrapZoneIndex] : _state.PlayerHand[_selectedHandIndex];
            _selectingPurification = true;
            _purificationFromField = fromField;
            _purificationSourceId = source.InstanceId;
            _spellSetMode = false;
            _spellActivationDestinationMode = false;
            _positionSelector.Visible = false;

            _purificationPrompt ??= CreateSelectionPrompt();

            _opponentSpellTrapLabel.Visible = false;
            _purificationPrompt.LocalizedText = "Purification: elige un monstruo propio o rival. Clic derecho: cancelar.";
            _purificationPrompt.Visible = true;
            _purificationPrompt.BringToFront();
            UpdateCardPlacementVisuals();
        }

        private void ResetPurificationSelection()
        {
            _selectingPurification = false;
            _purificationSourceId = 0;
            if (_purificationPrompt != null)
                _purificationPrompt.Visible = false;
        }

        /// <summary>
        /// Sends with one of the own and opponent ids set to the target and the other 0, depending
        /// on which side was clicked.
        /// </summary>
        private void SelectPurificationMonster(int zoneIndex, bool opponent)
        {
            if (!_selectingPurification || _placementRequestPending || _state == null || _state.IsFinished || !_state.PlayerTurn || IsAnyPendingAttack() || _state.HasPendingDraw) return;

            var zones = opponent ? _state.OpponentMonsterZones : _state.PlayerMonsterZones;
            if (zoneIndex < 0 || zoneIndex >= zones.Count || !CanPurifyView(zones[zoneIndex])) return;

            int targetId = zones[zoneIndex].InstanceId;

            if (_purificationFromField)
            {
                if (!IsValidFieldSpell(_selectedFieldSpellTrapZoneIndex) || _state.PlayerSpellTrapZones[_selectedFieldSpellTrapZoneIndex].InstanceId != _purificationSourceId)
                {
                    CancelCardPlacementSelection();
                    return;
                }

                CEnvir.Enqueue(new CardDuelActivateSetSpell
                {
                    MatchId = MatchId,
                    InstanceId = _purificationSourceId,
                    ZoneIndex = _selectedFieldSpellTrapZoneIndex,
                    OwnMonsterInstanceId = opponent ? 0 : targetId,
                    OpponentMonsterInstanceId = opponent ? targetId : 0,
                });
            }
            else
            {
                if (!_state.PlayerCanPlaySupportFromHandThisTurn || _selectedHandIndex < 0 || _selectedHandIndex >= _state.PlayerHand.Count || _state.PlayerHand[_selectedHandIndex].InstanceId != _purificationSourceId)
                {
                    CancelCardPlacementSelection();
                    return;
                }

                CEnvir.Enqueue(new CardDuelActivateSpell
                {
                    MatchId = MatchId,
                    HandIndex = _selectedHandIndex,
                    InstanceId = _purificationSourceId,
                    OwnMonsterInstanceId = opponent ? 0 : targetId,
                    OpponentMonsterInstanceId = opponent ? targetId : 0,
                });
            }

            _placementRequestPending = true;
            _purificationPrompt.LocalizedText = "Aplicando Purification…";
            UpdatePurificationTargets();
        }

        private void UpdatePurificationTargets()
        {
            if (!_selectingPurification || _state == null) return;

            for (int i = 0; i < _playerMonsterZones.Count; i++)
            {
                bool own = !_placementRequestPending && CanPurifyView(_state.PlayerMonsterZones[i]);
                bool rival = !_placementRequestPending && CanPurifyView(_state.OpponentMonsterZones[i]);
                _playerMonsterZones[i].ValidTarget = own;
                _playerMonsterZones[i].InteractionSuppressed = !own;
                _npcMonsterZones[i].ValidTarget = rival;
                _npcMonsterZones[i].InteractionSuppressed = !rival;
            }

            foreach (var zone in _playerSpellTrapZones)
            {
                zone.ValidTarget = false;
                zone.InteractionSuppressed = true;
            }

            foreach (var zone in _npcSpellTrapZones)
            {
                zone.ValidTarget = false;
                zone.InteractionSuppressed = true;
            }

            _npcPanel.ValidTarget = false;
        }

        /// <summary>
        /// Red Poison takes face-up opponent monsters that are not already poisoned.
        /// </summary>
        private static bool CanPoison(CardDuelCardView card)
        {
            return card?.IsPresent == true && !card.IsHidden && !card.FaceDown && card.InstanceId > 0 && card.CardType == CardType.Monster && !card.IsRedPoisoned;
        }

        private void BeginRedPoisonSelection(bool fromField, int destination = -1)
        {
            if (_placementRequestPending || IsAnyPendingAttack() || _state == null || _state.IsFinished || !_state.PlayerTurn || _state.HasPendingDraw) return;

            CardDuelCardView source = fromField ? _state.PlayerSpellTrapZones[_selectedFieldSpellTrapZoneIndex] : _state.PlayerHand[_selectedHandIndex];
            _selectingRedPoison = true;
            _redPoisonFromField = fromField;
            _redPoisonSourceId = source.InstanceId;
            _redPoisonDestination = destination;
            _spellSetMode = false;
            _spellActivationDestinationMode = false;
            _positionSelector.Visible = false;

            _redPoisonPrompt ??= CreateSelectionPrompt();

            _opponentSpellTrapLabel.Visible = false;
            _redPoisonPrompt.LocalizedText = "Red Poison: elige un monstruo rival. Clic derecho para cancelar.";
            _redPoisonPrompt.Visible = true;
            _redPoisonPrompt.BringToFront();
            UpdateCardPlacementVisuals();
        }

        private void ResetRedPoisonSelection()
        {
            _selectingRedPoison = false;
            _redPoisonSourceId = 0;
            _redPoisonDestination = -1;
            if (_redPoisonPrompt != null)
                _redPoisonPrompt.Visible = false;
        }

        /// <summary>
        /// Sends the poison target; the hand path also sends the destination zone chosen before
        /// this mode began.
        /// </summary>
        private void SelectRedPoisonMonster(int zoneIndex)
        {
            if (!_selectingRedPoison || _placementRequestPending || _state == null || _state.IsFinished || !_state.PlayerTurn || IsAnyPendingAttack() || _state.HasPendingDraw) return;
            if (zoneIndex < 0 || zoneIndex >= _state.OpponentMonsterZones.Count || !CanPoison(_state.OpponentMonsterZones[zoneIndex])) return;

            int targetId = _state.OpponentMonsterZones[zoneIndex].InstanceId;

            if (_redPoisonFromField)
            {
                if (!IsValidFieldSpell(_selectedFieldSpellTrapZoneIndex) || _state.PlayerSpellTrapZones[_selectedFieldSpellTrapZoneIndex].InstanceId != _redPoisonSourceId)
                {
                    CancelCardPlacementSelection();
                    return;
                }

                CEnvir.Enqueue(new CardDuelActivateSetSpell
                {
                    MatchId = MatchId,
                    InstanceId = _redPoisonSourceId,
                    ZoneIndex = _selectedFieldSpellTrapZoneIndex,
                    OpponentMonsterInstanceId = targetId,
                });
            }
            else
            {
                if (!_state.PlayerCanPlaySupportFromHandThisTurn || _selectedHandIndex < 0 || _selectedHandIndex >= _state.PlayerHand.Count || _state.PlayerHand[_selectedHandIndex].InstanceId != _redPoisonSourceId ||
                    _redPoisonDestination < 0 || _redPoisonDestination >= _state.PlayerSpellTrapZones.Count)
                {
                    CancelCardPlacementSelection();
                    return;
                }

                CEnvir.Enqueue(new CardDuelActivateSpell
                {
                    MatchId = MatchId,
                    HandIndex = _selectedHandIndex,
                    InstanceId = _redPoisonSourceId,
                    DestinationZoneIndex = _redPoisonDestination,
                    OpponentMonsterInstanceId = targetId,
                });
            }

            _placementRequestPending = true;
            _redPoisonPrompt.LocalizedText = "Aplicando Red Poison…";
            UpdateRedPoisonTargets();
        }

        private void UpdateRedPoisonTargets()
        {
            if (!_selectingRedPoison || _state == null) return;

            for (int i = 0; i < _npcMonsterZones.Count; i++)
            {
                bool valid = !_placementRequestPending && CanPoison(_state.OpponentMonsterZones[i]);
                _npcMonsterZones[i].ValidTarget = valid;
                _npcMonsterZones[i].InteractionSuppressed = !valid;
            }

            foreach (var zone in _playerMonsterZones)
            {
                zone.ValidTarget = false;
                zone.InteractionSuppressed = true;
            }

            foreach (var zone in _playerSpellTrapZones)
            {
                zone.ValidTarget = false;
                zone.InteractionSuppressed = true;
            }

            foreach (var zone in _npcSpellTrapZones)
            {
                zone.ValidTarget = false;
                zone.InteractionSuppressed = true;
            }

            _npcPanel.ValidTarget = false;
        }

        /// <summary>
        /// Repulsion also takes hidden cards of any type, as long as they are present.
        /// </summary>
        private static bool CanRepulse(CardDuelCardView card)
        {
            return card?.IsPresent == true && (card.IsHidden || card.CardType == CardType.Monster);
        }

        private void BeginRepulsionSelection(bool fromField, int destination = -1)
        {
            if (_placementRequestPending || IsAnyPendingAttack() || _state == null || _state.IsFinished || !_state.PlayerTurn || _state.HasPendingDraw) return;

            CardDuelCardView source = fromField ? _state.PlayerSpellTrapZones[_selectedFieldSpellTrapZoneIndex] : _state.PlayerHand[_selectedHandIndex];
            _selectingRepulsion = true;
            _repulsionFromField = fromField;
            _repulsionSourceId = source.InstanceId;
            _repulsionDestination = destination;
            _spellSetMode = false;
            _spellActivationDestinationMode = false;
            _positionSelector.Visible = false;

            _repulsionPrompt ??= CreateSelectionPrompt();

            _opponentSpellTrapLabel.Visible = false;
            _repulsionPrompt.LocalizedText = "Repulsion: elige un monstruo rival. Clic derecho para cancelar.";
            _repulsionPrompt.Visible = true;
            _repulsionPrompt.BringToFront();
            UpdateCardPlacementVisuals();
        }

        private void ResetRepulsionSelection()
        {
            _selectingRepulsion = false;
            _repulsionSourceId = 0;
            _repulsionDestination = -1;
            if (_repulsionPrompt != null)
                _repulsionPrompt.Visible = false;
        }

        /// <summary>
        /// Sends both the target's instance id and its zone index.
        /// </summary>
        private void SelectRepulsionMonster(int zoneIndex)
        {
            if (!_selectingRepulsion || _placementRequestPending || _state == null || _state.IsFinished || !_state.PlayerTurn || IsAnyPendingAttack() || _state.HasPendingDraw) return;
            if (zoneIndex < 0 || zoneIndex >= _state.OpponentMonsterZones.Count || !CanRepulse(_state.OpponentMonsterZones[zoneIndex])) return;

            int targetId = _state.OpponentMonsterZones[zoneIndex].InstanceId;

            if (_repulsionFromField)
            {
                if (!IsValidFieldSpell(_selectedFieldSpellTrapZoneIndex) || _state.PlayerSpellTrapZones[_selectedFieldSpellTrapZoneIndex].InstanceId != _repulsionSourceId)
                {
                    CancelCardPlacementSelection();
                    return;
                }

                CEnvir.Enqueue(new CardDuelActivateSetSpell
                {
                    MatchId = MatchId,
                    InstanceId = _repulsionSourceId,
                    ZoneIndex = _selectedFieldSpellTrapZoneIndex,
                    OpponentMonsterInstanceId = targetId,
                    OpponentMonsterZoneIndex = zoneIndex,
                });
            }
            else
            {
                if (!_state.PlayerCanPlaySupportFromHandThisTurn || _selectedHandIndex < 0 || _selectedHandIndex >= _state.PlayerHand.Count || _state.PlayerHand[_selectedHandIndex].InstanceId != _repulsionSourceId)
                {
                    CancelCardPlacementSelection();
                    return;
                }

                CEnvir.Enqueue(new CardDuelActivateSpell
                {
                    MatchId = MatchId,
                    HandIndex = _selectedHandIndex,
                    InstanceId = _repulsionSourceId,
                    OpponentMonsterInstanceId = targetId,
                    OpponentMonsterZoneIndex = zoneIndex,
                });
            }

            _placementRequestPending = true;
            _repulsionPrompt.LocalizedText = "Aplicando Repulsion…";
            UpdateRepulsionTargets();
        }

        private void UpdateRepulsionTargets()
        {
            if (!_selectingRepulsion || _state == null) return;

            for (int i = 0; i < _npcMonsterZones.Count; i++)
            {
                bool valid = !_placementRequestPending && CanRepulse(_state.OpponentMonsterZones[i]);
                _npcMonsterZones[i].ValidTarget = valid;
                _npcMonsterZones[i].InteractionSuppressed = !valid;
            }

            foreach (var zone in _playerMonsterZones)
            {
                zone.ValidTarget = false;
                zone.InteractionSuppressed = true;
            }

            foreach (var zone in _playerSpellTrapZones)
            {
                zone.ValidTarget = false;
                zone.InteractionSuppressed = true;
            }

            foreach (var zone in _npcSpellTrapZones)
            {
                zone.ValidTarget = false;
                zone.InteractionSuppressed = true;
            }

            _npcPanel.ValidTarget = false;
        }

        /// <summary>
        /// Opens the resurrection picker. The choices are the player's visible graveyard monsters,
        /// rebuilt as attack-position views with name, attack and defense from CardCatalog, highest
        /// attack first. From hand it also needs the support-play flag; the zone is chosen in a
        /// later stage.
        /// </summary>
        private void BeginResurrectionSelection(bool fromField)
        {
            if (_placementRequestPending || IsAnyPendingAttack() || _state == null || _state.IsFinished || !_state.PlayerTurn || _state.HasPendingDraw ||
                !fromField && !_state.PlayerCanPlaySupportFromHandThisTurn) return;

            CardDuelCardView source = fromField ? _state.PlayerSpellTrapZones[_selectedFieldSpellTrapZoneIndex] : _state.PlayerHand[_selectedHandIndex];

            // The views are built fresh for the picker, so their position and stats come from the
            // catalog, not from the graveyard copies.
            _resurrectionChoices = _state.PlayerGraveyard
                .Where(c => c.IsPresent && !c.IsHidden && c.CardType == CardType.Monster)
                .OrderByDescending(c => CardCatalog.GetById(c.CardId).Attack)
                .Select(c =>
                {
                    CardDefinition definition = CardCatalog.GetById(c.CardId);
                    return new CardDuelCardView
                    {
                        IsPresent = true,
                        InstanceId = c.InstanceId,
                        CardId = c.CardId,
                        Name = definition.Name,
                        CardType = CardType.Monster,
                        Attack = definition.Attack,
                        Defense = definition.Defense,
                        Position = CardPosition.Attack,
                    };
                })
                .ToList();

            _selectingResurrection = true;
            _resurrectionFromField = fromField;
            _resurrectionSourceId = source.InstanceId;
            _resurrectionMonsterId = 0;
            _resurrectionPage = 0;
            _resurrectionPosition = null;
            _resurrectionChoosingZone = false;
            _spellSetMode = false;
            _spellActivationDestinationMode = false;
            _positionSelector.Visible = false;

            EnsureResurrectionPicker();
            _resurrectionOverlay.Size = Size;
            // Centers the 560×590 panel, never above or left of 0: in a 1280×960 dialog it lands
            // at (360, 185).
            _resurrectionPanel.Location = new Point(Math.Max(0, (Size.Width - 560) / 2), Math.Max(0, (Size.Height - 590) / 2));
            _resurrectionOverlay.Visible = true;
            _resurrectionOverlay.BringToFront();
            RefreshResurrectionPage();
            UpdateCardPlacementVisuals();
        }

        /// <summary>
        /// Builds the picker once; later calls return at once and reuse it.
        /// </summary>
        private void EnsureResurrectionPicker()
        {
            if (_resurrectionOverlay != null) return;

            _resurrectionOverlay = new DXControl
            {
                Parent = this,
                Size = Size,
                BackColour = Color.FromArgb(155, 0, 0, 0),
                DrawTexture = true,
                IsControl = true,
                PassThrough = false,
                Visible = false,
            };

            _resurrectionPanel = new DXControl
            {
                Parent = _resurrectionOverlay,
                Size = new Size(560, 590),
                IsControl = true,
                PassThrough = false,
                DrawTexture = true,
                BackColour = Color.FromArgb(9, 17, 24),
                Border = true,
                BorderColour = Color.FromArgb(151, 125, 77),
                BorderSize = 2F,
            };

            new CardDuelArtControl(392, new Size(556, 586)) { Parent = _resurrectionPanel, Location = new Point(2, 2) };

            ResurrectionLabel(_resurrectionPanel, "Elige un monstruo para resucitar", new Rectangle(12, 16, 536, 32), 15F);
            ResurrectionLabel(_resurrectionPanel, "Mayor a menor ATK · Sin límite de ataque", new Rectangle(12, 49, 536, 22), 10F);

            // Six cards in a 3×2 grid: column i % 3 steps 164 pixels from x 64, row i / 3 steps
            // 157 from y 82, so card 4 sits at (228, 239).
            for (int i = 0; i < 6; i++)
            {
                var card = new CardDuelCardControl(new Size(104, 136))
                {
                    Parent = _resurrectionPanel,
                    Location = new Point(64 + i % 3 * 164, 82 + i / 3 * 157),
                };

                // A left click selects that card's monster by instance id; a right click cancels
                // the whole selection.
                card.MouseClick += (_, e) =>
                {
                    if (e.Button == MouseButtons.Right)
                    {
                        CancelCardPlacementSelection();
                        return;
                    }

                    if (e.Button != MouseButtons.Left || card.Card == null || _placementRequestPending) return;

                    _resurrectionMonsterId = card.Card.InstanceId;
                    RefreshResurrectionPage();
                };

                _resurrectionCards.Add(card);
            }

            _resurrectionPrevious = ResurrectionButton("Anterior", new Rectangle(32, 391, 128, 38), false, () =>
            {
                _resurrectionPage--;
                RefreshResurrectionPage();
            });

            _resurrectionNext = ResurrectionButton("Siguiente", new Rectangle(400, 391, 128, 38), false, () =>
            {
                _resurrectionPage++;
                RefreshResurrectionPage();
            });

            _resurrectionPages = ResurrectionLabel(_resurrectionPanel, "", new Rectangle(160, 397, 240, 26), 11F);

            _resurrectionAttack = ResurrectionButton("Ataque", new Rectangle(130, 439, 144, 40), false, () =>
            {
                _resurrectionPosition = CardPosition.Attack;
                RefreshResurrectionPage();
            });

            _resurrectionDefense = ResurrectionButton("Defensa", new Rectangle(286, 439, 144, 40), false, () =>
            {
                _resurrectionPosition = CardPosition.Defense;
                RefreshResurrectionPage();
            });

            _resurrectionSummary = ResurrectionLabel(_resurrectionPanel, "", new Rectangle(12, 483, 536, 30), 10F);

            ResurrectionButton("Cancelar", new Rectangle(62, 523, 208, 52), true, CancelCardPlacementSelection);

            // Confirm only moves to the zone stage: the overlay hides and the zone prompt shows;
            // nothing is sent until SelectResurrectionZone.
            _resurrectionConfirm = ResurrectionButton("Seleccionar", new Rectangle(290, 523, 208, 52), false, () =>
            {
                if (!_resurrectionConfirm.Enabled || !ResurrectionSelectionValid()) return;

                _resurrectionChoosingZone = true;
                _resurrectionOverlay.Visible = false;
                _resurrectionPrompt.LocalizedText = "Resurrection: elige un hueco libre. Clic derecho para cancelar.";
                _resurrectionPrompt.Visible = true;
                _resurrectionPrompt.BringToFront();
                UpdateCardPlacementVisuals();
            });

            _resurrectionOverlay.MouseClick += (_, e) =>
            {
                if (e.Button == MouseButtons.Right)
                    CancelCardPlacementSelection();
            };

            _resurrectionPanel.MouseClick += (_, e) =>
            {
                if (e.Button == MouseButtons.Right)
                    CancelCardPlacementSelection();
            };

            // The zone prompt belongs to the dialog, not the overlay, so it stays visible once the
            // overlay is hidden.
            _resurrectionPrompt = ResurrectionLabel(this, "", new Rectangle(288, CardDuelLayout.RowLabelY(CardDuelLayout.NpcSpellTrapY), 704, 18), 9F);
            _resurrectionPrompt.BackColour = Color.FromArgb(240, 12, 18, 24);
            _resurrectionPrompt.Visible = false;
        }

        private DXLabel ResurrectionLabel(DXControl parent, string text, Rectangle bounds, float size)
        {
            return new DXLabel
            {
                Parent = parent,
                LocalizedText = text,
                Location = bounds.Location,
                Size = bounds.Size,
                AutoSize = false,
                IsControl = false,
                ForeColour = Color.Wheat,
                Outline = true,
                OutlineColour = Color.Black,
                Font = new Font("Georgia", CEnvir.FontSize(size)),
                DrawFormat = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix,
            };
        }

        /// <summary>
        /// Wraps a popup button with the given bounds; the action runs only for a left click on an
        /// enabled button while no request is out.
        /// </summary>
        private DXButton ResurrectionButton(string text, Rectangle bounds, bool red, Action click)
        {
            DXButton button = CreatePopupButton(_resurrectionPanel, text, bounds.Location, red);
            button.Size = bounds.Size;
            button.Label.Size = bounds.Size;
            button.Label.Font = new Font("Georgia", CEnvir.FontSize(11F));
            button.MouseClick += (_, e) =>
            {
                if (e.Button == MouseButtons.Left && button.IsEnabled && !_placementRequestPending)
                    click();
            };
            return button;
        }

        /// <summary>
        /// Fills the six cards for the current page and updates buttons and summary. Pages are
        /// count / 6 rounded up, at least one: 7 choices give (7 + 5) / 6 = 2 pages, none give 1.
        /// The page is clamped first, so Previous and Next cannot leave the range.
        /// </summary>
        private void RefreshResurrectionPage()
        {
            int pageCount = Math.Max(1, (_resurrectionChoices.Count + 5) / 6);
            _resurrectionPage = Math.Clamp(_resurrectionPage, 0, pageCount - 1);

            for (int i = 0; i < 6; i++)
            {
                int index = _resurrectionPage * 6 + i;
                CardDuelCardView card = index < _resurrectionChoices.Count ? _resurrectionChoices[index] : null;
                _resurrectionCards[i].Visible = card != null;
                _resurrectionCards[i].SetCard(card);
                _resurrectionCards[i].Selected = card != null && card.InstanceId == _resurrectionMonsterId;
            }

            _resurrectionPages.LocalizedText = $"Página {_resurrectionPage + 1} de {pageCount} · {_resurrectionChoices.Count} monstruos";
            _resurrectionPrevious.Enabled = _resurrectionPage > 0;
            _resurrectionNext.Enabled = _resurrectionPage < pageCount - 1;
            _resurrectionAttack.Label.LocalizedText = _resurrectionPosition == CardPosition.Attack ? "✓ Ataque" : "Ataque";
            _resurrectionDefense.Label.LocalizedText = _resurrectionPosition == CardPosition.Defense ? "✓ Defensa" : "Defensa";

            // free and selected are captured by the summary lambda as they are now; the next
            // refresh replaces the lambda.
            bool free = _state.PlayerMonsterZones.Any(c => c == null || !c.IsPresent);
            CardDuelCardView selected = _resurrectionChoices.Find(c => c.InstanceId == _resurrectionMonsterId);

            // The summary reports the first unmet requirement in order: a free zone, any choice, a
            // chosen monster, a position.
            _resurrectionSummary.LanguageText = () =>
            {
                if (!free) return GameText.T("No hay huecos libres en tu campo.");
                if (_resurrectionChoices.Count == 0) return GameText.T("No hay monstruos en tu cementerio.");
                if (selected == null) return GameText.T("Selecciona un monstruo y su posición.");
                if (!_resurrectionPosition.HasValue) return GameText.T("Elige Ataque o Defensa.");
                return selected.Name + " · " + GameText.T(_resurrectionPosition == CardPosition.Attack ? "Ataque" : "Defensa");
            };

            // Confirm needs a free zone, a chosen monster and a position.
            _resurrectionConfirm.Enabled = free && selected != null && _resurrectionPosition.HasValue;
        }

        /// <summary>
        /// Checks the whole choice against the current state, before the zone stage and again
        /// before sending: the monster still in the graveyard, a position set, and the source spell
        /// still in its hand slot with support play allowed, or still set in its zone.
        /// </summary>
        private bool ResurrectionSelectionValid()
        {
            if (!_selectingResurrection || _state == null || _state.IsFinished || !_state.PlayerTurn || _state.HasPendingDraw || IsAnyPendingAttack() || !_resurrectionPosition.HasValue ||
                !_state.PlayerGraveyard.Any(c => c.InstanceId == _resurrectionMonsterId && c.CardType == CardType.Monster)) return false;

            if (!_resurrectionFromField)
                return _state.PlayerCanPlaySupportFromHandThisTurn && _selectedHandIndex >= 0 && _selectedHandIndex < _state.PlayerHand.Count && _state.PlayerHand[_selectedHandIndex].InstanceId == _resurrectionSourceId;

            return IsValidFieldSpell(_selectedFieldSpellTrapZoneIndex) && _state.PlayerSpellTrapZones[_selectedFieldSpellTrapZoneIndex].InstanceId == _resurrectionSourceId;
        }

        /// <summary>
        /// Only an empty own zone counts during the zone stage; if the choice no longer holds, the
        /// selection is cancelled instead of sent.
        /// </summary>
        private void SelectResurrectionZone(int zone)
        {
            if (!_resurrectionChoosingZone || _placementRequestPending || !IsEmptyPlayerMonsterZone(zone)) return;

            if (!ResurrectionSelectionValid())
            {
                CancelCardPlacementSelection();
                return;
            }

            if (_resurrectionFromField)
            {
                CEnvir.Enqueue(new CardDuelActivateSetSpell
                {
                    MatchId = MatchId,
                    InstanceId = _resurrectionSourceId,
                    ZoneIndex = _selectedFieldSpellTrapZoneIndex,
                    GraveyardMonsterInstanceId = _resurrectionMonsterId,
                    ResurrectionZoneIndex = zone,
                    ResurrectionPosition = _resurrectionPosition.Value,
                });
            }
            else
            {
                CEnvir.Enqueue(new CardDuelActivateSpell
                {
                    MatchId = MatchId,
                    HandIndex = _selectedHandIndex,
                    InstanceId = _resurrectionSourceId,
                    GraveyardMonsterInstanceId = _resurrectionMonsterId,
                    ResurrectionZoneIndex = zone,
                    ResurrectionPosition = _resurrectionPosition.Value,
                });
            }

            _placementRequestPending = true;
            _resurrectionPrompt.LocalizedText = "Aplicando Resurrection…";
            UpdateResurrectionTargets();
        }

        /// <summary>
        /// Locks every row except own monster zones, which are targets only when empty during the
        /// zone stage, and keeps End Turn disabled for the whole resurrection mode.
        /// </summary>
        private void UpdateResurrectionTargets()
        {
            if (!_selectingResurrection) return;

            foreach (var zone in _npcMonsterZones.Concat(_npcSpellTrapZones).Concat(_playerSpellTrapZones))
            {
                zone.ValidTarget = false;
                zone.InteractionSuppressed = true;
            }

            for (int i = 0; i < _playerMonsterZones.Count; i++)
            {
                bool valid = _resurrectionChoosingZone && !_placementRequestPending && IsEmptyPlayerMonsterZone(i);
                _playerMonsterZones[i].ValidTarget = valid;
                _playerMonsterZones[i].InteractionSuppressed = !valid;
            }

            _endTurnButton.Enabled = false;
        }

        private void ResetResurrectionSelection()
        {
            // A cancelled selection gives End Turn back the state's rule (UpdateResurrectionTargets took it away).
            if (_selectingResurrection && !_placementRequestPending && _state != null)
                _endTurnButton.Enabled = _state.PlayerTurn && !_state.IsFinished && !_state.HasPendingAttack && !_state.HasPendingDraw;
            _selectingResurrection = false;
            _resurrectionChoosingZone = false;
            _resurrectionSourceId = 0;
            _resurrectionMonsterId = 0;
            _resurrectionPosition = null;
            // The overlay and prompt are built on first use, so either may still be null here.
            if (_resurrectionOverlay != null)
                _resurrectionOverlay.Visible = false;
            if (_resurrectionPrompt != null)
                _resurrectionPrompt.Visible = false;
        }

        /// <summary>
        /// Disposing also stops animations and drops the log history before the base cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                ClearAttackMotion();
                _logHistory?.Clear();
            }
            base.Dispose(disposing);
        }
    }
}
