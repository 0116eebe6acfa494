using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraVik.Core
{
    // Colony trade links the scattered islets into one trading world.  A
    // bridged colony trades with every other bridged colony and, when
    // enabled, with the main island.  Goods leave the giver's ledger
    // before the boat sails, and every exchange enters the receiver's stock.
    public static class FarmColonyTrade
    {
        /// <summary>
        /// A colony with no entry for the item holds zero of it.
        /// </summary>
        public static int Stock(ColonyState c, string id)
        {
            int a;
            return c.Stock.TryGetValue(id, out a) ? a : 0;
        }

        // Crop and cooking rules own food identity.
        public static bool Food(FarmRules r, string id)
        {
            // An item counts as food if it is a crop or the id of a cooking recipe.
            return r.Crop(id) != null
                || r.Cooking.Recipes.Exists(delegate(RecipeRules d) { return d.Id == id; });
        }

        /// <summary>
        /// Summed as long so that several large food stacks cannot overflow int.
        /// </summary>
        public static long FoodStock(FarmRules r, ColonyState c)
        {
            return c.Stock.Where(delegate(KeyValuePair<string, int> p)
            {
                return FarmColonyTrade.Food(r, p.Key);
            }).Sum(delegate(KeyValuePair<string, int> p) { return (long)p.Value; });
        }

        // A colony is connected once a founded bridge to its islet is fully
        // built.  Partial spans are not a route yet.
        public static bool Connected(FarmState s, ColonyState c)
        {
            return s.Bridges.Exists(delegate(BridgeState b)
            {
                // Built == Segments means every span is finished; a founded but half-built bridge
                // does not count.
                return b.Islet == c.Islet && b.Founded && b.Built == b.Segments;
            });
        }

        // Scarcity raises the seller's ask, abundance lowers it.  The clamps
        // keep a single hungry ledger from driving the exchange towards
        // degenerate extremes.
        public static double Price(FarmRules r, string id, double demand, double supply)
        {
            // Zero supply takes the top multiplier. Example: demand 30 and supply 10 give ratio 3,
            // which is clamped to PriceMax; demand 5 and supply 10 give 0.5, clamped from below by
            // PriceMin.
            double ratio = supply <= 0 ? r.Migration.PriceMax
                : demand / supply;
            return r.Item(id).SellPrice * Math.Max(r.Migration.PriceMin,
                Math.Min(r.Migration.PriceMax, ratio));
        }

        // One colony's own demand in the same ration and beds-per-hut
        // terms as the main island.
        public static int Need(FarmRules r, ColonyState c, string id)
        {
            // Food demand is the shared reserve less all food held. Example: 3 cats, 2 food per
            // cat and 5 reserve days make 30; holding 12 food leaves a need of 18.
            if (Food(r, id))
                return (int)Math.Max(0, (long)c.Cats.Count * r.Migration.FoodPerCat
                    * r.Migration.FoodReserveDays - FoodStock(r, c));
            // The integer division rounds up to whole huts. Example: 5 cats at 2 beds per hut need
            // 3 huts; with 1 built and HutWood 4 that is 8 wood, less the wood in stock, never
            // below 0.
            if (id == "wood")
                return Math.Max(0, ((c.Cats.Count + r.Migration.HutBeds - 1)
                    / r.Migration.HutBeds - c.Huts) * r.Migration.HutWood
                    - Stock(c, id));
            return 0;
        }

        private static void Add(IDictionary<string, int> stock, string id, int n)
        {
            int c; stock.TryGetValue(id, out c); stock[id] = c + n;
        }

        // Surplus = stock above the colony's own reserve.  The food reserve
        // is shared by all food items; wood keeps what the colony's huts
        // still need; other goods keep nothing.  Keys come back in ordinal
        // order.
        public static SortedDictionary<string, int> Surplus(FarmRules r, ColonyState c)
        {
            SortedDictionary<string, int> goods = new SortedDictionary<string, int>(StringComparer.Ordinal);
            // Done in long because cats, ration and days multiply.
            long spare = (long)c.Cats.Count * r.Migration.FoodPerCat * r.Migration.FoodReserveDays;
            foreach (KeyValuePair<string, int> pair in c.Stock)
            {
                // The reserve is drawn from food items in the order c.Stock enumerates them, so
                // earlier food keys keep the reserve and later ones become surplus.
                int reserve = Food(r, pair.Key) ? (int)Math.Min(pair.Value, spare)
                    : pair.Key == "wood"
                    ? Math.Max(0, ((c.Cats.Count + r.Migration.HutBeds - 1) / r.Migration.HutBeds
                        - c.Huts) * r.Migration.HutWood)
                    : 0;
                if (Food(r, pair.Key)) spare -= reserve;
                if (pair.Value > reserve) goods[pair.Key] = pair.Value - reserve;
            }
            return goods;
        }

        // One gift boat per colony per day, the lowest-numbered free cat
        // sails with the surplus, and the cargo leaves the ledger at once.
        // Empty surplus still sends the boat.
        public static bool Send(FarmState s, FarmRules r, ColonyState c)
        {
            long today = FarmClock.At(s.SimTime, r).DayIndex;
            // With one cat or fewer, sending her would leave the colony empty. A colony also waits
            // one full day after founding, and it never has two trade boats out at once.
            if (!s.MigrationActive || !Connected(s, c) || c.TradeDay == today
                || c.Cats.Count <= 1
                || s.SimTime - c.Founded < r.Day.Seconds
                || s.ColonyJourneys.Exists(delegate(ColonyJourney j) { return j.Colony == c.Id && j.Kind == ColonyJourneyKind.Trade; }))
                return false;
            // The cat is taken in id order so the choice is repeatable. A cat already on any
            // journey is passed over.
            HelperState cat = c.Cats.OrderBy(delegate(HelperState h) { return h.Id; })
                .FirstOrDefault(delegate(HelperState h) { return !s.ColonyJourneys.Exists(delegate(ColonyJourney j) { return j.Cat == h.Id; }); });
            if (cat == null) return false;
            // The day is only marked once a cat is found, so a failed attempt can be retried the
            // same day.
            c.TradeDay = today;
            ColonyJourney gift = new ColonyJourney { Colony = c.Id, Cat = cat.Id,
                Kind = ColonyJourneyKind.Trade, Goods = Surplus(r, c) };
            foreach (KeyValuePair<string, int> pair in gift.Goods)
                c.Stock[pair.Key] -= pair.Value;
            // Depart takes the cat out of c.Cats and puts her on the main island as a visitor.
            FarmColonyTravel.Depart(s, c, cat);
            s.ColonyJourneys.Add(gift); return true;
        }

        // Never more than the buyer wants, the seller offers, the buyer's
        // purse affords or the room allows.
        private static int Amount(int offered, int wanted, int coins,
            double price, int room)
        {
            // Negative coins or room clamp to 0. Because of the floor, the rounded-up Cost stays
            // within coins: 10 coins at price 2.5 buy 4 for exactly 10.
            return Math.Max(0, Math.Min(room, Math.Min(offered,
                Math.Min(wanted, (int)Math.Min(int.MaxValue, Math.Floor(coins / price))))));
        }

        private static int Cost(int count, double price)
        { return (int)Math.Ceiling(count * price); }

        private static string Describe(FarmRules r, IDictionary<string, int> stock)
        {
            // Zero entries are skipped. A stock holding only zeros therefore prints an empty list,
            // not the "nothing" text.
            return stock.Count == 0 ? FarmText.Get("trade.nothing")
                : string.Join(", ", stock.Where(delegate(KeyValuePair<string, int> p) { return p.Value > 0; })
                    .Select(delegate(KeyValuePair<string, int> p) { return p.Value + " " + FarmText.Item(p.Key); }));
        }

        // One boat, one exchange, one deterministic pass.  The colony's
        // cargo is sold, in colony order, to each connected colony that
        // needs it and then to the island.  The colony then buys, in item
        // order, what it still needs from the others' surplus and the
        // island's spare stock.  A colony growing other than the starting
        // crop also buys seed of its crop for its unseeded plots.
        public static void Exchange(FarmState s, FarmRules r, ColonyJourney trip)
        {
            ColonyState colony = s.Colonies.Find(delegate(ColonyState v) { return v.Id == trip.Colony; });
            // soldGoods gathers everything sold on this trip and boughtGoods everything
            // bought. Both exist only for the event text.
            SortedDictionary<string, int> soldGoods = new SortedDictionary<string, int>(StringComparer.Ordinal);
            SortedDictionary<string, int> boughtGoods = new SortedDictionary<string, int>(StringComparer.Ordinal);
            // The keys are copied first because the loop writes to trip.Goods.
            foreach (string id in trip.Goods.Keys.ToArray())
            {
                foreach (ColonyState other in s.Colonies
                    .Where(delegate(ColonyState v) { return v != colony && Connected(s, v); }).OrderBy(delegate(ColonyState v) { return v.Id; }))
                {
                    double price = Price(r, id, Need(r, other, id), trip.Goods[id]);
                    int count = Amount(trip.Goods[id], Need(r, other, id), other.Coins,
                        price, Math.Min(int.MaxValue - Stock(other, id), (int)Math.Min(int.MaxValue, (int.MaxValue - colony.Coins) / price)));
                    if (count == 0) continue;
                    int paid = Cost(count, price);
                    other.Coins -= paid; colony.Coins += paid;
                    trip.Goods[id] -= count;
                    Add(other.Stock, id, count); Add(soldGoods, id, count);
                }
                if (s.ColonyTrade)
                {
                    // The island buys only up to KeepPerItem. Every item id is assumed to have an
                    // Inventory entry.
                    int need = Math.Max(0, r.Migration.KeepPerItem - s.Inventory[id]);
                    double price = Price(r, id, need, trip.Goods[id]);
                    int count = Amount(trip.Goods[id], need, s.Coins, price,
                        (int)Math.Min(int.MaxValue, (int.MaxValue - colony.Coins) / price));
                    if (count == 0) continue;
                    int paid = Cost(count, price);
                    s.Coins -= paid; colony.Coins += paid;
                    trip.Goods[id] -= count; s.Inventory[id] += count;
                    // Goods bought from a colony are recorded in the island's stats as harvested
                    // and stored.
                    s.Stats[id].Harvested += count; s.Stats[id].Stored += count;
                    Add(soldGoods, id, count);
                }
            }
            foreach (ItemRules item in r.AllItems)
            {
                string id = item.Id;
                int held;
                // Food need is shared across food items, so all food already aboard counts against
                // it.
                int carried = Food(r, id)
                    ? trip.Goods.Where(delegate(KeyValuePair<string, int> p) { return Food(r, p.Key); }).Sum(delegate(KeyValuePair<string, int> p) { return p.Value; })
                    : trip.Goods.TryGetValue(id, out held) ? held : 0;
                int need = Math.Max(0, Need(r, colony, id) - carried);
                foreach (ColonyState other in s.Colonies
                    .Where(delegate(ColonyState v) { return v != colony && Connected(s, v); }).OrderBy(delegate(ColonyState v) { return v.Id; }))
                {
                    // Surplus is recomputed for each seller, so earlier purchases from that seller
                    // this trip are already reflected.
                    int available; Surplus(r, other).TryGetValue(id, out available);
                    double price = Price(r, id, need, available);
                    int count = Amount(available, need, colony.Coins, price,
                        Math.Min(int.MaxValue - Stock(colony, id) - (trip.Goods.TryGetValue(id, out carried) ? carried : 0), (int)Math.Min(int.MaxValue, (int.MaxValue - other.Coins) / price)));
                    if (count == 0) continue;
                    int paid = Cost(count, price);
                    colony.Coins -= paid; other.Coins += paid;
                    // Bought goods join the boat's cargo rather than the colony's stock.
                    other.Stock[id] -= count;
                    Add(trip.Goods, id, count); Add(boughtGoods, id, count);
                    need -= count;
                }
                if (s.ColonyTrade)
                {
                    // The island sells only what it holds above KeepPerItem.
                    int available = Math.Max(0, s.Inventory[id] - r.Migration.KeepPerItem);
                    double price = Price(r, id, need, available);
                    int count = Amount(available, need, colony.Coins, price,
                        (int)Math.Min(int.MaxValue, (int.MaxValue - s.Coins) / price));
                    if (count == 0) continue;
                    int paid = Cost(count, price);
                    colony.Coins -= paid; s.Coins += paid;
                    s.Inventory[id] -= count; s.Stats[id].Delivered += count;
                    Add(trip.Goods, id, count); Add(boughtGoods, id, count);
                }
            }

            // Colonies on the starting crop never buy seed here.
            if (colony.Crop != null && colony.Crop != r.Start.Crops[0])
            {
                int spare; colony.Seeds.TryGetValue(colony.Crop, out spare);
                // One seed per plot: rest is the number of plots not yet covered by seed held.
                int rest = Math.Max(0, colony.Plots - spare);
                foreach (ColonyState other in s.Colonies
                    .Where(delegate(ColonyState v) { return v != colony && Connected(s, v); }).OrderBy(delegate(ColonyState v) { return v.Id; }))
                {
                    int sellerSeeds; other.Seeds.TryGetValue(colony.Crop, out sellerSeeds);
                    int seedsBought, paid;
                    seedsBought = BuySeeds(r, colony, other.Seeds, colony.Crop,
                        Math.Max(0, sellerSeeds - other.Plots), rest, other.Coins, out paid);
                    // BuySeeds debits the buyer and the seed stock; the seller's coins are
                    // credited here.
                    other.Coins += paid; rest -= seedsBought;
                }
                // The island sells seed only when it has an entry for the crop, and only above
                // KeepPerItem.
                int own; if (s.ColonyTrade && s.Seeds.TryGetValue(colony.Crop, out own))
                {
                    int paid;
                    BuySeeds(r, colony, s.Seeds, colony.Crop,
                        Math.Max(0, own - r.Migration.KeepPerItem), rest, s.Coins, out paid);
                    s.Coins += paid;
                }
            }

            // Count carries the colony id for the event.
            s.Events.Add(new FarmEvent { Kind = "trade", HelperId = trip.Cat, Count = colony.Id,
                Text = FarmText.Format("message.trade",
                    FarmColonies.Name(colony), Describe(r, soldGoods), Describe(r, boughtGoods)) });
        }

        private static int BuySeeds(FarmRules r, ColonyState buyer,
            IDictionary<string, int> seller, string id, int supply,
            int need, int sellerCoins, out int paid)
        {
            double price = Price(r, id, need, supply);
            int count = Amount(supply, need, buyer.Coins, price, (int)Math.Min(int.MaxValue, (int.MaxValue - sellerCoins) / price));
            // The cost is set before the zero check, so a zero count always reports zero paid.
            paid = Cost(count, price);
            if (count == 0) return 0;
            buyer.Coins -= paid; seller[id] -= count;
            Add(buyer.Seeds, id, count); return count;
        }
    }
}
