using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using ValraVik.Core;
using Xunit;

namespace ValraVik.Tests;

public class CoreJobsTests
{
    [Fact]
    public void ANewFarmRunsHelpersFinishTasksAndDaysAndSeasonsPass()
    {
        var sim = CoreFarm.New();
        var s = sim.State;
        var tasks = new HashSet<TaskType>();
        Season first = FarmSeasons.At(s.SimTime, sim.Rules).Season;
        long day = sim.Clock.DayIndex;
        CoreFarm.RunUntil(sim, 2400, () => { foreach (var h in s.Helpers) if (h.Task != null) tasks.Add(h.Task.Type); return false; });
        Assert.Contains(TaskType.Plant, tasks);
        Assert.Contains(TaskType.Harvest, tasks);
        Assert.True(s.Stats["carrot"].Stored > 0);
        Assert.True(s.ObjectiveIndex > 0);
        Assert.True(sim.Clock.DayIndex >= day + 3);
        Assert.Equal(Season.Spring, first);
        Assert.Equal(Season.Summer, FarmSeasons.At(s.SimTime, sim.Rules).Season);
    }

    [Fact]
    public void OrdersAndZonesPlantGrowAndHarvestIntoStorageAndTreesArePlanted()
    {
        var sim = CoreFarm.New();
        var s = sim.State;
        int cell = CoreFarm.Cell(sim, 18, 20);
        Assert.True(sim.OrderAvatar(cell, AvatarOrderKind.Plow));
        Assert.True(CoreFarm.RunUntil(sim, 300, () => s.Cells[cell].Soil == Soil.Tilled));
        Assert.True(sim.OrderAvatar(cell, AvatarOrderKind.Plant, "carrot"));
        Assert.True(CoreFarm.RunUntil(sim, 300, () => s.Cells[cell].Crop != null));
        Assert.True(CoreFarm.RunUntil(sim, 1200, () => s.Cells[cell].Crop.Ready));
        long stored = s.Stats["carrot"].Stored;
        Assert.True(sim.OrderAvatar(cell, AvatarOrderKind.Harvest));
        Assert.True(CoreFarm.RunUntil(sim, 300, () => s.Cells[cell].Crop == null && s.Stats["carrot"].Stored > stored));

        Assert.True(CoreFarm.RunUntil(sim, 1200, () => s.UnlockedCrops.Contains("lettuce")));
        var zone = sim.CreateZone(ZoneKind.Sow, "carrot", 17, 17, 3, 2);
        Assert.NotNull(zone);
        Assert.True(sim.CancelZone(zone.Id));
        Assert.All(zone.Cells, i => Assert.Equal(-1, s.Cells[i].ZoneId));
        zone = sim.CreateZone(ZoneKind.Sow, "carrot", 17, 17, 3, 2);
        Assert.True(sim.ChangeZoneCrop(zone.Id, "lettuce"));
        Assert.True(CoreFarm.RunUntil(sim, 1800, () => !s.Zones.Contains(zone)));
        Assert.All(zone.Cells, i => Assert.Equal("lettuce", s.Cells[i].Crop?.CropId ?? s.Cells[i].Plan));
        Assert.True(CoreFarm.RunUntil(sim, 1800, () => s.Stats["lettuce"].Stored > 0));

        sim.AlwaysOpenMarket = true;
        var basket = new MerchantBasket();
        basket.Select(sim, false);
        Assert.True(basket.Add(sim, "tree_apple") && basket.Add(sim, "tree_apple") && basket.Trade(sim));
        Assert.Equal(2, sim.PlantTrees(17, 21, 3, 1, "tree_apple"));
        Assert.True(CoreFarm.RunUntil(sim, 600, () => new[] { 17, 19 }.All(x => s.Cells[CoreFarm.Cell(sim, x, 21)].Resource?.Type == "apple")));
        Assert.Equal(0, sim.SeedCount("tree_apple"));
    }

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
        s.Coins += 200;
        Buy(sim, "wood", 12);
        Buy(sim, "stone", 8);
        var fire = b.PlaceBlueprint("campfire", 29, 21, 0, true);
        Assert.NotNull(fire);
        Assert.True(CoreFarm.RunUntil(sim, 600, () => fire.Stage == BuildingStage.Done));
        Assert.True(b.OrderMove(fire.Id, 29, 25, 0));
        Assert.True(CoreFarm.RunUntil(sim, 600, () => fire.MoveTo == null));
        Assert.Equal(new Vec2(29, 25), fire.Origin);
        Assert.Equal(fire.Id, s.Cells[CoreFarm.Cell(sim, 30, 26)].BuildingId);

