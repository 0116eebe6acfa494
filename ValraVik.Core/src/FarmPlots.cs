using System;
using System.Collections.Generic;

namespace ValraVik.Core;

/// <summary>
/// Plot placement and farm routes. A candidate digs out its whole footprint,
/// then a walking ring around the plot is paved, plus a short connecting
/// route back to the existing paths when the ring does not already touch one.
/// </summary>
public static class FarmPlots
{
    /// <summary>
    /// Candidate plot shapes. Larger ones need a higher tier, see <see cref="MinTier"/>.
    /// </summary>
    public static readonly (int, int)[] Shapes =
    {
        (3, 3), (4, 3), (3, 4), (5, 4), (4, 5), (5, 5),
        (6, 4), (4, 6), (3, 6), (6, 3), (3, 5), (5, 3),
        (3, 2), (2, 3), (4, 2), (2, 4),
    };

    /// <summary>
    /// 5x5 needs tier 2, other shapes whose short side is at least 4 need tier 1, and the rest need
    /// tier 0, so 6x3 is tier 0.
    /// </summary>
    public static int MinTier(int w, int h) => w == 5 && h == 5 ? 2 : Math.Min(w, h) < 4 ? 0 : 1;

    public static IEnumerable<(int x, int y)> Cells(int x, int y, int w, int h)
    {
        for (int cy = y; cy < y + h; cy++)
        {
            for (int cx = x; cx < x + w; cx++)
                yield return (cx, cy);
        }
    }

    /// <summary>
    /// The top and bottom rows include the corners and the sides do not, so each cell comes once:
    /// 2(w + 2) + 2h cells, which is 16 for 3x3.
    /// </summary>
    public static IEnumerable<(int x, int y)> Ring(int x, int y, int w, int h)
    {
        for (int cx = x - 1; cx <= x + w; cx++)
        {
            yield return (cx, y - 1);
            yield return (cx, y + h);
        }
        for (int cy = y; cy < y + h; cy++)
        {
            yield return (x - 1, cy);
            yield return (x + w, cy);
        }
    }

    /// <summary>
    /// True when a new plot faces an existing one exactly <paramref name="gap"/>
    /// tiles away across an overlapping edge.
    /// </summary>
    private static bool Separated(PlotState a, int x, int y, int w, int h, int gap)
        => (a.X + a.W + gap == x || x + w + gap == a.X) && a.Y < y + h && y < a.Y + a.H
        || (a.Y + a.H + gap == y || y + h + gap == a.Y) && a.X < x + w && x < a.X + a.W;

    /// <summary>
    /// A gap of 1 leaves one tile between the plots, the row their rings share.
    /// </summary>
    public static bool SharedEdge(PlotState a, int x, int y, int w, int h) => Separated(a, x, y, w, h, 1);

    /// <summary>True when the new plot sits two tiles away from any existing plot along an edge.</summary>
    public static bool DoubleRow(IReadOnlyList<PlotState> plots, int x, int y, int w, int h)
    {
        for (int i = 0; i < plots.Count; i++)
            if (Separated(plots[i], x, y, w, h, 2)) return true;
        return false;
    }

    /// <summary>
    /// True when the new paths would complete a 2x2 square of path.
    /// </summary>
    public static bool MakesSolidSquare(Func<int, int, bool> isPath, IEnumerable<(int x, int y)> newPaths)
    {
        HashSet<(int x, int y)> added = new(newPaths);

        bool Path(int x, int y) => added.Contains((x, y)) || isPath(x, y);

        // Only squares containing a new path are checked, four per cell. Solid squares already
        // present elsewhere do not count.
        foreach ((int x, int y) in added)
        {
            for (int sy = y - 1; sy <= y; sy++)
            {
                for (int sx = x - 1; sx <= x; sx++)
                {
                    if (Path(sx, sy) && Path(sx + 1, sy) && Path(sx, sy + 1) && Path(sx + 1, sy + 1))
                        return true;
                }
            }
        }
        return false;
    }

    public static PlotCandidate Propose(FarmState s, FarmRules r, PlotQuery q) => new Search(s, r, q).Run();

    /// <summary>
    /// One scan over the whole field. Its buffers are reused for every
    /// candidate, so no route or bounds query allocates again.
    /// </summary>
    private sealed class Search
    {
        private readonly PlotQuery query;
        private readonly IReadOnlyList<PlotState> plots;
        private readonly int width, height;
        private readonly bool[] path, beds, ring, grow, claimed;
        private readonly int[] walk, queue, seen, parent, depth, routeClearing;
        private readonly int[] added, paving, connector;
        private int stamp, ringCount, pavingCount;

