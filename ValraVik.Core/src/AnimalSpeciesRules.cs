using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ValraVik.Core
{
    public sealed class AnimalProductRules
    {
        public string Item;
        public int Count;
    }

    // The farmyard animals: hens, pigs, cows. A young grows up,
    // eats and gives a daily product.
    public sealed class AnimalSpeciesRules
    {
        public string Id;
        public string Young;
        public string Pen;
        public double GrowDays;
        public double BreedDays;
        public double HungerPerDay;
        public double EatRestore;
        /// <summary>
        /// A "*crop" entry lets the species eat any crop in the catalog, alongside its listed
        /// items.
        /// </summary>
        public List<string> Feed;
        public AnimalProductRules Daily;
        public Dictionary<string, int> Ahumadero;
        public int YoungPrice;

        // The species' diet: its own feed items, plus any crop
        // when the feed names one.
        public bool Eats(FarmRules rules, string item) =>
            Feed.Contains(item)
            || (Feed.Contains("*crop") && rules.Crop(item) != null);
    }
}
