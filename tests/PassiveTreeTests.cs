/*
 * Unit tests for the passive tree library, with no client involved. They cover the codec's JSON
 * read, write and validation, and stat totals from the static PassiveTree. They also cover point
 * growth, connection and allocation rules, and Reconcile of saved allocations. The rest covers the
 * PassiveTreeDraft editor (undo and redo, parent links, paste, move, rotate) and the reference
 * layout. Most tests start from Small(), a four-node chain, or from CreateDefault(). Validation
 * failures are matched by fragments of the ArgumentException message text.
 */
using System.Text.Json;
using Library;
using Xunit;

namespace Tests;

public class PassiveTreeTests
{
    /// <summary>
    /// Node 0 is the free Start node; every other id is a Minor node costing 1 with the given
    /// parents.
    /// </summary>
    private static PassiveTreeNode N(int id, params int[] parents) => new()
    {
        Id = id, Name = $"N{id}", Description = "", Cost = id == 0 ? 0 : 1, RequiredNodes = parents,
        Type = id == 0 ? PassiveNodeType.Start : PassiveNodeType.Minor
    };

    // 0 <- 1 <- 2 <- 3, open to all classes.
    private static PassiveTreeDefinition Small() => new() { NextNodeId = 4, Nodes = [N(0), N(1, 0), N(2, 1), N(3, 2)] };

    [Fact]
    public void DefaultTreeIsValidAndSurvivesJsonRoundTrip()
    {
        PassiveTreeDefinition tree = PassiveTreeDefinition.CreateDefault();
        // Validate throws on any broken rule, so returning normally is the pass; the Disabled tree
        // must pass as well.
        PassiveTreeCodec.Validate(tree);
        PassiveTreeCodec.Validate(PassiveTreeClasses.Disabled());
        string json = PassiveTreeCodec.Write(tree);
        PassiveTreeDefinition read = PassiveTreeCodec.Read(json);
        // Writing the read-back tree yields identical JSON, so Write and Read agree field for
        // field.
        Assert.Equal(json, PassiveTreeCodec.Write(read));
        Assert.Equal(250, read.Find(1)!.Stats[Stat.Health]);
        // CreateDefault works on copies: the canonical nodes keep their unset position.
        Assert.NotEqual(0, tree.Find(1)!.X);
        Assert.Equal(0, PassiveTree.GetNode(1).X);
    }

    [Fact]
    public void ReadRejectsEmptyNullOversizedAndUnknownInput()
    {
        // Whitespace, a JSON null and text one character over the length limit each fail with
        // ArgumentException; the long input is refused even though it is only spaces.
        Assert.Throws<ArgumentException>(() => PassiveTreeCodec.Read(" "));
        Assert.Throws<ArgumentException>(() => PassiveTreeCodec.Read("null"));
        Assert.Throws<ArgumentException>(() => PassiveTreeCodec.Read(new string(' ', PassiveTreeCodec.MaximumJsonLength + 1)));
        // An unknown property raises a JsonException rather than an ArgumentException.
        Assert.ThrowsAny<JsonException>(() => PassiveTreeCodec.Read("{\"Bogus\":1}"));
        // Write does not validate. A schema-2 tree is written out, then refused by Read unless
        // validate is false.
        string invalid = PassiveTreeCodec.Write(new PassiveTreeDefinition { Schema = 2, Nodes = [N(0)] });
        Assert.Throws<ArgumentException>(() => PassiveTreeCodec.Read(invalid));
        Assert.Equal(2, PassiveTreeCodec.Read(invalid, validate: false).Schema);
    }

