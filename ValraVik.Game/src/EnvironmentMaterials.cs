using System;
using System.Collections.Generic;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game
{
    /// <summary>
    /// Resource-backed painterly property sets with explicit fallback to the procedural greybox.
    /// </summary>
    public sealed class EnvironmentMaterials : IDisposable
    {
        public const string TextureDirectory = "Assets/ValraVik/Art/Environment/Textures/";
        private readonly GreyboxMaterials colors;
        private readonly Dictionary<int, Material> seasonalCache = new();
        private readonly Dictionary<EnvironmentSurface, Material> cache = new();
        private readonly List<Material> owned = new();

        // Faded copies for the forest stay, so occluding leaves is one material
        // swap rather than a per-object MaterialPropertyBlock write.
        private readonly Dictionary<Material, Material> faded = new();

        /// <summary>
        /// Each entry must sit at the index equal to its surface's enum value, because Get reads
        /// Definitions[(int)surface]. The range checks in IsSoil and Fallback also depend on that
        /// enum order, so new surfaces belong at the end.
        /// </summary>
        public static readonly IReadOnlyList<EnvironmentMaterialDefinition> Definitions = Array.AsReadOnly(new[]
        {
            new EnvironmentMaterialDefinition(EnvironmentSurface.GrassTop, resourcePath: "grass-top", tint: "#C9D49C", secondary: "#A9BA84", card: false),
            new EnvironmentMaterialDefinition(EnvironmentSurface.ClearedGrass,     resourcePath: "grass-top",      tint: "#9AAE6E", secondary: "#76925A", card: false),
            new EnvironmentMaterialDefinition(EnvironmentSurface.IslandSide,       resourcePath: "island-side",   tint: "#F1DFC6", secondary: "#C8C49C", card: false),
            new EnvironmentMaterialDefinition(EnvironmentSurface.IslandRock,       resourcePath: "stone-tan",     tint: "#FFFFFF", secondary: "#E6DCCB", card: false),
            new EnvironmentMaterialDefinition(EnvironmentSurface.TilledSoil,       resourcePath: "tilled-soil",   tint: "#F4D9BE", secondary: "#DCC0A2", card: false),
            new EnvironmentMaterialDefinition(EnvironmentSurface.WateredSoil,      resourcePath: "tilled-soil",   tint: "#CDB096", secondary: "#AE9378", card: false),
            new EnvironmentMaterialDefinition(EnvironmentSurface.GrassTuft,       resourcePath: "grass-tuft",        tint: "#B6C98E", secondary: "#B6C98E", card: true),
            new EnvironmentMaterialDefinition(EnvironmentSurface.FlowerTuft,       resourcePath: "flower-tuft",        tint: "#C4CCA2", secondary: "#C4CCA2", card: true),
            new EnvironmentMaterialDefinition(EnvironmentSurface.Bark,             resourcePath: "bark",               tint: "#DDC7A6", secondary: "#A98C70", card: false),
            new EnvironmentMaterialDefinition(EnvironmentSurface.WoodPlanks,       resourcePath: "wood-planks",        tint: "#F0CFA0", secondary: "#C39A72", card: false),
            new EnvironmentMaterialDefinition(EnvironmentSurface.RoofShingles,     resourcePath: "roof-shingles",      tint: "#F7DECA", secondary: "#E6C2A6", card: false),
            new EnvironmentMaterialDefinition(EnvironmentSurface.Foliage,          resourcePath: "foliage",            tint: "#C2D08E", secondary: "#7E9C62", card: false),
            new EnvironmentMaterialDefinition(EnvironmentSurface.Chimney,          resourcePath: "island-rock",        tint: "#8C8A86", secondary: "#6E6A68", card: false),
            new EnvironmentMaterialDefinition(EnvironmentSurface.WoodPlanksDark,   resourcePath: "wood-planks",        tint: "#9A7A5E", secondary: "#7A5C46", card: false),
            new EnvironmentMaterialDefinition(EnvironmentSurface.Moss,             resourcePath: "foliage",            tint: "#A8BE74", secondary: "#7E9858", card: false),
            new EnvironmentMaterialDefinition(EnvironmentSurface.GrassTuftB,      resourcePath: "grass-tuft-b",      tint: "#D6D9A0", secondary: "#D6D9A0", card: true),
            new EnvironmentMaterialDefinition(EnvironmentSurface.FlowerWhite,      resourcePath: "flower-white",       tint: "#FFFFFF", secondary: "#FFFFFF", card: true),
            new EnvironmentMaterialDefinition(EnvironmentSurface.FlowerYellow,     resourcePath: "flower-yellow",      tint: "#FFFFFF", secondary: "#FFFFFF", card: true),
            new EnvironmentMaterialDefinition(EnvironmentSurface.FlowerOrange,     resourcePath: "flower-orange",      tint: "#FFFFFF", secondary: "#FFFFFF", card: true),
            new EnvironmentMaterialDefinition(EnvironmentSurface.Vines,            resourcePath: "vines-hanging",      tint: "#B8C48E", secondary: "#B8C48E", card: true),
            new EnvironmentMaterialDefinition(EnvironmentSurface.ClearedSoil,      resourcePath: "cleared-soil",       tint: "#DCCBC0", secondary: "#C9B5A8", card: false),
            new EnvironmentMaterialDefinition(EnvironmentSurface.FenceWood,        resourcePath: "weathered-wood",     tint: "#DCD3C4", secondary: "#C6BCAB", card: false),
            new EnvironmentMaterialDefinition(EnvironmentSurface.UndersideEarth,   resourcePath: "underside-earth",    tint: "#F6EAD8", secondary: "#DAD2B4", card: false),
            new EnvironmentMaterialDefinition(EnvironmentSurface.GrassTall,        resourcePath: "grass-tall",        tint: "#E9DFAA", secondary: "#E9DFAA", card: true),
            new EnvironmentMaterialDefinition(EnvironmentSurface.WeedsLow,         resourcePath: "weeds-low",         tint: "#9DAE7E", secondary: "#9DAE7E", card: true),
            new EnvironmentMaterialDefinition(EnvironmentSurface.RootsHanging,     resourcePath: "roots-hanging",     tint: "#7E6450", secondary: "#7E6450", card: true),
            new EnvironmentMaterialDefinition(EnvironmentSurface.TilledSoilB,        resourcePath: "tilled-soil-b",      tint: "#F4D9BE", secondary: "#DCC0A2", card: false),
            new EnvironmentMaterialDefinition(EnvironmentSurface.TilledSoilC,        resourcePath: "tilled-soil-c",      tint: "#F4D9BE", secondary: "#DCC0A2", card: false),
            new EnvironmentMaterialDefinition(EnvironmentSurface.ClearedSoilB,       resourcePath: "cleared-soil-b",     tint: "#DCCBC0", secondary: "#C9B5A8", card: false),
            new EnvironmentMaterialDefinition(EnvironmentSurface.ClearedSoilC,       resourcePath: "cleared-soil-c",     tint: "#DCCBC0", secondary: "#C9B5A8", card: false),
            new EnvironmentMaterialDefinition(EnvironmentSurface.WateredSoilB,       resourcePath: "tilled-soil-b",     tint: "#CDB096", secondary: "#AE9378", card: false),
            new EnvironmentMaterialDefinition(EnvironmentSurface.WateredSoilC,       resourcePath: "tilled-soil-c",     tint: "#CDB096", secondary: "#AE9378", card: false),
            new EnvironmentMaterialDefinition(EnvironmentSurface.Snow,               resourcePath: "Seasons/snow",       tint: "#F2F5F8", secondary: "#DCE5F2", card: false),
            new EnvironmentMaterialDefinition(EnvironmentSurface.FruitFoliage,       resourcePath: "foliage",            tint: "#D3DE9E", secondary: "#97B472", card: false),
            new EnvironmentMaterialDefinition(EnvironmentSurface.FlowerCarpet,       resourcePath: "Seasons/flowers-spring-carpet",  tint: "#FFFFFF", secondary: "#FFFFFF", card: true),
            new EnvironmentMaterialDefinition(EnvironmentSurface.FlowerTall,         resourcePath: "Seasons/flowers-spring-tall",    tint: "#FFFFFF", secondary: "#FFFFFF", card: true),
            new EnvironmentMaterialDefinition(EnvironmentSurface.Petals,             resourcePath: "Seasons/petals-pink",            tint: "#FFFFFF", secondary: "#FFFFFF", card: true),
            new EnvironmentMaterialDefinition(EnvironmentSurface.ForestFloor,        resourcePath: "forest-floor",       tint: "#C6B79A", secondary: "#9A9C77", card: false),
            new EnvironmentMaterialDefinition(EnvironmentSurface.Undergrowth,        resourcePath: "undergrowth",        tint: "#A1B77E", secondary: "#A1B77E", card: true),
            new EnvironmentMaterialDefinition(EnvironmentSurface.PathStones,         resourcePath: "path-stones",        tint: "#D6D0BD", secondary: "#B4B29D", card: false),
            new EnvironmentMaterialDefinition(EnvironmentSurface.PineNeedles,        resourcePath: "foliage",            tint: "#567F51", secondary: "#3D6545", card: false),
            new EnvironmentMaterialDefinition(EnvironmentSurface.EmbeddedRock,       resourcePath: "stone-tan",          tint: "#C9B89C", secondary: "#A8927A", card: false),
        });

        /// <summary>
        /// Static fields initialise in textual order, so this must stay below Definitions. Placed
        /// above it, BuildSeasons would iterate a null list.
        /// </summary>
        public static readonly IReadOnlyList<EnvironmentMaterialDefinition> SeasonalDefinitions = BuildSeasons();

        private static IReadOnlyList<EnvironmentMaterialDefinition> BuildSeasons()
        {
            var definitions = new List<EnvironmentMaterialDefinition>();
            // Spring adds no entries, because SeasonTexture returns null for it.
            foreach (Season season in Enum.GetValues(typeof(Season)))
            {
                foreach (EnvironmentMaterialDefinition definition in Definitions)
                {
                    string texture = SeasonTexture(definition.Surface, season);
                    if (texture != null)
                        definitions.Add(ForSeason(definition, season, "Seasons/" + texture));
                }
            }
            return definitions.AsReadOnly();
        }

        private static EnvironmentMaterialDefinition ForSeason(EnvironmentMaterialDefinition d, Season season, string texture)
        {
            // Summer grass is tuned to the warm primrose of the per-material path.
            string tint = d.Surface == EnvironmentSurface.GrassTall ? "#E4E2B4" : d.Tint;
            return new EnvironmentMaterialDefinition(d.Surface, texture, tint,
                d.Surface == EnvironmentSurface.GrassTall ? tint : d.TintB, d.Card, season);
        }

        public static string TextureFallback(EnvironmentSurface surface)
        {
            // Only the two spring flower cards have a shared texture to fall back on. Every other
            // surface gets null.
            return surface == EnvironmentSurface.FlowerCarpet || surface == EnvironmentSurface.FlowerTall
                ? "Seasons/flowers-spring" : null;
        }

        public static float HeightScale(EnvironmentSurface surface, Season season)
        {
            // Only summer shortens plants: GrassTall scales to 0.7 and the two tufts to 0.85.
            if (season == Season.Summer)
                return surface == EnvironmentSurface.GrassTall ? 0.7f :
                    surface == EnvironmentSurface.GrassTuft || surface == EnvironmentSurface.GrassTuftB ? 0.85f : 1f;
            return 1f;
        }

        private static bool IsGrassTier(EnvironmentSurface surface)
        {
            return surface == EnvironmentSurface.GrassTall
                || surface == EnvironmentSurface.GrassTuft
                || surface == EnvironmentSurface.GrassTuftB
                || surface == EnvironmentSurface.WeedsLow;
        }

        /// <summary>
        /// Returns a texture name under Seasons/, or null when the surface keeps its base art for
        /// that season.
        /// </summary>
        public static string SeasonTexture(EnvironmentSurface surface, Season season)
        {
            // Forest soil stays earth in winter: snow reserved for the wilds.
            if (surface == EnvironmentSurface.ForestFloor
                || surface == EnvironmentSurface.PathStones) return null;
            if (season == Season.Spring) return null;
            string suffix = "-" + FarmSeasons.Name(season);
            switch (surface)
            {
                case EnvironmentSurface.GrassTop:
                case EnvironmentSurface.ClearedGrass: return "grass-top" + suffix;
                case EnvironmentSurface.GrassTuft:
                // GrassTuftB has no seasonal art of its own and shares GrassTuft's.
                case EnvironmentSurface.GrassTuftB: return "grass-tuft" + suffix;
                case EnvironmentSurface.GrassTall: return "grass-tall" + suffix;
                // WeedsLow, FlowerYellow and Vines keep their base art in summer. Foliage and
                // FruitFoliage keep theirs in autumn.
                case EnvironmentSurface.WeedsLow: return season == Season.Summer ? null : "weeds-low" + suffix;
                case EnvironmentSurface.FlowerTuft:
                case EnvironmentSurface.FlowerWhite:
                case EnvironmentSurface.FlowerOrange: return "flowers" + suffix;
                case EnvironmentSurface.FlowerYellow: return season == Season.Summer ? null : "flowers" + suffix;
                case EnvironmentSurface.Foliage:
                case EnvironmentSurface.FruitFoliage: return season == Season.Autumn ? null : "foliage" + suffix;
                case EnvironmentSurface.Vines: return season == Season.Summer ? null : "vines-hanging" + suffix;
                default:
                    // Only soils reach a seasonal texture here, and only in autumn, when they use
                    // the winter art. ForestFloor and PathStones returned null earlier.
                    if (season != Season.Autumn || !IsSoil(surface)) return null;
                    // Cleared variants map to the cleared texture. Tilled and watered soils, B and
                    // C included, share the tilled one.
                    return SoilFallback(surface) == EnvironmentSurface.ClearedSoil
                        ? "cleared-soil-winter" : "tilled-soil-winter";
            }
        }

        public static T ResolveSeason<T>(EnvironmentSurface surface, Season season,
            Func<string, T> load, Func<T> fallback, Func<T, bool> usable = null) where T : class
        {
            // Pairs without a seasonal texture never try a saved seasonal material. The load path
            // uses the enum names, for example "Seasons/GrassTop_" followed by the season's name.
            if (SeasonTexture(surface, season) == null) return fallback();
            T material = load("Materials/Environment/Seasons/" + surface + "_" + season);
            // A null usable accepts any loaded material. A rejected material is treated the same
            // as a missing one.
            return material == null || (usable != null && !usable(material)) ? fallback() : material;
        }

        public EnvironmentMaterials(GreyboxMaterials colors)
        {
            this.colors = colors;
        }

        /// <summary>
        /// The environment system's one-line asset swap: make room for placed
        /// textures, answer with the untextured greybox.
        /// </summary>
        public static T Resolve<T>(EnvironmentMaterialDefinition definition, Func<string, T> load,
            Func<EnvironmentMaterialDefinition, T> fallback, Func<T, bool> usable = null) where T : class
        {
            T material = load(definition.ResourcePath);
            // A null usable accepts any loaded material. Otherwise, a loaded material that fails
            // the check goes to the fallback just like a missing one.
            return material == null || (usable != null && !usable(material))
                ? fallback(definition) : material;
        }

        /// <summary>Faded (occlusion) copy of a surface material.</summary>
        public Material Faded(Material source)
        {
            // A null source throws from the dictionary lookup. Each source material gets one copy,
            // which is released on Dispose.
            if (faded.TryGetValue(source, out Material copy)) return copy;
            // Queue 3000 is Unity's Transparent queue. The copy is a snapshot, so later edits to
            // source do not reach it.
            copy = new Material(source) { name = source.name + " (forest fade)", renderQueue = 3000 };
            copy.SetOverrideTag("RenderType", "Transparent");
            copy.SetFloat("_ForestOpacity", 0.35f);
            // 5 and 10 are BlendMode.SrcAlpha and BlendMode.OneMinusSrcAlpha, which give standard
            // alpha blending.
            copy.SetFloat("_SrcBlend", 5f);
            copy.SetFloat("_DstBlend", 10f);
            // With depth writes off, the faded object no longer hides what is behind it.
            copy.SetFloat("_ZWrite", 0f);
            faded.Add(source, copy);
            owned.Add(copy);
            return copy;
        }

        public Material Get(EnvironmentSurface surface)
        {
            if (cache.TryGetValue(surface, out Material cached)) return cached;
            // A surface value at or past Definitions.Count throws here.
            EnvironmentMaterialDefinition definition = Definitions[(int)surface];
            Material material = Resolve(definition,
                Resources.Load<Material>,
                Fallback,
                // Trust only saved materials that carry a base texture and,
                // for soil, the soil shader.
                saved => saved != null && saved.GetTexture("_BaseMap") != null
                    && (!IsSoil(surface) || saved.shader.name == "ValraVik/Soil"));
            // Configure writes plain values into the material, so the
            // shared resource-backed grass material must be copied not mutated.
            if (IsGrassTier(surface))
            {
                material = new Material(material);
                Configure(material, definition);
                owned.Add(material);
            }
            // Whatever the fallback returned is cached under this surface too. For example,
            // TilledSoilB without usable art shares the TilledSoil instance.
            cache.Add(surface, material);
            return material;
        }

        public Material Get(EnvironmentSurface surface, Season season)
        {
            // No surface has a spring texture, so spring is the base material and shares the base
            // cache.
            if (season == Season.Spring) return Get(surface);
            // Packs season and surface into one int. It stays unique because every surface value
            // is below Definitions.Count. With 42 definitions, season value 2 and surface value 5
            // give 2 * 42 + 5 = 89.
            int key = (int)season * Definitions.Count + (int)surface;
            if (seasonalCache.TryGetValue(key, out Material cached)) return cached;
            // ResolveSeason only calls usable on a non-null material, so the lambda needs no null
            // check. FruitFoliage falls back through Foliage's seasonal material, so it follows
            // the canopy's season.
            Material material = ResolveSeason(surface, season,
                Resources.Load<Material>,
                () => surface == EnvironmentSurface.FruitFoliage
                    ? Get(EnvironmentSurface.Foliage, season)
                    : Get(surface),
                saved => saved.GetTexture("_BaseMap") != null
                    && (!IsSoil(surface) || saved.shader.name == "ValraVik/Soil"));
            // FruitFoliage's fallback returns Foliage's own material, so it must be copied before
            // Configure writes into it.
            if (surface == EnvironmentSurface.FruitFoliage || IsGrassTier(surface))
            {
                material = new Material(material);
                // The empty texture path is harmless because Configure never reads ResourcePath.
                // The seasonal definition matters only for its Season, which drives HeightScale,
                // and for GrassTall's tint.
                Configure(material, ForSeason(Definitions[(int)surface], season, ""));
                owned.Add(material);
            }
            // Soil is always copied because the fallback can hand back the shared base material.
            // ConfigureSoilGrass would otherwise write this season's grass into it.
            if (IsSoil(surface))
            {
                material = new Material(material);
                owned.Add(material);
                // The plot's grass half takes the same season's GrassTop. GrassTop is not soil, so
                // this cannot recurse back here.
                ConfigureSoilGrass(material, Get(EnvironmentSurface.GrassTop, season));
            }
            seasonalCache.Add(key, material);
            return material;
        }

        private Material Fallback(EnvironmentMaterialDefinition definition)
        {
            // Flower cards without art borrow the summer white flowers. If FlowerWhite has no art
            // either, that chain ends at FlowerTuft.
            if (definition.Surface == EnvironmentSurface.FlowerCarpet
                || definition.Surface == EnvironmentSurface.FlowerTall)
                return Get(EnvironmentSurface.FlowerWhite, Season.Summer);
            if (definition.Surface == EnvironmentSurface.FruitFoliage)
            {
                Material paint = new Material(Get(EnvironmentSurface.Foliage));
                Configure(paint, definition);
                owned.Add(paint);
                return paint;
            }
            // Texture variants fall back to the base they were cut from.
            EnvironmentSurface baseline = SoilFallback(definition.Surface);
            // Variants return the base instance itself, not a copy. B and C soils therefore share
            // one material, which is owned only once.
            if (baseline != definition.Surface) return Get(baseline);
            if (IsSoil(definition.Surface))
            {
                Shader soil = Resources.Load<Shader>("FarmSoil");
                // A missing shader throws out of Get rather than producing a material that can't
                // render.
                if (soil == null) throw new InvalidOperationException("Missing Resources/FarmSoil shader.");
                Material soilMaterial = new Material(soil)
                {
                    name = definition.Surface + " (soil fallback)"
                };
                // The saved material may have been rejected only for its shader, and its texture
                // is still reused on the soil shader. If it has no base map, the base map stays
                // empty.
                Material saved = Resources.Load<Material>(definition.ResourcePath);
                if (saved != null) soilMaterial.SetTexture("_BaseMap", saved.GetTexture("_BaseMap"));
                Configure(soilMaterial, definition);
                // Fallbacks are built from base definitions, so this always uses the spring grass.
                ConfigureSoilGrass(soilMaterial, Get(EnvironmentSurface.GrassTop));
                owned.Add(soilMaterial);
                return soilMaterial;
            }
            if (definition.Surface == EnvironmentSurface.GrassTuftB)
                return Get(EnvironmentSurface.GrassTuft);
            // This relies on FlowerWhite, FlowerYellow and FlowerOrange being consecutive enum
            // values.
            if (definition.Surface >= EnvironmentSurface.FlowerWhite
                && definition.Surface <= EnvironmentSurface.FlowerOrange)
                return Get(EnvironmentSurface.FlowerTuft);
            if (definition.Surface == EnvironmentSurface.GrassTall
                || definition.Surface == EnvironmentSurface.WeedsLow)
            {
                // The material is copied before Configure so the shared GrassTuft material keeps
                // its own settings.
                Material tall = new Material(Get(EnvironmentSurface.GrassTuft));
                Configure(tall, definition);
                owned.Add(tall);
                return tall;
            }
            if (definition.Surface == EnvironmentSurface.UndersideEarth)
            {
                Material earth = new Material(Get(EnvironmentSurface.IslandSide));
                Configure(earth, definition);
                owned.Add(earth);
                return earth;
            }
            if (definition.Surface == EnvironmentSurface.EmbeddedRock)
            {
                Material rock = new Material(Get(EnvironmentSurface.IslandRock));
                Configure(rock, definition);
                owned.Add(rock);
                return rock;
            }
            Material material;
            if (definition.Card)
            {
                Shader grass = Resources.Load<Shader>("FarmGrass");
                if (grass == null) throw new InvalidOperationException("Missing Resources/FarmGrass shader.");
                material = new Material(grass);
                Configure(material, definition);
                // No texture is assigned, so this flag makes the grass shader draw from the tint
                // alone. Instancing lets the many cards share draw calls.
                material.SetFloat("_HasTexture", 0f);
                material.enableInstancing = true;
            }
            else
            {
                // Configure writes into the copy, leaving the material returned by colors
                // untouched.
                material = new Material(colors.Get(definition.Tint, 0.8f));
                Configure(material, definition);
            }
            material.name = definition.Surface + " (no media fallback)";
            owned.Add(material);
            return material;
        }

        public static void Configure(Material material, EnvironmentMaterialDefinition definition)
        {
            if (definition.Card)
            {
                material.SetColor("_BaseColor", GreyboxMaterials.Hex(definition.Tint));
                // Base definitions carry no Season and so use spring scaling, which is always 1.
                material.SetFloat("_HeightScale", HeightScale(definition.Surface, definition.Season ?? Season.Spring));
                material.SetFloat("_GroundDecal", definition.Surface == EnvironmentSurface.Petals ? 1f : 0f);
                material.SetFloat("_Hanging", definition.Surface == EnvironmentSurface.Vines
                    || definition.Surface == EnvironmentSurface.RootsHanging ? 1f : 0f);
                material.SetFloat("_SunlitTips", definition.Surface == EnvironmentSurface.GrassTuft
                    || definition.Surface == EnvironmentSurface.GrassTuftB
                    || definition.Surface == EnvironmentSurface.GrassTall
                    || definition.Surface == EnvironmentSurface.WeedsLow ? 1f : 0f);
                GreyboxMaterials.ConfigureLighting(material);
                return;
            }

            GreyboxMaterials.ConfigurePainterly(material,
                GreyboxMaterials.Hex(definition.Tint), GreyboxMaterials.Hex(definition.TintB));
            material.SetFloat("_UseVertexColor", definition.Surface == EnvironmentSurface.UndersideEarth ? 1f : 0f);
            // Soil materials never have _SnowFullSurface written. Only GrassTop and ClearedGrass
            // get 1; other painterly surfaces get 0.
            if (!IsSoil(definition.Surface))
                material.SetFloat("_SnowFullSurface", definition.Surface == EnvironmentSurface.GrassTop
                    || definition.Surface == EnvironmentSurface.ClearedGrass ? 1f : 0f);
            if (definition.Surface == EnvironmentSurface.IslandSide)
                material.SetFloat("_VariationScale", 0.28f);
            if (definition.Surface == EnvironmentSurface.FenceWood)
                material.SetFloat("_Saturation", 0.6f);
            if (definition.Surface == EnvironmentSurface.FruitFoliage)
                material.SetFloat("_Saturation", 0.85f);
            if (definition.Surface == EnvironmentSurface.UndersideEarth)
                material.SetFloat("_Saturation", 0.62f);
            if (definition.Surface == EnvironmentSurface.EmbeddedRock)
                material.SetFloat("_Saturation", 0.55f);
        }

        /// <summary>
        /// ForestFloor and PathStones count as soil here. They get the soil shader and the grass
        /// layer, even though they never receive seasonal textures. The range relies on TilledSoilB
        /// through WateredSoilC being consecutive.
        /// </summary>
        public static bool IsSoil(EnvironmentSurface surface)
        {
            return surface == EnvironmentSurface.TilledSoil
                || surface == EnvironmentSurface.WateredSoil
                || surface == EnvironmentSurface.ClearedSoil
                || surface == EnvironmentSurface.ForestFloor
                || surface == EnvironmentSurface.PathStones
                || surface >= EnvironmentSurface.TilledSoilB
                    && surface <= EnvironmentSurface.WateredSoilC;
        }

        public static EnvironmentSurface SoilFallback(EnvironmentSurface surface)
        {
            switch (surface)
            {
                case EnvironmentSurface.TilledSoilB:
                case EnvironmentSurface.TilledSoilC: return EnvironmentSurface.TilledSoil;
                case EnvironmentSurface.ClearedSoilB:
                case EnvironmentSurface.ClearedSoilC: return EnvironmentSurface.ClearedSoil;
                case EnvironmentSurface.WateredSoilB:
                case EnvironmentSurface.WateredSoilC: return EnvironmentSurface.WateredSoil;
                default: return surface;
            }
        }

        public static string ShaderName(EnvironmentMaterialDefinition definition)
        {
            if (!definition.Card) return IsSoil(definition.Surface) ? "ValraVik/Soil" : "ValraVik/Painterly";
            return "ValraVik/Grass";
        }

        /// <summary>Copy the active grass stratigraphy into a field plot's half.</summary>
        public static void ConfigureSoilGrass(Material plot, Material grass)
        {
            // This follows Unity's _ST packing, with tiling in xy and offset in zw, so the grass
            // half tiles exactly like the grass material.
            plot.SetTexture("_GrassMap", grass.GetTexture("_BaseMap"));
            Vector2 scale = grass.GetTextureScale("_BaseMap");
            Vector2 offset = grass.GetTextureOffset("_BaseMap");
            plot.SetVector("_GrassMap_ST", new Vector4(scale.x, scale.y, offset.x, offset.y));
            plot.SetColor("_GrassTintA", grass.GetColor("_TintA"));
            plot.SetColor("_GrassTintB", grass.GetColor("_TintB"));
            plot.SetFloat("_GrassVariationScale", grass.GetFloat("_VariationScale"));
            plot.SetFloat("_GrassGranulation", grass.GetFloat("_Granulation"));
            plot.SetFloat("_GrassSaturation", grass.GetFloat("_Saturation"));
        }

        public static void SoilEdgeLike(MaterialPropertyBlock block, Material ground)
        {
            // A ground without a base map leaves the block's _GrassMap as it was.
            Texture grass = ground.GetTexture("_BaseMap");
            if (grass != null) block.SetTexture("_GrassMap", grass);
            Vector2 scale = ground.GetTextureScale("_BaseMap");
            Vector2 offset = ground.GetTextureOffset("_BaseMap");
            block.SetVector("_GrassMap_ST", new Vector4(scale.x, scale.y, offset.x, offset.y));
            block.SetColor("_GrassTintA", ground.GetColor("_TintA"));
            block.SetColor("_GrassTintB", ground.GetColor("_TintB"));
            block.SetFloat("_GrassVariationScale", ground.GetFloat("_VariationScale"));
            block.SetFloat("_GrassGranulation", ground.GetFloat("_Granulation"));
            block.SetFloat("_GrassSaturation", ground.GetFloat("_Saturation"));
            // Edge snow is always switched off for blocks configured here.
            block.SetFloat("_EdgeSnow", 0f);
        }

        public void Dispose()
        {
            // Only materials built by this class are released; ones loaded from Resources are left
            // alone. References callers still hold to owned materials point at released materials.
            // The caches are cleared so later Get calls rebuild.
            foreach (Material material in owned) GreyboxMaterials.Release(material);
            owned.Clear();
            cache.Clear();
            seasonalCache.Clear();
            faded.Clear();
        }
    }

    /// <summary>
    /// Holds either a surface or a literal colour. Whichever constructor is used leaves the other
    /// field null.
    /// </summary>
    public readonly struct ModelMaterial
    {
        public readonly EnvironmentSurface? Surface;
        public readonly string Color;

        public ModelMaterial(EnvironmentSurface surface)
        {
            Surface = surface;
            Color = null;
        }

        public ModelMaterial(string color)
        {
            Surface = null;
            Color = color;
        }
    }
}