        int wood = s.Inventory["wood"];
        var table = b.PlaceBlueprint("table", 17, 29, 0, true);
        Assert.True(CoreFarm.RunUntil(sim, 300, () => table.Delivered["wood"] > 0));
        int delivered = table.Delivered["wood"];
        Assert.True(b.Cancel(table.Id));
        Assert.DoesNotContain(table, s.Buildings);
        Assert.Null(s.Cells[CoreFarm.Cell(sim, 17, 29)].BuildingId);

        Assert.True(b.QueueDemolish(fire.Id));
        Assert.True(CoreFarm.RunUntil(sim, 600, () => !s.Buildings.Contains(fire)));
        Assert.Null(s.Cells[CoreFarm.Cell(sim, 29, 25)].BuildingId);

        Assert.Null(b.PlaceBlueprint("pond_small", 17, 21));
        Assert.True(CoreFarm.RunUntil(sim, 1800, () => FarmPonds.Unlocked(s, sim.Rules)));
        Buy(sim, "stone", 4);
        var pond = s.Buildings.Find(x => FarmPonds.Is(x.Type)) ?? b.PlaceBlueprint("pond_small", 17, 21);
        Assert.NotNull(pond);
        var fence = b.PlaceBlueprint("fence", 17, 17, 0, true);
        var gate = b.PlaceBlueprint("fence_gate", 18, 17, 0, true);
        Assert.True(CoreFarm.RunUntil(sim, 3600, () => new[] { pond, fence, gate }.All(x => x.Stage == BuildingStage.Done)));
        Assert.NotNull(pond.PondGeometry);
        Assert.Contains("pond", s.PondNotes);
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
        s.Coins = price - 1;
        Assert.False(sim.BuyParcel());
        Assert.False(sim.OrderAvatar(wild, AvatarOrderKind.Claim));
        Assert.Same(parcel, s.Parcel);

        s.Coins = price + 10;
        Assert.True(sim.BuyParcel());
        Assert.Equal(10, s.Coins);
        Assert.Equal(parcel.X - 2, s.Parcel.X);
        Assert.Equal(parcel.W + 4, s.Parcel.W);
        Assert.Equal(Land.Claimed, s.Cells[wild].Land);
        Assert.Equal(s.CountClaimed(sim.Rules), s.ClaimedCount);
        Assert.True(sim.LandPrice > price);

        int claimed = s.ClaimedCount;
        Assert.True(sim.ClaimLand(13, 24));
        Assert.False(sim.ClaimLand(13, 24));
        Assert.False(sim.ClaimLand(0, 24));
        Assert.Equal(Land.Claimed, s.Cells[CoreFarm.Cell(sim, 13, 24)].Land);
        Assert.Equal(claimed + 1, s.ClaimedCount);

