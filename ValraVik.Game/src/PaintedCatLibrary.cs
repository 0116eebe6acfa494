using System;
using System.Collections.Generic;
using ValraVik.Character;
using ValraVik.Core;
using Newtonsoft.Json;
using UnityEngine;

namespace ValraVik.Game
{
    public sealed class PaintedCatClip
    {
        public string Clip { get; set; }
        public string Facing { get; set; }
        public string Variant { get; set; }
        [JsonIgnore]
        public bool Overall => Variant == "overall";
        public string Texture { get; set; }
        public int Frames { get; set; }
        public double Fps { get; set; }
        public bool Loop { get; set; }
        public int CellWidth { get; set; }
        public int CellHeight { get; set; }
        public float PivotX { get; set; }
        public float PivotY { get; set; }
        public float PixelsPerUnit { get; set; }
        public bool Accessories { get; set; }
        public float[][] Anchors { get; set; }
        // Per-frame grasp points ([x,y] texture pixels, bottom-left
        // origin, like Anchors).
        public float[][] Holds { get; set; } = Array.Empty<float[]>();
        public float[][] Tips { get; set; } = Array.Empty<float[]>();
        // Runtime-only, never serialized: the loaded frames.
        [JsonIgnore]
        public Sprite[] Sprites { get; internal set; }
        [JsonIgnore]
        public CatFacing View => PaintedCatLibrary.FacingId(Facing);
        [JsonIgnore]
        public double Duration => Frames / Fps;

        /// <summary>
        /// Returns the head square in cell pixels. For example, with points (40,60) and (60,60) in
        /// a 100x100 cell: center (50,60), span 20 gives 26, edge limit 2*40 = 80, so the result is
        /// Rect(37,47,26,26). frame must lie in [0, Frames).
        /// </summary>
        public Rect HeadCrop(int frame = 0)
        {
            // No anchors: the whole cell.
            if (Anchors == null)
            {
                return new Rect(0f, 0f, CellWidth, CellHeight);
            }

            var anchors = Anchors[frame];
            float cx = Math.Max(
                0f, Math.Min(CellWidth, (anchors[0] + anchors[4]) * 0.5f));
            float cy = Math.Max(
                0f, Math.Min(CellHeight, (anchors[1] + anchors[5]) * 0.5f));
            // The crop centers on the head center, sized from the eye
            // span and clamped to stay inside the cell.
            float headPx = Mathf.Min(
                1.3f * Mathf.Sqrt(
                    (anchors[0] - anchors[4]) * (anchors[0] - anchors[4])
                    + (anchors[1] - anchors[5]) * (anchors[1] - anchors[5])),
                2f * Math.Min(
                    Math.Min(cx, CellWidth - cx),
                    Math.Min(cy, CellHeight - cy)));
            return new Rect(
                cx - headPx * 0.5f, cy - headPx * 0.5f, headPx, headPx);
        }
    }

    public sealed class PaintedAccessoryView
    {
        public string Texture { get; set; }
        public float PixelsPerUnit { get; set; }
        public float PivotX { get; set; }
        public float PivotY { get; set; }
        [JsonIgnore]
        public Sprite Sprite { get; internal set; }
    }

    // The data definition of a produce look. Width/Height pin the
    // committed texture to its manifest entry.
    public sealed class PaintedProduce
    {
        public string Texture { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string Motion { get; set; }
        public float PivotX { get; set; } = 0.5f;
        public float PivotY { get; set; } = 0.5f;
        public float PixelsPerUnit { get; set; } = 190f;
        // Runtime-only, never serialized: the loaded sprite.
        [JsonIgnore]
        public Sprite Sprite { get; internal set; }
    }

    public sealed class PaintedCatAccessory
    {
        public string Id { get; set; }
        public string Profession { get; set; }
        public int Tier { get; set; }
        public string Slot { get; set; }
        // The body anchor it rides: top, neck or eyes.
        public string Anchor { get; set; }
        public float Offset { get; set; }
        public bool Tint { get; set; }
        public Dictionary<string, PaintedAccessoryView> Views { get; set; }

