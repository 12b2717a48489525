/*
 * Checks the HUD's layout and state helpers against fixed numbers: boss status bar sizing and
 * phase tokens, poison and buff state lists, the quest tracker's model and scroll layout, player
 * status fill and clipping, belt cells, and the master/student bar. Each test works on its own
 * inputs. The only shared setup is game data, loaded once by the static constructor. The class
 * sits in the "Controls" xUnit collection, so it doesn't run in parallel with other classes in
 * that collection.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Client.Scenes.Views;
using Library;
using Library.Network.ServerPackets;
using Xunit;

namespace Tests;

/// <summary>The HUD's layout and state rules: boss bar, monster states, quest tracker, player status, belt, master/student bar.</summary>
[Collection("Controls")]
public class HudTests
{
    /// <summary>
    /// Runs once before any test in the class and loads GameData.json from the Data folder beside
    /// the test binaries; the tracker test reads Globals.QuestInfoList, so that file has to be
    /// copied to the output.
    /// </summary>
    static HudTests() => GameData.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "GameData.json"));

    /// <summary>
    /// Each row gives role, viewport width, phase display, expanded details and state count, then
    /// the expected width and height; in the third row a 300-wide viewport narrows the bar to 284,
    /// and the expected height is written as a sum of three terms.
    /// </summary>
    [Theory]
    [InlineData(false, 1024, false, false, 0, 360, 86)]
    [InlineData(true, 1024, true, false, 0, 340, 110)]
    [InlineData(false, 300, true, true, 3, 284, 110 + 155 + 32)]
    public void BossBarSizesByRoleViewportPhasesDetailsAndStates(bool semi, int viewport, bool phases, bool expanded, int states, int width, int height)
    {
        var layout = new BossStatusLayout(semi, viewport, phases, expanded);
        Assert.Equal(width, layout.Width);
        Assert.Equal(height, layout.Height(expanded, phases, states));
        // One phase with a limit of 3 counts as having phases and zero does not; a later assertion
        // shows that 4 phases against a limit of 3 also does not.
        Assert.Equal(phases, BossStatusLayout.HasPhases(phases ? 1 : 0, 3));
    }

    [Fact]
    public void BossPhaseTokensFollowTheCurrentPhase()
    {
        // With phase 5 of 8 and room for 4 tokens, the visible window starts at phase 3; with
        // phase 1 of 3 and room for 6, it starts at 1.
        Assert.Equal(3, BossStatusLayout.FirstPhase(5, 8, 4));
        Assert.Equal(1, BossStatusLayout.FirstPhase(1, 3, 6));
        Assert.False(BossStatusLayout.HasPhases(4, 3));
        Assert.Equal(6, new BossStatusLayout(false, 1024).TokenCapacity);
        Assert.Equal("III", BossStatusLayout.PhaseNumber(3));
    }

    [Fact]
    public void StatusStatesListPoisonsThenBuffsAndMarkIconlessPoisons()
    {
        // Three poison flags and three buffs, one of them repeated, produce only four entries, so
        // not every input becomes a state.
        var states = BossStatusStates.Build(PoisonType.Green | PoisonType.Stun | PoisonType.Bleeding, new[] { BuffType.RevivalInstinct, BuffType.Might, BuffType.Might }, false);
        // Entry 1 is Stun, which has no icon: it gets -1, a "P" text mark, the ProgUse library and
        // its name as hint.
        Assert.Equal(new[] { 134, -1, 90, 93 }, states.Select(x => x.Icon));
        Assert.Equal("P", states[1].Mark);
        Assert.Equal(LibraryFile.ProgUse, states[1].Library);
        Assert.Equal("Stun", states[1].Hint);
    }

    [Fact]
    public void TrackerKeepsTrackedUnfinishedQuestsInDataOrderWithProgress()
    {
        // Builds one quest log with tracking, completion and task amounts, and calls Complete()
        // only after Tasks is assigned.
        ClientUserQuest Log(int quest, bool track = true, bool done = false, params (int Task, long Amount)[] tasks)
        {
            var record = new ClientUserQuest { QuestIndex = quest, Track = track, Completed = done, Tasks = tasks.Select(t => new ClientUserQuestTask { TaskIndex = t.Task, Amount = t.Amount }).ToList() };
            record.Complete();
            return record;
        }
        // Quest 3 is untracked and quest 2 is completed, so both drop out; the survivors come back
        // as 1 then 4 even though 4 was passed first.
        var entries = QuestTrackerModel.Create(Globals.QuestInfoList.Binding, new[] { Log(4, tasks: (1, 1)), Log(3, track: false), Log(2, done: true), Log(1, tasks: (1, 9)) }, t => t.Target);

        Assert.Equal(new[] { 1, 4 }, entries.Select(x => x.Id));
        // Quest 1's task amount is 9 but the counter reads "5 / 5", so progress shows capped at
        // the target; its second objective has no progress, giving fraction 0.
        Assert.Equal("5 / 5", entries[0].Objectives[0].Counter);
        Assert.Equal(0, entries[0].Objectives[1].Fraction);
        Assert.Null(entries[0].ReturnText);
        Assert.Equal("Vuelve con Potion Seller en Bichon Province.", entries[1].ReturnText);
        // Unchanged progress keeps the tracker's layout; new progress rebuilds it.
        Assert.True(QuestTrackerModel.Equivalent(entries, QuestTrackerModel.Create(Globals.QuestInfoList.Binding, new[] { Log(1, tasks: (1, 9)), Log(4, tasks: (1, 1)) }, t => t.Target)));
        // The assertion above passes the logs in reverse order and still matches; here quest 1's
        // amount falls from 9 to 4, below the cap, so the entries differ.
        Assert.False(QuestTrackerModel.Equivalent(entries, QuestTrackerModel.Create(Globals.QuestInfoList.Binding, new[] { Log(1, tasks: (1, 4)), Log(4, tasks: (1, 1)) }, t => t.Target)));
    }

    [Fact]
    public void TrackerScrollAndThumbAreInverse()
    {
        // No rows and a content height of 613 give a maximum scroll of 400; the assertions after
        // it check that thumb position and scroll convert back exactly at both ends, and that
        // scrolling past the maximum leaves the thumb at the rail's bottom.
        var layout = new QuestTrackerLayout(new Size(280, 310), Array.Empty<QuestTrackerRow>(), 613);
        Assert.Equal(400, layout.MaximumScroll);
        Assert.Equal(0, layout.ScrollFromThumb(layout.Thumb(0).Top));
        Assert.Equal(400, layout.ScrollFromThumb(layout.Thumb(400).Top));
        Assert.Equal(layout.Rail.Bottom, layout.Thumb(999).Bottom);
        // At 1024x768 with 200, the tracker keeps its full 280x310 size.
        Assert.Equal(new Size(280, 310), QuestTrackerLayout.Fit(new Size(1024, 768), 200));
        // (256, 24) is a hit on the button and (229, 1) is a miss, for the same 280x310 size.
        Assert.True(QuestTrackerLayout.ButtonContains(new Point(256, 24), new Size(280, 310)));
        Assert.False(QuestTrackerLayout.ButtonContains(new Point(229, 1), new Size(280, 310)));
    }

    [Fact]
    public void PlayerStatusScalesFillsAndStaysOnScreen()
    {
        // 231 * 150 / 400 = 86.625, truncated to 86; a maximum of 0 gives 0 instead of dividing by
        // zero.
        Assert.Equal(86, PlayerStatusLayout.FillWidth(150, 400, 231));
        Assert.Equal(0, PlayerStatusLayout.FillWidth(10, 0, 231));
        Assert.Equal(1.5F, PlayerStatusLayout.UserScale(new Size(800, 600), 150));
        // X is pulled back to 800 - 412 = 388 so the panel's right edge stays inside the 800-wide
        // screen.
        Assert.Equal(new Point(388, 379), PlayerStatusLayout.ClampLocation(new Point(900, 900), new Size(412, 153), new Size(800, 600)));
        // A 100x10 source is drawn into 200x20, and the clip starts 50 units in, a quarter of the
        // width, so the source loses its first 25 pixels and keeps 75.
        Assert.True(PlayerStatusLayout.Clip(new Rectangle(0, 0, 100, 10), new RectangleF(0, 0, 200, 20), new RectangleF(50, 0, 200, 20), out Rectangle source, out _));
        Assert.Equal(new Rectangle(25, 0, 75, 10), source);
    }

    [Fact]
    public void BeltHasSixCellsInsideItsPatch()
    {
        // Index 5 is the last of six cells, and its right edge must stay within the patch width.
        Assert.Equal(new Rectangle(208, 0, 36, 36), BottomBeltLayout.Cell(5));
        Assert.True(BottomBeltLayout.Cell(5).Right <= BottomBeltLayout.Patch.Width);
        // Valid indexes run from 0 to Count - 1; Count itself throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => BottomBeltLayout.Cell(BottomBeltLayout.Count));
        // A larger argument gives a smaller top: 13 gives 53 and 20 gives 51.
        Assert.Equal(53, BottomBeltLayout.StatusTop(13));
        Assert.Equal(51, BottomBeltLayout.StatusTop(20));
    }

    [Fact]
    public void MasterStudentBarShowsAnOnlinePartnerCentredAndHidesOtherwise()
    {
        // The same presence object is reused across the three updates; the bar shows only when the
        // second argument is false and the partner is online.
        var bar = new MasterStudentBar();
        var presence = new MasterStudentPresence { Partner = new ClientMasterStudentInfo { Name = "Kenji", Level = 12, MapName = "Bichon Province", X = 24, Y = 22, Online = true } };

        bar.UpdatePresence(presence, false, new Size(1024, 768));
        Assert.True(bar.Visible);
        Assert.Equal("Kenji - Level 12 - Bichon Province (24, 22)", bar.Text);
        // The bar is centred horizontally on the 1024-wide view using its own width.
        Assert.Equal((1024 - bar.Size.Width) / 2, bar.Location.X);

        bar.UpdatePresence(presence, true, new Size(1024, 768));
        Assert.False(bar.Visible);
        presence.Partner.Online = false;
        bar.UpdatePresence(presence, false, new Size(1024, 768));
        Assert.False(bar.Visible);
    }
}
