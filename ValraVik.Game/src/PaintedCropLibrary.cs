using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using UnityEngine;
using ValraVik.Core;

namespace ValraVik.Game
{
    /// <summary>
    /// Holds the painted-plant manifest after validating it. LoadRuntime builds one shared
    /// instance, which Current exposes.
    /// </summary>
    public sealed class PaintedCropLibrary
    {
        public const string ResourcePath = "Crops/Painted/";
        public const float PixelsPerUnit = 190f;
        private readonly Dictionary<string, PaintedCrop> crops;
        private readonly Dictionary<string, PaintedTree> trees;
        private readonly Dictionary<string, PaintedPlantImage> saplings;
        private static PaintedCropLibrary runtime;
        private static Material productMaterial;
        private static bool attempted;
        /// <summary>
        /// Every validated image, keyed by its texture basename. Lookups are ordinal. A basename
        /// may appear only once across crops, trees, saplings, weeds and the marker, so each
        /// texture is loaded once.
        /// </summary>
        private readonly Dictionary<string, PaintedPlantImage> images =
            new Dictionary<string, PaintedPlantImage>(StringComparer.Ordinal);
        public IReadOnlyDictionary<string, PaintedCrop> Crops => crops;
        public IReadOnlyDictionary<string, PaintedTree> Trees => trees;
        public IReadOnlyDictionary<string, PaintedPlantImage> Saplings => saplings;

        public IReadOnlyList<PaintedPlantImage> Weeds { get; }
        public PaintedPlantImage ReadyMarker { get; }
        public bool HasWeeds
        {
            get
            {
                // An empty weed list counts as unavailable, and so does a list where any weed's
                // sprite failed to load.
                if (Weeds.Count == 0) return false;
                foreach (var image in Weeds)
                    if (image.Sprite == null) return false;
                return true;
            }
        }
        public bool HasReadyMarker => ReadyMarker?.Sprite != null;

        private PaintedCropLibrary(Manifest manifest)
        {
            // The float must equal 190 exactly, because sprite and world sizes divide by the
            // PixelsPerUnit constant, not the manifest value. One of crops or trees may be absent,
            // but not both.
            if (manifest.PixelsPerUnit != PixelsPerUnit
                || (manifest.Crops == null && manifest.Trees == null))
                throw new FormatException(
                    "Painted plants require pixelsPerUnit 190 and crops or trees.");
            crops = manifest.Crops ?? new Dictionary<string, PaintedCrop>();
            trees = manifest.Trees ?? new Dictionary<string, PaintedTree>();
            saplings = manifest.Saplings ?? new Dictionary<string, PaintedPlantImage>();
            Weeds = manifest.Weeds ?? Array.Empty<PaintedPlantImage>();
            ReadyMarker = manifest.ReadyMarker;
            foreach (var pair in crops)
            {
                var crop = pair.Value;
                // Exactly four stages, one for each index StageImage returns (0 to 3).
                if (string.IsNullOrWhiteSpace(pair.Key) || crop == null
                    || !Positive(crop.ReadyHeight) || crop.Stages == null
                    || crop.Stages.Length != 4)
                    throw new FormatException("Invalid painted crop: " + pair.Key);
                foreach (var image in crop.Stages) Validate(image);
            }
            foreach (var pair in trees)
            {
                var tree = pair.Value;
                // Four entries, each looked up by its season's name, so a wrong key fails even
                // when the count matches.
                if (string.IsNullOrWhiteSpace(pair.Key) || tree == null
                    || !Positive(tree.Height) || tree.Seasons == null
                    || tree.Seasons.Count != 4)
                    throw new FormatException("Invalid painted tree: " + pair.Key);
                foreach (var season in
                    (Season[])Enum.GetValues(typeof(Season)))
                {
                    if (!tree.Seasons.TryGetValue(FarmSeasons.Name(season),
                            out var image))
                        throw new FormatException(
                            "Missing tree season: " + pair.Key);
                    Validate(image);
                }
            }
            foreach (var pair in saplings)
            {
                if (string.IsNullOrWhiteSpace(pair.Key))
                    throw new FormatException("Invalid painted sapling: " + pair.Key);
                Validate(pair.Value);
            }
            foreach (var image in Weeds) Validate(image);
            if (ReadyMarker != null) Validate(ReadyMarker);
        }

        /// <summary>
        /// NaN fails the comparison, so only finite values above zero pass.
        /// </summary>
        private static bool Positive(float value) =>
            value > 0 && !float.IsInfinity(value);

        private void Validate(PaintedPlantImage image)
        {
            // The texture must be a bare name with no folder and no dot, because it is appended to
            // ResourcePath for Resources.Load, which takes paths without extensions. The pivots
            // are tested as !(x >= 0) so that NaN is rejected.
            if (image == null || string.IsNullOrWhiteSpace(image.Texture)
                || Path.GetFileName(image.Texture) != image.Texture
                || image.Texture.Contains(".") || image.Width <= 0
                || image.Height <= 0 || !(image.PivotX >= 0f)
                || !(image.PivotX <= 1f) || !(image.PivotY >= 0f)
                || !(image.PivotY <= 1f) || images.ContainsKey(image.Texture))
                throw new FormatException(
                    "Invalid or duplicate painted plant image.");
            // Registering here is what lets LoadRuntime visit each image once.
            images.Add(image.Texture, image);
        }

        private sealed class Manifest
        {
            public float PixelsPerUnit { get; set; }
            public Dictionary<string, PaintedCrop> Crops { get; set; }
            public Dictionary<string, PaintedTree> Trees { get; set; }
            public Dictionary<string, PaintedPlantImage> Saplings { get; set; }
            public PaintedPlantImage[] Weeds { get; set; }
            public PaintedPlantImage ReadyMarker { get; set; }
        }

