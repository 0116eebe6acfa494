using System;
using System.Collections.Generic;
using System.Linq;
using ValraVik.Core;

namespace ValraVik.Core;

/// <summary>
/// The farm's own manners: when free building is switched on ("the farm runs
/// itself"), this raises the farm — your house, the kitchen, the first fields,
/// then the workshops and the pens — and farms the fields. It only ever places
/// what is affordable and keeps a coin reserve spare. It builds through
/// <see cref="BuildingSystem.PlaceBlueprint"/> and checks every spot with the
/// same placement rules the player has.
/// </summary>
public sealed class FarmBrain : IBuildingPlanner
{
    /// <summary>The roles whose open lots get paving back to the street, in
    /// the order they are served.</summary>
    static readonly string[] PathRoles = new[] { "homes", "fields", "workshops", "pens" };

    /// <summary>One round of planning, at most once per check interval.</summary>
    public void Plan(BuildingSystem buildings)
    {
        FarmState s = buildings.State;
        // -1 marks "never checked", so the first call plans at once whatever the sim time is.
        if (nextCheck < 0) nextCheck = s.SimTime;                 // first check at once
        // The small tolerance lets a check due at exactly this time still run when floating sums
        // land a hair short.
        if (s.SimTime + 1e-9 < nextCheck) return;                 // not yet
        // The next check counts from now, not from the old due time, so a late round never causes
        // a burst of catch-up rounds.
        nextCheck = s.SimTime + buildings.Rules.FarmBrain.CheckSeconds;
        // Plots are brought up to date before any check reads them.
        FarmPlotIndex.Migrate(buildings.State, buildings.Rules);
        // Plot upgrades run before field planning, so a plot about to retire is already marked
        // when CheckFields counts beds.
        CheckPlotUpgrades(buildings);
        LandWant want = default;
        // Surplus is sold before anything is bought, so this round's spending sees the new coins.
        CheckMarket(buildings);
        // Every check below fills want only while it is still unset, so this call order is the
        // priority order of land requests: homes, then kitchen, fields, workshops, compost, pens,
        // then ponds and paths.
        CheckHomes(buildings, ref want);
        CheckKitchen(buildings, ref want);
        CheckFields(buildings, ref want);
        CheckWorkshops(buildings, ref want);
        CheckCompost(buildings, ref want);
        CheckPens(buildings, ref want);
        CheckAnimalPurchase(buildings);
        CheckSprinklers(buildings);
        List<int> pondCells = FarmPonds.Plan(buildings);
        if (pondCells != null && !want.Set) want = new LandWant(pondCells, "pond");
        // Paths may set want only after the building checks; an unset want still lets a wild path
        // cell be requested.
        CheckPaths(buildings, ref want);               // an open workshop or pen needs its paving
        // Land is bought last, once every check has had its chance to say what it needs.
        CheckLand(buildings, want);                    // and only after that, new ground
        // Gardens go last so they keep clear of any plot or site placed this round.
        CheckGardens(buildings);
    }

    /// <summary>The brain's own patience: nothing is considered sooner than this.</summary>
    double nextCheck = -1;

    /// <summary>How far from its anchor a kitchen building may stand.</summary>
    const float KitchenReach = 4f;

    /// <summary>
    /// A lot with no stored state counts as not open.
    /// </summary>
    static bool IsOpen(FarmState s, int lot) => s.Lots.TryGetValue(lot, out LotState l) && l.Open;

    /// <summary>
    /// The first touch creates the lot's state and stores it, so later writes persist.
    /// </summary>
    static LotState LotOf(FarmState s, int lot)
        => s.Lots.TryGetValue(lot, out LotState l) ? l : s.Lots[lot] = new LotState();

    /// <summary>The next lot of a role with nothing committed to it yet —
    /// preferring one already inside the held parcel, else the first one found.
    /// -1 when the role is filled.</summary>
    static int NextLot(FarmState s, FarmRules r, string role)
    {
        int near = -1;
        foreach (int lot in FarmPlan.LotsByRole(r, role))
        {
            // Legacy lots, open lots and lots a plot already covers are never offered.
            if (FarmLots.IsLegacy(s, r, lot) || IsOpen(s, lot) || FarmPlotIndex.OverlapsLot(s, r, lot)) continue;
            // A lot wholly inside the held parcel is taken at once. Otherwise the first free lot
            // is kept as the fallback.
            if (LotInParcel(s, r, lot)) return lot;
            if (near < 0) near = lot;
        }
        return near;
    }

    /// <summary>Whether every one of the cells of <paramref name="lot"/>
    /// lies inside the held parcel.</summary>
    static bool LotInParcel(FarmState s, FarmRules r, int lot)
    {
        foreach ((int x, int y) in FarmPlan.LotCells(r, lot))
            if (!FarmLand.InParcel(s, x, y)) return false;
        return true;
    }

    /// <summary>The lots of a role the brain has opened.</summary>
    static List<int> OpenLots(FarmState s, FarmRules r, string role)
    {
        var result = new List<int>();
        foreach (int lot in FarmPlan.LotsByRole(r, role))
            if (IsOpen(s, lot)) result.Add(lot);
        return result;
    }

    /// <summary>Whether every one of a lot's cells is cleared land right now.</summary>
    static bool LotFullyClear(FarmState s, FarmRules r, int lot)
        => CellsFullyClear(s, FarmPlan.LotCells(r, lot));

    /// <summary>Whether every one of these cells is cleared land right now.</summary>
    static bool CellsFullyClear(FarmState s, IEnumerable<(int x, int y)> cells)
    {
        foreach ((int x, int y) in cells)
            if (s.Cells[y * s.Width + x].Land != Land.Clear) return false;
        return true;
    }

    /// <summary>The lot's own beds: owned lot cells with no building on them
    /// that the player has not removed.</summary>
    static IEnumerable<(int x, int y)> BedCells(FarmState s, FarmRules r, int lot)
    {
        foreach ((int x, int y) in FarmPlan.LotCells(r, lot))
        {
            // Cells under a building, cells the player removed, and cells not owned are not beds.
            if (s.Cells[y * s.Width + x].BuildingId.HasValue) continue;
            if (s.PlayerRemoved.Contains(y * s.Width + x)) continue;
            if (!FarmLand.Owned(s, r, y * s.Width + x)) continue;
            yield return (x, y);
        }
    }

    /// <summary>Whether every one of the lot's beds carries a crop.</summary>
    static bool LotPlanted(FarmState s, FarmRules r, int lot)
    {
        foreach ((int x, int y) in BedCells(s, r, lot))
            if (s.Cells[y * s.Width + x].Crop == null) return false;
        return true;
    }

    /// <summary>Whether the lot's beds carry no crop at all.</summary>
    static bool LotEmpty(FarmState s, FarmRules r, int lot)
    {
        foreach ((int x, int y) in BedCells(s, r, lot))
            if (s.Cells[y * s.Width + x].Crop != null) return false;
        return true;
    }

    /// <summary>A bed left empty is reseeded with a freshly chosen core crop;
    /// when no crop can be chosen the old plans are put back.</summary>
    void ReseedEmptyLot(BuildingSystem b, int lot)
    {
        FarmState s = b.State;
        FarmRules r = b.Rules;
        // The old choices come down first so the core may re-read them.
        var choices = new List<(CellState, string)>();
        foreach ((int x, int y) in BedCells(s, r, lot))
        {
            CellState cell = s.Cells[y * s.Width + x];
            if (cell.ZoneId >= 0) continue;                // a zone still owns its choice
            choices.Add((cell, cell.Plan));
            cell.Plan = null;
        }
        string core = FarmAutoPlan.ChooseCore(s, r, lot);
        if (core == null)
        {
            // No crop could be chosen, so every cleared plan is put back as it was.
            foreach ((CellState cell, string plan) in choices) cell.Plan = plan;
            return;                                        // every option gone — the bed stays fallow
        }
        LotState lotState = LotOf(s, lot);
        // The replant message goes out only when the crop actually differs from the lot's last
        // seed.
        bool changed = core != lotState.Seed;
        lotState.Seed = core;
        foreach ((int x, int y) in BedCells(s, r, lot))
        {
            CellState cell = s.Cells[y * s.Width + x];
            if (cell.ZoneId >= 0) continue;
            cell.Plan = core;
        }
        if (changed) b.Emit("brain-replant", FarmText.Format("message.brain_replant",
            FarmText.Item(core)), core);
    }