        public Search(FarmState s, FarmRules r, PlotQuery q)
        {
            query = q;
            plots = q.Replacing == null ? q.Plots ?? Array.Empty<PlotState>() : new List<PlotState>(q.Plots ?? Array.Empty<PlotState>()).FindAll(p => p != q.Replacing);
            width = s.Width;
            height = s.Height;
            int count = width * height;
            path = new bool[count];
            beds = new bool[count];
            ring = new bool[count];
            grow = new bool[count];
            claimed = new bool[count];
            walk = new int[count];
            queue = new int[count];
            seen = new int[count];
            parent = new int[count];
            depth = new int[count];
            routeClearing = new int[count];
            added = new int[count];
            paving = new int[count];
            connector = new int[6];
            bool[] keepout = new bool[count];
            bool[] nearby = new bool[count];
            for (int i = 0; i < plots.Count; i++)
            {
                PlotState p = plots[i];
                if (p == q.Replacing) continue;
                // Marks the plot and its one-tile ring as nearby, clamped to the grid. Only the
                // plot's own cells become keepout.
                for (int y = Math.Max(0, p.Y - 1); y <= Math.Min(height - 1, p.Y + p.H); y++)
                {
                    for (int x = Math.Max(0, p.X - 1); x <= Math.Min(width - 1, p.X + p.W); x++)
                    {
                        int cell = y * width + x;
                        nearby[cell] = true;
                        keepout[cell] = p.Contains(x, y) || keepout[cell];
                    }
                }
            }

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = y * width + x;
                    CellState c = s.Cells[i];
                    // Paths listed in ReclaimPaths are treated as free ground.
                    path[i] = c.Path && (q.ReclaimPaths == null || !q.ReclaimPaths.Contains(i));
                    claimed[i] = c.Land == Land.Claimed;
                    // path and claimed are set before this skip, so existing paths in the border
                    // or outside the parcel still count for routing and squares.
                    if (r.InBorder(x, y) || !FarmLand.InParcel(s, x, y) || keepout[i]) continue;
                    bool clear = c.Land == Land.Clear || claimed[i];
                    bool floor = clear && !path[i]
                        && (!c.BuildingId.HasValue || (q.ReclaimPaths != null && q.ReclaimPaths.Contains(i)))
                        && (c.Crop == null || (q.Replacing?.Contains(x, y) ?? false) || (q.Gardens != null && q.Gardens.Contains(i)))
                        && c.ZoneId < 0 && !s.PlayerRemoved.Contains(i)
                        && (q.Allowed == null || q.Allowed(x, y));
                    ring[i] = path[i] || floor;
                    // Ground inside or next to an existing plot never holds a new footprint or
                    // connector, though it may still carry the ring.
                    grow[i] = floor && !nearby[i];
                    beds[i] = grow[i] && FarmPlan.CellRole(r, x, y) == "fields";
                }
            }