    /// <summary>
    /// Each row breaks one rule of an otherwise valid Small tree, and the message must contain the
    /// fragment; the "valid" row changes nothing and must pass.
    /// </summary>
    [Theory]
    [InlineData("valid", null)]
    [InlineData("schema", "Formato")]
    [InlineData("class", "Raza del árbol")]
    [InlineData("revision", "Revisión")]
    [InlineData("points", "Puntos")]
    [InlineData("duplicate", "repetidos")]
    [InlineData("counter", "contador")]
    [InlineData("decoration", "Decorativo")]
    [InlineData("position", "Posición")]
    [InlineData("icon", "Tipo/icono")]
    [InlineData("artwork", "Imagen/runa")]
    [InlineData("stat", "no permitida")]
    [InlineData("core", "gratuito")]
    [InlineData("orphan", "requisitos no válidos")]
    [InlineData("self", "a sí mismo")]
    [InlineData("missing", "inexistente")]
    [InlineData("links", "Enlaces no válidos")]
    [InlineData("standalone", "mezclar razas")]
    [InlineData("cycle", "ciclo")]
    [InlineData("unreachable", "inaccesibles para Wizard")]
    public void ValidateRejectsEachBrokenRule(string fault, string? message)
    {
        PassiveTreeDefinition tree = Small();
        // Node 2, in the middle of the chain, is the node most cases modify.
        PassiveTreeNode node = tree.Nodes[2];
        switch (fault)
        {
            case "schema": tree.Schema = 2; break;
            case "class": tree.ClassId = (int)MirClass.Assassin; break;
            case "revision": tree.Revision = 0; break;
            case "points": tree.PointsPerLevel = 0; break;
            case "duplicate": node.Id = 1; break;
            // A counter of 3 is not above the highest id in use, which is 3.
            case "counter": tree.NextNodeId = 3; break;
            case "decoration": tree.Decorations.Add(new PassiveTreeDecoration { ScalePercent = 4 }); break;
            case "position": node.X = 10001; break;
            case "icon": node.Icon = 26; break;
            case "artwork": node.Artwork = 290; break;
            case "stat": node.Stats[Stat.Duration] = 1; break;
            case "core": tree.Nodes[0].Cost = 1; break;
            case "orphan": node.RequiredNodes = []; break;
            case "self": node.RequiredNodes = [2]; break;
            case "missing": node.RequiredNodes = [9]; break;
            // Listing the same parent twice is refused as a bad link.
            case "links": node.RequiredNodes = [1, 1]; break;
            case "standalone": tree.ClassId = 0; break;
            // Node 1 requiring 3 closes the loop 1 → 3 → 2 → 1.
            case "cycle": tree.Nodes[1].RequiredNodes = [3]; break;
            // Restricting node 2 to mask 1 leaves nodes unreachable for Wizard, because node 3
            // hangs from node 2.
            case "unreachable": node.Classes = 1; break;
        }
        if (message == null)
            PassiveTreeCodec.Validate(tree);
        else
            Assert.Contains(message, Assert.Throws<ArgumentException>(() => PassiveTreeCodec.Validate(tree)).Message);
    }

    [Fact]
    public void StatTotalsSplitIntoRegularAndAura()
    {
        // Over every node, regular plus aura totals must equal CalculateStats, stat by stat.
        int[] all = PassiveTree.Nodes.Select(n => n.Id).ToArray();
        Stats regular = PassiveTree.CalculateRegularStats(all);
        regular.Add(PassiveTree.CalculateAuraStats(all), true);
        Assert.Equal(PassiveTree.CalculateStats(all).Values.OrderBy(p => p.Key), regular.Values.OrderBy(p => p.Key));
        // Node 1 grants aura, node 7 does not; duplicates and the start node add nothing.
        Assert.Equal(290, PassiveTree.CalculateStats([0, 1, 7, 7])[Stat.Health]);
        Assert.Equal(40, PassiveTree.CalculateRegularStats([1, 7])[Stat.Health]);
        Assert.Equal(250, PassiveTree.CalculateAuraStats([1, 7])[Stat.Health]);
        // A null id list gives empty stats.
        Assert.Empty(PassiveTree.CalculateStats(null).Values);
        PassiveTreeDefinition tree = PassiveTreeDefinition.CreateDefault();
        Assert.Equal(250, tree.Calculate([1, 7], aura: true)[Stat.Health]);
        // The definition's Calculate skips the unknown id 999; with aura: true it returns only the
        // aura part.
        Assert.Equal(290, tree.Calculate([1, 7, 999])[Stat.Health]);
    }