        /// <summary>
        /// Any JSON error is rethrown as FormatException, so callers catch a single exception type.
        /// A JSON null is reported as an empty manifest.
        /// </summary>
        public static PaintedCropLibrary Parse(string json)
        {
            try
            {
                return new PaintedCropLibrary(
                    JsonConvert.DeserializeObject<Manifest>(json)
                    ?? throw new FormatException(
                        "Empty painted plant manifest."));
            }
            catch (JsonException exception)
            {
                throw new FormatException(
                    "Invalid painted plant JSON.", exception);
            }
        }

        public PaintedCrop Crop(string id)
        {
            return crops.TryGetValue(id, out var value) ? value : null;
        }

        public PaintedTree Tree(string id)
        {
            return trees.TryGetValue(id, out var value) ? value : null;
        }

        public PaintedPlantImage Sapling(string id)
        {
            return saplings.TryGetValue(id, out var value) ? value : null;
        }

        public PaintedPlantImage Image(string texture)
        {
            return images.TryGetValue(texture, out var value) ? value : null;
        }

        /// <summary>
        /// True only when all four stages loaded; a crop missing any image counts as absent.
        /// </summary>
        public bool HasCrop(string id)
        {
            var crop = Crop(id);
            return crop != null
                   && Array.TrueForAll(crop.Stages,
                       image => image.Sprite != null);
        }

        public bool HasTree(string id)
        {
            var tree = Tree(id);
            return tree != null && AllSeasonsLoaded(tree);
        }

        public bool HasSapling(string id) => Sapling(id)?.Sprite != null;

        private static bool AllSeasonsLoaded(PaintedTree tree)
        {
            foreach (var image in tree.Seasons.Values)
                if (image.Sprite == null) return false;
            return true;
        }

        // "-cropStyle model" keeps the 3D renderers; any other value, or no
        // argument, uses the painted plants when they are available.
        private static readonly string[] LaunchArguments =
            Environment.GetCommandLineArgs();

        /// <summary>
        /// A trailing "-cropStyle" with no value counts as unset. "model" is matched
        /// case-insensitively, e.g. "-cropStyle Model" gives false. When available is false, the
        /// result is always false.
        /// </summary>
        public static bool UsePainted(string[] args, bool available)
        {
            int index = Array.IndexOf(args, "-cropStyle");
            return available && (index < 0 || index + 1 >= args.Length
                                ? true
                                : !string.Equals(args[index + 1], "model",
                                    StringComparison.OrdinalIgnoreCase));
        }

        public static PaintedCropLibrary Current => runtime;
        /// <summary>
        /// Created once and shared. If the shader is missing or unsupported it returns null without
        /// caching, so a later call tries again. DontSave keeps the material out of saved scenes.
        /// </summary>
        public static Material ProductMaterial
        {
            get
            {
                if (productMaterial != null) return productMaterial;
                var shader = Resources.Load<Shader>("Shaders/FarmCatPaint");
                if (shader == null || !shader.isSupported) return null;
                productMaterial = new Material(shader)
                {
                    name = "Shared painted plants (runtime)",
                    hideFlags = HideFlags.DontSave
                };
                productMaterial.SetVector("_FurHSV",
                    new Vector4(0f, 1f, 0f, 0f));
                productMaterial.SetVector("_EyeHSV",
                    new Vector4(0f, 1f, 0f, 0f));
                return productMaterial;
            }
        }

        /// <summary>
        /// Does nothing until the material exists, and the tint passed here is not stored.
        /// </summary>
        public static void SetLight(Color tint)
        {
            if (productMaterial != null)
                productMaterial.SetColor("_Color", tint);
        }
        public Material Material { get; private set; }

        /// <summary>
        /// Runs at most once until ResetRuntime. A missing manifest, an unsupported shader or an
        /// invalid manifest returns null, and an invalid manifest also logs a warning. An image
        /// whose texture is missing or differs from the manifest's size keeps a null Sprite, so the
        /// Has checks report it absent.
        /// </summary>
        public static PaintedCropLibrary LoadRuntime()
        {
            if (attempted) return runtime;
            attempted = true;
            if (!UsePainted(LaunchArguments, true)) return null;
            var text = Resources.Load<TextAsset>("Crops/Painted/crops");
            if (text == null) return null;
            try
            {
                var library = Parse(text.text);
                var material = ProductMaterial;
                if (material == null) return null;
                foreach (var image in library.images.Values)
                {
                    var texture = Resources.Load<Texture2D>(
                        ResourcePath + image.Texture);
                    if (texture != null && texture.width == image.Width
                        && texture.height == image.Height)
                        image.Sprite = Sprite.Create(texture,
                            new Rect(0f, 0f, texture.width, texture.height),
                            new Vector2(image.PivotX, image.PivotY),
                            PixelsPerUnit);
                    else Debug.LogWarning(
                        "Painted plants: missing/unimported image "
                        + image.Texture + "; using its model.");
                }
                // Assigned only after every sprite is created, so Current never exposes a
                // half-loaded library.
                library.Material = material;
                runtime = library;
            }
            catch (FormatException exception)
            {
                Debug.LogWarning("Painted plants: " + exception.Message
                                 + " Using models.");
            }
            return runtime;
        }

        /// <summary>
        /// SubsystemRegistration runs at the start of each play session, so these statics are
        /// cleared even when domain reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(
            RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntime()
        {
            GreyboxMaterials.Release(productMaterial);
            productMaterial = null;
            runtime = null;
            attempted = false;
        }

    }
}
