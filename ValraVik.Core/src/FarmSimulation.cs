using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraVik.Core
{
    public sealed partial class FarmSimulation
    {
        private const double ShakeSeconds = 2.5;
        private bool censusKitchen;
        private bool censusAnimals;
        private const double StarvationSeconds = 20d;
        private const int HarvestChainCells = 4;
        private IReadOnlyList<int> fieldLots;
        private bool updatingHelpers;
        private const float BehindDepthCells = 2f;
        public bool AlwaysOpenMarket;
        private FarmPathPlanner paths;
        private int navigationVersion;
        private const double Epsilon = 1e-08;
        private double accumulator;
        public static bool Profiling;
        public double TickCropMs;
        public double TickScanMs;
        public const double DroppedSeconds = 1.1;
        public const int AvatarQueueLimit = 12;
        public const double IdleNapBelow = 0.8;
        private string[] treeSeedIds;
        private FarmAutoPlan.Totals autoPlanScan;
        private int fightCounter;

        public BuildingSystem Buildings { get; private set; }

        /// <summary>
        /// Returns one shared instance that is overwritten on every call, so a caller must copy its
        /// fields before calling again rather than keep the reference.
        /// </summary>
        private HelperTask BrainCandidate(TaskType type, int index, string crop = null)
        {
            brainCandidate.Type = type;
            brainCandidate.CellIndex = index;
            brainCandidate.CropId = crop;
            return brainCandidate;
        }

        private int BrainWorkAvailable(HelperState helper)
        {
            RebuildWorkCensus();
            int mask = 0;
            for (int group = 0; group < workCensus.Length; group++)
            {
                WorkCategory category = WorkLists.OldCategory((WorkGroup)group);
                // Each category bit is set at most once. The default category is never reported.
                if (category != default && (mask & 1 << (int)category) == 0)
                {
                    List<WorkCandidate> candidates = workCensus[group];
                    for (int i = 0; i < candidates.Count; i++)
                    {
                        // Paint work only counts if this cat may paint the house.
                        if (candidates[i].Type != TaskType.Paint || CanPaintHouse(helper))
                        {
                            mask |= 1 << (int)category;
                            break;
                        }
                    }
                }
            }
            return mask;
        }

        private bool BrainNearCat(HelperState cat)
        {
            foreach (HelperState other in State.Helpers)
            {
                // Lifted cats are ignored. For example, a cell size of 0.5 gives a radius of 4.
                if (other.Id != cat.Id && other.Activity != Activity.Lifted && Vec2.Distance(cat.Position, other.Position) <= 2f / Rules.Grid.CellSize)
                {
                    return true;
                }
            }
            return false;
        }

        private void BrainReaction(HelperState cat, string reaction, double seconds)
        {
            FarmAchievementEvents.Reaction(State, Rules, cat, reaction);
            cat.Reaction = reaction;
            cat.Brain.MoodAction = reaction;
            // Only these three reactions reset the grumble time.
            if (reaction == "grumble" || reaction == "grumble-mixed" || reaction == "kick-post")
            {
                cat.LastGrumble = State.SimTime;
            }
            cat.Phase = HelperPhase.Reaction;
            cat.PhaseTimer = seconds;
            // Only "nap-on-job" and "sulk" show as napping. "sulk-away" stays Idle.
            cat.Activity = reaction == "nap-on-job" || reaction == "sulk" ? Activity.Sleep : Activity.Idle;
        }

        private HelperTask BrainDecide(HelperState cat, double dt, bool allowIdleLife = true)
        {
            CatBrainState brain = cat.Brain;
            bool onDuty = BrainRhythm.OnDuty(State, cat, Clock);
            bool overtime = BrainRhythm.Overtime(State, Rules, cat, Clock);
            FarmWeather weather = Weather;
            bool soaked = weather.Wet && !FarmShelter.Sheltered(State, Rules, cat);
            if (cat.PassedOut)
            {
                // A passed-out cat recovers at the sheltered rate until it reaches 40 energy. The
                // epsilon keeps float drift from holding it just under 40.
                if (cat.Energy + Epsilon < 40d)
                {
                    cat.Energy = Math.Min(Rules.Helper.EnergyMax, cat.Energy + Rules.Brain.Needs.ShelteredRestorePerSecond * dt);
                    return null;
                }
                cat.PassedOut = false;
                cat.Activity = Activity.Idle;
                cat.IdleTimer = 0d;
                // Resetting NextDecision lets the cat that just woke choose an action in this same
                // tick.
                brain.NextDecision = 0d;
            }
            else if (cat.Energy <= 0.001 && cat.Activity != Activity.Sleep && !onDuty && !overtime && !BrainRhythm.SleepWindow(brain, Clock))
            {
                cat.PassedOut = true;
                cat.Activity = Activity.Sleep;
                cat.Reaction = null;
                return null;
            }
            if (cat.Activity == Activity.Sleep)
            {
                // Sleep continues only while needs are met, the cat is dry, off duty and not fully
                // rested. Failing any of these wakes it and forces a decision now.
                if (!onDuty && !overtime && brain.Hunger >= 45d && brain.Fun >= 55d && brain.Social >= 55d && !soaked && cat.Energy < Rules.Helper.EnergyMax - Epsilon)
                {
                    cat.Energy = Math.Min(Rules.Helper.EnergyMax, cat.Energy + Rules.Helper.SleepRestorePerSecond * dt);
                    return null;
                }
                cat.Activity = Activity.Idle;
                cat.IdleTimer = 0d;
                brain.NextDecision = 0d;
            }
            BrainJobs.Review(State, Rules, cat);
            // Idle time builds up only for an unsheltered idle cat with no task that is not
            // already due to sleep.
            if (cat.Activity == Activity.Idle && cat.Task == null && !BrainRhythm.ShouldSleep(State, cat, Clock) && !FarmShelter.Sheltered(State, Rules, cat))
            {
                cat.IdleTimer += dt;
                // An idle nap needs energy below 80 percent of the maximum. For example, a maximum
                // of 100 means under 80.
                if (!onDuty && !overtime && cat.IdleTimer + Epsilon >= IdleNapDelay && brain.Hunger >= 45d && brain.Fun >= 55d && brain.Social >= 55d && !soaked && cat.Energy < Rules.Helper.EnergyMax * IdleNapBelow)
                {
                    cat.Activity = Activity.Sleep;
                    return null;
                }
            }
            if (State.SimTime + Epsilon < brain.NextDecision)
            {
                // Between decisions, work is picked up again only if the last choice was work and
                // the matching duty window still holds: overtime for an overtime choice, on duty
                // otherwise.
                if (cat.Energy > 0.001 && brain.Scratch.SelectedWork && (brain.Scratch.SelectedOvertime ? overtime : onDuty))
                {
                    return BeginWorkFromLists(cat);
                }
                return null;
            }
            if (!onDuty && !overtime)
            {
                cat.IdleReason = HelperIdleReason.OffDuty;
            }
            else if (cat.Energy <= 0.001)
            {
                cat.IdleReason = HelperIdleReason.Tired;
            }
            if (brain.Hunger < 45d)
            {
                // A hungry cat with food or meals available goes to eat and stops working. Without
                // food it records NoFood and goes on deciding.
                if (BrainNeeds.Food(State, Rules, brain, false) != null || FarmKitchen.MealsOnHand(State, Rules) > 0L)
                {
                    brain.Scratch.SelectedWork = false;
                    brain.Scratch.SelectedOvertime = false;
                    // The next decision falls uniformly between the min and max delay. For
                    // example, with 2 and 6 and a random value of 0.25, it comes 3 seconds from
                    // now.
                    brain.NextDecision = State.SimTime + Rules.Brain.DecisionMinSeconds + brain.Random() * (Rules.Brain.DecisionMaxSeconds - Rules.Brain.DecisionMinSeconds);
                    cat.IdleReason = HelperIdleReason.None;
                    if (!BeginTableMeal(cat))
                    {
                        BeginLeg(cat, HelperPhase.ToHouse, HomeFor(cat), false);
                    }
                    return null;
                }
                cat.IdleReason = HelperIdleReason.NoFood;
            }
            // Automatic shaking needs a positive shake interval, wetness at the emote threshold,
            // the interval elapsed since the last shake, and a cat that is not lifted.
            if (Rules.Weather.SoakedShakeSeconds > 0d && cat.Wet + Epsilon >= Rules.Weather.WetEmoteThreshold && State.SimTime - cat.LastShake + Epsilon >= Rules.Weather.SoakedShakeSeconds && cat.Activity != Activity.Lifted)
            {
                cat.LastShake = State.SimTime;
                brain.NextDecision = State.SimTime + ShakeSeconds;
                BrainReaction(cat, "shake-off", ShakeSeconds);
                cat.Wet = Math.Max(0d, cat.Wet - Rules.Weather.ShakeReduction);
                return null;
            }
            int work = BrainWorkAvailable(cat);
            NeuronChoice choice = NeuronChooser.Choose(new BrainContext(Rules, State, cat, work, BrainNearCat(cat)), brain.Scratch);
            // Work flags are cleared on every decision, and only the work intents below set them
            // again.
            brain.Scratch.SelectedWork = false;
            brain.Scratch.SelectedOvertime = false;
            brain.NextDecision = State.SimTime + Rules.Brain.DecisionMinSeconds + brain.Random() * (Rules.Brain.DecisionMaxSeconds - Rules.Brain.DecisionMinSeconds);
            if (!choice.Success || choice.Neuron == null)
            {
                if (allowIdleLife)
                {
                    TryIdleLife(cat);
                }
                return null;
            }
            Neuron neuron = choice.Neuron;
            // "wait" leaves the idle timer running so an idle nap can still be reached.
            if (neuron.Intent != "wait")
            {
                cat.IdleTimer = 0d;
            }
            switch (neuron.Intent)
            {
                case "fish":
                    BeginFishing(cat);
                    break;
                case "work":
                case "cook":
                case "ranch":
                    brain.Scratch.SelectedWork = true;
                    brain.Scratch.SelectedOvertime = neuron.Id == "overtime";
                    return BeginWorkFromLists(cat);
                case "deliver":
                    if (cat.Carrying != null)
                    {
                        BeginStorage(cat);
                    }
                    break;
                case "eat":
                    if (!BeginTableMeal(cat))
                    {
                        BeginLeg(cat, HelperPhase.ToHouse, HomeFor(cat), false);
                    }
                    break;
                case "care":
                    BeginCare(cat);
                    break;
                case "sleep":
                    cat.BodyClockRest = !onDuty && BrainRhythm.SleepWindow(cat.Brain, Clock);
                    cat.Reaction = null;
                    BeginLeg(cat, HelperPhase.ToHouse, HomeFor(cat), false);
                    cat.BedTrip = true;
                    break;
                case "sleep_here":
                    cat.BodyClockRest = !onDuty && BrainRhythm.SleepWindow(cat.Brain, Clock);
                    BeginBrainWalk(cat, HelperPhase.ToSleepSpot, neuron.Id == "stargaze" ? SleepSpot(cat) : ShelterTarget(cat));
                    break;
                case "shelter":
                    BeginBrainWalk(cat, HelperPhase.ToShelter, ShelterTarget(cat));
                    cat.Reaction = "seek-shelter";
                    break;
                case "warm":
                    {
                        Vec2 fire;
                        if (FarmShelter.Fire(State, Rules, cat, out fire, false))
                        {
                            BeginBrainWalk(cat, HelperPhase.ToWarm, ClampDrop(fire.X, fire.Y));
                            cat.Reaction = "warm-by-fire";
                        }
                        break;
                    }
                case "dream":
                    BeginDream(cat);
                    break;
                case "nap":
                    BrainReaction(cat, "nap-on-job", 6d);
                    break;
                case "play":
                    // Only these three play ids are shown as their own reaction. Every other play
                    // neuron appears as "play".
                    BrainReaction(cat, neuron.Id == "chase-butterfly" || neuron.Id == "play-in-rain" || neuron.Id == "play-in-snow" ? neuron.Id : "play", 4d);
                    break;
                case "socialise":
                    {
                        HelperState nearest = null;
                        // Starts at the same radius as BrainNearCat and shrinks to the nearest
                        // partner found. Visitors are skipped here. The reaction plays even when
                        // no partner is found.
                        float nearestDistance = 2f / Rules.Grid.CellSize;
                        foreach (HelperState other in State.Helpers)
                        {
                            if (other != cat && !other.Visitor && other.Activity != Activity.Lifted && Vec2.Distance(cat.Position, other.Position) <= nearestDistance)
                            {
                                nearestDistance = Vec2.Distance(cat.Position, other.Position);
                                nearest = other;
                            }
                        }
                        BrainReaction(cat, "socialise", 4d);
                        if (nearest != null && Rules.Social != null)
                        {
                            SharedMoment(cat, nearest, Rules.Social.Greeting, false);
                        }
                        break;
                    }
                case "fight":
                    {
                        HelperState target = FarmSocial.QuarrelTarget(State, Rules, cat);
                        if (target == null)
                        {
                            break;
                        }
                        // A calm target below 40 stress drops its task, turns away and sulks
                        // instead of fighting.
                        if (target.Brain.Stress < 40d)
                        {
                            ReleaseTask(target);
                            // Faces the point mirrored through the target. For example, a target
                            // at (5,5) and cat at (4,5) gives (6,5).
                            Face(target, target.Position * 2f - cat.Position);
                            BrainReaction(target, "sulk-away", Rules.Social.BristleSeconds);
                            break;
                        }
                        StartFight(cat, target);
                        break;
                    }
                case "sit":
                    BrainReaction(cat, "sit-watch", 4d);
                    break;
                case "feel":
                    BrainReaction(cat, MoodPool.Draw(cat), ShakeSeconds);
                    break;
                case "tantrum":
                    // A tantrum lasts one in-game hour, Day.Seconds / 24. Stress is left at 60,
                    // above the threshold of 40 for sulking away from a quarrel.
                    BrainReaction(cat, brain.Random() < 0.5 ? "kick-post" : "sulk", Rules.Day.Seconds / 24d);
                    brain.Stress = 60d;
                    break;
                case "mood":
                    // "joy-tidy" appears as "inspect-something". Any other mood neuron shows under
                    // its own id.
                    BrainReaction(cat, neuron.Id == "joy-tidy" ? "inspect-something" : neuron.Id, ShakeSeconds);
                    if (neuron.Id == "shake-off")
                    {
                        cat.Wet = Math.Max(0d, cat.Wet - Rules.Weather.ShakeReduction);
                    }
                    if (neuron.Id == "grumble-mixed")
                    {
                        cat.Brain.Mood = Math.Max(0d, cat.Brain.Mood - 4d);
                    }
                    break;
                case "wander":
                    // A random offset of up to 1 / CellSize on each axis around the cat.
                    brain.Scratch.Target = ClampDrop(cat.Position.X + (float)(brain.Random() * 2d - 1d) / Rules.Grid.CellSize, cat.Position.Y + (float)(brain.Random() * 2d - 1d) / Rules.Grid.CellSize);
                    if (neuron.Id == "leave-shelter")
                    {
                        // Probes 8 directions 45 degrees apart, just past the larger of the fire
                        // and roof radii. The first unsheltered probe replaces the random target.
                        float reach = (float)(Math.Max(Rules.Weather.FireRadius, Rules.Weather.RoofRadius) + 1d) / Rules.Grid.CellSize;
                        for (int step = 0; step < 8; step++)
                        {
                            double angle = step * Math.PI / 4d;
                            Vec2 probe = ClampDrop(cat.Position.X + (float)Math.Cos(angle) * reach, cat.Position.Y + (float)Math.Sin(angle) * reach);
                            Vec2 position = cat.Position;
                            bool insideHome = cat.InsideHome;
                            // The cat is moved to the probe only to test shelter, and its position
                            // and InsideHome are restored right after.
                            cat.Position = probe;
                            cat.InsideHome = false;
                            bool sheltered = FarmShelter.Sheltered(State, Rules, cat);
                            cat.Position = position;
                            cat.InsideHome = insideHome;
                            if (!sheltered)
                            {
                                brain.Scratch.Target = probe;
                                break;
                            }
                        }
                    }
                    brain.Scratch.Target = FenceWander(cat, brain.Scratch.Target);
                    // A target hidden behind a building becomes the cat's own position, so the
                    // walk goes nowhere.
                    if (BehindBuilding(brain.Scratch.Target))
                    {
                        brain.Scratch.Target = cat.Position;
                    }
                    cat.Reaction = null;
                    BeginLeg(cat, HelperPhase.BrainWalk, brain.Scratch.Target, false);
                    break;
            }
            return null;
        }

        private static List<WorkCandidate>[] NewWorkCensus()
        {
            // One list per WorkGroup, indexed by its integer value, so WorkGroup values must run
            // from zero without gaps.
            int count = Enum.GetValues(typeof(WorkGroup)).Length;
            List<WorkCandidate>[] census = new List<WorkCandidate>[count];
            for (int i = 0; i < count; i++)
            {
                census[i] = new List<WorkCandidate>();
            }
            return census;
        }

        private void RebuildWorkCensus()
        {
            // Throttled to one rebuild per half second of sim time. Calls inside that window reuse
            // the previous lists even if cells have changed since.
            if (State.SimTime < censusAt + 0.5)
            {
                return;
            }
            censusAt = State.SimTime;
            foreach (List<WorkCandidate> list in workCensus)
            {
                list.Clear();
            }
            // The scan totals exist only while candidates are gathered. The finally block clears
            // them even when Candidate throws, so no later call sees a stale scan.
            autoPlanScan = FarmAutoPlan.BeginScan(State, Rules);
            try
            {
                for (int i = 0; i < developedCells.Count; i++)
                {
                    int cell = developedCells[i];
                    HelperTask task = Candidate(cell);
                    if (task != null)
                    {
                        WorkGroup group = CensusGroup(task.Type, cell);
                        workCensus[(int)group].Add(new WorkCandidate(cell, task.Type, task.CropId));
                    }
                }
            }
            finally
            {
                autoPlanScan = null;
            }
            // Kitchen and animal work have no cell candidates, so their availability is recorded
            // as flags instead.
            censusKitchen = FarmKitchen.CanCook(State, Rules, null) || FarmProducers.HasWork(State, Rules) || FarmProducers.CanServe(State, Rules);
            censusAnimals = FarmAnimals.AnyWork(State, Rules);
        }

        private bool Served(WorkGroup group, HelperState except)
        {
            foreach (HelperState other in State.Helpers)
            {
                if (other == except)
                {
                    continue;
                }
                bool serving;
                switch (group)
                {
                    case WorkGroup.Animals:
                        serving = other.Ranch != null;
                        break;
                    case WorkGroup.Kitchen:
                        serving = other.CookSite >= 0;
                        break;
                    default:
                        // The bounds check keeps tasks with a negative or out-of-range cell from
                        // indexing State.Cells.
                        serving = other.Task != null && other.Task.CellIndex >= 0 && other.Task.CellIndex < State.Cells.Count && CensusGroup(other.Task.Type, other.Task.CellIndex) == group;
                        break;
                }
                if (serving)
                {
                    return true;
                }
            }
            return false;
        }

        private bool GroupStarved(WorkGroup group)
        {
            // A group is starved when it has gone more than 20 seconds without being served while
            // work for it exists.
            if (State.SimTime - groupLastServed[(int)group] > StarvationSeconds)
            {
                switch (group)
                {
                    case WorkGroup.Animals:
                        return censusAnimals;
                    case WorkGroup.Kitchen:
                        return censusKitchen;
                }
                return workCensus[(int)group].Count > 0;
            }
            return false;
        }

        private WorkGroup CensusGroup(TaskType type, int cell)
        {
            // Weeding a cell that has a plan counts as planting work, and quarrying a cell with a
            // building counts as building work. This affects both the census and the served-time
            // tracking.
            if (type == TaskType.Weed && State.Cells[cell].Plan != null)
            {
                return WorkGroup.Plant;
            }
            if (type == TaskType.Quarry && State.Cells[cell].BuildingId.HasValue)
            {
                return WorkGroup.Build;
            }
            return WorkLists.Group(type);
        }

        private void NoteGroupServed(TaskType type, int cell)
        {
            groupLastServed[(int)CensusGroup(type, cell)] = State.SimTime;
        }

        private HelperTask BeginWorkFromLists(HelperState cat)
        {
            RebuildWorkCensus();
            if (State.Zones.Count > 0)
            {
                HelperTask zoneTask = BestZoneTask(cat);
                if (zoneTask != null)
                {
                    cat.IdleReason = HelperIdleReason.None;
                    return zoneTask;
                }
            }
            WorkGroup[] focus = WorkLists.FocusGroups(cat);
            WorkGroup[] order = Rules.Work.Order;
            bool focused = cat.Focus != default;
            for (int pass = 0; pass < 3; pass++)
            {
                for (int i = 0; i < order.Length; i++)
                {
                    WorkGroup group = order[i];
                    bool inFocus = Array.IndexOf(focus, group) >= 0;
                    // A group only counts as starved for a cat with no Focus. If the cat has focus
                    // groups, a starved group outside them still needs that no other helper is
                    // already serving it.
                    bool starved = !focused && GroupStarved(group) && (focus.Length == 0 || inFocus || !Served(group, cat));
                    // Pass 0 takes only starved groups, pass 1 only unstarved groups in the cat's
                    // focus, pass 2 only unstarved groups outside it. A cat with an empty focus
                    // list therefore does all its normal work in pass 2.
                    bool skip = pass == 0 ? !starved : starved || (pass == 1) != inFocus;
                    if (skip)
                    {
                        continue;
                    }
                    if (group == WorkGroup.Kitchen)
                    {
                        if (censusKitchen && (cat.Brain.Job == CatJob.Cook || !HasCook()) && (BeginStoredMeal(cat) || BeginStation(cat) || BeginCook(cat)))
                        {
                            cat.IdleReason = HelperIdleReason.None;
                            groupLastServed[(int)group] = State.SimTime;
                            return null;
                        }
                    }
                    else if (group == WorkGroup.Animals)
                    {
                        if (censusAnimals && BeginRanch(cat))
                        {
                            cat.IdleReason = HelperIdleReason.None;
                            groupLastServed[(int)group] = State.SimTime;
                            return null;
                        }
                    }
                    else
                    {
                        List<WorkCandidate> candidates = workCensus[(int)group];
                        int bestCell = -1;
                        double bestScore = double.NegativeInfinity;
                        TaskType bestType = TaskType.Plow;
                        string bestCrop = null;
                        for (int j = 0; j < candidates.Count; j++)
                        {
                            WorkCandidate candidate = candidates[j];
                            if (State.Cells[candidate.CellIndex].ClaimedBy != -1)
                            {
                                continue;
                            }
                            if (candidate.Type == TaskType.Paint && !CanPaintHouse(cat))
                            {
                                continue;
                            }
                            Vec2 position = CellPosition(candidate.CellIndex);
                            // Score is negative distance minus sulk and fence penalties, plus 8 on
                            // claimed land. For example, a claimed cell 10 away scores -2 and
                            // beats an unclaimed cell 3 away at -3.
                            double score = -Vec2.Distance(cat.Position, position) - SulkTaskPenalty(cat, position) - FarmFence.TaskPenalty(State, Rules, cat, position) + (State.Cells[candidate.CellIndex].Land == Land.Claimed ? 8 : 0);
                            if (score > bestScore)
                            {
                                bestScore = score;
                                bestCell = candidate.CellIndex;
                                bestType = candidate.Type;
                                bestCrop = candidate.CropId;
                            }
                        }
                        if (bestCell >= 0)
                        {
                            cat.IdleReason = HelperIdleReason.None;
                            return new HelperTask { CellIndex = bestCell, Type = bestType, CropId = bestCrop };
                        }
                    }
                }
            }
            cat.IdleReason = cat.Brain.Job == default ? HelperIdleReason.NoWork : HelperIdleReason.NoWorkForJob;
            return null;
        }

        private bool HasCook()
        {
            foreach (HelperState helper in State.Helpers)
            {
                // Only a non-visitor cook without a Focus counts, so a focused cook leaves kitchen
                // work open to others.
                if (!helper.Visitor && helper.Brain?.Job == CatJob.Cook && helper.Focus == default)
                {
                    return true;
                }
            }
            return false;
        }

        private bool HarvestChain(HelperState h, HelperTask t)
        {
            // No chaining once every carry slot holds a stack; the cat has to unload first.
            if (FarmCarry.Stacks(h) >= Rules.Helper.CarrySlots)
            {
                return false;
            }
            int width = Rules.Grid.Width;
            int height = Rules.Grid.Height;
            int x = t.CellIndex % width;
            int y = t.CellIndex / width;
            int bestCell = -1;
            float bestDistance = float.MaxValue;
            HelperTask bestTask = null;
            // HarvestChainCells of 4 gives a window of up to 9 by 9 cells, clipped at the grid
            // edges.
            for (int row = Math.Max(0, y - HarvestChainCells); row <= Math.Min(height - 1, y + HarvestChainCells); row++)
            {
                for (int column = Math.Max(0, x - HarvestChainCells); column <= Math.Min(width - 1, x + HarvestChainCells); column++)
                {
                    int cell = row * width + column;
                    if (cell == t.CellIndex || State.Cells[cell].ClaimedBy != -1)
                    {
                        continue;
                    }
                    if (State.Cells[cell].Crop?.Ready != true)
                    {
                        continue;
                    }
                    // Squared grid distance is enough for ordering. Ties keep the first cell
                    // scanned, which is row-major from the top-left of the window.
                    float distance = (column - x) * (column - x) + (row - y) * (row - y);
                    if (distance < bestDistance)
                    {
                        HelperTask task = Candidate(cell);
                        if (task != null && task.Type == TaskType.Harvest)
                        {
                            bestCell = cell;
                            bestDistance = distance;
                            bestTask = task;
                        }
                    }
                }
            }
            if (bestCell < 0)
            {
                return false;
            }
            // The old cell's claim is dropped before the new one is taken, so the cat holds
            // exactly one claimed cell at a time.
            State.Cells[t.CellIndex].ClaimedBy = -1;
            h.Task = new HelperTask { CellIndex = bestCell, Type = bestTask.Type, CropId = bestTask.CropId };
            State.Cells[bestCell].ClaimedBy = h.Id;
            BeginLeg(h, HelperPhase.ToCell, CellPosition(bestCell), true);
            return true;
        }

        private bool RowChain(HelperState h, HelperTask t)
        {
            int width = Rules.Grid.Width;
            int height = Rules.Grid.Height;
            int x = t.CellIndex % width;
            int y = t.CellIndex / width;
            // Offsets are tried in list order. The first unclaimed neighbour that wants the same
            // task type and crop wins, not the nearest one.
            foreach (ValueTuple<int, int> offset in RowChainOffsets)
            {
                int column = x + offset.Item1;
                int row = y + offset.Item2;
                if (column < 0 || row < 0 || column >= width || row >= height)
                {
                    continue;
                }
                int cell = row * width + column;
                if (State.Cells[cell].ClaimedBy != -1)
                {
                    continue;
                }
                HelperTask task = Candidate(cell);
                if (task != null && task.Type == t.Type && task.CropId == t.CropId)
                {
                    State.Cells[t.CellIndex].ClaimedBy = -1;
                    h.Task = new HelperTask { CellIndex = cell, Type = task.Type, CropId = task.CropId };
                    State.Cells[cell].ClaimedBy = h.Id;
                    BeginLeg(h, HelperPhase.ToCell, CellPosition(cell), true);
                    return true;
                }
            }
            return false;
        }

        internal bool BuildingFootprintBlocked(float minX, float minY, float maxX, float maxY, bool includeResources = true)
        {
            foreach (GroundObstacle obstacle in obstacles)
            {
                // Strict overlap test, so footprints that only touch an obstacle's edge are not
                // blocked.
                if (maxX > obstacle.MinX && minX < obstacle.MaxX && maxY > obstacle.MinY && minY < obstacle.MaxY)
                {
                    return true;
                }
            }
            for (int cell = 0; includeResources && cell < State.Cells.Count; cell++)
            {
                if (State.Cells[cell].Resource != null)
                {
                    float x = cell % State.Width;
                    float y = cell / State.Width;
                    // Each resource cell is treated as a 0.9-wide square centred on its cell
                    // coordinates.
                    if (maxX > x - 0.45f && minX < x + 0.45f && maxY > y - 0.45f && minY < y + 0.45f)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        internal void ReleaseBuildingWorkers(BuildingState b)
        {
            // Plot orders, ranch work tied to this pen or site, and cell tasks on the building are
            // all released. Task holders also lose their Ordered flag.
            foreach (int cell in Buildings.Cells(b))
            {
                CancelPlotOrder(cell);
            }
            foreach (HelperState helper in State.Helpers)
            {
                if (helper.Ranch != null && (helper.Ranch.PenId == b.Id || helper.Ranch.SiteId == b.Id))
                {
                    ReleaseTask(helper);
                }
            }
            foreach (HelperState helper in State.Helpers)
            {
                if (helper.Task != null && Buildings.At(helper.Task.CellIndex) == b)
                {
                    ReleaseTask(helper);
                    helper.Ordered = false;
                }
            }
        }

        private bool StartBuildingTask(HelperState h)
        {
            if (h.Task.Type != TaskType.Build && h.Task.Type != TaskType.DeliverBuilding)
            {
                return false;
            }
            // Delivery starts at storage to pick up material. Building work goes straight to the
            // site.
            if (h.Task.Type == TaskType.DeliverBuilding)
            {
                BeginLeg(h, HelperPhase.BuildingPickup, Rules.Places.Storage.ToVec2(), false);
            }
            else
            {
                BeginLeg(h, HelperPhase.BuildingSite, CellPosition(h.Task.CellIndex), true);
            }
            return true;
        }

        private bool StartBuildingOrder(HelperState h, AvatarOrder order)
        {
            if (order.Kind != AvatarOrderKind.Build)
            {
                return false;
            }
            BuildingState building = Buildings.At(order.CellIndex);
            // A finished building that is not being demolished has nothing left to do, so the
            // order completes.
            if (building == null || building.Stage == BuildingStage.Done && !building.Demolish)
            {
                FinishOrder(h, true);
                return true;
            }
            HelperTask task = Buildings.Candidate(order.CellIndex);
            // With no candidate the cat idles but keeps the order. True is still returned, since
            // build orders are handled only here.
            if (task == null)
            {
                h.Activity = Activity.Idle;
                return true;
            }
            h.Task = task;
            State.Cells[task.CellIndex].ClaimedBy = h.Id;
            StartBuildingTask(h);
            return true;
        }

        private bool UpdateBuildingHelper(HelperState h, double dt)
        {
            // A cat with no phase that still carries material bound for an unfinished site resumes
            // the delivery, but only if the site's anchor cell is free or already its own.
            if (h.Phase == default && h.Carrying != null && h.Carrying.DestinationBuildingId.HasValue)
            {
                BuildingState destination = Buildings.Find(h.Carrying.DestinationBuildingId.Value);
                if (destination != null && destination.Stage != BuildingStage.Done)
                {
                    int anchor = Buildings.Anchor(destination);
                    if (State.Cells[anchor].ClaimedBy == -1 || State.Cells[anchor].ClaimedBy == h.Id)
                    {
                        h.Task = new HelperTask { Type = TaskType.DeliverBuilding, CellIndex = anchor, CropId = h.Carrying.CropId };
                        State.Cells[anchor].ClaimedBy = h.Id;
                        BeginLeg(h, HelperPhase.BuildingSite, destination.Origin, false);
                        return true;
                    }
                }
            }
            if (h.Phase != HelperPhase.BuildingPickup && h.Phase != HelperPhase.BuildingSite && h.Phase != HelperPhase.BuildingWork)
            {
                return false;
            }
            BuildingState building = h.Task == null ? null : Buildings.At(h.Task.CellIndex);
            // The task ends as impossible if the building is gone, if it is done with no demolish
            // or move pending, or if another helper has taken over the claim.
            if (building == null || building.Stage == BuildingStage.Done && !building.Demolish && !building.MoveTo.HasValue || State.Cells[h.Task.CellIndex].ClaimedBy != h.Id)
            {
                EndBuildingTask(h, true);
                return true;
            }
            if (h.Phase == HelperPhase.BuildingPickup)
            {
                if (!Move(h, Rules.Places.Storage.ToVec2(), dt))
                {
                    return true;
                }
                if (!Buildings.Pickup(h, building.Id, h.Task.CropId))
                {
                    EndBuildingTask(h, false);
                    return true;
                }
                BeginLeg(h, HelperPhase.BuildingSite, building.Origin, false);
                return true;
            }
            if (h.Phase == HelperPhase.BuildingSite)
            {
                if (!Move(h, building.Origin, dt))
                {
                    return true;
                }
                if (h.Carrying != null)
                {
                    Buildings.Deliver(h);
                    EndBuildingTask(h, false);
                    return true;
                }
                // Building a new structure needs all its materials on site first. Demolishing or
                // moving does not.
                if (!building.Demolish && !building.MoveTo.HasValue && !Buildings.MaterialsReady(building))
                {
                    EndBuildingTask(h, false);
                    return true;
                }
                h.Phase = HelperPhase.BuildingWork;
                h.Activity = Activity.Hammer;
                return true;
            }
            // Energy, experience and the end of the task come only when Work reports true for this
            // step. Partial progress costs nothing.
            if (Buildings.Work(building.Id, dt * CatWorkSpeed(h, CatJob.Builder)))
            {
                h.Energy = Math.Max(0d, h.Energy - 1d * BrainRhythm.EnergyMultiplier(State, Rules, h));
                BrainSkills.Gain(Rules, h.Brain, CatJob.Builder, Rules.Brain.Skills.BuilderStageXp);
                EndBuildingTask(h, false);
            }
            return true;
        }

        private void EndBuildingTask(HelperState h, bool impossible)
        {
            BuildingState building = h.Task == null ? null : Buildings.At(h.Task.CellIndex);
            // Ordered helpers close their order once it is impossible or the building is finished.
            // Otherwise the claim is released and orders are reserved again.
            if (h.Ordered && (impossible || building == null || building.Stage == BuildingStage.Done))
            {
                FinishOrder(h, impossible);
            }
            else
            {
                ReleaseTask(h);
                h.Ordered = false;
                ReserveOrders();
            }
            // Material still carried when the task ends is taken back to storage.
            if (h.Carrying != null)
            {
                BeginStorage(h);
            }
        }

        private bool CargoTrip(HelperState cat)
        {
            ValueTuple<double, Activity> trip;
            if (cargoTrips.TryGetValue(cat.Id, out trip))
            {
                // While a trip is active this keeps returning true for 2.5 seconds. After that the
                // activity saved when the trip began is restored, but only if the reaction is
                // still "trip".
                if (cat.Reaction == "trip" && State.SimTime < trip.Item1)
                {
                    return true;
                }
                cargoTrips.Remove(cat.Id);
                if (cat.Reaction == "trip")
                {
                    cat.Reaction = null;
                    cat.Activity = trip.Item2;
                }
            }
            if (cat.Carrying == null || cat.Brain == null)
            {
                return false;
            }
            Neuron neuron = Rules.Brain.Neurons.FirstOrDefault(v => v.Id == "trip");
            double cooldown;
            if (neuron == null || cat.Brain.Cooldowns.TryGetValue(neuron.Id, out cooldown) && cooldown > State.SimTime)
            {
                return false;
            }
            BrainContext context = new BrainContext(Rules, State, cat, 0, false);
            if (neuron.Trait.HasValue && !cat.Brain.Has(neuron.Trait.Value))
            {
                return false;
            }
            foreach (BrainPredicate predicate in neuron.Predicates)
            {
                if (!predicate.Test(context))
                {
                    return false;
                }
            }
            // The cooldown is set before the success roll, so a failed roll also uses it up. It
            // never runs shorter than DecisionMinSeconds.
            cat.Brain.Cooldowns[neuron.Id] = State.SimTime + Math.Max(Rules.Brain.DecisionMinSeconds, neuron.CooldownSeconds);
            if (cat.Brain.Random() >= neuron.SuccessChance)
            {
                return false;
            }
            cargoTrips[cat.Id] = new ValueTuple<double, Activity>(State.SimTime + ShakeSeconds, cat.Activity);
            cat.Reaction = "trip";
            cat.Activity = Activity.Idle;
            FarmAchievementEvents.Reaction(State, Rules, cat, "trip");
            return true;
        }

        private double AnimalChance(AnimalState a, int salt)
        {
            // The result is the same for a given animal and salt within each 4-second slice of sim
            // time, so repeated calls in that slice agree. The seed is scaled by 2^32.
            return ForestStartLayout.CellSeed(State.AppearanceSeed ^ a.Id ^ salt, (int)(State.SimTime / 4d)) / 4294967296d;
        }

        private void TickAnimalEscape(AnimalState a, BuildingState pen, double dt, bool returnInside)
        {
            if (returnInside && !a.Loose)
            {
                // Animals that are not loose are walked back to a spot 0.6 past the gate inside
                // the pen, and their escape phase is cleared when they arrive.
                a.Target = FarmAnimals.GateInside(pen) + new Vec2(0f, 0.6f);
                AnimalWalk(a, dt);
                if (Vec2.Distance(a.Position, a.Target) < 0.001f)
                {
                    a.EscapePhase = 0;
                }
                return;
            }
            AnimalWalk(a, dt);
            if (Vec2.Distance(a.Position, a.Target) >= 0.001f)
            {
                return;
            }
            // Escape runs through phases: 1 leads to the gate, 2 steps out and sets Loose, 3 ends
            // in 0 on arrival. Each phase only advances once the animal is within 0.001 of its
            // target.
            if (a.EscapePhase == 1)
            {
                a.EscapePhase = 2;
                a.Target = FarmAnimals.GatePoint(pen);
                return;
            }
            if (a.EscapePhase == 2)
            {
                a.Loose = true;
                a.EscapePhase = 3;
                // The outside point lies 1 to 2 units beyond the gate. If that point is not open
                // ground, the animal stays where it stands.
                Vec2 outside = FarmAnimals.GatePoint(pen) - new Vec2(0f, 1f + (float)AnimalChance(a, 5199188));
                a.Target = LooseGround(outside) ? outside : a.Position;
                // At most one escape message per pen per in-game hour. For example, with a
                // 1440-second day, an hour is 60 seconds.
                long hour = (long)(State.SimTime / (Rules.Day.Seconds / 24d));
                if (pen.LastEscapeMessageHour != hour)
                {
                    pen.LastEscapeMessageHour = hour;
                    Emit("animal-escaped", FarmText.Format("message.animal_escaped", new object[] { AnimalName(a) }), -1, a.Species, 0);
                }
                return;
            }
            a.EscapePhase = 0;
        }

        private string AnimalName(AnimalState a)
        {
            return FarmText.Get("animals.name." + (a.Adult ? a.Species : Rules.Animals.Find(a.Species).Young));
        }

        private bool LooseGround(Vec2 p)
        {
            if (!FarmAnimals.OnLand(State, p))
            {
                return false;
            }
            // Rounds to the nearest cell. A point at 2.6 falls in cell 3, and a point at 2.4 falls
            // in cell 2.
            int x = (int)Math.Floor(p.X + 0.5f);
            int y = (int)Math.Floor(p.Y + 0.5f);
            if (Rules.IsBuilt(x, y) || State.Cells[y * State.Width + x].BuildingId.HasValue)
            {
                return false;
            }
            // Bounds are strict, so a point lying exactly on an obstacle edge still counts as open
            // ground.
            return !solidGround.Any(o => p.X > o.MinX && p.X < o.MaxX && p.Y > o.MinY && p.Y < o.MaxY);
        }
    }
}
