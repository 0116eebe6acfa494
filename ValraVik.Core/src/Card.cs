using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraVik.Core
{
    // What the build card shows about each ingredient of a dish: the
    // tally, with the missing ones marked short.
    public readonly struct CookingIngredient
    {
        public readonly string Id;
        public readonly int Have;
        public readonly int Need;
        public readonly bool Short;

        public CookingIngredient(string id, int have, int need)
        {
            Id = id;
            Have = have;
            Need = need;
            // Short is strict: having exactly the needed count is not short.
            Short = have < need;
        }
    }

    // One dish of a cooking pane: its name and tally. MissingIds feeds
    // the "missing ingredient" tooltip; the view asks no questions of
    // the model.
    public sealed class CookingRow
    {
        public readonly string DishId;
        public readonly CookingIngredient[] Ingredients;
        public readonly bool CanCook;
        public CookingRow(
            string dishId, CookingIngredient[] ingredients, bool canCook)
        {
            DishId = dishId;
            Ingredients = ingredients;
            CanCook = canCook;
        }

        /// <summary>
        /// Recomputed on every enumeration, in the ingredients' order.
        /// </summary>
        public IEnumerable<string> MissingIds => Ingredients
            .Where(i => i.Short).Select(i => i.Id);
    }

    // Everything nameable about the build card's cooking panes: the
    // stew, a hearth's rows in the recipes' order, and the craft
    // stations' rows.
    public static class CookingCardModel
    {
        // The crop one pot of stew answers for, null when there is none.
        public static string StewCrop(FarmState s, FarmRules r)
        {
            // The cooking plan's pick when one exists, so the build
            // card's tally is the tally the cook reads (the first
            // unlocked crop otherwise).
            string crop = FarmKitchen.Recipe(s, r, true)
                ?? r.Crops.FirstOrDefault(c =>
                    s.UnlockedCrops.Contains(c.Id))?.Id
                ?? r.Crops.FirstOrDefault()?.Id;
            // Null only when the plan picks nothing and the catalog's first crop has no id, or
            // there are no crops.
            return crop;
        }

        // The stew pane: the crop's usable count, one stew cooking its
        // recipe count of crops.
        public static CookingRow StewRow(FarmState s, FarmRules r)
        {
            string crop = StewCrop(s, r);
            // Without a crop the tally is empty and the row cannot cook.
            var ingredients = crop == null
                ? Array.Empty<CookingIngredient>()
                : new[] {
                    new CookingIngredient(crop,
                    FarmKitchen.StewUsable(s, r, crop, true), r.Cooking.Ingredients)
                };
            bool can = crop != null
                && FarmKitchen.CanMakeStew(s, r, crop, 1, true);
            return new CookingRow("stew", ingredients, can);
        }

        // A recipe's pane: each ingredient's usable count, the plan's
        // tally against it.
        public static CookingRow RecipeRow(
            FarmState s, FarmRules r, RecipeRules recipe)
        {
            var ingredients = recipe.Ingredients
                .Select(p => new CookingIngredient(p.Key,
                    FarmKitchen.Usable(s, r, p.Key, true), p.Value))
                .ToArray();
            return new CookingRow(recipe.Id, ingredients,
                FarmKitchen.CanMake(s, r, recipe, 1, true));
        }

        // One craft station's dishes: the plan's tally against the
        // station's usable pantry (the inventory plus the station's
        // own stock).
        public static CookingRow[] StationRows(
            FarmState s, FarmRules r, BuildingState building)
        {
            var rows = new List<CookingRow>();
            foreach (RecipeRules recipe in r.Cooking.Recipes)
            {
                // Only recipes bound to this building's type belong to its pane.
                if (recipe.Station != building.Type)
                    continue;
                var inputs = FarmProducers.Inputs(s, building, recipe);
                // When the station reports no inputs, the recipe's own list is shown and the row
                // reads as not cookable.
                var ingredients = (inputs ?? recipe.Ingredients).Select(p =>
                {
                    int stock = building.StationStock.TryGetValue(
                        p.Key, out var n) ? n : 0;
                    return new CookingIngredient(p.Key,
                        (int)Math.Min(int.MaxValue,
                            (long)s.Inventory[p.Key] + stock),
                        p.Value);
                }).ToArray();
                rows.Add(new CookingRow(recipe.Id, ingredients,
                    inputs != null));
            }

            return rows.ToArray();
        }

        // The whole panel for a hearth, the stew leading.
        public static CookingRow[] Rows(FarmState s, FarmRules r)
        {
            var rows = new List<CookingRow> { StewRow(s, r) };
            foreach (RecipeRules recipe in r.Cooking.Recipes)
            {
                // Station recipes are left to StationRows; the hearth shows only station-free
                // ones.
                if (recipe.Station == null)
                    rows.Add(RecipeRow(s, r, recipe));
            }

            return rows.ToArray();
        }
    }
}