        /// <summary>
        /// Returns null when the accessory has no Views or no key for this facing.
        /// </summary>
        public PaintedAccessoryView For(CatFacing facing) =>
            Views is not null
            && Views.TryGetValue(
                PaintedCatLibrary.FacingName(facing), out PaintedAccessoryView view)
                ? view
                : null;
    }

    public static class PaintedHarvest
    {
        static readonly string[] Pull =
        {
            "carrot", "radish", "potato", "onion",
        };
        static readonly string[] Pick =
        {
            "lettuce", "tomato", "strawberry", "corn",
            "sunflower", "wheat",
        };
        static readonly string[] Lift =
        {
            "pumpkin", "watermelon",
        };
        static readonly string[] Reach = { "apple", "cherry", "orange" };

        /// <summary>
        /// Any motion other than pull, lift or reach, including null, gets the pick list.
        /// </summary>
        public static IReadOnlyList<string> ProductsFor(string motion) =>
            motion == "pull"
                ? Pull
                : motion == "lift"
                    ? Lift
                    : motion == "reach"
                        ? Reach
                        : Pick;

        public static bool IsMotion(string motion) =>
            motion == "pull" || motion == "pick"
            || motion == "lift" || motion == "reach";

        /// <summary>
        /// Unlisted crops, including null, count as pick.
        /// </summary>
        public static string MotionFor(string crop)
        {
            switch (crop)
            {
                case "carrot":
                case "radish":
                case "potato":
                case "onion":
                    return "pull";
                case "pumpkin":
                case "watermelon":
                    return "lift";
                // The orchard trees' fruit.
                case "apple":
                case "cherry":
                case "orange":
                    return "reach";
                default:
                    return "pick";
            }
        }

        public static string ClipForProduct(string crop)
        {
            switch (MotionFor(crop))
            {
                case "pull":
                    return "harvest_pull";
                case "lift":
                    return "harvest_lift";
                case "reach":
                    return "harvest_reach";
                default:
                    return "harvest_pick";
            }
        }

        public static bool KnownProduct(string crop) =>
            crop is not null
            && (Array.IndexOf(Pull, crop) >= 0 || Array.IndexOf(Pick, crop) >= 0
                || Array.IndexOf(Lift, crop) >= 0
                || Array.IndexOf(Reach, crop) >= 0);

        public static bool IsClip(string clip) =>
            clip == "harvest_pull" || clip == "harvest_pick"
            || clip == "harvest_lift" || clip == "harvest_reach";

        // A held product shows only on a harvest clip with a hold for
        // this frame and a loaded sprite.
        public static bool Visible(
            PaintedCatClip clip, int frame, bool hasSprite)
        {
            // An empty Holds array or a null entry for the frame hides the product.
            return hasSprite && clip is not null && IsClip(clip.Clip)
                && clip.Holds is not null
                && frame >= 0 && frame < clip.Holds.Length
                && clip.Holds[frame] is not null;
        }

        // A hold ([x,y], bottom-left origin) as the local offset the
        // renderer adds to the cat transform.
        public static Vector2 LocalOffset(
            PaintedCatClip clip, float[] hold, bool mirror)
        {
            // The pivot is converted to cell pixels so the hold is measured from it. For example,
            // a 128x128 cell with pivot (0.5,0) at 100 ppu and hold (90,40) gives (0.26,0.4), or
            // (-0.26,0.4) mirrored.
            float cellPivotX = clip.PivotX * clip.CellWidth;
            float cellPivotY = clip.PivotY * clip.CellHeight;
            float right =
                (hold[0] - cellPivotX) / clip.PixelsPerUnit;
            float up =
                (hold[1] - cellPivotY) / clip.PixelsPerUnit;
            return new Vector2(mirror ? -right : right, up);
        }

