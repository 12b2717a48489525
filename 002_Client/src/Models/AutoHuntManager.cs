/*
 * Runs an automatic hunting loop for the local player through repeated calls to Update. Each call
 * can revive the player, choose and attack a monster, plan a path with PathFinder and take one
 * move along it, pick up loot, drink potions and read skill books. While the player stands in a
 * safe zone with any city option on, Update instead steps a small state machine: walk to a shop
 * NPC to sell and buy potions, then walk to a repair NPC and move items into storage.
 * OnNPCDialogOpened moves that machine past the states that wait for a dialog. Combat, roaming,
 * pickup and the city routine all share CurrentPath, and a null or empty path means no walk is in
 * progress.
 */
using Client.Envir;
using Client.Controls;
using Client.Scenes;
using Client.Scenes.Views;
using Library;
using Library.Network.ClientPackets;
using Library.SystemModels;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Library.Network;

namespace Client.Models
{
    /// <summary>
    /// Holds the auto-hunt state for one GameScene. Almost every action only enqueues a client
    /// packet, and timestamp fields pace how often each action may repeat.
    /// </summary>
    public class AutoHuntManager
    {
        /// <summary>
        /// The scene whose user, inventory, equipment, target and UI boxes the routines read and
        /// update.
        /// </summary>
        private readonly GameScene Game;
        private readonly MapControl MapControl;

        /// <summary>
        /// Holds the earliest time of the next survival action, not the time of the last one.
        /// Revive uses it with a 2 second gap and potion checks use it with a 500 ms gap, so the
        /// two share one timer.
        /// </summary>
        private DateTime LastAutoSurvivalTime = DateTime.MinValue;
        /// <summary>
        /// Earliest time the next book may be tried, pushed 1 second ahead by each attempt.
        /// </summary>
        private DateTime LastAutoBookTime = DateTime.MinValue;

        // City routine (sell/buy/storage) state
        private CityRoutineState _cityRoutineState = CityRoutineState.Idle;
        /// <summary>
        /// Safe-zone status seen by the previous Update; it lets Update detect the first call after
        /// the player leaves a safe zone.
        /// </summary>
        private bool _lastInSafeZone;
        /// <summary>
        /// Set when the city routine reaches Done. While it is true the routine stays Idle, so it
        /// runs once per stay in a safe zone and not on every tick.
        /// </summary>
        private bool _cityRoutineRanThisStay;
        /// <summary>
        /// The NPC that the walk and call states move toward; it is chosen in FindSellNPC or
        /// FindRepairNPC.
        /// </summary>
        private NPCObject _cityRoutineTargetNPC;
        /// <summary>
        /// Earliest time of the next storage move, spaced 300 ms apart.
        /// </summary>
        private DateTime _lastStorageMoveTime = DateTime.MinValue;

        /// <summary>
        /// The normal order is Idle, FindSellNPC, WalkToSellNPC, CalledSellNPC, FindRepairNPC,
        /// WalkToRepairNPC, CalledRepairNPC, Storing, Done, then back to Idle. A Find state that
        /// finds no NPC or no path skips ahead to FindRepairNPC or Done.
        /// </summary>
        private enum CityRoutineState
        {
            Idle,
            FindSellNPC,
            WalkToSellNPC,
            /// <summary>
            /// ProcessCityRoutine has no branch for this state. Only OnNPCDialogOpened leaves it,
            /// once a Sell dialog arrives.
            /// </summary>
            CalledSellNPC,
            FindRepairNPC,
            WalkToRepairNPC,
            /// <summary>
            /// Like CalledSellNPC, this state waits for OnNPCDialogOpened. Any dialog that opens
            /// here ends the wait.
            /// </summary>
            CalledRepairNPC,
            Storing,
            Done
        }

        /// <summary>
        /// Plans walking routes for combat, roaming, pickup and the city routine.
        /// </summary>
        public PathFinder PathFinder { get; set; }
        /// <summary>
        /// An ordered list of nodes from the user's cell to the goal. AutoWalkPath finds the user's
        /// current cell in the list on every step and drops the list once the user reaches the end
        /// or strays off it.
        /// </summary>
        public List<Node> CurrentPath { get; set; }

        /// <summary>
        /// True while a walk is pending, meaning this manager is issuing moves.
        /// </summary>
        public bool IsControllingInput => CurrentPath != null && CurrentPath.Count > 0;

        public AutoHuntManager(GameScene game)
        {
            Game = game;
            MapControl = game.MapControl;
            // A cell counts as walkable only if it is valid and not occupied at the moment of the
            // search. A path therefore reflects where objects stood then, and a creature that
            // moves later can block it; AutoWalkPath then drops the path.
            PathFinder = new PathFinder(cell => MapControl.ValidCell(cell) && !MapControl.Occupied(cell), 50);
        }

        /// <summary>
        /// Resets the path, the survival timer and the routine state. Unlike StopAutoHunt it leaves
        /// _cityRoutineTargetNPC set, and Find states overwrite that field before they use it.
        /// </summary>
        public void InitAutoHunt()
        {
            CurrentPath?.Clear();
            CurrentPath = null;
            // MinValue lets the first revive or potion check run at once rather than waiting for
            // an old deadline.
            LastAutoSurvivalTime = DateTime.MinValue;
            _cityRoutineState = CityRoutineState.Idle;
        }

        /// <summary>
        /// Clears every piece of walking and routine state, so the next Update starts from Idle
        /// with no path.
        /// </summary>
        public void StopAutoHunt()
        {
            CurrentPath?.Clear();
            CurrentPath = null;
            LastAutoSurvivalTime = DateTime.MinValue;
            _cityRoutineState = CityRoutineState.Idle;
            _cityRoutineTargetNPC = null;
        }

        /// <summary>
        /// Resets only the routine state and its NPC. The current path and _cityRoutineRanThisStay
        /// are kept, so a finished stay is not run again.
        /// </summary>
        public void ClearAutoSellBuyState()
        {
            _cityRoutineState = CityRoutineState.Idle;
            _cityRoutineTargetNPC = null;
        }

