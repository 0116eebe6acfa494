using System;
using System.Collections.Generic;

namespace ValraVik.Core;

public static class FarmStorage
{
    public const string SeedPrefix = "seed:";
    /// <summary>
    /// Index 0 is "all". Items also treats any out-of-range tab as "all".
    /// </summary>
    public static readonly string[] Tabs = { "all", "crops", "fruits", "animals", "kitchen", "materials", "seeds" };

    public static bool IsSeed(string entry) => entry.StartsWith(SeedPrefix, StringComparison.Ordinal);
    /// <summary>
    /// This is only meaningful after IsSeed has returned true.
    /// </summary>
    public static string SeedId(string entry) => entry[SeedPrefix.Length..];
    public static int Count(FarmState s, string entry)
    {
        if (!IsSeed(entry)) return s.Inventory.TryGetValue(entry, out int stored) ? stored : 0;
        string id = SeedId(entry);
        // "seed:tree_apple" looks up "apple" in TreeSeeds. TreeSeeds is not required in the save
        // and may be null, which counts as 0.
        return id.StartsWith("tree_", StringComparison.Ordinal)
            ? (s.TreeSeeds != null && s.TreeSeeds.TryGetValue(id[5..], out int trees) ? trees : 0)
            : (s.Seeds.TryGetValue(id, out int crops) ? crops : 0);
    }

    /// <summary>
    /// Check order decides the tab: a crop beats a tree fruit, which beats a dish, which beats an
    /// animal good. Anything unmatched is "materials".
    /// </summary>
    public static string Tab(FarmRules r, string id)
    {
        var crop = r.Crop(id);
        if (crop != null) return crop.Perennial ? "fruits" : "crops";
        if (r.Trees.Exists(t => t.Fruit == id)) return "fruits";
        if (r.Cooking.Dish(id) != null || id == "stew") return "kitchen";
        return FarmAnimals.Good(r, id) || id.StartsWith("honey_", StringComparison.Ordinal)
            || id == "wool" || r.Fishing?.Catches?.Exists(c => c.Id == id && !c.Junk) == true
            ? "animals" : "materials";
    }

    /// <summary>
    /// Entries follow the rules' item order. The seeds tab lists only seeds, the other named tabs
    /// never list seeds, and "all" lists both.
    /// </summary>
    public static List<string> Items(FarmState s, FarmRules r, int tab)
    {
        var result = new List<string>();
        bool all = tab <= 0 || tab >= Tabs.Length;
        bool seeds = !all && Tabs[tab] == "seeds";
        if (!seeds)
        {
        foreach (var item in r.AllItems)
            if (s.Inventory.TryGetValue(item.Id, out int count) && count > 0 && (all || Tab(r, item.Id) == Tabs[tab]))
                result.Add(item.Id);
        }
        if (all || seeds)
        {
            foreach (var crop in r.Crops)
                if (Count(s, SeedPrefix + crop.Id) > 0) result.Add(SeedPrefix + crop.Id);
            foreach (var tree in r.Trees)
            {
                string seed = "seed:tree_" + tree.Id;
                if (Count(s, seed) > 0) result.Add(seed);
            }
        }
        return result;
    }
}