    /// <summary>
    /// Rows show points as (level − 1) × per-level, clamped to 0..maximum. Level 1 gives 0, level
    /// 10 gives 9, and level 100 gives 99 capped to 63. int.MaxValue at 100 per level still yields
    /// the cap of 10000.
    /// </summary>
    [Theory]
    [InlineData(1, 1, 63, 0)]
    [InlineData(-5, 1, 63, 0)]
    [InlineData(10, 1, 63, 9)]
    [InlineData(100, 1, 63, 63)]
    [InlineData(int.MaxValue, 100, 10000, 10000)]
    public void PointsGrowPerLevelUpToTheCap(int level, int perLevel, int maximum, int expected)
        => Assert.Equal(expected, new PassiveTreeDefinition { PointsPerLevel = perLevel, MaximumPoints = maximum }.Points(level));

    [Fact]
    public void ClassMaskAndParentsDecideConnection()
    {
        // By default a node needs all of its parents; once RequireAllParents is false, any one of
        // them is enough.
        PassiveTreeNode node = N(5, 1, 2);
        Assert.False(PassiveTreeDefinition.Connected(node, new HashSet<int> { 1 }));
        Assert.True(PassiveTreeDefinition.Connected(node, new HashSet<int> { 1, 2 }));
        node.RequireAllParents = false;
        Assert.True(PassiveTreeDefinition.Connected(node, new HashSet<int> { 2 }));
        // A node whose parent is 0 counts as connected with nothing allocated, while a node with
        // no parents never does.
        Assert.True(PassiveTreeDefinition.Connected(N(6, 0), new HashSet<int>()));
        Assert.False(PassiveTreeDefinition.Connected(N(7), new HashSet<int> { 1 }));
        // Classes is a mask: mask 2 matches Wizard but not Warrior, and mask 15 does not match
        // class value 9.
        node.Classes = 2;
        Assert.True(PassiveTreeDefinition.MatchesClass(node, MirClass.Wizard));
        Assert.False(PassiveTreeDefinition.MatchesClass(node, MirClass.Warrior));
        Assert.False(PassiveTreeDefinition.MatchesClass(new PassiveTreeNode { Classes = 15 }, (MirClass)9));
    }

    [Fact]
    public void CanAllocateNeedsParentPointsLevelAndClass()
    {
        // Default tree: 25 and 31 hang from the core, 24 from 31.
        PassiveTreeDefinition tree = PassiveTreeDefinition.CreateDefault();
        // The last argument is the character level; MinimumLevel is checked against it, as is what
        // nodes already held leave room for. 24 passes at 3 with 31 held, but fails at 2.
        Assert.True(tree.CanAllocate(25, new HashSet<int>(), MirClass.Warrior, 2));
        Assert.False(tree.CanAllocate(25, new HashSet<int>(), MirClass.Warrior, 1));
        Assert.False(tree.CanAllocate(24, new HashSet<int>(), MirClass.Warrior, 5));
        Assert.True(tree.CanAllocate(24, new HashSet<int> { 31 }, MirClass.Warrior, 3));
        Assert.False(tree.CanAllocate(24, new HashSet<int> { 31 }, MirClass.Warrior, 2));
        // A node already held cannot be bought again, and the start node 0 never can.
        Assert.False(tree.CanAllocate(31, new HashSet<int> { 31 }, MirClass.Warrior, 5));
        Assert.False(tree.CanAllocate(0, new HashSet<int>(), MirClass.Warrior, 5));
        tree.Find(25)!.MinimumLevel = 10;
        Assert.False(tree.CanAllocate(25, new HashSet<int>(), MirClass.Warrior, 5));
        // Limiting 31 to mask 1 shuts out a Wizard.
        tree.Find(31)!.Classes = 1;
        Assert.False(tree.CanAllocate(31, new HashSet<int>(), MirClass.Wizard, 5));
    }

