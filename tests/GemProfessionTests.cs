/*
 * Checks gem and profession rules and views: next-tier lookup and socket conflicts in SocketRules,
 * workshop preview text, profession presentation and mining lists. It also runs a full gem cutting
 * through a GameScene, whose craft button is clicked with mouse events. Gem builds a socket gem
 * whose name is its family followed by its rarity in brackets, and Stat builds a Stats holding a
 * single value.
 */
using System.Drawing;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Client.Scenes;
using Client.Scenes.Views;
using Library;
using Library.SystemModels;
using Xunit;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace Tests;

[Collection("Controls")]
public class GemProfessionTests
{
    static GemProfessionTests() => GameData.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "GameData.json"));

    private static ItemInfo Gem(string family, Rarity rarity, int shape = 1, Stats? stats = null) =>
        new() { ItemName = $"{family} ({rarity})", ItemType = ItemType.SocketGem, Rarity = rarity, Shape = shape, Stats = stats ?? new Stats() };

    private static Stats Stat(Stat stat, int value) => new() { [stat] = value };

    [Fact]
    public void CombiningClimbsOneTierOfTheSameFamilyUpToMythical()
    {
        // Six ruby tiers of shape 1, plus a Rare ruby of shape 2 and a Rare opal.
        ItemInfo[] catalog = [.. new[] { Rarity.Common, Rarity.Uncommon, Rarity.Rare, Rarity.Epic, Rarity.Legendary, Rarity.Mythical }.Select(r => Gem("Ruby Gem", r)),
            Gem("Ruby Gem", Rarity.Rare, 2), Gem("Opal Gem", Rarity.Rare)];
        // Each step goes one rarity up in the same family and shape. From Uncommon it picks the
        // shape 1 Rare ruby, not the shape 2 one or the opal.
        Assert.Same(catalog[1], SocketRules.FindNextTier(catalog[0], catalog));
        Assert.Same(catalog[2], SocketRules.FindNextTier(catalog[1], catalog));
        // Mythical is the top tier, and Superior has no next rarity either.
        Assert.Null(SocketRules.FindNextTier(catalog[5], catalog));
        // When a second Uncommon ruby is present whose name differs only in case, no next tier is
        // returned.
        Assert.Null(SocketRules.FindNextTier(catalog[0], [catalog[0], catalog[1], Gem("RUBY GEM", Rarity.Uncommon)]));
        Assert.Null(SocketRules.GetNextRarity(Rarity.Superior));
    }

    [Fact]
    public void SocketingRefusesASecondGemOfAFamilyOrOfAttackOrResistance()
    {
        ItemInfo fire = Gem("Ruby Gem", Rarity.Rare, 1, Stat(Library.Stat.FireAttack, 2)), ice = Gem("Frost Gem", Rarity.Common, 1, Stat(Library.Stat.IceAttack, 1));
        ItemInfo guard = Gem("Sapphire Gem", Rarity.Common, 1, Stat(Library.Stat.IceResistance, 1)), opener = Gem("Vibration Stone", Rarity.Common, 0);
        // Family names compare without case, so a second ruby conflicts.
        Assert.True(SocketRules.ConflictsForInsertion(fire, Gem("ruby gem", Rarity.Common)));
        // Fire and ice attack gems conflict as two attack gems, and the message names ATT. An
        // attack gem with a resistance gem does not conflict.
        Assert.True(SocketRules.ConflictsForInsertion(fire, ice));
        Assert.Contains("ATT", SocketRules.InsertionConflictMessage(fire, ice));
        Assert.False(SocketRules.ConflictsForInsertion(fire, guard));
        // Two shape 0 stones of the same name do not conflict.
        Assert.False(SocketRules.ConflictsForInsertion(opener, Gem("Vibration Stone", Rarity.Rare, 0)));
        Assert.False(SocketRules.ConflictsForInsertion(null, fire));
    }

    [Fact]
    public void PreviewHintsTheNextTiersPurityAndComparesSocketBonuses()
    {
        // Each hint names the next rarity and its purity requirement, or says the top rarity was
        // reached.
        Assert.Equal("Uncommon requiere pureza 30", GemWorkshopPreview.NextTierHint(Rarity.Common));
        Assert.Equal("Mythical requiere pureza 95", GemWorkshopPreview.NextTierHint(Rarity.Legendary));
        Assert.Equal("Rareza máxima alcanzada", GemWorkshopPreview.NextTierHint(Rarity.Mythical));

        ClientUserItem old = new(Gem("Ruby Gem", Rarity.Common, 1, Stat(Library.Stat.FireAttack, 1)), 1);
        Stats stats = Stat(Library.Stat.FireAttack, 3);
        stats[Library.Stat.IceResistance] = 2;
        ClientUserItem candidate = new(Gem("Ruby Gem", Rarity.Rare, 1, stats), 1);
        // Fire attack shows as 1 → 3, and the new ice resistance of 2 shows as 0% → 20%.
        Assert.Equal(["ATT fuego: 1 → 3", "ADV hielo: 0% → 20%"], GemWorkshopPreview.Comparison(old, candidate));
        Assert.Equal(["Sin bonus de estadísticas."], GemWorkshopPreview.Comparison(null, null));
        // An empty socket notes that no gem is lost; an occupied one warns that the old gem will
        // be destroyed.
        Assert.EndsWith("Hueco vacío: no pierdes gemas.", GemWorkshopPreview.SocketDetails(null, candidate));
        Assert.EndsWith("La gema anterior se destruirá.", GemWorkshopPreview.SocketDetails(old, candidate));
    }

    [Fact]
    public void ProfessionViewsFollowTheCharactersLevelAndExperience()
    {
        ClientProfessionInfo mining = new() { Name = "Minería", Learned = true, Level = 45, Experience = 12500, MaxExperience = 40000, PurityMinimum = 20, PurityMaximum = 85, RareGemChance = 6 };
        // Progress is Experience / MaxExperience: 12500 / 40000 = 0.3125.
        ProfessionPresentation.View view = ProfessionPresentation.Describe(0, mining);
        Assert.Equal(("45", 0.3125), (view.Level, view.Progress));
        // Stats[0] shows the purity range and Stats[3] the rare gem chance.
        Assert.Equal(["20 – 85", "+6%"], new[] { view.Stats[0].Value, view.Stats[3].Value });

        // Experience past the maximum shows as full progress, 1.
        mining.Experience = 90000;
        Assert.Equal(1d, ProfessionPresentation.Describe(0, mining).Progress);
        // At level 100 the experience text is replaced by the max level notice.
        mining.Level = 100;
        Assert.Equal("NIVEL MÁXIMO", ProfessionPresentation.Describe(0, mining).Experience);

        // Profession 3 shows the herbalism damage for its level and the level of the next plant to
        // unlock.
        ProfessionPresentation.View herbs = ProfessionPresentation.Describe(3, new() { Learned = true, Level = 1 });
        Assert.Equal(HerbalismRules.Damage(1).ToString(), herbs.Stats[0].Value);
        Assert.Equal("Nivel " + HerbalismRules.Plants.First(p => p.RequiredLevel > 1).RequiredLevel, herbs.Stats[1].Value);
        // An unlearned profession throws ArgumentException.
        Assert.Throws<ArgumentException>(() => ProfessionPresentation.Describe(0, new() { Level = 50 }));
    }

    [Fact]
    public void MiningListsUnlockedGemsWithTheirOnlyOre()
    {
        ItemInfo Ore(string name) => new() { ItemName = name, ItemType = ItemType.Ore };
        ItemInfo prefixed = Ore("Minería: Garnet"), amethyst = Ore("Amethyst");
        // Garnet appears both with and without the "Minería: " prefix, Crystal appears twice, and
        // one item is a Gem rather than an Ore.
        ItemInfo[] catalog = [prefixed, Ore("Garnet"), amethyst, Ore("Crystal"), Ore("Crystal"), Ore("Jade"), new() { ItemName = "Corundum", ItemType = ItemType.Gem }];
        // At level 45 the list is Garnet, Amethyst and Jade in catalog order, with Garnet taken
        // from the prefixed item. Crystal and the Gem-type item are absent.
        ProfessionPresentation.MiningGem[] gems = ProfessionPresentation.MiningGems(45, catalog);
        Assert.Equal(["Garnet", "Amethyst", "Jade"], gems.Select(g => g.Name));
        Assert.Same(prefixed, gems[0].Item);
        Assert.Same(amethyst, gems[1].Item);
        // Level 14 unlocks nothing, and a null catalog gives an empty list.
        Assert.Empty(ProfessionPresentation.MiningGems(14, catalog));
        Assert.Empty(ProfessionPresentation.MiningGems(80, null));
    }

    [Fact]
    public void CuttingPicksEachIngredientUpToItsCountAndSendsThePicksForTheDataFilesRecipe()
    {
        // The vibration stone takes 2 Black Iron Ore (901) and 1 Garnet (902): the third ore and slot 4's
        // invalid purity are refused.
        int[][] bag = [[901, 62000], [901, 78000], [901, 91000], [902, 70000], [902, 500]];
        // Each bag row becomes an item in slot i with index 100 + i, whose durability holds the
        // purity.
        var info = new S.StartInformation { Name = "Tester", MapIndex = 1, InventorySize = 8 };
        for (int i = 0; i < bag.Length; i++)
            info.Inventory.Add(new ClientUserItem(Globals.ItemInfoList.Binding.First(x => x.Index == bag[i][0]), 1) { Index = 100 + i, Slot = i, CurrentDurability = bag[i][1] });
        GameScene scene = new(info);
        // The scene is made active so the mouse events below reach its controls.
        DXControl.ActiveScene = scene;
        try
        {
            scene.GemWorkshopBox.Open();
            // The selection order is 2, 0, 1, 4, 3. Slots 2 and 0 fill the two ore places, slot 1
            // would be a third ore, slot 4 is refused, and slot 3 gives the Garnet.
            foreach (int slot in new[] { 2, 0, 1, 4, 3 }) scene.GemCraftingBox.SelectFromInventory(slot);
            CEnvir.OutgoingPackets.Clear();
            Rectangle craft = scene.GemWorkshopBox.DisplayArea;
            // A full move, down, click and up sequence at (670, 468) inside the workshop is what
            // produces the craft request.
            Point p = new(craft.X + 670, craft.Y + 468);
            DXControl.HandleMouseMove(new MouseEventArgs(MouseButtons.None, 0, p.X, p.Y, 0));
            DXControl.HandleMouseDown(new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
            DXControl.HandleMouseClick(new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
            DXControl.HandleMouseUp(new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));

            C.NPCSocketCombine sent = Assert.IsType<C.NPCSocketCombine>(Assert.Single(CEnvir.OutgoingPackets));
            Assert.Equal("vibration-stone", sent.CraftRecipeId);
            // Materials come in slot order 0, 2, 3, not in selection order, and the purities
            // follow the same order.
            Assert.Equal([0, 2, 3], sent.Materials.Select(x => x.Slot));
            // (62000 + 91000 + 70000) / 3 = 74333, which is the 74.3 purity below counted in
            // thousandths.
            Assert.Equal([62000, 91000, 70000], sent.MaterialPurities);
            // Mean purity 74.3 makes the Epic stone.
            Assert.Equal("Vibration Stone (Epic)", Globals.ItemInfoList.Binding.First(x => x.Index == sent.ExpectedResultInfoIndex).ItemName);
        }
        finally
        {
            // The queue is cleared and the active scene reset before disposing, so later tests
            // start with neither.
            CEnvir.OutgoingPackets.Clear();
            DXControl.ActiveScene = null;
            scene.Dispose();
        }
    }
}