            // 10000 marks a cell as unreached. If the gate tile is not a path, every walk stays
            // 10000.
            for (int i = 0; i < count; i++) walk[i] = 10000;
            PlacePosition gate = r.Places.Storage;
            // The gate is the tile just above the storage, in its middle column, left of centre on
            // even widths: MinX 4 and W 4 give x 5.
            int gateX = gate.MinX + (gate.W - 1) / 2;
            int gateY = gate.MinY - 1;
            int front = 0, back = 0;
            if (s.InBounds(gateX, gateY) && path[gateY * width + gateX])
            {
                int start = gateY * width + gateX;
                walk[start] = 0;
                queue[back++] = start;
            }
            while (front < back)
            {
                int cur = queue[front++];
                for (int d = 0; d < 4; d++)
                {
                    int n = Neighbour(cur, d);
                    if (n < 0 || !path[n] || walk[n] != 10000) continue;
                    walk[n] = walk[cur] + 1;
                    queue[back++] = n;
                }
            }
        }

        /// <summary>
        /// d from 0 to 3 means left, right, up, down, and -1 means off the grid.
        /// </summary>
        private int Neighbour(int i, int d)
        {
            int x = i % width, y = i / width;
            return d == 0 ? (x > 0 ? i - 1 : -1)
                : d == 1 ? (x + 1 < width ? i + 1 : -1)
                : d == 2 ? (y > 0 ? i - width : -1)
                : (y + 1 < height ? i + width : -1);
        }

        /// <summary>
        /// Tentative paving for the current candidate carries the current stamp, so raising the
        /// stamp drops all earlier marks without clearing the array.
        /// </summary>
        private bool Path(int i) => path[i] || added[i] == stamp;

        private bool Solid(int i)
        {
            int x = i % width, y = i / width;
            // Only 2x2 squares that lie wholly inside the grid and include cell i are checked.
            for (int sy = Math.Max(0, y - 1); sy <= y && sy + 1 < height; sy++)
            {
                for (int sx = Math.Max(0, x - 1); sx <= x && sx + 1 < width; sx++)
                {
                    int a = sy * width + sx;
                    if (Path(a) && Path(a + 1) && Path(a + width) && Path(a + width + 1)) return true;
                }
            }
            return false;
        }

        private bool RingCell(int i)
        {
            if (!ring[i]) return false;
            if (!path[i])
            {
                added[i] = stamp;
                paving[pavingCount++] = i;
            }
            return true;
        }

        /// <summary>Check the footprint is all bed ground and pave the ring around it.</summary>
        private bool Rectangle(int x, int y, int w, int h, out int clearing)
        {
            clearing = 0;
            pavingCount = 0;
            for (int cy = y; cy < y + h; cy++)
            {
                for (int cx = x; cx < x + w; cx++)
                {
                    int i = cy * width + cx;
                    if (!beds[i]) return false;
                    if (claimed[i]) clearing++;
                }
            }
            for (int cx = x - 1; cx <= x + w; cx++)
            {
                // Ring indices stay in the grid because Run keeps x and y at least 1, and x + w
                // and y + h inside the bounds.
                if (!RingCell((y - 1) * width + cx) || !RingCell((y + h) * width + cx)) return false;
            }
            for (int cy = y; cy < y + h; cy++)
            {
                if (!RingCell(cy * width + x - 1) || !RingCell(cy * width + x + w)) return false;
            }
            // paving[0..ringCount) is the ring, and Connect appends the connector after it.
            ringCount = pavingCount;
            for (int i = 0; i < ringCount; i++)
            {
                // Checked only once the whole ring is marked, so squares made by ring cells
                // together with existing paths count.
                if (Solid(paving[i])) return false;
                if (claimed[paving[i]]) clearing++;
            }
            return true;
        }

        private bool SafeStep(int from, int next)
        {
            // Tentatively pave the route through next; next must not complete a 2x2 square.
            int count = 0;
            connector[count++] = next;
            added[next] = stamp;
            // The walk stops before the root ring cell, which Rectangle has already marked.
            for (int i = from; parent[i] >= 0; i = parent[i])
            {
                connector[count++] = i;
                added[i] = stamp;
            }
            bool safe = !Solid(next);
            // The chain never holds ring cells, since those stay at depth 0, so resetting to 0
            // leaves the ring's own marks.
            for (int i = 0; i < count; i++) added[connector[i]] = 0;
            return safe;
        }

        private bool Connect(int x, int y, int w, int h, out int distance, out int clearing)
        {
            int front = 0, back = 0;
            distance = 10000;
            clearing = 0;
            bool reached = false;
            for (int cy = y - 1; cy <= y + h; cy++)
            {
                for (int cx = x - 1; cx <= x + w; cx++)
                {
                    if (cx >= x && cx < x + w && cy >= y && cy < y + h) continue;
                    int i = cy * width + cx;
                    seen[i] = stamp;
                    parent[i] = -1;
                    depth[i] = 0;
                    routeClearing[i] = 0;
                    queue[back++] = i;
                    if (path[i])
                    {
                        reached = true;
                        distance = Math.Min(distance, walk[i]);
                    }
                    for (int d = 0; d < 4; d++)
                    {
                        int n = Neighbour(i, d);
                        if (n >= 0 && path[n])
                        {
                            reached = true;
                            distance = Math.Min(distance, walk[n]);
                        }
                    }
                }
            }
            // A ring that already touches a path needs no connector. Distance is then the walk of
            // the nearest such path.
            if (reached) return true;

            // Search outward from the ring over bed ground, at most six steps,
            // for a safe route to any existing path.
            int limit = 7;
            // Ring cells are the seeds at depth 0. Because limit starts at 7, the first safe route
            // of up to six cells always wins.
            while (front < back)
            {
                int cur = queue[front++];
                for (int d = 0; d < 4; d++)
                {
                    int next = Neighbour(cur, d);
                    if (next < 0) continue;
                    if (path[next])
                    {
                        // Skip paths farther from storage than the current best, or equally far
                        // when this route is already longer than the best one.
                        if (walk[next] > distance || (walk[next] == distance && depth[cur] > limit)) continue;
                        int length = 0, cleared = 0;
                        for (int i = cur; parent[i] >= 0; i = parent[i])
                        {
                            connector[length++] = i;
                            added[i] = stamp;
                            if (claimed[i]) cleared++;
                        }
                        bool runsSolid = false;
                        for (int i = 0; i < length; i++)
                        {
                            if (!Solid(connector[i])) continue;
                            runsSolid = true;
                            break;
                        }
                        // A route wins when it reaches a path nearer the storage,
                        // is shorter, or needs less clearing.
                        if (!runsSolid && (walk[next] < distance || length < limit || cleared < clearing))
                        {
                            reached = true;
                            distance = walk[next];
                            limit = length;
                            clearing = cleared;
                            // Cut paving back to the ring so the new connector replaces any
                            // earlier one.
                            pavingCount = ringCount;
                            for (int i = 0; i < length; i++) paving[pavingCount++] = connector[i];
                        }
                        for (int i = 0; i < length; i++) added[connector[i]] = 0;
                        continue;
                    }
                    int nx = next % width;
                    int ny = next / width;
                    // Connectors stay on grow ground outside the footprint and stop at six cells.
                    if (depth[cur] == 6 || !grow[next] || (nx >= x && nx < x + w && ny >= y && ny < y + h)) continue;
                    bool found = seen[next] == stamp;
                    int nextDepth = depth[cur] + 1;
                    int nextCleared = routeClearing[cur] + (claimed[next] ? 1 : 0);
                    // A seen cell is revisited only at the same depth with strictly less clearing,
                    // which re-parents it onto a cheaper route. Ring seeds at depth 0 are never
                    // re-entered.
                    if (found && (depth[next] != nextDepth || routeClearing[next] <= nextCleared)) continue;
                    if (!SafeStep(cur, next)) continue;
                    if (!found) queue[back++] = next;
                    seen[next] = stamp;
                    parent[next] = cur;
                    depth[next] = nextDepth;
                    routeClearing[next] = nextCleared;
                }
            }
            return reached;
        }

        public PlotCandidate Run()
        {
            PlotCandidate best = null;
            (int route, int waste, int lotCount, int perimeter, int cost, uint hash) bestKey = default;

            foreach ((int w, int h) in FarmPlots.Shapes)
            {
                if (FarmPlots.MinTier(w, h) > query.Tier) continue;
                if (query.Shape != null && !query.Shape(w, h)) continue;
                int lots = 0;
                for (int i = 0; i < plots.Count; i++)
                    if (plots[i].W == w && plots[i].H == h) lots++;

                // These bounds leave a one-tile margin on every side for the ring.
                for (int y = 1; y + h < height; y++)
                {
                    for (int x = 1; x + w < width; x++)
                    {
                        // Invalidates every added and seen mark left by the previous candidate.
                        stamp++;
                        PlotState r = query.Replacing;
                        // A replacement must have more cells than the old plot's Beds and cover
                        // its whole rectangle.
                        if (r != null && (w * h <= r.Beds || x > r.X || y > r.Y || x + w < r.X + r.W || y + h < r.Y + r.H)) continue;
                        if (!Rectangle(x, y, w, h, out int clearing)) continue;
                        if (FarmPlots.DoubleRow(plots, x, y, w, h)) continue;

                        int neighbours = 0;
                        for (int i = 0; i < plots.Count; i++)
                        {
                            if (plots[i].W == w && plots[i].H == h && FarmPlots.SharedEdge(plots[i], x, y, w, h)) neighbours++;
                        }
                        // At most one same-shape plot may share a ring row with the new one.
                        if (neighbours >= 2) continue;

                        if (!Connect(x, y, w, h, out int distance, out int cost)) continue;
                        // Total clearing counts claimed cells in the footprint, the ring and the
                        // connector.
                        cost += clearing;
                        (int route, int waste, int lotCount, int perimeter, int cost, uint hash) key = (
                            distance,
                            Math.Abs(w * h - query.WantedBeds),
                            lots,
                            pavingCount,
                            cost,
                            FarmPlots.Hash(query.Seed, x, y, w, h)
                        );
                        // Tuples compare element by element. Route distance to storage decides
                        // first, then mismatch with WantedBeds, then how many plots already have
                        // this shape, then paving, clearing and hash. A distance of 3 beats 4
                        // whatever the rest, and on a full tie the earlier candidate stays.
                        if (best != null && key.CompareTo(bestKey) >= 0) continue;

                        bestKey = key;
                        // One candidate object is reused. NewPaths is copied because the next
                        // candidate overwrites paving.
                        best = best ?? new PlotCandidate { NewPaths = new List<int>(paving.Length) };
                        best.X = x;
                        best.Y = y;
                        best.W = w;
                        best.H = h;
                        best.Clearing = cost;
                        best.NewPaths.Clear();
                        for (int i = 0; i < pavingCount; i++) best.NewPaths.Add(paving[i]);
                    }
                }
            }
            return best;
        }
    }

    /// <summary>
    /// Stable tie-break between otherwise equal candidates.
    /// </summary>
    private static uint Hash(int seed, int x, int y, int w, int h) => Mix(Mix(Mix(Mix(Mix(2166136261, seed), x), y), w), h);

    /// <summary>
    /// FNV-1a over the four bytes of value, low byte first. The uint multiply wraps.
    /// </summary>
    private static uint Mix(uint hash, int value)
    {
        for (int i = 0; i < 32; i += 8)
        {
            hash ^= (uint)((value >> i) & 0xff);
            hash *= 16777619;
        }
        return hash;
    }
}