    [Theory]
    [InlineData(3, new[] { 25, 31 })]
    [InlineData(4, new[] { 24, 25, 31 })]
    [InlineData(1, new int[0])]
    public void ReconcileKeepsOnlyLegalSavedNodes(int level, int[] expected)
    {
        PassiveTreeDefinition tree = PassiveTreeDefinition.CreateDefault();
        // 24 needs 31, which has a higher id, so it can only come on a later pass.
        Assert.Equal(expected, tree.Reconcile([0, 24, 25, 31, 999], MirClass.Warrior, level).OrderBy(i => i));
        Assert.Empty(tree.Reconcile(null, MirClass.Warrior, level));
    }

    [Fact]
    public void DraftUndoesAndRedoesRealEditsOnly()
    {
        var draft = new PassiveTreeDraft(Small());
        // An edit that changes nothing leaves Dirty false and records no undo step.
        draft.Change(_ => { });
        Assert.False(draft.Dirty);
        Assert.False(draft.Undo());
        // The new node takes id 4, Small's NextNodeId, with 2 as its parent.
        int id = draft.Add(2, 5, 5);
        Assert.Equal(4, id);
        Assert.Equal([2], draft.Tree.Find(id)!.RequiredNodes);
        Assert.True(draft.Undo());
        Assert.Null(draft.Tree.Find(id));
        Assert.True(draft.Redo());
        Assert.NotNull(draft.Tree.Find(id));
        Assert.True(draft.Undo());
        // Deleting 2 leaves node 3 in place with its link to 2 removed. This new edit also clears
        // the redo step.
        draft.Delete(2);
        Assert.Empty(draft.Tree.Find(3)!.RequiredNodes);
        Assert.False(draft.Redo());
        // The start node cannot be deleted.
        Assert.Throws<ArgumentException>(() => draft.Delete(0));
    }

    [Fact]
    public void DraftKeepsFortyUndoSteps()
    {
        var draft = new PassiveTreeDraft(Small());
        // 45 unsnapped one-step moves take X from 0 to 45; only the last 40 can be undone, which
        // leaves X at 5.
        for (int i = 0; i < 45; i++)
            draft.Move([1], 1, 0, false);
        int undone = 0;
        while (draft.Undo()) undone++;
        Assert.Equal(40, undone);
        Assert.Equal(5, draft.Tree.Find(1)!.X);
    }

    [Fact]
    public void ToggleParentAddsRemovesAndCapsAtEight()
    {
        var draft = new PassiveTreeDraft(PassiveTreeDefinition.CreateDefault());
        // Node 63 starts with parent 61; toggling 1 appends it, and toggling again removes it.
        draft.ToggleParent(63, 1);
        Assert.Equal([61, 1], draft.Tree.Find(63)!.RequiredNodes);
        draft.ToggleParent(63, 1);
        Assert.Equal([61], draft.Tree.Find(63)!.RequiredNodes);
        // Parents 1 to 7 join 61 to make eight; a ninth throws and leaves the list at eight.
        for (int parent = 1; parent <= 7; parent++)
            draft.ToggleParent(63, parent);
        Assert.Throws<ArgumentException>(() => draft.ToggleParent(63, 8));
        Assert.Equal(8, draft.Tree.Find(63)!.RequiredNodes.Length);
        // The start node takes no parents, and a self link or an unknown parent throws.
        Assert.Throws<ArgumentException>(() => draft.ToggleParent(0, 1));
        Assert.Throws<ArgumentException>(() => draft.ToggleParent(5, 5));
        Assert.Throws<ArgumentException>(() => draft.ToggleParent(5, 999));
    }

    [Fact]
    public void PasteGivesNewIdsAndKeepsInnerLinks()
    {
        var draft = new PassiveTreeDraft(Small());
        PassiveTreeNode a = N(1, 0), b = N(2, 1, 3);
        a.X = 10;
        b.X = 9995;
        // The copied start node is skipped, so copies of 1 and 2 get ids 4 and 5. The copy of 2
        // has its parent 1 remapped to 4, and its link to 3, which was not pasted, is dropped. The
        // copy of 1 keeps its link to 0.
        int[] ids = draft.Paste([N(0), a, b]);
        Assert.Equal([4, 5], ids);
        Assert.Equal([0], draft.Tree.Find(4)!.RequiredNodes);
        Assert.Equal([4], draft.Tree.Find(5)!.RequiredNodes);
        // Pasted copies are shifted 80 along X and clamped: 10 becomes 90, and 9995 + 80 becomes
        // 10000.
        Assert.Equal(90, draft.Tree.Find(4)!.X);
        Assert.Equal(10000, draft.Tree.Find(5)!.X);
        Assert.Equal(6, draft.Tree.NextNodeId);
        Assert.Empty(draft.Paste([N(0)]));
    }

