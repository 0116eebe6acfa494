using System.Linq;

namespace ValraVik.Core
{
    // Separated cats live on their islet.  A cat with a ColonyJourney is
    // travelling between her islet and the main island.
    public static class FarmColonyTravel
    {
        // A journey is in progress whether the cat is still heading out or
        // heading home.
        public static bool Travelling(FarmState s, int cat)
        {
            // A journey of any kind counts, whether the cat is heading out or home.
            return s.ColonyJourneys.Exists(delegate(ColonyJourney j) { return j.Cat == cat; });
        }

        public static bool CaredFor(FarmState s, FarmRules r)
        {
            // Strictly less: at exactly NeglectDays days since care the island is no longer cared
            // for.
            return s.SimTime - s.LastCareTime < r.Migration.NeglectDays * r.Day.Seconds;
        }

        public static bool LongNeglect(FarmState s, FarmRules r)
        {
            // Example: with NeglectDays 3 and a multiplier of 2, long neglect begins at 6 days
            // since care.
            return s.SimTime - s.LastCareTime >= r.Migration.NeglectDays
                * r.Migration.LongNeglectMultiplier * r.Day.Seconds;
        }

        // Any main-island stock counts as food to settle here: crop or
        // meal, not just the unmilled crop.
        public static bool FoodAtHome(FarmState s, FarmRules r)
        {
            return r.Crops.Any(delegate(CropRules c) { return s.Inventory[c.Id] > 0; })
                || FarmKitchen.MealsOnHand(s, r) > 0;
        }

        // A colony cat's morale is read from the colony ledger, falling
        // back to the cat's own wellbeing, or a neutral 50 without one.
        public static bool Unhappy(FarmRules r, ColonyState c, HelperState h)
        {
            double score;
            return (c.Wellbeing.TryGetValue(h.Id, out score)
                ? score : (h.Brain == null ? 50.0 : h.Brain.Wellbeing))
                < r.Migration.UnhappyBelow;
        }
        internal static void Depart(FarmState s, ColonyState c, HelperState cat)
        {
            // The cat leaves the colony roster and joins s.Helpers as a free, walking visitor at
            // the islet's landing. Home, task and carried goods are cleared.
            c.Cats.Remove(cat);
            cat.Visitor = true; cat.Leaving = false; cat.Arriving = false; cat.Home = 0;
            cat.Task = null; cat.Carrying = null; cat.Pack?.Clear(); cat.Reaction = null;
            cat.Phase = HelperPhase.Free; cat.Activity = Activity.Walk;
            cat.Position = s.Islets[c.Islet].Landing; s.Helpers.Add(cat);
        }

    }
}
