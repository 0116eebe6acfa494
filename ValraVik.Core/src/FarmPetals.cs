using System;

namespace ValraVik.Core
{
    /// <summary>Petal drops for helpers standing in flower plots or
    /// flower lots.</summary>
    public static class FarmPetals
    {
        private const double Epsilon = 1e-9;

        public static bool Tick(
            FarmState state, FarmRules rules, HelperState h, double dt)
        {
            if (h.Visitor) return false;
            // Rounds the position to the nearest cell. Position.Y is used as the grid's second
            // axis.
            var cellX = (int)Math.Floor(h.Position.X + 0.5);
            var cellZ = (int)Math.Floor(h.Position.Y + 0.5);
            int? lot = state.InBounds(cellX, cellZ)
                ? FarmPlan.Lot(rules, cellX, cellZ) : null;
            var onFlower = FarmPlotIndex.At(state, cellX, cellZ)?.Flower == true;
            if (!onFlower
                && !(lot.HasValue && state.Lots.TryGetValue(
                    lot.Value, out var lotState) && lotState.Flower))
                return false;
            h.FlowerSeconds += dt;
            var p = rules.Petals;
            // Epsilon lets summed time that lands a hair under the threshold still count.
            if (h.FlowerSeconds + Epsilon < p.FlowerSecondsPerDrop
                || state.SimTime - state.LastPetalDrop < p.MinGapSeconds)
                return false;
            // Any excess time carries over to the next drop. While the global MinGapSeconds blocks
            // a drop, time keeps accumulating, but one call drops at most once.
            h.FlowerSeconds -= p.FlowerSecondsPerDrop;
            state.LastPetalDrop = state.SimTime;
            var first = state.Stats["petals"].Harvested == 0;
            var span = p.MaxDrop - p.MinDrop;
            // The roll is deterministic from the seed, helper Id and time in milliseconds.
            // Example: MinDrop 1 and MaxDrop 3 give % 3, so 1..3 petals.
            var drop = p.MinDrop
                + (int)(span <= 0 ? 0
                    : ForestStartLayout.CellSeed(
                          state.AppearanceSeed,
                          unchecked(h.Id * 433 + (int)(state.SimTime * 1000)))
                      % (uint)(span + 1));
            state.Inventory["petals"] += drop;
            state.Stats["petals"].Harvested += drop;
            // True when no petals had been harvested before this drop.
            return first;
        }
    }
}