        s.Coins = sim.LandPrice;
        var next = FarmLand.Next(s, sim.Rules);
        Assert.True(sim.OrderAvatar(CoreFarm.Cell(sim, 11, 24), AvatarOrderKind.Claim));
        Assert.True(CoreFarm.RunUntil(sim, 300, () => s.Parcel.Same(next)));
        Assert.Equal(0, s.Coins);
    }

    [Fact]
    public void HelpersArriveByHiringAreLiftedDroppedSeparatedAndWorkInTheChosenMode()
    {
        var sim = CoreFarm.New(small: true);
        var s = sim.State;
        sim.SetHiring(true);
        HelperState visitor = null;
        Assert.True(CoreFarm.RunUntil(sim, 3000, () => (visitor ??= s.Helpers.Find(h => h.Visitor)) != null));
        Assert.True(CoreFarm.RunUntil(sim, 300, () => !visitor.Visitor));
        Assert.Contains(visitor, s.Helpers);

        var cat = s.Helpers[1];
        Assert.True(sim.Lift(cat.Id));
        Assert.Equal(Activity.Lifted, cat.Activity);
        Assert.True(s.Achievements.Earned.ContainsKey("lift"));
        Assert.True(sim.Drop(cat.Id, 22, 26));
        Assert.Equal(Activity.Dropped, cat.Activity);
        Assert.Equal(new Vec2(22, 26), cat.Position);
        Assert.True(CoreFarm.RunUntil(sim, 5, () => cat.Activity != Activity.Dropped));

        Assert.True(CoreFarm.RunUntil(sim, 600, () => s.Helpers.Count(h => h.Id != 0 && !FarmSocial.Busy(h) && h.Hurt == 0) >= 2));
        var fighters = s.Helpers.Where(h => h.Id != 0 && !FarmSocial.Busy(h) && h.Hurt == 0).Take(2).ToArray();
        Assert.True(sim.StartFight(fighters[0], fighters[1]));
        Assert.Equal(HelperPhase.Fighting, fighters[1].Phase);
        Assert.True(sim.SeparateFight());
        Assert.True(CoreFarm.RunUntil(sim, 60, () => s.Fight == null));
        Assert.All(fighters, h => Assert.NotEqual(HelperPhase.Fighting, h.Phase));

        sim.SetWorkMode(WorkMode.Exploit);
        Assert.True(CoreFarm.RunUntil(sim, 600, () => s.Helpers.Any(h => h.Brain.Strain > 1)));
        sim.SetWorkMode(WorkMode.Relax);
        Assert.Equal(WorkMode.Relax, s.WorkMode);
        Assert.True(CoreFarm.RunUntil(sim, 120, () => s.Helpers.All(h => h.Brain.Strain == 0)));
    }

    [Fact]
    public void SavesRoundTripMigrateAndRefuseBadFilesAndTimeAwayIsApplied()
    {
        var sim = CoreFarm.New(small: true);
        sim.Advance(600);
        string json = FarmSaveIO.ToJson(sim.State);
        var loaded = FarmSaveIO.FromJson(json, sim.Rules);
        Assert.Equal(json, FarmSaveIO.ToJson(loaded));
        var again = new FarmSimulation(sim.Rules, loaded);
        again.Advance(60);

        var old = JObject.Parse(json);
        old["saveVersion"] = 21;
        foreach (var key in new[] { "plots", "nextPlotId", "gardens", "plotClearing", "plotLandPurchases" }) old.Remove(key);
        var migrated = FarmSaveIO.FromJson(old.ToString(), sim.Rules);
        Assert.Equal(FarmState.CurrentSaveVersion, migrated.SaveVersion);
        Assert.Equal(sim.State.Coins, migrated.Coins);

        Assert.Throws<FormatException>(() => FarmSaveIO.FromJson(json.Substring(0, json.Length / 2), sim.Rules));
        Assert.Throws<FormatException>(() => FarmSaveIO.FromJson("{\"saveVersion\":23," + json.TrimStart().Substring(1), sim.Rules));
        var bad = JObject.Parse(json);
        bad["coins"] = -5;
        Assert.Throws<FormatException>(() => FarmSaveIO.FromJson(bad.ToString(), sim.Rules));

        var helper = again.State.Helpers.First(h => h.Id != 0);
        double discontent = helper.Discontent;
        Assert.Equal(2, again.ApplyTimeAway(2 * sim.Rules.Day.Seconds), 6);
        Assert.True(helper.Discontent > discontent);
        Assert.Contains(again.State.Events, e => e.Kind == "time_away");
    }
}
