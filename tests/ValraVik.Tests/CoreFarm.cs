using System;
using System.IO;
using ValraVik.Core;

namespace ValraVik.Tests;

/// <summary>Loads the shipped rules and builds a farm the way FarmGame does.</summary>
static class CoreFarm
{
    static string json;

    public static FarmRules Rules() =>
        FarmRules.FromJson(json ??= File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", "Rules", "rules.json")));

    public static FarmSimulation New(FarmRules rules = null, bool small = false) =>
        new FarmSimulation(rules ??= Rules(), FarmState.Create(rules, 1234, small));

    /// <summary>Advances in one-second steps until the condition holds or the time runs out.</summary>
    public static bool RunUntil(FarmSimulation sim, double seconds, Func<bool> done)
    {
        for (double end = sim.State.SimTime + seconds; sim.State.SimTime < end; sim.Advance(1))
            if (done()) return true;
        return done();
    }

    public static int Cell(FarmSimulation sim, int x, int y) => y * sim.State.Width + x;
}
