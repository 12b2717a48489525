/*
 * Drives AutoHuntManager inside a real GameScene and judges its choices by the packets it queues
 * in CEnvir.OutgoingPackets. Each test builds a scene with Scene, places monsters, NPCs, players
 * and floor items with Add, and then calls either an Update step or the single routine under test.
 * Sent drains the queue, so each assertion sees only what that step sent. Config is static and
 * shared, so Scene sets the settings these tests depend on, and each test restores in finally
 * whatever else it changed. Done turns auto-hunt off before disposing the scene.
 */
using System.Drawing;
using Client.Controls;
using Client.Envir;
using Client.Models;
using Client.Scenes;
using Library;
using Library.Network;
using Library.SystemModels;
using Xunit;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace Tests;

/// <summary>The auto-hunt manager's rules the jobs rest on, through AutoHuntManager with the game scene it is given.</summary>
[Collection("Controls")]
public class AutoHuntTests
{
    /// <summary>
    /// Runs once before the first test. Monster 900 is added only if the loaded data lacks it, so
    /// it is never duplicated; the tests treat it, with AI -1, as a passive animal.
    /// </summary>
    static AutoHuntTests()
    {
        GameData.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "GameData.json"));
        if (!Globals.MonsterInfoList.Binding.Any(x => x.Index == 900))
            Globals.MonsterInfoList.Binding.Add(new MonsterInfo { Index = 900, MonsterName = "Deer", AI = -1, Stats = new Stats { [Stat.Health] = 10 } });
    }

    /// <summary>
    /// Looks the item up by its info index, so an index missing from the loaded data throws; the
    /// stack count is 1.
    /// </summary>
    private static ClientUserItem Item(int info, int slot, int level = 1) =>
        new(Globals.ItemInfoList.Binding.First(x => x.Index == info), 1) { Slot = slot, Level = level };

    /// <summary>A warrior at 50:50 out of town with auto-hunt on, the server's pick-up radius of 1, a bag of <paramref name="bag"/>, and each packet sent so far cleared.</summary>
    private static GameScene Scene(params ClientUserItem[] bag)
    {
        // These values are set on every build so that a value left by an earlier test cannot
        // change the outcome; each test then switches on what it needs.
        Config.AutoHuntEnabled = true;
        Config.AutoHuntSkipPassiveMonsters = true;
        Config.AutoPickupEnabled = true;
        Config.AutoReplaceEnabled = false;
        Config.MinPickupRarity = Rarity.Common;
        Config.PickupRange = 8;
        Config.AutoSellInCityEnabled = Config.AutoBuyPotionsInCityEnabled = Config.AutoMoveToStorageInCityEnabled = false;
        // InventorySize is at least 1, so an empty bag still has a slot. With items, the size
        // equals their count, which makes any non-empty bag built here full.
        GameScene scene = new(new S.StartInformation
        {
            ObjectID = 1, Name = "Kenji", Class = MirClass.Warrior, MapIndex = 1, Location = new Point(50, 50), CurrentHP = 100, CurrentMP = 100,
            AutoTime = TimeSpan.FromMinutes(5), InventorySize = Math.Max(1, bag.Length), Inventory = bag.ToList(),
            Stats = new Stats { [Stat.Health] = 100, [Stat.Mana] = 100, [Stat.BagWeight] = 100, [Stat.WearWeight] = 100, [Stat.PickUpRadius] = 1 },
        });
        // The town tests set this back to true to start the town routine.
        scene.User.InSafeZone = false;
        // Building the scene may queue packets; they are cleared so that Sent reports only what
        // the test triggers.
        CEnvir.OutgoingPackets.Clear();
        return scene;
    }

    /// <summary>
    /// A monster takes precedence over an NPC, and with neither the object is a floor item; each
    /// monster starts with 10 HP.
    /// </summary>
    private static void Add(GameScene scene, uint id, int x, int y, int monster = 0, int npc = 0, ClientUserItem item = null) =>
        scene.MapControl.AddObject(monster > 0 ? new MonsterObject(new S.ObjectMonster { ObjectID = id, MonsterIndex = monster, Location = new Point(x, y), CurrentHP = 10 })
            : npc > 0 ? new NPCObject(new S.ObjectNPC { ObjectID = id, NPCIndex = npc, Location = new Point(x, y) })
            : new ItemObject(new S.ObjectItem { ObjectID = id, Item = item, Location = new Point(x, y) }));

    private static List<Packet> Sent()
    {
        // Copies the queue and then clears it, so each call returns only what was queued since the
        // previous call or since Scene.
        List<Packet> sent = CEnvir.OutgoingPackets.ToList();
        CEnvir.OutgoingPackets.Clear();
        return sent;
    }

    private static void Done(GameScene scene)
    {
        // Config outlives the scene, so auto-hunt is switched off here rather than left on for
        // whatever runs next.
        Config.AutoHuntEnabled = false;
        scene.Dispose();
    }

    [Theory]
    [InlineData(true, 11u)]
    [InlineData(false, 10u)]
    public void TargetIsTheNearestFreeMonsterSkippingPassiveOnesWhenAsked(bool skipPassive, uint expected)
    {
        GameScene scene = Scene();
        try
        {
            // Distances in cells from 50,50: the deer and the pet hen are 1 away, the wild hen 3
            // and hen 13 is 6. With passive monsters skipped the deer gives way to the wild hen;
            // otherwise the deer wins as nearest. The pet loses in both cases because it has an
            // owner.
            Add(scene, 10, 51, 50, monster: 900);       // a passive deer next to the user
            Add(scene, 12, 51, 51, monster: 1);         // someone's pet hen, as near
            Add(scene, 11, 53, 50, monster: 1);         // a wild hen 3 cells away
            Add(scene, 13, 56, 50, monster: 1);         // at the edge of a warrior's 6-cell search: too far
            ((MonsterObject)scene.MapControl.FindObject(12)).PetOwner = "Yuki";
            Config.AutoHuntSkipPassiveMonsters = skipPassive;

            Assert.Equal(expected, scene.AutoHuntManager.SelectMonsterTarget(6).ObjectID);
            scene.MapControl.RemoveObject(10);
            scene.MapControl.RemoveObject(11);
            // Only the owned hen and the hen 6 cells away remain, and neither is eligible within a
            // range of 6, so no target is returned.
            Assert.Null(scene.AutoHuntManager.SelectMonsterTarget(6));
        }
        finally { Done(scene); }
    }

    [Theory]
    [InlineData(Rarity.Common, 3, true)]     // a common sword next to the user is picked up
    [InlineData(Rarity.Elite, 3, false)]     // below the minimum rarity it is left
    [InlineData(Rarity.Elite, 1, true)]      // a potion is picked up whatever the minimum
    [InlineData(Rarity.Common, 3, false, 0)] // with no pick-up radius the user walks onto it first
    public void PickUpFollowsTheRarityFilterAndIsNotResentAtOnce(Rarity minimum, int info, bool picked, int radius = 1)
    {
        GameScene scene = Scene();
        try
        {
            Config.MinPickupRarity = minimum;
            scene.User.Stats[Stat.PickUpRadius] = radius;
            // 51,51 is diagonal to the user, one cell away: inside a pick-up radius of 1 but not
            // of 0.
            Add(scene, 20, 51, 51, item: Item(info, 0));
            scene.AutoHuntManager.PickupItems();
            Assert.Equal(picked, Sent().OfType<C.PickUp>().Any());
            // CurrentPath is null when no walk is planned, which makes the comparison false. A
            // path ending on the item's cell should appear only when the radius is 0.
            Assert.Equal(radius == 0, scene.AutoHuntManager.CurrentPath?.Last().Location == new Point(51, 51));
            // Calling again at once must queue no packet at all.
            scene.AutoHuntManager.PickupItems();
            Assert.Empty(Sent());
        }
        finally { Done(scene); }
    }

    [Theory]
    [InlineData(5, true)]    // a superior ring beats the bag's cheapest item, which is dropped for it
    [InlineData(3, false)]   // a common sword of the same worth as the cheapest does not
    [InlineData(3, true, 0)] // but it does when it beats the worn sword, which stays on
    public void AFullBagDropsItsLowestValueItemOnlyForABetterOne(int floorInfo, bool replaced, int wornLevel = -1)
    {
        // The three items fill the three-slot bag: a level-3 sword in slot 0, a level-1 item 2 in
        // slot 1 and a level-2 item 4 in slot 2. Each replacing case expects slot 1 to be dropped.
        GameScene scene = Scene(Item(3, 0, level: 3), Item(2, 1, level: 1), Item(4, 2, level: 2));
        try
        {
            Config.AutoReplaceEnabled = true;
            // wornLevel -1 leaves the weapon slot empty; 0 equips a level-0 sword, which the
            // default level-1 sword on the floor beats.
            if (wornLevel >= 0) scene.Equipment[(int)EquipmentSlot.Weapon] = Item(3, (int)EquipmentSlot.Weapon, wornLevel);
            Add(scene, 20, 51, 50, item: Item(floorInfo, 0));
            scene.AutoHuntManager.PickupItems();
            List<Packet> sent = Sent();
            // This is the slot of the single ItemDrop, or null when none was sent; a second drop
            // would fail SingleOrDefault.
            Assert.Equal(replaced ? 1 : (int?)null, sent.OfType<C.ItemDrop>().SingleOrDefault()?.Link.Slot);
            // Dropping to make room and picking up are never sent in the same step.
            Assert.DoesNotContain(sent, x => x is C.PickUp);
        }
        finally { Done(scene); }
    }

    [Theory]
    [InlineData(49, 1)]      // below half: the first health potion in the bag (slot 1, after a mana potion)
    [InlineData(50, null)]   // at the threshold: none
    public void BelowTheThresholdTheFirstHealthPotionIsUsed(int hp, int? slot)
    {
        GameScene scene = Scene(Item(2, 0), Item(1, 1), Item(1, 2));
        try
        {
            Config.AutoHPPotionEnabled = Config.AutoMPPotionEnabled = true;
            Config.AutoHPPercent = 50;
            scene.User.CurrentHP = hp;
            // MP stays full at 100, so although mana potions are enabled only one ItemUse may
            // appear. HP 50 of 100 sits exactly on the 50 percent threshold and triggers nothing,
            // so the check is strictly below it.
            scene.AutoHuntManager.Update();
            Assert.Equal(slot, Sent().OfType<C.ItemUse>().SingleOrDefault()?.Link.Slot);
        }
        finally
        {
            Config.AutoHPPotionEnabled = Config.AutoMPPotionEnabled = false;
            Done(scene);
        }
    }

    [Theory]
    [InlineData(5, false)]   // within its 10 cells a wizard using skills stays where it is
    [InlineData(12, true)]   // beyond them it walks to the target
    public void ACasterUsingSkillsWalksOnlyWhenItsTargetIsOutOfRange(int distance, bool walks)
    {
        GameScene scene = Scene();
        try
        {
            // The class is switched after the scene is built, and a single Update both picks the
            // target and decides whether to walk.
            scene.User.Class = MirClass.Wizard;
            Config.AutoSkillEnabled = true;
            Add(scene, 10, 50 + distance, 50, monster: 1);
            scene.AutoHuntManager.Update();
            // The monster becomes the target even 12 cells away, so only the walking differs
            // between the cases.
            Assert.Equal(10u, scene.TargetObject?.ObjectID);
            Assert.Equal(walks, scene.AutoHuntManager.CurrentPath != null);
        }
        finally
        {
            Config.AutoSkillEnabled = false;
            Done(scene);
        }
    }

    [Fact]
    public void ThePathGoesAroundLivingPlayersMonstersAndNpcsButMayEndOnOne()
    {
        GameScene scene = Scene();
        try
        {
            // The NPC, the player and monster 22 fill column 51 from row 49 to row 51. Every
            // eight-way step changes X by at most one, so the route has to cross column 51 above
            // row 49 or below row 51.
            Add(scene, 20, 51, 49, npc: 10);
            scene.MapControl.AddObject(new PlayerObject(new S.ObjectPlayer { ObjectID = 21, Name = "Yuki", Location = new Point(51, 50) }));
            Add(scene, 22, 51, 51, monster: 1);
            Add(scene, 23, 52, 50, monster: 1);     // the goal
            List<Node> path = scene.AutoHuntManager.PathFinder.FindPath(new Point(50, 50), new Point(52, 50));
            Assert.Equal(5, path.Count);
            Assert.DoesNotContain(path, n => n.Location.X == 51 && Math.Abs(n.Location.Y - 50) <= 1);
            // The goal cell is occupied by monster 23, yet it is still the last node.
            Assert.Equal(new Point(52, 50), path.Last().Location);
        }
        finally { Done(scene); }
    }

    [Fact]
    public void GoLocationTeleportsByTheRingToTheChosenCell()
    {
        (Config.AutoHuntMapIndex, Config.AutoHuntLocationX, Config.AutoHuntLocationY) = (1, 74, 76);
        // The destination was written to Config before the scene was built; finally sets each
        // value back to -1.
        GameScene scene = Scene();
        try
        {
            // With SorceryRing at 1, the button asks for confirmation in a DXMessageBox, and only
            // its Yes sends the teleport.
            scene.User.Stats[Stat.SorceryRing] = 1;
            scene.AutoHuntBox.GoLocationButton.OnMouseClick(null);
            scene.Controls.OfType<DXMessageBox>().Single().YesButton.OnMouseClick(null);
            // Assert.Single runs over everything sent, so the teleport must be the only packet.
            C.TeleportRing teleport = Assert.IsType<C.TeleportRing>(Assert.Single(Sent()));
            Assert.Equal((1, new Point(74, 76)), (teleport.Index, teleport.Location));
        }
        finally
        {
            (Config.AutoHuntMapIndex, Config.AutoHuntLocationX, Config.AutoHuntLocationY) = (-1, -1, -1);
            Done(scene);
        }
    }

    [Fact]
    public void InTownItSellsBuysPotionsThenStoresAtTheRepairer()
    {
        // Leather armour (sold), a health potion (a type the merchant doesn't take), an iron ring (superior: stored).
        GameScene scene = Scene(Item(4, 0), Item(1, 1), Item(5, 2));
        try
        {
            Config.AutoSellInCityEnabled = Config.AutoBuyPotionsInCityEnabled = Config.AutoMoveToStorageInCityEnabled = true;
            Config.AutoSellRarityCommon = true;
            Config.AutoSellRaritySuperior = Config.AutoSellRarityElite = false;
            Config.AutoBuyHealthPotionCount = 5;
            Config.AutoBuyManaPotionCount = 3;
            scene.User.InSafeZone = true;
            Add(scene, 30, 52, 50, npc: 10);     // Merchant: a Sell entry page with potions
            Add(scene, 31, 50, 52, npc: 11);     // Storekeeper: a Repair entry page
            // After three steps exactly one NPCCall has gone out, and it goes to the merchant
            // rather than the storekeeper.
            for (int i = 0; i < 3; i++) scene.AutoHuntManager.Update();
            Assert.Equal(30u, Assert.Single(Sent().OfType<C.NPCCall>()).ObjectID);

            // Page 20 plays the merchant's reply; within this one call the manager sells, buys and
            // then closes the dialog.
            scene.AutoHuntManager.OnNPCDialogOpened(Globals.NPCPageList.Binding.First(x => x.Index == 20));
            List<Packet> sent = Sent();
            // Only the common armour in slot 0 is sold. Superior items are not on the sell list,
            // and the potion is a type the merchant does not take.
            Assert.Equal(new[] { 0 }, Assert.Single(sent.OfType<C.NPCSell>()).Links.Select(x => x.Slot));
            // One NPCBuy per potion kind, each carrying its configured count: 5, then 3.
            Assert.Equal(new[] { "1x5", "2x3" }, sent.OfType<C.NPCBuy>().Select(x => $"{x.Index}x{x.Amount}"));
            Assert.IsType<C.NPCClose>(sent.Last());

            for (int i = 0; i < 2; i++) scene.AutoHuntManager.Update();
            Assert.Equal(31u, Assert.Single(Sent().OfType<C.NPCCall>()).ObjectID);
            // Four empty storage slots are in place and shown before page 21 arrives, so the move
            // can target slot 0.
            scene.SetStorage(new S.StorageItems { Size = 4 });
            scene.StorageBox.Visible = true;
            scene.AutoHuntManager.OnNPCDialogOpened(Globals.NPCPageList.Binding.First(x => x.Index == 21));
            scene.AutoHuntManager.Update();
            C.ItemMove move = Assert.Single(Sent().OfType<C.ItemMove>());
            // The superior ring goes from bag slot 2 to the first storage slot; the potion is not
            // moved.
            Assert.Equal((GridType.Inventory, 2, GridType.Storage, 0), (move.FromGrid, move.FromSlot, move.ToGrid, move.ToSlot));
        }
        finally { Done(scene); }
    }

    [Fact]
    public void ANewTownVisitLooksForTheShopAgain()
    {
        GameScene scene = Scene(Item(4, 0));
        try
        {
            // Potion buying stays off, as Scene left it, so the visit is the merchant and then the
            // storekeeper.
            Config.AutoSellInCityEnabled = Config.AutoMoveToStorageInCityEnabled = Config.AutoSellRarityCommon = true;
            scene.User.InSafeZone = true;
            Add(scene, 30, 52, 50, npc: 10);     // Merchant
            Add(scene, 31, 50, 52, npc: 11);     // Storekeeper
            for (int i = 0; i < 3; i++) scene.AutoHuntManager.Update();
            scene.AutoHuntManager.OnNPCDialogOpened(Globals.NPCPageList.Binding.First(x => x.Index == 20));
            for (int i = 0; i < 2; i++) scene.AutoHuntManager.Update();
            Assert.Equal(new[] { 30u, 31u }, Sent().OfType<C.NPCCall>().Select(x => x.ObjectID));
            // The storekeeper answers with a page that isn't its Repair page, which ends the visit.
            scene.AutoHuntManager.OnNPCDialogOpened(Globals.NPCPageList.Binding.First(x => x.Index == 20));
            // This Update runs after the storekeeper's non-Repair page has ended the visit.
            scene.AutoHuntManager.Update();

            scene.User.InSafeZone = false;
            // Leaving the safe zone for one Update and then re-entering it starts a fresh visit.
            scene.AutoHuntManager.Update();
            scene.User.InSafeZone = true;
            // Drains whatever the first visit and the trip out queued.
            Sent();
            for (int i = 0; i < 3; i++) scene.AutoHuntManager.Update();
            // The merchant is called again, so the progress of the first visit did not carry over.
            Assert.Equal(30u, Assert.Single(Sent().OfType<C.NPCCall>()).ObjectID);
        }
        finally { Done(scene); }
    }
}
