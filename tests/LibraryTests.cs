/*
 * Checks the shared game rules with small hand-built items and recipes: alchemy lookups, gem
 * recipe catalogs, material matching and purity, and herbalism level numbers. It also covers Demon
 * Lord phases, skills, fire patterns and scheduling, GM command validation, island travel,
 * master/student bonus text and elemental Shinsu art and templates. The helpers at the top build
 * fresh ItemInfo and recipe objects on every call, so a test can change one without affecting
 * another. Tests that involve randomness pass a seeded Random so each run repeats the same draws.
 */
using System.Drawing;
using Library;
using Library.Network.ServerPackets;
using Library.SystemModels;
using Xunit;

namespace Tests;

public class LibraryTests
{
    /// <summary>
    /// Item, Ore, Stone and Gem fill only the fields the rules under test read; Gem always sets
    /// Shape to 1.
    /// </summary>
    private static ItemInfo Item(string name, ItemType type, ItemEffect effect = ItemEffect.None, int index = 0)
        => new() { ItemName = name, ItemType = type, ItemEffect = effect, Index = index };
    private static ItemInfo Ore(int index, string name = "Black Iron Ore") => Item(name, ItemType.Ore, index: index);
    private static ItemInfo Stone(string name, int purity) => new() { ItemName = name, ItemType = ItemType.DarkStone, GemCraftingPurity = purity };
    private static ItemInfo Gem(string name, Rarity rarity = Rarity.Common) => new() { ItemName = name, ItemType = ItemType.SocketGem, Rarity = rarity, Shape = 1 };

    // Two Black Iron Ore (index 10) and one Fire Stone of any purity make a Ruby.
    private static GemRecipeInfo Recipe() => new()
    {
        Enabled = true, RecipeId = "ruby", Name = "Ruby", IsBasic = true, OutputItem = Gem("Ruby (Common)"),
        Ingredients =
        [
            new GemRecipeIngredientInfo { Index = 1, Material = Stone("Fire Stone (40)", 40), Count = 1 },
            new GemRecipeIngredientInfo { Index = 0, Material = Ore(10), Count = 2 }
        ]
    };

    [Fact]
    public void AlchemyRecipesNeedTheirScrollAndResolveOnlyUniqueItems()
    {
        // Find is case-sensitive: "nature" returns the second basic recipe and "Nature" returns
        // null.
        Assert.Same(AlchemyRules.Basics[1], AlchemyRules.Find("nature"));
        Assert.Null(AlchemyRules.Find("Nature"));
        // A basic recipe counts as known even with a null list; Fortune needs "fortune" in the
        // list.
        Assert.True(AlchemyRules.IsKnown(AlchemyRules.Find("life"), null));
        Assert.False(AlchemyRules.IsKnown(AlchemyRules.Fortune, ["experience"]));
        Assert.True(AlchemyRules.IsKnown(AlchemyRules.Fortune, ["fortune"]));
        // A matching scroll name alone is not enough; the item must also carry the
        // AlchemyRecipeScroll effect.
        Assert.Same(AlchemyRules.Fortune, AlchemyRules.FindByScroll(Item("Recipe: Elixir of Fortune", ItemType.Scroll, ItemEffect.AlchemyRecipeScroll)));
        Assert.Null(AlchemyRules.FindByScroll(Item("Recipe: Elixir of Fortune", ItemType.Scroll, ItemEffect.GemRecipeScroll)));

        // The catalog has two items named Elixir of Life and two named Goldenbloom, but only one
        // Meadowleaf.
        ItemInfo herb = Item("Meadowleaf", ItemType.Herb), elixir = Item("Elixir of Life", ItemType.Consumable, (ItemEffect)12);
        ItemInfo[] catalog = [herb, elixir, Item("Elixir of Life", ItemType.Consumable), Item("Goldenbloom", ItemType.Herb), Item("Goldenbloom", ItemType.Herb)];
        Assert.Same(herb, AlchemyRules.Herb(catalog));
        Assert.Same(herb, AlchemyRules.Material(new AlchemyMaterial("Meadowleaf", 3), catalog));
        Assert.Null(AlchemyRules.Material(AlchemyRules.Find("life")!.Materials[0], catalog));
        // Output returns the Elixir of Life carrying effect 12, not the other item of the same
        // name.
        Assert.Same(elixir, AlchemyRules.Output(AlchemyRules.Find("life"), catalog));
        Assert.Null(AlchemyRules.Output(AlchemyRules.Find("warding"), catalog));
        Assert.Null(AlchemyRules.Herb(null));
    }