    /// <summary>The wild cells among these. The 2x2 of an existing resource
    /// (tree, rock, bush) is counted whole, from its anchor. Duplicates collapse.</summary>
    static List<int> WildCells(FarmState s, IEnumerable<(int x, int y)> cells)
    {
        var wild = new List<int>();
        foreach ((int x, int y) in cells)
        {
            int i = y * s.Width + x;
            CellState cell = s.Cells[i];
            if (cell.Land == Land.Wild && !wild.Contains(i)) wild.Add(i);
            // A resource cell may lie outside its own 2x2, so the whole block is read from the
            // anchor. The index check keeps each offset inside the cell list.
            if (cell.Resource?.Anchor is int ai)
                for (int oy = 0; oy < 2; oy++)
                    for (int ox = 0; ox < 2; ox++)
                    {
                        int oi = ai + oy * s.Width + ox;
                        if (oi >= 0 && oi < s.Cells.Count
                            && s.Cells[oi].Land == Land.Wild && !wild.Contains(oi)) wild.Add(oi);
                    }
        }
        return wild;
    }

    /// <summary>The wild cells among a lot's.</summary>
    static List<int> WildCells(FarmState s, FarmRules r, int lot) => WildCells(s, FarmPlan.LotCells(r, lot));

    /// <summary>Whether the next lot of any role is mid-clear — the brain must
    /// not buy more land beside one that is still clearing.</summary>
    static bool LandBeingCleared(FarmState s, FarmRules r)
    {
        foreach (string role in LandRoles)
        {
            int lot = NextLot(s, r, role);
            if (lot < 0) continue;
            foreach ((int x, int y) in FarmPlan.LotCells(r, lot))
                if (s.Cells[y * s.Width + x].Land == Land.Claimed) return true;
        }
        return false;
    }

    static readonly string[] LandRoles = new[] { "homes", "fields", "workshops", "pens" };

    /// <summary>A lot's own border paths reach a path on the planner's street.</summary>
    static bool ConnectedToStreet(FarmState s, FarmRules r, int lot)
    {
        foreach ((int x, int y) in FarmPlan.LotPathRing(r, lot))
            if (r.Plan.Hearth.Contains(x, y)) return true;
        var seen = new HashSet<int>();
        var queue = new Queue<int>();
        foreach ((int x, int y) in FarmPlan.LotPathRing(r, lot))
        {
            int i = y * s.Width + x;
            if (s.Cells[i].Path && seen.Add(i)) queue.Enqueue(i);
        }
        while (queue.Count > 0)
        {
            int i = queue.Dequeue();
            int x = i % s.Width, y = i / s.Width;
            // The search walks only over paved cells. Reaching the anchor's row means it has
            // joined the street.
            if (y == r.Plan.Anchor.Y) return true;           // the planner's own street
            foreach ((int dx, int dy) in Dirs4)
            {
                int nx = x + dx, ny = y + dy;
                if (!s.InBounds(nx, ny)) continue;
                int j = ny * s.Width + nx;
                if (s.Cells[j].Path && seen.Add(j)) queue.Enqueue(j);
            }
        }
        return false;
    }

    /// <summary>A new hut when the beds run short of the helpers living and arriving.</summary>
    void CheckHomes(BuildingSystem b, ref LandWant want)
    {
        FarmState s = b.State;
        FarmRules r = b.Rules;
        // One round of building at a time.
        if (s.Buildings.Exists(x => x.Type == "hut" && x.Stage != BuildingStage.Done)) return;
        int beds = FarmHomes.Beds(s, r);
        // A hut goes up only when at most one bed is spare. Example: 6 beds and 5 helpers builds;
        // 6 beds and 4 helpers waits.
        if (beds - s.Helpers.Count > 1 || (s.WaitingArrivals <= 0 && s.Helpers.Count < beds - 1)) return;
        // Hard stock floors of 12 wood and 4 stone apply on top of the ordinary cost check.
        if (!r.Building("hut").Autonomous || s.Inventory["wood"] < 12 || s.Inventory["stone"] < 4 || !b.CanAfford("hut")) return;
        int lot = NextLot(s, r, "homes");
        if (lot < 0) return;
        if (!LotFullyClear(s, r, lot))
        {
            List<int> wild = WildCells(s, r, lot);
            if (wild.Count > 0 && !want.Set) want = new LandWant(wild, "home");
            return;                                        // waits for the clearing
        }
        // A lot number is the row-major index of its corner cell. The building's origin sits one
        // row below it.
        int ox = lot % s.Width, oy = lot / s.Width + 1;     // footprint sits just below the plot
        if (!b.BrainCanPlace("hut", ox, oy)) return;
        // The lot is marked open before the blueprint goes down, so NextLot never offers it again.
        LotOf(s, lot).Open = true;
        b.PlaceBlueprint("hut", ox, oy);
        b.Emit("brain-hut", FarmText.Get("message.brain_hut"));
    }

    /// <summary>The kitchen: a campfire near the house, then a table beside it,
    /// then the small producers.</summary>
    void CheckKitchen(BuildingSystem b, ref LandWant want)
    {
        FarmState s = b.State;
        FarmRules r = b.Rules;
        // One kitchen round at a time.
        if (s.Buildings.Exists(x => (x.Type == "campfire" || x.Type == "table"
            || FarmProducers.Station(x.Type)) && x.Stage != BuildingStage.Done)) return;
        if (!s.Buildings.Exists(x => x.Type == "campfire"))
        {
            if (!r.Building("campfire").Autonomous || !b.CanAfford("campfire")) return;
            // The kitchen goes up as near the house as it may.
            int pos = -1;
            float best = float.MaxValue;
            for (int i = 0; i < s.Cells.Count; i++)
            {
                int ax = i % s.Width, ay = i / s.Width;
                float dist = Vec2.Distance(new Vec2(ax, ay), r.Places.House.ToVec2());
                // Reach is measured in cells: 4 divided by the cell size. With a cell size of 0.5
                // the campfire may stand up to 8 cells from the house. The whole grid is scanned
                // and the nearest placeable cell wins.
                if (dist <= KitchenReach / r.Grid.CellSize && dist < best && !r.Start.Plot.Contains(ax, ay)
                    && b.BrainCanPlace("campfire", ax, ay))
                {
                    pos = i;
                    best = dist;
                }
            }
            if (pos < 0)
            {
                WantKitchenLand(b, "campfire", r.Places.House.ToVec2(), ref want);
                return;
            }
            b.PlaceBlueprint("campfire", pos % s.Width, pos / s.Width);
            b.Emit("brain-campfire", FarmText.Get("message.brain_campfire"));
            // Only one kitchen step per check. The table waits for the next round and a finished
            // campfire.
            return;                                         // the kitchen round's next step next check
        }
        // The small producers — once the table is finished and enough helpers live here.
        BuildingState campfire = s.Buildings.Find(x => x.Type == "campfire" && x.Stage == BuildingStage.Done);
        // The press and oven need both a finished campfire and a finished table, plus at least 3
        // residents who are not visitors.
        if (campfire != null && s.Buildings.Exists(x => x.Type == "table" && x.Stage == BuildingStage.Done)
            && s.Helpers.FindAll(h => !h.Visitor).Count >= 3)
            foreach (string type in new[] { "press", "oven" })
                if (!s.Buildings.Exists(x => x.Type == type) && r.Building(type).Autonomous && b.CanAfford(type))
                {
                    if (!SimpleBuildingPlanner.PlaceNear(b, type, campfire.Origin))
                        WantKitchenLand(b, type, campfire.Origin, ref want);
                    // The round ends after the first producer tried, even when neither a site nor
                    // a land want was found.
                    return;                                 // one round at a time
                }
        // The table needs a finished campfire as its anchor and at least 12 wood on hand.
        if (campfire == null || s.Buildings.Exists(x => x.Type == "table")
            || !r.Building("table").Autonomous || s.Inventory["wood"] < 12 || !b.CanAfford("table")) return;
        if (SimpleBuildingPlanner.PlaceNear(b, "table", campfire.Origin))
            b.Emit("brain-table", FarmText.Get("message.brain_table"));
        else
            WantKitchenLand(b, "table", campfire.Origin, ref want);
    }

