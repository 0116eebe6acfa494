using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraVik.Core;
public sealed partial class FarmSimulation
{
    /// <summary>
    /// The four orthogonal unit steps.
    /// </summary>
    static readonly (int, int)[] RowChainOffsets = { (1, 0), (-1, 0), (0, 1), (0, -1) };

    /// <summary>
    /// Returns null and creates nothing when the kind is undefined, the rectangle is empty or
    /// leaves the grid, the zone cap is reached, or no cell in it qualifies.
    /// </summary>
    public ZoneOrder CreateZone(ZoneKind kind, string cropId, int x, int y, int w, int h)
    {
        // Sowing wants an unlocked crop id; the other kinds drop it.
        if (!Enum.IsDefined(typeof(ZoneKind), kind) || w <= 0 || h <= 0 ||
            x < 0 || y < 0 || x + w > Rules.Grid.Width || y + h > Rules.Grid.Height) return null;
        if (kind == ZoneKind.Sow) { if (cropId == null || !State.UnlockedCrops.Contains(cropId)) return null; }
        else cropId = null;
        // The cap is checked before cells are scanned, so a full zone list is refused even if the
        // rectangle has no usable cells.
        if (State.Zones.Count >= Rules.Zones.MaxActive)
        {
            Emit("zone-refused", FarmText.Get("message.zone_refused"));
            return null;
        }
        var targets = ZoneTargetCells(kind, x, y, w, h, out bool hadUnusable);
        if (targets.Count == 0) { Emit("zone-unusable", FarmText.Get("message.zone_unusable")); return null; }
        RecordCare();
        // Post-increment hands out each id once, so ids only grow within a save.
        var zone = new ZoneOrder { Id = State.NextZoneId++, Kind = kind, CropId = cropId, X = x, Y = y, W = w, H = h, Created = State.SimTime };
        zone.Cells.AddRange(targets);
        foreach (var i in targets)
        {
            int prevZoneId = State.Cells[i].ZoneId;
            State.Cells[i].ZoneId = zone.Id;
            // An unsown cell taken from an older sow zone leaves that zone, so it can still complete.
            ZoneOrder prevZone = prevZoneId >= 0 ? ZoneById(prevZoneId) : null;
            if (prevZone != null && prevZone.Kind == ZoneKind.Sow && !prevZone.Done.Contains(i)) { prevZone.Cells.Remove(i); CheckZoneComplete(prevZoneId); }
            State.PlayerRemoved.Remove(i);
            // Cell index is row-major. With a grid width of 20, index 47 is x = 7, y = 2.
            if (kind == ZoneKind.Sow) SetPlan(i % Rules.Grid.Width, i / Rules.Grid.Width, cropId);
        }
        State.Zones.Add(zone);
        // The zone still exists here; this message only reports that some cells in the rectangle
        // were skipped.
        if (hadUnusable) Emit("zone-unusable", FarmText.Get("message.zone_unusable"));
        return zone;
    }

    /// <summary>
    /// Returns false for an unknown id. Any helper holding a claim on a zone cell loses its task,
    /// so no cat keeps working a cancelled order.
    /// </summary>
    public bool CancelZone(int id)
    {
        int index = State.Zones.FindIndex(z => z.Id == id);
        if (index < 0) return false;
        foreach (var i in State.Zones[index].Cells)
        {
            CellState c = State.Cells[i];
            if (c.ZoneId != id) continue;
            c.ZoneId = -1;
            if (c.ClaimedBy >= 0) { HelperState h = Helper(c.ClaimedBy); if (h != null) ReleaseTask(h); }
        }
        State.Zones.RemoveAt(index);
        RecordCare();
        return true;
    }

