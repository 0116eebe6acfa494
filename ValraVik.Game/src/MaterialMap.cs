using System;
using System.Collections.Generic;
using ValraVik.Core;

namespace ValraVik.Game
{
    /// <summary>
    /// Maps imported material names to either a fixed hex colour or a seasonal EnvironmentSurface.
    /// Names are normalized before any lookup.
    /// </summary>
    public static class MaterialMap
    {
        /// <summary>
        /// Returned, together with false, when a name matches neither a table entry nor any of the
        /// name rules in TryResolve.
        /// </summary>
        public static readonly ModelMaterial Fallback = new("#B0A090");

        /// <summary>
        /// Keys compare ordinally ignoring case, so "gf_bark" finds "GF_Bark". Callers pass names
        /// through Normalize first.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, ModelMaterial> Entries =
            new System.Collections.ObjectModel.ReadOnlyDictionary<string, ModelMaterial>(new Dictionary<string, ModelMaterial>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["GF_Crop_lettuce_outer"] = new("#3F7A2A"),
            ["GF_Crop_lettuce_dark"] = new("#3F7A2A"),
            ["GF_Crop_lettuce_heart"] = new("#A9D46A"),
            ["GF_Crop_lettuce_light"] = new("#A9D46A"),
            ["GF_Crop_pumpkin_young"] = new("#7DAE48"),
            ["GF_PineNeedles"] = new(EnvironmentSurface.PineNeedles),
            ["GF_WoodCut"] = new("#D8B27A"),
            ["GF_StoneCut"] = new("#C9C4B8"),
            ["GF_Embers"] = new("#FF6A1A"),
            ["GF_Rope"] = new("#B59A6B"),
            ["GF_Snow"] = new(EnvironmentSurface.Snow),
            ["GF_Blossom_White"] = new("#F6EEE8"),
            ["GF_Blossom_Pink"] = new("#F2B8CC"),
            ["GF_Fruit_Apple"] = new("#C8382C"),
            ["GF_Fruit_Cherry"] = new("#8E1F2E"),
            ["GF_Fruit_Orange"] = new("#EE8A26"),
            ["GF_Crop_wheat_stalk_young"] = new("#8FA93A"),
            ["GF_Crop_wheat_stalk"] = new("#C9A227"),
            ["GF_Crop_wheat_head"] = new("#A9872E"),
            ["GF_Crop_corn_leaves"] = new("#4F9A3A"),
            ["GF_Crop_corn_stalk"] = new("#5A8A3C"),
            ["GF_Crop_corn_husk"] = new("#4F8A2E"),
            ["GF_Crop_corn_kernel"] = new("#E8C93A"),
            ["GF_Crop_corn_tassel"] = new("#C9A860"),
            ["GF_Crop_tomato_leaves"] = new("#4C8A32"),
            ["GF_Crop_tomato_fruit"] = new("#C8371F"),
            ["GF_Crop_tomato_fruit_green"] = new("#7AA83E"),
            ["GF_Crop_tomato_stake"] = new("#6B4A24"),
            ["GF_Crop_potato_leaves"] = new("#4E8A3A"),
            ["GF_Crop_potato_tuber"] = new("#9C7A4A"),
            ["GF_Crop_strawberry_leaves"] = new("#4C9A3A"),
            ["GF_Crop_strawberry_fruit"] = new("#D1363B"),
            ["GF_Crop_strawberry_cap"] = new("#3E7A2A"),
            ["GF_Crop_radish_leaves"] = new("#4F9A3A"),
            ["GF_Crop_radish_root"] = new("#D1457A"),
            ["GF_Crop_onion_leaves"] = new("#4F9A5A"),
            ["GF_Crop_onion_bulb"] = new("#E8DCA8"),
            ["GF_Crop_sunflower_leaves"] = new("#4C8A32"),
            ["GF_Crop_sunflower_stalk"] = new("#5E7A3A"),
            ["GF_Crop_sunflower_petals"] = new("#F2C318"),
            ["GF_Crop_sunflower_center"] = new("#6B4A24"),
            ["GF_Crop_watermelon_leaves"] = new("#4C8A32"),
            ["GF_Crop_watermelon_rind"] = new("#5FA23E"),
            ["GF_Crop_watermelon_stripe"] = new("#2E6B24"),
            ["GF_WoodPlanks"] = new(EnvironmentSurface.WoodPlanks),
            ["GF_WoodPlanks_Dark"] = new(EnvironmentSurface.WoodPlanksDark),
            ["GF_RoofShingles"] = new(EnvironmentSurface.RoofShingles),
            ["GF_Bark"] = new(EnvironmentSurface.Bark),
            ["GF_Foliage"] = new(EnvironmentSurface.Foliage),
            ["GF_Stone"] = new(EnvironmentSurface.Chimney),
            ["GF_WindowGlass"] = new("#FFD27B"),
            ["GF_Stone_rock_a"] = new(EnvironmentSurface.IslandRock),
            ["GF_Stone_rock_b"] = new(EnvironmentSurface.IslandRock),
            ["GF_Stone_rock_c"] = new(EnvironmentSurface.IslandRock),
            ["GF_Moss_rock_a"] = new(EnvironmentSurface.Moss),
            ["GF_Moss_rock_b"] = new(EnvironmentSurface.Moss),
            ["GF_Moss_rock_c"] = new(EnvironmentSurface.Moss),
            ["GF_Crop_carrot_s0"] = new("#4F9A3A"),
            ["GF_Crop_carrot_s1"] = new("#4F9A3A"),
            ["GF_Crop_carrot_s2"] = new("#4F9A3A"),
            ["GF_Crop_CarrotShoulder"] = new("#E8751E"),
            ["GF_Crop_CarrotShoulder2"] = new("#E8751E"),
            ["GF_Crop_lettuce_s0"] = new("#6FA83A"),
            ["GF_Crop_lettuce_s1"] = new("#6FA83A"),
            ["GF_Crop_lettuce_s2"] = new("#6FA83A"),
            ["GF_Crop_lettuce_s0_layer0"] = new("#3F7A2A"),
            ["GF_Crop_lettuce_s0_layer1"] = new("#A9D46A"),
            ["GF_Crop_lettuce_s1_layer0"] = new("#3F7A2A"),
            ["GF_Crop_lettuce_s1_layer1"] = new("#6FA83A"),
            ["GF_Crop_lettuce_s1_layer2"] = new("#A9D46A"),
            ["GF_Crop_lettuce_s2_layer0"] = new("#3F7A2A"),
            ["GF_Crop_lettuce_s2_layer1"] = new("#6FA83A"),
            ["GF_Crop_lettuce_s2_layer2"] = new("#8DBE52"),
            ["GF_Crop_lettuce_s2_layer3"] = new("#A9D46A"),
            ["GF_Crop_pumpkin_s0"] = new("#7DAE48"),
            ["GF_Crop_Vine"] = new("#4E8A34"),
            ["GF_Crop_pumpkin_s1_leaves"] = new("#4E8A34"),
            ["GF_Crop_pumpkin_s2"] = new("#7DAE48"),
            ["GF_Crop_pumpkin_s2_rib"] = new("#375F22"),
            ["GF_Crop_pumpkin_s2_stem"] = new("#6B4A24"),
            ["GF_Crop_pumpkin_s3"] = new("#E07B24"),
            ["GF_Crop_pumpkin_s3_rib"] = new("#B85A14"),
            ["GF_Crop_pumpkin_s3_stem"] = new("#6B4A24"),
        });

