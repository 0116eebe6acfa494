using System;
using System.Linq;
using Newtonsoft.Json;

namespace ValraVik.Core {
    // Validated building save content and derived inventory accounting,
    // split from save I/O and live construction.
    internal static class BuildingSaveValidation {
        /// <summary>
        /// Checks that a loaded save agrees with the catalogue and with itself, failing through
        /// FarmRules.Require on the first broken rule.
        /// </summary>
        internal static void Validate(FarmState state, FarmRules rules) {
            FarmRules.Require(state.Buildings != null && state.Buildings.All(b => b != null) &&
                state.NextBuildingId > 0 && state.Buildings.Select(b => b.Id).Distinct().Count() == state.Buildings.Count,
                "Invalid building list.");
            FarmRules.Require(state.Helpers != null && state.Helpers.All(h => h != null), "Invalid building workers.");
            var occupied = new System.Collections.Generic.Dictionary<int, int>();
            // Seeded with every building id, so a gate's hidden path id must collide with no
            // building and no other hidden path.
            var ids = new System.Collections.Generic.HashSet<int>(state.Buildings.Select(b => b.Id));
            foreach (var b in state.Buildings) {
                var building = rules.Building(b.Type);
                FarmRules.Require(b.PondReplaced != null, "Invalid pond replacements.");
                var recipe = rules.Cooking.Dish(b.StationRecipe);
                // With no recipe, station fields must be empty and zero. With a recipe, it must
                // belong to this finished building type, progress must stay below the recipe's
                // work time, and progress must be zero unless active. An output of 1 excludes
                // being active.
                FarmRules.Require(b.StationStock != null && b.StationStock.All(p => rules.Item(p.Key) != null && p.Value >= 0) &&
                    b.StationIngredients != null && b.StationIngredients.All(p => rules.Item(p.Key) != null && p.Value > 0) &&
                    FarmRules.Finite(b.StationProgress) && b.StationProgress >= 0 && b.StationOutput >= 0 && b.StationOutput <= 1 &&
                    (!b.StationActive || b.StationOutput == 0) &&
                    (b.StationRecipe == null
                        ? !b.StationActive && b.StationOutput == 0 && b.StationProgress == 0 && b.StationStock.Count == 0 && b.StationIngredients.Count == 0
                        : recipe != null && recipe.Station == b.Type && b.Stage == BuildingStage.Done && b.StationProgress < recipe.WorkSeconds &&
                            (b.StationActive || b.StationProgress == 0)),
                    "Invalid station state.");
                var under = b.UnderPath;
                // Only a fence gate may keep a finished path under it. That path must share the
                // gate's origin and carry exactly the path's catalogue materials.
                FarmRules.Require(under == null || (b.Type == "fence_gate" && under.Type == "path" && under.Stage == BuildingStage.Done &&
                    under.Id > 0 && under.Id < state.NextBuildingId && ids.Add(under.Id) && under.Origin.Equals(b.Origin) &&
                    (under.Rotation == 0 || under.Rotation == 90) &&
                    under.Progress == 0 && under.Portions == 0 && under.UnderPath == null && under.Delivered != null &&
                    under.Delivered.Count == rules.Building("path").Costs.Count &&
                    rules.Building("path").Costs.All(p => under.Delivered.TryGetValue(p.Key, out var d) && d == p.Value)),
                    "Invalid gate path.");
                FarmRules.Require(b.Portions >= 0 && b.Portions <= rules.Cooking.TablePortions &&
                    (b.Type == "table" || b.Portions == 0) && (b.Dish == "stew" || rules.Cooking.Dish(b.Dish) != null), "Invalid table meal.");
                // Only tables keep plates, one slot per seat, and the filled slots must equal
                // Portions. A plate may differ from the table dish only when both are station
                // dishes.
                FarmRules.Require(b.Type == "table" ? b.Plates != null && b.Plates.Length == rules.Building("table").Seats &&
                    b.Plates.Count(p => p != null) == b.Portions && b.Plates.All(p => p == null || p == b.Dish ||
                    (rules.Cooking.Dish(p)?.Station != null && rules.Cooking.Dish(b.Dish)?.Station != null)) :
                    b.Plates == null, "Invalid table plates.");
                // A finished building that is being demolished counts progress against the first
                // stage's work time. A finished building that is not being demolished must have
                // zero progress.
                FarmRules.Require(building != null && b.Id > 0 && b.Id < state.NextBuildingId &&
                    (b.Rotation == 0 || b.Rotation == 90) && FarmRules.Finite(b.Origin.X) && FarmRules.Finite(b.Origin.Y) &&
                    b.Origin.X == Math.Floor(b.Origin.X) && b.Origin.Y == Math.Floor(b.Origin.Y) &&
                    Enum.IsDefined(typeof(BuildingStage), b.Stage) &&
                    ((int)b.Stage < building.Stages.Count || b.Stage == BuildingStage.Done) && FarmRules.Finite(b.Progress) && b.Progress >= 0 &&
                    (b.Stage == BuildingStage.Done ? (b.Demolish ? b.Progress < building.Stages[0].WorkSeconds : b.Progress == 0) : b.Progress < building.Stages[(int)b.Stage].WorkSeconds),
                    "Invalid building state.");
                // Equal counts plus containment mean the delivered keys are exactly the catalogue
                // cost keys.
                FarmRules.Require(b.Delivered != null && b.Delivered.Count == building.Costs.Count && building.Costs.All(p => b.Delivered.ContainsKey(p.Key)), "Invalid building materials.");
                foreach (var cost in building.Costs) {
                    // With build0 costing 3 wood and build1 costing 2 wood, delivered wood must be
                    // 0–3 in Build0, 3–5 in Build1 and exactly 5 when Done. Any progress requires
                    // the current stage to be fully supplied.
                    int required = b.Stage == BuildingStage.Done ? cost.Value : b.Stage == BuildingStage.Build1
                        ? building.Required(cost.Key, BuildingStage.Build0) : 0;
                    int complete = b.Stage == BuildingStage.Done ? cost.Value : building.Required(cost.Key, b.Stage);
                    FarmRules.Require(b.Delivered[cost.Key] >= required && b.Delivered[cost.Key] <= complete &&
                        (b.Progress == 0 || b.Delivered[cost.Key] == complete), "Invalid stage investment.");
                }
                // Zero footprint means the catalogue size applies. Otherwise only these stored
                // sizes load.
                FarmRules.Require(b.Type != "hut" || b.FootprintW == 0 || (b.FootprintW == 2 && b.FootprintH == 2) ||
                    b.FootprintW == 3 && b.FootprintH == 3, "Invalid hut footprint.");
                FarmRules.Require(b.Type != "campfire" || b.FootprintW == 0 || (b.FootprintW == 2 && b.FootprintH == 1) ||
                    b.FootprintW == 2 && b.FootprintH == 2, "Invalid campfire footprint.");
                // Checking both corners with the rotated size covers the whole footprint.
                FarmRules.Require(state.InBounds((int)b.Origin.X, (int)b.Origin.Y) && state.InBounds((int)b.Origin.X + b.Width(rules) - 1, (int)b.Origin.Y + b.Height(rules) - 1), "Building out of bounds.");
                FarmRules.Require(!b.MoveTo.HasValue || (b.Stage == BuildingStage.Done && state.InBounds((int)b.MoveTo.Value.X, (int)b.MoveTo.Value.Y) &&
                    (b.MoveRotation == 0 || b.MoveRotation == 90) && FarmRules.Finite(b.MoveProgress) && b.MoveProgress >= 0),
                    "Invalid building move.");
                for (int dy = 0; dy < b.Height(rules); dy++)
                    for (int dx = 0; dx < b.Width(rules); dx++) {
                        int index = (int)b.Origin.Y + dy;
                        index = index * state.Width + (int)b.Origin.X + dx;
                        FarmRules.Require(!occupied.ContainsKey(index), "Overlapping buildings.");
                        // Records which building claims each cell. This both rejects overlaps and
                        // backs the dangling-reference check below.
                        occupied.Add(index, b.Id);
                        var cell = state.Cells[index];
                        // A gate with a path under it must stand on path cells. For other types,
                        // the path flag is set exactly on a finished path or on column 3 of a
                        // finished large pond.
                        FarmRules.Require(cell.BuildingId == b.Id && cell.Land == Land.Clear && cell.Crop == null && cell.Plan == null &&
                            cell.Resource == null && cell.GroundLogs == 0 && cell.Soil == Soil.Untilled && !cell.Weeds && cell.WeedTimer == 0 &&
                            (b.Type == "fence_gate" ? under == null || cell.Path : cell.Path == (
                                (b.Type == "path" || (b.Type == "pond_large" && dx == 3)) && b.Stage == BuildingStage.Done)), "Invalid building cell.");
                    }
            }
            // Together with the per-cell check above, cell references and building footprints
            // match in both directions.
            for (int i = 0; i < state.Cells.Count; i++)
                FarmRules.Require(state.Cells[i].WalkCount >= 0 && (!state.Cells[i].BuildingId.HasValue || occupied.ContainsKey(i)),
                    "Dangling building reference or invalid traffic.");
            foreach (var helper in state.Helpers)
                FarmRules.Require(helper.Carrying == null || !helper.Carrying.DestinationBuildingId.HasValue ||
                    (helper.Carrying.DestinationBuildingId.Value > 0 && helper.Carrying.DestinationBuildingId.Value < state.NextBuildingId &&
                    helper.Carrying.Count == 1 && (helper.Carrying.CropId == "wood" || helper.Carrying.CropId == "stone" || helper.Carrying.CropId == "organics")),
                    "Invalid building cargo.");
        }

        /// <summary>
        /// Summed as decimal so that totals across many buildings cannot overflow int. This covers
        /// ponds' replaced states, station stock, deliveries, paths under gates and loads carried
        /// toward a building.
        /// </summary>
        internal static decimal Invested(FarmState state, string material) {
            return state.Buildings.Sum(b => b.PondReplaced.Sum(old => { int v; return old.Delivered.TryGetValue(material, out v) ? (decimal)v : 0; }))
                + state.Buildings.Sum(b => { int v; return b.StationStock.TryGetValue(material, out v) ? (decimal)v : 0; })
                + state.Buildings.Sum(b => { int v; return b.Delivered.TryGetValue(material, out v) ? (decimal)v : 0; })
                + state.Buildings.Sum(b => b.UnderPath != null && b.UnderPath.Delivered.TryGetValue(material, out var delivered) ? (decimal)delivered : 0)
                + state.Helpers.SelectMany(FarmCarry.All).Where(load => load.DestinationBuildingId.HasValue && load.CropId == material).Sum(load => (decimal)load.Count);
        }
    }
}
