using System;
using System.Collections.Generic;

namespace ValraVik.Core
{
    public sealed partial class FarmSimulation
    {
        private void TickResolutions()
        {
            SocialRules rules = Rules.Social;
            // Expired sulks and sulks whose cats are gone are dropped here, so the loop below can
            // dereference Helper(p.A) and Helper(p.B) without a null check.
            State.Sulks.RemoveAll(p => p.Until <= State.SimTime || Helper(p.A) == null || Helper(p.B) == null);
            for (int i = 0; i < State.MediationOpportunities.Count;)
            {
                MediationOpportunity o = State.MediationOpportunities[i];
                HelperState callerHelper = Helper(o.A);
                HelperState targetHelper = Helper(o.B);
                // While the caller is Dropped, the opportunity is kept until DroppedSeconds plus
                // one tick have passed since it arose, then retried. i advances only on this keep
                // path.
                if (callerHelper != null && callerHelper.Activity == Activity.Dropped && State.SimTime - o.Time <= DroppedSeconds + Rules.TickSeconds)
                {
                    i++;
                    continue;
                }
                // The opportunity is removed before any check, so each rejection below discards it
                // for good and a later one must be raised again.
                State.MediationOpportunities.RemoveAt(i);
                // && binds tighter than ||. The last clause rejects only pairs with no pending
                // resolution, no sulk and a relation at or above EnemyBelow. Positions are in
                // cells, so 1.0f is one cell.
                if (!FarmSocial.ResolutionAvailable(callerHelper) || !FarmSocial.ResolutionAvailable(targetHelper)
                    || Vec2.Distance(callerHelper.Position, targetHelper.Position) > 1.0f
                    || Pending(callerHelper.Id, targetHelper.Id) == null && !FarmSocial.Sulking(State, callerHelper.Id, targetHelper.Id)
                    && FarmSocial.Get(State, Rules, callerHelper.Id, targetHelper.Id) >= rules.EnemyBelow)
                {
                    continue;
                }
                string key = FarmSocial.Key(callerHelper.Id, targetHelper.Id);
                // The cooldown is per pair and in farm minutes. Epsilon lets a gap exactly equal
                // to the cooldown pass despite rounding.
                if (lastMediation.TryGetValue(key, out double last) && FarmMinutes(State.SimTime - last) + Epsilon < rules.MediationCooldownMinutes)
                {
                    continue;
                }
                lastMediation[key] = State.SimTime;
                // A talk may start with a null resolution; UpdateMeeting creates one when the talk
                // ends.
                StartMeeting(callerHelper, targetHelper, Pending(callerHelper.Id, targetHelper.Id), true);
                Emit("talk", FarmText.Format("message.talk", FarmPanelModel.Name(callerHelper.Id), FarmPanelModel.Name(targetHelper.Id)), callerHelper.Id);
            }
            for (int i = 0; i < State.Resolutions.Count; i++)
            {
                ResolutionState p = State.Resolutions[i];
                HelperState a = Helper(p.A), b = Helper(p.B);
                if (a == null || b == null)
                {
                    State.Resolutions.Remove(p);
                    i--;
                    continue;
                }
                double elapsed = FarmMinutes(State.SimTime - p.Since);
                // Hurt cats hold off the resolution only until ResolveMaxMinutes; after that it
                // proceeds even while hurt.
                if (elapsed + Epsilon < rules.ResolveDelayMinutes || !FarmSocial.ResolutionAvailable(a) || !FarmSocial.ResolutionAvailable(b)
                    || elapsed + Epsilon < rules.ResolveMaxMinutes && (a.Hurt > 0 || b.Hurt > 0))
                {
                    continue;
                }
                if (RollResolution(p, a, b))
                {
                    // A social cat mediates; with no social cat, the declared reconciler does.
                    if (b.Brain.Has(CatTrait.Social) && !a.Brain.Has(CatTrait.Social)) { HelperState t = a; a = b; b = t; }
                    // a is the cat that walks over to b.
                    StartMeeting(a, b, p, false);
                }
                else
                {
                    BeginSulk(p, a, b);
                    // Stepping back assumes BeginSulk (through ClearDispute) has dropped p from
                    // Resolutions; otherwise the next entry would be processed twice.
                    i--;
                }
            }
            foreach (SulkState p in State.Sulks)
            {
                HelperState a = Helper(p.A), b = Helper(p.B);
                if (Vec2.Distance(a.Position, b.Position) > rules.SulkDistanceCells) continue;
                string key = FarmSocial.Key(p.A, p.B);
                // Unlike the mediation cooldown, this cooldown is in sim seconds, not farm
                // minutes.
                if (lastSulkTurn.TryGetValue(key, out double last) && State.SimTime - last + Epsilon < rules.SulkCooldownSeconds) continue;
                HelperState turner = FarmSocial.ResolutionAvailable(a) ? a : FarmSocial.ResolutionAvailable(b) ? b : null;
                if (turner == null) continue;
                HelperState other = turner == a ? b : a;
                ReleaseTask(turner);
                // The point mirrored through the turner lies straight away from the other cat.
                // Example: turner (3,3), other (4,3) gives (2,3).
                Face(turner, turner.Position * 2 - other.Position);
                BrainReaction(turner, "sulk-away", rules.SulkSeconds);
                lastSulkTurn[key] = State.SimTime;
            }
        }
        private bool RollResolution(ResolutionState p, HelperState a, HelperState b)
        {
            // Seed instance for the roll. An unmediated roll keys on p.Since, so a pending
            // resolution gets the same outcome every tick it is retried. A mediated roll keys on
            // the current time instead. Example: Since 12.5 s with TickSeconds 0.05 gives instance
            // 250 and seed 1000537; the mediated +1 makes seeds odd, so the two kinds never share
            // a seed.
            long instance = (long)Math.Round((p.Mediated ? State.SimTime : p.Since) / Rules.TickSeconds);
            return FarmSocial.Roll(State, p.A, p.B, 1000037 + instance * 2 + (p.Mediated ? 1 : 0))
                   < FarmSocial.MakeUpChance(State, Rules, a, b, p.Mediated);
        }
        private void BeginSulk(ResolutionState p, HelperState a, HelperState b)
        {
            ClearDispute(p.A, p.B);
            FarmSocial.Add(State, Rules, a.Id, b.Id, -Rules.Social.SulkPenalty);
            // Farm minutes become sim seconds as Day.Seconds per 1440 minutes. Example:
            // SulkMinutes 60 with a 720 s day lasts 30 s.
            State.Sulks.Add(new SulkState { A = p.A, B = p.B, Until = State.SimTime + Rules.Social.SulkMinutes * Rules.Day.Seconds / 1440.0 });
            nearMinutesToday.Remove(FarmSocial.Key(p.A, p.B));
            Emit("sulk", FarmText.Format("message.sulk", FarmPanelModel.Name(a.Id), FarmPanelModel.Name(b.Id)), a.Id);
        }
        private void StartMeeting(HelperState a, HelperState b, ResolutionState p, bool talk)
        {
            ReleaseTask(a); ReleaseTask(b);
            a.Reaction = b.Reaction = null;
            a.SocialPartner = b.Id; b.SocialPartner = a.Id;
            var meeting = new SocialMeeting { A = a, B = b, Resolution = p, Talk = talk, Started = State.SimTime };
            meetings.Add(meeting);
            if (talk)
            {
                a.Phase = b.Phase = HelperPhase.Rest;
                a.Reaction = b.Reaction = "talk";
                Face(a, b.Position); Face(b, a.Position);
            }
            else
            {
                a.Brain.Scratch.Target = b.Position;
                BeginLeg(a, HelperPhase.BrainWalk, b.Position, false);
            }
        }
        private void CancelMeeting(HelperState h)
        {
            if (h.SocialPartner < 0) return;
            var meeting = meetings.Find(p => p.A == h || p.B == h);
            // A partner link with no meeting behind it is stale; it is only cleared.
            if (meeting == null) { h.SocialPartner = -1; return; }
            meetings.Remove(meeting);
            meeting.A.SocialPartner = meeting.B.SocialPartner = -1;
            // The path is invalidated so a fresh route is planned once the cat is free again.
            foreach (HelperState cat in new[] { meeting.A, meeting.B })
            { cat.Phase = HelperPhase.Free; cat.Activity = Activity.Idle; cat.Reaction = null; cat.PhaseTimer = 0; if (cat.Path != null) cat.Path.Valid = false; }
        }
        private void MeetingHearts(SocialMeeting m)
        {
            Reconcile(m.A, m.B);
            FarmSocial.Add(State, Rules, m.A.Id, m.B.Id, Rules.Social.ReconcileExtra);
            // The timer restarts so the reconcile wait at the timer check below counts from the
            // hearts.
            m.Hearts = true; m.Timer = 0;
            foreach (HelperState cat in new[] { m.A, m.B })
            { cat.Phase = HelperPhase.Reaction; cat.Activity = Activity.Idle; cat.Reaction = "make-up"; cat.PhaseTimer = Rules.Social.ReconcileSeconds; }
        }
        // True while this cat is owned by a socially-driven meeting this tick.
        private bool UpdateMeeting(HelperState h, double dt)
        {
            if (h.SocialPartner < 0) return false;
            var meeting = meetings.Find(p => p.A == h || p.B == h);
            // Idle meetups share SocialPartner, so the link is left alone when one of them owns
            // this cat.
            if (meeting == null && idleMeetups.Exists(p => p.A == h || p.B == h)) return false;
            if (meeting == null) { h.SocialPartner = -1; return false; }
            // Only A advances the meeting, so its timer moves once per tick. B is only turned to
            // face A and is still held by returning true.
            if (h != meeting.A) { Face(h, meeting.A.Position); return true; }
            Face(meeting.A, meeting.B.Position); Face(meeting.B, meeting.A.Position);
            if (!meeting.Talk && !meeting.Hearts)
            {
                Vec2 away = meeting.A.Position - meeting.B.Position;
                // The approach point is 0.6 cell from B on A's side, inside the one-cell hearts
                // range. When the cats overlap, (1,0) replaces the zero-length vector, which
                // cannot be normalized.
                Vec2 approach = meeting.B.Position + (away.Length() > 0.001f ? away.Normalized() : new Vec2(1, 0)) * (0.6f / Rules.Grid.CellSize);
                if (Vec2.Distance(meeting.A.Position, meeting.B.Position) <= 1.0f / Rules.Grid.CellSize) MeetingHearts(meeting);
                else if (FarmMinutes(State.SimTime - meeting.Started) >= Rules.Social.ResolveMaxMinutes) CancelMeeting(h); // never gridlock
                else Move(h, ClampDrop(approach.X, approach.Y), dt);
                return true;
            }
            meeting.Timer += dt;
            if (meeting.Timer + Epsilon < (meeting.Hearts ? Rules.Social.ReconcileSeconds : Rules.Social.TalkSeconds)) return true;
            if (meeting.Hearts) { CancelMeeting(h); return true; }
            // Ids are stored smaller first, and Since is now, so the roll keys on this moment.
            ResolutionState resolution = meeting.Resolution ?? new ResolutionState { A = Math.Min(meeting.A.Id, meeting.B.Id), B = Math.Max(meeting.A.Id, meeting.B.Id), Since = State.SimTime };
            // Mediated switches both the roll seed and the MakeUpChance used.
            resolution.Mediated = true;
            if (RollResolution(resolution, meeting.A, meeting.B)) MeetingHearts(meeting);
            else { BeginSulk(resolution, meeting.A, meeting.B); CancelMeeting(h); }
            return true;
        }
        public FarmWeather Weather => FarmWeather.At(State, Rules);