    /// <summary>The land a kitchen building needs — the nearest footprint on
    /// the hearth ground within reach. Wild cells go into <paramref name="want"/>;
    /// nothing is asked when a clearing is already under way or a clear
    /// footprint already takes the building.</summary>
    static void WantKitchenLand(BuildingSystem b, string type, Vec2 near, ref LandWant want)
    {
        if (want.Set) return;                               // a heavier want already rules
        FarmState s = b.State;
        FarmRules r = b.Rules;
        BuildingRules bd = r.Building(type);
        int fw = bd.Width(0), fh = bd.Height(0);
        // The scan square is the reach rounded up to whole cells. For example, reach 4 with cell
        // size 1.5 gives 2.67, so 3 cells each way.
        int span = (int)Math.Ceiling(KitchenReach / r.Grid.CellSize);
        List<int> bestWild = null;
        float bestDist = float.MaxValue;
        for (int y = (int)near.Y - span; y <= (int)near.Y + span; y++)
            for (int x = (int)near.X - span; x <= (int)near.X + span; x++)
            {
                float d = Vec2.Distance(new Vec2(x, y), near);
                // Only a strictly nearer spot replaces the best so far, so on a tie the first spot
                // scanned keeps it.
                if (d > KitchenReach / r.Grid.CellSize || d >= bestDist) continue;
                List<int> wild = new List<int>();
                bool blocked = false;
                int claimed = 0;
                // The inner break leaves the row; the !blocked test then ends the outer footprint
                // loop.
                for (int oy = y; oy < y + fh && !blocked; oy++)
                    for (int ox = x; ox < x + fw; ox++)
                    {
                        if (!s.InBounds(ox, oy) || !r.Plan.Hearth.Contains(ox, oy)
                            || r.Start.Plot.Contains(ox, oy)) { blocked = true; break; }
                        CellState c = s.Cells[oy * s.Width + ox];
                        if (c.BuildingId != null || c.Path || c.Crop != null || c.Plan != null
                            || c.Resource?.Kind == ResourceKind.Quarry) { blocked = true; break; }
                        if (c.Land == Land.Wild) wild.Add(oy * s.Width + ox);
                        else if (c.Land == Land.Claimed) claimed++;
                    }
                if (blocked) continue;
                if (wild.Count == 0)
                {
                    // A footprint with no wild cells needs no new land. It is either being cleared
                    // already or placeable now, so nothing is asked.
                    if (claimed > 0) return;                // a clearing under way — say nothing
                    if (b.BrainCanPlace(type, x, y)) return; // affordability the only objection
                }
                else { bestWild = wild; bestDist = d; }
            }
        if (bestWild != null) want = new LandWant(bestWild, "kitchen");
    }

    // -----------------------------------------------------------------
    // Bee tiers and the flower plots.
    // -----------------------------------------------------------------

    /// <summary>Whether a lot is set aside for the nectar crops.</summary>
    static bool IsFlowerLot(FarmState s, int lot) => s.Lots.TryGetValue(lot, out LotState l) && l.Flower;

    /// <summary>How many flower plots stand that are not being replaced.</summary>
    static int CountFlowerLots(FarmState s, FarmRules r)
    {
        int n = 0;
        foreach (PlotState p in s.Plots) if (p.Flower && !p.Retiring) n++;
        return n;
    }

    /// <summary>Whether this many open plots earn another flower plot: the
    /// first at two, then one more for every six.</summary>
    static bool WantsFlowerLot(FarmState s, FarmRules r, int openFieldsCount)
        => openFieldsCount >= 2 + 6 * CountFlowerLots(s, r);

    /// <summary>The hive tier this much parcel is worth: the best tier whose
    /// unlock is reached (falling back to the first).</summary>
    static string HiveTier(FarmRules r, int openFieldsCount)
    {
        // Tiers are read in list order and the last one unlocked wins. At least one tier must
        // exist.
        string tier = r.Beehives.Tiers[0].Id;
        foreach (BeehiveTierRules t in r.Beehives.Tiers)
            if (openFieldsCount >= t.UnlockFieldLots) tier = t.Id;
        return tier;
    }

    void CheckPaths(BuildingSystem b, ref LandWant want)
    {
        FarmState s = b.State;
        FarmRules r = b.Rules;
        if (s.Buildings.Exists(x => x.Type == "path" && x.Stage != BuildingStage.Done)) return;
        if (!r.Building("path").Autonomous || !b.CanAfford("path")) return;
        // Plot ring paving goes first. When it acted this round, the lot paths wait.
        if (CheckPlotPaths(b, ref want)) return;
        foreach (string role in PathRoles)
            foreach (int lot in OpenLots(s, r, role))
            {
                if (ConnectedToStreet(s, r, lot)) continue;
                int i = NextPathCell(s, r, lot);
                // -1 means no free cell was reachable within the search.
                if (i < 0) continue;                       // the whole ring walled in
                if (s.Cells[i].Land != Land.Clear)
                {
                    if (s.Cells[i].Land == Land.Wild && !want.Set)
                        want = new LandWant(new List<int> { i }, "path");
                    // A wild cell is requested as land. Any other uncleared state just waits, and
                    // no later lot is paved this round.
                    return;                                // clear it before the round goes on
                }
                int x = i % s.Width, y = i / s.Width;
                if (b.BrainCanPlace("path", x, y)) { b.PlaceBlueprint("path", x, y); b.Emit("brain-path", FarmText.Get("message.brain_path")); }
                return;                                    // one round of building at a time
            }
    }

    /// <summary>The first cell to pave, searching outward from the lot's border
    /// along street lines and paved hearth ground, outside every plot.</summary>
    static int NextPathCell(FarmState s, FarmRules r, int lot)
    {
        var seen = new HashSet<int>();
        var queue = new Queue<int>();
        foreach ((int x, int y) in FarmPlan.LotPathRing(r, lot))
        {
            int i = y * s.Width + x;
            if (seen.Add(i)) queue.Enqueue(i);
        }
        // The search stops after 4000 dequeues, so a long street maze cannot stall a check.
        int guard = 0;
        while (queue.Count > 0 && guard++ < 4000)
        {
            int i = queue.Dequeue();
            // Cells inside a plot are neither paved nor walked through.
            if (FarmPlotIndex.At(s, i) != null) continue;
            // The first cell reached that is unpaved, not removed by the player and not closing a
            // 2x2 of paving is the one to pave.
            if (!s.Cells[i].Path && !s.PlayerRemoved.Contains(i) && SafePaving(s, i)) return i;
            int x = i % s.Width, y = i / s.Width;
            foreach ((int dx, int dy) in Dirs4)
            {
                int nx = x + dx, ny = y + dy;
                if (!r.InBounds(nx, ny)) continue;
                bool street = FarmPlan.IsPathLine(r, nx, ny);
                int j = ny * s.Width + nx;
                // Outside the street lines the search only crosses the hearth where it is already
                // paved.
                bool hearth = !street && r.Plan.Hearth.Contains(nx, ny) && s.Cells[j].Path;   // the kitchen ground
                if (!street && !hearth) continue;
                if (FarmPlotIndex.At(s, j) != null) continue;
                if (seen.Add(j)) queue.Enqueue(j);
            }
        }
        return -1;
    }

    // -----------------------------------------------------------------
    // The standing stock: a quarry shed while stone runs short, then
    // woodlots while wood runs short. Each one's land is its own ordinary
    // lot (clear ground first).
    // -----------------------------------------------------------------