        // The product a harvest pose carries at this cell: crop cells name
        // it directly; trees use their resource type's Fruit.
        public static string ProductAt(
            FarmState state, HelperState cat, FarmRules rules)
        {
            if (cat.Activity != Activity.Harvest || cat.Task is null
                || cat.Task.CellIndex < 0
                || cat.Task.CellIndex >= state.Cells.Count)
            {
                return null;
            }

            CellState cell = state.Cells[cat.Task.CellIndex];
            if (cell.Crop is not null)
            {
                return cell.Crop.CropId;
            }

            if (cell.Resource is not null
                && cell.Resource.Kind == ResourceKind.Tree)
            {
                return rules.Tree(cell.Resource.Type)?.Fruit;
            }

            return cat.Task.CropId;
        }
    }

    public sealed class PaintedCatLibrary
    {
        static PaintedCatLibrary runtime;
        static bool attempted;
        public const string ResourcePath = "Cats/Painted/";
        public const bool HatsPlaced = false;

        sealed class Manifest
        {
            public PaintedCatClip[] Clips { get; set; }
            public PaintedCatAccessory[] Accessories { get; set; }
            public Dictionary<string, PaintedProduce> Produce { get; set; }
        }

        public IReadOnlyList<PaintedCatClip> Clips { get; }
        public IReadOnlyList<PaintedCatAccessory> Accessories { get; }
        public IReadOnlyDictionary<string, PaintedProduce> Produce { get; }
        public Material Material { get; private set; }
        // Null when the silhouette shader is missing or unsupported.
        public Material SilhouetteMaterial { get; private set; }
        readonly Dictionary<string, PaintedCatClip[]> clips =
            new Dictionary<string, PaintedCatClip[]>(StringComparer.Ordinal);
        readonly Dictionary<string, PaintedCatAccessory> accessories =
            new Dictionary<string, PaintedCatAccessory>(StringComparer.Ordinal);
        readonly List<PaintedCatAccessory> heads =
            new List<PaintedCatAccessory>();
        readonly Dictionary<string, PaintedCatClip[]> overallClips =
            new Dictionary<string, PaintedCatClip[]>(StringComparer.Ordinal);
        readonly Dictionary<(CatJob, int), PaintedCatAccessory> hats =
            new Dictionary<(CatJob, int), PaintedCatAccessory>();

