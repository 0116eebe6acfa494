using UnityEngine;
using ValraVik.Core;
using ValraVik.Character;

namespace ValraVik.Game
{
    // A farm cat in the scene: a rigged or painted catalogue cat (or a primitive fallback) standing where
    // the core has it, billboarded to the camera, with children for the foreman's star, the sleep Z, the
    // panic drop, quarry sparks and the emote bubble. Animation state is entered once per
    // activity/reaction change.
    public sealed class CatView : MonoBehaviour
    {
        public const float WorkerHeight = 0.56f;
        public const float ForemanHeight = 0.64f;
        public const float CatScale = 0.9f;
        // Another tenth: the whole figure is a touch smaller in the greybox scene.
        public const float SizeScale = 0.504f;
        /// <summary>
        /// 0.56 × 0.9 = 0.504, so LiftHeight is 0.3024.
        /// </summary>
        public const float DrawnWorkerHeight = WorkerHeight * CatScale;

        // One vertical offset shared by the pickup pose and the far bench seat.
        public const float LiftHeight = DrawnWorkerHeight * 0.6f;
        public const float FrameAllowance = DrawnWorkerHeight * 1.2f;
        public const float FarBenchLift = LiftHeight;

        // Lift for the near bench seat. The figure's feet stay at the same floor point as the standing
        // pose; only the drawn body rises.
        public const float NearBenchLift = 0.1008f;

        string lastReaction;
        Vector3 carriedGround;
        float sway;
        float liftedSeconds;
        bool lifted;
        bool wasInAhumadero;
        PaintedBuildingView home;

        readonly CatInteriorJourney interior = new CatInteriorJourney();
        Vector3 entryStart;
        float lastInteriorAlpha = 1;
        bool lastIndoorWalk;
        SpriteRenderer[] interiorSprites;

        // A floor stamp under the cat.
        Transform contactShadow;
        Renderer contactRenderer;
        MaterialPropertyBlock contactProperties;
        MaterialPropertyBlock primitiveProperties;
        bool primitiveFaded;
        Transform billboard, star;
        GameObject sleep, panic, sparks;
        TextMesh reactionText;
        CatEmoteBubble emote;
        string emoteReaction;
        readonly System.Collections.Generic.Dictionary<Material, Material> interiorMaterials = new System.Collections.Generic.Dictionary<Material, Material>();
        readonly System.Collections.Generic.Dictionary<Renderer, Material> primitiveMaterials = new System.Collections.Generic.Dictionary<Renderer, Material>();
        EmoteId? lastEmote;
        bool emoteInitialized;
        bool wasHurt;
        float needTimer;
        string paintedAction;
        /// <summary>
        /// -1 matches no activity, so the first Refresh always counts as a change and starts an
        /// animation. The same holds for the first audio sample below.
        /// </summary>
        Activity lastActivity = (Activity)(-1);
        Activity audioActivity = (Activity)(-1);
        PaintedCatView painted;
        FishingView fishing;
        SpriteRenderer fallbackBandage;
        CatBrainPresentation brainPresentation;
        CatRig rig;
        HelperView fallback;
        FarmCats cats;
        PaintedCatColors? shownColors;
        FarmRules rules;
        System.Collections.Generic.IReadOnlyList<Bounds> modelFootprints;
        CatFacing pendingFacing, displayedFacing;
        bool pendingLeft;
        float facingTime;
        float phase;
        float speedVariation;
        int id;
        FarmAudioImpact audioImpact;
        double fallbackAudioTime;
        AnimationClip audioClip;
        Vec2? workSpot, drawFrom;
        /// <summary>
        /// Indexed by (int)Activity, so the order must follow the Activity enum and every activity
        /// needs an entry, or the lookup throws.
        /// </summary>
        static readonly string[] Actions = {
            "idle", "walk", "run", "plow", "plant", "water", "harvest", "carry", "drop", "eat", "sleep",
            "clear", "weed", "lifted", "dropped", "chop", "quarry", "carry_log", "hammer", "cook",
            "carry_pot", "eat_table", "fight", "ko_fall", "ko", "paint", "feed", "collect_eggs", "milk",
            "carry_hen", "lead", "carry_meat", "carry_jar", "shear", "pounce", "shoo", "point" };
        static bool RancherClip(string action) => action == "feed" || action == "collect_eggs" || action == "milk"
            || action == "carry_hen" || action == "lead" || action == "shear";

        public bool InsideHome => interior.Phase == InteriorPhase.Inside;
        public string BrainDebugText => brainPresentation != null ? brainPresentation.DebugText : null;
        public bool WorkImpact { get; private set; }

        public Vector3 Position => transform.position;
        public float Height { get; private set; }
        public string FacingName => displayedFacing == CatFacing.Back ? "Espalda" :
            (displayedFacing == CatFacing.Side ? "Lado" : "Frente");

