/*
 * Builds the auto-hunt settings window. It has a fixed upper section with the remaining-time
 * label, the start/stop button, the target map and location pickers and a book option, and below
 * it a tab control with five tabs of options. Almost every control takes its starting state from a
 * Config field when it is created and writes back to that field in its change handler, so Config
 * is the state the dialog edits and shares with the rest of the client. Starting and stopping go
 * through Config.AutoHuntEnabled, a SetAutoHunt packet and the game's AutoHuntManager, and
 * OnTimerChanged, given the remaining seconds, can switch hunting off when time runs out. Both Go
 * buttons lead to TryTeleportToSelectedMap, which checks the map and ring count and asks for
 * confirmation before queuing a TeleportRing packet.
 */
using Client.Controls;
using Client.Envir;
using Client.UserModels;
using Library;
using Library.Network.ClientPackets;
using Library.SystemModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Client.Scenes.Views
{
    /// <summary>
    /// The public control fields can be reached from outside the dialog. The private fields hold
    /// the tab layout and the three parts of the scrollable skills tab.
    /// </summary>
    public sealed class AutoHuntDialog : DXWindow
    {
        #region Properties

        /// <summary>
        /// The label switches between the start and stop texts. The click handler and
        /// OnTimerChanged keep it in step with Config.AutoHuntEnabled.
        /// </summary>
        public DXButton AutoHuntButton;
        public DXCheckBox AutoSkillCheckBox;
        public DXCheckBox AutoPickupCheckBox;
        /// <summary>
        /// Besides its own handler, this box is unchecked by the start/stop button every time
        /// hunting is stopped.
        /// </summary>
        public DXCheckBox AutoReplaceCheckBox;

        public DXCheckBox AutoUseBooksCheckBox;

        public DXCheckBox AutoReviveCheckBox;

        public DXCheckBox AutoHPPotionCheckBox;
        public DXCheckBox AutoMPPotionCheckBox;
        /// <summary>
        /// Both percent boxes accept 0 to 100 and write Config.AutoHPPercent and
        /// Config.AutoMPPercent. Each sits on the same row as its potion checkbox.
        /// </summary>
        public DXNumberBox AutoHPPercentBox;
        public DXNumberBox AutoMPPercentBox;

        public DXComboBox MinRarityComboBox;
        public DXLabel MinRarityLabel;
        /// <summary>
        /// Accepts 0 to 100 and writes Config.PickupRange.
        /// </summary>
        public DXNumberBox PickupRangeBox;
        public DXLabel PickupRangeLabel;
        /// <summary>
        /// Starts at zero time. After that only OnTimerChanged rewrites its text and colour.
        /// </summary>
        public DXLabel AutoTimeRemainingLabel;

        /// <summary>
        /// Each list item carries a map index as its Item. The first item carries -1, the "current
        /// map" choice, which GetSelectedMapIndex reports as -1 and which keeps the Go map button
        /// disabled.
        /// </summary>
        public DXComboBox TargetMapComboBox;
        public DXLabel TargetMapLabel;
        public DXButton GoMapButton;
        public DXButton PickLocationButton;
        public DXButton ClearLocationButton;
        public DXButton GoLocationButton;
        public DXLabel LocationLabel;
        /// <summary>
        /// Both boxes range from -1 to 9999. -1 means no location is set, and
        /// UpdateGoLocationButtonState treats any negative value that way.
        /// </summary>
        public DXNumberBox LocationXBox;
        public DXNumberBox LocationYBox;

        public DXCheckBox AutoSellInCityCheckBox;
        public DXCheckBox SellCommonCheckBox;
        public DXCheckBox SellSuperiorCheckBox;
        public DXCheckBox SellEliteCheckBox;
        public DXCheckBox AutoMoveToStorageCheckBox;
        public DXCheckBox AutoBuyPotionsCheckBox;
        /// <summary>
        /// Both counts range from 0 to 999 and write the Config auto-buy potion counts.
        /// </summary>
        public DXNumberBox AutoBuyHealthCountBox;
        public DXNumberBox AutoBuyManaCountBox;

        /// <summary>
        /// The tab control fills the client area below its first 200 pixels, which the map section
        /// above keeps.
        /// </summary>
        private DXTabControl TabControl;
        private DXTab AutoPickTab;
        private DXTab AutoAttackTab;
        private DXTab AutoPotionTab;
        private DXTab BuySellTab;
        private DXTab AutoSkillsTab;

        /// <summary>
        /// On the skills tab, SkillsClipPanel is the clipped viewport and SkillsContentPanel is the
        /// taller panel inside it that holds the checkboxes. SkillsScrollBar shifts the content
        /// panel up by its value.
        /// </summary>
        private DXVScrollBar SkillsScrollBar;
        private DXControl SkillsContentPanel;
        private DXControl SkillsClipPanel;

        #endregion

        /// <summary>
        /// Fixed window type and flags that the DXWindow base reads. CustomSize is false, and the
        /// size comes only from SetClientSize in the constructor.
        /// </summary>
        public override WindowType Type => WindowType.AutoHuntBox;
        public override bool CustomSize => false;
        public override bool AutomaticVisibility => true;

        private List<DXCheckBox> WarriorSkillBoxes = new List<DXCheckBox>();
        private List<DXCheckBox> WizardSkillBoxes = new List<DXCheckBox>();
        private List<DXCheckBox> TaoistSkillBoxes = new List<DXCheckBox>();
        private List<DXCheckBox> AssassinSkillBoxes = new List<DXCheckBox>();

        /// <summary>
        /// Builds the upper section with a running y cursor, then creates the tab control and the
        /// tabs. The tabs must come after TabControl exists, because each builder parents to it and
        /// the skills tab sizes itself from it.
        /// </summary>
        public AutoHuntDialog()
        {
            TitleLabel.Text = CEnvir.Language.AutoHuntSettingsTitle;
            HasFooter = true;

            // Of the 580-pixel client height, the top 200 belong to the map section and the rest
            // to the tab control.
            SetClientSize(new System.Drawing.Size(320, 580));

            // yOffset is the top of the next row in the map section. Each step below adds the
            // height of the row just placed, for example 18 for a label and 26 for a button row.
            int yOffset = 5;
            DXControl mapSection = new DXControl { Parent = this, Location = ClientArea.Location, Size = new System.Drawing.Size(ClientArea.Width, 200) };
            DXControl parent = mapSection;

            AutoTimeRemainingLabel = new DXLabel
            {
                Parent = parent,
                Location = new System.Drawing.Point(10, yOffset),
                Text = string.Format(CEnvir.Language.AutoHuntTimeFormat, 0, 0, 0),
                ForeColour = System.Drawing.Color.LightGray,
                IsControl = false
            };
            yOffset += 18;

            // The item name is looked up once here for the hint. The click handler looks it up
            // again when it has to tell the player about missing time.
            var autoTimeItemName = GetAutoTimeItemName();
            AutoHuntButton = new DXButton
            {
                Parent = parent,
                Location = new System.Drawing.Point(10, yOffset),
                Size = new System.Drawing.Size(120, DXControl.DefaultHeight),
                Label = { Text = Config.AutoHuntEnabled ? CEnvir.Language.AutoHuntStop : CEnvir.Language.AutoHuntStart },
                Hint = string.Format(CEnvir.Language.AutoHuntRequiresTimeHintFormat, autoTimeItemName)
            };
            // Toggles hunting. When stopping, it clears the Config flag, queues SetAutoHunt with
            // false, unchecks auto-replace, stops the manager and relabels the button. When
            // starting, it does the mirror steps, but only when the user still has auto time.
            AutoHuntButton.MouseClick += (o, e) =>
            {
                // Clicks before a game scene and a user exist do nothing, and the button label
                // stays as it is.
                if (GameScene.Game?.User == null) return;
                if (Config.AutoHuntEnabled)
                {
                    Config.AutoHuntEnabled = false;
                    CEnvir.Enqueue(new SetAutoHunt { Enabled = false });
                    AutoReplaceCheckBox.Checked = false;
                    GameScene.Game.AutoHuntManager?.StopAutoHunt();
                    AutoHuntButton.Label.Text = CEnvir.Language.AutoHuntStart;
                }
                else
                {
                    // With AutoTime at zero or below, nothing is enabled and only a system chat
                    // line names the item that grants time.
                    if (GameScene.Game.User.AutoTime <= 0)
                    {
                        GameScene.Game.ReceiveChat(string.Format(CEnvir.Language.AutoHuntNeedTimeMessageFormat, GetAutoTimeItemName()), MessageType.System);
                    }
                    else
                    {
                        Config.AutoHuntEnabled = true;
                        CEnvir.Enqueue(new SetAutoHunt { Enabled = true });
                        // The manager is null-conditional, so with no AutoHuntManager only Config,
                        // the packet and the label change.
                        GameScene.Game.AutoHuntManager?.InitAutoHunt();
                        AutoHuntButton.Label.Text = CEnvir.Language.AutoHuntStop;
                    }
                }
            };
            yOffset += 26;

            new DXLabel
            {
                Parent = parent,
                Location = new System.Drawing.Point(5, yOffset),
                Text = CEnvir.Language.AutoHuntMapAndLocation,
                ForeColour = System.Drawing.Color.Gold,
                IsControl = false
            };
            yOffset += 18;

            // Labels sit 2 pixels below the row top so their text lines up with the combo box
            // beside them. The same offset is used for every label-and-box row.
            TargetMapLabel = new DXLabel { Parent = parent, Location = new System.Drawing.Point(10, yOffset + 2), Text = CEnvir.Language.AutoHuntTargetMap, IsControl = false };
            TargetMapComboBox = new DXComboBox
            {
                Parent = parent,
                Location = new System.Drawing.Point(85, yOffset),
                Size = new System.Drawing.Size(140, 16)
            };
            GoMapButton = new DXButton
            {
                Parent = parent,
                Location = new System.Drawing.Point(230, yOffset),
                Size = new System.Drawing.Size(40, DXControl.DefaultHeight),
                Label = { Text = CEnvir.Language.AutoHuntGoButton },
                Hint = CEnvir.Language.AutoHuntGoMapHint
            };
            // The Go map button does not read the combo box. It acts on Config.AutoHuntMapIndex,
            // which the SelectedItemChanged handler below keeps equal to the selection.
            GoMapButton.MouseClick += (o, e) => TryTeleportToSelectedMap();

            // Add "Current Map" option first
            new DXListBoxItem
            {
                // The sentinel Item -1 stands for "current map". Selecting it stores -1 in Config,
                // and TryTeleportToSelectedMap then refuses to teleport.
                Parent = TargetMapComboBox.ListBox,
                Label = { Text = CEnvir.Language.AutoHuntCurrentMap },
                Item = -1
            };

            // If the map list is not loaded, the combo box holds only the current-map entry.
            if (Globals.MapInfoList?.Binding != null)
            {
                // Maps are listed in order of their Description, each labelled as description plus
                // index. For example, Description "Town" with Index 3 shows as "Town (3)".
                var sortedMaps = Globals.MapInfoList.Binding.OrderBy(m => m.Description);
                foreach (var map in sortedMaps)
                {
                    new DXListBoxItem
                    {
                        Parent = TargetMapComboBox.ListBox,
                        Label = { Text = $"{map.Description} ({map.Index})" },
                        Item = map.Index
                    };
                }
            }

            // Set selected item based on config
            if (Config.AutoHuntMapIndex == -1)
                TargetMapComboBox.SelectedItem = TargetMapComboBox.ListBox.Controls.OfType<DXListBoxItem>().FirstOrDefault(item => (int)item.Item == -1);
            else
            {
                // Looks for the item whose index equals the stored map index. If no item matches,
                // for example because that map is not in the list, nothing is selected and
                // GetSelectedMapIndex returns -1.
                foreach (var item in TargetMapComboBox.ListBox.Controls.OfType<DXListBoxItem>())
                {
                    // Item is compared as an int. A boxed long is narrowed, for example 3L becomes
                    // 3, and any other type counts as -1 and never matches a stored index of 0 or
                    // more.
                    int itemIndex = item.Item is int i ? i : item.Item is long l ? (int)l : -1;
                    if (itemIndex == Config.AutoHuntMapIndex)
                    {
                        TargetMapComboBox.SelectedItem = item;
                        break;
                    }
                }
            }

            // The handler is attached only after the starting selection is set, so setting up the
            // dialog cannot write back to Config through it. After that, every change stores the
            // index and enables Go only for a real map.
            TargetMapComboBox.SelectedItemChanged += (o, e) =>
            {
                int sel = GetSelectedMapIndex();
                Config.AutoHuntMapIndex = sel;
                if (GoMapButton != null) GoMapButton.Enabled = sel >= 0;
            };
            // Sets the starting enabled state, because the handler above has not run for the
            // starting selection.
            GoMapButton.Enabled = GetSelectedMapIndex() >= 0;

            yOffset += 24;
            LocationLabel = new DXLabel { Parent = parent, Location = new System.Drawing.Point(10, yOffset + 2), Text = CEnvir.Language.AutoHuntLocationLabel, IsControl = false };
            // The X and Y boxes start from the stored coordinates. Each edit writes its coordinate
            // to Config and rechecks whether both are set.
            LocationXBox = new DXNumberBox
            {
                Parent = parent,
                Location = new System.Drawing.Point(75, yOffset),
                Size = new System.Drawing.Size(55, 20),
                ValueTextBox = { Size = new System.Drawing.Size(35, 18) },
                MaxValue = 9999,
                MinValue = -1,
                Value = Config.AutoHuntLocationX
            };
            // The box value is cast to int before storing. The box limits keep it between -1 and
            // 9999.
            LocationXBox.ValueTextBox.ValueChanged += (o, e) =>
            {
                Config.AutoHuntLocationX = (int)LocationXBox.Value;
                UpdateGoLocationButtonState();
            };
            
            LocationYBox = new DXNumberBox
            {
                Parent = parent,
                Location = new System.Drawing.Point(138, yOffset),
                Size = new System.Drawing.Size(55, 20),
                ValueTextBox = { Size = new System.Drawing.Size(35, 18) },
                MaxValue = 9999,
                MinValue = -1,
                Value = Config.AutoHuntLocationY
            };
            LocationYBox.ValueTextBox.ValueChanged += (o, e) =>
            {
                Config.AutoHuntLocationY = (int)LocationYBox.Value;
                UpdateGoLocationButtonState();
            };
            
            yOffset += 26;
            // Starts location picking on the minimap and prints a hint. The button's hint text is
            // the same as its label.
            PickLocationButton = new DXButton
            {
                Parent = parent,
                Location = new System.Drawing.Point(10, yOffset),
                Size = new System.Drawing.Size(75, DXControl.DefaultHeight),
                Label = { Text = CEnvir.Language.AutoHuntPickLocationButton },
                Hint = CEnvir.Language.AutoHuntPickLocationButton
            };
            PickLocationButton.MouseClick += (o, e) =>
            {
                // Without a minimap box the click does nothing, and no hint is printed.
                if (GameScene.Game.MiniMapBox != null)
                {
                    GameScene.Game.MiniMapBox.EnableLocationPicker();
                    GameScene.Game.ReceiveChat(CEnvir.Language.AutoHuntPickLocationHint, MessageType.Hint);
                }
            };
            
            ClearLocationButton = new DXButton
            {
                Parent = parent,
                Location = new System.Drawing.Point(92, yOffset),
                Size = new System.Drawing.Size(75, DXControl.DefaultHeight),
                Label = { Text = CEnvir.Language.AutoHuntClearLocationButton },
                Hint = CEnvir.Language.AutoHuntClearLocationButton
            };
            // Writes -1 to both Config coordinates and both boxes so they agree. The Go location
            // button is then disabled and a hint confirms the clear.
            ClearLocationButton.MouseClick += (o, e) =>
            {
                Config.AutoHuntLocationX = -1;
                Config.AutoHuntLocationY = -1;
                LocationXBox.Value = -1;
                LocationYBox.Value = -1;
                UpdateGoLocationButtonState();
                GameScene.Game.ReceiveChat(CEnvir.Language.AutoHuntLocationCleared, MessageType.Hint);
            };

            GoLocationButton = new DXButton
            {
                Parent = parent,
                Location = new System.Drawing.Point(174, yOffset),
                Size = new System.Drawing.Size(50, DXControl.DefaultHeight),
                Label = { Text = CEnvir.Language.AutoHuntGoButton },
                Hint = CEnvir.Language.AutoHuntGoLocationHint
            };
            // Both Go buttons call the same method. The saved location is read from Config inside
            // it at confirmation time and is not passed from here.
            GoLocationButton.MouseClick += (o, e) => TryTeleportToSelectedMap();
            // Sets the starting enabled state from the Config coordinates loaded into the boxes.
            UpdateGoLocationButtonState();

            yOffset += 28;
            // This option sits in the fixed upper section, not in a tab, so it stays visible
            // whichever tab is selected.
            AutoUseBooksCheckBox = new DXCheckBox
            {
                Parent = parent,
                Location = new System.Drawing.Point(10, yOffset),
                Label = { Text = CEnvir.Language.AutoHuntAutoUseBooks },
                Checked = Config.AutoUseBooksEnabled
            };
            AutoUseBooksCheckBox.CheckedChanged += (o, e) => { Config.AutoUseBooksEnabled = AutoUseBooksCheckBox.Checked; };

            // Placed 200 pixels down the client area and given the remaining height, directly
            // under the map section.
            TabControl = new DXTabControl
            {
                Parent = this,
                Location = new System.Drawing.Point(ClientArea.Left, ClientArea.Top + 200),
                Size = new System.Drawing.Size(ClientArea.Width, ClientArea.Height - 200),
                Border = true
            };

            // The tabs are added in this order, which is the order of their tab buttons.
            BuildAutoPickTab();
            BuildAutoAttackTab();
            BuildAutoPotionTab();
            BuildBuySellTab();
            BuildAutoSkillsTab();
        }

        /// <summary>Brings up the Auto Potion tab, as the guide book's auto-potion button opens this window on it.</summary>
        public void SelectAutoPotionTab() => TabControl.SelectedTab = AutoPotionTab;

        /// <summary>
        /// Builds the pickup tab: the pickup and auto-replace switches, the lowest rarity to pick
        /// up, and the pickup range, each tied to its Config field.
        /// </summary>
        private void BuildAutoPickTab()
        {
            AutoPickTab = new DXTab { Parent = TabControl, TabButton = { Label = { Text = CEnvir.Language.AutoHuntTabAutoPick } }, Border = true };
            int yOffset = 10;
            AutoPickupCheckBox = new DXCheckBox
            {
                Parent = AutoPickTab,
                Location = new System.Drawing.Point(10, yOffset),
                Label = { Text = CEnvir.Language.AutoHuntAutoPickupEnabled },
                Checked = Config.AutoPickupEnabled
            };
            AutoPickupCheckBox.CheckedChanged += (o, e) => { Config.AutoPickupEnabled = AutoPickupCheckBox.Checked; };
            yOffset += 24;
            AutoReplaceCheckBox = new DXCheckBox
            {
                Parent = AutoPickTab,
                Location = new System.Drawing.Point(10, yOffset),
                Label = { Text = CEnvir.Language.AutoHuntAutoReplaceItems },
                Checked = Config.AutoReplaceEnabled
            };
            AutoReplaceCheckBox.CheckedChanged += (o, e) => { Config.AutoReplaceEnabled = AutoReplaceCheckBox.Checked; };
            yOffset += 24;
            MinRarityLabel = new DXLabel { Parent = AutoPickTab, Location = new System.Drawing.Point(10, yOffset + 2), Text = CEnvir.Language.AutoHuntMinRarity, IsControl = false };
            MinRarityComboBox = new DXComboBox
            {
                Parent = AutoPickTab,
                Location = new System.Drawing.Point(85, yOffset),
                Size = new System.Drawing.Size(120, 20)
            };
            // Parallel arrays. Index i pairs a Rarity value with its display name, so both must
            // keep the same order and length.
            var rarities = new[] { Rarity.Common, Rarity.Superior, Rarity.Elite };
            var raritiesNames = new[] { CEnvir.Language.CommonRarityCommon, CEnvir.Language.CommonRaritySuperior, CEnvir.Language.CommonRarityElite };
            for (int i = 0; i < rarities.Length; i++)
            {
                new DXListBoxItem { Parent = MinRarityComboBox.ListBox, Label = { Text = raritiesNames[i] }, Item = rarities[i] };
            }

            // Selects the item matching the saved rarity before the change handler is attached, so
            // the starting selection does not write back. Afterwards SelectedItem is cast straight
            // to Rarity.
            MinRarityComboBox.ListBox.SelectItem(Config.MinPickupRarity);
            MinRarityComboBox.SelectedItemChanged += (o, e) => { Config.MinPickupRarity = (Rarity)MinRarityComboBox.SelectedItem; };
            yOffset += 26;
            PickupRangeLabel = new DXLabel { Parent = AutoPickTab, Location = new System.Drawing.Point(10, yOffset + 2), Text = CEnvir.Language.AutoHuntPickupRange, IsControl = false };
            PickupRangeBox = new DXNumberBox
            {
                Parent = AutoPickTab,
                Location = new System.Drawing.Point(100, yOffset),
                Size = new System.Drawing.Size(80, 20),
                ValueTextBox = { Size = new System.Drawing.Size(50, 18) },
                MaxValue = 100,
                MinValue = 0,
                Value = Config.PickupRange
            };
            // Each edit stores the range as an int. The box keeps it between 0 and 100.
            PickupRangeBox.ValueTextBox.ValueChanged += (o, e) => { Config.PickupRange = (int)PickupRangeBox.Value; };
        }

        /// <summary>
        /// Holds one option. The checkbox lives only in a local variable, and its handler captures
        /// that variable.
        /// </summary>
        private void BuildAutoAttackTab()
        {
            AutoAttackTab = new DXTab { Parent = TabControl, TabButton = { Label = { Text = CEnvir.Language.AutoHuntTabAutoAttack } }, Border = true };
            int yOffset = 10;

            var skipPassive = new DXCheckBox
            {
                Parent = AutoAttackTab,
                Location = new System.Drawing.Point(10, yOffset),
                Label = { Text = CEnvir.Language.AutoHuntSkipPassiveMonsters },
                Checked = Config.AutoHuntSkipPassiveMonsters,
                Hint = CEnvir.Language.AutoHuntSkipPassiveHint
            };
            skipPassive.CheckedChanged += (o, e) => { Config.AutoHuntSkipPassiveMonsters = skipPassive.Checked; };
        }

        /// <summary>
        /// Builds the potion tab: auto-revive on its own row, then the HP and MP potion switches,
        /// each with its percent box on the same row at x 130.
        /// </summary>
        private void BuildAutoPotionTab()
        {
            AutoPotionTab = new DXTab { Parent = TabControl, TabButton = { Label = { Text = CEnvir.Language.AutoHuntTabAutoPotion } }, Border = true };
            int yOffset = 10;
            AutoReviveCheckBox = new DXCheckBox
            {
                Parent = AutoPotionTab,
                Location = new System.Drawing.Point(10, yOffset),
                Label = { Text = CEnvir.Language.AutoHuntAutoReviveOnDeath },
                Checked = Config.AutoReviveEnabled
            };
            AutoReviveCheckBox.CheckedChanged += (o, e) => { Config.AutoReviveEnabled = AutoReviveCheckBox.Checked; };
            yOffset += 24;
            AutoHPPotionCheckBox = new DXCheckBox
            {
                Parent = AutoPotionTab,
                Location = new System.Drawing.Point(10, yOffset),
                Label = { Text = CEnvir.Language.AutoHuntAutoHPPotion },
                Checked = Config.AutoHPPotionEnabled
            };
            AutoHPPotionCheckBox.CheckedChanged += (o, e) => { Config.AutoHPPotionEnabled = AutoHPPotionCheckBox.Checked; };

            AutoHPPercentBox = new DXNumberBox
            {
                Parent = AutoPotionTab,
                Location = new System.Drawing.Point(130, yOffset),
                Size = new System.Drawing.Size(50, 20),
                ValueTextBox = { Size = new System.Drawing.Size(30, 18) },
                MaxValue = 100,
                MinValue = 0,
                Value = Config.AutoHPPercent
            };
            AutoHPPercentBox.ValueTextBox.ValueChanged += (o, e) => { Config.AutoHPPercent = (int)AutoHPPercentBox.Value; };
            yOffset += 24;
            AutoMPPotionCheckBox = new DXCheckBox
            {
                Parent = AutoPotionTab,
                Location = new System.Drawing.Point(10, yOffset),
                Label = { Text = CEnvir.Language.AutoHuntAutoMPPotion },
                Checked = Config.AutoMPPotionEnabled
            };
            AutoMPPotionCheckBox.CheckedChanged += (o, e) => { Config.AutoMPPotionEnabled = AutoMPPotionCheckBox.Checked; };

            AutoMPPercentBox = new DXNumberBox
            {
                Parent = AutoPotionTab,
                Location = new System.Drawing.Point(130, yOffset),
                Size = new System.Drawing.Size(50, 20),
                ValueTextBox = { Size = new System.Drawing.Size(30, 18) },
                MaxValue = 100,
                MinValue = 0,
                Value = Config.AutoMPPercent
            };
            AutoMPPercentBox.ValueTextBox.ValueChanged += (o, e) => { Config.AutoMPPercent = (int)AutoMPPercentBox.Value; };
        }

        /// <summary>
        /// Builds the buy/sell tab: selling in town with three rarity filters, moving items to
        /// storage, and buying potions with health and mana counts.
        /// </summary>
        private void BuildBuySellTab()
        {
            BuySellTab = new DXTab { Parent = TabControl, TabButton = { Label = { Text = CEnvir.Language.AutoHuntTabBuySell } }, Border = true };
            int yOffset = 10;

            AutoSellInCityCheckBox = new DXCheckBox
            {
                Parent = BuySellTab,
                Location = new System.Drawing.Point(10, yOffset),
                Label = { Text = CEnvir.Language.AutoHuntAutoSellInCity },
                Checked = Config.AutoSellInCityEnabled
            };
            // Turning selling off also asks the manager to clear its sell/buy state. Turning it on
            // changes only Config. The storage and potion-buying switches below follow the same
            // rule.
            AutoSellInCityCheckBox.CheckedChanged += (o, e) =>
            {
                Config.AutoSellInCityEnabled = AutoSellInCityCheckBox.Checked;
                if (!Config.AutoSellInCityEnabled)
                    GameScene.Game.AutoHuntManager?.ClearAutoSellBuyState();
            };
            yOffset += 24;
            // The filter label and rarity boxes are indented to x 25 to show they belong to the
            // sell option above.
            new DXLabel { Parent = BuySellTab, Location = new System.Drawing.Point(25, yOffset + 2), Text = CEnvir.Language.AutoHuntSellFilterLabel, IsControl = false };
            yOffset += 20;
            SellCommonCheckBox = new DXCheckBox
            {
                Parent = BuySellTab,
                Location = new System.Drawing.Point(25, yOffset),
                Label = { Text = CEnvir.Language.CommonRarityCommon },
                Checked = Config.AutoSellRarityCommon
            };
            SellCommonCheckBox.CheckedChanged += (o, e) => { Config.AutoSellRarityCommon = SellCommonCheckBox.Checked; };
            yOffset += 22;
            SellSuperiorCheckBox = new DXCheckBox
            {
                Parent = BuySellTab,
                Location = new System.Drawing.Point(25, yOffset),
                Label = { Text = CEnvir.Language.CommonRaritySuperior },
                Checked = Config.AutoSellRaritySuperior
            };
            SellSuperiorCheckBox.CheckedChanged += (o, e) => { Config.AutoSellRaritySuperior = SellSuperiorCheckBox.Checked; };
            yOffset += 22;
            SellEliteCheckBox = new DXCheckBox
            {
                Parent = BuySellTab,
                Location = new System.Drawing.Point(25, yOffset),
                Label = { Text = CEnvir.Language.CommonRarityElite },
                Checked = Config.AutoSellRarityElite
            };
            SellEliteCheckBox.CheckedChanged += (o, e) => { Config.AutoSellRarityElite = SellEliteCheckBox.Checked; };
            yOffset += 26;

            AutoMoveToStorageCheckBox = new DXCheckBox
            {
                Parent = BuySellTab,
                Location = new System.Drawing.Point(10, yOffset),
                Label = { Text = CEnvir.Language.AutoHuntMoveToStorageInCity },
                Checked = Config.AutoMoveToStorageInCityEnabled
            };
            AutoMoveToStorageCheckBox.CheckedChanged += (o, e) =>
            {
                Config.AutoMoveToStorageInCityEnabled = AutoMoveToStorageCheckBox.Checked;
                if (!Config.AutoMoveToStorageInCityEnabled)
                    GameScene.Game.AutoHuntManager?.ClearAutoSellBuyState();
            };
            yOffset += 26;

            // Turning this off clears the manager's sell/buy state, like the two switches above.
            AutoBuyPotionsCheckBox = new DXCheckBox
            {
                Parent = BuySellTab,
                Location = new System.Drawing.Point(10, yOffset),
                Label = { Text = CEnvir.Language.AutoHuntAutoBuyPotionsInCity },
                Checked = Config.AutoBuyPotionsInCityEnabled
            };
            AutoBuyPotionsCheckBox.CheckedChanged += (o, e) =>
            {
                Config.AutoBuyPotionsInCityEnabled = AutoBuyPotionsCheckBox.Checked;
                if (!Config.AutoBuyPotionsInCityEnabled)
                    GameScene.Game.AutoHuntManager?.ClearAutoSellBuyState();
            };
            yOffset += 24;

            new DXLabel { Parent = BuySellTab, Location = new System.Drawing.Point(25, yOffset + 2), Text = CEnvir.Language.AutoHuntBuyHealthCount, IsControl = false };
            // The counts are stored as ints from 0 to 999.
            AutoBuyHealthCountBox = new DXNumberBox
            {
                Parent = BuySellTab,
                Location = new System.Drawing.Point(120, yOffset),
                Size = new System.Drawing.Size(70, 20),
                ValueTextBox = { Size = new System.Drawing.Size(45, 18) },
                MaxValue = 999,
                MinValue = 0,
                Value = Config.AutoBuyHealthPotionCount
            };
            AutoBuyHealthCountBox.ValueTextBox.ValueChanged += (o, e) => { Config.AutoBuyHealthPotionCount = (int)AutoBuyHealthCountBox.Value; };
            yOffset += 24;

            new DXLabel { Parent = BuySellTab, Location = new System.Drawing.Point(25, yOffset + 2), Text = CEnvir.Language.AutoHuntBuyManaCount, IsControl = false };
            AutoBuyManaCountBox = new DXNumberBox
            {
                Parent = BuySellTab,
                Location = new System.Drawing.Point(120, yOffset),
                Size = new System.Drawing.Size(70, 20),
                ValueTextBox = { Size = new System.Drawing.Size(45, 18) },
                MaxValue = 999,
                MinValue = 0,
                Value = Config.AutoBuyManaPotionCount
            };
            AutoBuyManaCountBox.ValueTextBox.ValueChanged += (o, e) => { Config.AutoBuyManaPotionCount = (int)AutoBuyManaCountBox.Value; };
        }

        /// <summary>
        /// Builds a scrollable skills list. The checkboxes go on a content panel inside a clipping
        /// panel, and a scroll bar moves the content panel. The content height is measured after
        /// every checkbox is placed.
        /// </summary>
        private void BuildAutoSkillsTab()
        {
            AutoSkillsTab = new DXTab { Parent = TabControl, TabButton = { Label = { Text = CEnvir.Language.AutoHuntTabAutoSkills } }, Border = true };

            // Sizes are read from TabControl with a floor of 100 pixels each.
            int tabWidth = Math.Max(100, TabControl.Size.Width);
            int tabHeight = Math.Max(100, TabControl.Size.Height);

            // The clipping panel is 14 pixels narrower than the tab, which leaves room for the
            // 14-pixel scroll bar on the right.
            SkillsClipPanel = new DXControl
            {
                Parent = AutoSkillsTab,
                Location = new System.Drawing.Point(0, 0),
                Size = new System.Drawing.Size(tabWidth - 14, tabHeight),
                Clip = true
            };

            // The height of 800 holds only until the real height is set from the final cursor at
            // the end of this method.
            SkillsContentPanel = new DXControl
            {
                Parent = SkillsClipPanel,
                Location = new System.Drawing.Point(0, 0),
                Size = new System.Drawing.Size(tabWidth - 14, 800)
            };

            // The visible size equals the tab height. The scroll bar hides itself when the content
            // does not need scrolling.
            SkillsScrollBar = new DXVScrollBar
            {
                Parent = AutoSkillsTab,
                Size = new System.Drawing.Size(14, tabHeight),
                Location = new System.Drawing.Point(tabWidth - 14, 0),
                VisibleSize = tabHeight,
                MinValue = 0,
                HideWhenNoScroll = true
            };

            // The wheel is hooked on both panels here. The checkboxes are hooked after they are
            // created.
            SkillsClipPanel.MouseWheel += SkillsScrollBar.DoMouseWheel;
            SkillsContentPanel.MouseWheel += SkillsScrollBar.DoMouseWheel;

            // yOffset and col are cursors shared by every section. EndSkillRow sets col back to 0
            // between sections.
            int yOffset = 5;
            int col = 0;

            AutoSkillCheckBox = new DXCheckBox
            {
                Parent = SkillsContentPanel,
                Location = new System.Drawing.Point(10, yOffset),
                Label = { Text = CEnvir.Language.AutoHuntAutoSkillEnabled },
                Checked = Config.AutoSkillEnabled
            };
            AutoSkillCheckBox.CheckedChanged += (o, e) => { Config.AutoSkillEnabled = AutoSkillCheckBox.Checked; };
            yOffset += 26;

            // Warrior Skills
            AddSkillSectionToPanel(CEnvir.Language.AutoHuntWarriorSkills, ref yOffset, System.Drawing.Color.LightBlue);
            // Each call places one checkbox in a two-column grid 105 pixels wide, with a getter
            // and setter for one Config field. The six warrior skills fill three full rows.
            AddSkillCheckBoxToPanel(CEnvir.Language.AutoHuntSkillDefiance, ref yOffset, ref col, 105, 2, () => Config.AutoDefiance, v => Config.AutoDefiance = v);
            AddSkillCheckBoxToPanel(CEnvir.Language.AutoHuntSkillEndurance, ref yOffset, ref col, 105, 2, () => Config.AutoEndurance, v => Config.AutoEndurance = v);
            AddSkillCheckBoxToPanel(CEnvir.Language.AutoHuntSkillBladeStorm, ref yOffset, ref col, 105, 2, () => Config.AutoBladeStorm, v => Config.AutoBladeStorm = v);
            AddSkillCheckBoxToPanel(CEnvir.Language.AutoHuntSkillFlamingSword, ref yOffset, ref col, 105, 2, () => Config.AutoFlamingSword, v => Config.AutoFlamingSword = v);
            AddSkillCheckBoxToPanel(CEnvir.Language.AutoHuntSkillDragonRise, ref yOffset, ref col, 105, 2, () => Config.AutoDragonRise, v => Config.AutoDragonRise = v);
            AddSkillCheckBoxToPanel(CEnvir.Language.AutoHuntSkillSeismicSlam, ref yOffset, ref col, 105, 2, () => Config.AutoSeismicSlam, v => Config.AutoSeismicSlam = v);
            // After six skills col is already 0, so no extra row is added. A section with an odd
            // count, such as the three wizard skills, ends on col 1 and moves down one more row.
            EndSkillRow(ref yOffset, ref col, 2);
            // Adds an 8-pixel gap between class sections.
            yOffset += 8;

            // Wizard Skills
            AddSkillSectionToPanel(CEnvir.Language.AutoHuntWizardSkills, ref yOffset, System.Drawing.Color.LightBlue);
            AddSkillCheckBoxToPanel(CEnvir.Language.AutoHuntSkillMagicShield, ref yOffset, ref col, 105, 2, () => Config.AutoMagicShield, v => Config.AutoMagicShield = v);
            AddSkillCheckBoxToPanel(CEnvir.Language.AutoHuntSkillRenounce, ref yOffset, ref col, 105, 2, () => Config.AutoRenounce, v => Config.AutoRenounce = v);
            AddSkillCheckBoxToPanel(CEnvir.Language.AutoHuntSkillElementalSuperiority, ref yOffset, ref col, 105, 2, () => Config.AutoElementalSuperiority, v => Config.AutoElementalSuperiority = v);
            EndSkillRow(ref yOffset, ref col, 2);
            yOffset += 8;

            // Taoist Skills
            AddSkillSectionToPanel(CEnvir.Language.AutoHuntTaoistSkills, ref yOffset, System.Drawing.Color.LightBlue);
            AddSkillCheckBoxToPanel(CEnvir.Language.AutoHuntSkillPoison, ref yOffset, ref col, 105, 2, () => Config.AutoPoison, v => Config.AutoPoison = v);
            AddSkillCheckBoxToPanel(CEnvir.Language.AutoHuntSkillMagicResistance, ref yOffset, ref col, 105, 2, () => Config.AutoMagicResistance, v => Config.AutoMagicResistance = v);
            AddSkillCheckBoxToPanel(CEnvir.Language.AutoHuntSkillResilience, ref yOffset, ref col, 105, 2, () => Config.AutoResilience, v => Config.AutoResilience = v);
            EndSkillRow(ref yOffset, ref col, 2);
            yOffset += 8;

            // Assassin Skills
            AddSkillSectionToPanel(CEnvir.Language.AutoHuntAssassinSkills, ref yOffset, System.Drawing.Color.LightBlue);
            AddSkillCheckBoxToPanel(CEnvir.Language.AutoHuntSkillEvasion, ref yOffset, ref col, 105, 2, () => Config.AutoEvasion, v => Config.AutoEvasion = v);
            AddSkillCheckBoxToPanel(CEnvir.Language.AutoHuntSkillRagingWind, ref yOffset, ref col, 105, 2, () => Config.AutoRagingWind, v => Config.AutoRagingWind = v);
            EndSkillRow(ref yOffset, ref col, 2);

            // Traced, the final cursor is 295: 31 after the master switch, then header, rows and
            // gaps per class. The content height and scroll range are therefore 315.
            SkillsContentPanel.Size = new System.Drawing.Size(tabWidth - 14, yOffset + 20);
            SkillsScrollBar.MaxValue = yOffset + 20;
            // Moves the content panel up by the scroll value. For example, a value of 40 places it
            // at y -40, and the clipping panel hides what lies above.
            SkillsScrollBar.ValueChanged += (o, e) => SkillsContentPanel.Location = new System.Drawing.Point(0, -SkillsScrollBar.Value);

            // Runs after every checkbox exists, so the wheel scrolls the list wherever the pointer
            // is over it.
            AttachMouseWheelToChildren(SkillsContentPanel);
        }

        /// <summary>
        /// Adds a coloured section header at x 5 and moves the cursor down 20 pixels.
        /// </summary>
        private void AddSkillSectionToPanel(string sectionName, ref int yOffset, System.Drawing.Color color)
        {
            new DXLabel { Parent = SkillsContentPanel, Location = new System.Drawing.Point(5, yOffset), Text = sectionName, ForeColour = color, IsControl = false };
            yOffset += 20;
        }

        /// <summary>
        /// Places a checkbox at x = 15 + col × colWidth. With width 105, column 0 sits at 15 and
        /// column 1 at 120. When col reaches cols, it wraps to 0 and the row drops 20 pixels.
        /// </summary>
        private void AddSkillCheckBoxToPanel(string skillName, ref int yOffset, ref int col, int colWidth, int cols, System.Func<bool> getConfig, System.Action<bool> setConfig)
        {
            int x = 15 + (col * colWidth);
            var cb = new DXCheckBox
            {
                Parent = SkillsContentPanel,
                Location = new System.Drawing.Point(x, yOffset),
                Label = { Text = skillName },
                Checked = getConfig()
            };
            // The handler captures this checkbox and its setter, so each box writes only its own
            // Config field.
            cb.CheckedChanged += (o, e) => setConfig(cb.Checked);
            col++;
            if (col >= cols)
            {
                col = 0;
                yOffset += 20;
            }
        }

        /// <summary>
        /// Finishes a half-filled row by moving down 20 pixels and setting col to 0. A full row has
        /// already been advanced, so it is left alone.
        /// </summary>
        private void EndSkillRow(ref int yOffset, ref int col, int cols)
        {
            if (col != 0)
            {
                col = 0;
                yOffset += 20;
            }
        }

        /// <summary>
        /// Walks the control tree depth first and hooks the scroll bar's wheel handler on every
        /// control. It skips null and the scroll bar itself.
        /// </summary>
        private void AttachMouseWheelToChildren(DXControl control)
        {
            if (control == null || control == SkillsScrollBar) return;
            control.MouseWheel += SkillsScrollBar.DoMouseWheel;
            foreach (var child in control.Controls)
                AttachMouseWheelToChildren(child);
        }

        /// <summary>
        /// Called with the remaining auto time in seconds. It updates the time label and the
        /// button, and turns hunting off when the time reaches zero. It returns early once the
        /// label is missing or disposed.
        /// </summary>
        public void OnTimerChanged(long autoTimeSeconds)
        {
            if (AutoTimeRemainingLabel == null || AutoTimeRemainingLabel.IsDisposed) return;

            // Negative input is clamped to 0. Hours come from TotalHours, so they are not wrapped
            // at a day. For example, 90,061 seconds show as 25, 1 and 1.
            int totalSeconds = (int)Math.Max(0, autoTimeSeconds);
            var ts = TimeSpan.FromSeconds(totalSeconds);
            int hours = (int)ts.TotalHours;
            int minutes = ts.Minutes;
            int seconds = ts.Seconds;
            AutoTimeRemainingLabel.Text = string.Format(CEnvir.Language.AutoHuntTimeFormat, hours, minutes, seconds);
            // The label is green while time remains and gray at zero.
            AutoTimeRemainingLabel.ForeColour = totalSeconds > 0 ? System.Drawing.Color.LightGreen : System.Drawing.Color.Gray;

            if (AutoHuntButton != null && !AutoHuntButton.IsDisposed)
            {
                // The button is disabled while no time is left, so hunting cannot be started. The
                // label is then corrected to match Config.
                AutoHuntButton.Enabled = totalSeconds > 0;
                AutoHuntButton.Label.Text = Config.AutoHuntEnabled ? CEnvir.Language.AutoHuntStop : CEnvir.Language.AutoHuntStart;
                // When time runs out during a hunt, this clears the flag, stops the manager and
                // shows the start text again.
                if (totalSeconds <= 0 && Config.AutoHuntEnabled)
                {
                    Config.AutoHuntEnabled = false;
                    GameScene.Game.AutoHuntManager?.StopAutoHunt();
                    AutoHuntButton.Label.Text = CEnvir.Language.AutoHuntStart;
                }
            }
        }

        /// <summary>
        /// Returns the map index of the selection. It accepts a raw int or long, or a list item
        /// carrying one. Null, an item without an Item, or any other type gives -1, the same value
        /// as "current map".
        /// </summary>
        private int GetSelectedMapIndex()
        {
            var selected = TargetMapComboBox?.SelectedItem;
            if (selected == null) return -1;
            if (selected is int idx) return idx;
            if (selected is long l) return (int)l;
            if (selected is DXListBoxItem item && item.Item != null)
            {
                if (item.Item is int i) return i;
                if (item.Item is long li) return (int)li;
            }
            return -1;
        }

        /// <summary>
        /// Enables Go location only when both stored coordinates are 0 or more. A single -1
        /// disables it.
        /// </summary>
        private void UpdateGoLocationButtonState()
        {
            if (GoLocationButton != null)
                GoLocationButton.Enabled = Config.AutoHuntLocationX >= 0 && Config.AutoHuntLocationY >= 0;
        }

        /// <summary>
        /// Returns the name of the first item whose Shape equals Config.AutoTimeItemShape. It falls
        /// back to the localized default when the item list is not loaded, nothing matches, or the
        /// name is empty.
        /// </summary>
        public static string GetAutoTimeItemName()
        {
            if (Globals.ItemInfoList?.Binding != null)
            {
                var item = Globals.ItemInfoList.Binding.FirstOrDefault(x => x.Shape == Config.AutoTimeItemShape);
                if (item != null && !string.IsNullOrEmpty(item.ItemName))
                    return item.ItemName;
            }
            return CEnvir.Language.AutoHuntTimeItemFallback;
        }

        /// <summary>
        /// Requires a present user who is not an observer, a stored map index of 0 or more, that
        /// map in MapInfoList, and a SorceryRing stat above zero. Each failure shows its own chat
        /// line or message box. Passing all of them opens a yes/no confirmation.
        /// </summary>
        private void TryTeleportToSelectedMap()
        {
            if (GameScene.Game?.User == null || GameScene.Game.Observer)
                return;

            int mapIndex = Config.AutoHuntMapIndex;
            if (mapIndex < 0)
            {
                GameScene.Game.ReceiveChat(CEnvir.Language.AutoHuntSelectMapFirst, MessageType.System);
                return;
            }

            var map = Globals.MapInfoList?.Binding?.FirstOrDefault(m => m.Index == mapIndex);
            if (map == null)
            {
                GameScene.Game.ReceiveChat(CEnvir.Language.AutoHuntMapNotFound, MessageType.System);
                return;
            }

            // The ring count is read from the user's stats and is also quoted in the confirmation
            // text.
            int ringCount = GameScene.Game.User.Stats[Stat.SorceryRing];
            
            // Check if player has enough teleport rings
            if (ringCount <= 0)
            {
                DXMessageBox.Show(CEnvir.Language.AutoHuntTeleportNoItem, CEnvir.Language.AutoHuntTeleportCaption);
                return;
            }

            // Show confirmation dialog
            var mapName = map.PlayerDescription ?? map.Description ?? string.Format(CEnvir.Language.AutoHuntMapIndexFallbackFormat, mapIndex);
            // The message names the map and the current ring count. The map name is the player
            // description, or the description, or a format built from the index.
            var message = string.Format(CEnvir.Language.AutoHuntTeleportConfirmFormat, mapName, ringCount);
            var result = new DXMessageBox(message, CEnvir.Language.AutoHuntTeleportCaption, DXMessageBoxButtons.YesNo);
            // Only Yes acts. Closing the box or choosing No queues nothing.
            result.YesButton.MouseClick += (o, _) =>
            {
                // The location is read from Config when Yes is clicked. If either coordinate is
                // below 0, the point (100, 100) is sent instead.
                var location = Config.AutoHuntLocationX >= 0 && Config.AutoHuntLocationY >= 0
                    ? new System.Drawing.Point(Config.AutoHuntLocationX, Config.AutoHuntLocationY)
                    : new System.Drawing.Point(100, 100);
                CEnvir.Enqueue(new TeleportRing { Location = location, Index = mapIndex });
                GameScene.Game.ReceiveChat(string.Format(CEnvir.Language.AutoHuntTeleportingToFormat, mapName), MessageType.Hint);
            };
        }

        /// <summary>
        /// Calls the base Dispose first. When disposing, it then disposes the scroll bar, the
        /// content panel, the clipping panel and the tab control, in that order, each only if it is
        /// not already disposed, and sets each field to null.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                if (SkillsScrollBar != null && !SkillsScrollBar.IsDisposed) SkillsScrollBar.Dispose();
                SkillsScrollBar = null;
                if (SkillsContentPanel != null && !SkillsContentPanel.IsDisposed) SkillsContentPanel.Dispose();
                SkillsContentPanel = null;
                if (SkillsClipPanel != null && !SkillsClipPanel.IsDisposed) SkillsClipPanel.Dispose();
                SkillsClipPanel = null;
                if (TabControl != null && !TabControl.IsDisposed) TabControl.Dispose();
                TabControl = null;
            }
        }
    }
}
