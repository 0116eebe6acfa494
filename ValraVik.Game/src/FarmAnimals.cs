using System;
using System.Collections.Generic;
using System.Linq;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game
{
    public sealed class AnimalBuildingView : IDisposable
    {
        private readonly GameObject ring;
        private readonly PaintedCard feeder, shed;
        private readonly GameObject feederFallback;
        private readonly ChimneySmoke smoke;
        private readonly List<PaintedCard> gates = new();
        private readonly BuildingState building;
        private readonly FarmRules rules;
        private readonly Transform farm;
        private PaintedBuildingState smokeImage;
        private static readonly float[] SmokeAnchor = { .78f, .95f };

        public enum PenPart { Post, Rail, Side }
        public const string PartKey = "pen_part";

        public static string PenKey(string pen) { return "pen_" + pen; }

        public static (float X, float Y, PenPart Part)[] PenParts(int width, int height)
        {
            var parts = new List<(float, float, PenPart)>();
            var gates = FarmAnimals.GateCells(null, width);
            for (int py = 0; py <= height; py++) for (int px = 0; px <= width; px++)
            {
                // Posts sit on cell corners, half a cell off the cell centres. A width × height
                // pen has (width + 1) × (height + 1) corner points, and only those on the outer
                // ring get a post.
                float x = px - 0.5f, y = py - 0.5f;
                if (py == 0 || py == height || px == 0 || px == width) parts.Add((x, y, PenPart.Post));
                // Rails run along the top and bottom edges. The bottom edge (py == 0) leaves a gap
                // at each gate cell.
                if ((py == 0 || py == height) && px < width && !(py == 0 && Array.IndexOf(gates, px) >= 0)) parts.Add((px, y + 0.01f, PenPart.Rail));
                if ((px == 0 || px == width) && py < height) parts.Add((x, py, PenPart.Side));
            }
            return parts.ToArray();
        }

        // Row names between both fences; back and front complete the depth in image order.
        public static string[] PenRowNames(int depth)
        {
            // Length is depth + 1, with back first and front last. Depth 2 gives back, side1,
            // front. Depth 0 gives only front, because the second write overwrites index 0.
            var rows = new string[depth + 1]; rows[0] = "back"; rows[depth] = "front";
            for (int i = 1; i < depth; i++) rows[i] = "side" + i;
            return rows;
        }
        private static PaintedBuildingState[] PenRows(PaintedPropLibrary library, string pen, int depth)
        {
            if (library == null) return null;
            var rows = PenRowNames(depth); var state = new PaintedBuildingState[rows.Length];
            // All or nothing: one missing row image returns null, and the constructor then falls
            // back to per-edge fences.
            for (int i = 0; i < rows.Length; i++) if ((state[i] = library.Building(PenKey(pen), rows[i])) == null) return null;
            return state;
        }

        public static (float X, float Y, bool Vertical)[] FenceEdges(int width, int height)
        {
            var edges = new List<(float, float, bool)>();
            var gates = FarmAnimals.GateCells(null, width);
            for (int i = 0; i < width; i++)
            {
                edges.Add((i, height - .5f, false));
                // The top edge is always complete. The bottom edge skips gate cells, so width 3
                // and height 2 with one gate give 3 + 2 + 4 = 9 edges.
                if (Array.IndexOf(gates, i) < 0) edges.Add((i, -.5f, false));
            }
            for (int i = 0; i < height; i++)
            {
                edges.Add((-.5f, i, true));
                edges.Add((width - .5f, i, true));
            }
            return edges.ToArray();
        }

        public AnimalBuildingView(Transform parent, Transform farm, BuildingState b, FarmRules rules,
            PaintedCard shed, GreyboxMaterials materials)
        {
            building = b; this.rules = rules; this.shed = shed; this.farm = farm;
            var library = PaintedPropLibrary.LoadRuntime();
            // A smokehouse gets only smoke, with no ring or feeder. ring stays null, so Refresh
            // skips the pen branch.
            if (b.Type == "ahumadero")
            {
                smoke = new ChimneySmoke(parent, Vector3.up * 1.8f,
                    shed == null ? null : () =>
                        smokeImage == null ? shed.transform.position + Vector3.up * 1.8f : shed.Anchor(smokeImage, SmokeAnchor));
                smoke.SetVisible(false);
                return;
            }
            ring = new GameObject("Pen fence and feeder");
            ring.transform.SetParent(parent, false);
            var rb = rules.Building(b.Type);
            var rows = PenRows(library, b.Type, rb.Height(b.Rotation));
            var post = library?.Building(PartKey, "post"); var rail = library?.Building(PartKey, "rail"); var side = library?.Building(PartKey, "side");
            // Drawing falls through three tiers: per-part cards, then whole-row cards, then
            // per-edge sprites or cubes.
            if (post != null && rail != null && side != null)
            {
                foreach (var part in PenParts(rb.Width(b.Rotation), rb.Height(b.Rotation)))
                {
                    var card = PaintedCard.Create(ring.transform, "Pen " + part.Part, library.Material);
                    var image = part.Part == PenPart.Rail ? rail : part.Part == PenPart.Side ? side : post;
                    card.transform.position = farm.TransformPoint(rules.Grid.ToWorld(b.Origin.X + part.X, b.Origin.Y + part.Y).AtHeight(.02f)); card.Show(image);
                }
                if (library.Building("pen_gate", "closed") != null && library.Building("pen_gate", "open") != null)
                    foreach (var x in FarmAnimals.GateCells(rb, rb.Width(b.Rotation))) { gates.Add(PaintedCard.Create(ring.transform, "Pen gate " + x, library.Material)); }
            }
            else if (rows != null)
            {
                // This is the middle of the footprint. Width 3 gives 1, so the row card is centred
                // over cells 0 to 2.
                float center = (rb.Width(b.Rotation) - 1) * .5f;
                for (int row = 0; row < rows.Length; row++)
                {
                    var image = rows[row];
                    var card = PaintedCard.Create(ring.transform, "Pen fence " + image.State, library.Material);
                    // Row 0 (back) sits on the top edge, and each later row sits one cell lower.
                    // With height 2, rows land at Origin.Y + 1.5, + 0.5 and - 0.5.
                    float y = b.Origin.Y + rb.Height(b.Rotation) - .5f - row;
                    card.transform.position = farm.TransformPoint(rules.Grid.ToWorld(b.Origin.X + center, y).AtHeight(.02f));
                    card.Show(image);
                }
                if (library.Building("pen_gate", "closed") != null && library.Building("pen_gate", "open") != null)
                    foreach (var x in FarmAnimals.GateCells(rb, rb.Width(b.Rotation)))
                        gates.Add(PaintedCard.Create(ring.transform, "Pen gate " + x, library.Material));
            }
            else foreach (var e in FenceEdges(rb.Width(b.Rotation), rb.Height(b.Rotation)))
            {
                Vector3 where = farm.TransformPoint(rules.Grid.ToWorld(b.Origin.X + e.X, b.Origin.Y + e.Y).AtHeight(.02f));
                var fence = library?.Building("fence", e.Vertical ? "done_v" : "done");
                if (fence != null) { var card = PaintedCard.Create(ring.transform, "Pen fence", library.Material);
                    card.transform.position = where; card.Show(fence.Sprite, rules.Grid.CellSize); }
                else { var bar = materials.Primitive("Pen fence fallback", PrimitiveType.Cube, ring.transform, Vector3.zero,
                        e.Vertical ? new Vector3(.06f, .35f, rules.Grid.CellSize) : new Vector3(rules.Grid.CellSize, .35f, .06f), "#BD9665", .8f);
                    // The cube is placed in world space, so it takes the farm's rotation to line
                    // up with the grid.
                    bar.transform.position = where + Vector3.up * .18f; bar.transform.rotation = farm.rotation; }
            }
            var feederPoint = farm.TransformPoint(rules.Grid.ToWorld(FarmAnimals.Feeder(b)).AtHeight(.02f));
            if (library != null) { feeder = PaintedCard.Create(ring.transform, "Pen feeder", library.Material); feeder.transform.position = feederPoint; }
            feederFallback = materials.Primitive("Feeder fallback", PrimitiveType.Cube, ring.transform, Vector3.zero,
                new Vector3(.28f, .12f, .2f), "#9E794E", .8f); feederFallback.transform.position = feederPoint + Vector3.up * .06f;
        }

        public void Refresh(FarmState state, float timer)
        {
            if (ring != null)
            {
                // The ring is hidden until the building is done.
                ring.SetActive(building.Stage == BuildingStage.Done);
                var feederImage = PaintedPropLibrary.Current?.Building(AnimalPresentation.FeederKey(building.Type), AnimalPresentation.FeederState(building.Feed, rules.Animals.FeederCapacity));
                if (feeder != null) { feeder.gameObject.SetActive(feederImage != null); if (feederImage != null) feeder.Show(feederImage); }
                // The cube is shown exactly when no feeder image is found.
                feederFallback.SetActive(feederImage == null);
                var gate = PaintedPropLibrary.Current?.Building("pen_gate", building.GateOpen ? "open" : "closed");
                var cells = FarmAnimals.GateCells(rules.Building(building.Type), rules.Building(building.Type).Width(building.Rotation));
                for (int i = 0; i < gates.Count; i++)
                {
                    var card = gates[i]; card.gameObject.SetActive(gate != null);
                    if (gate == null) continue;
                    bool right = i == 1;
                    // Only the card at index 1 is the right leaf. When open, it slides half a cell
                    // right and is flipped, while every other card slides half a cell left.
                    float x = building.Origin.X + cells[i] + (building.GateOpen ? (right ? .5f : -.5f) : 0);
                    card.transform.position = farm.TransformPoint(rules.Grid.ToWorld(x, building.Origin.Y - .48f).AtHeight(.02f));
                    card.Show(gate); card.Renderer.flipX = right;
                }
            }
            if (smoke != null)
            {
                // When the state image is missing, the plain done image is used.
                smokeImage = PaintedPropLibrary.Current?.Building("ahumadero", AnimalPresentation.BuildingState(building, state))
                    ?? PaintedPropLibrary.Current?.Building("ahumadero", "done");
                bool lit = AnimalPresentation.Smoking(building, state); smoke.SetVisible(lit);
                if (lit && Camera.main != null) { shed?.Face(Camera.main); smoke.Draw(Camera.main, timer); }
            }
        }
        public void Dispose() => smoke?.Dispose();
    }

    public static class AnimalPresentation
    {
        /// <summary>
        /// This returns the label for the opposite action: an open gate offers close.
        /// </summary>
        public static string GateKey(BuildingState pen) { return pen.GateOpen ? "animals.gate_close" : "animals.gate_open"; }
        public static bool ToggleGate(FarmSimulation sim, BuildingState pen) { return pen != null && sim.SetAnimalGate(pen.Id, !pen.GateOpen); }
        /// <summary>
        /// The product is taken as long so that doubling a large feed cannot overflow. With
        /// capacity 10, feed 5 gives done, 4 gives half and 0 gives empty.
        /// </summary>
        public static string FeederState(int feed, int capacity) { return feed <= 0 ? "empty" : feed * 2L >= capacity ? "done" : "half"; }
        public static string FeederKey(string pen) { return pen == "coop" || pen == "duck_house" || pen == "quail_hutch" ? "feeder_grain"
            : pen == "sty" ? "feeder_veg" : "feeder_hay"; }
        public static string AhumaderoState(HelperPhase phase) { return phase == HelperPhase.AtAhumadero ? "open_left" : phase == HelperPhase.LeavingAhumadero ? "open_right" : "done"; }
        public static string BuildingState(BuildingState b, FarmState s)
        {
            if (b.Stage != BuildingStage.Done) return "build0";
            if (b.Type == "coop" && s.Animals.Any(a => a.PenId == b.Id && a.Species == "hen" && a.ProductReady)) return "eggs";
            if (b.Type == "ahumadero")
            {
                string image = "done";
                // An open_left helper wins at once. open_right is used only when no helper on this
                // site is in open_left.
                foreach (var helper in s.Helpers) if (helper.Ranch?.SiteId == b.Id)
                    {
                        string next = AhumaderoState(helper.Ranch.Phase);
                        if (next == "open_left") return next;
                        if (next == "open_right") image = next;
                    }
                return image;
            }
            return "done";
        }
        public static bool Smoking(BuildingState b, FarmState s) { return b.Type == "ahumadero" && b.Stage == BuildingStage.Done && s.Helpers.Any(h => h.Ranch?.SiteId == b.Id && h.Ranch.Phase == HelperPhase.InsideAhumadero); }
        public static AnimalState[] Rows(FarmState s, FarmRules r, BuildingState pen)
        {
            if (!r.AnimalsEnabled || pen == null || pen.Stage != BuildingStage.Done || r.Animals.ForPen(pen.Type) == null) return Array.Empty<AnimalState>();
            // The cap is 1.5 × capacity, truncated by the cast: capacity 3 allows 4 rows.
            return s.Animals.Where(a => a.PenId == pen.Id).OrderBy(a => a.Id).Take((int)(r.Building(pen.Type).Capacity * 1.5)).ToArray();
        }
        public static bool HasAhumadero(FarmState s) { return s.Buildings.Any(b => FarmAnimals.Finished(b, "ahumadero")); }
        public static bool CanQueue(FarmState s, FarmRules r, AnimalState a) { return r.AnimalsEnabled && a.Adult && !a.Queued && HasAhumadero(s); }
        /// <summary>
        /// 66 and above is a full heart, 33 up to 66 is a half heart, and lower is none.
        /// </summary>
        public static double HungerHeart(double hunger) { return hunger >= 66 ? 1 : hunger >= 33 ? 0.5 : 0; }
    }

    public sealed class AnimalsDemo
    {
        private readonly FarmSimulation sim;
        private readonly double started;
        private bool queued, chaos, ate, rounded;
        private AnimalState escaped;
        private double chaosStarted;

        public HelperState Rancher { get; }
        public BuildingState Coop { get; }
        public BuildingState Sty { get; }
        public AnimalState Escaped { get => escaped; }
        public bool GateSequence { get => chaos; }
        public bool Rounded { get => rounded; }

        public AnimalsDemo(FarmSimulation sim)
        {
            // The demo refuses to run with animals disabled.
            if (!sim.Rules.AnimalsEnabled) throw new InvalidOperationException("Animals demo requires its isolated feature switch.");
            this.sim = sim; started = sim.State.SimTime;
            // These rules are changed on the shared simulation, so only the scripted escape
            // happens.
            sim.Rules.Animals.EscapeChance = 0;
            foreach (CatDrive drive in Enum.GetValues(typeof(CatDrive))) sim.Rules.Animals.ForgetGate[drive] = 0;
            sim.Buildings.Planner = null; sim.State.MigrationActive = false; sim.State.WeatherOverride = WeatherKind.Clear;
            sim.State.WorkSchedule.StartHour = sim.State.WorkSchedule.EndHour = 0; sim.State.Coins += 10000;
            sim.AutoDeliverObjectives = false;
            string[] food = { "wheat", "hay", "carrot" };
            for (int i = 0; i < food.Length; i++) Grant(food[i], 60);
            string[] types = { "coop", "sty", "cow_pen", "ahumadero" };
            for (int t = 0; t < types.Length; t++)
            {
                string type = types[t]; var b = Place(type);
                if (type == "coop") Coop = b;
                if (type == "sty") Sty = b;
                var spec = sim.Rules.Animals.ForPen(type);
                if (spec == null) continue;
                // The cow pen starts with an empty feeder, and every other pen starts full.
                b.Feed = type == "cow_pen" ? 0 : sim.Rules.Animals.FeederCapacity;
                int count = type == "coop" ? 3 : 2;
                // The loop runs count + 1 times, so the coop gets three adults and one young hen,
                // and the other pens two adults and one young animal.
                for (int i = 0; i <= count; i++)
                {
                    if (!sim.BuyAnimal(spec.Id)) throw new InvalidOperationException("Demo animal purchase failed: " + spec.Id);
                    // This relies on BuyAnimal appending the new animal to the end of the list.
                    var animal = sim.State.Animals.Last(); animal.Adult = i < count;
                    // Animals are lined along the bottom row of the pen, wrapping at the pen
                    // width.
                    animal.Position = animal.Target = b.Origin + new Vec2(i % sim.Rules.Building(type).Width(0), 0);
                }
            }
            Rancher = sim.State.Helpers.FirstOrDefault(h => h.Id != 0) ?? sim.Helper(0);
            // MaxValue stops the brain from ever reviewing the job or making a new decision.
            Rancher.Brain.Job = CatJob.Rancher; Rancher.Brain.NextJobReview = Rancher.Brain.NextDecision = double.MaxValue;
            Rancher.Position = sim.Rules.Places.Storage.ToVec2() + new Vec2(0, -2);
        }
        private void Grant(string id, int amount) { sim.State.Inventory[id] += amount; sim.State.Stats[id].Harvested += amount; sim.State.Stats[id].Stored += amount; }
        private BuildingState Place(string type)
        {
            // Candidate cells are tried nearest-first to storage.
            var rules = sim.Rules.Building(type); float d(int i) { return Vec2.Distance(new Vec2(i % sim.State.Width, i / sim.State.Width), sim.Rules.Places.Storage.ToVec2()); }
            foreach (int index in Enumerable.Range(0, sim.State.Cells.Count).OrderBy(d))
            {
                // The footprint plus a one-cell border must fit inside the map, with three free
                // rows below it.
                int x = index % sim.State.Width, y = index / sim.State.Width; if (x < 1 || y < 3 || x + rules.Width(0) >= sim.State.Width - 1 || y + rules.Height(0) >= sim.State.Height - 1) continue;
                // The free area reaches three rows below the pen, which covers the carrot row at
                // Origin.Y - 2 planted later.
                bool open = true; for (int yy = y - 3; yy <= y + rules.Height(0); yy++) for (int xx = x - 1; xx <= x + rules.Width(0); xx++)
                { var c = sim.State.Cells[yy * sim.State.Width + xx]; if (c.Land == Land.Built || c.BuildingId != null || c.Path || c.Resource != null || c.ClaimedBy != -1) open = false; }
                if (!open) continue;
                // Only a one-cell ring around the pen is claimed and cleared. ClaimedCount grows
                // only for cells that were unclaimed.
                for (int yy = y - 1; yy <= y + rules.Height(0); yy++) for (int xx = x - 1; xx <= x + rules.Width(0); xx++)
                { var c = sim.State.Cells[yy * sim.State.Width + xx]; if (c.Land == Land.Wild) sim.State.ClaimedCount++; c.Land = Land.Claimed; c.Crop = null; c.Plan = null; c.Weeds = false; c.WeedTimer = 0; c.GroundLogs = 0; c.Soil = Soil.Untilled; }
                // A rejected blueprint moves on to the next candidate.
                var b = sim.Buildings.PlaceBlueprint(type, x, y, 0, true); if (b == null) continue;
                // Costs are recorded as delivered and counted in stats, and the stage is set to
                // Done, so the building is finished at once.
                foreach (var cost in rules.Costs) { b.Delivered[cost.Key] = cost.Value; sim.State.Stats[cost.Key].Harvested += cost.Value; sim.State.Stats[cost.Key].Stored += cost.Value; }
                b.Stage = BuildingStage.Done; return b;
            }
            // This is reached only when no candidate cell passes every check.
            throw new InvalidOperationException("No open ground for demo " + type);
        }
        public void Prepare()
        {
            // This is retried on every call after 20 seconds of sim time until QueueAhumadero
            // succeeds. It throws if no adult pig exists.
            if (!queued && sim.State.SimTime - started >= 20) queued = sim.QueueAhumadero(sim.State.Animals.First(a => a.Species == "pig" && a.Adult).Id);
            // Nothing below runs at night.
            if (sim.Clock.IsNight) return;
            Rancher.Energy = sim.Rules.Helper.EnergyMax; Rancher.Brain.Hunger = 100;
            // The gate sequence starts only once, after the first bacon and while the rancher has
            // no ranch job and carries nothing.
            if (!chaos && sim.State.Stats["bacon"].Harvested > 0 && Rancher.Ranch == null && Rancher.Carrying == null)
            {
                chaos = true; chaosStarted = sim.State.SimTime; Sty.GateOpen = true; Sty.LastGateMessageDay = sim.Clock.DayIndex;
                sim.State.Events.Add(new FarmEvent { Kind = "gate-left-open", HelperId = Rancher.Id,
                    Text = FarmText.Format("message.gate_left_open", FarmPanelModel.Name(Rancher.Id)) });
                for (int x = (int)Sty.Origin.X; x < Sty.Origin.X + sim.Rules.Building(Sty.Type).Width(0); x++)
                {
                    int index = ((int)Sty.Origin.Y - 2) * sim.State.Width + x; var c = sim.State.Cells[index];
                    if (c.Land == Land.Wild) sim.State.ClaimedCount++; c.Land = Land.Claimed; c.Resource = null; c.Weeds = false;
                    // The row two cells below the sty is filled with ready carrots claimed by the
                    // rancher. The claim is released once the pig has eaten.
                    c.Soil = Soil.Tilled; c.Plan = "carrot"; c.Crop = new CropState { CropId = "carrot", Stage = sim.Rules.Crop("carrot").Stages, Ready = true, ReadySince = sim.State.SimTime }; c.ClaimedBy = Rancher.Id;
                }
                escaped = sim.State.Animals.First(a => a.Species == "pig" && a.Adult);
                Rancher.Position = FarmAnimals.GatePoint(Sty) + new Vec2(-1.5f, -.6f);
            }
            if (chaos && !ate)
            {
                // The rancher is held parked for as long as the pig has not eaten.
                Rancher.Phase = HelperPhase.Rest; Rancher.PhaseTimer = 1000; Rancher.Activity = Activity.Idle; Rancher.Reaction = null;
                if (escaped.Loose) sim.Rules.Animals.EscapeChance = 0;
                else if (sim.State.SimTime - chaosStarted >= 1 && escaped.EscapePhase == 0) { escaped.EscapePhase = 1; escaped.Target = FarmAnimals.GateInside(Sty); }
                // A crop message from the pig counts as eating.
                ate = escaped.LastCropMessageDay >= 0; if (!ate) return;
                for (int x = (int)Sty.Origin.X; x < Sty.Origin.X + sim.Rules.Building(Sty.Type).Width(0); x++) sim.State.Cells[((int)Sty.Origin.Y - 2) * sim.State.Width + x].ClaimedBy = -1;
                Rancher.Phase = HelperPhase.Free;
            }
            // This is recomputed on each call, so it follows the gate state once the pig is back
            // in.
            if (ate && !escaped.Loose && Rancher.Ranch == null) rounded = !Sty.GateOpen;
            // A new ranch run starts whenever the rancher is fully idle.
            if (Rancher.Ranch == null && Rancher.Task == null && Rancher.Carrying == null && Rancher.Phase == HelperPhase.Free) sim.BeginRanch(Rancher);
        }
    }
}
