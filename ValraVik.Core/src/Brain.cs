using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
# nullable enable

namespace ValraVik.Core;

/// <summary>Favourite windows, shifts, overtime and mismatch.</summary>
public static class BrainRhythm
{
    /// <summary>Favourite work window from body clock.</summary>
    public static (int Start, int End) FavouriteHours(CatBodyClock? body) =>
        body == CatBodyClock.EarlyBird ? (4, 13) :
        body == CatBodyClock.NightOwl ? (14, 2) : (7, 18);

    /// <summary>True inside favourite window.</summary>
    public static bool Favourite(CatBrainState b, FarmClock clock)
    {
        // The night-owl pair (14, 2) has Start after End, so callers cannot assume Start < End.
        var (from, to) = FavouriteHours(b.BodyClock);
        return clock.IsWithin(from, to);
    }

    /// <summary>True inside sleep window for body clock.</summary>
    public static bool SleepWindow(CatBrainState b, FarmClock clock) =>
        b.BodyClock == CatBodyClock.EarlyBird ? clock.IsWithin(20, 4) :
        b.BodyClock == CatBodyClock.NightOwl ? clock.IsWithin(4, 12) : clock.IsWithin(22, 6);

    /// <summary>Deterministic per-cat per-shift initiative roll.</summary>
    public static double Initiative(FarmState farm, HelperState cat, FarmClock clock)
    {
        unchecked
        {
            // Overflow wraps under unchecked, so the same seed, cat id and DayIndex always give
            // the same roll; it changes only when the day index does.
            var x = farm.AppearanceSeed * 747796405 + cat.Id * (int)0xac564b05 + (int)(uint)clock.DayIndex * 277803737;
            x = (x ^ (int)((uint)x >> 16)) * -2048144777;
            // The unsigned 32-bit result divided by 2^32 lands in [0, 1); 0x80000000 maps to 0.5.
            return (uint)(x ^ (int)((uint)x >> 13)) / 4294967296.0;
        }
    }

    /// <summary>Expected duty: diligent always; lazy by initiative (full shifts always count).</summary>
    public static bool OnDuty(FarmState farm, HelperState cat, FarmClock clock) =>
        farm.WorkSchedule.Contains(clock) &&
        (cat.Brain.Drive != CatDrive.Lazy || farm.WorkSchedule.StartHour == farm.WorkSchedule.EndHour ||
         Initiative(farm, cat, clock) >= 0.5 || clock.HoursUntil(farm.WorkSchedule.EndHour) > Initiative(farm, cat, clock) * 2);

    /// <summary>True while starting a long shift or finishing the tail of the previous one.</summary>
    public static bool Overtime(FarmState farm, FarmRules rules, HelperState cat, FarmClock clock)
    {
        // Overtime never overlaps duty and needs a proactive cat above half its energy, outside
        // its sleep window.
        if (OnDuty(farm, cat, clock) || cat.Brain.Drive != CatDrive.Proactive || cat.Energy <= rules.Helper.EnergyMax * 0.5 || SleepWindow(cat.Brain, clock)) return false;
        var hoursUntil = clock.HoursUntil(farm.WorkSchedule.StartHour);
        // Hours since the shift ended, wrapped into one day: end 17 at hour 20 gives 20 - 17 + 24
        // = 27, then 3.
        var behind = clock.HourOfDay - farm.WorkSchedule.EndHour + 24;
        double sinceEnd = behind % 24;
        var start = cat.Brain.BodyClock == CatBodyClock.EarlyBird ? 4 : cat.Brain.BodyClock == CatBodyClock.NightOwl ? 12 : 6;
        double sinceDayStart = (clock.HourOfDay - start + 24) % 24;
        // True when the shift ended no earlier than this cat's day start (start 6, end 17, hour
        // 20: 3 <= 14), or when the start hour is within half the initiative roll away.
        return sinceEnd <= sinceDayStart || hoursUntil <= 0.5 * Initiative(farm, cat, clock);
    }

    /// <summary>True when working outside favoured hours.</summary>
    public static bool Mismatch(FarmState farm, HelperState cat, FarmClock clock) =>
        OnDuty(farm, cat, clock) && !Favourite(cat.Brain, clock);

    /// <summary>True when not busy during sleep window.</summary>
    public static bool ShouldSleep(FarmState farm, HelperState cat, FarmClock clock) =>
        cat.Energy <= 0.001 || (!OnDuty(farm, cat, clock) && SleepWindow(cat.Brain, clock));

