using System;
using System.Collections.Generic;
using ValraVik.Core;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace ValraVik.Game
{
    /// <summary>
    /// Foliage placement is repeatable because each cell reseeds its own stream, so the output does
    /// not depend on scan order or scan range.
    /// </summary>
    public static class GrassCards
    {
        public const float TallClearing = 1.3f, MediumClearing = 0.9f;

        /// Grass is layered painterly foliage with interior clearings, reading-paths and a lawn rim.
        public static List<GrassCardInstance> Build(GridRules grid, Land[] land, bool[] weeds,
                Vector2[] outline, int seed, IReadOnlyList<Vector2> clearings = null,
                bool[] forest = null) {
            // The cell range is the outline's bounding box rounded outward. For example, x from
            // -3.1 to 7.2 with 1 m cells scans columns -4 through 8.
            var min = float.MaxValue; var max = float.MinValue;
            var minz = float.MaxValue; var maxz = float.MinValue;
            foreach (var v in outline) {
                min = Math.Min(min, v.x); max = Math.Max(max, v.x);
                minz = Math.Min(minz, v.y); maxz = Math.Max(maxz, v.y);
            }
            return Build(grid, land, weeds, outline, seed, clearings, forest,
                (int)Math.Floor(min / grid.CellSize), (int)Math.Ceiling(max / grid.CellSize),
                (int)Math.Floor(minz / grid.CellSize), (int)Math.Ceiling(maxz / grid.CellSize));
        }

        public static List<GrassCardInstance> Build(GridRules grid, Land[] land, bool[] weeds,
                Vector2[] outline, int seed, IReadOnlyList<Vector2> clearings,
                bool[] forest, int xMin, int xMax, int zMin, int zMax) {
            var cards = new List<GrassCardInstance>();
            for (var z = zMin; z <= zMax; z++)
            for (var x = xMin; x <= xMax; x++) {
                if (!IslandBuilder.Contains(outline, GridPresentation.OnPlane(grid.ToWorld(x, z)))) continue;
                // Cells off the grid but inside the outline count as lawn. The cell index is then
                // -1, and the grass flag short-circuits before weeds is indexed.
                var inside = x >= 0 && z >= 0 && x < grid.Width && z < grid.Height;
                var cell = inside ? z * grid.Width + x : -1;
                var grass = !inside || land[cell] == Land.Wild;
                var soil = inside && land[cell] == Land.Clear;
                if (!grass && !soil && !weeds[cell]) continue;
                var random = new Random(seed * 7919 + x * 104729 + z * 13007);
                // Next(2) yields 0 or 1. That gives three or four tall and medium clumps, two or
                // three small ones on lawn, and always three small ones on soil or weeds.
                var tall = 3 + random.Next(2);
                var medium = 3 + random.Next(2);
                var small = grass ? 2 + random.Next(2) : 3;
                for (var tier = 0; tier < 3; tier++) {
                    var count = tier == 0 ? tall : tier == 1 ? medium : small;
                    var inForest = inside && forest != null && forest[cell];
                    // Forest cells keep no tall clumps, one medium and two small, and their small
                    // cards become Star cards.
                    if (inForest) count = tier == 0 ? 0 : tier == 1 ? 1 : 2;
                    // Soil and weed cells grow only the small tier.
                    if (!grass && tier != 2) continue;
                    for (var i = 0; i < count; i++) {
                        // Clumps land inside the parcel, never off its edge.
                        var point = GridPresentation.OnPlane(grid.ToWorld(x, z));
                        // This makes up to 12 jittered tries within ±0.45 cell of the centre. If
                        // all fall outside, the clump sits on the centre, which the cell test
                        // above already placed inside. Failed tries consume draws, so an outline
                        // change shifts later clumps in the cell.
                        for (var j = 0; j < 12; j++) {
                            var c = new Vector2(x + (float)random.NextDouble() * MediumClearing - 0.45f,
                                                z + (float)random.NextDouble() * MediumClearing - 0.45f) * grid.CellSize;
                            if (IslandBuilder.Contains(outline, c)) { point = c; break; }
                        }
                        // Heights are 0.85–1.25 for tall, 0.45–0.70 for medium and 0.20–0.35 for
                        // small.
                        var height = tier == 0 ? 0.85f + (float)random.NextDouble() * 0.4f
                                   : tier == 1 ? 0.45f + (float)random.NextDouble() * 0.25f
                                   : 0.2f + (float)random.NextDouble() * 0.15f;
                        var yaw = (float)random.NextDouble() * 360f;
                        var cross = tier == 1 && random.NextDouble() < 0.5;
                        var onRim = RimDistance(outline, GridPresentation.OnPlane(grid.ToWorld(x, z))) < 1.2f
                                 || RimDistance(outline, point) < 1.2f;
                        // The outer rim is always lawn; interior parcels carry their own clearings.
                        if (tier == 0 && onRim) continue;
                        // Clearings thin only tall cards (radius 1.3) and medium cards (radius
                        // 0.9); small cards always stay.
                        if (tier < 2 && InClearing(clearings, point,
                                tier == 0 ? TallClearing : MediumClearing)) continue;
                        cards.Add(new GrassCardInstance(new Vector2Int(x, z),
                            new Vector3(point.x, 0.012f, point.y), height, yaw, inForest && tier == 2 ? GrassTier.Undergrowth : (GrassTier)tier, cross));
                    }
                }
            }
            return cards;
        }

        /// True inside any declared reading-path; unlisted grid reshapes get none, by contract.
        static bool InClearing(IReadOnlyList<Vector2> clearings, Vector2 point, float radius) {
            // A null list means no clearings. The test compares squared distances, with a strict
            // less-than.
            if (clearings == null) return false;
            foreach (var clearing in clearings)
                if ((point - clearing).sqrMagnitude < radius * radius) return true;
            return false;
        }

        /// <summary>
        /// This is the shortest distance from the point to the polyline of consecutive outline
        /// points. The closing edge counts only when the last point repeats the first, and fewer
        /// than two points gives float.MaxValue.
        /// </summary>
        public static float RimDistance(Vector2[] outline, Vector2 point) {
            var best = float.MaxValue;
            for (var i = 1; i < outline.Length; i++) {
                var span = outline[i] - outline[i - 1];
                // The projection is clamped to the segment, and the 1e-6 floor stops a zero-length
                // span from dividing by zero. For example, point (0,1) over span (-1,0)–(1,0)
                // gives t = 0.5 and distance 1.
                var t = Mathf.Clamp01(Vector2.Dot(point - outline[i - 1], span) / Math.Max(1e-6f, span.sqrMagnitude));
                best = Math.Min(best, (point - outline[i - 1] - span * t).magnitude);
            }
            return best;
        }

        /// Stable per-flower rank in [0, 1), independent of the cell's random stream.
        static double FlowerRank(int seed, int x, int z, int n) {
            // This uses the grass seed mix plus n, wrapped to uint and then put through xor-shift
            // and multiply rounds. Dividing by 2^32 keeps the result below 1.
            var hash = (uint)(seed * 7919 + x * 104729 + z * 13007 + n * 3571);
            hash = (hash ^ (hash >> 16)) * 0x7feb352du;
            hash = (hash ^ (hash >> 15)) * 0x846ca68bu;
            return (hash ^ (hash >> 16)) / 4294967296.0;
        }

        /// Wildflowers on open lawn, denser along the rim; out of spring they thin by season.
        public static List<FlowerCardInstance> BuildFlowers(GridRules grid, Land[] land,
                Vector2[] outline, int seed, Season season = Season.Summer, bool[] forest = null) {
            var min = float.MaxValue; var max = float.MinValue;
            var minz = float.MaxValue; var maxz = float.MinValue;
            foreach (var v in outline) {
                min = Math.Min(min, v.x); max = Math.Max(max, v.x);
                minz = Math.Min(minz, v.y); maxz = Math.Max(maxz, v.y);
            }
            return BuildFlowers(grid, land, outline, seed, season, forest,
                (int)Math.Floor(min / grid.CellSize), (int)Math.Ceiling(max / grid.CellSize),
                (int)Math.Floor(minz / grid.CellSize), (int)Math.Ceiling(maxz / grid.CellSize));
        }

        public static List<FlowerCardInstance> BuildFlowers(GridRules grid, Land[] land,
                Vector2[] outline, int seed, Season season, bool[] forest,
                int xMin, int xMax, int zMin, int zMax) {
            var flowers = new List<FlowerCardInstance>();
            for (var z = zMin; z <= zMax; z++)
            for (var x = xMin; x <= xMax; x++) {
                var inside = x >= 0 && z >= 0 && x < grid.Width && z < grid.Height;
                // Flowers go only on empty, non-forest grid cells; off-grid cells inside the
                // outline count as lawn.
                if (inside && land[z * grid.Width + x] != Land.Wild) continue;
                if (inside && forest != null && forest[z * grid.Width + x]) continue;
                var origin = GridPresentation.OnPlane(grid.ToWorld(x, z));
                if (!IslandBuilder.Contains(outline, origin)) continue;
                // The multiplier differs from the grass seed, so flowers and grass in one cell
                // draw unrelated streams.
                var random = new Random(seed * 4567 + x * 104729 + z * 13007);
                var onRim = RimDistance(outline, origin) <= 1.5f;
                // This is the cap outside spring: 4–6 flowers on the rim and 2–4 inside.
                var seasonal = (onRim ? 4 : 2) + random.Next(3);
                // The count comes from the hash, not the stream: 9–12 on the rim and 6–9 inside.
                // Using n = 99 keeps clear of the per-flower indices, which never exceed 11.
                var count = (onRim ? 9 : 6) + (int)(FlowerRank(seed, x, z, 99) * 4d);
                for (var i = 0; i < count; i++) {
                    var point = origin;
                    for (var j = 0; j < 12; j++) {
                        var c = origin + new Vector2((float)random.NextDouble() * MediumClearing - 0.45f,
                                                     (float)random.NextDouble() * MediumClearing - 0.45f) * grid.CellSize;
                        if (IslandBuilder.Contains(outline, c)) { point = c; break; }
                    }
                    // In spring the mix is 40% carpet, 30% white, 20% tall and 10% yellow.
                    var roll = random.NextDouble();
                    var surface = roll < 0.4 ? EnvironmentSurface.FlowerCarpet
                                : roll < 0.7 ? EnvironmentSurface.FlowerWhite
                                : roll < 0.9 ? EnvironmentSurface.FlowerTall
                                : EnvironmentSurface.FlowerYellow;
                    var size = (float)random.NextDouble();
                    var height = surface == EnvironmentSurface.FlowerTall ? 0.45f + size * 0.25f
                               : surface == EnvironmentSurface.FlowerCarpet ? 0.18f + size * 0.08f
                               : surface == EnvironmentSurface.FlowerWhite ? 0.26f + size * 0.14f
                               : 0.22f + size * 0.14f;
                    // Other seasons reuse the same roll: 45% white, 35% yellow and 20% pink, all
                    // 0.22–0.36 high.
                    if (season != Season.Spring) {
                        surface = roll < 0.45 ? EnvironmentSurface.FlowerWhite
                                : roll < 0.8 ? EnvironmentSurface.FlowerYellow
                                : EnvironmentSurface.FlowerOrange;
                        height = 0.22f + size * 0.14f;
                    }
                    // The card is built, consuming its yaw draw, before the season filter, so
                    // dropping a flower never shifts the next flower's draws.
                    var card = new FlowerCardInstance(new Vector2Int(x, z),
                        new Vector3(point.x, surface == EnvironmentSurface.FlowerCarpet ? 0.012f : 0.08f, point.y),
                        height, (float)random.NextDouble() * 360f, surface);
                    var rank = FlowerRank(seed, x, z, i);
                    if (season != Season.Spring) {
                        // Only the first seasonal flowers survive. Autumn then keeps ranks below
                        // 0.6, and any season besides spring and summer keeps ranks below 0.35.
                        // For example, an autumn rim cell capped at 5 keeps about three.
                        if (i >= seasonal) continue;
                        if (season != Season.Summer && rank >= (season == Season.Autumn ? 0.6 : 0.35)) continue;
                    }
                    flowers.Add(card);
                }
            }
            return flowers;
        }
    }

    /// Wildflower/spring flower placement. A cluster is devised per cell with the same hash
    /// discipline the grass cards use, so every machine agrees where the flowers stand.
    public readonly struct FlowerCardInstance
    {
        public readonly Vector2Int Cell;
        public readonly Vector3 Position;
        public readonly float Height;
        public readonly float Yaw;
        public readonly EnvironmentSurface Surface;
        /// <summary>
        /// For example, a carpet 0.2 high is 0.44 wide; other flowers are 1.6 times their height.
        /// </summary>
        public float Width => Height * (Surface == EnvironmentSurface.FlowerCarpet ? 2.2f : 1.6f);
        public FlowerCardInstance(Vector2Int cell, Vector3 position, float height, float yaw, EnvironmentSurface surface) {
            Cell = cell; Position = position; Height = height; Yaw = yaw; Surface = surface;
        }
    }

}
