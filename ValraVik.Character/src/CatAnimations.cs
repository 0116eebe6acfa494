using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValraVik.Character
{
    /// <summary>
    /// Facings is indexed by (int)CatFacing, so facing values must stay within 0 to 2.
    /// </summary>
    public sealed class CatAnimation
    {
        public string Id, SpanishName;
        public readonly AnimationClip[] Facings = new AnimationClip[3];
    }

    /// <summary>
    /// Groups the controller's clips into one CatAnimation per id, using clip names of the form
    /// "&lt;id&gt;_&lt;facing&gt;".
    /// </summary>
    public sealed class CatAnimationLibrary
    {
        public readonly List<CatAnimation> Clips = new List<CatAnimation>();
        public CatAnimationLibrary(RuntimeAnimatorController controller)
        {
            // A null controller gives an empty library instead of an exception.
            if (controller == null) return;
            // Distinct drops clips the controller lists more than once. The ordinal sort by name
            // keeps the order of Clips the same on every run.
            foreach (var clip in controller.animationClips.Distinct().OrderBy(c => c.name, StringComparer.Ordinal))
            {
                // Splitting at the last underscore lets ids contain underscores: "walk_fast_right"
                // gives id "walk_fast" and facing Right.
                var underscore = clip.name.LastIndexOf('_');
                // Names with no underscore, an underscore at index 0, or a suffix that does not
                // parse as a CatFacing are skipped. The suffix match ignores case.
                if (underscore < 1 || !Enum.TryParse(clip.name.Substring(underscore + 1), true, out CatFacing facing)) continue;
                var id = clip.name.Substring(0, underscore); var group = Find(id);
                // The first clip of a new id creates its group. Later facings of the same id fill
                // that same entry.
                if (group == null) { group = new CatAnimation { Id = id, SpanishName = Label(id) }; Clips.Add(group); }
                group.Facings[(int)facing] = clip;
            }
        }
        /// <summary>
        /// Linear search by exact id. Returns null when the id is absent.
        /// </summary>
        public CatAnimation Find(string id) => Clips.Find(c => c.Id == id);
        /// <summary>
        /// Maps an animation id to its Spanish label. The two arrays are parallel, so a new entry
        /// must go at the same position in both. An unknown id is returned unchanged as its own
        /// label.
        /// </summary>
        static string Label(string id)
        {
            var ids = new[] { "idle", "walk", "run", "sleep", "eat", "carry", "drop", "water", "plow", "plant", "harvest", "wave", "trip", "angry" };
            var names = new[] { "Reposo", "Caminar", "Correr", "Dormir", "Comer", "Transportar", "Soltar", "Regar", "Arar", "Plantar", "Cosechar", "Saludar", "Tropezar", "Enfadarse" };
            var position = Array.IndexOf(ids, id); return position < 0 ? id : names[position];
        }
    }

    public static class CatCatalogDefaults
    {
        /// <summary>
        /// Each choice is "id:label", split at the first colon. Labels may contain colons, but
        /// every choice must contain one.
        /// </summary>
        static void Add(CatPartCatalog cat, string slot, params string[] choices)
        {
            foreach (var choice in choices)
            {
                var separator = choice.IndexOf(':');
                cat.Options.Add(new CatPartOption { Slot = slot, Id = choice.Substring(0, separator), SpanishName = choice.Substring(separator + 1) });
            }
        }
        /// <summary>
        /// The order of Add calls sets the order of Options. GetOption falls back to a slot's first
        /// option, so the first entry per slot matters.
        /// </summary>
        public static CatPartCatalog Create()
        {
            var cat = ScriptableObject.CreateInstance<CatPartCatalog>();
            Add(cat, "body", "round:Redondo", "standard:Normal", "slim:Delgado");
            Add(cat, "head", "round:Redonda", "wide:Ancha", "small:Pequeña");
            Add(cat, "ears", "pointy:Puntiagudas", "round:Redondas", "folded:Dobladas", "big:Grandes");
            Add(cat, "eyes", "big:Grandes", "sleepy:Dormilones", "wide:Separados", "tiny:Pequeñitos");
            Add(cat, "mouth", "smile:Sonrisa", "fangs:Colmillos", "cat:Boquita", "open:Abierta");
            Add(cat, "tail", "curl:Rizada", "stub:Cortita", "fluffy:Esponjosa", "thin:Fina");
            Add(cat, "paws", "standard:Normales", "stubby:Rechonchas");
            Add(cat, "pattern", "none:Liso", "stripes:Rayas", "spots:Manchas", "tuxedo:Esmoquin");
            Add(cat, "hat", "none:Ninguno", "straw:Sombrero de paja", "beanie:Gorro", "flowers:Corona de flores", "skin-stem:Tallo");
            Add(cat, "face", "none:Ninguno", "glasses:Gafas");
            Add(cat, "neck", "none:Ninguno", "bell:Cascabel", "scarf:Bufanda", "bandana:Pañuelo");
            Add(cat, "outfit", "none:Ninguno", "overalls:Overol", "apron:Delantal", "raincoat:Impermeable", "skin-pumpkin:Traje de calabaza");
            // Added after the regular heads, so it is never the head slot's first option. Its
            // "skin-" prefix keeps it out of ForSlot and random picks.
            Add(cat, "head", "skin-pumpkin:Cabeza de calabaza");
            Add(cat, "prop", "wateringCan:Regadera", "hoe:Azada", "seedBag:Bolsa de semillas", "basket:Cesta", "crop:Cosecha", "sickle:Hoz", "axe:Hacha", "pickaxe:Pico", "log:Tronco", "stone:Piedra", "hammer:Martillo");
            foreach (var c in cat.Options)
            {
                // Tail shapes are the same for every facing and only redefine tail2 and tail3.
                // Resolve copies them after the body, so they replace the body's segment rests. A
                // stub tail shortens each segment from .1 to .035.
                if (c.Slot == "tail")
                    foreach (CatFacing f in Enum.GetValues(typeof(CatFacing)))
                        c.Shapes.Add(new CatShapeFacing
                        {
                            Facing = f, Sockets = new List<CatSocketRest>
                            {
                                new CatSocketRest("tail2", 0, c.Id == "stub" ? .035f : .1f) {Rotation=-28},
                                new CatSocketRest("tail3", 0, c.Id == "stub" ? .035f : .1f) {Rotation=-38}
                            }
                        });
                if (c.Slot == "body")
                {
                    // Width scales the limb and tail1 x offsets on every facing except Right,
                    // which uses fixed offsets. Example: a round body puts the legs at ±.09 × 1.18
                    // = ±.106.
                    var width = c.Id == "round" ? 1.18f : c.Id == "slim" ? .8f : 1f;
                    // Stretches generic outfit art to this body: slim gives (.8, 1.05), round
                    // gives (1.18, 1).
                    c.OutfitFit = new Vector2(width, c.Id == "slim" ? 1.05f : 1);
                    foreach (CatFacing f in Enum.GetValues(typeof(CatFacing)))
                    {
                        var right = f == CatFacing.Side;
                        c.Shapes.Add(new CatShapeFacing
                        {
                            Facing = f,
                            Sockets =
                            {
                                new CatSocketRest("chest", 0, .08f),
                                new CatSocketRest("legL", right ? -.055f : -.09f*width, right ? .015f : 0),
                                new CatSocketRest("legR", right ? .035f : .09f*width, 0),
                                new CatSocketRest("armL", right ? -.045f : -.15f*width, .215f),
                                new CatSocketRest("armR", right ? .055f : .15f*width, .215f),
                                new CatSocketRest("handL", .007f, -.085f),
                                new CatSocketRest("handR", .007f, -.085f),
                                new CatSocketRest("tail1", right ? -.12f : .13f*width, .045f) {Rotation=right?80f:-25f},
                                new CatSocketRest("tail2", 0, .1f) {Rotation=-28},
                                new CatSocketRest("tail3", 0, .1f) {Rotation=-38},
                                new CatSocketRest("neck", 0, .235f),
                                new CatSocketRest("head", right ? .025f : 0, .23f) {Scale=Vector2.one*1.12f}
                            }
                        });
                    }
                }
                // Costume heads get no shapes. Resolve takes head sockets from the player's own
                // head option, never from a skin's head.
                if (c.Slot == "head" && !c.Id.StartsWith("skin-", StringComparison.Ordinal))
                {
                    // Example: a small head puts the hat socket at .36 × .84 = .3024, and the ears
                    // at ±.145 × .82 = ±.119 on non-Right facings.
                    var width = c.Id == "wide" ? 1.16f : c.Id == "small" ? .82f : 1; var scale = c.Id == "small" ? .84f : 1;
                    foreach (CatFacing f in Enum.GetValues(typeof(CatFacing)))
                    {
                        var right = f == CatFacing.Side;
                        c.Shapes.Add(new CatShapeFacing
                        {
                            Facing = f,
                            Sockets =
                            {
                                new CatSocketRest("earL", right ? -.065f*width : -.145f*width, .3f*scale){Scale=Vector2.one*(right?.84f:1)},
                                new CatSocketRest("earR", right ? .035f*width : .145f*width, right?.31f*scale:.3f*scale),
                                new CatSocketRest("eyes", right ? .095f : 0, .205f*scale),
                                new CatSocketRest("mouth", right ? .205f : 0, .09f*scale),
                                new CatSocketRest("face", right ? .095f : 0, .205f*scale),
                                new CatSocketRest("hat", 0, .36f*scale)
                            }
                        });
                    }
                }
            }
            cat.SkinSets.Add(new CatSkinSet { Id = "farmer", SpanishName = "Granjero", Cosmetics = { new CatChoice("hat", "straw"), new CatChoice("outfit", "overalls"), new CatChoice("neck", "bandana") } });
            cat.SkinSets.Add(new CatSkinSet { Id = "pumpkin", SpanishName = "Disfraz de calabaza", PartOverrides = { new CatChoice("head", "skin-pumpkin") }, Cosmetics = { new CatChoice("hat", "skin-stem"), new CatChoice("outfit", "skin-pumpkin") } });
            // A missing resource leaves Palettes empty or Rig null. Colours then resolve to white,
            // and layering uses the built-in fallback rules.
            var paletteFile = Resources.Load<TextAsset>("Character/palettes");
            var rigFile = Resources.Load<TextAsset>("Character/rig");
            if (paletteFile != null) cat.Palettes.AddRange(JsonUtility.FromJson<CatPaletteFile>(paletteFile.text).palettes);
            if (rigFile != null) cat.Rig = JsonUtility.FromJson<CatRigDefinition>(rigFile.text);
            return cat;
        }
    }
}