    /// <summary>A quarry shed while stone is below target, else another woodlot
    /// while wood is below target — one per six residents, at least one.</summary>
    void CheckWorkshops(BuildingSystem b, ref LandWant want)
    {
        FarmState s = b.State;
        FarmRules r = b.Rules;
        if (s.Buildings.Exists(x => x.Type == "quarry_shed" && x.Stage != BuildingStage.Done)) return;
        int lot = -1;
        // A quarry shed is wanted only while none exists in any stage and stone is below target.
        if (!s.Buildings.Exists(x => x.Type == "quarry_shed")
            && s.Inventory["stone"] < r.FarmBrain.StoneTarget && r.Building("quarry_shed").Autonomous)
        {
            lot = NextLot(s, r, "workshops");
            if (lot < 0) return;
            if (!LotFullyClear(s, r, lot))
            {
                List<int> wild = WildCells(s, r, lot);
                if (wild.Count > 0 && !want.Set) want = new LandWant(wild, "workshop");
                return;                                    // still clearing
            }
        }
        // lot is set only when the quarry branch picked one. If the shed is not affordable yet,
        // the woodlot check below still runs and skips that lot.
        if (lot >= 0 && b.CanAfford("quarry_shed"))
        {
            int ox = lot % s.Width, oy = lot / s.Width + 1;
            if (!b.BrainCanPlace("quarry_shed", ox, oy)) return;
            LotOf(s, lot).Open = true;
            b.PlaceBlueprint("quarry_shed", ox, oy);
            b.Emit("brain-quarry-shed", FarmText.Get("message.brain_quarry_shed"));
            return;
        }
        if (s.Inventory["wood"] >= r.FarmBrain.WoodTarget) return;
        int peopleNow = 0;
        foreach (HelperState h in s.Helpers) if (!h.Visitor) peopleNow++;
        // One woodlot per 6 residents, rounded down, at least one. For example 13 residents want 2
        // and 5 want 1.
        int wantedWoodlots = Math.Max(1, peopleNow / 6);
        int woodlotsUp = 0;
        foreach (int l in OpenLots(s, r, "workshops"))
            if (IsWoodlot(s, l))
            {
                woodlotsUp++;
                // No further woodlot opens while any open woodlot still has a cell without a
                // resource.
                if (!WoodlotPlanted(s, r, l)) return;      // the last one still being planted
            }
        if (woodlotsUp >= wantedWoodlots) return;
        int extra = -1;
        foreach (int cand in FarmPlan.LotsByRole(r, "workshops"))
            if (cand != lot && !FarmLots.IsLegacy(s, r, cand) && !IsOpen(s, cand)
                && !FarmPlotIndex.OverlapsLot(s, r, cand))
            {
                extra = cand;
                break;
            }
        if (extra < 0) return;
        if (!LotFullyClear(s, r, extra))
        {
            List<int> wild = WildCells(s, r, extra);
            if (wild.Count > 0 && !want.Set) want = new LandWant(wild, "workshop");
            return;
        }
        // A woodlot is a marked lot with no building placed on it.
        LotOf(s, extra).Open = true;
        LotOf(s, extra).Woodlot = true;
        b.Emit("brain-woodlot", FarmText.Get("message.brain_woodlot"));
    }

    /// <summary>Whether a workshop lot has been set aside as a woodlot.</summary>
    static bool IsWoodlot(FarmState s, int lot) => s.Lots.TryGetValue(lot, out LotState l) && l.Woodlot;

    /// <summary>Whether every one of the lot's cells carries a resource.</summary>
    static bool WoodlotPlanted(FarmState s, FarmRules r, int lot)
    {
        foreach ((int x, int y) in FarmPlan.LotCells(r, lot))
            if (s.Cells[y * s.Width + x].Resource == null) return false;
        return true;
    }

    void CheckCompost(BuildingSystem b, ref LandWant want)
    {
        FarmState s = b.State;
        FarmRules r = b.Rules;
        // Any compost bin in any stage, including an unfinished blueprint, stops this for good.
        if (s.Buildings.Exists(x => x.Type == "compost_bin")) return;     // once, ever
        if (s.Inventory["organics"] < r.Compost.UnlockOrganics) return;
        if (!r.Building("compost_bin").Autonomous || !b.CanAfford("compost_bin")) return;
        int lot = NextLot(s, r, "workshops");
        if (lot < 0) return;
        if (!LotFullyClear(s, r, lot))
        {
            List<int> wild = WildCells(s, r, lot);
            if (wild.Count > 0 && !want.Set) want = new LandWant(wild, "workshop");
            return;
        }
        int ox = lot % s.Width, oy = lot / s.Width + 1;
        if (!b.BrainCanPlace("compost_bin", ox, oy)) return;
        LotOf(s, lot).Open = true;
        b.PlaceBlueprint("compost_bin", ox, oy);
        b.Emit("brain-compost", FarmText.Get("message.brain_compost"));
    }

    /// <summary>The animal pens — one of each type; a type the farm already
    /// has on the ground is never built again.</summary>
    void CheckPens(BuildingSystem b, ref LandWant want)
    {
        FarmState s = b.State;
        FarmRules r = b.Rules;
        if (!r.AnimalsEnabled) return;                       // no beasts, no beast-keeping
        if (s.Buildings.Exists(x => PenTypes.Contains(x.Type) && x.Stage != BuildingStage.Done)) return;
        foreach (string type in PenTypes)
        {
            if (s.Buildings.Exists(x => x.Type == type) || !r.Building(type).Autonomous || !b.CanAfford(type)) continue;
            // The farm does not build a pen it has no feed for.
            if ((type == "coop" || type == "duck_house" || type == "quail_hutch")
                && s.Inventory["wheat"] <= 0 && s.Inventory["corn"] <= 0) continue;
            if ((type == "cow_pen" || type == "sheep_shed") && s.Inventory["hay"] <= 0) continue;
            // The first pen placed ends the round. A pen that only asked for land lets the next
            // type try, but an earlier want stays.
            if (PlacePen(b, type, ref want)) return;
        }
    }

    /// <summary>The 4 wide, 3 deep ground a cow pen takes from its lot's corner.</summary>
    static IEnumerable<(int x, int y)> CowPenCells(FarmRules r, int lot)
    {
        // The cow pen's 4x3 ground starts at the lot's corner and may spill beyond the lot itself.
        int minX = lot % r.Grid.Width, minY = lot / r.Grid.Width;
        for (int y = minY; y < minY + 3; y++)
            for (int x = minX; x < minX + 4; x++)
                yield return (x, y);
    }

    /// <summary>Where the pen goes: a pens lot with every one of its cells
    /// already cleared, or — failing that — the clearing of one.</summary>
    bool PlacePen(BuildingSystem b, string type, ref LandWant want)
    {
        FarmState s = b.State;
        FarmRules r = b.Rules;
        bool wide = type == "cow_pen";
        foreach (int lot in FarmPlan.LotsByRole(r, "pens"))
        {
            if (FarmLots.IsLegacy(s, r, lot) || IsOpen(s, lot) || FarmPlotIndex.OverlapsLot(s, r, lot)) continue;
            // A cow pen is wider than its lot: its ground must stay off the
            // hearth and clear of buildings.
            if (wide)
            {
                bool clear = true;
                foreach ((int x, int y) in CowPenCells(r, lot))
                    if (r.Plan.Hearth.Contains(x, y) || s.Cells[y * s.Width + x].BuildingId != null) { clear = false; break; }
                if (!clear) continue;
            }
            IEnumerable<(int x, int y)> ground = wide ? CowPenCells(r, lot) : FarmPlan.LotCells(r, lot);
            if (!CellsFullyClear(s, ground))
            {
                List<int> wild = WildCells(s, ground);         // grown land: clear it, then build
                if (wild.Count > 0 && !want.Set) want = new LandWant(wild, "pen");
                // The first unclear lot stops the search, so the brain clears one lot before
                // looking further.
                return false;
            }
            bool birdHouse = type == "coop" || type == "duck_house" || type == "quail_hutch"; // the bird houses sit one row down
            // Bird houses stand one row below the lot corner; every other pen stands on it.
            int ox = lot % s.Width, oy = lot / s.Width + (birdHouse ? 1 : 0);
            // A spot refused by the placement rules moves on to the next lot.
            if (!b.BrainCanPlace(type, ox, oy)) continue;
            LotOf(s, lot).Open = true;
            b.PlaceBlueprint(type, ox, oy);
            string note = type == "coop" ? "message.brain_coop"
                : type == "sty" ? "message.brain_sty"
                : type == "cow_pen" ? "message.brain_cow_pen"
                : type == "duck_house" ? "message.brain_duck_house"
                : type == "quail_hutch" ? "message.brain_quail_hutch" : "message.brain_sheep_shed";
            b.Emit("brain-pen", FarmText.Get(note));
            return true;
        }
        return false;
    }

    /// <summary>Pens alone stock nothing: the brain buys the first young of a
    /// species the farm does not keep yet, cheapest first, when its own pen
    /// stands finished with room and the coin reserve stays spare.</summary>
    void CheckAnimalPurchase(BuildingSystem b)
    {
        FarmState s = b.State;
        FarmRules r = b.Rules;
        if (!r.AnimalsEnabled) return;
        // Species are ordered by their current young price, cheapest first.
        foreach (AnimalSpeciesRules sp in r.Animals.Species.OrderBy(sp => FarmMarket.PurchaseUnitPrice(s, r, sp.Young)))
        {
            // A species already kept is never bought again.
            if (s.Animals.Any(a => a.Species == sp.Id)) continue;   // already keeping this sort: stock comes from breeding
            // Coins must cover the price plus the reserve. For example, price 40 and reserve 100
            // need 140 coins.
            if (s.Coins < FarmMarket.PurchaseUnitPrice(s, r, sp.Young) + r.AutoPlan.CoinReserve) continue;
            // Every kept beast needs a finished pen of its own with room.
            if (!s.Buildings.Any(x => FarmAnimals.Finished(x, sp.Pen) && FarmAnimals.Room(s, r, x, 1))) continue;
            if (!b.BuyAnimal(sp.Id)) continue;
            b.Emit("brain-animal", FarmText.Format("message.brain_animal", FarmText.Get("animals.name." + sp.Young)));
            // At most one animal is bought per round.
            return;
        }
    }