        public void Initialize(HelperState helper, Transform parent, FarmCats cats, FarmRules rules,
            GreyboxMaterials materials, CatViewAssets assets, System.Collections.Generic.IReadOnlyList<Bounds> modelFootprints = null)
        {
            this.cats = cats;
            this.rules = rules;
            this.modelFootprints = modelFootprints;
            bool foreman = helper.Id == 0;
            id = helper.Id;
            // 0.576 for the foreman and 0.504 for a worker.
            Height = (foreman ? ForemanHeight : WorkerHeight) * CatScale;
            name = "Cat_" + helper.Id;
            transform.SetParent(parent, false);
            transform.position = Target(helper);

            billboard = new GameObject("Billboard").transform;
            billboard.SetParent(transform, false);
            // Seeded per cat, so the phase (0–0.3) and speed variation (0.94–1.06) stay the same
            // for a given roster seed.
            var phaseRng = new System.Random(cats.SeedFor(helper.Id));
            phase = (float)phaseRng.NextDouble() * 0.3f;
            speedVariation = Mathf.Lerp(0.94f, 1.06f, (float)phaseRng.NextDouble());

            if (cats.Catalog != null)
            {
                var rigObject = new GameObject("Rig");
                rigObject.transform.SetParent(billboard, false);
                rigObject.transform.localScale = Vector3.one * Height;
                rig = rigObject.AddComponent<CatRig>();
                rig.Build(cats.Appearance(helper.Id), cats.Catalog);

                painted = PaintedCatView.Create(billboard, Height, phase,
                    helper.Id, cats.SeedFor(helper.Id), cats.Appearance(helper.Id));
                // The rig is still built when the painted cat exists, at zero scale. Its facing,
                // clip choice and Animator speed drive the painted player and the work audio.
                if (painted != null) rigObject.transform.localScale = Vector3.zero;
            }
            else
            {
                fallback = new HelperView(billboard, materials, foreman);
            }

            // A floor stamp.
            contactShadow = GroundQuad("Contact shadow", assets.Shadow, 0.01f,
                new Vector3(0.65f, 0.4f, 1) * SizeScale);
            contactRenderer = contactShadow.GetComponent<Renderer>();

            if (foreman) {
                var starObject = new GameObject("Foreman star");
                star = starObject.transform; star.SetParent(billboard, false);
                star.localScale = Vector3.one * (0.22f * SizeScale);
                var renderer = starObject.AddComponent<SpriteRenderer>();
                renderer.sprite = assets.Star; renderer.sortingOrder = 10;
            }

            sparks = new GameObject("Quarry sparks"); sparks.transform.SetParent(transform, false);
            for (int spark = 0; spark < 3; spark++) materials.Primitive("Spark", PrimitiveType.Cube, sparks.transform,
                                                                 new Vector3(0.16f + spark * 0.08f, 0.22f + spark % 2 * 0.12f, 0),
                                                                 Vector3.one * 0.035f, "#FFE6A0", 0.8f);
            sparks.SetActive(false);
            sleep = new GameObject("Sleep");
            sleep.transform.SetParent(billboard, false);
            var text = sleep.AddComponent<TextMesh>();
            reactionText = text;
            // The legacy runtime font, not the engine Arial codepage subset.
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.GetComponent<Renderer>().sharedMaterial = text.font.material;
            text.text = "Z"; text.anchor = TextAnchor.MiddleCenter; text.fontSize = 40;
            text.characterSize = 0.09f * SizeScale; text.color = new Color(0.18f, 0.24f, 0.3f);
            sleep.SetActive(false);
            panic = new GameObject("Panic drop");
            panic.transform.SetParent(billboard, false);
            panic.transform.localScale = Vector3.one * (0.23f * SizeScale);
            var drop = panic.AddComponent<SpriteRenderer>(); drop.sprite = assets.Drop; drop.sortingOrder = 11;
            panic.SetActive(false);
            emote = CatEmoteBubble.Create(billboard, Height, assets.Grumpy);

            if (painted == null) {
                var bandage = new GameObject("Injury bandage");
                bandage.transform.SetParent(billboard, false);
                bandage.transform.localPosition = new Vector3(Height * 0.12f, Height * 0.83f, -0.04f);
                fallbackBandage = bandage.AddComponent<SpriteRenderer>();
                // The baked bandage effect sprite when the prop library resolves it, else the built-in mark.
                fallbackBandage.sprite = PaintedPropLibrary.LoadRuntime()?.Effect("bandage")?.Sprites[0]
                    ?? InjuryMarks.Fallback;
                fallbackBandage.sortingOrder = 12; fallbackBandage.enabled = false;
                // Scaled so the bandage is 0.21 of the cat's height wide, whatever the sprite's
                // own size. A worker gets about 0.106.
                bandage.transform.localScale = Vector3.one * (Height * 0.21f / fallbackBandage.sprite.bounds.size.x);
            }

            brainPresentation = gameObject.AddComponent<CatBrainPresentation>();
            brainPresentation.Initialize(helper, billboard, rig, rules, Height, painted != null);
            // Gathered once, inactive children included, so the star, drop, bubble and bandage all
            // fade. Sprites added after this point are not faded.
            interiorSprites = billboard.GetComponentsInChildren<SpriteRenderer>(true);
            // Primitive bodies that support the forest opacity get a faded twin of their material for
            // the doorway move.
            if (fallback != null) foreach (var body in billboard.GetComponentsInChildren<MeshRenderer>(true))
            {
                var shared = body.sharedMaterial;
                // Only bodies whose material has the forest opacity property can fade. The others
                // stay as they are.
                if (shared == null || !shared.HasProperty("_ForestOpacity")) continue;
                primitiveMaterials.Add(body, shared);
                // One fade copy per shared source material, so bodies that share a material also
                // share the copy. The copies are released in OnDestroy.
                if (!interiorMaterials.TryGetValue(shared, out var interior))
                {
                    // A private transparent copy: ordinary alpha blending, no depth writes.
                    interior = new Material(shared) { name = "Cat doorway fade", renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent };
                    interior.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    interior.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    interior.SetFloat("_ZWrite", 0); interior.SetOverrideTag("RenderType", "Transparent");
                    // The fade copy keeps the ordinary lit pass only.
                    interior.SetShaderPassEnabled("ShadowCaster", false);
                    interior.SetShaderPassEnabled("DepthOnly", false);
                    interiorMaterials.Add(shared, interior);
                }
            }
        }