        PaintedCatLibrary(Manifest manifest)
        {
            Clips = manifest.Clips ?? Array.Empty<PaintedCatClip>();
            Accessories = manifest.Accessories ?? Array.Empty<PaintedCatAccessory>();
            Produce = manifest.Produce
                ?? new Dictionary<string, PaintedProduce>(StringComparer.Ordinal);
            foreach (PaintedCatClip clip in Clips)
            {
                if (clip is null || string.IsNullOrWhiteSpace(clip.Clip)
                    || string.IsNullOrWhiteSpace(clip.Texture)
                    || clip.Frames <= 0 || clip.Fps <= 0
                    || double.IsNaN(clip.Fps) || double.IsInfinity(clip.Fps)
                    || clip.CellWidth <= 0 || clip.CellHeight <= 0
                    || clip.PixelsPerUnit <= 0
                    || !ValidPivot(clip.PivotX, clip.PivotY))
                {
                    throw new FormatException("Invalid painted cat clip.");
                }

                // Variant: absent, "base" or "overall".
                int view = (int)clip.View;
                if (clip.Variant != null && clip.Variant != "base"
                    && clip.Variant != "overall")
                {
                    throw new FormatException(
                        "Unknown painted variant: " + clip.Variant);
                }

                // Overall clips live in their own table, so a base clip and an overall clip may
                // share a name and facing without counting as duplicates.
                Dictionary<string, PaintedCatClip[]> byClip =
                    clip.Overall ? overallClips : clips;
                if (!byClip.TryGetValue(clip.Clip, out PaintedCatClip[] views))
                {
                    // One slot per facing, indexed by the CatFacing value. Find relies on this
                    // three-slot layout.
                    byClip.Add(clip.Clip, views = new PaintedCatClip[3]);
                }

                if (views[view] is not null)
                {
                    throw new FormatException(
                        "Duplicate painted clip/facing: " + clip.Clip + "/"
                        + clip.Facing);
                }

                if (clip.Anchors is not null)
                {
                    if (clip.Anchors.Length != clip.Frames)
                    {
                        throw new FormatException(
                            "Anchor count differs from frame count: " + clip.Clip);
                    }
                    foreach (float[] anchors in clip.Anchors)
                    {
                        // Each frame needs exactly seven finite values. HeadCrop reads indices 0,
                        // 1, 4 and 5, and because the count equals Frames, any frame in [0,
                        // Frames) is valid.
                        if (anchors is null || anchors.Length != 7
                            || Array.Exists(
                                anchors, v => float.IsNaN(v) || float.IsInfinity(v)))
                        {
                            throw new FormatException(
                                "Invalid painted cat anchor: " + clip.Clip);
                        }
                    }
                }

                // Absent holds mean none; present ones must match the
                // frame count. A null entry is a frame without a hold.
                if (clip.Holds is null)
                {
                    clip.Holds = Array.Empty<float[]>();
                }
                // An empty array is allowed at any frame count. Visible and Holds then report no
                // hold on every frame.
                if (clip.Holds.Length != 0 && clip.Holds.Length != clip.Frames)
                {
                    throw new FormatException(
                        "Hold count differs from frame count: " + clip.Clip);
                }
                foreach (float[] hold in clip.Holds)
                {
                    if (hold is not null && (hold.Length != 2
                        || Array.Exists(
                            hold, v => float.IsNaN(v) || float.IsInfinity(v))))
                    {
                        throw new FormatException(
                            "Invalid painted cat hold: " + clip.Clip);
                    }
                }
                if (clip.Tips is null)
                {
                    clip.Tips = Array.Empty<float[]>();
                }
                if (clip.Tips.Length != 0 && clip.Tips.Length != clip.Frames)
                {
                    throw new FormatException(
                        "Tip count differs from frame count: " + clip.Clip);
                }
                foreach (float[] tip in clip.Tips)
                {
                    // Unlike holds, a null tip entry rejects the manifest.
                    if (tip is null || tip.Length != 2
                        || Array.Exists(
                            tip, v => float.IsNaN(v) || float.IsInfinity(v)))
                    {
                        throw new FormatException(
                            "Invalid painted cat tip: " + clip.Clip);
                    }
                }

                views[view] = clip;
            }

            foreach (KeyValuePair<string, PaintedProduce> entry in Produce)
            {
                PaintedProduce produce = entry.Value;
                // The texture must be a bare resource name with no folder, extension or drive
                // separator, because it is appended straight to ResourcePath. The negated
                // comparison also rejects a NaN PixelsPerUnit.
                if (string.IsNullOrWhiteSpace(entry.Key) || produce is null
                    || string.IsNullOrWhiteSpace(produce.Texture)
                    || produce.Texture.IndexOfAny(new[] { '/', '\\', '.', ':' }) >= 0
                    || produce.Width <= 0 || produce.Height <= 0
                    || !(produce.PixelsPerUnit > 0f)
                    || float.IsInfinity(produce.PixelsPerUnit)
                    || !ValidPivot(produce.PivotX, produce.PivotY)
                    || !PaintedHarvest.IsMotion(produce.Motion))
                {
                    throw new FormatException(
                        "Invalid painted produce: " + entry.Key);
                }
            }

            foreach (PaintedCatAccessory accessory in Accessories)
            {
                if (accessory is null || string.IsNullOrWhiteSpace(accessory.Id)
                    || accessories.ContainsKey(accessory.Id)
                    || (accessory.Slot != "head" && accessory.Slot != "neck")
                    || (accessory.Anchor != "top" && accessory.Anchor != "eyes"
                        && accessory.Anchor != "neck"))
                {
                    throw new FormatException("Invalid painted accessory.");
                }

                // A JSON OBJECT: silent views are ABSENT keys and a key
                // outside {front,side,back} refuses the whole manifest.
                if (accessory.Views is not null)
                {
                    foreach (KeyValuePair<string, PaintedAccessoryView> entry
                        in accessory.Views)
                    {
                        // Called only for its throw: a view key other than front, side or back
                        // rejects the whole manifest.
                        FacingId(entry.Key);
                        if (entry.Value is null
                            || string.IsNullOrWhiteSpace(entry.Value.Texture)
                            || entry.Value.PixelsPerUnit <= 0
                            || !ValidPivot(
                                entry.Value.PivotX, entry.Value.PivotY))
                        {
                            throw new FormatException(
                                "Invalid painted accessory view: " + accessory.Id);
                        }
                    }
                }

                accessories.Add(accessory.Id, accessory);
                // Only profession-free head pieces enter the random pool that HeadFor draws from.
                if (accessory.Slot == "head" && string.IsNullOrEmpty(accessory.Profession))
                {
                    heads.Add(accessory);
                }

                if (!string.IsNullOrEmpty(accessory.Profession))
                {
                    // Profession is matched against the lowercased enum name. For example, a
                    // CatJob named Herder matches "herder".
                    foreach (CatJob job in Enum.GetValues(typeof(CatJob)))
                    {
                        if (job == CatJob.None || JobName(job) != accessory.Profession)
                        {
                            continue;
                        }

                        // A tier of zero or less is stored as tier 1. A later accessory with the
                        // same job and tier replaces an earlier one. Tiers above 3 are stored, but
                        // HatFor never looks above 3.
                        int tier = accessory.Tier > 0 ? accessory.Tier : 1;
                        hats[(job, tier)] = accessory;
                    }
                }
            }

            // A foreman tier without its own piece shares the herder's.
            for (int tier = 1; tier <= 3; tier++)
            {
                if (!hats.ContainsKey((CatJob.None, tier))
                    && hats.TryGetValue((CatJob.Rancher, tier), out var shared))
                {
                    hats[(CatJob.None, tier)] = shared;
                }
            }

            // Ordinal sort by Id makes HeadFor's pick depend only on the seed and the ids, not on
            // manifest order.
            heads.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
        }

