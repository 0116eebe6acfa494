using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ValraVik.Core
{
    public sealed partial class FarmSimulation
    {
        #region Fights

        /// <summary>Starts a spat between two cats.</summary>
        public bool StartFight(HelperState starter, HelperState target)
        {
            // Only one fight can run at a time, and a cat cannot fight itself.
            if (Rules.Social == null || State.Fight != null || starter == null ||
                target == null || starter == target) return false;
            // Hurt or busy cats refuse to fight.
            if (starter.Hurt > 0 || target.Hurt > 0 ||
                FarmSocial.Busy(starter) || FarmSocial.Busy(target)) return false;

            var f = new FightState
            {
                Id = ++fightCounter,
                Centre = (starter.Position + target.Position) * 0.5f,
                Start = State.SimTime,
                NextJoinCheck = State.SimTime + Rules.Social.JoinCheckSeconds,
            };

            State.Fight = f;
            FarmAchievementEvents.Fight(State);
            Enlist(starter, f.SideA);
            Enlist(target, f.SideB);
            // Duration depends on fighter count, so it is set after both sides are enlisted and
            // recomputed on every join.
            f.Duration = FarmSocial.Duration(Rules, f.Count);
            Emit("fight", FarmText.Format("message.fight",
                FarmPanelModel.Name(starter.Id), FarmPanelModel.Name(target.Id)), starter.Id);
            return true;
        }

        /// <summary>
        /// The cat drops its task, stores what it carries and gives up any cook site or seat before
        /// joining a side.
        /// </summary>
        void Enlist(HelperState h, List<int> side)
        {
            ReleaseTask(h);
            h.Reaction = null;
            if (FarmCarry.StoreAll(State, h, true).Count > 0) FarmAchievementEvents.Stored(State, Rules);
            h.Phase = HelperPhase.Fighting;
            h.Activity = Activity.Fight;
            h.InsideHome = false;
            h.CookSite = -1;
            h.SeatTable = -1;
            side.Add(h.Id);
        }

        /// <summary>Cat 0 pads over to break up the fight.</summary>
        public bool SeparateFight()
        {
            var f = State.Fight;
            if (f == null) return false;
            var c = Helper(0);
            if (c == null || c.Brain == null || c.Activity == Activity.Lifted) return false;

            f.Separating = true;
            ReleaseTask(c);
            c.Reaction = null;
            c.Brain.Scratch.Target = f.Centre;
            BeginLeg(c, HelperPhase.BrainWalk, f.Centre, true);
            return true;
        }

        void TickSocial(double dt)
        {
            var s = Rules.Social;
            if (s == null) return;
            SyncFenceSides();

            long today = Clock.DayIndex;
            if (State.FriendshipDay != today)
            {
                // A negative FriendshipDay marks the first run, so nothing decays and the house
                // does not wear for time before it.
                if (State.FriendshipDay >= 0 && State.Friendships.Count > 0)
                {
                    // The keys are copied because entries are removed or rewritten inside the
                    // loop.
                    var keys = new List<string>(State.Friendships.Keys);
                    foreach (string k in keys)
                    {
                        // Decay compounds once for each day missed, and at least once. With
                        // DailyDecay 0.1, a value of 50 and two days elapsed, it becomes 50 × 0.9²
                        // = 40.5.
                        double value = State.Friendships[k] * Math.Pow(1 - s.DailyDecay,
                            Math.Max(1, today - State.FriendshipDay));
                        // Near-zero bonds are dropped, and so are pairs with a cat that is neither
                        // a helper nor in a colony.
                        if (Math.Abs(value) < 0.01 || !Present(k)) State.Friendships.Remove(k);
                        else State.Friendships[k] = Math.Round(value, 4);
                    }
                }

                if (State.FriendshipDay >= 0)
                    State.House.Wear = Math.Min(1, State.House.Wear + Rules.House.WearPerDay *
                        Math.Max(0, today - State.FriendshipDay));
                State.FriendshipDay = today;
                FenceDay();
            }

            // Near-gain caps reset on their own day marker, apart from the decay marker.
            if (nearGainDay != today)
            {
                nearGainToday.Clear();
                nearMinutesToday.Clear();
                nearGainDay = today;
            }
            // NearDistance is in world units; dividing by CellSize converts it to the cell units
            // of positions.
            float near = (float)(s.NearDistance / Rules.Grid.CellSize);
            // Game minutes scale with day length: if Day.Seconds is 720, one real second is 2 game
            // minutes.
            double gameMinutes = dt * 1440d / Rules.Day.Seconds;
            double gain = s.NearGainPerMinute * gameMinutes;
            for (int i = 0; i < State.Helpers.Count; i++)
            {
                var a = State.Helpers[i];
                if (!Together(a)) continue;
                // Starting j at i + 1 visits each pair once.
                for (int j = i + 1; j < State.Helpers.Count; j++)
                {
                    var b = State.Helpers[j];
                    if (!Together(b) || Vec2.Distance(a.Position, b.Position) > near) continue;
                    string pair = FarmSocial.Key(a.Id, b.Id);
                    // Minutes near each other are counted for hostile pairs too, because
                    // reconciling depends on them.
                    nearMinutesToday.TryGetValue(pair, out double spent);
                    nearMinutesToday[pair] = spent + gameMinutes;
                    if (FarmSocial.Get(State, Rules, a.Id, b.Id) < 0 || FarmSocial.Sulking(State, a.Id, b.Id))
                    {
                        // A hostile or sulking pair does not bond; enough time close
                        // together today reconciles them.
                        if (Pending(a.Id, b.Id) == null && spent < s.ReconcileMinutes &&
                            spent + gameMinutes >= s.ReconcileMinutes)
                            Reconcile(a, b);
                        continue;
                    }
                    nearGainToday.TryGetValue(pair, out double gained);
                    // Gain is capped per pair per day. With a cap of 5, 4.5 already gained and a
                    // gain of 1, only 0.5 is added.
                    double available = Math.Min(gain, s.DailyNearCap - gained);
                    if (available <= 0) continue;
                    nearGainToday[pair] = gained + available;
                    FarmSocial.Add(State, Rules, a.Id, b.Id, available);
                }
            }

            TickFight();
            TickResolutions();
        }

        bool KnownCat(int id)
        {
            if (Helper(id) != null) return true;
            // Cats living in a colony still count, so their friendships survive decay.
            return State.Colonies.Exists(c => c.Cats.Exists(h => h.Id == id));
        }

        bool Present(string key)
        {
            // Keys take the form "x-y". Anything that doesn't parse counts as absent, so the decay
            // pass removes it.
            int dash = key.IndexOf('-');
            return dash > 0 && int.TryParse(key.Substring(0, dash), out int x) &&
                int.TryParse(key.Substring(dash + 1), out int y) && KnownCat(x) && KnownCat(y);
        }

        /// <summary>
        /// Adds a shared moment to a pair's friendship; when it reconciles, a hostile
        /// or sulking pair without a pending dispute makes up.
        /// </summary>
        public void SharedMoment(HelperState a, HelperState b, double delta, bool reconciles)
        {
            if (Rules.Social == null || a == null || b == null || a == b) return;

            // The friendship is read before adding, so a moment that lifts a negative bond above
            // zero still counts as reconciling.
            double before = FarmSocial.Get(State, Rules, a.Id, b.Id);
            FarmSocial.Add(State, Rules, a.Id, b.Id, delta);
            if (reconciles && (before < 0 || FarmSocial.Sulking(State, a.Id, b.Id)) &&
                Pending(a.Id, b.Id) == null)
                Reconcile(a, b);
        }

        void Reconcile(HelperState a, HelperState b)
        {
            // Any dispute is cleared before the bonus, so a pending resolution cannot undo the
            // reconciliation.
            ClearDispute(a.Id, b.Id);
            FarmSocial.Add(State, Rules, a.Id, b.Id, Rules.Social.Reconcile);
            Emit("reconciled", FarmText.Format("message.reconciled",
                FarmPanelModel.Name(a.Id), FarmPanelModel.Name(b.Id)), a.Id);

            // A sleeping cat never gets up for a show of friendship.
            foreach (HelperState h in new[] { a, b })
                if (h.Phase == HelperPhase.Free && h.Activity != Activity.Sleep &&
                    h.Activity != Activity.Lifted)
                    BrainReaction(h, "socialise", 2);
        }

        static bool Together(HelperState h)
        {
            return !h.Visitor && h.SocialPartner < 0 && h.Activity != Activity.Lifted &&
                h.Activity != Activity.Dropped && h.Activity != Activity.Sleep &&
                h.Activity != Activity.Fight && h.Activity != Activity.Ko &&
                h.Activity != Activity.KoFall && h.Phase != HelperPhase.Rest &&
                h.Reaction != "grumble";
        }

        void TickFight()
        {
            var f = State.Fight;
            var s = Rules.Social;
            if (f == null) return;

            if (f.Separating)
            {
                var c = Helper(0);
                // Cat 0 ends the fight once it is within 0.8 world units of the centre.
                if (c != null && Vec2.Distance(c.Position, f.Centre) <= 0.8f / Rules.Grid.CellSize)
                {
                    EndFight(true);
                    return;
                }
            }

            if (State.SimTime >= f.NextJoinCheck)
            {
                f.NextJoinCheck = State.SimTime + s.JoinCheckSeconds;
                // The join roll is keyed by fight id, cat id and the index of the current
                // join-check interval, so each nearby cat gets one roll per interval.
                long bucket = (long)((State.SimTime - f.Start) / s.JoinCheckSeconds);
                float radius = (float)(s.JoinDistance / Rules.Grid.CellSize);
                foreach (var h in State.Helpers)
                {
                    if (f.Has(h.Id) || f.Watchers.Contains(h.Id) || h.Brain == null ||
                        FarmSocial.Busy(h) || FarmSocial.Calm(State, Rules, h)) continue;
                    if (Vec2.Distance(h.Position, f.Centre) > radius) continue;
                    double bestA = Best(h, f.SideA), bestB = Best(h, f.SideB);
                    double chance = FarmSocial.JoinChance(Rules, h, Math.Max(bestA, bestB));
                    // When the fight is full a cat cannot join, but it may still become a watcher.
                    if (f.Count < s.MaxFighters && FarmSocial.Roll(State, f.Id, h.Id, bucket) < chance)
                    {
                        // The cat joins the side holding its best friend; a tie goes to side A.
                        Enlist(h, bestA >= bestB ? f.SideA : f.SideB);
                        f.Duration = FarmSocial.Duration(Rules, f.Count);
                        if (!f.Brawl && f.Count >= s.BrawlFighters)
                        {
                            f.Brawl = true;
                            Emit("fight", FarmText.Get("message.brawl"), h.Id);
                        }
                        continue;
                    }
                    // Not drawn in: the curious and the frisky may sit and watch.
                    if (h.Brain.Has(CatTrait.Curious) || h.Brain.Has(CatTrait.Playful))
                    {
                        // Watchers are recorded so they are not rolled again. Other cats that are
                        // passed over are retried at the next check.
                        f.Watchers.Add(h.Id);
                        ReleaseTask(h);
                        h.Reaction = null;
                        if (FarmCarry.StoreAll(State, h, true).Count > 0) FarmAchievementEvents.Stored(State, Rules);
                        Vec2 away = h.Position - f.Centre;
                        float len = away.Length();
                        // The watch spot lies on the line from the centre through the cat,
                        // WatchDistance away. A cat standing at the centre is sent along +X.
                        Vec2 spot = f.Centre + (len > 0.001f ? away * (1f / len) : new Vec2(1, 0)) *
                            (float)(s.WatchDistance / Rules.Grid.CellSize);
                        h.Brain.Scratch.Target = ClampDrop(spot.X, spot.Y);
                        BeginLeg(h, HelperPhase.Watching, h.Brain.Scratch.Target, false);
                    }
                }
            }

            // Duration is checked every tick, so a join that lengthens it also postpones the end.
            if (State.SimTime - f.Start >= f.Duration) EndFight(false);
        }

        double Best(HelperState h, List<int> side)
        {
            // -100 is the floor; an empty side returns it.
            double best = -100;
            foreach (int id in side) best = Math.Max(best, FarmSocial.Get(State, Rules, h.Id, id));
            return best;
        }

        void EndFight(bool separated)
        {
            var f = State.Fight;
            var s = Rules.Social;
            // The fight is cleared first, so UpdateSocial sends any member not placed below back
            // to Free.
            State.Fight = null;

            int damaged = FarmInjuries.DamageCell(State, f.Centre);
            if (damaged >= 0)
            {
                State.Cells[damaged].Damaged = true;
                damagedAt[damaged] = State.SimTime;
            }

            var all = new List<int>(f.SideA);
            all.AddRange(f.SideB);
            // Breaking a fight up halves the friendship changes and the stress. Separated fights
            // never knock anyone out.
            double scale = separated ? 0.5 : 1;
            foreach (int a in f.SideA)
                foreach (int b in f.SideB)
                    FarmSocial.Add(State, Rules, a, b, s.Opponents * scale);
            QueueResolutions(f);
            foreach (var side in new[] { f.SideA, f.SideB })
                for (int i = 0; i < side.Count; i++)
                    for (int j = i + 1; j < side.Count; j++)
                        FarmSocial.Add(State, Rules, side[i], side[j], s.Allies * scale);

            int knockedOut = 0;
            double koChance = separated ? 0 : FarmSocial.KoChance(Rules, all.Count);
            // Cats no longer fighting are dropped here, and so are ids with no helper, since a
            // null phase never equals Fighting. The KO chance above still uses the full fight
            // size.
            all.RemoveAll(id => Helper(id)?.Phase != HelperPhase.Fighting);
            for (int i = 0; i < all.Count; i++)
            {
                var h = Helper(all[i]);
                h.LastFight = State.SimTime;

                // Survivors are spread evenly around the centre at radius (0.3 + 0.1n) / CellSize.
                // Four cats end 90° apart, 0.7 world units out.
                double angle = i * Math.PI * 2 / all.Count;
                Vec2 spot = f.Centre + new Vec2((float)Math.Cos(angle), (float)Math.Sin(angle)) *
                    ((0.3f + 0.1f * all.Count) / Rules.Grid.CellSize);
                h.Position = ClampDrop(spot.X, spot.Y);
                h.Brain.Stress = BrainNeeds.Clamp(h.Brain.Stress + Rules.Brain.Needs.StressFightHit * scale);

                bool ko = !separated && (FarmSocial.Roll(State, f.Id, h.Id, 1000003) < koChance ||
                    all.Count >= s.BrawlFighters && knockedOut == 0 && i == all.Count - 1);
                // KO and hurt use different roll keys so the two outcomes are independent. A
                // knocked-out cat is always hurt.
                if (ko || FarmSocial.Roll(State, f.Id, h.Id, 1000033) <
                    FarmInjuries.HurtChance(Rules, f.Count, separated)) Hurt(h);
                if (ko)
                {
                    knockedOut++;
                    h.Phase = HelperPhase.KnockedOut;
                    h.PhaseTimer = 0;
                    h.Activity = Activity.KoFall;
                    h.Reaction = null;
                }
                else
                {
                    h.LastGrumble = State.SimTime;
                    // The grumble reaction keeps the cat out of Together, so it gains no
                    // friendship while bristling.
                    BrainReaction(h, "grumble", s.BristleSeconds);
                }
            }

            foreach (int id in f.Watchers)
            {
                var h = Helper(id);
                if (h != null && h.Phase == HelperPhase.Watching)
                {
                    h.Phase = HelperPhase.Free;
                    h.Activity = Activity.Idle;
                    h.Reaction = null;
                }
            }
            if (separated) Emit("fight", FarmText.Get("message.fight_separated"), 0);
        }

        bool UpdateSocial(HelperState h, double dt)
        {
            var s = Rules.Social;
            switch (h.Phase)
            {
                case HelperPhase.Fighting:
                {
                    var f = State.Fight;
                    // If the fight ended or this cat left it, the cat is freed at once.
                    if (f == null || !f.Has(h.Id)) { h.Phase = HelperPhase.Free; h.Activity = Activity.Idle; return true; }
                    Move(h, f.Centre, dt);
                    h.Activity = Activity.Fight;
                    return true;
                }
                case HelperPhase.Watching:
                {
                    if (State.Fight == null) { h.Phase = HelperPhase.Free; h.Activity = Activity.Idle; h.Reaction = null; return true; }
                    // Once the reaction is set, the cat stops moving and simply watches until the
                    // fight ends.
                    if (h.Reaction == null && Move(h, h.Brain.Scratch.Target, dt))
                    {
                        Face(h, State.Fight.Centre);
                        h.Activity = Activity.Idle;
                        h.Reaction = h.Id % 2 == 0 ? "laugh" : "inspect-something";
                    }
                    return true;
                }
                case HelperPhase.KnockedOut:
                {
                    h.PhaseTimer += dt;
                    // The cat falls for KoFallSeconds, lies out for KoSeconds, then gets up as
                    // Dropped for DroppedSeconds.
                    h.Activity = h.PhaseTimer < s.KoFallSeconds ? Activity.KoFall : Activity.Ko;
                    if (h.PhaseTimer < s.KoFallSeconds + s.KoSeconds) return true;

                    h.Phase = HelperPhase.Free;
                    h.Activity = Activity.Dropped;
                    h.PhaseTimer = DroppedSeconds;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Stages a brawl: takes up to six cats, rings them around a spot beside the
        /// storage, makes the first two enemies and gives the rest a side, then starts
        /// the fight. Returns the staged cats' ids, or an empty list.
        /// </summary>
        public List<int> StageBrawl()
        {
            var cats = new List<HelperState>();
            if (Rules.Social == null || State.Fight != null) return new List<int>();
            foreach (var h in State.Helpers)
            {
                // Cat 0 is left out because it is the one that breaks fights up.
                if (cats.Count >= 6 || h.Brain == null || h.Visitor || h.Id == 0 ||
                    h.Activity == Activity.Lifted || h.Phase == HelperPhase.KnockedOut) continue;
                cats.Add(h);
            }
            if (cats.Count < 2) return new List<int>();

            Vec2 cabin = Rules.Places.Storage.ToVec2();
            Vec2 centre = ClampDrop(cabin.X - 2.5f / Rules.Grid.CellSize,
                cabin.Y - 2.5f / Rules.Grid.CellSize);
            for (int i = 0; i < cats.Count; i++)
            {
                var h = cats[i];
                ReleaseTask(h);
                h.Reaction = null;
                h.BodyClockRest = false;
                h.LastFight = double.NegativeInfinity;
                h.CookSite = -1; h.CookCrop = null;
                h.SeatTable = -1; h.Seat = -1;
                if (FarmCarry.StoreAll(State, h, true).Count > 0) FarmAchievementEvents.Stored(State, Rules);
                // The first two cats sit at 0 and π on a 0.3 ring, face to face. The rest go on a
                // 1.6 ring at 45°, 135°, 225° and 315°.
                double angle = i < 2 ? i * Math.PI : (i - 2) * Math.PI / 2 + Math.PI / 4;
                float ring = (i < 2 ? 0.3f : 1.6f) / Rules.Grid.CellSize;
                h.Position = ClampDrop(centre.X + (float)Math.Cos(angle) * ring,
                    centre.Y + (float)Math.Sin(angle) * ring);
                h.Brain.Traits = i < 2
                    ? new[] { CatTrait.Grumpy, CatTrait.Clumsy }
                    : new[] { CatTrait.Social, CatTrait.Glutton };
                h.Brain.Stress = Math.Max(h.Brain.Stress, 70);
                h.Brain.Hunger = Math.Min(h.Brain.Hunger, 10);
                h.Brain.Mood = Math.Min(h.Brain.Mood, Rules.Social.PeacefulMood - 1);
                if (h.Brain.Drive == CatDrive.Lazy) h.Brain.Drive = CatDrive.Normal;
            }

            // Each Add passes the difference from the current value, so the friendship ends at an
            // exact value: the first two cats at -40, each later cat at 80 with its chosen cat and
            // 0 with the other.
            FarmSocial.Add(State, Rules, cats[0].Id, cats[1].Id,
                -40 - FarmSocial.Get(State, Rules, cats[0].Id, cats[1].Id));
            for (int i = 2; i < cats.Count; i++)
            {
                // Cats 2 and 3 side with cat 0, and cats 4 and 5 side with cat 1.
                var chosen = cats[i < 4 ? 0 : 1];
                var other = cats[i < 4 ? 1 : 0];
                FarmSocial.Add(State, Rules, cats[i].Id, chosen.Id, 80 -
                    FarmSocial.Get(State, Rules, cats[i].Id, chosen.Id));
                FarmSocial.Add(State, Rules, cats[i].Id, other.Id,
                    -FarmSocial.Get(State, Rules, cats[i].Id, other.Id));
            }

            if (!StartFight(cats[0], cats[1])) return new List<int>();
            var ids = new List<int>();
            foreach (var h in cats) ids.Add(h.Id);
            return ids;
        }

        #endregion

        /// <summary>Wears the ground a cat is standing on, once per crossed cell.</summary>
        internal void Tread(HelperState h)
        {
            // Adding 0.5 before flooring rounds to the nearest cell, since cell centres sit on
            // whole coordinates.
            int column = (int)Math.Floor(h.Position.X + 0.5f);
            int row = (int)Math.Floor(h.Position.Y + 0.5f);
            int cell = State.InBounds(column, row) ? row * State.Width + column : -1;
            if (cell == h.TreadCell) return;

            // Wear happens only when a cat steps from one in-bounds cell to another. Entering the
            // map, or the first placement, only records the cell.
            bool moved = h.TreadCell >= 0 && cell >= 0;
            h.TreadCell = cell;
            if (!moved) return; // arriving somewhere isn't treading to it

            CellState state = State.Cells[cell];
            // Paths, buildings and built ground don't wear.
            if (state.Path || state.BuildingId != null || state.Land == Land.Built) return;
            State.Wear.TryGetValue(cell, out float worn);
            State.Wear[cell] = (float)Math.Min(1, worn + Rules.Wear.Step);
            // The version is bumped so anything caching wear knows to rebuild.
            State.WearVersion++;
        }

        void TickWear()
        {
            // Wear ages at most once per whole sim second.
            long second = (long)Math.Floor(State.SimTime);
            if (second == wearSecond) return;
            // A long gap ages wear by the whole time elapsed, not one second.
            double elapsed = wearClock < 0 ? 0 : State.SimTime - wearClock;
            wearSecond = second;
            wearClock = State.SimTime;
            if (elapsed <= 0 || State.Wear.Count == 0) return;

            // Exponential decay by half-life: with a 2-day half-life and 600-second days, one
            // second multiplies wear by 0.5^(1/1200).
            double factor = Math.Pow(0.5, elapsed / (Rules.Wear.HalfLifeDays * Rules.Day.Seconds));
            wearScratch.Clear();
            wearScratch.AddRange(State.Wear.Keys);
            foreach (int cell in wearScratch)
            {
                float value = (float)(State.Wear[cell] * factor);
                // Cells below Forget are removed, so the map holds only visible wear.
                if (value < Rules.Wear.Forget) State.Wear.Remove(cell);
                else State.Wear[cell] = value;
            }
            State.WearVersion++;
        }
        bool WildlifeSeason =>
                !Clock.IsNight &&
                FarmSeasons.At(State.SimTime, Rules).Season != Season.Winter;

        bool EdgeTree(int i)
        {
            var cell = State.Cells[i];
            // An edge tree is a grown tree on undeveloped land with at least one developed
            // neighbour.
            if (cell.Resource == null || cell.Resource.Kind != ResourceKind.Tree || cell.Resource.Stage < 0) return false;
            int column = i % State.Width, row = i / State.Width;
            for (int yy = -1; yy <= 1; yy++)
                for (int xx = -1; xx <= 1; xx++)
                    if (State.InBounds(column + xx, row + yy) &&
                        State.Cells[(row + yy) * State.Width + column + xx].Land != Land.Wild &&
                        cell.Land == Land.Wild) return true;
            return false;
        }

        void TickWildlife(double dt, bool winter)
        {
            FarmWildlife.TickBugs(State, Rules, dt, developedCells, winter);
            if (FarmWildlife.TickCrow(State, Rules, dt))
                Emit("crow-gift", FarmText.Get("message.crow_gift"));
            var c = Rules.Wildlife.Crows;
            var critters = Rules.Wildlife.Critters;
            // A negative timer means no visit is scheduled yet.
            if (nextCrow < 0) nextCrow = State.SimTime + FarmWildlife.Span(State, c.VisitMinSeconds, c.VisitMaxSeconds);
            if (nextCritter < 0) nextCritter = State.SimTime + FarmWildlife.Span(State, critters.TimedMinSeconds, critters.TimedMaxSeconds);
            if (State.SimTime >= nextCrow && State.Crow == null)
            {
                // The next visit is scheduled even at night, so a night slot is skipped rather
                // than delayed.
                nextCrow = State.SimTime + FarmWildlife.Span(State, c.VisitMinSeconds, c.VisitMaxSeconds);
                if (!Clock.IsNight)
                {
                    int target = -1, count = 0;
                    foreach (int i in developedCells)
                    {
                        var cell = State.Cells[i];
                        var p = FarmWildlife.Position(State, i);
                        if (cell.Land == Land.Wild || !Walkable(p.X, p.Y)) continue;
                        // Reservoir sampling in one pass: the k-th eligible cell replaces the pick
                        // with chance 1/k, so every eligible cell ends with the same odds. With
                        // three candidates, each has a 1/3 chance.
                        if (FarmWildlife.NextRoll(State) < 1.0 / ++count) target = i;
                    }
                    if (target >= 0) FarmWildlife.LandCrow(State, Rules, target);
                }
            }
            // The list is walked backwards so RemoveAt does not skip entries.
            for (int i = State.CritterSpots.Count - 1; i >= 0; i--)
            {
                var spot = State.CritterSpots[i];
                spot.Age += dt;
                if (FarmWildlife.TickBirdGift(State, Rules, spot, dt))
                    Emit("bird-gift", FarmText.Get("message.bird_gift"));
                // A spot is removed once its lifetime and fade have both passed; Epsilon absorbs
                // float drift.
                if (spot.Age + Epsilon >= critters.LifetimeSeconds + critters.FadeSeconds)
                    State.CritterSpots.RemoveAt(i);
            }
            if (State.SimTime >= nextCritter)
            {
                nextCritter = State.SimTime + FarmWildlife.Span(State, critters.TimedMinSeconds, critters.TimedMaxSeconds);
                if (WildlifeSeason && State.CritterSpots.Count < critters.MaxCount)
                {
                    wildlifeHosts.Clear();
                    wildlifeHostSet.Clear();
                    foreach (int i in developedCells)
                    {
                        // The set removes duplicate hosts, since neighbourhoods overlap. The list
                        // keeps a stable order for the indexed pick.
                        if (FarmWildlife.Bed(State.Cells[i]) && State.Cells[i].Crop != null && wildlifeHostSet.Add(i))
                            wildlifeHosts.Add(i);
                        int column = i % State.Width, row = i / State.Width;
                        for (int yy = -1; yy <= 1; yy++)
                            for (int xx = -1; xx <= 1; xx++)
                                if (State.InBounds(column + xx, row + yy))
                                {
                                    int edge = (row + yy) * State.Width + column + xx;
                                    if (EdgeTree(edge) && wildlifeHostSet.Add(edge)) wildlifeHosts.Add(edge);
                                }
                    }
                    if (wildlifeHosts.Count > 0)
                    {
                        int host = wildlifeHosts[(int)(FarmWildlife.NextRoll(State) * wildlifeHosts.Count)];
                        FarmWildlife.Reveal(State, Rules, host, State.Cells[host].Resource?.Kind ==
                            ResourceKind.Tree, true, false);
                    }
                }
            }
            if (State.Butterflies.Count > 0) FarmWildlife.Record(State, Rules, "butterfly", true);
            bool beeTarget = false;
            foreach (var building in State.Buildings)
                if (building.BeeTarget != null)
                    foreach (int target in building.BeeTarget)
                        if (target >= 0) { beeTarget = true; break; }
            if (beeTarget) FarmWildlife.Record(State, Rules, "bee", true);
            if (Clock.IsNight) FarmWildlife.Record(State, Rules, "firefly", true);

            foreach (var spot in State.CritterSpots)
            {
                // Fading or already noticed spots are skipped.
                if (spot.Noticed || spot.Age >= critters.LifetimeSeconds) continue;
                HelperState noticed = null;
                double best = critters.NoticeRange;
                foreach (var h in State.Helpers)
                {
                    if (!CanNoticeWildlife(h)) continue;
                    double dist = Vec2.Distance(h.Position, FarmWildlife.Position(State, spot.Cell));
                    // The nearest eligible cat within NoticeRange reacts. At equal distance, the
                    // later cat in the list wins.
                    if (dist <= best) { best = dist; noticed = h; }
                }
                if (noticed == null) continue;
                FarmWildlife.Notice(State, Rules, spot);
                WildlifeReaction(noticed, Activity.Point);
            }
        }

        bool CanNoticeWildlife(HelperState h) => h.Brain != null &&
            !h.Visitor && !h.Arriving && !h.Ordered &&
            (h.Id != 0 || State.AvatarOrders.Count == 0) && h.Hurt <= 0 && !CriticalNeed(h) &&
            h.SocialPartner < 0 && h.CarePartner < 0 && h.Ranch == null && h.Fishing == null &&
            h.WildlifeIdle == null && h.WildlifePause <= 0 && h.Carrying == null && !h.InsideHome &&
            (h.Activity == Activity.Walk || h.Activity == Activity.Run ||
             h.Activity == Activity.Idle && h.Phase == HelperPhase.Free);

        void WildlifeReaction(HelperState h, Activity activity)
        {
            // The current activity is saved so UpdateWildlifeCat can restore it when the pause
            // ends.
            h.WildlifePreviousActivity = h.Activity;
            h.WildlifePause = Rules.Wildlife.Critters.ReactionSeconds;
            h.Activity = activity;
            h.Reaction = "sit-watch";
            h.Brain.MoodAction = "sit-watch";
            var needs = Rules.Brain.Needs;
            // The fun gained matches an average idle sit.
            h.Brain.Fun = BrainNeeds.Clamp(h.Brain.Fun + (needs.IdleSitMinSeconds +
                needs.IdleSitMaxSeconds) * 0.5 * needs.IdleFunRestorePerSecond);
            // Pointing turns the cat to face -Y.
            if (activity == Activity.Point) h.Facing = new Vec2(0, -1);
        }

        bool BeginWildlifeIdle(HelperState h)
        {
            if (!CanNoticeWildlife(h) || CriticalNeed(h) || h.Task != null) return false;
            var bug = Rules.Wildlife.Bugs;
            var crow = Rules.Wildlife.Crows;
            int targetBug = -1; double best = bug.HuntRange;
            if (h.Brain.Random() < bug.HuntChance)
                foreach (var item in State.Wildlife.Bugs)
                {
                    double dist = Vec2.Distance(h.Position, FarmWildlife.Position(State, item.Cell));
                    if (dist <= best) { best = dist; targetBug = item.Cell; }
                }
            // A crow is chased only when no bug was picked, so bugs take priority.
            bool chasesCrow = targetBug < 0 && State.Crow?.Phase == CrowPhase.Landed &&
                Vec2.Distance(h.Position, FarmWildlife.Position(State, State.Crow.Cell)) <= crow.ChaseRange &&
                h.Brain.Random() < crow.ChaseChance;
            if (targetBug < 0 && !chasesCrow) return false;
            Vec2 target = FarmWildlife.Position(State, chasesCrow ? State.Crow.Cell : targetBug);
            if (!ReachableChatPoint(target)) return false;
            ReleaseTask(h);
            h.Reaction = null;
            h.WildlifeIdle = new WildlifeIdle { BugCell = targetBug, Crow = chasesCrow ? State.Crow : null,
                Deadline = State.SimTime + WalkBudget(h.Position, target) };
            BeginLeg(h, HelperPhase.BrainWalk, target, chasesCrow);
            if (chasesCrow) { h.Running = true; h.Activity = Activity.Run; }
            return true;
        }

        bool UpdateWildlifeCat(HelperState h, double dt)
        {
            if (h.WildlifePause > 0)
            {
                h.WildlifePause = Math.Max(0, h.WildlifePause - dt);
                // A critical need cuts the pause short.
                if (h.WildlifePause > 0 && !CriticalNeed(h)) return true;
                h.WildlifePause = 0;
                h.Activity = h.WildlifePreviousActivity;
                h.Reaction = null;
            }
            var task = h.WildlifeIdle;
            if (task == null) return false;
            if (CriticalNeed(h) || h.Ordered || State.SimTime > task.Deadline ||
                BrainRhythm.ShouldSleep(State, h, Clock) || FishingWork(h))
            {
                // NextDecision is zeroed so the brain picks its next plan without waiting.
                ReleaseTask(h); h.Brain.NextDecision = 0; return false;
            }
            bool crow = task.Crow != null;
            // The chase ends if this crow is gone or has taken off.
            if (crow && (State.Crow != task.Crow || State.Crow.Phase != CrowPhase.Landed)) { ReleaseTask(h); return false; }
            if (!crow)
            {
                bool present = false;
                foreach (var item in State.Wildlife.Bugs) if (item.Cell == task.BugCell) { present = true; break; }
                if (!present) { ReleaseTask(h); return false; }
            }
            Vec2 target = FarmWildlife.Position(State, crow ? task.Crow.Cell : task.BugCell);
            // A crow only needs to be within ShooRange; a bug must be reached within 0.1.
            if ((crow ? Vec2.Distance(h.Position, target) > Rules.Wildlife.Crows.ShooRange :
                Vec2.Distance(h.Position, target) > 0.1))
            {
                Move(h, target, dt);
                return true;
            }
            if (crow) FarmWildlife.Startle(State);
            else FarmWildlife.TakeBug(State, task.BugCell);
            ReleaseTask(h); Face(h, target);
            WildlifeReaction(h, crow ? Activity.Shoo : Activity.Pounce);
            return true;
        }

        void WildlifeWalk(HelperState h)
        {
            if (!WildlifeSeason) return;
            int column = (int)Math.Floor(h.Position.X + 0.5), row = (int)Math.Floor(h.Position.Y + 0.5);
            if (!State.InBounds(column, row)) return;
            int cell = row * State.Width + column;
            // Wildlife is checked once for each cell a cat enters, not every tick.
            if (h.LastWildlifeCell == cell) return;
            h.LastWildlifeCell = cell;
            int found = -1; float best = float.MaxValue;
            for (int yy = -1; yy <= 1; yy++)
                for (int xx = -1; xx <= 1; xx++)
                    if (State.InBounds(column + xx, row + yy))
                    {
                        int i = (row + yy) * State.Width + column + xx;
                        if (!EdgeTree(i)) continue;
                        float dist = Vec2.Distance(h.Position, FarmWildlife.Position(State, i));
                        if (dist < best) { best = dist; found = i; }
                    }
            if (found >= 0) FarmWildlife.Reveal(State, Rules, found, true, false, false);
        }

        void WildlifeWork(HelperTask task, bool plantedBefore)
        {
            // Felling or harvesting a tree reveals a tree critter. Planting, or watering, weeding
            // or harvesting an already planted bed, reveals a bed critter.
            if (task.Type == TaskType.Fell || (task.Type == TaskType.Harvest &&
                State.Cells[task.CellIndex].Resource?.Kind == ResourceKind.Tree))
                FarmWildlife.Reveal(State, Rules, task.CellIndex, true, false, false);
            else if (task.Type == TaskType.Plant || plantedBefore && (task.Type == TaskType.Water ||
                task.Type == TaskType.Weed || task.Type == TaskType.Harvest))
                FarmWildlife.Reveal(State, Rules, task.CellIndex, false, false, plantedBefore);
        }

        public System.Collections.Generic.IEnumerable<ZoneProgress> ActiveZones()
        {
            foreach (var zone in State.Zones) yield return new ZoneProgress(zone, DoneCount(zone), zone.Cells.Count);
        }
    }
}