        Transform GroundQuad(string label, Material material, float y, Vector3 scale)
        {
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = label; quad.transform.SetParent(transform, false);
            quad.transform.localPosition = new Vector3(0, y, 0); quad.transform.localRotation = Quaternion.Euler(90, 0, 0);
            quad.transform.localScale = scale;
            Renderer renderer = quad.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            var collider = quad.GetComponent<Collider>(); collider.enabled = false; GreyboxMaterials.Release(collider);
            return quad.transform;
        }

        /// <summary>
        /// A square test on each axis, not a circle.
        /// </summary>
        static bool Near(HelperState helper, float x, float y, float radius) =>
            Mathf.Abs(helper.Position.X - x) < radius && Mathf.Abs(helper.Position.Y - y) < radius;

        public static bool InsidePlace(PlacePosition place, Vec2 at)
        {
            // The place's cell edges, shrunk by a hair.
            const float Edge = 0.0001f;
            // Cells are centred on whole coordinates, so a place spans MinX − 0.5 to MinX + W −
            // 0.5. For example, MinX 4 and W 2 give 3.5001 < x < 5.4999.
            return at.X > place.MinX - 0.5f + Edge && at.X < place.MinX + place.W - 0.5f - Edge && at.Y > place.MinY - 0.5f + Edge && at.Y < place.MinY + place.H - 0.5f - Edge;
        }

        static bool Working(HelperState helper) =>
            helper.Activity == Activity.Paint || helper.Activity == Activity.Hammer || helper.Activity == Activity.Fell ||
            helper.Activity == Activity.Quarry || helper.Activity == Activity.Clear || helper.Activity == Activity.Weed ||
            helper.Activity == Activity.Plow || helper.Activity == Activity.Plant || helper.Activity == Activity.Water ||
            helper.Activity == Activity.Harvest;

        // The area behind a building (up to 3.5 cells north of it) where its walls hide the cat.
        static bool BehindPlace(PlacePosition p, Vec2 at) => at.X > p.MinX - 0.9f && at.X < p.MinX + p.W - 0.1f && at.Y > p.MinY - 0.5f && at.Y < p.MinY + p.H + 3.5f;

        Vector3 Target(HelperState helper)
        {
            // An explicit work spot from the caller wins.
            if (workSpot.HasValue)
                return GridPresentation.AtHeight(rules.Grid.ToWorld(workSpot.Value), 0f);
            // A painting cat stands clear in front of any model footprint rather than inside it.
            if (helper.Activity == Activity.Paint)
                return ClearFrontSpot(GridPresentation.AtHeight(rules.Grid.ToWorld(helper.Position), 0f), modelFootprints);
            // A CellIndex below 0 means the task has no cell.
            if (Working(helper) && helper.Task != null && helper.Task.CellIndex >= 0)
            {
                // A small offset to the left of and in front of the work cell's centre.
                return GridPresentation.AtHeight(rules.Grid.ToWorld(helper.Task.CellIndex), 0f) + new Vector3(-0.36f * SizeScale, 0, -0.08f * SizeScale);
            }
            var house = rules.Places.House;
            if (InsidePlace(house, helper.Position) && Near(helper, house.X, house.Y, 0.6f))
            {
                // Slots in rows of three in front of the house, a second row staggered behind.
                return ClearFrontSpot(GridPresentation.AtHeight(rules.Grid.ToWorld(house.ToVec2()), 0f)
                    + new Vector3((-0.5f + 0.5f * (id % 3)) * SizeScale, 0, -(house.H * 0.5f + 0.3f + 0.15f * (id / 3 % 2)) * rules.Grid.CellSize), modelFootprints);
            }
            var storage = rules.Places.Storage;
            if (InsidePlace(storage, helper.Position) && Near(helper, storage.X, storage.Y, 0.6f))
            {
                return ClearFrontSpot(GridPresentation.AtHeight(rules.Grid.ToWorld(storage.ToVec2()), 0f)
                    + new Vector3((-0.3f + 0.3f * (id % 3)) * SizeScale, 0, -(storage.H * 0.5f + 0.3f + 0.15f * (id / 3 % 2)) * rules.Grid.CellSize), modelFootprints);
            }

            // Walk to the front wall and stop just outside it.
            for (int which = 0; which < 2; which++)
            {
                PlacePosition p = which == 0 ? house : storage;
                if (!InsidePlace(p, helper.Position)) continue;
                float x = Mathf.Clamp(helper.Position.X, p.MinX - 0.5f + 0.25f, p.MinX + p.W - 0.5f - 0.25f);
                return ClearFrontSpot(GridPresentation.AtHeight(rules.Grid.ToWorld(new Vec2(x, p.MinY - 0.5f - 0.2f)), 0f), modelFootprints);
            }

            // A resting cat steps a little in front of its spot, unless that lands inside a model.
            if (helper.Phase == HelperPhase.Rest || helper.Phase == HelperPhase.OutsideRest) {
                Vector3 spot = GridPresentation.AtHeight(rules.Grid.ToWorld(helper.Position), 0f);
                // The forward step of 0.6 is in world units and is not scaled.
                Vector3 front = spot + new Vector3((id % 3 - 1) * 0.3f * SizeScale, 0, -0.6f);
                if (modelFootprints != null) foreach (var fp in modelFootprints)
                    {
                        if (front.x > fp.min.x && front.x < fp.max.x && front.z > fp.min.z && front.z < fp.max.z)
                            return spot;
                    }
                return front;
            }
            return GridPresentation.AtHeight(rules.Grid.ToWorld(helper.Position), 0f);
        }