    void CheckMarket(BuildingSystem b)
    {
        (int units, long coins) = b.SellSurplus();
        if (units > 0) b.Emit("brain-sold", FarmText.Format("message.brain_sold", units, coins), null, units);
    }

    // Buys the next land when a wanted cell lies outside the parcel.
    void CheckLand(BuildingSystem b, LandWant want)
    {
        if (!want.Set) return;
        FarmState s = b.State;
        FarmRules r = b.Rules;
        if (LandBeingCleared(s, r)) return;
        // Land is bought only when a wanted cell lies outside the parcel, a next parcel exists and
        // coins cover its price plus the reserve. For example, price 200 and reserve 50 need 250.
        if (!want.Cells.Exists(i => !FarmLand.InParcel(s, i % s.Width, i / s.Width))
            || FarmLand.Next(s, r) == null || s.Coins < FarmLand.Price(s, r) + r.AutoPlan.CoinReserve) return;
        if (!FarmLand.Buy(s, r, out int strip)) return;
        // Any kind not listed falls back to the path message.
        string note = want.Kind == "home" ? "message.brain_land_home"
            : want.Kind == "field" ? "message.brain_land_field"
            : want.Kind == "kitchen" ? "message.brain_land_kitchen"
            : want.Kind == "pen" ? "message.brain_land_pen"
            : want.Kind == "pond" ? "message.brain_land_pond"
            : want.Kind == "workshop" ? "message.brain_land_workshop" : "message.brain_land_path";
        b.Emit("brain-land", FarmText.Format(note, strip), null, strip);
    }

    /// <summary>The wild cells a planned build still needs cleared, and what
    /// the build is for.</summary>
    struct LandWant
    {
        /// <summary>
        /// Set tells a real want from the default value, whose list is null.
        /// </summary>
        public bool Set;
        public List<int> Cells;                    // the wild cells a build still needs cleared
        public string Kind;                        // "home" | "field" | "workshop" | "pen" | "kitchen" | "pond" | "path"
        public LandWant(List<int> cells, string kind) { Set = true; Cells = cells; Kind = kind; }
    }

    /// <summary>Whether paving this cell keeps the paths free of any solid
    /// 2x2 block of paving.</summary>
    internal static bool SafePaving(FarmState s, int index)
    {
        int x = index % s.Width, y = index / s.Width;
        // These are the four 2x2 squares that contain the cell. The cell itself counts as paved,
        // as does any cell holding a path blueprint's origin.
        for (int dy = -1; dy <= 0; dy++)
            for (int dx = -1; dx <= 0; dx++)
                if (Paved(x + dx, y + dy) && Paved(x + dx + 1, y + dy)
                    && Paved(x + dx, y + dy + 1) && Paved(x + dx + 1, y + dy + 1))
                    return false;
        return true;

        bool Paved(int px, int py)
            => s.InBounds(px, py) && (py * s.Width + px == index || s.Cells[py * s.Width + px].Path
                || s.Buildings.Exists(b => b.Type == "path" && (int)b.Origin.X == px && (int)b.Origin.Y == py));
    }

    /// <summary>Cells whose automatic clearing has finished are handed back:
    /// no longer marked removed and no longer tracked as being cleared.</summary>
    static void ReleaseAutomaticClearing(FarmState s)
    {
        List<int> completed = new();
        // Finished cells are gathered first and removed afterwards; removing them inside the
        // foreach would break its enumeration.
        foreach (int index in s.PlotClearing)
            if (!s.ClearOut.Contains(index))
            {
                s.PlayerRemoved.Remove(index);
                completed.Add(index);
            }
        foreach (int index in completed) s.PlotClearing.Remove(index);
    }

    static void ClearGarden(FarmState s, int i)
    {
        // Only a cell that really was a garden is queued for clearing.
        if (!s.Gardens.Remove(i)) return;
        s.Cells[i].Plan = null;
        s.ClearOut.Add(i);
        s.PlotClearing.Add(i);
    }

    /// <summary>Clears any garden standing on a proposed site and its new
    /// paths; true only when the site needs no clearing at all.</summary>
    static bool PrepareSite(FarmState s, PlotCandidate site)
    {
        // A site is ready now only when it needs no clearing. Any garden on it or its paths, and
        // any cell still being cleared, defers it.
        bool immediate = site.Clearing == 0;
        foreach ((int x, int y) in FarmPlots.Cells(site.X, site.Y, site.W, site.H))
        {
            int i = y * s.Width + x;
            if (s.Gardens.Contains(i)) { ClearGarden(s, i); immediate = false; }
            if (s.PlotClearing.Contains(i)) immediate = false;
        }
        foreach (int i in site.NewPaths)
        {
            if (s.Gardens.Contains(i)) { ClearGarden(s, i); immediate = false; }
            if (s.PlotClearing.Contains(i)) immediate = false;
        }
        return immediate;
    }

    /// <summary>The cells of a plot's private ring that may be taken back: off
    /// the hearth and the street, not removed by the player, beside no building
    /// and linking to no path outside the plot.</summary>
    static HashSet<int> RecoverablePaths(FarmState s, FarmRules r, PlotState plot)
    {
        HashSet<int> recoverable = new();
        foreach (int index in FarmPlotIndex.PrivateRing(s, plot))
        {
            int x = index % s.Width, y = index / s.Width;
            // Cells on the hearth, on the street row, or removed by the player are never taken
            // back.
            if (r.Plan.Hearth.Contains(x, y) || y == r.Plan.Anchor.Y || s.PlayerRemoved.Contains(index)) continue;
            bool needed = false;
            foreach (BuildingState building in s.Buildings)
            {
                if (building.Type == "path") continue;
                int bx = (int)building.Origin.X, by = (int)building.Origin.Y;
                // A building holds the ring cells on its one-cell margin. For example, a 2-wide
                // building at x 10 holds x 9 through 12.
                if (x >= bx - 1 && x <= bx + building.Width(r) && y >= by - 1 && y <= by + building.Height(r))
                { needed = true; break; }
            }
            foreach ((int dx, int dy) in Dirs4)
            {
                int nx = x + dx, ny = y + dy;
                if (!s.InBounds(nx, ny) || !s.Cells[ny * s.Width + nx].Path) continue;
                // A ring cell joined to paving outside the plot's one-cell frame carries traffic,
                // so it is kept.
                if (nx < plot.X - 1 || nx > plot.X + plot.W || ny < plot.Y - 1 || ny > plot.Y + plot.H)
                { needed = true; break; }
            }
            if (!needed) recoverable.Add(index);
        }
        return recoverable;
    }

