using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace ValraVik.Core
{
public sealed class CrowRules { public double VisitMinSeconds, VisitMaxSeconds, StayMinSeconds, StayMaxSeconds, SeedChance, SeedShowSeconds, GlideSeconds, StartleSeconds, FlySeconds, StartleRange, ChaseChance, ChaseRange, ShooRange, PoseSeconds; }
public sealed class CritterRules { public double BedChance, TreeChance, GoldenWormChance, FrogChance, PondRange, NoticeRange, TimedMinSeconds, TimedMaxSeconds, LifetimeSeconds, FadeSeconds, ReactionSeconds; public int MaxCount; }
public sealed class WildlifeRules {
    public BugRules Bugs; public CrowRules Crows; public CritterRules Critters;
    internal void Validate() {
        // P accepts finite values above zero, C accepts finite chances from 0 to 1, and Span needs
        // a positive minimum and a finite maximum no smaller than it.
        bool P(double x) => FarmRules.Finite(x) && x > 0;
        bool C(double x) => FarmRules.Finite(x) && x >= 0 && x <= 1;
        bool Span(double d, double e) => P(d) && FarmRules.Finite(e) && e >= d;
        BugRules b = Bugs; CrowRules cr = Crows; CritterRules cp = Critters;
        // PopSeconds must be shorter than LifetimeSeconds, BedsPerBug must be positive because it
        // divides the bed count, and MaxCount is held to 1..12.
        FarmRules.Require(b != null && P(b.SlotSeconds) && C(b.SpawnChance) && P(b.LifetimeSeconds) && P(b.PopSeconds) && b.PopSeconds < b.LifetimeSeconds && C(b.HuntChance) && P(b.HuntRange) && b.BedsPerBug > 0 && b.MaxCount > 0 && b.MaxCount <= 12, "Invalid wildlife bugs rules.");
        // SeedShowSeconds must be shorter than StayMinSeconds. The ranges must rise from
        // StartleRange to ShooRange to ChaseRange.
        FarmRules.Require(cr != null && Span(cr.VisitMinSeconds, cr.VisitMaxSeconds) && Span(cr.StayMinSeconds, cr.StayMaxSeconds) && C(cr.SeedChance) && P(cr.SeedShowSeconds) && cr.SeedShowSeconds < cr.StayMinSeconds && P(cr.GlideSeconds) && P(cr.StartleSeconds) && P(cr.FlySeconds) && P(cr.StartleRange) && C(cr.ChaseChance) && P(cr.ChaseRange) && P(cr.ShooRange) && cr.ShooRange > cr.StartleRange && cr.ChaseRange >= cr.ShooRange && P(cr.PoseSeconds), "Invalid wildlife crows rules.");
        // At most 3 critters may be out at once.
        FarmRules.Require(cp != null && C(cp.BedChance) && C(cp.TreeChance) && C(cp.GoldenWormChance) && C(cp.FrogChance) && P(cp.PondRange) && P(cp.NoticeRange) && Span(cp.TimedMinSeconds, cp.TimedMaxSeconds) && P(cp.LifetimeSeconds) && P(cp.FadeSeconds) && P(cp.ReactionSeconds) && cp.MaxCount > 0 && cp.MaxCount <= 3, "Invalid wildlife critters rules.");
    }
}
public sealed class BugSave { public int Cell; public double Age; }
public sealed class SightingSave { public int Count; public long LastDay = -1; public AchievementDate First; }
public sealed class WildlifeSave { public int Sequence; public bool CrowGiftNoteShown; public List<BugSave> Bugs = new(); public SortedDictionary<string, SightingSave> Sightings = new(StringComparer.Ordinal); }
public sealed class CrowState { public int Cell; public double Age, Stay, PhaseAge; public CrowPhase Phase; public string Seed; public bool GiftDropped; }
public sealed class CritterSpot { public string Id; public int Cell; public double Age; public bool Noticed; public string Seed; public bool GiftDropped; public double GiftAge; }
public sealed class WildlifeIdle { public CrowState Crow; public double Deadline; public int BugCell = -1; }
public static class FarmWildlife
{
    public static readonly string[] CritterIds = { "grasshopper", "cricket", "ladybug", "earthworm", "golden_worm", "frog", "robin", "warbler" };
    public static bool Known(string id) => Array.IndexOf(CritterIds, id) >= 0 || id == "crow" || id == "butterfly" || id == "bee" || id == "firefly";
    /// <summary>
    /// The hash is a 32-bit uint, so dividing by 2^32 gives a roll in [0, 1). The same seed and
    /// salt always give the same roll.
    /// </summary>
    public static double Roll(FarmState s, int salt) => ForestStartLayout.CellSeed(s.AppearanceSeed, salt) / 4294967296.0;
    /// <summary>
    /// Each call advances the saved Sequence, so the order and number of NextRoll calls decide
    /// every later result.
    /// </summary>
    public static double NextRoll(FarmState s) => Roll(s, ++s.Wildlife.Sequence * 7919 + 378737);
    public static double Span(FarmState s, double min, double max) => min + NextRoll(s) * (max - min);
    static bool BedGround(CellState c) => c.Land == Land.Clear && !c.Path && c.Resource == null && !c.BuildingId.HasValue;
    public static bool Bed(CellState c) => BedGround(c) && c.Soil == Soil.Tilled;
    public static Vec2 Position(FarmState s, int cell) => new(cell % s.Width, cell / s.Width);
    public static bool Record(FarmState s, FarmRules r, string id, bool visitor = false) {
        long day = FarmClock.At(s.SimTime, r).DayIndex - 1;
        // The day is zero-based. With 28 days per season and 4 seasons, day 30 gives Day 3, Month
        // 2, Year 1.
        if (!s.Wildlife.Sightings.TryGetValue(id, out SightingSave save)) { save = new SightingSave { First = new AchievementDate { Day = (int)(day % r.Day.DaysPerSeason) + 1, Month = (int)(day / r.Day.DaysPerSeason % r.Seasons.Order.Count) + 1, Year = day / (r.Day.DaysPerSeason * r.Seasons.Order.Count) + 1 } }; s.Wildlife.Sightings.Add(id, save); }
        // Visitors count at most once per day, and a repeat visit on the same day changes nothing.
        if (visitor && save.LastDay == day) return false;
        save.Count++; save.LastDay = day; return true;
    }
    public static void TickBugs(FarmState s, FarmRules r, double dt, IReadOnlyList<int> developed, bool winter) {
        WildlifeSave w = s.Wildlife; BugRules b = r.Wildlife.Bugs;
        // This runs backwards so RemoveAt does not skip entries. The 1e-9 absorbs float drift in
        // the summed ages, and a bug also goes once its cell stops being a bed.
        for (int i = w.Bugs.Count - 1; i >= 0; i--) { w.Bugs[i].Age += dt; if (w.Bugs[i].Age + 1e-9 >= b.LifetimeSeconds || !Bed(s.Cells[w.Bugs[i].Cell])) w.Bugs.RemoveAt(i); }
        // Spawning happens only on ticks that cross a slot boundary. With SlotSeconds 10, a tick
        // from 9.9 to 10.1 spawns and one from 10.1 to 10.3 does not. SimTime must already include
        // dt.
        if (winter || (long)(s.SimTime / b.SlotSeconds) == (long)((s.SimTime - dt) / b.SlotSeconds)) return;
        // Bugs appear only while at least one bird animal lives on the farm.
        bool birds = false; foreach (AnimalState a in s.Animals) if (FarmAnimals.IsBird(a.Species)) birds = true;
        if (!birds) return;
        int count = 0; foreach (int c in developed) if (Bed(s.Cells[c])) count++;
        // With 7 beds and BedsPerBug 3 the cap is 2, limited further by MaxCount. Fewer beds than
        // BedsPerBug gives a cap of 0.
        int cap = Math.Min(b.MaxCount, count / b.BedsPerBug);
        long slot = (long)(s.SimTime / b.SlotSeconds);
        foreach (int c in developed) {
            if (w.Bugs.Count >= cap) return;
            // The salt comes from the cell and slot instead of Sequence, so spawning uses no
            // NextRoll and stays the same for a given slot.
            if (!Bed(s.Cells[c]) || Roll(s, c * 1013 + (int)slot * 9176) >= b.SpawnChance) continue;
            // A cell holds at most one bug.
            bool used = false; foreach (BugSave x in w.Bugs) if (x.Cell == c) used = true;
            if (!used) w.Bugs.Add(new BugSave { Cell = c });
        }
    }
    public static bool TakeBug(FarmState s, int cell) {
        for (int i = 0; i < s.Wildlife.Bugs.Count; i++) if (s.Wildlife.Bugs[i].Cell == cell) {
            s.Wildlife.Bugs.RemoveAt(i); s.Inventory["bugs"]++; s.Stats["bugs"].Harvested++; s.Stats["bugs"].Stored++; return true;
        }
        return false;
    }
    public static bool NearPond(FarmState s, FarmRules r, int cell) {
        Vec2 p = Position(s, cell); double range = r.Wildlife.Critters.PondRange;
        foreach (BuildingState b in s.Buildings) if (FarmPonds.Is(b.Type) && b.Stage == BuildingStage.Done && !b.Demolish) {
            // This is the gap from the cell centre to the pond rectangle, whose edges sit half a
            // cell outside its outer cells. The gap is 0 on each axis inside the rectangle.
            double dx = Math.Max(b.Origin.X - 0.5 - p.X, Math.Max(0, p.X - (b.Origin.X + b.Width(r) - 0.5))), dy = Math.Max(b.Origin.Y - 0.5 - p.Y, Math.Max(0, p.Y - (b.Origin.Y + b.Height(r) - 0.5)));
            if (dx * dx + dy * dy <= range * range) return true;
        }
        return false;
    }
    public static bool Reveal(FarmState s, FarmRules r, int cell, bool tree, bool force = false, bool workedBed = false) {
        CritterRules c = r.Wildlife.Critters;
        // No critters appear at night, in winter, or once MaxCount are out.
        if (FarmClock.At(s.SimTime, r).IsNight || FarmSeasons.At(s.SimTime, r).Season == Season.Winter || s.CritterSpots.Count >= c.MaxCount) return false;
        CellState z = s.Cells[cell];
        // Trees need a tree resource. Beds need clear ground plus either a worked bed or tilled
        // soil with a crop.
        bool open = tree ? z.Resource != null && z.Resource.Kind == ResourceKind.Tree : BedGround(z) && (workedBed || (z.Soil == Soil.Tilled && z.Crop != null));
        if (!open) return false;
        foreach (CritterSpot spot in s.CritterSpots) if (spot.Cell == cell) return false;
        // With force, no chance roll is drawn, so Sequence advances by one less.
        if (!force && NextRoll(s) >= (tree ? c.TreeChance : c.BedChance)) return false;
        string id; if (tree) id = NextRoll(s) < .5 ? "robin" : "warbler";
        else if (NearPond(s, r, cell) && NextRoll(s) < c.FrogChance) id = "frog";
        else { int a = (int)(NextRoll(s) * 4); id = a == 3 && NextRoll(s) < c.GoldenWormChance ? "golden_worm" : CritterIds[a]; }
        // Only robins and warblers carry a seed, at the crows' SeedChance. SeedGift may still
        // return null.
        s.CritterSpots.Add(new CritterSpot { Id = id, Cell = cell, Seed = VisitingBird(id) && NextRoll(s) < r.Wildlife.Crows.SeedChance ? SeedGift(s, r) : null });
        return true;
    }
    public static bool Notice(FarmState s, FarmRules r, CritterSpot spot) { if (spot.Noticed) return false; spot.Noticed = true; Record(s, r, spot.Id); return true; }
    /// <summary>
    /// Full opacity lasts until LifetimeSeconds, then it falls linearly to 0 over FadeSeconds. With
    /// lifetime 20 and fade 4, age 22 gives 0.5.
    /// </summary>
    public static float Opacity(FarmRules r, CritterSpot spot) => (float)Math.Max(0, Math.Min(1, (r.Wildlife.Critters.LifetimeSeconds + r.Wildlife.Critters.FadeSeconds - spot.Age) / r.Wildlife.Critters.FadeSeconds));
    public static string SeedGift(FarmState s, FarmRules r) {
        int n = 0; string id = null;
        // Each eligible crop replaces the pick with chance 1/n, so every unlocked crop with a seed
        // cost is equally likely. One roll is used per eligible crop, and the result is null when
        // none qualify.
        foreach (CropRules c in r.Crops) if (c.SeedCost > 0 && s.UnlockedCrops.Contains(c.Id)) if (NextRoll(s) < 1.0 / ++n) id = c.Id;
        return id;
    }
    public static bool VisitingBird(string id) => id == "robin" || id == "warbler";
    static bool GiveSeed(FarmState s, FarmRules r, string id) {
        if (id == null || !(r.Crop(id)?.SeedCost > 0) || !s.UnlockedCrops.Contains(id)) return false;
        // A missing entry counts as 0, and a negative or maxed count is left untouched.
        s.Seeds.TryGetValue(id, out int count); if (count < 0 || count == int.MaxValue) return false; s.Seeds[id] = count + 1; return true;
    }
    public static bool TickBirdGift(FarmState s, FarmRules r, CritterSpot bird, double dt) {
        // After the drop, GiftAge only measures the time since it.
        if (bird.GiftDropped) { bird.GiftAge += dt; return false; }
        if (!VisitingBird(bird.Id) || bird.Age < r.Wildlife.Crows.SeedShowSeconds) return false;
        // The drop is marked even when GiveSeed fails, so each bird tries exactly once.
        bird.GiftDropped = true; bird.GiftAge = 0; return GiveSeed(s, r, bird.Seed);
    }
    public static void LandCrow(FarmState s, FarmRules r, int cell) {
        if (FarmClock.At(s.SimTime, r).IsNight) return;
        // This replaces any current crow and logs the crow as a visitor, once per day at most.
        CrowRules c = r.Wildlife.Crows; s.Crow = new CrowState { Cell = cell, Stay = Span(s, c.StayMinSeconds, c.StayMaxSeconds), Seed = NextRoll(s) < c.SeedChance ? SeedGift(s, r) : null }; Record(s, r, "crow", true);
    }
    public static void Startle(FarmState s) { if (s.Crow?.Phase == CrowPhase.Landed) { s.Crow.Phase = CrowPhase.Startle; s.Crow.PhaseAge = 0; } }
    public static bool TickCrow(FarmState s, FarmRules r, double dt) {
        CrowState c = s.Crow; if (c == null) return false;
        // Nightfall sends a gliding or landed crow straight into Startle.
        if (FarmClock.At(s.SimTime, r).IsNight && (c.Phase == CrowPhase.Glide || c.Phase == CrowPhase.Landed)) { c.Phase = CrowPhase.Startle; c.PhaseAge = 0; }
        CrowRules x = r.Wildlife.Crows; c.PhaseAge += dt; bool gift = false;
        if (c.Phase == CrowPhase.Glide && c.PhaseAge >= x.GlideSeconds) { c.Phase = CrowPhase.Landed; c.PhaseAge = 0; }
        else if (c.Phase == CrowPhase.Landed) {
            c.Age += dt;
            // Only walking or running helpers within StartleRange scare it.
            foreach (HelperState h in s.Helpers) if ((h.Activity == Activity.Walk || h.Activity == Activity.Run) && Vec2.Distance(h.Position, Position(s, c.Cell)) <= x.StartleRange) { Startle(s); break; }
            // The phase check keeps a crow startled this tick from skipping Startle and flying at
            // once.
            if (c.Age + 1e-9 >= c.Stay && c.Phase == CrowPhase.Landed) { c.Phase = CrowPhase.Fly; c.PhaseAge = 0; }
        } else if (c.Phase == CrowPhase.Startle && c.PhaseAge >= x.StartleSeconds) { c.Phase = CrowPhase.Fly; c.PhaseAge = 0; }
        if (c.Phase == CrowPhase.Fly) {
            // The seed is given once, when flight begins. The note flag is set only if a seed was
            // actually added.
            if (!c.GiftDropped) { c.GiftDropped = true; if (GiveSeed(s, r, c.Seed)) { gift = true; s.Wildlife.CrowGiftNoteShown = true; } }
            if (c.PhaseAge >= x.FlySeconds) s.Crow = null;
        }
        return gift;
    }
    public static void ValidateSave(FarmState s, FarmRules r) {
        WildlifeSave w = s.Wildlife; FarmRules.Require(w != null && w.Bugs != null && w.Bugs.Count <= r.Wildlife.Bugs.MaxCount && w.Sightings != null, "Invalid wildlife save.");
        // Bug cells must be unique and ages under the lifetime, matching what TickBugs keeps.
        var seen = new HashSet<int>(); foreach (BugSave b in w.Bugs) FarmRules.Require(b != null && b.Cell >= 0 && b.Cell < s.Cells.Count && seen.Add(b.Cell) && FarmRules.Finite(b.Age) && b.Age >= 0 && b.Age < r.Wildlife.Bugs.LifetimeSeconds, "Invalid saved bug.");
        // LastDay is zero-based (DayIndex - 1), so it must be below the current DayIndex.
        foreach (var pair in w.Sightings) { SightingSave x = pair.Value; FarmRules.Require(Known(pair.Key) && x != null && x.Count > 0 && x.LastDay >= 0 && x.LastDay < FarmClock.At(s.SimTime, r).DayIndex && x.First != null && x.First.Day > 0 && x.First.Day <= r.Day.DaysPerSeason && x.First.Month > 0 && x.First.Month <= r.Seasons.Order.Count && x.First.Year > 0, "Invalid wildlife sighting."); }
    }
}

static class FarmWorldMigration
{
    const int OldWidth = 24, OldHeight = 18;
    public static bool IsLegacyWorld(JObject document, FarmRules rules) {
        // A save is treated as legacy only when it holds 24 x 18 = 432 cells and the current grid
        // is a different size.
        return document["cells"] is JArray cells && cells.Count == OldWidth * OldHeight && cells.Count != rules.Grid.Width * rules.Grid.Height;
    }
    public static void Migrate(JObject document, FarmRules rules) {
        int ox = rules.Start.Origin?.X ?? 0, oy = rules.Start.Origin?.Y ?? 0, newWidth = rules.Grid.Width;
        int Remap(int oldIndex) {
            int x = oldIndex % OldWidth, y = oldIndex / OldWidth;
            // With ox 10, oy 5 and newWidth 64, old index 50 (x 2, y 2) maps to 7 * 64 + 12 = 460.
            return (y + oy) * newWidth + x + ox;
        }
        void ShiftPoint(JToken token) {
            if (token is JObject point && point["x"] != null && point["y"] != null) {
                point["x"] = (float)point["x"] + ox;
                point["y"] = (float)point["y"] + oy;
            }
        }
        void ShiftPointArray(JToken token) {
            if (token is JArray array) foreach (JToken item in array) ShiftPoint(item);
        }

        int seed = document["appearanceSeed"]?.Value<int?>() ?? 0;
        // The new cell array is generated from the same seed, so cells outside the old area look
        // as a fresh game would. Old cells then overwrite their shifted slots, with resource
        // anchors remapped first.
        JArray rebuilt = (JArray)JObject.Parse(FarmSaveIO.ToJson(FarmState.Create(rules, seed, false)))["cells"];
        JArray oldCells = (JArray)document["cells"];
        for (int index = 0; index < oldCells.Count; index++) {
            JObject cell = (JObject)oldCells[index];
            if (cell["resource"] is JObject resource && TryInt(resource["anchor"], out int anchor)) resource["anchor"] = Remap(anchor);
            rebuilt[Remap(index)] = cell;
        }
        document["cells"] = rebuilt;

        if (document["helpers"] is JArray helpers) foreach (JObject helper in helpers) {
            ShiftPoint(helper["position"]);
            if (helper["ranch"] is JObject ranch) ShiftPointArray(ranch["trail"]);
        }
        if (document["buildings"] is JArray buildings) foreach (JObject building in buildings) {
            ShiftPoint(building["origin"]);
            if (building["underPath"] is JObject under) ShiftPoint(under["origin"]);
        }
        if (document["avatarOrders"] is JArray orders) foreach (JObject order in orders) if (TryInt(order["cellIndex"], out int index)) order["cellIndex"] = Remap(index);
        foreach (string key in new[] { "playerRemoved", "ownedCells" }) if (document[key] is JArray array) for (int i = 0; i < array.Count; i++) array[i] = Remap((int)array[i]);
        if (document["merchant"] is JObject merchant) foreach (string key in new[] { "position", "parked", "entry" }) ShiftPoint(merchant[key]);
        if (document["animals"] is JArray animals) foreach (JObject animal in animals) {
            ShiftPoint(animal["position"]); ShiftPoint(animal["target"]); ShiftPointArray(animal["wanderPath"]);
            if (TryInt(animal["cropCell"], out int cell)) animal["cropCell"] = Remap(cell);
            if (TryInt(animal["lastCropVisit"], out int last)) animal["lastCropVisit"] = Remap(last);
        }
        if (document["fence"] is JObject fence && fence["axis"] != null) {
            string axis = (string)fence["axis"];
            // The fence line moves by the offset of its own axis.
            fence["line"] = (int)fence["line"] + (axis == "x" ? ox : oy);
            if (fence["waiting"] is JArray waiting) for (int index = 0; index < waiting.Count; index++) waiting[index] = Remap((int)waiting[index]);
        }
        // Even indices are east islets. The first two sit a quarter of the way down the grid, the
        // rest at 85%.
        if (document["islets"] is JArray islets && islets.Count == 4) for (int index = 0; index < islets.Count; index++) {
            bool east = index % 2 == 0;
            float crossing = rules.Grid.Height * (index < 2 ? .25f : .85f), sign = east ? 1 : -1, rim = east ? rules.Grid.Width - .5f : -.5f;
            // The tip lies Gap, in cells, beyond the rim, and the centre half an islet width plus
            // one cell further out.
            float tip = rim + sign * (float)(rules.Migration.Gap / rules.Grid.CellSize), centre = tip + sign * (rules.Migration.IsletWidth * .5f + 1);
            JObject islet = (JObject)islets[index]; SetPoint(islet["rim"], rim, crossing); SetPoint(islet["landing"], tip, crossing); SetPoint(islet["centre"], centre, crossing);
        }
    }
    static void SetPoint(JToken token, float x, float y) { if (token is JObject p) { p["x"] = x; p["y"] = y; } }
    /// <summary>
    /// A missing or null token gives -1. Negative values also return false, so -1 markers are left
    /// as they are.
    /// </summary>
    internal static bool TryInt(JToken token, out int value) { value = token == null || token.Type == JTokenType.Null ? -1 : token.Value<int>(); return value >= 0; }
}
public static class ForestStartLayout {
    public static uint Hash(uint value) { value ^= value >> 16; value *= 0x7feb352dU; value ^= value >> 15; value *= 0x846ca68bU; return value ^ (value >> 16); }
    /// <summary>
    /// Adding 317 keeps index 0 from hashing a zero input.
    /// </summary>
    public static uint CellSeed(int seed, int index) => Hash((uint)seed ^ Hash((uint)(index + 317)));
    /// <summary>
    /// This keeps a 3-cell margin around the clearing.
    /// </summary>
    public static bool AwayFromClearing(FarmRules rules, int x, int y) { ClearedPatch p = rules.Start.Clearing; return x < p.X - 3 || y < p.Y - 3 || x >= p.X + p.W + 3 || y >= p.Y + p.H + 3; }
    const int DenseRingDistance = 13, WideRingDistance = 20;
    /// <summary>
    /// This is the Chebyshev distance to the clearing rectangle, 0 inside it. With X 10 and W 5 the
    /// clearing spans 10..14, so x 17 gives 3.
    /// </summary>
    public static int ClearingDistance(FarmRules rules, int x, int y) { ClearedPatch p = rules.Start.Clearing; int dx = x < p.X ? p.X - x : x >= p.X + p.W ? x - (p.X + p.W - 1) : 0, dy = y < p.Y ? p.Y - y : y >= p.Y + p.H ? y - (p.Y + p.H - 1) : 0; return Math.Max(dx, dy); }
    public static void PlaceSmallStart(FarmState state, FarmRules rules, SmallStartRules small) {
        // One ResourceState is shared by all four cells of a 2x2 quarry. Each cell is Claimed if
        // inside the parcel and Wild otherwise.
        foreach (StartQuarry q in small.Quarries) { int anchor = q.Y * state.Width + q.X; var res = new ResourceState { Kind = ResourceKind.Quarry, Type = "quarry", Stage = 2, Anchor = anchor }; for (int dy = 0; dy < 2; dy++) for (int dx = 0; dx < 2; dx++) { CellState c = state.Cells[anchor + dy * state.Width + dx]; c.Land = small.Parcel.Contains(q.X + dx, q.Y + dy) ? Land.Claimed : Land.Wild; c.Resource = res; c.Soil = Soil.Untilled; } }
        foreach (StartTree t in small.Trees) { CellState c = state.Cells[t.Y * state.Width + t.X]; c.Land = small.Parcel.Contains(t.X, t.Y) ? Land.Claimed : Land.Wild; c.Soil = Soil.Untilled; c.Resource = new ResourceState { Kind = ResourceKind.Tree, Type = t.Type, Stage = t.Stage }; }
        // Land changed above, so the claimed count is recounted.
        state.ClaimedCount = state.CountClaimed(rules);
    }
    public static void Populate(FarmState state, FarmRules rules) {
        var anchors = new HashSet<int>();
        // Anchors sit on even coordinates, and the loops stop one short of the edges so each 2x2
        // block fits.
        for (int y = 0; y < state.Height - 1; y += 2) for (int x = 0; x < state.Width - 1; x += 2) {
            bool available = true;
            for (int dy = 0; dy < 2; dy++) for (int dx = 0; dx < 2; dx++) if (state.Cells[(y + dy) * state.Width + x + dx].Land != Land.Wild || !AwayFromClearing(rules, x + dx, y + dy)) available = false;
            if (available) anchors.Add(y * state.Width + x);
        }
        uint random = Hash((uint)state.AppearanceSeed + 7919U);
        // This places 3 to 5 quarries.
        int quarryCount = 3 + (int)(random % 3U);
        var sortedAnchors = new List<int>(anchors);
        // Sorting fixes the order that the HashSet does not, so the first pick depends only on the
        // seed.
        sortedAnchors.Sort();
        if (sortedAnchors.Count > 0) {
            int first = sortedAnchors[(int)(Hash(random) % (uint)sortedAnchors.Count)];
            var clusterQueue = new List<int> { first };
            var placed = new HashSet<int> { first };
            // The cluster grows breadth-first through neighbouring anchors two cells apart. It can
            // end with fewer quarries when no neighbours remain.
            for (int cursor = 0; cursor < clusterQueue.Count && quarryCount > 0; cursor++) {
                int anchor = clusterQueue[cursor]; quarryCount--;
                var res = new ResourceState { Kind = ResourceKind.Quarry, Type = "quarry", Stage = 2, Anchor = anchor };
                for (int dy = 0; dy < 2; dy++) for (int dx = 0; dx < 2; dx++) state.Cells[anchor + dy * state.Width + dx].Resource = res;
                int ax = anchor % state.Width, ay = anchor / state.Width;
                int rotation = (int)(Hash(random + (uint)cursor) % 4U);
                for (int attempt = 0; attempt < 4; attempt++) {
                    int direction = (attempt + rotation) % 4;
                    int nextX = ax + (direction == 0 ? -2 : direction == 1 ? 2 : 0);
                    int nextY = ay + (direction == 2 ? -2 : direction == 3 ? 2 : 0);
                    int next = nextY * state.Width + nextX;
                    // The bounds check matters because x - 2 at the left edge would otherwise land
                    // on a valid index in the row above.
                    if (state.InBounds(nextX,nextY) && anchors.Contains(next) && placed.Add(next)) clusterQueue.Add(next);
                }
            }
        }
        int parity = (int)random & 1;
        for (int index = 0; index < state.Cells.Count; index++) {
            CellState cell = state.Cells[index]; int x = index % state.Width, y = index / state.Width;
            if (cell.Land != Land.Wild || cell.Resource != null || state.SmallStart && !AwayFromClearing(rules, x, y)) continue;
            uint pair = CellSeed(state.AppearanceSeed, index), occupant = Hash(pair + 1U) % 100U, stage = Hash(pair + 2U) % 100U; int distance = ClearingDistance(rules, x, y);
            bool place;
            // Beyond 20 cells, trees fill 60% of cells freely. Closer in, only cells on a checker
            // grid (fixed row parity, per-row column parity) can get one.
            if (distance > WideRingDistance) place = pair % 100U < 60U;
            else place = (y & 1) == parity && (x & 1) == (int)(Hash(random + (uint)y) & 1U) && pair % 100U < (uint)TreeThreshold(distance);
            // No tree is placed within one cell of an orchard tree. Types split 45/35/20 between
            // pine, oak and wildcherry, and stages 6/22/72 between 0, 1 and 2.
            if (place && !rules.Orchard.Exists(t => Math.Abs(t.X - x) <= 1 && Math.Abs(t.Y - y) <= 1)) { string tree = occupant < 45U ? "pine" : occupant < 80U ? "oak" : "wildcherry"; cell.Resource = new ResourceState { Kind = ResourceKind.Tree, Type = tree, Stage = stage < 6U ? 0 : stage < 28U ? 1 : 2 }; }
        }
    }
    /// <summary>
    /// The threshold is 96 up to distance 13, then rises 4/3 per cell, capped at 100. Distance 16
    /// gives 96 + 12 / 3 = 100.
    /// </summary>
    static int TreeThreshold(int distance) => distance > DenseRingDistance ? Math.Min(100, 96 + (distance - DenseRingDistance) * 4 / 3) : 96;
}
}
