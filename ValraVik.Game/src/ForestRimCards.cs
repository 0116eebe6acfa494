using System;
using System.Collections.Generic;
using ValraVik.Core;

namespace ValraVik.Game
{
    public readonly struct ForestRimTree
    {
        public readonly UnityEngine.Vector3 Position;
        public readonly float Yaw, Scale;
        public readonly int Species, Depth;
        public ForestRimTree(UnityEngine.Vector3 position, float yaw, float scale, int species, int depth)
        {
            Position = position; Yaw = yaw; Scale = scale; Species = species; Depth = depth;
        }
    }

    public static class ForestRimCards
    {
        /// <summary>
        /// Trees fill a band this many cells wide on every side of the farm.
        /// </summary>
        public const int BandCells = 9;
        private const int DensityPercent = 60;

        public static List<ForestRimTree> Build(ValraVik.Core.GridRules grid, int seed)
        {
            var trees = new List<ForestRimTree>();
            if (grid == null || grid.Width < 1 || grid.Height < 1) return trees;
            // Seeded Random: the same seed and grid give the same forest on a given runtime, as
            // long as the order of draws is kept.
            var random = new Random(seed);
            for (int cy = -BandCells; cy < grid.Height + BandCells; cy++)
                for (int cx = -BandCells; cx < grid.Width + BandCells; cx++)
                {
                    // depth is the Chebyshev distance in cells outside the farm, 1..BandCells.
                    // Example: cx -3, cy Height+1 gives max(3, 2) = 3.
                    int depth = Math.Max(cx < 0 ? -cx : cx >= grid.Width ? cx - grid.Width + 1 : 0,
                        cy < 0 ? -cy : cy >= grid.Height ? cy - grid.Height + 1 : 0);
                    if (depth == 0) continue; // the farm's own cells stay clear
                    // Skipped cells consume only one draw, so changing the density moves every
                    // later tree.
                    if (random.Next(100) >= DensityPercent) continue;
                    // Jitter of ±0.4 cell keeps each trunk inside its own cell.
                    float jx = (float)(random.NextDouble() - 0.5) * 0.8f;
                    float jy = (float)(random.NextDouble() - 0.5) * 0.8f;
                    var position = grid.ToWorld(cx + 0.5f + jx, cy + 0.5f + jy);
                    float yaw = (float)random.NextDouble() * 360;
                    // Scale ranges over 0.85..1.25, and species over 0..2.
                    float scale = 0.85f + (float)random.NextDouble() * 0.4f;
                    // The grid's planar X and Y map to world X and Z on the ground.
                    trees.Add(new ForestRimTree(new UnityEngine.Vector3(position.X, 0, position.Y),
                        yaw, scale, random.Next(3), depth));
                }
            return trees;
        }
    }
}