    [Fact]
    public void GemCatalogBuildsRecipesFromDefinitions()
    {
        // The null definition is skipped; Units is 3 (two ore plus one stone); the family drops
        // the "(Common)" suffix.
        GemRecipe recipe = Assert.Single(GemCraftingRules.ReadCatalog([Recipe(), null!]));
        Assert.Equal(3, recipe.Units);
        Assert.Equal("Ruby", recipe.OutputFamily);
        // The definitions list the stone first with Index 1, but the built recipe puts the ore
        // (Index 0) first.
        Assert.Equal(10, recipe.Ingredients[0].MaterialIndex);
        Assert.Equal("Fire Stone", recipe.Ingredients[1].DarkStoneFamily);
        Assert.Empty(GemCraftingRules.ReadCatalog(null));

        GemRecipeInfo learned = Recipe();
        learned.IsBasic = false;
        learned.ScrollItem = Item("Recipe: Ruby", ItemType.Scroll, ItemEffect.GemRecipeScroll, 77);
        // Recipe ids are compared case-sensitively: "Ruby" isn't known and "ruby" is.
        GemRecipe? scrolled = GemCraftingRules.FindByScroll(learned.ScrollItem, [learned]);
        Assert.Equal("ruby", scrolled?.Id);
        Assert.False(GemCraftingRules.IsKnown(scrolled, ["Ruby"]));
        Assert.True(GemCraftingRules.IsKnown(scrolled, ["ruby"]));
        Assert.True(GemCraftingRules.IsKnown(recipe, null));
    }

    [Theory]
    [InlineData("disabled")]
    [InlineData("duplicate")]
    [InlineData("overTwelve")]
    [InlineData("noScroll")]
    [InlineData("rarity")]
    [InlineData("notSocketGem")]
    [InlineData("sameOre")]
    [InlineData("stonePurity")]
    public void GemCatalogSkipsBrokenDefinitions(string fault)
    {
        // Each fault must reject the only recipe. "duplicate" rejects both copies. "overTwelve"
        // sets the ore count to 12, for 13 units with the stone. "stonePurity" lowers the Fire
        // Stone from 40 to 30.
        GemRecipeInfo info = Recipe();
        var definitions = new List<GemRecipeInfo> { info };
        switch (fault)
        {
            case "disabled": info.Enabled = false; break;
            case "duplicate": definitions.Add(Recipe()); break;
            case "overTwelve": info.Ingredients[1].Count = 12; break;
            case "noScroll": info.IsBasic = false; break;
            case "rarity": info.OutputItem.Rarity = Rarity.Rare; break;
            case "notSocketGem": info.OutputItem.ItemType = ItemType.Gem; break;
            case "sameOre": info.Ingredients.Add(new GemRecipeIngredientInfo { Index = 2, Material = Ore(10, "Other"), Count = 1 }); break;
            case "stonePurity": info.Ingredients[0].Material.GemCraftingPurity = 30; break;
        }
        Assert.Empty(GemCraftingRules.ReadCatalog(definitions));
    }