        /// <summary>
        /// Trims the name, then removes " (Instance)" and numeric dot suffixes until neither is
        /// left. Null becomes an empty string. Example: "GF_Rope (Instance).002" becomes "GF_Rope
        /// (Instance)" and then "GF_Rope".
        /// </summary>
        public static string Normalize(string name)
        {
            name = (name ?? string.Empty).Trim();
            // Suffixes can be stacked in either order, so each pass rechecks both until a pass
            // changes nothing.
            while (true)
            {
                bool changed = false;
                if (name.EndsWith(" (Instance)", StringComparison.Ordinal))
                {
                    name = name.Substring(0, name.Length - " (Instance)".Length);
                    changed = true;
                }

                // Strip only numeric suffixes of three or more digits such as
                // `.001`, not model names such as `carrot.v2`.
                int dot = name.LastIndexOf('.');
                // Length - dot counts the dot itself, so >= 4 means three or more characters after
                // it. A lone trailing dot or ".12" is kept.
                if (dot >= 0 && name.Length - dot >= 4)
                {
                    bool numeric = true;
                    for (int index = dot + 1; index < name.Length; index++)
                        numeric &= name[index] >= '0' && name[index] <= '9';
                    if (numeric)
                    {
                        name = name.Substring(0, dot);
                        changed = true;
                    }
                }
                if (!changed) return name;
            }
        }