        // Pushes a spot that lands on or near a model footprint out in front of (south of) it.
        public static Vector3 ClearFrontSpot(Vector3 spot, System.Collections.Generic.IReadOnlyList<Bounds> footprints)
        {
            if (footprints == null) return spot;
            // The outer loop repeats the whole pass once per footprint, so a spot pushed out of
            // one footprint into another is pushed again. Each push only lowers z, so the passes
            // settle. The margin 0.14112 is 0.28 × SizeScale. The new z sits 0.29 × 0.504 =
            // 0.14616 below min.z, which is past that margin, so the same footprint no longer
            // catches the spot.
            for (int iteration = 0; iteration < footprints.Count; iteration++)
                for (int i = 0; i < footprints.Count; i++)
                {
                    var fp = footprints[i];
                    if (spot.x >= fp.min.x - 0.14112f && spot.x <= fp.max.x + 0.14112f
                        && spot.z >= fp.min.z - 0.14112f && spot.z <= fp.max.z + 0.14112f)
                        spot.z = fp.min.z - 0.29f * SizeScale;
                }
            return spot;
        }

        public static float DoorDistance(Vec2 catCell, Vec2 doorCell, float cellSize) =>
            Vec2.Distance(catCell, doorCell) * cellSize;

        public void Refresh(HelperState helper, float dt, float simulationSpeed, PaintedBuildingView assignedHome = null,
                            bool wantsInside = false, string harvestProduct = null, Vec2? doorCell = null,
                            Vec2? workSpot = null, Vec2? drawFrom = null)
        {
            // Both are overwritten on every refresh, so passing null clears them.
            this.workSpot = workSpot;
            this.drawFrom = drawFrom;
            // Resolved from the catalogue every refresh: regenerating the roster (a new seed) must
            // repaint the cats.
            if (painted != null) {
                var paintedColors = PaintedCatPalette.ForCat(cats.SeedFor(id), id == 0, cats.Appearance(id));
                // Only the fur and eye shifts are compared, so the cat is repainted only when one
                // of them differs from what is shown.
                if (!shownColors.HasValue || shownColors.Value.Fur.Shift != paintedColors.Fur.Shift
                    || shownColors.Value.Eyes.Shift != paintedColors.Eyes.Shift) {
                    painted.SetColors(paintedColors); shownColors = paintedColors;
                }
                // Behind the house or storage the painted cat is drawn as a silhouette.
                painted.SilhouetteShown = BehindPlace(rules.Places.House, helper.Position)
                    || BehindPlace(rules.Places.Storage, helper.Position);
            }
            WorkImpact = false;
            brainPresentation?.Refresh(helper);
            if (fallbackBandage != null) fallbackBandage.enabled = helper.Hurt > 0;
            bool wasLifted = lifted;
            lifted = helper.Activity == Activity.Lifted;
            // A new or removed home starts the doorway journey over.
            if (home != assignedHome) { interior.Reset(); home = assignedHome; }
            Vector3 doorPoint = home != null
                ? home.DoorPoint
                : GridPresentation.AtHeight(rules.Grid.ToWorld(doorCell ?? rules.Places.House.ToVec2()), 0);
            float catDoor = DoorDistance(helper.Position, doorCell ?? rules.Places.House.ToVec2(), rules.Grid.CellSize);
            // Entry is honoured only if the simulation has the cat in its home and it is within
            // 0.35 world units of the door. catDoor is cells × cell size, so 2 cells at size 1.5
            // gives 3.
            wantsInside = wantsInside && helper.InsideHome && catDoor <= 0.35f;
            interior.Tick(wantsInside && home != null, catDoor, lifted, dt);
            // The start point is captured when the passage begins, so Entering lerps from where
            // the cat actually stood.
            if (interior.PassageRequested) { home?.RequestPassage(); entryStart = transform.position; }
            bool indoorWalk = interior.Walking || (wantsInside && interior.Phase == InteriorPhase.Outside);
            // Resets to 0 on the first held frame and counts up while held, which drives the 0.3 s
            // blend-in in LateUpdate.
            liftedSeconds = lifted ? (wasLifted ? liftedSeconds + dt : 0) : 0;
            // Priority order: held, entering, exiting, inside, kept in the smokehouse, then eased
            // toward the door or target.
            if (lifted) transform.position = carriedGround;
            else if (interior.Phase == InteriorPhase.Entering)
                transform.position = Vector3.Lerp(entryStart, doorPoint, interior.Progress);
            else if (interior.Phase == InteriorPhase.Exiting)
                transform.position = doorPoint + Vector3.back * (0.18f * (1 - interior.Progress));
            else if (InsideHome) transform.position = doorPoint;
            else if (rules.AnimalsEnabled && wasInAhumadero
                  && helper.Phase == HelperPhase.InsideAhumadero)
                // While the cat stays in the smokehouse it is held on its target without easing.
                transform.position = Target(helper);
            else transform.position = Vector3.Lerp(transform.position, wantsInside ? doorPoint : Target(helper),
                                                   1 - Mathf.Exp(-18f * dt));
            wasInAhumadero = rules.AnimalsEnabled && helper.InsideAhumadero;
            // Zero scale hides the billboard and every child while leaving them active.
            billboard.localScale = InsideHome ? Vector3.zero : Vector3.one;
            contactShadow.gameObject.SetActive(!InsideHome);

            billboard.localPosition = lifted ? Vector3.up * LiftHeight
                : helper.Activity == Activity.EatTable
                    ? Vector3.up * (displayedFacing == CatFacing.Front ? FarBenchLift : NearBenchLift)
                    : Vector3.zero;
            panic.SetActive(lifted);
            sleep.SetActive(!lifted && !indoorWalk && !InsideHome &&
                            (helper.Activity == Activity.Sleep || helper.Reaction == "?"));
            var emoteId = CatEmotes.For(helper.Reaction, helper.Activity);
            // Only on a change of reaction or emote: a new emote always shows; an empty one only
            // replaces a nap's Z or a speech bubble that has just ended.
            if (!emoteInitialized || emoteReaction != helper.Reaction || lastEmote != emoteId)
            {
                var reaction = helper.Reaction;
                bool speech = reaction == "talk" || reaction == "make-up" || reaction == "sulk-away";
                if (emoteId.HasValue || (helper.Activity == Activity.Sleep && lastEmote == EmoteId.Tired)
                    || emoteReaction == "talk" || emoteReaction == "make-up" || emoteReaction == "sulk-away")
                    emote.Show(emoteId, speech);
                emoteInitialized = true; emoteReaction = helper.Reaction; lastEmote = emoteId;
            }
            // Only on the frame the cat becomes hurt, not while it stays hurt.
            if (helper.Hurt > 0 && !wasHurt) emote.Show(EmoteId.Hurt, false);
            wasHurt = helper.Hurt > 0;
            // One physical need at a time, and never while another emote owns the bubble.
            needTimer += UnityEngine.Time.unscaledDeltaTime;
            if (needTimer >= CatEmotes.NeedInterval(helper.Id) && !emote.Visible && !lifted
                && helper.Activity != Activity.Sleep && helper.Brain != null)
            {
                needTimer = 0;
                // Energy is passed as a 0–1 fraction of the maximum.
                var need = CatEmotes.ForNeeds(helper.Brain.Hunger, helper.Energy / rules.Helper.EnergyMax,
                    helper.Brain.Mood, helper.Brain.Social, helper.Brain.Fun, helper.Wet, rules.Weather.WetEmoteThreshold, helper.Hurt);
                if (need.HasValue) emote.Show(need.Value, false);
            }
            // Indoors the bubble is just as suppressed as the rest of the exterior body's props.
            emote.Tick(dt, lifted || indoorWalk || InsideHome
                || (helper.Activity == Activity.Sleep && emote.Id == EmoteId.Tired));
            if (lastActivity != helper.Activity || lastReaction != helper.Reaction)
                reactionText.text = helper.Reaction == "?" ? "?" : "Z";
            // The fraction of the phase timer. Sparks show in its 0.52–0.66 window, matching the
            // 0.52 impact point used for the work audio.
            float pulse = (float)(helper.PhaseTimer % 1);
            sparks.SetActive(helper.Activity == Activity.Quarry && pulse >= 0.52f && pulse < 0.66f);
            if (fallback != null) fallback.Refresh(helper);

            // Working cats face along the row they work; painting, crop-patch jobs and everything else
            // follow the facing vector. The direction is then taken relative to the camera's yaw.
            bool working = Working(helper);
            Vector3 screen = working && helper.Activity != Activity.Paint && helper.Task?.Type != TaskType.PlantTree
                ? Vector3.right
                : new Vector3(helper.Facing.X, 0, helper.Facing.Y);
            // Walking through a doorway faces straight in or straight out.
            if (indoorWalk) screen = interior.Phase == InteriorPhase.Exiting ? Vector3.back : Vector3.forward;
            var mainCamera = Camera.main;
            float yaw = mainCamera != null ? mainCamera.transform.eulerAngles.y : 0;
            // Makes the direction relative to the camera's yaw. With no main camera the yaw is 0.
            screen = Quaternion.Euler(0, -yaw, 0) * screen;

            // z > 0 points away from the camera, so the cat shows its back. Equal |x| and |z| go
            // to front or back, not side.
            CatFacing facing = lifted ? CatFacing.Front
                : Mathf.Abs(screen.x) > Mathf.Abs(screen.z) ? CatFacing.Side
                : screen.z > 0 ? CatFacing.Back : CatFacing.Front;
            // Without a rig there is no animation to drive, but the audio and the doorway fade
            // still run.
            if (rig == null) { displayedFacing = facing; SampleWorkAudio(helper.Activity, dt, simulationSpeed); ApplyInteriorAlpha(); return; }
            bool left = facing == CatFacing.Side && screen.x < 0;
            // Held for 0.12 s before switching, then taken immediately — never blended.
            if (pendingFacing != facing || pendingLeft != left) { pendingFacing = facing; pendingLeft = left; facingTime = 0; }
            else facingTime += dt;
            // A held cat skips the hold and faces front at once.
            if (lifted || facingTime >= 0.12f) rig.SetFacing(facing, left);
            displayedFacing = rig.Facing;
            // A dropped body plays at least at 1x, a lifted one at exactly 1x; everything else follows
            // the simulation speed, clamped, with this cat's own variation.
            float rate = helper.Activity == Activity.Dropped ? Mathf.Max(1f, simulationSpeed)
                : lifted ? 1f : Mathf.Clamp(simulationSpeed, 1f, 6f) * speedVariation;
            bool walking = indoorWalk || helper.Activity == Activity.Walk || helper.Activity == Activity.Run
                || helper.Activity == Activity.Carry || helper.Activity == Activity.CarryLog
                || helper.Activity == Activity.CarryPot;
            if (walking || working)
                rate *= (float)FarmInjuries.Speed(rules, helper);   // an injured cat walks slower and drags its work out
            // The animation restarts only when the activity, the reaction or the doorway walk
            // changes. Otherwise a clip would restart every frame.
            if (lastActivity != helper.Activity || lastReaction != helper.Reaction || lastIndoorWalk != indoorWalk)
            {
                lastIndoorWalk = indoorWalk;
                lastActivity = helper.Activity;
                lastReaction = helper.Reaction;
                // Remaps run in this order: wave, "?" to idle, the brain remap, the doorway walk,
                // then the behaviour states get their own names back. paintedAction keeps the name
                // before the rig-only folds below.
                var action = helper.Reaction == "wave" ? "wave" : (helper.Reaction == "?" ? "idle" : Actions[(int)helper.Activity]);
                // One cat mixin owns this remap.
                action = CatBrainPresentation.Clip(helper.Reaction, action);
                if (indoorWalk) action = "walk";
                // These behaviour states keep their own action name for the painted player.
                if (helper.Activity == Activity.Pounce || helper.Activity == Activity.Shoo
                    || helper.Activity == Activity.Point) action = Actions[(int)helper.Activity];
                paintedAction = action;
                action = action == "pounce" ? "harvest" : action == "shoo" || action == "point" ? "idle" : action;
                action = action == "feed" ? "water" : action == "collect_eggs" || action == "milk"
                    || action == "shear" ? "harvest" : action == "carry_hen" || action == "carry_meat"
                    || action == "carry_jar" ? "carry" : action == "lead" ? "walk" : action;
                action = action == "bristle" || action == "fight" ? "idle"
                    : action == "cook" ? "water" : action == "carry_pot" ? "carry"
                    : action == "eat_table" ? "eat" : action == "paint" ? "hammer"
                    : action == "ko_fall" ? "dropped" : action == "ko" ? "sleep" : action;
                // Cleared first so the last reaction's face does not linger. "?" then overrides
                // whatever the reaction set.
                rig.SetExpression(null, null);
                CatBrainPresentation.Expression(rig, helper.Reaction);
                if (helper.Reaction == "?")
                    rig.SetExpression("dizzy", "frown");
                var clip = rig.Clips.Find(action)?.Facings[(int)rig.Facing];
                audioClip = clip;
                // Looping clips start at this cat's phase offset, so cats doing the same job are
                // not in lockstep. One-shot clips start at 0.
                rig.Play(action, rate, clip != null && clip.isLooping ? phase : 0);
                painted?.Restart();
            }
            // Set every frame: the simulation speed and injury change the rate without any change
            // of activity.
            rig.Animator.speed = rate;
            // The crop actually carried wins over the task's crop.
            string inHand = helper.Carrying?.CropId ?? helper.Task?.CropId;
            switch (helper.Activity)
            {
                case Activity.Hammer: case Activity.Paint: rig.SetProp("hammer", null); break;
                case Activity.CarryLog: rig.SetProp("log", null); break;
                case Activity.Fell: rig.SetProp("axe", null); break;
                case Activity.Quarry: rig.SetProp("pickaxe", null); break;
                // The carried thing is visibly what the cat lifted: a log for wood, a stone, or a
                // crop tinted in its own colour.
                case Activity.Harvest: case Activity.Carry: case Activity.Drop:
                    rig.SetProp(inHand == "wood" ? "log"
                                : (inHand == "stone" ? "stone" : "crop"),
                                inHand != null ? GreyboxMaterials.Hex(inHand == "stone" ? "#B0B4B6"
                                    : (rules.Crop(inHand)?.Color ?? "#D6BF70")) : (Color?)null);
                    break;
                case Activity.Weed: case Activity.Lifted: case Activity.Dropped:
                    rig.SetProp(string.Empty, null); break;
                case Activity.Water: rig.SetProp("wateringCan", null); break;
                case Activity.Clear: rig.SetProp("sickle", null); break;
                case Activity.Plow: rig.SetProp("hoe", null); break;
                case Activity.Plant: rig.SetProp("seedBag", null); break;
                default: rig.SetProp(null, null); break;
            }
            string painterOnly = helper.Reaction == "shake-off" ? "shake_off" : helper.Reaction == "play-in-snow" ? "catch_snow" : null;
            string painterAction = painterOnly ?? (paintedAction == "paint" || paintedAction == "bristle" || paintedAction == "cook" || paintedAction == "carry_pot" || paintedAction == "eat_table" || paintedAction == "ko_fall" || paintedAction == "ko" || paintedAction == "shoo" || paintedAction == "point" || RancherClip(paintedAction) ? paintedAction : rig.Action);
            string carriedId = helper.Carrying?.CropId;
            // A painter-only reaction blocks every override below. Goods are drawn only when the
            // prop library knows the carried id.
            if (painterOnly == null && painterAction == "carry"
                && carriedId != null && PaintedPropLibrary.Current?.Good(carriedId) != null)
                painterAction = "carry_goods";
            painted?.SetPile(helper);
            if (painterOnly == null && helper.Activity == Activity.Plant && helper.Task?.Type == TaskType.CollectCompost)
                painterAction = "fertilise";
            if (painterOnly == null && helper.Activity == Activity.Harvest
                && helper.Task?.Type == TaskType.CollectHoney)
                painterAction = "honey";
            if (painterOnly == null && helper.Activity == Activity.Cook
                && helper.Task?.Type == TaskType.RunStation
                && rules.Cooking.Dish(helper.Task.CropId)?.Station == "press")
                painterAction = "crank";
            // Tier 1 when the cat has no brain or no job.
            int karma = helper.Brain != null && helper.Brain.Job != CatJob.None
                ? FarmPanelModel.Tier(rules, helper, helper.Brain.Job) : 1;
            // A fishing cat shows the frame of the cast/bite/haul/catch cycle the pond holds.
            bool fishingNow = helper.Phase == HelperPhase.Fishing
                && helper.Fishing != null;
            int? fishingSlot = fishingNow ? FarmFishing.Frame(helper.Fishing) : (int?)null;
            // Point faces front, fishing and shoo face side, and painter-only reactions face
            // front. A fishing cat faces left by its own facing vector.
            painted?.Show(fishingNow ? "fish" : painterAction,
                helper.Activity == Activity.Point ? CatFacing.Front
                : fishingNow || helper.Activity == Activity.Shoo ? CatFacing.Side
                : painterOnly != null ? CatFacing.Front : rig.Facing,
                fishingNow ? helper.Facing.X < 0 : rig.Left, dt, rig.Animator.speed,
                helper.Brain?.Job ?? CatJob.None,
                helper.Activity == Activity.Harvest ? harvestProduct
                    : painterAction == "carry_goods" ? carriedId : null,
                helper.Hurt > 0 && walking, helper.Hurt > 0, karma, fishingSlot);
            SampleWorkAudio(helper.Activity, dt, rate);
            // Created on the first fishing frame and kept afterwards.
            if (fishingNow && fishing == null)
                fishing = FishingView.Create(transform, transform.parent, rules);
            if (fishing != null) fishing.Draw(helper, painted);
            ApplyInteriorAlpha();
        }

