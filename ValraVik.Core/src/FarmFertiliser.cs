namespace ValraVik.Core
{
    // Fertiliser grades, stock keys fertiliser1..N, purchased not grown.
    // Each grade's effects come from the rules; grade zero means
    // unfertilised.
    public static class FarmFertiliser
    {
        public static string ItemId(int grade)
        { return "fertiliser" + grade; }

        // The strongest grade the island holds, or null.
        public static string BestAvailable(FarmState state, FarmRules rules)
        {
            // The highest grade is tried first. Grade g is stored under ItemId(g) and described by
            // rules.Fertiliser[g - 1].
            for (int g = rules.Fertiliser.Count; g >= 1; g--)
                if (state.Inventory[ItemId(g)] > 0) return ItemId(g);
            return null;
        }

        public static int Grade(string itemId)
        {
            // Null means unfertilised, grade 0; "fertiliser3" gives 3.
            return itemId == null ? 0
                : int.Parse(itemId.Substring("fertiliser".Length));
        }

        public static double GrowthMultiplier(FarmRules rules, int grade)
        {
            // Grade 0 or below leaves growth unchanged.
            return grade <= 0 ? 1.0 : rules.Fertiliser[grade - 1].GrowthMultiplier;
        }

        public static double DryMultiplier(FarmRules rules, int grade)
        {
            return grade <= 0 ? 1.0 : rules.Fertiliser[grade - 1].DryMultiplier;
        }

        public static int Harvests(FarmRules rules, int grade)
        {
            return grade <= 0 ? 0 : rules.Fertiliser[grade - 1].Harvests;
        }
    }
}