    [Fact]
    public void GemMaterialsMatchByFamilyIndexOrNameAndCarryPurity()
    {
        GemRecipe recipe = GemCraftingRules.ReadCatalog([Recipe()])[0];
        GemIngredient ore = recipe.Ingredients[0], stone = recipe.Ingredients[1];
        // Stone families match without regard to case or purity; ore matches by index 10 even when
        // renamed.
        Assert.True(GemCraftingRules.IsMaterial(Stone("FIRE STONE (100)", 100), stone));
        Assert.False(GemCraftingRules.IsMaterial(Stone("Ice Stone (40)", 40), stone));
        Assert.True(GemCraftingRules.IsMaterial(Ore(10, "Renamed"), ore));
        Assert.False(GemCraftingRules.IsMaterial(Ore(11), ore));
        // With material index 0, matching falls back to the name, ignoring case.
        Assert.True(GemCraftingRules.IsMaterial(Ore(0, "black iron ore"), new GemIngredient("Black Iron Ore", 1, 0, null)));
        Assert.False(GemCraftingRules.IsMaterial(Stone("Fire Stone (40)", 40), "Fire Stone"));
        // A stone's own purity of 40 becomes 40000, and the 5 passed in is ignored; ore keeps the
        // given 55000, while 999 and any gem give 0.
        Assert.Equal(40000, GemCraftingRules.MaterialPurity(Stone("Fire Stone (40)", 40), 5));
        Assert.Equal(55000, GemCraftingRules.MaterialPurity(Ore(10), 55000));
        Assert.Equal(0, GemCraftingRules.MaterialPurity(Ore(10), 999));
        Assert.Equal(0, GemCraftingRules.MaterialPurity(Gem("Ruby (Common)"), 50000));
    }

    [Fact]
    public void GemResolveNeedsExactMaterialsAndValidPurities()
    {
        GemRecipe recipe = GemCraftingRules.ReadCatalog([Recipe()])[0];
        // The catalog holds one Ruby for each rarity value.
        ItemInfo[] catalog = Enum.GetValues<Rarity>().Select(r => Gem($"Ruby ({r})", r)).ToArray();
        ItemInfo o = Ore(10), s = Stone("Fire Stone (40)", 40);
        // The stone counts as 40000, from its purity of 40, which is why the expected rarity is
        // built from 60000, 80000 and 40000.
        ItemInfo? expected = GemCraftingRules.Result(recipe, SocketRules.GetRarityFromPurities([60000, 80000, 40000]), catalog);
        Assert.NotNull(expected);
        // The stone's own purity replaces the value given for it.
        Assert.Same(expected, GemCraftingRules.Resolve(recipe, [o, o, s], [60000, 80000, 1], catalog));
        // The materials must match exactly: two stones fail, a 500 purity fails, and a missing
        // stone fails.
        Assert.Null(GemCraftingRules.Resolve(recipe, [o, s, s], [60000, 80000, 1], catalog));
        Assert.Null(GemCraftingRules.Resolve(recipe, [o, o, s], [60000, 500, 1], catalog));
        Assert.Null(GemCraftingRules.Resolve(recipe, [o, o], [60000, 80000], catalog));
        // Two Rare rubies make the result ambiguous, so none is returned.
        Assert.Null(GemCraftingRules.Result(recipe, Rarity.Rare, [Gem("Ruby (Rare)", Rarity.Rare), Gem("Ruby", Rarity.Rare)]));
        Assert.Equal(70m, GemCraftingRules.MeanPurity([60000, 80000]));
        // The stone's 0 is replaced by its 40000, so (80000 + 40000) / 2 = 60000, reported as 60.
        Assert.Equal(60m, GemCraftingRules.MeanPurity([o, s], [80000, 0]));
        // These throw for a value of 500, for 13 values, and for purity and item counts that
        // differ.
        Assert.Throws<ArgumentException>(() => GemCraftingRules.MeanPurity([500]));
        Assert.Throws<ArgumentException>(() => GemCraftingRules.MeanPurity(Enumerable.Repeat(50000, 13).ToArray()));
        Assert.Throws<ArgumentException>(() => GemCraftingRules.MeanPurity([o], [1000, 2000]));
    }

    /// <summary>
    /// The rows pin level 0, 55 and 500 to damage 1, 6 and 10 and required experience 100, 2800 and
    /// 5050.
    /// </summary>
    [Theory]
    [InlineData(0, 1, 100)]
    [InlineData(55, 6, 2800)]
    [InlineData(500, 10, 5050)]
    public void HerbalismDamageAndExperienceFollowLevel(int level, int damage, long experience)
    {
        Assert.Equal(damage, HerbalismRules.Damage(level));
        Assert.Equal(experience, HerbalismRules.RequiredExperience(level));
    }