    /// <summary>
    /// The first matching case wins, so the path, building and resource exclusions must stay above
    /// the land cases for Sow and Plow.
    /// </summary>
    List<int> ZoneTargetCells(ZoneKind kind, int x, int y, int w, int h, out bool landDropped)
    {
        landDropped = false;
        var cells = new List<int>();
        var unclaimed = kind is ZoneKind.Sow or ZoneKind.Plow ? new List<int>() : null;
        for (int cy = y; cy < y + h; cy++)
            for (int cx = x; cx < x + w; cx++)
            {
                int i = cy * Rules.Grid.Width + cx;
                CellState c = State.Cells[i];
                switch (kind)
                {
                    // Weeds do not stop sowing.
                    case ZoneKind.Sow when c.Path || c.BuildingId.HasValue || c.Resource != null: continue;
                    case ZoneKind.Sow when c.Land == Land.Clear && FarmLand.Owned(State, Rules, i): cells.Add(i); continue;
                    case ZoneKind.Sow when c.Land == Land.Clear: landDropped = true; continue; // not owned yet
                    case ZoneKind.Sow when c.Land == Land.Claimed && FarmLand.Owned(State, Rules, i): cells.Add(i); continue;
                    // Wild cells are never targeted; collecting them only raises landDropped
                    // below.
                    case ZoneKind.Sow when c.Land == Land.Wild: unclaimed.Add(i); continue;
                    case ZoneKind.Plow when c.Path || c.BuildingId.HasValue || c.Resource != null || c.Crop != null: continue;
                    case ZoneKind.Plow when c.Land == Land.Clear && FarmLand.Owned(State, Rules, i):
                        if (c.Soil == Soil.Untilled) cells.Add(i); continue; // already tilled: nothing to do
                    case ZoneKind.Plow when c.Land == Land.Clear: landDropped = true; continue; // not owned yet
                    case ZoneKind.Plow when c.Land == Land.Claimed && FarmLand.Owned(State, Rules, i): cells.Add(i); continue;
                    case ZoneKind.Plow when c.Land == Land.Wild: unclaimed.Add(i); continue;
                    // Multi-cell resources are listed once, by their anchor cell.
                    case ZoneKind.Fell when c.Land == Land.Claimed && c.Resource?.Kind == ResourceKind.Tree: AddResourceCell(cells, c, i); break;
                    case ZoneKind.Quarry when c.Land == Land.Claimed && c.Resource?.Kind == ResourceKind.Quarry: AddResourceCell(cells, c, i); break;
                    // This label shares the body below, so owned clear land with weeds and claimed
                    // land without a resource both become targets.
                    case ZoneKind.ClearWeed when c.Land == Land.Clear && c.Weeds && FarmLand.Owned(State, Rules, i):
                    case ZoneKind.ClearWeed when c.Land == Land.Claimed && c.Resource == null: cells.Add(i); break;
                    // Only crops ready now are taken; crops that ripen later join through
                    // JoinHarvestZone.
                    case ZoneKind.Harvest when c.Crop != null && c.Crop.Ready: cells.Add(i); break;
                }
            }
        // The list is null for kinds other than Sow and Plow.
        if (unclaimed is { Count: > 0 }) landDropped = true;
        return cells;
    }

    static void AddResourceCell(List<int> cells, CellState c, int i) { int a = c.Resource.Anchor ?? i; if (!cells.Contains(a)) cells.Add(a); }
    ZoneOrder ZoneById(int id) { foreach (var z in State.Zones) if (z.Id == id) return z; return null; }

    /// <summary>
    /// Sow counts only cells recorded in Done, not cell state. Harvest counts a cell as done once
    /// its crop is gone or no longer ready.
    /// </summary>
    int DoneCount(ZoneOrder zone)
    {
        int n = 0;
        foreach (var i in zone.Cells)
        {
            CellState c = State.Cells[i];
            switch (zone.Kind)
            {
                case ZoneKind.Sow when zone.Done.Contains(i): n++; break;
                case ZoneKind.Fell or ZoneKind.Quarry when c.Resource == null: n++; break;
                case ZoneKind.ClearWeed when c.Land == Land.Clear && !c.Weeds: n++; break;
                case ZoneKind.Harvest when c.Crop == null || !c.Crop.Ready: n++; break;
                case ZoneKind.Plow when c.Land == Land.Clear && (c.Soil == Soil.Tilled || c.Crop != null): n++; break;
            }
        }
        return n;
    }

    void CheckZoneComplete(int zoneId)
    {
        ZoneOrder zone = ZoneById(zoneId);
        if (zone == null || DoneCount(zone) < zone.Cells.Count) return;
        // A later zone may have taken the cell over, so only cells still pointing at this zone are
        // cleared.
        foreach (var i in zone.Cells) if (State.Cells[i].ZoneId == zoneId) State.Cells[i].ZoneId = -1;
        State.Zones.Remove(zone);
        Emit("zone-done", FarmText.Format("message.zone_done",
            FarmText.Get(ZoneNameKey(zone.Kind))));
    }

    /// <summary>
    /// Any kind not listed falls to the quarry name.
    /// </summary>
    static string ZoneNameKey(ZoneKind kind) => kind switch
    {
        ZoneKind.Sow => "zone.sow", ZoneKind.Fell => "zone.fell", ZoneKind.ClearWeed => "zone.clearweed",
        ZoneKind.Harvest => "zone.harvest", ZoneKind.Plow => "zone.plow", _ => "zone.quarry",
    };

    void NoteZoneSown(int index)
    {
        CellState c = State.Cells[index];
        if (c.ZoneId < 0) return;
        ZoneOrder zone = ZoneById(c.ZoneId);
        // Done.Add returns false for a cell already counted, so sowing it again does not recheck
        // the zone.
        if (zone == null || zone.Kind != ZoneKind.Sow || !zone.Done.Add(index)) return;
        CheckZoneComplete(zone.Id);
    }

