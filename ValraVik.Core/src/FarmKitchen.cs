using System;
using System.Linq;

namespace ValraVik.Core
{
    public static class FarmKitchen
    {
        public const string Stew = "stew";
        private static bool Done(BuildingState b, string type) => b.Type == type && b.Stage == BuildingStage.Done;
        public static bool IsCooking(HelperState h) => h.Phase == HelperPhase.ToIngredients || h.Phase == HelperPhase.ToCampfire || h.Phase == HelperPhase.Cooking;
        public static bool IsEatingAtTable(HelperState h) => h.Phase == HelperPhase.ToSeat || h.Phase == HelperPhase.EatTable;
        public static bool CanMake(FarmState s, FarmRules r, RecipeRules recipe) => CanMake(s, r, recipe, 1);
        /// <summary>
        /// Cats keep the larger of the floor and the current objective's demand for the item.
        /// Players keep nothing. Once past the last objective, only the floor counts.
        /// </summary>
        private static int Reserve(FarmState s, FarmRules r, string item, bool forPlayer, int floor) =>
            forPlayer ? 0 : Math.Max(floor,
                s.ObjectiveIndex < r.Objectives.Count && r.Objectives[s.ObjectiveIndex].Require.TryGetValue(item, out var n) ? n : 0);
        public static bool CanMake(FarmState s, FarmRules r, RecipeRules recipe, int batches, bool forPlayer = false)
        {
            foreach (var kv in recipe.Ingredients)
            {
                // A crop must be unlocked; anything else must be an animal good.
                if (r.Crop(kv.Key) != null ? !s.UnlockedCrops.Contains(kv.Key) : !FarmAnimals.Good(r, kv.Key)) return false;
                // Only items the current objective names are held back here, with a floor of 2.
                // Other ingredients may be used down to zero.
                int keep = s.ObjectiveIndex < r.Objectives.Count && r.Objectives[s.ObjectiveIndex].Require.ContainsKey(kv.Key)
                    ? Reserve(s, r, kv.Key, forPlayer, 2) : 0;
                // Players may use the whole stock, even items wanted for an objective. Cats always keep.
                if (s.Inventory[kv.Key] - (long)kv.Value * batches < keep) return false;
            }
            return true;
        }
        public static bool CanMakeStew(FarmState s, FarmRules r, string crop, int batches, bool forPlayer = false) =>
            crop != null && s.Inventory[crop] - (long)r.Cooking.Ingredients * batches >= Reserve(s, r, crop, forPlayer, 1);
        public static int Usable(FarmState s, FarmRules r, string item, bool forPlayer = false)
        {
            if (r.Crop(item) != null ? !s.UnlockedCrops.Contains(item) : !FarmAnimals.Good(r, item)) return 0;
            bool spoken = s.ObjectiveIndex < r.Objectives.Count && r.Objectives[s.ObjectiveIndex].Require.ContainsKey(item);
            // Same reserve rule as CanMake: a floor of 2 applies only to items the current
            // objective names, and the result never drops below 0.
            return Math.Max(0, s.Inventory[item] - (spoken ? Reserve(s, r, item, forPlayer, 2) : 0));
        }
        public static int StewUsable(FarmState s, FarmRules r, string crop, bool forPlayer = false) => Math.Max(0, s.Inventory[crop] - Reserve(s, r, crop, forPlayer, 1));
        public static bool BanquetReady(FarmState s, FarmRules r, HelperState cook)
        {
            // Only a cook at tier 3 or above can hold a banquet.
            if (r.Cooking == null || cook.Brain == null || BrainSkills.Tier(r, cook.Brain, CatJob.Cook) < 3) return false;
            FarmClock c = FarmClock.At(s.SimTime, r);
            // At most one banquet a day, only at dinner time, and only with enough residents.
            // Visitors are not counted.
            if (s.LastBanquetDay == c.DayIndex || !BrainRhythm.DinnerTime(s, c) || Residents(s) < r.Cooking.BanquetMinDiners) return false;
            // Needs a finished table with no portions on it and at least BanquetPortions seats.
            if (!s.Buildings.Exists(b => b.Type == "table" && b.Stage == BuildingStage.Done && b.Portions == 0 && !(r.Building("table").Seats < r.Cooking.BanquetPortions))) return false;
            var recipe = ChooseRecipe(s, r);
            // Falls back to stew from the best crop. When no crop qualifies the crop is null and
            // the check fails.
            return recipe != null ? CanMake(s, r, recipe, r.Cooking.BanquetIngredientBatches) : CanMakeStew(s, r, Recipe(s, r), r.Cooking.BanquetIngredientBatches);
        }
        public static RecipeRules ChooseRecipe(FarmState s, FarmRules r)
        {
            RecipeRules best = null; long bestLast = long.MaxValue;
            foreach (var x in r.Cooking.Recipes)
            {
                // Recipes tied to a station are never chosen here.
                if (x.Station != null || !CanMake(s, r, x)) continue;
                // A recipe never cooked reads as 0, so it wins a tie over any cooked one.
                s.LastCooked.TryGetValue(x.Id, out long last);
                double rv = x.Restore * x.Portions, bv = best == null ? -1 : best.Restore * best.Portions;
                // The best total restore (Restore × Portions) wins. On a tie, the recipe cooked
                // longest ago wins, and equal times keep the earlier recipe in the list.
                if (rv > bv || (rv == bv && last < bestLast)) { best = x; bestLast = last; }
            }
            return best;
        }
        public static double Restore(FarmRules r, string dish) => r.Cooking.Dish(dish)?.Restore ?? r.Cooking.StewRestore;
        public static string StoredDish(FarmState s, FarmRules r)
        {
            string dish = s.Inventory.TryGetValue(Stew, out int n) && n > 0 ? Stew : null;
            // A recipe dish replaces the current pick only when it restores strictly more.
            foreach (var x in r.Cooking.Recipes) if (s.Inventory[x.Id] > 0 && (dish == null || x.Restore > Restore(r, dish))) dish = x.Id;
            return dish;
        }
        // The crop with the most stock that still leaves its objective reserve after one batch;
        // ties go to the lower id.
        public static string Recipe(FarmState s, FarmRules r, bool forPlayer = false)
        {
            int need = r.Cooking.Ingredients; string best = null; int bestCount = 0;
            foreach (var c in r.Crops)
            {
                int n = s.Inventory[c.Id];
                // Example: with 3 per batch, 5 in stock and an objective wanting 4, 5 - 3 = 2 is
                // short, so the crop is skipped.
                if (n - need < Reserve(s, r, c.Id, forPlayer, 1)) continue;
                if (n > bestCount || (n == bestCount && string.CompareOrdinal(c.Id, best) < 0)) { best = c.Id; bestCount = n; }
            }
            return best;
        }
        public static long StewOnHand(FarmState s)
        {
            // A missing stew entry counts as 0. Table portions count only on finished tables.
            long n = s.Inventory.TryGetValue(Stew, out int cupboard) ? cupboard : 0;
            foreach (BuildingState b in s.Buildings)
                if (Done(b, "table")) n += b.Portions;
            return n;
        }
        private static int Residents(FarmState s)
        {
            int n = 0;
            foreach (HelperState h in s.Helpers)
                if (!h.Visitor) n++;
            return n;
        }
        public static BuildingState FreeCampfire(FarmState s, HelperState cook)
        {
            foreach (BuildingState b in s.Buildings)
            {
                if (!Done(b, "campfire") || b.Demolish) continue;
                bool busy = false;
                foreach (HelperState h in s.Helpers)
                    if (!ReferenceEquals(h, cook) && h.CookSite == b.Id && IsCooking(h)) { busy = true; break; }
                if (!busy) return b;
            }
            return null;
        }
        public static bool CanCookOrdered(FarmState s, FarmRules r, HelperState cook, BuildingState fire)
        {
            // Orders use player reserves, so the whole stock is available. The last two tests fail
            // together only when no station-free recipe and no stew crop can be made. There is no
            // meal cap here, unlike in CanCook.
            if (r.Cooking == null || fire == null || !Done(fire, "campfire") || fire.Demolish ||
                !r.Cooking.Recipes.Any(x => x.Station == null && CanMake(s, r, x, 1, true)) && Recipe(s, r, true) == null) return false;
            foreach (HelperState h in s.Helpers)
                if (!ReferenceEquals(h, cook) && h.CookSite == fire.Id && IsCooking(h)) return false;
            return true;
        }
        public static bool CanCook(FarmState s, FarmRules r, HelperState cook)
        {
            // A stew entry must exist in the inventory, and there must be a campfire no other cook
            // is using.
            if (r.Cooking == null || !s.Inventory.ContainsKey(Stew) || FreeCampfire(s, cook) == null) return false;
            if (ChooseRecipe(s, r) == null && Recipe(s, r) == null) return false;
            // Cooking stops at PerCat meals per resident, counting at least one resident. PerCat 2
            // with 3 residents stops at 6.
            return MealsOnHand(s, r) < (long)r.Cooking.PerCat * Math.Max(1, Residents(s));
        }
        // Cupboard, every table, every hand -- so two cooks can't both stock up past the mark.
        public static long MealsOnHand(FarmState s, FarmRules r)
        {
            long n = StewOnHand(s);
            foreach (RecipeRules x in r.Cooking.Recipes) n += s.Inventory[x.Id];
            foreach (HelperState h in s.Helpers)
                foreach (CarryingState c in FarmCarry.All(h))
                    if (c.CropId == Stew || r.Cooking.Dish(c.CropId) != null) n += c.Count;
            return n;
        }
        /// <summary>
        /// Centred across the building's width, one cell below its origin.
        /// </summary>
        public static Vec2 FirePoint(FarmRules r, BuildingState b) => b.Origin + new Vec2((r.Building(b.Type).Width(b.Rotation) - 1) * 0.5f, -1f);
        // The cook fills the seats that are still empty in a fixed order that spaces the portions
        // around the table rather than in a clump. A table without plates gets one empty slot per seat.
        public static int ServePlates(FarmRules r, BuildingState table, string dish, int portions)
        {
            // A table already holding another dish takes no more, unless it is set for a banquet.
            if (table.Portions > 0 && table.Dish != dish && !table.Banquet) return 0;
            // Sized from the table rules' seat count on the first serve.
            if (table.Plates == null) table.Plates = new string[r.Building("table").Seats];
            int placed = 0;
            // Capped by TablePortions minus the plates already set, so a full table gets no more.
            int space = Math.Min(portions, r.Cooking.TablePortions - table.Plates.Count(p => p != null));
            foreach (int seat in ServingOrder)
                if (placed < space && seat < table.Plates.Length && table.Plates[seat] == null)
                    { table.Plates[seat] = dish; placed++; }
            // Dish records the latest dish served. A banquet table holding several dishes shows
            // the last one.
            if (placed > 0) { table.Dish = dish; table.Served = true; }
            // Portions is always recounted from the plates so the two never drift apart.
            table.Portions = table.Plates.Count(p => p != null);
            return placed;
        }
        public static bool HasPlate(BuildingState table, int seat) =>
            table?.Plates != null && seat >= 0 && seat < table.Plates.Length && table.Plates[seat] != null;
        // Once someone is eating at a seat, their plate is with them: it rides that cat instead of
        // also standing on the tabletop, so no plate is ever drawn twice.
        public static bool PlateVisible(FarmState state, BuildingState table, int seat)
        {
            if (!HasPlate(table, seat)) return false;
            foreach (HelperState h in state.Helpers)
                if (h.Phase == HelperPhase.EatTable && h.SeatTable == table.Id && h.Seat == seat) return false;
            return true;
        }
        public static string ClearPlate(BuildingState table, int seat)
        {
            if (!HasPlate(table, seat)) return null;
            string dish = table.Plates[seat];
            table.Plates[seat] = null;
            table.Portions = table.Plates.Count(p => p != null);
            return dish;
        }
        // Seats 0-3 are on one bench, 4-7 on the other, spread evenly along the table.
        public static Vec2 SeatPoint(FarmRules r, BuildingState table, int seat)
        {
            BuildingRules d = r.Building(table.Type);
            int width = d.Width(table.Rotation);
            if (table.Rotation == 90)
            {
                // A table turned across the grid: the benches sit to either side, seats run downward.
                float along = table.Origin.X + (width - 1) * 0.5f + (seat < 4 ? -d.SideSeat : d.SideSeat);
                // Seat % 4 picks the step along the bench, starting SideFront below the top edge.
                return new Vec2(along, table.Origin.Y - 0.5f + d.SideFront + seat % 4 * d.SideSpacing);
            }
            // seat % 4 - 1.5 gives -1.5, -0.5, 0.5 and 1.5 seat spacings, which centres the four
            // seats on the table's middle.
            float x = table.Origin.X + (width - 1) * 0.5f + (seat % 4 - 1.5f) * d.SeatSpacing;
            float y = table.Origin.Y - 0.5f + (seat < 4 ? d.FarSeat : d.NearSeat);
            return new Vec2(x, y);
        }
        // Depths used to layer a table and its benches when drawing; a turned table has no
        // tabletop or bench depth of its own.
        public static (float front, float backSeat, float frontSeat, float tabletop) TableDepths(FarmRules r, BuildingState table)
        {
            BuildingRules d = r.Building(table.Type);
            if (table.Rotation == 90)
                return (d.SideFront * r.Grid.CellSize, 0f, (d.SideFront + 3f * d.SideSpacing) * r.Grid.CellSize, 0f);
            return (d.NearSeat * r.Grid.CellSize, d.TableDepth, d.FarSeat * r.Grid.CellSize, d.BenchDepth);
        }
        // The direction a seated cat turns to face the plate: back across the table, or either way
        // along its own line.
        public static Vec2 SeatFacing(BuildingState table, int seat) =>
            table.Rotation == 90 ? new Vec2(seat < 4 ? 1 : -1, 0) : new Vec2(0, seat < 4 ? -1 : 1);
        // For a cat eating at a turned table, the point it is drawn facing; null when the table is
        // not turned, unknown, or the cat is not eating at a table.
        public static Vec2? TurnedSeatFront(FarmState s, FarmRules r, HelperState h)
        {
            if (h.Phase != HelperPhase.EatTable || h.SeatTable < 0 || h.Seat < 0) return null;
            foreach (BuildingState b in s.Buildings)
            {
                if (b.Id != h.SeatTable) continue;
                if (b.Rotation != 90) return null;
                Vec2 seat = SeatPoint(r, b, h.Seat);
                // Each seat along the bench sits 0.03 further down, so cats on one bench get
                // distinct points.
                return new Vec2(seat.X, b.Origin.Y - 0.5f - 0.2f + h.Seat % 4 * 0.03f);
            }
            return null;
        }
        // Where the cook stands to serve: half a cell past seat 5.
        public static Vec2 ServePoint(FarmRules r, BuildingState table) => SeatPoint(r, table, 5) + new Vec2(0.5f, 0);
        public static bool SeatFree(FarmState s, BuildingState table, int seat)
        {
            foreach (HelperState h in s.Helpers)
                if (IsEatingAtTable(h) && h.SeatTable == table.Id && h.Seat == seat) return false;
            return true;
        }
        /// <summary>
        /// The middle seats of both benches fill first, then the ends.
        /// </summary>
        private static readonly int[] ServingOrder = { 1, 2, 5, 6, 0, 3, 4, 7 };
    }
}