        static bool ValidPivot(float x, float y) => x >= 0f && x <= 1f
            && y >= 0f && y <= 1f;

        public static PaintedCatLibrary Parse(string json)
        {
            try
            {
                // A JSON null deserializes to null and is refused here. JsonException is rewrapped
                // so callers catch only FormatException.
                return new PaintedCatLibrary(
                    JsonConvert.DeserializeObject<Manifest>(json)
                    ?? throw new FormatException("Empty painted manifest."));
            }
            catch (JsonException error)
            {
                throw new FormatException("Invalid painted manifest JSON.", error);
            }
        }

        public static string FacingName(CatFacing facing) =>
            facing == CatFacing.Side ? "side"
            : facing == CatFacing.Back ? "back" : "front";

        public static CatFacing FacingId(string facing) =>
            facing == "front" ? CatFacing.Front
            : facing == "back" ? CatFacing.Back
            : facing == "side" ? CatFacing.Side
            : throw new FormatException("Unknown painted facing: " + facing);

        static readonly string[] LaunchArguments =
            Environment.GetCommandLineArgs();

        /// <summary>
        /// Painted is the default. Only the first "-catStyle" counts, and only when it is followed
        /// by "rig" in any case. A trailing "-catStyle" with no value keeps painted.
        /// </summary>
        public static bool WantsPainted(string[] args)
        {
            int index = Array.IndexOf(args, "-catStyle");
            return index < 0 || index + 1 >= args.Length
                || !string.Equals(args[index + 1], "rig", StringComparison.OrdinalIgnoreCase);
        }

        public static bool UsePainted(string[] args, bool dataAvailable) =>
            dataAvailable && WantsPainted(args);

