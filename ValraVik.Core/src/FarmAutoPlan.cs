using System;
using System.Collections.Generic;

namespace ValraVik.Core
{
    public static class FarmAutoPlan
    {
        public static Totals BeginScan(FarmState farm, FarmRules rules) { return TotalsFor(farm, rules); }
        public static bool Plannable(CellState cell)
        {
            return cell.Land == Land.Clear && !cell.Path && !cell.BuildingId.HasValue && cell.Crop == null &&
                   cell.Plan == null && !cell.Fallow && cell.Resource == null;
        }
        static bool AllowedToPlan(FarmState farm, FarmRules rules, int index)
        {
            int x = index % farm.Width;
            int y = index / farm.Width;
            if (farm.ClearOut.Contains(index)) return false;
            PlotState contained = FarmPlotIndex.At(farm, index);
            if (contained != null) return !contained.Retiring && contained.EquipmentCell != index;
            if (rules.Start.Plot.Contains(x, y)) return true;
            int? lot = FarmPlan.Lot(rules, x, y);
            if (!lot.HasValue) return false;
            if (FarmLots.IsLegacy(farm, rules, lot.Value)) return true;
            LotState info;
            return FarmPlan.Role(rules, lot.Value) == "fields" && farm.Lots.TryGetValue(lot.Value, out info) && info.Open;
        }
        public static string Choose(FarmState farm, FarmRules rules, int index, Totals scan = null)
        {
            if (!FarmLand.Owned(farm, rules, index) || farm.PlayerRemoved.Contains(index) || !Plannable(farm.Cells[index]) || !AllowedToPlan(farm, rules, index)) return null;
            return PlotSeed(farm, rules, index, scan);
        }
        static string PlotSeed(FarmState farm, FarmRules rules, int index, Totals scan)
        {
            PlotState plot = FarmPlotIndex.At(farm, index);
            if (plot == null) return ChooseCore(farm, rules, index, scan);
            return plot.Seed;
        }
        internal static string ChooseCore(FarmState farm, FarmRules rules, int index, Totals scan = null)
        {
            Totals totals = scan ?? TotalsFor(farm, rules);
            bool[] ok = totals.Supplied;
            string best = null;
            int bestScore = 0;
            int x = index % farm.Width;
            int y = index / farm.Width;
            for (int c = 0; c < rules.Crops.Count; c++)
            {
                if (!ok[c]) continue;
                string crop = rules.Crops[c].Id;
                int same = 0;
                for (int dy = -1; dy <= 1; dy++) for (int dx = -1; dx <= 1; dx++)
                {
                    if (dx == 0 && dy == 0 || !farm.InBounds(x + dx, y + dy)) continue;
                    CellState neighbour = farm.Cells[(y + dy) * farm.Width + x + dx];
                    // A plan on a neighbour counts ahead of the crop growing there.
                    string planned = neighbour.Plan ?? neighbour.Crop?.CropId;
                    if (planned == crop) same++;
                }
                // The neighbour count must be strictly above zero to win. On a tie the crop listed
                // first in the rules stays.
                if (same > bestScore) { best = crop; bestScore = same; }
            }
            if (best != null) return best;
            long bestShortage = 0;
            if (farm.ObjectiveIndex < rules.Objectives.Count) for (int c = 0; c < rules.Crops.Count; c++)
            {
                CropRules crop = rules.Crops[c]; int need;
                if (rules.Objectives[farm.ObjectiveIndex].Require.TryGetValue(crop.Id, out need) && ok[c])
                {
                    // Shortage counts stock, planted yield and reserved yield. For example, a need
                    // of 10 with 4 in stock and one planted yield of 3 gives 3.
                    long shortage = need - totals.Quantity[c]; if (shortage > bestShortage) { best = crop.Id; bestShortage = shortage; }
                }
            }
            if (best != null) return best;
            // Starting at -1 lets a crop priced at zero still win when its seeds are in stock.
            int bestSeed = -1;
            for (int c = 0; c < rules.Crops.Count; c++)
            {
                CropRules crop = rules.Crops[c]; int price = FarmMarket.StockBased(rules) ? FarmMarket.UnitPrice(farm, rules, crop.Id) : crop.SellPrice; int seeds;
                if (farm.Seeds.TryGetValue(crop.Id, out seeds) && seeds > 0 && price > bestSeed && ok[c]) { best = crop.Id; bestSeed = price; }
            }
            if (best != null) return best;
            // Starting at the minimum lets a loss-making crop be chosen rather than none. The
            // result is null only when no non-wildflower crop can be supplied.
            int bestMargin = int.MinValue;
            for (int c = 0; c < rules.Crops.Count; c++)
            {
                CropRules crop = rules.Crops[c]; int margin = FarmMarket.StockBased(rules) ? FarmMarket.UnitPrice(farm, rules, crop.Id) - FarmMarket.PurchaseUnitPrice(farm, rules, crop.Id) : crop.SellPrice - crop.SeedCost;
                if (ok[c] && !crop.Wildflower && margin > bestMargin) { best = crop.Id; bestMargin = margin; }
            }
            return best;
        }
        public static bool CanSupply(FarmState farm, FarmRules rules, int index, string cropId)
        {
            if (!farm.UnlockedCrops.Contains(cropId)) return false;
            return Supply(farm, rules, Reservations(farm, rules), index)[rules.Crops.IndexOf(rules.Crop(cropId))];
        }
        static Totals TotalsFor(FarmState farm, FarmRules rules)
        {
            Totals totals = new Totals();
            int[] reserved = Reservations(farm, rules);
            totals.Supplied = Supply(farm, rules, reserved, -1);
            long[] quantity = new long[rules.Crops.Count];
            for (int c = 0; c < quantity.Length; c++) { int have; quantity[c] = farm.Inventory.TryGetValue(rules.Crops[c].Id, out have) ? have : 0; }
            for (int i = 0; i < farm.Cells.Count; i++)
            {
                CellState cell = farm.Cells[i];
                int plantedCrop = cell.Crop != null ? IndexOf(rules, cell.Crop.CropId) : -1;
                if (plantedCrop >= 0) quantity[plantedCrop] += rules.Crops[plantedCrop].Yield;
                // The reservation is not counted when it names the crop already planted, so a cell
                // planned and planted with the same crop adds its yield only once.
                if (reserved[i] >= 0 && reserved[i] != plantedCrop) quantity[reserved[i]] += rules.Crops[reserved[i]].Yield;
            }
            totals.Quantity = quantity;
            return totals;
        }
        static int IndexOf(FarmRules rules, string cropId) { for (int c = 0; c < rules.Crops.Count; c++) if (rules.Crops[c].Id == cropId) return c; return -1; }
        static int[] Reservations(FarmState farm, FarmRules rules)
        {
            int[] reserved = new int[farm.Cells.Count];
            for (int i = 0; i < reserved.Length; i++) reserved[i] = farm.Cells[i].Plan != null ? IndexOf(rules, farm.Cells[i].Plan) : -1;
            foreach (HelperState helper in farm.Helpers)
            {
                HelperTask task = helper.Task;
                if (task == null || task.Type != TaskType.Plant) continue;
                // A helper's seed or plant task reserves its cell only when the cell has no plan
                // and is still plannable. An unknown crop id leaves the reservation at -1.
                if (task.CellIndex >= 0 && task.CellIndex < reserved.Length && farm.Cells[task.CellIndex].Plan == null && reserved[task.CellIndex] < 0 && Plannable(farm.Cells[task.CellIndex]))
                    reserved[task.CellIndex] = IndexOf(rules, task.CropId);
            }
            return reserved;
        }
        static bool[] Supply(FarmState farm, FarmRules rules, int[] reserved, int excluded)
        {
            long[] seedNeed = new long[rules.Crops.Count];
            bool[] stocked = new bool[rules.Crops.Count];
            // Cells already planted need no seed. With a stock-based market, CanSupply counts only
            // cells before the one it checks, so earlier cells claim seeds first. The checked cell
            // itself is always left out.
            for (int i = 0; i < farm.Cells.Count; i++) if (i != excluded && farm.Cells[i].Crop == null && reserved[i] >= 0 && (!FarmMarket.StockBased(rules) || excluded < 0 || i <= excluded)) seedNeed[reserved[i]]++;
            // The seed coin reserve is held back first, and the spendable amount is floored at
            // zero.
            long coins = Math.Max(0, (long)farm.Coins - (long)rules.AutoPlan.SeedCoins);
            for (int c = 0; c < rules.Crops.Count; c++)
            {
                CropRules crop = rules.Crops[c]; int seeds; farm.Seeds.TryGetValue(crop.Id, out seeds); seedNeed[c] -= seeds;
                int need = (int)Math.Min(int.MaxValue, Math.Max(0, seedNeed[c])); long bought = FarmMarket.PurchaseValue(farm, rules, crop.Id, need);
                // When PurchaseValue gives a negative result, the cost falls back to the unit
                // price times the count. Coins may go below zero here, which then blocks buying
                // any further crop.
                coins -= bought >= 0 ? bought : (long)need * (long)FarmMarket.PurchaseUnitPrice(farm, rules, crop.Id);
            }
            for (int c = 0; c < rules.Crops.Count; c++)
            {
                // A negative seed need means at least one spare seed, for example 5 seeds against
                // 3 reserved cells gives -2. Otherwise the market must hold more than the
                // shortfall, and the coins left must cover one more unit.
                CropRules crop = rules.Crops[c]; stocked[c] = farm.UnlockedCrops.Contains(crop.Id) && (seedNeed[c] < 0 || FarmMarket.Stock(farm, rules, FarmMarket.PurchaseKey(rules, crop.Id)) > Math.Max(0, seedNeed[c]) && coins >= FarmMarket.PurchaseUnitPrice(farm, rules, crop.Id));
            }
            return stocked;
        }
        public sealed class Totals { internal bool[] Supplied; internal long[] Quantity; }
    }