    // One old plot at a time. Wait for it to empty, clear its old paths,
    // move it onto the larger site, then reseed it.
    void CheckPlotUpgrades(BuildingSystem b)
    {
        FarmState s = b.State;
        FarmRules r = b.Rules;
        ReleaseAutomaticClearing(s);
        // Only the first plot with a pending replacement is advanced, and any wait ends the whole
        // upgrade round.
        foreach (PlotState p in s.Plots)
        {
            if (p.Replacement == null) continue;
            PlotReplacement replacement = p.Replacement;
            // The old plot must be bare of crops before it moves, so no harvest is lost.
            if (!PlotEmpty(s, r, p)) return;
            bool waiting = false;
            foreach ((int x, int y) in FarmPlots.Cells(p.X, p.Y, p.W, p.H))
                if (s.Cells[y * s.Width + x].ClaimedBy != -1) waiting = true;
            if (waiting) return;
            foreach (int i in replacement.Clear)
            {
                CellState cell = s.Cells[i];
                // Paving, buildings and tilled soil on the retired ring are queued for clearing.
                // The move waits until all of it is done.
                if (cell.Path || cell.BuildingId != null || cell.Soil == Soil.Tilled)
                {
                    s.ClearOut.Add(i);
                    s.PlotClearing.Add(i);
                    waiting = true;
                }
            }
            if (waiting) return;
            // One last occupant guard before the old plot stops working.
            foreach ((int x, int y) in FarmPlots.Cells(replacement.X, replacement.Y, replacement.W, replacement.H))
            {
                CellState cell = s.Cells[y * s.Width + x];
                // Something has taken the new site meanwhile, so the upgrade is dropped and the
                // old plot stays as it is.
                if (cell.BuildingId != null || cell.ZoneId >= 0 || cell.Crop != null
                    || s.PlayerRemoved.Contains(y * s.Width + x))
                {
                    p.Retiring = false;
                    p.Replacement = null;
                    return;
                }
            }
            p.X = replacement.X;
            p.Y = replacement.Y;
            p.W = replacement.W;
            p.H = replacement.H;
            p.Paths = replacement.Paths;
            p.Replacement = null;
            p.Retiring = false;
            // The plot index is refreshed right after the geometry change and before reseeding
            // reads it.
            FarmPlotIndex.Changed(s);
            ReseedEmptyPlot(b, p);
            return;
        }
        // Upgrades are only considered after a new land purchase; the first
        // pass just records the current count.
        if (s.PlotLandPurchases < 0) { s.PlotLandPurchases = s.ParcelPurchases; return; }
        if (s.PlotLandPurchases == s.ParcelPurchases) return;
        foreach (PlotState p in s.Plots)
        {
            // Flower plots, retiring plots and plots of 25 beds or more are left alone.
            if (p.Flower || p.Retiring || p.Beds >= 25) continue;
            // A plot with a building or a zone on it is not replaced.
            bool occupied = false;
            foreach ((int x, int y) in FarmPlots.Cells(p.X, p.Y, p.W, p.H))
                if (s.Cells[y * s.Width + x].BuildingId != null || s.Cells[y * s.Width + x].ZoneId >= 0) occupied = true;
            if (occupied) continue;
            HashSet<int> recoverable = RecoverablePaths(s, r, p);
            PlotCandidate next = FarmPlots.Propose(s, r, new PlotQuery {
                Plots = s.Plots, Replacing = p, ReclaimPaths = recoverable, Gardens = s.Gardens,
                Tier = SprinklerTier(s, r), WantedBeds = 25, Seed = s.AppearanceSeed,
                Allowed = PlotVeto(s, r, p)
            });
            // PrepareSite may already have queued garden clearing even when it refuses, so the
            // site can be ready on a later round.
            if (next == null || !PrepareSite(s, next)) continue;
            List<int> retiredPaths = new();
            foreach (int i in recoverable) if (s.Cells[i].Path) retiredPaths.Add(i);
            p.Replacement = new PlotReplacement {
                X = next.X, Y = next.Y, W = next.W, H = next.H,
                Paths = next.NewPaths, Clear = retiredPaths
            };
            p.Retiring = true;
            // Nothing new is planted in the old shape while it is cleared.
            foreach ((int x, int y) in FarmPlots.Cells(p.X, p.Y, p.W, p.H))
                s.Cells[y * s.Width + x].Plan = null;
            // One plot starts retiring per round.
            return;
        }
        // The purchase count is recorded only once no plot could be upgraded, so candidates keep
        // being retried until then.
        s.PlotLandPurchases = s.ParcelPurchases;
    }

    /// <summary>Free field ground in the parcel, kept away from plots, their
    /// paths and the next plot site, is sown with wildflowers.</summary>
    void CheckGardens(BuildingSystem b)
    {
        FarmState s = b.State;
        FarmRules r = b.Rules;
        // Gardens wait until nothing is being cleared, retired or claimed, so they never sit on
        // ground another step is about to use.
        if (s.Parcel == null) return;
        if (s.PlotClearing.Count > 0) return;
        foreach (PlotState p in s.Plots) if (p.Retiring) return;
        foreach (CellState cell in s.Cells) if (cell.Land == Land.Claimed) return;
        HashSet<int> reserved = new();
        void Reserve(int x, int y, int w, int h)
        {
            // Each reserved rectangle gets a one-cell margin. A 5x5 plot reserves 7x7, which is 49
            // cells.
            for (int ry = y - 1; ry <= y + h; ry++)
                for (int rx = x - 1; rx <= x + w; rx++)
                    if (s.InBounds(rx, ry)) reserved.Add(ry * s.Width + rx);
        }
        foreach (PlotState p in s.Plots)
        {
            Reserve(p.X, p.Y, p.W, p.H);
            foreach (int i in p.Paths) reserved.Add(i);
            PlotReplacement replacement = p.Replacement;
            if (replacement != null) Reserve(replacement.X, replacement.Y, replacement.W, replacement.H);
        }
        // The next 25-bed site stays free, so gardens do not occupy it.
        PlotCandidate next = ProposePlot(s, r, 25);
        if (next != null)
        {
            Reserve(next.X, next.Y, next.W, next.H);
            foreach (int i in next.NewPaths) reserved.Add(i);
        }
        for (int y = s.Parcel.Y; y < s.Parcel.Y + s.Parcel.H; y++)
            for (int x = s.Parcel.X; x < s.Parcel.X + s.Parcel.W; x++)
            {
                int i = y * s.Width + x;
                CellState c = s.Cells[i];
                int? lot = FarmPlan.Lot(r, x, y);
                if (lot.HasValue && s.Lots.TryGetValue(lot.Value, out LotState l) && l.Legacy) continue;
                if (reserved.Contains(i) || r.Plan.Hearth.Contains(x, y) || FarmPlan.CellRole(r, x, y) != "fields"
                    || r.Start.Plot.Contains(x, y) || s.Gardens.Contains(i) || s.PlayerRemoved.Contains(i)
                    || s.ClearOut.Contains(i) || c.Land != Land.Clear || c.Soil == Soil.Tilled || c.Path
                    || c.BuildingId != null || c.Resource != null || c.GroundLogs != 0 || c.Crop != null
                    || c.Plan != null || c.ZoneId >= 0 || c.ClaimedBy != -1) continue;
                // The flower is picked from the appearance seed and the cell index, so the same
                // cell always gets the same kind. The modulus 3 matches the list length.
                c.Plan = WildflowerSpecies[(int)(ForestStartLayout.CellSeed(s.AppearanceSeed, i) % 3u)];
                c.Fallow = false;
                s.Gardens.Add(i);
            }
    }

    /// <summary>Whether a plot is still in use, not being replaced.</summary>
    static bool Open(PlotState p) => !p.Retiring;

    /// <summary>Cells of the plot the family may farm: owned, not the
    /// sprinkler cell, without a building and not removed by the player.</summary>
    static IEnumerable<(int x, int y)> PlotBeds(FarmState s, FarmRules r, PlotState p)
    {
        for (int y = p.Y; y < p.Y + p.H; y++)
            for (int x = p.X; x < p.X + p.W; x++)
            {
                int i = y * s.Width + x;
                // The sprinkler cell never counts as a bed.
                if (p.EquipmentCell == i || s.Cells[i].BuildingId != null
                    || s.PlayerRemoved.Contains(i) || !FarmLand.Owned(s, r, i)) continue;
                yield return (x, y);
            }
    }

    static bool PlotPlanted(FarmState s, FarmRules r, PlotState p)
    {
        foreach ((int x, int y) in PlotBeds(s, r, p))
            if (s.Cells[y * s.Width + x].Crop == null) return false;
        return true;
    }

    /// <summary>Nothing at all stands on the plot's crop ground — the one
    /// condition under which a reseed can never collide with a live harvest.</summary>
    static bool PlotEmpty(FarmState s, FarmRules r, PlotState p)
    {
        foreach ((int x, int y) in PlotBeds(s, r, p))
            if (s.Cells[y * s.Width + x].Crop != null) return false;
        return true;
    }

    static int CropBeds(FarmState s)
    {
        int n = 0;
        // Whole footprints are counted, sprinkler and building cells included. A 5x5 plot counts
        // as 25 beds.
        foreach (PlotState p in s.Plots) if (Open(p) && !p.Flower) n += p.W * p.H;
        return n;
    }

