using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ValraVik.Core
{
    // One full fence across the island.  Side numbers name the two
    // halves; zero is no side.  SideOf maps each cat to her half, and
    // Waiting is a list of cell indices.
    public sealed class FenceState
    {
        /// <summary>
        /// Missing required fields fail deserialisation. CalmDays and Waiting fall back to 0 and an
        /// empty list.
        /// </summary>
        [JsonProperty(Required = Required.Always)] public string Axis; // "x" or "z"
        [JsonProperty(Required = Required.Always)] public int Line;
        [JsonProperty(Required = Required.Always)] public bool Built;
        public int CalmDays;
        [JsonProperty(Required = Required.Always)] public SortedDictionary<int, int> SideOf
            = new SortedDictionary<int, int>();
        public List<int> Waiting = new List<int>();
    }

    // Fence sides, the task penalty across the line and the split.
    public static class FarmFence
    {
        public const string FenceType = "fence";
        public const string GateType = "fence_gate";

        // A resident is a settled, non-visitor cat with a brain; only
        // residents take sides.
        public static bool Resident(HelperState h)
        {
            return h.Id != 0 && !h.Visitor && h.Brain != null;
        }

        public static bool Segment(string type)
        { return type == FenceType || type == GateType; }

        // The half a point is in; zero without a fence or on the line itself.
        public static int SideAt(FenceState fence, Vec2 point)
        {
            // An empty SideOf counts as no fence. A "z" fence is compared against the point's Y.
            if (fence == null || fence.SideOf.Count == 0) return 0;
            float v = fence.Axis == "x" ? point.X : point.Y;
            return v < fence.Line ? 1 : (v > fence.Line ? 2 : 0);
        }

        // The fixed charge for reaching for something across the line.
        // Work on the line, or for a cat without a side, costs nothing.
        public static double TaskPenalty(FarmState s, FarmRules r, HelperState h, Vec2 point)
        {
            int side = SideAt(s.Fence, point);
            // The penalty applies only when the cat and the point are both on a side and the sides
            // differ.
            return h.Side != 0 && side != 0 && side != h.Side
                ? r.Social.OtherSidePenalty : 0.0;
        }

        // The half a cat joins: the one she thinks better of in sum, and
        // on a tie side one unless it already has more members.
        public static int PreferredSide(FarmState s, FarmRules r, int cat,
            IDictionary<int, int> sides)
        {
            double one = 0, two = 0;
            int onen = 0, twon = 0;
            foreach (KeyValuePair<int, int> o in sides)
            {
                if (o.Key == cat) continue;
                // The cat's own entry is skipped. Any value other than 1 is counted as side two.
                if (o.Value == 1) { one += FarmSocial.Get(s, r, cat, o.Key); onen++; }
                else { two += FarmSocial.Get(s, r, cat, o.Key); twon++; }
            }
            // On equal sums the cat goes to side one unless side one already has more members.
            return one > two || (one == two && onen <= twon) ? 1 : 2;
        }

        // Sides follow the fence, not the other way round: a cat with no
        // fence belongs to no half.
        public static void DeriveSides(FarmState s)
        {
            foreach (HelperState h in s.Helpers)
            {
                int side;
                // Non-residents, and residents missing from SideOf, get side 0.
                h.Side = Resident(h) && s.Fence != null
                    && s.Fence.SideOf.TryGetValue(h.Id, out side) ? side : 0;
            }
        }

        // Pairs that would quarrel across the line: opposite sides and a
        // grudge.
        public static int Crossing(FarmState s, FarmRules r,
            IDictionary<int, int> sides)
        {
            int n = 0;
            List<HelperState> group = s.Helpers.Where(delegate(HelperState h)
                { return Resident(h) && sides.ContainsKey(h.Id); }).ToList();
            // Each unordered pair is counted once.
            for (int i = 0; i < group.Count; i++)
                for (int j = i + 1; j < group.Count; j++)
                    if (sides[group[i].Id] != sides[group[j].Id]
                        && FarmSocial.Get(s, r, group[i].Id, group[j].Id)
                            < r.Social.GrudgeBelow) n++;
            return n;
        }

        // The stable split, or null when the island is calm.  Each
        // connected grudge component is two-coloured from every seed and
        // improved by greedy flips; the colouring that separates most
        // grudges wins and is turned to even out the halves.  Cats without
        // grudges then join by PreferredSide.  Each grudge edge is counted
        // from its lower id.
        public static SortedDictionary<int, int> Split(FarmState s, FarmRules r)
        {
            // Residents are ordered by id so that every pass below is deterministic.
            List<HelperState> group = s.Helpers.Where(Resident).OrderBy(
                delegate(HelperState h) { return h.Id; }).ToList();
            SortedDictionary<int, List<int>> adjacent =
                new SortedDictionary<int, List<int>>();
            int pairs = 0;
            for (int i = 0; i < group.Count; i++)
                for (int j = i + 1; j < group.Count; j++)
                {
                    int a = group[i].Id, b = group[j].Id;
                    // A grudge is Get(a, b) below GrudgeBelow, read in one direction only, from
                    // the lower id.
                    if (FarmSocial.Get(s, r, a, b) >= r.Social.GrudgeBelow)
                        continue;
                    if (!adjacent.ContainsKey(a))
                        adjacent.Add(a, new List<int>());
                    if (!adjacent.ContainsKey(b))
                        adjacent.Add(b, new List<int>());
                    adjacent[a].Add(b); adjacent[b].Add(a); pairs++;
                }
            // With too few grudges in all, no split is attempted.
            if (pairs < r.Social.FenceGrudgePairs) return null;

            SortedDictionary<int, int> sides = new SortedDictionary<int, int>();
            // Every component is written into sides in full, so a visited start is skipped.
            foreach (int start in adjacent.Keys)
            {
                if (sides.ContainsKey(start)) continue;
                List<int> members = new List<int>();
                Queue<int> queue = new Queue<int>();
                HashSet<int> found = new HashSet<int> { start };
                queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    int a = queue.Dequeue(); members.Add(a);
                    foreach (int b in adjacent[a])
                        if (found.Add(b)) queue.Enqueue(b);
                }
                SortedDictionary<int, int> best = null;
                int bestSeparated = -1;
                foreach (int seed in members)
                {
                    SortedDictionary<int, int> c = new SortedDictionary<int, int>
                        { { seed, 1 } };
                    queue.Enqueue(seed);
                    while (queue.Count > 0)
                    {
                        int a = queue.Dequeue();
                        foreach (int b in adjacent[a])
                            if (!c.ContainsKey(b))
                            { c[b] = 3 - c[a]; queue.Enqueue(b); }
                    }
                    bool moved;
                    do
                    {
                        moved = false;
                        foreach (int a in members)
                        {
                            int score = 0;
                            foreach (int b in adjacent[a])
                                score += c[a] == c[b] ? 1 : -1;
                            // Flipping a cat with more same-side grudges than cross ones adds
                            // exactly that score to the separated edges. The count can only rise
                            // and is bounded, so the loop ends.
                            if (score > 0) { c[a] = 3 - c[a]; moved = true; }
                        }
                    } while (moved);
                    int separated = 0;
                    foreach (int a in members)
                        foreach (int b in adjacent[a])
                            if (a < b && c[a] != c[b]) separated++;
                    // Strictly greater keeps the earliest seed on ties.
                    if (separated > bestSeparated) { best = c; bestSeparated = separated; }
                }
                int sideOneCount = sides.Count(delegate(KeyValuePair<int, int> p)
                    { return p.Value == 1; })
                    + best.Count(delegate(KeyValuePair<int, int> p)
                    { return p.Value == 1; });
                int sideTwoCount = sides.Count(delegate(KeyValuePair<int, int> p)
                    { return p.Value == 2; })
                    + best.Count(delegate(KeyValuePair<int, int> p)
                    { return p.Value == 2; });
                // If keeping the colours would leave side one larger, the component is inverted to
                // even out the halves.
                foreach (KeyValuePair<int, int> pair in best)
                    sides[pair.Key] = sideOneCount > sideTwoCount ? 3 - pair.Value
                        : pair.Value;
            }
            // Grudge-free cats join in id order, and each one sees the choices made before her.
            foreach (HelperState h in group)
                if (!sides.ContainsKey(h.Id))
                    sides[h.Id] = PreferredSide(s, r, h.Id, sides);

            // A lopsided cut is no division.
            if (sides.Count(delegate(KeyValuePair<int, int> p)
                    { return p.Value == 1; }) < 2
                || sides.Count(delegate(KeyValuePair<int, int> p)
                    { return p.Value == 2; }) < 2
                || Crossing(s, r, sides) < r.Social.FenceGrudgePairs)
                return null;
            return sides;
        }

        // The centre of a cat's home: the house when she has none, where
        // she stands when her hut is gone.
        public static Vec2 HomeCentre(FarmState s, FarmRules r, HelperState h)
        {
            if (h.Home == 0) return r.Places.House.ToVec2();
            BuildingState home = s.Buildings.Find(
                delegate(BuildingState b) { return b.Id == h.Home && FarmHomes.IsHut(b); });
            if (home == null) return h.Position;
            // The centre of a hut of width w runs from the origin to w - 1. A 3×2 hut at (10, 4)
            // centres on (11, 4.5).
            return home.Origin + new Vec2((home.Width(r) - 1) * 0.5f,
                (home.Height(r) - 1) * 0.5f);
        }

        // The line between the two side groups' home centroids, rounded to
        // the nearest whole tile, across the axis where they lie further
        // apart.  If side one lies on the high side, the sides are swapped
        // so that side one is low.
        public static FenceState Layout(FarmState s, FarmRules r,
            SortedDictionary<int, int> sides)
        {
            Vec2[] centroid = new Vec2[2];
            int[] count = new int[2];
            foreach (HelperState h in s.Helpers)
            {
                int side;
                if (sides.TryGetValue(h.Id, out side))
                { centroid[side - 1] += HomeCentre(s, r, h); count[side - 1]++; }
            }
            // Split guarantees at least two cats per side, so neither count is zero.
            for (int i = 0; i < 2; i++) centroid[i] *= 1f / count[i];
            // On equal gaps the "z" axis is chosen.
            bool x = Math.Abs(centroid[0].X - centroid[1].X)
                > Math.Abs(centroid[0].Y - centroid[1].Y);
            float low = x ? centroid[0].X : centroid[0].Y;
            float high = x ? centroid[1].X : centroid[1].Y;
            if (low > high)
                foreach (int id in sides.Keys.ToArray()) sides[id] = 3 - sides[id];
            return new FenceState
            {
                Axis = x ? "x" : "z",
                Line = Math.Max(0, Math.Min((x ? s.Width : s.Height) - 1,
                    (int)Math.Floor((low + high) * 0.5 + 0.5))),
                SideOf = sides,
            };
        }

        internal static void Validate(FarmState s)
        {
            FenceState f = s.Fence;
            // Every SideOf key must be an existing non-visitor helper with a nonzero id, on side 1
            // or 2. Waiting entries must be valid cell indices.
            FarmRules.Require(f == null || (
                (f.Axis == "x" || f.Axis == "z") && f.Line >= 0
                && f.Line < (f.Axis == "x" ? s.Width : s.Height)
                && f.CalmDays >= 0 && f.Waiting != null
                && f.Waiting.All(delegate(int i) { return i >= 0 && i < s.Cells.Count; })
                && f.SideOf != null && f.SideOf.All(delegate(KeyValuePair<int, int> p)
                    { return (p.Value == 1 || p.Value == 2)
                        && s.Helpers.Any(delegate(HelperState h)
                            { return h.Id == p.Key && h.Id != 0 && !h.Visitor; }); })),
                "Invalid fence.");
        }
    }
}