    public sealed class AutoPlanRules
    {
        public int CoinReserve;
        public int? SeedReserve;
        public double? SellFloor;
        /// <summary>
        /// SeedReserve, when set, replaces CoinReserve for seed buying.
        /// </summary>
        public int SeedCoins { get { return SeedReserve ?? CoinReserve; } }
        public int SellKeepPerCat = 3;
        public int SellKeep = 50;
    }

    public static class FarmAutoPlayer
    {
        public static void Step(FarmSimulation sim, bool layout = true)
        {
            sim.AlwaysOpenMarket = true;
            while (sim.TryCompleteObjective()) { }
            FarmState state = sim.State; FarmRules rules = sim.Rules;
            if (!layout)
            {
                // Without a layout, the sale keeps enough coins for the reserve plus one land
                // purchase.
                SellSurplus(sim, (long)rules.AutoPlan.CoinReserve + (long)sim.LandPrice, 2);
                return;
            }
            if (state.Helpers.Count > 0) state.Helpers[0].Focus = HelperFocus.Any;
            if (state.Helpers.Count > 1) state.Helpers[1].Focus = HelperFocus.Water;
            List<CropRules> unlocked = rules.Crops.FindAll(delegate(CropRules c) { return state.UnlockedCrops.Contains(c.Id); });
            int targetPlots = unlocked.Count >= 3 ? 40 : unlocked.Count == 2 ? 24 : 12;
            List<int> plots = new List<int>();
            for (int i = 0; i < state.Cells.Count; i++)
            {
                int x = i % rules.Grid.Width, y = i / rules.Grid.Width;
                // On a forest start, clearing cells outside the start plot are left out.
                if ((!state.ForestStart || rules.Start.Plot.Contains(x, y) || !rules.Start.Clearing.Contains(x, y)) && !state.Cells[i].BuildingId.HasValue && !state.Cells[i].Path && (state.Cells[i].Land == Land.Clear || state.Cells[i].Land == Land.Claimed)) plots.Add(i);
            }
            Vec2 storage = rules.Places.Storage.ToVec2();
            Comparison<int> nearer = delegate (int left, int right)
            {
                int byDistance = Vec2.Distance(new Vec2(left % rules.Grid.Width, left / rules.Grid.Width), storage).CompareTo(Vec2.Distance(new Vec2(right % rules.Grid.Width, right / rules.Grid.Width), storage));
                // Ties in distance are broken by index, so the order is the same on every run.
                return byDistance == 0 ? left.CompareTo(right) : byDistance;
            };
            plots.Sort(nearer);
            if (plots.Count < targetPlots)
            {
                List<int> more = new List<int>();
                for (int y = 0; y < rules.Grid.Height; y++) for (int x = 0; x < rules.Grid.Width; x++)
                    if (state.Cells[y * rules.Grid.Width + x].Land == Land.Wild && (state.IsFarmable(x - 1, y) || state.IsFarmable(x + 1, y) || state.IsFarmable(x, y - 1) || state.IsFarmable(x, y + 1))) more.Add(y * rules.Grid.Width + x);
                more.Sort(nearer);
                foreach (int index in more)
                {
                    if (plots.Count >= targetPlots) break;
                    // Claiming stops at the first refusal, nearest forest first.
                    if (!sim.ClaimLand(index % rules.Grid.Width, index / rules.Grid.Width)) break;
                    plots.Add(index);
                }
                plots.Sort(nearer);
            }
            for (int i = 0; i < Math.Min(targetPlots, plots.Count); i++)
            {
                // The nearest plots are split into bands in crop order. For example, with 40 plots
                // and 3 crops, plots 0–13 get the first crop, 14–26 the second and 27–39 the
                // third.
                string crop = unlocked[Math.Min(unlocked.Count - 1, i * unlocked.Count / targetPlots)].Id;
                crop = BuildingDemoPlan.Crop(sim, crop);
                sim.SetPlan(plots[i] % rules.Grid.Width, plots[i] / rules.Grid.Width, crop);
            }
            Dictionary<string, int> kept = new Dictionary<string, int>(System.StringComparer.Ordinal);
            foreach (var c in rules.Crops) kept[c.Id] = 0;
            // Only cells that are planned but not yet planted still need seeds.
            foreach (var cell in state.Cells) if (cell.Plan != null && cell.Crop == null) kept[cell.Plan]++;
            long seedNeed = 0;
            foreach (var c in unlocked) seedNeed += Math.Max(0, (long)kept[c.Id] - sim.SeedCount(c.Id)) * c.SeedCost;
            long needed = rules.AutoPlan.CoinReserve + seedNeed;
            SellSurplus(sim, needed, 1);
        }
        static void SellSurplus(FarmSimulation sim, long needed, int foodPerCat)
        {
            FarmState state = sim.State; FarmRules rules = sim.Rules;
            if (state.Coins >= needed) return;
            // All hay is sold before anything else, whatever the target.
            sim.Sell("hay", int.MaxValue, false);
            SortedDictionary<string, int> keep = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (ItemRules item in rules.AllItems) keep[item.Id] = 0;
            // Requirements of the current and the next objective are held back from sale.
            for (int i = state.ObjectiveIndex; i < Math.Min(rules.Objectives.Count, state.ObjectiveIndex + 2); i++) foreach (var need in rules.Objectives[i].Require) keep[need.Key] += need.Value;
            foreach (var crop in rules.Crops) keep[crop.Id] += foodPerCat * state.Helpers.Count;
            foreach (ItemRules item in rules.AllItems)
            {
                // When food is kept per helper, only crops are sold and other items stay whole.
                if (foodPerCat > 0 && rules.Crop(item.Id) == null) continue;
                int qty = Math.Max(0, state.Inventory[item.Id] - keep[item.Id]);
                if (qty > 0) sim.Sell(item.Id, qty, false);
                if (state.Coins >= needed) return;
            }
        }
    }
}