    /// <summary>True around shift boundaries.</summary>
    public static bool MealTime(FarmState farm, FarmClock clock)
    {
        var w = farm.WorkSchedule;
        // Equal start and end hours count as a round-the-clock shift, so fixed 7 and 18 meal hours
        // apply; otherwise the hour before start, where (0 + 23) % 24 = 23 wraps a midnight start.
        return w.StartHour == w.EndHour ? clock.IsWithin(7, 8) || clock.IsWithin(18, 19)
            : clock.IsWithin((w.StartHour + 23) % 24, w.StartHour) || clock.IsWithin(w.EndHour, (w.EndHour + 1) % 24);
    }

    /// <summary>True in the hour after the shift ends.</summary>
    public static bool DinnerTime(FarmState farm, FarmClock clock) => farm.WorkSchedule.StartHour == farm.WorkSchedule.EndHour ? clock.IsWithin(18, 19) : clock.IsWithin(farm.WorkSchedule.EndHour, (farm.WorkSchedule.EndHour + 1) % 24);

    /// <summary>Active multiplier values.</summary>
    public static double EnergyMultiplier(FarmState farm, FarmRules rules, HelperState cat) => Mismatch(farm, cat, FarmClock.At(farm.SimTime, rules)) ? rules.Brain.Needs.MismatchEnergyMultiplier : 1;

    /// <summary>Active multiplier values.</summary>
    public static double SpeedMultiplier(FarmState farm, FarmRules rules, HelperState cat) =>
        OnDuty(farm, cat, FarmClock.At(farm.SimTime, rules)) && Favourite(cat.Brain, FarmClock.At(farm.SimTime, rules)) ? rules.Brain.Needs.FavouriteWorkSpeed : 1;
}

/// <summary>Per-cat neuron chooser scratch; zero allocation in the hot path.</summary>
public sealed class BrainScratch
{
    /// <summary>Active weight buffer.</summary>
    public readonly double[] Weights;

    /// <summary>Active probabilities buffer.</summary>
    public readonly double[] Probabilities;

    /// <summary>Active eligible buffer.</summary>
    public readonly bool[] Eligible;

    /// <summary>Top three probability indices for GUI, without allocating labels.</summary>
    public readonly int[] Top = {-1, -1, -1};

    /// <summary>Active count.</summary>
    public int Count;

    /// <summary>Active selected work.</summary>
    public bool SelectedWork;

    /// <summary>Active selected overtime.</summary>
    public bool SelectedOvertime;

    /// <summary>Active target.</summary>
    public Vec2 Target;

    /// <summary>Active hunger contribution.</summary>
    public string? HungerContribution;

    /// <summary>Active energy contribution.</summary>
    public string? EnergyContribution;

    /// <summary>Active hunger rate.</summary>
    public double HungerRate;

    /// <summary>Active energy rate.</summary>
    public double EnergyRate;

    /// <summary>Create active instance.</summary>
    public BrainScratch(int count)
    {
        // Buffers are indexed like the rules' neuron list, so count must be at least that list's
        // length.
        Weights = new double[count];
        Probabilities = new double[count];
        Eligible = new bool[count];
    }
}

/// <summary>Self-entertainment pools.</summary>
public static class MoodPool
{
    private static int Weight(int index, HelperState cat)
    {
        var b = cat.Brain;
        return index switch
        {
            0 => b.Mood < 60 ? 0 : 3,
            1 => b.Mood < 60 ? 0 : 2,
            2 => b.Mood < 60 ? 0 : 1,
            3 => b.Mood >= 60 ? 0 : 2,
            4 => (b.Mood < 60 ? 2 : 0) + (cat.Wet > 0.5 ? 3 : 0),
            5 => (b.Mood < 60 ? 1 : 0) + (b.Has(CatTrait.Grumpy) ? 3 : 0),
            6 => cat.Energy >= 25 ? 0 : 3,
            _ => b.Has(CatTrait.Playful) ? 2 : 0
        };
    }

    /// <summary>
    /// Order must match the indices in Weight.
    /// </summary>
    private static readonly string[] Actions = {"laugh", "stretch-purr", "little-dance", "grumble", "sulk", "kick-post", "yawn", "chase-butterfly"};

    /// <summary>Draw one mood action.</summary>
    public static string Draw(HelperState cat)
    {
        // Stretch-purr and grumble sit on opposite sides of mood 60 with weight 2 each, so the
        // total is never below 2.
        var total = 0;
        for (var i = 0; i < Actions.Length; i++) total += Weight(i, cat);
        var n = (int)(cat.Brain.Random() * total);
        for (var i = 0; i < Actions.Length; i++)
        {
            n -= Weight(i, cat);
            if (n < 0) return Actions[i];
        }
        // Reached only if the roll reaches the total.
        return "stretch-purr";
    }
}
