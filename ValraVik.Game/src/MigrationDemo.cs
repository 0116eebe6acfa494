using System;
using System.Linq;
using ValraVik.Core;

namespace ValraVik.Game
{
    public sealed class MigrationDemo
    {
        readonly FarmSimulation sim;
        readonly Action<string> log;
        readonly BridgeState bridge;
        int segments;
        bool founded;
        bool living;
        bool traded;
        bool home;
        bool returning;
        bool returned;

        public MigrationDemo(FarmSimulation sim, Action<string> log)
        {
            this.sim = sim;
            this.log = log;
            var state = sim.State;
            var rules = sim.Rules;
            // Discontent is cleared for everyone so only the chosen group carries it.
            foreach (var h in state.Helpers)
            {
                h.Discontent = 0;
            }

            var group = state.Helpers.Where(h => FarmMigration.Resident(h))
                .Take(3).ToArray();
            foreach (var helper in group)
            {
                sim.Lift(helper.Id);
                sim.Drop(helper.Id, rules.Places.Storage.X,
                    rules.Places.Storage.Y - 2f);
                helper.Discontent = rules.Migration.GroupDays;
                helper.Brain.Wellbeing = 20;
                helper.Brain.BodyClock = CatBodyClock.NightOwl;
                helper.Brain.Drive = CatDrive.Lazy;
                // Comparing Ids sets each pair's friendship once.
                foreach (var other in group.Where(h => h.Id > helper.Id))
                {
                    state.Friendships[FarmSocial.Key(helper.Id, other.Id)] = 30;
                }
            }

            var need = FarmMigration.SegmentCount(rules.Migration.Gap, rules.Migration) *
                rules.Migration.SegmentWood;
            // Enough wood for every bridge segment at the largest share per cat, plus what storage
            // must keep.
            var share = (int)Math.Ceiling(need / rules.Migration.MaxShare) +
                rules.Migration.StorageKeep;
            Grant("wood", share);
            Grant(rules.Start.Crops[0],
                state.Helpers.Count + group.Length * rules.Migration.FoodKeep);
            FarmMigration.Hour(state, rules);
            // Wellbeing is set again after the hour step so the group starts grouping at 20.
            foreach (var helper in group)
            {
                helper.Brain.Wellbeing = 20;
            }

            // Reuses a bridge project already under way before trying to form a new group.
            bridge = FarmMigration.Project(state) ?? FarmMigration.TryGroup(state, rules);
            if (bridge == null)
            {
                throw new InvalidOperationException("Migration demo needs three residents.");
            }

            log("[MigrationDemo] group " +
                string.Join(",", bridge.Group));
        }

        void Grant(string id, int n)
        { 
            sim.State.Inventory[id] += n;
            sim.State.Stats[id].Harvested += n;
            sim.State.Stats[id].Stored += n;
        }

        public void Prepare()
        {
            if (founded)
            {
                return;
            }

            // Tops the group up on every call until founding, keeping them eligible.
            foreach (var id in bridge.Group)
            {
                var helper = sim.Helper(id);
                if (helper != null)
                {
                    helper.Energy = sim.Rules.Helper.EnergyMax;
                    helper.Brain.Hunger = 100;
                    helper.Discontent = sim.Rules.Migration.GroupDays;
                    helper.Brain.Wellbeing = 20;
                }
            }
        }

        public void Observe()
        {
            // Logs each segment once, even when several are built between calls.
            while (segments < bridge.Built)
            {
                log("[MigrationDemo] segment " + (++segments) + "/" +
                    bridge.Segments);
            }

            if (!founded && bridge.Founded)
            {
                founded = true;
                log("[MigrationDemo] founded");
            }

            var village = sim.State.Colonies.Find(v => v.Islet == bridge.Islet);
            // The village counts as living after one full day of ticks since founding.
            if (!living && village != null &&
                village.LastTick - village.Founded >= sim.Rules.Day.Seconds)
            {
                living = true;
                log("[MigrationDemo] village tick");
            }

            if (village == null || !living)
            {
                return;
            }

            var state = sim.State;
            var rules = sim.Rules.Migration;
            var visit = state.ColonyJourneys.Find(j =>
                j.Colony == village.Id && j.Kind == ColonyJourneyKind.Trade);
            if (!traded && visit != null)
            {
                traded = true;
                log("[MigrationDemo] trade out");
            }

            if (traded && !home && visit == null)
            {
                home = true;
                log("[MigrationDemo] trade home");
                // Once the visit is home, these settings make a return due immediately.
                rules.ReturnAfterDays = 0;
                rules.ReturnChance = 1;
                state.TravelDay = -1;
            }

            if (home && !returning)
            {
                // Wellbeing is held at 5 on every call until the return journey begins.
                foreach (var cat in village.Cats)
                {
                    village.Wellbeing[cat.Id] = 5;
                }
                
                state.LastCareTime = state.SimTime;
            }

            var back = state.ColonyJourneys.Find(j =>
                j.Colony == village.Id && j.Kind == ColonyJourneyKind.Return);
            if (!returning && back != null)
            {
                returning = true;
                log("[MigrationDemo] return");
            }

            if (returning && !returned && back == null)
            {
                returned = true;
                log("[MigrationDemo] returned");
            }
        }
    }
}
