using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ValraVik.Core
{
    public sealed class HouseRules
    {
        [JsonProperty(Required = Required.Always)]
        public double PaintSeconds;
        [JsonProperty(Required = Required.Always)]
        public List<string> Roofs;
        [JsonProperty(Required = Required.Always)]
        public List<string> Doors;
        public int PaintCost;
        [JsonProperty(Required = Required.Always)]
        public double WearPerDay;
        [JsonProperty(Required = Required.Always)]
        public double RepaintAt;
        public const string PaintItem = "paint";

        internal void Validate()
        {
            // Each palette needs at least two unique lowercase a–z ids, so a colour never contains
            // ':' and a Token splits back cleanly.
            foreach (List<string> ids in new[] { Roofs, Doors })
                FarmRules.Require(ids != null && ids.Count > 1 && ids.All(id =>
                    !string.IsNullOrWhiteSpace(id) && id.All(c => c >= 'a' && c <= 'z'))
                    && ids.Distinct(StringComparer.Ordinal).Count() == ids.Count,
                    "Invalid house colours.");
            // Wear and the repaint threshold are fractions between 0 and 1.
            FarmRules.Require(FarmRules.Finite(PaintSeconds) && PaintSeconds > 0
                && FarmRules.Finite(WearPerDay) && WearPerDay >= 0 && WearPerDay <= 1
                && FarmRules.Finite(RepaintAt) && RepaintAt > 0 && RepaintAt <= 1
                && PaintCost >= 0, "Invalid house paint rules.");
        }
    }

    public sealed class HousePaintJob
    {
        [JsonProperty(Required = Required.Always)]
        public string Part, Colour;
        [JsonProperty(Required = Required.Always)]
        public double Progress;
        [JsonProperty(Required = Required.Always)]
        public bool ByPlayer;
        [JsonIgnore]
        public string Token { get { return Part + ":" + Colour; } }
    }

    public sealed class HouseState
    {
        [JsonProperty(Required = Required.Always)]
        public string Roof, Door;
        [JsonProperty(Required = Required.Always)]
        public double Wear;
        [JsonProperty(Required = Required.AllowNull)]
        public HousePaintJob Job;
        [JsonProperty(Required = Required.Always)]
        public List<string> History;

        public static HouseState Create(FarmRules r)
        {
            // History starts with the starting roof.
            return new HouseState { Roof = r.House.Roofs[0], Door = r.House.Doors[0], History = new List<string> { r.House.Roofs[0] } };
        }
    }

    public static class FarmHouse
    {
        public static bool Parse(FarmRules r, string token, out string part, out string colour)
        {
            // The token is split at its first colon; a null token or one without a colon gives
            // null part and colour and returns false.
            int i = token == null ? -1 : token.IndexOf(':');
            part = i < 0 ? null : token.Substring(0, i);
            colour = i < 0 ? null : token.Substring(i + 1);
            List<string> palette = part == "roof" ? r.House.Roofs : part == "door" ? r.House.Doors : null;
            return palette != null && palette.Contains(colour);
        }

        public static int FavouriteRoof(int catId, int seed, int count)
        {
            // Stable for a given cat and seed; count must be positive or the modulo throws.
            return (int)(ForestStartLayout.CellSeed(seed, catId) % (uint)count);
        }

        /// <summary>Roof favoured by most resident cats; ties go to the least recently used.</summary>
        public static string VotedRoof(FarmState s, FarmRules r)
        {
            int[] tally = new int[r.House.Roofs.Count];
            foreach (HelperState h in s.Helpers)
                if (!h.Visitor && !h.Leaving)
                    tally[FavouriteRoof(h.Id, s.AppearanceSeed, tally.Length)]++;
            int best = -1, count = -1, last = int.MaxValue;
            for (int i = 0; i < tally.Length; i++)
            {
                string roof = r.House.Roofs[i];
                // The current roof ranks as the most recent; a roof absent from History gets -1
                // and so wins ties before any used roof.
                int when = roof == s.House.Roof ? int.MaxValue : s.House.History.LastIndexOf(roof);
                // Because count starts at -1 the first roof is always taken, so best is set
                // whenever the list of roofs is not empty.
                if (tally[i] >= count && (tally[i] != count || when < last))
                {
                    best = i;
                    count = tally[i];
                    last = when;
                }
            }
            return r.House.Roofs[best];
        }

        internal static void Validate(FarmState s, FarmRules r)
        {
            HouseState house = s.House;
            FarmRules.Require(house != null && r.House.Roofs.Contains(house.Roof ?? "")
                && r.House.Doors.Contains(house.Door ?? "") && FarmRules.Finite(house.Wear)
                && house.Wear >= 0 && house.Wear <= 1 && house.History != null && house.History.Count <= 3
                && house.History.All(id => r.House.Roofs.Contains(id ?? "")), "Invalid house.");
            HousePaintJob job = house.Job;
            string part, colour;
            FarmRules.Require(job == null || (Parse(r, job.Token, out part, out colour)
                && FarmRules.Finite(job.Progress) && job.Progress >= 0 && job.Progress <= 1
                && (job.ByPlayer || job.Part == "roof")), "Invalid house job.");
            foreach (AvatarOrder o in s.AvatarOrders.Where(o => o.Kind == AvatarOrderKind.Paint))
                FarmRules.Require(o.CellIndex == (int)r.Places.House.Y * r.Grid.Width + (int)r.Places.House.X
                    && Parse(r, o.CropId, out part, out colour), "Invalid paint order.");
            // A player job must still have its matching paint order.
            FarmRules.Require(job?.ByPlayer != true || s.AvatarOrders.Any(o =>
                o.Kind == AvatarOrderKind.Paint && o.CropId == job.Token), "Orphaned player paint job.");
        }
    }
}