    /// <summary>
    /// A ripening cell joins only the first harvest zone whose rectangle holds it.
    /// </summary>
    void JoinHarvestZone(int index)
    {
        int x = index % Rules.Grid.Width, y = index / Rules.Grid.Width;
        foreach (var zone in State.Zones)
        {
            if (zone.Kind != ZoneKind.Harvest || x < zone.X || x >= zone.X + zone.W || y < zone.Y || y >= zone.Y + zone.H) continue;
            zone.Cells.Add(index);
            State.Cells[index].ZoneId = zone.Id;
            return;
        }
    }

    /// <summary>
    /// Owned, empty, unclaimed grassy clear land gives a plow task. Tilled clear land gives
    /// nothing. Any other cell falls back to the general candidate.
    /// </summary>
    HelperTask PlowZoneCandidate(int index)
    {
        CellState c = State.Cells[index];
        if (c.Land == Land.Clear && !c.Path && !c.Weeds && c.Crop == null && c.Resource == null &&
            !c.BuildingId.HasValue && c.Soil == Soil.Untilled && c.ClaimedBy == -1 && FarmLand.Owned(State, Rules, index))
        {
            // Cells targeted by an avatar order are left to that order.
            foreach (var order in State.AvatarOrders) if (order.CellIndex == index) return null;
            return BrainCandidate(TaskType.Plow, index, c.Plan);
        }
        return c.Land == Land.Clear && c.Soil == Soil.Tilled ? null : Candidate(index);
    }

    /// <summary>
    /// Fails for an unknown or non-sow zone, a null, locked or unchanged crop.
    /// </summary>
    public bool ChangeZoneCrop(int zoneId, string cropId)
    {
        ZoneOrder zone = ZoneById(zoneId);
        if (zone == null || zone.Kind != ZoneKind.Sow || cropId == null || cropId == zone.CropId ||
            !State.UnlockedCrops.Contains(cropId)) return false;
        zone.CropId = cropId;
        // Only unsown cells take the new crop; planting tasks already claimed on them are released.
        foreach (var i in zone.Cells)
        {
            CellState c = State.Cells[i];
            if (zone.Done.Contains(i) || c.Crop != null) continue;
            c.Plan = cropId;
            // Fallow is cleared so the new plan is planted.
            c.Fallow = false;
            if (c.ClaimedBy >= 0) { HelperState h = Helper(c.ClaimedBy); if (h?.Task?.Type == TaskType.Plant) ReleaseTask(h); }
        }
        RecordCare();
        return true;
    }

    /// <summary>
    /// Zones are tried in list order. The first zone with any open candidate wins even if a later
    /// zone has a nearer cell.
    /// </summary>
    HelperTask BestZoneTask(HelperState cat)
    {
        foreach (var zone in State.Zones)
        {
            int best = -1; double bestScore = double.NegativeInfinity; TaskType task = TaskType.Plow; string crop = null;
            foreach (var i in zone.Cells)
            {
                if (State.Cells[i].ClaimedBy != -1) continue;
                HelperTask candidate = zone.Kind == ZoneKind.Plow ? PlowZoneCandidate(i) : Candidate(i);
                if (candidate == null) continue;
                // Higher is better. A cell 3 away with no penalties scores -3 and beats one 5 away
                // at -5.
                var score = -Vec2.Distance(cat.Position, CellPosition(i)) - SulkTaskPenalty(cat, CellPosition(i)) -
                    FarmFence.TaskPenalty(State, Rules, cat, CellPosition(i));
                // Ties keep the earlier cell.
                if (score <= bestScore) continue;
                bestScore = score; best = i; task = candidate.Type; crop = candidate.CropId;
            }
            if (best >= 0) return new HelperTask { CellIndex = best, Type = task, CropId = crop };
        }
        return null;
    }

    bool Ranch(AnimalState a) => a.Adult && !a.Loose && !a.Queued && FarmAnimals.Fed(a, Rules);

    /// <summary>
    /// float.MaxValue when no animal is loose.
    /// </summary>
    float NearestLooseAnimalDistance(HelperState h) =>
        State.Animals.Where(a => a.Loose).Select(a => Vec2.Distance(h.Position, a.Position)).DefaultIfEmpty(float.MaxValue).Min();

    private sealed class FenceRoute
    {
        internal Vec2 From;
        internal Vec2 To;
        internal readonly List<Vec2> Points = new List<Vec2>();
    }

    private sealed class IdleMeetup
    {
        public HelperState A, B;
        public Vec2 TargetA, TargetB;
        public double DeadlineA, DeadlineB;
    }

    private sealed class SocialMeeting
    {
        public HelperState A, B;
        public ResolutionState Resolution;
        public bool Talk, Hearts;
        public double Timer, Started;
    }

    public readonly struct ZoneProgress
    {
        public readonly ZoneOrder Zone;
        public readonly int Done;
        public readonly int Total;

        public ZoneProgress(ZoneOrder zone, int done, int total)
        {
            Zone = zone;
            Done = done;
            Total = total;
        }
    }
}
