/*
 * Exercises PassiveTreeDialog inside a GameScene with no network. Outgoing packets are read from
 * CEnvir.OutgoingPackets, and server answers are passed straight to UpdateState. Open makes the
 * scene active, empties the queue and shows the dialog, which must send exactly one
 * PassiveTreeRequest. Yes presses the newest open confirmation box, and every send checked here
 * goes through one. One test covers a player buying nodes and resetting. The other covers an admin
 * previewing another class, editing a draft with undo and redo, and saving.
 */
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Client.Scenes;
using Client.Scenes.Views;
using Library;
using Library.Network;
using Xunit;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace Tests;

/// <summary>The passive tree dialog's own rules, as the game scene owns it and the server's states reach it.</summary>
[Collection("Controls")]
public class PassiveTreeDialogTests
{
    /// <summary>
    /// Loads game data once, before any test in this class.
    /// </summary>
    static PassiveTreeDialogTests() => GameData.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "GameData.json"));

    /// <summary>
    /// Takes the default tree and splits out the part belonging to one class.
    /// </summary>
    private static PassiveTreeDefinition Tree(MirClass race) => PassiveTreeClasses.Split(PassiveTreeDefinition.CreateDefault(), race);

    /// <summary>
    /// The definition travels as codec JSON, and Stats are computed from the allocated ids.
    /// TotalPoints is fixed at 11 whatever the available count is.
    /// </summary>
    private static S.PassiveTreeState State(PassiveTreeDefinition tree, bool admin, int available, params int[] allocated) => new()
    {
        Class = (MirClass)tree.ClassId, CanEdit = admin, DefinitionJson = PassiveTreeCodec.Write(tree), Revision = tree.Revision,
        AllocatedNodes = allocated.ToList(), AvailablePoints = available, TotalPoints = 11, Stats = tree.Calculate(allocated),
    };

    private static PassiveTreeDialog Open(GameScene scene)
    {
        DXControl.ActiveScene = scene;
        // The queue is emptied first, so the Single check below sees only the request caused by
        // showing the dialog.
        CEnvir.OutgoingPackets.Clear();
        scene.PassiveTreeDialog.Visible = true;
        Assert.IsType<C.PassiveTreeRequest>(Sent().Single());
        return scene.PassiveTreeDialog;
    }

    /// <summary>
    /// Empties the queue as it reads, so each check sees only packets sent since the previous call.
    /// </summary>
    private static List<Packet> Sent()
    {
        List<Packet> sent = CEnvir.OutgoingPackets.ToList();
        CEnvir.OutgoingPackets.Clear();
        return sent;
    }

    /// <summary>Presses Yes on the open confirmation box, if there is one.</summary>
    private static bool Yes(GameScene scene)
    {
        // Only boxes not yet disposed count, and of those the newest one is taken.
        DXMessageBox box = scene.Controls.OfType<DXMessageBox>().LastOrDefault(x => !x.IsDisposed);
        box?.YesButton.OnMouseClick(new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
        return box != null;
    }

    /// <summary>
    /// The status text is taken from the dialog's last direct label.
    /// </summary>
    private static string Status(PassiveTreeDialog dialog) => dialog.Controls.OfType<DXLabel>().Last().Text;

    [Fact]
    public void PlayerBuysOnlyConnectedNodesOneAtATimeAndResets()
    {
        GameScene scene = new(new S.StartInformation { Name = "Kenji", Class = MirClass.Warrior, Level = 12, MapIndex = 1 });
        try
        {
            PassiveTreeDialog dialog = Open(scene);
            PassiveTreeDefinition tree = Tree(MirClass.Warrior);
            // A player state with 11 points to spend and nothing allocated.
            dialog.UpdateState(State(tree, false, 11));

            // Node 1 hangs far from the start: no confirmation, nothing sent.
            dialog.Select(1);
            Assert.False(Yes(scene));
            Assert.Empty(Sent());

            // Node 25 links to the start: confirmed, then bought at the shown revision; until the answer no other buy starts (31 also links to it).
            dialog.Select(25);
            Assert.True(Yes(scene));
            C.PassiveTreeAllocate buy = Assert.IsType<C.PassiveTreeAllocate>(Sent().Single());
            // The buy carries the revision of the state last shown, which is 1 here.
            Assert.Equal((25, 1), (buy.NodeId, buy.Revision));
            dialog.Select(31);
            Assert.False(Yes(scene));

            // The answer with 25 allocated and 10 points left ends the wait, so a buy of 19 can
            // start.
            dialog.UpdateState(State(tree, false, 10, 25));
            dialog.Select(19);
            Assert.True(Yes(scene));
            Assert.Equal(19, Assert.IsType<C.PassiveTreeAllocate>(Sent().Single()).NodeId);

            dialog.UpdateState(State(tree, false, 9, 25, 19));
            // The stat details are labels one level down, inside the dialog's child controls.
            string details = string.Join("\n", dialog.Controls.SelectMany(x => x.Controls).OfType<DXLabel>().Select(x => x.Text));
            Assert.Contains("Health: +30", details);
            Assert.Contains("Comfort: +1", details);
            // Reset also asks for confirmation before anything is sent.
            dialog.Controls.OfType<DXButton>().Single(x => x.Label.Text == "Reset").OnMouseClick(new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            Assert.True(Yes(scene));
            Assert.IsType<C.PassiveTreeReset>(Sent().Single());
        }
        finally { scene.Dispose(); }
    }

    [Fact]
    public void AdminEditsAnotherClassIgnoringStaleStatesAndSavesOnlyWhatTheCodecAccepts()
    {
        GameScene scene = new(new S.StartInformation { Name = "Sakura", Class = MirClass.Wizard, Level = 30, MapIndex = 1, IsAdmin = true });
        try
        {
            PassiveTreeDialog dialog = Open(scene);
            // An editable Wizard state for an admin with 29 points.
            dialog.UpdateState(State(Tree(MirClass.Wizard), true, 29));
            // SwitchClass asks for the Warrior tree as a preview rather than changing the
            // character's class.
            dialog.SwitchClass(MirClass.Warrior);
            C.PassiveTreeRequest request = Assert.IsType<C.PassiveTreeRequest>(Sent().Single());
            Assert.Equal((true, MirClass.Warrior), (request.PreviewClass, request.Class));

            // A late Wizard state is dropped; the Warrior tree opens the editor on it.
            PassiveTreeDefinition stale = Tree(MirClass.Wizard);
            // A Wizard state arriving after the switch is dropped even with a higher revision: the
            // dialog still holds revision 1.
            stale.Revision = 7;
            dialog.UpdateState(State(stale, true, 29));
            Assert.Equal((int)MirClass.Wizard, dialog.Tree.ClassId);
            Assert.Equal(1, dialog.Tree.Revision);
            dialog.UpdateState(State(Tree(MirClass.Warrior), true, 29));
            Assert.True(dialog.Editing);
            Assert.Equal((int)MirClass.Warrior, dialog.Tree.ClassId);

            // Add a node under 25, link it to 22 as well (Connect: the selected node gets the clicked one as parent).
            dialog.Select(25);
            dialog.AddNode();
            int added = dialog.Selected;
            Assert.Equal(new[] { 25 }, dialog.Tree.Find(added)!.RequiredNodes);
            // Connect is turned on before the click on 22 and turned off again after it.
            dialog.Connect();
            dialog.Select(22);
            Assert.Equal(new[] { 25, 22 }, dialog.Tree.Find(added)!.RequiredNodes);
            dialog.Connect();

            dialog.Select(added);
            // The requested point (640, 333) lands on (650, 325), the nearest multiples of 25.
            dialog.MoveNode(added, new System.Drawing.Point(640, 333));
            Assert.Equal((650, 325), (dialog.Tree.Find(added)!.X, dialog.Tree.Find(added)!.Y));
            // Undo restores X to 602, the position the node got when AddNode created it.
            dialog.Edit(() => dialog.Draft.Undo(), false);
            Assert.Equal(602, dialog.Tree.Find(added)!.X);
            dialog.Edit(() => dialog.Draft.Redo(), false);
            Assert.Equal(650, dialog.Tree.Find(added)!.X);

            // A cycle is refused by the codec before anything is sent.
            dialog.Edit(() => dialog.Draft.ToggleParent(25, added));
            dialog.Save();
            Assert.False(Yes(scene));
            Assert.Empty(Sent());
            Assert.Equal("Hay un ciclo en los requisitos.", Status(dialog));

            dialog.Edit(() => dialog.Draft.Undo(), false);
            // Once the cycle is undone, the save passes the codec, asks for confirmation and
            // sends.
            dialog.Save();
            Assert.True(Yes(scene));
            C.PassiveTreeSave save = Assert.IsType<C.PassiveTreeSave>(Sent().Single());
            // The save carries the revision the draft was edited from, which is 1.
            Assert.Equal((MirClass.Warrior, 1), (save.Class, save.Revision));
            Assert.Equal(new[] { 25, 22 }, PassiveTreeCodec.Read(save.DefinitionJson).Find(added)!.RequiredNodes);

            PassiveTreeDefinition saved = PassiveTreeCodec.Read(save.DefinitionJson);
            saved.Revision = 2;
            S.PassiveTreeState answer = State(saved, true, 29);
            // A successful answer carrying revision 2 closes the editor and adopts the saved tree.
            answer.SaveSucceeded = true;
            answer.Message = "Guardado.";
            dialog.UpdateState(answer);
            Assert.False(dialog.Editing);
            Assert.Equal(2, dialog.Tree.Revision);
        }
        finally { scene.Dispose(); }
    }
}