        void SampleWorkAudio(Activity activity, float dt, float speed)
        {
            if (!FarmAudio.Running) return;
            string sound = FarmAudioPolicy.WorkSound(activity);
            if (audioActivity != activity) { fallbackAudioTime = 0; audioImpact = default; audioActivity = activity; }
            // These fixed lengths apply only when no rig clip was found.
            double fallbackDuration = audioClip != null ? audioClip.length
                : (activity == Activity.Quarry ? 1d : (activity == Activity.Fell ? 0.9 : 0.8));
            double clipDuration = fallbackDuration, time = fallbackAudioTime, impactAt = clipDuration * 0.52;
            var paintedClip = painted != null ? painted.PlaybackClip : null;
            if (paintedClip != null)
            {
                clipDuration = paintedClip.Duration; time = painted.PlaybackTime;
                // The impact lands on a whole frame. For example, 24 frames at 12 fps gives
                // floor(12.48) = 12, which is 1.0 s.
                impactAt = System.Math.Floor(paintedClip.Frames * 0.52) / paintedClip.Fps;
            }
            else if (rig != null && audioClip != null) time = rig.Animator.GetCurrentAnimatorStateInfo(0).normalizedTime * clipDuration;
            WorkImpact = audioImpact.Sample(sound, time, clipDuration, impactAt);
            // The fallback clock runs on simulation-scaled time and never goes backwards.
            fallbackAudioTime += System.Math.Max(0f, dt * speed);
        }

