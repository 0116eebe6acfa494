using System;
using System.Collections.Generic;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game
{
    // One signboard per planted plot, open field lot and plant zone. The sign
    // carries a picture of the crop it grows: the crop's own painted good, or
    // its seed packet when there is none.
    public sealed class PlotSignsView
    {
        private sealed class Sign
        {
            public PaintedCard Card;
            public PaintedCard Icon;
            public string Seed;
            public string Key;
            public int Cell;
            public int ZoneId = -1;   // zone id for zone signs, -1 otherwise
        }

        public const float ZoneSignScale = 1.2f;
        public const float CropPanelHeight = 1.5f;
        static readonly string[] Variants = { "plot_sign_a", "plot_sign_b", "plot_sign_c" };
        readonly Dictionary<int, Sign> signs = new Dictionary<int, Sign>();
        static readonly Dictionary<string, Sprite> packets = new Dictionary<string, Sprite>();

        readonly FarmRules rules;
        readonly Transform parent;
        readonly PaintedPropLibrary library;
        FarmState state;
        readonly HashSet<int> live = new HashSet<int>();
        readonly List<int> stale = new List<int>();

        public PlotSignsView(FarmRules rules, Transform parent)
        {
            this.rules = rules;
            this.parent = parent;
            library = PaintedPropLibrary.LoadRuntime();
        }

        // A lot's sign hangs at the outside corner of the lot that lies
        // nearest the plan's anchor, on both axes.
        static (int,int) StreetCorner(FarmRules r, int lot)
        {
            // span is LotSize - 1, so below and right are the first rows and columns past the lot.
            // With LotSize 4 and cx 8, left is 7 and right is 12.
            int cx = lot % r.Grid.Width, cy = lot / r.Grid.Width, span = r.Plan.LotSize - 1;
            int above = cy - 1, below = cy + span;
            // On a tie, above and left win because of the <=.
            int nearY = Math.Abs(above - r.Plan.Anchor.Y) <= Math.Abs(below - r.Plan.Anchor.Y) ? above : below;
            int left = cx - 1, right = cx + span;
            int nearX = Math.Abs(left - r.Plan.Anchor.X) <= Math.Abs(right - r.Plan.Anchor.X) ? left : right;
            return (nearX, nearY);
        }

        // A plot's sign hangs at the outside corner of the plot nearest the storage.
        public static (int, int) PlotCorner(FarmRules r, PlotState plot)
        {
            // The storage's Min corner is the reference point. Ties pick left and top.
            int left = plot.X - 1, right = plot.X + plot.W, top = plot.Y - 1, bottom = plot.Y + plot.H;
            int storageX = r.Places.Storage.MinX, storageY = r.Places.Storage.MinY;
            return (Math.Abs(left - storageX) <= Math.Abs(right - storageX) ? left : right,
                    Math.Abs(top - storageY) <= Math.Abs(bottom - storageY) ? top : bottom);
        }

        // Rebuilds the set of live signs: planted plots, open field lots with a
        // seed and plant zones with a crop. Signs no longer live are released.
        public void Refresh(FarmState state)
        {
            if (library == null) return;
            this.state = state;
            live.Clear();
            foreach (var plot in state.Plots)
            {
                // A retiring planting gets no sign.
                if (plot.Seed == null || plot.Retiring) continue;
                // Plot keys are offset by the cell count so they land after every lot index, which
                // is a cell index. Zone signs use the negated zone id.
                int key = state.Cells.Count + plot.Id;
                live.Add(key);
                UpdateSign(key, -1, plot.Seed, PlotCorner(rules, plot));
            }
            // An open field lot wears the name of the crop it holds.
            foreach (int lot in FarmPlan.LotsByRole(rules, "fields"))
            {
                if (!state.Lots.TryGetValue(lot, out var held)) continue;
                string seed = held.Open ? held.Seed : null;
                if (seed == null) continue;
                live.Add(lot);
                UpdateSign(lot, -1, seed);
            }
            foreach (var zone in state.Zones)
            {
                if (zone.Kind != ZoneKind.Sow || zone.CropId == null) continue;
                int key = -zone.Id;
                live.Add(key);
                UpdateSign(key, zone.Id, zone.CropId);
            }
            // Stale keys are gathered first because entries cannot be removed from the dictionary
            // while its keys are being enumerated.
            stale.Clear();
            foreach (var key in signs.Keys)
                if (!live.Contains(key)) stale.Add(key);
            foreach (var key in stale)
            {
                GreyboxMaterials.Release(signs[key].Card.gameObject);
                signs.Remove(key);
            }
        }

        // Creates the sign on first use, swaps its crop picture when the seed
        // changes, moves plot signs to their plot's corner and faces the camera.
        void UpdateSign(int key, int zoneId, string seed, (int, int)? plotCorner = null)
        {
            if (!signs.TryGetValue(key, out var sign))
            {
                // Zone signs hang at the zone's corner, lot signs at the street corner.
                var zone = zoneId < 0 ? null : state.Zones.Find(z => z.Id == zoneId);
                // Only a new sign picks its position here. For lot signs the key is the lot's cell
                // index, so StreetCorner reads it as a lot.
                sign = Create(key, plotCorner ?? (zone == null ? StreetCorner(rules, key) : ZoneSignCorner(rules, zone)),
                              zone == null ? 1f : ZoneSignScale);
                // With no sign sprite nothing is stored, so the next Refresh tries again.
                if (sign == null) return;
                sign.ZoneId = zoneId;
                signs.Add(key, sign);
            }
            // A new sign starts with a null Seed, so its first non-null seed always draws the
            // crop.
            if (sign.Seed != seed)
            {
                ShowCrop(sign, seed);
                sign.Seed = seed;
            }
            // Only plot signs are moved after creation. Lot and zone signs stay where they were
            // first placed.
            if (plotCorner is (int px, int py))
            {
                sign.Card.transform.localPosition =
                    rules.Grid.ToWorld(px, py).AtHeight(0f);
                sign.Cell = py * state.Width + px;
            }
            sign.Card.Face(Camera.main);
        }

        // A zone's sign hangs at its own corner rather than the grid's NW one:
        // the first outside corner that lies inside the world, else the zone's
        // origin.
        public static (int, int) ZoneSignCorner(FarmRules r, ZoneOrder zone)
        {
            bool On(int x, int y) => x >= 0 && x < r.Grid.Width && y >= 0 && y < r.Grid.Height;
            int left = zone.X - 1, right = zone.X + zone.W, top = zone.Y - 1, bottom = zone.Y + zone.H;
            // Corners are tried in order: top-left, top-right, bottom-left, bottom-right. Only one
            // inside the grid is taken.
            if (On(left, top)) return (left, top);
            if (On(right, top)) return (right, top);
            if (On(left, bottom)) return (left, bottom);
            if (On(right, bottom)) return (right, bottom);
            return (zone.X, zone.Y);
        }

        // Each sign key picks one of the sign variants by hash.
        static string Variant(int key) => Variants[(int)(ForestStartLayout.Hash((uint)key) % (uint)Variants.Length)];

        Sign Create(int key, (int,int) corner, float scale)
        {
            string shape = Variant(key);
            var set = library.Building(shape, "sign");
            if (set?.Sprite == null) return null;
            var card = PaintedCard.Create(parent, "Plot sign " + key, library.Material);
            card.transform.localPosition = rules.Grid.ToWorld(corner.Item1, corner.Item2).AtHeight(0f);
            card.Show(set.Sprite, set.WorldWidth * scale);
            // Key keeps the variant name, which ShowCrop uses to look up the text panel.
            return new Sign { Card = card, Key = shape, Cell = corner.Item2 * rules.Grid.Width + corner.Item1 };
        }

        /// <summary>
        /// Only zone signs can be picked. When several are hit, the one nearest along the ray wins.
        /// </summary>
        public bool PickZone(Ray ray, out int zoneId, out int cell)
        {
            zoneId = cell = -1;
            float best = float.MaxValue;
            foreach (var sign in signs.Values)
            {
                if (sign.ZoneId < 0 || sign.Card == null || sign.Card.Renderer.sprite == null) continue;
                var t = sign.Card.Renderer.transform;
                // Raycast returns false for a plane behind the ray or parallel to it.
                if (!new Plane(t.forward, t.position).Raycast(ray, out float along) || along >= best) continue;
                var local = t.InverseTransformPoint(ray.GetPoint(along));
                var b = sign.Card.Renderer.sprite.bounds;
                // The hit is tested in the renderer's local space against the sprite bounds, so
                // the card's scale and facing are taken into account.
                if (local.x < b.min.x || local.x > b.max.x || local.y < b.min.y || local.y > b.max.y) continue;
                best = along; zoneId = sign.ZoneId; cell = sign.Cell;
            }
            return zoneId >= 0;
        }

        // Seed-packet icon for crops without a painted good, loaded from
        // Resources on first use and cached.
        static Sprite Packet(string seed)
        {
            // A missing texture caches null too, so it is not looked up again. The cache is static
            // and shared by every view.
            if (packets.TryGetValue(seed, out var cached)) return cached;
            var texture = Resources.Load<Texture2D>("UI/V02/Icons/Seeds/" + seed);
            // The 256 pixels per unit matches the ppu ShowCrop uses for sizing.
            var sprite = texture == null ? null : Sprite.Create(texture,
                new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 256f);
            packets[seed] = sprite;
            return sprite;
        }

        void ShowCrop(Sign sign, string seed)
        {
            // The old crop is released first, so changing seeds never stacks crops.
            if (sign.Icon != null)
            {
                GreyboxMaterials.Release(sign.Icon.gameObject);
                sign.Icon = null;
            }
            var good = library.Good(seed);
            var icon = good?.Sprite ?? Packet(seed);
            var entry = library.Entry(sign.Key);
            var set = library.Building(sign.Key, "sign");
            // Without an icon, panel or sprite set, the sign stays blank until the seed changes.
            if (icon == null || entry?.TextPanel == null || set == null) return;
            // Place the crop into the sign's authored text panel.
            float targetWidth = entry.TextPanel[2] - entry.TextPanel[0];
            float targetHeight = entry.TextPanel[3] - entry.TextPanel[1];
            const float ppu = 256f;
            float sx = ((entry.TextPanel[0] + entry.TextPanel[2]) * 0.5f - set.PivotX) * set.Width / ppu;
            float sy = ((entry.TextPanel[1] + entry.TextPanel[3]) * 0.5f - set.PivotY) * set.Height / ppu;
            float viewportW = targetWidth * set.Width / ppu, viewportH = targetHeight * set.Height / ppu;
            float iw = (good?.Sprite != null ? good.Width : icon.rect.width) / ppu;
            float ih = (good?.Sprite != null ? good.Height : icon.rect.height) / ppu;
            // Fit the crop into the panel, allowing it to grow 1.5x taller than the panel.
            float scale = Math.Min(viewportW / iw, viewportH * CropPanelHeight / ih);
            float fw = iw * scale, fh = ih * scale;
            // A painted good keeps its own pivot; the position is shifted so the
            // crop stays centred on the panel.
            float growingPivotX = good?.Sprite != null ? good.PivotX : 0.5f;
            float growingPivotY = good?.Sprite != null ? good.PivotY : 0.5f;
            var card = PaintedCard.Create(sign.Card.Renderer.transform, "Plot sign crop", library.Material);
            // The card sits at its pivot. With pivot Y 0 and fh 0.75 it moves down 0.375, so the
            // crop's centre stays on sy. The small z offset keeps the crop off the board's plane.
            card.transform.localPosition = new Vector3(sx - (0.5f - growingPivotX) * fw, sy - (0.5f - growingPivotY) * fh, -0.004f);
            card.Show(icon, fw);
            sign.Icon = card;
        }
    }

    // A pond is water ringed by a shore, and while digging it is a pit.
    // It is cosmetic terrain: its ground card and near rim are all it draws.
    public sealed class PondView : MonoBehaviour
    {
        public PaintedCard Ground { get; private set; }
        PaintedCard front;
        /// <summary>
        /// An out-of-range stage makes sure the first Show always draws.
        /// </summary>
        BuildingStage stage = (BuildingStage)(-1);
        Material water;
        PaintedPropLibrary library;
        FarmRules rules;
        BuildingState building;

        public static PondView Create(Transform root, FarmRules rules, BuildingState b)
        {
            var view = root.gameObject.AddComponent<PondView>();
            view.rules = rules;
            view.building = b;
            view.library = PaintedPropLibrary.LoadRuntime();
            var shader = Resources.Load<Shader>("Shaders/FarmPond");
            view.water = new Material(shader != null ? shader : Shader.Find("Universal Render Pipeline/Unlit"));
            view.Ground = PaintedCard.Create(root, "Painted pond ground", view.water);
            view.Ground.Ground = true;
            view.Ground.enabled = false;                 // a ground is no camera card
            view.front = PaintedCard.Create(root, "Pond near rim", view.library?.BuildingMaterial);
            view.front.enabled = false;
            view.Show();
            return view;
        }

        public void Show()
        {
            // Show may be called every frame; it only redraws when the stage changes.
            if (stage == building.Stage) return;
            stage = building.Stage;
            bool full = stage == BuildingStage.Done;
            var set = library?.Building(building.Type, full ? "done" : "dig");
            // If a stage has no sprite, the ground card is hidden.
            Ground.gameObject.SetActive(set?.Sprite != null);
            // The near rim is a separate picture, shown only for the finished pond.
            this.front.gameObject.SetActive(full);
            if (set?.Sprite == null) return;
            float fw = building.Width(rules) * rules.Grid.CellSize;
            float fd = building.Height(rules) * rules.Grid.CellSize;
            // The rim at 0.017 sits just above the ground at 0.016, and both scale with the cell
            // size.
            Ground.transform.localPosition = new Vector3(0, 0.016f * rules.Grid.CellSize, 0);
            Ground.Show(set.Sprite, fw);
            // The non-uniform scale stretches the sprite to the footprint: cells times CellSize on
            // each axis.
            Ground.Renderer.transform.localScale = new Vector3(fw / set.Sprite.bounds.size.x, fd / set.Sprite.bounds.size.y, 1);
            // The far rim stands at the lot's back edge, so the card's scaled
            // bottom edge is the shore the water's gradient measures from.
            Ground.Renderer.transform.localPosition = new Vector3(0, 0, -fd * 0.5f);
            // While digging, a black texture takes the place of the pond's water mask.
            water.SetTexture("_WaterMask", full ? Resources.Load<Texture2D>("Buildings/Painted/" + building.Type + "_water") : Texture2D.blackTexture);
            var lilies = full ? Resources.Load<Texture2D>("Buildings/Painted/" + building.Type + "_lilies") : null;
            water.SetTexture("_LilyMap", lilies);
            // Lilies are turned off whenever the lily texture is missing.
            water.SetFloat("_LilyAmount", lilies != null ? 1f : 0f);
            if (!full) return;
            var front = library?.Building(building.Type, "front");
            // If there is no front sprite, the rim switched on above is hidden again.
            if (front?.Sprite == null) { this.front.gameObject.SetActive(false); return; }
            // The rim hangs at the footprint's front edge, just above the ground card.
            this.front.transform.localPosition = new Vector3(0, 0.017f * rules.Grid.CellSize, -fd * 0.5f);
            this.front.Show(front.Sprite, fw);
            // Height follows the footprint depth, foreshortened by the view angle.
            var s = this.front.Renderer.transform.localScale;
            // 0.28 * sin(0.83775806) ≈ 0.208. With fd 4 and a sprite 2 high, the y scale is 4 *
            // 0.208 / 2 ≈ 0.416.
            this.front.Renderer.transform.localScale = new Vector3(s.x, fd * 0.28f * Mathf.Sin(0.83775806f) / front.Sprite.bounds.size.y, 1f);
        }

        /// <summary>
        /// Each pond builds its own water material, and it is released here.
        /// </summary>
        void OnDestroy() => GreyboxMaterials.Release(water);
    }

    // Copies a camera's matrices and viewport so points can be projected
    // later without touching the Camera itself.
    public readonly struct ScreenProjection
    {
        readonly Matrix4x4 worldToCamera;
        readonly Matrix4x4 worldToClip;
        readonly Rect pixelRect;
        public ScreenProjection(Camera camera)
        {
            worldToCamera = camera.worldToCameraMatrix;
            // Projection times view, in this order, maps world to clip space.
            worldToClip = camera.projectionMatrix * worldToCamera;
            pixelRect = camera.pixelRect;
        }

        /// <summary>As Camera.WorldToScreenPoint: pixels from the bottom left, z the distance in
        /// front of the camera.</summary>
        public Vector3 ToScreen(Vector3 world)
        {
            Vector4 clip = worldToClip * new Vector4(world.x, world.y, world.z, 1f);
            return new Vector3(pixelRect.x + (clip.x / clip.w + 1f) * .5f * pixelRect.width,
                pixelRect.y + (clip.y / clip.w + 1f) * .5f * pixelRect.height,
                -worldToCamera.MultiplyPoint3x4(world).z);
        }
    }

    public sealed class SeasonLook
    {
        static readonly string[] SeasonKeys = {"season.spring", "season.summer", "season.autumn", "season.winter"};
        static class ShaderGlobals { internal static readonly int SnowId=Shader.PropertyToID("_FarmSnow"),WetId=Shader.PropertyToID("_FarmWetness"); }

        readonly FarmRules rules;
        Season? preview;
        bool initialized;
        public Season Current { get; private set; }
        public float Snow { get; private set; }

        public Season? Preview => preview;
        string notice;
        Season? lastPreview;
        public string Notice
        {
            get
            {
                // The notice is rebuilt only when the text revision changes or Cycle resets
                // noticeRevision.
                if (noticeRevision != FarmText.Revision)
                {
                    noticeRevision = FarmText.Revision;
                    notice = FarmText.Format("common.season_notice",FarmText.Get(preview.HasValue?SeasonKeys[(int)preview.Value]:"common.auto"));
                }
                return notice;
            }
        }
        public float NoticeUntil { get; private set; }

        public SeasonLook(FarmRules rules, Season? launch = null)
        {
            this.rules = rules;
            preview = launch;
        }

        // Steps the preview from the clock to spring, then through each season,
        // and after winter back to the clock; shows a notice for three seconds.
        readonly WeatherSurfaceLook weatherSurface = new WeatherSurfaceLook();
        double lastWeatherTime = -1.0;
        int noticeRevision = -1;
        public void Cycle(float realTime)
        {
            // The cycle runs null, Spring, and on through Winter, then back to null. This relies
            // on the seasons being consecutive enum values, which SeasonKeys indexing also
            // assumes.
            preview = preview == null ? Season.Spring : preview == Season.Winter ? (Season?)null : preview.Value + 1;
            noticeRevision = -1;
            NoticeUntil = realTime + 3f;
        }

        // Holds this season until the preview is changed again; the clock
        // keeps running underneath.
        public void Override(Season season) => preview = season;

        // True when the shown season or preview changes this frame. A preview
        // or showcase shows full snow in winter and none otherwise; the first
        // spring shows no snow.
        public bool Refresh(double simTime, bool showcase = false)
        {
            var t = FarmSeasons.At(simTime, rules);
            var season = preview ?? t.Season;
            // The first call always reports a change.
            bool changed = !initialized || season != Current
                || lastPreview != preview;
            Current = season;
            lastPreview = preview;
            initialized = true;
            // This is spring while DayIndex is at most DaysPerSeason times the number of seasons.
            // With 28 days and 4 seasons, that is up to day 112.
            bool firstIntro = season == Season.Spring && !(FarmClock.At(simTime, rules).DayIndex > (long)rules.Day.DaysPerSeason * rules.Seasons.Order.Count);
            Snow = showcase || preview != null ? (season == Season.Winter ? 1f : 0f) : firstIntro ? 0f : FarmSeasons.Snow(season, t.Progress);
            return changed;
        }

        // Publishes the season's snow to the shared shader global.
        public void PublishSnow() => Shader.SetGlobalFloat(ShaderGlobals.SnowId, Snow);

        // Advances the weather surface by the game minutes since the last call and
        // publishes ground wetness and the larger of season and weather snow.
        public void PublishWeather(FarmState farm)
        {
            // The first call advances by 0, and time going backwards is clamped to 0. With
            // Day.Seconds 600, 5 sim seconds give 12 minutes.
            double minutes = lastWeatherTime < 0 ? 0.0 : System.Math.Max(0.0, farm.SimTime - lastWeatherTime) * 1440.0 / rules.Day.Seconds;
            lastWeatherTime = farm.SimTime;
            weatherSurface.Tick(FarmWeather.At(farm, rules), Current, minutes, rules.Weather);
            Shader.SetGlobalFloat(ShaderGlobals.WetId, (float)GroundRainLook.At(farm, rules).Wetness);
            // Weather can add snow above the season's snow but never lower it.
            Shader.SetGlobalFloat(ShaderGlobals.SnowId, System.Math.Max(Snow, (float)weatherSurface.Snow));
        }

        // Resets the snow and wetness shader globals.
        public void Dispose() { Shader.SetGlobalFloat(ShaderGlobals.SnowId, 0f); Shader.SetGlobalFloat(ShaderGlobals.WetId, 0f); }
    }

    // Maps game-space positions onto the presentation's ground plane (X, Z)
    // and back.
    public static class GridPresentation
    {
        /// <summary>
        /// Game Y maps to world Z, and height goes on world Y.
        /// </summary>
        public static UnityEngine.Vector3 AtHeight(this Vec2 world, float height = 0f) => new UnityEngine.Vector3(world.X, height, world.Y);
        public static UnityEngine.Vector2 OnPlane(this Vec2 world) => new UnityEngine.Vector2(world.X, world.Y);
        public static Vec2 Ground(this UnityEngine.Vector3 world) => new Vec2(world.x, world.z);
    }
}
