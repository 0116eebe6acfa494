using System;
using System.Linq;

namespace ValraVik.Core
{
    /// <summary>
    /// House and hut beds: which home each cat sleeps in and where its door is.
    /// </summary>
    public static class FarmHomes
    {
        public static int FarmCatCap(FarmState state, FarmRules rules)
        {
            HomeRules a = rules.Homes;
            // Long arithmetic keeps the parcel product from overflowing int; MaxCats 6 plus 2 per
            // parcel over 3 parcels gives 12, then MaxFarmCats 10 caps it at 10.
            long raw = a.MaxCats + (long)a.CatsPerParcel * state.ParcelPurchases;
            // A MaxFarmCats of zero or less means no cap beyond int.MaxValue.
            return (int)Math.Min(raw, a.MaxFarmCats > 0 ? a.MaxFarmCats : int.MaxValue);
        }

        public static Vec2 DoorCell(FarmState state, FarmRules rules, HelperState helper)
        {
            BuildingState hut = state.Buildings.Find(b => b.Id == helper.Home && IsHut(b));
            // The door sits one row below the hut's origin, centred on its width: a width of 3
            // gives origin plus (1, -1). Cats without a finished hut use the house door.
            return hut != null ? hut.Origin + new Vec2((hut.Width(rules) - 1) * 0.5f, -1) : rules.Places.House.ToVec2();
        }

        public static int Beds(FarmState state, FarmRules rules)
        {
            return rules.Homes.House + state.Buildings.Count(IsHut) * rules.Building("hut").Capacity;
        }

        internal static bool IsHut(BuildingState b)
        {
            return b.Type == "hut" && b.Stage == BuildingStage.Done;
        }

        static System.Collections.Generic.IEnumerable<BuildingState> Huts(FarmState s)
        {
            return s.Buildings.Where(IsHut).OrderBy(b => b.Id);
        }

        public static bool HasBed(FarmState s, FarmRules r, HelperState cat)
        {
            BuildingState hut = s.Buildings.Find(b => b.Id == cat.Home && IsHut(b));
            int home = hut?.Id ?? 0;
            int beds = hut == null ? r.Homes.House : r.Building("hut").Capacity;
            // A cat has a bed when fewer cats with lower ids share its home; cats whose Home names
            // no finished hut count as house dwellers, so the lowest ids keep beds.
            return s.Helpers.Count(h => h.Id < cat.Id
                && (h.Home == home || (home == 0 && !s.Buildings.Exists(b => b.Id == h.Home && IsHut(b))))) < beds;
        }

        public static int AvailableHome(FarmState s, FarmRules r)
        {
            // The house is filled before any hut, then huts in id order; 0 is also returned when
            // every bed is full.
            if (s.Helpers.Count(h => h.Home == 0) < r.Homes.House)
                return 0;
            foreach (BuildingState hut in Huts(s))
                if (s.Helpers.Count(h => h.Home == hut.Id) < r.Building("hut").Capacity)
                    return hut.Id;
            return 0;
        }

        internal static void SetHome(HelperState h, int home)
        {
            if (h.Home == home)
                return;
            h.Home = home;
            // Only resting or eating cats are sent walking to the new home; other phases carry on
            // unchanged.
            if (h.Phase == HelperPhase.Rest || h.Phase == HelperPhase.Eat)
            {
                h.Phase = HelperPhase.ToHouse;
                h.Activity = Activity.Walk;
                h.PhaseTimer = 0;
                h.Running = false;
            }
        }

        /// <summary>Give every hut its deterministic share in old cat id order.</summary>
        public static void Migrate(FarmState s, FarmRules r)
        {
            foreach (HelperState h in s.Helpers)
                h.Home = 0;
            // The lowest-id cats, up to the house's bed count, stay in the house; the rest fill
            // huts in hut id order, and any left over remain at home 0.
            var queue = new System.Collections.Generic.Queue<HelperState>(s.Helpers.OrderBy(h => h.Id).Skip(r.Homes.House));
            foreach (BuildingState hut in Huts(s))
                for (int bed = 0; bed < r.Building("hut").Capacity && queue.Count > 0; bed++)
                    queue.Dequeue().Home = hut.Id;
        }

        /// <summary>
        /// Moves cats living in the house, newest first, into the hut's free beds; with
        /// <paramref name="overflowOnly"/> only those beyond the house's beds move.
        /// </summary>
        internal static void FillHut(FarmState s, FarmRules r, BuildingState hut, bool overflowOnly = false)
        {
            int capacity = r.Building("hut").Capacity - s.Helpers.Count(h => h.Home == hut.Id);
            // With house 4 beds, 6 cats at home 0 and 3 free hut beds, overflowOnly moves 2 cats
            // instead of 3.
            int overflow = overflowOnly
                ? Math.Min(capacity, Math.Max(0, s.Helpers.Count(h => h.Home == 0) - r.Homes.House))
                : capacity;
            // Cat 0 is never moved into a hut.
            foreach (HelperState h in s.Helpers.Where(h => h.Id != 0 && h.Home == 0)
                .OrderByDescending(h => h.Id).Take(overflow))
                SetHome(h, hut.Id);
        }

        public static void Reconcile(FarmState s, FarmRules r)
        {
            // Order matters: cat 0 and cats of missing or unfinished huts go home first, then each
            // hut keeps its lowest ids up to capacity, then house overflow refills it.
            foreach (HelperState h in s.Helpers)
                if (h.Id == 0 || (h.Home != 0 && !s.Buildings.Exists(b => b.Id == h.Home && IsHut(b))))
                    SetHome(h, 0);
            foreach (BuildingState hut in Huts(s))
            {
                foreach (HelperState h in s.Helpers.Where(h => h.Home == hut.Id).OrderBy(h => h.Id)
                    .Skip(r.Building("hut").Capacity))
                    SetHome(h, 0);
                FillHut(s, r, hut, true);
            }
        }
    }
}
