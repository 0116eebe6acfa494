using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ValraVik.Core
{
    /// <summary>Deterministic farm simulation core.</summary>
    public sealed partial class FarmSimulation
    {
        /// <summary>
        /// The bounds check runs first so the cell indexing after it stays in range. Only owned
        /// Clear or Claimed land without a path or building can be planned.
        /// </summary>
        private bool CanPlan(int x, int y) =>
            State.InBounds(x, y) && FarmLand.Owned(State, Rules, y * State.Width + x) &&
            !State.Cells[y * Rules.Grid.Width + x].Path &&
            !State.Cells[y * Rules.Grid.Width + x].BuildingId.HasValue &&
            (State.Cells[y * Rules.Grid.Width + x].Land == Land.Clear ||
             State.Cells[y * Rules.Grid.Width + x].Land == Land.Claimed);
        public bool SetPlan(int x, int y, string cropId)
        {
            if (!CanPlan(x, y) || cropId == null || !State.UnlockedCrops.Contains(cropId))
                return false;
            RecordCare();
            State.Cells[y * Rules.Grid.Width + x].Plan = cropId;
            // Planning a cell lifts a player removal, since Candidate ignores removed cells.
            State.PlayerRemoved.Remove(y * State.Width + x);
            State.Cells[y * Rules.Grid.Width + x].Fallow = false;
            return true;
        }

        public bool ClearPlan(int x, int y)
        {
            if (!CanPlan(x, y))
                return false;
            RecordCare();
            State.Cells[y * Rules.Grid.Width + x].Plan = null;
            // Clearing a plan marks the cell fallow but leaves it open to automatic planning.
            State.Cells[y * Rules.Grid.Width + x].Fallow = true;
            return true;
        }

        public int Sell(string cropId, int count, bool byCats = false)
        {
            if (!MarketOpen)
                return 0;
            if (cropId == null || count <= 0 || !State.Inventory.TryGetValue(cropId, out int stock))
                return 0;
            int sold = Math.Min(stock, count);
            sold = Math.Min(sold, FarmMarket.SaleRoom(State, Rules, cropId));
            long total = FarmMarket.SaleValue(State, Rules, cropId, sold);
            // Halves the sale until the coins still fit in an int. If SaleValue were 30 per unit
            // with 100 coins of headroom, 10 units (300) becomes 5 (150), then 2 (60). It can
            // reach 0, and then the rest of the method runs but changes nothing.
            while (sold > 0 && total > int.MaxValue - State.Coins)
            {
                sold /= 2; // clamp the transaction to the coin type, not wealth
                total = FarmMarket.SaleValue(State, Rules, cropId, sold);
            }
            // Sales made with byCats do not count as player care.
            if (sold > 0 && !byCats)
                RecordCare();
            State.Inventory[cropId] -= sold;
            State.Coins += (int)total;
            FarmMarket.Sold(State, Rules, cropId, sold);
            State.Stats[cropId].Sold += sold;
            if (sold > 0)
                Emit("sold", null, cropId: cropId, count: sold);
            FarmAchievements.Check(State, Rules, null);
            return sold;
        }

        public bool CanCompleteObjective()
        {
            // Once every objective is done, nothing more can be completed.
            if (State.ObjectiveIndex >= Rules.Objectives.Count)
                return false;
            int keep = FarmTutorial.StewKeep(State, Rules);
            foreach (var pair in Rules.Objectives[State.ObjectiveIndex].Require)
            {
                // Crop requirements must leave a reserve of StewKeep units behind; non-crop items
                // need only the exact amount. For example, needing 5 with a keep of 2 means
                // holding 7.
                if (State.Inventory[pair.Key] < pair.Value + (Rules.Crop(pair.Key) != null ? keep : 0))
                    return false;
            }
            return true;
        }

        public bool TryCompleteObjective()
        {
            if (!CanCompleteObjective())
                return false;
            RecordCare();
            ObjectiveRules objective = Rules.Objectives[State.ObjectiveIndex];
            foreach (var pair in objective.Require)
            {
                // Only the required amount is taken; the StewKeep reserve stays in stock.
                State.Inventory[pair.Key] -= pair.Value;
                State.Stats[pair.Key].Delivered += pair.Value;
            }
            RewardRules reward = objective.Reward;
            // The sum is taken in long and clamped so a large reward cannot wrap the coin count.
            State.Coins = (int)Math.Min(int.MaxValue, (long)State.Coins + reward.Coins);
            State.ObjectiveIndex += 1;
            Emit("objective", "Objetivo completado: " + objective.Title, cropId: objective.Id);
            if (reward.UnlockCrop != null)
            {
                // Add returns false for a crop already unlocked, so the unlock event fires only
                // once.
                if (State.UnlockedCrops.Add(reward.UnlockCrop))
                    Emit("unlock", "Nuevo cultivo: " + Rules.Crop(reward.UnlockCrop).Name, cropId: reward.UnlockCrop);
                // Seeds are granted even when the crop was already unlocked, clamped in long to
                // int.MaxValue.
                State.Seeds[reward.UnlockCrop] = (int)Math.Min(int.MaxValue, (long)State.Seeds[reward.UnlockCrop] + reward.UnlockSeeds);
            }
            // Each added helper queues one arrival.
            for (int i = 0; i < reward.AddHelper; i++)
                QueueArrival();
            return true;
        }

        internal void Emit(string kind, string text, int helperId = -1, string cropId = null, int count = 0)
        {
            State.Events.Add(new FarmEvent
            {
                Kind = kind,
                Text = text,
                HelperId = helperId,
                CropId = cropId,
                Count = count
            });
        }

        /// <summary>
        /// Index 23 on a width-10 grid gives (3, 2).
        /// </summary>
        private Vec2 CellPosition(int index) => new Vec2(index % Rules.Grid.Width, index / Rules.Grid.Width);

        private double ActionSeconds(HelperTask task)
        {
            if (task.Type == TaskType.Repair)
                return Rules.Injury.RepairSeconds;
            if (task.Type == TaskType.Quarry && Buildings.At(task.CellIndex)?.Type == "quarry_shed")
                return Rules.QuarryShed.WorkSeconds;
            // Every task type reaching here needs an ActionSeconds entry under its ActionName key.
            return Rules.Helper.ActionSeconds[ActionName(task.Type)];
        }

        public Vec2? QuarryWorkSpot(HelperState h)
        {
            if (h.Task?.Type != TaskType.Quarry || h.Activity != Activity.Quarry)
                return null;
            BuildingState shed = Buildings.At(h.Task.CellIndex);
            if (shed == null || shed.Type != "quarry_shed")
                return null;
            // Takes the shed's smallest x and y and stands the helper just left of that corner.
            int minX = int.MaxValue,
                minY = int.MaxValue;
            foreach (int c in Buildings.Cells(shed))
            {
                minX = Math.Min(minX, c % State.Width);
                minY = Math.Min(minY, c / State.Width);
            }
            return new Vec2(minX - 0.45f, minY + 0.1f);
        }

        /// <summary>
        /// Several removal and repair tasks share the "weed" timing; any unlisted type, Harvest
        /// included, uses "harvest".
        /// </summary>
        private static string ActionName(TaskType type) =>
            type == TaskType.Fell ? "fell" :
            type == TaskType.RemoveStump ? "removeStump" :
            type == TaskType.Quarry ? "quarry" :
            type == TaskType.CollectLog ? "collectLog" :
            type == TaskType.RemovePlot ? "weed" :
            type == TaskType.RemovePath ? "weed" :
            type == TaskType.Clear ? "clear" :
            type == TaskType.Weed ? "weed" :
            type == TaskType.Repair ? "weed" :
            type == TaskType.Uproot ? "weed" :
            type == TaskType.Plow ? "plow" :
            type == TaskType.Plant ? "plant" :
            type == TaskType.Water ? "water" :
            type == TaskType.PlantTree ? "plantTree" :
            type == TaskType.Fertilise ? "fertilise" :
            type == TaskType.SupplyCompost ? "supplyCompost" :
            type == TaskType.CollectCompost ? "collectCompost" : "harvest";

        private static Activity ActionActivity(TaskType type) =>
            type == TaskType.Fell ? Activity.Fell :
            type == TaskType.RemoveStump ? Activity.Fell :
            type == TaskType.Quarry ? Activity.Quarry :
            type == TaskType.CollectLog ? Activity.Idle :
            type == TaskType.RemovePlot ? Activity.Weed :
            type == TaskType.RemovePath ? Activity.Hammer :
            type == TaskType.Clear ? Activity.Clear :
            type == TaskType.Weed ? Activity.Weed :
            type == TaskType.Repair ? Activity.Plow :
            type == TaskType.Uproot ? Activity.Weed :
            type == TaskType.Plow ? Activity.Plow :
            type == TaskType.Plant ? Activity.Plant :
            type == TaskType.Water ? Activity.Water :
            type == TaskType.PlantTree ? Activity.Plant :
            type == TaskType.Fertilise ? Activity.Plant :
            type == TaskType.SupplyCompost ? Activity.Drop :
            type == TaskType.CollectCompost ? Activity.Harvest : Activity.Harvest;

        /// <summary>
        /// Higher numbers win. Any unlisted type gets 10.
        /// </summary>
        private static int Priority(TaskType type) =>
            type == TaskType.Paint ? 26 : // the house job comes before ordinary planting
            type == TaskType.Build ? 26 :
            type == TaskType.DeliverBuilding ? 27 :
            type == TaskType.Harvest ? 40 :
            type == TaskType.Water ? 30 :
            type == TaskType.CollectLog ? 28 :
            type == TaskType.Repair ? 26 :
            type == TaskType.Weed ? 25 :
            type == TaskType.Fell ? 22 :
            type == TaskType.RemoveStump ? 22 :
            type == TaskType.Quarry ? 22 :
            type == TaskType.PlantTree ? 22 :
            type == TaskType.Plant ? 20 :
            type == TaskType.Clear ? 15 : 10;

        private HelperTask Candidate(int index)
        {
            // Cells whose route failed are skipped until retryAt.
            if (unreachableWork.TryGetValue(index, out double retryAt) && State.SimTime < retryAt)
                return null; // no route, and nothing has changed since it failed

            CellState cell = State.Cells[index];
            if (cell.ClaimedBy != -1)
                return null;
            // A multi-cell resource is offered only from its anchor cell, and only while
            // QuarryClaimed holds for it.
            if (cell.Resource?.Anchor is int anchor && (anchor != index || !QuarryClaimed(cell.Resource)))
                return null;
            foreach (AvatarOrder order in State.AvatarOrders) // an avatar order aims here
            {
                if (order.CellIndex == index)
                    return null;
            }
            // The order of these checks sets precedence: clear-out, then house job, building,
            // repair, logs, fruit, claimed land, and only then ordinary field work.
            if (State.ClearOut.Contains(index))
                return ClearOutCandidate(index);
            if (index == HouseAnchor && State.House.Job != null && !State.House.Job.ByPlayer)
                return BrainCandidate(TaskType.Paint, index, State.House.Job.Token);
            if (cell.BuildingId.HasValue)
                return Buildings.Candidate(index);
            if (cell.Damaged && cell.Land == Land.Clear)
                return RepairReady(index) ? BrainCandidate(TaskType.Repair, index, null) : null;
            // Logs on wild land stay until the stump is felled.
            if (cell.GroundLogs > 0 && cell.Land != Land.Wild) // stumpwood stays standing until it is felled
                return BrainCandidate(TaskType.CollectLog, index, "wood");
            // On a fruit tree the cell yields a harvest or nothing; no other task is offered
            // there.
            if (FarmProducers.Fruit(cell.Resource, Rules) && cell.Resource.Stage >= 0)
                return FarmProducers.Ripe(cell.Resource, Rules, FarmSeasons.At(State.SimTime, Rules).Season)
                    ? BrainCandidate(TaskType.Harvest, index, Rules.Tree(cell.Resource.Type).Fruit)
                    : null; // a tree in other season, or branches that are still empty
            if (cell.Land == Land.Claimed)
                return BrainCandidate(cell.Resource == null ? TaskType.Clear : ForestTask(cell.Resource), index, "hay");
            if (cell.Land != Land.Clear || cell.Path)
                return null;
            if (!FarmLand.Owned(State, Rules, index) || State.PlayerRemoved.Contains(index))
                return null;
            if (cell.Weeds)
                return BrainCandidate(TaskType.Weed, index, null);
            // A tree at stage 0 or 1 yields no task.
            if (cell.Crop == null && cell.Resource != null)
                return cell.Resource.Kind == ResourceKind.Tree && cell.Resource.Stage >= 0 && cell.Resource.Stage < 2
                    ? null
                    : BrainCandidate(ForestTask(cell.Resource), index, "hay");
            if (cell.Crop == null && cell.Resource == null)
            {
                // A woodlot is bare managed land; plant it only once the plan claims it.
                string species = FarmLots.PlantableWoodlotSpecies(State, Rules, index);
                if (species != null)
                    return BrainCandidate(TaskType.PlantTree, index, species);
            }
            if (cell.Crop != null)
            {
                if (Rules.Crop(cell.Crop.CropId).Wildflower)
                    return null; // wildflowers pay the bees, never the granary
                if (cell.Crop.Ready)
                    return BrainCandidate(TaskType.Harvest, index, cell.Crop.CropId);
                if (!cell.Crop.Watered)
                    return BrainCandidate(TaskType.Water, index, cell.Crop.CropId);
                if (cell.Fertiliser == 0)
                {
                    int? lot0 = FarmPlan.Lot(Rules, index % State.Width, index / State.Width);
                    // Feeding is offered only on plot cells or on lots whose role is "fields", and
                    // only when some fertiliser is in stock.
                    string feed = FarmPlotIndex.At(State, index) != null || (lot0.HasValue && FarmPlan.Role(Rules, lot0.Value) == "fields")
                        ? FarmFertiliser.BestAvailable(State, Rules)
                        : null;
                    if (feed != null)
                        return BrainCandidate(TaskType.Fertilise, index, feed);
                }
                return null;
            }
            // An explicit plan always wins over the automatic choice.
            string cropId = cell.Plan ?? FarmAutoPlan.Choose(State, Rules, index, autoPlanScan);
            if (cropId == null)
                return null;
            // Plowing comes before planting; the plan's crop is carried along.
            if (cell.Soil == Soil.Untilled)
                return BrainCandidate(TaskType.Plow, index, cropId);
            return CanSupplySeed(cropId, true) ? BrainCandidate(TaskType.Plant, index, cropId) : null;
        }

        private bool CanSupplySeed(string cropId, bool autonomous) =>
            HasSeed(cropId) || (autonomous && FarmMarket.Stock(State, Rules, FarmMarket.PurchaseKey(Rules, cropId)) > 0 &&
            (long)State.Coins - Rules.AutoPlan.SeedCoins >= FarmMarket.PurchaseUnitPrice(State, Rules, cropId));

        private void ConsumeSeed(string cropId, bool autonomous)
        {
            if (!HasSeed(cropId) && autonomous)
            {
                // Buys one seed into Seeds and then spends it below, so a purchase leaves the seed
                // count unchanged overall.
                State.Coins -= FarmMarket.PurchaseUnitPrice(State, Rules, cropId);
                if (!FarmMarket.Take(State, Rules, FarmMarket.PurchaseKey(Rules, cropId), 1))
                    throw new InvalidOperationException("Unavailable market seed.");
                State.Seeds[cropId]++;
            }
            State.Seeds[cropId] -= 1;
        }

        private void GainHarvestSeeds(string cropId, int cellIndex)
        {
            double chance = Rules.Crop(cropId).SeedsPerHarvest;
            if (chance <= 0)
                return;
            int extra = (int)chance;
            double rest = chance - extra;
            // The roll comes from the appearance seed, the cell and the crop's harvest count, so
            // it is repeatable for the same state yet differs between cells.
            uint roll = ForestStartLayout.CellSeed(State.AppearanceSeed, cellIndex * 397 + (int)State.Stats[cropId].Harvested);
            // The whole part of SeedsPerHarvest is always granted and the fraction is a chance in
            // 10000. With 1.35, one seed is certain and a second comes when roll % 10000 < 3500.
            if (rest > 0 && roll % 10000 < (uint)Math.Round(rest * 10000))
                extra += 1;
            if (extra > 0)
                State.Seeds[cropId] += extra;
        }

        private void ScanTasks(HelperState helper, WorkCategory category, ref int bestIndex, ref TaskType bestType, ref string bestCrop, ref double bestScore)
        {
            for (int i = 0; i < developedCells.Count; i++)
            {
                int index = developedCells[i];
                HelperTask candidate = Candidate(index);
                if (candidate == null)
                    continue;
                if (candidate.Type == TaskType.Paint && !CanPaintHouse(helper))
                    continue;
                if (category != WorkCategory.None && BrainJobs.Category(candidate.Type) != category)
                    continue;
                bool focused =
                    (helper.Focus == HelperFocus.Water && candidate.Type == TaskType.Water) ||
                    (helper.Focus == HelperFocus.Harvest && candidate.Type == TaskType.Harvest) ||
                    (helper.Focus == HelperFocus.Plant &&
                     (candidate.Type == TaskType.Plant || candidate.Type == TaskType.Plow ||
                      candidate.Type == TaskType.Clear || candidate.Type == TaskType.Weed ||
                      candidate.Type == TaskType.Fell || candidate.Type == TaskType.RemoveStump ||
                      candidate.Type == TaskType.Quarry || candidate.Type == TaskType.CollectLog ||
                      candidate.Type == TaskType.PlantTree));
                Vec2 spot = CellPosition(index);
                // Each unit of distance costs one point, so a harvest (40) 15 units away scores 25
                // and ties a weed (25) underfoot. The strict comparison below keeps whichever cell
                // was scanned first. A focus bonus of 100 outweighs every priority gap.
                double score = Priority(candidate.Type) + (focused ? 100 : 0)
                    - Vec2.Distance(helper.Position, spot)
                    - SulkTaskPenalty(helper, spot)
                    - FarmFence.TaskPenalty(State, Rules, helper, spot);
                if (score > bestScore)
                {
                    bestIndex = index;
                    bestType = candidate.Type;
                    bestCrop = candidate.CropId;
                    bestScore = score;
                }
            }
        }

        private HelperTask FindTask(HelperState helper, WorkCategory category = WorkCategory.None)
        {
            int bestIndex = -1;
            TaskType bestType = TaskType.Plow;
            string bestCrop = null;
            double bestScore = double.NegativeInfinity;

            // autoPlanScan exists only for this scan. The finally block clears it even if the scan
            // throws.
            autoPlanScan = FarmAutoPlan.BeginScan(State, Rules);
            if (Profiling)
                profClock.Restart();
            try
            {
                ScanTasks(helper, category, ref bestIndex, ref bestType, ref bestCrop, ref bestScore);
            }
            finally
            {
                autoPlanScan = null;
                if (Profiling)
                    TickScanMs += profClock.Elapsed.TotalMilliseconds;
            }

            // bestType and bestCrop are ignored when no cell scored.
            return bestIndex >= 0 ? new HelperTask { CellIndex = bestIndex, Type = bestType, CropId = bestCrop } : null;
        }

        /// <summary>
        /// Ordered tasks skip the plan check.
        /// </summary>
        private bool ValidPlan(HelperState h, CellState cell) =>
            h.Ordered || cell.Plan == h.Task.CropId || (FarmAutoPlan.Plannable(cell) && FarmAutoPlan.CanSupply(State, Rules, h.Task.CellIndex, h.Task.CropId));

        private bool ValidTask(HelperState h)
        {
            if (h.Task == null)
                return false;
            HelperTask task = h.Task;
            CellState cell = State.Cells[task.CellIndex];
            // The claim must still belong to this helper, or the task is dropped.
            if (cell.ClaimedBy != h.Id)
                return false;
            bool clearOut = State.ClearOut.Contains(task.CellIndex);
            // A player removal cancels autonomous work, but not ordered or clear-out work.
            if (!h.Ordered && !clearOut && State.PlayerRemoved.Contains(task.CellIndex))
                return false;
            if (task.Type == TaskType.Plow || task.Type == TaskType.Plant ||
                task.Type == TaskType.Water || task.Type == TaskType.Weed || task.Type == TaskType.Fertilise)
            {
                if (!FarmLand.Owned(State, Rules, task.CellIndex))
                    return false;
            }
            if (task.Type == TaskType.RemovePath)
                return (h.Ordered || clearOut) && cell.Land == Land.Clear && cell.Path && !cell.BuildingId.HasValue;
            if (task.Type == TaskType.Harvest && FarmProducers.Fruit(cell.Resource, Rules))
                return FarmProducers.Ripe(cell.Resource, Rules, FarmSeasons.At(State.SimTime, Rules).Season);
            if (task.Type == TaskType.CollectStation)
            {
                BuildingState output = Buildings.At(task.CellIndex);
                return output != null && !output.Demolish && output.Stage == BuildingStage.Done && output.StationOutput > 0;
            }
            if (task.Type == TaskType.Repair)
                return cell.Damaged && cell.Land == Land.Clear && !cell.BuildingId.HasValue && cell.Resource == null;
            if (task.Type == TaskType.CollectLog)
                return cell.GroundLogs > 0 && (cell.Land == Land.Clear ||
                    cell.Land == Land.Claimed || (task.MigrationWood && cell.Land == Land.Wild));
            if (task.Type == TaskType.Clear)
                return cell.Land == Land.Claimed && cell.Resource == null;
            if (task.Type == TaskType.Quarry)
            {
                BuildingState shed = Buildings.At(task.CellIndex);
                // At a quarry shed, autonomous quarrying continues only while stone is short. A
                // Quarry task not at a shed falls through to the resource check below.
                if (shed != null && shed.Type == "quarry_shed")
                    return shed.Stage == BuildingStage.Done && !shed.Demolish && (h.Ordered || Buildings.StoneShort());
            }
            if (task.Type == TaskType.Fell || task.Type == TaskType.RemoveStump || task.Type == TaskType.Quarry)
                return (cell.Land == Land.Claimed || cell.Land == Land.Clear ||
                        (task.MigrationWood && cell.Land == Land.Wild)) &&
                       cell.Resource != null && ForestTask(cell.Resource) == task.Type;
            if (task.Type == TaskType.SupplyCompost || task.Type == TaskType.CollectCompost)
            {
                BuildingState bin = Buildings.At(task.CellIndex);
                if (bin == null || bin.Type != "compost_bin" || bin.Stage != BuildingStage.Done)
                    return false;
                return task.Type == TaskType.SupplyCompost ? bin.CompostOrganics < Rules.Compost.BatchOrganics : bin.CompostGrade > 0;
            }
            if (task.Type == TaskType.CollectHoney)
            {
                BuildingState hive = Buildings.At(task.CellIndex);
                return hive != null && FarmBees.Is(hive.Type) && hive.Stage == BuildingStage.Done && FarmBees.HasHoney(hive);
            }
            // Every remaining task type needs clear, path-free, building-free land.
            if (cell.Land != Land.Clear || cell.Path || cell.BuildingId.HasValue)
                return false;

            switch (task.Type)
            {
                case TaskType.Weed:
                    return cell.Weeds && cell.Crop == null;
                case TaskType.Plow:
                    return !cell.Weeds && cell.Crop == null && cell.Soil == Soil.Untilled && ValidPlan(h, cell);
                case TaskType.Plant:
                    return !cell.Weeds && cell.Crop == null && cell.Soil == Soil.Tilled &&
                           ValidPlan(h, cell) && CanSupplySeed(task.CropId, !h.Ordered);
                case TaskType.Uproot:
                    return cell.Crop != null && cell.Crop.CropId == task.CropId;
                case TaskType.RemovePlot:
                    return (h.Ordered || clearOut) && cell.Soil == Soil.Tilled && cell.Crop == null && cell.Resource == null;
                case TaskType.Water:
                    return cell.Crop != null && cell.Crop.CropId == task.CropId && !cell.Crop.Ready && !cell.Crop.Watered;
                case TaskType.Harvest:
                    return cell.Crop != null && cell.Crop.CropId == task.CropId && cell.Crop.Ready;
                case TaskType.PlantTree:
                    return cell.Crop == null && cell.Resource == null &&
                           (FarmLots.PlantableWoodlotSpecies(State, Rules, task.CellIndex) == task.CropId ||
                            (h.Ordered && Rules.Tree(task.CropId) != null && State.TreeSeeds.TryGetValue(task.CropId, out int n) && n > 0));
                case TaskType.Fertilise:
                    // For Fertilise, CropId holds the fertiliser's inventory key chosen by
                    // Candidate, not the crop in the cell.
                    return cell.Crop != null && !cell.Crop.Ready && cell.Fertiliser == 0 && State.Inventory[task.CropId] > 0;
                default:
                    return false;
            }
        }

        private void MarkPlayerRemoved(int index)
        {
            State.PlayerRemoved.Add(index);
            CellState cell = State.Cells[index];
            cell.Plan = null;
            cell.Fallow = true;
            cell.WeedTimer = 0;
            cell.Weeds = false;
            // The cell leaves its zone, which may now be complete, so completion is checked again.
            if (cell.ZoneId >= 0)
            {
                ZoneOrder zone = ZoneById(cell.ZoneId);
                zone?.Cells.Remove(index);
                zone?.Done.Remove(index);
                if (zone != null)
                    CheckZoneComplete(zone.Id);
                cell.ZoneId = -1;
            }
        }

        private void ReleaseTask(HelperState h)
        {
            h.Fishing = null;
            h.WildlifeIdle = null;
            h.WildlifePause = 0;
            CancelRanch(h);
            CancelCare(h);
            CancelMeeting(h);
            CancelIdleMeetup(h);
            if (h.Path != null)
                h.Path.Valid = false;
            // The claim is cleared only if this helper still holds it, so another helper's claim
            // is never released.
            if (h.Task != null && h.Task.CellIndex >= 0 && State.Cells[h.Task.CellIndex].ClaimedBy == h.Id)
                State.Cells[h.Task.CellIndex].ClaimedBy = -1;
            h.Task = null;
            h.InsideHome = false;
            h.Phase = HelperPhase.Free;
            h.PhaseTimer = 0;
            h.Activity = Activity.Idle;
        }

        private void BeginLeg(HelperState h, HelperPhase phase, Vec2 target, bool allowRun = true)
        {
            h.BedTrip = false;
            if (h.Path != null)
                h.Path.Valid = false;
            h.InsideHome = false;
            h.Phase = phase;
            h.PhaseTimer = 0;
            // Running happens only when allowed and the target is farther than RunDistance.
            h.Running = allowRun && Vec2.Distance(h.Position, target) > Rules.Helper.RunDistance;
            Face(h, target);
            // Carrying anything overrides the walk and run animations.
            h.Activity = h.Carrying != null ? (h.Carrying.CropId == "wood" ? Activity.CarryLog : Activity.Carry) :
                         h.Running ? Activity.Run : Activity.Walk;
        }

        private void BeginStorage(HelperState h)
        {
            // Helper 0 carrying loose wood while the first avatar order collects logs is treated
            // as ordered and skips migration delivery.
            bool gatiTodoCarry = h.Id == 0 && h.Carrying?.CropId == "wood" &&
                !h.Carrying.DestinationBuildingId.HasValue &&
                State.AvatarOrders.Count > 0 && State.AvatarOrders[0].Kind == AvatarOrderKind.CollectLogs;
            if (gatiTodoCarry)
                h.Ordered = true;
            if (!gatiTodoCarry && BeginMigrationDelivery(h))
                return;
            BeginLeg(h, HelperPhase.ToStorage, Rules.Places.Storage.ToVec2(), false);
        }

        private static void Face(HelperState h, Vec2 target)
        {
            Vec2 diff = target - h.Position;
            // Near-zero offsets keep the old facing rather than normalizing a zero vector.
            if (diff.Length() > 1e-5f)
                h.Facing = diff.Normalized();
        }

        private bool Move(HelperState h, Vec2 target, double dt)
        {
            if (CargoTrip(h))
                return false;
            Vec2 before = h.Position;
            // Speed scales with dt, the ground at the starting position and the helper's injuries.
            float speed = (float)((h.Running ? Rules.Helper.RunSpeed : Rules.Helper.WalkSpeed) * dt * Buildings.SpeedAt(before) * FarmInjuries.Speed(Rules, h));
            bool arrived = FollowPath(h, target, speed, dt);
            Buildings.RecordWalk(h, before, target);
            WildlifeWalk(h);
            return arrived;
        }
    }
}
