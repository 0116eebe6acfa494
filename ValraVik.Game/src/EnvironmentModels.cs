using System;
using System.Collections.Generic;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game
{
    /// <summary>
    /// Values are in the space of a spawned model's group (see Measure). Chimney holds data only
    /// when HasChimney is true.
    /// </summary>
    public sealed class ModelMeasurement
    {
        public Bounds Bounds;
        public Bounds Chimney;
        public bool HasChimney;
        public Vector3 SmokeOrigin;
        /// <summary>
        /// LongAxis is 0, 1 or 2 for x, y or z and indexes the Vector3 size.
        /// </summary>
        public float Length => Bounds.size[LongAxis];
        public int LongAxis;
        public Vector3 Direction;
        public Vector3 Start;
    }

    /// <summary>
    /// Loads and measures each model resource once and spawns copies. It keeps their renderers and
    /// seasonal parts so SetSeason can re-apply materials and visibility.
    /// </summary>
    public sealed class EnvironmentModels
    {
        /// <summary>
        /// Resources path of the environment model exports under
        /// Assets/ValraVik/Resources/Models/Environment/*.fbx.
        /// </summary>
        public const string ResourceDirectory = "Models/Environment/";
        public const string AssetDirectory = "Assets/ValraVik/Resources/Models/Environment/";
        public const float CabinYaw = 0f;
        public const float CrateYaw = 0f;
        /// <summary>
        /// Indexed by (int)EnvironmentModel, so the order must follow that enum's values. The
        /// per-model arrays below share this length.
        /// </summary>
        static readonly string[] Names =
        {
            "cabin", "crate", "tree", "fence_post", "fence_rail",
            "carrot", "lettuce", "pumpkin", "rock_a", "rock_b", "rock_c",
            "wheat", "corn", "tomato", "potato", "strawberry", "radish",
            "onion", "sunflower", "watermelon",
            "apple_tree", "cherry_tree", "orange_tree", "pine", "oak", "wildcherry",
            "log", "logpile", "firewood", "quarry", "stone", "stonepile", "hut",
            "campfire", "bridge"
        };

        readonly EnvironmentMaterials environment;
        readonly GreyboxMaterials colors;
        readonly GameObject[] sources = new GameObject[Names.Length];
        readonly ModelMeasurement[] measurements = new ModelMeasurement[Names.Length];
        readonly bool[] loaded = new bool[Names.Length];
        readonly List<Binding> bindings = new();
        readonly Dictionary<Renderer, Binding> byRenderer = new();
        readonly List<Transform> snowParts = new();
        readonly List<Transform> leaves = new();
        readonly List<Transform> blossoms = new();
        /// <summary>
        /// Static, so each unknown material name is warned about once across all instances.
        /// </summary>
        static readonly HashSet<string> warned = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// New spawns take the current season for their materials and for snow, leaves and
        /// blossoms.
        /// </summary>
        Season season = Season.Summer;

        /// <summary>
        /// Per-renderer state. OverrideSurface may replace Entries, and Fixed holds colour
        /// materials only for slots without a surface. Slots is reassigned to the renderer on every
        /// Apply, and Windows exists for the cabin only.
        /// </summary>
        sealed class Binding
        {
            public Renderer Renderer = null!;
            public ModelMaterial[] Entries = Array.Empty<ModelMaterial>();
            public Material[] Fixed = Array.Empty<Material>();
            public Material[] Slots = Array.Empty<Material>();
            public bool[]? Windows;
        }

        public EnvironmentModels(EnvironmentMaterials environment, GreyboxMaterials colors)
        {
            this.environment = environment;
            this.colors = colors;
        }

        public static string ResourcePath(EnvironmentModel model) => ResourceDirectory + Names[(int)model];

        public ModelMeasurement? Measurement(EnvironmentModel model)
        {
            int index = (int)model;
            // The flag is set before loading, so a missing resource is tried once and then keeps
            // returning null.
            if (!loaded[index])
            {
                loaded[index] = true;
                sources[index] = Resources.Load<GameObject>(ResourcePath(model));
                if (sources[index] != null) measurements[index] = Measure(sources[index]!);
            }
            return measurements[index];
        }

        /// <summary>
        /// Instantiate from already-imported assets. Sources are loaded and
        /// measured once per model.
        /// </summary>
        public GameObject? Spawn(EnvironmentModel model, Transform parent)
        {
            // Null when the resource could not be loaded.
            if (Measurement(model) is null) return null;
            var group = new GameObject(Names[(int)model]);
            group.transform.SetParent(parent, false);
            // With worldPositionStays false, the instance keeps its own local pose inside the
            // group, which is the space Measure reports in.
            var instance = UnityEngine.Object.Instantiate(sources[(int)model]!, group.transform, false);
            foreach (var renderer in instance.GetComponentsInChildren<Renderer>(true))
            {
                var slots = renderer.sharedMaterials;
                var entries = new ModelMaterial[slots.Length];
                var fixedMaterials = new Material[slots.Length];
                bool[]? windows = model == EnvironmentModel.Cabin ? new bool[slots.Length] : null;
                for (int index = 0; index < slots.Length; index++)
                {
                    string name = MaterialMap.Normalize(slots[index] == null ? string.Empty : slots[index].name);
                    if (windows is not null) windows[index] = IsWindowMaterial(name);
                    // An unresolved slot still gets Fallback as its entry.
                    if (!MaterialMap.TryResolve(name, model, out var entry) && warned.Add(name))
                        Debug.LogWarning("Unknown environment material: " + name);
                    entries[index] = entry;
                    // Surface slots leave Fixed empty, and Apply picks the seasonal material for
                    // them.
                    if (entry.Surface is null)
                    {
                        bool crop = name.StartsWith("GF_Crop_", StringComparison.OrdinalIgnoreCase)
                            || name.Equals("GF_WindowGlass", StringComparison.OrdinalIgnoreCase);
                        // The imported colour, used only when the entry has no colour of its own
                        // (unmapped GF_Crop_ names). An empty slot reads as white.
                        var color = slots[index] == null ? Color.white
                            : slots[index].HasProperty("_BaseColor") ? slots[index].GetColor("_BaseColor") : slots[index].color;
                        fixedMaterials[index] = entry.Color is null ? colors.Get(color, 0.9f)
                            : colors.Get(entry.Color, crop ? 0.9f : 0.8f);
                    }
                }
                var binding = new Binding { Renderer = renderer, Entries = entries, Fixed = fixedMaterials, Slots = slots, Windows = windows };
                bindings.Add(binding);
                byRenderer[renderer] = binding;
                Apply(binding);
            }
            // Names match exactly after Normalize. Snow is tracked on any model, leaves and
            // blossoms only on Tree, and each starts visible according to the current season.
            foreach (var transform in instance.GetComponentsInChildren<Transform>(true))
            {
                string name = MaterialMap.Normalize(transform.name);
                if (name == "snow")
                {
                    snowParts.Add(transform);
                    transform.gameObject.SetActive(season == Season.Winter);
                }
                if (model == EnvironmentModel.Tree && name == "leaves")
                {
                    leaves.Add(transform);
                    transform.gameObject.SetActive(season != Season.Winter);
                }
                if (model == EnvironmentModel.Tree && name == "blossom")
                {
                    blossoms.Add(transform);
                    transform.gameObject.SetActive(season == Season.Spring);
                }
            }
            return group;
        }

        /// <summary>
        /// Whether a material slot is window glass (tracked for the cabin only).
        /// </summary>
        public static bool IsWindowMaterial(string name) =>
            MaterialMap.Normalize(name).Equals("GF_WindowGlass", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// False for renderers not spawned here, for non-cabin renderers and for slot indices out
        /// of range.
        /// </summary>
        public bool IsWindowSlot(Renderer renderer, int slot) =>
            byRenderer.TryGetValue(renderer, out var binding)
            && binding.Windows is not null && slot >= 0 && slot < binding.Windows.Length
            && binding.Windows[slot];

        /// <summary>
        /// Entries with a surface follow the current season, and the rest use their fixed material.
        /// </summary>
        void Apply(Binding binding)
        {
            for (int index = 0; index < binding.Slots.Length; index++)
                binding.Slots[index] = binding.Entries[index].Surface is { } surface
                    ? environment.Get(surface, season) : binding.Fixed[index];
            // sharedMaterials hands out a copy of the array, so changes take effect only when
            // assigned back.
            binding.Renderer.sharedMaterials = binding.Slots;
        }

        public void SetSeason(Season value)
        {
            season = value;
            // Destroyed renderers are dropped from the registry.
            for (int index = bindings.Count - 1; index >= 0; index--)
            {
                var binding = bindings[index];
                // Unity's == null is true for destroyed objects. The backward loops here let
                // removal skip no entry.
                if (binding.Renderer == null)
                {
                    byRenderer.Remove(binding.Renderer);
                    bindings.RemoveAt(index);
                    continue;
                }
                Apply(binding);
            }
            for (int index = snowParts.Count - 1; index >= 0; index--)
            {
                if (snowParts[index] == null) snowParts.RemoveAt(index);
                else snowParts[index].gameObject.SetActive(value == Season.Winter);
            }
            for (int index = leaves.Count - 1; index >= 0; index--)
            {
                if (leaves[index] == null) leaves.RemoveAt(index);
                else leaves[index].gameObject.SetActive(value != Season.Winter);
            }
            for (int index = blossoms.Count - 1; index >= 0; index--)
            {
                if (blossoms[index] == null) blossoms.RemoveAt(index);
                else blossoms[index].gameObject.SetActive(value == Season.Spring);
            }
        }

        /// <summary>
        /// Apply one seasonal surface to every non-snow slot; snow slots
        /// remain snow.
        /// </summary>
        public void OverrideSurface(Renderer renderer, EnvironmentSurface surface)
        {
            // A renderer given the surface directly below is not registered, so SetSeason does not
            // update it.
            if (byRenderer.TryGetValue(renderer, out var binding))
            {
                for (int index = 0; index < binding.Entries.Length; index++)
                {
                    var entry = binding.Entries[index];
                    if (entry.Surface != EnvironmentSurface.Snow)
                        binding.Entries[index] = new ModelMaterial(surface);
                }
                Apply(binding);
                return;
            }
            // Renderers not spawned here get the surface directly.
            renderer.sharedMaterial = environment.Get(surface, season);
        }

        /// <summary>Bounds enclosing all eight transformed corners of a box.</summary>
        public static Bounds TransformBounds(Bounds bounds, Matrix4x4 matrix)
        {
            // Seeded with the first transformed corner rather than default Bounds, which would
            // also enclose the origin.
            var result = new Bounds(matrix.MultiplyPoint3x4(bounds.min), Vector3.zero);
            for (int corner = 1; corner < 8; corner++)
            {
                // Bits 0, 1 and 2 of corner choose max over min for x, y and z. Corner 5 (binary
                // 101) is (max.x, min.y, max.z).
                var point = new Vector3(
                    (corner & 1) == 0 ? bounds.min.x : bounds.max.x,
                    (corner & 2) == 0 ? bounds.min.y : bounds.max.y,
                    (corner & 4) == 0 ? bounds.min.z : bounds.max.z);
                result.Encapsulate(matrix.MultiplyPoint3x4(point));
            }
            return result;
        }

        /// <summary>
        /// Returns the first match in GetComponentsInChildren order, with the root and inactive
        /// children included.
        /// </summary>
        static Transform? FindSmokeOrigin(Transform root)
        {
            foreach (var transform in root.GetComponentsInChildren<Transform>(true))
                if (MaterialMap.Normalize(transform.name).Equals("smoke_origin", StringComparison.OrdinalIgnoreCase))
                    return transform;
            return null;
        }

        /// <summary>
        /// The result is in world space. A marker in the cabin wins over the measured point.
        /// </summary>
        public static Vector3 ResolveSmokeOrigin(Transform cabin, ModelMeasurement measurement)
        {
            var explicitOrigin = FindSmokeOrigin(cabin);
            return explicitOrigin != null ? explicitOrigin.position : cabin.TransformPoint(measurement.SmokeOrigin);
        }

        /// <summary>
        /// Returns the top centre of the chimney parts that start at or above 65% of the model
        /// height, with each part's top capped at the model top.
        /// </summary>
        public static Vector3 FallbackSmokeOrigin(Bounds model, IReadOnlyList<Bounds> stoneParts)
        {
            float cutY = model.min.y + model.size.y * 0.65f;
            var combined = default(Bounds);
            bool found = false;
            foreach (var part in stoneParts)
            {
                // A part starting below the cut is skipped even if it reaches higher. Example:
                // model y 0 to 4 gives cutY 2.6, so a part from 2.8 to 4.5 counts as 2.8 to 4,
                // while a part from 1 to 4 is skipped.
                if (part.max.y <= cutY || part.min.y > model.max.y || part.min.y < cutY) continue;
                var section = part;
                section.SetMinMax(
                    new Vector3(part.min.x, Math.Max(cutY, part.min.y), part.min.z),
                    new Vector3(part.max.x, Math.Min(model.max.y, part.max.y), part.max.z));
                if (!found) { combined = section; found = true; }
                else combined.Encapsulate(section);
            }
            if (found) return new Vector3(combined.center.x, combined.max.y, combined.center.z);
            // A fixed offset from the top centre, used when no part qualifies.
            return new Vector3(model.center.x + 0.48f, model.max.y, model.center.z + 0.32f);
        }

        /// <summary>
        /// Measure the model's bounds, chimney and smoke origin in local model
        /// space. Snow parts are left out of the bounds.
        /// </summary>
        public static ModelMeasurement Measure(GameObject model)
        {
            var result = new ModelMeasurement();
            // The first renderer seeds the bounds. With no renderers, Bounds stays default (zero
            // size at the origin).
            bool first = true;
            var stoneParts = new List<Bounds>();
            var transform = model.transform;
            // Renderer world matrices times the root's worldToLocal give root space. Prefixing the
            // root's own local pose gives the group space of a spawned copy.
            var instanceMatrix = Matrix4x4.TRS(transform.localPosition, transform.localRotation, transform.localScale)
                * transform.worldToLocalMatrix;
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                string objectName = MaterialMap.Normalize(renderer.transform.name);
                // Snow is left out so the season does not change the measured size.
                if (objectName == "snow" || objectName.EndsWith("_snow", StringComparison.OrdinalIgnoreCase)) continue;
                var matrix = instanceMatrix * renderer.transform.localToWorldMatrix;
                var bounds = TransformBounds(renderer.localBounds, matrix);
                if (first) { result.Bounds = bounds; first = false; }
                else result.Bounds.Encapsulate(bounds);

                var filter = renderer.GetComponent<MeshFilter>();
                var mesh = filter == null ? null : filter.sharedMesh;
                var slots = renderer.sharedMaterials;
                for (int slot = 0; slot < slots.Length; slot++)
                {
                    // Chimney parts are slots resolving to the Chimney surface, using the overload
                    // without the per-model foliage swap.
                    if (slots[slot] == null || !MaterialMap.TryResolve(slots[slot].name, out var mapped)) continue;
                    if (mapped.Surface != EnvironmentSurface.Chimney) continue;
                    // The sub-mesh index matches the material slot index. Slots without a
                    // sub-mesh, and renderers without a mesh, use the whole renderer bounds.
                    var chimneyBounds = mesh != null && slot < mesh.subMeshCount
                        ? TransformBounds(mesh.GetSubMesh(slot).bounds, matrix) : bounds;
                    stoneParts.Add(chimneyBounds);
                    if (!result.HasChimney) result.Chimney = chimneyBounds;
                    else result.Chimney.Encapsulate(chimneyBounds);
                    result.HasChimney = true;
                }
            }
            var explicitOrigin = FindSmokeOrigin(transform);
            // The marker's world position is mapped into the same space as the bounds.
            result.SmokeOrigin = explicitOrigin != null
                ? instanceMatrix.MultiplyPoint3x4(explicitOrigin.position)
                : FallbackSmokeOrigin(result.Bounds, stoneParts);

            var size = result.Bounds.size;
            // Ties prefer x, then y, so size (2, 3, 3) gives y.
            result.LongAxis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
            var direction = Vector3.zero;
            int index = result.LongAxis;
            // The direction points toward the end of the long axis farther
            // from the origin; ties choose the positive direction. The start
            // is the opposite end.
            float sign = Math.Abs(result.Bounds.max[index]) >= Math.Abs(result.Bounds.min[index]) ? 1 : -1;
            direction[index] = sign;
            result.Direction = direction;
            // Example: x from -1 to 3 gives direction +x and start x = -1, with the other axes
            // left at the centre.
            var start = result.Bounds.center;
            start[index] = sign > 0 ? result.Bounds.min[index] : result.Bounds.max[index];
            result.Start = start;
            return result;
        }
    }

    public static class CropStages
    {
        /// <summary>
        /// Stage index for the given growth, limited to the stages that are
        /// actually available.
        /// </summary>
        public static int Index(float growth, int ruleCount, int availableCount, bool ready = false)
            => Math.Min(Index(growth, ruleCount, ready), Math.Max(0, availableCount - 1));

        /// <summary>
        /// Split growth evenly into stageCount stages. A ready or fully grown
        /// crop uses the last stage.
        /// </summary>
        public static int Index(float growth, int stageCount, bool ready = false)
        {
            if (stageCount <= 1) return 0;
            // Checked before the NaN test, so ready wins even for NaN growth.
            if (ready || growth >= 1f) return stageCount - 1;
            // NaN fails the >= 1 test above and lands here.
            if (float.IsNaN(growth) || growth <= 0f) return 0;
            // Example: growth 0.5 with 4 stages gives 2. The Min keeps a float product that rounds
            // up to stageCount on the last stage.
            return Math.Min((int)Math.Floor(growth * stageCount), stageCount - 1);
        }

        /// <summary>
        /// Collects children named "&lt;crop&gt;_s&lt;n&gt;" with n &gt;= 0, ordered by n. Gaps
        /// close up, so s0 and s2 give two entries, and a repeated n keeps the last one found.
        /// Names like "lettuce_s0_layer0" fail the number parse and are skipped.
        /// </summary>
        public static Transform[] Find(Transform root, string crop)
        {
            var found = new SortedDictionary<int, Transform>();
            string prefix = crop + "_s";
            foreach (var transform in root.GetComponentsInChildren<Transform>(true))
            {
                string name = MaterialMap.Normalize(transform.name);
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(name.Substring(prefix.Length), out int stage)
                    && stage >= 0)
                    found[stage] = transform;
            }
            var result = new Transform[found.Count];
            found.Values.CopyTo(result, 0);
            return result;
        }
    }

    /// <summary>
    /// Shows the stage child that matches a crop's growth and sets the
    /// scale of the root transform.
    /// </summary>
    public sealed class CropModelView
    {
        readonly Transform root;
        readonly Transform[] stages;
        readonly int ruleCount;
        readonly float scale;
        readonly bool scaleWithinStage;
        int current = -1;

        public CropModelView(Transform root, string crop, int ruleCount, float scale)
        {
            this.root = root;
            this.ruleCount = ruleCount;
            this.scale = scale;
            scaleWithinStage = crop == "carrot" || crop == "lettuce" || crop == "pumpkin";
            stages = CropStages.Find(root, crop);
            // All stages start hidden, and current stays -1 until the first Refresh shows one.
            foreach (var stage in stages) stage.gameObject.SetActive(false);
        }

        public void Refresh(float growth, bool ready)
        {
            // Without stage children nothing changes, scale included.
            if (stages.Length == 0) return;
            int stage = CropStages.Index(growth, ruleCount, stages.Length, ready);
            if (current != stage)
            {
                if (current >= 0) stages[current].gameObject.SetActive(false);
                stages[stage].gameObject.SetActive(true);
                current = stage;
            }
            // Carrot, lettuce and pumpkin grow from 85% to full size within
            // each stage; other crops keep a constant scale.
            float within = ready ? 1f : Mathf.Clamp01(growth * ruleCount - stage);
            root.localScale = Vector3.one * (scale * (scaleWithinStage
                ? Mathf.Lerp(0.85f, 1f, within) : 1f));
        }
    }
}
