using System;
using System.Linq;

namespace ValraVik.Core
{
    internal static class BuildingDemoPlan
    {
        internal static string Crop(FarmSimulation sim, string usual)
        {
            // Once every objective is done, the usual crop is kept.
            if (sim.State.ObjectiveIndex >= sim.Rules.Objectives.Count) { return usual; }
            foreach (var item in sim.Rules.Objectives[sim.State.ObjectiveIndex].Require)
            {
                // The first starting crop must keep 4 spare above the requirement; e.g. needing 10
                // means fewer than 14 still counts as short.
                var seed = item.Key == sim.Rules.Start.Crops[0] ? 4 : 0;
                if (sim.State.Inventory[item.Key] < item.Value + seed && sim.State.UnlockedCrops.Contains(item.Key))
                {
                    return item.Key;
                }
            }
            return usual;
        }
    }
}