    /// <summary>
    /// Below the required level the count is 0; 45 against 20 gives 2, and 100 against 1 gives 3.
    /// </summary>
    [Theory]
    [InlineData(45, 20, 2)]
    [InlineData(19, 20, 0)]
    [InlineData(100, 1, 3)]
    [InlineData(50, 101, 0)]
    public void HerbalismMaterialCountGrowsPastTheRequiredLevel(int level, int required, int expected)
        => Assert.Equal(expected, HerbalismRules.MaterialCount(level, required));

    [Fact]
    public void EveryHerbalismPlantIsAPlantImage()
    {
        Assert.All(HerbalismRules.Plants, p => Assert.True(HerbalismRules.IsPlant(p.Image)));
        Assert.False(HerbalismRules.IsPlant(MonsterImage.Shinsu));
        Assert.False(HerbalismRules.IsPlant(MonsterImage.None));
    }

    /// <summary>
    /// 650 of 1000 is phase 2 and 651 is phase 1, so the 65% boundary belongs to phase 2; negative
    /// HP gives phase 3 and a maximum of 0 gives phase 1.
    /// </summary>
    [Theory]
    [InlineData(650, 1000, 2)]
    [InlineData(651, 1000, 1)]
    [InlineData(300, 1000, 3)]
    [InlineData(-5, 100, 3)]
    [InlineData(5, 0, 1)]
    public void DemonLordPhaseFollowsHealth(long hp, long maximum, int phase)
        => Assert.Equal(phase, DemonLordRules.Phase(hp, maximum));

    [Fact]
    public void DemonLordSkillsUnlockByPhaseWithInclusiveCooldowns()
    {
        Assert.False(DemonLordRules.Available(DemonLordSkill.ShadowRift, 1));
        Assert.True(DemonLordRules.Available(DemonLordSkill.ShadowRift, 2));
        Assert.False(DemonLordRules.Available(DemonLordSkill.MeteorRain, 2));
        Assert.True(DemonLordRules.Available(DemonLordSkill.MeteorRain, 3));
        Assert.True(DemonLordRules.Available(DemonLordSkill.Hellfire, 1));
        var random = new Random(7);
        // 300 seeded draws hit both 18 and 24, so Hellfire's cooldown range includes both ends.
        int[] waits = Enumerable.Range(0, 300).Select(_ => DemonLordRules.CooldownSeconds(DemonLordSkill.Hellfire, random)).ToArray();
        Assert.Equal(18, waits.Min());
        Assert.Equal(24, waits.Max());
    }

    [Theory]
    [InlineData(1, 113)]
    [InlineData(3, 197)]
    public void FireCellsBurnTheReachableCircleExceptThreeGaps(int phase, int circle)
    {
        var origin = new Point(50, 50);
        // With every cell reachable, the fire covers 113 - 27 = 86 cells in phase 1 and 197 - 27 =
        // 170 in phase 3, sorted by row then column.
        Point[] cells = DemonLordRules.FireCells(origin, _ => true, new Random(3), phase);
        Assert.Equal(circle - 27, cells.Length);
        Assert.Equal(cells.OrderBy(p => p.Y).ThenBy(p => p.X), cells);
        Assert.Equal(cells, DemonLordRules.FireCells(origin, _ => true, new Random(3), phase));
        // The same seed gives the same cells; if the origin is unreachable, or only the origin's
        // row is, no cells are returned.
        Assert.Empty(DemonLordRules.FireCells(origin, p => p != origin, new Random(3), phase));
        Assert.Empty(DemonLordRules.FireCells(origin, p => p.Y == origin.Y, new Random(3), phase));
    }