        private Vec2 ShelterTarget(HelperState cat)
        {
            Vec2 home = HomeFor(cat);
            bool near = Vec2.Distance(cat.Position, home) * Rules.Grid.CellSize <= Rules.Weather.NearbyHomeDistance;
            // Side effect: records whether the shelter chosen is the cat's own home.
            cat.ShelterAtHome = near;
            if (near) return home;
            // The storage roof is the fallback, so a target is always returned.
            Vec2 best = FarmShelter.StorageRoof(Rules);
            float bestDistance = Vec2.Distance(cat.Position, best);
            foreach (BuildingState b in State.Buildings)
            {
                if (!FarmHomes.IsHut(b) && !BuildingSystem.IsCampfireLit(b, State, Rules)) continue;
                // A hut point is centred on the hut one row above its origin. Example: width 3
                // gives origin + (1, -1).
                Vec2 point = FarmHomes.IsHut(b) ? b.Origin + new Vec2((b.Width(Rules) - 1) * 0.5f, -1) : FarmShelter.FirePoint(b, Rules);
                float d = Vec2.Distance(cat.Position, point);
                if (d < bestDistance) { best = point; bestDistance = d; }
            }
            return ClampDrop(best.X, best.Y);
        }

        // Nearest resting spot: the lit fire, a friend already asleep, or beside a grown plant.
        private Vec2 SleepSpot(HelperState cat)
        {
            Vec2 best = cat.Position;
            // If no fire, sleeping friend or grown plant qualifies, the cat stays where it is.
            float bestDistance = float.MaxValue;
            if (FarmShelter.Fire(State, Rules, cat, out Vec2 fire, false)) { best = fire; bestDistance = Vec2.Distance(cat.Position, fire); }
            foreach (HelperState other in State.Helpers)
            {
                float d = Vec2.Distance(cat.Position, other.Position);
                if (other.Id != cat.Id && other.Activity == Activity.Sleep
                    && d * Rules.Grid.CellSize <= Rules.Weather.SleepFriendDistance && d < bestDistance)
                { best = other.Position + new Vec2(0.5f / Rules.Grid.CellSize, 0); bestDistance = d; }
            }
            for (int i = 0; i < State.Cells.Count; i++)
            {
                ResourceState r = State.Cells[i].Resource;
                if (r == null || r.Kind != ResourceKind.Tree || r.Stage < 1) continue;
                Vec2 point = CellPosition(i) + new Vec2(0, -0.8f / Rules.Grid.CellSize);
                float d = Vec2.Distance(cat.Position, point);
                // Only plant spots are checked for walkability.
                if (d < bestDistance && Walkable(point.X, point.Y)) { best = point; bestDistance = d; }
            }
            return ClampDrop(best.X, best.Y);
        }