    [Fact]
    public void MoveSnapsToTwentyFiveAndRotateTurnsAboutTheCentre()
    {
        PassiveTreeDefinition tree = Small();
        tree.Nodes[1].X = 1010;
        tree.Nodes[1].Y = 1000;
        tree.Nodes[2].X = 1030;
        tree.Nodes[2].Y = 1000;
        var draft = new PassiveTreeDraft(tree);
        // Rotating nodes 0 and 1 together makes no change.
        draft.Rotate([0, 1], 90);
        Assert.False(draft.Dirty);
        // Nodes at (1010, 1000) and (1030, 1000) turn 90° about their centre (1020, 1000).
        draft.Rotate([1, 2], 90);
        Assert.Equal((1020, 990), (draft.Tree.Find(1)!.X, draft.Tree.Find(1)!.Y));
        Assert.Equal((1020, 1010), (draft.Tree.Find(2)!.X, draft.Tree.Find(2)!.Y));
        // With snapping, (1023, 991) goes to the nearest multiples of 25, (1025, 1000); without
        // snapping the same step gives (1028, 1001), and a huge step is clamped to 10000.
        draft.Move([1], 3, 1, true);
        Assert.Equal((1025, 1000), (draft.Tree.Find(1)!.X, draft.Tree.Find(1)!.Y));
        draft.Move([1], 3, 1, false);
        Assert.Equal((1028, 1001), (draft.Tree.Find(1)!.X, draft.Tree.Find(1)!.Y));
        draft.Move([1], 20000, 0, false);
        Assert.Equal(10000, draft.Tree.Find(1)!.X);
    }

    [Fact]
    public void ReferenceLayoutReplacesTheWholeTree()
    {
        PassiveTreeDefinition tree = Small();
        tree.Decorations.Add(new PassiveTreeDecoration());
        // Apply discards the old nodes and decorations: 209 fresh ids follow the old counter of 4,
        // and the class becomes -1.
        PassiveTreeReferenceLayout.Apply(tree);
        PassiveTreeCodec.Validate(tree);
        Assert.Equal(210, tree.Nodes.Count);
        Assert.Empty(tree.Decorations);
        Assert.Equal(4 + 209, tree.NextNodeId);
        Assert.Equal(-1, tree.ClassId);
    }

    [Fact]
    public void ReferenceLayoutSplitsForTheTreeClass()
    {
        var tree = new PassiveTreeDefinition { ClassId = (int)MirClass.Wizard };
        PassiveTreeReferenceLayout.Apply(tree);
        PassiveTreeCodec.Validate(tree);
        Assert.Equal((int)MirClass.Wizard, tree.ClassId);
        Assert.All(tree.Nodes, n => Assert.Equal(2, n.Classes));
        // Template ids 1..74 carry the wizard artwork; 3, 10, 11 and 42 are absent.
        Assert.Equal(71, tree.Nodes.Count);
        Assert.All(tree.Nodes.Where(n => n.Id != 0), n => Assert.Equal(294, n.Artwork));
    }

    [Fact]
    public void ReferenceLayoutLeavesTheTreeWhenIdsRunOut()
    {
        // With the counter near int.MaxValue the layout's ids cannot fit, so Apply throws before
        // changing the class or the nodes.
        PassiveTreeDefinition tree = Small();
        tree.ClassId = 0;
        tree.Nodes.ForEach(n => n.Classes = 1);
        tree.NextNodeId = int.MaxValue - 100;
        Assert.Throws<ArgumentException>(() => PassiveTreeReferenceLayout.Apply(tree));
        Assert.Equal(0, tree.ClassId);
        Assert.Equal(4, tree.Nodes.Count);
    }
}
