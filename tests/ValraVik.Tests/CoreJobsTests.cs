/*
 * Runs the farm core end to end. Each test builds its own seeded simulation through CoreFarm,
 * steers it with orders, zones, blueprints, basket trades or direct edits to its state, and then
 * advances it one simulated second at a time with CoreFarm.RunUntil until a condition holds or a
 * time budget runs out. Most asserts wrap RunUntil, so a failure usually means the expected state
 * never appeared within the budget. No state is shared between tests except the static
 * FarmAchievements.Earned event, which one test subscribes to and always removes again in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using ValraVik.Core;
using Xunit;

namespace ValraVik.Tests;

/// <summary>
/// Each test changes the State of its own FarmSimulation directly, for example coins, rules, seeds
/// or objective index, so a setup edit stays inside that test.
/// </summary>
public class CoreJobsTests
{
    /// <summary>
    /// With no orders at all, helpers must on their own take Plant and Harvest tasks, store carrots
    /// and pass an objective, while the clock moves from spring into summer.
    /// </summary>
    [Fact]
    public void ANewFarmRunsHelpersFinishTasksAndDaysAndSeasonsPass()
    {
        var sim = CoreFarm.New();
        var s = sim.State;
        var tasks = new HashSet<TaskType>();
        Season first = FarmSeasons.At(s.SimTime, sim.Rules).Season;
        long day = sim.Clock.DayIndex;
        // The callback always returns false, so this runs the full 2400 seconds and only samples
        // each helper's current task once per simulated second.
        CoreFarm.RunUntil(sim, 2400, () => { foreach (var h in s.Helpers) if (h.Task != null) tasks.Add(h.Task.Type); return false; });
        Assert.Contains(TaskType.Plant, tasks);
        Assert.Contains(TaskType.Harvest, tasks);
        Assert.True(s.Stats["carrot"].Stored > 0);
        Assert.True(s.ObjectiveIndex > 0);
        // 2400 seconds must cover at least three day boundaries after the starting DayIndex.
        Assert.True(sim.Clock.DayIndex >= day + 3);
        Assert.Equal(Season.Spring, first);
        Assert.Equal(Season.Summer, FarmSeasons.At(s.SimTime, sim.Rules).Season);
    }

    [Fact]
    public void OrdersAndZonesPlantGrowAndHarvestIntoStorageAndTreesArePlanted()
    {
        var sim = CoreFarm.New();
        var s = sim.State;
        // Cell turns grid coordinates into a flat index, y * Width + x, which is how State.Cells
        // is addressed.
        int cell = CoreFarm.Cell(sim, 18, 20);
        // OrderAvatar only queues the work and reports whether it was accepted; the soil changes
        // later, during Advance, which is why each order is followed by a RunUntil.
        Assert.True(sim.OrderAvatar(cell, AvatarOrderKind.Plow));
        Assert.True(CoreFarm.RunUntil(sim, 300, () => s.Cells[cell].Soil == Soil.Tilled));
        Assert.True(sim.OrderAvatar(cell, AvatarOrderKind.Plant, "carrot"));
        // The crop must exist before the next wait, since that lambda reads Crop.Ready without a
        // null check.
        Assert.True(CoreFarm.RunUntil(sim, 300, () => s.Cells[cell].Crop != null));
        Assert.True(CoreFarm.RunUntil(sim, 1200, () => s.Cells[cell].Crop.Ready));
        // Storage is read before the harvest order, so the later comparison proves that this
        // harvest added to it.
        long stored = s.Stats["carrot"].Stored;
        Assert.True(sim.OrderAvatar(cell, AvatarOrderKind.Harvest));
        Assert.True(CoreFarm.RunUntil(sim, 300, () => s.Cells[cell].Crop == null && s.Stats["carrot"].Stored > stored));

        // The zone is switched to wheat further down, so the test first waits until wheat is among
        // the unlocked crops.
        Assert.True(CoreFarm.RunUntil(sim, 1200, () => s.UnlockedCrops.Contains("wheat")));
        var plow = sim.CreateZone(ZoneKind.Plow, null, 17, 17, 3, 2);
        // The plow and sow zones cover the same 3x2 rectangle. After the plow zone is cancelled,
        // every cell must still carry the sow zone's id.
        var zone = sim.CreateZone(ZoneKind.Sow, "carrot", 17, 17, 3, 2);
        Assert.NotNull(zone);
        Assert.True(sim.CancelZone(plow.Id));
        Assert.All(zone.Cells, i => Assert.Equal(zone.Id, s.Cells[i].ZoneId));
        Assert.True(sim.CancelZone(zone.Id));
        // Cancelling a zone resets each of its cells' ZoneId to -1.
        Assert.All(zone.Cells, i => Assert.Equal(-1, s.Cells[i].ZoneId));
        zone = sim.CreateZone(ZoneKind.Sow, "carrot", 17, 17, 3, 2);
        // newer is a 1x2 carrot zone on x 19, which overlaps the right column of the recreated
        // zone.
        var newer = sim.CreateZone(ZoneKind.Sow, "carrot", 19, 17, 1, 2);
        Assert.True(sim.ChangeZoneCrop(zone.Id, "wheat"));
        // Zones leave s.Zones once their work is done, so this waits until both have finished.
        Assert.True(CoreFarm.RunUntil(sim, 1800, () => !s.Zones.Contains(zone) && !s.Zones.Contains(newer)));
        // Each cell must hold a wheat crop or plan wheat, whatever the overlapping carrot zone
        // asked for.
        Assert.All(zone.Cells, i => Assert.Equal("wheat", s.Cells[i].Crop?.CropId ?? s.Cells[i].Plan));
        int ripe = -1;
        // The assignment inside the lambda records the first ripe cell of the zone; FirstOrDefault
        // returns -1 while none is ripe.
        Assert.True(CoreFarm.RunUntil(sim, 1800, () => (ripe = zone.Cells.FirstOrDefault(i => s.Cells[i].Crop?.Ready == true, -1)) >= 0));
        long wheat = s.Stats["wheat"].Stored;
        // The ripe cell stops being ready and stored wheat rises, which shows a helper harvested
        // it without an order.
        Assert.True(CoreFarm.RunUntil(sim, 600, () => s.Cells[ripe].Crop?.Ready != true && s.Stats["wheat"].Stored > wheat));

        Buy(sim, "tree_apple", 2);
        // Two bought trees over a 3x1 strip give a count of 2. The next wait expects them on x 17
        // and 19 of row 21, not on x 18.
        Assert.Equal(2, sim.PlantTrees(17, 21, 3, 1, "tree_apple"));
        Assert.True(CoreFarm.RunUntil(sim, 600, () => new[] { 17, 19 }.All(x => s.Cells[CoreFarm.Cell(sim, x, 21)].Resource?.Type == "apple")));
        // Planting uses up both bought tree seeds.
        Assert.Equal(0, sim.SeedCount("tree_apple"));
    }

    /// <summary>
    /// Buy forces the market open so the basket can trade without a merchant. It selects the buying
    /// side with false, requires every Add and the Trade to succeed, and then clears the flag so
    /// later steps see the usual market hours.
    /// </summary>
    static void Buy(FarmSimulation sim, string id, int count)
    {
        sim.AlwaysOpenMarket = true;
        var basket = new MerchantBasket();
        basket.Select(sim, false);
        for (int i = 0; i < count; i++) Assert.True(basket.Add(sim, id));
        Assert.True(basket.Trade(sim));
        sim.AlwaysOpenMarket = false;
    }

    [Fact]
    public void BlueprintsAreBuiltMovedCancelledAndDemolishedWithPondsAndFences()
    {
        var sim = CoreFarm.New();
        var s = sim.State;
        var b = sim.Buildings;
        // Only the player's blueprints, as the animals demo runs the farm.
        b.Planner = null;
        // The extra coins pay for the wood and stone the blueprints below need.
        s.Coins += 200;
        Buy(sim, "wood", 12);
        Buy(sim, "stone", 8);
        var fire = b.PlaceBlueprint("campfire", 29, 21, 0, true);
        Assert.NotNull(fire);
        Assert.True(CoreFarm.RunUntil(sim, 600, () => fire.Stage == BuildingStage.Done));
        // 8 stone were bought and 6 remain once the campfire is done.
        Assert.Equal(6, s.Inventory["stone"]);
        Assert.True(b.OrderMove(fire.Id, 29, 25, 0));
        Assert.True(CoreFarm.RunUntil(sim, 600, () => fire.MoveTo == null));
        Assert.Equal(new Vec2(29, 25), fire.Origin);
        // After the move, cell (30,26), one east and one south of the new origin (29,25), belongs
        // to the campfire, and the old origin cell is freed.
        Assert.Equal(fire.Id, s.Cells[CoreFarm.Cell(sim, 30, 26)].BuildingId);
        Assert.Null(s.Cells[CoreFarm.Cell(sim, 29, 21)].BuildingId);

        var table = b.PlaceBlueprint("table", 17, 29, 0, true);
        Assert.NotNull(table);
        // Cancelling an unbuilt blueprint removes the building from the state and clears its cells
        // at once, with no simulation time needed.
        Assert.True(b.Cancel(table.Id));
        Assert.DoesNotContain(table, s.Buildings);
        Assert.Null(s.Cells[CoreFarm.Cell(sim, 17, 29)].BuildingId);

        int stone = s.Inventory["stone"];
        Assert.True(b.QueueDemolish(fire.Id));
        Assert.True(CoreFarm.RunUntil(sim, 600, () => !s.Buildings.Contains(fire)));
        Assert.Null(s.Cells[CoreFarm.Cell(sim, 29, 25)].BuildingId);
        // Demolishing the finished campfire gives back exactly one stone.
        Assert.Equal(stone + 1, s.Inventory["stone"]);

        // The small pond is refused until the objective index passes FarmPonds.UnlockGoal; setting
        // the index one past that goal unlocks it.
        Assert.Null(b.PlaceBlueprint("pond_small", 17, 21));
        s.ObjectiveIndex = FarmPonds.UnlockGoal(sim.Rules) + 1;
        var pond = b.PlaceBlueprint("pond_small", 17, 21);
        var fence = b.PlaceBlueprint("fence", 17, 17, 0, true);
        var gate = b.PlaceBlueprint("fence_gate", 18, 17, 0, true);
        Assert.True(CoreFarm.RunUntil(sim, 1200, () => new[] { pond, fence, gate }.All(x => x.Stage == BuildingStage.Done)));
        Assert.NotNull(pond.PondGeometry);
        Assert.Contains("pond", s.PondNotes);
        // Cell (18,22) lies inside the finished pond, so it is no longer walkable.
        Assert.False(sim.Walkable(18, 22));
    }

    [Fact]
    public void LandIsBoughtAndClaimedOnlyWithCoins()
    {
        var sim = CoreFarm.New();
        var s = sim.State;
        int price = sim.LandPrice;
        var parcel = s.Parcel;
        int wild = CoreFarm.Cell(sim, 14, 24);
        Assert.Equal(Land.Wild, s.Cells[wild].Land);
        // One coin short of the price: buying the parcel and ordering a claim are both refused,
        // and Parcel stays the very same object.
        s.Coins = price - 1;
        Assert.False(sim.BuyParcel());
        Assert.False(sim.OrderAvatar(wild, AvatarOrderKind.Claim));
        Assert.Same(parcel, s.Parcel);

        s.Coins = price + 10;
        Assert.True(sim.BuyParcel());
        // With price + 10 coins the purchase costs exactly the price, leaving 10.
        Assert.Equal(10, s.Coins);
        // The new parcel reaches two cells further left and is four cells wider, so it grows by
        // two cells on each side and takes in the wild cell at (14,24).
        Assert.Equal(parcel.X - 2, s.Parcel.X);
        Assert.Equal(parcel.W + 4, s.Parcel.W);
        Assert.Equal(Land.Claimed, s.Cells[wild].Land);
        // The cached ClaimedCount must match a full recount.
        Assert.Equal(s.CountClaimed(sim.Rules), s.ClaimedCount);
        Assert.True(sim.LandPrice > price);

        int claimed = s.ClaimedCount;
        // A single cell at (13,24) can be claimed once; a second claim and a claim at x 0 both
        // fail.
        Assert.True(sim.ClaimLand(13, 24));
        Assert.False(sim.ClaimLand(13, 24));
        Assert.False(sim.ClaimLand(0, 24));
        Assert.Equal(Land.Claimed, s.Cells[CoreFarm.Cell(sim, 13, 24)].Land);
        Assert.Equal(claimed + 1, s.ClaimedCount);

        // The coins are set to exactly the current price, so the claim below leaves 0 coins.
        s.Coins = sim.LandPrice;
        var next = FarmLand.Next(s, sim.Rules);
        Assert.True(sim.OrderAvatar(CoreFarm.Cell(sim, 11, 24), AvatarOrderKind.Claim));
        // A claim order on a wild cell makes the avatar buy the parcel that FarmLand.Next
        // predicts; Same compares the two parcels.
        Assert.True(CoreFarm.RunUntil(sim, 300, () => s.Parcel.Same(next)));
        Assert.Equal(0, s.Coins);
    }

    [Fact]
    public void HelpersArriveByHiringAreLiftedDroppedSeparatedAndWorkInTheChosenMode()
    {
        var rules = CoreFarm.Rules();
        // Two starting helpers on a small farm leave room for a visitor to be hired.
        rules.Start.Helpers = 2;
        var sim = CoreFarm.New(rules, small: true);
        var s = sim.State;
        sim.SetHiring(true);
        HelperState visitor = null;
        // The ??= keeps the first visitor found, so the next wait follows that same helper until
        // its Visitor flag clears and it stays in the list.
        Assert.True(CoreFarm.RunUntil(sim, 3000, () => (visitor ??= s.Helpers.Find(h => h.Visitor)) != null));
        Assert.True(CoreFarm.RunUntil(sim, 300, () => !visitor.Visitor));
        Assert.Contains(visitor, s.Helpers);

        var cat = s.Helpers[1];
        // Lifting sets the Lifted activity and earns the "lift" achievement.
        Assert.True(sim.Lift(cat.Id));
        Assert.Equal(Activity.Lifted, cat.Activity);
        Assert.True(s.Achievements.Earned.ContainsKey("lift"));
        Assert.True(sim.Drop(cat.Id, 22, 26));
        Assert.Equal(Activity.Dropped, cat.Activity);
        Assert.Equal(new Vec2(22, 26), cat.Position);
        // The Dropped activity must end within 5 seconds of the drop.
        Assert.True(CoreFarm.RunUntil(sim, 5, () => cat.Activity != Activity.Dropped));

        // Fighters must be helpers with a nonzero Id that are neither busy nor hurt; the same
        // filter then picks the first two.
        Assert.True(CoreFarm.RunUntil(sim, 600, () => s.Helpers.Count(h => h.Id != 0 && !FarmSocial.Busy(h) && h.Hurt == 0) >= 2));
        var fighters = s.Helpers.Where(h => h.Id != 0 && !FarmSocial.Busy(h) && h.Hurt == 0).Take(2).ToArray();
        Assert.True(sim.StartFight(fighters[0], fighters[1]));
        Assert.Equal(HelperPhase.Fighting, fighters[1].Phase);
        Assert.True(sim.SeparateFight());
        // After SeparateFight, the fight clears within 60 seconds and neither fighter is left in
        // the Fighting phase.
        Assert.True(CoreFarm.RunUntil(sim, 60, () => s.Fight == null));
        Assert.All(fighters, h => Assert.NotEqual(HelperPhase.Fighting, h.Phase));

        sim.SetWorkMode(WorkMode.Exploit);
        // Exploit mode must push some helper's strain above 1, and Relax must bring every helper
        // back to 0 within 120 seconds.
        Assert.True(CoreFarm.RunUntil(sim, 600, () => s.Helpers.Any(h => h.Brain.Strain > 1)));
        sim.SetWorkMode(WorkMode.Relax);
        Assert.True(CoreFarm.RunUntil(sim, 120, () => s.Helpers.All(h => h.Brain.Strain == 0)));
    }

    [Fact]
    public void ACatOnTheEdgeACampfireSharesWithTheStorageFrontWalksToItsOrder()
    {
        var sim = CoreFarm.New();
        var s = sim.State;
        // The storage's front (x 24.5-26.5) and this campfire's back (x 25.5-27.5) both lie on y 20.5.
        Assert.NotNull(sim.Buildings.PlaceBlueprint("campfire", 26, 19, 0, true));
        // The foreman is placed on the shared edge line y 20.5, between the two buildings.
        s.Helpers[0].Position = new Vec2(26, 20.5f);
        int cell = CoreFarm.Cell(sim, 29, 20);
        Assert.True(sim.OrderAvatar(cell, AvatarOrderKind.Plow));
        // Ten seconds is only enough if the avatar walks straight out rather than getting stuck on
        // the edge.
        Assert.True(CoreFarm.RunUntil(sim, 10, () => s.Cells[cell].Soil == Soil.Tilled));
    }

    [Fact]
    public void GoodsAreSoldMarkedForTheMerchantAndTradedThroughTheBasket()
    {
        var sim = CoreFarm.New();
        var s = sim.State;
        // Waits until no merchant is present, more than 300 seconds have passed and 4 carrots are
        // in stock, so the closed-market checks below hold.
        Assert.True(CoreFarm.RunUntil(sim, 1200, () => s.Merchant == null && s.SimTime > 300 && s.Inventory["carrot"] >= 4));
        int coins = s.Coins;
        Assert.False(sim.MarketOpen);
        // While the market is closed, Sell returns 0 and the coins do not change.
        Assert.Equal(0, sim.Sell("carrot", 1));
        Assert.Equal(coins, s.Coins);
        long sold = s.Stats["carrot"].Sold;
        Assert.True(sim.MarkForSale("carrot", 2));
        var basket = new MerchantBasket();
        basket.Select(sim, true);
        // A sell basket cannot trade while the market is closed.
        Assert.False(basket.Trade(sim));

        Assert.True(CoreFarm.RunUntil(sim, 1200, () => s.Merchant?.Phase == MerchantPhase.Open));
        Assert.True(sim.MarketOpen);
        // When the merchant opens, the sale marks are used up, at least the two marked carrots
        // count as sold, and the arrival event reports coins.
        Assert.Empty(s.SaleMarks);
        Assert.True(s.Stats["carrot"].Sold >= sold + 2);
        Assert.Contains(s.Events, e => e.Kind == "merchant-arrived" && e.Coins > 0);

        coins = s.Coins;
        int wood = s.Inventory["wood"];
        basket.Select(sim, false);
        Assert.True(basket.Add(sim, "wood") && basket.Add(sim, "wood"));
        // The total is read before trading, so the coin drop must equal it exactly.
        long price = basket.Total(sim);
        Assert.True(basket.Trade(sim));
        Assert.Equal(wood + 2, s.Inventory["wood"]);
        Assert.Equal(coins - price, s.Coins);
        // Passing true selects selling, so trading one wood raises the coins above the level after
        // the purchase.
        basket.Select(sim, true);
        Assert.True(basket.Add(sim, "wood"));
        Assert.True(basket.Trade(sim));
        Assert.True(s.Coins > coins - price);
        Assert.True(CoreFarm.RunUntil(sim, 600, () => s.Merchant == null));
    }

    [Fact]
    public void KitchenStationsPensFishingAndBeesProduceFood()
    {
        var rules = CoreFarm.Rules();
        // EnableAnimals is needed for the coop and the hen; two helpers share the stations' work.
        rules.EnableAnimals();
        rules.Start.Helpers = 2;
        var sim = CoreFarm.New(rules);
        var s = sim.State;
        var b = sim.Buildings;
        sim.Buildings.Planner = null;
        s.Coins += 1000;
        Buy(sim, "wood", 20);
        Buy(sim, "stone", 8);
        var fire = b.PlaceBlueprint("campfire", 29, 21, 0, true);
        var press = b.PlaceBlueprint("press", 29, 25, 0, true);
        var coop = b.PlaceBlueprint("coop", 17, 17, 0, true);
        var hive = b.PlaceBlueprint("beehive_1", 20, 28, 0, true);
        Assert.True(CoreFarm.RunUntil(sim, 1800, () => new[] { fire, press, coop, hive }.All(x => x.Stage == BuildingStage.Done)));

        Assert.True(CoreFarm.RunUntil(sim, 1200, () => s.Inventory["carrot"] >= 4));
        long stew = s.Stats["stew"].Harvested;
        // Anchor gives the campfire's cell as the target for the cook order; stew counts under
        // Harvested.
        Assert.True(sim.OrderAvatar(b.Anchor(fire), AvatarOrderKind.Cook));
        Assert.True(CoreFarm.RunUntil(sim, 300, () => s.Stats["stew"].Harvested > stew));
        Assert.True(CoreFarm.RunUntil(sim, 1200, () => s.Inventory["carrot"] >= 4));
        Assert.True(sim.OrderStation(press.Id, "carrot_juice"));
        Assert.True(CoreFarm.RunUntil(sim, 600, () => s.Stats["carrot_juice"].Stored > 0));

        int coins = s.Coins;
        Assert.True(sim.BuyAnimal("hen"));
        Assert.True(s.Coins < coins);
        // The hen bought is the only animal, and it is assigned to the finished coop.
        var hen = Assert.Single(s.Animals);
        Assert.Equal(coop.Id, hen.PenId);
        Assert.True(CoreFarm.RunUntil(sim, 1200, () => s.Helpers.Any(h => h.Ranch?.Phase == HelperPhase.OpenGate)));
        // The save is written and read back in the middle of ranch work only to check that this
        // does not throw; the loaded state is discarded.
        FarmSaveIO.FromJson(FarmSaveIO.ToJson(s), rules);
        Assert.True(CoreFarm.RunUntil(sim, 1200, () => coop.Feed > 0));
        bool overgrown = false;
        // overgrown is ORed at every sample, so it stays true if any crop ever reached its stage
        // time. The wait ends early on that or on stored honey, and the assert below requires
        // honey to come first.
        Assert.True(CoreFarm.RunUntil(sim, 1200, () => (overgrown |= s.Cells.Any(c => c.Crop != null &&
            c.Crop.Progress >= FarmProducers.StageSeconds(c.Crop, rules.Crop(c.Crop.CropId)))) || s.Stats["honey_plain"].Stored > 0));
        Assert.False(overgrown);

        // A second farm tests fishing. It has clear weather, no carrot seeds and the pond
        // unlocked, and gets 20 coins for two stone before the coins are zeroed.
        var pondFarm = CoreFarm.New();
        var p = pondFarm.State;
        pondFarm.Buildings.Planner = null;
        p.WeatherOverride = WeatherKind.Clear;
        p.Seeds["carrot"] = 0;
        p.ObjectiveIndex = FarmPonds.UnlockGoal(pondFarm.Rules) + 1;
        p.Coins = 20;
        Buy(pondFarm, "stone", 2);
        p.Coins = 0;
        var pond = pondFarm.Buildings.PlaceBlueprint("pond_small", 17, 21);
        Assert.NotNull(pond);
        Assert.True(CoreFarm.RunUntil(pondFarm, 600, () => pond.Stage == BuildingStage.Done));
        // Any fishing catch in stock counts.
        Assert.True(CoreFarm.RunUntil(pondFarm, 1200, () => pondFarm.Rules.Fishing.Catches.Any(c => p.Stats[c.Id].Stored > 0)));
        Assert.Contains("catch", p.PondNotes);
    }

    [Fact]
    public void ObjectivesAreDeliveredTheTutorialIsFollowedAndAchievementsAndUnlocksAreEarned()
    {
        var rules = CoreFarm.Rules();
        rules.EnableAnimals();
        rules.Start.Helpers = 2;
        var sim = CoreFarm.New(rules);
        var s = sim.State;
        var earned = new List<string>();
        // The event is static and fires for every farm, so only ids from this test's state are
        // recorded.
        Action<FarmState, string> listen = (state, id) => { if (state == s) earned.Add(id); };
        FarmAchievements.Earned += listen;
        try
        {
            // With auto-delivery off, the objective is only delivered by TryCompleteObjective,
            // which fails at the start.
            sim.AutoDeliverObjectives = false;
            Assert.False(sim.TryCompleteObjective());
            Assert.NotNull(FarmUnlocks.BuildingHint(s, sim.Rules, "pond_small"));
            var first = sim.Rules.Objectives[0];
            Assert.True(CoreFarm.RunUntil(sim, 1200, sim.CanCompleteObjective));
            int coins = s.Coins, helpers = s.Helpers.Count;
            long delivered = s.Stats["carrot"].Delivered;
            Assert.True(sim.TryCompleteObjective());
            Assert.Equal(1, s.ObjectiveIndex);
            Assert.Equal(coins + first.Reward.Coins, s.Coins);
            Assert.Equal(delivered + first.Require["carrot"], s.Stats["carrot"].Delivered);
            Assert.Contains(first.Reward.UnlockCrop, s.UnlockedCrops);
            Assert.Equal(first.Reward.UnlockSeeds, s.Seeds[first.Reward.UnlockCrop]);
            // A rewarded helper may still be waiting to arrive, so waiting arrivals are counted
            // with the present helpers.
            Assert.Equal(helpers + first.Reward.AddHelper, s.Helpers.Count + s.WaitingArrivals);
            Assert.Contains(s.Events, e => e.Kind == "unlock");
            Assert.Contains("harvest", earned);
            Assert.True(s.Achievements.Earned.ContainsKey("harvest"));
            // layout is true when the rules define no lots; it is passed to each auto-player step.
            bool layout = !FarmPlan.AllLots(sim.Rules).Any();
            // The auto player takes one step per simulated second until every objective is done,
            // after which the pond hint is gone.
            Assert.True(CoreFarm.RunUntil(sim, 3600, () => { FarmAutoPlayer.Step(sim, layout); return s.ObjectiveIndex == sim.Rules.Objectives.Count; }));
            Assert.Null(FarmUnlocks.BuildingHint(s, sim.Rules, "pond_small"));
        }
        finally { FarmAchievements.Earned -= listen; }

        var small = CoreFarm.New(small: true);
        var t = small.State;
        Assert.Equal(FarmTutorial.Step.Welcome, FarmTutorial.Current(t));
        Assert.True(FarmTutorial.Continue(small));
        Assert.True(CoreFarm.RunUntil(small, 7200, () => FarmTutorial.Current(t) == FarmTutorial.Step.Storage));
        Assert.True(FarmTutorial.Continue(small));
        Assert.True(CoreFarm.RunUntil(small, 1800, () => FarmTutorial.Current(t) == FarmTutorial.Step.Hiring));
        Assert.Single(t.Helpers);
        Assert.False(t.Achievements.Earned.ContainsKey("second_cat"));
        small.SetHiring(true);
        // Hiring moves the tutorial to FirstCat within 5 seconds, but it can only continue once
        // the second cat has arrived.
        Assert.True(CoreFarm.RunUntil(small, 5, () => FarmTutorial.Current(t) == FarmTutorial.Step.FirstCat));
        Assert.False(FarmTutorial.CanContinue(t));
        Assert.True(CoreFarm.RunUntil(small, 600, () => FarmTutorial.CanContinue(t)));
        Assert.Equal(2, t.Helpers.Count);
        Assert.True(FarmTutorial.Continue(small));
        // Entering the desktop jumps straight to the Farewell step.
        FarmTutorial.DesktopEntered(small);
        Assert.Equal(FarmTutorial.Step.Farewell, FarmTutorial.Current(t));
        Assert.True(FarmTutorial.Continue(small));
        Assert.False(FarmTutorial.Active(t));

        var skipped = CoreFarm.New(small: true).State;
        // Skip ends the tutorial without running its steps.
        FarmTutorial.Skip(skipped);
        Assert.False(FarmTutorial.Active(skipped));
    }

    [Fact]
    public void UnhappyCatsMigrateOverABridgeAndTheirColonyLivesAndTrades()
    {
        var rules = CoreFarm.Rules();
        rules.Start.Helpers = 4;
        var sim = CoreFarm.New(rules);
        var s = sim.State;
        var m = rules.Migration;
        // The first three residents form the group.
        var group = s.Helpers.Where(FarmMigration.Resident).Take(3).ToArray();
        foreach (var h in group)
        {
            h.Discontent = m.GroupDays;
            h.Brain.Wellbeing = m.UnhappyBelow - 1;
            // The o.Id > h.Id filter sets each pair's friendship once.
            foreach (var other in group.Where(o => o.Id > h.Id)) s.Friendships[FarmSocial.Key(h.Id, other.Id)] = 30;
        }
        // Wood covers the bridge's segments at SegmentWood each, divided by MaxShare and rounded
        // up, plus StorageKeep. For example, 4 segments at 3 wood with a share of 0.5 give 24 plus
        // the keep.
        s.Inventory["wood"] += (int)Math.Ceiling(FarmMigration.SegmentCount(m.Gap, m) * m.SegmentWood / m.MaxShare) + m.StorageKeep;
        // Carrots give one per helper plus FoodKeep for each member of the group.
        s.Inventory["carrot"] += s.Helpers.Count + group.Length * m.FoodKeep;
        FarmMigration.Hour(s, rules);
        // The hourly update can change wellbeing, so it is pushed back below UnhappyBelow before
        // TryGroup.
        foreach (var h in group) h.Brain.Wellbeing = m.UnhappyBelow - 1;
        var bridge = FarmMigration.TryGroup(s, rules);
        Assert.NotNull(bridge);
        Assert.Equal(group.Select(h => h.Id).OrderBy(i => i), bridge.Group.OrderBy(i => i));
        Assert.True(CoreFarm.RunUntil(sim, 1200, () => bridge.Founded));
        Assert.Equal(bridge.Segments, bridge.Built);
        var colony = Assert.Single(s.Colonies);
        Assert.Equal(IsletStatus.Colony, s.Islets[colony.Islet].State);
        // Founding a colony removes its cats from the farm's helpers, and Helper returns null for
        // each of them.
        Assert.All(bridge.Group, id => Assert.Null(sim.Helper(id)));
        Assert.Equal(bridge.Group.Count, colony.Cats.Count);
        Assert.True(CoreFarm.RunUntil(sim, 1800, () => s.Events.Any(e => e.Kind == "trade")));
        Assert.True(colony.Stock.GetValueOrDefault(colony.Crop) > 0 || s.ColonyJourneys.Count > 0);

        // A social cat with no stored friendship meets a later cat whose brain is not attached yet.
        var (first, second) = (colony.Cats[0], colony.Cats[1]);
        first.Brain.Traits[0] = CatTrait.Social;
        s.Friendships.Remove(FarmSocial.Key(first.Id, second.Id));
        second.Brain = null;
        // One day of time away must give the second cat a brain again.
        sim.ApplyTimeAway(rules.Day.Seconds);
        Assert.NotNull(second.Brain);
    }

    [Fact]
    public void SavesRoundTripMigrateAndRefuseBadFilesAndTimeAwayIsApplied()
    {
        var rules = CoreFarm.Rules();
        rules.Start.Helpers = 2;
        var sim = CoreFarm.New(rules, small: true);
        sim.Advance(600);
        string json = FarmSaveIO.ToJson(sim.State);
        var loaded = FarmSaveIO.FromJson(json, sim.Rules);
        // Writing, reading and writing again gives identical JSON.
        Assert.Equal(json, FarmSaveIO.ToJson(loaded));
        var again = new FarmSimulation(sim.Rules, loaded);
        again.Advance(60);

        var old = JObject.Parse(json);
        // Version 21 with the plot keys removed must load, migrate to the current version and keep
        // the coins.
        old["saveVersion"] = 21;
        foreach (var key in new[] { "plots", "nextPlotId", "gardens", "plotClearing", "plotLandPurchases" }) old.Remove(key);
        var migrated = FarmSaveIO.FromJson(old.ToString(), sim.Rules);
        Assert.Equal(FarmState.CurrentSaveVersion, migrated.SaveVersion);
        Assert.Equal(sim.State.Coins, migrated.Coins);

        // Truncated JSON, a second saveVersion of 23 placed before the file's own, and negative
        // coins each throw FormatException.
        Assert.Throws<FormatException>(() => FarmSaveIO.FromJson(json.Substring(0, json.Length / 2), sim.Rules));
        Assert.Throws<FormatException>(() => FarmSaveIO.FromJson("{\"saveVersion\":23," + json.TrimStart().Substring(1), sim.Rules));
        var bad = JObject.Parse(json);
        bad["coins"] = -5;
        Assert.Throws<FormatException>(() => FarmSaveIO.FromJson(bad.ToString(), sim.Rules));

        var helper = again.State.Helpers.First(h => h.Id != 0);
        double discontent = helper.Discontent;
        // ApplyTimeAway returns the days away, here 2 to six decimal places, raises the helper's
        // discontent and logs a "time_away" event.
        Assert.Equal(2, again.ApplyTimeAway(2 * sim.Rules.Day.Seconds), 6);
        Assert.True(helper.Discontent > discontent);
        Assert.Contains(again.State.Events, e => e.Kind == "time_away");
    }
}
