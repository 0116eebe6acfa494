using System;
using Newtonsoft.Json;

namespace ValraVik.Core;

// A simple autonomous planner: a hut when beds run short, a campfire
// near home, a table by the finished hearth, and paths on well-trodden
// dirt. Nothing new is planned while a building is unfinished.
public sealed class SimpleBuildingPlanner : IBuildingPlanner
{
    public const int PathTrafficThreshold = 8;
    public void Plan(BuildingSystem buildings)
    {
        FarmState s = buildings.State;
        FarmRules r = buildings.Rules;
        // One project at a time: any unfinished building stops all planning, so a blueprint is
        // never stacked on another.
        if (s.Buildings.Exists(b => b.Stage != BuildingStage.Done)) return;

        int beds = FarmHomes.Beds(s, r);
        // A hut is wanted when at most one bed is free and either someone waits to arrive or the
        // helpers fill all but one bed. With 4 beds and 3 helpers, 4 - 3 = 1 and 3 >= 3, so a hut
        // is planned.
        if (beds - s.Helpers.Count <= 1
            && (s.WaitingArrivals > 0 || s.Helpers.Count >= beds - 1))
        {
            BuildingRules hut = r.Building("hut");
            // The hut also needs 12 wood and 4 stone on hand besides its cost. If no spot is
            // found, planning falls through to the campfire.
            if (hut.Autonomous && s.Inventory["wood"] >= 12
                && s.Inventory["stone"] >= 4
                && buildings.CanAfford("hut")
                && PlaceNearHome(buildings, "hut"))
                return;
        }

        // A campfire goes on the closest free cell near home.
        if (!s.Buildings.Exists(b => b.Type == "campfire")
            && r.Building("campfire").Autonomous
            && buildings.CanAfford("campfire"))
        {
            int at = -1;
            float best = float.MaxValue;
            for (int i = 0; i < s.Cells.Count; i++)
            {
                // Cells are stored row by row, so index 23 on a 10-wide farm is x 3, y 2.
                int x = i % s.Width, y = i / s.Width;
                float d = Vec2.Distance(new Vec2(x, y), r.Places.House.ToVec2());
                // The reach is 4 divided by the cell size; a cell size of 0.5 gives 8 cells.
                // Strict < keeps the lowest index among equal distances.
                if (d <= 4f / r.Grid.CellSize && d < best
                    && !r.Start.Plot.Contains(x, y)
                    && buildings.BrainCanPlace("campfire", x, y, 0))
                {
                    at = i;
                    best = d;
                }
            }

            if (at >= 0)
            {
                buildings.PlaceBlueprint(
                    "campfire", at % s.Width, at / s.Width, 0, false);
                return;
            }
        }

        // A table needs the hearth.
        BuildingState hearth = s.Buildings.Find(b =>
            b.Type == "campfire" && b.Stage == BuildingStage.Done);
        if (hearth != null
            && !s.Buildings.Exists(b => b.Type == "table")
            && r.Building("table").Autonomous
            && s.Inventory["wood"] >= 12
            && buildings.CanAfford("table")
            && PlaceNear(buildings, "table", hearth.Origin, 0))
            return;

        BuildingRules path = r.Building("path");
        if (!path.Autonomous || s.Inventory["stone"] < 4
            || !buildings.CanAfford("path")) return;

        int target = -1;
        // Starting at threshold - 1 admits only cells walked at least 8 times. Each pick raises
        // the bar, so the busiest cell wins and ties keep the earlier one.
        int need = PathTrafficThreshold - 1;
        for (int i = 0; i < s.Cells.Count; i++)
        {
            CellState cell = s.Cells[i];
            int x = i % s.Width, y = i / s.Width;
            if (cell.WalkCount > need
                && cell.Soil == Soil.Untilled
                && !r.Start.Plot.Contains(x, y)
                && buildings.BrainCanPlace("path", x, y, 0))
            {
                target = i;
                need = cell.WalkCount;
            }
        }

        if (target >= 0)
        {
            buildings.PlaceBlueprint(
                "path", target % s.Width, target / s.Width, 0, false);
        }
    }

    // The closest spot within reach of `point` where the plan fits
    // outside the start plot.
    internal static bool PlaceNear(
        BuildingSystem buildings, string type, Vec2 point, int rotation = 0)
    {
        FarmState s = buildings.State;
        FarmRules r = buildings.Rules;
        BuildingRules rules = r.Building(type);
        int best = -1;
        float bestD = float.MaxValue;
        for (int i = 0; i < s.Cells.Count; i++)
        {
            int x = i % s.Width, y = i / s.Width;
            float d = Vec2.Distance(new Vec2(x, y), point);
            // Farther or equally close cells are skipped, so the first closest index wins.
            if (d > 4f / r.Grid.CellSize || d >= bestD) continue;
            bool inPlot = false;
            // Every cell of the turned footprint is tested, so no part of the plan lands on the
            // start plot.
            for (int cy = y; cy < y + rules.Height(rotation); cy++)
            {
                for (int cx = x; cx < x + rules.Width(rotation); cx++)
                {
                    if (r.Start.Plot.Contains(cx, cy)) inPlot = true;
                }
            }

            if (!inPlot && buildings.BrainCanPlace(type, x, y, rotation))
            {
                best = i;
                bestD = d;
            }
        }

        // False when no spot fits or the blueprint is refused.
        return best >= 0 && buildings.PlaceBlueprint(
            type, best % s.Width, best / s.Width, rotation, false) != null;
    }

    // The hut looks for the closest spot near home. A rotation turns
    // the plan when the unturned one has no room.
    private static bool PlaceNearHome(BuildingSystem buildings, string type)
    {
        FarmState s = buildings.State;
        FarmRules r = buildings.Rules;
        int best = -1;
        int turn = 0;
        float bestD = float.MaxValue;
        for (int i = 0; i < s.Cells.Count; i++)
        {
            int x = i % s.Width, y = i / s.Width;
            float distance = Vec2.Distance(
                new Vec2(x, y), r.Places.House.ToVec2());
            if (distance > 4f / r.Grid.CellSize || distance >= bestD) continue;
            // Only 0 and 90 are tried, in that order. The break keeps the first that fits, so the
            // unturned plan wins ties.
            for (int rot = 0; rot <= 90; rot += 90)
            {
                BuildingRules rules = r.Building(type);
                bool inPlot = false;
                for (int cy = y; cy < y + rules.Height(rot); cy++)
                {
                    for (int cx = x; cx < x + rules.Width(rot); cx++)
                    {
                        if (r.Start.Plot.Contains(cx, cy)) inPlot = true;
                    }
                }

                if (inPlot || !buildings.BrainCanPlace(type, x, y, rot))
                    continue;
                best = i;
                bestD = distance;
                turn = rot;
                break;
            }
        }

        return best >= 0 && buildings.PlaceBlueprint(
            type, best % s.Width, best / s.Width, turn, false) != null;
    }
}