        private void BeginBrainWalk(HelperState cat, HelperPhase phase, Vec2 target)
        {
            cat.InsideHome = false;
            cat.Reaction = null;
            cat.Brain.Scratch.Target = target;
            BeginLeg(cat, phase, target, false);
        }
        // Cheap hot-path cache: rebuilt at most every half second unless the claimed area changes.
        private void RefreshDevelopedCells()
        {
            // The cache may be up to half a second stale for changes other than the claimed count.
            if (State.SimTime < developedAt + 0.5 && developedClaimedCount == State.ClaimedCount) return;
            developedAt = State.SimTime; developedClaimedCount = State.ClaimedCount;
            developedCells.Clear();
            for (int i = 0; i < State.Cells.Count; i++)
                if (State.Cells[i].Land != Land.Wild || FarmProducers.Fruit(State.Cells[i].Resource, Rules)) developedCells.Add(i);
        }
        public FarmRules Rules { get; }
        public FarmState State { get; }

        public FarmClock Clock => FarmClock.At(State.SimTime, Rules);

        public double WorkSpeed => State.WorkMode == WorkMode.Relax ? 0.7 : State.WorkMode == WorkMode.Exploit ? 1.3 : 1.0;

        public double CatWorkSpeed(HelperState cat)
        {
            double hunger = cat.Brain.Hunger < 15 ? Rules.Brain.Needs.StarvingWorkSpeed : 1;
            double stress = cat.Brain.Stress >= 70 ? Rules.Brain.Needs.StressedWorkSpeed : 1;
            double joy = BrainMorale.Joyful(State, cat) ? Rules.Brain.Needs.JoyWorkSpeed : 1;
            // Example: Exploit 1.3 with a starving multiplier of 0.5 and the rest at 1 gives 0.65.
            return WorkSpeed * BrainRhythm.SpeedMultiplier(State, Rules, cat) * FarmInjuries.Speed(Rules, cat) * hunger * stress * joy;
        }