        /// <summary>
        /// Maps a game action to a clip name. Unlisted actions fall to "idle". Pounce plays
        /// harvest, and drop, carry_meat and carry_jar play carry.
        /// </summary>
        public static string ClipFor(string action)
        {
            switch (action)
            {
                case "pounce":
                    return "harvest";
                case "shoo":
                case "point":
                    return action;
                case "drop":
                    return "carry";
                // Action names that already name a clip.
                case "walk":
                case "run":
                case "carry":
                case "carry_log":
                case "plow":
                case "plant":
                case "weed":
                case "harvest":
                case "water":
                case "harvest_pull":
                case "harvest_pick":
                case "harvest_lift":
                case "harvest_reach":
                case "paint":
                case "clear":
                case "chop":
                case "quarry":
                case "hammer":
                case "eat":
                case "sleep":
                case "lifted":
                case "dropped":
                case "wave":
                case "trip":
                    return action;
                case "shake_off":
                case "catch_snow":
                case "eat_table":
                case "bristle":
                case "ko":
                case "ko_fall":
                case "merchant_walk":
                case "merchant_sell":
                    return action;
                default:
                    return action == "feed" || action == "collect_eggs"
                        || action == "milk" || action == "carry_hen"
                        || action == "lead" || action == "shear"
                        ? action
                        : action == "carry_meat"
                        || action == "carry_jar"
                        ? "carry"
                        : action == "carry_goods"
                        || action == "fish"
                        || action == "honey"
                        || action == "fertilise"
                        || action == "crank"
                        ? action
                        : "idle";
            }
        }

        PaintedCatClip Find(string clip, CatFacing facing,
            bool overall = false)
        {
            if (!(overall ? overallClips : clips).TryGetValue(
                    clip, out PaintedCatClip[] views))
            {
                return null;
            }

            // Bristle's back view uses the front strip.
            if (clip == "bristle" && facing == CatFacing.Back)
            {
                facing = CatFacing.Front;
            }

            // Fallback order is the requested facing, then side, front and back. The result is
            // null only when every slot is empty, which happens after the loader clears strips
            // whose textures failed.
            return views[(int)facing] ?? views[(int)CatFacing.Side]
                ?? views[(int)CatFacing.Front] ?? views[(int)CatFacing.Back];
        }

        public PaintedCatClip Resolve(string action, CatFacing facing) =>
            Resolve(action, facing, false);

        // uniform: prefer the overall variant of the same clip and
        // facing, falling back to the base strips.
        public PaintedCatClip Resolve(
            string action, CatFacing facing, bool uniform)
        {
            PaintedCatClip clip = uniform ? Find(
                    ClipFor(action), facing, true) : null;
            if (clip is null)
            {
                clip = Find(ClipFor(action), facing);
            }
            if (clip is null && action == "paint")
            {
                clip = uniform ? Find("hammer", facing, true) : null;
                if (clip is null)
                {
                    clip = Find("hammer", facing);
                }
            }
            if (clip is null && action == "shake_off")
            {
                // Always the front base strip, whatever the facing or uniform.
                clip = Find("wave", CatFacing.Front);
            }
            // Actions without a strip of their own borrow a related one.
            if (clip is null)
            {
                string fallback = RancherFallback(action);
                if (fallback is not null)
                {
                    clip = uniform ? Find(fallback, facing, true) : null;
                    if (clip is null)
                    {
                        clip = Find(fallback, facing);
                    }
                }
            }
            if (clip is null && PaintedHarvest.IsClip(action))
            {
                clip = uniform ? Find("harvest", facing, true) : null;
                if (clip is null)
                {
                    clip = Find("harvest", facing);
                }
            }
            // Final fallback: the idle clip, then any clip at all.
            if (clip is null)
            {
                clip = uniform ? Find("idle", facing, true) : null;
                if (clip is null)
                {
                    // FirstClip scans base clips only, never overall ones.
                    clip = Find("idle", facing) ?? FirstClip();
                }
            }

            return clip;
        }

        // A rancher action with no strip of its own borrows a related
        // one: feeding waters, collecting/milking/shearing harvests,
        // carrying a hen or goods carries, leading walks.
        public static string RancherFallback(string action)
        {
            // Names not listed here return null, so Resolve skips this step for them.
            return action == "feed" ? "water"
                : action == "collect_eggs" || action == "milk"
                    || action == "shear" ? "harvest"
                : action == "carry_hen" ? "carry"
                : action == "lead" ? "walk"
                : action == "carry_goods" ? "carry"
                : null;
        }

