using System;
using System.Collections.Generic;

namespace ValraVik.Core;

public static class BrainSkills
{
    /// <summary>
    /// Tiers start at levels 1, 4 and 7. Levels stop at 10.
    /// </summary>
    public const int Tier1Level = 1;
    public const int Tier2Level = 4;
    public const int Tier3Level = 7;
    public const int MaxLevel = 10;

    /// <summary>
    /// Unlisted tasks map to None and earn no experience.
    /// </summary>
    public static CatJob JobFor(TaskType type) => type switch
    {
        TaskType.Plant or TaskType.Water or TaskType.Harvest or TaskType.Clear or TaskType.Weed or TaskType.Uproot or TaskType.Repair => CatJob.Farmer,
        TaskType.Fell or TaskType.RemoveStump or TaskType.Quarry or TaskType.PlantTree => CatJob.Woodcutter,
        TaskType.CollectLog => CatJob.Carrier,
        _ => CatJob.None
    };

    public static double ActionXp(FarmRules rules, TaskType type)
    {
        SkillRules rule = rules.Brain.Skills;
        return type switch
        {
            TaskType.Plant => rule.FarmerPlantXp,
            TaskType.Water => rule.FarmerWaterXp,
            TaskType.Harvest => rule.FarmerHarvestXp,
            TaskType.Clear or TaskType.Weed or TaskType.Uproot or TaskType.Repair => rule.FarmerWeedXp,
            TaskType.Fell => rule.WoodcutterFellXp,
            TaskType.RemoveStump => rule.WoodcutterStumpXp,
            TaskType.PlantTree => rule.WoodcutterSaplingXp,
            TaskType.Quarry => rule.WoodcutterQuarryXp,
            TaskType.CollectLog => rule.CarrierLogXp,
            _ => 0d
        };
    }

    public static double Xp(CatBrainState b, CatJob job)
        => b.Xp.TryGetValue(job, out double value) ? value : 0d;

    /// <summary>
    /// With base 1000 and exponent 2, level 5 needs 1000 * 0.5^2 = 250 xp and level 10 needs 1000.
    /// </summary>
    public static double XpForLevel(FarmRules rules, int level)
        => rules.Brain.Skills.LevelXpBase * Math.Pow(level / (double)MaxLevel, rules.Brain.Skills.LevelXpExponent);

    /// <summary>
    /// Stops at the first level not reached, so thresholds must rise with level.
    /// </summary>
    public static int Level(FarmRules rules, double xp)
    {
        int level = 0;
        while (level < MaxLevel && xp >= XpForLevel(rules, level + 1)) level++;
        return level;
    }

    public static int Level(FarmRules rules, CatBrainState b, CatJob job)
        => Level(rules, Xp(b, job));

    /// <summary>
    /// Level 0 gives tier 0, 1 to 3 tier 1, 4 to 6 tier 2, 7 and up tier 3.
    /// </summary>
    public static int Tier(int level)
        => level >= Tier3Level ? 3 : level >= Tier2Level ? 2 : level >= Tier1Level ? 1 : 0;
    static int Tier(FarmRules rules, double xp) => Tier(Level(rules, xp));

    public static int Tier(FarmRules rules, CatBrainState b, CatJob job)
        => Tier(Level(rules, b, job));

    /// <summary>
    /// Curious reads the other of the first two traits, so Traits needs two entries when it holds
    /// Curious.
    /// </summary>
    static CatJob InterestFor(CatBrainState b, CatTrait trait) => trait switch
    {
        CatTrait.Glutton => CatJob.Cook,
        CatTrait.Playful => CatJob.Rancher,
        CatTrait.Social => CatJob.Carrier,
        CatTrait.Grumpy => CatJob.Woodcutter,
        CatTrait.Clumsy => CatJob.Farmer,
        CatTrait.Curious => ((b.Traits[0] == CatTrait.Curious ? b.Traits[1] : b.Traits[0]) & CatTrait.Diligent) != 0 ? CatJob.Woodcutter : CatJob.Builder,
        _ => CatJob.None
    };
    // Consecutive traits with the same interest count once.
    public static IEnumerable<CatJob> Interests(CatBrainState b)
    {
        if (b.Traits == null) yield break;
        var previous = CatJob.None;
        foreach (CatTrait t in b.Traits)
        {
            CatJob j = InterestFor(b, t);
            // Only the last yielded job is remembered, so a repeat that is not adjacent is yielded
            // again.
            if (j != CatJob.None && j != previous) { previous = j; yield return j; }
        }
    }

    public static bool IsInterest(CatBrainState b, CatJob job)
    {
        foreach (CatJob i in Interests(b)) if (i == job) return true;
        return false;
    }

    // Sum of the tiers reached across all jobs.
    public static int TiersLearned(FarmRules rules, CatBrainState b)
    {
        int count = 0;
        // Jobs with no xp entry add nothing.
        foreach (var kv in b.Xp) count += Tier(rules, kv.Value);
        return count;
    }

    // Morale bonus for each tier reached in the cat's interest jobs.
    public static double InterestMoraleBonus(FarmRules rules, CatBrainState b)
    {
        double bonus = 0d;
        foreach (var kv in b.Xp)
            if (IsInterest(b, kv.Key)) bonus += Tier(rules, kv.Value) * rules.Brain.Skills.InterestMoralePerTier;
        return bonus;
    }
    public static void Gain(FarmRules rules, CatBrainState b, CatJob job, double baseXp)
    {
        // A null brain, None job or non-positive xp is ignored.
        if (job == CatJob.None || baseXp <= 0d || b == null) return;
        double multiplier = IsInterest(b, job) ? rules.Brain.Skills.InterestXpMultiplier : 1d;
        b.Xp[job] = Xp(b, job) + baseXp * multiplier;
    }

    // Each level adds speed; builders at tier 2 get an extra multiplier.
    public static double SpeedMultiplier(FarmRules rules, CatBrainState b, CatJob job)
    {
        if (job == CatJob.None) return 1d;
        double xp = Xp(b, job);
        // Level 5 with SpeedPerLevel 0.04 gives 1.2.
        double multiplier = 1d + Level(rules, xp) * rules.Brain.Skills.SpeedPerLevel;
        if (job == CatJob.Builder && Tier(rules, xp) >= 2)
            multiplier *= rules.Brain.Skills.BuilderTier2Speed;
        return multiplier;
    }

    // Woodcutters at tier 2 also plant saplings faster.
    public static double SpeedMultiplier(FarmRules rules, CatBrainState b, TaskType task)
    {
        CatJob job = JobFor(task); double multiplier = SpeedMultiplier(rules, b, job);
        if (job == CatJob.Woodcutter && task == TaskType.PlantTree && Tier(rules, b, job) >= 2)
            multiplier *= rules.Brain.Skills.ForesterTier2SaplingSpeed;
        return multiplier;
    }
}

public sealed class BrainSave
{
    /// <summary>
    /// Sorted keys keep the cats in id order.
    /// </summary>
    public SortedDictionary<int, CatBrainState> Cats = new SortedDictionary<int, CatBrainState>();
}