    [Theory]
    [InlineData(1, false, 31, "Hellfire,Beckon,Purification,Judgement,Eruption")]
    [InlineData(3, true, 5, "Hellfire,Beckon,Purification,Eruption,ShadowRift,MeteorRain")]
    public void DemonLordScheduleOffersEachDueUnlockedSkillOnce(int phase, bool escalate, int seconds, string expected)
    {
        var random = new Random(11);
        var start = new DateTime(2026, 1, 1);
        var schedule = new DemonLordSchedule();
        // Start and Escalate set the schedule's timers, then Choose is asked repeatedly at one
        // fixed moment.
        schedule.Start(start, random);
        if (escalate) schedule.Escalate(phase, start, random);
        DateTime now = start.AddSeconds(seconds);
        var chosen = new List<DemonLordSkill>();
        // The loop ends only because Completed puts each chosen skill on cooldown beyond now; the
        // lists are sorted before comparing, so order doesn't matter.
        while (schedule.Choose(now, random, phase) is DemonLordSkill skill)
        {
            chosen.Add(skill);
            schedule.Completed(skill, now, random, phase);
        }
        Assert.Equal(expected.Split(',').Select(s => (DemonLordSkill)Enum.Parse(typeof(DemonLordSkill), s)).OrderBy(s => s), chosen.OrderBy(s => s));
    }

    [Theory]
    [InlineData("NOPE", "", false)]
    [InlineData("GOTO", "", false)]
    [InlineData("GOTO", "Ana", true)]
    [InlineData("KICK", "a\tb", false)]
    [InlineData("BAN", "Ana 0 spam", false)]
    [InlineData("BAN", "Ana 525600 spam", true)]
    [InlineData("MOVE", "BichonProvince", true)]
    [InlineData("MOVE", "BichonProvince 10", false)]
    [InlineData("MOVE", "BichonProvince 10 20", true)]
    [InlineData("MOVE", "BichonProvince 0 20", false)]
    [InlineData("CLASS", "Ana wizard", true)]
    [InlineData("CLASS", "Ana 1", false)]
    [InlineData("GIVEHORSE", "Ana 2", true)]
    [InlineData("TIME", "23:59", true)]
    [InlineData("TIME", "24:00", false)]
    [InlineData("DAY", "3", false)]
    public void GMCommandsAreCheckedBeforeSending(string command, string args, bool valid)
    {
        // Arguments are split on spaces with empty entries dropped; Validate returns null when the
        // command is valid and a message otherwise.
        string? message = GMCommandCatalog.Validate(command, args.Split([' '], StringSplitOptions.RemoveEmptyEntries));
        Assert.Equal(valid, message == null);
    }

    [Theory]
    [InlineData(5, 120)]
    [InlineData(12, 239)]
    [InlineData(-1, 0)]
    [InlineData(double.NaN, 0)]
    public void IslandDepartureFramesHoldOnTheLast(double seconds, int frame)
        => Assert.Equal(frame, IslandTravel.FrameAt(seconds));

    /// <summary>
    /// Leaving StartIsland for "d121" is allowed without departing, but leaving for "D121" after
    /// departing is not. Moving to BichonProvince needs completion as well as departure. Going back
    /// to StartIsland from outside is refused.
    /// </summary>
    [Theory]
    [InlineData(null, "StartIsland", false, false, true)]
    [InlineData("StartIsland", "d121", false, false, true)]
    [InlineData("StartIsland", "D121", true, false, false)]
    [InlineData("StartIsland", "BichonProvince", true, false, false)]
    [InlineData("StartIsland", "BichonProvince", true, true, true)]
    [InlineData("BichonProvince", "StartIsland", false, false, false)]
    [InlineData("BichonProvince", "Ginko", false, false, true)]
    public void IslandMapChangesStayOnTheTutorialUntilCompletion(string? origin, string target, bool departed, bool completing, bool allowed)
        => Assert.Equal(allowed, IslandTravel.CanChangeMap(origin, target, departed, completing));