        // One product's look; null when the product is unknown or has
        // no entry.
        public PaintedProduce Product(string id)
        {
            // Both conditions must hold: the id must be in PaintedHarvest's lists and have a
            // manifest entry. Manifest entries for other ids are never returned.
            return PaintedHarvest.KnownProduct(id)
                && Produce.TryGetValue(id, out PaintedProduce produce)
                ? produce : null;
        }

        public bool HasUniforms => hats.Count > 0;

        // A missing tier falls back to the next lower one.
        public PaintedCatAccessory HatFor(CatJob job, int tier = 1)
        {
            // A requested tier above 3 starts at 3. A tier of zero or less skips the loop and
            // returns null. For example, tier 5 with only tier 1 registered returns the tier 1
            // piece.
            for (int rung = Math.Min(3, tier); rung >= 1; rung--)
            {
                if (hats.TryGetValue((job, rung), out PaintedCatAccessory hat))
                {
                    return hat;
                }
            }
            return null;
        }

        public static string JobName(CatJob job) =>
            job.ToString().ToLowerInvariant();

        PaintedCatClip FirstClip()
        {
            foreach (PaintedCatClip[] views in clips.Values)
            {
                foreach (PaintedCatClip clip in views)
                {
                    if (clip is not null)
                    {
                        return clip;
                    }
                }
            }
            return null;
        }

        public static PaintedCatLibrary Current => runtime;
        public PaintedCatAccessory Accessory(string id)
        {
            return accessories.TryGetValue(id, out PaintedCatAccessory accessory)
                ? accessory : null;
        }

        // Deterministic by seed: about half of the non-foreman cats get
        // one of the profession-free head pieces.
        public PaintedCatAccessory HeadFor(int seed, bool foreman)
        {
            // Bit 0 of the hash decides whether the cat wears a piece at all, and the remaining
            // bits pick it. For example, hash 7 with two heads gives bit 0 set and (7 >> 1) % 2 =
            // 1, so heads[1].
            uint hash = PaintedCatPalette.Hash(seed, 1103515245u);
            return !foreman && heads.Count != 0 && (hash & 1u) != 0u
                ? heads[(int)((hash >> 1) % (uint)heads.Count)]
                : null;
        }