        public double CatWorkSpeed(HelperState cat, CatJob job) => CatWorkSpeed(cat) * BrainSkills.SpeedMultiplier(Rules, cat.Brain, job);
        public double CatWorkSpeed(HelperState cat, TaskType task) => CatWorkSpeed(cat) * BrainSkills.SpeedMultiplier(Rules, cat.Brain, task);

        // A path in the cat's territory is visible beauty that buys a gentle mood lift.
        private void PrettyFarmMood(HelperState h)
        {
            Vec2 home = HomeFor(h);
            int nearby = 0;
            foreach (BuildingState b in State.Buildings)
                if (b.Type == "path" && b.Stage == BuildingStage.Done
                    && Vec2.Distance(b.Origin, home) * Rules.Grid.CellSize <= Rules.Weather.NearbyHomeDistance) nearby++;
            // Each finished path near home adds 0.5, up to PrettyFarmMoodMax. Example: 5 paths
            // give 2.5 if the cap allows.
            BrainMorale.SetMood(State, Rules, h.Brain, "decor", "pretty-farm",
                Math.Min(Rules.Brain.Needs.PrettyFarmMoodMax, nearby * 0.5));
        }

        // Relax keeps cats resting earlier, exploit makes them stop napping at all.
        public double IdleNapDelay => State.WorkMode == WorkMode.Relax ? Rules.Helper.IdleNapAfter * 0.5
                                    : State.WorkMode == WorkMode.Exploit ? double.PositiveInfinity
                                    : Rules.Helper.IdleNapAfter;