        // Fades the contact shadow, the primitive fallback's bodies and the sprites while the cat
        // passes through a doorway. This changes presentation only.
        void ApplyInteriorAlpha()
        {
            // Work is skipped only while the cat is fully opaque and was last frame too. The frame
            // that returns to 1 still runs once, so the materials, blocks and sprite alphas are
            // all restored.
            if (interior.Alpha == 1 && lastInteriorAlpha == 1) return;
            lastInteriorAlpha = interior.Alpha;
            if (contactProperties == null) contactProperties = new MaterialPropertyBlock();
            if (primitiveProperties == null) primitiveProperties = new MaterialPropertyBlock();
            // Set through a property block, so the shared shadow material is never changed.
            contactProperties.SetColor("_BaseColor", new Color(1, 1, 1, interior.Alpha));
            if (contactRenderer != null) contactRenderer.SetPropertyBlock(contactProperties);
            bool faded = interior.Alpha < 1;
            primitiveProperties.SetFloat("_ForestOpacity", interior.Alpha);
            foreach (var body in primitiveMaterials)
            {
                // The same single mesh: its material swaps for the doorway move and back.
                if (faded != primitiveFaded) body.Key.sharedMaterial = faded
                    ? interiorMaterials[body.Value] : body.Value;
                body.Key.SetPropertyBlock(primitiveProperties);
            }
            primitiveFaded = faded;
            if (interiorSprites == null) return;
            // The emote bubble keeps its own alpha. It is hidden through emote.Tick instead.
            foreach (var sprite in interiorSprites) if (sprite != emote.Renderer) { var color = sprite.color; color.a = interior.Alpha; sprite.color = color; }
        }

