using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraVik.Core {

/// <summary>Which objective (if any) is the unlock gate for a cosmetic crop:
/// a reward naming it.</summary>
public static class FarmUnlocks
{
    /// <summary>
    /// Takes the first objective whose reward unlocks this crop; null if none does.
    /// </summary>
    public static ObjectiveRules CropObjective(FarmRules rules, string cropId) =>
        rules.Objectives.Find(o => o.Reward?.UnlockCrop == cropId);

    /// <summary>The starting cleared plot plus every newly cleared field lot
    /// that contains at least one open bed.</summary>
    public static int OpenFieldLots(FarmState state, FarmRules rules) =>
        state.Plots.Count(p => !p.Retiring) + FarmPlan.LotsByRole(rules, "fields")
            .Count(lot => state.Lots.TryGetValue(lot, out LotState unlocked) &&
                unlocked.Open);

    /// <summary>How many field lots are connected and already cleared: the
    /// starting cleared plot plus every newly cleared lot with at least one
    /// open tilled bed. Sprinklers first ask for more of the farm.</summary>
    public static int FieldLots(FarmState state, FarmRules rules) {
        // Every plot counts here, including retiring ones, which OpenFieldLots excludes.
        int count = state.Plots.Count;
        int side = state.Width, reserve = rules.Plan.LotSize - 1;
        // Scans a reserve x reserve square per lot. With LotSize 5, reserve is 4, the square holds
        // 16 cells and need is 8. With LotSize 6, 25 cells need 13.
        int need = (reserve * reserve + 1) / 2;   // about half of a lot's bed
        var seen = new List<DistrictRule>();
        foreach (DistrictRule rule in rules.Plan.Districts) {
            string role = rule.Role;
            // Only the first district of each role is scanned, so a lot is not counted twice for
            // one role.
            bool repeat = false;           // multiple same-role exits are one loop
            for (int i = 0; i < seen.Count && !repeat; i++)
                repeat = seen[i].Role == role;
            if (repeat) continue;
            seen.Add(rule);
            IReadOnlyList<int> lots = FarmPlan.LotsByRole(rules, role);
            for (int i = 0; i < lots.Count; i++) {
                // Lot ids are corner cell indices, so the column is lot % Width and the row is lot
                // / Width.
                int lot = lots[i];                 // lot-corner cell index
                // An open field lot counts without scanning its cells.
                if (role == "fields" && state.Lots.TryGetValue(lot, out LotState lotState) &&
                        lotState.Open) { count++; continue; }
                int open = 0, lx = lot % side, ly = lot / side;
                for (int y = ly; y < ly + reserve; y++)
                    for (int x = lx; x < lx + reserve; x++) {
                        CellState c = state.Cells[y * side + x];
                        // Only cleared, tilled cells free of buildings, plots and gardens count as
                        // open.
                        if (c.Land == Land.Clear && c.Soil == Soil.Tilled &&
                                !c.BuildingId.HasValue &&
                                FarmPlotIndex.At(state, x, y) == null &&
                                !state.Gardens.Contains(y * side + x)) open++;
                    }
                // A lot adds at most one, however many cells are open.
                if (open >= need) count++;
            }
        }
        return count;
    }

    /// <summary>How many finished field lots this sprinkler/hive tier
    /// needs before it may be built, or -1 when unconstrained.</summary>
    static int FieldLotThreshold(FarmRules rules, string buildingId) {
        // A sprinkler tier with this id wins over a hive tier. -1 means no field-lot gate.
        SprinklerTierRules s = rules.Sprinklers?.Find(t => t.Id == buildingId);
        if (s != null) return s.UnlockFieldLots;
        BeehiveTierRules h = rules.Beehives?.Tiers?.Find(
            t => t.Id == buildingId);
        return h == null ? -1 : h.UnlockFieldLots;
    }

    /// <summary>Tooltip for a locked building - null when it is buildable
    /// (an early objective gate names its own objective instead).</summary>
    public static string BuildingHint(FarmState state, FarmRules rules,
            string buildingId) {
        // The pond gate is checked before any lot gate. Objective indices are zero-based, so both
        // the goal and the current index are shown plus one.
        if (FarmPonds.Is(buildingId) && !FarmPonds.Unlocked(state, rules)) {
            int goal = FarmPonds.UnlockGoal(rules);
            return FarmText.Format("build.unlock_pond", goal + 1,
                FarmText.Get("objective." + rules.Objectives[goal].Id),
                state.ObjectiveIndex + 1);
        }
        int need = FieldLotThreshold(rules, buildingId);
        if (need < 0) return null;
        int have = FieldLots(state, rules);
        // Null once enough lots exist, so the building is not reported as locked.
        return have < need
            ? FarmText.Format("build.unlock_lots", need, have) : null;
    }

    public static string ListingReason(FarmState state,
            FarmRules rules, string id) {
        AnimalSpeciesRules young = MerchantBasket.Animal(rules, id);
        // Young animals depend on a pen. The text differs by whether a finished pen of that type
        // already exists.
        if (young != null)
            return FarmText.Format(state.Buildings.Any(b => b.Type == young.Pen &&
                b.Stage == BuildingStage.Done) ? "merchant.home_full" :
                "merchant.needs_home", FarmText.Get("build." + young.Pen));

        ObjectiveRules objective = CropObjective(rules, id);
        if (objective != null)
            return FarmText.Format("merchant.unlock_goal",
                rules.Objectives.IndexOf(objective) + 1);

        // Falls back from the crop hint to the building hint, then to a generic unavailable text.
        return CropHint(state, rules, id) ??
            BuildingHint(state, rules, id) ?? FarmText.Get("merchant.unavailable");
    }

    public static string ListingTooltip(FarmState state,
            FarmRules rules, string id) {
        AnimalSpeciesRules young = MerchantBasket.Animal(rules, id);
        if (young != null)
            return FarmText.Format(state.Buildings.Any(b => b.Type == young.Pen &&
                b.Stage == BuildingStage.Done) ? "merchant.unlock_home_full" :
                "merchant.unlock_build", FarmText.Get("build." + young.Pen));

        ObjectiveRules objective = CropObjective(rules, id);
        if (objective is null)
            return CropHint(state, rules, id) ??
                BuildingHint(state, rules, id) ?? FarmText.Get("merchant.unavailable");
        string[] shortages = objective.Require.Select(p =>
            p.Value + " × " + FarmText.Item(p.Key).ToLowerInvariant()).ToArray();
        // One entry stands alone. Otherwise entries are comma-joined with the localized "and"
        // before the last, e.g. "2 × wood, 1 × stone and 3 × hay".
        string list = shortages.Length == 1 ? shortages[0] :
            string.Join(", ", shortages.Take(shortages.Length - 1)) +
                " " + FarmText.Get("common.and") + " " +
                shortages[shortages.Length - 1];
        return FarmText.Format("merchant.unlock_deliver", list,
            FarmText.Get("objective." + objective.Id),
            rules.Objectives.IndexOf(objective) + 1, state.ObjectiveIndex + 1);
    }

    public static string CropHint(FarmState state, FarmRules rules,
            string cropId) {
        // An unlocked crop needs no hint.
        if (state.UnlockedCrops.Contains(cropId)) return null;
        ObjectiveRules o = CropObjective(rules, cropId);
        return o == null ? null : FarmText.Format("merchant.unlock_objective", o.Title);
    }
}

public sealed class WearRules
{
    public double Step = 0.025;
    public double HalfLifeDays = 1;
    public double Forget = 0.02;

    /// <summary>
    /// Step must lie in (0, 1], HalfLifeDays must be positive, and Forget must lie in [0, 1).
    /// </summary>
    internal void Validate() =>
        FarmRules.Require(FarmRules.Finite(Step) && Step > 0 && Step <= 1 &&
            FarmRules.Finite(HalfLifeDays) && HalfLifeDays > 0 &&
            FarmRules.Finite(Forget) && Forget >= 0 && Forget < 1,
            "Invalid wear rules.");
}

public static class FarmWear
{
    /// <summary>
    /// Cells without an entry read as zero wear.
    /// </summary>
    public static float At(FarmState s, int cell) =>
        s.Wear.TryGetValue(cell, out float wear) ? wear : 0f;

    internal static void Sanitize(FarmState s) {
        if (s.Wear == null) {
            s.Wear = new SortedDictionary<int, float>();
            return;
        }
        List<int> invalid = null;
        // Entries must have keys inside the cell range and values in (0, 1]. The negated
        // comparisons also drop NaN.
        foreach (KeyValuePair<int, float> p in s.Wear)
            if (p.Key < 0 || p.Key >= s.Cells.Count ||
                    !(p.Value > 0f) || !(p.Value <= 1f))
                (invalid ??= new List<int>()).Add(p.Key);
        // Removal runs after enumeration, because the dictionary cannot change while it is being
        // iterated.
        if (invalid != null)
            foreach (int cell in invalid) s.Wear.Remove(cell);
    }
}

// Weather rules and simulation-time queries.
public sealed class WeatherOdds
{
    public double Clear;
    public double Cloudy;
    public double Rain;
    public double Storm;
    public double Snow;

    internal double Total => Clear + Cloudy + Rain + Storm + Snow;

    internal void Validate() {
        foreach (double v in new[] {Clear, Cloudy, Rain, Storm, Snow})
            FarmRules.Require(FarmRules.Finite(v) && v >= 0,
                "Invalid weather odds.");
        // Roll falls back to the Clear + Cloudy range once wet spells are used up, so that range
        // must be positive.
        FarmRules.Require(Total > 0 && Clear + Cloudy > 0,
            "Weather needs dry spells.");
    }
}

public sealed class WeatherGrowth
{
    public double Rain = 1.15;
    public double Storm = 1.1;
    public double Winter = 0.5;
    public double ClearSummerDrying = 1.5;
    public double CloudyDrying = 0.8;
    public double WaterStageDuration = 1;
}

public sealed class WeatherRules
{
    public Dictionary<string, WeatherOdds> Seasons;
    public WeatherGrowth Growth = new WeatherGrowth();
    public int MinSpellHours = 1, MaxSpellHours = 6, MaxWetSpells = 2;
    public double RampMinutes = 20;
    public double RainWetPerMinute = .05, SnowWetPerMinute = .03,
        ShelterDryPerMinute = .04, FireDryPerMinute = .10,
        OutsideDryPerMinute = .01;
    public double WetMoodPerMinute = .2, GrumpyMoodMultiplier = 2,
        WetMoodThreshold = .5, WetPredicateThreshold = .3,
        WetEmoteThreshold = .6, WeatherThreshold = .2;
    public double FireRadius = 1.5, RoofRadius = .6, HomeDistance = 12,
        NearbyHomeDistance = 10, SleepFriendDistance = 3,
        ShakeReduction = .35, SoakedShakeSeconds = 0;
    public double CloudyDim = .10, RainDim = .20, StormDim = .35;
    public double GroundEaseMinutes = 2;
    public double SnowBuildMinutes = 20, SnowMeltMinutes = 60;

    internal void Validate() {
        FarmRules.Require(Seasons != null && Growth != null,
            "Missing weather rules.");
        foreach (string season in new[] {"spring", "summer", "autumn", "winter"}) {
            FarmRules.Require(Seasons.TryGetValue(season, out WeatherOdds odds) &&
                odds != null, "Missing season weather.");
            odds.Validate();
        }
        // Winter may still snow.
        FarmRules.Require(Seasons["winter"].Rain == 0 &&
            Seasons["winter"].Storm == 0,
            "Winter cannot rain.");
        // Spell lengths of 1..6 hours and at most two wet spells per day.
        FarmRules.Require(MinSpellHours >= 1 && MaxSpellHours >= MinSpellHours &&
            MaxSpellHours <= 6 && MaxWetSpells >= 0 && MaxWetSpells <= 2,
            "Invalid weather schedule.");
        foreach (double v in new[] {
            RampMinutes, GroundEaseMinutes, SnowBuildMinutes,
            SnowMeltMinutes, HomeDistance, NearbyHomeDistance, FireRadius,
            RoofRadius, SleepFriendDistance, Growth.Rain, Growth.Storm,
            Growth.Winter, Growth.ClearSummerDrying, Growth.CloudyDrying,
            Growth.WaterStageDuration
        }) FarmRules.Require(FarmRules.Finite(v) && v > 0,
            "Invalid weather timing/growth.");
        foreach (double v in new[] {
            RainWetPerMinute, SnowWetPerMinute, ShelterDryPerMinute,
            FireDryPerMinute, OutsideDryPerMinute, WetMoodPerMinute,
            GrumpyMoodMultiplier, WetMoodThreshold, WetPredicateThreshold,
            WetEmoteThreshold, WeatherThreshold, ShakeReduction,
            SoakedShakeSeconds, CloudyDim, RainDim, StormDim
        }) FarmRules.Require(FarmRules.Finite(v) && v >= 0,
            "Invalid weather rate.");
    }
}

public readonly struct FarmWeather
{
    public readonly WeatherKind Kind;
    public readonly double Intensity;
    public readonly double StartHour;
    public readonly double Hours;
    public double Rain => Kind == WeatherKind.Rain || Kind == WeatherKind.Storm ?
        Intensity : 0;
    public double Snow => Kind == WeatherKind.Snow ? Intensity : 0;
    public double Storm => Kind == WeatherKind.Storm ? Intensity : 0;
    public bool Wet => Rain > 0 || Snow > 0;

    public FarmWeather(WeatherKind kind, double intensity, double startHour = 0,
            double hours = 24) {
        Kind = kind;
        // Intensity is clamped to [0, 1], so ramps from At saturate at full strength.
        Intensity = Math.Max(0, Math.Min(1, intensity));
        StartHour = startHour;
        Hours = hours;
    }

    static uint Next(ref uint seed) {
        seed = ForestStartLayout.Hash(seed + 747796405U);
        return seed;
    }

    static WeatherKind Roll(WeatherOdds o, bool wetAllowed, uint hash) {
        // hash / 2^32 lies in [0, 1). With Clear 2, Cloudy 1, Rain 1 and hash at one half, r = 2;
        // subtracting Clear leaves 0, subtracting Cloudy goes negative, so the roll is Cloudy.
        double r = hash / 4294967296.0 * (wetAllowed ?
            o.Total : o.Clear + o.Cloudy);
        if ((r -= o.Clear) < 0) return WeatherKind.Clear;
        // When wet is not allowed, anything past Clear is Cloudy, even if rounding leaves r at the
        // top of the range.
        if ((r -= o.Cloudy) < 0 || !wetAllowed) return WeatherKind.Cloudy;
        if ((r -= o.Rain) < 0) return WeatherKind.Rain;
        if ((r -= o.Storm) < 0) return WeatherKind.Storm;
        return WeatherKind.Snow;
    }

    public static FarmWeather At(FarmState farm, FarmRules rules) =>
        At(farm.SimTime, farm.AppearanceSeed, rules, farm.WeatherOverride);

    public static FarmWeather At(double time, int appearanceSeed,
            FarmRules rules, WeatherKind? forced = null) {
        // A forced weather lasts the whole day at full intensity.
        if (forced != null) return new FarmWeather(forced.Value, 1);
        FarmClock clock = FarmClock.At(time, rules);
        WeatherOdds odds = rules.Weather.Seasons[
            FarmSeasons.Name(FarmSeasons.At(time, rules).Season)];
        // The day's schedule depends only on the appearance seed and the day index, so the same
        // day always repeats the same weather.
        uint hash = ForestStartLayout.Hash((uint) appearanceSeed ^
            (uint) clock.DayIndex * 2891336453U ^ (uint) (clock.DayIndex >> 32));
        int start = 0, wetSpells = 0;
        while (start < 24) {
            // Each spell draws its span first and then its kind. Changing this order changes every
            // schedule.
            int spellSpan = rules.Weather.MinSpellHours +
                (int) (Next(ref hash) % (uint) (rules.Weather.MaxSpellHours -
                    rules.Weather.MinSpellHours + 1));
            // The last spell is cut off at midnight.
            int hours = Math.Min(24 - start, spellSpan);
            var kind = Roll(odds, wetSpells < rules.Weather.MaxWetSpells,
                Next(ref hash));
            if (kind == WeatherKind.Rain || kind == WeatherKind.Storm ||
                    kind == WeatherKind.Snow) wetSpells++;
            if (clock.HourOfDay < start + hours) {
                // Intensity ramps with distance to the nearer spell edge, including midnight. With
                // RampMinutes 20, a point 10 minutes in gives 0.5.
                double fromBoundary = Math.Min(clock.HourOfDay - start,
                    start + hours - clock.HourOfDay) * 60;
                return new FarmWeather(kind, fromBoundary /
                    rules.Weather.RampMinutes, start, hours);
            }
            start += hours;
        }
        // Reached only if the hour of day is not below 24.
        return new FarmWeather(WeatherKind.Clear, 0, 0, 24);
    }

    public double Growth(FarmRules rules, Season season) {
        // The weather bonus scales with intensity. Rain 1.15 at intensity 0.5 gives 1.075; winter
        // then multiplies by Growth.Winter.
        double weather = Kind == WeatherKind.Rain ? 1 +
            (rules.Weather.Growth.Rain - 1) * Intensity :
            Kind == WeatherKind.Storm ? 1 +
            (rules.Weather.Growth.Storm - 1) * Intensity : 1;
        return weather * (season == Season.Winter ?
            rules.Weather.Growth.Winter : 1);
    }

    public double Drying(FarmRules rules, Season season) {
        if (Kind == WeatherKind.Cloudy) return 1 +
            (rules.Weather.Growth.CloudyDrying - 1) * Intensity;
        return Kind == WeatherKind.Clear && season == Season.Summer ? 1 +
            (rules.Weather.Growth.ClearSummerDrying - 1) * Intensity : 1;
    }

    /// <summary>
    /// A full-intensity storm with StormDim 0.35 gives light 0.65.
    /// </summary>
    public double Light(FarmRules rules) => 1 - Intensity *
        (Kind == WeatherKind.Cloudy ? rules.Weather.CloudyDim :
         Kind == WeatherKind.Rain ? rules.Weather.RainDim :
         Kind == WeatherKind.Storm ? rules.Weather.StormDim : 0);
}

// Ambient bug simulation rules.
/// <summary>Tunables for the ambient bug simulation.</summary>
public sealed class BugRules
{
    public double SlotSeconds, SpawnChance, LifetimeSeconds,
        PopSeconds, HuntChance, HuntRange;
    public int BedsPerBug, MaxCount;
}
}
