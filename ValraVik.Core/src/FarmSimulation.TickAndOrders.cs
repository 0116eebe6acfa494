using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ValraVik.Core {
    public sealed partial class FarmSimulation {
        private readonly HelperTask brainCandidate = new HelperTask();
        private readonly List<WorkCandidate>[] workCensus = NewWorkCensus();
        private double censusAt = double.NegativeInfinity;
        private readonly double[] groupLastServed = new double[Enum.GetValues(typeof(WorkGroup)).Length];

        private readonly Dictionary<int, (double Until, Activity Previous)> cargoTrips = new Dictionary<int, (double, Activity)>();

        private readonly HashSet<int> ranchHeld = new HashSet<int>();

        private readonly Dictionary<int, Vec2> sleepPlaces = new Dictionary<int, Vec2>();
        private long colonySecond = -1;
        private readonly List<ColonyJourney> arrivedJourneys = new List<ColonyJourney>();
        private readonly List<int> departedFenceCats = new List<int>();
        private readonly HashSet<int> knownHuts = new HashSet<int>();
        private readonly List<int> departed = new List<int>();
        private readonly List<IdleMeetup> idleMeetups = new List<IdleMeetup>();
        private readonly Dictionary<int, double> damagedAt = new Dictionary<int, double>();
        private readonly HelperState merchantWalker = new HelperState();
        private readonly Dictionary<int, int> migrationStage = new Dictionary<int, int>();

        private readonly List<GroundObstacle> solidGround = new List<GroundObstacle>();
        private readonly Dictionary<int, double> unreachableWork = new Dictionary<int, double>();
        private readonly List<SocialMeeting> meetings = new List<SocialMeeting>();
        private readonly Dictionary<string, double> lastMediation = new Dictionary<string, double>(StringComparer.Ordinal);
        private readonly Dictionary<string, double> lastSulkTurn = new Dictionary<string, double>(StringComparer.Ordinal);

        private readonly Stopwatch profClock = new Stopwatch();
        private readonly List<int> developedCells = new List<int>();
        private readonly List<int> plantedCells = new List<int>();
        private double developedAt = double.NegativeInfinity;
        private int developedClaimedCount = -1;
        #region Navigation and colony travel

        private readonly List<GroundObstacle> obstacles = new List<GroundObstacle>();

        private readonly List<GroundObstacle> ground = new List<GroundObstacle>();
        #endregion


        #region Social project requests

        public bool AutoDeliverObjectives = true;

        #endregion


        private readonly Dictionary<string, double> nearGainToday = new Dictionary<string, double>(StringComparer.Ordinal), nearMinutesToday = new Dictionary<string, double>(StringComparer.Ordinal);
        private long nearGainDay = -1;

        private long wearSecond = -1;
        private double wearClock = -1;
        private readonly List<int> wearScratch = new List<int>();

        private double nextCrow = -1, nextCritter = -1;
        private readonly List<int> wildlifeHosts = new List<int>();
        private readonly HashSet<int> wildlifeHostSet = new HashSet<int>();

        /// <summary>
        /// Order matters here: the market, islets and brains are set up before the building system,
        /// and helpers are sorted before orders reserve their cells.
        /// </summary>
        public FarmSimulation(FarmRules rules, FarmState state = null) {
            Rules = rules ?? throw new ArgumentNullException(nameof(rules)); State = state ?? FarmState.Create(rules);
            FarmMarket.InitializeSupply(State, Rules);
            // A merchant who stayed past his time when the farm was saved starts out leaving.
            if (State.Merchant != null && MerchantOverdue(State.Merchant)) State.Merchant.Phase = MerchantPhase.Leaving;
            FarmMigration.EnsureIslets(State, Rules);
            BrainPersistence.Load(State, Rules);
            Buildings = new BuildingSystem(this);
            RefreshDevelopedCells();
            developedAt = double.NegativeInfinity;
            SetGroundObstacles(Array.Empty<GroundObstacle>());
            FarmHomes.Reconcile(State, Rules);
            SyncFenceSides();
            foreach (BuildingState b in State.Buildings) if (FarmHomes.IsHut(b)) knownHuts.Add(b.Id);
            State.Helpers.Sort((a, b) => a.Id.CompareTo(b.Id));
            FarmAchievementEvents.Begin(State, Rules);
            ReserveOrders();
            foreach (HelperState helper in State.Helpers) {
                // Paths are dropped so every helper plans a new one. Arriving helpers head for
                // home, and a carried item with no destination is sent back to storage.
                helper.Path = null;
                if (helper.Arriving) { BeginLeg(helper, HelperPhase.ToHouse, HomeFor(helper), false); continue; }
                if (helper.Carrying != null && helper.Carrying.DestinationBuildingId == null && helper.Phase == HelperPhase.ToHouse) BeginStorage(helper);
            }
        }

        /// <summary>
        /// Runs whole fixed steps of Rules.TickSeconds and keeps the remainder for the next call.
        /// NaN, infinite or negative input throws. The per-call profiling totals restart here, so
        /// they cover one Advance.
        /// </summary>
        public void Advance(double seconds) {
            if (!FarmRules.Finite(seconds) || seconds < 0) throw new ArgumentOutOfRangeException(nameof(seconds));
            TickCropMs = TickScanMs = 0;
            accumulator += seconds;
            // Epsilon lets a remainder that is a hair short of a full tick still run it. Three
            // adds of 0.1 can leave 0.2999…, and that must still give three ticks; the Math.Max
            // keeps that leftover from going negative.
            while (accumulator + Epsilon >= Rules.TickSeconds) {
                accumulator = Math.Max(0, accumulator - Rules.TickSeconds);
                Tick();
            }
        }

        public void Tick() {
            // The hour is taken before SimTime moves, so the hour event fires once per change of
            // whole hour. With Day.Seconds 1200 and StartHour 6, SimTime 50 gives 50*24/1200+6 =
            // 7.
            double dt = Rules.TickSeconds, previousHour = Math.Floor(State.SimTime * 24 / Rules.Day.Seconds + Rules.Day.StartHour);
            State.SimTime += dt;
            if (Math.Floor(State.SimTime * 24 / Rules.Day.Seconds + Rules.Day.StartHour) != previousHour) FarmAchievementEvents.Hour(State, Rules);
            RefreshHomes();
            if (MigrationEnabled) {
                FarmMigration.Hour(State, Rules);
                TickColonies();
                ColonyTravelDay();
            }
            FarmMarket.Simulate(State, Rules, MigrationEnabled);
            if (Rules.AnimalsEnabled) TickAnimals(dt);
            TryVisitor();
            TickWear();
            UpdateMerchant(dt);
            FarmTutorial.Update(this);
            if (AutoDeliverObjectives) TryCompleteObjective();
            FarmWeather weather = Weather;
            Season season = FarmSeasons.At(State.SimTime, Rules).Season;
            RefreshDevelopedCells();
            if (Profiling) profClock.Restart();
            plantedCells.Clear();
            for (int i = 0; i < developedCells.Count; i++) {
                int index = developedCells[i];
                CellState cell = State.Cells[index];
                // Only plain cleared farmland grows crops or weeds; paths, buildings and resources
                // are skipped.
                if (cell.Land != Land.Clear || cell.Path || cell.BuildingId != null || cell.Resource != null) continue;
                CropState crop = cell.Crop;
                if (crop == null) {
                    // Untouched untilled ground grows no weeds. The timer is held at the threshold
                    // while weeds exist, and at 0 otherwise.
                    if (cell.Plan == null && cell.Soil == Soil.Untilled) cell.WeedTimer = cell.Weeds ? Math.Max(cell.WeedTimer, Rules.Weeds.Seconds) : 0;
                    else {
                        // Fertiliser's drying multiplier also speeds weed growth.
                        cell.WeedTimer += dt * FarmFertiliser.DryMultiplier(Rules, cell.Fertiliser);
                        // The Weeds flag gates the message, so it is emitted once per outbreak.
                        if (!cell.Weeds && cell.WeedTimer + Epsilon >= Rules.Weeds.Seconds) { cell.Weeds = true; Emit("weeds", "Ha crecido maleza en el terreno."); }
                    }
                    continue;
                }
                // Planted cells never grow weeds. plantedCells is what the butterfly tick
                // receives.
                cell.WeedTimer = 0; plantedCells.Add(index);
                // Ready crops stop growing; ReadySince is stamped only the first time.
                if (crop.Ready) { if (crop.ReadySince < 0) crop.ReadySince = State.SimTime; continue; }
                CropRules rule = Rules.Crop(crop.CropId);
                if (!rule.Wildflower) {
                    // Wildflowers skip watering entirely. Rain or a sprinkler refills water and
                    // resets its age every tick.
                    if (weather.Rain > 0 || cell.Sprinkled) { crop.Watered = true; crop.WaterAge = 0; NoteZoneSown(index); FarmTutorial.Watered(this, index); }
                    // An unwatered crop makes no progress this tick.
                    if (!crop.Watered) continue;
                    if (weather.Rain <= 0 && !cell.Sprinkled) crop.WaterAge += dt * weather.Drying(Rules, season) * FarmFertiliser.DryMultiplier(Rules, cell.Fertiliser);
                    // Water lasts StageSeconds * WaterStageDuration of drying-weighted time, then
                    // the crop needs watering again.
                    if (crop.WaterAge + Epsilon >= rule.StageSeconds * Rules.Weather.Growth.WaterStageDuration) { crop.Watered = false; crop.WaterAge = 0; }
                }
                if (!cell.Damaged) {
                    // The tended boost applies only while TendedUntil is still in the future.
                    double tended = crop.TendedUntil > State.SimTime ? Rules.Brain.Skills.FarmerTier2GrowthBoost : 1;
                    crop.Progress += dt * weather.Growth(Rules, season) * tended * FarmFertiliser.GrowthMultiplier(Rules, cell.Fertiliser);
                    double stage = FarmProducers.StageSeconds(crop, rule);
                    // Leftover progress past a stage is discarded. Reaching rule.Stages marks the
                    // crop ready, clears its water and adds the cell to a harvest zone if it has
                    // none (ZoneId < 0).
                    if (crop.Progress + Epsilon >= stage) { crop.Stage++; crop.Progress = 0; crop.Ready = crop.Stage >= rule.Stages; if (crop.Ready) { crop.ReadySince = State.SimTime; crop.Watered = false; crop.WaterAge = 0; if (cell.ZoneId < 0) JoinHarvestZone(index); } }
                }
            }
            if (Profiling) TickCropMs += profClock.Elapsed.TotalMilliseconds;
            for (int i = 0; i < developedCells.Count; i++) {
                ResourceState resource = State.Cells[developedCells[i]].Resource;
                // Fruit cooldown only counts down in the tree's fruit seasons and stops at 0.
                if (FarmProducers.Fruit(resource, Rules) && resource.FruitCooldown > 0 && Rules.Tree(resource.Type).FruitSeasons.Contains(FarmSeasons.Name(season)))
                    resource.FruitCooldown = Math.Max(0, resource.FruitCooldown - dt);
                // Only stages 0 and 1 grow, so stage 2 is final and stumps (-1) never regrow. A
                // tree type with no rule uses the forest stage time.
                if (resource != null && resource.Kind == ResourceKind.Tree && resource.Stage >= 0 && resource.Stage < 2) { resource.GrowthTimer += dt; if (resource.GrowthTimer + Epsilon >= (Rules.Tree(resource.Type)?.StageSeconds ?? Rules.Forest.StageSeconds)) { resource.GrowthTimer = 0; resource.Stage++; } }
            }
            foreach (BuildingState bld in State.Buildings) {
                // A bin composts only when built, holding no finished grade, and with at least one
                // batch of organics.
                if (bld.Type != "compost_bin" || bld.Stage != BuildingStage.Done || bld.CompostGrade > 0 || bld.CompostOrganics < Rules.Compost.BatchOrganics) continue;
                bld.CompostProgress += dt; if (bld.CompostProgress + Epsilon < Rules.Compost.GradeSeconds) continue;
                bld.CompostOrganics -= Rules.Compost.BatchOrganics; bld.CompostProgress = 0; bld.CompostGrade = 1; Emit("compost-ready", FarmText.Get("message.compost_ready"));
            }
            // Rain, night or winter each keep bees inactive, and butterflies share the same flag.
            bool beesActive = FarmBees.Active(weather.Rain > 0, FarmClock.At(State.SimTime, Rules).Phase == DayPhase.Night, season == Season.Winter);
            if (FarmBees.Tick(State, Rules, dt, beesActive)) Emit("first-honey", FarmText.Get("message.first_honey"));
            FarmButterflies.Tick(State, Rules, dt, beesActive, plantedCells);
            TickWildlife(dt, season == Season.Winter);
            Buildings.Planner?.Plan(Buildings);
            // Sorting by Id makes helper update order repeatable. helperCount is read once, so
            // helpers added during the loop wait for the next tick.
            State.Helpers.Sort((a, b) => a.Id.CompareTo(b.Id)); updatingHelpers = true;
            int helperCount = State.Helpers.Count;
            for (int h = 0; h < helperCount; h++) {
                HelperState helper = State.Helpers[h];
                if (helper.Brain == null) BrainPersistence.Attach(State, Rules, helper);
                BrainNeeds.Tick(State, Rules, helper, dt); FarmShelter.TickWet(State, Rules, helper, dt); TickInjury(helper, dt);
                // Petals are compared before and after the petal tick, so only this helper's drop
                // is reported.
                int beforePetals = State.Inventory["petals"];
                if (FarmPetals.Tick(State, Rules, helper, dt)) Emit("first-petals", FarmText.Get("message.first_petals"));
                int petals = State.Inventory["petals"] - beforePetals;
                if (petals > 0) Emit("petals-dropped", null, helper.Id, count: petals);
                UpdateHelper(helper, dt);
            }
            updatingHelpers = false;
            TickSocial(dt); TickHouseGoal(); RemoveDeparted();
            if (MigrationEnabled) { FinishMigration(); FinishJourneys(); }
            AdmitWaiting();
            FarmAchievements.Check(State, Rules);
        }

        /// <summary>
        /// A resource without an anchor is one cell. An anchored one covers a 2x2 block from the
        /// anchor's top-left. Anchor 10 on width 8 gives 10, 11, 18, 19.
        /// </summary>
        private IEnumerable<int> ResourceCells(ResourceState resource, int fallback) {
            if (resource.Anchor == null) yield return fallback; else {
                int anchor = resource.Anchor.Value;
                for (int y = 0; y < 2; y++) for (int x = 0; x < 2; x++) yield return anchor + y * State.Width + x;
            }
        }

        private bool QuarryClaimed(ResourceState resource) {
            // A single-cell quarry counts as claimed; the caller checks its own cell.
            if (resource.Anchor == null) return true;
            foreach (int index in ResourceCells(resource, resource.Anchor.Value)) if (State.Cells[index].Land != Land.Claimed) return false;
            return true;
        }
        public int LandPrice => FarmLand.Price(State, Rules);
        public bool BuyParcel() {
            if (!FarmLand.Buy(State, Rules, out int index)) return false;
            RecordCare(); Emit("claim", FarmText.Format("message.claim", index), count: index);
            return true;
        }
        internal void ClearForBuilding(int index) {
            CellState cell = State.Cells[index]; if (cell.Land == Land.Claimed) cell.Land = Land.Clear;
            cell.Weeds = false; cell.WeedTimer = 0; cell.Plan = null;
        }

        public bool ClaimLand(int x, int y) {
            if (!State.InBounds(x, y) || Rules.InBorder(x, y)) return false;
            CellState cell = State.Cells[y * Rules.Grid.Width + x];
            if (cell.Land != Land.Wild) return false;
            // ClaimedCount rises only on the Unclaimed to Claimed change, so repeat calls can't
            // double count.
            cell.Land = Land.Claimed; State.ClaimedCount++;
            return true;
        }

        #region Avatar orders

        public bool OrderAvatar(int cellIndex, AvatarOrderKind kind, string cropId = null) {
            // RemoveField skips the queue limit and duplicate checks below.
            if (kind == AvatarOrderKind.RemoveField) return RemoveField(cellIndex);
            // Each plot holds at most one pending order, and the queue is capped at
            // AvatarQueueLimit.
            if (cellIndex < 0 || cellIndex >= State.Cells.Count || State.AvatarOrders.Count >= AvatarQueueLimit || PendingPlotOrder(cellIndex) != null) return false;
            if (kind == AvatarOrderKind.Paint) {
                if (!IsHouseCell(cellIndex) || !FarmHouse.Parse(Rules, cropId, out string part, out string colour)) return false;
                // Painting the colour already in place is refused. Paint is taken only after the
                // order is queued, and is refunded on cancel or when the order proves impossible.
                if (colour == (part == "roof" ? State.House.Roof : State.House.Door) || !HasPaint) return false;
                // Every house cell maps to HouseAnchor, so CancelPlotOrder and the duplicate check
                // find the order from any house cell.
                if (!Enqueue(new AvatarOrder { Kind = kind, CellIndex = HouseAnchor, CropId = cropId })) return false;
                UsePaint();
                return true;
            }
            CellState cell = State.Cells[cellIndex];
            if (kind == AvatarOrderKind.Build) {
                BuildingState site = Buildings.At(cellIndex);
                // Building orders sit on the anchor, so a click on any footprint cell hits the
                // same duplicate check.
                if (site != null && site.Stage != BuildingStage.Done && PendingPlotOrder(Buildings.Anchor(site)) == null)
                    return Enqueue(new AvatarOrder { Kind = kind, CellIndex = Buildings.Anchor(site) });
                return false;
            }
            if (kind == AvatarOrderKind.RoundUp) {
                BuildingState pen = Buildings.At(cellIndex);
                if (FarmAnimals.LooseCount(State, Rules, pen) > 0 && PendingPlotOrder(Buildings.Anchor(pen)) == null)
                    return Enqueue(new AvatarOrder { Kind = kind, CellIndex = Buildings.Anchor(pen) });
                return false;
            }
            if (kind == AvatarOrderKind.FillFeeder) {
                BuildingState feeder = Buildings.At(cellIndex);
                if (FarmAnimals.HasFeed(State, Rules, feeder) && PendingPlotOrder(Buildings.Anchor(feeder)) == null)
                    return Enqueue(new AvatarOrder { Kind = kind, CellIndex = Buildings.Anchor(feeder) });
                return false;
            }
            if (kind == AvatarOrderKind.Cook) {
                BuildingState kitchen = Buildings.At(cellIndex);
                if (kitchen != null && FarmKitchen.CanCookOrdered(State, Rules, Helper(0), kitchen) && PendingPlotOrder(Buildings.Anchor(kitchen)) == null)
                    return Enqueue(new AvatarOrder { Kind = kind, CellIndex = Buildings.Anchor(kitchen), CropId = cropId });
                return false;
            }
            if (kind == AvatarOrderKind.Quarry) {
                BuildingState shed = Buildings.At(cellIndex);
                // A quarry order on a shed is settled here. On any other building it is refused
                // below, and on open ground it falls through to the rock case.
                if (shed != null && shed.Type == "quarry_shed") {
                    if (shed.Stage == BuildingStage.Done && !shed.Demolish && PendingPlotOrder(Buildings.Anchor(shed)) == null)
                        return Enqueue(new AvatarOrder { Kind = kind, CellIndex = Buildings.Anchor(shed) });
                    return false;
                }
            }
            // No other order kind targets a building cell.
            if (cell.BuildingId != null) return false;
            if (kind == AvatarOrderKind.Quarry) {
                int? anchor = cell.Resource?.Anchor;
                // A multi-cell rock is ordered through its anchor, so one order covers the whole
                // block.
                if (anchor != null && anchor.Value != cellIndex) return OrderAvatar(anchor.Value, kind, cropId);
            }
            if ((kind == AvatarOrderKind.Weed || kind == AvatarOrderKind.Plow || kind == AvatarOrderKind.Plant || kind == AvatarOrderKind.Water || kind == AvatarOrderKind.PlantTree)
                && !FarmLand.Owned(State, Rules, cellIndex)) return false;
            bool allowed;
            switch (kind) {
                case AvatarOrderKind.Claim:
                    allowed = cell.Land == Land.Wild && FarmLand.CanBuy(State, Rules)
                        && !Rules.InBorder(cellIndex % Rules.Grid.Width, cellIndex / Rules.Grid.Width)
                        && !State.AvatarOrders.Exists(o => o.Kind == AvatarOrderKind.Claim);
                    break;
                case AvatarOrderKind.Clear:
                    allowed = cell.Land == Land.Claimed && cell.Resource == null;
                    break;
                case AvatarOrderKind.Fell:
                    allowed = (cell.Land == Land.Claimed || cell.Land == Land.Clear) && cell.Resource?.Kind == ResourceKind.Tree && cell.Resource.Stage >= 0;
                    break;
                case AvatarOrderKind.RemoveStump:
                    // Stage -1 is a stump: Fell needs a standing tree (>= 0), RemoveStump needs
                    // -1.
                    allowed = (cell.Land == Land.Claimed || cell.Land == Land.Clear) && cell.Resource?.Kind == ResourceKind.Tree && cell.Resource.Stage == -1;
                    break;
                case AvatarOrderKind.Quarry:
                    allowed = cell.Land == Land.Claimed && cell.Resource?.Kind == ResourceKind.Quarry && QuarryClaimed(cell.Resource);
                    break;
                case AvatarOrderKind.Weed:
                    allowed = cell.Land == Land.Clear && cell.Weeds;
                    break;
                case AvatarOrderKind.Plow:
                    allowed = cell.Land == Land.Clear && !cell.Weeds && cell.Crop == null && cell.Soil == Soil.Untilled;
                    break;
                case AvatarOrderKind.Plant:
                    allowed = cell.Land == Land.Clear && !cell.Weeds && cell.Crop == null && cell.Soil == Soil.Tilled
                        && State.UnlockedCrops.Contains(cropId ?? "") && HasSeed(cropId);
                    break;
                case AvatarOrderKind.Water:
                    allowed = cell.Crop != null && !cell.Crop.Ready && !cell.Crop.Watered;
                    break;
                case AvatarOrderKind.Harvest:
                    // && binds tighter than ||, so a ripe fruit tree qualifies even with no crop
                    // on the cell.
                    allowed = cell.Crop != null && cell.Crop.Ready || FarmProducers.Ripe(cell.Resource, Rules, FarmSeasons.At(State.SimTime, Rules).Season);
                    break;
                case AvatarOrderKind.Uproot:
                    allowed = cell.Land == Land.Clear && cell.Crop != null;
                    break;
                case AvatarOrderKind.CollectLogs:
                    allowed = (cell.Land == Land.Clear || cell.Land == Land.Claimed) && cell.GroundLogs > 0;
                    break;
                case AvatarOrderKind.RemovePlot:
                    allowed = cell.Land == Land.Clear && cell.Soil == Soil.Tilled && cell.Crop == null && cell.Resource == null;
                    break;
                case AvatarOrderKind.RemovePath:
                    allowed = cell.Land == Land.Clear && cell.Path;
                    break;
                case AvatarOrderKind.PlantTree:
                    allowed = TreeSeedOf(cropId) != null && cell.Land == Land.Clear && !cell.Weeds && cell.Crop == null && cell.Resource == null
                        && SeedCount(cropId) > State.AvatarOrders.FindAll(o => o.Kind == AvatarOrderKind.PlantTree && o.CropId == cropId).Count;
                    break;
                default:
                    allowed = false;
                    break;
            }
            if (!allowed) return false;
            // Path cells accept only RemovePath and CollectLogs.
            if (cell.Path && kind != AvatarOrderKind.RemovePath && kind != AvatarOrderKind.CollectLogs) return false;
            // Non-planting orders record the crop in the cell, or the fruit of the tree, for use
            // when the order finishes.
            string orderCrop = kind == AvatarOrderKind.Plant || kind == AvatarOrderKind.PlantTree
                ? cropId
                : cell.Crop?.CropId ?? Rules.Tree(cell.Resource?.Type)?.Fruit;
            return Enqueue(new AvatarOrder { Kind = kind, CellIndex = cellIndex, CropId = orderCrop });
        }

        public bool OrderAvatarToCat(int helperId) {
            if (Helper(helperId) == null) return false;
            return Enqueue(new AvatarOrder { Kind = AvatarOrderKind.VisitCat, TargetHelperId = helperId });
        }

        private bool Enqueue(AvatarOrder order) {
            if (State.AvatarOrders.Count >= AvatarQueueLimit) return false;
            HelperState avatar = Helper(0);
            // With an empty queue, the avatar's own task is dropped so the first order starts at
            // once. A lifted or just-dropped avatar keeps its state.
            if (State.AvatarOrders.Count == 0 && avatar.Activity != Activity.Lifted && avatar.Activity != Activity.Dropped) ReleaseTask(avatar);
            RecordCare();
            State.AvatarOrders.Add(order);
            // Ordering a cell again clears its player-removed mark.
            if (order.CellIndex >= 0) State.PlayerRemoved.Remove(order.CellIndex);
            ReserveOrders();
            FarmTutorial.Ordered(this, order.Kind);
            return true;
        }

        /// <summary>
        /// Ordered cells get ClaimedBy 0. Any helper holding one (positive id) loses its task, so
        /// helpers never work a cell the avatar is ordered to.
        /// </summary>
        private void ReserveOrders() {
            foreach (AvatarOrder order in State.AvatarOrders) {
                if (order.CellIndex < 0) continue;
                CellState cell = State.Cells[order.CellIndex];
                if (cell.ClaimedBy > 0) {
                    HelperState holder = Helper(cell.ClaimedBy);
                    if (holder != null) ReleaseTask(holder);
                }
                cell.ClaimedBy = 0;
            }
        }

        private void ReleaseOrderCell(int index) {
            if (index < 0) return;
            // Another order still on this cell keeps it reserved. Otherwise a cell still at 0 goes
            // back to -1.
            foreach (AvatarOrder order in State.AvatarOrders) if (order.CellIndex == index) return;
            if (State.Cells[index].ClaimedBy == 0) State.Cells[index].ClaimedBy = -1;
        }

        public bool CancelLastOrder() {
            // On an empty queue this passes -1, which CancelOrderAt refuses.
            return CancelOrderAt(State.AvatarOrders.Count - 1);
        }

        public bool CancelPlotOrder(int cellIndex) {
            if (cellIndex < 0) return false;
            if (IsHouseCell(cellIndex)) cellIndex = HouseAnchor;
            for (int i = 0; i < State.AvatarOrders.Count; i++) {
                if (State.AvatarOrders[i].CellIndex == cellIndex) return CancelOrderAt(i);
            }
            return false;
        }

        private bool CancelOrderAt(int index) {
            if (index < 0) return false;
            AvatarOrder order = State.AvatarOrders[index];
            // The house job is dropped only when the player started it with this order's colour
            // token.
            if (order.Kind == AvatarOrderKind.Paint && (State.House.Job?.ByPlayer ?? false) && State.House.Job.Token == order.CropId) State.House.Job = null;
            int cellIndex = order.CellIndex;
            if (order.Kind == AvatarOrderKind.Paint) RefundPaint();
            State.AvatarOrders.RemoveAt(index);
            // Only the head order can be in progress, so only then is the avatar's task released.
            if (index == 0 && Helper(0).Ordered) {
                ReleaseTask(Helper(0));
                Helper(0).Ordered = false;
            }
            ReleaseOrderCell(cellIndex);
            return true;
        }

        private void RefundPaint() {
            ReturnPaint();
        }

        /// <summary>
        /// The queue must not be empty, since the head order is removed. An impossible order
        /// refunds paint and shows a "?" reaction for 0.6 s.
        /// </summary>
        private void FinishOrder(HelperState h, bool impossible = false) {
            if (impossible && State.AvatarOrders[0].Kind == AvatarOrderKind.Paint) RefundPaint();
            int cellIndex = State.AvatarOrders[0].CellIndex;
            State.AvatarOrders.RemoveAt(0);
            h.Ordered = false;
            ReleaseTask(h);
            ReleaseOrderCell(cellIndex);
            // Re-reserving after the removal keeps the remaining orders' cells held.
            ReserveOrders();
            if (impossible) {
                h.Phase = HelperPhase.Reaction;
                h.Reaction = "?";
                h.PhaseTimer = 0.6;
            }
        }

        #endregion

        #region Lifting and walkable ground

        public bool Lift(int id) {
            HelperState helper = Helper(id);
            if (helper == null || helper.Activity == Activity.Lifted) return false;
            ReleaseTask(helper);
            helper.Ordered = false;
            helper.Reaction = null;
            helper.Activity = Activity.Lifted;
            FarmAchievements.Check(State, Rules, "lift");
            return true;
        }

        public bool Drop(int id, float x, float y) {
            HelperState helper = Helper(id);
            // A drop is valid only for a lifted helper at finite coordinates.
            if (helper == null || helper.Activity != Activity.Lifted || !FarmRules.Finite(x) || !FarmRules.Finite(y)) return false;
            RecordCare();
            // Mediation sees the raw drop point before it is clamped.
            MigrationMediation(helper, x, y);
            helper.Position = ClampDrop(x, y);
            helper.Activity = Activity.Dropped;
            helper.PhaseTimer = DroppedSeconds;
            foreach (HelperState other in State.Helpers) {
                // Every helper on the ground within one cell of the drop point is a mediation
                // chance. Lifted helpers are ignored.
                if (other.Id == id || other.Activity == Activity.Lifted || Vec2.Distance(helper.Position, other.Position) > 1f) continue;
                // The list keeps the latest 16, dropping the oldest first.
                if (State.MediationOpportunities.Count == 16) State.MediationOpportunities.RemoveAt(0);
                State.MediationOpportunities.Add(new MediationOpportunity { A = id, B = other.Id, Time = State.SimTime });
            }
            return true;
        }

        /// <summary>
        /// Returns the nearest point on any walkable rectangle. With no ground rectangles it
        /// returns the default Vec2.
        /// </summary>
        public Vec2 ClampDrop(float x, float y) {
            Vec2 best = default(Vec2);
            double bestDistance = double.MaxValue;
            foreach (GroundObstacle area in ground) {
                float cx = Math.Max(area.MinX, Math.Min(area.MaxX, x));
                float cy = Math.Max(area.MinY, Math.Min(area.MaxY, y));
                double distance = (double)(cx - x) * (cx - x) + (double)(cy - y) * (cy - y);
                if (distance < bestDistance) { bestDistance = distance; best = new Vec2(cx, cy); }
            }
            return best;
        }

        public bool Walkable(float x, float y) {
            // Cells are centred on whole coordinates, so width 8 spans -0.5 to 7.5.
            if (x < -0.5f || y < -0.5f || x > Rules.Grid.Width - 0.5f || y > Rules.Grid.Height - 0.5f) return false;
            foreach (GroundObstacle solid in solidGround) {
                // The comparisons are strict, so a point exactly on an obstacle edge counts as
                // walkable.
                if (x > solid.MinX && x < solid.MaxX && y > solid.MinY && y < solid.MaxY) return false;
            }
            return true;
        }

        internal void EvictFromFootprint(BuildingState b) {
            // Paths, bridge segments, gates and unrotated tables leave helpers in place. && binds
            // tighter than ||, so the rotation test applies only to tables.
            if (b.Type == "path" || b.Type == "bridge_segment" || b.Type == "fence_gate" || b.Type == "table" && b.Rotation == 0) return;
            // Origin is a cell centre, so the footprint starts half a cell before it.
            float minX = b.Origin.X - 0.5f, minY = b.Origin.Y - 0.5f;
            float maxX = minX + b.Width(Rules), maxY = minY + b.Height(Rules);
            foreach (HelperState helper in State.Helpers) {
                if (helper.Activity == Activity.Lifted) continue;
                if (helper.Position.X > minX && helper.Position.X < maxX && helper.Position.Y > minY && helper.Position.Y < maxY) {
                    helper.Position = ClampDrop(helper.Position.X, helper.Position.Y);
                    // The helper was moved, so its path is marked invalid.
                    if (helper.Path != null) helper.Path.Valid = false;
                }
            }
        }

        public void SetGroundObstacles(IReadOnlyList<GroundObstacle> values) {
            obstacles.Clear();
            foreach (GroundObstacle value in values) obstacles.Add(value);
            RebuildNavigation();
        }

        /// <summary>
        /// Obstacle edges, clamped to the map, split it into a grid of rectangles; those whose
        /// centre is walkable are kept. Walkable reads solidGround, so that list must be current
        /// first. Edge values that repeat give zero-size rectangles, which are skipped. One
        /// obstacle 2..4 by 1..3 on an 8x6 map gives 3x3 rectangles, minus the middle one: 8.
        /// </summary>
        private void RebuildDropGround() {
            float right = Rules.Grid.Width - 0.5f, bottom = Rules.Grid.Height - 0.5f;
            List<float> xs = new List<float> { -0.5f, right };
            List<float> ys = new List<float> { -0.5f, bottom };
            foreach (GroundObstacle solid in solidGround) {
                xs.Add(Math.Max(-0.5f, Math.Min(right, solid.MinX)));
                xs.Add(Math.Max(-0.5f, Math.Min(right, solid.MaxX)));
                ys.Add(Math.Max(-0.5f, Math.Min(bottom, solid.MinY)));
                ys.Add(Math.Max(-0.5f, Math.Min(bottom, solid.MaxY)));
            }
            xs.Sort();
            ys.Sort();
            ground.Clear();
            for (int j = 1; j < ys.Count; j++) {
                for (int i = 1; i < xs.Count; i++) {
                    if (xs[i] > xs[i - 1] && ys[j] > ys[j - 1] && Walkable((xs[i] + xs[i - 1]) * 0.5f, (ys[j] + ys[j - 1]) * 0.5f))
                        ground.Add(new GroundObstacle(xs[i - 1], ys[j - 1], xs[i], ys[j]));
                }
            }
        }

        public void AddGroundObstacles(IReadOnlyList<GroundObstacle> values) {
            // The old obstacles are copied first, because SetGroundObstacles clears that list
            // before reading the new values.
            List<GroundObstacle> all = new List<GroundObstacle>(obstacles);
            foreach (GroundObstacle value in values) all.Add(value);
            SetGroundObstacles(all);
        }

        #endregion
    }
}
