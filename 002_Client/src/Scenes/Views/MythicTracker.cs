/*
 * Shows a movable HUD for the active Mythic run. SetRun stores the latest run snapshot and shows
 * the panel only when that run is active; Process then rewrites every label on each call, so the
 * countdown and upgrade tier advance against CEnvir.Now between run updates. When the run is
 * missing or inactive the labels keep their last text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Library.Mythic;

namespace Client.Scenes.Views;

/// <summary>
/// Non-modal run HUD: objectives, timer, deaths, affixes, the live upgrade
/// threshold and the reward chest state of the active run.
/// </summary>
public sealed class MythicTracker : DXControl
{
    private readonly DXLabel _titleLabel, _timeLabel, _progressLabel, _bossLabel;
    private readonly DXLabel _deathsLabel, _affixesLabel, _upgradeLabel, _chestLabel;
    private ClientMythicRunInfo _run;

    public MythicTracker()
    {
        Size = new Size(340, 158);
        Border = true;
        BorderColour = Color.FromArgb(144, 144, 144);
        BackColour = Color.FromArgb(190, 12, 8, 8);
        Movable = true;
        Visible = false;
        _titleLabel = CreateLabel(5, 4, Color.Gold);
        _timeLabel = CreateLabel(5, 23, Color.White);
        _progressLabel = CreateLabel(5, 42, Color.White);
        _bossLabel = CreateLabel(5, 61, Color.White);
        _deathsLabel = CreateLabel(5, 80, Color.White);
        _affixesLabel = CreateLabel(5, 99, Color.Orange);
        _upgradeLabel = CreateLabel(5, 118, Color.LightGreen);
        _chestLabel = CreateLabel(5, 137, Color.Gold);
    }

    public void SetRun(ClientMythicRunInfo run)
    {
        _run = run;
        // A null or inactive run hides the panel.
        Visible = run?.Active == true;
        UpdateLabels();
    }

    public override void Process()
    {
        base.Process();
        UpdateLabels();
    }

    private void UpdateLabels()
    {
        if (_run?.Active != true) return;
        var remaining = _run.Deadline - CEnvir.Now;
        // Past the deadline the timer shows 00:00 rather than a negative time.
        if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
        _titleLabel.Text = $"{_run.DungeonName} +{_run.KeyLevel}";
        // Minutes come from TotalMinutes, so a 75-minute remainder reads 75:00 instead of wrapping
        // at the hour.
        _timeLabel.Text = _run.Overtime ? "Time: OVERTIME" : $"Time: {(int)remaining.TotalMinutes:00}:{remaining.Seconds:00}";
        _timeLabel.ForeColour = _run.Overtime ? Color.IndianRed : Color.White;
        // Integer percent capped at 100, with no enemy total counting as complete; 37 of 120 kills
        // gives 3700 / 120 = 30%.
        int progress = _run.EnemyTotal <= 0 ? 100 : Math.Min(100, _run.EnemyKills * 100 / _run.EnemyTotal);
        _progressLabel.Text = $"Enemy forces: {progress}% ({_run.EnemyKills}/{_run.EnemyTotal})";
        string finalBossState = _run.FinalBossKilled ? "Defeated" : _run.FinalBossSpawned ? "Active" : "Locked";
        _bossLabel.Text = $"Bosses: {_run.BossKills}/{_run.BossTotal}    Final boss: {finalBossState}";
        _deathsLabel.Text = $"Deaths: {_run.Deaths}";
        _affixesLabel.Text = $"Affixes: {_run.Affixes ?? "None"}";
        // Overtime gives -1; otherwise the tier is 3 up to ThreeLevelDeadline, 2 up to
        // TwoLevelDeadline and 1 after that.
        int tier = _run.Overtime ? -1 : CEnvir.Now <= _run.ThreeLevelDeadline ? 3 : CEnvir.Now <= _run.TwoLevelDeadline ? 2 : 1;
        _upgradeLabel.Text = tier < 0 ? "Current key result: -1" : $"Current key upgrade: +{tier}";
        // Claimed wins over available, then a completed objective set, then locked.
        _chestLabel.Text = _run.RewardClaimed ? "Reward chest: Claimed"
            : _run.RewardChestAvailable ? "Reward chest: Available"
            : _run.ObjectivesComplete ? "Final boss objective active" : "Reward chest: Locked";
    }

    /// <summary>
    /// Width is the panel width minus 10, read at construction, so 330 for the 340-pixel panel.
    /// </summary>
    private DXLabel CreateLabel(int x, int y, Color colour) => new()
    {
        Parent = this,
        Location = new Point(x, y),
        Size = new Size(Size.Width - 10, 18),
        AutoSize = false,
        ForeColour = colour,
        DrawFormat = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter,
    };
}
