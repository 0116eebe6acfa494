using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraVik.Core {
  /// <summary>
  /// Pond rules: placement, the upgrade chain pond_small to pond to pond_large, cached geometry,
  /// and checks on saves and rules.
  /// </summary>
  public static class FarmPonds {
    public static bool Is(string type) { return type == "pond_small" || type == "pond" || type == "pond_large"; }
    /// <summary>
    /// Returns null for pond_large and for non-pond types, so CanPlace rejects any upgrade from
    /// them.
    /// </summary>
    public static string Next(string type) { return type == "pond_small" ? "pond" : type == "pond" ? "pond_large" : null; }
    /// <summary>
    /// Uses "harvest-feast" when present and falls back to "quiet_water" only when it is absent. If
    /// neither exists the result is -1, which keeps ponds locked.
    /// </summary>
    public static int UnlockGoal(FarmRules r) { int i = r.Objectives.FindIndex(o => o.Id == "harvest-feast"); return i >= 0 ? i : r.Objectives.FindIndex(o => o.Id == "quiet_water"); }
    /// <summary>
    /// The comparison is strict, so ponds unlock only once the gating objective is passed, not
    /// while it is current.
    /// </summary>
    public static bool Unlocked(FarmState s, FarmRules r) { int i = UnlockGoal(r); return i >= 0 && s.ObjectiveIndex > i; }
    public static PondRules Rule(FarmRules r, string type) { return r.Ponds.Find(p => p.Id == type); }

    /// <summary>
    /// Even-odd ray cast: each edge crossed to the right of p flips the result. The straddle test
    /// implies a.Y != b.Y, so the division never sees zero.
    /// </summary>
    public static bool Contains(Vec2[] polygon, Vec2 p) {
      if (polygon == null || polygon.Length < 3) return false;
      bool inside = false;
      for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++) {
        Vec2 a = polygon[i], b = polygon[j];
        if (a.Y > p.Y != b.Y > p.Y && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
      }
      return inside;
    }
    /// <summary>
    /// Cell (x,y) is the unit square centred on it; cell (2,3) spans 1.5..2.5 by 2.5..3.5. Cheap
    /// tests run first: a polygon vertex in the square, then a square corner in the polygon, then
    /// an edge crossing the square.
    /// </summary>
    static bool WaterTouchesCell(Vec2[] polygon, int x, int y) {
      float left = x - .5f, top = y - .5f, right = x + .5f, bottom = y + .5f;
      foreach (Vec2 p in polygon) if (p.X >= left && p.X <= right && p.Y >= top && p.Y <= bottom) return true;
      Vec2[] corners = { new Vec2(left, top), new Vec2(right, top), new Vec2(left, bottom), new Vec2(right, bottom) };
      foreach (Vec2 c in corners) if (Contains(polygon, c)) return true;
      for (int i = 0; i < polygon.Length; i++) {
        // The modulo wraps the last vertex back to vertex 0, so the closing edge is tested too.
        Vec2 origin = polygon[i], delta = polygon[(i + 1) % polygon.Length] - origin;
        // The segment's parameter range starts as the whole edge, 0..1. Both slabs must leave a
        // non-empty range.
        float enter = 0, leave = 1;
        if (Slab(origin.X, delta.X, left, right, ref enter, ref leave) && Slab(origin.Y, delta.Y, top, bottom, ref enter, ref leave)) return true;
      }
      return false;
    }
    /// <summary>
    /// Narrows enter..leave to the part of the segment inside min..max on one axis. A near-zero
    /// delta means the segment is parallel, so it hits only if origin is already in range.
    /// </summary>
    static bool Slab(float origin, float delta, float min, float max, ref float enter, ref float leave) {
      if (Math.Abs(delta) < 0.0000001f) return origin >= min && origin <= max;
      float a = (min - origin) / delta, b = (max - origin) / delta;
      enter = Math.Max(enter, Math.Min(a, b)); leave = Math.Min(leave, Math.Max(a, b));
      return enter <= leave;
    }

    public static void Cache(FarmState s, FarmRules r, BuildingState b) {
      PondRules rule = Rule(r, b.Type);
      Vec2[] water = rule.Water.Select(v => v + b.Origin).ToArray();
      var obstacles = new List<GroundObstacle>();
      for (int y = 0; y < b.Height(r); y++) for (int x = 0; x < b.Width(r); x++) {
        if (x == rule.BridgeColumn) continue;
        // The test uses local rule.Water because x and y are local. Only the obstacle rectangles
        // are shifted by Origin.
        bool blocked = WaterTouchesCell(rule.Water, x, y);
        // Cell (1,0) of the middle pond stays walkable. Its cell (1,1) rectangle starts at
        // Origin.Y+1 instead of +0.5, so only the lower half blocks.
        if (b.Type == "pond" && x == 1 && y == 0) blocked = false;
        if (blocked) obstacles.Add(new GroundObstacle(b.Origin.X + x - .5f, b.Origin.Y + (b.Type == "pond" && x == 1 && y == 1 ? 1 : y - .5f), b.Origin.X + x + .5f, b.Origin.Y + y + .5f));
      }
      b.PondGeometry = new PondGeometry {
        Water = water, Stream = rule.Stream.Select(v => v + b.Origin).ToArray(),
        Spots = rule.Spots.Select(v => new FishingSpotRules { Stand = v.Stand + b.Origin, Bobber = v.Bobber + b.Origin, Facing = v.Facing }).ToArray(),
        Obstacles = obstacles.ToArray()
      };
    }

    /// <summary>
    /// Lot ids are row-major. A large pond also claims the lot LotSize columns further right.
    /// </summary>
    public static IEnumerable<int> Lots(FarmRules r, string type, int x, int y) { yield return y * r.Grid.Width + x; if (type == "pond_large") yield return y * r.Grid.Width + x + r.Plan.LotSize; }
    public static bool Reserved(FarmState s, FarmRules r, int x, int y) {
      int? lot = FarmPlan.Lot(r, x, y);
      return lot.HasValue && s.Buildings.Any(b => Is(b.Type) && Lots(r, b.Type, (int)b.Origin.X, (int)b.Origin.Y).Contains(lot.Value));
    }
    /// <summary>
    /// Only pond_small can be placed fresh; bigger ponds must upgrade previous in place at the same
    /// origin. At most one pond exists, with previous excluded from that count. allowWild accepts
    /// ground that still needs clearing.
    /// </summary>
    public static bool CanPlace(BuildingSystem bs, string type, int x, int y, BuildingState previous = null, bool allowWild = false) {
      FarmState s = bs.State; FarmRules r = bs.Rules; var rule = r.Building(type);
      if (previous == null && type != "pond_small") return false;
      if (!Is(type) || rule == null || !rule.Enabled || !Unlocked(s, r) || s.Buildings.Any(b => Is(b.Type) && !ReferenceEquals(b, previous))) return false;
      if (previous != null && (previous.Demolish || previous.Stage != BuildingStage.Done || Next(previous.Type) != type || previous.Origin.X != x || previous.Origin.Y != y)) return false;
      foreach (int lot in Lots(r, type, x, y)) {
        if (!FarmPlan.Exists(r, lot) || FarmPlan.Role(r, lot) != "pens") return false;
        // An open lot blocks a fresh pond, but an upgrade may proceed over it.
        if (s.Lots.TryGetValue(lot, out LotState occupied) && (occupied.Seed != null || occupied.Flower || occupied.Woodlot || occupied.Orchard || (occupied.Open && previous == null))) return false;
        foreach (var cell in FarmPlan.LotCells(r, lot)) { int xx = cell.Item1, yy = cell.Item2; if (!Ready(bs, type, x, previous, allowWild, xx, yy)) return false; }
      }
      // The footprint is checked as well as the lots, because a large pond's footprint reaches
      // beyond them.
      for (int yy = y; yy < y + rule.Footprint.H; yy++) for (int xx = x; xx < x + rule.Footprint.W; xx++) if (!Ready(bs, type, x, previous, allowWild, xx, yy)) return false;
      return true;
    }

    /// <summary>
    /// Returns the wild cells to clear first, or null both when there is nothing to do and after
    /// placing. Upgrades need 4 and then 8 non-visitor helpers.
    /// </summary>
    public static List<int> Plan(BuildingSystem bs) {
      FarmState s = bs.State; FarmRules r = bs.Rules; if (!Unlocked(s, r)) return null;
      BuildingState current = s.Buildings.Find(b => Is(b.Type)); if (current != null && (current.Stage != BuildingStage.Done || current.Demolish)) return null;
      int crew = s.Helpers.Count(h => !h.Visitor);
      string next = current == null ? "pond_small" : current.Type == "pond_small" && crew >= 4 ? "pond" : current.Type == "pond" && crew >= 8 ? "pond_large" : null;
      if (next == null || !r.Building(next).Autonomous || !bs.CanAfford(next) || s.Coins < r.Building(next).CoinCost) return null;
      // An upgrade stays at the current origin. A new pond tries pens lots nearest the house
      // first, with ties broken by lot id.
      IEnumerable<int> origins = current != null ? new[] { (int)current.Origin.Y * s.Width + (int)current.Origin.X } : FarmPlan.LotsByRole(r, "pens").OrderBy(lot => Vec2.Distance(FarmPlan.Centre(r, lot), r.Places.House.ToVec2())).ThenBy(lot => lot);
      foreach (int origin in origins) {
        int x = origin % s.Width, y = origin / s.Width;
        if (s.RecentlyCleared.TryGetValue(origin, out double until) && until > s.SimTime) continue;
        if (!CanPlace(bs, next, x, y, current, true)) continue;
        var toClear = new List<int>();
        foreach (int lot in Lots(r, next, x, y)) {
          foreach (var cell in FarmPlan.LotCells(r, lot)) {
            int cand = cell.Item2 * s.Width + cell.Item1;
            if (s.Cells[cand].Land == Land.Wild && !toClear.Contains(cand)) toClear.Add(cand);
            // A resource covers a 2x2 block from its anchor. Wild cells of the whole block are
            // added even when they lie outside the lot.
            if (s.Cells[cand].Resource?.Anchor is int root) for (int yy = 0; yy < 2; yy++) for (int xx = 0; xx < 2; xx++) {
                int resourceCell = root + yy * s.Width + xx; if (resourceCell >= 0 && resourceCell < s.Cells.Count && s.Cells[resourceCell].Land == Land.Wild && !toClear.Contains(resourceCell)) toClear.Add(resourceCell);
              }
          }
        }
        // Lane column x+3 over three rows for the large pond.
        if (next == "pond_large") for (int yy = y; yy < y + 3; yy++) { int xx = x + 3, cand = yy * s.Width + xx; if (s.Cells[cand].Land == Land.Wild) toClear.Add(cand); }
        if (toClear.Count > 0) return toClear;
        // Strict recheck: resources, logs and weeds must now be gone too.
        if (!CanPlace(bs, next, x, y, current)) return null;
        bs.PlacePond(next, x, y, current); return null;
      }
      return null;
    }
    static bool Ready(BuildingSystem bs, string type, int x, BuildingState previous, bool allowWild, int xx, int yy) {
      FarmState s = bs.State;
      if (!s.InBounds(xx, yy)) return false;
      CellState cell = s.Cells[yy * s.Width + xx];
      BuildingState occupant = bs.At(yy * s.Width + xx);
      // Only the large pond's column x+3 may sit on a path or a finished, non-demolished path
      // building.
      bool lane = type == "pond_large" && xx == x + 3 && (occupant == null || occupant.Type == "path" && occupant.Stage == BuildingStage.Done && !occupant.Demolish);
      return (cell.Land == Land.Clear || allowWild && (cell.Land == Land.Wild || cell.Land == Land.Claimed)) && cell.ZoneId < 0 && cell.Plan == null && cell.Crop == null && !cell.Damaged && cell.ClaimedBy == -1 &&
        (allowWild || cell.Resource == null && cell.GroundLogs == 0 && !cell.Weeds) && (occupant == null || ReferenceEquals(occupant, previous) || lane) && (!cell.Path || lane);
    }

    /// <summary>
    /// Delivered costs of replaced buildings go into stats. Clearing the list afterwards keeps a
    /// repeat call from counting them twice.
    /// </summary>
    public static void Built(FarmState s, FarmRules r, BuildingState b) {
      Cache(s, r, b);
      // The lane column becomes path after the geometry is cached.
      if (b.Type == "pond_large") for (int y = 0; y < 3; y++) s.Cells[(int)b.Origin.Y * s.Width + (int)b.Origin.X + 3 + y * s.Width].Path = true;
      foreach (BuildingState old in b.PondReplaced)
        foreach (var p in old.Delivered) s.Stats[p.Key].Delivered += p.Value;
      b.PondReplaced.Clear();
    }

    public static void ValidateSave(FarmState s, FarmRules r) {
      FarmRules.Require(s.PondNotes != null && s.PondNotes.All(n => n == "pond" || n == "catch" || n == "rare"), "Invalid pond notes.");
      FarmRules.Require(s.Buildings.Count(b => Is(b.Type)) <= 1, "Multiple ponds.");
      // Seeded with live ids, so a replaced id that is live, or listed under two ponds, fails the
      // Add.
      var footprintIds = new HashSet<int>(s.Buildings.Select(b => b.Id));
      foreach (BuildingState b in s.Buildings) {
        FarmRules.Require(b.PondReplaced != null && b.PondReplaced.Count <= 4 && (Is(b.Type) || b.PondReplaced.Count == 0), "Invalid replaced pond buildings.");
        if (!Is(b.Type)) continue;
        var rule = r.Building(b.Type);
        // A finished pond must have an empty replaced list, which Built ensures.
        FarmRules.Require(b.Rotation == 0 && b.Width(r) == rule.Footprint.W && b.Height(r) == rule.Footprint.H && (b.Stage != BuildingStage.Done || b.PondReplaced.Count == 0), "Invalid pond footprint/upgrade.");
        foreach (int lot in Lots(r, b.Type, (int)b.Origin.X, (int)b.Origin.Y)) FarmRules.Require(FarmPlan.Exists(r, lot) && FarmPlan.Role(r, lot) == "pens", "Invalid pond lot.");
        FarmRules.Require(b.PondReplaced.Count(old => old != null && Is(old.Type)) <= 1, "Multiple replaced ponds.");
        var rollback = new HashSet<int>();
        foreach (BuildingState old in b.PondReplaced) {
          // A replaced building must be finished, unrotated and fully paid, with each cost
          // delivered exactly. It is either the previous size at the same origin, or a path in
          // lane column x+3 within the large pond's three rows.
          bool capital = old != null && old.Id > 0 && old.Id < s.NextBuildingId && footprintIds.Add(old.Id) && old.Stage == BuildingStage.Done && !old.Demolish && old.Rotation == 0 && old.Progress == 0 && old.PondReplaced != null && old.PondReplaced.Count == 0 && old.UnderPath == null &&
            ((Is(old.Type) ? Next(old.Type) == b.Type && old.Origin.Equals(b.Origin) : old.Type == "path" && b.Type == "pond_large" && old.Origin.X == b.Origin.X + 3 && old.Origin.Y >= b.Origin.Y && old.Origin.Y < b.Origin.Y + 3) && old.Delivered != null && old.Delivered.Count == r.Building(old.Type).Costs.Count &&
             System.Linq.Enumerable.All<KeyValuePair<string, int>>(r.Building(old.Type).Costs, p => old.Delivered.TryGetValue(p.Key, out int v) && v == p.Value));
          FarmRules.Require(capital, "Invalid pond rollback investment.");
          FarmRules.Require(old.Width(r) == r.Building(old.Type).Footprint.W && old.Height(r) == r.Building(old.Type).Footprint.H && old.Origin.Y == Math.Floor(old.Origin.Y), "Invalid rollback footprint.");
          // Replaced footprints may not share a cell.
          for (int y = 0; y < old.Height(r); y++) for (int x = 0; x < old.Width(r); x++) FarmRules.Require(rollback.Add(((int)old.Origin.Y + y) * s.Width + (int)old.Origin.X + x), "Overlapping rollback buildings.");
        }
      }
      var fishing = new HashSet<string>();
      foreach (HelperState h in s.Helpers) {
        FishingSession f = h.Fishing;
        if (f == null) continue;
        // Each pond spot holds at most one fisher. Remaining is 0..4 and may be 0 only while a
        // catch is pending. Timer stays below CheckSeconds and Presentation within 0..2.
        bool ok = (s.Buildings.Find(p => p.Id == f.PondId) is BuildingState pr) && Is(pr.Type) && pr.Stage == BuildingStage.Done && !pr.Demolish && f.Spot >= 0 && f.Spot < Rule(r, pr.Type).Spots.Length && fishing.Add(f.PondId + ":" + f.Spot) && f.Remaining >= 0 && f.Remaining <= 4 && (f.Remaining > 0 || f.Catch != null) &&
          FarmRules.Finite(f.Timer) && f.Timer >= 0 && f.Timer < r.Fishing.CheckSeconds && FarmRules.Finite(f.Presentation) && f.Presentation >= 0 && f.Presentation <= 2 && FarmRules.Finite(f.Deadline) && f.Deadline >= 0 && FarmRules.Finite(f.NextReview) && f.NextReview >= 0 &&
          (f.Catch == null || r.Fishing.Catches.Any(c => c.Id == f.Catch));
        FarmRules.Require(ok, "Invalid fishing session.");
      }
    }

    public static void ValidateRules(FarmRules r) {
      // Three distinct ids, which the Is check below limits to the three sizes.
      FarmRules.Require(r.Ponds != null && r.Ponds.Count == 3 && r.Ponds.Select(p => p.Id).Distinct().Count() == 3 && r.Fishing?.Catches != null, "Missing pond/fishing rules.");
      foreach (PondRules pond in r.Ponds) {
        // Spot count by size: 2, 3, then 4.
        FarmRules.Require(Is(pond.Id) && pond.Water?.Length >= 3 && pond.Stream != null && pond.Spots?.Length == (pond.Id == "pond_small" ? 2 : pond.Id == "pond" ? 3 : 4), "Invalid pond geometry.");
        foreach (Vec2 p in pond.Water.Concat(pond.Stream).Concat(pond.Spots.SelectMany(a => new[] { a.Stand, a.Facing, a.Bobber }))) FarmRules.Require(FarmRules.Finite(p.X) && FarmRules.Finite(p.Y), "Invalid pond point.");
        // Facing must be unit length within .001, and the bobber must land inside the water.
        foreach (FishingSpotRules spot in pond.Spots) FarmRules.Require(Math.Abs(spot.Facing.Length() - 1f) < .001 && Contains(pond.Water, spot.Bobber), "Invalid fishing spot.");
      }
      FishingRules fishing = r.Fishing;
      // These values are probabilities, so each lies in 0..1.
      foreach (double d in new[] { fishing.IdleChance, fishing.ExtraFisherMultiplier, fishing.HookChance }) FarmRules.Require(FarmRules.Finite(d) && d >= 0 && d <= 1, "Invalid fishing odds.");
      FarmRules.Require(
        FarmRules.Finite(fishing.CheckSeconds) && fishing.CheckSeconds >= 1 &&
        FarmRules.Finite(fishing.CatchXp) && fishing.CatchXp > 0 &&
        FarmRules.Finite(fishing.TreatMood) && fishing.TreatMood >= 0, "Invalid fishing timing.");
      FarmRules.Require(fishing.Catches.Count > 0 && fishing.Catches.Select(c => c.Id).Distinct().Count() == fishing.Catches.Count, "Invalid catch table.");
      // Catch level 0..10, positive weight, and a known water kind.
      foreach (CatchRules c in fishing.Catches) FarmRules.Require(r.Item(c.Id) != null && c.Level is >= 0 and <= 10 && c.Weight > 0 && (c.Where == "pond" || c.Where == "river" || c.Where == "both"), "Invalid catch.");
    }
  }
}
