using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraVik.Core
{
    /// <summary>Cell index of crop plots.</summary>
    public static class FarmPlotIndex
    {
        /// <summary>
        /// Returns null for off-grid cells instead of letting y * Width + x wrap into a
        /// neighbouring row.
        /// </summary>
        public static PlotState At(FarmState s, int x, int y)
        {
            if (!s.InBounds(x, y)) return null;
            return At(s, y * s.Width + x);
        }

        public static PlotState At(FarmState s, int index)
        {
            if (index < 0 || index >= s.Cells.Count) return null;
            var map = Map(s);
            var plot = map[index];
            return plot >= 0 ? s.Plots[plot] : null;
        }

        public static PlotState Find(FarmState s, int id) => s.Plots.Find(p => p.Id == id);

        public static bool OverlapsLot(FarmState s, FarmRules r, int lot)
        {
            foreach (var (x, y) in FarmPlan.LotCells(r, lot))
                if (At(s, x, y) != null) return true;
            return false;
        }

        /// <summary>
        /// Cached cell-to-plot lookup. Each entry holds a position in s.Plots (not an Id), or -1
        /// when the cell is free. The cache is rebuilt whenever PlotsVersion has moved or the cell
        /// count changed. So any edit to s.Plots or to a plot's rectangle must go through Add,
        /// Remove or Changed, or At returns stale plots.
        /// </summary>
        private static int[] Map(FarmState s)
        {
            if (s.PlotMap != null && s.PlotMapVersion == s.PlotsVersion
                                  && s.PlotMap.Length == s.Cells.Count)
                return s.PlotMap;
            // Reuses the old array when the size still fits, to avoid a fresh allocation on every
            // rebuild.
            var map = s.PlotMap != null && s.PlotMap.Length == s.Cells.Count
                ? s.PlotMap
                : new int[s.Cells.Count];
            for (var i = 0; i < map.Length; i++) map[i] = -1;
            // Where plots overlap, the later list position wins. Cells outside the grid are
            // skipped.
            for (var p = 0; p < s.Plots.Count; p++)
            {
                var plot = s.Plots[p];
                for (var y = plot.Y; y < plot.Y + plot.H; y++)
                    for (var x = plot.X; x < plot.X + plot.W; x++)
                        if (s.InBounds(x, y)) map[y * s.Width + x] = p;
            }
            s.PlotMap = map;
            s.PlotMapVersion = s.PlotsVersion;
            return map;
        }

        public static PlotState Add(
            FarmState s, int x, int y, int w, int h, string seed, bool flower = false)
        {
            var plot = new PlotState
            {
                Id = s.NextPlotId++, X = x, Y = y, W = w, H = h,
                Seed = seed, Flower = flower
            };
            s.Plots.Add(plot);
            // Invalidates the lookup; list positions after this one may also differ.
            s.PlotsVersion++;
            return plot;
        }

        public static void Remove(FarmState s, PlotState p)
        {
            // A plot not in the list leaves the version alone, so the lookup is not rebuilt for
            // nothing.
            if (!s.Plots.Remove(p)) return;
            s.PlotsVersion++;
        }

        public static void Changed(FarmState s) => s.PlotsVersion++;

        /// <summary>In-bounds ring cells around a plot that no other plot's
        /// surrounding ring touches.</summary>
        public static List<int> PrivateRing(FarmState s, PlotState p)
        {
            var ring = new List<int>();
            foreach (var (x, y) in FarmPlots.Ring(p.X, p.Y, p.W, p.H))
            {
                if (!s.InBounds(x, y)) continue;
                var touched = false;
                foreach (var o in s.Plots)
                {
                    if (o == p) continue;
                    // This tests the other plot's rectangle grown by one cell on every side. For
                    // example, o.X = 5 and o.W = 2 cover x 4..7, so a diagonal touch also excludes
                    // the cell.
                    if (x >= o.X - 1 && x <= o.X + o.W && y >= o.Y - 1
                        && y <= o.Y + o.H)
                    {
                        touched = true;
                        break;
                    }
                }
                if (!touched) ring.Add(y * s.Width + x);
            }
            return ring;
        }

        internal static void Migrate(FarmState s, FarmRules r)
        {
            FarmRules.Require(s.Plots != null, "Missing plot state.");
            FarmRules.Require(s.Plots.TrueForAll(p => p != null), "Invalid plot.");
            // Raises NextPlotId above every stored Id, so plots added below, and later, cannot
            // repeat an Id.
            if (s.NextPlotId < 1) s.NextPlotId = 1;
            foreach (var p in s.Plots)
                if (p.Id >= s.NextPlotId) s.NextPlotId = p.Id + 1;
            List<int> moved = null;
            // A lot's interior is one cell smaller than LotSize; the remaining cell is the shared
            // avenue.
            var beds = r.Plan.LotSize - 1;
            foreach (var pair in s.Lots)
            {
                var lot = pair.Value;
                if (!lot.Open || lot.Legacy || !FarmPlan.Exists(r, pair.Key)
                    || FarmPlan.Role(r, pair.Key) != "fields") continue;
                // A lot key is the index of its top-left interior cell, so it decodes to the
                // plot's origin.
                Add(s, pair.Key % s.Width, pair.Key / s.Width, beds, beds,
                    lot.Seed, lot.Flower);
                (moved ?? (moved = new List<int>())).Add(pair.Key);
            }
            // Removal waits until enumeration ends, because changing a Dictionary while
            // enumerating it throws.
            if (moved != null)
                foreach (var key in moved) s.Lots.Remove(key);
            if (moved != null) s.PlotsVersion++;
        }

        internal static void Validate(FarmState s, FarmRules r)
        {
            FarmRules.Require(s.Plots != null && s.NextPlotId > 0
                && s.Gardens != null && s.PlotClearing != null
                && s.PlotLandPurchases >= -1
                && s.PlotLandPurchases <= s.ParcelPurchases, "Invalid plot state.");
            foreach (var cell in s.Gardens)
                FarmRules.Require(cell >= 0 && cell < s.Cells.Count, "Invalid garden.");
            foreach (var cell in s.PlotClearing)
                FarmRules.Require(cell >= 0 && cell < s.Cells.Count,
                    "Invalid plot clearing.");
            var ids = new HashSet<int>();
            var cells = new HashSet<int>();
            foreach (var p in s.Plots)
            {
                // Id < NextPlotId keeps the next Add from reusing a stored Id. Both corners in
                // bounds means the whole rectangle is in bounds.
                FarmRules.Require(p != null && p.Id > 0 && p.Id < s.NextPlotId
                    && ids.Add(p.Id) && p.W >= 1 && p.H >= 1
                    && p.W <= 8 && p.H <= 8
                    && s.InBounds(p.X, p.Y) && s.InBounds(p.X + p.W - 1, p.Y + p.H - 1)
                    && (p.Seed == null || r.Crop(p.Seed) != null), "Invalid plot.");
                // Every covered cell may be claimed by one plot only.
                for (var y = p.Y; y < p.Y + p.H; y++)
                    for (var x = p.X; x < p.X + p.W; x++)
                        FarmRules.Require(cells.Add(y * s.Width + x), "Overlapping plots.");
                FarmRules.Require(p.Paths != null && p.Paths.TrueForAll(c => c >= 0 && c < s.Cells.Count),
                    "Invalid plot paths.");
                if (p.Replacement == null) continue;
                var replace = p.Replacement;
                // A replacement is allowed only on a retiring, non-flower plot. It must fully
                // enclose the old rectangle and hold strictly more beds. For example, a 2x3 plot
                // (6 beds) may grow into a 3x3 (9).
                FarmRules.Require(p.Retiring && !p.Flower
                    && replace.W > 0 && replace.H > 0 && replace.W <= 8 && replace.H <= 8
                    && replace.X <= p.X && replace.Y <= p.Y
                    && replace.X + replace.W >= p.X + p.W
                    && replace.Y + replace.H >= p.Y + p.H
                    && replace.W * replace.H > p.Beds
                    && s.InBounds(replace.X, replace.Y)
                    && s.InBounds(replace.X + replace.W - 1, replace.Y + replace.H - 1)
                    && replace.Paths != null && replace.Clear != null
                    && replace.Paths.TrueForAll(c => c >= 0 && c < s.Cells.Count)
                    && replace.Clear.TrueForAll(c => c >= 0 && c < s.Cells.Count),
                    "Invalid plot replacement.");
            }
        }
    }

    /// <summary>A rectangular crop plot.</summary>
    public sealed class PlotState
    {
        /// <summary>
        /// JSON that lacks any of the rectangle fields fails to deserialize rather than defaulting
        /// to zero.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(Required = Newtonsoft.Json.Required.Always)]
        public int Id;

        [Newtonsoft.Json.JsonProperty(Required = Newtonsoft.Json.Required.Always)]
        public int X;

        [Newtonsoft.Json.JsonProperty(Required = Newtonsoft.Json.Required.Always)]
        public int Y;

        [Newtonsoft.Json.JsonProperty(Required = Newtonsoft.Json.Required.Always)]
        public int W;

        [Newtonsoft.Json.JsonProperty(Required = Newtonsoft.Json.Required.Always)]
        public int H;

        public string Seed;
        public bool Flower;
        public bool Retiring;

        /// <summary>Larger successor of a retiring plot.</summary>
        public PlotReplacement Replacement;
        public int EquipmentCell = -1;
        public List<int> Paths = new List<int>();

        /// <summary>
        /// Half-open: X + W and Y + H are outside the plot.
        /// </summary>
        public bool Contains(int x, int y) =>
            x >= X && y >= Y && x < X + W && y < Y + H;

        /// <summary>
        /// Derived from W and H, so it is never written to or read from JSON.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public int Beds => W * H;
    }

    /// <summary>Larger rectangle that replaces a retiring plot.</summary>
    public sealed class PlotReplacement
    {
        public int X, Y, W, H;
        public List<int> Paths = new List<int>();
        public List<int> Clear = new List<int>();
    }

    /// <summary>A request for a plot placement.</summary>
    public sealed class PlotQuery
    {
        public int Tier;
        public int WantedBeds;
        public int Seed;
        public Func<int, int, bool> Allowed;
        public Func<int, int, bool> Shape;
        public PlotState Replacing;
        public ISet<int> ReclaimPaths;
        public ISet<int> Gardens;
        public IReadOnlyList<PlotState> Plots = Array.Empty<PlotState>();
    }

    /// <summary>A candidate rectangle plus its new paths.</summary>
    public sealed class PlotCandidate
    {
        public int X, Y, W, H, Clearing;
        public List<int> NewPaths;
    }
}
