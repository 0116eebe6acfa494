using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ValraVik.Core
{
    public sealed partial class FarmSimulation
    {
        private void FollowAnimal(HelperState h, AnimalState a)
        {
            if (FarmAnimals.IsBird(a.Species))
            {
                a.Activity = AnimalActivity.Carried;
                a.Position = h.Position;
                return;
            }
            a.Activity = AnimalActivity.Led;
            var wp = h.Ranch.Trail;
            if (wp.Count == 0) wp.Add(a.Position);
            float step = Vec2.Distance(wp[wp.Count - 1], h.Position);
            // A point is added only when the helper actually moved.
            if (step > 0.0001f) wp.Add(h.Position);
            // While leading, the gap grows by half of each step, up to LeadDistance.
            if (h.Ranch.Phase == HelperPhase.Leading) h.Ranch.LeadGap = Math.Min(Rules.Animals.LeadDistance, h.Ranch.LeadGap + step * 0.5);
            // Chore phases ordered at or after ToAnimal use a fixed 0.25 gap.
            double gap = h.Ranch.Phase >= HelperPhase.ToAnimal ? 0.25 : h.Ranch.LeadGap;
            // Walk back from the newest trail point, using up the gap one segment at a time. The
            // animal goes on the first segment long enough to hold what is left. For example, gap
            // 1.0 with segments 0.4 and then 0.8 leaves 0.6, so the animal lands 0.6 along the
            // second segment. If no segment is long enough, the animal and the trail stay as they
            // are.
            for (int i = wp.Count - 1; i > 0; i--)
            {
                float seg = Vec2.Distance(wp[i], wp[i - 1]);
                if (seg >= gap)
                {
                    Vec2 p = wp[i] + (wp[i - 1] - wp[i]) * (float)(gap / seg);
                    // Facing changes only on a real move, so a zero vector is never normalised.
                    if (Vec2.Distance(p, a.Position) > 0.0001f) a.Facing = (p - a.Position).Normalized();
                    a.Position = p;
                    // Keep wp[i - 1] as the oldest point, so the segment the animal stands on is
                    // still there on the next tick.
                    if (i > 1) wp.RemoveRange(0, i - 1);
                    return;
                }
                gap -= seg;
            }
        }
        private bool UpdateRanch(HelperState h, double dt)
        {
            var chore = h.Ranch;
            // Returning false means the helper has no ranch chore to run.
            if (chore == null) return false;
            var pen = Buildings.Find(chore.PenId);
            var species = Rules.Animals.ForPen(pen?.Type);
            var animal = Animal(chore.AnimalId);
            var site = Buildings.Find(chore.SiteId);
            // Low energy, hunger under 15 or bedtime ends the chore. Anything being carried goes
            // to storage.
            bool cancel = h.Energy <= Epsilon || h.Brain.Hunger < 15 || BrainRhythm.ShouldSleep(State, h, Clock);
            if (!Rules.AnimalsEnabled || species == null || pen.Stage != BuildingStage.Done || cancel || (chore.SiteId > 0 && !FarmAnimals.Finished(site, "ahumadero")) || (chore.AnimalId > 0 && animal == null))
            {
                CancelRanch(h);
                h.Phase = HelperPhase.Free;
                h.Activity = Activity.Idle;
                if (h.Carrying != null) BeginStorage(h);
                return true;
            }
            chore.Timer += dt;
            h.PhaseTimer = chore.Timer;
            // A gate step can use up the whole tick.
            if (UpdateRanchGate(h, pen, animal, site, dt)) return true;
            switch (chore.Phase)
            {
                case HelperPhase.ToFeedStore:
                    if (Move(h, Rules.Places.Storage.ToVec2(), dt))
                    {
                        // Room is capped by both the trip size and free feeder space. With
                        // FeedPerTrip 10, capacity 30 and feed 25, room is 5. If no food fits, the
                        // chore ends.
                        int room = Math.Min(Rules.Animals.FeedPerTrip, Rules.Animals.FeederCapacity - pen.Feed);
                        // Bugs come first, then the cheapest food, then ordinal id, so the choice
                        // is deterministic.
                        foreach (var food in Rules.AllItems.Where(i => species.Eats(Rules, i.Id)).OrderBy(i => i.Id == "bugs" ? 0 : 1).ThenBy(i => i.SellPrice).ThenBy(i => i.Id, StringComparer.Ordinal))
                        {
                            int amount = Math.Min(room, State.Inventory[food.Id]);
                            if (amount <= 0) continue;
                            State.Inventory[food.Id] -= amount;
                            State.Stats[food.Id].Delivered += amount;
                            chore.Feed.Add(food.Id, amount);
                            room -= amount;
                        }
                        if (chore.Feed.Count == 0) EndRanch(h); else { EnterRanchGate(h, HelperPhase.ToPenFeeder); h.Activity = Activity.Carry; }
                    }
                    break;
                case HelperPhase.ToPenFeeder:
                    h.Activity = Activity.Carry;
                    if (MoveInPen(h, FarmAnimals.FeedSpot(pen), dt)) { RanchWait(h, HelperPhase.Feeding, Activity.Feed); h.Facing = new Vec2(1, 0); }
                    break;
                case HelperPhase.Feeding:
                    h.Activity = Activity.Feed;
                    if (chore.Timer + Epsilon < 2) break;
                    // Feeder space is read again on arrival, and any leftover goes back through
                    // ReturnFeed.
                    int room2 = Rules.Animals.FeederCapacity - pen.Feed;
                    foreach (var key in chore.Feed.Keys.ToList())
                    {
                        int put = Math.Min(room2, chore.Feed[key]);
                        pen.Feed += put; room2 -= put; chore.Feed[key] -= put;
                    }
                    // Every animal in the pen takes this helper as its carer.
                    foreach (var resident in State.Animals.Where(x => x.PenId == pen.Id)) resident.Carer = h.Id;
                    BrainSkills.Gain(Rules, h.Brain, CatJob.Rancher, Rules.Brain.Skills.RancherFeedXp);
                    if (BrainSkills.Tier(Rules, h.Brain, CatJob.Rancher) >= 2) BrainMorale.SetMood(State, Rules, h.Brain, "job", "rancher-tier2-feed", Rules.Brain.Skills.RancherTier2FeedMood);
                    ReturnFeed(h); chore.Completed = true; LeaveRanchGate(h, HelperPhase.Free);
                    break;
                case HelperPhase.ToProduct:
                    // If the product was taken meanwhile, the chore ends.
                    if (!animal.ProductReady) { EndRanch(h); break; }
                    // Animals that are not birds stop in place while collected.
                    if (MoveInPen(h, ProductPoint(animal), dt)) { RanchWait(h, HelperPhase.Collecting, FarmAnimals.ProductActivity(animal.Species)); h.Facing = FarmAnimals.IsBird(animal.Species) ? new Vec2(0, -1) : new Vec2(1, 0); if (!FarmAnimals.IsBird(animal.Species)) { animal.Target = animal.Position; animal.Activity = AnimalActivity.Idle; } }
                    break;
                case HelperPhase.Collecting:
                    h.Activity = FarmAnimals.ProductActivity(animal.Species);
                    if (chore.Timer + Epsilon < 2) break;
                    animal.ProductReady = false; animal.Carer = h.Id;
                    GiveMaterial(h, species.Daily.Item, species.Daily.Count);
                    chore.Completed = true; LeaveRanchGate(h, HelperPhase.Free); BrainSkills.Gain(Rules, h.Brain, CatJob.Rancher, Rules.Brain.Skills.RancherCollectXp);
                    h.Activity = animal.Species == "cow" ? Activity.Milk : Activity.Carry;
                    break;
                case HelperPhase.ToAnimal:
                    if (MoveInPen(h, animal.Position, dt)) { LeaveRanchGate(h, HelperPhase.Leading); FollowAnimal(h, animal); h.Activity = FarmAnimals.IsBird(animal.Species) ? Activity.CarryHen : Activity.Lead; }
                    break;
                case HelperPhase.Leading:
                    h.Activity = FarmAnimals.IsBird(animal.Species) ? Activity.CarryHen : Activity.Lead;
                    bool arrived = Move(h, FarmAnimals.GoodbyeSpot(Rules, site), dt);
                    FollowAnimal(h, animal);
                    // Birds snap to the helper, and the animal then walks to the smokehouse entry
                    // alone.
                    if (arrived) { if (FarmAnimals.IsBird(animal.Species)) animal.Position = h.Position; animal.Target = FarmAnimals.Entry(Rules, site); animal.Activity = AnimalActivity.Led; RanchWait(h, HelperPhase.AtAhumadero, Activity.Idle); h.Facing = new Vec2(1, 0); }
                    break;
                case HelperPhase.AtAhumadero:
                    // The timer is reset while the animal is still walking, so the goodbye
                    // countdown starts only once the animal stands at the entry.
                    if (Vec2.Distance(animal.Position, FarmAnimals.Entry(Rules, site)) > 0.001f) { AnimalWalk(animal, dt); animal.Activity = AnimalActivity.Led; chore.Timer = h.PhaseTimer = 0; }
                    else { animal.Activity = AnimalActivity.Goodbye; if (chore.Timer + Epsilon < Rules.Animals.GoodbyeSeconds) break; animal.Activity = AnimalActivity.Inside; RanchWait(h, HelperPhase.InsideAhumadero, Activity.Idle); }
                    break;
                case HelperPhase.InsideAhumadero:
                    if (chore.Timer + Epsilon < Rules.Animals.InsideSeconds) break;
                    // The carer may have moved to a colony, so colony cats are searched as well.
                    var cat = Helper(animal.Carer) ?? State.Colonies.SelectMany(colony => colony.Cats).FirstOrDefault(c => c.Id == animal.Carer);
                    if (cat != null) cat.GoodbyeSadSeconds = Rules.Animals.SadSeconds;
                    bool first = true;
                    // Everything counts as harvested. The first item goes into the helper's hands
                    // and the rest go straight to storage.
                    foreach (var item in species.Ahumadero) { State.Stats[item.Key].Harvested += item.Value; if (first) { FarmCarry.Pick(State, Rules, h, new CarryingState { CropId = item.Key, Count = item.Value }, true); first = false; } else { State.Inventory[item.Key] += item.Value; State.Stats[item.Key].Stored += item.Value; } }
                    // Setting the id to -1 stops the "AnimalId > 0 && animal == null" cancel check
                    // from firing on the later phases.
                    State.Animals.Remove(animal); chore.AnimalId = -1;
                    h.Position = FarmAnimals.Exit(Rules, site);
                    Emit("animal-goodbye", FarmText.Format("message.animal_goodbye", FarmPanelModel.Name(h.Id)), h.Id, animal.Species, 0);
                    AnimalMemory("firstGoodbye");
                    RanchWait(h, HelperPhase.LeavingAhumadero, FarmAnimals.ProductCarry(h)); break;
                case HelperPhase.LeavingAhumadero:
                    // The chore ends one tick after the exit.
                    EndRanch(h); h.Activity = FarmAnimals.ProductCarry(h); break;
            }
            return true;
        }

        private void TickColonies()
        {
            // FarmColonies.Tick runs at most once per whole simulated second. A jump of several
            // seconds still gives one tick.
            var full = (long)Math.Floor(State.SimTime);
            if (full == colonySecond) return;
            colonySecond = full;
            FarmColonies.Tick(State, Rules);
        }
        private void ColonyTravelDay()
        {
            // This runs once per day index.
            var day = Clock.DayIndex;
            if (State.TravelDay == day) return;
            State.TravelDay = day;
            // The copy lets Send and TryReturn change State.Colonies without breaking the loop.
            foreach (var c in State.Colonies.ToArray())
                if (FarmColonyTrade.Connected(State, c))
                {
                    FarmColonyTrade.Send(State, Rules, c);
                    TryReturn(c, day);
                }
            TryLeave();
        }
        private void TryReturn(ColonyState c, long day)
        {
            var rules = Rules.Migration;
            // There is at most one return per colony per day. A colony never gives up its last
            // cat, and it must be at least ReturnAfterDays old. The farm needs a free bed, food,
            // care and room under the cat cap.
            if (c.ReturnDay == day || c.Cats.Count <= 1 || State.SimTime - c.Founded < rules.ReturnAfterDays * Rules.Day.Seconds || FreeBeds <= 0 || !FarmColonyTravel.FoodAtHome(State, Rules) || !FarmColonyTravel.CaredFor(State, Rules) || State.Helpers.Count >= FarmHomes.FarmCatCap(State, Rules))
                return;
            // Cats are tried in Id order with a roll seeded by colony, cat and day, so the outcome
            // is the same for a given day. Only the first success departs.
            foreach (var h in c.Cats.OrderBy(h => h.Id))
            {
                if (FarmColonyTravel.Travelling(State, h.Id) || !FarmColonyTravel.Unhappy(Rules, c, h) || FarmSocial.Roll(State, c.Id, h.Id, day * 7919 + 1000039) >= rules.ReturnChance)
                    continue;
                c.ReturnDay = day;
                FarmColonyTravel.Depart(State, c, h);
                State.ColonyJourneys.Add(new ColonyJourney { Colony = c.Id, Cat = h.Id, Kind = ColonyJourneyKind.Return });
                return;
            }
        }
        private void TryLeave()
        {
            // Only one Leave journey may be pending at a time.
            if (!FarmColonyTravel.LongNeglect(State, Rules) || State.ColonyJourneys.Exists(j => j.Kind == ColonyJourneyKind.Leave))
                return;
            // The smallest connected colony is chosen, with ties broken by Id. The most
            // discontented eligible cat goes, with ties broken by Id.
            var colony = State.Colonies.Where(c => FarmColonyTrade.Connected(State, c)).OrderBy(c => c.Cats.Count).ThenBy(c => c.Id).FirstOrDefault();
            if (colony == null)
                return;
            var cat = State.Helpers.Where(h =>
                FarmMigration.Resident(h) && !h.Arriving && h.Brain != null && h.Discontent >= Rules.Migration.DreamDays
                && FarmSocial.ResolutionAvailable(h) && !FarmColonyTravel.Travelling(State, h.Id) && !FarmMigration.InProject(State, h.Id))
                .OrderByDescending(h => h.Discontent).ThenBy(h => h.Id).FirstOrDefault();
            if (cat == null)
                return;
            ReleaseTask(cat);
            cat.Reaction = null;
            FarmCarry.StoreAll(State, cat, false);
            cat.Visitor = true;
            // The home is cleared before Reconcile so the bed is freed.
            cat.Home = 0;
            cat.Phase = HelperPhase.Free;
            cat.Activity = Activity.Carry;
            State.ColonyJourneys.Add(new ColonyJourney { Colony = colony.Id, Cat = cat.Id, Kind = ColonyJourneyKind.Leave });
            FarmHomes.Reconcile(State, Rules);
            FarmAchievementEvents.PopulationChanged(State);
            Emit("colony_leave", FarmText.Format("message.colony_leave", FarmPanelModel.Name(cat.Id), FarmColonies.Name(colony)), cat.Id);
        }

        private bool UpdateJourney(HelperState h, double dt)
        {
            var journey = State.ColonyJourneys.Find(v => v.Cat == h.Id);
            if (journey == null) return false;
            var colony = State.Colonies.Find(v => v.Id == journey.Colony);
            if (colony == null) { State.ColonyJourneys.Remove(journey); h.Visitor = false; return false; }
            var landing = State.Islets[colony.Islet].Landing;
            var storage = Rules.Places.Storage.ToVec2();
            // Return journeys and the first trade leg head to storage. Leave journeys and the
            // second trade leg head to the island landing.
            bool returning = journey.Kind == ColonyJourneyKind.Return || journey.Kind == ColonyJourneyKind.Trade && journey.Leg == 0;
            h.Activity = journey.Kind != ColonyJourneyKind.Leave && !journey.Goods.Values.Any(n => n > 0) ? Activity.Walk : Activity.Carry;
            if (!MigrationMove(h, returning ? storage : landing, dt)) return true;
            if (journey.Kind == ColonyJourneyKind.Trade && journey.Leg == 0)
            {
                // Goods are swapped at storage, then the helper turns back toward the colony.
                FarmColonyTrade.Exchange(State, Rules, journey);
                journey.Leg = 1;
                return true;
            }
            // Arrival is only recorded here. FinishJourneys may remove the helper from
            // State.Helpers, and the Contains check keeps a journey from being queued twice.
            if (!arrivedJourneys.Contains(journey)) arrivedJourneys.Add(journey);
            h.Activity = Activity.Idle;
            return true;
        }

        private void FinishJourneys()
        {
            foreach (var journey in arrivedJourneys)
            {
                var colony = State.Colonies.Find(v => v.Id == journey.Colony);
                var h = Helper(journey.Cat);
                // The journey is dropped even when its colony or helper is gone.
                State.ColonyJourneys.Remove(journey);
                if (colony == null || h == null) continue;
                if (journey.Kind == ColonyJourneyKind.Return)
                {
                    h.Visitor = false;
                    h.Discontent = 0;
                    h.Phase = HelperPhase.Free;
                    h.Activity = Activity.Idle;
                    h.Position = ClampDrop(h.Position.X, h.Position.Y);
                    FarmHomes.Reconcile(State, Rules);
                    FarmAchievementEvents.PopulationChanged(State);
                    Emit("return", FarmText.Format("message.return", FarmPanelModel.Name(h.Id), FarmColonies.Name(colony)), h.Id);
                }
                else
                {
                    foreach (var good in journey.Goods)
                        if (good.Value > 0)
                        {
                            // TryGetValue leaves current at 0 for goods the colony has never
                            // stocked.
                            colony.Stock.TryGetValue(good.Key, out var current);
                            colony.Stock[good.Key] = current + good.Value;
                        }
                    // Carried goods go into farm storage before the helper leaves State.Helpers.
                    FarmCarry.StoreAll(State, h, false);
                    State.Helpers.Remove(h);
                    FarmSocial.Release(State, h.Id, false);
                    h.Visitor = false;
                    h.Position = State.Islets[colony.Islet].Landing;
                    colony.Cats.Add(h);
                    if (h.Brain != null) colony.Wellbeing[h.Id] = h.Brain.Wellbeing;
                    if (journey.Kind == ColonyJourneyKind.Leave)
                    {
                        FarmHomes.Reconcile(State, Rules);
                        FarmAchievementEvents.PopulationChanged(State);
                    }
                }
            }
            arrivedJourneys.Clear();
        }

        public double ApplyTimeAway(double realSeconds)
        {
            // "!(realSeconds > 0)" also rejects NaN.
            if (!MigrationEnabled || !(realSeconds > 0) || double.IsInfinity(realSeconds)) return 0;
            var rules = Rules.Migration;
            // Days are capped at OfflineCapDays, and anything under an hour is ignored. With
            // Day.Seconds 600, 300 real seconds gives 0.5 days, reported as 12 hours.
            double days = Math.Min(rules.OfflineCapDays, realSeconds / Rules.Day.Seconds);
            if (days < 1.0 / 24.0) return 0;
            // Time away counts as time without care. The value is floored at 0.
            State.LastCareTime = Math.Max(0, State.LastCareTime - days * Rules.Day.Seconds);
            foreach (var h in State.Helpers)
                if (FarmMigration.Resident(h))
                    h.Discontent = Math.Max(0, h.Discontent + days * rules.AwayDiscontentPerDay);
            foreach (var c in State.Colonies) c.DayProgress += days * Rules.Day.Seconds;
            FarmColonies.Tick(State, Rules);
            Emit("time_away", FarmText.Format("message.time_away", Math.Max(1, (int)Math.Round(days * 24))));
            return days;
        }
        private bool StartCompostTask(HelperState h)
        {
            if (h.Task.Type != TaskType.SupplyCompost) return false;
            BeginLeg(h, HelperPhase.CompostPickup, Rules.Places.Storage.ToVec2());
            return true;
        }
        private bool UpdateCompostHelper(HelperState h, double dt)
        {
            if (h.Phase != HelperPhase.CompostPickup) return false;
            // Pickup is abandoned if the bin is gone, unclaimed by this helper or already holds a
            // full batch.
            var b = h.Task == null ? null : Buildings.At(h.Task.CellIndex);
            if (b == null || b.Type != "compost_bin" || State.Cells[h.Task.CellIndex].ClaimedBy != h.Id || b.CompostOrganics >= Rules.Compost.BatchOrganics)
            {
                ReleaseTask(h);
                return true;
            }
            if (!Move(h, Rules.Places.Storage.ToVec2(), dt)) return true;
            // Organics are checked again on arrival at storage.
            if (State.Inventory["organics"] <= 0)
            {
                ReleaseTask(h);
                return true;
            }
            State.Inventory["organics"]--;
            // Each trip carries one unit, tagged for this bin.
            FarmCarry.Pick(State, Rules, h, new CarryingState { CropId = "organics", Count = 1, DestinationBuildingId = b.Id }, true);
            BeginLeg(h, HelperPhase.ToCell, b.Origin);
            return true;
        }

        private void SyncFenceSides()
        {
            var f = State.Fence;
            if (f != null && f.SideOf.Count > 0)
            {
                departedFenceCats.Clear();
                // Departed ids are gathered first because SideOf cannot be changed while its keys
                // are enumerated.
                foreach (var id in f.SideOf.Keys)
                {
                    var h = Helper(id);
                    if (h == null || !FarmFence.Resident(h)) departedFenceCats.Add(id);
                }
                foreach (var id in departedFenceCats) f.SideOf.Remove(id);
                // Newcomers get a side only while sides are still assigned.
                if (f.SideOf.Count > 0)
                    foreach (var h in State.Helpers)
                        if (FarmFence.Resident(h) && !f.SideOf.ContainsKey(h.Id))
                            f.SideOf[h.Id] = FarmFence.PreferredSide(State, Rules, h.Id, f.SideOf);
            }
            FarmFence.DeriveSides(State);
        }

        private void FenceDay()
        {
            var f = State.Fence;
            if (f == null)
            {
                var split = FarmFence.Split(State, Rules);
                if (split == null) return;
                f = FarmFence.Layout(State, Rules, split);
                State.Fence = f;
                FarmFence.DeriveSides(State);
                PlaceFenceLine(f, true);
                Emit("fence_goal", FarmText.Get("message.fence_goal"));
                CheckFenceDone();
                return;
            }
            // Empty sides mean there is no feud left to keep.
            if (f.SideOf.Count == 0) return;
            if (f.Waiting.Count > 0 && PlaceFenceLine(f) > 0) { f.Built = false; CheckFenceDone(); }
            // CalmDays counts consecutive days with no crossings. Reaching FenceCalmDays clears
            // the sides.
            f.CalmDays = FarmFence.Crossing(State, Rules, f.SideOf) == 0 ? f.CalmDays + 1 : 0;
            if (f.CalmDays >= Rules.Social.FenceCalmDays) { f.SideOf.Clear(); FarmFence.DeriveSides(State); }
        }

        public bool StageFence()
        {
            if (State.Fence != null) return false;
            var hs = State.Helpers.Where(FarmFence.Resident).OrderBy(h => h.Position.X).ThenBy(h => h.Id).ToList();
            if (hs.Count < 4) return false;
            int half = hs.Count / 2;
            // Residents are split into left and right halves by X. Each pair is moved to exactly
            // -60 across the split or 30 within it by adding the difference. For example, a
            // current 10 across the split gets -70.
            for (int i = 0; i < hs.Count; i++)
                for (int j = i + 1; j < hs.Count; j++)
                    FarmSocial.Add(State, Rules, hs[i].Id, hs[j].Id, (i < half != j < half ? -60 : 30) - FarmSocial.Get(State, Rules, hs[i].Id, hs[j].Id));
            State.Inventory.TryGetValue("wood", out var wood);
            // Enough wood is granted for a full line.
            State.Inventory["wood"] = wood + Rules.Social.FenceMaxSegments;
            FenceDay();
            if (State.Fence == null) return false;
            // Crops on queued cells are cleared so the second placement can build them at once.
            foreach (var i in State.Fence.Waiting.ToArray()) State.Cells[i].Crop = null;
            PlaceFenceLine(State.Fence);
            return true;
        }

        private int PlaceFenceLine(FenceState f, bool decided = false)
        {
            // Routes are taken before any segment is placed, so only paths that worked beforehand
            // are repaired.
            var routes = FenceRoutes();
            int placed = 0;
            int built = State.Buildings.Count(b => FarmFence.Segment(b.Type));
            // The cap counts fence buildings that already exist. A line on "x" runs down the rows
            // at a fixed x and is rotated 90.
            for (int i = 0; i < (f.Axis == "x" ? State.Height : State.Width) && built + placed < Rules.Social.FenceMaxSegments; i++)
            {
                int x = f.Axis == "x" ? f.Line : i, y = f.Axis == "x" ? i : f.Line;
                int index = y * State.Width + x;
                var cell = State.Cells[index];
                if (!decided && !f.Waiting.Contains(index)) continue;
                // When the line is first decided, cropped field cells are left fallow and queued
                // rather than built over. Later passes build only queued cells whose crop is gone.
                if (decided && cell.Crop != null && cell.Land == Land.Clear && !cell.Path && cell.BuildingId == null)
                {
                    cell.Fallow = true;
                    cell.Plan = null;
                    f.Waiting.Add(index);
                    continue;
                }
                if (!decided && cell.Crop != null) continue;
                f.Waiting.Remove(index);
                // Paths always get a gate. Otherwise every FenceGateEvery-th cell does; with 4
                // that is i = 3, 7, 11.
                bool gate = cell.Path || (i + 1) % Rules.Social.FenceGateEvery == 0;
                if (Buildings.PlaceBlueprint(gate ? "fence_gate" : "fence", x, y, f.Axis == "x" ? 90 : 0, false) != null) placed++;
            }
            if (placed > 0) RepairFenceRoutes(routes);
            return placed;
        }

        internal void CheckFenceDone()
        {
            var f = State.Fence;
            if (f == null || f.Built) return;
            if (State.Buildings.Any(b => FarmFence.Segment(b.Type) && b.Stage != BuildingStage.Done)) return;
            f.Built = true;
            Emit("fence_done", FarmText.Get("message.fence_done"));
        }

        private List<FenceRoute> FenceRoutes()
        {
            // Targets are the house, storage, each resident's home and position, hut doors and
            // campfire points. Each is snapped to a path front when one exists.
            var hopes = new List<Vec2> { Rules.Places.House.ToVec2(), Rules.Places.Storage.ToVec2() };
            foreach (var h in State.Helpers)
                if (FarmFence.Resident(h))
                {
                    hopes.Add(HomeFor(h));
                    hopes.Add(h.Position);
                }
            foreach (var b in State.Buildings)
            {
                if (FarmHomes.IsHut(b)) hopes.Add(b.Origin + new Vec2((b.Width(Rules) - 1) * .5f, -1));
                if (b.Type == "campfire") hopes.Add(FarmKitchen.FirePoint(Rules, b));
            }
            var routes = new List<FenceRoute>();
            foreach (var h in State.Helpers.Where(FarmFence.Resident))
                foreach (var hope in hopes)
                {
                    Vec2 a = h.Position, b = hope;
                    if (paths.Front(a, out var fa)) a = fa;
                    if (paths.Front(b, out var fb)) b = fb;
                    // Each endpoint pair is planned only once.
                    if (routes.Exists(p => p.From.Equals(a) && p.To.Equals(b))) continue;
                    var r = new FenceRoute { From = a, To = b };
                    if (paths.Plan(a, b, r.Points)) routes.Add(r);
                }
            return routes;
        }

        private void RepairFenceRoutes(List<FenceRoute> routes)
        {
            var points = new List<Vec2>();
            foreach (var r in routes)
            {
                points.Clear();
                // Routes that still plan with the new fence in place need no gate.
                if (paths.Plan(r.From, r.To, points)) continue;
                foreach (var f in State.Buildings.Where(b => b.Type == "fence"))
                {
                    var at = r.From;
                    bool crosses = false;
                    foreach (var to in r.Points)
                    {
                        // This tests the route's old polyline against a 1.6-wide box around each
                        // fence segment. Crossing segments become gates one at a time, with
                        // navigation rebuilt after each, until the route plans again.
                        if (FarmPathPlanner.Intersects(at, to, f.Origin.X - .8f, f.Origin.Y - .8f, f.Origin.X + .8f, f.Origin.Y + .8f)) crosses = true;
                        at = to;
                    }
                    if (!crosses) continue;
                    f.Type = "fence_gate";
                    RebuildNavigation();
                    points.Clear();
                    if (paths.Plan(r.From, r.To, points)) break;
                }
            }
        }
        private Vec2 FenceWander(HelperState h, Vec2 target)
        {
            if (FarmFence.TaskPenalty(State, Rules, h, target) == 0) return target;
            var f = State.Fence;
            if (f.Axis == "x") target.X = f.Line * 2 - target.X;
            else target.Y = f.Line * 2 - target.Y;
            var p = ClampDrop(target.X, target.Y);
            if (FarmFence.TaskPenalty(State, Rules, h, p) != 0) return h.Position;
            return p;
        }

        public bool CanRemoveField(int cellIndex)
        {
            if (cellIndex < 0 || cellIndex >= State.Cells.Count) return false;
            var c = State.Cells[cellIndex];
            // Only clear cells with no path or building qualify.
            if (c.Land != Land.Clear || c.Path || c.BuildingId != null) return false;
            if (c.ZoneId >= 0)
            { var z = ZoneById(c.ZoneId); if (z != null && z.Kind == ZoneKind.Sow) return true; }
            var plot = FarmPlotIndex.At(State, cellIndex);
            if (plot != null && !plot.Retiring) return true;
            return FieldLot(cellIndex) >= 0;
        }
        private int FieldLot(int cellIndex)
        {
            // A lot covers LotSize - 1 cells per side from its origin. With LotSize 5 and origin x
            // 10, x runs from 10 to 13. The lot list is built on first use and cached.
            int width = State.Width, x = cellIndex % width, y = cellIndex / width, span = Rules.Plan.LotSize - 1;
            foreach (var origin in fieldLots ?? (fieldLots = FarmPlan.LotsByRole(Rules, "fields")))
            {
                int ox = origin % width, oy = origin / width; LotState lot;
                if (x >= ox && x < ox + span && y >= oy && y < oy + span && State.Lots.TryGetValue(origin, out lot) && lot.Open && !lot.Legacy) return origin;
            }
            return -1;
        }
    }
}
