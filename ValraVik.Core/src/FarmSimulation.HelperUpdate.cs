using System;
using System.IO;
using System.Linq;

namespace ValraVik.Core {
    public sealed partial class FarmSimulation {
        /// <summary>
        /// Runs one tick for a helper. Each Update* handler that returns true has taken over the
        /// helper for this tick, so their order sets priority: social and meeting events outrank
        /// care, trips and visitors, and all of them outrank arrival, shift rules, buildings and
        /// the phase switch.
        /// </summary>
        void UpdateHelper(HelperState h, double dt) {
            // A lifted helper is frozen: no timers, needs or orders advance until it leaves this
            // state.
            if (h.Activity == Activity.Lifted) {
                return;
            }
            // A dropped helper waits out PhaseTimer, then falls through as Free/Idle on the same
            // tick instead of losing a tick.
            if (h.Activity == Activity.Dropped) {
                h.PhaseTimer -= dt;
                if (h.PhaseTimer > Epsilon) {
                    return;
                }
                h.Phase = HelperPhase.Free;
                h.Activity = Activity.Idle;
            }
            if (UpdateSocial(h, dt)) {
                return;
            }
            if (UpdateMeeting(h, dt)) {
                return;
            }
            if (UpdateIdleMeetup(h, dt)) {
                return;
            }
            if (UpdateCare(h, dt)) {
                return;
            }
            if (UpdateJourney(h, dt)) {
                return;
            }
            if (UpdateVisitor(h, dt)) {
                return;
            }
            if (UpdateWildlifeCat(h, dt)) {
                return;
            }
            if (UpdateFishing(h, dt)) {
                return;
            }
            if (UpdateMigration(h, dt)) {
                return;
            }
            // A newly arriving helper walks home before doing anything else and only becomes Free
            // on reaching it.
            if (h.Arriving) {
                h.Phase = HelperPhase.ToHouse;
                h.Activity = Activity.Walk;
                h.Running = false;
                if (Move(h, HomeFor(h), dt)) {
                    h.Arriving = false;
                    h.Phase = HelperPhase.Free;
                    h.Activity = Activity.Idle;
                }
                return;
            }
            // Only helper 0 takes avatar orders. While any are queued it skips the sleep window
            // and keeps its task even off shift.
            bool avatarOrder = h.Id == 0 && State.AvatarOrders.Count > 0;
            bool working = BrainRhythm.OnDuty(State, h, Clock);
            bool sleepWindow = !avatarOrder && !working && BrainRhythm.SleepWindow(h.Brain, Clock);
            bool overtime = BrainRhythm.Overtime(State, Rules, h, Clock);
            bool workWindow = working || overtime;
            // Off shift and out of overtime, a held task is dropped and any load is sent to
            // storage, so nothing stays claimed overnight.
            if (!avatarOrder && !workWindow && h.Task != null) {
                ReleaseTask(h);
                h.Reaction = null;
                if (h.Carrying != null) {
                    BeginStorage(h);
                }
            }
            // A work pick made for one window (normal or overtime) is withdrawn when that window
            // has closed. NextDecision = 0 makes the brain choose again this tick.
            if (h.Brain.Scratch.SelectedWork) {
                bool validChoice = h.Brain.Scratch.SelectedOvertime ? overtime : working;
                if (!validChoice) {
                    h.Brain.Scratch.SelectedWork = false;
                    h.Brain.Scratch.SelectedOvertime = false;
                    h.Brain.NextDecision = 0;
                }
            }
            // Goods bound for a building are stored rather than delivered once the work window
            // closes.
            if (!avatarOrder && !workWindow && h.Carrying?.DestinationBuildingId != null && h.Phase == HelperPhase.Free) {
                BeginStorage(h);
            }
            // Body-clock rest ends when the sleep window does. Home, eating and sleep-spot phases
            // give up their task so the helper re-decides.
            if (h.BodyClockRest && !sleepWindow) {
                h.BodyClockRest = false;
                if (h.Phase == HelperPhase.Rest || h.Phase == HelperPhase.ToHouse || h.Phase == HelperPhase.Eat || h.Phase == HelperPhase.OutsideRest || h.Phase == HelperPhase.ToSleepSpot) {
                    ReleaseTask(h);
                }
                h.Brain.NextDecision = 0;
                h.Brain.Scratch.SelectedWork = false;
            }
            // Sleeping outdoors in the wet without shelter costs the bad-night mood penalty and
            // wakes the helper at once.
            if (h.Phase == HelperPhase.OutsideRest && Weather.Wet && !FarmShelter.Sheltered(State, Rules, h)) {
                BrainMorale.SetMood(State, Rules, h.Brain, "sleep", "bad-night", -Rules.Brain.Needs.BadNightMoodPenalty);
                h.Phase = HelperPhase.Free;
                h.Activity = Activity.Idle;
                h.Brain.NextDecision = 0;
                h.BodyClockRest = false;
            }
            // Entering the sleep window or running out of energy forces an immediate decision, but
            // only for a free helper not already resting.
            if (sleepWindow || h.Energy <= Epsilon) {
                if (!h.BodyClockRest && h.Phase == HelperPhase.Free) {
                    h.Brain.NextDecision = 0;
                }
            }
            // Building-bound helpers are handled before the generic phase switch, which only runs
            // when none of these claims the tick.
            if (UpdateHouseHelper(h, dt)) {
                return;
            }
            if (UpdateBuildingHelper(h, dt)) {
                return;
            }
            if (UpdateStoredMeal(h, dt)) {
                return;
            }
            if (UpdateStation(h, dt)) {
                return;
            }
            if (UpdateCompostHelper(h, dt)) {
                return;
            }
            if (UpdateRanch(h, dt)) {
                return;
            }
            if (UpdateKitchen(h, dt)) {
                return;
            }
            switch (h.Phase) {
                case HelperPhase.Free:
                    // The goodbye sadness is read, then zeroed before the reaction, so it plays
                    // once. It waits until the helper carries nothing.
                    if (Rules.AnimalsEnabled && h.GoodbyeSadSeconds > 0 && h.Carrying == null) {
                        double sad = h.GoodbyeSadSeconds;
                        h.GoodbyeSadSeconds = 0;
                        BrainReaction(h, "sad-goodbye", sad);
                        return;
                    }
                    // A load always goes to storage before any new order or task is taken.
                    if (h.Carrying != null) {
                        BeginStorage(h);
                        return;
                    }
                    // Only the head of the queue is served. Orders leave the queue in FinishOrder
                    // or in the branches below.
                    if (h.Id == 0 && State.AvatarOrders.Count > 0) {
                        AvatarOrder order = State.AvatarOrders[0];
                        h.Ordered = true;
                        h.Reaction = null;
                        if (StartHouseOrder(h, order)) {
                            return;
                        }
                        // Round-up, feeder and cook orders are dequeued and their cell released
                        // before the attempt. A failed start shows a 0.6 s "?" and does not retry.
                        if (order.Kind == AvatarOrderKind.RoundUp) {
                            State.AvatarOrders.RemoveAt(0);
                            h.Ordered = false;
                            ReleaseOrderCell(order.CellIndex);
                            ReserveOrders();
                            if (!BeginRoundUp(h, Buildings.At(order.CellIndex), true)) {
                                h.Phase = HelperPhase.Reaction;
                                h.Reaction = "?";
                                h.PhaseTimer = 0.6;
                            }
                            return;
                        }
                        if (order.Kind == AvatarOrderKind.FillFeeder) {
                            State.AvatarOrders.RemoveAt(0);
                            h.Ordered = false;
                            ReleaseOrderCell(order.CellIndex);
                            ReserveOrders();
                            if (!BeginFeeder(h, Buildings.At(order.CellIndex), true)) {
                                h.Phase = HelperPhase.Reaction;
                                h.Reaction = "?";
                                h.PhaseTimer = 0.6;
                            }
                            return;
                        }
                        if (order.Kind == AvatarOrderKind.Cook) {
                            State.AvatarOrders.RemoveAt(0);
                            h.Ordered = false;
                            ReleaseOrderCell(order.CellIndex);
                            ReserveOrders();
                            if (!BeginOrderedCook(h, order.CellIndex, order.CropId)) {
                                h.Phase = HelperPhase.Reaction;
                                h.Reaction = "?";
                                h.PhaseTimer = 0.6;
                            }
                            return;
                        }
                        if (StartBuildingOrder(h, order)) {
                            return;
                        }
                        // These kinds stay at the head of the queue while walking, because the
                        // OrderWalk phase reads AvatarOrders[0].
                        if (order.Kind == AvatarOrderKind.VisitCat || order.Kind == AvatarOrderKind.GoTo || order.Kind == AvatarOrderKind.Claim) {
                            BeginLeg(h, HelperPhase.OrderWalk, OrderTarget(order, h));
                            return;
                        }
                        // Any order kind not listed here becomes a Harvest task.
                        TaskType type = order.Kind == AvatarOrderKind.Fell ? TaskType.Fell : order.Kind == AvatarOrderKind.RemoveStump ? TaskType.RemoveStump : order.Kind == AvatarOrderKind.Quarry ? TaskType.Quarry : order.Kind == AvatarOrderKind.Clear ? TaskType.Clear : order.Kind == AvatarOrderKind.Weed ? TaskType.Weed : order.Kind == AvatarOrderKind.Plow ? TaskType.Plow : order.Kind == AvatarOrderKind.Plant ? TaskType.Plant : order.Kind == AvatarOrderKind.Water ? TaskType.Water : order.Kind == AvatarOrderKind.Uproot ? TaskType.Uproot : order.Kind == AvatarOrderKind.CollectLogs ? TaskType.CollectLog : order.Kind == AvatarOrderKind.RemovePlot ? TaskType.RemovePlot : order.Kind == AvatarOrderKind.RemovePath ? TaskType.RemovePath : order.Kind == AvatarOrderKind.PlantTree ? TaskType.PlantTree : TaskType.Harvest;
                        // PlantTree stores the tree seed's id, Clear always yields hay, and
                        // Water/Harvest take the crop on the cell or, failing that, the fruit of
                        // the tree there.
                        string crop = type == TaskType.PlantTree ? TreeSeedOf(order.CropId)?.Id : type == TaskType.Clear ? "hay" : type == TaskType.Water || type == TaskType.Harvest ? State.Cells[order.CellIndex].Crop?.CropId ?? Rules.Tree(State.Cells[order.CellIndex].Resource?.Type)?.Fruit : order.CropId;
                        h.Task = new HelperTask { CellIndex = order.CellIndex, Type = type, CropId = crop };
                        // The cell is claimed for helper 0, which is the only helper reaching this
                        // branch.
                        State.Cells[order.CellIndex].ClaimedBy = 0;
                        BeginLeg(h, HelperPhase.ToCell, CellPosition(order.CellIndex));
                        return;
                    }
                    // A null decision leaves the helper Free; it retries on a later tick.
                    HelperTask task = BrainDecide(h, dt, allowIdleLife: true);
                    if (task == null) {
                        return;
                    }
                    h.IdleTimer = 0;
                    h.Task = task;
                    // The cell is claimed before the start helpers run, so another helper cannot
                    // pick it in between.
                    State.Cells[task.CellIndex].ClaimedBy = h.Id;
                    // House, building and compost tasks route themselves. Only plain cell work
                    // walks to the cell here.
                    if (StartHouseTask(h) || StartBuildingTask(h) || StartCompostTask(h)) {
                        return;
                    }
                    BeginLeg(h, HelperPhase.ToCell, CellPosition(task.CellIndex));
                    break;
                case HelperPhase.ToCell:
                    if (!Move(h, CellPosition(h.Task.CellIndex), dt)) {
                        return;
                    }
                    // The cell may have changed during the walk. An ordered task is finished as
                    // abandoned so the queue advances, and any other task is only released.
                    if (!ValidTask(h)) {
                        if (h.Ordered) {
                            FinishOrder(h, impossible: true);
                        } else {
                            ReleaseTask(h);
                        }
                        return;
                    }
                    // A bug in a bed is taken on arrival. CompleteAction checks again because one
                    // may appear during the action.
                    if (FarmWildlife.Bed(State.Cells[h.Task.CellIndex])) {
                        FarmWildlife.TakeBug(State, h.Task.CellIndex);
                    }
                    h.Phase = HelperPhase.Action;
                    h.PhaseTimer = 0;
                    h.Activity = ActionActivity(h.Task.Type);
                    break;
                case HelperPhase.Action:
                    // Work speed scales elapsed time, not the target. With a speed of 1.5, a 3 s
                    // action ends after 2 s of real ticks.
                    h.PhaseTimer += dt * CatWorkSpeed(h, h.Task.Type);
                    if (h.PhaseTimer + Epsilon < ActionSeconds(h.Task)) {
                        return;
                    }
                    // The task is checked again at the end because the cell can change during the
                    // action.
                    if (!ValidTask(h)) {
                        if (h.Ordered) {
                            FinishOrder(h, impossible: true);
                        } else {
                            ReleaseTask(h);
                        }
                        return;
                    }
                    CompleteAction(h);
                    break;
                case HelperPhase.OrderWalk:
                    AvatarOrder walking = State.AvatarOrders[0];
                    // A visit whose target helper has gone is finished as abandoned instead of
                    // walking to a missing position.
                    if (walking.Kind == AvatarOrderKind.VisitCat && Helper(walking.TargetHelperId) == null) {
                        FinishOrder(h, true);
                        return;
                    }
                    if (!Move(h, OrderTarget(walking, h), dt)) {
                        return;
                    }
                    if (walking.Kind == AvatarOrderKind.Claim) {
                        // A failed purchase finishes the claim order as abandoned.
                        bool ok = BuyParcel();
                        FinishOrder(h, !ok);
                        return;
                    }
                    // The kind is read before FinishOrder, which can remove the order from the
                    // queue.
                    bool greeted = walking.Kind == AvatarOrderKind.VisitCat;
                    FinishOrder(h, false);
                    if (greeted) {
                        h.Phase = HelperPhase.Reaction;
                        h.PhaseTimer = 1;
                        h.Reaction = "wave";
                    }
                    break;
                case HelperPhase.Reaction:
                    h.PhaseTimer -= dt;
                    if (h.PhaseTimer <= Epsilon) {
                        // The mood bonus is given only when the reaction ends, so an interrupted
                        // reaction grants nothing.
                        if (h.Reaction == "play" || h.Reaction == "chase-butterfly" || h.Reaction == "play-in-rain" || h.Reaction == "play-in-snow") {
                            BrainMorale.SetMood(State, Rules, h.Brain, "fun", "played", Rules.Brain.Needs.PlayedMoodBonus);
                        } else if (h.Reaction == "socialise" || h.Reaction == "talk" || h.Reaction == "make-up" || h.Reaction == "greet-cat" || h.Reaction == "wave") {
                            BrainMorale.SetMood(State, Rules, h.Brain, "social", "chatted", Rules.Brain.Needs.ChattedMoodBonus);
                        }
                        // A helper that reacted inside its home goes back to waiting there, not
                        // back to Free.
                        h.Phase = h.InsideHome ? HelperPhase.ShelterWait : HelperPhase.Free;
                        h.Reaction = null;
                        h.Activity = Activity.Idle;
                    }
                    break;
                case HelperPhase.BrainWalk:
                    if (Move(h, h.Brain.Scratch.Target, dt)) {
                        h.Phase = HelperPhase.Free;
                        h.Activity = Activity.Idle;
                    }
                    break;
                case HelperPhase.ToSleepSpot:
                    if (Move(h, h.Brain.Scratch.Target, dt)) {
                        h.Phase = HelperPhase.OutsideRest;
                        h.Activity = Activity.Sleep;
                    }
                    break;
                case HelperPhase.ToShelter:
                case HelperPhase.ToWarm:
                    if (Move(h, h.Brain.Scratch.Target, dt)) {
                        // Only a shelter trip to the helper's own home counts as being inside.
                        // Warming spots never do.
                        h.InsideHome = h.Phase == HelperPhase.ToShelter && h.ShelterAtHome;
                        h.Phase = HelperPhase.ShelterWait;
                        h.Activity = Activity.Idle;
                        // The next decision is pushed a full decision interval ahead so the helper
                        // stays put for a while.
                        h.Brain.NextDecision = State.SimTime + Rules.Brain.DecisionMaxSeconds;
                    }
                    break;
                case HelperPhase.ShelterWait:
                    // The phase is set to Free so BrainDecide treats the helper as available. If
                    // nothing is chosen and the phase is still Free, the helper goes back to
                    // waiting. A phase set by BrainDecide is kept.
                    h.Phase = HelperPhase.Free;
                    HelperTask shelterTask = BrainDecide(h, dt, allowIdleLife: false);
                    if (shelterTask != null) {
                        h.Task = shelterTask;
                        h.InsideHome = false;
                        h.Reaction = null;
                        State.Cells[shelterTask.CellIndex].ClaimedBy = h.Id;
                        if (!StartHouseTask(h) && !StartBuildingTask(h) && !StartCompostTask(h)) {
                            BeginLeg(h, HelperPhase.ToCell, CellPosition(shelterTask.CellIndex));
                            return;
                        }
                    } else if (h.Phase == HelperPhase.Free) {
                        h.Phase = HelperPhase.ShelterWait;
                    }
                    break;
                case HelperPhase.ToStorage:
                    if (!Move(h, Rules.Places.Storage.ToVec2(), dt)) {
                        return;
                    }
                    h.Phase = HelperPhase.Drop;
                    h.PhaseTimer = 0;
                    h.Activity = Activity.Drop;
                    break;
                case HelperPhase.Drop:
                    h.PhaseTimer += dt;
                    if (h.PhaseTimer + Epsilon < Rules.Helper.ActionSeconds["drop"]) {
                        return;
                    }
                    // Carrier XP is granted once per stored stack, not once per item.
                    foreach (CarryingState part in FarmCarry.StoreAll(State, h, false)) {
                        BrainSkills.Gain(Rules, h.Brain, CatJob.Carrier, Rules.Brain.Skills.CarrierLoadXp);
                        Emit("stored", $"Guardado: {part.Count} × {Rules.Item(part.CropId).Name}", h.Id, part.CropId, part.Count);
                    }
                    FarmAchievementEvents.Stored(State, Rules);
                    // An ordered log collection ends only once the tile has no logs left. Until
                    // then the order stays queued and the next Free tick takes another load.
                    if (h.Ordered && State.AvatarOrders.Count > 0 && State.AvatarOrders[0].Kind == AvatarOrderKind.CollectLogs && State.Cells[State.AvatarOrders[0].CellIndex].GroundLogs == 0) {
                        FinishOrder(h);
                    }
                    h.Phase = HelperPhase.Free;
                    h.Activity = Activity.Idle;
                    break;
                case HelperPhase.ToHouse:
                    if (!Move(h, HomeFor(h), dt)) {
                        return;
                    }
                    h.InsideHome = true;
                    h.PhaseTimer = 0;
                    // A bed trip goes straight to sleep and skips the meal check.
                    if (h.BedTrip) {
                        h.BedTrip = false;
                        h.Phase = HelperPhase.Rest;
                        h.Activity = Activity.Sleep;
                    } else {
                        // Any food or stored dish means eating first. Otherwise the helper sleeps
                        // if due, or is released with NoFood as the idle reason.
                        h.Phase = ((BrainNeeds.Food(State, Rules, h.Brain, false) != null || FarmKitchen.StoredDish(State, Rules) != null)) ? HelperPhase.Eat : BrainRhythm.ShouldSleep(State, h, Clock) ? HelperPhase.Rest : HelperPhase.Free;
                        h.Activity = h.Phase == HelperPhase.Eat ? Activity.Eat : h.Phase == HelperPhase.Rest ? Activity.Sleep : Activity.Idle;
                        if (h.Phase == HelperPhase.Eat) {
                            // Below 15 hunger the meal may come from the reserve.
                            h.MealFromReserve = h.Brain.Hunger < 15;
                        }
                        if (h.Phase == HelperPhase.Eat) {
                            h.InsideHome = false;
                        } else if (h.Phase == HelperPhase.Free) {
                            h.InsideHome = false;
                            h.Brain.NextDecision = 0;
                            h.IdleReason = HelperIdleReason.NoFood;
                        }
                    }
                    break;
                case HelperPhase.Eat:
                    h.PhaseTimer += dt;
                    if (h.PhaseTimer + Epsilon < Rules.Helper.ActionSeconds["eat"]) {
                        return;
                    }
                    h.PhaseTimer = 0;
                    // Eating repeats every "eat" interval while a bite succeeds, hunger stays
                    // below EatUntil and food remains. Then the helper rests if its body clock or
                    // energy demands it.
                    if (BrainNeeds.Eat(State, Rules, h, h.MealFromReserve) && h.Brain.Hunger < Rules.Brain.Needs.EatUntil && (BrainNeeds.Food(State, Rules, h.Brain, h.MealFromReserve) != null || FarmKitchen.StoredDish(State, Rules) != null)) {
                        break;
                    }
                    h.Phase = h.BodyClockRest || h.Energy <= Epsilon ? HelperPhase.Rest : HelperPhase.Free;
                    h.Activity = h.Phase == HelperPhase.Rest ? Activity.Sleep : Activity.Idle;
                    h.InsideHome = h.Phase == HelperPhase.Rest;
                    break;
                case HelperPhase.Rest:
                case HelperPhase.OutsideRest:
                    // Waking needs both: the sleep window is over and energy has reached the
                    // threshold. A Lazy helper waits for full energy.
                    if (!sleepWindow) {
                        double energy = h.Energy + Epsilon;
                        if (energy >= (h.Brain?.Drive == CatDrive.Lazy ? Rules.Helper.EnergyMax : Rules.Helper.WakeEnergyAbove)) {
                            bool ownBed = h.Phase == HelperPhase.Rest && FarmHomes.HasBed(State, Rules, h);
                            // Sleeping in its own bed gives the own-bed bonus, another bed a
                            // smaller bonus, and sleeping outside the stiff-back penalty.
                            BrainMorale.SetMood(State, Rules, h.Brain, "sleep", h.Phase == HelperPhase.Rest ? (ownBed ? "own-bed" : "other-bed") : "stiff-back", h.Phase != HelperPhase.Rest ? -Rules.Brain.Needs.StiffBackMoodPenalty : (ownBed ? Rules.Brain.Needs.OwnBedMoodBonus : Rules.Brain.Needs.OtherBedMoodBonus));
                            if (ownBed) {
                                PrettyFarmMood(h);
                            }
                            h.Phase = HelperPhase.Free;
                            h.Activity = Activity.Idle;
                            h.IdleTimer = 0;
                            h.InsideHome = false;
                            h.Reaction = null;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Where the avatar walks for an order. Claims aim at the nearest cell inside the parcel,
        /// other orders at the cell, and visits at a spot beside the target helper.
        /// </summary>
        Vec2 OrderTarget(AvatarOrder order, HelperState avatar) {
            if (order.Kind == AvatarOrderKind.Claim) {
                LandParcel parcel = State.Parcel;
                if (parcel != null) {
                    // Each axis is clamped to the parcel. With width 20, cell 45 is col 5, row 2.
                    // For a parcel at X 8, W 4, the col becomes max(8, min(11, 5)) = 8.
                    int col = order.CellIndex % Rules.Grid.Width, row = order.CellIndex / Rules.Grid.Width;
                    return ClampDrop(Math.Max(parcel.X, Math.Min(parcel.X + parcel.W - 1, col)), Math.Max(parcel.Y, Math.Min(parcel.Y + parcel.H - 1, row)));
                }
            }
            if (order.Kind != AvatarOrderKind.VisitCat) {
                return ClampDrop(order.CellIndex % Rules.Grid.Width, order.CellIndex / Rules.Grid.Width);
            }
            HelperState cat = Helper(order.TargetHelperId);
            // A missing target or a visit to oneself keeps the avatar where it stands.
            if (cat == null || cat.Id == avatar.Id) {
                return avatar.Position;
            }
            // The avatar stops 0.7 units from the helper, on its own side. When the two overlap,
            // +x is used so a zero vector is never normalised.
            Vec2 away = avatar.Position - cat.Position;
            if (away.Length() < 0.01f) {
                away = new Vec2(1, 0);
            }
            return cat.Position + away.Normalized() * 0.7f;
        }

        /// <summary>
        /// The material is picked up for hauling and counted as harvested now, not when stored.
        /// </summary>
        void GiveMaterial(HelperState h, string id, int count) {
            FarmCarry.Pick(State, Rules, h, new CarryingState { CropId = id, Count = count });
            State.Stats[id].Harvested += count;
            Emit("material", "Material rumbo al almacén.", h.Id, id, count);
        }

        void CompleteAction(HelperState h) {
            HelperTask task = h.Task;
            CellState cell = State.Cells[task.CellIndex];
            // Read before the switch, because harvesting and uprooting clear the crop that
            // WildlifeWork must know about.
            bool plantedBefore = cell.Crop != null;
            if (FarmWildlife.Bed(cell)) {
                FarmWildlife.TakeBug(State, task.CellIndex);
            }
            switch (task.Type) {
                case TaskType.Fell:
                    ResourceState resource = cell.Resource;
                    resource.Hits++;
                    // Felling is paid for per hit here. The common tail below skips Fell so it is
                    // not charged twice.
                    h.Energy = Math.Max(0, h.Energy - Rules.Helper.EnergyCost["fell"] * BrainRhythm.EnergyMultiplier(State, Rules, h));
                    Emit("tree-hit", "", h.Id);
                    // Until the last hit the helper stays in Action with the timer reset and skips
                    // XP, release and chaining. One hit takes one full ActionSeconds.
                    if (resource.Hits < resource.HitLimit) {
                        h.PhaseTimer = 0;
                        return;
                    }
                    // A stage 2 tree drops 2 logs plus the cell seed's parity (2 or 3), stage 1
                    // drops 1, and any other stage drops none. The logs stay on the ground for
                    // collection.
                    int logs = resource.Stage == 2 ? 2 + (int)(ForestStartLayout.CellSeed(State.AppearanceSeed, task.CellIndex) % 2) : resource.Stage == 1 ? 1 : 0;
                    cell.GroundLogs += logs;
                    State.Stats["wood"].Harvested += logs;
                    resource.Stage = -1;
                    resource.Hits = 0;
                    Emit("felled", "Árbol talado.", h.Id, "wood", logs);
                    break;
                case TaskType.RemoveStump:
                    cell.Resource = null;
                    GiveMaterial(h, "firewood", 1);
                    break;
                case TaskType.Quarry:
                    BuildingState shed = Buildings.At(task.CellIndex);
                    if (shed != null && shed.Type == "quarry_shed") {
                        shed.QuarryVisits++;
                        // The roll is deterministic per shed and visit count. A YieldChance of
                        // 0.25 sets a threshold of 2500 out of 10000, giving 2 stone on about a
                        // quarter of visits.
                        if (ForestStartLayout.CellSeed(State.AppearanceSeed, shed.Id * 7919 + shed.QuarryVisits) % 10000 < (uint)Math.Round(Rules.QuarryShed.YieldChance * 10000.0)) {
                            FarmCarry.Pick(State, Rules, h, new CarryingState { CropId = "stone", Count = 2 });
                            State.Stats["stone"].Harvested += 2;
                            Emit("quarry-shed-yield", FarmText.Get("message.quarry_shed_yield"), h.Id, "stone", 2);
                        }
                    } else {
                        // Every quarry hit gives 2 stone. When the stage drops below 0, every cell
                        // of the rock is cleared.
                        cell.Resource.Stage--;
                        if (cell.Resource.Stage < 0) {
                            foreach (int gid in ResourceCells(cell.Resource, task.CellIndex)) {
                                State.Cells[gid].Resource = null;
                                State.Cells[gid].Land = Land.Clear;
                                State.Cells[gid].WeedTimer = 0;
                            }
                        }
                        GiveMaterial(h, "stone", 2);
                    }
                    break;
                case TaskType.PlantTree:
                    if (Rules.Tree(task.CropId) != null) {
                        // With no seed held, the case ends before the tree is placed. The common
                        // tail below still runs.
                        if (!State.TreeSeeds.TryGetValue(task.CropId, out int held) || held <= 0) {
                            break;
                        }
                        State.TreeSeeds[task.CropId] = held - 1;
                        cell.Plan = null;
                        cell.Soil = Soil.Untilled;
                        cell.Weeds = false;
                        cell.WeedTimer = 0;
                        Emit("tree-planted", FarmText.Format("message.tree_planted", FarmPanelModel.Name(h.Id)), h.Id);
                    }
                    cell.Resource = new ResourceState { Kind = ResourceKind.Tree, Type = task.CropId, Stage = 0 };
                    break;
                case TaskType.CollectLog:
                    int inTile = cell.GroundLogs;
                    // An ordered pickup carries 1 log. Otherwise a Carrier at tier 2 or above
                    // carries 2. From 3 logs on the tile, a tier 2 carrier takes 2 and leaves 1.
                    int carry = h.Ordered ? 1 : 1 + (BrainSkills.Tier(Rules, h.Brain, CatJob.Carrier) >= 2 ? 1 : 0);
                    int taken = Math.Min(inTile, carry);
                    cell.GroundLogs -= taken;
                    FarmCarry.Pick(State, Rules, h, new CarryingState { CropId = "wood", Count = taken });
                    break;
                case TaskType.Clear:
                    cell.Land = Land.Clear;
                    cell.Soil = Soil.Untilled;
                    cell.WeedTimer = 0;
                    // The hay is carried to storage, while the organics go straight into inventory
                    // and count as stored.
                    FarmCarry.Pick(State, Rules, h, new CarryingState { CropId = "hay", Count = 1 });
                    State.Stats["hay"].Harvested++;
                    State.Inventory["organics"]++;
                    State.Stats["organics"].Harvested++;
                    State.Stats["organics"].Stored++;
                    Emit("cleared", "Terreno despejado: Paja × 1 rumbo al almacén.", h.Id, "hay", 1);
                    break;
                case TaskType.Repair:
                    cell.Damaged = false;
                    Emit("repaired", FarmText.Format("message.repaired", FarmPanelModel.Name(h.Id)), h.Id);
                    break;
                case TaskType.Weed:
                    cell.Weeds = false;
                    cell.WeedTimer = 0;
                    State.Inventory["organics"]++;
                    State.Stats["organics"].Harvested++;
                    State.Stats["organics"].Stored++;
                    Emit("weeded", "Maleza retirada.", h.Id);
                    break;
                case TaskType.Plow:
                    State.OwnedCells.Add(task.CellIndex);
                    // Unordered plowing or planting records its crop as the cell's plan only when
                    // none is set. Orders never change the plan.
                    if (!h.Ordered && cell.Plan == null) {
                        cell.Plan = task.CropId;
                    }
                    cell.Soil = Soil.Tilled;
                    cell.Furrows = State.FurrowDirection;
                    break;
                case TaskType.Plant:
                    if (!h.Ordered && cell.Plan == null) {
                        cell.Plan = task.CropId;
                    }
                    ConsumeSeed(task.CropId, !h.Ordered);
                    cell.Crop = new CropState { CropId = task.CropId };
                    cell.WeedTimer = 0;
                    break;
                case TaskType.Water:
                    cell.Crop.WaterAge = 0;
                    cell.Crop.Watered = true;
                    FarmTutorial.Watered(this, task.CellIndex);
                    // A Farmer at tier 2 or above keeps the crop tended for one in-game day.
                    if (BrainSkills.Tier(Rules, h.Brain, CatJob.Farmer) >= 2) {
                        cell.Crop.TendedUntil = State.SimTime + Rules.Day.Seconds;
                    }
                    NoteZoneSown(task.CellIndex);
                    break;
                case TaskType.RemovePath:
                    cell.Path = false;
                    RefreshNavigationSpeeds();
                    MarkPlayerRemoved(task.CellIndex);
                    break;
                case TaskType.RemovePlot:
                    State.OwnedCells.Add(task.CellIndex);
                    cell.Soil = Soil.Untilled;
                    cell.Fertiliser = 0;
                    cell.FertiliserHarvestsLeft = 0;
                    MarkPlayerRemoved(task.CellIndex);
                    break;
                case TaskType.Uproot:
                    State.OwnedCells.Add(task.CellIndex);
                    MarkPlayerRemoved(task.CellIndex);
                    cell.Crop = null;
                    cell.Soil = Soil.Tilled;
                    cell.WeedTimer = 0;
                    break;
                case TaskType.CollectStation:
                    BuildingState bench = Buildings.At(task.CellIndex);
                    GiveMaterial(h, bench.StationRecipe, bench.StationOutput);
                    bench.StationOutput = 0;
                    break;
                case TaskType.Harvest:
                    if (FarmProducers.Fruit(cell.Resource, Rules)) {
                        TreeRules tree = Rules.Tree(cell.Resource.Type);
                        GiveMaterial(h, tree.Fruit, tree.FruitYield);
                        cell.Resource.FruitCooldown = tree.FruitRegrowSeconds;
                    } else {
                        int yield = Rules.Crop(task.CropId).Yield;
                        FarmCarry.Pick(State, Rules, h, new CarryingState { CropId = task.CropId, Count = yield }, false);
                        State.Stats[task.CropId].Harvested += yield;
                        Emit("harvest", null, h.Id, task.CropId, yield);
                        if (!Rules.Crop(task.CropId).Perennial) {
                            GainHarvestSeeds(task.CropId, task.CellIndex);
                        }
                        // Fertiliser wears off after its set number of harvests.
                        if (cell.Fertiliser > 0) {
                            cell.FertiliserHarvestsLeft--;
                            if (cell.FertiliserHarvestsLeft <= 0) {
                                cell.Fertiliser = 0;
                            }
                        }
                        PlotState picked = FarmPlotIndex.At(State, task.CellIndex);
                        // A perennial resets to a bush unless its plot is retiring or this is the
                        // plot's equipment cell. In those cases it is cleared like an annual.
                        if (Rules.Crop(task.CropId).Perennial && (picked == null || (!picked.Retiring && picked.EquipmentCell != task.CellIndex))) {
                            FarmProducers.ResetBush(cell.Crop, Rules.Crop(task.CropId));
                        } else {
                            cell.Crop = null;
                            cell.Soil = cell.Plan != null ? Soil.Tilled : Soil.Untilled;
                            // The cell is replanted only when the plan matches the harvested crop
                            // and a seed can be supplied. Otherwise the soil stays tilled for the
                            // plan, or reverts if there is none.
                            if (cell.Plan != null && cell.Plan == task.CropId && CanSupplySeed(cell.Plan, !h.Ordered)) {
                                ConsumeSeed(cell.Plan, !h.Ordered);
                                cell.Crop = new CropState { CropId = cell.Plan };
                                cell.WeedTimer = 0;
                            }
                        }
                    }
                    break;
                case TaskType.Fertilise:
                    State.Inventory[task.CropId]--;
                    State.Stats[task.CropId].Delivered++;
                    cell.Fertiliser = FarmFertiliser.Grade(task.CropId);
                    cell.FertiliserHarvestsLeft = FarmFertiliser.Harvests(Rules, cell.Fertiliser);
                    break;
                case TaskType.SupplyCompost:
                    // Delivery adds the carried count, or 1 when nothing is carried.
                    Buildings.At(task.CellIndex).CompostOrganics += h.Carrying?.Count ?? 1;
                    if (h.Carrying != null) {
                        State.Stats[h.Carrying.CropId].Delivered += h.Carrying.Count;
                    }
                    h.Carrying = null;
                    FarmCarry.Next(h);
                    break;
                case TaskType.CollectCompost:
                    BuildingState compost = Buildings.At(task.CellIndex);
                    string grade = FarmFertiliser.ItemId(compost.CompostGrade);
                    FarmCarry.Pick(State, Rules, h, new CarryingState { CropId = grade, Count = 1 });
                    State.Stats[grade].Harvested++;
                    compost.CompostGrade = 0;
                    break;
                case TaskType.CollectHoney:
                    BuildingState hive = Buildings.At(task.CellIndex);
                    string type = FarmBees.BestHoneyType(hive);
                    string honeyId = FarmBees.HoneyItemId(type);
                    FarmCarry.Pick(State, Rules, h, new CarryingState { CropId = honeyId, Count = 1 });
                    State.Stats[honeyId].Harvested++;
                    FarmBees.TakeHoney(hive, type);
                    break;
            }
            WildlifeWork(task, plantedBefore);
            if (task.Type != TaskType.Fell) {
                h.Energy = Math.Max(0, h.Energy - Rules.Helper.EnergyCost[ActionName(task.Type)] * BrainRhythm.EnergyMultiplier(State, Rules, h));
            }
            BrainSkills.Gain(Rules, h.Brain, BrainSkills.JobFor(task.Type), BrainSkills.ActionXp(Rules, task.Type));
            h.Brain.CompletedTasks++;
            NoteGroupServed(task.Type, task.CellIndex);
            if (cell.ZoneId >= 0) {
                CheckZoneComplete(cell.ZoneId);
            }
            // Row chaining is tried for planting, plowing and watering. Harvest chaining is tried
            // only when no row chain was found. A chained helper keeps its task instead of
            // releasing it.
            bool rowChained = !h.Ordered && (task.Type == TaskType.Plant || task.Type == TaskType.Plow || task.Type == TaskType.Water) && RowChain(h, task);
            bool harvestChained = !h.Ordered && !rowChained && task.Type == TaskType.Harvest && HarvestChain(h, task);
            rowChained = rowChained || harvestChained;
            // An ordered log pickup releases the task but leaves the order queued. The Drop phase
            // finishes it once the tile is empty.
            if (h.Ordered && task.Type == TaskType.CollectLog) {
                ReleaseTask(h);
                ReserveOrders();
            } else if (h.Ordered) {
                FinishOrder(h);
            } else if (!rowChained) {
                ReleaseTask(h);
            }
            // A harvest chain keeps collecting before hauling. Every other load goes to storage
            // now.
            if (h.Carrying != null && !harvestChained) {
                BeginStorage(h);
            }
        }
    }
}
