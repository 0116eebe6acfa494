using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraVik.Core {
  /// <summary>
  /// Cooking stations, fruit trees and regrowing bushes.
  /// </summary>
  public static class FarmProducers {
    public static bool Station(string type) { return type == "press" || type == "oven"; }
    public static bool Fruit(ResourceState tree, FarmRules r) { return tree != null && tree.Kind == ResourceKind.Tree && r.Tree(tree.Type) != null; }
    /// <summary>
    /// Ripe needs the final stage (Stages-1), an expired cooldown and a listed season.
    /// </summary>
    public static bool Ripe(ResourceState tree, FarmRules r, Season season) { return Fruit(tree, r) && tree.Stage == r.Tree(tree.Type).Stages - 1 && tree.FruitCooldown <= 0 && r.Tree(tree.Type).FruitSeasons.Contains(FarmSeasons.Name(season)); }
    /// <summary>
    /// The bush drops back to RegrowStage rather than zero. ReadySince -1 marks it not ready.
    /// </summary>
    public static void ResetBush(CropState bush, CropRules r) { bush.Stage = r.RegrowStage; bush.Progress = 0; bush.Ready = false; bush.ReadySince = -1; bush.Watered = false; bush.WaterAge = 0; bush.Regrowing = true; }
    /// <summary>
    /// Regrowth spreads RegrowFraction of the full growth time over the remaining stages. With 10 s
    /// stages, Stages 5, fraction .4 and RegrowStage 3: 10*5*.4/2 = 10 s each, so 20 s total
    /// instead of 50.
    /// </summary>
    public static double StageSeconds(CropState crop, CropRules r) { return crop.Regrowing && r.Perennial ? r.StageSeconds * r.Stages * r.RegrowFraction / (r.Stages - r.RegrowStage) : r.StageSeconds; }

    public static void PlantOrchard(FarmState s, FarmRules r) {
      // The flag is set before the loop, so trees skipped now are never retried.
      if (s.OrchardPlanted) return;
      s.OrchardPlanted = true;
      foreach (OrchardTree tree in r.Orchard) {
        if (!s.InBounds(tree.X, tree.Y)) continue;
        CellState cell = s.Cells[tree.Y * s.Width + tree.X];
        // Any other resource already in the cell is overwritten.
        if (cell.Land == Land.Built || cell.Path || cell.BuildingId != null || cell.Crop != null || cell.Plan != null || cell.Resource?.Kind == ResourceKind.Quarry) continue;
        cell.Resource = new ResourceState { Kind = ResourceKind.Tree, Type = tree.Tree, Stage = tree.Stage };
      }
    }

    /// <summary>
    /// Sums inventory, station output, one unit per active batch and carried items in a long, then
    /// clamps to int.MaxValue.
    /// </summary>
    public static int OnHand(FarmState s, string id) { long n = s.Inventory[id]; foreach (BuildingState b in s.Buildings) if (b.StationRecipe == id) n += b.StationOutput + (b.StationActive ? 1 : 0); foreach (HelperState h in s.Helpers) foreach (CarryingState c in FarmCarry.All(h)) if (c.CropId == id) n += c.Count; return (int)Math.Min(int.MaxValue, n); }
    static bool Available(FarmState s, Dictionary<string, int> stock, SortedDictionary<string, int> ingredients) { return ingredients.All(p => s.Inventory[p.Key] + (stock.TryGetValue(p.Key, out int n) ? n : 0) >= p.Value); }
    public static SortedDictionary<string, int> Inputs(FarmState s, BuildingState b, RecipeRules recipe) {
      // Main ingredients win; alternatives are tried in listed order. The station's own stock
      // counts alongside the farm inventory.
      if (Available(s, b.StationStock, recipe.Ingredients)) return recipe.Ingredients;
      if (recipe.AlternativeIngredients != null) foreach (SortedDictionary<string, int> alt in recipe.AlternativeIngredients) if (Available(s, b.StationStock, alt)) return alt;
      return null;
    }
    /// <summary>
    /// A station holding output picks nothing, and an active batch keeps its recipe. A player order
    /// comes next, then the first recipe below its StockTarget.
    /// </summary>
    public static RecipeRules Choose(FarmState s, FarmRules r, BuildingState b) {
      if (!Station(b.Type) || b.Stage != BuildingStage.Done || b.Demolish || b.StationOutput > 0) return null;
      if (b.StationActive) return r.Cooking.Dish(b.StationRecipe);
      RecipeRules order = b.StationOrder == null ? null : r.Cooking.Dish(b.StationOrder);
      if (order != null && order.Station == b.Type && Inputs(s, b, order) != null) return order;
      foreach (RecipeRules recipe in r.Cooking.Recipes) if (recipe.Station == b.Type && OnHand(s, recipe.Id) < recipe.StockTarget && Inputs(s, b, recipe) != null) return recipe;
      return null;
    }
    public static bool HasWork(FarmState s, FarmRules r) { return s.Buildings.Exists(b => Choose(s, r, b) != null); }
    public static RecipeRules StoredMeal(FarmState s, FarmRules r, BuildingState table) {
      // Fills only up to TablePortions. A non-empty table takes only its current dish unless
      // Banquet.
      if (table.Type != "table" || table.Stage != BuildingStage.Done || table.Demolish || table.Portions >= r.Cooking.TablePortions) return null;
      foreach (RecipeRules recipe in r.Cooking.Recipes)
        if (recipe.Station != null && s.Inventory[recipe.Id] > 0 && (table.Portions == 0 || table.Dish == recipe.Id || table.Banquet)) return recipe;
      return null;
    }
    public static bool CanServe(FarmState s, FarmRules r) { return s.Buildings.Exists(b => StoredMeal(s, r, b) != null); }
    public static bool Running(FarmState s, BuildingState b) { if (!b.StationActive || b.Demolish) return false; foreach (HelperState h in s.Helpers) if (h.Task?.Type == TaskType.RunStation && s.Cells[h.Task.CellIndex].BuildingId == b.Id && h.Phase == HelperPhase.Action) return true; return false; }
    /// <summary>
    /// Null until built. Only the press reports working/idle; every other type reports lit/cold.
    /// </summary>
    public static string VisualState(FarmState s, BuildingState b) { return b.Stage != BuildingStage.Done ? null : b.Type == "press" ? (Running(s, b) ? "working" : "idle") : Running(s, b) ? "lit" : "cold"; }
  }
}
