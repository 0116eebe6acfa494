using System.Collections.Generic;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game
{
    /// <summary>
    /// Renders the farm and exposes mouse picking of cards, cats, places and signs.
    /// </summary>
    public sealed class FarmView : System.IDisposable
    {
        static readonly float[] DefaultSmokeAnchor = { 0.5f, 0.95f };
        static readonly int NeighboursId = Shader.PropertyToID("_Neighbours");
        static readonly int PlotUVId = Shader.PropertyToID("_PlotUV");
        static readonly int SownId = Shader.PropertyToID("_Sown");
        static readonly int SownMapId = Shader.PropertyToID("_SownMap");
        static readonly int WearableId = Shader.PropertyToID("_Wearable");
        /// <summary>
        /// DrawOrderTags indexes this table by queue position, so it covers queues of up to twelve
        /// orders.
        /// </summary>
        static readonly string[] OrderNumbers = { "1", "2", "3", "4", "5", "6", "7", "8", "9", "10", "11", "12" };
        static readonly GUIContent debugContent = new GUIContent();
        static GUIStyle debugStyle;

        // Writes the activation only when it changes.
        static void SetActive(GameObject target, ref sbyte last, bool on)
        {
            // The cached value starts at -1 in CellView, so the first call always writes. After
            // that the call is skipped while the wanted state is unchanged, which saves a
            // SetActive call per cell each refresh.
            sbyte next = on ? (sbyte)1 : (sbyte)0;
            if (last == next) return;
            last = next;
            target.SetActive(on);
        }

        readonly FarmRules rules;
        readonly GameObject root;
        readonly GreyboxMaterials materials;
        readonly EnvironmentMaterials environment;
        readonly EnvironmentModels models;
        readonly List<Bounds> modelFootprints = new();
        readonly List<Bounds> forestFrames = new();
        readonly List<Bounds> paintedFrames = new();
        readonly List<PaintedCard> paintedBuildings = new();
        PaintedCard paintedCabin;
        PaintedCard paintedStorage;
        PaintedBuildingState paintedCabinImage;
        PaintedBuildingView cabinLiving;
        PaintedBuildingView storageLiving;
        readonly ChimneySmoke smoke;
        readonly NightAtmosphere night;
        readonly BugFieldView bugView;
        readonly CrowView crowView;
        readonly CritterSpotView critterSpotView;
        readonly ButterflyFieldView butterflyView;
        readonly FireflyFieldView fireflyView;
        readonly PetalBurstView petalBurstView;
        readonly Dictionary<string, Color> planColors = new();
        readonly FarmCats cats;
        readonly CatViewAssets catAssets;
        readonly CellView[] cells;
        readonly SoilPlots plots;
        readonly FarmLandView landView;
        readonly MaterialPropertyBlock soilProperties = new();
        readonly FarmWearView wearView;
        Texture2D sownMap;
        bool sownReady => sownMap != null;
        public FarmMigrationView Migration { get; private set; }
        readonly IslandView islands;
        readonly FarmSky sky;
        readonly FarmWeatherView weatherView;
        readonly FarmDamageView damageView;
        float weatherDrawTime;
        readonly List<FruitTreeView> fruitTrees = new();
        readonly List<Renderer> primitiveLeaves = new();
        Season season = Season.Summer;
        Mesh cabinGables;
        readonly Mesh petalQuad;
        Bounds fruitTreeBounds;
        FarmSimulation simulation;
        public Bounds FruitTreeBounds => fruitTreeBounds;
        public IslandView Islands => islands;
        public CropIcons CropIcons { get; }
        public BuildingView Buildings { get; }

        /// <summary>
        /// World point on a cell at a relative height.
        /// </summary>
        public Vector3 CellPoint(float x, float y, float height)
        {
            return root.transform.TransformPoint(GridPresentation.AtHeight(rules.Grid.ToWorld(x, y), height));
        }

        public Vector3 PlotMenuAnchor(int index)
        {
            // Sits at the top of the crop's renderers, or 0.08 cell above the ground when the cell
            // has none.
            return PaintedPlants.RendererTop(cells[index].CropRenderers,
                root.transform.TransformPoint(GridPresentation.AtHeight(rules.Grid.ToWorld(index), 0.08f * rules.Grid.CellSize)));
        }

        /// <summary>
        /// Footprints are world XZ boxes converted to grid coordinates. Only footprints recorded so
        /// far are sent; any added to modelFootprints after this call are not.
        /// </summary>
        public void ConfigureGround(FarmSimulation simulation)
        {
            var ground = new List<GroundObstacle>(modelFootprints.Count);
            foreach (Bounds bounds in modelFootprints)
            {
                Vec2 min = rules.Grid.WorldToGrid(new Vec2(bounds.min.x, bounds.min.z));
                Vec2 max = rules.Grid.WorldToGrid(new Vec2(bounds.max.x, bounds.max.z));
                ground.Add(new GroundObstacle(min.X, min.Y, max.X, max.Y));
            }
            simulation.AddGroundObstacles(ground);
            this.simulation = simulation;
        }

        readonly Dictionary<int, CatView> helpers = new();
        readonly List<int> goneHelpers = new();

        public bool TryAudioCat(int id, out CatView cat) => helpers.TryGetValue(id, out cat);

        public EnvironmentMaterials Environment => environment;

        readonly Dictionary<int, FarmAnimalView> animals = new();
        readonly List<int> goneAnimals = new();
        HiringSignView hiringSign;
        readonly PlotSignsView plotSigns;
        public readonly HashSet<int> DirectorHidden = new();
        readonly List<PickCandidate> pickScratch = new();
        MerchantView merchant;
        FightCloudView fightCloud;
        PaintedCard hovered;
        bool hoverPicked;
        bool hoverAllowed;
        Vector2 hoverScreen;
        Matrix4x4 hoverViewMatrix;
        float hoverPickTime;
        readonly List<PaintedCard> tutorialGlow = new(4);

        void FillPickCandidates(Camera camera)
        {
            pickScratch.Clear();
            var screen = new ScreenProjection(camera);
            for (int i = 0; i < cells.Length; i++)
            {
                // A cell can add both its forest card and its crop card. Each candidate carries
                // its screen rect and depth for PaintedCardPicking to choose between.
                PaintedCard forest = cells[i].Forest?.Card;
                if (forest != null && forest.gameObject.activeInHierarchy
                    && PaintedCardPicking.TryScreenRect(screen, forest.Renderer.bounds, out Rect rect, out float depth))
                    pickScratch.Add(new PickCandidate(i, rect, depth, forest));
                PaintedPlantCard crop = cells[i].PaintedCrop;
                if (crop != null && crop.gameObject.activeInHierarchy
                    && PaintedCardPicking.TryScreenRect(screen, crop.Renderer.bounds, out Rect cropRect, out float cropDepth))
                    pickScratch.Add(new PickCandidate(i, cropRect, cropDepth, crop));
            }
            // The storage and the cabin are reported as the cell index of their place, y × Width +
            // x. For example, Width 10 with storage at (3, 2) gives 23.
            if (paintedStorage != null && paintedStorage.gameObject.activeInHierarchy
                && PaintedCardPicking.TryScreenRect(screen, paintedStorage.Renderer.bounds, out Rect storageRect, out float storageDepth))
                pickScratch.Add(new PickCandidate((int)rules.Places.Storage.Y * rules.Grid.Width + (int)rules.Places.Storage.X, storageRect, storageDepth, paintedStorage));
            if (paintedCabin != null && paintedCabin.gameObject.activeInHierarchy
                && PaintedCardPicking.TryScreenRect(screen, paintedCabin.Renderer.bounds, out Rect cabinRect, out float cabinDepth))
                pickScratch.Add(new PickCandidate((int)rules.Places.House.Y * rules.Grid.Width + (int)rules.Places.House.X, cabinRect, cabinDepth, paintedCabin));
            Buildings.CollectCardCandidates(camera, pickScratch);
        }

        /// <summary>
        /// Top-most pickable card under the cursor, ground plane excluded.
        /// </summary>
        public int PickCard(Camera camera, Vector2 screen)
        {
            if (camera == null)
            {
                return -1;
            }
            FillPickCandidates(camera);
            return PaintedCardPicking.Pick(pickScratch, screen);
        }

        internal void GlowCabinForCapture(bool on)
        {
            if (paintedCabin)
            {
                paintedCabin.SetGlow(on);
            }
        }

        /// <summary>Glows the card under the cursor; repicks only when the view, cursor or permission changed or the last pick is stale.</summary>
        public void Hover(Camera camera, Vector2 screen, bool allowed)
        {
            // A destroyed card still tests false under Unity's overloaded bool check. Replacing
            // the dead reference with a real null keeps the later comparison with picked, and the
            // glow calls, off the destroyed object.
            if (!hovered)
            {
                hovered = null;
            }
            // With no camera the default all-zero matrix is stored, so a later frame that has a
            // camera always differs and repicks.
            Matrix4x4 viewMatrix = camera != null ? camera.worldToCameraMatrix : default;
            float now = Time.unscaledTime;
            // Repicks only when something changed or the last pick is stale. A cursor move of up
            // to 0.5 px (squared 0.25) counts as still, and a still cursor is repicked at most
            // every 0.25 s, so about four times a second.
            if (hoverPicked && hoverAllowed == allowed && hoverViewMatrix.Equals(viewMatrix)
                && (screen - hoverScreen).sqrMagnitude <= 0.25f && now - hoverPickTime < 0.25f)
            {
                return;
            }
            hoverPicked = true;
            hoverAllowed = allowed;
            hoverViewMatrix = viewMatrix;
            hoverScreen = screen;
            hoverPickTime = now;
            PaintedCard picked = null;
            // A disallowed hover or a missing camera leaves picked null, which turns the current
            // glow off below.
            if (allowed && camera != null)
            {
                FillPickCandidates(camera);
                if (PaintedCardPicking.TryPick(pickScratch, screen, out PickCandidate candidate))
                {
                    // A candidate whose Alpha is not a PaintedCard leaves picked null, which
                    // clears any current glow.
                    picked = candidate.Alpha as PaintedCard;
                }
            }
            // The same card stays glowing; nothing is toggled, so the glow does not flicker off
            // and back on.
            if (hovered && picked == hovered)
            {
                return;
            }
            if (hovered)
            {
                hovered.SetGlow(false);
            }
            hovered = picked;
            if (hovered)
            {
                hovered.SetGlow(true);
            }
        }

        /// <summary>Glows the painted crops on the given cells; null clears the glow.</summary>
        public void SetTutorialGlow(IReadOnlyList<int> cellIndices)
        {
            // Unity's bool check skips cards destroyed since they were glowed.
            for (int i = 0; i < tutorialGlow.Count; i++)
            {
                if (tutorialGlow[i])
                {
                    tutorialGlow[i].SetGlow(false);
                }
            }
            tutorialGlow.Clear();
            if (cellIndices == null)
            {
                return;
            }
            for (int i = 0; i < cellIndices.Count; i++)
            {
                int index = cellIndices[i];
                // Indices outside the grid, and cells without a painted crop, are skipped.
                PaintedPlantCard card = index >= 0 && index < cells.Length ? cells[index].PaintedCrop : null;
                if (card != null)
                {
                    card.SetGlow(true);
                    tutorialGlow.Add(card);
                }
            }
        }

        public int PickCat(Camera camera, Vector2 screen)
        {
            int best = -1;
            float bestDepth = float.MaxValue;
            foreach (KeyValuePair<int, CatView> item in helpers)
            {
                CatView cat = item.Value;
                if (!cat.gameObject.activeSelf || cat.InsideHome)
                {
                    continue;
                }
                Vector3 feet = camera.WorldToScreenPoint(cat.Position);
                Vector3 top = camera.WorldToScreenPoint(cat.Position + camera.transform.up * cat.Height);
                // The pick box is 1.2 × the projected height wide, plus 6 px of slack below the
                // feet and above the head. For example, a cat 100 px tall is 120 px wide. The
                // nearest cat by depth wins.
                float halfWidth = Mathf.Abs(top.y - feet.y) * 0.6f;
                // A z of zero or less means the feet are behind the camera.
                if (feet.z > 0 && screen.x >= feet.x - halfWidth && screen.x <= feet.x + halfWidth
                    && screen.y >= feet.y - 6 && screen.y <= top.y + 6 && feet.z < bestDepth)
                {
                    best = item.Key;
                    bestDepth = feet.z;
                }
            }
            return best;
        }

        public void CarryCat(int id, Vector3 ground, Vector2 motion)
        {
            if (helpers.TryGetValue(id, out CatView cat))
            {
                cat.CarryAt(ground, motion);
            }
        }

        /// <summary>Queue-position numbers over pending orders.</summary>
        public void DrawOrderTags(FarmState state, Camera camera, float scale, FarmUiSkin ui)
        {
            for (int i = 0; i < state.AvatarOrders.Count; i++)
            {
                AvatarOrder order = state.AvatarOrders[i];
                Vector3 point;
                if (order.CellIndex >= 0)
                    point = GridPresentation.AtHeight(rules.Grid.ToWorld(order.CellIndex), 0.08f * rules.Grid.CellSize);
                else if (helpers.TryGetValue(order.TargetHelperId, out CatView cat))
                    point = cat.Position + Vector3.up * cat.Height;
                else continue;
                Vector3 screen = camera.WorldToScreenPoint(point);
                if (screen.z <= 0f) continue;
                // Screen y runs bottom-up and GUI y runs top-down. Dividing by scale converts to
                // GUI units, and the 24 px box is centred on the point.
                GUI.Box(new Rect(screen.x / scale - 12f, (Screen.height - screen.y) / scale - 12f, 24f, 24f), OrderNumbers[i], ui.Round);
            }
        }

        /// <summary>
        /// A linear scan of the animal list, done once per existing animal view.
        /// </summary>
        static bool AnimalExists(FarmState state, int id)
        {
            foreach (AnimalState animal in state.Animals)
            {
                if (animal.Id == id)
                {
                    return true;
                }
            }
            return false;
        }

        public FarmView(FarmRules rules, Transform parent, FarmCats cats, bool showcase = false)
        {
            this.rules = rules;
            this.cats = cats;
            catAssets = new CatViewAssets();
            materials = new GreyboxMaterials();
            environment = new EnvironmentMaterials(materials);
            models = new EnvironmentModels(environment, materials);
            CropIcons = new CropIcons(rules);
            foreach (CropRules crop in rules.Crops)
            {
                planColors[crop.Id] = GreyboxMaterials.Hex(crop.Color);
            }

            root = new GameObject("FarmView");
            root.transform.SetParent(parent, false);
            islands = new IslandView(rules.Grid, root.transform, environment, models, modelFootprints, forestFrames, paintedFrames);
            sky = new FarmSky(root.transform, environment);
            sky.SetView(FarmViewMode.Game);
            weatherView = new FarmWeatherView(root.transform, rules, modelFootprints);
            damageView = new FarmDamageView(root.transform, rules);

            cells = new CellView[rules.Grid.Width * rules.Grid.Height];
            plots = new SoilPlots(rules.Grid);
            landView = new FarmLandView(rules.Grid, root.transform);
            PaintedCropLibrary paintedCrops = PaintedCropLibrary.LoadRuntime();
            for (int i = 0; i < cells.Length; i++)
            {
                int x = i % rules.Grid.Width;
                int y = i / rules.Grid.Width;
                Renderer soil = SoilPlots.CreateQuad(i, rules.Grid, root.transform, environment.Get(EnvironmentSurface.TilledSoil));
                // The painted ready marker is used when the library has one, otherwise a yellow
                // sphere.
                PaintedReadyMarker paintedReady = paintedCrops?.HasReadyMarker == true
                    ? PaintedReadyMarker.Create(root.transform, "Ready_" + i, paintedCrops, i, rules.Grid.CellSize)
                    : null;
                GameObject ready = paintedReady != null
                    ? paintedReady.gameObject
                    : materials.Primitive("Ready_" + i, PrimitiveType.Sphere, root.transform,
                        GridPresentation.AtHeight(rules.Grid.ToWorld(x, y), 1.1f * rules.Grid.CellSize),
                        Vector3.one * 0.13f * rules.Grid.CellSize, "#FFE66D", 0.8f);
                GameObject stakes = Prop("Claim_" + i, PrimitiveType.Cylinder,
                    GridPresentation.AtHeight(rules.Grid.ToWorld(x - 0.39f, y - 0.39f), 0.09f * rules.Grid.CellSize),
                    new Vector3(0.035f, 0.09f, 0.035f) * rules.Grid.CellSize, EnvironmentSurface.Bark);
                cells[i] = new CellView { Soil = soil, Ready = ready, PaintedReady = paintedReady, Stakes = stakes };
                // ReadyOn is still -1, so the first Refresh writes the real state.
                ready.SetActive(false);
            }

            // Must exist before BuildCabin, because both the model cabin and the primitive cabin
            // register their windows with it.
            night = new NightAtmosphere(root.transform);
            sownMap = Resources.Load<Texture2D>("Soil/sown_mounds");
            // One global binding serves every soil material.
            if (sownMap != null)
            {
                // A single global binding serves every soil material. Refresh binds it again while
                // the map is loaded.
                Shader.SetGlobalTexture(SownMapId, sownMap);
            }
            wearView = new FarmWearView(rules.Grid);
            // Storage is built first. BuildCabin returns the smoke origin in root-local space, or
            // zero when the painted cabin supplies the anchor through the callback below.
            BuildStorage();
            Vector3 chimney = BuildCabin();
            hiringSign = HiringSignView.Create(root.transform, rules.Grid,
                rules.Places.House);
            plotSigns = new PlotSignsView(rules, root.transform);
            merchant = MerchantView.Create(root.transform);
            if (showcase) BuildTree();

            // Must exist before any BuildFruitTree call, which passes it to each tree view.
            petalQuad = PetalCards.MakeQuad();
            // Fruit trees are placed only by the showcase layout.
            if (showcase)
            {
                foreach (OrchardTree tree in SeasonShowcase.Trees(rules))
                {
                    BuildFruitTree(tree.Tree, tree.Stage, GridPresentation.AtHeight(rules.Grid.ToWorld(tree.X, tree.Y), 0));
                }
            }
            // Only fruit trees built above get clearings. Trees added later are not passed to the
            // islands.
            var trunks = new System.Collections.Generic.List<Vector2>();
            foreach (FruitTreeView tree in fruitTrees)
            {
                trunks.Add(new Vector2(tree.Position.x, tree.Position.z));
            }
            islands.SetClearings(trunks);

            // With a painted cabin the anchor is read lazily at draw time. It falls back to
            // DefaultSmokeAnchor when the library has no cabin smoke anchor.
            smoke = new ChimneySmoke(root.transform, chimney,
                paintedCabin == null ? null : () => paintedCabin.Anchor(paintedCabinImage,
                    PaintedPropLibrary.Current.Anchor("cabin", "smoke") ?? DefaultSmokeAnchor));
            CritterLibrary.LoadRuntime();
            Buildings = new BuildingView(rules, root.transform, models, materials, modelFootprints);
            bugView = new BugFieldView(root.transform);
            crowView = new CrowView(root.transform);
            critterSpotView = new CritterSpotView(root.transform);
            butterflyView = new ButterflyFieldView(root.transform, rules.Butterflies.MaxCount, 0.56f);
            fireflyView = new FireflyFieldView(root.transform, 0.56f);
            petalBurstView = new PetalBurstView(root.transform, 0.56f);
        }

        /// <summary>Spawns a model as polish: no-op when the optional media is absent, and records its footprint.</summary>
        GameObject PlaceModel(EnvironmentModel model, Vector3 position, float scale, float yaw = 0f)
        {
            GameObject instance = models.Spawn(model, root.transform);
            if (instance == null)
            {
                return null;
            }
            instance.transform.localPosition = position;
            instance.transform.localScale = Vector3.one * scale;
            instance.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            // The footprint is the measured model bounds moved by the same position, yaw and
            // scale, in root-local space.
            modelFootprints.Add(EnvironmentModels.TransformBounds(models.Measurement(model).Bounds, Matrix4x4.TRS(position, instance.transform.localRotation, instance.transform.localScale)));
            return instance;
        }

        void BuildStorage()
        {
            // A painted card comes first, then the crate model, then primitives.
            PaintedCard painted = paintedStorage = BuildPainted("storage", rules.Places.Storage);
            if (painted != null)
            {
                storageLiving = PaintedBuildingView.Create(painted, "storage", "done");
                return;
            }
            Vec2 pos = rules.Grid.ToWorld(rules.Places.Storage.ToVec2());
            if (PlaceModel(EnvironmentModel.Crate, new Vector3(pos.X, 0f, pos.Y), 1.2f) == null)
            {
                BuildPrimitiveStorage();
            }
        }

        Vector3 BuildCabin()
        {
            PaintedCard painted = paintedCabin = BuildPainted("cabin", rules.Places.House);
            if (painted != null)
            {
                paintedCabinImage = PaintedPropLibrary.Current.Building("cabin", "done");
                cabinLiving = PaintedBuildingView.Create(painted, "cabin", "done");
                return Vector3.zero;
            }
            Vec2 pos = rules.Grid.ToWorld(rules.Places.House.ToVec2());
            GameObject house = PlaceModel(EnvironmentModel.Cabin, new Vector3(pos.X, 0f, pos.Y), 1f);
            if (house == null)
            {
                BuildPrimitiveCabin();
                // The top of the primitive chimney: its centre is at 1.98 and its height is 0.8,
                // so the top is at 2.38. The smoke starts just above it.
                return new Vector3(pos.X + 0.48f, 2.39f, pos.Y + 0.32f);
            }
            ModelMeasurement measurement = models.Measurement(EnvironmentModel.Cabin);
            night.RegisterWindows(house, models);
            Vector3 origin = EnvironmentModels.ResolveSmokeOrigin(house.transform, measurement);
            return root.transform.InverseTransformPoint(origin);
        }

        PaintedCard BuildPainted(string key, PlacePosition place)
        {
            PaintedPropLibrary library = PaintedPropLibrary.LoadRuntime();
            PaintedBuildingState state = library?.Building(key, "done");
            if (state == null)
            {
                return null;
            }
            // Shifted half a cell down from MinX and MinY, so the footprint covers W by H cells
            // from that corner. For example, W = 2 with CellSize 1 gives a 2 m wide, 1 m tall box
            // centred one metre in.
            Vec2 origin = rules.Grid.ToWorld(place.MinX - 0.5f, place.MinY - 0.5f);
            (float x, float z) = PaintedPropRules.CardRoot(origin.X, origin.Y, place.W * rules.Grid.CellSize, place.H * rules.Grid.CellSize);
            PaintedCard card = PaintedCard.Create(root.transform, "Painted " + key, library.BuildingMaterial);
            card.transform.localPosition = new Vector3(x, 0.015f, z);
            card.Show(state);
            Bounds measured = new Bounds(new Vector3(origin.X + place.W * rules.Grid.CellSize * 0.5f,
                0.5f, origin.Y + place.H * rules.Grid.CellSize * 0.5f),
                new Vector3(place.W * rules.Grid.CellSize, 1f, place.H * rules.Grid.CellSize));
            modelFootprints.Add(measured);
            PaintedContactShadow.Create(card.transform, root.transform.TransformPoint(
                new Vector3(measured.center.x, 0.008f, measured.center.z)),
                measured.size.x, measured.size.z);
            paintedBuildings.Add(card);
            // Stored in root-local space so it can be compared with the frames Refresh computes
            // each frame. It must stay appended in step with paintedBuildings.
            paintedFrames.Add(EnvironmentModels.TransformBounds(card.Bounds, root.transform.worldToLocalMatrix));
            return card;
        }

        void BuildTree()
        {
            Vec2 cabin = rules.Grid.ToWorld(rules.Places.House.ToVec2());
            if (PlaceModel(EnvironmentModel.Tree, new Vector3(cabin.X + 1.05f, 0f, cabin.Y + 0.35f), 1.1f) == null)
            {
                BuildPrimitiveTree();
            }
        }

        void BuildPrimitiveStorage()
        {
            Vec2 pos = rules.Grid.ToWorld(rules.Places.Storage.ToVec2());
            // The footprint is 0.96 deep, not the body's 0.9, because the braces sit at z minus
            // 0.46 and are 0.04 thick, which reaches 0.48 each side.
            modelFootprints.Add(new Bounds(new Vector3(pos.X, 0.4f, pos.Y), new Vector3(1.1f, 0.8f, 0.96f)));
            Prop("Storage", PrimitiveType.Cube, new Vector3(pos.X, 0.4f, pos.Y), new Vector3(1.1f, 0.8f, 0.9f), EnvironmentSurface.WoodPlanks);
            for (int side = -1; side <= 1; side += 2)
            {
                Prop("CrateBrace", PrimitiveType.Cube,
                    new Vector3(pos.X + side * 0.38f, 0.4f, pos.Y - 0.46f), new Vector3(0.1f, 0.85f, 0.04f), EnvironmentSurface.Bark);
            }
        }

        void BuildPrimitiveCabin()
        {
            Vec2 pos = rules.Grid.ToWorld(rules.Places.House.ToVec2());
            // The footprint is 1.58 deep, not the wall's 1.5, because the windows and door sit at
            // z minus 0.77 and are 0.04 thick, which reaches 0.79.
            modelFootprints.Add(new Bounds(new Vector3(pos.X, 0.6f, pos.Y), new Vector3(1.6f, 1.2f, 1.58f)));
            Prop("Cabin", PrimitiveType.Cube, new Vector3(pos.X, 0.6f, pos.Y), new Vector3(1.6f, 1.2f, 1.5f), EnvironmentSurface.WoodPlanks);
            for (int side = -1; side <= 1; side += 2)
            {
                // A tipped cube: each slope is close to forty five degrees and
                // overlaps at the ridge.
                Prop("Steep roof slope", PrimitiveType.Cube,
                    new Vector3(pos.X + side * 0.48f, 1.62f, pos.Y), new Vector3(1.4f, 0.13f, 1.95f), EnvironmentSurface.RoofShingles)
                    .transform.localRotation = Quaternion.Euler(0f, 0f, -side * 43f);
                // Night windows are warm glass, registered with the same lamps the
                // model cabin uses.
                GameObject window = materials.Primitive("Warm window", PrimitiveType.Cube, root.transform,
                        new Vector3(pos.X + side * 0.56f, 0.77f, pos.Y - 0.77f), new Vector3(0.3f, 0.35f, 0.04f), "#FFD27B", 0.9f);
                night.RegisterWindows(window, null);
            }
            // Gable triangles closing the roof silhouette.
            cabinGables = new Mesh { name = "Cabin gables" };
            cabinGables.vertices = new[]
            {
                new Vector3(pos.X - 0.92f, 1.2f, pos.Y - 0.75f), new Vector3(pos.X + 0.92f, 1.2f, pos.Y - 0.75f), new Vector3(pos.X, 2.07f, pos.Y - 0.75f),
                new Vector3(pos.X - 0.92f, 1.2f, pos.Y + 0.75f), new Vector3(pos.X + 0.92f, 1.2f, pos.Y + 0.75f), new Vector3(pos.X, 2.07f, pos.Y + 0.75f)
            };
            cabinGables.uv = new[]
            {
                new Vector2(0f, 0f), new Vector2(1.6f, 0f), new Vector2(0.8f, 0.9f),
                new Vector2(0f, 0f), new Vector2(1.6f, 0f), new Vector2(0.8f, 0.9f)
            };
            // The front triangle is wound 0, 2, 1 and the back one 3, 4, 5. These opposite
            // windings make each one-sided gable face outward.
            cabinGables.triangles = new[] { 0, 2, 1, 3, 4, 5 };
            cabinGables.RecalculateNormals();
            cabinGables.RecalculateBounds();
            var gables = new GameObject("Plank gables", typeof(MeshFilter), typeof(MeshRenderer));
            gables.transform.SetParent(root.transform, false);
            gables.GetComponent<MeshFilter>().sharedMesh = cabinGables;
            gables.GetComponent<MeshRenderer>().sharedMaterial = environment.Get(EnvironmentSurface.WoodPlanks);
            // One door on the south wall.
            materials.Primitive("Door", PrimitiveType.Cube, root.transform,
                new Vector3(pos.X, 0.36f, pos.Y - 0.77f), new Vector3(0.42f, 0.72f, 0.04f), "#543A2B", 0.8f);
            Prop("Chimney", PrimitiveType.Cube, new Vector3(pos.X + 0.48f, 1.98f, pos.Y + 0.32f),
                new Vector3(0.25f, 0.8f, 0.28f), EnvironmentSurface.Chimney);
        }

        void BuildPrimitiveTree()
        {
            Vec2 cabin = rules.Grid.ToWorld(rules.Places.House.ToVec2());
            Prop("Tree trunk", PrimitiveType.Cylinder, new Vector3(cabin.X + 1.05f, 0.55f, cabin.Y + 0.35f),
                new Vector3(0.18f, 0.55f, 0.18f), EnvironmentSurface.Bark);
            for (int i = 0; i < 3; i++)
            {
                // Kept in a list so SetSeason can swap their material, and hide them in winter.
                primitiveLeaves.Add(Prop("Round canopy", PrimitiveType.Sphere,
                    new Vector3(cabin.X + 1.05f + (i - 1) * 0.28f, 1.2f + (i % 2) * 0.25f, cabin.Y + 0.35f),
                    new Vector3(0.9f, 1.05f, 0.85f), EnvironmentSurface.Foliage).GetComponent<Renderer>());
            }
        }

        /// <summary>Primitive decoration or framing. Never work geometry.</summary>
        GameObject Prop(string name, PrimitiveType type, Vector3 position, Vector3 scale, EnvironmentSurface surface)
        {
            GameObject instance = materials.Primitive(name, type, root.transform, position, scale, "#FFFFFF", 0.8f);
            instance.GetComponent<Renderer>().sharedMaterial = environment.Get(surface);
            return instance;
        }

        public void SetView(FarmViewMode mode)
        {
            islands.SetView(mode);
            sky.SetView(mode);
            foreach (FruitTreeView tree in fruitTrees)
            {
                tree.Root.SetActive(islands.Visible(tree.Position));
            }
        }

        public void SetSeason(Season value)
        {
            season = value;
            foreach (CellView cell in cells)
            {
                // All forests prepare before the islands and models switch season, and they take
                // the new season only after that.
                cell.Forest?.PrepareSeason();
            }
            islands.SetSeason(value);
            models.SetSeason(value);
            // Building cards wear season tints with the land.
            Buildings.SeasonChanged();
            sky.SetSeason(value);
            foreach (CellView cell in cells)
            {
                cell.Forest?.SetSeason(value);
            }
            foreach (CellView cell in cells)
            {
                // Forces every planted cell to repaint its soil material for the new season on the
                // next Refresh.
                cell.Surface = null;
            }
            foreach (FruitTreeView tree in fruitTrees)
            {
                tree.SetSeason(value);
            }
            foreach (Renderer leaves in primitiveLeaves)
            {
                // Primitive canopies are hidden in winter.
                leaves.gameObject.SetActive(value != Season.Winter);
                leaves.sharedMaterial = environment.Get(EnvironmentSurface.Foliage, value);
            }
        }

        void BuildFruitTree(string id, int stage, Vector3 position)
        {
            // Case-insensitive parse of id + "Tree". An id without a matching model builds
            // nothing.
            if (!System.Enum.TryParse(id + "Tree", true, out EnvironmentModel model))
            {
                return;
            }
            GameObject root = models.Spawn(model, this.root.transform);
            if (root == null)
            {
                // Media is optional polish: every tree type keeps a greybox body
                // when its model is absent.
                root = new GameObject(id + " tree (missing media)");
                root.transform.SetParent(this.root.transform, false);
                GameObject greybox = new GameObject(id + "_s" + stage);
                greybox.transform.SetParent(root.transform, false);
                // The greybox height is 0.6, 1.4 or 2.4 by stage, and the canopy is 1.25 times
                // that. For example, stage 1 gives 1.75.
                float height = stage == 0 ? 0.6f : stage == 1 ? 1.4f : 2.4f;
                float canopy = height * 1.25f;
                string p = greybox.name + "_";
                materials.Primitive(p + "trunk", PrimitiveType.Cylinder, greybox.transform, Vector3.up * canopy * 0.3f, new Vector3(0.1f, canopy * 0.3f, 0.1f), "#A98C70", 0.8f).GetComponent<Renderer>().sharedMaterial = environment.Get(EnvironmentSurface.Bark);
                materials.Primitive(p + "leaves", PrimitiveType.Sphere, greybox.transform, Vector3.up * canopy * 0.75f, Vector3.one * canopy * 0.65f, "#7E9C62", 0.8f).GetComponent<Renderer>().sharedMaterial = environment.Get(EnvironmentSurface.FruitFoliage);
                materials.Primitive(p + "snow", PrimitiveType.Sphere, greybox.transform, Vector3.up * canopy, new Vector3(canopy * 0.55f, 0.08f, canopy * 0.55f), "#F2F5F8", 0.8f).GetComponent<Renderer>().sharedMaterial = environment.Get(EnvironmentSurface.Snow);
                if (stage >= 1)
                {
                    materials.Primitive(p + "blossom", PrimitiveType.Sphere, greybox.transform, new Vector3(-canopy * 0.2f, canopy * 0.9f, -canopy * 0.2f), Vector3.one * 0.15f, id == "cherry" ? "#F2B8CC" : "#F6EEE8", 0.8f);
                }
                if (stage == 2)
                {
                    materials.Primitive(p + "fruit", PrimitiveType.Sphere, greybox.transform, new Vector3(canopy * 0.2f, canopy * 0.7f, -canopy * 0.25f), Vector3.one * 0.2f, id == "orange" ? "#EE8A26" : id == "cherry" ? "#8E1F2E" : "#C8382C", 0.8f);
                }
            }
            Bounds bounds = EnvironmentModels.Measure(root).Bounds;
            // Measured at the spawn origin, then moved to the tree's placement.
            bounds.center += position;
            // The first tree sets the bounds outright, so the default empty bounds at the origin
            // is never encapsulated.
            if (fruitTrees.Count == 0)
            {
                fruitTreeBounds = bounds;
            }
            else
            {
                fruitTreeBounds.Encapsulate(bounds);
            }
            modelFootprints.Add(bounds);
            fruitTrees.Add(new FruitTreeView(root, rules.Tree(id), stage, position, environment, petalQuad,
                PaintedCropLibrary.LoadRuntime(), catAssets.Shadow));
            fruitTrees[fruitTrees.Count - 1].SetSeason(season);
        }

        public void Draw(Camera camera, float timer, float distance, Bounds? visibleGround = null)
        {
            islands.CameraGround = visibleGround;
            // The focus is helper 0 when its view exists, otherwise the world origin.
            Vector3 focus = helpers.TryGetValue(0, out CatView cat) ? cat.Position + Vector3.up * 0.4f : Vector3.zero;
            var projection = new ScreenProjection(camera);
            Vector3 focusScreen = projection.ToScreen(focus);
            // Horizontal distance to the focus per unit of camera height.
            var camPos = camera.transform.position;
            float pitchedDepth = camPos.y - focus.y;
            // Horizontal distance to the focus per unit of camera height. For example, a camera 10
            // above the focus and 10 away gives 1. It is infinite when the camera is at or below
            // the focus.
            float obliquity = pitchedDepth > 0.01f
                ? new Vector2(camPos.x - focus.x, camPos.z - focus.z).magnitude / pitchedDepth
                : float.PositiveInfinity;
            FarmPerf.BeginSub(4);
            foreach (CellView cell in cells)
            {
                cell.Forest?.Fade(projection, focusScreen, focus, obliquity);
            }
            FarmPerf.EndSub(4);
            if (paintedCabin)
            {
                paintedCabin.Face(camera);
            }
            islands.Draw(camera);
            sky.Draw(camera, timer, distance);
            smoke.Draw(camera, timer);
            night.Draw(camera);
            // Time elapsed since the previous draw.
            weatherView.Draw(camera, islands, Mathf.Max(0f, timer - weatherDrawTime));
            weatherDrawTime = timer;
        }

        /// <summary>Plan colour marks on planned cells.</summary>
        public void DrawPlanTags(Camera camera, float scale)
        {
            Color original = GUI.color;
            for (int i = 0; i < cells.Length; i++)
            {
                if (!cells[i].HasPlan)
                {
                    continue;
                }
                Vector3 screen = camera.WorldToScreenPoint(GridPresentation.AtHeight(
                    rules.Grid.ToWorld((i % rules.Grid.Width) - 0.33f, (i / rules.Grid.Width) - 0.33f), 0.04f * rules.Grid.CellSize));
                if (screen.z <= 0f)
                {
                    continue;
                }
                Color tint = cells[i].PlanColor;
                tint.a = 0.48f;
                GUI.color = tint;
                float x = screen.x / scale;
                float y = (Screen.height - screen.y) / scale;
                // Two bars form an L mark at the cell's lower corner: 8 × 2 and 2 × 8 in cell
                // units, drawn at 48% alpha.
                GUI.DrawTexture(new Rect(x, y, 8f * rules.Grid.CellSize, 2f * rules.Grid.CellSize), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(x, y, 2f * rules.Grid.CellSize, 8f * rules.Grid.CellSize), Texture2D.whiteTexture);
            }
            // Restores the GUI tint so later IMGUI drawing is not coloured.
            GUI.color = original;
        }

        public void Refresh(FarmState state, float dt, float timer, float simulationSpeed, bool showLand = false, Bounds? visibleGround = null)
        {
            islands.CameraGround = visibleGround;
            landView.Refresh(state, rules, showLand);
            FarmClock clock = FarmClock.At(state.SimTime, rules);
            weatherView.Refresh(state, timer);
            damageView.Refresh(state, islands);
            sky.SetClock(clock, (float)FarmWeather.At(state, rules).Light(rules), weatherView.Lightning);
            FarmPerf.BeginSub(0);
            bool framesDirty = false;
            for (int i = 0; i < cells.Length; i++)
            {
                ResourceState resource = state.Cells[i].Resource;
                CellView view = cells[i];
                if (resource != null)
                {
                    // A resource with an anchor is drawn only on its anchor cell.
                    if (!resource.Anchor.HasValue || resource.Anchor.Value == i)
                    {
                        if (view.Forest == null)
                        {
                            view.Forest = new ForestTreeView(resource, i, state.AppearanceSeed, rules.Grid, root.transform, models,
                                environment, materials, PaintedCropLibrary.LoadRuntime(), catAssets.Shadow,
                                state.Cells[i].Land != default(Land));
                            view.Forest.SetSeason(season);
                        }
                    }
                }
                // Must match the test in the rebuild loop below, so that the dirty flag and the
                // frame list agree.
                bool framed = resource != null && resource.Kind == ResourceKind.Tree && resource.Stage >= 0;
                if (view.ForestFramed != framed)
                {
                    framesDirty = true;
                    view.ForestFramed = framed;
                }
            }
            // The forest frame list is rebuilt only when the framed set changes.
            if (framesDirty)
            {
                forestFrames.Clear();
                for (int i = 0; i < cells.Length; i++)
                {
                    if (state.Cells[i].Resource is { Kind: ResourceKind.Tree } && state.Cells[i].Resource.Stage >= 0)
                        forestFrames.Add(cells[i].Forest.FramingBounds);
                }
                islands.InvalidateFrames();
            }
            FarmPerf.EndSub(0);

            FarmPerf.BeginSub(1);
            plots.Refresh(state);
            FarmPerf.EndSub(1);
            bool storageStored = false;
            foreach (FarmEvent e in state.Events)
            {
                if (e.Kind == "stored" && e.Count > 0)
                {
                    storageStored = true;
                    break;
                }
            }
            storageLiving?.TickStorage(state.Inventory, dt, storageStored);
            foreach (FarmEvent e in state.Events)
            {
                if (e.Kind != "petals-dropped" || e.Count <= 0) continue;
                HelperState walker = state.Helpers.Find(h => h.Id == e.HelperId);
                if (walker != null)
                    petalBurstView.Spawn(GridPresentation.AtHeight(rules.Grid.ToWorld(walker.Position), 0f),
                        e.HelperId, (int)(state.SimTime * 1000), state.AppearanceSeed);
            }
            // paintedBuildings and paintedFrames are always appended together in BuildPainted, so
            // index i refers to the same card in both. Frames are compared in root-local space,
            // and islands are invalidated only when a card's frame actually moved.
            for (int i = 0; i < paintedBuildings.Count; i++)
            {
                paintedBuildings[i].Face(Camera.main);
                Bounds frame = EnvironmentModels.TransformBounds(paintedBuildings[i].Bounds,
                    root.transform.worldToLocalMatrix);
                if (paintedFrames[i] != frame)
                {
                    paintedFrames[i] = frame;
                    islands.InvalidateFrames();
                }
            }
            FarmPerf.BeginSub(2);
            islands.Refresh(state);
            FarmPerf.EndSub(2);
            cats.EnsureHelpers(state);
            if (state.MigrationActive)
            {
                // Created the first time a migration is active, then kept and reused.
                Migration ??= new FarmMigrationView(rules, islands, root.transform, cats,
                    environment.Get(EnvironmentSurface.TilledSoil));
                Migration.Refresh(state, dt);
            }
            night.Refresh(state, clock, islands, rules.Grid);
            if (Buildings.Refresh(state, season, islands, timer, dt))
            {
                islands.InvalidateFrames();
            }
            // Wildlife is updated only while a main camera exists.
            if (Camera.main != null)
            {
                bugView.SetVisible(state.Wildlife.Bugs.Count > 0);
                bugView.Draw(Camera.main, state, rules);
                crowView.SetVisible(state.Crow != null);
                crowView.Draw(Camera.main, state, rules);
                critterSpotView.SetVisible(state.CritterSpots.Count > 0);
                critterSpotView.Draw(Camera.main, state, rules);
                butterflyView.SetVisible(state.Butterflies.Count > 0);
                if (state.Butterflies.Count > 0)
                {
                    butterflyView.Draw(Camera.main, state, rules, dt, timer);
                }
                bool fireflySeason = FireflyFieldView.Active(clock.Phase);
                fireflyView.SetVisible(fireflySeason);
                if (fireflySeason)
                {
                    fireflyView.Draw(Camera.main, state, rules, timer);
                }
                petalBurstView.Draw(Camera.main, dt);
            }
            foreach (FruitTreeView tree in fruitTrees)
            {
                tree.Root.SetActive(islands.Visible(tree.Position));
            }

            FarmPerf.BeginSub(3);
            if (sownReady)
            {
                Shader.SetGlobalTexture(SownMapId, sownMap);
            }
            wearView.Refresh(state, season, root.transform);
            for (int i = 0; i < cells.Length; i++)
            {
                CellState cell = state.Cells[i];
                CellView view = cells[i];
                int x = i % rules.Grid.Width;
                int y = i / rules.Grid.Width;
                bool visibleCell = islands.VisibleCell(i);
                RefreshWeeds(view, cell, i, visibleCell);
                view.Forest?.Refresh(cell.Resource, visibleCell, dt);
                // Three logs are created once, when logs first appear on the cell, and then kept.
                // Each uses the media model, or a cylinder when the model is absent.
                if (cell.GroundLogs > 0 && view.Logs == null)
                {
                    view.Logs = new GameObject[3];
                    for (int log = 0; log < 3; log++)
                    {
                        GameObject instance = models.Spawn(EnvironmentModel.Log, root.transform);
                        if (instance == null)
                        {
                            instance = materials.Primitive("Ground log", PrimitiveType.Cylinder, root.transform, Vector3.zero, Vector3.one, "#A98C70", 0.8f);
                        }
                        instance.transform.localPosition = GridPresentation.AtHeight(rules.Grid.ToWorld(x, y), 0f)
                            + new Vector3(-0.26f + log * 0.22f, 0.12f, 0.22f);
                        // The yaw runs from 12 to 42 degrees and depends on the cell, so log piles
                        // are not all aligned.
                        instance.transform.localRotation = Quaternion.Euler(90f, 12 + (i % 31), 0f);
                        instance.transform.localScale = models.Measurement(EnvironmentModel.Log) == null ? new Vector3(0.14f, 0.28f, 0.14f) : Vector3.one * 0.65f;
                        view.Logs[log] = instance;
                    }
                }
                if (view.Logs != null)
                {
                    for (int log = 0; log < 3; log++)
                    {
                        // Log n shows only while the cell holds more than n logs, and is hidden
                        // while the tree is falling.
                        view.Logs[log].SetActive(visibleCell && log < cell.GroundLogs && !(view.Forest?.Falling == true));
                    }
                }

                bool planted = plots.HasQuad(i);
                SetActive(view.Soil.gameObject, ref view.SoilOn, planted & visibleCell);
                // Cells with a building always read as dry ground.
                EnvironmentSurface? painted = planted ? SoilPlots.Surface(plots.Kind(i),
                    plots.Variant(i), cell.Crop != null && cell.Crop.Watered, cell.BuildingId.HasValue ? 0 : weatherView.Ground.Wetness) : (EnvironmentSurface?)null;
                // Set when SetSeason nulls Surface, so the soil material is swapped for the new
                // season on the next refresh.
                bool repaint = planted && painted != view.Surface;
                // Tilled cells with a crop get a sown pattern from 1 to 3, taken from the variant.
                // For example, variant 7 gives 7 % 3 + 1 = 2. Every other cell gets 0.
                float sown = sownReady && planted && cell.Crop != null && plots.Kind(i) == SoilPlotKind.Tilled
                    ? plots.Variant(i) % 3 + 1 : 0;
                // The property block is rewritten only when the plot, the surface or the sown
                // value changed. Clear drops values left over from the previous cell.
                if (plots.Changed(i) || repaint || view.Sown != sown)
                {
                    view.Sown = sown;
                    soilProperties.Clear();
                    soilProperties.SetVector(NeighboursId, plots.Neighbours(i));
                    soilProperties.SetVector(PlotUVId, plots.UV(i));
                    soilProperties.SetFloat(SownId, sown);
                    soilProperties.SetFloat(WearableId, plots.Kind(i) == SoilPlotKind.Cleared || plots.Kind(i) == SoilPlotKind.Forest ? 1 : 0);
                    if (state.ForestStart) EnvironmentMaterials.SoilEdgeLike(soilProperties,
                        environment.Get(EnvironmentSurface.ForestFloor, season));
                    view.Soil.SetPropertyBlock(soilProperties);
                }
                SetActive(view.Stakes, ref view.StakesOn, visibleCell && cell.Land == Land.Claimed);
                if (repaint)
                {
                    view.Soil.sharedMaterial = environment.Get(painted.Value, season);
                    view.Surface = painted;
                }

                view.HasPlan = cell.Plan != null;
                if (view.HasPlan)
                {
                    // Throws if a plan id is not a crop id, because planColors holds only the ids
                    // from rules.Crops.
                    view.PlanColor = planColors[cell.Plan];
                }

                // The crop object is rebuilt only when the crop id changes. The old one is
                // released, and both view references are reset before CreateCrop fills them again.
                if (view.CropId != cell.Crop?.CropId)
                {
                    if (view.Crop != null) GreyboxMaterials.Release(view.Crop);
                    view.CropId = cell.Crop?.CropId;
                    view.ModelCrop = null;
                    view.PaintedCrop = null;
                    view.Crop = view.CropId == null ? null : CreateCrop(view.CropId,
                        GridPresentation.AtHeight(rules.Grid.ToWorld(x, y), 0.05f * rules.Grid.CellSize),
                        i, out view.ModelCrop, out view.PaintedCrop);
                    view.CropRenderers = view.Crop == null ? null : view.Crop.GetComponentsInChildren<Renderer>(true);
                }
                if (cell.Crop != null)
                {
                    CropRules crop = rules.Crop(cell.Crop.CropId);
                    // cropProgress contract: the stage plus the progress fraction of that stage.
                    float growth = (float)((cell.Crop.Stage + cell.Crop.Progress / crop.StageSeconds) / crop.Stages);
                    // A crop missing from the painted library keeps the media models below.
                    if (view.PaintedCrop != null)
                    {
                        PaintedCrop prints = PaintedCropLibrary.LoadRuntime().Crop(cell.Crop.CropId);
                        int stageIndex = PaintedPlants.StageImage(growth, crop.Stages, cell.Crop.Ready);
                        float within = PaintedPlants.WithinStage(growth, crop.Stages, cell.Crop.Ready);
                        PaintedPlantImage image = prints.Stages[stageIndex];
                        view.PaintedCrop.Show(image, PaintedPlants.CropWorldScale(cell.Crop.CropId)
                            * PaintedPlants.StageBoost(stageIndex) * within * rules.Grid.CellSize,
                            PaintedPlants.CropBend(cell.Crop.CropId, stageIndex, (float)image.Height / image.Width));
                    }
                    else if (view.ModelCrop != null)
                    {
                        view.ModelCrop.Refresh(growth, cell.Crop.Ready);
                    }
                    else
                    {
                        // Primitive crops scale from 0.2 to 1 cell. For example, growth 0.375
                        // gives 0.5 × CellSize.
                        view.Crop.transform.localScale = Vector3.one * (Mathf.Lerp(0.2f, 1f, Mathf.Clamp01(growth)) * rules.Grid.CellSize);
                    }
                }

                // Wildflowers never show a ready marker.
                bool showReady = cell.Crop != null && cell.Crop.Ready && !rules.Crop(cell.Crop.CropId).Wildflower;
                SetActive(view.Ready, ref view.ReadyOn, showReady);
                if (showReady)
                {
                    if (view.PaintedReady != null)
                    {
                        view.PaintedReady.Refresh(view.CropRenderers,
                            root.transform.TransformPoint(GridPresentation.AtHeight(rules.Grid.ToWorld(i), 0.08f * rules.Grid.CellSize)), timer);
                    }
                    else
                    {
                        view.Ready.transform.localPosition = GridPresentation.AtHeight(
                            rules.Grid.ToWorld(x, y), (1f + Mathf.Sin(timer * 3f + i) * 0.07f) * rules.Grid.CellSize);
                    }
                }
            }
            FarmPerf.EndSub(3);
            hiringSign?.Refresh(state.Hiring, dt);
            plotSigns.Refresh(state);

            goneAnimals.Clear();
            // Ids are collected first because the dictionary cannot be changed while it is
            // enumerated. With animals disabled every view is dropped.
            foreach (int animalId in animals.Keys)
            {
                if (!rules.AnimalsEnabled || !AnimalExists(state, animalId))
                {
                    goneAnimals.Add(animalId);
                }
            }
            foreach (int animalId in goneAnimals)
            {
                GreyboxMaterials.Release(animals[animalId].Root);
                animals.Remove(animalId);
            }
            if (rules.AnimalsEnabled)
            {
                foreach (AnimalState animal in state.Animals)
                {
                    if (!animals.TryGetValue(animal.Id, out FarmAnimalView view))
                    {
                        animals.Add(animal.Id, view = new FarmAnimalView(root.transform, animal, materials, catAssets));
                    }
                    view.Refresh(animal, rules, islands, dt, simulationSpeed);
                }
            }

            merchant?.Refresh(state.Merchant, rules.Grid, islands, dt, simulationSpeed);

            // Drop the views of helpers that no longer exist.
            if (helpers.Count > state.Helpers.Count)
            {
                goneHelpers.Clear();
                foreach (int id in helpers.Keys)
                {
                    if (state.Helpers.FindIndex(h => h.Id == id) < 0)
                    {
                        goneHelpers.Add(id);
                    }
                }
                foreach (int id in goneHelpers)
                {
                    // Unity's null check also catches views already destroyed.
                    if (helpers[id] != null)
                    {
                        GreyboxMaterials.Release(helpers[id].gameObject);
                    }
                    helpers.Remove(id);
                }
            }
            // Resident counts are zeroed here, then counted again below from the cats inside each
            // home.
            Buildings.BeginResidents();
            if (cabinLiving != null) cabinLiving.Residents = 0;
            bool isNight = LivingBuildingRules.Night(clock, rules.Day);
            foreach (HelperState helperState in state.Helpers)
            {
                if (!helpers.TryGetValue(helperState.Id, out CatView view))
                {
                    view = new GameObject("Cat_" + helperState.Id).AddComponent<CatView>();
                    view.Initialize(helperState, root.transform, cats, rules, materials, catAssets, modelFootprints);
                    helpers.Add(helperState.Id, view);
                }
                // A cat entering a building stays active even where the island hides its cell.
                view.gameObject.SetActive(!DirectorHidden.Contains(helperState.Id) && (!rules.AnimalsEnabled || !helperState.InsideAhumadero)
                    && helperState.Activity != Activity.MigrateHide
                    && (helperState.Task?.Type == TaskType.DeliverBuilding
                        || islands.Visible(GridPresentation.AtHeight(rules.Grid.ToWorld(helperState.Position), 0f))));
                // Home 0 always means the cabin.
                PaintedBuildingView home = helperState.Home == 0 ? cabinLiving : Buildings.Home(helperState.Home);
                bool wantsInside = LivingBuildingRules.WantsInside(helperState, clock, rules.Day, helperState.Id != 0, home != null);
                view.Refresh(helperState, dt, simulationSpeed, home, wantsInside,
                    PaintedHarvest.ProductAt(state, helperState, rules),
                    simulation?.HomeFor(helperState) ?? FarmHomes.DoorCell(state, rules, helperState),
                    simulation?.QuarryWorkSpot(helperState),
                    FarmKitchen.TurnedSeatFront(state, rules, helperState));
                FarmAudio.Active?.ObserveCat(helperState, view);
                if (view.InsideHome && home != null)
                {
                    home.Residents++;
                }
            }
            cabinLiving?.TickHome(dt, isNight, timer);
            cabinLiving?.ShowPaint(state.House);
            Buildings.TickHomes(dt, isNight, timer);
            // Created on first refresh.
            if (fightCloud == null) fightCloud = new FightCloudView(rules, root.transform, materials);
            fightCloud.Refresh(state, dt);
        }

        /// <summary>Cell index of the storage, the house or an animal place under the cursor; -1 when none.</summary>
        public int PickPlace(Camera camera, Vector2 screen)
        {
            if (camera == null)
            {
                return -1;
            }
            Ray ray = camera.ScreenPointToRay(screen);
            // The storage wins over the cabin, and both win over animal places.
            if (HitCard(paintedStorage, ray))
            {
                return (int)rules.Places.Storage.Y * rules.Grid.Width + (int)rules.Places.Storage.X;
            }
            if (HitCard(paintedCabin, ray))
            {
                return (int)rules.Places.House.Y * rules.Grid.Width + (int)rules.Places.House.X;
            }
            if (!rules.AnimalsEnabled)
            {
                return -1;
            }
            return Buildings.PickAnimalPlace(ray);
        }

        /// <summary>The card's sprite rect, in the card's own plane.</summary>
        internal static bool HitCard(PaintedCard card, Ray ray)
        {
            if (card == null || card.Renderer == null || card.Renderer.sprite == null)
            {
                return false;
            }
            Transform t = card.Renderer.transform;
            // The ray is tested against the card's own plane, so a billboarded card is tested as
            // it faces the camera.
            var plane = new Plane(t.forward, t.position);
            if (!plane.Raycast(ray, out float hit))
            {
                return false;
            }
            Vector3 local = t.InverseTransformPoint(ray.GetPoint(hit));
            Bounds b = card.Renderer.sprite.bounds;
            // Trims 10% from each side and 6% from the top of the sprite; the bottom is not
            // trimmed. For example, a sprite 2 units wide hits between min + 0.2 and max - 0.2.
            float sx = b.size.x * 0.1f, sy = b.size.y * 0.06f;
            return local.x >= b.min.x + sx && local.x <= b.max.x - sx && local.y >= b.min.y && local.y <= b.max.y - sy;
        }

        public bool PickHiring(Camera camera, Vector2 screen)
        {
            if (camera == null)
            {
                return false;
            }
            Ray ray = camera.ScreenPointToRay(screen);
            return hiringSign != null && hiringSign.Hit(ray);
        }

        public bool PickZoneSign(Camera camera, Vector2 screen, out int zoneId, out int cell)
        {
            zoneId = cell = -1;
            return camera != null && plotSigns.PickZone(camera.ScreenPointToRay(screen), out zoneId, out cell);
        }

        public bool PickMerchant(Camera camera, Vector2 screen)
        {
            return camera != null && merchant != null && merchant.Hit(camera.ScreenPointToRay(screen));
        }

        public bool PickFight(Camera camera, Vector2 screen)
        {
            return camera != null && fightCloud != null && fightCloud.Hit(camera.ScreenPointToRay(screen));
        }

        /// <summary>Weed tufts on native land, shown only while the cell is visible.</summary>
        void RefreshWeeds(CellView view, CellState cell, int index, bool visible)
        {
            PaintedCropLibrary library = PaintedCropLibrary.LoadRuntime();
            // Weeds show only on native land, and only when the painted library holds weed images.
            // In every other case the tufts are released.
            if (!cell.Weeds || cell.Land != Land.Clear || library?.HasWeeds != true)
            {
                if (view.Weeds != null)
                {
                    view.Weeds.SetActive(false);
                    GreyboxMaterials.Release(view.Weeds);
                    view.Weeds = null;
                    // Reset to -1 so a rebuilt weed object gets its first SetActive write.
                    view.WeedsOn = -1;
                }
                return;
            }
            if (view.Weeds == null)
            {
                view.Weeds = new GameObject("Weeds_" + index);
                view.Weeds.transform.SetParent(root.transform, false);
                view.Weeds.transform.localPosition = GridPresentation.AtHeight(rules.Grid.ToWorld(index), 0.012f * rules.Grid.CellSize);
                int count = PaintedPlants.WeedCount(index);
                for (int tuft = 0; tuft < count; tuft++)
                {
                    int variant = PaintedPlants.WeedVariant(index, tuft, library.Weeds.Count);
                    PaintedPlantImage print = library.Weeds[variant];
                    PaintedPlantCard card = PaintedPlantCard.Create(view.Weeds.transform, print.Texture, library.Material,
                        catAssets.Shadow, index * 3 + tuft, false);
                    Vector2 offset = PaintedPlants.WeedOffset(index, tuft);
                    card.transform.localPosition = new Vector3(offset.x, 0f, offset.y) * rules.Grid.CellSize;
                    card.Show(print, 0.56f * rules.Grid.CellSize,
                        PaintedPlants.CropBend("weed", 1, (float)print.Height / print.Width));
                }
            }
            SetActive(view.Weeds, ref view.WeedsOn, visible);
        }

        GameObject CreateCrop(string id, Vector3 position, int cell, out CropModelView view, out PaintedPlantCard painted)
        {
            view = null;
            painted = null;
            // A painted card replaces the media model for every crop the painted library holds.
            PaintedCropLibrary paintedCrops = PaintedCropLibrary.LoadRuntime();
            // A painted card replaces both the media model and the primitive whenever the library
            // holds the crop.
            if (paintedCrops != null && paintedCrops.HasCrop(id))
            {
                painted = PaintedPlantCard.Create(root.transform, "Crop_" + id, paintedCrops.Material, catAssets.Shadow, cell, false);
                Vector2 roll = PaintedPlants.Jitter(cell);
                painted.transform.localPosition = position + new Vector3(roll.x, 0f, roll.y) * rules.Grid.CellSize;
                return painted.gameObject;
            }
            // An id that names no model falls back to primitives, as does a model that fails to
            // spawn.
            if (!System.Enum.TryParse(id, true, out EnvironmentModel model))
            {
                return CreatePrimitiveCrop(id, position);
            }
            GameObject instance = models.Spawn(model, root.transform);
            if (instance == null)
            {
                return CreatePrimitiveCrop(id, position);
            }
            instance.transform.localPosition = position;
            // The yaw runs from -15 to 15 degrees per cell. For example, cell 5 gives 185 % 31 -
            // 15 = 15.
            instance.transform.localRotation = Quaternion.Euler(0f, (cell * 37 % 31) - 15, 0f);
            float scale = CropScale(id) * rules.Grid.CellSize;
            view = new CropModelView(instance.transform, id, rules.Crop(id).Stages, scale);
            return instance;
        }

        /// <summary>Model scale per crop at a one metre cell.</summary>
        public static float CropScale(string id)
        {
            switch (id)
            {
                case "carrot": return 2.2f;
                case "lettuce": return 1.7f;
                case "pumpkin": return 1f;
                case "strawberry":
                case "radish": return 2.2f;
                case "onion": return 2f;
                case "potato": return 1.8f;
                case "tomato": return 1.6f;
                case "wheat":
                case "watermelon": return 1.4f;
                case "corn": return 1.1f;
                case "sunflower": return 1f;
                default: return 1f;
            }
        }

        GameObject CreatePrimitiveCrop(string id, Vector3 position)
        {
            GameObject instance = new GameObject("Crop_" + id);
            instance.transform.SetParent(root.transform, false);
            instance.transform.localPosition = position;
            string color = rules.Crop(id).Color;
            if (id == "carrot")
            {
                materials.Primitive("Root", PrimitiveType.Cylinder, instance.transform, new Vector3(0f, 0.28f, 0f), new Vector3(0.32f, 0.25f, 0.32f), color, 0.9f);
                materials.Primitive("Leaves", PrimitiveType.Cube, instance.transform, new Vector3(0f, 0.6f, 0f), new Vector3(0.22f, 0.22f, 0.22f), "#65AB42", 0.9f);
            }
            else
            {
                materials.Primitive("Fruit", PrimitiveType.Sphere, instance.transform, new Vector3(0f, id == "lettuce" ? 0.2f : 0.35f, 0f), new Vector3(0.7f, id == "lettuce" ? 0.36f : 0.65f, 0.7f), color, 0.9f);
            }
            return instance;
        }

        public void DrawLabels(FarmState state, Camera camera, float scale)
        {
            Label(camera, GridPresentation.AtHeight(rules.Grid.ToWorld(rules.Places.Storage.ToVec2()), 1.05f), "Almacén", scale);
            Label(camera, GridPresentation.AtHeight(rules.Grid.ToWorld(rules.Places.House.ToVec2()), 2.5f), "Casa", scale);
            foreach (HelperState helper in state.Helpers)
            {
                if (helpers.TryGetValue(helper.Id, out CatView enteredView) && enteredView.InsideHome)
                {
                    continue; // The body is inside; no label.
                }
                string orientation = Mathf.Abs(helper.Facing.X) > Mathf.Abs(helper.Facing.Y) ? "Lado" : helper.Facing.Y > 0 ? "Espalda" : "Frente";
                Vector3 anchor;
                CatView view;
                // Without a view the label sits just above the helper's grid position.
                anchor = helpers.TryGetValue(helper.Id, out view) ? view.Position : GridPresentation.AtHeight(rules.Grid.ToWorld(helper.Position), 0.05f);
                if (view != null)
                {
                    orientation = view.FacingName;
                }
                string brainTag = view != null ? view.BrainDebugText : null;
                string text = cats.Label(helper.Id) + "\n" + Spanish.ActivityName(helper.Activity) + " · " + orientation
                    + (string.IsNullOrEmpty(brainTag) ? "" : "\n" + brainTag);
                // The fallback height 0.56 is used when the cat has no view.
                Label(camera, anchor + camera.transform.up * ((view != null ? view.Height : 0.56f) + 0.8f * 0.2394f), text, scale);
            }
        }

        static void Label(Camera camera, Vector3 position, string text, float scale)
        {
            Vector3 screen = camera.WorldToScreenPoint(position);
            if (screen.z <= 0)
            {
                return;
            }
            // The style is made once and shared by every FarmView, because it is static.
            if (debugStyle == null)
            {
                var backing = new Texture2D(1, 1) { name = "Debug label" };
                backing.SetPixel(0, 0, new Color(0.08f, 0.1f, 0.12f, 0.72f));
                backing.Apply();
                debugStyle = new GUIStyle(GUIStyle.none)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 12,
                    padding = new RectOffset(6, 6, 3, 3)
                };
                debugStyle.normal.background = backing;
                debugStyle.normal.textColor = new Color(0.95f, 0.97f, 0.9f);
            }
            debugContent.text = text;
            Vector2 size = debugStyle.CalcSize(debugContent);
            // The label is centred horizontally, with its bottom edge at the projected point.
            GUI.Box(new Rect(screen.x / scale - size.x * 0.5f, (Screen.height - screen.y) / scale - size.y, size.x, size.y), debugContent, debugStyle);
        }

        public void Dispose()
        {
            // The root is hidden first, so nothing draws while the parts are disposed.
            root.SetActive(false);
            hovered = null;
            pickScratch.Clear();
            wearView.Dispose();
            helpers.Clear();
            animals.Clear();
            fightCloud?.Dispose();
            bugView.Dispose();
            crowView.Dispose();
            critterSpotView.Dispose();
            butterflyView.Dispose();
            fireflyView.Dispose();
            petalBurstView.Dispose();
            GreyboxMaterials.Release(cabinGables);
            GreyboxMaterials.Release(petalQuad);
            islands.Dispose();
            sky.Dispose();
            weatherView.Dispose();
            damageView.Dispose();
            smoke.Dispose();
            night.Dispose();
            Buildings.Dispose();
            landView.Dispose();
            environment.Dispose();
            catAssets.Dispose();
            materials.Dispose();
            CropIcons.Dispose();
            // The root is released last, after every view that was parented to it.
            GreyboxMaterials.Release(root);
        }

        sealed class CellView
        {
            public Renderer Soil;
            public ForestTreeView Forest;
            public bool ForestFramed;
            public GameObject[] Logs;
            public bool HasPlan;
            public Color PlanColor;
            public EnvironmentSurface? Surface;
            public float Sown;
            public GameObject Crop;
            public GameObject Ready;
            public GameObject Stakes;
            public string CropId;
            public CropModelView ModelCrop;
            public PaintedPlantCard PaintedCrop;
            public GameObject Weeds;
            public PaintedReadyMarker PaintedReady;
            public Renderer[] CropRenderers;

            // Last written activation state; -1 until the first write.
            public sbyte SoilOn = -1;

            public sbyte StakesOn = -1;

            public sbyte ReadyOn = -1;

            public sbyte WeedsOn = -1;
        }
    }
}
