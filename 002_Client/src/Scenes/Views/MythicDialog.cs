/*
 * Lets the player pick a Mythic+ key from the inventory and a dungeon that accepts it, shows that
 * dungeon's details and the current run's state, and sends start, abandon and claim commands
 * through MythicClient. RefreshDisplay is the central step: it first rebuilds the key-slot and
 * dungeon lists from MythicClient.Dungeons and the inventory, keeping the previous choice by slot
 * and dungeon id where it still exists, then fills the labels and enables the buttons. It runs on
 * construction, when the window is shown, on each MythicClient catalog, run or command-result
 * event and after each selector click. Dispose removes the event handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Client.PluginRuntime;
using Client.UserModels;
using Library;
using Library.Mythic;

namespace Client.Scenes.Views;

/// <summary>
/// Single-screen panel for Mythic+. One key selector, one dungeon selector,
/// the selected dungeon's time limit, objectives, affixes and key result, a
/// Start button, an Abandon button and a Claim Reward button that is shown
/// while a finished run's chest exists.
/// </summary>
public sealed class MythicDialog : DXWindow
{
    private readonly DXLabel _systemLabel, _keyLabel, _dungeonLabel, _timerLabel, _objectiveLabel;
    private readonly DXLabel _affixLabel, _rewardLabel, _upgradeLabel, _groupLabel;
    private readonly DXButton _previousKeyButton, _nextKeyButton, _previousDungeonButton, _nextDungeonButton;
    private readonly DXButton _claimButton, _startButton, _abandonButton;
    /// <summary>
    /// Inventory slot numbers, in slot order, of items whose Info.Index is the key item of an
    /// enabled dungeon; _selectedKeyIndex indexes this list.
    /// </summary>
    private readonly List<int> _keySlots = new();
    /// <summary>
    /// Enabled dungeons that accept the selected key at its level, sorted by name;
    /// _selectedDungeonIndex indexes this list.
    /// </summary>
    private readonly List<ClientMythicDungeonInfo> _dungeons = new();
    private int _selectedKeyIndex, _selectedDungeonIndex;

    public override WindowType Type => WindowType.MythicBox;
    public override bool CustomSize => false;
    public override bool AutomaticVisibility => true;

    public MythicDialog()
    {
        TitleLabel.Text = "Mythic+ Dungeons";
        HasFooter = false;
        SetClientSize(new Size(430, 335));

        _systemLabel = CreateLabel(12, 8, 405, Color.White);
        _keyLabel = CreateLabel(47, 38, 335, Color.Gold);
        _dungeonLabel = CreateLabel(47, 73, 335, Color.White);
        _timerLabel = CreateLabel(12, 106, 405, Color.White);
        _objectiveLabel = CreateLabel(12, 131, 405, Color.White);
        _affixLabel = CreateLabel(12, 156, 405, Color.Orange);
        _rewardLabel = CreateLabel(12, 181, 405, Color.LightGreen);
        _upgradeLabel = CreateLabel(12, 206, 405, Color.White);
        _groupLabel = CreateLabel(12, 231, 405, Color.White);
        _previousKeyButton = CreateButton("<", 12, 35, 30);
        _nextKeyButton = CreateButton(">", 387, 35, 30);
        _previousDungeonButton = CreateButton("<", 12, 70, 30);
        _nextDungeonButton = CreateButton(">", 387, 70, 30);
        _claimButton = CreateButton("Claim Reward", 130, 270, 170);
        _startButton = CreateButton("Start Mythic+", 12, 300, 170);
        _abandonButton = CreateButton("Abandon Run", 247, 300, 170);

        _previousKeyButton.MouseClick += (_, _) => SelectKey(-1);
        _nextKeyButton.MouseClick += (_, _) => SelectKey(1);
        _previousDungeonButton.MouseClick += (_, _) => SelectDungeon(-1);
        _nextDungeonButton.MouseClick += (_, _) => SelectDungeon(1);
        _claimButton.MouseClick += (_, _) => MythicClient.ClaimReward();
        _startButton.MouseClick += (_, _) => StartSelected();
        _abandonButton.MouseClick += (_, _) => MythicClient.Abandon();

        // Each time the window is shown it asks the server for fresh state and redraws from the
        // data already held; the reply arrives later through the MythicClient events subscribed
        // below.
        VisibleChanged += (_, _) =>
        {
            if (!Visible) return;
            MythicClient.RequestState();
            RefreshDisplay();
        };
        MythicClient.CatalogChanged += MythicStateChanged;
        MythicClient.RunChanged += MythicStateChanged;
        MythicClient.CommandResultChanged += MythicStateChanged;
        RefreshDisplay();
    }

    public void RefreshDisplay()
    {
        RebuildSelections();
        var run = MythicClient.Run;
        bool active = run?.Active == true;
        bool pending = run?.Pending == true;
        // Only checks that some dungeon is enabled, not that a key is held; the Start button adds
        // the key and dungeon checks.
        bool canTryStart = MythicClient.Dungeons.Any(item => item.Enabled);
        // A chest counts only during an active run, and claimed is only true while that chest
        // exists.
        bool chestExists = active && run.RewardChestAvailable;
        bool claimed = chestExists && run.RewardClaimed;

        // Priority: a pending run's status (or a default text when it has none), then
        // MythicClient's last message, then the ready or no-dungeon status.
        _systemLabel.Text = pending ? run?.StatusMessage ?? "Preparing Mythic run..."
            : !string.IsNullOrWhiteSpace(MythicClient.LastMessage) ? MythicClient.LastMessage
            : canTryStart ? "System status: Ready"
            : "System status: No enabled Mythic dungeons";
        _systemLabel.ForeColour = pending ? Color.Gold : canTryStart ? Color.LimeGreen : Color.IndianRed;

        var key = GetSelectedKey();
        ClientMythicDungeonInfo selectedDungeon = GetSelectedDungeon();
        // Without a key the dungeon fields fall back to dashes, but the affix and chest lines
        // still reflect the run.
        if (key == null)
        {
            _keyLabel.Text = "No configured Mythic+ key in your inventory";
            _dungeonLabel.Text = "Dungeon: -";
            _timerLabel.Text = "Time limit: -";
            _objectiveLabel.Text = "Objectives: -";
            _affixLabel.Text = active ? $"Affixes: {run.Affixes ?? "None"}" : "Affixes: determined by key level/week";
            _rewardLabel.Text = claimed ? "Reward chest: Claimed" : chestExists ? "Reward chest: Available - claim below" : "Reward chest: Locked";
            _upgradeLabel.Text = "Key result: +3 / +2 / +1 in time, -1 in overtime";
        }
        else
        {
            // Level is shown as at least +1 and the position is 1-based, so the second of three
            // keys reads (2/3).
            _keyLabel.Text = $"{key.Info.ItemName}   +{Math.Max(1, key.Level)}   ({_selectedKeyIndex + 1}/{_keySlots.Count})";
            _dungeonLabel.Text = selectedDungeon == null ? "Dungeon: No enabled dungeon accepts this key"
                : $"Dungeon: {selectedDungeon.Name}   ({_selectedDungeonIndex + 1}/{_dungeons.Count})";
            // The time limit is shown as at least one minute, while the key range prints the raw
            // values that RebuildSelections clamps when filtering.
            _timerLabel.Text = selectedDungeon == null ? "Time limit: -"
                : $"Time limit: {Math.Max(1, selectedDungeon.TimeLimitMinutes)} minutes" + $"   Key range: +{selectedDungeon.MinimumKeyLevel} to +{selectedDungeon.MaximumKeyLevel}";
            _objectiveLabel.Text = selectedDungeon == null ? "Objectives: -"
                : $"Objectives: " + $"{Math.Max(0, selectedDungeon.RequiredEnemyKills)} enemies, {Math.Max(0, selectedDungeon.RequiredBossKills)} bosses, then final boss";
            _affixLabel.Text = active ? $"Affixes: {run.Affixes ?? "None"}" : "Affixes: Fortified/Tyrannical weekly, Hardened and Relentless at higher keys";
            _rewardLabel.Text = claimed ? "Reward chest: Claimed" : chestExists ? "Reward chest: Available - claim below"
                : "Reward chest: unlocks after the final boss";
            _upgradeLabel.Text = $"Key result: +3 / +2 / +1 in time, -1 in overtime";
        }
        // Shows at least one player when there is no group box or the group is empty.
        _groupLabel.Text = $"Party: {Math.Max(1, GameScene.Game?.GroupBox?.Members?.Count ?? 0)} player(s)   Native Zircon group instance";

        // While a run is active or pending the selectors and Start are disabled, so the chosen key
        // and dungeon cannot change mid-run.
        bool busy = active || pending;
        _previousKeyButton.Enabled = _keySlots.Count > 1 && !busy;
        _nextKeyButton.Enabled = _keySlots.Count > 1 && !busy;
        _previousDungeonButton.Enabled = _dungeons.Count > 1 && !busy;
        _nextDungeonButton.Enabled = _dungeons.Count > 1 && !busy;
        // Claim is hidden without a chest and stays visible but disabled once claimed.
        _claimButton.Enabled = chestExists && !claimed;
        _claimButton.Visible = chestExists;
        _startButton.Enabled = canTryStart && key != null && selectedDungeon != null && !busy;
        _abandonButton.Enabled = active;
    }

    /// <summary>
    /// Both previous choices are read before the lists are cleared; because SelectKey changes the
    /// index before calling here, previousKeySlot is already the newly chosen slot.
    /// </summary>
    private void RebuildSelections()
    {
        int previousKeySlot = _keySlots.Count > 0 && _selectedKeyIndex < _keySlots.Count ? _keySlots[_selectedKeyIndex] : -1;
        int previousDungeonId = GetSelectedDungeon()?.Id ?? -1;

        _keySlots.Clear();
        if (GameScene.Game?.Inventory != null)
        {
            // Key item indexes of enabled dungeons; a negative index is excluded.
            var validKeys = MythicClient.Dungeons.Where(x => x.Enabled && x.KeyItemInfoIndex >= 0).Select(x => x.KeyItemInfoIndex).ToHashSet();
            for (int slot = 0; slot < GameScene.Game.Inventory.Length; slot++)
            {
                ClientUserItem item = GameScene.Game.Inventory[slot];
                if (item?.Info == null || !validKeys.Contains(item.Info.Index)) continue;
                _keySlots.Add(slot);
            }
        }

        // The selection follows the previous slot if it still holds a valid key; a vanished slot
        // gives -1 from IndexOf and is fixed on the next line, and with no previous slot the index
        // is kept.
        _selectedKeyIndex = previousKeySlot >= 0 ? _keySlots.IndexOf(previousKeySlot) : _selectedKeyIndex;
        // Out-of-range indexes go to the last key, e.g. three keys and a missing slot give index
        // 2; an empty list gives 0.
        if (_selectedKeyIndex < 0 || _selectedKeyIndex >= _keySlots.Count) _selectedKeyIndex = Math.Max(0, _keySlots.Count - 1);

        _dungeons.Clear();
        // Only dungeons whose key range contains this key's level are offered.
        ClientUserItem selectedKey = GetSelectedKey();
        if (selectedKey?.Info != null)
        {
            int keyLevel = Math.Max(1, selectedKey.Level);
            // Key level and minimum are both raised to 1 and the maximum to at least the minimum,
            // so a dungeon with range 0..0 accepts only level 1 keys, and a level 5 key fits
            // 2..10.
            _dungeons.AddRange(MythicClient.Dungeons.Where(x => x.Enabled && x.KeyItemInfoIndex == selectedKey.Info.Index
                && keyLevel >= Math.Max(1, x.MinimumKeyLevel) && keyLevel <= Math.Max(Math.Max(1, x.MinimumKeyLevel), x.MaximumKeyLevel))
                .OrderBy(x => x.Name));
        }
        // After SelectKey sets the index to 0, the old list's first dungeon is the one looked up
        // in the new list; a missing id gives -1 and is fixed on the next line.
        _selectedDungeonIndex = previousDungeonId >= 0 ? _dungeons.FindIndex(x => x.Id == previousDungeonId) : _selectedDungeonIndex;
        if (_selectedDungeonIndex < 0 || _selectedDungeonIndex >= _dungeons.Count) _selectedDungeonIndex = Math.Max(0, _dungeons.Count - 1);
    }

    /// <summary>
    /// Clamps the index and checks the slot against the inventory length, so a stale list returns
    /// null instead of throwing; the slot itself may also be empty.
    /// </summary>
    private ClientUserItem GetSelectedKey()
    {
        if (_keySlots.Count == 0 || GameScene.Game?.Inventory == null) return null;
        int slot = _keySlots[Math.Clamp(_selectedKeyIndex, 0, _keySlots.Count - 1)];
        return slot >= 0 && slot < GameScene.Game.Inventory.Length ? GameScene.Game.Inventory[slot] : null;
    }

    private ClientMythicDungeonInfo GetSelectedDungeon()
    {
        if (_dungeons.Count == 0) return null;
        return _dungeons[Math.Clamp(_selectedDungeonIndex, 0, _dungeons.Count - 1)];
    }

    /// <summary>
    /// Refreshes first so the checks and the indexes used below reflect the current inventory and
    /// catalog; RebuildSelections leaves both indexes inside their lists when these are non-empty.
    /// </summary>
    private void StartSelected()
    {
        RefreshDisplay();
        if (_keySlots.Count == 0 || _dungeons.Count == 0 || MythicClient.Run?.Active == true || MythicClient.Run?.Pending == true) return;
        MythicClient.Start(_dungeons[_selectedDungeonIndex].Id, _keySlots[_selectedKeyIndex]);
    }

    private void SelectKey(int direction)
    {
        if (_keySlots.Count == 0) return;
        // Adding Count keeps the sum non-negative, so with three keys stepping back from index 0
        // gives (0 - 1 + 3) % 3 = 2.
        _selectedKeyIndex = (_selectedKeyIndex + direction + _keySlots.Count) % _keySlots.Count;
        // A new key usually has a different dungeon list, so the dungeon choice restarts from the
        // first entry.
        _selectedDungeonIndex = 0;
        RefreshDisplay();
    }

    private void SelectDungeon(int direction)
    {
        if (_dungeons.Count == 0) return;
        _selectedDungeonIndex = (_selectedDungeonIndex + direction + _dungeons.Count) % _dungeons.Count;
        RefreshDisplay();
    }

    /// <summary>
    /// Shared handler for all three MythicClient events; it does nothing once the window is
    /// disposed.
    /// </summary>
    private void MythicStateChanged(object sender, EventArgs e)
    {
        if (!IsDisposed) RefreshDisplay();
    }

    /// <summary>
    /// Positions are offsets from ClientArea; every label is 20 pixels high with centred text.
    /// </summary>
    private DXLabel CreateLabel(int x, int y, int width, Color colour) => new()
    {
        Parent = this,
        Location = new Point(ClientArea.X + x, ClientArea.Y + y),
        Size = new Size(width, 20),
        AutoSize = false,
        ForeColour = colour,
        DrawFormat = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter,
    };

    private DXButton CreateButton(string text, int x, int y, int width) => new()
    {
        Parent = this,
        Location = new Point(ClientArea.X + x, ClientArea.Y + y),
        Size = new Size(width, SmallButtonHeight),
        ButtonType = ButtonType.SmallButton,
        Label = { Text = text }
    };

    /// <summary>
    /// The events are static, so without removing the handlers MythicClient would keep the dialog
    /// referenced and keep calling it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            MythicClient.CatalogChanged -= MythicStateChanged;
            MythicClient.RunChanged -= MythicStateChanged;
            MythicClient.CommandResultChanged -= MythicStateChanged;
        }
        base.Dispose(disposing);
    }
}