        public string CycleSeed(string selected, int direction)
        {
            int cropCount = Rules.Crops.Count;
            int total = cropCount + Rules.Trees.Count;
            int current = -1;
            int step = direction < 0 ? -1 : 1;
            for (int i = 0; i < total && current < 0; i++) if (SelectorId(i) == selected) current = i;
            // With an unknown selection, forward starts at index 0 and backward at total - 1.
            if (current < 0) current = step > 0 ? -1 : 0;
            for (int n = 1; n <= total; n++)
            {
                // step * n % total is (step * n) % total. C# keeps the sign of a remainder, so
                // adding total makes it non-negative. n runs to total, so every index is tried
                // once and the current one last.
                int i = (current + step * n % total + total) % total;
                bool owned = i < cropCount ? State.UnlockedCrops.Contains(Rules.Crops[i].Id)
                           : Rules.Trees[i - cropCount].SeedCost > 0 && State.TreeSeeds.TryGetValue(Rules.Trees[i - cropCount].Id, out int n2) && n2 > 0;
                if (owned) return SelectorId(i);
            }
            // Reached when nothing is owned, or with no crops or trees at all; Start.Crops must
            // not be empty.
            return Rules.Start.Crops[0];
        }

        // Crop ids are untouched; tree seeds travel as "tree_" + tree id (cached on first use).
        private string SelectorId(int i)
        {
            if (i < Rules.Crops.Count) return Rules.Crops[i].Id;
            if (treeSeedIds == null)
            {
                // Built once; later changes to Rules.Trees are not reflected.
                treeSeedIds = new string[Rules.Trees.Count];
                for (int k = 0; k < treeSeedIds.Length; k++) treeSeedIds[k] = "tree_" + Rules.Trees[k].Id;
            }
            return treeSeedIds[i - Rules.Crops.Count];
        }
        public TreeRules TreeSeedOf(string seedId) => MerchantBasket.TreeSeed(Rules, seedId);

