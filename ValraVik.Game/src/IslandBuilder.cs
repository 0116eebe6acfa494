using ValraVik.Core;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValraVik.Game
{
    public static class IslandBuilder
    {
        /// <summary>
        /// Sample spacing of the distance field, in grid units.
        /// </summary>
        const float Step = .25f;

        public static IslandGeometry Build(IEnumerable<Vector2Int> included, float margin, GridRules grid, int seed)
        {
            if (grid == null || grid.CellSize <= 0) throw new ArgumentException("Invalid island scale.");
            // Converts the world margin to grid units while keeping half a cell fixed. For
            // example, margin 1.5 with CellSize 2 gives .5 + 1 / 2 = 1.0. A margin below .5 stays
            // below .5 and is rejected downstream.
            return BuildContour(included, .5f + (margin - .5f) / grid.CellSize, grid, seed);
        }

        /// <summary>Rectangular island covering the whole grid: a flat top only, with empty soil and underside meshes.</summary>
        public static IslandGeometry BuildRectangle(GridRules grid, float margin)
        {
            if (grid == null || grid.Width < 1 || grid.Height < 1 || grid.CellSize <= 0 || margin < .5f)
                throw new ArgumentException("Invalid island grid/margin.");
            float inset = .5f + (margin - .5f) / grid.CellSize;
            var local = new List<Vector2>
            {
                new Vector2(-.5f - inset, -.5f - inset), new Vector2(-.5f - inset, grid.Height - .5f + inset),
                new Vector2(grid.Width - .5f + inset, grid.Height - .5f + inset), new Vector2(grid.Width - .5f + inset, -.5f - inset)
            };
            if (Area(local) < 0) local.Reverse();
            var outline = new List<Vector2>(local.Count);
            foreach (var point in local) { var v = grid.ToWorld(point.x, point.y); outline.Add(new Vector2(v.X, v.Y)); }
            var closed = new List<Vector2>(outline) { outline[0] };
            var top = new IslandMesh { Vertices = new Vector3[outline.Count], UV = outline.ToArray(), Triangles = Triangulate(outline) };
            for (int i = 0; i < outline.Count; i++) { top.Vertices[i] = new Vector3(outline[i].x, 0, outline[i].y); top.UV[i] /= 2.5f; }
            // Soil and Underside share this one empty mesh instance.
            var empty = new IslandMesh { Vertices = Array.Empty<Vector3>(), UV = Array.Empty<Vector2>(), Triangles = Array.Empty<int>(), Rings = Array.Empty<int[]>() };
            return new IslandGeometry { Outline = closed.ToArray(), Top = top, Soil = empty, Underside = empty };
        }

        static IslandGeometry BuildContour(IEnumerable<Vector2Int> included, float margin, GridRules grid, int seed)
        {
            if (grid == null || grid.Width < 1 || grid.Height < 1 || margin < .5f) throw new ArgumentException("Invalid island grid/margin.");
            var occupied = new HashSet<Vector2Int>(included);
            if (occupied.Count == 0) throw new ArgumentException("An island needs at least one cell.");
            var cells = new List<Vector2Int>(occupied);
            // Sorting by row, then column, makes the result independent of input order and makes
            // cells[0] the lowest-row, leftmost cell.
            cells.Sort((a, b) => a.y == b.y ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
            float minX = cells[0].x, maxX = minX, minZ = cells[0].y, maxZ = minZ;
            foreach (var c in cells) { minX = Math.Min(minX, c.x); maxX = Math.Max(maxX, c.x); minZ = Math.Min(minZ, c.y); maxZ = Math.Max(maxZ, c.y); }
            // The padding is at least margin + 1 beyond every cell. Border samples are therefore
            // at most -1 + .055 and always outside, so every contour closes within the field.
            float pad = (float)Math.Ceiling(margin + 1);
            minX -= pad; minZ -= pad; maxX += pad; maxZ += pad;
            int nx = (int)Math.Ceiling((maxX - minX) / Step) + 1, nz = (int)Math.Ceiling((maxZ - minZ) / Step) + 1;
            float[] field = new float[nx * nz];
            for (int z = 0; z < nz; z++)
                for (int x = 0; x < nx; x++)
                {
                    var p = new Vector2(minX + x * Step, minZ + z * Step);
                    float best = float.MaxValue;
                    foreach (var c in cells) best = Math.Min(best, (p - new Vector2(c.x, c.y)).magnitude);
                    // The field is positive inside, and its zero level lies at distance margin
                    // from the nearest cell centre, shifted by noise of at most ±.055.
                    field[z * nx + x] = margin - best + Noise(p.x, p.y, seed) * .055f;
                }
            var points = new List<Vector2>();
            var edgePoints = new Dictionary<long, int>();
            var links = new Dictionary<int, List<int>>();
            int Point(int x, int z, int nx2, int nz2)
            {
                int a = z * nx + x, b = nz2 * nx + nx2;
                // The key is symmetric in the two sample indices, so the two squares sharing an
                // edge reuse one crossing point. Each point then ends up with exactly two links,
                // which the loop walk relies on.
                var key = ((long)Math.Min(a, b) << 32) | (uint)Math.Max(a, b);
                if (edgePoints.TryGetValue(key, out var existing)) return existing;
                // This is linear interpolation to the zero crossing. With field values .3 and -.1
                // it gives f = .3 / .4 = .75 of the way toward b. The signs differ, so the
                // denominator is never zero.
                float f = field[a] / (field[a] - field[b]);
                int index = points.Count;
                points.Add(new Vector2(minX + (x + (nx2 - x) * f) * Step, minZ + (z + (nz2 - z) * f) * Step));
                edgePoints.Add(key, index);
                links[index] = new List<int>(2);
                return index;
            }
            void Link(int a, int b) { links[a].Add(b); links[b].Add(a); }
            for (int z = 0; z < nz - 1; z++)
                for (int x = 0; x < nx - 1; x++)
                {
                    int[] corners = { z * nx + x, z * nx + x + 1, (z + 1) * nx + x + 1, (z + 1) * nx + x };
                    var crossings = new List<int>(4);
                    for (int i = 0; i < 4; i++)
                    {
                        int a = corners[i], b = corners[(i + 1) % 4];
                        if ((field[a] > 0) != (field[b] > 0)) crossings.Add(Point(a % nx, a / nx, b % nx, b / nx));
                    }
                    if (crossings.Count == 2) Link(crossings[0], crossings[1]);
                    else if (crossings.Count == 4)
                    {
                        // In a saddle, the sign of the four-corner sum decides whether the
                        // positive corners connect through the centre. It picks which crossing
                        // pairs are linked.
                        if ((field[corners[0]] + field[corners[1]] + field[corners[2]] + field[corners[3]] > 0) == (field[corners[0]] > 0))
                        { Link(crossings[0], crossings[1]); Link(crossings[2], crossings[3]); }
                        else { Link(crossings[0], crossings[3]); Link(crossings[1], crossings[2]); }
                    }
                }
            // The saddle cases can make marching squares produce more than one contour.
            var used = new HashSet<int>();
            var outline = new List<Vector2>();
            for (int start = 0; start < points.Count; start++)
            {
                if (used.Contains(start)) continue;
                var loop = new List<Vector2>();
                int current = start, previous = -1;
                // previous starts at -1, so the first step takes next[0]. After that, the walk
                // always leaves by the link it did not arrive on.
                do { used.Add(current); loop.Add(points[current]); var next = links[current]; int n = next[0] == previous ? next[1] : next[0]; previous = current; current = n; }
                while (current != start);
                // Only the loop with the largest absolute area is kept. Smaller loops from
                // separate clusters or from saddle splits are dropped.
                if (Math.Abs(Area(loop)) > Math.Abs(Area(outline))) outline = loop;
            }
            // If any cell centre falls outside the kept loop, the cells are joined by L-shaped
            // paths of cells from cells[0] (horizontal first, then vertical) and the whole contour
            // is rebuilt from that connected set.
            foreach (var c in cells)
            {
                if (Contains(outline, new Vector2(c.x, c.y))) continue;
                var region = new HashSet<Vector2Int>(cells);
                var from = cells[0];
                foreach (var to in cells)
                {
                    var p = from;
                    while (p.x != to.x) { p.x += Math.Sign(to.x - p.x); region.Add(p); }
                    while (p.y != to.y) { p.y += Math.Sign(to.y - p.y); region.Add(p); }
                }
                return BuildContour(region, region.Count == cells.Count ? margin + .055f : margin, grid, seed);
            }
            // Triangulate only clips ears with a positive cross product, so the outline must have
            // positive area, meaning counter-clockwise in x/y.
            if (Area(outline) < 0) outline.Reverse();
            // Two rounds of corner cutting with weights .75/.25 multiply the point count by four.
            // Step doubles as the .25 weight here, so changing Step also changes the smoothing.
            for (int iteration = 0; iteration < 2; iteration++)
            {
                var curved = new List<Vector2>(outline.Count * 2);
                for (int i = 0; i < outline.Count; i++)
                {
                    var a = outline[i]; var b = outline[(i + 1) % outline.Count];
                    curved.Add(a * .75f + b * Step); curved.Add(a * Step + b * .75f);
                }
                outline = curved;
            }
            for (int i = 0; i < outline.Count; i++) { var v = grid.ToWorld(outline[i].x, outline[i].y); outline[i] = new Vector2(v.X, v.Y); }
            // Outline repeats its first point at the end, while the meshes use the open list.
            var closed = new List<Vector2>(outline) { outline[0] };
            var top = new IslandMesh { Vertices = new Vector3[outline.Count], UV = outline.ToArray(), Triangles = Triangulate(outline) };
            for (int i = 0; i < outline.Count; i++) { top.Vertices[i] = new Vector3(outline[i].x, 0, outline[i].y); top.UV[i] /= 2.5f; }
            var g = new IslandGeometry { Outline = closed.ToArray(), Top = top };
            // The deepest soil ring sits at -1.15, the same height at which the underside begins.
            g.Soil = Rings(outline, new[] { 0f, -.12f, -.48f, -1.15f }, new[] { 1f, 1.008f, .995f, .96f }, seed);
            g.Underside = Underside(outline, seed);
            return g;
        }

        // Deepest point of the island's silhouette — the apex the underside tapers into.
        // Derived purely from the footprint.
        public static float ApexDepth(IReadOnlyList<Vector2> outline)
        {
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (var p in outline) { minX = Math.Min(minX, p.x); maxX = Math.Max(maxX, p.x); minZ = Math.Min(minZ, p.y); maxZ = Math.Max(maxZ, p.y); }
            // The tip hangs deeper for wider footprints. For a 10 × 6 bounding box, the apex is at
            // -(3 + .35 × 6) = -5.1.
            return -(3f + .35f * Math.Min(maxX - minX, maxZ - minZ));
        }

        static IslandMesh Underside(List<Vector2> outline, int seed)
        {
            float apex = ApexDepth(outline);
            // This is the vertical span from the bottom of the soil rings (-1.15) to the apex, for
            // example 3.95 for an apex at -5.1.
            float remaining = -apex - 1.15f;
            float perimeter = 0;
            var centre = Vector2.zero;
            foreach (var p in outline) centre += p;
            centre /= outline.Count;
            for (int i = 0; i < outline.Count; i++)
                perimeter += (outline[(i + 1) % outline.Count] - outline[i]).magnitude;
            // There is one segment per about 1.6 world units and never fewer than 8. A perimeter
            // of 20 gives 13.
            int segments = Math.Max(8, (int)Math.Ceiling(perimeter / 1.6f));
            var top = new Vector2[segments];
            int part = 0;
            float covered = 0;
            for (int i = 0; i < segments; i++)
            {
                float distance = perimeter * i / segments;
                // Resamples the outline evenly by arc length. part is capped at the last index, so
                // the final stretch runs along the closing edge.
                while (part < outline.Count - 1 && covered + (outline[(part + 1) % outline.Count] - outline[part]).magnitude < distance)
                {
                    covered += (outline[(part + 1) % outline.Count] - outline[part]).magnitude;
                    part++;
                }
                top[i] = outline[part] + (outline[(part + 1) % outline.Count] - outline[part]).normalized * (distance - covered);
            }
            var depths = new[] { 0f, .12f, .30f, .52f, .74f, .90f, 1f };
            var scales = new[] { .96f, .93f, .82f, .64f, .43f, .22f, .06f };
            float rx = 0, rz = 0;
            foreach (var p in outline) { rx = Math.Max(rx, Math.Abs(p.x - centre.x)); rz = Math.Max(rz, Math.Abs(p.y - centre.y)); }
            rx *= .92f; rz *= .92f;
            var rings = new Vector3[depths.Length][];
            for (int r = 0; r < rings.Length; r++)
            {
                int count = r == 0 ? outline.Count : segments;
                rings[r] = new Vector3[count];
                // band is the smaller gap to the neighbouring depths, scaled to the underside
                // height, and it caps the wave. With remaining 3.95 and r = 1, band = 3.95 × .12 ≈
                // .47, so the wave is capped at about .14.
                float band = r == 0 ? 0 : remaining * Math.Min(depths[r] - depths[r - 1], r < 6 ? depths[r + 1] - depths[r] : 1f);
                for (int i = 0; i < count; i++)
                {
                    var outer = r == 0 ? outline[i] : top[i];
                    var off = outer - centre;
                    if (r >= 1 && off.sqrMagnitude > 1e-6f)
                    {
                        var dir = off.normalized;
                        float boundary = 1f / (float)Math.Sqrt(dir.x * dir.x / Math.Max(.01f, rx * rx) + dir.y * dir.y / Math.Max(.01f, rz * rz));
                        float progress = Mathf.Clamp01(depths[r] * 1.7f);
                        // Math.Min only ever pulls a point inward toward the ellipse. From depth
                        // .59 on, progress is 1, so the deeper rings sit fully inside it.
                        off = dir * Math.Min(off.magnitude, Mathf.Lerp(off.magnitude, boundary, progress));
                    }
                    float lineOffset = r < 2 || r > 5 ? 0 : (Hash01(i, r, seed) - .5f) * .12f;
                    float size = r == 0 ? 0 : Noise(outer.x * .42f, outer.y * .42f, seed + r * 31) * .14f + lineOffset;
                    var position = centre + off * Math.Max(.02f, Math.Min(1f, scales[r] + size));
                    float wave = r == 0 ? 0 : Noise(outer.x * .53f, outer.y * .53f, seed + r * 53) * Math.Min(.2f, .3f * band);
                    // Every ring stays at least .02 above the apex, so the final fan never folds
                    // upward.
                    float y = Math.Max(apex + .02f, -1.15f - remaining * depths[r] + wave);
                    rings[r][i] = new Vector3(position.x, y, position.y);
                }
            }
            var vertices = new List<Vector3>(); var normals = new List<Vector3>(); var uv = new List<Vector2>(); var colors = new List<Color>();
            var indices = new int[7][];
            void Triangle(Vector3 a, Vector3 b, Vector3 c, int ra, int ia, int rb, int ib, int rc, int ic)
            {
                var normal = Vector3.Cross(b - a, c - a).normalized; int start = vertices.Count;
                // Each ring slot records the first emitted vertex that uses it, for Rings. rc = -1
                // marks the apex, which has no slot.
                if (indices[ra][ia] < 0) indices[ra][ia] = start; if (indices[rb][ib] < 0) indices[rb][ib] = start + 1;
                if (rc >= 0 && indices[rc][ic] < 0) indices[rc][ic] = start + 2;
                foreach (var v in new[] { a, b, c })
                {
                    vertices.Add(v); normals.Add(normal); uv.Add(new Vector2(Math.Abs(normal.z) >= Math.Abs(normal.x) ? v.x : v.z, v.y) / 1.8f);
                    float depth = Mathf.Clamp01((-v.y - 1.15f) / remaining);
                    var soil = new Color(.7254902f, .74509805f, .58431375f);
                    // Over the top 20% of the depth, the colour blends from soil to white, then
                    // darkens to .9 toward the apex.
                    colors.Add(depth < .2f ? Color.Lerp(soil, Color.white, depth / .2f) : Color.white * Mathf.Lerp(1, .9f, (depth - .2f) / .8f));
                }
            }
            for (int r = 0; r < 7; r++) { indices[r] = new int[rings[r].Length]; for (int i = 0; i < indices[r].Length; i++) indices[r][i] = -1; }
            // Zips the original outline (ring 0) to the evenly resampled ring 1. It advances
            // whichever side's next vertex comes earlier as a fraction of the perimeter, giving
            // outline.Count + segments triangles.
            int oi = 0, ti = 0; float d = 0;
            while (oi < outline.Count || ti < segments)
            {
                float od = oi < outline.Count ? d + (outline[(oi + 1) % outline.Count] - outline[oi]).magnitude / perimeter : float.MaxValue;
                float td = ti < segments ? (ti + 1f) / segments : float.MaxValue;
                int a0 = oi % outline.Count, a1 = ti % segments;
                if (od <= td) { int n = (oi + 1) % outline.Count; Triangle(rings[0][a0], rings[0][n], rings[1][a1], 0, a0, 0, n, 1, a1); oi++; d = od; }
                else { int n = (ti + 1) % segments; Triangle(rings[0][a0], rings[1][n], rings[1][a1], 0, a0, 1, n, 1, a1); ti++; }
            }
            for (int r = 1; r < 6; r++)
                for (int i = 0; i < segments; i++)
                {
                    int j = (i + 1) % segments;
                    Triangle(rings[r][i], rings[r][j], rings[r + 1][i], r, i, r, j, r + 1, i);
                    Triangle(rings[r][j], rings[r + 1][j], rings[r + 1][i], r, j, r + 1, j, r + 1, i);
                }
            var point = new Vector3(centre.x, apex, centre.y);
            for (int i = 0; i < segments; i++) { int j = (i + 1) % segments; Triangle(rings[6][i], rings[6][j], point, 6, i, 6, j, -1, 0); }
            // Every triangle owns its three vertices (flat shading), so the index list is simply
            // 0..n-1.
            var tris = new int[vertices.Count];
            for (int i = 0; i < tris.Length; i++) tris[i] = i;
            return new IslandMesh { Vertices = vertices.ToArray(), Normals = normals.ToArray(), Colors = colors.ToArray(), UV = uv.ToArray(), Triangles = tris, Rings = indices };
        }

        public static double Area(IReadOnlyList<Vector2> p)
        { double a = 0; for (int i = 0; i < p.Count; i++) { var q = p[(i + 1) % p.Count]; a += (double)p[i].x * q.y - (double)q.x * p[i].y; } return a * .5; }
        public static bool Contains(IReadOnlyList<Vector2> p, Vector2 v)
        { bool inside = false; for (int i = 0, j = p.Count - 1; i < p.Count; j = i++) if ((p[i].y > v.y) != (p[j].y > v.y) && v.x < (p[j].x - p[i].x) * (v.y - p[i].y) / (p[j].y - p[i].y) + p[i].x) inside = !inside; return inside; }
        static float Cross(Vector2 a, Vector2 b, Vector2 c) => (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
        static int[] Triangulate(List<Vector2> p)
        {
            var remaining = new List<int>(); var triangles = new List<int>(); for (int i = 0; i < p.Count; i++) remaining.Add(i);
            while (remaining.Count > 2)
            {
                bool cut = false;
                for (int r = 0; r < remaining.Count; r++)
                {
                    int ia = remaining[(r + remaining.Count - 1) % remaining.Count], ib = remaining[r], ic = remaining[(r + 1) % remaining.Count];
                    var a = p[ia]; var b = p[ib]; var c = p[ic];
                    float cr = Cross(a, b, c);
                    // A collinear vertex is dropped without emitting a triangle.
                    if (Math.Abs(cr) < 1e-7f) { remaining.RemoveAt(r); cut = true; break; }
                    if (cr < 0) continue;
                    bool ear = true;
                    foreach (var k in remaining)
                    {
                        if (k == ia || k == ib || k == ic) continue;
                        var q = p[k];
                        // The test is inclusive, so a vertex lying on the candidate's edge also
                        // blocks the ear.
                        if (Cross(a, b, q) >= 0 && Cross(b, c, q) >= 0 && Cross(c, a, q) >= 0) { ear = false; break; }
                    }
                    if (!ear) continue;
                    // The order is emitted as a, c, b so that, after mapping y to world z, the
                    // triangles wind clockwise seen from above, which is Unity's front face.
                    triangles.Add(ia); triangles.Add(ic); triangles.Add(ib);
                    remaining.RemoveAt(r); cut = true; break;
                }
                // This throws when no ear can be clipped.
                if (!cut) throw new InvalidOperationException("Island triangulation failed.");
            }
            return triangles.ToArray();
        }
        static IslandMesh Rings(List<Vector2> p, float[] depths, float[] scales, int seed)
        {
            // Each edge gets its own pair of vertices, so u can restart per edge. v runs from 1 at
            // the top to 0 at depth -1.15.
            int n = p.Count; int width = n * 2;
            var vertices = new Vector3[width * depths.Length]; var uv = new Vector2[vertices.Length]; var indices = new List<int>();
            var centroid = Vector2.zero; foreach (var q in p) centroid += q; centroid /= n;
            for (int r = 0; r < depths.Length; r++)
            {
                float run = 0;
                for (int j = 0; j < n; j++)
                {
                    float length = (p[(j + 1) % n] - p[j]).magnitude;
                    for (int side = 0; side < 2; side++)
                    {
                        int source = (j + side) % n; var q = p[source];
                        // A little deterministic wiggle on the inner rim rings; the first and the
                        // deepest ring keep their position on the silhouette.
                        float jitter = r == 0 || r == depths.Length - 1 ? 0 : (Noise(q.x * 1.4f, q.y * 1.4f, seed + r) * 1f);
                        var v = centroid + (q - centroid) * (scales[r] + jitter * .012f); int k = r * width + j * 2 + side; vertices[k] = new Vector3(v.x, depths[r], v.y);
                        uv[k] = new Vector2((run + side * length) / 2.6f, 1 + depths[r] / 1.15f);
                    }
                    if (r > 0)
                    {
                        int upper = (r - 1) * width + j * 2, upperNext = upper + 1, lower = r * width + j * 2, lowerNext = lower + 1;
                        indices.AddRange(new[] { upper, upperNext, lower, upperNext, lowerNext, lower });
                    }
                    run += length;
                }
            }
            // Smooth normals: face normals are summed per shared vertex position.
            var cumulative = new Dictionary<Vector3, Vector3>();
            for (int t = 0; t < indices.Count; t += 3)
            {
                int a = indices[t], b = indices[t + 1], c = indices[t + 2];
                var normal = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                foreach (int v in new[] { a, b, c }) { cumulative.TryGetValue(vertices[v], out var sum); cumulative[vertices[v]] = sum + normal; }
            }
            // Duplicates of one corner come from the same source point and have identical
            // positions, so they share the summed normal.
            var normals = new Vector3[vertices.Length]; for (int i = 0; i < vertices.Length; i++) normals[i] = cumulative[vertices[i]].normalized;
            return new IslandMesh { Vertices = vertices, UV = uv, Triangles = indices.ToArray(), Normals = normals };
        }
        static float Hash01(int i, int r, int seed)
        {
            int h = i * 73856093 ^ r * 19349663 ^ seed * 83492791; h = (h ^ (int)((uint)h >> 13)) * 1540483477; h = (h ^ (int)((uint)h >> 15)) & 0xffffff;
            // The result is 24 hash bits mapped into [0, 1).
            return h / (float)(1 << 24);
        }
        static float Noise(float x, float z, int seed) => (float)(Math.Sin(x * 1.73 + seed * .13) * Math.Cos(z * 1.21 - seed * .17));
    }
}