        /// <summary>
        /// A negative AI value alone marks a monster as passive. Otherwise its image is matched
        /// against a fixed set, and any other image counts as not passive.
        /// </summary>
        public static bool IsPassiveMonster(MonsterObject monster)
        {
            if (monster.MonsterInfo.AI < 0) return true;
            // These image values are used exactly as they stand; nothing here ties them to
            // particular monsters.
            switch (monster.MonsterInfo.Image)
            {
                case (MonsterImage)30:
                case (MonsterImage)31:
                case (MonsterImage)36:
                case (MonsterImage)68:
                case (MonsterImage)129:
                case (MonsterImage)131:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// With seconds above 0 the combat window is extended past CombatTime. For example, seconds
        /// = 5 keeps this true until 5 s after CombatTime, while 0 is true only before CombatTime
        /// itself.
        /// </summary>
        public bool IsInCombat(int seconds = 0)
        {
            if (seconds > 0)
                return CEnvir.Now < GameScene.Game.User.CombatTime.AddSeconds(seconds);
            return CEnvir.Now < GameScene.Game.User.CombatTime;
        }

        /// <summary>
        /// Returns the distance to an attackable target, or null if there is none. The selected
        /// TargetObject is preferred over the object under the mouse, and the mouse object is
        /// checked only when the first fails CanAttackTarget.
        /// </summary>
        public int? HasCurrentTarget()
        {
            GameScene game = GameScene.Game;
            MapObject target = null;
            if (MapObject.TargetObject != null && game.CanAttackTarget(MapObject.TargetObject))
                target = MapObject.TargetObject;
            else if (game.MouseObject != null && game.CanAttackTarget(game.MouseObject))
                target = game.MouseObject;
            if (target != null)
                return Functions.Distance(game.User.CurrentLocation, target.CurrentLocation);
            return null;
        }

        /// <summary>
        /// Writes the whole path as coordinate pairs on one console line and writes nothing for a
        /// null or empty path.
        /// </summary>
        private void LogPathNodes(string prefix, List<Node> path)
        {
            if (path == null || path.Count == 0)
                return;
            string nodes = string.Join(", ", path.Select(n => $"({n.Location.X},{n.Location.Y})"));
            System.Console.WriteLine($"[AutoHunt] [{prefix}] Path set: {path.Count} nodes: {nodes}");
        }

        /// <summary>
        /// Formats one move trace line and passes it to Log.
        /// </summary>
        private void LogMoveState(string reason, UserObject user, Point current, Point nextWayPoint, Point destination, MirDirection dir, int stepToSend)
        {
            Log($"[AutoWalkPath] {reason} | cur({current.X},{current.Y}) next({destination.X},{destination.Y}) dir {dir} step {stepToSend}");
        }

        /// <summary>
        /// Adds the AutoHunt prefix to every console message written by this manager.
        /// </summary>
        private static void Log(string message)
        {
            System.Console.WriteLine($"[AutoHunt] {message}");
        }

        /// <summary>
        /// A per-tick driver. Each early return ends the tick, so the city routine and death
        /// handling take priority over combat, walking, pickup, potions and books.
        /// </summary>
        public void Update()
        {
            // Nothing runs unless auto-hunt is enabled, a user exists and AutoTime is above zero.
            if (!Config.AutoHuntEnabled || Game?.User == null || Game.User.AutoTime <= 0)
                return;

            // In a safe zone with any city option on, the routine replaces hunting for this call.
            // Recording the zone status lets a later call detect leaving it.
            if (Game.User.InSafeZone && (Config.AutoSellInCityEnabled || Config.AutoBuyPotionsInCityEnabled || Config.AutoMoveToStorageInCityEnabled))
            {
                ProcessCityRoutine();
                _lastInSafeZone = true;
                return;
            }

            // A routine already under way continues outside the safe zone until it returns to Idle
            // or Done. An example is a walk to an NPC whose route leaves the zone; hunting waits
            // until the routine ends.
            if ((Config.AutoSellInCityEnabled || Config.AutoBuyPotionsInCityEnabled || Config.AutoMoveToStorageInCityEnabled) &&
                _cityRoutineState != CityRoutineState.Idle && _cityRoutineState != CityRoutineState.Done)
            {
                ProcessCityRoutine();
                return;
            }

            // This is the first call after leaving a safe zone, so the per-stay flag is cleared
            // and the next visit runs the routine again.
            if (_lastInSafeZone)
                _cityRoutineRanThisStay = false;
            _lastInSafeZone = false;

            // While the user is dead, a TownRevive is sent at most once every 2 seconds and
            // nothing else runs.
            if (Config.AutoReviveEnabled && Game.User.Dead)
            {
                // Sharing LastAutoSurvivalTime with ProcessAutoSurvival means that after a revive
                // the first potion check can wait up to the 2 second revive gap.
                if (CEnvir.Now >= LastAutoSurvivalTime) { CEnvir.Enqueue(new TownRevive()); LastAutoSurvivalTime = CEnvir.Now.AddSeconds(2); }
                return;
            }

            // A new target is searched for only when the current one can no longer be attacked, so
            // an existing fight is not swapped for a closer monster.
            if (!Game.CanAttackTarget(Game.TargetObject))
                FindTarget();

            if (Game.CanAttackTarget(Game.TargetObject))
            {
                // Wizards and Taoists are treated as casters; every other class fights in melee.
                bool useMagic = Game.User.Class == MirClass.Wizard || Game.User.Class == MirClass.Taoist;
                // The range is 10 for casters with AutoSkill and 1 (adjacent) otherwise. For
                // example, a Warrior 2 cells away walks closer, while a Wizard with AutoSkill 8
                // cells away casts from where it stands.
                int attackRange = useMagic && Config.AutoSkillEnabled ? 10 : 1;

                int distance = Functions.Distance(Game.User.CurrentLocation, Game.TargetObject.CurrentLocation);
                if (distance <= attackRange)
                {
                    // Casters aim their magic at the target; for other classes the magic target is
                    // cleared.
                    GameScene.Game.MagicObject = useMagic ? Game.TargetObject : null;
                    if (useMagic && Config.AutoSkillEnabled)
                        Game.AutoSkillBox?.AutoSkills();

                    // When the target is within 2 cells and the user knows any magic, the pending
                    // walk is dropped so the user stops and fights. For example, a caster whose
                    // target is at distance 2 stops even if its path went further.
                    if (distance < 3 && Game.User.Magics != null && Game.User.Magics.Count > 0)
                    {
                        CurrentPath?.Clear();
                        CurrentPath = null;
                    }
                }

                // Out of attack range, a path to the target is planned; none is while one is pending,
                // so an existing walk is never cut short here.
                if (distance > attackRange)
                {
                    // ChangeAutoFightLocation clears the target when no path exists, and the next
                    // Update then searches again.
                    if (CurrentPath == null || CurrentPath.Count == 0)
                        ChangeAutoFightLocation();
                }
            }

            // With no attackable target and no walk pending, the user roams toward a random nearby
            // point to find monsters.
            if (!Game.CanAttackTarget(Game.TargetObject) && (CurrentPath == null || CurrentPath.Count == 0))
                RandomJump();

            // Walking comes after every path decision, so a path set earlier in this same call
            // gets its first step at once.
            if (CurrentPath != null && CurrentPath.Count > 0)
                AutoWalkPath();

            // These three run on every call that reaches this point, whether or not there is a
            // fight, and each has its own throttle.
            PickupItems();
            ProcessAutoSurvival();
            TryAutoUseBook();
        }

        /// <summary>True if any page in the NPC dialog tree has the requested DialogType.</summary>
        private static bool NPCInfoHasDialogType(NPCInfo info, NPCDialogType type)
        {
            NPCPage entry = info?.EntryPage;
            if (entry == null)
                return false;
            // Breadth-first search over every page reachable through success pages, button
            // destinations and check fail pages. The visited set stops pages that link back to
            // each other from looping forever.
            var visited = new System.Collections.Generic.HashSet<NPCPage>();
            var queue = new System.Collections.Generic.Queue<NPCPage>();
            queue.Enqueue(entry);
            while (queue.Count > 0)
            {
                NPCPage p = queue.Dequeue();
                // Null links and pages already seen are skipped. The visited test happens on
                // dequeue, so a page queued twice is still examined only once.
                if (p == null || visited.Contains(p))
                    continue;
                visited.Add(p);
                if (p.DialogType == type)
                    return true;
                if (p.SuccessPage != null)
                    queue.Enqueue(p.SuccessPage);
                if (p.Buttons != null)
                    foreach (NPCButton b in p.Buttons)
                        if (b?.DestinationPage != null)
                            queue.Enqueue(b.DestinationPage);
                if (p.Checks != null)
                    foreach (NPCCheck c in p.Checks)
                        if (c?.FailPage != null)
                            queue.Enqueue(c.FailPage);
            }
            return false;
        }

        /// <summary>True if NPC has a general store (Buy From Player) on the entry page. Shop tab indicator only appears on entry page, not on Select Item Type page.</summary>
        private static bool NPCInfoEntryPageCanBuyFromPlayer(NPCInfo info)
        {
            NPCPage entry = info?.EntryPage;
            if (entry == null)
                return false;
            // Only an entry page that is itself a Sell dialog and lists at least one item type
            // counts as a store that buys from the player.
            if (entry.DialogType != NPCDialogType.Sell)
                return false;
            return entry.Types != null && entry.Types.Count > 0;
        }

        /// <summary>True if the NPC page has at least one item that has HP and/or Mana potion stats (potion shop).</summary>
        private static bool NPCPageHasBuyableGoods(NPCPage page)
        {
            if (page?.Goods == null || page.Goods.Count == 0)
                return false;
            foreach (NPCGood g in page.Goods)
            {
                // Goods with no item or no stats cannot be potions and are skipped.
                if (g?.Item?.Stats == null)
                    continue;
                // ContainsKey is checked before the indexer, and a stat of zero or less does not
                // count. One health or mana good is enough to return true.
                if ((g.Item.Stats.Values.ContainsKey(Stat.Health) && g.Item.Stats[Stat.Health] > 0) ||
                    (g.Item.Stats.Values.ContainsKey(Stat.Mana) && g.Item.Stats[Stat.Mana] > 0))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A linear scan over nearby objects for the closest NPC whose entry page is a selling
        /// store. With requireBuyableGoods set, the entry page must also stock a potion. Strict
        /// less-than keeps the first NPC found when distances tie.
        /// </summary>
        private NPCObject FindNearestNPCForSellBuy(bool requireBuyableGoods)
        {
            NPCObject best = null;
            int bestDist = int.MaxValue;
            Point userLoc = MapControl.User.CurrentLocation;
            foreach (NPCObject ob in MapControl.Objects.OfType<NPCObject>().Where(ob => ob.NPCInfo != null))
            {
                if (!NPCInfoEntryPageCanBuyFromPlayer(ob.NPCInfo))
                    continue;
                if (requireBuyableGoods && !NPCPageHasBuyableGoods(ob.NPCInfo.EntryPage))
                    continue;
                int d = Functions.Distance(userLoc, ob.CurrentLocation);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = ob;
                }
            }
            return best;
        }

        /// <summary>
        /// Same nearest-NPC scan, but the dialog type may appear anywhere in the NPC's page tree,
        /// not only on the entry page.
        /// </summary>
        private NPCObject FindNearestNPCWithDialog(NPCDialogType type)
        {
            NPCObject best = null;
            int bestDist = int.MaxValue;
            Point userLoc = MapControl.User.CurrentLocation;
            foreach (MapObject ob in MapControl.Objects)
            {
                if (!(ob is NPCObject npc) || npc.NPCInfo == null)
                    continue;
                if (!NPCInfoHasDialogType(npc.NPCInfo, type))
                    continue;
                int d = Functions.Distance(userLoc, npc.CurrentLocation);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = npc;
                }
            }
            return best;
        }

        /// <summary>Called when an NPC dialog page is opened. Drives sell → buy potions → close → repair NPC → storage.</summary>
        public void OnNPCDialogOpened(NPCPage page)
        {
            if (page == null)
                return;

            // Acts only when the routine called a shop NPC and the page that opened is a Sell
            // dialog. Any other page leaves the state unchanged, so the routine keeps waiting.
            if (_cityRoutineState == CityRoutineState.CalledSellNPC && page.DialogType == NPCDialogType.Sell)
            {
                if (Config.AutoSellInCityEnabled)
                {
                    // An NPC with no listed types sets no type limit, so every sellable item that
                    // passes the other tests is offered.
                    var sellTypes = page.Types?.Select(x => x.ItemType).ToList() ?? new List<ItemType>();
                    var toSell = new List<CellLinkInfo>();
                    for (int i = 0; i < Game.Inventory.Length; i++)
                    {
                        ClientUserItem item = Game.Inventory[i];
                        // Empty slots and items marked as not sellable are skipped first.
                        if (item == null || !item.Info.CanSell)
                            continue;
                        // An item is offered only when its rarity's sell option is on. Items of
                        // any other rarity stay in the bag.
                        bool sellRarity = (item.Info.Rarity == Rarity.Common && Config.AutoSellRarityCommon) ||
                                          (item.Info.Rarity == Rarity.Superior && Config.AutoSellRaritySuperior) ||
                                          (item.Info.Rarity == Rarity.Elite && Config.AutoSellRarityElite);
                        if (!sellRarity)
                            continue;
                        if (sellTypes.Count > 0 && !sellTypes.Contains(item.Info.ItemType))
                            continue;
                        // Locked items are never offered, whatever their rarity.
                        if ((item.Flags & UserItemFlags.Locked) == UserItemFlags.Locked)
                            continue;
                        // The whole stack in the slot is sold, because Count is the item's full
                        // count.
                        toSell.Add(new CellLinkInfo { GridType = GridType.Inventory, Slot = item.Slot, Count = item.Count });
                    }
                    // All chosen slots go in one NPCSell packet, and no packet is sent when
                    // nothing qualifies.
                    if (toSell.Count > 0)
                        CEnvir.Enqueue(new NPCSell { Links = toSell });
                }

                // The first good with positive Health and the first with positive Mana, in page
                // order, are bought in the configured amounts. A count of zero turns off that
                // purchase.
                if (Config.AutoBuyPotionsInCityEnabled && page.Goods != null && page.Goods.Count > 0)
                {
                    NPCGood healthPotion = null;
                    NPCGood manaPotion = null;
                    foreach (NPCGood g in page.Goods)
                    {
                        if (g?.Item == null) continue;
                        if (healthPotion == null && g.Item.Stats != null && g.Item.Stats.Values.ContainsKey(Stat.Health) && g.Item.Stats[Stat.Health] > 0)
                            healthPotion = g;
                        if (manaPotion == null && g.Item.Stats != null && g.Item.Stats.Values.ContainsKey(Stat.Mana) && g.Item.Stats[Stat.Mana] > 0)
                            manaPotion = g;
                    }
                    if (healthPotion != null && Config.AutoBuyHealthPotionCount > 0)
                        CEnvir.Enqueue(new NPCBuy { Index = healthPotion.Index, Amount = Config.AutoBuyHealthPotionCount, GuildFunds = false });
                    if (manaPotion != null && Config.AutoBuyManaPotionCount > 0)
                        CEnvir.Enqueue(new NPCBuy { Index = manaPotion.Index, Amount = Config.AutoBuyManaPotionCount, GuildFunds = false });
                }

                // The dialog is closed after the sell and buy packets are queued. The routine goes
                // on to the repair NPC only when storage moving is enabled, because the repair
                // step exists to reach storage.
                CEnvir.Enqueue(new NPCClose());
                _cityRoutineState = Config.AutoMoveToStorageInCityEnabled ? CityRoutineState.FindRepairNPC : CityRoutineState.Done;
                _cityRoutineTargetNPC = null;
                return;
            }

            // A Repair dialog leads into Storing. Any other dialog ends the routine without
            // storing.
            if (_cityRoutineState == CityRoutineState.CalledRepairNPC)
            {
                _cityRoutineState = page.DialogType == NPCDialogType.Repair ? CityRoutineState.Storing : CityRoutineState.Done;
                return;
            }
        }

        /// <summary>
        /// Takes one state step per call. Walk states also take at most one move per call through
        /// AutoWalkPath, so a trip to an NPC spreads over many Updates.
        /// </summary>
        private void ProcessCityRoutine()
        {
            bool needSellBuy = Config.AutoSellInCityEnabled || Config.AutoBuyPotionsInCityEnabled;
            bool needStorage = Config.AutoMoveToStorageInCityEnabled;

            // With every city option off, the machine falls back to Idle and does nothing.
            if (!needSellBuy && !needStorage)
            {
                _cityRoutineState = CityRoutineState.Idle;
                return;
            }

            // Idle only picks the first state and returns, so real work starts on the next call.
            // Once the stay is marked as run, Idle stays Idle.
            if (_cityRoutineState == CityRoutineState.Idle)
            {
                if (!_cityRoutineRanThisStay && needSellBuy)
                    _cityRoutineState = CityRoutineState.FindSellNPC;
                else if (!_cityRoutineRanThisStay && needStorage)
                    _cityRoutineState = CityRoutineState.FindRepairNPC;
                return;
            }

            // Done takes one call: it marks this stay as finished and returns to Idle.
            if (_cityRoutineState == CityRoutineState.Done)
            {
                _cityRoutineRanThisStay = true;
                _cityRoutineState = CityRoutineState.Idle;
                return;
            }

            if (_cityRoutineState == CityRoutineState.FindSellNPC)
            {
                // When buying is on, a store that stocks potions is preferred. Any selling store
                // is the fallback, so selling can still happen where no potions are sold.
                _cityRoutineTargetNPC = Config.AutoBuyPotionsInCityEnabled ? FindNearestNPCForSellBuy(requireBuyableGoods: true) : null;
                if (_cityRoutineTargetNPC == null)
                    _cityRoutineTargetNPC = FindNearestNPCForSellBuy(requireBuyableGoods: false);
                // With no shop in view, the sell step is skipped and the routine goes on to
                // storage or finishes.
                if (_cityRoutineTargetNPC == null)
                {
                    _cityRoutineState = needStorage ? CityRoutineState.FindRepairNPC : CityRoutineState.Done;
                    return;
                }
                CurrentPath = PathFinder.FindPath(MapControl.User.CurrentLocation, _cityRoutineTargetNPC.CurrentLocation);
                // An unreachable shop is treated the same as a missing one.
                if (CurrentPath == null || CurrentPath.Count == 0)
                {
                    _cityRoutineState = needStorage ? CityRoutineState.FindRepairNPC : CityRoutineState.Done;
                    return;
                }
                _cityRoutineState = CityRoutineState.WalkToSellNPC;
                return;
            }

            if (_cityRoutineState == CityRoutineState.WalkToSellNPC && _cityRoutineTargetNPC != null)
            {
                // Being within 2 cells is close enough to call the NPC. The path is dropped and
                // the state waits for the dialog that OnNPCDialogOpened handles.
                if (Functions.Distance(MapControl.User.CurrentLocation, _cityRoutineTargetNPC.CurrentLocation) <= 2)
                {
                    CEnvir.Enqueue(new NPCCall { ObjectID = _cityRoutineTargetNPC.ObjectID });
                    CurrentPath = null;
                    _cityRoutineState = CityRoutineState.CalledSellNPC;
                }
                else if (CurrentPath == null)
                    _cityRoutineState = CityRoutineState.FindSellNPC;
                else
                    AutoWalkPath();
                return;
            }

            if (_cityRoutineState == CityRoutineState.FindRepairNPC)
            {
                // The repair NPC is found by searching the whole dialog tree, because a Repair
                // page may sit behind buttons rather than on the entry page.
                _cityRoutineTargetNPC = FindNearestNPCWithDialog(NPCDialogType.Repair);
                if (_cityRoutineTargetNPC == null)
                {
                    _cityRoutineState = CityRoutineState.Done;
                    return;
                }
                CurrentPath = PathFinder.FindPath(MapControl.User.CurrentLocation, _cityRoutineTargetNPC.CurrentLocation);
                if (CurrentPath == null || CurrentPath.Count == 0)
                {
                    _cityRoutineState = CityRoutineState.Done;
                    return;
                }
                _cityRoutineState = CityRoutineState.WalkToRepairNPC;
                return;
            }

            // Mirrors the sell walk: call the NPC within 2 cells, search again if the path was
            // dropped, otherwise take one step.
            if (_cityRoutineState == CityRoutineState.WalkToRepairNPC && _cityRoutineTargetNPC != null)
            {
                if (Functions.Distance(MapControl.User.CurrentLocation, _cityRoutineTargetNPC.CurrentLocation) <= 2)
                {
                    CEnvir.Enqueue(new NPCCall { ObjectID = _cityRoutineTargetNPC.ObjectID });
                    CurrentPath = null;
                    _cityRoutineState = CityRoutineState.CalledRepairNPC;
                }
                else if (CurrentPath == null)
                    _cityRoutineState = CityRoutineState.FindRepairNPC;
                else
                    AutoWalkPath();
                return;
            }

            // Moves one item per call, at most once every 300 ms.
            if (_cityRoutineState == CityRoutineState.Storing)
            {
                if (CEnvir.Now < _lastStorageMoveTime)
                    return;
                // The timer is pushed ahead before the visibility check, so a storage window that
                // is not yet open is polled only every 300 ms.
                _lastStorageMoveTime = CEnvir.Now.AddMilliseconds(300);

                // Nothing is moved until the storage window is visible.
                if (!Game.StorageBox.IsVisible)
                    return;

                int? invSlot = null;
                int? storageSlot = null;
                for (int i = 0; i < Game.Inventory.Length; i++)
                {
                    ClientUserItem item = Game.Inventory[i];
                    if (item == null)
                        continue;
                    // Items whose rarity is set for selling are left in the bag here.
                    bool sellRarity = (item.Info.Rarity == Rarity.Common && Config.AutoSellRarityCommon) ||
                                      (item.Info.Rarity == Rarity.Superior && Config.AutoSellRaritySuperior) ||
                                      (item.Info.Rarity == Rarity.Elite && Config.AutoSellRarityElite);
                    if (sellRarity)
                        continue;
                    // The first Superior or Elite item not set for selling is chosen. For example,
                    // with superior selling off, a Superior item is stored; with it on, the item
                    // stays in the bag. Common items are never stored.
                    if (item.Info.Rarity == Rarity.Superior || item.Info.Rarity == Rarity.Elite)
                    {
                        invSlot = i;
                        break;
                    }
                }

                // With nothing left to store, the dialog is closed and the routine ends.
                if (!invSlot.HasValue)
                {
                    CEnvir.Enqueue(new NPCClose());
                    _cityRoutineState = CityRoutineState.Done;
                    _cityRoutineTargetNPC = null;
                    return;
                }

                var grid = Game.StorageBox.Grid?.Grid;
                // Without a storage grid the routine ends without sending NPCClose.
                if (grid == null)
                {
                    _cityRoutineState = CityRoutineState.Done;
                    return;
                }
                // Items go into the first empty storage cell.
                for (int i = 0; i < grid.Length; i++)
                {
                    if (grid[i].Item == null)
                    {
                        storageSlot = i;
                        break;
                    }
                }

                // When storage is full, the dialog is closed and the routine ends, and the rest of
                // the items stay in the bag.
                if (!storageSlot.HasValue)
                {
                    CEnvir.Enqueue(new NPCClose());
                    _cityRoutineState = CityRoutineState.Done;
                    _cityRoutineTargetNPC = null;
                    return;
                }

                // MergeItem is false, so the item lands in the empty cell. Once the move is
                // applied the inventory slot empties and a later call picks the next candidate.
                CEnvir.Enqueue(new ItemMove
                {
                    FromGrid = GridType.Inventory,
                    ToGrid = GridType.Storage,
                    FromSlot = invSlot.Value,
                    ToSlot = storageSlot.Value,
                    MergeItem = false
                });
            }
        }

        /// <summary>
        /// Find a target without moving
        /// </summary>
        public void FindTarget()
        {
            UserObject user = Game.User;
            MapObject ob = null;

            // Casters search up to 15 cells and every other class up to 6.
            switch (user.Class)
            {
                case MirClass.Wizard:
                case MirClass.Taoist:
                    ob = SelectMonsterTarget(15);
                    break;
                default:
                    ob = SelectMonsterTarget(6);
                    break;
            }

            // A new target drops the current path, so Update plans a fresh walk toward it. When
            // nothing is found, the old TargetObject is left as it was.
            if (ob != null)
            {
                Log($"Find Target - Target:{ob.Name} - {ob.CurrentLocation}");
                Game.TargetObject = ob;
                CurrentPath?.Clear();
                CurrentPath = null;
                return;
            }
        }

        /// <summary>
        /// Select a monster target
        /// </summary>
        public MapObject SelectMonsterTarget(int searchRange = 10)
        {
            MapObject target = null;
            int range = searchRange;

            // Pets (any monster with a PetOwner) and monsters that cannot be attacked are never
            // chosen.
            foreach (var ob in MapControl.Objects.OfType<MonsterObject>().Where(ob => string.IsNullOrEmpty(ob.PetOwner) && Game.CanAttackTarget(ob)))
            {
                if (Config.AutoHuntSkipPassiveMonsters && IsPassiveMonster(ob))
                    continue;

                int distance = Functions.Distance(MapControl.User.CurrentLocation, ob.CurrentLocation);

                // An adjacent monster wins at once and ends the scan.
                if (distance == 1)
                {
                    target = ob;
                    break;
                }

                // Range starts at searchRange and shrinks to each closer hit, so a monster must be
                // strictly nearer than searchRange. For example, with range 6 and monsters at 5
                // and 3, the one at 3 is chosen, and a monster exactly 6 away is ignored.
                if (distance < range)
                {
                    range = distance;
                    target = ob;
                }
            }
            return target;
        }

        /// <summary>
        /// Change current fight location
        /// </summary>
        public void ChangeAutoFightLocation()
        {
            // Update calls this only after CanAttackTarget passed for TargetObject.
            MapObject ob = Game.TargetObject;
            var path = PathFinder.FindPath(MapControl.User.CurrentLocation, ob.CurrentLocation);
            if (path == null || path.Count == 0)
            {
                Log($"[ChangeAutoFightLocation] Can't find path to target ({ob.CurrentLocation.X},{ob.CurrentLocation.Y})");
                // Without a path the target and mouse object are cleared, and the next Update
                // searches for another monster.
                Game.TargetObject = null;
                Game.MouseObject = null;
                return;
            }
            LogPathNodes("ChangeAutoFightLocation", path);
            // The new path is stored for AutoWalkPath to follow from the next step on.
            CurrentPath = path;
        }

        /// <summary>
        /// Random Jump when AutoFight is enabled and no target is found.
        /// </summary>
        private void RandomJump()
        {
            // A destination close enough to pass the 5-cell InRange check is discarded, and a
            // later call draws another one.
            Point destination = GetNextSearchLocation();
            if (Functions.InRange(destination, MapControl.User.CurrentLocation, 5))
                return;
            var path = PathFinder.FindPath(MapControl.User.CurrentLocation, destination);
            // If no path is found, CurrentPath stays empty and the next call tries a new random
            // point.
            if (path != null && path.Count > 0)
            {
                LogPathNodes("RandomJump", path);
                CurrentPath = path;
            }
        }

        private Point GetNextSearchLocation()
        {
            Random rand = CEnvir.Random;
            // Random.Next excludes its upper bound. turn is 0 to 7, giving one of eight directions
            // rotated from Up, and distance is 5 to 14 cells.
            int turn = rand.Next(0, 8);
            int distance = rand.Next(5, 15);
            return Functions.Move(MapControl.User.CurrentLocation, Functions.ShiftDirection(MirDirection.Up, turn), distance);
        }

        /// <summary>
        /// Walk along the current path avoiding smashing the server.
        /// </summary>
        public void AutoWalkPath()
        {
            // Moves are sent only after the action and move timers have passed and on a MoveFrame
            // tick, which keeps the step rate within what the user can act on.
            if (CEnvir.Now < MapControl.User.NextActionTime) return;
            if (CEnvir.Now < MapControl.User.MoveTime) return;
            if (!Game.MoveFrame) return;

            UserObject user = MapControl.User;
            var current = user.CurrentLocation;

            bool onPath = false;
            int index = 0;
            // Finds where the user stands on the path, searching from the start. index then points
            // at the user's node.
            for (index = 0; index < CurrentPath.Count; index++)
            {
                if (CurrentPath[index].Location == current)
                {
                    onPath = true;
                    break;
                }
            }
            // If the user is not on any node, for example after being pushed, the path is dropped
            // and the caller plans again.
            if (!onPath)
            {
                Log($"[AutoWalkPath] Current location ({current.X},{current.Y}) not on path, clearing path.");
                CurrentPath.Clear();
                CurrentPath = null;
                return;
            }
            // Standing on the last node means the walk is done, so the path is cleared.
            if (index == CurrentPath.Count - 1)
            {
                Log($"[AutoWalkPath] Path complete (Arrived), Current location: ({current.X},{current.Y})");
                CurrentPath.Clear();
                CurrentPath = null;
                return;
            }
            var next = CurrentPath[index + 1].Location;
            int distance = Functions.Distance(current, next);
            MirDirection dir = Functions.DirectionFromPoint(current, next);
            // If the next two nodes keep the same direction, the aim moves two cells ahead. For
            // example, from (10,10) with nodes (11,10) and (12,10), next becomes (12,10) and
            // distance becomes 2.
            if (CurrentPath.Count - index > 2)
            {
                var n1 = CurrentPath[index + 1].Location;
                var n2 = CurrentPath[index + 2].Location;
                MirDirection d2 = Functions.DirectionFromPoint(n1, n2);
                if (dir == d2)
                {
                    next = n2;
                    distance = Functions.Distance(current, next);
                }
            }
            // When mounted, and the two-cell aim was taken, a third node in the same direction
            // extends the aim to three cells.
            if (user.Horse != HorseType.None && CurrentPath.Count - index > 3)
            {
                var n2 = CurrentPath[index + 2].Location;
                var n3 = CurrentPath[index + 3].Location;
                MirDirection dir2 = Functions.DirectionFromPoint(n2, n3);
                if (dir == dir2 && next == n2)
                {
                    next = n3;
                    distance = Functions.Distance(current, next);
                }
            }
            int stepMax = 1;
            // Running is allowed only after the run timer has passed and while bag and worn weight
            // are within their limits: 2 cells on foot, 3 on a horse. Otherwise the user walks 1
            // cell.
            if (CEnvir.Now >= user.NextRunTime && user.BagWeight <= user.Stats[Stat.BagWeight] && user.WearWeight <= user.Stats[Stat.WearWeight])
            {
                stepMax = 2;
                if (user.Horse != HorseType.None) stepMax++;
            }
            // Capped by the distance to the chosen waypoint, so a move never overshoots it. For
            // example, a mounted stepMax of 3 with the aim 2 cells away becomes 2.
            stepMax = Math.Min(stepMax, distance);
            int stepToSend = 0;
            // Probes each step length from 1 up and stops at the first blocked one. stepToSend
            // ends as the longest clear run.
            for (int i = 1; i <= stepMax; i++)
            {
                if (!MapControl.CanMove(dir, i, true)) break;
                stepToSend = i;
            }
            // When even one cell is blocked the path is dropped, and a new one is planned on a
            // later call.
            if (stepToSend == 0)
            {
                LogMoveState("Fail: stepToSend 0", user, current, next, Point.Empty, dir, 0);
                CurrentPath?.Clear();
                CurrentPath = null;
                return;
            }
            Point destination = Functions.Move(current, dir, stepToSend);
            LogMoveState("Send Move", user, current, next, destination, dir, stepToSend);
            // The move always uses the direction to the first next node. The destination is the
            // current cell shifted stepToSend cells that way.
            MapControl.User.AttemptAction(new ObjectAction(MirAction.Moving, dir, destination, new object[] { stepToSend, MagicType.None }));
        }

        public void PickupItems()
        {
            // PickUpTime throttles this whole method, both the pickups and the drops.
            if (!Config.AutoPickupEnabled || CEnvir.Now < Game.PickUpTime) return;
            ItemObject nearestItem = FindNearestItem();
            if (nearestItem == null) return;
            int distanceToItem = Functions.Distance(MapControl.User.CurrentLocation, nearestItem.CurrentLocation);
            // A PickupRange of 0 or less means no distance limit.
            if (Config.PickupRange > 0 && distanceToItem > Config.PickupRange) return;

            // Beyond the user's pickup radius, a walk to the item starts, but only when no other
            // walk is pending.
            if (distanceToItem > MapControl.User.Stats[Stat.PickUpRadius])
            {
                if (CurrentPath == null || CurrentPath.Count == 0)
                {
                    var path = PathFinder.FindPath(MapControl.User.CurrentLocation, nearestItem.CurrentLocation);
                    if (path != null && path.Count > 0)
                    {
                        LogPathNodes("PickupItems", path);
                        CurrentPath = path;
                    }
                }
            }
            else
            {
                UserObject user = MapControl.User;
                // An item with unknown weight counts as weightless.
                int itemWeight = nearestItem.Item?.Weight ?? 0;
                int bagLimit = user.Stats[Stat.BagWeight];
                // An item that would go over the weight limit is taken only with AutoReplace on,
                // by dropping an item whose removal makes room. For example, a bag at 95/100 and a
                // floor item of weight 10 need a dropped item weighing at least 5. The dropped
                // item must rank below the floor item.
                if (user.BagWeight + itemWeight > bagLimit)
                {
                    if (!Config.AutoReplaceEnabled) return;
                    ClientUserItem lowestValueItem = FindLowestValueInventoryItemThatFreesWeight(itemWeight, bagLimit);
                    if (lowestValueItem == null) return;
                    if (CompareItems(nearestItem.Item, lowestValueItem) <= 0) return;
                    DropInventoryItem(lowestValueItem);
                    // The 500 ms pause lets the drop take effect before the next pickup attempt.
                    GameScene.Game.PickUpTime = CEnvir.Now.AddMilliseconds(500);
                    return;
                }

                if (Config.AutoReplaceEnabled)
                {
                    if (nearestItem.Item?.Info != null)
                    {
                        // An item the user's class cannot use is left behind when the bag is full.
                        if (!CanUseItemClass(nearestItem.Item) && IsInventoryFull())
                            return;
                        if (IsBetterThanEquipped(nearestItem.Item, out _))
                        {
                            // When the bag is full and the floor item beats a worn piece, the
                            // weakest bag item is dropped to make room, even if it ranks above the
                            // floor item; the worn piece stays on.
                            if (IsInventoryFull() && user.BagWeight + itemWeight <= bagLimit)
                            {
                                DropInventoryItem(FindLowestValueInventoryItem());
                                GameScene.Game.PickUpTime = CEnvir.Now.AddMilliseconds(500);
                                return;
                            }
                        }
                        // With a full bag, the lowest-ranked bag item is swapped out only if the
                        // floor item ranks higher and the swap stays within the weight limit.
                        if (IsInventoryFull())
                        {
                            ClientUserItem lowestValueItem = FindLowestValueInventoryItem();
                            if (lowestValueItem == null) return;
                            if (CompareItems(nearestItem.Item, lowestValueItem) <= 0) return;
                            if (user.BagWeight - lowestValueItem.Weight + itemWeight > bagLimit)
                                return;
                            DropInventoryItem(lowestValueItem);
                            GameScene.Game.PickUpTime = CEnvir.Now.AddMilliseconds(500);
                            return;
                        }
                    }
                }

                CEnvir.Enqueue(new PickUp());
                // PickUp has no target; it collects what lies within the user's PickUpRadius.
                GameScene.Game.PickUpTime = CEnvir.Now.AddMilliseconds(250);
            }
        }

        /// <summary>
        /// Picks the best item by score rather than by raw distance. Currency scores distance minus
        /// 1000 and consumables distance minus 500, both floored at 0. For example, gold 8 cells
        /// away scores 0 and beats a sword 1 cell away, which scores 1. When scores tie, the first
        /// item found is kept.
        /// </summary>
        private ItemObject FindNearestItem()
        {
            ItemObject nearestItem = null;
            int nearestScore = int.MaxValue;
            foreach (MapObject ob in MapControl.Objects)
            {
                if (!(ob is ItemObject item))
                    continue;
                if (!ShouldPickupItem(item.Item?.Info))
                    continue;
                int distance = Functions.Distance(MapControl.User.CurrentLocation, item.CurrentLocation);
                if (Config.PickupRange > 0 && distance > Config.PickupRange)
                    continue;
                int score = distance;
                if (item.Item?.Info != null)
                {
                    if (CEnvir.IsCurrencyItem(item.Item.Info))
                        score = Math.Max(0, distance - 1000);
                    else if (item.Item.Info.ItemType == ItemType.Consumable)
                        score = Math.Max(0, distance - 500);
                }
                if (score < nearestScore)
                {
                    nearestScore = score;
                    nearestItem = item;
                }
            }
            return nearestItem;
        }

        private bool ShouldPickupItem(ItemInfo info)
        {
            if (info == null) return false;
            // Currency and consumables are always wanted, skipping the rarity and type filters.
            if (CEnvir.IsCurrencyItem(info)) return true;
            if (info.ItemType == ItemType.Consumable) return true;
            // Setting the minimum rarity to Common turns the rarity filter off. Otherwise lower
            // rarities are refused, using the enum's order.
            if (Config.MinPickupRarity != Rarity.Common && info.Rarity < Config.MinPickupRarity) return false;
            // An empty type filter allows every item type.
            if (Config.PickupFilterTypes.Count > 0 && !Config.PickupFilterTypes.Contains(info.ItemType)) return false;
            return true;
        }

        private bool CanUseItemClass(ClientUserItem item)
        {
            if (item == null || item.Info == null) return false;
            if (item.Info.RequiredClass == RequiredClass.All) return true;
            // The flag bit is 1 shifted left by the class's enum value; for example, a class value
            // of 2 checks flag 4. Items for all classes always pass.
            return item.Info.RequiredClass.HasFlag((RequiredClass)(1 << (int)Game.User.Class));
        }

        /// <summary>
        /// Rings and bracelets map to their left slots; IsBetterThanEquipped checks the right slot
        /// on its own.
        /// </summary>
        private EquipmentSlot? GetEquipmentSlot(ItemType itemType)
        {
            switch (itemType)
            {
                case ItemType.Weapon: return EquipmentSlot.Weapon;
                case ItemType.Armour: return EquipmentSlot.Armour;
                case ItemType.Helmet: return EquipmentSlot.Helmet;
                case ItemType.Torch: return EquipmentSlot.Torch;
                case ItemType.Necklace: return EquipmentSlot.Necklace;
                case ItemType.Bracelet: return EquipmentSlot.BraceletL;
                case ItemType.Ring: return EquipmentSlot.RingL;
                case ItemType.Shoes: return EquipmentSlot.Shoes;
                case ItemType.Poison: return EquipmentSlot.Poison;
                case ItemType.Amulet: return EquipmentSlot.Amulet;
                case ItemType.Flower: return EquipmentSlot.Flower;
                case ItemType.HorseArmour: return EquipmentSlot.HorseArmour;
                case ItemType.Emblem: return EquipmentSlot.Emblem;
                case ItemType.Shield: return EquipmentSlot.Shield;
                default: return null;
            }
        }

        /// <summary>
        /// An empty slot, or an item type with no slot, returns false, so an empty slot never
        /// counts as an upgrade. For rings and bracelets with both slots filled, an item that beats
        /// both reports the weaker worn piece as equippedItem, and one that beats only one reports
        /// that one.
        /// </summary>
        private bool IsBetterThanEquipped(ClientUserItem newItem, out ClientUserItem equippedItem)
        {
            equippedItem = null;
            if (newItem == null || newItem.Info == null) return false;
            EquipmentSlot? slot = GetEquipmentSlot(newItem.Info.ItemType);
            if (!slot.HasValue) return false;
            equippedItem = Game.Equipment[(int)slot.Value];
            if (equippedItem == null) return false;
            if (newItem.Info.ItemType == ItemType.Ring)
            {
                var otherRing = Game.Equipment[(int)EquipmentSlot.RingR];
                if (otherRing != null)
                {
                    int cmpL = CompareItems(newItem, equippedItem);
                    int cmpR = CompareItems(newItem, otherRing);
                    if (cmpL > 0 && cmpR > 0)
                    {
                        equippedItem = CompareItems(equippedItem, otherRing) < 0 ? equippedItem : otherRing;
                        return true;
                    }
                    if (cmpL > 0) return true;
                    if (cmpR > 0)
                    {
                        equippedItem = otherRing;
                        return true;
                    }
                    return false;
                }
            }
            else if (newItem.Info.ItemType == ItemType.Bracelet)
            {
                var otherBracelet = Game.Equipment[(int)EquipmentSlot.BraceletR];
                if (otherBracelet != null)
                {
                    int cmpL = CompareItems(newItem, equippedItem);
                    int cmpR = CompareItems(newItem, otherBracelet);
                    if (cmpL > 0 && cmpR > 0)
                    {
                        equippedItem = CompareItems(equippedItem, otherBracelet) < 0 ? equippedItem : otherBracelet;
                        return true;
                    }
                    if (cmpL > 0) return true;
                    if (cmpR > 0)
                    {
                        equippedItem = otherBracelet;
                        return true;
                    }
                    return false;
                }
            }
            // Also covers rings and bracelets with an empty right slot, which are compared only
            // with the left piece.
            return CompareItems(newItem, equippedItem) > 0;
        }

        /// <summary>
        /// Rarity decides first and level and stats only break ties. For example, an Elite item at
        /// level 0 ranks above a Superior item at level 5.
        /// </summary>
        private int CompareItems(ClientUserItem item1, ClientUserItem item2)
        {
            if (item1.Info.Rarity != item2.Info.Rarity)
                return item1.Info.Rarity.CompareTo(item2.Info.Rarity);
            int value1 = GetItemValue(item1);
            int value2 = GetItemValue(item2);
            return value1.CompareTo(value2);
        }

        /// <summary>
        /// Value is the level times 1000 plus the sum of the added stat values. For example, level
        /// 2 with added stats 3 and 4 scores 2007.
        /// </summary>
        private int GetItemValue(ClientUserItem item)
        {
            if (item == null || item.Info == null) return 0;
            int value = item.Level * 1000;
            if (item.AddedStats != null)
            {
                int statSum = 0;
                foreach (var stat in item.AddedStats.Values)
                    statSum += stat.Value;
                value += statSum;
            }
            return value;
        }

        /// <summary>
        /// Currency, quest and bound items are never picked. The lowest-valued item the user's
        /// class cannot use is preferred, and only without one does the lowest-valued item overall
        /// win. Ties keep the earliest slot.
        /// </summary>
        private ClientUserItem FindLowestValueInventoryItem()
        {
            ClientUserItem[] inventory = Game.Inventory;
            ClientUserItem lowest = null;
            ClientUserItem lowestInvalidClass = null;
            int lowestValue = int.MaxValue;
            int lowestInvalidClassValue = int.MaxValue;
            for (int i = 0; i < inventory.Length; i++)
            {
                ClientUserItem item = inventory[i];
                if (item == null || CEnvir.IsCurrencyItem(item.Info)) continue;
                if ((item.Flags & UserItemFlags.QuestItem) == UserItemFlags.QuestItem || (item.Flags & UserItemFlags.Bound) == UserItemFlags.Bound) continue;
                int value = GetItemValue(item);
                if (!CanUseItemClass(item) && value < lowestInvalidClassValue)
                {
                    lowestInvalidClassValue = value;
                    lowestInvalidClass = item;
                }
                if (value < lowestValue)
                {
                    lowestValue = value;
                    lowest = item;
                }
            }
            return lowestInvalidClass ?? lowest;
        }

        /// <summary>
        /// Find the lowest value inventory item that removing it places the user under the bag weight limit.
        /// </summary>
        private ClientUserItem FindLowestValueInventoryItemThatFreesWeight(int addWeight, int bagLimit)
        {
            UserObject user = MapControl.User;
            ClientUserItem[] inventory = Game.Inventory;
            ClientUserItem itemToFreeWeight = null;
            ClientUserItem itemToFreeWeightInvalidClass = null;
            int lowest = int.MaxValue;
            int lowestInvalidClass = int.MaxValue;
            for (int i = 0; i < inventory.Length; i++)
            {
                ClientUserItem item = inventory[i];
                if (item == null || CEnvir.IsCurrencyItem(item.Info)) continue;
                if ((item.Flags & UserItemFlags.QuestItem) == UserItemFlags.QuestItem || (item.Flags & UserItemFlags.Bound) == UserItemFlags.Bound) continue;
                // Only items whose removal leaves room for addWeight are considered. If none
                // qualifies the result is null and nothing is dropped.
                if (user.BagWeight - item.Weight + addWeight > bagLimit) continue;
                int value = GetItemValue(item);
                if (!CanUseItemClass(item) && value < lowestInvalidClass)
                {
                    lowestInvalidClass = value;
                    itemToFreeWeightInvalidClass = item;
                }
                if (value < lowest)
                {
                    lowest = value;
                    itemToFreeWeight = item;
                }
            }
            return itemToFreeWeightInvalidClass ?? itemToFreeWeight;
        }

        private void DropInventoryItem(ClientUserItem item)
        {
            // Drops the whole stack in the item's slot, because Count is the full count.
            if (item == null) return;
            CEnvir.Enqueue(new ItemDrop
            {
                Link = new CellLinkInfo { GridType = GridType.Inventory, Slot = item.Slot, Count = item.Count }
            });
        }

        /// <summary>
        /// The bag counts as full only when no slot is empty, so an empty inventory array counts as
        /// full.
        /// </summary>
        private bool IsInventoryFull()
        {
            ClientUserItem[] inventory = Game.Inventory;
            for (int i = 0; i < inventory.Length; i++)
            {
                if (inventory[i] == null)
                    return false;
            }
            return true;
        }

        private void ProcessAutoSurvival()
        {
            UserObject user = Game.User;
            // Observers never drink potions.
            if (user == null || Game.Observer) return;
            if (CEnvir.Now < LastAutoSurvivalTime) return;
            // The 500 ms gap is set before the death check, so checks stay spaced even while dead.
            LastAutoSurvivalTime = CEnvir.Now.AddMilliseconds(500);
            if (user.Dead) return;
            if (Config.AutoHPPotionEnabled && user.Stats[Stat.Health] > 0)
            {
                // Integer percent, rounded down. For example, 349 HP of 1000 gives 34, which is
                // below a 35 setting, so a potion is used. The maximum must be above 0, which
                // guards the division.
                int hpPercent = user.CurrentHP * 100 / user.Stats[Stat.Health];
                if (hpPercent < Config.AutoHPPercent)
                    UseHealthPotion();
            }
            if (Config.AutoMPPotionEnabled && user.Stats[Stat.Mana] > 0)
            {
                int mpPercent = user.CurrentMP * 100 / user.Stats[Stat.Mana];
                if (mpPercent < Config.AutoMPPercent)
                    UseManaPotion();
            }
        }

        /// <summary>
        /// Reads at most one book per second, never while mounted, and only the first book in the
        /// bag that CanUseItem accepts.
        /// </summary>
        private void TryAutoUseBook()
        {
            if (!Config.AutoUseBooksEnabled) return;
            if (Game.User == null || Game.User.Dead || Game.Observer) return;
            if (Game.User.Horse != HorseType.None) return;
            if (CEnvir.Now < Game.UseItemTime) return;
            if (CEnvir.Now < LastAutoBookTime) return;
            LastAutoBookTime = CEnvir.Now.AddSeconds(1);

            ClientUserItem[] inventory = Game.Inventory;
            for (int i = 0; i < inventory.Length; i++)
            {
                ClientUserItem item = inventory[i];
                if (item == null || item.Info.ItemType != ItemType.Book) continue;
                if (Game.CanUseItem(item))
                {
                    // UseItemTime is shared with potions, so a book read also delays the next
                    // potion by 250 ms.
                    Game.UseItemTime = CEnvir.Now.AddMilliseconds(250);
                    CEnvir.Enqueue(new ItemUse { Link = new CellLinkInfo { GridType = GridType.Inventory, Slot = i, Count = 1 } });
                    return;
                }
            }
        }

        /// <summary>
        /// Belt potions come before bag potions, and the first positive-Health consumable in slot
        /// order is used. Nothing happens until UseItemTime has passed.
        /// </summary>
        private void UseHealthPotion()
        {
            if (CEnvir.Now < Game.UseItemTime) return;
            ClientUserItem bestPotion = null;
            GridType gridType = GridType.Inventory;
            int slot = -1;
            foreach (var cell in Game.BeltBox.Grid.Grid)
            {
                var item = cell.Item;
                if (item != null && item.Info.ItemType == ItemType.Consumable && item.Info.Stats.Values.ContainsKey(Stat.Health) && item.Info.Stats[Stat.Health] > 0)
                {
                    bestPotion = item;
                    gridType = GridType.Belt;
                    // IndexOf on a copy of the belt cells finds this cell's position, which is the
                    // belt slot number the packet needs.
                    slot = Game.BeltBox.Grid.Grid.ToList().IndexOf(cell);
                    break;
                }
            }
            if (bestPotion == null)
            {
                ClientUserItem[] inventory = Game.Inventory;
                for (int i = 0; i < inventory.Length; i++)
                {
                    ClientUserItem item = inventory[i];
                    if (item != null && item.Info.ItemType == ItemType.Consumable && item.Info.Stats.Values.ContainsKey(Stat.Health) && item.Info.Stats[Stat.Health] > 0)
                    {
                        bestPotion = item;
                        gridType = GridType.Inventory;
                        slot = i;
                        break;
                    }
                }
            }
            if (bestPotion != null && slot >= 0)
            {
                // One potion is used per call, and the next item use waits 250 ms.
                Game.UseItemTime = CEnvir.Now.AddMilliseconds(250);
                CEnvir.Enqueue(new ItemUse { Link = new CellLinkInfo { GridType = gridType, Slot = slot, Count = 1 } });
            }
        }

        /// <summary>
        /// Same search as UseHealthPotion, but matches a positive Mana stat.
        /// </summary>
        private void UseManaPotion()
        {
            if (CEnvir.Now < Game.UseItemTime) return;
            ClientUserItem bestPotion = null;
            GridType gridType = GridType.Inventory;
            int slot = -1;
            foreach (var cell in Game.BeltBox.Grid.Grid)
            {
                var item = cell.Item;
                if (item != null && item.Info.ItemType == ItemType.Consumable && item.Info.Stats.Values.ContainsKey(Stat.Mana) && item.Info.Stats[Stat.Mana] > 0)
                {
                    bestPotion = item;
                    gridType = GridType.Belt;
                    // The belt slot number comes from the cell's position in the belt grid, as for
                    // health potions.
                    slot = Game.BeltBox.Grid.Grid.ToList().IndexOf(cell);
                    break;
                }
            }
            if (bestPotion == null)
            {
                ClientUserItem[] inventory = Game.Inventory;
                for (int i = 0; i < inventory.Length; i++)
                {
                    ClientUserItem item = inventory[i];
                    if (item != null && item.Info.ItemType == ItemType.Consumable && item.Info.Stats.Values.ContainsKey(Stat.Mana) && item.Info.Stats[Stat.Mana] > 0)
                    {
                        bestPotion = item;
                        gridType = GridType.Inventory;
                        slot = i;
                        break;
                    }
                }
            }
            if (bestPotion != null && slot >= 0)
            {
                Game.UseItemTime = CEnvir.Now.AddMilliseconds(250);
                CEnvir.Enqueue(new ItemUse { Link = new CellLinkInfo { GridType = gridType, Slot = slot, Count = 1 } });
            }
        }

        /// <summary>
        /// Casts PoisonDust on a live, unpoisoned monster target when the user knows it, and
        /// returns true only when the cast was requested.
        /// </summary>
        public bool AutoPoison()
        {
            MapObject ob = Game.TargetObject;
            UserObject user = Game.User;
            if (ob == null || ob.Dead) return false;
            var mob = ob as MonsterObject;
            if (mob == null) return false;
            if (mob.Poison != PoisonType.None) return false;
            foreach (var magic in user.Magics)
            {
                if (magic.Value.Info.Magic == MagicType.PoisonDust)
                {
                    Game.UseMagic(MagicType.PoisonDust);
                    return true;
                }
            }
            return false;
        }
    }
}
