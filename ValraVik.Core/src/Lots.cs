using System.Collections.Generic;
using System.Linq;

namespace ValraVik.Core
{
    public sealed class LotState
    {
        // Legacy marks a lot that already held content before it had state of its own.
        public bool Open, Legacy;
        public string Seed;
        public bool Woodlot, Flower, Orchard;
    }

    public static class FarmLots
    {
        // The species for a woodlot cell, chosen from the cell's spot within its lot, so the lot
        // ends up with a mix of pines, oaks, and cherries whatever order it is planted in.
        public static string PlantableWoodlotSpecies(FarmState state, FarmRules rules, int index)
        {
            int x = index % state.Width, y = index / state.Width;
            int? lot = FarmPlan.Lot(rules, x, y);
            // Null when the cell is not in a lot, the lot has no state, or the lot is not a
            // woodlot.
            if (!lot.HasValue || !state.Lots.TryGetValue(lot.Value, out LotState info) || !info.Woodlot) return null;
            int left = lot.Value % state.Width, top = lot.Value / state.Width;
            int step = rules.Plan.LotSize - 1;
            // Example: LotSize 5 gives step 4. A cell one row down and one column in has position
            // 5, so index 2, "wildcherry".
            int position = (y - top) * step + (x - left);
            // The double modulo keeps the index in 0-2 even for a negative position.
            return WoodlotSpecies[((position % 3) + 3) % 3];
        }

        // Whether a lot holds anything outside its plots and gardens: a building, crop, plan or path.
        public static bool HasLegacyContent(FarmState state, FarmRules rules, int lot)
        {
            foreach ((int x, int y) in FarmPlan.LotCells(rules, lot))
            {
                CellState cell = state.Cells[y * state.Width + x];
                // Plot and garden cells are ignored.
                if (FarmPlotIndex.At(state, x, y) != null || state.Gardens.Contains(y * state.Width + x)) continue;
                if (cell.BuildingId.HasValue || cell.Crop != null || cell.Plan != null || cell.Path) return true;
            }
            return false;
        }

        // Lots without state that already hold content are marked legacy.
        public static void MarkLegacyLots(FarmState state, FarmRules rules)
        {
            foreach (int lot in FarmPlan.AllLots(rules))
                if (!state.Lots.ContainsKey(lot) && HasLegacyContent(state, rules, lot))
                    state.Lots[lot] = new LotState { Legacy = true };
        }

        // Checked against the lot's ground as it is right now: a mark whose content is gone falls off.
        public static bool IsLegacy(FarmState state, FarmRules rules, int lot)
        {
            if (!state.Lots.TryGetValue(lot, out LotState info) || !info.Legacy) return false;
            if (HasLegacyContent(state, rules, lot)) return true;
            // Clears the mark as a side effect, so a read can change state.
            info.Legacy = false;
            return false;
        }

        private static readonly string[] WoodlotSpecies = { "pine", "oak", "wildcherry" };

        internal static void Validate(FarmState state, FarmRules rules)
        {
            FarmRules.Require(state.Lots != null, "Missing lot state.");
            foreach (KeyValuePair<int, LotState> e in state.Lots)
                FarmRules.Require(FarmPlan.Exists(rules, e.Key) && e.Value != null && (e.Value.Seed == null || rules.Crop(e.Value.Seed) != null), "Invalid lot state.");
        }
    }
}