        // Which actions a tool paints while its mouse button is held.
        public static bool ToolOrder(FarmTool tool, CellState cell, out AvatarOrderKind kind)
        {
            // Default kind, which the harvest tool returns as is.
            kind = AvatarOrderKind.Harvest;
            if (cell == null || cell.Path || cell.BuildingId.HasValue) return false;
            if (tool == FarmTool.Fell)
            {
                if ((cell.Land != Land.Claimed && cell.Land != Land.Clear) || cell.Resource == null) return false;
                kind = ForestOrder(cell.Resource);
                return true;
            }
            if (tool == FarmTool.Harvest) return cell.Land == Land.Clear && !cell.Weeds && cell.Crop != null && cell.Crop.Ready;
            if (tool == FarmTool.Plow) { kind = AvatarOrderKind.Plow; return cell.Land == Land.Clear && !cell.Weeds && cell.Crop == null && cell.Resource == null && cell.Soil == Soil.Untilled; }
            if (tool != FarmTool.Weed) return false;
            // The weed tool clears claimed land and weeds cleared soil.
            kind = cell.Land == Land.Claimed ? AvatarOrderKind.Clear : AvatarOrderKind.Weed;
            return cell.Land == Land.Claimed && cell.Resource == null
                || cell.Land == Land.Clear && cell.Weeds && cell.Crop == null;
        }

        // What clears a resource: quarry stone, fell a standing tree, remove a stump.
        public static AvatarOrderKind ForestOrder(ResourceState resource) =>
            resource.Kind == ResourceKind.Quarry ? AvatarOrderKind.Quarry
            : resource.Stage >= 0 ? AvatarOrderKind.Fell : AvatarOrderKind.RemoveStump;

        private static TaskType ForestTask(ResourceState resource) =>
            resource.Kind == ResourceKind.Quarry ? TaskType.Quarry
            : resource.Stage >= 0 ? TaskType.Fell : TaskType.RemoveStump;

        public bool PaintOrder(int index, FarmTool tool) =>
            index >= 0 && index < State.Cells.Count && ToolOrder(tool, State.Cells[index], out AvatarOrderKind kind) && OrderAvatar(index, kind);

        // All cells along the drag since last frame, once each: a fast stroke never skips cells,
        // and the visited buffer stops work outside the queue limit repainting forever.
        public bool PaintOrders(int fromX, int fromY, int toX, int toY, FarmTool tool, bool[] visited)
        {
            // Chebyshev steps keep successive samples at most one cell apart on each axis.
            // Example: (0,0) to (3,1) samples x 0..3 and y 0,0,1,1. Math.Round rounds halves to
            // even.
            int steps = Math.Max(Math.Abs(toX - fromX), Math.Abs(toY - fromY));
            // Strokes longer than 256 cells paint only their end cell.
            if (steps > 256) { fromX = toX; fromY = toY; steps = 0; }
            bool accepted = true;
            for (int s = 0; s <= steps; s++)
            {
                double t = steps == 0 ? 1 : (double)s / steps;
                int x = (int)Math.Round(fromX + (toX - fromX) * t), y = (int)Math.Round(fromY + (toY - fromY) * t);
                // An out-of-bounds sample marks the stroke as not fully accepted, but the rest is
                // still painted.
                if (!State.InBounds(x, y)) { accepted = false; continue; }
                int i = y * Rules.Grid.Width + x;
                // visited persists across calls and only the caller resets it; it must hold Width
                // * Height entries. A revisit is not a failure.
                if (visited[i]) continue;
                visited[i] = true;
                if (!PaintOrder(i, tool)) accepted = false;
            }
            return accepted;
        }
        public HelperState Helper(int id)
        {
            foreach (HelperState h in State.Helpers)
                if (h.Id == id) return h;
            return null;
        }