    /// <summary>A plot's bare beds take a freshly chosen core crop; when no
    /// crop can be chosen the old plans are put back.</summary>
    void ReseedEmptyPlot(BuildingSystem b, PlotState p)
    {
        FarmState s = b.State;
        FarmRules r = b.Rules;
        var choices = new List<(CellState, string)>();
        foreach ((int x, int y) in PlotBeds(s, r, p))
        {
            CellState cell = s.Cells[y * s.Width + x];
            if (cell.ZoneId >= 0) continue;
            choices.Add((cell, cell.Plan));
            cell.Plan = null;
        }
        string core = FarmAutoPlan.ChooseCore(s, r, p.Y * s.Width + p.X);
        if (core == null)
        {
            foreach ((CellState cell, string plan) in choices) cell.Plan = plan;
            return;
        }
        bool changed = core != p.Seed;
        p.Seed = core;
        foreach ((int x, int y) in PlotBeds(s, r, p))
        {
            CellState cell = s.Cells[y * s.Width + x];
            if (cell.ZoneId >= 0) continue;
            cell.Plan = core;
        }
        if (changed) b.Emit("brain-replant", FarmText.Format("message.brain_replant",
            FarmText.Item(core)), core);
    }

    /// <summary>The sprinkler a field of this size earns, as an index into the
    /// rules' own ladder plus one (0 when even the first is out of reach).</summary>
    static int SprinklerTier(FarmState s, FarmRules r)
    {
        int lots = FarmUnlocks.FieldLots(s, r);
        int tier = 0;
        // Every tier reached raises the result. For example, with unlocks of 4 and 10 field lots,
        // 12 lots give 2 and 3 lots give 0.
        for (int i = 0; i < r.Sprinklers.Count; i++)
            if (lots >= r.Sprinklers[i].UnlockFieldLots) tier = i + 1;
        return tier;
    }

    /// <summary>Which cells a proposed plot may cover: never the start plot,
    /// a zone or ground being cleared; the replaced plot's own ground always;
    /// otherwise no planned cell but a garden, and no open or legacy lot.</summary>
    static Func<int, int, bool> PlotVeto(FarmState s, FarmRules r, PlotState replacing = null) => (x, y) =>
    {
        if (r.Start.Plot != null && r.Start.Plot.Contains(x, y)) return false;
        CellState c = s.Cells[y * s.Width + x];
        if (c.ZoneId >= 0 || s.ClearOut.Contains(y * s.Width + x)) return false;
        // The plot being replaced may take back its own ground.
        if (replacing?.Contains(x, y) == true) return true;
        if (c.Plan != null && !s.Gardens.Contains(y * s.Width + x)) return false;
        int? lot = FarmPlan.Lot(r, x, y);
        // A cell outside every lot, or in a lot with no stored state, is allowed. Otherwise the
        // lot must be neither open nor legacy.
        return !lot.HasValue || !s.Lots.TryGetValue(lot.Value, out LotState l) || (!l.Open && !l.Legacy);
    };

    PlotCandidate ProposePlot(FarmState s, FarmRules r, int wantedBeds, Func<int, int, bool> shape = null)
        => FarmPlots.Propose(s, r, new PlotQuery {
            Plots = s.Plots, Tier = SprinklerTier(s, r), WantedBeds = wantedBeds,
            Seed = s.AppearanceSeed, Allowed = PlotVeto(s, r), Shape = shape,
            Gardens = s.Gardens
        });

    /// <summary>When no site stands in the current parcel, ask for the next land.</summary>
    static void WantParcel(FarmState s, FarmRules r, ref LandWant want)
    {
        if (want.Set) return;
        LandParcel next = FarmLand.Next(s, r);
        if (next == null) return;
        // One cell of the next parcel that is not yet held is enough for CheckLand's
        // outside-parcel test.
        for (int y = next.Y; y < next.Y + next.H; y++)
            for (int x = next.X; x < next.X + next.W; x++)
                if (!FarmLand.InParcel(s, x, y))
                {
                    want = new LandWant(new List<int> { y * s.Width + x }, "field");
                    return;
                }
    }

    void CheckFields(BuildingSystem b, ref LandWant want)
    {
        FarmState s = b.State;
        FarmRules r = b.Rules;
        // A plot not fully planted comes first: reseed it when it is bare, and wait.
        foreach (PlotState p in s.Plots)
            if (Open(p) && !p.Flower && !PlotPlanted(s, r, p))
            {
                // A partly planted plot is left to grow, and only a fully bare one is reseeded.
                // Either way no new plot is opened this round.
                if (PlotEmpty(s, r, p)) ReseedEmptyPlot(b, p);
                return;
            }
        int openCount = 0;
        // Flower plots count toward this too.
        foreach (PlotState p in s.Plots) if (Open(p)) openCount++;
        if (WantsFlowerLot(s, r, openCount))
        {
            // A new flower plot: the tier's hive at its centre, wildflowers around it.
            string hiveTier = HiveTier(r, FarmUnlocks.FieldLots(s, r));
            // While the hive is unaffordable, no new crop plot opens either.
            if (!b.CanAfford(hiveTier)) return;            // the hive round comes first
            OpenFlowerPlot(b, hiveTier, ref want);
            return;
        }
        int people = 0;
        foreach (HelperState h in s.Helpers)
            if (!h.Visitor) people++;
        // More fields are wanted while the current objective still asks for a
        // crop, or while the meals on hand fall short.
        bool objectiveNeedsCrop = false;
        if (s.ObjectiveIndex < r.Objectives.Count)
            foreach (var kv in r.Objectives[s.ObjectiveIndex].Require)
                if (r.Crop(kv.Key) != null && s.Inventory[kv.Key] < kv.Value)
                {
                    objectiveNeedsCrop = true;
                    break;
                }
        // Meals on hand must cover the per-resident amount times at least one. For example, 3 per
        // resident and 4 residents need 12.
        bool hungry = FarmKitchen.MealsOnHand(s, r) < (long)r.Cooking.PerCat * Math.Max(1, people);
        if (!objectiveNeedsCrop && !hungry) return;
        int working = 0;
        foreach (HelperState h in s.Helpers)
            if (!h.Visitor && (h.Brain == null || h.Brain.Job == CatJob.Farmer || h.Brain.Job == CatJob.None))
                working++;
        // 9 beds for each working resident doubled plus one. 2 workers want 45 beds; none still
        // want 27.
        int wantedBeds = 9 * (2 * Math.Max(1, working) + 1);
        int beds = CropBeds(s);
        if (beds >= wantedBeds) return;
        // Each new plot asks for the shortfall held between 6 and 25 beds. For example, 45 wanted
        // and 30 held asks for 15.
        PlotCandidate site = ProposePlot(s, r, Math.Max(6, Math.Min(25, wantedBeds - beds)));
        if (site == null) { WantParcel(s, r, ref want); return; }        // no room left — ask for land
        // The site's gardens are queued for clearing here, and the plot is opened on a later
        // round.
        if (!PrepareSite(s, site)) return;               // clearing first; the soil comes next round
        string core = FarmAutoPlan.ChooseCore(s, r, site.Y * s.Width + site.X);
        if (core == null) return;
        PlotState plot = FarmPlotIndex.Add(s, site.X, site.Y, site.W, site.H, core);
        plot.Paths = site.NewPaths;
        foreach ((int x, int y) in PlotBeds(s, r, plot))
        {
            CellState cell = s.Cells[y * s.Width + x];
            if (cell.ZoneId >= 0) continue;              // a zone still owns its choice
            cell.Plan = core;
            cell.Fallow = false;
        }
        b.Emit("brain-field", FarmText.Format("message.brain_field",
            FarmText.Item(core)), core);
    }

    /// <summary>Open a 3x3 flower plot with the hive blueprint at its centre
    /// and wildflowers planned on the beds around it.</summary>
    void OpenFlowerPlot(BuildingSystem b, string hiveTier, ref LandWant want)
    {
        FarmState s = b.State;
        FarmRules r = b.Rules;
        // The hive needs a clear 3x3; the flowers are the eight around it
        PlotCandidate site = ProposePlot(s, r, 9, (w, h) => w == 3 && h == 3);
        if (site == null) { WantParcel(s, r, ref want); return; }
        if (!PrepareSite(s, site)) return;
        int ax = site.X + 1, ay = site.Y + 1;             // the hive cell (centre)
        // Placement is checked before the plot is registered, so a refused hive leaves nothing
        // behind.
        if (!b.BrainCanPlace(hiveTier, ax, ay)) return;
        PlotState p = FarmPlotIndex.Add(s, site.X, site.Y, 3, 3, null, true);
        p.Paths = site.NewPaths;
        b.PlaceBlueprint(hiveTier, ax, ay);
        int flower = 0;
        foreach ((int x, int y) in PlotBeds(s, r, p))
        {
            // The centre belongs to the hive; only the eight cells around it get flowers.
            if (x == ax && y == ay) continue;
            CellState cell = s.Cells[y * s.Width + x];
            if (cell.ZoneId >= 0) continue;
            cell.Plan = WildflowerSpecies[flower++ % WildflowerSpecies.Length];
            cell.Fallow = false;
        }
        b.Emit("brain-flower-lot", FarmText.Get("message.brain_flower_lot"));
    }