    [Fact]
    public void MasterStudentStatusHidesOfflinePartnersAndStopsAtGraduation()
    {
        // A null presence and an offline partner both give empty text.
        Assert.Equal("", MasterStudentBuffText.Build(null!));
        var presence = new MasterStudentPresence
        {
            Partner = new ClientMasterStudentInfo { Name = "Ana", Level = 20, MapName = "Ginko" },
            InExperienceRange = true,
            ExperienceRate = 10
        };
        Assert.Equal("", MasterStudentBuffText.Build(presence));
        Assert.False(MasterStudentBuffText.IsActive(presence));
        presence.Partner.Online = true;
        Assert.True(MasterStudentBuffText.IsActive(presence));
        Assert.Contains("Bonificación activa", MasterStudentBuffText.Build(presence));
        // A negative rate deactivates the bonus; the text shows "+0%" and says it is disabled by
        // configuration.
        presence.ExperienceRate = -5;
        Assert.False(MasterStudentBuffText.IsActive(presence));
        Assert.Contains("+0%", MasterStudentBuffText.Build(presence));
        Assert.Contains("desactivada por configuración", MasterStudentBuffText.Build(presence));
        presence.InExperienceRange = false;
        Assert.Contains("acercaos", MasterStudentBuffText.Build(presence));
        // Once the partner has graduated, the text ends with the no-bonus sentence and leaves out
        // the "EXP como" part.
        presence.Partner.Graduated = true;
        string text = MasterStudentBuffText.Build(presence);
        Assert.EndsWith("Sin bonificación de EXP.", text);
        Assert.DoesNotContain("EXP como", text);
    }

    [Theory]
    [InlineData(Element.Fire, MonsterImage.ShinsuFire, 0.65f, 260, 10, 269)]
    [InlineData(Element.Ice, MonsterImage.ShinsuIce, 0.65f, 260, 6, 265)]
    [InlineData(Element.Lightning, MonsterImage.ShinsuLightning, 0.6f, 240, 2, 241)]
    [InlineData(Element.Holy, MonsterImage.ShinsuHoly, 0.75f, 260, 10, 269)]
    public void ShinsuElementPicksImageScaleAndFrames(Element element, MonsterImage image, float scale, int showStart, int showFrames, int sitDown)
    {
        // Each element maps to its own Shinsu image, world scale, and Show and SitDown frame
        // starts.
        Assert.Equal(image, ElementalShinsu.Image(element));
        Assert.True(ElementalShinsu.IsCustom(image));
        Assert.Equal(scale, ElementalShinsu.WorldScale(image));
        Dictionary<MirAnimation, Frame> frames = ElementalShinsu.Frames(image);
        Assert.Equal(showStart, frames[MirAnimation.Show].StartIndex);
        Assert.Equal(showFrames, frames[MirAnimation.Show].FrameCount);
        Assert.Equal(sitDown, frames[MirAnimation.SitDown].StartIndex);
    }

    [Fact]
    public void PlainShinsuHasNoCustomArtAndTemplatesMustBeUnique()
    {
        // Plain Shinsu keeps scale 1 and has no custom art, so asking for its library or frames
        // throws.
        Assert.Equal(MonsterImage.Shinsu, ElementalShinsu.Image(Element.None));
        Assert.False(ElementalShinsu.IsCustom(MonsterImage.Shinsu));
        Assert.Equal(1f, ElementalShinsu.WorldScale(MonsterImage.Shinsu));
        Assert.Throws<ArgumentOutOfRangeException>(() => ElementalShinsu.Library(MonsterImage.Shinsu));
        Assert.Throws<ArgumentOutOfRangeException>(() => ElementalShinsu.Frames(MonsterImage.Shinsu));
        Assert.Equal(LibraryFile.ShinsuDark, ElementalShinsu.Library(MonsterImage.ShinsuDark));

        // Builds a Shinsu template with AI 53, the given image and that single stat at 5.
        MonsterInfo Shinsu(MonsterImage image, Stat stat) => new() { Flag = MonsterFlag.Shinsu, AI = 53, Image = image, Stats = { [stat] = 5 } };
        MonsterInfo fire = Shinsu(MonsterImage.ShinsuFire, Stat.FireAttack);
        var catalog = new List<MonsterInfo> { fire, Shinsu(MonsterImage.ShinsuIce, Stat.IceAttack), Shinsu(MonsterImage.ShinsuFire, Stat.IceAttack) };
        // The third entry has the Fire image but IceAttack, and it is not chosen; adding a second
        // Fire image with FireAttack makes the lookup return null.
        Assert.Same(fire, ElementalShinsu.FindTemplate(catalog, Element.Fire));
        Assert.Null(ElementalShinsu.FindTemplate(catalog, Element.None));
        catalog.Add(Shinsu(MonsterImage.ShinsuFire, Stat.FireAttack));
        Assert.Null(ElementalShinsu.FindTemplate(catalog, Element.Fire));
    }
}