        public void ToggleFurrows()
        {
            // Any value other than 1 becomes 1.
            State.FurrowDirection = State.FurrowDirection == 1 ? 2 : 1;
            Emit("furrows", FarmText.Get(State.FurrowDirection == 1 ? "message.furrows_horizontal" : "message.furrows_vertical"), -1);
        }
        public int PlantTrees(int x, int y, int w, int h, string seedId)
        {
            int planted = 0;
            // Only every other cell on each axis gets an order; the count covers accepted orders
            // only.
            for (int yy = y; yy < y + h; yy += 2) for (int xx = x; xx < x + w; xx += 2)
                if (State.InBounds(xx, yy) && OrderAvatar(yy * Rules.Grid.Width + xx, AvatarOrderKind.PlantTree, seedId)) planted++;
            return planted;
        }
        public int SeedCount(string cropId)
        {
            if (cropId == null) return 0;
            TreeRules tree = TreeSeedOf(cropId);
            int count;
            if (tree == null) return State.Seeds.TryGetValue(cropId, out count) ? count : 0;
            return State.TreeSeeds.TryGetValue(tree.Id, out count) ? count : 0;
        }
        public bool HasSeed(string cropId) => SeedCount(cropId) != 0;
        public AvatarOrder PendingPlotOrder(int index)
        {
            // Any house cell maps to HouseAnchor, where a house order is kept.
            if (IsHouseCell(index)) index = HouseAnchor;
            foreach (AvatarOrder order in State.AvatarOrders) if (order.CellIndex == index) return order;
            return null;
        }
        public void GetPlotActions(int index, List<PlotAction> actions)
        {
            actions.Clear();
            if (index < 0 || index >= State.Cells.Count) return;
            AvatarOrder active = PendingPlotOrder(index);
            // A pending order hides every other action for the plot.
            if (active != null) { actions.Add(new PlotAction(active.Kind, true, active.CropId, 0, true)); return; }
            if (IsHouseCell(index))
            {
                bool queueFull = State.AvatarOrders.Count >= AvatarQueueLimit;
                foreach (string part in new[] { "roof", "door" })
                    foreach (string style in part == "roof" ? Rules.House.Roofs : Rules.House.Doors)
                    {
                        bool current = style == (part == "roof" ? State.House.Roof : State.House.Door);
                        // Every style stays listed but is disabled if the queue is full, the style
                        // is current, or there is no paint. The id reads as "roof:style".
                        actions.Add(new PlotAction(AvatarOrderKind.Paint, !queueFull && !current && HasPaint, part + ":" + style, 0, false, current));
                    }
                return;
            }
            CellState cell = State.Cells[index];
            BuildingState building = Buildings.At(index);
            // Demolish and RemoveField pass true and ignore the queue limit.
            bool open = State.AvatarOrders.Count < AvatarQueueLimit;
            if (building != null)
            {
                if (building.Stage != BuildingStage.Done)
                {
                    actions.Add(new PlotAction(AvatarOrderKind.Build, open));
                    return;
                }
                if (Rules.AnimalsEnabled && Rules.Animals.ForPen(building.Type) != null)
                {
                    actions.Add(new PlotAction(AvatarOrderKind.FillFeeder, open && FarmAnimals.HasFeed(State, Rules, building)));
                    if (FarmAnimals.LooseCount(State, Rules, building) > 0) actions.Add(new PlotAction(AvatarOrderKind.RoundUp, open));
                    if (Buildings.CanDemolish(building)) actions.Add(new PlotAction(AvatarOrderKind.Demolish, true));
                }
                else if (building.Type == "quarry_shed")
                {
                    actions.Add(new PlotAction(AvatarOrderKind.Quarry, open));
                    if (Buildings.CanDemolish(building)) actions.Add(new PlotAction(AvatarOrderKind.Demolish, true));
                }
                else if (building.Type == "campfire")
                {
                    // Cooking is checked against helper 0.
                    actions.Add(new PlotAction(AvatarOrderKind.Cook, open && FarmKitchen.CanCookOrdered(State, Rules, Helper(0), building)));
                }
                else if (Buildings.CanDemolish(building)) actions.Add(new PlotAction(AvatarOrderKind.Demolish, true));
                return;
            }
            // Loose logs are offered before anything else, even on a path.
            bool loosePlotLogs = (cell.Land == Land.Claimed || cell.Land == Land.Clear) && cell.GroundLogs > 0;
            if (loosePlotLogs) actions.Add(new PlotAction(AvatarOrderKind.CollectLogs, open));
            if (cell.Path) { actions.Add(new PlotAction(AvatarOrderKind.RemovePath, open)); return; }
            if (cell.Land == Land.Clear && cell.Soil == Soil.Tilled && cell.Crop == null && cell.Resource == null) actions.Add(new PlotAction(AvatarOrderKind.RemovePlot, open));
            if (cell.Land == Land.Wild && FarmProducers.Ripe(cell.Resource, Rules, FarmSeasons.At(State.SimTime, Rules).Season)) actions.Add(new PlotAction(AvatarOrderKind.Harvest, open));
            // Border cells can never be claimed; the index splits into x and y row by row.
            if (cell.Land == Land.Wild) actions.Add(new PlotAction(AvatarOrderKind.Claim, open && FarmLand.CanBuy(State, Rules) && !Rules.InBorder(index % Rules.Grid.Width, index / Rules.Grid.Width)));
            else if (cell.Land == Land.Claimed)
                actions.Add(new PlotAction(cell.Resource == null ? AvatarOrderKind.Clear : ForestOrder(cell.Resource), open && (cell.Resource?.Kind != ResourceKind.Quarry || QuarryClaimed(cell.Resource))));
            else if (cell.Land == Land.Clear && !cell.Path)
            {
                if (cell.Resource != null)
                {
                    if (FarmProducers.Ripe(cell.Resource, Rules, FarmSeasons.At(State.SimTime, Rules).Season)) actions.Add(new PlotAction(AvatarOrderKind.Harvest, open));
                    actions.Add(new PlotAction(ForestOrder(cell.Resource), open));
                }
                else if (FarmLand.Owned(State, Rules, index))
                {
                    if (cell.Weeds && cell.Crop == null) actions.Add(new PlotAction(AvatarOrderKind.Weed, open));
                    else if (cell.Crop != null)
                    {
                        if (cell.Crop.Ready) actions.Add(new PlotAction(AvatarOrderKind.Harvest, open));
                        else if (!cell.Crop.Watered) actions.Add(new PlotAction(AvatarOrderKind.Water, open));
                        actions.Add(new PlotAction(AvatarOrderKind.Uproot, open));
                    }
                    else if (cell.Soil == Soil.Untilled) actions.Add(new PlotAction(AvatarOrderKind.Plow, open));
                    else foreach (CropRules crop in Rules.Crops) if (State.UnlockedCrops.Contains(crop.Id)) actions.Add(new PlotAction(AvatarOrderKind.Plant, open && HasSeed(crop.Id), crop.Id, SeedCount(crop.Id)));
                }
                else return;
            }
            else return;
            // Reached for wild land, claimed land, and clear land with a resource or owned by the
            // player.
            if (CanRemoveField(index)) actions.Add(new PlotAction(AvatarOrderKind.RemoveField, true));
        }
    }
}
