using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraVik.Core
{
    public sealed partial class FarmSimulation
    {
        /// <summary>
        /// Crosses water. Legs on the farm use Move, and legs off the farm go in straight lines
        /// through the rim of the islet nearest the off-farm end. State.Islets must hold at least
        /// one islet. The method returns true only once the cat stands on the target. A cat
        /// starting on the farm reaches the rim and bridges on within the same tick.
        /// </summary>
        bool MigrationMove(HelperState h, Vec2 target, double dt)
        {
            var fromFarm = OnFarm(h.Position);
            var toFarm = OnFarm(target);
            if (fromFarm && toFarm) return Move(h, target, dt);
            var offFarm = fromFarm ? target : h.Position;
            IsletState near = null;
            var best = float.MaxValue;
            foreach (var island in State.Islets)
            {
                var distance = Vec2.Distance(offFarm, island.Rim);
                if (distance < best) { best = distance; near = island; }
            }
            var rim = near.Rim;
            if (fromFarm && !Move(h, rim, dt)) return false;
            if (toFarm)
            {
                if (!BridgeStep(h, rim, dt)) return false;
                return Move(h, target, dt);
            }
            return BridgeStep(h, target, dt);
        }

        bool OnFarm(Vec2 p)
        {
            // Cells are centred on whole coordinates, so the farm spans half a cell past the outer
            // centres. With Width 20, X runs from -0.5 to 19.5.
            return p.X >= -0.5f && p.Y >= -0.5f &&
                p.X <= State.Width - 0.5f && p.Y <= State.Height - 0.5f;
        }

        bool BridgeStep(HelperState h, Vec2 target, double dt)
        {
            Face(h, target);
            var distance = Vec2.Distance(h.Position, target);
            var step = (float)(Rules.Helper.WalkSpeed * dt *
                FarmInjuries.Speed(Rules, h));
            // Snapping when within one step avoids overshoot and a division by a zero distance.
            h.Position = distance <= step ? target :
                h.Position + (target - h.Position) * (step / distance);
            return distance <= step;
        }

        bool UpdateMigration(HelperState h, double dt)
        {
            if (!MigrationEnabled || !FarmMigration.Resident(h)) return false;
            int stage;
            // Negative stages drive the dream of leaving. -2 plays the dream reaction and -3 walks
            // to the nearest rim, then frees the task. Any other negative stage walks to
            // Brain.Scratch.Target, then starts the dream. Leaving the expected phase drops the
            // sequence.
            if (migrationStage.TryGetValue(h.Id, out stage) && stage < 0)
            {
                if (stage == -2)
                {
                    if (h.Phase != HelperPhase.Reaction)
                    {
                        migrationStage.Remove(h.Id);
                        return false;
                    }
                    h.PhaseTimer -= dt;
                    if (h.PhaseTimer > 0) return true;
                    var nearest = State.Islets.OrderBy(i => Vec2.Distance(
                        h.Position, i.Rim)).First();
                    h.Reaction = null;
                    BeginLeg(h, HelperPhase.BrainWalk,
                        ClampDrop(nearest.Rim.X, nearest.Rim.Y));
                    h.Brain.Scratch.Target =
                        ClampDrop(nearest.Rim.X, nearest.Rim.Y);
                    migrationStage[h.Id] = -3;
                    return true;
                }
                if (h.Phase != HelperPhase.BrainWalk)
                {
                    migrationStage.Remove(h.Id);
                    return false;
                }
                if (MigrationMove(h, h.Brain.Scratch.Target, dt))
                {
                    if (stage == -3)
                    {
                        migrationStage.Remove(h.Id);
                        ReleaseTask(h);
                        return true;
                    }
                    var island = State.Islets.OrderBy(i => Vec2.Distance(
                        h.Position, i.Rim)).First();
                    Face(h, island.Landing);
                    BrainReaction(h, "dream-of-leaving",
                        Rules.Migration.DreamSeconds);
                    h.Activity = Activity.Idle;
                    migrationStage[h.Id] = -2;
                }
                return true;
            }
            // Positive stages work as follows: 0 fetches wood from storage, 1 hammers at the
            // bridge front, 3 delivers a carried load, and 4 walks to the rim and gives up the
            // task. A missing entry reads as 0.
            var bridge = FarmMigration.Project(State);
            if (bridge == null || !bridge.Group.Contains(h.Id)) return false;
            var carrying = h.Task?.Type == TaskType.Bridge;
            // Returning false hands the cat back to the normal update, and cats that are not
            // carrying are handed back at once.
            if (bridge.Paused)
            {
                // While the bridge is paused, carriers finish at the rim and put their load away.
                if (carrying)
                {
                    if (!MigrationMove(h, State.Islets[bridge.Islet].Rim, dt))
                        return true;
                    ReleaseTask(h);
                    migrationStage.Remove(h.Id);
                    if (h.Carrying != null) BeginStorage(h);
                }
                return false;
            }
            if (carrying && stage == 3)
            {
                h.Activity = Activity.CarryLog;
                if (!MigrationMove(h, BridgeFront(bridge), dt)) return true;
                if (h.Carrying != null)
                {
                    // The load counts in both the wood statistics and the bridge stock.
                    State.Stats["wood"].Stored += h.Carrying.Count;
                    bridge.Wood += h.Carrying.Count;
                    h.Carrying = null;
                    FarmCarry.Next(h);
                }
                ReleaseTask(h);
                migrationStage.Remove(h.Id);
                return true;
            }
            if (carrying && stage == 4)
            {
                h.Activity = Activity.Walk;
                if (!MigrationMove(h, State.Islets[bridge.Islet].Rim, dt))
                    return true;
                ReleaseTask(h);
                migrationStage.Remove(h.Id);
                return true;
            }
            if (!carrying)
            {
                // Only a free, rested cat with nothing carried, Hunger of at least 55,
                // ResolutionAvailable true and no need to sleep volunteers.
                if (h.Phase != HelperPhase.Free || h.Carrying != null ||
                    h.Energy <= Rules.Helper.TiredBelow || h.Brain.Hunger < 55 ||
                    !FarmSocial.ResolutionAvailable(h) ||
                    BrainRhythm.ShouldSleep(State, h, Clock)) return false;
                // A short supply is felled before a cat begins hauling it.
                if (bridge.Built < bridge.Segments &&
                    bridge.Wood < Rules.Migration.SegmentWood &&
                    (State.Inventory["wood"] <= Rules.Migration.StorageKeep ||
                        State.MigrationWoodTaken >= State.MigrationWoodBudget))
                    return BeginMigrationFelling(h);
                // The volunteer has no Bridge task yet, so it is not in this count.
                var carrier = 0;
                foreach (var helper in State.Helpers)
                    if (helper.Task?.Type == TaskType.Bridge) carrier++;
                // At most two cats work on an unfinished bridge at a time.
                if (bridge.Built < bridge.Segments && carrier >= 2) return false;
                h.Task = new HelperTask { Type = TaskType.Bridge, CellIndex = -1 };
                // A finished bridge goes to departure, where stages 0 and 1 both mean the bundle
                // is still to fetch. An unfinished bridge sends the cat for wood unless one
                // segment's worth is already there.
                stage = bridge.Built == bridge.Segments ||
                    bridge.Wood < Rules.Migration.SegmentWood ? 0 : 1;
                migrationStage[h.Id] = stage;
            }
            else if (!migrationStage.TryGetValue(h.Id, out stage)) stage = 0;
            h.Running = false;
            h.Activity = Activity.Walk;
            if (bridge.Built == bridge.Segments) return UpdateDeparture(h, bridge, dt);
            if (stage == 0)
            {
                if (!MigrationMove(h, Rules.Places.Storage.ToVec2(), dt)) return true;
                FarmMigration.TakeWood(State, Rules, bridge);
                migrationStage[h.Id] = 1;
                return true;
            }
            var target = BridgeFront(bridge);
            // Alternate group members stand 0.15 to either side of the front so two workers do not
            // overlap.
            target += new Vec2(0,
                bridge.Group.IndexOf(h.Id) % 2 == 0 ? -0.15f : 0.15f);
            if (!MigrationMove(h, target, dt)) return true;
            Face(h, State.Islets[bridge.Islet].Landing);
            h.Activity = Activity.Hammer;
            FarmMigration.Work(State, Rules, bridge, dt * CatWorkSpeed(h));
            // Once the stock drops below one segment, the worker leaves through stage 4 and a
            // later volunteer fetches more.
            if (bridge.Wood < Rules.Migration.SegmentWood &&
                bridge.Built < bridge.Segments)
                migrationStage[h.Id] = 4;
            return true;
        }

        bool BeginMigrationFelling(HelperState h)
        {
            var best = -1;
            var distance = float.MaxValue;
            for (var i = 0; i < State.Cells.Count; i++)
            {
                var c = State.Cells[i];
                // An eligible cell is unclaimed, unbuilt, not a path, on claimed or meadow land,
                // and holds ground logs or a tree of stage 1 or more. The nearest one wins, and
                // ground logs are carried rather than a tree felled.
                if (c.ClaimedBy >= 0 || c.BuildingId != null || c.Path ||
                    (c.Land != Land.Claimed && c.Land != Land.Clear) ||
                    (c.GroundLogs <= 0 && (c.Resource?.Kind != ResourceKind.Tree ||
                        c.Resource.Stage < 1))) continue;
                var d = Vec2.Distance(h.Position, CellPosition(i));
                if (d < distance) { distance = d; best = i; }
            }
            // With no such cell the volunteer does nothing this tick.
            if (best < 0) return false;
            var cell = State.Cells[best];
            h.Task = new HelperTask
            {
                Type = cell.GroundLogs > 0 ? TaskType.CollectLog :
                    TaskType.Fell,
                CellIndex = best,
                CropId = "wood",
                MigrationWood = true
            };
            // Claiming the cell keeps other cats off it until the task is released.
            cell.ClaimedBy = h.Id;
            BeginLeg(h, HelperPhase.ToCell, CellPosition(best));
            return true;
        }

        bool BeginMigrationDelivery(HelperState h)
        {
            var b = FarmMigration.Project(State);
            // Only a wood load not bound for a building is diverted. This happens only while the
            // bridge is unfinished, unpaused and short of one segment.
            if (!MigrationEnabled || b == null || b.Paused ||
                !b.Group.Contains(h.Id) ||
                h.Carrying?.CropId != "wood" ||
                h.Carrying.DestinationBuildingId != null ||
                b.Wood >= Rules.Migration.SegmentWood ||
                b.Built >= b.Segments) return false;
            h.Task = new HelperTask { Type = TaskType.Bridge, CellIndex = -1 };
            migrationStage[h.Id] = 3;
            // The Free phase lets UpdateMigration pick the cat up at stage 3.
            h.Phase = HelperPhase.Free;
            return true;
        }

        bool UpdateDeparture(HelperState h, BridgeState b, double dt)
        {
            var island = State.Islets[b.Islet];
            // Each cat first takes one spare food bundle from storage.
            if (!b.Bundled.Contains(h.Id))
            {
                if (!MigrationMove(h, Rules.Places.Storage.ToVec2(), dt)) return true;
                // The bundle comes from the first crop in rule order whose stock exceeds both
                // FoodKeep and the number of residents staying. For example, with FoodKeep 2, 10
                // residents and 4 leaving, a crop needs 7 or more and keeps 6.
                foreach (var crop in Rules.Crops)
                    if (State.Inventory[crop.Id] >
                        Math.Max(Rules.Migration.FoodKeep, Residents - b.Group.Count))
                    {
                        State.Inventory[crop.Id]--;
                        State.Stats[crop.Id].Delivered++;
                        int current;
                        b.Bundles.TryGetValue(crop.Id, out current);
                        b.Bundles[crop.Id] = current + 1;
                        break;
                    }
                // The cat is marked even when no crop qualified, so it never returns to storage
                // for a second try.
                b.Bundled.Add(h.Id);
                migrationStage[h.Id] = 1;
            }
            // Each cat waits in line until the one ahead has crossed.
            var ranked = b.Group.IndexOf(h.Id);
            if (b.Crossed.Contains(h.Id)) { h.Activity = Activity.Idle; return true; }
            // Waiting cats line up 0.3 apart along Y by rank, so the queue does not pile on one
            // spot.
            if (ranked > 0 && !b.Crossed.Contains(b.Group[ranked - 1]))
            {
                MigrationMove(h, island.Rim + new Vec2(0, ranked * 0.3f), dt);
                h.Activity = Activity.Carry;
                return true;
            }
            migrationStage.TryGetValue(h.Id, out var stepped);
            // Stages 0 and 1 mean the rim is not reached yet. Reaching it sets stage 2 and zeroes
            // PhaseTimer for the wave.
            if (stepped <= 1)
            {
                if (!MigrationMove(h, island.Rim, dt)) { h.Activity = Activity.Carry; return true; }
                migrationStage[h.Id] = 2;
                h.PhaseTimer = 0;
            }
            // The leader waves at the rim before crossing.
            if (h.Id == b.Leader && h.PhaseTimer < Rules.Migration.WaveSeconds)
            {
                h.PhaseTimer += dt;
                h.Activity = Activity.Idle;
                h.Reaction = "wave";
                Face(h, Rules.Places.Storage.ToVec2());
                return true;
            }
            h.Reaction = null;
            // A cat counts as crossed only on reaching the landing, which lets the next in line
            // go.
            if (MigrationMove(h, island.Landing, dt))
                b.Crossed.Add(h.Id);
            h.Activity = Activity.Carry;
            return true;
        }

        void FinishMigration()
        {
            var b = FarmMigration.Project(State);
            // This runs only once every group member has crossed.
            if (b == null || b.Crossed.Count != b.Group.Count) return;
            // The ordinal sorted copy keeps the stock's key order independent of culture.
            var colony = new ColonyState
            {
                Id = State.Colonies.Count + 1,
                Islet = b.Islet,
                AppearanceSeed = State.AppearanceSeed,
                Name = FarmPanelModel.Name(b.Leader),
                Founded = State.SimTime,
                Stock = new SortedDictionary<string, int>(b.Bundles,
                        StringComparer.Ordinal)
            };
            // Each cat leaves State.Helpers here, after its task is released and its load stored.
            foreach (var id in b.Group)
            {
                var h = Helper(id);
                ReleaseTask(h);
                FarmCarry.StoreAll(State, h, false);
                h.Reaction = null;
                h.Position = State.Islets[b.Islet].Landing;
                colony.Cats.Add(h);
                State.Helpers.Remove(h);
                migrationStage.Remove(id);
                // Their quarrels and favours do not cross the water.
                FarmSocial.Release(State, id, false);
            }
            FarmColonies.Found(State, Rules, colony);
            b.Founded = true;
            State.Islets[b.Islet].State = IsletStatus.Colony;
            State.Colonies.Add(colony);
            // Pending resolutions, sulks and visit orders naming a departed cat are dropped.
            State.Resolutions.RemoveAll(p => b.Group.Contains(p.A) ||
                b.Group.Contains(p.B));
            State.Sulks.RemoveAll(p => b.Group.Contains(p.A) || b.Group.Contains(p.B));
            State.AvatarOrders.RemoveAll(o => o.Kind == AvatarOrderKind.VisitCat &&
                b.Group.Contains(o.TargetHelperId));
            // Homes are reconciled after the population drops.
            FarmHomes.Reconcile(State, Rules);
            FarmAchievementEvents.PopulationChanged(State);
            FarmAchievements.Check(State, Rules, "secondIsland");
            Emit("colony_founded", FarmText.Format("message.colony_founded",
                FarmColonies.Name(colony)), b.Leader, null);
        }

        public int PathPlanCount { get; private set; }
        public int PathPlannerCalls => paths.SearchCount;
        public int PathFallbackCount { get; private set; }
        public int PathBlockedCount { get; private set; }
        public long PathExpandedNodes => paths.ExpandedCount;
        public double PathPlanningMilliseconds { get; private set; }

        internal void RebuildNavigation()
        {
            developedAt = double.NegativeInfinity;
            solidGround.Clear();
            unreachableWork.Clear();
            solidGround.AddRange(obstacles);
            AddPlaceGround(Rules.Places.House);
            AddPlaceGround(Rules.Places.Storage);
            // Finished ponds use their own obstacle shapes, cached on first use. Every other
            // building, unfinished ponds included, blocks its whole footprint unless it is a path,
            // a bridge segment, a gate or a table with rotation 0. The origin is a cell centre,
            // hence the half-cell offsets.
            foreach (var building in State.Buildings)
                if (FarmPonds.Is(building.Type) && building.Stage == BuildingStage.Done)
                {
                    if (building.PondGeometry == null) FarmPonds.Cache(State, Rules, building);
                    solidGround.AddRange(building.PondGeometry.Obstacles);
                }
                else if (building.Type != "path" && building.Type != "bridge_segment" &&
                    building.Type != "fence_gate" &&
                    (building.Type != "table" || building.Rotation != 0))
                    solidGround.Add(new GroundObstacle(
                        building.Origin.X - 0.5f, building.Origin.Y - 0.5f,
                        building.Origin.X + building.Width(Rules) - 0.5f,
                        building.Origin.Y + building.Height(Rules) - 0.5f));
            // The planner is sized once from Rules.Grid and reused, so later rebuilds only replace
            // its obstacles.
            if (paths == null)
                paths = new FarmPathPlanner(Rules.Grid.Width, Rules.Grid.Height);
            paths.SetObstacles(solidGround);
            RefreshNavigationSpeeds();
            RebuildDropGround();
        }
        internal void RefreshNavigationSpeeds()
        {
            paths.SetSpeeds(Buildings);
            // Bumping the version makes every route replan on its next FollowPath call.
            navigationVersion++;
        }
        private void AddPlaceGround(PlacePosition place)
        {
            var ix0 = float.MaxValue; var iy0 = float.MaxValue;
            var ix1 = float.MinValue; var iy1 = float.MinValue;
            // Only built cells of the place count, and the block is their bounding box, gaps
            // included. With no built cell the minimum stays above the maximum and nothing is
            // added.
            foreach (var cell in place.Cells())
            {
                if (!State.InBounds((int)cell.X, (int)cell.Y) ||
                    State.Cells[(int)cell.Y * State.Width + (int)cell.X].Land
                        != Land.Built) continue;
                ix0 = Math.Min(ix0, cell.X - 0.5f); iy0 = Math.Min(iy0, cell.Y - 0.5f);
                ix1 = Math.Max(ix1, cell.X + 0.5f); iy1 = Math.Max(iy1, cell.Y + 0.5f);
            }
            if (ix0 <= ix1) solidGround.Add(new GroundObstacle(ix0, iy0, ix1, iy1));
        }

        void PlanPath(HelperState h, Vec2 target)
        {
            var timing = System.Diagnostics.Stopwatch.GetTimestamp();
            var path = h.Path;
            path.Points.Clear();
            path.Next = 0;
            path.Target = target;
            path.Version = navigationVersion;
            path.Age = 0;
            path.Valid = true;
            path.Blocked = false;
            PathPlanCount++;
            var from = h.Position;
            // When the planner reports an outside point for the start, the route goes there first.
            if (paths.Front(from, out var outside))
            {
                path.Points.Add(outside);
                from = outside;
            }
            // The start then snaps onto the outdoor boundary, and that point is added only if it
            // differs.
            var fromOnBoundary = paths.OutdoorBoundary(from, out var leaveUsed);
            if (fromOnBoundary && Vec2.Distance(from, leaveUsed) > 0)
            {
                path.Points.Add(leaveUsed);
                from = leaveUsed;
            }
            var hasFront = paths.Front(target, out var outsideTarget);
            var targetBoundary = paths.OutdoorBoundary(
                hasFront ? outsideTarget : target, out var enterUsed);
            if (fromOnBoundary && targetBoundary &&
                paths.Plan(from, enterUsed, path.Points))
            {
                // The real target is appended when the search ended at its outside point or at a
                // boundary point apart from it.
                if (hasFront || Vec2.Distance(enterUsed, target) > 0) path.Points.Add(target);
                // Stopwatch ticks are converted to milliseconds as ticks × 1000 / Frequency.
                PathPlanningMilliseconds += (
                    System.Diagnostics.Stopwatch.GetTimestamp() - timing) * 1000.0 /
                    System.Diagnostics.Stopwatch.Frequency;
                return;
            }
            path.Points.Clear();
            // A blocked route keeps no points, and FollowPath retries it after one second of age.
            path.Blocked = true;
            PathBlockedCount++;
            PathPlanningMilliseconds += (
                    System.Diagnostics.Stopwatch.GetTimestamp() - timing) * 1000.0 /
                    System.Diagnostics.Stopwatch.Frequency;
            if (h.Ordered && State.AvatarOrders.Count > 0) { FinishOrder(h, true); return; }
            if (h.Task != null)
            {
                // The task cell is marked unreachable for 5 simulated seconds, and the brain
                // decides again half a second later.
                unreachableWork[h.Task.CellIndex] = State.SimTime + 5;
                ReleaseTask(h);
                if (h.Brain != null) h.Brain.NextDecision = State.SimTime + 0.5;
            }
        }

        bool FollowPath(HelperState h, Vec2 target, float step, double dt)
        {
            // Zero distance is tested exactly because arrival always snaps onto the target.
            if (Vec2.Distance(h.Position, target) == 0) return true;
            if (h.Path == null) h.Path = new HelperPath();
            var path = h.Path;
            path.Age += dt;
            // A cat guiding or chasing a visitor still walks on a current route.
            var dynamicRoute = h.Phase == HelperPhase.Fighting ||
                (h.Phase == HelperPhase.OrderWalk && State.AvatarOrders.Count > 0 &&
                State.AvatarOrders[0].Kind == AvatarOrderKind.VisitCat);
            // Routes that follow a moving cat are rebuilt at most every 0.5 s of path age, and
            // PlanPath resets Age to 0. Epsilon absorbs rounding in the summed dt.
            var routeTick = !dynamicRoute || path.Age + Epsilon >= 0.5;
            // The comparison is exact, so any shift made outside this method, however small,
            // forces a fresh route from the new spot.
            var displaced = path.ExpectedPosition.X != h.Position.X ||
                path.ExpectedPosition.Y != h.Position.Y;
            // && binds tighter than ||, so a moved target triggers a replan only on a route tick,
            // while every other listed condition replans at once. The tolerance is 0.05 for routes
            // that follow a moving cat and 0.001 otherwise.
            if (!path.Valid || path.Version != navigationVersion || displaced ||
                Vec2.Distance(path.Target, target) >
                (dynamicRoute ? 0.05f : 0.001f) && routeTick ||
                path.Blocked && path.Age >= 1)
                PlanPath(h, target);
            if (path.Blocked)
            {
                // Updating the expected position keeps a blocked cat standing still from counting
                // as displaced. It then waits for the one-second retry instead of replanning every
                // tick.
                path.ExpectedPosition = h.Position;
                return false;
            }
            // The points ran out short of the target, so the route is replanned, throttled the
            // same way.
            if (path.Next == path.Points.Count && routeTick)
                PlanPath(h, target);
            // Leftover step carries past each reached waypoint, so one tick can pass several.
            // Snapping onto each waypoint lets the exact equality at the end succeed.
            while (path.Next < path.Points.Count)
            {
                var b = path.Points[path.Next];
                Face(h, b);
                var distance = Vec2.Distance(h.Position, b);
                if (distance > step)
                {
                    h.Position += (b - h.Position) * (step / distance);
                    break;
                }
                h.Position = b;
                step -= distance;
                path.Next++;
                if (step <= 0) break;
            }
            path.ExpectedPosition = h.Position;
            Tread(h);
            return Vec2.Distance(h.Position, target) == 0;
        }

        bool BeginStoredMeal(HelperState h)
        {
            foreach (var table in State.Buildings)
            {
                RecipeRules dish = FarmProducers.StoredMeal(State, Rules, table);
                // A table is skipped while another cat is already serving it.
                if (dish == null || State.Helpers.Exists(
                    o => o.CookSite == table.Id)) continue;
                // A skilled cook declares one banquet a day at dinner time
                // when enough cats are free and enough food is stored.
                if (table.Portions == 0 && State.LastBanquetDay != Clock.DayIndex &&
                    BrainRhythm.DinnerTime(State, Clock) &&
                    State.Helpers.Count(i => i.Phase == HelperPhase.Free)
                    >= Rules.Cooking.BanquetMinDiners &&
                    BrainSkills.Tier(Rules, h.Brain, CatJob.Cook) >= 3 &&
                    Rules.Cooking.Recipes.Where(r => r.Station == null)
                        .Sum(r => State.Inventory[r.Id]) >= Rules.Cooking.BanquetPortions)
                {
                    // LastBanquetDay allows one banquet per day across all tables.
                    table.Banquet = true; State.LastBanquetDay = Clock.DayIndex;
                    Emit("banquet", FarmText.Get("message.banquet_tonight"),
                        h.Id, null);
                    BrainSkills.Gain(Rules, h.Brain, CatJob.Cook,
                        Rules.Brain.Skills.CookBanquetXp);
                }
                h.CookSite = table.Id; h.CookDish = dish.Id;
                BeginLeg(h, HelperPhase.ServingPickup, Rules.Places.Storage.ToVec2());
                return true;
            }
            return false;
        }

        bool UpdateStoredMeal(HelperState h, double dt)
        {
            if (h.Phase != HelperPhase.ServingPickup) return false;
            var table = Buildings.Find(h.CookSite);
            if (table == null || table.Demolish || table.Stage != BuildingStage.Done)
            { AbandonKitchen(h); return true; }
            if (!Move(h, Rules.Places.Storage.ToVec2(), dt)) return true;
            // The cat takes only what fits. With TablePortions 6, 4 portions laid and 5 in stock,
            // it takes 2.
            var taken = Math.Min(State.Inventory[h.CookDish],
                Rules.Cooking.TablePortions - table.Portions);
            if (taken <= 0) { AbandonKitchen(h); return true; }
            State.Inventory[h.CookDish] -= taken;
            // Portions leave the stored statistics when picked up.
            State.Stats[h.CookDish].Stored -= taken;
            FarmCarry.Pick(State, Rules, h,
                new CarryingState { CropId = h.CookDish,
                Count = taken }, true);
            h.CookDish = null;
            BeginLeg(h, HelperPhase.ToTable,
                FarmKitchen.ServePoint(Rules, table));
            return true;
        }

        bool BeginStation(HelperState h)
        {
            foreach (var b in State.Buildings)
            {
                var i = Buildings.Anchor(b);
                // An anchor cell already claimed means the station is staffed.
                if (State.Cells[i].ClaimedBy != -1) continue;
                var recipe = FarmProducers.Choose(State, Rules, b);
                if (recipe == null) continue;
                // An idle station locks in the recipe and its ingredients for the next run.
                if (!b.StationActive)
                {
                    b.StationRecipe = recipe.Id;
                    b.StationIngredients = new SortedDictionary<string, int>(
                        FarmProducers.Inputs(State, b, recipe),
                        StringComparer.Ordinal);
                    // A player order for this recipe is now being met, so it is cleared.
                    if (b.StationOrder == recipe.Id) b.StationOrder = null;
                }
                h.Task = new HelperTask { Type = TaskType.RunStation, CellIndex = i,
                    CropId = recipe.Id };
                State.Cells[i].ClaimedBy = h.Id;
                // A running station goes straight back to cooking, while an idle one needs an
                // ingredient run first.
                BeginLeg(h, b.StationActive ? HelperPhase.ToCell :
                    HelperPhase.StationPickup,
                    b.StationActive ? FarmKitchen.FirePoint(Rules, b) :
                        Rules.Places.Storage.ToVec2());
                return true;
            }
            return false;
        }

        public bool OrderStation(int buildingId, string recipeId)
        {
            var b = Buildings.Find(buildingId);
            var recipe = recipeId == null ? null : Rules.Cooking.Dish(recipeId);
            // Ordering the recipe already running, or one whose inputs are unavailable, is
            // refused.
            if (b == null || b.Demolish || b.Stage != BuildingStage.Done ||
                !FarmProducers.Station(b.Type) || recipe == null ||
                recipe.Station != b.Type ||
                (b.StationActive && b.StationRecipe == recipeId) ||
                FarmProducers.Inputs(State, b, recipe) == null) return false;
            b.StationOrder = recipeId;
            RecordCare();
            return true;
        }

        bool UpdateStation(HelperState h, double dt)
        {
            if (h.Task?.Type != TaskType.RunStation) return false;
            var b = Buildings.At(h.Task.CellIndex);
            var recipe = b == null ? null : Rules.Cooking.Dish(b.StationRecipe);
            if (b == null || b.Demolish || b.Stage != BuildingStage.Done ||
                recipe == null || State.Cells[h.Task.CellIndex].ClaimedBy != h.Id)
            { ReleaseTask(h); return true; }
            if (h.Phase == HelperPhase.StationPickup)
            {
                if (!Move(h, Rules.Places.Storage.ToVec2(), dt)) return true;
                // Each trip carries one ingredient, only the amount the station lacks. A shortage
                // in storage abandons the task, and earlier deliveries stay in the station stock.
                foreach (var pair in b.StationIngredients)
                {
                    b.StationStock.TryGetValue(pair.Key, out var have);
                    var missing = pair.Value - have;
                    if (missing <= 0) continue;
                    if (State.Inventory[pair.Key] < missing) { ReleaseTask(h); return true; }
                    State.Inventory[pair.Key] -= missing;
                    State.Stats[pair.Key].Stored -= missing;
                    FarmCarry.Pick(State, Rules, h,
                        new CarryingState { CropId = pair.Key,
                        Count = missing }, true);
                    BeginLeg(h, HelperPhase.StationSupply,
                        FarmKitchen.FirePoint(Rules, b));
                    return true;
                }
                BeginLeg(h, HelperPhase.ToCell, FarmKitchen.FirePoint(Rules, b));
                return true;
            }
            if (h.Phase == HelperPhase.StationSupply)
            {
                if (!Move(h, FarmKitchen.FirePoint(Rules, b), dt)) return true;
                var kept = h.Carrying;
                if (kept != null)
                {
                    b.StationStock.TryGetValue(kept.CropId, out var have);
                    b.StationStock[kept.CropId] = have + kept.Count;
                    // Ingredients held at the station still count as stored until cooking starts.
                    State.Stats[kept.CropId].Stored += kept.Count;
                    h.Carrying = null;
                    FarmCarry.Next(h);
                }
                if (b.StationIngredients.Any(
                    p => !b.StationStock.TryGetValue(p.Key, out var have) ||
                        have < p.Value))
                    BeginLeg(h, HelperPhase.StationPickup,
                        Rules.Places.Storage.ToVec2());
                else BeginLeg(h, HelperPhase.ToCell,
                    FarmKitchen.FirePoint(Rules, b));
                return true;
            }
            if (h.Phase == HelperPhase.ToCell)
            {
                if (!Move(h, FarmKitchen.FirePoint(Rules, b), dt)) return true;
                if (!b.StationActive)
                {
                    // The pantry could have changed while the ingredients
                    // were carried back.
                    if (FarmProducers.OnHand(State, recipe.Id) >= recipe.StockTarget ||
                        b.StationIngredients.Any(p => !b.StationStock.TryGetValue(
                            p.Key, out var have) || have < p.Value))
                    { ReleaseTask(h); return true; }
                    // Starting a run consumes the locked amounts and counts them as delivered.
                    foreach (var pair in b.StationIngredients)
                    {
                        b.StationStock[pair.Key] -= pair.Value;
                        State.Stats[pair.Key].Delivered += pair.Value;
                    }
                    b.StationActive = true;
                }
                h.Phase = HelperPhase.Action; h.Activity = Activity.Cook;
                return true;
            }
            if (h.Phase != HelperPhase.Action) return false;
            h.Activity = Activity.Cook;
            b.StationProgress += dt * CatWorkSpeed(h) *
                BrainSkills.SpeedMultiplier(Rules, h.Brain, CatJob.Cook);
            // Epsilon keeps rounding in the summed dt from adding an extra tick.
            if (b.StationProgress + Epsilon < recipe.WorkSeconds) return true;
            b.StationProgress = 0; b.StationActive = false; b.StationOutput = 1;
            BrainSkills.Gain(Rules, h.Brain, CatJob.Cook,
                Rules.Brain.Skills.CookDishXp);
            // Names ending in juice or jam map to those keys, bread_loaf maps to bread, and
            // everything else to pie. The message fires only when ProducerNotes.Add reports a new
            // key.
            var key = recipe.Id.EndsWith("juice", StringComparison.Ordinal) ? "juice" :
                recipe.Id.EndsWith("jam", StringComparison.Ordinal) ? "jam" :
                recipe.Id == "bread_loaf" ? "bread" : "pie";
            if (State.ProducerNotes.Add(key))
                Emit("first-" + key, FarmText.Get("message.first_" + key), h.Id,
                    recipe.Id, 1);
            groupLastServed[(int)WorkGroup.Kitchen] = State.SimTime;
            ReleaseTask(h);
            return true;
        }

        /// <summary>
        /// A day is 1440 farm minutes. With Day.Seconds 720, 30 s is 60 farm minutes.
        /// </summary>
        double FarmMinutes(double seconds) { return seconds * 1440.0 / Rules.Day.Seconds; }

        ResolutionState Pending(int a, int b)
        {
            return State.Resolutions.Find(p => FarmSocial.Pair(a, b, p.A, p.B));
        }

        void ClearDispute(int a, int b)
        {
            State.Sulks.RemoveAll(p => FarmSocial.Pair(a, b, p.A, p.B));
            State.Resolutions.RemoveAll(p => FarmSocial.Pair(a, b, p.A, p.B));
        }

        void QueueResolutions(FightState fight)
        {
            var queued = new List<ResolutionState>();
            // Every cross-side pair is queued with the lower id in A.
            foreach (var a in fight.SideA)
                foreach (var b in fight.SideB)
                    queued.Add(new ResolutionState { A = Math.Min(a, b),
                        B = Math.Max(a, b), Since = State.SimTime });
            // Pairs with the lowest FarmSocial.Get value come first, and id ties keep the order
            // fixed.
            queued.Sort((a, b) =>
            {
                var warmth = FarmSocial.Get(State, Rules, a.A, a.B)
                    .CompareTo(FarmSocial.Get(State, Rules, b.A, b.B));
                if (warmth == 0) warmth = a.A.CompareTo(b.A);
                return warmth != 0 ? warmth : a.B.CompareTo(b.B);
            });
            // Only the first ResolvePairs are queued. Each replaces any earlier entry for the same
            // pair, which restarts Since.
            for (var i = 0; i < Math.Min(Rules.Social.ResolvePairs, queued.Count); i++)
            {
                var p = queued[i];
                State.Resolutions.RemoveAll(old => FarmSocial.Pair(
                    p.A, p.B, old.A, old.B));
                State.Resolutions.Add(p);
            }
        }

        double SulkTaskPenalty(HelperState h, Vec2 cell)
        {
            var penalty = 0.0;
            // Each active sulk adds AvoidPenalty once if the cell is near the other cat or near
            // that cat's task cell. A sulk whose other cat Helper cannot find adds nothing.
            foreach (var sulk in State.Sulks)
                if (sulk.Until > State.SimTime &&
                    (sulk.A == h.Id || sulk.B == h.Id))
                {
                    var other = Helper(sulk.A == h.Id ? sulk.B : sulk.A);
                    if (other == null) continue;
                    if (Vec2.Distance(cell, other.Position) <=
                            Rules.Social.AvoidCells ||
                        other.Task != null && Vec2.Distance(cell,
                            CellPosition(other.Task.CellIndex)) <=
                            Rules.Social.AvoidCells) penalty +=
                        Rules.Social.AvoidPenalty;
                }
            return penalty;
        }
    }
}
