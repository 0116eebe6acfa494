using System;
using System.Collections.Generic;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game
{
    public sealed class BuildingView : IDisposable
    {
        private sealed class Site
        {
            public GameObject Root;
            public PondView Pond;
            public GameObject Model;
            public PaintedCard Painted;
            public PaintedBuildingView Living;
            public AnimalBuildingView Animal;
            public SprinklerSpray Spray;
            public ChimneySmoke Smoke;
            public BeeHiveView Bees;
            public GameObject Contact;
            public GameObject Dug;
            public Transform FireAnchor;
            public Transform ModelFireOrigin;
            public Vec2 Origin;
            public int Rotation;
            public Transform[] Parts;
            public string[] Names;
            public Renderer[] Renderers;
            public Material[][] Real;
            public Material[][] Blueprint;
            public GameObject[] Flames;
            public Bounds Bounds;
            public Bounds Footprint;
            public bool Tinted;
            public bool Imported;
            public bool Lit;
            public bool Winter;
            public bool DirtyMaterials = true;
            public BuildingStage Stage = (BuildingStage)(-1);
        }
        private readonly FarmRules rules;
        private readonly Transform parent;
        private readonly EnvironmentModels models;
        private readonly GreyboxMaterials colors;
        private readonly List<Bounds> footprints;
        private readonly Dictionary<int, Site> sites = new Dictionary<int, Site>();
        private readonly List<int> removed = new List<int>();
        private readonly Dictionary<int, GUIContent> materialCounts = new Dictionary<int, GUIContent>();
        private readonly Material blueprint;
        private readonly Material valid;
        private readonly Material invalid;
        private readonly Material flame;
        private readonly GameObject ghost;
        private FarmState state;

        public BuildingView(FarmRules rules, Transform parent, EnvironmentModels models, GreyboxMaterials colors, List<Bounds> footprints)
        {
            this.rules = rules;
            this.parent = parent;
            this.models = models;
            this.colors = colors;
            this.footprints = footprints;
            blueprint = Transparent(new Color(0.68f, 0.86f, 1f, 0.45f));
            valid = Transparent(new Color(0.30f, 1f, 0.50f, 0.40f));
            invalid = Transparent(new Color(1f, 0.25f, 0.25f, 0.45f));
            flame = Transparent(new Color(1f, 0.48f, 0.08f, 0.85f));
            ghost = colors.Primitive("Building ghost", PrimitiveType.Cube, parent, Vector3.zero, Vector3.one, "#FFFFFF", .8f);
            ghost.SetActive(false);
        }
        private static Material Transparent(Color color)
        {
            var source = Resources.Load<Material>("Materials/CatGround");
            var material = source != null ? new Material(source) : new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            CatViewAssets.ConfigureGroundMaterial(material);
            material.SetTexture("_BaseMap", Texture2D.whiteTexture);
            material.SetColor("_BaseColor", color);
            return material;
        }
        public void HidePreview() { ghost.SetActive(false); }
        public void Preview(BuildingRules rule, int x, int y, int rotation, bool allowed)
        {
            ghost.SetActive(true);
            int width = rule.Width(rotation), height = rule.Height(rotation);
            // The centre of a footprint in cells is x + (width - 1) / 2, so x 4 and width 3 give
            // 5. The 0.28-tall box centred at 0.16 sits 0.02 above the ground. Shrinking by 0.04
            // keeps neighbouring previews apart.
            ghost.transform.localPosition = GridPresentation.AtHeight(rules.Grid.ToWorld(x + (width - 1) * .5f, y + (height - 1) * .5f), .16f * rules.Grid.CellSize);
            ghost.transform.localScale = new Vector3(width - .04f, .28f, height - .04f) * rules.Grid.CellSize;
            ghost.GetComponent<Renderer>().sharedMaterial = allowed ? valid : invalid;
        }
        public static string StagePart(string type, BuildingStage stage, bool lit)
        {
            if (type == "campfire") return lit ? "campfire_lit" : "campfire_unlit";
            string prefix = type == "bridge_segment" ? "bridge" : type;
            bool two = type == "hut" || type == "quarry_shed";
            // Campfire parts depend only on the lit state. Only hut and quarry_shed have a build1
            // model; every other type shows build0 for that stage.
            return prefix + (stage == BuildingStage.Done ? "_done" : stage == BuildingStage.Build1 && two ? "_build1" : "_build0");
        }
        public static bool IsLit(BuildingState b, FarmState state, FarmRules rules) { return BuildingSystem.IsCampfireLit(b, state, rules); }
        public static string PaintedKey(string type)
        {
            return type == "table" ? "dining_table" : type == "beehive_1" ? "beehive" : type;
        }
        public static string PaintedKey(BuildingState b)
        {
            // A table rotated 90 degrees uses its own vertical image.
            return b.Type == "table" && b.Rotation == 90 ? "dining_table_v" : PaintedKey(b.Type);
        }
        private Site Create(BuildingState b)
        {
            if (FarmPonds.Is(b.Type)) {
                var pondRoot = new GameObject("Pond " + b.Id);
                pondRoot.transform.SetParent(parent, false);
                pondRoot.transform.localPosition = GridPresentation.AtHeight(rules.Grid.ToWorld(b.Origin.X + (b.Width(rules) - 1) * .5f, b.Origin.Y + (b.Height(rules) - 1) * .5f), 0f);
                var pondView = PondView.Create(pondRoot.transform, rules, b);
                return new Site { Root = pondRoot, Pond = pondView, Painted = pondView.Ground };
            }
            EnvironmentModel model = b.Type == "hut" ? EnvironmentModel.Cabin : b.Type == "campfire" ? EnvironmentModel.Campfire : b.Type == "quarry_shed" ? EnvironmentModel.Quarry : EnvironmentModel.Hut;
            // Painted-only types never spawn a model, so they always use the fallback and stay
            // non-imported.
            bool painted = b.Type == "path" || b.Type == "table" || FarmAnimals.Building(b.Type) || FarmFence.Segment(b.Type);
            GameObject instance = painted ? null : models.Spawn(model, parent);
            bool imported = instance != null;
            if (instance == null) instance = Fallback(b.Type);
            if (b.Type == "path") instance.transform.localScale = instance.transform.localScale * rules.Grid.CellSize;
            var bounds = EnvironmentModels.Measure(instance).Bounds;
            var root = new GameObject("Building " + b.Id);
            root.transform.SetParent(parent, false);
            instance.transform.SetParent(root.transform, false);
            // This puts the model's bottom centre on the root origin.
            instance.transform.localPosition -= new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
            root.transform.localPosition = GridPresentation.AtHeight(rules.Grid.ToWorld(b.Origin.X + (b.Width(rules) - 1) * .5f, b.Origin.Y + (b.Height(rules) - 1) * .5f), .035f);
            root.transform.localRotation = Quaternion.Euler(0f, b.Rotation, 0f);
            var site = new Site { Imported = imported, Root = root, Model = instance, Parts = instance.GetComponentsInChildren<Transform>(true), Renderers = instance.GetComponentsInChildren<Renderer>(true) };
            var library = PaintedPropLibrary.LoadRuntime();
            // A card is built only if the library has this key with at least one sprite.
            if ((b.Type == "hut" || b.Type == "campfire" || b.Type == "table" || b.Type == "quarry_shed" || b.Type == "compost_bin" || FarmProducers.Station(b.Type) || FarmSprinklers.Is(b.Type) || FarmBees.Is(b.Type) || FarmAnimals.Building(b.Type) || FarmFence.Segment(b.Type)) && library != null && library.Buildings.TryGetValue(PaintedKey(b), out var image) && Array.Exists(image.States, state => state.Sprite != null)) {
                site.Painted = PaintedCard.Create(root.transform, "Painted " + b.Type, library.BuildingMaterial);
                var local = root.transform.localPosition;
                var card = PaintedPropRules.BuildingCardRoot(b.Type, local.x - b.Width(rules) * rules.Grid.CellSize * .5f, local.z - b.Height(rules) * rules.Grid.CellSize * .5f, b.Width(rules) * rules.Grid.CellSize, b.Height(rules) * rules.Grid.CellSize);
                // Pens anchor their card at the last row of the footprint rather than at the
                // centre.
                if (rules.AnimalsEnabled && rules.Animals.ForPen(b.Type) != null) card = (local.x, rules.Grid.ToWorld(b.Origin.X, b.Origin.Y + b.Height(rules) - 1).Y);
                site.Painted.transform.position = parent.TransformPoint(new Vector3(card.Item1, .035f, card.Item2));
                if (b.Type == "hut" || b.Type == "campfire" || b.Type == "table") site.Living = PaintedBuildingView.Create(site.Painted, PaintedKey(b), b.Type == "campfire" ? "unlit" : b.Type == "table" ? "empty" : "done");
                float contactDepth = b.Height(rules) * rules.Grid.CellSize;
                float contactZ = local.z;
                // A vertical table's shadow uses the side-table depth, measured from the card's z.
                if (PaintedKey(b) == "dining_table_v") {
                    contactDepth = rules.Building("table").SideTableDepth;
                    contactZ = card.Item2 + contactDepth * .5f;
                }
                site.Contact = PaintedContactShadow.Create(b.Type == "table" ? root.transform : site.Painted.transform, parent.TransformPoint(new Vector3(local.x, .008f, contactZ)), b.Width(rules) * rules.Grid.CellSize, contactDepth);
                // Cards start hidden, and Refresh decides whether to show them.
                site.Painted.gameObject.SetActive(false);
            }
            // Pen models shift forward by half of the extra rows, (height - 1) * cell / 2, to line
            // up with their card.
            if (rules.AnimalsEnabled && rules.Animals.ForPen(b.Type) != null) instance.transform.position += parent.TransformVector(Vector3.forward * ((b.Height(rules) - 1) * rules.Grid.CellSize * .5f));
            site.Names = new string[site.Parts.Length];
            // Normalized names are cached so that Refresh compares strings without normalizing
            // again.
            for (int i = 0; i < site.Parts.Length; i++) site.Names[i] = MaterialMap.Normalize(site.Parts[i].name);
            site.Real = new Material[site.Renderers.Length][];
            site.Blueprint = new Material[site.Renderers.Length][];
            for (int i = 0; i < site.Renderers.Length; i++)
            {
                site.Real[i] = site.Renderers[i].sharedMaterials;
                site.Blueprint[i] = new Material[site.Real[i].Length];
                // Every material slot of the blueprint set shares the one blueprint material.
                for (int j = 0; j < site.Blueprint[i].Length; j++) site.Blueprint[i][j] = blueprint;
            }
            // The box spans 1.7 units upward from the root height over the whole footprint.
            site.Bounds = new Bounds(root.transform.localPosition + Vector3.up * .85f, new Vector3(b.Width(rules) * rules.Grid.CellSize, 1.7f, b.Height(rules) * rules.Grid.CellSize));
            site.Footprint = site.Bounds;
            // Only huts, animal buildings and painted sites add to the shared footprint list.
            if (b.Type == "hut" || FarmAnimals.Building(b.Type) || site.Painted != null) footprints.Add(site.Bounds);
            if (rules.AnimalsEnabled && FarmAnimals.Building(b.Type)) site.Animal = new AnimalBuildingView(root.transform, parent, b, rules, site.Painted, colors);
            if (b.Type == "oven") site.Smoke = new ChimneySmoke(root.transform, new Vector3(-.08f, .83f, 0f));
            if (FarmSprinklers.Is(b.Type)) site.Spray = new SprinklerSpray(parent, root.transform.localPosition, FarmSprinklers.Radius(rules, b.Type) * rules.Grid.CellSize);
            if (FarmBees.Is(b.Type)) site.Bees = new BeeHiveView(parent, rules, root.transform.localPosition, FarmBees.Tier(rules, b.Type).Bees, .56f);
            if (b.Type == "campfire")
            {
                Transform origin = root.transform;
                // The last part named fire_origin wins. Without one, the flames sit on the root.
                foreach (var part in site.Parts) if (MaterialMap.Normalize(part.name) == "fire_origin") origin = part;
                site.ModelFireOrigin = origin;
                // A painted campfire gets its own anchor so the flames can follow the painted fire
                // point.
                if (site.Painted != null) {
                    site.FireAnchor = new GameObject("Painted fire anchor").transform;
                    site.FireAnchor.SetParent(root.transform, false);
                    origin = site.FireAnchor;
                }
                site.Flames = new GameObject[2];
                for (int i = 0; i < 2; i++)
                {
                    var tongue = colors.Primitive("Warm flame", PrimitiveType.Sphere, origin, new Vector3(i * .05f, .2f, 0f), new Vector3(.14f, .35f, 1f), "#FF8C28", .8f);
                    tongue.GetComponent<Renderer>().sharedMaterial = flame;
                    tongue.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    site.Flames[i] = tongue;
                }
            }
            return site;
        }
        private GameObject Fallback(string type)
        {
            var root = new GameObject(type + " fallback"); root.transform.SetParent(parent, false);
            string prefix = type == "bridge_segment" ? "bridge" : type;
            // Stage names must match the suffixes that StagePart produces.
            foreach (string stage in type == "hut" ? new[] { "build0", "build1", "done" } : new[] { "build0", "done" })
            {
                var part = new GameObject(type == "campfire" ? (stage == "done" ? "campfire_lit" : "campfire_unlit") : prefix + "_" + stage);
                part.transform.SetParent(root.transform, false);
                if (type == "hut" || FarmAnimals.Building(type))
                {
                    // Stakes stand at the four corners, ±0.8 on each axis.
                    for (int i = 0; i < 4; i++) colors.Primitive("Stake", PrimitiveType.Cube, part.transform, new Vector3((i % 2 - .5f) * 1.6f, stage == "build0" ? .15f : .6f, (i / 2 - .5f) * 1.6f), new Vector3(.10f, stage == "build0" ? .3f : 1.2f, .10f), "#A48359");
                    if (stage == "done")
                    {
                        colors.Primitive("Walls", PrimitiveType.Cube, part.transform, Vector3.up * 0.60f, new Vector3(1.65f, 1.20f, 1.65f), "#BD9665");
                        colors.Primitive("Roof", PrimitiveType.Cube, part.transform, Vector3.up * 1.35f, new Vector3(1.9f, .35f, 1.9f), "#956C53");
                        // The name "snow" is what Refresh toggles for winter.
                        colors.Primitive("snow", PrimitiveType.Cube, part.transform, Vector3.up * 1.55f, new Vector3(1.92f, .08f, 1.92f), "#F3F6FA");
                    }
                }
                else if (type == "campfire")
                {
                    for (int i = 0; i < 8; i++) { float a = i * Mathf.PI / 4f; colors.Primitive("Stone", PrimitiveType.Sphere, part.transform, new Vector3(Mathf.Cos(a) * .28f, .05f, Mathf.Sin(a) * .28f), new Vector3(.17f, .10f, .14f), "#96958F"); }
                    colors.Primitive("Embers", PrimitiveType.Cube, part.transform, Vector3.up * .08f, new Vector3(.35f, .08f, .3f), stage == "done" ? "#FF6A1A" : "#684C35");
                }
                else if (type == "table")
                {
                    colors.Primitive("Table top", PrimitiveType.Cube, part.transform, Vector3.up * .36f, new Vector3(1.8f, .08f, .45f), stage == "done" ? "#B07A48" : "#CDB28C");
                    for (int i = 0; i < 4; i++) colors.Primitive("Leg", PrimitiveType.Cube, part.transform, new Vector3((i % 2 - .5f) * 1.5f, .16f, (i / 2 - .5f) * .3f), new Vector3(.08f, .32f, .08f), "#8C5E36");
                    for (int i = 0; i < 2; i++) colors.Primitive("Bench", PrimitiveType.Cube, part.transform, new Vector3(0f, .18f, (i - .5f) * .9f), new Vector3(1.8f, .06f, .2f), "#9B6B40");
                }
                else if (FarmFence.Segment(type))
                {
                    float cell = rules.Grid.CellSize;
                    colors.Primitive("Post", PrimitiveType.Cube, part.transform, new Vector3(-cell * .45f, cell * .4f, 0f), new Vector3(cell * .1f, cell * .8f, cell * .1f), "#A48359");
                    if (type == "fence_gate") colors.Primitive("Post", PrimitiveType.Cube, part.transform, new Vector3(cell * .45f, cell * .4f, 0f), new Vector3(cell * .1f, cell * .8f, cell * .1f), "#A48359");
                    else if (stage == "done") for (int rail = 0; rail < 2; rail++) colors.Primitive("Rail", PrimitiveType.Cube, part.transform, Vector3.up * cell * (.3f + rail * .3f), new Vector3(cell, cell * .08f, cell * .08f), "#BD9665");
                }
                else colors.Primitive("Deck", PrimitiveType.Cube, part.transform, Vector3.up * .025f, new Vector3(.9f, .05f, type == "path" ? .9f : 2.9f), "#B4A58A");
            }
            // Create looks up this part by name to place the flames.
            if (type == "campfire") { var origin = new GameObject("fire_origin"); origin.transform.SetParent(root.transform, false); origin.transform.localPosition = Vector3.up * .1f; }
            return root;
        }
        /// <summary>
        /// Imported models have their current renderer materials captured again as the real set,
        /// and the next Refresh reapplies them.
        /// </summary>
        public void SeasonChanged() { foreach (var site in sites.Values) if (site.Imported) { for (int i=0;i<site.Renderers.Length;i++) site.Real[i] = site.Renderers[i].sharedMaterials; site.DirtyMaterials = true; } }
        private bool ShowDug(Site site, BuildingState b)
        {
            var painted = PaintedPropLibrary.Current;
            var dug = painted?.Building("building_site", "dug");
            // With no dug sprite, any existing dug object is hidden and the site shows its normal
            // tinted look.
            if (dug?.Sprite == null) { if (site.Dug != null) site.Dug.SetActive(false); return false; }
            if (site.Dug == null) {
                // Sprite pixels are converted to units at 256 per unit.
                float imageWidth = dug.Width / 256f, imageHeight = dug.Height / 256f;
                var entry = painted.Entry("building_site");
                var placement = DugPlacement(b.Origin, b.Width(rules), b.Height(rules), rules.Grid.CellSize, imageWidth, imageHeight, entry.Anchors.TryGetValue("twine_near", out var near) ? near : null, entry.Anchors.TryGetValue("twine_far", out var far) ? far : null);
                site.Dug = new GameObject("Turned earth " + b.Id);
                site.Dug.transform.SetParent(parent, false);
                site.Dug.transform.localPosition = GridPresentation.AtHeight(rules.Grid.ToWorld(placement.Center), .012f * rules.Grid.CellSize);
                site.Dug.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                site.Dug.transform.localScale = new Vector3(placement.ScaleX, placement.ScaleY, 1f);
                // Sorting order -38 draws the dug ground beneath sprites with a higher order.
                var renderer = site.Dug.AddComponent<SpriteRenderer>(); renderer.sprite = dug.Sprite; renderer.sharedMaterial = painted.Material; renderer.sortingOrder = -38;
            }
            site.Dug.SetActive(true);
            return true;
        }
        public static (Vec2 Center, float ScaleX, float ScaleY) DugPlacement(Vec2 origin, int width, int height, float cellSize, float imageWidth, float imageHeight, float[] near, float[] far)
        {
            float minX = near?[0] ?? 0f, minY = near?[1] ?? 0f, maxX = far?[0] ?? 1f, maxY = far?[1] ?? 1f;
            // Anchors are fractions of the image. Missing anchors mean the whole image, 0 to 1.
            // The twine span is scaled to cover the footprint. Example: width 2, cell 1, a
            // 512-pixel image (2 units), near 0.1 and far 0.9 give 2 / (0.8 * 2) = 1.25.
            return (new Vec2(origin.X + (width - 1) * .5f, origin.Y + (height - 1) * .5f), width * cellSize / ((maxX - minX) * imageWidth), height * cellSize / ((maxY - minY) * imageHeight));
        }
        public PaintedBuildingView Home(int id)
        {
            // Returns a view only for a complete site whose card is showing.
            return sites.TryGetValue(id, out var site) && site.Stage == BuildingStage.Done && site.Painted != null && site.Painted.gameObject.activeSelf ? site.Living : null;
        }
        public int PickAnimalPlace(Ray ray)
        {
            if (!rules.AnimalsEnabled || state == null) return -1;
            // Returns a row-major cell index, y * width + x, or -1 if there is none.
            foreach (var b in state.Buildings) if (FarmAnimals.Building(b.Type) && b.Stage == BuildingStage.Done && sites.TryGetValue(b.Id, out var site) && site.Root.activeSelf && site.Painted != null && site.Painted.gameObject.activeSelf && FarmView.HitCard(site.Painted, ray)) return (int)b.Origin.Y * rules.Grid.Width + (int)b.Origin.X;
            return -1;
        }
        public void CollectCardCandidates(Camera camera, List<PickCandidate> result)
        {
            if (state == null || camera == null) return;
            var projection = new ScreenProjection(camera);
            foreach (var b in state.Buildings) {
                if (!sites.TryGetValue(b.Id, out var site) || !site.Root.activeSelf || site.Painted == null || !site.Painted.gameObject.activeSelf) continue;
                if (PaintedCardPicking.TryScreenRect(projection, site.Painted.Renderer.bounds, out var rect, out float depth))
                    result.Add(new PickCandidate((int)b.Origin.Y * rules.Grid.Width + (int)b.Origin.X, rect, depth, site.Painted));
            }
        }
        public PaintedBuildingView Campfire(int id)
        {
            return sites.TryGetValue(id, out var site) ? site.Living : null;
        }
        public void BeginResidents() { foreach (var site in sites.Values) if (site.Living != null) site.Living.Residents = 0; }
        public void TickHomes(float dt, bool night, float timer)
        {
            foreach (var site in sites.Values) if (site.Living != null) site.Living.TickHome(dt, night, timer);
        }
        /// <summary>
        /// Returns true whenever any footprint was added, removed or resized.
        /// </summary>
        public bool Refresh(FarmState state, Season season, IslandView islands, float timer, float dt=0f)
        {
            this.state = state;
            bool footprintsChanged = false;
            removed.Clear();
            var weather = FarmWeather.At(state, rules).Kind;
            var phase = FarmClock.At(state.SimTime, rules).Phase;
            // A site is dropped when its building is gone, has moved or rotated since the site was
            // built, or is an animal building while animals are off. A moved or rotated building
            // is rebuilt later in this same pass, because the loop below finds no site for its id.
            foreach (var pair in sites) { bool exists = false; foreach (var b in state.Buildings) if (b.Id == pair.Key) { exists = b.Origin.X == pair.Value.Origin.X && b.Origin.Y == pair.Value.Origin.Y && b.Rotation == pair.Value.Rotation; break; } if (!exists || (!rules.AnimalsEnabled && state.Buildings.Exists(b => b.Id == pair.Key && FarmAnimals.Building(b.Type)))) removed.Add(pair.Key); }
            // Dug ground is parented to the shared parent, not to Root, so it has to be released
            // on its own. The footprint entry is removed by value, so Bounds must still equal what
            // was added.
            foreach (int id in removed) { footprints.Remove(sites[id].Bounds); sites[id].Animal?.Dispose(); sites[id].Smoke?.Dispose(); sites[id].Spray?.Dispose(); sites[id].Bees?.Dispose(); GreyboxMaterials.Release(sites[id].Root); if (sites[id].Dug!=null)GreyboxMaterials.Release(sites[id].Dug); sites.Remove(id); footprintsChanged = true; }
            foreach (var b in state.Buildings) {
                if (!rules.AnimalsEnabled && FarmAnimals.Building(b.Type)) continue;
                // Origin and Rotation are recorded here so that later refreshes can tell the
                // building moved and rebuild the site.
                if (!sites.TryGetValue(b.Id, out Site s)) { sites.Add(b.Id, s = Create(b)); s.Origin = b.Origin; s.Rotation = b.Rotation; footprintsChanged = true; }
                // Sites off visible islands are hidden. Finished paths are hidden as well.
                s.Root.SetActive(islands.Visible(s.Root.transform.localPosition) && (b.Type != "path" || b.Stage != BuildingStage.Done));
                // Ponds handle their own display and skip the rest of this pass.
                if (s.Pond != null) { s.Pond.Show(); continue; }
                bool lit = IsLit(b, state, rules); bool winter = season == Season.Winter;
                // While a painted campfire view exists, it owns the fire state. Its Lit value
                // replaces the rules result for the rest of this pass.
                if (s.Living != null && b.Type == "campfire") { bool cooking=false; foreach (var h in state.Helpers) if (h.Phase==HelperPhase.Cooking&&h.CookSite==b.Id){cooking=true;break;} s.Living.SetCooking(cooking); s.Living.ShowState(b.Stage==BuildingStage.Done?"unlit":"build"); s.Living.TickCampfire(lit,dt); lit=s.Living.Lit; }
                // Site.Stage starts at -1, so the first refresh always runs this block. After
                // that, parts are toggled only when the stage, the lit state or the season
                // changes.
                if (s.Stage != b.Stage || s.Lit != lit || s.Winter != winter)
                {
                    string part = StagePart(b.Type, b.Stage, lit);
                    for (int i = 0; i < s.Parts.Length; i++)
                    {
                        string name = s.Names[i];
                        // Only parts whose names carry a stage suffix, or the two campfire names,
                        // are switched. Every other part keeps its own active state.
                        if (name.EndsWith("_build0", StringComparison.Ordinal) || name.EndsWith("_build1", StringComparison.Ordinal) || name.EndsWith("_done", StringComparison.Ordinal) || name == "campfire_unlit" || name == "campfire_lit")
                            s.Parts[i].gameObject.SetActive(name == part);
                        if (name == "snow") s.Parts[i].gameObject.SetActive(winter && b.Stage == BuildingStage.Done);
                    }
                    s.Stage = b.Stage; s.Lit = lit; s.Winter = winter;
                }
                // The blueprint tint shows only before anything has been delivered. A single item
                // with a count above zero switches the site to real materials, for example cabin
                // logs 1/6.
                bool tinted = b.Stage != BuildingStage.Done; foreach (var item in b.Delivered) if (item.Value>0) tinted = false;
                // ShowDug runs only for tinted sites, so the turned-earth sprite is created lazily
                // on the first refresh that needs it.
                bool showDug = tinted && ShowDug(s, b);
                // Dug ground lives outside Root, so it has to follow the island and path
                // visibility by hand.
                if (s.Dug != null) s.Dug.SetActive(showDug && s.Root.activeSelf);
                if (s.Painted != null) {
                    var images = PaintedPropLibrary.Current;
                    string visual = FarmProducers.Station(b.Type) ? FarmProducers.VisualState(state, b) : FarmAnimals.Building(b.Type) ? AnimalPresentation.BuildingState(b, state) : b.Type == "table" ? "empty" : PaintedPropRules.BuildingState(b.Type, b.Stage, lit, tinted, b.Rotation, b.CompostOrganics, b.CompostGrade, b.HoneyWildflower + b.HoneyTree + b.HoneyPlain);
                    // A finished, untinted campfire always asks for "unlit". The living view draws
                    // the fire on top of it.
                    if (s.Living != null && b.Type == "campfire" && b.Stage == BuildingStage.Done && !tinted) visual = "unlit";
                    var image = images.Building(PaintedKey(b), visual);
                    // If an animal building has no state-specific image, it falls back to the
                    // plain type key with done/build0.
                    if (image == null && FarmAnimals.Building(b.Type)) image = images.Building(b.Type, b.Stage == BuildingStage.Done ? "done" : "build0");
                    // The model, painted card and contact shadow are mutually exclusive with the
                    // dug ground. With an image the card replaces the model.
                    s.Model.SetActive(image == null && !showDug);
                    s.Painted.gameObject.SetActive(image != null && !showDug);
                    s.Contact.SetActive(image != null && !showDug);
                    // The fire anchor is reset to the model origin first. It moves to the painted
                    // fire point below only when the image defines one.
                    if (s.FireAnchor != null) s.FireAnchor.position = s.ModelFireOrigin.position;
                    // Measuring starts from the grid box and grows to the drawn card. The shared
                    // footprints list is touched only when the result differs.
                    var measure = s.Footprint;
                    if (image != null) {
                        if (b.Type == "table" && s.Living != null) { var depths = FarmKitchen.TableDepths(rules,b); s.Living.SetTableDepths(depths.Item2,depths.Item4); }
                        if (s.Living != null) s.Living.ShowState(visual); else s.Painted.Show(image);
                        if (b.Type == "table") s.Living?.ShowPlates(state,b);
                        if (FarmFence.Segment(b.Type)) s.Painted.Show(image.Sprite,rules.Grid.CellSize);
                        var color = tinted ? new Color(.68f,.86f,1f) : Color.white; float alpha=tinted?.45f:1f;
                        if (s.Living!=null)s.Living.SetTint(color,alpha);else{s.Painted.SetTint(color);s.Painted.SetAlpha(alpha);}
                        measure.Encapsulate(EnvironmentModels.TransformBounds(s.Living != null ? s.Living.FramingBounds : s.Painted.Bounds, parent.worldToLocalMatrix));
                        var fire=images.Anchor(b.Type,"fire"); if(s.FireAnchor!=null&&fire!=null)s.FireAnchor.position=s.Painted.Anchor(image,fire);
                    }
                    if (measure != s.Bounds) { footprints.Remove(s.Bounds); s.Bounds = measure; footprints.Add(measure); footprintsChanged = true; }
                }
                s.Animal?.Refresh(state,timer);
                if(s.Smoke!=null){bool on=s.Root.activeSelf&&FarmProducers.Running(state,b);s.Smoke.SetVisible(on);if(on&&Camera.main!=null)s.Smoke.Draw(Camera.main,timer);}
                if(s.Spray!=null){bool on=s.Root.activeSelf&&b.Stage==BuildingStage.Done&&SprinklerSpray.Active(timer,b.Id,weather,season,phase);s.Spray.SetVisible(on);if(on&&Camera.main!=null)s.Spray.Draw(Camera.main,timer);}
                if(s.Bees!=null){bool on=s.Root.activeSelf&&b.Stage==BuildingStage.Done;s.Bees.SetVisible(on);if(on&&Camera.main!=null)s.Bees.Draw(Camera.main,b,timer);}
                // Sites without cards show their model unless dug ground replaces it.
                if (s.Painted == null) s.Model.SetActive(!showDug);
                // DirtyMaterials starts true, so the first refresh always assigns materials. After
                // that, renderers are reassigned only on a tint change or after SeasonChanged.
                if (s.DirtyMaterials || tinted != s.Tinted) for (int i = 0; i < s.Renderers.Length; i++) s.Renderers[i].sharedMaterials = tinted ? s.Blueprint[i] : s.Real[i];
                s.DirtyMaterials = false; s.Tinted = tinted;
                // Flames show when lit unless a visible painted view draws its own fire media.
                // Height flickers between 0.21 and 0.39, phase-shifted by id. Each tongue faces
                // the camera, tilted -12 or 14 degrees.
                if (s.Flames != null) for (int i = 0; i < s.Flames.Length; i++) { var tongue = s.Flames[i]; tongue.SetActive(lit&&(s.Living==null||!s.Living.HasFireMedia||!s.Painted.gameObject.activeSelf)); if(s.FireAnchor!=null)tongue.transform.localPosition=new Vector3(i*.05f,s.Painted.gameObject.activeSelf?0f:.2f,0f); tongue.transform.localScale = new Vector3(.13f, .30f + .09f * Mathf.Sin(timer * (12 + i * 3) + b.Id), 1f); if (Camera.main != null) tongue.transform.rotation = Camera.main.transform.rotation * Quaternion.Euler(0, 0, i == 0 ? -12 : 14); }
            }
            return footprintsChanged;
        }
        public void DrawMaterials(Camera camera, float scale, FarmUiSkin ui)
        {
            if (state == null) return;
            foreach (var b in state.Buildings)
            {
                if (b.Stage == BuildingStage.Done || !sites.ContainsKey(b.Id) || !sites[b.Id].Root.activeSelf) continue;
                var point = camera.WorldToScreenPoint(sites[b.Id].Root.transform.position + Vector3.up * (b.Type == "hut" ? 1.9f : .7f));
                // Points behind the camera have z at or below zero and get no chips.
                if (point.z <= 0) continue;
                // This centres the 96-pixel chip and converts to GUI space: it divides by the UI
                // scale and flips y, because screen y grows upward.
                float x = point.x / scale - 48f, y = (Screen.height - point.y) / scale;
                var building = rules.Building(b.Type);
                var goods = PaintedPropLibrary.LoadRuntime();
                foreach (var item in building.Costs)
                {
                    int need = building.Required(item.Key, b.Stage);
                    if (need <= 0) continue;
                    // Over-delivery is clamped, so 7 delivered against 5 needed shows 5/5.
                    int have = Math.Min(need, b.Delivered[item.Key]);
                    var frame = new Rect(x, y, 96f, 32f);
                    GUI.Box(frame, GUIContent.none, ui.Chip);
                    var good = goods?.Good(item.Key)?.Sprite?.texture;
                    if (good != null) GUI.DrawTexture(new Rect(x + 4f, y + 2f, 28f, 28f), good, ScaleMode.ScaleToFit, true);
                    var previous = GUI.color;
                    if (have >= need) GUI.color = new Color(.35f, .6f, .25f, previous.a);
                    GUI.Label(new Rect(x + 34f, y, 58f, 32f), MaterialCount(have, need), ui.CompactLabel);
                    GUI.color = previous;
                    ui.Hover(frame, FarmText.Item(item.Key));
                    // Chips stack 34 pixels apart: 32 tall plus a 2-pixel gap.
                    y += 34f;
                }
            }
        }
        private GUIContent MaterialCount(int have, int need)
        {
            // Each have/need pair is cached so OnGUI does not allocate a string every frame. The
            // key is unique only while need stays below 1000; for example, 3 of 5 gives 3005.
            int key = have * 1000 + need;
            if (!materialCounts.TryGetValue(key, out var content)) {
                content = new GUIContent(have + "/" + need);
                materialCounts.Add(key, content);
            }
            return content;
        }
        public void Dispose() { foreach(var s in sites.Values){s.Animal?.Dispose();s.Smoke?.Dispose();s.Spray?.Dispose();s.Bees?.Dispose();} GreyboxMaterials.Release(blueprint); GreyboxMaterials.Release(valid); GreyboxMaterials.Release(invalid); GreyboxMaterials.Release(flame); }
    }
}
