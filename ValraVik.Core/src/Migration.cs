using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
namespace ValraVik.Core {
/// <summary>
/// Loaded from JSON with every field required; Validate bounds the values that the simulation
/// divides by or treats as durations, caps and fractions.
/// </summary>
public sealed class MigrationRules {
    [JsonProperty(Required = Required.Always)] public double BedWeight;
    [JsonProperty(Required = Required.Always)] public double HungerWeight;
    [JsonProperty(Required = Required.Always)] public double MoodWeight;
    [JsonProperty(Required = Required.Always)] public double ExploitWeight;
    [JsonProperty(Required = Required.Always)] public double RelaxBonus;
    [JsonProperty(Required = Required.Always)] public double GrudgeWeight;
    [JsonProperty(Required = Required.Always)] public double NeglectDays;
    [JsonProperty(Required = Required.Always)] public double NeglectWeight;
    [JsonProperty(Required = Required.Always)] public double EmptyStorageWeight;
    [JsonProperty(Required = Required.Always)] public double RottingWeight;
    [JsonProperty(Required = Required.Always)] public double UnhappyBelow;
    [JsonProperty(Required = Required.Always)] public double RecoverPerDay;
    [JsonProperty(Required = Required.Always)] public double DreamDays;
    [JsonProperty(Required = Required.Always)] public double GroupDays;
    [JsonProperty(Required = Required.Always)] public double StayAbove;
    [JsonProperty(Required = Required.Always)] public double PauseBelow;
    [JsonProperty(Required = Required.Always)] public double MediationRelief;
    [JsonProperty(Required = Required.Always)] public double SegmentWork;
    [JsonProperty(Required = Required.Always)] public double MaxShare;
    [JsonProperty(Required = Required.Always)] public double Gap;
    [JsonProperty(Required = Required.Always)] public double SegmentWidth;
    [JsonProperty(Required = Required.Always)] public double SegmentOverlap;
    [JsonProperty(Required = Required.Always)] public double DreamSeconds;
    [JsonProperty(Required = Required.Always)] public double WaveSeconds;
    [JsonProperty(Required = Required.Always)] public double RotAfterDays;
    [JsonProperty(Required = Required.Always)] public int SegmentWood;
    [JsonProperty(Required = Required.Always)] public int StorageKeep;
    [JsonProperty(Required = Required.Always)] public int FoodKeep;
    [JsonProperty(Required = Required.Always)] public int MinGroup;
    [JsonProperty(Required = Required.Always)] public int MaxGroup;
    [JsonProperty(Required = Required.Always)] public int MaxColonies;
    [JsonProperty(Required = Required.Always)] public int MaxCats;
    [JsonProperty(Required = Required.Always)] public int IsletWidth;
    [JsonProperty(Required = Required.Always)] public int IsletHeight;
    [JsonProperty(Required = Required.Always)] public int PlotYield;
    [JsonProperty(Required = Required.Always)] public int FoodPerCat;
    [JsonProperty(Required = Required.Always)] public int HutBeds;
    [JsonProperty(Required = Required.Always)] public int HutWood;
    [JsonProperty(Required = Required.Always)] public int FellingWoodPerWorker;
    [JsonProperty(Required = Required.Always)] public int MaxPlots;
    [JsonProperty(Required = Required.Always)] public int StartPlots;
    [JsonProperty(Required = Required.Always)] public double ColonyFoodWeight;
    [JsonProperty(Required = Required.Always)] public double ColonyBedWeight;
    [JsonProperty(Required = Required.Always)] public double ColonyFriendWeight;
    [JsonProperty(Required = Required.Always)] public double ColonyRecoveryPerDay;
    [JsonProperty(Required = Required.Always)] public int KeepPerItem;
    [JsonProperty(Required = Required.Always)] public int FoodReserveDays;
    [JsonProperty(Required = Required.Always)] public int OfflineCapDays;
    [JsonProperty(Required = Required.Always)] public int LongNeglectMultiplier;
    [JsonProperty(Required = Required.Always)] public double ReturnChance;
    [JsonProperty(Required = Required.Always)] public double PriceMin;
    [JsonProperty(Required = Required.Always)] public double PriceMax;
    [JsonProperty(Required = Required.Always)] public double LongNeglectWeight;
    [JsonProperty(Required = Required.Always)] public double AwayDiscontentPerDay;
    [JsonProperty(Required = Required.Always)] public double ReturnAfterDays;
    /// <summary>
    /// Each Require group reports its own message, so a failure shows which area of the rules is
    /// out of range.
    /// </summary>
    public void Validate() {
        FarmRules.Require(KeepPerItem >= 0
            && FoodReserveDays >= 1
            && OfflineCapDays > 0 && OfflineCapDays <= 30
            && LongNeglectMultiplier >= 1
            && FarmRules.Finite(ReturnChance) && ReturnChance >= 0 && ReturnChance <= 1
            && FarmRules.Finite(PriceMin) && PriceMin > 0 && PriceMin <= 1
            && FarmRules.Finite(PriceMax) && PriceMax >= 1 && PriceMax <= 10
            && FarmRules.Finite(AwayDiscontentPerDay) && AwayDiscontentPerDay >= 0 && AwayDiscontentPerDay <= 1
            && FarmRules.Finite(ReturnAfterDays) && ReturnAfterDays >= 0 && ReturnAfterDays <= 30
            && FarmRules.Finite(LongNeglectWeight) && LongNeglectWeight >= 0 && LongNeglectWeight <= 100, "Invalid colony trade/return rules.");
        FarmRules.Require(PlotYield > 0 && PlotYield <= 100
            && FoodPerCat > 0 && FoodPerCat <= 100
            && HutBeds == 3 && HutWood > 0
            && FellingWoodPerWorker > 0 && FellingWoodPerWorker <= 100
            && MaxPlots > 0 && MaxPlots <= 6 && StartPlots > 0 && StartPlots <= MaxPlots, "Invalid colony production rules.");
        foreach (double w in new[] { ColonyFoodWeight, ColonyBedWeight, ColonyFriendWeight, ColonyRecoveryPerDay })
            FarmRules.Require(FarmRules.Finite(w) && w > 0 && w <= 100, "Invalid colony wellbeing rules.");
        foreach (double value in new[] { BedWeight, HungerWeight, MoodWeight, ExploitWeight, RelaxBonus, GrudgeWeight,
            NeglectWeight, EmptyStorageWeight, RottingWeight, RecoverPerDay, MediationRelief }) {
            FarmRules.Require(FarmRules.Finite(value) && value >= 0 && value <= 100, "Invalid migration weight.");
        }
        foreach (double duration in new[] { NeglectDays, DreamDays, GroupDays, SegmentWork, Gap, SegmentWidth, DreamSeconds, WaveSeconds, RotAfterDays }) {
            FarmRules.Require(FarmRules.Finite(duration) && duration > 0, "Invalid migration timing/geometry.");
        }
        // The weight sum must be positive because Wellbeing divides by it. An overlap below 1
        // keeps SegmentCount's divisor positive. StayAbove above UnhappyBelow keeps a band where a
        // cat is unhappy but not yet content.
        FarmRules.Require(BedWeight + HungerWeight + MoodWeight > 0
            && FarmRules.Finite(UnhappyBelow) && UnhappyBelow >= 0 && UnhappyBelow <= 100
            && FarmRules.Finite(StayAbove) && StayAbove > UnhappyBelow && StayAbove <= 100
            && FarmRules.Finite(PauseBelow) && PauseBelow >= 0 && PauseBelow < GroupDays && DreamDays <= GroupDays
            && FarmRules.Finite(MaxShare) && MaxShare > 0 && MaxShare <= 0.25
            && FarmRules.Finite(SegmentOverlap) && SegmentOverlap >= 0 && SegmentOverlap < 1
            && SegmentWood > 0 && StorageKeep >= 5 && FoodKeep >= 1
            && MinGroup >= 2 && MaxGroup >= MinGroup && MaxGroup <= 6
            && MaxColonies > 0 && MaxColonies <= 4 && MaxCats >= MaxGroup + 1 && MaxCats <= 80
            && IsletWidth > 0 && IsletWidth <= 9 && IsletHeight > 0 && IsletHeight <= 7
            && Gap <= 100 && SegmentWidth >= 0.1 && SegmentWidth <= 10 && SegmentOverlap <= 0.9, "Invalid migration limits.");
    }
}
public static class FarmMigration {
    public static bool IsAnnouncement(FarmEvent e) {
        return e.Kind == "migration_group" || e.Kind == "colony_founded" || e.Kind == "trade"
            || e.Kind == "return" || e.Kind == "time_away" || e.Kind == "colony_leave";
    }
    public static bool Resident(HelperState h) { return h.Id != 0 && !h.Visitor && !h.Leaving; }
    public static int Population(FarmState s) { return s.Helpers.Count + s.Colonies.Sum(c => c.Cats.Count); }
    /// <summary>
    /// TryGroup refuses a new group while an unfounded bridge exists, so this is the single open
    /// project or null.
    /// </summary>
    public static BridgeState Project(FarmState s) { return s.Bridges.Find(b => !b.Founded); }
    public static bool InProject(FarmState s, int id) { return Project(s)?.Group.Contains(id) ?? false; }
    /// <summary>
    /// Drops members who are no longer non-visitor helpers and returns false when nothing changed.
    /// A group still at MinGroup keeps its bridge. Below that, bundles, held wood and wood already
    /// built in are all refunded, and the islet is freed.
    /// </summary>
    public static bool Prune(FarmState s, FarmRules r) {
        var b = Project(s);
        if (b == null || b.Group.All(id => s.Helpers.Exists(h => h.Id == id && !h.Visitor))) return false;
        b.Group.RemoveAll(id => !s.Helpers.Exists(h => h.Id == id && !h.Visitor));
        b.Bundled.RemoveAll(id => !b.Group.Contains(id));
        b.Crossed.RemoveAll(id => !b.Group.Contains(id));
        if (b.Group.Count >= r.Migration.MinGroup) {
            // Surplus bundles are returned until no more bundles are held than there are bundled
            // members.
            if (!b.Group.Contains(b.Leader)) b.Leader = b.Group[0];
            while (b.Bundles.Values.Sum() > b.Bundled.Count) ReturnBundle(s, b);
            return true;
        }
        while (b.Bundles.Values.Sum() > 0) ReturnBundle(s, b);
        s.Inventory["wood"] += b.Wood + b.WoodUsed;
        s.Islets[b.Islet].State = IsletStatus.Free;
        s.Bridges.Remove(b);
        return true;
    }
    /// <summary>
    /// Carried items of colony cats go into the colony stock. Items whose crop id has no rule entry
    /// are dropped. Carrying and Pack are cleared either way.
    /// </summary>
    public static void Repair(FarmState s, FarmRules r) {
        Prune(s, r);
        foreach (var colony in s.Colonies) foreach (var h in colony.Cats) {
            foreach (var carried in FarmCarry.All(h)) if (r.Item(carried.CropId) != null) {
                colony.Stock.TryGetValue(carried.CropId, out var count);
                colony.Stock[carried.CropId] = count + carried.Count;
            }
            h.Carrying = null;
            h.Pack?.Clear();
        }
    }
    /// <summary>
    /// The caller must ensure some bundle count is positive, or First throws. Delivered is
    /// decremented to undo the delivery, but never below zero.
    /// </summary>
    static void ReturnBundle(FarmState s, BridgeState b) {
        var crop = b.Bundles.First(p => p.Value > 0).Key;
        if (--b.Bundles[crop] == 0) b.Bundles.Remove(crop);
        s.Inventory[crop]++;
        if (s.Stats.TryGetValue(crop, out var stat) && stat.Delivered > 0) stat.Delivered--;
    }
    /// <summary>
    /// Each segment advances width × (1 − overlap). Gap 3, width 1, overlap 0.25 gives 3 / 0.75 = 4
    /// segments. There is always at least one.
    /// </summary>
    public static int SegmentCount(double gap, MigrationRules r) {
        return Math.Max(1, (int)Math.Ceiling(gap / (r.SegmentWidth * (1 - r.SegmentOverlap))));
    }
    /// <summary>
    /// Runs only on an empty list, so saved islets are kept. Even slots sit off the right edge and
    /// extend rightwards, odd slots off the left edge and extend leftwards. Slots 0–1 are at 25% of
    /// the height, 2–3 at 85%. Side is the slot index cast to IsletSide.
    /// </summary>
    public static void EnsureIslets(FarmState s, FarmRules r) {
        FarmRules.Require(s.Islets != null, "Missing islet slots.");
        if (s.Islets.Count != 0) return;
        var m = r.Migration;
        for (int i = 0; i < 4; i++) {
            bool east = i % 2 == 0;
            float y = r.Grid.Height * (i < 2 ? 0.25f : 0.85f);
            float dir = east ? 1 : -1;
            var rim = new Vec2(east ? r.Grid.Width - 0.5f : -0.5f, y);
            // Gap is in world units, so it is divided by CellSize to place the landing in cells.
            var landing = rim + new Vec2(dir * (float)(m.Gap / r.Grid.CellSize), 0);
            s.Islets.Add(new IsletState {
                Side = (IsletSide)i,
                Seed = (int)ForestStartLayout.Hash((uint)(s.AppearanceSeed ^ unchecked((i + 1) * -1640531535))),
                Rim = rim, Landing = landing, Centre = landing + new Vec2(dir * (m.IsletWidth * .5f + 1), 0),
            });
        }
    }
    /// <summary>
    /// The cat itself and every same-home non-visitor with a lower or equal id use up capacity, so
    /// lower ids get beds first. With 3 hut beds, the fourth cat by id gets −1 and no bed. A home
    /// that is not a hut has capacity 0.
    /// </summary>
    public static bool HasBed(FarmState s, FarmRules r, HelperState cat) {
        int capacity = cat.Home == 0 ? r.Homes.House
            : (s.Buildings.Exists(b => b.Id == cat.Home && FarmHomes.IsHut(b)) ? r.Building("hut").Capacity : 0);
        foreach (var h in s.Helpers)
            if (!h.Visitor && h.Home == cat.Home && h.Id <= cat.Id) capacity--;
        return capacity >= 0;
    }
    /// <summary>
    /// Weighted mean of bed (0 or 100), hunger and mood, then flat penalties and bonuses, then
    /// clamped. Weights 1/1/1 with a bed, hunger 40 and mood 70 give (100 + 40 + 70) / 3 = 70.
    /// </summary>
    public static double Wellbeing(FarmState s, FarmRules r, HelperState h) {
        if (h.Brain == null) BrainPersistence.Attach(s, r, h);
        var m = r.Migration;
        double total = m.BedWeight + m.HungerWeight + m.MoodWeight;
        double value = ((HasBed(s, r, h) ? 100 : 0) * m.BedWeight + h.Brain.Hunger * m.HungerWeight + h.Brain.Mood * m.MoodWeight) / total;
        if (s.WorkMode == WorkMode.Exploit) value -= m.ExploitWeight;
        if (s.WorkMode == WorkMode.Relax) value += m.RelaxBonus;
        // The grudge penalty is applied once for each other cat held below GrudgeBelow.
        foreach (var other in s.Helpers)
            if (other != h && !other.Visitor && FarmSocial.Get(s, r, h.Id, other.Id) < r.Social.GrudgeBelow)
                value -= m.GrudgeWeight;
        // Empty-storage and rotting penalties apply only once the neglect threshold has passed.
        // Long neglect starts at NeglectDays × LongNeglectMultiplier.
        if (s.SimTime - s.LastCareTime >= m.NeglectDays * r.Day.Seconds) {
            value -= m.NeglectWeight;
            if (s.SimTime - s.LastCareTime >= m.NeglectDays * m.LongNeglectMultiplier * r.Day.Seconds)
                value -= m.LongNeglectWeight;
            if (!r.Crops.Any(c => s.Inventory[c.Id] > 0) && FarmKitchen.MealsOnHand(s, r) == 0) value -= m.EmptyStorageWeight;
            if (s.Cells.Exists(c => c.Crop != null && c.Crop.Ready && c.Crop.ReadySince >= 0
                && s.SimTime - c.Crop.ReadySince >= m.RotAfterDays * r.Day.Seconds)) value -= m.RottingWeight;
        }
        return BrainNeeds.Clamp(value);
    }
    /// <summary>
    /// Acts once per sim-hour index. The first call after MigrationHour is negative sets a baseline
    /// without counting the hour.
    /// </summary>
    public static void Hour(FarmState s, FarmRules r) {
        long hour = (long)Math.Floor(s.SimTime * 24 / r.Day.Seconds);
        if (s.MigrationHour == hour) return;
        bool countHour = s.MigrationHour >= 0;
        s.MigrationHour = hour;
        foreach (var h in s.Helpers) if (Resident(h)) {
            double w = Wellbeing(s, r, h);
            h.Brain.Wellbeing = w;
            if (countHour) {
                h.MigrationHours++;
                if (h.Brain.Wellbeing < r.Migration.UnhappyBelow) h.UnhappyHours++;
            }
            // After 24 counted hours, Discontent gains 1 if more than half of them were unhappy,
            // otherwise it loses RecoverPerDay, floored at 0. It therefore counts in days against
            // GroupDays.
            if (h.MigrationHours >= 24) {
                h.Discontent = Math.Max(0, h.Discontent
                    + (h.UnhappyHours > h.MigrationHours * .5 ? 1 : -r.Migration.RecoverPerDay));
                h.MigrationHours = h.UnhappyHours = 0;
            }
        }
        var project = Project(s);
        if (project != null && project.Built < project.Segments) {
            // Members no longer present count as 0 discontent, which pulls the average toward
            // pausing.
            project.Paused = project.Group.Average(id =>
                s.Helpers.Find(h => h.Id == id)?.Discontent ?? 0) < r.Migration.PauseBelow;
        }
        long day = FarmClock.At(s.SimTime, r).DayIndex;
        if (s.MigrationDay == day) return;
        s.MigrationDay = day;
        // The budget is fixed once per day from the wood in stock at that moment. 120 wood × 0.1
        // allows 12.
        s.MigrationWoodBudget = (int)Math.Floor(s.Inventory["wood"] * r.Migration.MaxShare);
        s.MigrationWoodTaken = 0;
        TryGroup(s, r);
    }
    /// <summary>
    /// Candidates are ordered by discontent, then proactive drive, then id, so the result is
    /// deterministic. Each candidate is tried as leader, and members are added greedily in the same
    /// order only if no existing member's relation with them is negative.
    /// </summary>
    public static BridgeState TryGroup(FarmState s, FarmRules r) {
        if (Project(s) != null || s.Colonies.Count >= r.Migration.MaxColonies) return null;
        var ready = s.Helpers.Where(h => Resident(h) && !h.Arriving
            && h.Discontent >= r.Migration.GroupDays && h.Brain.Wellbeing <= r.Migration.StayAbove)
            .OrderByDescending(h => h.Discontent).ThenByDescending(h => h.Brain.Drive == CatDrive.Proactive)
            .ThenBy(h => h.Id).ToList();
        foreach (var leader in ready) {
            var group = new List<int> { leader.Id };
            foreach (var h in ready) if (h != leader && group.Count < r.Migration.MaxGroup
                && group.All(id => FarmSocial.Get(s, r, id, h.Id) >= 0)) group.Add(h.Id);
            if (group.Count < r.Migration.MinGroup) continue;
            var islet = s.Islets.Where(i => i.State == IsletStatus.Free
                && !s.Bridges.Exists(b => b.Islet == s.Islets.IndexOf(i))).OrderBy(i => Vec2.Distance(leader.Position, i.Rim))
                .ThenBy(i => i.Side).FirstOrDefault();
            // Which islets are free does not depend on the leader, so the other leaders are not
            // tried.
            if (islet == null) return null;
            var project = new BridgeState {
                Islet = s.Islets.IndexOf(islet),
                Segments = SegmentCount(Vec2.Distance(islet.Rim, islet.Landing) * r.Grid.CellSize, r.Migration),
                Group = group, Leader = leader.Id,
            };
            s.Bridges.Add(project);
            // Count excludes the leader.
            s.Events.Add(new FarmEvent { Kind = "migration_group", HelperId = leader.Id, Count = group.Count - 1,
                Text = FarmText.Format("message.migration_group", FarmPanelModel.Name(leader.Id), group.Count - 1) });
            return project;
        }
        return null;
    }
    /// <summary>
    /// Takes one wood per call. It holds at most one segment's worth, stops once StorageKeep would
    /// be breached, and respects the daily budget.
    /// </summary>
    public static bool TakeWood(FarmState s, FarmRules r, BridgeState b) {
        if (b.Paused || b.Founded || b.Built >= b.Segments || b.Wood >= r.Migration.SegmentWood
            || s.Inventory["wood"] <= r.Migration.StorageKeep || s.MigrationWoodTaken >= s.MigrationWoodBudget) return false;
        s.Inventory["wood"]--; s.MigrationWoodTaken++; b.Wood++; return true;
    }
    public static bool Work(FarmState s, FarmRules r, BridgeState b, double seconds) {
        if (b.Paused || b.Founded || b.Built >= b.Segments || b.Wood < r.Migration.SegmentWood) return false;
        // The tolerance absorbs floating-point error in summed frame times. Any excess progress is
        // discarded when a segment completes.
        b.Progress += seconds; if (b.Progress + 1e-8 < r.Migration.SegmentWork) return false;
        b.Progress = 0; b.Wood -= r.Migration.SegmentWood; b.WoodUsed += r.Migration.SegmentWood;
        if (++b.Built == b.Segments) { s.Islets[b.Islet].State = IsletStatus.Bridged; FarmAchievements.Check(s, r, "firstBridge"); }
        return true;
    }
    /// <summary>
    /// Summed as long so large totals cannot overflow int.
    /// </summary>
    public static long Invested(FarmState s) { return s.Bridges.Sum(b => (long)b.Wood + b.WoodUsed); }
}
}