    /// <summary>One sprinkler (the best tier unlocked) goes at the middle of
    /// an odd-sized crop plot.</summary>
    void CheckSprinklers(BuildingSystem b)
    {
        FarmState s = b.State;
        FarmRules r = b.Rules;
        string tier = null;
        int lots = FarmUnlocks.FieldLots(s, r);
        // The search runs from the top, so the highest unlocked sprinkler is chosen.
        for (int i = r.Sprinklers.Count - 1; i >= 0; i--)
            if (lots >= r.Sprinklers[i].UnlockFieldLots) { tier = r.Sprinklers[i].Id; break; }
        if (tier == null) return;
        BuildingRules br = r.Building(tier);
        // Besides the cost check, coins must cover the sprinkler's price plus the reserve.
        if (!br.Autonomous || !b.CanAfford(tier) || s.Coins < br.CoinCost + r.AutoPlan.CoinReserve) return;
        foreach (PlotState p in s.Plots)
        {
            // Only odd-sized plots have an exact centre. A 5x5 plot at (X, Y) gets its sprinkler
            // at (X + 2, Y + 2).
            if (!Open(p) || p.Flower || p.W % 2 == 0 || p.H % 2 == 0) continue;
            int ax = p.X + p.W / 2, ay = p.Y + p.H / 2;
            CellState cell = s.Cells[ay * s.Width + ax];
            if (cell.BuildingId != null || cell.ClaimedBy != -1) continue;
            // The cell leaves the beds even when the sprinkler cannot go down yet, so no new crop
            // is planned there.
            p.EquipmentCell = ay * s.Width + ax;
            cell.Plan = null;                      // sprinkler cell is not crop ground
            if (cell.Crop != null || !b.BrainCanPlace(tier, ax, ay)) continue;  // not this one yet; another may be
            // the sprinkler's price is paid at once
            s.Coins -= br.CoinCost;
            BuildingState bp = b.PlaceBlueprint(tier, ax, ay);
            if (bp != null) bp.CoinPaid = br.CoinCost;
            b.Emit("brain-sprinkler", FarmText.Get("message.brain_sprinkler"));
            return;
        }
    }

    /// <summary>Paving for a plot's own ring: the lowest ring cell that touches
    /// an existing path, or for a plot with no paths yet a connector toward
    /// the street network.</summary>
    bool CheckPlotPaths(BuildingSystem b, ref LandWant want)
    {
        FarmState s = b.State; FarmRules r = b.Rules;
        foreach (PlotState p in s.Plots)
        {
            if (!Open(p)) continue;
            // The ring is the plot's own paths plus the one-cell frame around it, clipped to the
            // map.
            HashSet<int> ring = new(p.Paths);
            foreach ((int x, int y) in FarmPlots.Ring(p.X, p.Y, p.W, p.H))
                if (s.InBounds(x, y)) ring.Add(y * s.Width + x);
            int edge = -1;
            foreach (int i in ring)
            {
                int x = i % s.Width, y = i / s.Width;
                CellState c = s.Cells[i];
                if (r.InBorder(x, y) || !FarmLand.InParcel(s, x, y) || c.Path || c.BuildingId != null
                    || s.PlayerRemoved.Contains(i) || FarmPlotIndex.At(s, i) != null || c.ZoneId >= 0
                    || !SafePaving(s, i)) continue;
                bool touches = false;
                foreach ((int dx, int dy) in Dirs4)
                    if (s.InBounds(x + dx, y + dy) && s.Cells[(y + dy) * s.Width + x + dx].Path) touches = true;
                // The lowest index wins, which is the topmost cell, then the leftmost.
                if (touches && (edge < 0 || i < edge)) edge = i;
            }
            // A plot that was never given paving still owes one connector out
            // to the street network.
            if (edge < 0 && p.Paths.Count == 0) edge = PlotConnector(s, r, p);
            if (edge < 0) continue;
            CellState cell = s.Cells[edge];
            if (cell.Land != Land.Clear) { if (cell.Land == Land.Wild && !want.Set) want = new LandWant(new List<int> { edge }, "path"); }
            else
            {
                int ex = edge % s.Width, ey = edge / s.Width;
                if (b.BrainCanPlace("path", ex, ey)) { b.PlaceBlueprint("path", ex, ey); b.Emit("brain-path", FarmText.Get("message.brain_path")); }
            }
            // Any plot that found an edge ends the round, even when nothing was placed.
            return true;
        }
        return false;
    }

    /// <summary>The first free cell on the shortest way from a plot's ring
    /// paths to the street network; -1 when the plot is already connected or
    /// no way is found.</summary>
    static int PlotConnector(FarmState s, FarmRules r, PlotState plot)
    {
        HashSet<int> street = StreetNetwork(s, r);
        List<int> touching = new();
        foreach ((int x, int y) in FarmPlots.Ring(plot.X, plot.Y, plot.W, plot.H))
        {
            if (!s.InBounds(x, y)) continue;
            int i = y * s.Width + x;
            // A ring cell that is already part of the street network means the plot is connected,
            // so no connector is owed.
            if (street.Contains(i)) return -1;       // this plot is already connected
            if (s.Cells[i].Path) touching.Add(i);
        }
        Dictionary<int, int> from = new();
        Queue<int> queue = new();
        // The search starts from every paved ring cell at once. A root has no predecessor, marked
        // -1.
        foreach (int i in touching) { from[i] = -1; queue.Enqueue(i); }
        while (queue.Count > 0)
        {
            int i = queue.Dequeue();
            int x = i % s.Width, y = i / s.Width;
            foreach ((int dx, int dy) in Dirs4)
            {
                int nx = x + dx, ny = y + dy;
                if (!s.InBounds(nx, ny) || r.InBorder(nx, ny)) continue;
                int j = ny * s.Width + nx;
                if (from.ContainsKey(j)) continue;
                if (street.Contains(j))
                {
                    int back = i, free = -1;
                    // Walk back from the cell beside the street toward the plot's own paving. The
                    // roots are path cells, so the walk always stops, and free ends on the unpaved
                    // cell nearest the plot: the one to pave this round.
                    while (back >= 0 && !s.Cells[back].Path) { free = back; back = from[back]; }
                    return free;
                }
                CellState c = s.Cells[j];
                // The way runs only over bare, owned, unplanned ground outside every plot. Wild
                // land is not crossed, so the connector never asks for clearing.
                if (c.Path || c.BuildingId != null || c.Crop != null || c.Plan != null || c.ZoneId >= 0 || s.PlayerRemoved.Contains(j) || FarmPlotIndex.At(s, j) != null || !FarmLand.InParcel(s, nx, ny) || c.Land == Land.Wild) continue;
                from[j] = i;
                queue.Enqueue(j);
                // The search gives up after 400 visited cells, which keeps one check cheap on a
                // wide map.
                if (from.Count > 400) return -1;
            }
        }
        return -1;
    }

    /// <summary>
    /// The street network is all paving joined to a paved cell on the anchor's row.
    /// </summary>
    static HashSet<int> StreetNetwork(FarmState s, FarmRules r)
    {
        HashSet<int> seen = new();
        Queue<int> queue = new();
        for (int x = 0; x < s.Width; x++)
        {
            int i = r.Plan.Anchor.Y * s.Width + x;
            if (s.InBounds(x, r.Plan.Anchor.Y) && s.Cells[i].Path && seen.Add(i)) queue.Enqueue(i);
        }
        while (queue.Count > 0)
        {
            int i = queue.Dequeue();
            int x = i % s.Width, y = i / s.Width;
            foreach ((int dx, int dy) in Dirs4)
            {
                int nx = x + dx, ny = y + dy;
                if (!s.InBounds(nx, ny)) continue;
                int j = ny * s.Width + nx;
                if (s.Cells[j].Path && seen.Add(j)) queue.Enqueue(j);
            }
        }
        return seen;
    }

    static readonly string[] WildflowerSpecies = { "wildflower_blue", "wildflower_pink", "wildflower_white" };

    static readonly (int X, int Y)[] Dirs4 = { (1, 0), (-1, 0), (0, 1), (0, -1) };

    /// <summary>The pen buildings.</summary>
    static readonly string[] PenTypes = { "coop", "sty", "cow_pen", "duck_house", "quail_hutch", "sheep_shed" };
}
