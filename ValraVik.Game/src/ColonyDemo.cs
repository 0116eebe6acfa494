using System.Collections;
using System.Collections.Generic;
using ValraVik.Character;
using ValraVik.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace ValraVik.Game
{
    /// <summary>The colony demo arc. From the Storage rim, four deserters raise a bridge to an islet segment by
    /// segment. They then put up a hut and a campfire, tend a plot through to harvest, and turn in at night.
    /// Cats are moved directly.</summary>
    public sealed class ColonyDemo : MonoBehaviour
    {
        const float WalkSpeed = 0.9f;
        const float SegmentSeconds = 4f;
        const float BridgeDrop = 0.22f;
        const float Gap = 4f;
        readonly List<Deserter> cats = new List<Deserter>();
        readonly List<PaintedCard> segments = new List<PaintedCard>();
        readonly List<PaintedPlantCard> crops = new List<PaintedPlantCard>();
        FarmGame game;
        IslandView.IsletInfo islet;
        Bounds bounds;
        Vector3 rimStart, rimEnd, storagePoint, centre, hutPoint, firePoint, plotPoint, goodsPoint;
        PaintedCard hut, campfire;
        PaintedBuildingView campfireView;
        PaintedPropLibrary props;
        PaintedBuildingState segmentImage, frameImage;
        float overlap = 0.09f, step = 1.8f;
        int segmentCount, built, phase, cropStage = -1;
        double t, phaseStart, waveUntil, lastGrow;
        Vector3[] merged, mergedSource;

        public bool HasIslet => islet != null;
        public Bounds Bounds => bounds;

        public static ColonyDemo Attach(FarmGame game)
        {
            ColonyDemo demo = new GameObject("Colony demo").AddComponent<ColonyDemo>();
            demo.game = game;
            demo.Setup();
            return demo;
        }

        void Setup()
        {
            FarmRules rules = game.Simulation.Rules;
            FarmView farm = game.FarmView;
            props = PaintedPropLibrary.LoadRuntime();
            storagePoint = GridPresentation.AtHeight(rules.Grid.ToWorld(rules.Places.Storage.ToVec2()), 0f)
                           + new Vector3(0f, 0f, -0.9f);
            Vector2[] coast = farm.Islands.FullOutline;
            Vector2 start = coast[0];
            float best = float.MinValue;
            foreach (Vector2 v in coast)
            {
                // The score favours larger x and penalises distance from the storage row by 0.6
                // per unit of z. A vertex 1 unit off that row needs 0.6 more x to tie one on the
                // row.
                float eastness = v.x - Mathf.Abs(v.y - storagePoint.z) * 0.6f;
                if (eastness > best)
                {
                    best = eastness;
                    start = v;
                }
            }
            rimStart = new Vector3(start.x - 0.2f, 0f, start.y);
            islet = farm.Islands.BuildIslet(9, 7, rimStart, Gap);
            Vector2 end = islet.Outline[0];
            best = float.MaxValue;
            foreach (Vector2 v in islet.Outline)
            {
                // This is the mirror score on the islet: the smallest x wins, with the same 0.6
                // penalty for distance from the rim row.
                float eastness = v.x + Mathf.Abs(v.y - rimStart.z) * 0.6f;
                if (eastness < best)
                {
                    best = eastness;
                    end = v;
                }
            }
            // The end reuses rimStart.z, so the bridge runs straight along x and every segment
            // shares one z.
            rimEnd = new Vector3(end.x + 0.2f, 0f, rimStart.z);
            Vector3 c = islet.Bounds.center;
            centre = new Vector3(c.x, 0f, c.z);
            hutPoint = centre + new Vector3(-0.9f, 0f, 0.7f);
            firePoint = centre + new Vector3(1.2f, 0f, 0.1f);
            plotPoint = centre + new Vector3(-1.3f, 0f, -1.1f);
            goodsPoint = centre + new Vector3(0.25f, 0f, 0.95f);
            bounds = islet.Bounds;
            bounds.Encapsulate(new Vector3(rimStart.x, 0f, rimStart.z));
            PaintedBuilding bridge = props?.Entry("bridge");
            segmentImage = props?.Building("bridge", "segment");
            frameImage = props?.Building("bridge", "segment_frame");
            if (bridge != null && bridge.Overlap > 0f) overlap = bridge.Overlap;
            float width = segmentImage != null ? segmentImage.WorldWidth : 2f;
            step = width * (1 - overlap);
            // For example, a span of 4.4 with width 2 and overlap 0.09 gives step 1.82 and
            // ceil(2.42) = 3 segments. Max keeps at least one segment when the span is zero or
            // negative.
            segmentCount = Mathf.Max(1, Mathf.CeilToInt((rimEnd.x - rimStart.x) / step));
            var helpers = game.Simulation.State.Helpers;
            // This takes up to four helpers from the end of the list and never index 0. Fewer than
            // three helpers yields under two cats, and Update then does nothing.
            for (int i = helpers.Count - 1; i >= 1 && cats.Count < 4; i--)
                cats.Add(new Deserter { Id = helpers[i].Id });
            Trees();
        }

        void Trees()
        {
            PaintedCropLibrary crops = PaintedCropLibrary.LoadRuntime();
            if (crops == null) return;
            Season season = FarmSeasons.At(game.Simulation.State.SimTime, game.Simulation.Rules).Season;
            Vector3[] spots =
            {
                new Vector3(-2.3f, 0, 1.7f), new Vector3(2.5f, 0, 1.6f), new Vector3(2.8f, 0, -1.3f),
                new Vector3(-2.9f, 0, -0.2f), new Vector3(0.9f, 0, 2.1f),
            };
            string[] kinds = { "oak", "pine", "wildcherry", "pine", "oak" };
            for (int i = 0; i < spots.Length; i++)
            {
                PaintedTree tree = crops.Tree(kinds[i]);
                PaintedPlantImage image = tree?.For(season);
                if (image?.Sprite == null) continue;
                PaintedPlantCard card = PaintedPlantCard.Create(transform, "Islet " + kinds[i],
                    crops.Material, null, 71 + i * 13, true);
                card.transform.position = centre + spots[i];
                float aspect = image.Sprite.bounds.size.y / Mathf.Max(0.01f, image.Sprite.bounds.size.x);
                card.Show(image, PaintedPlants.TreeWorldScale * (0.75f + 0.1f * (i % 3)),
                    PaintedPlants.TreeBend(season == Season.Autumn && kinds[i] != "pine", aspect));
            }
        }

        /// <summary>Returns the source points followed by the islet frame points and the bridge rim.</summary>
        public Vector3[] Merge(Vector3[] source)
        {
            if (islet == null) return source;
            // The cache is keyed on the array reference. Callers must pass a new array when the
            // source contents change.
            if (merged == null || mergedSource != source)
            {
                mergedSource = source;
                merged = new Vector3[source.Length + islet.FramePoints.Length + 2];
                source.CopyTo(merged, 0);
                islet.FramePoints.CopyTo(merged, source.Length);
                merged[merged.Length - 2] = rimStart;
                merged[merged.Length - 1] = rimStart + Vector3.up * CatView.FrameAllowance;
            }
            return merged;
        }

        void Update()
        {
            // Village indexes cats[0] and cats[1] without checks, so the Count guard must stay at
            // two or more.
            if (game == null || game.Simulation == null || game.CameraRig == null || cats.Count < 2) return;
            // Phase timers run on game-scaled time. Draw divides by the same factor to get
            // real-time animation deltas back.
            float speed = Mathf.Clamp((float)game.Speed, 1, 8);
            float dt = Time.deltaTime * speed;
            t += dt;
            // Phases: 0 waits, then spawns the cats; 1 walks to storage; 2 walks to the rim; 3
            // builds; 4 crosses; 5 raises the village; 6 runs the daily loop.
            switch (phase)
            {
                case 0: if (t >= SegmentSeconds) { Spawn(); Next(); } break;
                case 1: if (Walk(dt))
                    {
                        foreach (Deserter d in cats) { d.Action = "carry"; d.Bubble?.Show(null); }
                        cats[0].Bubble?.Show(EmoteId.Idea);
                        Line(rimStart, -1); Next();
                    } break;
                case 2: if (Walk(dt))
                    {
                        Anchor("anchor_left", rimStart);
                        foreach (Deserter d in cats) d.Action = "idle";
                        Next();
                    } break;
                case 3: Build(dt); break;
                case 4:
                    // This arms the wave once, 1.5 s into the crossing, for 1.6 s. Walk holds cat
                    // 2 and returns false meanwhile, so the phase cannot end mid-wave.
                    if (t - phaseStart > 1.5 && waveUntil == 0) waveUntil = t + 1.6;
                    if (Walk(dt, wave: true)) { Village(); Next(); }
                    break;
                case 5: Raise(dt); break;
                case 6: Live(dt); break;
            }
            Draw(dt, speed);
        }

        void Next() { phase++; phaseStart = t; }

        void Spawn()
        {
            FarmRules rules = game.Simulation.Rules;
            foreach (Deserter d in cats)
            {
                // A helper missing from the state spawns at the storage point.
                HelperState helper = game.Simulation.State.Helpers.Find(x => x.Id == d.Id);
                d.Root = new GameObject("Deserter " + d.Id).transform;
                d.Root.SetParent(transform, false);
                d.Root.position = helper != null
                    ? GridPresentation.AtHeight(rules.Grid.ToWorld(helper.Position), 0f) : storagePoint;
                d.Cat = PaintedCatView.Create(
                    d.Root, 0.504f, d.Id * 0.37f % 1,
                    d.Id, game.Cats.SeedFor(d.Id), game.Cats.Appearance(d.Id));
                d.Bubble = CatEmoteBubble.Create(d.Root, 0.504f);
                d.Bubble.Show(EmoteId.Sulk);
                // Every id added here is removed in OnDestroy; the two must stay paired.
                game.FarmView.DirectorHidden.Add(d.Id);
                d.Action = "walk";
            }
            Line(storagePoint, -1);
        }

        void Line(Vector3 point, int direction)
        {
            for (int i = 0; i < cats.Count; i++)
            {
                // Cats queue 0.45 apart along the direction, and odd ones step 0.12 back in z.
                cats[i].Target = point + new Vector3(direction * 0.45f * i, 0, (i % 2) * 0.12f);
                cats[i].Arrived = false;
            }
        }

        bool Walk(float dt, bool wave = false)
        {
            bool all = true;
            for (int i = 0; i < cats.Count; i++)
            {
                Deserter d = cats[i];
                if (d.Root == null) continue;
                if (wave && i == 2 && t < waveUntil && waveUntil > 0)
                {
                    d.Action = "wave";
                    d.Facing = CatFacing.Front;
                    all = false;
                    continue;
                }
                Vector3 delta = d.Target - d.Root.position;
                delta.y = 0;
                float mag = delta.magnitude;
                float step = WalkSpeed * dt;
                // This snaps to the target when within one step, so the cat never overshoots or
                // jitters. Only "walk" reverts to idle; "carry" is kept.
                if (mag <= step) { d.Root.position = d.Target; d.Arrived = true; if (d.Action == "walk") d.Action = "idle"; continue; }
                d.Root.position += delta / mag * step;
                all = false;
                Face(d, delta);
                if (d.Action == "idle" || d.Action == "wave")
                    d.Action = d.Product != null || phase >= 2 && phase < 5 ? "carry" : "walk";
            }
            return all;
        }

        static void Face(Deserter d, Vector3 delta)
        {
            // Ties go to the side view.
            if (Mathf.Abs(delta.x) >= Mathf.Abs(delta.z)) { d.Facing = CatFacing.Side; d.Left = delta.x < 0; }
            else { d.Facing = delta.z > 0 ? CatFacing.Back : CatFacing.Front; d.Left = false; }
        }

        PaintedCard Card(string key, string state, Vector3 position, string label)
        {
            PaintedBuildingState image = props?.Building(key, state);
            if (image?.Sprite == null) return null;
            PaintedCard card = PaintedCard.Create(transform, label, props.Material);
            card.transform.position = position;
            card.Show(image);
            return card;
        }

        void Anchor(string state, Vector3 rim)
        {
            PaintedCard bridge = Card("bridge", state, rim + new Vector3(0f, -0.088f, 0.05f), "Bridge " + state);
            if (bridge != null) StartCoroutine(Pop(bridge.transform));
        }

        IEnumerator Pop(Transform target)
        {
            // This runs on unscaled frame time for about 0.25 s. Scale rises to 1.12 at u = 0.7,
            // then eases to 1 (u = 0.85 gives 1.06). The final line snaps to exactly one.
            for (float u = 0; u < 1; u += Time.deltaTime * 4)
            {
                if (target == null) yield break;
                target.localScale = Vector3.one * (u < 0.7f ? u / 0.7f * 1.12f : 1.12f - (u - 0.7f) / 0.3f * 0.12f);
                yield return null;
            }
            if (target != null) target.localScale = Vector3.one;
        }

        /// <summary>
        /// A segment's centre sits half a step into its slot and BridgeDrop below the rim.
        /// </summary>
        Vector3 SegmentPoint(int index) => new Vector3(rimStart.x + step * (index + 0.5f), -BridgeDrop, rimStart.z + 0.05f);

        void Build(float dt)
        {
            if (built >= segmentCount)
            {
                Anchor("anchor_right", rimEnd);
                foreach (Deserter d in cats) d.Action = "carry";
                for (int i = 0; i < cats.Count; i++) { cats[i].Target = rimEnd + new Vector3(0.7f + 0.45f * i, 0, (i % 2) * 0.15f); cats[i].Arrived = false; }
                Next();
                return;
            }
            // The frame for the current segment is created once. A null is added when sprites are
            // missing, so segments[built] stays aligned. Resetting phaseStart times each segment
            // separately.
            if (segments.Count == built)
            {
                PaintedCard frame = segmentImage != null && frameImage?.Sprite != null
                    ? PaintedCard.Create(transform, "Bridge segment " + built, props.Material) : null;
                if (frame != null) { frame.transform.position = SegmentPoint(built); frame.Show(frameImage); StartCoroutine(Pop(frame.transform)); }
                segments.Add(frame);
                phaseStart = t;
            }
            float x = rimStart.x + step * built;
            for (int i = 0; i < cats.Count; i++)
            {
                Deserter d = cats[i];
                // Cats are placed behind the build front every frame rather than walked, with the
                // first two hammering.
                d.Root.position = new Vector3(x - 0.25f - 0.45f * i, 0, rimStart.z + (i % 2) * 0.10f);
                d.Facing = CatFacing.Side; d.Left = false;
                d.Action = i < 2 ? "hammer" : "idle";
            }
            // Each segment takes SegmentSeconds of game-scaled time before its finished image
            // replaces the frame.
            if (t - phaseStart < SegmentSeconds) return;
            PaintedCard done = segments[built];
            if (done != null && segmentImage?.Sprite != null) { done.Show(segmentImage); StartCoroutine(Pop(done.transform)); }
            built++;
        }

        void Village()
        {
            hut = Card("hut", "build0", hutPoint, "Colony hut");
            campfire = Card("campfire", "build", firePoint, "Colony campfire");
            if (hut != null) PaintedContactShadow.Create(hut.transform, hutPoint + Vector3.up * 0.008f, 2f, 1.2f);
            if (campfire != null) PaintedContactShadow.Create(campfire.transform, firePoint + Vector3.up * 0.008f, 1.10f, 0.7f);
            cats[0].Target = hutPoint + new Vector3(-0.5f, 0, -0.7f);
            cats[1].Target = hutPoint + new Vector3(0.5f, 0, -0.7f);
            if (cats.Count > 2) cats[2].Target = firePoint + new Vector3(-0.6f, 0, -0.35f);
            if (cats.Count > 3) cats[3].Target = plotPoint + new Vector3(0.2f, 0, -0.4f);
            foreach (Deserter d in cats) { d.Arrived = false; d.Action = "walk"; }
        }

        void Raise(float dt)
        {
            // u counts from the start of phase 5, so time spent walking in counts toward the hut
            // stages.
            if (!Walk(dt)) return;
            double u = t - phaseStart;
            for (int i = 0; i < cats.Count; i++)
            {
                Deserter d = cats[i];
                d.Facing = CatFacing.Side; d.Left = i == 1 || i == 2;
                d.Action = i < 3 ? "hammer" : "plow";
            }
            // The hut shows build0 before 3 s, build1 before 6 s, then done. The campfire appears
            // once at 4 s, and the plot at 6.5 s.
            if (hut != null) hut.Show(props.Building("hut", u < 3 ? "build0" : u < 6 ? "build1" : "done"));
            if (campfire != null && u >= 4 && campfireView == null)
            {
                campfire.Show(props.Building("campfire", "unlit"));
                campfireView = PaintedBuildingView.Create(campfire, "campfire", "unlit");
            }
            if (u >= 6.5)
            {
                Plot();
                foreach (Deserter d in cats) { d.Bubble?.Show(EmoteId.Heart); d.Arrived = false; }
                Next();
                lastGrow = t;
            }
        }

        void Plot()
        {
            PaintedCropLibrary crops = PaintedCropLibrary.LoadRuntime();
            PaintedCrop carrot = crops?.Crop("carrot");
            Material soil = game.FarmView.Environment?.Get(EnvironmentSurface.TilledSoil);
            float cell = game.Simulation.Rules.Grid.CellSize;
            // This lays a 2 by 2 plot of grid cells; carrot seeds run from 31 to 34. Soil is laid
            // even without carrot sprites.
            for (int z = 0; z < 2; z++) for (int x = 0; x < 2; x++)
            {
                Vector3 at = plotPoint + new Vector3(x * cell, 0, z * cell);
                if (soil != null)
                {
                    GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    quad.name = "Colony plot";
                    quad.transform.SetParent(transform, false);
                    quad.transform.position = at + Vector3.up * 0.010f;
                    quad.transform.rotation = Quaternion.Euler(90, 0, 0);
                    quad.transform.localScale = Vector3.one * cell;
                    // CreatePrimitive adds a collider, so this decorative quad would otherwise
                    // take part in physics.
                    Destroy(quad.GetComponent<Collider>());
                    quad.GetComponent<Renderer>().sharedMaterial = soil;
                }
                if (carrot?.Stages == null || crops == null) continue;
                PaintedPlantCard card = PaintedPlantCard.Create(transform, "Colony carrot", crops.Material,
                    null, 31 + x + z * 2, false);
                card.transform.position = at;
                this.crops.Add(card);
            }
            cropStage = 0;
            ShowCrops();
        }

        void ShowCrops()
        {
            PaintedCrop carrot = PaintedCropLibrary.Current?.Crop("carrot");
            if (carrot?.Stages == null) return;
            // The stage is clamped so a crop with fewer stages shows its last one.
            int stage = Mathf.Clamp(cropStage, 0, carrot.Stages.Length - 1);
            foreach (PaintedPlantCard card in crops)
                card.Show(carrot.Stages[stage], PaintedPlants.CropWorldScale("carrot") * PaintedPlants.StageBoost(stage), Vector4.zero);
        }

        void Live(float dt)
        {
            FarmClock clock = FarmClock.At(game.Simulation.State.SimTime, game.Simulation.Rules);
            bool night = clock.IsNight;
            // The crop advances one stage every 6 s up to stage 3, so it is harvestable 18 s into
            // the phase.
            if (cropStage < 3 && t - lastGrow > 6) { cropStage++; lastGrow = t; ShowCrops(); }
            // The fire burns at night and for the first 12 s of the daily loop.
            campfireView?.TickCampfire(night || t - phaseStart < 12, dt);
            // This is a 16 s cycle with each cat offset by 4 s; a cat is at the plot for 8 s and
            // at the fire for 8 s. At local 6, cats 0 and 3 are at the plot and cats 1 and 2 at
            // the fire.
            double local = (t - phaseStart) % 16.0;
            for (int i = 0; i < cats.Count; i++)
            {
                Deserter d = cats[i];
                // At night each cat walks to the hut door and is marked Inside on arrival, which
                // Draw turns into a hidden root.
                if (night) { d.Target = hutPoint + new Vector3(0, 0, -0.6f); if (Arrive(d, dt)) d.Inside = true; continue; }
                d.Inside = false;
                bool plot = (local + i * 4) % 16 < 8;
                d.Target = plot ? plotPoint + new Vector3(0.33f + (i % 2) * 0.4f, 0, -0.45f)
                    : firePoint + new Vector3(-0.7f + i * 0.25f, 0, -0.45f);
                if (Arrive(d, dt))
                {
                    d.Facing = plot ? CatFacing.Side : CatFacing.Front; d.Left = false;
                    d.Action = plot ? cropStage >= 3 ? "harvest_pull" : (i % 2 == 0 ? "water" : "weed")
                        : i % 2 == 0 ? "idle" : "eat";
                    // Cats carry a carrot only while harvesting at the plot.
                    d.Product = plot && cropStage >= 3 ? "carrot" : null;
                }
            }
        }

        /// <summary>
        /// Unlike Walk, this forces "walk", drops the product while moving and leaves Arrived
        /// untouched.
        /// </summary>
        bool Arrive(Deserter d, float dt)
        {
            Vector3 delta = d.Target - d.Root.position;
            delta.y = 0;
            float mag = delta.magnitude;
            float step = WalkSpeed * dt;
            if (mag <= step) { d.Root.position = d.Target; return true; }
            d.Root.position += delta / mag * step;
            Face(d, delta);
            d.Action = "walk"; d.Product = null;
            return false;
        }

        void Draw(float dt, float k)
        {
            Camera camera = game.CameraRig.Camera;
            if (camera == null) return;
            foreach (Deserter d in cats)
            {
                if (d.Root == null || d.Cat == null) continue;
                // Deactivating the root also hides the bubble parented to it.
                d.Root.gameObject.SetActive(!d.Inside);
                // The root is turned to face the camera.
                d.Root.rotation = camera.transform.rotation;
                d.Cat.Show(d.Action, d.Facing, d.Left, dt / k, k, CatJob.None, d.Product, false,
                    false, 1, null);
                d.Cat.SetFeet(d.Root.position);
                d.Bubble?.Tick(dt / k, d.Inside);
            }
        }

        void OnDestroy()
        {
            if (game != null && game.FarmView != null)
                foreach (Deserter d in cats) game.FarmView.DirectorHidden.Remove(d.Id);
        }

        sealed class Deserter
        {
            public int Id;
            public Transform Root;
            public PaintedCatView Cat;
            public CatEmoteBubble Bubble;
            public CatFacing Facing;
            public bool Left, Inside;
            public string Action = "idle", Product;
            public Vector3 Target;
            public bool Arrived;
        }
    }

    /// <summary>A decorative sprite-sheet record; it owns no simulation or item state.</summary>
    public sealed class CritterSprite
    {
        public string[] Frames { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public float PivotX { get; set; }
        public float PivotY { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public Texture2D[] Textures { get; internal set; }
    }

    /// <summary>Loads the decorative critter sprite sheets from Resources. Each frame must match its sheet's size.</summary>
    public sealed class CritterLibrary
    {
        readonly Dictionary<string, CritterSprite> critters = new Dictionary<string, CritterSprite>(
            System.StringComparer.Ordinal);
        public const string Path = "Effects/Painted/";
        public const float PixelsPerUnit = 190;
        public IReadOnlyDictionary<string, CritterSprite> Critters => critters;
        static CritterLibrary runtime;
        static bool attempted;
        public static CritterLibrary Current => runtime;

        static bool Positive(float f) => f > 0 && !float.IsInfinity(f);
        static bool Pivot(float x, float y) => x >= 0 && x <= 1 && y >= 0 && y <= 1;
        /// <summary>
        /// This rejects separators, dots and colons, so a name stays one path segment under Path.
        /// </summary>
        static bool Name(string s) => !string.IsNullOrWhiteSpace(s) && s.IndexOfAny(new[] { '/', '\\', '.', ':' }) < 0;

        public static CritterLibrary Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                Manifest manifest = Newtonsoft.Json.JsonConvert.DeserializeObject<Manifest>(json);
                // The unit must be exactly 190; any other value rejects the whole manifest.
                if (manifest?.Critters == null || manifest.PixelsPerUnit != PixelsPerUnit)
                    throw new System.FormatException("Painted critters require pixelsPerUnit 190 and critters.");
                CritterLibrary result = new CritterLibrary();
                foreach (var entry in manifest.Critters)
                {
                    CritterSprite sprite = entry.Value;
                    // A single invalid entry fails the whole manifest, not just that critter.
                    if (!Name(entry.Key) || sprite?.Frames == null || sprite.Frames.Length == 0 || System.Array.Exists(sprite.Frames, f => !Name(f)) || sprite.Width <= 0
                        || sprite.Height <= 0 || !Pivot(sprite.PivotX, sprite.PivotY))
                        throw new System.FormatException("Invalid painted critter: " + entry.Key);
                    result.critters.Add(entry.Key, sprite);
                }
                return result;
            }
            catch (Newtonsoft.Json.JsonException inner)
            {
                throw new System.FormatException("Invalid painted critter JSON.", inner);
            }
        }

        /// <summary>
        /// Critters whose frames failed to load are reported as absent.
        /// </summary>
        public CritterSprite Get(string id) { return critters.TryGetValue(id, out CritterSprite critter) && critter.Textures != null ? critter : null; }

        public static CritterLibrary LoadRuntime()
        {
            // Loading is tried once. A failed load is not retried, and Current stays null.
            if (attempted) return runtime;
            attempted = true;
            TextAsset json = Resources.Load<TextAsset>("Effects/Painted/critters");
            CritterLibrary decoded;
            try { decoded = Parse(json?.text); }
            catch (System.FormatException error) { Debug.LogWarning(error.Message); return null; }
            if (decoded == null) return null;
            foreach (CritterSprite sprite in decoded.critters.Values)
            {
                Texture2D[] frames = new Texture2D[sprite.Frames.Length];
                bool ok = true;
                // Loading stops at the first missing or wrongly sized frame. That sprite keeps
                // null Textures, and other sprites are unaffected.
                for (int i = 0; i < sprite.Frames.Length && ok; i++)
                {
                    Texture2D frame = Resources.Load<Texture2D>(Path + sprite.Frames[i]);
                    ok = frame != null && frame.width == sprite.Width && frame.height == sprite.Height;
                    frames[i] = frame;
                }
                if (ok) sprite.Textures = frames;
            }
            runtime = decoded;
            return runtime;
        }

        /// <summary>
        /// This clears the statics at startup, so a play session without a domain reload loads
        /// again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetRuntime() { runtime = null; attempted = false; }

        sealed class Manifest
        {
            public float PixelsPerUnit { get; set; }
            public Dictionary<string, CritterSprite> Critters { get; set; }
        }
    }
}
