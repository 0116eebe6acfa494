using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraVik.Core
{
    // Game loop: reducer-style commands and a fixed-step simulation.
    public sealed partial class FarmSimulation
    {
        private void TickLooseAnimal(AnimalState a, AnimalSpeciesRules species, double dt)
        {
            if (a.CropCell >= 0)
            {
                if (State.SimTime < a.ActivityUntil) { a.Activity = AnimalActivity.Eat; return; }
                CellState eaten = State.Cells[a.CropCell];
                // The crop may already be gone; the cell is still released and nothing is
                // restored.
                if (eaten.Crop != null)
                {
                    string cropId = eaten.Crop.CropId;
                    eaten.Crop = null;
                    a.Hunger = Math.Min(100, a.Hunger + species.EatRestore);
                    if (a.LastCropMessageDay != Clock.DayIndex)
                    {
                        a.LastCropMessageDay = Clock.DayIndex;
                        Emit("animal-ate-crop", FarmText.Format("message.animal_ate_crop", AnimalName(a), FarmText.Item(cropId)), cropId: cropId);
                    }
                }
                // After a bite the animal falls through and can move on in the same tick.
                a.CropCell = -1;
                a.Activity = AnimalActivity.Idle;
            }
            // Rounds to the nearest cell, e.g. (2.6, 1.4) on width 10 gives 1 * 10 + 3 = 13.
            int cell = (int)Math.Floor(a.Position.Y + 0.5f) * State.Width + (int)Math.Floor(a.Position.X + 0.5f);
            // A cell is judged only on arrival, so an animal standing on a crop tries it once, not
            // every tick.
            if (cell != a.LastCropVisit)
            {
                a.LastCropVisit = cell;
                // Mammals always stop at a crop; birds stop with a 0.3 chance keyed by animal and
                // cell.
                if (State.Cells[cell].Crop != null && (!FarmAnimals.IsBird(a.Species) || AnimalChance(a, cell ^ 0x504543) < 0.3))
                { a.CropCell = cell; a.Target = a.Position; a.WanderPath.Clear(); a.Activity = AnimalActivity.Eat; a.ActivityUntil = State.SimTime + 2; return; }
            }
            // Replans once when SimTime crosses a multiple of 4, e.g. 7.9 to 8.1 gives segments 1
            // and 2, or straight after sleep.
            if ((long)(State.SimTime / 4) != (long)((State.SimTime - dt) / 4) || a.Activity == AnimalActivity.Sleep)
            {
                var options = new List<Vec2>();
                for (int y2 = Math.Max(0, (int)a.Position.Y - 5); y2 <= Math.Min(State.Height - 1, (int)a.Position.Y + 5); y2++)
                    for (int x2 = Math.Max(0, (int)a.Position.X - 5); x2 <= Math.Min(State.Width - 1, (int)a.Position.X + 5); x2++)
                    { Vec2 p = new Vec2(x2, y2); if (Vec2.Distance(p, a.Position) <= 5 && LooseGround(p)) options.Add(p); }
                // Crops within 4 come first, nearest first, except the cell just visited, which
                // would be skipped on arrival anyway.
                var richGround = options.Where(p => Vec2.Distance(p, a.Position) <= 4 && State.Cells[(int)p.Y * State.Width + (int)p.X].Crop != null && (int)p.Y * State.Width + (int)p.X != a.LastCropVisit).OrderBy(p => Vec2.Distance(p, a.Position)).ToList();
                if (richGround.Count > 0) options = richGround;
                else if (options.Count > 0) { int shift = (int)(AnimalChance(a, 0x57414E) * options.Count); options = options.Skip(shift).Concat(options.Take(shift)).ToList(); }
                a.WanderPath.Clear();
                // Plan fills WanderPath; a failed attempt is cleared before the next, and the
                // first success is kept.
                foreach (var p in options) { if (paths.Plan(a.Position, p, a.WanderPath)) break; a.WanderPath.Clear(); }
            }
            if (a.WanderPath.Count == 0) { a.Target = a.Position; a.Activity = AnimalActivity.Idle; return; }
            a.Target = a.WanderPath[0];
            AnimalWalk(a, dt);
            // The 0.001 threshold matches AnimalWalk's arrival test, so a reached waypoint is
            // popped.
            if (Vec2.Distance(a.Position, a.Target) < 0.001f) a.WanderPath.RemoveAt(0);
        }

        // A free pair fetches an animal like a chore, then walks it in through the gate.
        private bool BeginRoundUp(HelperState h, BuildingState pen, bool ordered)
        {
            if (!Rules.AnimalsEnabled || h.Ranch != null || h.Carrying != null) return false;
            // Nearest loose animal first, ties broken by Id so the choice is stable.
            AnimalState lost = State.Animals.Where(a => a.Loose && (pen == null || a.PenId == pen.Id) && !FarmAnimals.Busy(State, h, a.PenId, a.Id)).OrderBy(a => Vec2.Distance(h.Position, a.Position)).ThenBy(a => a.Id).FirstOrDefault();
            if (lost == null) return false;
            // not when another free rancher is nearer to the animal
            if (!ordered && State.Helpers.Any(other => other != h && other.Id != 0 && other.Brain.Job == CatJob.Rancher && other.Ranch == null && other.Task == null && other.Carrying == null && other.Phase == HelperPhase.Free && other.Activity != Activity.Lifted && Vec2.Distance(other.Position, lost.Position) < Vec2.Distance(h.Position, lost.Position))) return false;
            // PenId comes from the animal, so an unfiltered call still works the right pen.
            h.Ranch = new RanchChore { PenId = lost.PenId, AnimalId = lost.Id, RoundUp = true, Ordered = ordered };
            RanchLeg(h, HelperPhase.ToLooseAnimal, lost.Position);
            return true;
        }
        // Walk the open gate of the pen this cat is working, then carry on with the chore
        private void EnterRanchGate(HelperState h, HelperPhase next)
        { h.Ranch.ResumePhase = next; RanchLeg(h, HelperPhase.ToGate, FarmAnimals.GatePoint(Buildings.Find(h.Ranch.PenId))); }
        private void LeaveRanchGate(HelperState h, HelperPhase next = HelperPhase.Free)
        { h.Ranch.ResumePhase = next; RanchLeg(h, HelperPhase.ToExitGate, FarmAnimals.GateInside(Buildings.Find(h.Ranch.PenId))); }
        // Pick up a ranch chore after a brief detour from inside the pen
        private void ResumeRanch(HelperState h, BuildingState pen, AnimalState a, BuildingState site)
        {
            // Any phase not listed, Free included, ends the chore.
            switch (h.Ranch.ResumePhase)
            {
                case HelperPhase.ToPenFeeder: RanchLeg(h, HelperPhase.ToPenFeeder, FarmAnimals.FeedSpot(pen)); break;
                case HelperPhase.ToProduct: RanchLeg(h, HelperPhase.ToProduct, ProductPoint(a)); break;
                case HelperPhase.ToAnimal: RanchLeg(h, HelperPhase.ToAnimal, a.Position); break;
                case HelperPhase.ToLooseAnimal: RanchLeg(h, HelperPhase.ToLooseAnimal, a.Position); break;
                case HelperPhase.Leading: RanchLeg(h, HelperPhase.Leading, FarmAnimals.GoodbyeSpot(Rules, site)); LeadActivity(h, a); break;
                default: EndRanch(h); break;
            }
        }
        // A short walk inside the pen. Cats cannot push through fence, so this is straight only.
        private bool MoveInPen(HelperState h, Vec2 target, double dt)
        {
            Face(h, target);
            float distance = Vec2.Distance(h.Position, target);
            // The step is capped at the remaining distance, so the cat lands exactly on the
            // target.
            h.Position += (target - h.Position).Normalized() * Math.Min(distance, (float)(Rules.Helper.WalkSpeed * dt));
            return Vec2.Distance(h.Position, target) < 0.001f;
        }
        private static void LeadActivity(HelperState h, AnimalState a)
        { h.Activity = FarmAnimals.IsBird(a.Species) ? Activity.CarryHen : Activity.Lead; }
        // Unless the cat forgets, the gate shuts behind it; a forgotten gate is reported once a day.
        private void CloseRanchGate(HelperState h, BuildingState pen)
        {
            if (!pen.GateOpen) return;
            // A cat without a drive is treated as Normal.
            if (!FarmAnimals.ForgetsGate(Rules.Animals, h.Brain.Drive ?? CatDrive.Normal, h.Id, pen.Id, (long)(State.SimTime / 4))) { pen.GateOpen = false; return; }
            // The message is sent at most once per pen per day.
            if (pen.LastGateMessageDay == Clock.DayIndex) return;
            pen.LastGateMessageDay = Clock.DayIndex;
            Emit("gate-left-open", FarmText.Format("message.gate_left_open", FarmPanelModel.Name(h.Id)), h.Id);
        }

        // Drives one step of the gate legs of a ranch chore; false when the phase is not one of them.
        private bool UpdateRanchGate(HelperState h, BuildingState pen, AnimalState a, BuildingState site, double dt)
        {
            RanchChore ranch = h.Ranch;
            // True only while a cat leads an animal out through the exit legs; this relies on
            // ExitGate..CloseGate being contiguous in the HelperPhase order.
            bool through = ranch.ResumePhase == HelperPhase.Leading && ranch.Phase >= HelperPhase.ExitGate && ranch.Phase <= HelperPhase.CloseGate;
            switch (ranch.Phase)
            {
                case HelperPhase.ToGate:
                    h.Activity = ranch.Feed.Count > 0 ? Activity.Carry : Activity.Idle;
                    if (Move(h, FarmAnimals.GatePoint(pen), dt)) RanchWait(h, HelperPhase.OpenGate, Activity.Idle);
                    break;
                case HelperPhase.OpenGate:
                    h.Activity = Activity.Idle;
                    Face(h, FarmAnimals.GateInside(pen));
                    // Waits half a second to open unless already open; Epsilon absorbs rounding in
                    // the accumulated timer.
                    if (pen.GateOpen || ranch.Timer + Epsilon >= 0.5) { pen.GateOpen = true; RanchLeg(h, HelperPhase.EnterGate, FarmAnimals.GateInside(pen)); }
                    break;
                case HelperPhase.EnterGate:
                    h.Activity = ranch.Feed.Count > 0 ? Activity.Carry : Activity.Idle;
                    // On a round-up the animal follows through the gate; once inside,
                    // RoundUpInside settles it.
                    if (ranch.RoundUp) LeadActivity(h, a);
                    bool inside = MoveInPen(h, FarmAnimals.GateInside(pen), dt);
                    if (ranch.RoundUp) FollowAnimal(h, a);
                    if (inside) { if (ranch.RoundUp) RanchLeg(h, HelperPhase.RoundUpInside, FarmAnimals.GateInside(pen) + new Vec2(0, 0.6f)); else ResumeRanch(h, pen, a, site); }
                    break;
                case HelperPhase.ToExitGate:
                    h.Activity = h.Carrying != null ? Activity.Carry : Activity.Idle;
                    bool outside = MoveInPen(h, FarmAnimals.GateInside(pen), dt);
                    if (through) { FollowAnimal(h, a); LeadActivity(h, a); }
                    if (outside) RanchLeg(h, HelperPhase.ExitGate, FarmAnimals.GatePoint(pen));
                    break;
                case HelperPhase.ExitGate:
                    // A closed gate is reopened after half a second before the cat steps through.
                    if (!pen.GateOpen) { h.Activity = Activity.Idle; if (ranch.Timer < 0.5) break; pen.GateOpen = true; }
                    bool clear = MoveInPen(h, FarmAnimals.GatePoint(pen), dt);
                    if (through) { FollowAnimal(h, a); LeadActivity(h, a); }
                    // When another loose animal is being fetched, the gate is left open and
                    // CloseGate is skipped, so the next animal can be walked straight in.
                    if (clear) { if (ranch.ResumePhase == HelperPhase.ToLooseAnimal) ResumeRanch(h, pen, a, site); else RanchWait(h, HelperPhase.CloseGate, Activity.Idle); }
                    break;
                case HelperPhase.CloseGate:
                    h.Activity = Activity.Idle;
                    Face(h, FarmAnimals.GateInside(pen));
                    if (ranch.Timer + Epsilon >= 0.5) { CloseRanchGate(h, pen); ResumeRanch(h, pen, a, site); }
                    break;
                case HelperPhase.ToLooseAnimal:
                    h.Activity = Activity.Walk;
                    // Catching the animal stops its escape, crop meal and wandering, and the trail
                    // starts fresh.
                    if (Move(h, a.Position, dt)) { a.EscapePhase = 0; a.CropCell = -1; a.WanderPath.Clear(); ranch.Trail.Clear(); RanchLeg(h, HelperPhase.RoundUpToGate, FarmAnimals.GatePoint(pen)); FollowAnimal(h, a); LeadActivity(h, a); }
                    break;
                case HelperPhase.RoundUpToGate:
                    LeadActivity(h, a);
                    bool toGate = Move(h, FarmAnimals.GatePoint(pen), dt);
                    FollowAnimal(h, a);
                    if (toGate) RanchWait(h, HelperPhase.OpenGate, Activity.Idle);
                    break;
                case HelperPhase.RoundUpInside:
                    // The animal is settled just inside the gate; while the gate stays open,
                    // another loose animal close to it is fetched next.
                    Vec2 spot = FarmAnimals.GateInside(pen) + new Vec2(0, 0.6f);
                    LeadActivity(h, a);
                    // The cat reaches the spot first; only then does the animal walk in after it.
                    if (!MoveInPen(h, spot, dt)) { FollowAnimal(h, a); break; }
                    a.Target = spot;
                    AnimalWalk(a, dt);
                    // Peck or Graze here is what makes TickAnimals skip this animal (Activity >=
                    // Graze), so the cat, not the animal's own tick, moves it while it is being
                    // settled.
                    a.Activity = FarmAnimals.IsBird(a.Species) ? AnimalActivity.Peck : AnimalActivity.Graze;
                    if (Vec2.Distance(a.Position, spot) > 0.001f) break;
                    a.Loose = false;
                    a.Activity = AnimalActivity.Idle;
                    a.Target = a.Position;
                    ranch.Completed = true;
                    AnimalState more = State.Animals.Where(other => other.PenId == pen.Id && other.Loose && other.Id != a.Id && Vec2.Distance(other.Position, FarmAnimals.GatePoint(pen)) <= 3 && !FarmAnimals.Busy(State, h, pen.Id, other.Id)).OrderBy(other => Vec2.Distance(other.Position, FarmAnimals.GatePoint(pen))).FirstOrDefault();
                    // Only while the gate is still open is the chore retargeted; otherwise the cat
                    // leaves and the chore ends.
                    if (pen.GateOpen && more != null)
                    { ranch.AnimalId = more.Id; ranch.Completed = false; ranch.Trail.Clear(); ranch.ResumePhase = HelperPhase.ToLooseAnimal; LeaveRanchGate(h, HelperPhase.ToLooseAnimal); }
                    else LeaveRanchGate(h, HelperPhase.Free);
                    break;
                default:
                    // Phases not handled here are left to the caller.
                    return false;
            }
            return true;
        }

        private AnimalState Animal(int id) => State.Animals.Find(a => a.Id == id);
        private AnimalState SpawnAnimal(AnimalSpeciesRules species, BuildingState pen)
        {
            Vec2 at = FarmAnimals.Feeder(pen);
            // A new animal's LastBreedDay is today, and breeding reads the pen's latest
            // LastBreedDay, so any spawn, bought or born, restarts that pen's breeding wait.
            var animal = new AnimalState { Id = State.NextAnimalId++, Species = species.Id, PenId = pen.Id, Born = State.SimTime, Position = at, Target = at, LastProductDay = Clock.DayIndex - 1, LastBreedDay = Clock.DayIndex };
            State.Animals.Add(animal);
            AnimalMemory("fullBarn");
            return animal;
        }

        // --- Commands ---
        // The price is read from the animal's own species rule, so it matches the shop window.
        public bool BuyAnimal(string species)
        {
            AnimalSpeciesRules rule = Rules.Animals?.Find(species);
            // Ids are taken by post-increment, so buying stops before NextAnimalId would overflow.
            if (!Rules.AnimalsEnabled || rule == null || State.NextAnimalId == int.MaxValue) return false;
            int price = FarmMarket.PurchaseUnitPrice(State, Rules, rule.Young);
            if (State.Coins < price || FarmMarket.Stock(State, Rules, rule.Young) <= 0) return false;
            // The first finished pen with room for one more takes the animal.
            BuildingState pen = State.Buildings.Find(b => FarmAnimals.Finished(b, rule.Pen) && FarmAnimals.Room(State, Rules, b, 1));
            if (pen == null) return false;
            // The item and the animal move together: if the tray has shifted, through a
            // trade vendor, say, the sale does not happen on someone else's stock.
            if (!FarmMarket.Take(State, Rules, rule.Young, 1)) return false;
            // Coins are spent only after the stock item was taken.
            State.Coins -= price;
            SpawnAnimal(rule, pen);
            RecordCare();
            return true;
        }

        // Ringed today, carried to the ahumadero the next time a cat is about
        public bool QueueAhumadero(int animalId)
        {
            AnimalState animal = Animal(animalId);
            // Needs an adult that is not already queued and a finished ahumadero to go to.
            if (!Rules.AnimalsEnabled || animal == null || !animal.Adult || animal.Queued || !State.Buildings.Any(b => FarmAnimals.Finished(b, "ahumadero"))) return false;
            animal.Queued = true;
            RecordCare();
            return true;
        }

        public bool SetAnimalGate(int penId, bool open)
        {
            BuildingState pen = Buildings.Find(penId);
            // Only finished pens that house some species have a gate to set.
            if (!Rules.AnimalsEnabled || pen == null || pen.Stage != BuildingStage.Done || Rules.Animals.ForPen(pen.Type) == null) return false;
            pen.GateOpen = open;
            RecordCare();
            return true;
        }
        private void TickAnimals(double dt)
        {
            long today = Clock.DayIndex;
            ranchHeld.Clear();
            // Rebuilt every tick: animals a cat is holding, collecting from, rounding up after
            // pickup, or leading out are skipped below.
            foreach (HelperState helper in State.Helpers)
                if (helper.Ranch != null && helper.Ranch.AnimalId > 0
                    && (helper.Ranch.Phase == HelperPhase.Collecting
                        || (helper.Ranch.Phase >= HelperPhase.Leading && helper.Ranch.Phase <= HelperPhase.LeavingAhumadero)
                        || (helper.Ranch.RoundUp && !helper.Ranch.Completed && helper.Ranch.Phase != HelperPhase.ToLooseAnimal)
                        || (helper.Ranch.ResumePhase == HelperPhase.Leading && helper.Ranch.Phase >= HelperPhase.ExitGate && helper.Ranch.Phase <= HelperPhase.CloseGate)))
                    ranchHeld.Add(helper.Ranch.AnimalId);
            sleepPlaces.Clear();
            if (Clock.IsNight)
                foreach (BuildingState pen in State.Buildings)
                    if (Rules.Animals.ForPen(pen.Type) != null && pen.Stage == BuildingStage.Done)
                        FarmAnimals.SleepPlaces(State, Rules, pen, sleepPlaces);
            foreach (AnimalState animal in State.Animals)
            {
                AnimalSpeciesRules species = Rules.Animals.Find(animal.Species);
                BuildingState pen = Buildings.Find(animal.PenId);
                // An animal whose pen is not finished for its species is frozen, hunger included.
                if (!FarmAnimals.Finished(pen, species.Pen)) continue;
                // Hunger falls HungerPerDay over one day, e.g. 50 per 600 s day with dt 0.1 is
                // about 0.0083, never below 0.
                animal.Hunger = Math.Max(0, animal.Hunger - species.HungerPerDay * dt / Rules.Day.Seconds);
                // "Hungry moo" is for a cow whose hunger has run out at an empty feeder
                if (animal.Species == "cow" && animal.Hunger == 0 && pen.Feed == 0) AnimalMemory("hungryMoo");
                // "Muddy pig" is a pig standing idle in the rain
                if (animal.Species == "pig" && animal.Activity == AnimalActivity.Idle && Weather.Wet) AnimalMemory("mudBath");
                int capacity = Rules.Building(species.Pen).Capacity;
                // Growing up is a day-based thing; the pen only stops it from over-spawning.
                if (!animal.Adult && State.SimTime - animal.Born + Epsilon >= species.GrowDays * Rules.Day.Seconds
                    && State.Animals.Count(other => other.Adult && other.Species == animal.Species) < capacity
                    && State.Animals.Count(other => other.Adult && other.PenId == animal.PenId) < capacity)
                    animal.Adult = true;

                // An animal occupied with the gate, or lifted and carried out, is left alone entirely
                if (animal.Activity >= AnimalActivity.Graze || ranchHeld.Contains(animal.Id)) continue;
                // At most one product per day, and none while the last is still waiting.
                if (animal.Adult && FarmAnimals.Fed(animal, Rules) && species.Daily != null && animal.LastProductDay < today && !animal.ProductReady) { animal.ProductReady = true; animal.LastProductDay = today; }
                if (Clock.IsNight)
                {
                    // Loose animals sleep where they stand; penned ones walk to an assigned place.
                    if (animal.Loose) { animal.Target = animal.Position; animal.WanderPath.Clear(); animal.CropCell = -1; animal.Activity = AnimalActivity.Sleep; }
                    else if (animal.EscapePhase > 0) TickAnimalEscape(animal, pen, dt, true);
                    else { animal.Target = sleepPlaces.TryGetValue(animal.Id, out Vec2 sleepAt) ? sleepAt : FarmAnimals.SleepPoint(Rules, pen);
                        if (Vec2.Distance(animal.Position, animal.Target) < 0.001f) animal.Activity = AnimalActivity.Sleep; else AnimalWalk(animal, dt); }
                    // At night nothing below runs: no escape, feeding or wandering.
                    continue;
                }
                if (animal.EscapePhase > 0) { TickAnimalEscape(animal, pen, dt, !pen.GateOpen); continue; }
                if (animal.Loose) { TickLooseAnimal(animal, species, dt); continue; }
                if (animal.Activity == AnimalActivity.Eat && State.SimTime < animal.ActivityUntil) continue;

                // The escape roll happens at most once per 4 second segment and only if the gate
                // point is on land.
                if (pen.GateOpen && (long)(State.SimTime / 4) != (long)((State.SimTime - dt) / 4) && AnimalChance(animal, 0x455343) < Rules.Animals.EscapeChance && FarmAnimals.OnLand(State, FarmAnimals.GatePoint(pen)))
                { animal.EscapePhase = 1; animal.Target = FarmAnimals.GateInside(pen); TickAnimalEscape(animal, pen, dt, false); continue; }

                // A hungry animal steps up to the feeder unbidden and eats if there is feed in it.
                if (animal.Hunger < Rules.Animals.FedAbove)
                {
                    animal.Target = FarmAnimals.Feeder(pen);
                    AnimalWalk(animal, dt);
                    // One unit of feed per meal; at an empty feeder the animal waits there.
                    if (Vec2.Distance(animal.Position, animal.Target) < 0.001f && pen.Feed > 0)
                    { pen.Feed--; animal.Hunger = Math.Min(100, animal.Hunger + species.EatRestore); animal.Activity = AnimalActivity.Eat; animal.ActivityUntil = State.SimTime + 2; }
                    // A hungry animal never wanders.
                    continue;
                }

                long segment = (long)(State.SimTime / 4), oldSegment = (long)((State.SimTime - dt) / 4);
                if (segment != oldSegment || animal.Activity == AnimalActivity.Sleep || animal.Activity == AnimalActivity.Eat)
                {
                    // The seed changes each segment and each day, so wander targets differ from
                    // day to day.
                    uint seed = ForestStartLayout.CellSeed(State.AppearanceSeed ^ animal.Id, (int)(segment + today * 397));
                    BuildingRules penRules = Rules.Building(pen.Type);
                    // Each fraction runs 0 to 1, e.g. seed % 997 = 498 gives 0.5 of width - 1.
                    var point = pen.Origin + new Vec2((float)(seed % 997) / 996 * (penRules.Width(pen.Rotation) - 1), (float)((seed / 997) % 997) / 996 * (penRules.Height(pen.Rotation) - 1));
                    // Not onto a spot another animal of the pen already stands on
                    if (!State.Animals.Any(other => other != animal && other.PenId == animal.PenId && Vec2.Distance(other.Position, point) < 0.3f)) animal.Target = point;
                }
                AnimalWalk(animal, dt);
            }
            foreach (BuildingState pen in State.Buildings)
            {
                AnimalSpeciesRules species = Rules.Animals.ForPen(pen.Type);
                // Breeding also needs room for one more animal and id space.
                if (species == null || pen.Stage != BuildingStage.Done || !FarmAnimals.Room(State, Rules, pen, 1) || State.NextAnimalId == int.MaxValue) continue;
                var inside = State.Animals.Where(a => a.PenId == pen.Id).ToList();
                // Breeding needs two fed adults from the same pen that are neither loose nor queued
                // A per-pen clock, so visiting a day later starts it from there
                if (inside.Count(a => a.Adult && !a.Loose && !a.Queued && FarmAnimals.Fed(a, Rules)) >= 2
                    && today - inside.Max(a => a.LastBreedDay) >= species.BreedDays
                    && State.Animals.Count(a => a.Species == species.Id && a.Adult) < Rules.Building(species.Pen).Capacity
                    )
                {
                    // Every animal in the pen is reset, young ones included.
                    foreach (var parent in inside) parent.LastBreedDay = today;
                    SpawnAnimal(species, pen);
                    Emit("animal-born", FarmText.Get("message.animal_born"), cropId: species.Young, count: 1);
                    AnimalMemory("firstYoung");
                }
            }
            // Round-ups start by day only, nearest cat to any loose animal first; with none loose
            // all sort last.
            if (!Clock.IsNight)
                foreach (HelperState helper in State.Helpers.Where(h => h.Id != 0 && h.Brain.Job == CatJob.Rancher && h.Phase == HelperPhase.Free && h.Activity != Activity.Lifted && h.Task == null && h.Ranch == null && h.Carrying == null && h.Energy > Epsilon && h.Brain.Hunger >= 15).OrderBy(h => State.Animals.Where(a => a.Loose).Select(a => Vec2.Distance(h.Position, a.Position)).DefaultIfEmpty(float.MaxValue).Min()))
                    BeginRoundUp(helper, null, false);
        }

        // One of the small moments these pens are known for
        private void AnimalMemory(string condition)
        {
            // Check is only called when an unearned achievement has this condition; one call
            // covers the condition.
            foreach (AchievementRules achievement in Rules.Achievements)
            {
                if (achievement.Condition != condition || State.Achievements.Earned.ContainsKey(achievement.Id)) continue;
                FarmAchievements.Check(State, Rules, condition);
                break;
            }
        }

        private void AnimalWalk(AnimalState animal, double dt)
        {
            Vec2 delta = animal.Target - animal.Position;
            float distance = delta.Length();
            if (distance < 0.001f) { animal.Activity = AnimalActivity.Idle; return; }
            animal.Facing = delta.Normalized(); animal.Activity = AnimalActivity.Walk;
            // Animals walk at half the cat speed.
            animal.Position += animal.Facing * Math.Min(distance, (float)(Rules.Helper.WalkSpeed * 0.5 * dt));
        }

        // A cat already knows the feeding rounds, so running the pens is a task it takes
        // on without being spoken to.
        private bool BeginFeeder(HelperState h, BuildingState pen, bool ordered)
        {
            if (!FarmAnimals.HasFeed(State, Rules, pen) || h.Ranch != null || h.Carrying != null || FarmAnimals.Busy(State, h, pen.Id, -1)) return false;
            h.Ranch = new RanchChore { PenId = pen.Id, Ordered = ordered };
            // A feeding chore always starts with a walk to storage.
            RanchLeg(h, HelperPhase.ToFeedStore, Rules.Places.Storage.ToVec2());
            return true;
        }

        public bool BeginRanch(HelperState h)
        {
            if (h == null || !FarmAnimals.CanRanch(State, Rules, h)) return false;
            // Loose animals come first.
            if (BeginRoundUp(h, null, false)) return true;
            BuildingState site = State.Buildings.Find(b => FarmAnimals.Finished(b, "ahumadero"));
            // Queued animals go only when a finished ahumadero exists.
            AnimalState queued = State.Animals.Find(a => a.Queued && !a.Loose && a.EscapePhase == 0 && site != null && !FarmAnimals.Busy(State, h, a.PenId, a.Id));
            if (queued != null)
            {
                h.Ranch = new RanchChore { PenId = queued.PenId, AnimalId = queued.Id, SiteId = site.Id };
                EnterRanchGate(h, HelperPhase.ToAnimal);
                return true;
            }
            // Then a stocked pen whose feeder is less than half full.
            BuildingState hungry = State.Buildings.Find(b => b.Feed * 2 < Rules.Animals.FeederCapacity && State.Animals.Any(a => a.PenId == b.Id) && FarmAnimals.HasFeed(State, Rules, b) && !FarmAnimals.Busy(State, h, b.Id, -1));
            // E.g. FeederCapacity 10: 4 units qualifies (8 < 10), 5 does not.
            if (hungry != null) return BeginFeeder(h, hungry, false);
            // Animals held by the gate (Graze and above) are not collected from.
            AnimalState ready = State.Animals.Find(a => a.ProductReady && !a.Loose && a.EscapePhase == 0 && a.Activity < AnimalActivity.Graze && !FarmAnimals.Busy(State, h, a.PenId, a.Id));
            if (ready == null) return false;
            h.Ranch = new RanchChore { PenId = ready.PenId, AnimalId = ready.Id };
            EnterRanchGate(h, HelperPhase.ToProduct);
            return true;
        }

        private Vec2 ProductPoint(AnimalState a)
        {
            if (FarmAnimals.IsBird(a.Species)) return FarmAnimals.Nest(Rules, Buildings.Find(a.PenId));
            return FarmAnimals.MilkSpot(a);
        }
        // Every chore leg passes through here: the path, the phase, and a fresh timer
        private void RanchLeg(HelperState h, HelperPhase phase, Vec2 point)
        { BeginLeg(h, phase, point, false); h.Ranch.Phase = phase; h.Ranch.Timer = 0; }
        /// <summary>
        /// Unlike RanchLeg, the cat stays put and both timers restart.
        /// </summary>
        private void RanchWait(HelperState h, HelperPhase phase, Activity activity)
        { h.Phase = h.Ranch.Phase = phase; h.PhaseTimer = h.Ranch.Timer = 0; h.Activity = activity; }
        // Feed that was brought but never used goes back on the shelf, not into the bin
        private void ReturnFeed(HelperState h)
        {
            // The Delivered stat is reduced too, so returned feed does not count as delivered.
            foreach (var line in h.Ranch.Feed) { State.Inventory[line.Key] += line.Value; State.Stats[line.Key].Delivered -= line.Value; }
            h.Ranch.Feed.Clear();
        }
        private void CancelRanch(HelperState h)
        {
            if (h.Ranch == null) return;
            ReturnFeed(h);
            AnimalState animal = Animal(h.Ranch.AnimalId); BuildingState pen = animal == null ? null : Buildings.Find(animal.PenId);
            // A cancelled round-up leaves the animal loose where it is; other chores put it back
            // at the feeder.
            if (animal != null && pen != null) { if (!h.Ranch.RoundUp) { animal.Position = FarmAnimals.Feeder(pen); animal.Loose = false; } animal.Target = animal.Position; animal.EscapePhase = 0; animal.WanderPath.Clear(); animal.Activity = AnimalActivity.Idle; }
            h.Ranch = null;
        }
        // The cat is free again; anything still in its arms goes to storage.
        private void EndRanch(HelperState h)
        {
            // The chore is cleared before storage so the cat is free to take that leg.
            h.Ranch = null; h.Phase = HelperPhase.Free; h.Activity = Activity.Idle;
            if (h.Carrying != null) BeginStorage(h);
        }
    }
}
