using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraVik.Core
{
    /// <summary>Validated automatic cooking settings and its station recipes.</summary>
    public sealed class CookingRules
    {
        /// <summary>
        /// These defaults apply when the data leaves a field out.
        /// </summary>
        public int Ingredients = 2, Portions = 3, TablePortions = 8, PerCat = 2;
        public double CookSeconds = 8, EatTableSeconds = 4, StewRestore = 60, SharedMealMood = 5;
        public int SharedPotPortions = 4, BanquetPortions = 8, BanquetIngredientBatches = 2,
            BanquetMinDiners = 4;
        public double BanquetCookSecondsMultiplier = 2, BanquetMoodBonus = 12;
        public List<RecipeRules> Recipes = new List<RecipeRules>();

        public RecipeRules Dish(string id)
        {
            return Recipes.Find(recipe => recipe.Id == id);
        }

        internal void Validate(FarmRules rules)
        {
            FarmRules.Require(Ingredients > 0 && Portions > 0 && TablePortions > 0 && PerCat > 0
                && FarmRules.Finite(CookSeconds) && CookSeconds > 0
                && FarmRules.Finite(EatTableSeconds) && EatTableSeconds > 0
                && FarmRules.Finite(StewRestore) && StewRestore > 0
                && FarmRules.Finite(SharedMealMood) && SharedMealMood >= 0, "Invalid cooking rules.");
            // Banquet portions must lie between the shared pot's portions and the table's
            // portions.
            FarmRules.Require(SharedPotPortions > 0 && BanquetPortions >= SharedPotPortions
                && BanquetPortions <= TablePortions && BanquetIngredientBatches > 0
                && BanquetMinDiners > 0 && FarmRules.Finite(BanquetCookSecondsMultiplier)
                && BanquetCookSecondsMultiplier >= 1 && FarmRules.Finite(BanquetMoodBonus)
                && BanquetMoodBonus >= 0, "Invalid banquet rules.");
            // Recipe ids are compared ordinally and must be unique.
            FarmRules.Require(Recipes != null && Recipes.All(recipe => recipe != null
                && !string.IsNullOrWhiteSpace(recipe.Id))
                && Recipes.Select(recipe => recipe.Id).Distinct(StringComparer.Ordinal).Count()
                    == Recipes.Count, "Invalid or duplicate recipe id.");
            foreach (RecipeRules recipe in Recipes)
            {
                // "stew" cannot be used as a recipe id; each product must be a known item. Plain
                // recipes take crops or animal goods, while station recipes may also use any item.
                FarmRules.Require(recipe.Id != "stew" && rules.Items.Exists(item => item.Id == recipe.Id)
                    && recipe.Ingredients != null && recipe.Ingredients.Count > 0
                    && recipe.Ingredients.All(p => (rules.Crop(p.Key) != null || FarmAnimals.Good(rules, p.Key)
                        || (recipe.Station != null && rules.Item(p.Key) != null)) && p.Value > 0)
                    && recipe.Portions > 0 && FarmRules.Finite(recipe.Restore) && recipe.Restore > 0
                    && FarmRules.Finite(recipe.Mood) && recipe.Mood > 0,
                    "Invalid recipe: " + recipe.Id);
                if (recipe.Station != null)
                {
                    // The sell price must equal the main input's price times the multiplier
                    // exactly; an input worth 10 with multiplier 1.5 needs a product worth 15.
                    FarmRules.Require(FarmProducers.Station(recipe.Station) && rules.Building(recipe.Station) != null
                        && recipe.StockTarget > 0 && FarmRules.Finite(recipe.WorkSeconds) && recipe.WorkSeconds > 0
                        && recipe.Ingredients.ContainsKey(recipe.MainInput ?? "") && rules.Item(recipe.MainInput) != null
                        && FarmRules.Finite(recipe.ValueMultiplier) && recipe.ValueMultiplier > 0
                        && rules.Item(recipe.Id).SellPrice == rules.Item(recipe.MainInput).SellPrice
                        * recipe.ValueMultiplier, "Invalid station recipe: " + recipe.Id);
                    // Null means no alternatives; each option, when present, needs known items
                    // with positive counts.
                    if (recipe.AlternativeIngredients != null)
                        FarmRules.Require(recipe.AlternativeIngredients.All(option => option != null
                            && option.Count > 0 && option.All(p => rules.Item(p.Key) != null && p.Value > 0)),
                            "Invalid station ingredients: " + recipe.Id);
                }
            }
        }
    }

    public sealed class RecipeRules
    {
        public string Id, Station, MainInput;
        public double ValueMultiplier;
        /// <summary>Option-wise overrides for the same station and product.</summary>
        public List<SortedDictionary<string, int>> AlternativeIngredients;
        public SortedDictionary<string, int> Ingredients;
        public int Portions;
        public int StockTarget = 4;
        public double Restore;
        public double WorkSeconds = 8;
        public double Mood;
    }
}