        public static PaintedCatLibrary LoadRuntime()
        {
            // Set before any work, so a failed or declined load is not retried until ResetRuntime.
            // Later calls return the cached result, which may be null.
            if (attempted)
            {
                return runtime;
            }

            attempted = true;
            if (!WantsPainted(LaunchArguments))
            {
                return null;
            }

            TextAsset text = Resources.Load<TextAsset>(ResourcePath + "clips");
            if (text == null)
            {
                Debug.LogWarning("Painted cats: clips.json missing; using the rig.");
                return null;
            }

            PaintedCatLibrary library = null;
            try
            {
                library = Parse(text.text);
                foreach (PaintedCatClip clip in library.Clips)
                {
                    var sheet =
                        Resources.Load<Texture2D>(ResourcePath + clip.Texture);
                    if (sheet == null
                        || (long)clip.Frames * clip.CellWidth > sheet.width
                        || clip.CellHeight > sheet.height)
                    {
                        Debug.LogWarning(
                            "Painted cats: missing/undersized strip " + clip.Texture);
                        (clip.Overall ? library.overallClips : library.clips)[
                            clip.Clip][(int)clip.View] = null;
                        continue;
                    }

                    var sprites = new Sprite[clip.Frames];
                    for (int i = 0; i < clip.Frames; i++)
                    {
                        sprites[i] = Sprite.Create(
                            sheet, new Rect(i * clip.CellWidth, 0, clip.CellWidth,
                            clip.CellHeight), new Vector2(clip.PivotX, clip.PivotY),
                            clip.PixelsPerUnit, 0, SpriteMeshType.FullRect);
                    }
                    clip.Sprites = sprites;
                }

                // Without any loaded base clip, fall back to the rig.
                if (!UsePainted(LaunchArguments, library.FirstClip() is not null))
                {
                    library.Dispose();
                    return null;
                }

                foreach (PaintedCatAccessory accessory in library.Accessories)
                {
                    if (accessory.Views is null)
                    {
                        continue;
                    }
                    foreach (PaintedAccessoryView view in accessory.Views.Values)
                    {
                        var atlas =
                            Resources.Load<Texture2D>(ResourcePath + view.Texture);
                        // A missing accessory texture leaves that view's Sprite null instead of
                        // failing the load.
                        if (atlas == null)
                        {
                            continue;
                        }

                        view.Sprite = Sprite.Create(
                            atlas, new Rect(0, 0, atlas.width, atlas.height),
                            new Vector2(view.PivotX, view.PivotY),
                            view.PixelsPerUnit, 0, SpriteMeshType.FullRect);
                    }
                }

                // One look per product; a dimension mismatch leaves the
                // product without a sprite.
                foreach (PaintedProduce produce in library.Produce.Values)
                {
                    var atlas = Resources.Load<Texture2D>(
                        ResourcePath + produce.Texture);
                    // Width and Height must equal the texture size exactly, or the product keeps a
                    // null Sprite.
                    if (atlas != null && atlas.width == produce.Width
                        && atlas.height == produce.Height)
                    {
                        produce.Sprite = Sprite.Create(
                            atlas, new Rect(0, 0, atlas.width, atlas.height),
                            new Vector2(produce.PivotX, produce.PivotY),
                            produce.PixelsPerUnit, 0, SpriteMeshType.FullRect);
                    }
                }

                // The shader is the last gate: a failure disposes the
                // sprites loaded above before falling back to the rig.
                Shader shader = Resources.Load<Shader>("Shaders/FarmCatPaint");
                if (shader == null || !shader.isSupported)
                {
                    Debug.LogWarning(
                        "Painted cats: shader unavailable; using the rig.");
                    library.Dispose();
                    return null;
                }

                library.Material = new Material(shader)
                {
                    name = "Shared painted cat (runtime)", hideFlags = HideFlags.DontSave,
                };

                // A missing or unsupported silhouette shader leaves
                // SilhouetteMaterial null.
                Shader sil = Resources.Load<Shader>(
                    "Shaders/FarmCatSilhouette");
                if (sil != null && sil.isSupported)
                {
                    library.SilhouetteMaterial = new Material(sil)
                    {
                        name = "Painted cat silhouette (runtime)",
                        hideFlags = HideFlags.DontSave,
                    };
                }
                // Published only after every gate passes, so Current is never a half-built
                // library.
                runtime = library;
            }
            catch (FormatException error)
            {
                // Null when Parse itself threw, because nothing was loaded yet.
                library?.Dispose();
                Debug.LogWarning("Painted cats: " + error.Message + " Using the rig.");
            }
            return runtime;
        }

        void Dispose()
        {
            foreach (PaintedCatClip clip in Clips)
            {
                if (clip.Sprites is not null)
                {
                    foreach (Sprite sprite in clip.Sprites)
                    {
                        GreyboxMaterials.Release(sprite);
                    }
                }
            }

            foreach (PaintedCatAccessory accessory in Accessories)
            {
                if (accessory.Views is not null)
                {
                    foreach (PaintedAccessoryView view in accessory.Views.Values)
                    {
                        GreyboxMaterials.Release(view.Sprite);
                    }
                }
            }

            foreach (PaintedProduce produce in Produce.Values)
            {
                GreyboxMaterials.Release(produce.Sprite);
            }

            GreyboxMaterials.Release(Material);
            GreyboxMaterials.Release(SilhouetteMaterial);
        }

        // The catalog holds loaded sprites and materials; reset them
        // when the runtime starts so the next load rebuilds them.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetRuntime()
        {
            runtime?.Dispose();
            runtime = null;
            attempted = false;
        }
    }

    public static class PaintedRanchGoods
    {
        public const float Height = 0.3f;

        public static bool Holds(PaintedCatClip clip, int frame)
        {
            return clip is not null && clip.Holds is not null
                && frame >= 0 && frame < clip.Holds.Length
                && clip.Holds[frame] is not null;
        }
    }
}