        void OnDestroy()
        {
            // The fade copies belong to this view and go with it.
            foreach (var material in interiorMaterials.Values) GreyboxMaterials.Release(material);
        }

        public void CarryAt(Vector3 ground, Vector2 motion)
        {
            carriedGround = ground;
            // Degrees of tilt opposite the drag. For example, motion.x = 20 gives −7°, and the
            // value is clamped to ±12.
            sway = Mathf.Clamp(-motion.x * 0.35f, -12, 12);
        }

        void LateUpdate()
        {
            if (billboard == null) return;
            var mainCamera = Camera.main;
            // In LateUpdate, after Refresh has moved the cat this frame.
            if (mainCamera != null) billboard.rotation = mainCamera.transform.rotation;
            float time = UnityEngine.Time.unscaledTime;
            if (lifted)
            {
                // Eases from 0 to 1 over the first 0.3 s of the pickup.
                float blend = Mathf.SmoothStep(0, 1, Mathf.Clamp01(liftedSeconds / 0.3f));
                // The head point is measured before the swing and the body is shifted back
                // afterwards, so the cat pivots about where it is held. The sway is ±7° at 0.8 Hz
                // and the bob is ±0.03 at 1.6 Hz.
                Vector3 before = billboard.TransformPoint(Vector3.up * Height);
                // Swing about the head so the cat hangs from where it is held; sway and bob both
                // blend in over the pickup's first 0.3 s.
                billboard.rotation *= Quaternion.Euler(0, 0, blend * (sway + Mathf.Sin(liftedSeconds * 2 * Mathf.PI * 0.8f) * 7));
                billboard.position += before - billboard.TransformPoint(Vector3.up * Height)
                    + Vector3.up * (Mathf.Sin(liftedSeconds * 2 * Mathf.PI * 1.6f) * 0.03f * blend);
                panic.transform.localPosition = new Vector3(NearBenchLift, Height + (0.3f + Mathf.Sin(liftedSeconds * 2 * Mathf.PI * 3f) * 0.055f) * SizeScale, -0.025f);
            }
            if (painted != null)
            {
                // Tell the painter where the feet are this frame; a draw-from cell overrides the depth.
                Vector3 feet = billboard.position;
                // Only the depth is overridden; x and y stay the body's own.
                if (drawFrom.HasValue) feet.z = GridPresentation.AtHeight(rules.Grid.ToWorld(drawFrom.Value), 0f).z;
                painted.SetFeet(feet);
            }
            if (star != null) star.localPosition = new Vector3(0, Height + (0.18f + Mathf.Sin(time * 1.6f + phase) * 0.035f) * SizeScale, -0.02f);
            // The Z rises 0.2 units per second and wraps after 0.22, a 1.1 s cycle.
            if (sleep.activeSelf) sleep.transform.localPosition = new Vector3(0.14f * SizeScale,
                Height + (0.14f + Mathf.Repeat(time * 0.2f + phase, 0.22f)) * SizeScale, -0.025f);
        }
    }
}
