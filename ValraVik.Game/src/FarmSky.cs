using System;
using System.Collections.Generic;
using ValraVik.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValraVik.Game
{
    /// <summary>The world beyond the diorama: a camera-facing gradient card,
    /// floating card clouds that drift on their own cycle and distant islets.
    /// Textures are generated at runtime unless painted art is packaged; the
    /// previous Render Settings are restored on Dispose.</summary>
    public sealed class FarmSky : IDisposable
    {
        /// <summary>Painted sky art looked up under
        /// Resources/Materials/Environment/Sky_<c>texture</c>: three cloud
        /// cards, then the below-horizon map.</summary>
        public static readonly IReadOnlyList<string> PaintedTextures = Array.AsReadOnly(new[]
        {
            "cloud-a", "cloud-b", "cloud-c", "backdrop-below"
        });

        /// <summary>The sky art lives with the other painted world art, next
        /// to the environment materials.</summary>
        public static string MaterialResourcePath(string texture) =>
            "Materials/Environment/Sky_" + texture;

        /// <summary>Loads a sky painting by name, or returns the fallback
        /// when none is packaged.</summary>
        public static T ResolvePaintedTexture<T>(string texture, Func<string, T> load,
            T fallback) where T : class =>
            load(MaterialResourcePath(texture)) ?? fallback;

        static readonly Color NightTint = new(0.78f, 0.86f, 1f);
        static readonly Color DawnTint = new(1f, 0.78f, 0.58f);
        static readonly Color DuskTint = new(1f, 0.69f, 0.4f);
        readonly GameObject root;
        readonly Light sun;
        readonly EnvironmentMaterials environment;
        readonly Transform backdrop;
        readonly List<Renderer> isletTops = new();
        readonly Material skyMaterial;
        readonly Material[] cloudMaterials = new Material[8];
        Color daySun, daySky, dayEquator, dayGround, dayFog, dayBelow;
        float dayIntensity = 1.1f;
        Color clockTint = Color.white;
        readonly Transform[] clouds = new Transform[8];
        readonly float[] cloudAspects = new float[8];
        readonly List<UnityEngine.Object> owned = new();
        readonly bool previousFog;
        readonly Color previousFogColor, previousSky, previousEquator, previousGround;
        readonly float previousStart, previousEnd;
        readonly FogMode previousFogMode;
        readonly AmbientMode previousAmbient;

        /// <summary>
        /// Sets up the sky and takes over fog, ambient light and the sun. Dispose restores the fog
        /// and ambient settings captured here, so only one FarmSky should be live at a time.
        /// </summary>
        public FarmSky(Transform parent, EnvironmentMaterials environment)
        {
            this.environment = environment;
            root = new("Diorama sky");
            root.transform.SetParent(parent, false);

            // Capture every RenderSettings value before overwriting any of them, or Dispose would
            // restore this class's own values.
            previousFog = RenderSettings.fog;
            previousFogColor = RenderSettings.fogColor;
            previousStart = RenderSettings.fogStartDistance;
            previousEnd = RenderSettings.fogEndDistance;
            previousFogMode = RenderSettings.fogMode;
            previousAmbient = RenderSettings.ambientMode;
            previousSky = RenderSettings.ambientSkyColor;
            previousEquator = RenderSettings.ambientEquatorColor;
            previousGround = RenderSettings.ambientGroundColor;
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = GreyboxMaterials.Hex("#A9C3E0");
            RenderSettings.ambientEquatorColor = GreyboxMaterials.Hex("#9EA28C");
            RenderSettings.ambientGroundColor = GreyboxMaterials.Hex("#8C7A64");
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogColor = GreyboxMaterials.Hex("#CBE5DD");

            // Borrow the scene's sun, then any directional light. A sun is created only when
            // neither exists, and only a created sun sits under root and is released with it.
            sun = RenderSettings.sun;
            if (sun == null)
            {
                foreach (Light found in UnityEngine.Object.FindObjectsByType<Light>(
                    FindObjectsSortMode.None))
                    if (found.type == LightType.Directional) { sun = found; break; }
            }
            if (sun == null)
            {
                sun = new GameObject("Diorama sun").AddComponent<Light>();
                sun.transform.SetParent(root.transform, false);
            }
            sun.type = LightType.Directional;
            sun.color = GreyboxMaterials.Hex("#FFE9C8");
            sun.intensity = 1.1f;
            sun.shadows = LightShadows.Soft;
            sun.transform.rotation = Quaternion.Euler(40f, -35f, 0f);

            // Texture rows start at the bottom, so y = 0 is the pale horizon colour and y = 1 the
            // deep blue at the top.
            backdrop = Card("Sky gradient", Texture((x, y) =>
                Color.Lerp(GreyboxMaterials.Hex("#DDEEDF"), GreyboxMaterials.Hex("#3587B7"), y)), false);
            skyMaterial = backdrop.GetComponent<Renderer>().sharedMaterial;

            // The sky card shows a painted below-horizon map when one is packaged.
            var belowMap = ResolvePaintedTexture("backdrop-below", LoadPaintedTexture, null);
            skyMaterial.SetTexture("_BelowMap", belowMap);
            // The flag lets the shader tell an absent below-horizon map from a packaged one.
            skyMaterial.SetFloat("_HasBelow", belowMap != null ? 1f : 0f);

            // Five overlapping ellipses with centres x = 0.22 to 0.78 in steps of 0.14. Alpha
            // rises from 0 at each rim to full at d = 0.75, where (1 - d) * 4 reaches 1, then is
            // capped at 0.72.
            Texture2D fallbackCloud = Texture((x, y) =>
            {
                var alpha = 0f;
                for (var i = 0; i < 5; i++)
                {
                    var cx = 0.22f + i * 0.14f;
                    var cy = 0.43f + 0.12f * Mathf.Sin(i * 1.7f);
                    var d = Mathf.Sqrt(Mathf.Pow((x - cx) / 0.21f, 2f) +
                        Mathf.Pow((y - cy) / 0.28f, 2f));
                    alpha = Mathf.Max(alpha, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - d) * 4f)));
                }
                return new Color(0.98f, 0.98f, 0.94f, alpha * 0.72f);
            });
            // Every name but the last is a cloud. This relies on "backdrop-below" staying at the
            // end of PaintedTextures.
            Texture2D[] paintedClouds = new Texture2D[PaintedTextures.Count - 1];
            for (var i = 0; i < paintedClouds.Length; i++)
                paintedClouds[i] = ResolvePaintedTexture(PaintedTextures[i],
                    LoadPaintedTexture, fallbackCloud);

            for (var i = 0; i < clouds.Length; i++)
            {
                // Clouds cycle through the three textures: 0, 3 and 6 share cloud-a.
                Texture2D texture = paintedClouds[i % paintedClouds.Length];
                clouds[i] = Card($"Cloud {i}", texture, true);
                cloudMaterials[i] = clouds[i].GetComponent<Renderer>().sharedMaterial;
                // The procedural cloud fills a square texture, so it gets a fixed 1.9
                // width-to-height ratio. Painted art keeps its own proportions.
                cloudAspects[i] = texture == fallbackCloud
                    ? 1.9f : (float)texture.width / texture.height;
            }
            BuildBackdrop(environment);
            // This must come last. It needs the sun, sky material and islet tops to exist, and it
            // records the day baselines that SetClock scales.
            SetSeason(Season.Spring);
        }

        /// <summary>Sky art packaged as a Material asset (Resources/<path>),
        /// or null to keep the procedural card.</summary>
        static Texture2D LoadPaintedTexture(string path)
        {
            var material = Resources.Load<Material>(path);
            // Unity's null check also covers a destroyed material. A missing _BaseMap or a non-2D
            // texture also yields null, which falls back to the procedural card.
            return material ? material.GetTexture("_BaseMap") as Texture2D : null;
        }

        void BuildBackdrop(EnvironmentMaterials environment)
        {
            var rules = new GridRules { Width = 8, Height = 8, CellSize = 1f };
            // Four distant islets, each shaped from a seeded elliptical cell patch.
            for (var i = 0; i < 4; i++)
            {
                // Fixed seeds give the same four islets every run. The same seed also goes to
                // IslandBuilder.
                var random = new System.Random(431 + i * 131);
                var cells = new List<Vector2Int>();
                for (var z = -2; z <= 2; z++)
                    for (var x = -3; x <= 3; x++)
                        if (x * x / 10f + z * z / 5f < 0.75f + (float)random.NextDouble() * 0.4f)
                            cells.Add(new Vector2Int(x, z));
                var islet = IslandBuilder.Build(cells, 0.85f, rules, 431 + i * 131);
                var plate = new GameObject($"Distant floating islet {i}");
                plate.transform.SetParent(root.transform, false);
                // Each islet sits further right, lower and deeper: islet 0 at (-32, -27, 38),
                // islet 3 at (43, -54, 95).
                plate.transform.localPosition = new Vector3(-32 + i * 25, -27f - i * 9, 38 + i * 19);
                plate.transform.localScale = new Vector3(0.8f + i * 0.13f, 1.1f, 0.8f + i * 0.1f);
                // Each surface is its own painted material, like the
                // playable islands; the top keeps the season's grass.
                isletTops.Add(BackdropMesh(plate.transform, islet.Top,
                    environment.Get(EnvironmentSurface.GrassTop)));
                BackdropMesh(plate.transform, islet.Soil,
                    environment.Get(EnvironmentSurface.IslandSide));
                BackdropMesh(plate.transform, islet.Underside,
                    environment.Get(EnvironmentSurface.IslandRock));
            }
        }

        Renderer BackdropMesh(Transform parent, IslandMesh data, Material material)
        {
            var mesh = new Mesh
            {
                name = "Fogged backdrop",
                indexFormat = IndexFormat.UInt32,
                vertices = data.Vertices,
                uv = data.UV,
                triangles = data.Triangles,
            };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // The mesh is tracked so Dispose frees it; destroying the GameObject alone does not.
            owned.Add(mesh);
            var piece = new GameObject("Backdrop surface",
                typeof(MeshFilter), typeof(MeshRenderer));
            piece.transform.SetParent(parent, false);
            piece.GetComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = piece.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            return renderer;
        }

        /// <summary>
        /// Bakes a 128-pixel square texture from a sampler called with x and y in 0 to 1.
        /// </summary>
        Texture2D Texture(Func<float, float, Color> sample)
        {
            const int size = 128;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            { wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color[size * size];
            for (var y = 0; y < size; y++)
                for (var x = 0; x < size; x++)
                    pixels[y * size + x] = sample(x / (size - 1f), y / (size - 1f));
            texture.SetPixels(pixels);
            // No mipmaps, and the CPU copy is dropped, so pixels cannot be read back afterwards.
            texture.Apply(false, true);
            owned.Add(texture);
            return texture;
        }

        Transform Card(string name, Texture2D texture, bool transparent)
        {
            var card = GameObject.CreatePrimitive(PrimitiveType.Quad);
            card.name = name;
            card.transform.SetParent(root.transform, false);
            // Drops the collider that CreatePrimitive adds to the quad.
            GreyboxMaterials.Release(card.GetComponent<Collider>());
            var shader = Resources.Load<Shader>("FarmSky");
            if (shader == null)
                throw new InvalidOperationException("Missing Resources/FarmSky shader.");
            // The gradient draws in the background queue (1000). Clouds draw at 2900, after opaque
            // and alpha-tested geometry but before the transparent queue.
            var material = new Material(shader) { renderQueue = transparent ? 2900 : 1000 };
            material.SetTexture("_BaseMap", texture);
            owned.Add(material);
            var renderer = card.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return card.transform;
        }

        /// <summary>
        /// Writes the season's untinted light, then records it as the baseline. Call SetClock
        /// afterwards to reapply time of day and weather. The default arm matches the constructor's
        /// values.
        /// </summary>
        public void SetSeason(Season season)
        {
            sun.color = season switch
            {
                Season.Winter => GreyboxMaterials.Hex("#E9F0FF"),
                Season.Autumn => GreyboxMaterials.Hex("#FFD8A6"),
                Season.Spring => GreyboxMaterials.Hex("#FFF8EC"),
                _ => GreyboxMaterials.Hex("#FFE9C8"),
            };
            // Winter 0.9, spring 1.15, other seasons 1.1.
            sun.intensity = season == Season.Winter ? 0.9f : season == Season.Spring ? 1.15f : 1.1f;
            // winter sun sits lowest and autumn's a little lower;
            // other seasons keep their lift
            sun.transform.rotation = Quaternion.Euler(
                season == Season.Winter ? 30f : season == Season.Autumn ? 33f : 40f, -35f, 0f);
            RenderSettings.ambientSkyColor = GreyboxMaterials.Hex(
                season == Season.Winter ? "#B6CCE8" :
                season == Season.Autumn ? "#C9BBA8" :
                season == Season.Spring ? "#B3CECE" : "#A9C3E0");
            RenderSettings.ambientEquatorColor = GreyboxMaterials.Hex(
                season == Season.Winter ? "#A6B6CE" :
                season == Season.Autumn ? "#B9A58A" :
                season == Season.Spring ? "#A9B69B" : "#9EA28C");
            RenderSettings.ambientGroundColor = GreyboxMaterials.Hex(
                season == Season.Winter ? "#8E9BB3" :
                season == Season.Autumn ? "#A38A70" :
                season == Season.Spring ? "#8D9674" : "#8C7A64");
            RenderSettings.fogColor = GreyboxMaterials.Hex(
                season == Season.Winter ? "#D9E2EC" : season == Season.Autumn ? "#E2D4BC" : "#CBE5DD");
            skyMaterial.SetColor("_BelowTint",
                GreyboxMaterials.Hex(season == Season.Autumn ? "#FFE3BE" : "#FFFFFF"));
            skyMaterial.SetFloat("_WinterBand", season == Season.Winter ? 0.3f : 0f);
            daySun = sun.color;
            dayIntensity = sun.intensity;
            daySky = RenderSettings.ambientSkyColor;
            dayEquator = RenderSettings.ambientEquatorColor;
            dayGround = RenderSettings.ambientGroundColor;
            dayFog = RenderSettings.fogColor;
            dayBelow = skyMaterial.GetColor("_BelowTint");
            foreach (Renderer top in isletTops)
                top.sharedMaterial = environment.Get(EnvironmentSurface.GrassTop, season);
        }

        /// <summary>The day's brightness: 0.5 at night, 1.0 in full daylight.</summary>
        public static float Brightness(double daylight) =>
            (float)(0.5 + 0.5 * daylight);

        /// <summary>Tints the sun, fog and trilight ambience warm by day and
        /// cool toward night, and scales sun brightness by the weather's light.
        /// The lightning add rides alone; it flashes through the weather
        /// rather than being scaled by it.</summary>
        public void SetClock(FarmClock clock, float weatherLight = 1f, float lightning = 0f)
        {
            var warmth = (float)clock.Daylight;
            // Mornings lean to the dawn tint and afternoons to the dusk tint.
            var keyColor = clock.HourOfDay < 12 ? DawnTint : DuskTint;
            // At warmth 0 the tint is NightTint, and at 1 it is white because sin(π) = 0. At 0.5
            // the colour is halfway from night toward white pushed 55% to the key tint, so warm
            // colour peaks at dawn and dusk.
            var tint = Color.Lerp(NightTint, Color.Lerp(Color.white, keyColor,
                Mathf.Sin(warmth * Mathf.PI) * 0.55f), Mathf.SmoothStep(0f, 1f, warmth));
            // Lightning is added after the weather scale, so a storm's dim light doesn't mute the
            // flash.
            var brightness = Brightness(clock.Daylight) * weatherLight + lightning;
            sun.color = daySun * tint;
            sun.intensity = dayIntensity * brightness;
            // One full turn per 24 hours. Yaw swings from -57° at 6:00 to -13° at 18:00, and pitch
            // runs from 20° at night to 40° in daylight.
            var angle = (float)(clock.HourOfDay * Math.PI / 12.0);
            sun.transform.rotation = Quaternion.Euler(
                20f + 20f * warmth, -35f - 22f * Mathf.Sin(angle), 0f);
            // Always scale the stored baselines, never the current values, so repeated calls don't
            // compound.
            RenderSettings.ambientSkyColor = daySky * tint * brightness;
            RenderSettings.ambientEquatorColor = dayEquator * tint * brightness;
            RenderSettings.ambientGroundColor = dayGround * tint * brightness;
            RenderSettings.fogColor = dayFog * tint * brightness;
            // The sky card keeps at least 0.6 of its light at night, against the sun's 0.5 floor.
            clockTint = tint * ((0.6f + 0.4f * warmth) * weatherLight + lightning);
            // Restores the season's below-horizon tint.
            skyMaterial.SetColor("_BelowTint", dayBelow);
            skyMaterial.SetColor("_DayTint", clockTint);
            foreach (var cloud in cloudMaterials) cloud.SetColor("_DayTint", clockTint);
            PaintedLight.Apply(PaintedLight.Tint(tint, warmth) *
                (weatherLight + lightning));
        }

        /// <summary>Keeps the backdrop at the far edge regardless of orbit
        /// distance, sweeps clouds across it and pulls the far fog in close
        /// enough to hide the plate's edge.</summary>
        public void Draw(Camera camera, float timer, float islandDistance)
        {
            camera.backgroundColor = GreyboxMaterials.Hex("#92C9E1") * clockTint;
            backdrop.rotation = camera.transform.rotation;
            // The card faces the camera 220 units beyond the islands, whatever the orbit distance.
            backdrop.position = camera.transform.position +
                camera.transform.forward * (islandDistance + 220f);
            // This is the frustum height at that depth: islandDistance 30 with a 60° field of view
            // gives 2 × 250 × tan 30° ≈ 289. The 1.1 margin keeps the card edge out of frame.
            var diameter = 2f * (islandDistance + 220f) *
                Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f);
            backdrop.localScale = new Vector3(diameter * camera.aspect * 1.1f, diameter * 1.1f, 1f);
            skyMaterial.SetFloat("_YawOffset",
                Mathf.DeltaAngle(0f, camera.transform.eulerAngles.y) / 360f * 0.6f);
            for (var i = 0; i < clouds.Length; i++)
            {
                // Clouds stack from 45 to 136 units past the islands, 13 apart.
                var depth = islandDistance + 45f + i * 13;
                var diameter2d = 2f * depth * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f);
                // Position runs from -0.65 to 0.65 of the view width against a visible ±0.5, so
                // each cloud wraps around off screen. Later clouds move slightly faster.
                var side = Mathf.Repeat(i * 0.173f + timer * (0.0042f + i * 0.00035f), 1.3f) - 0.65f;
                clouds[i].rotation = camera.transform.rotation;
                // per-cloud height: every third cloud rides low
                var height = i % 3 == 0 ? -0.27f : 0.17f + Mathf.Sin(i * 2.7f) * 0.23f;
                clouds[i].position = camera.transform.position +
                    camera.transform.forward * depth +
                    camera.transform.right * (side * diameter2d * camera.aspect) +
                    camera.transform.up * (height * diameter2d);
                // three cloud sizes, repeating
                var size = diameter2d * (0.42f + (i % 3) * 0.055f);
                // Dividing by the aspect keeps the cloud's width-to-height ratio.
                clouds[i].localScale = new Vector3(size, size / cloudAspects[i], 1f);
            }
            // Fog starts and ends relative to the islands, so the backdrop fogs the same at any
            // zoom.
            RenderSettings.fogStartDistance = islandDistance + 28f;
            RenderSettings.fogEndDistance = islandDistance + 135f;
        }

        /// <summary>The sky and its clouds show only in the desktop view; the sun stays.</summary>
        public void SetView(FarmViewMode mode)
        {
            // Children are the cards, the islet plates and, when created here, the sun.
            for (var i = 0; i < root.transform.childCount; i++)
            {
                var child = root.transform.GetChild(i);
                if (child != sun.transform) child.gameObject.SetActive(mode == FarmViewMode.Desktop);
            }
        }

        public void Dispose()
        {
            // Releases root, including a sun created here, then the textures, materials and meshes
            // that object teardown doesn't free. Then it restores the captured settings.
            root.SetActive(false);
            GreyboxMaterials.Release(root);
            foreach (var item in owned) GreyboxMaterials.Release(item);
            RenderSettings.fog = previousFog;
            RenderSettings.fogMode = previousFogMode;
            RenderSettings.fogColor = previousFogColor;
            RenderSettings.fogStartDistance = previousStart;
            RenderSettings.fogEndDistance = previousEnd;
            RenderSettings.ambientMode = previousAmbient;
            RenderSettings.ambientSkyColor = previousSky;
            RenderSettings.ambientEquatorColor = previousEquator;
            RenderSettings.ambientGroundColor = previousGround;
        }
    }
}