        /// <summary>
        /// Returns true for table entries, for any GF_Crop_ name and for the name rules below, and
        /// false only with Fallback. The rules run in order and the first match wins.
        /// </summary>
        public static bool TryResolve(string importedName, out ModelMaterial entry)
        {
            string name = Normalize(importedName);
            if (Entries.TryGetValue(name, out entry)) return true;

            // Unmapped crop materials are accepted and keep their imported colour.
            if (name.StartsWith("GF_Crop_", StringComparison.OrdinalIgnoreCase))
            {
                // The cast picks the colour overload. A null colour makes Spawn keep the colour
                // read from the imported material.
                entry = new ModelMaterial((string?)null);
                return true;
            }

            // Rules below only see names that are neither table entries nor GF_Crop_ names, so
            // "GF_Crop_lettuce_x" keeps its imported colour. Lettuce is tested before the leaf
            // words, and carrotshoulder before carrot, which it contains.
            string lower = name.ToLowerInvariant();
            // Catches rock variants beyond the table's a, b and c, such as "GF_Stone_rock_d".
            if (lower.StartsWith("gf_stone_rock_", StringComparison.Ordinal))
                entry = new ModelMaterial(EnvironmentSurface.IslandRock);
            else if (lower.StartsWith("gf_moss_rock_", StringComparison.Ordinal))
                entry = new ModelMaterial(EnvironmentSurface.Moss);
            else if (lower.Contains("lettuce"))
                entry = new ModelMaterial(lower.Contains("outer") || lower.Contains("dark") ? "#3F7A2A"
                    : lower.Contains("heart") || lower.Contains("light") ? "#A9D46A" : "#6FA83A");
            else if (lower.Contains("vine") || lower.Contains("leaf") || lower.Contains("leaves"))
                entry = new ModelMaterial("#4E8A34");
            else if (lower.Contains("pumpkin"))
                entry = new ModelMaterial(lower.Contains("green") || lower.Contains("young") || lower.Contains("s1") || lower.Contains("s2")
                    ? "#7DAE48" : "#E07B24");
            else if (lower.Contains("carrotshoulder"))
                entry = new ModelMaterial("#E8751E");
            else if (lower.Contains("carrot"))
                entry = new ModelMaterial("#4F9A3A");
            else
            {
                entry = Fallback;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same resolution, but Foliage becomes FruitFoliage for the listed tree models. The result
        /// still reports whether the name itself was known.
        /// </summary>
        public static bool TryResolve(string importedName, EnvironmentModel model, out ModelMaterial entry)
        {
            bool known = TryResolve(importedName, out entry);
            // Fruit trees, oak and wild cherry use the fruit-tree foliage instead
            // of the shared foliage surface.
            if (entry.Surface == EnvironmentSurface.Foliage
                && (model == EnvironmentModel.AppleTree || model == EnvironmentModel.CherryTree
                || model == EnvironmentModel.OrangeTree
                || model == EnvironmentModel.Oak || model == EnvironmentModel.Wildcherry))
                entry = new ModelMaterial(EnvironmentSurface.FruitFoliage);
            return known;
        }
    }
}
