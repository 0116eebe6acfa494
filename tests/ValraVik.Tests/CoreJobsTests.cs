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
