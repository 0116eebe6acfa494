using System;
using System.Collections.Generic;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game
{
    public sealed partial class IslandView
    {
        /// <summary>All false: with painted weeds, weeds grow no grass cards of their own.</summary>
        private bool[] noWeeds;

        // Rebuilds the island's ground cover. A changed plot (the island's outline) redoes every
        // chunk; otherwise only the chunks Refresh marked dirty. The batches are then gathered
        // again from every chunk.
        private void RebuildGrass(Island island, GrassBatches batches, List<GrassCardInstance>[] chunkGrass,
            List<FlowerCardInstance>[,] chunkFlowers, bool plotChanged)
        {
            Vector2[] outline = island.Geometry.Outline;
            bool[] weedCells = paintedWeeds ? noWeeds ??= new bool[land.Length] : weeds;
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (Vector2 point in outline)
            {
                minX = Math.Min(minX, point.x); maxX = Math.Max(maxX, point.x);
                minZ = Math.Min(minZ, point.y); maxZ = Math.Max(maxZ, point.y);
            }
            // Cells are scanned over the outline's box rounded outward; the edge chunks also take
            // the lawn cells beyond the grid, so every cell inside the outline has one chunk.
            int x0 = (int)Math.Floor(minX / grid.CellSize), x1 = (int)Math.Ceiling(maxX / grid.CellSize);
            int z0 = (int)Math.Floor(minZ / grid.CellSize), z1 = (int)Math.Ceiling(maxZ / grid.CellSize);
            for (int chunk = 0; chunk < chunkCount; chunk++)
            {
                if (!plotChanged && !chunkDirty[chunk] && chunkGrass[chunk] != null) continue;
                int cx = chunk % chunksX, cz = chunk / chunksX;
                int xMin = cx == 0 ? x0 : Math.Max(x0, cx * ChunkSize);
                int xMax = cx == chunksX - 1 ? x1 : Math.Min(x1, cx * ChunkSize + ChunkSize - 1);
                int zMin = cz == 0 ? z0 : Math.Max(z0, cz * ChunkSize);
                int zMax = cz == chunksZ - 1 ? z1 : Math.Min(z1, cz * ChunkSize + ChunkSize - 1);
                chunkGrass[chunk] = GrassCards.Build(grid, land, weedCells, outline, seed, clearings, forest, xMin, xMax, zMin, zMax);
                for (int s = 0; s < 4; s++)
                    chunkFlowers[chunk, s] = GrassCards.BuildFlowers(grid, land, outline, seed, (Season)s, forest, xMin, xMax, zMin, zMax);
            }

            var grass = new List<Matrix4x4>(); var tallCards = new List<Matrix4x4>(); var lowCards = new List<Matrix4x4>();
            var under = new List<Matrix4x4>(); var second = new List<Matrix4x4>();
            void Add(GrassCardInstance card, float scale)
            {
                var matrix = Matrix4x4.TRS(card.Position, Quaternion.Euler(0f, card.Yaw, 0f),
                    new Vector3(card.Width, card.Height, card.Width) * scale);
                int cell = card.Cell.x >= 0 && card.Cell.y >= 0 && card.Cell.x < grid.Width && card.Cell.y < grid.Height
                    ? card.Cell.y * grid.Width + card.Cell.x : -1;
                switch (card.Tier)
                {
                    case GrassTier.Tall: tallCards.Add(matrix); break;
                    case GrassTier.Medium: (card.SecondTuft ? second : grass).Add(matrix); break;
                    // Small cards are weed tufts on weedy cells and ground cover everywhere else.
                    case GrassTier.Low: (cell >= 0 && weedCells[cell] ? lowCards : under).Add(matrix); break;
                    default: under.Add(matrix); break;
                }
            }
            // Card heights are in cells; the plot-edge tufts come already scaled.
            foreach (List<GrassCardInstance> cards in chunkGrass)
                foreach (GrassCardInstance card in cards) Add(card, grid.CellSize);
            foreach (PlotEdgeTuft tuft in SoilPlots.EdgeTufts(grid, land, outline, seed)) Add(tuft.Card, 1f);
            Batch(grass, batches.Grass); Batch(tallCards, batches.Tall); Batch(lowCards, batches.Low);
            Batch(under, batches.Undergrowth); Batch(second, batches.Second);

            for (int s = 0; s < 4; s++)
            {
                var blooms = new List<Matrix4x4>[FlowerSurfaces.Length];
                for (int c = 0; c < blooms.Length; c++) blooms[c] = new List<Matrix4x4>();
                for (int chunk = 0; chunk < chunkCount; chunk++)
                    foreach (FlowerCardInstance flower in chunkFlowers[chunk, s])
                    {
                        blooms[Array.IndexOf(FlowerSurfaces, flower.Surface)].Add(Matrix4x4.TRS(flower.Position, Quaternion.Euler(0f, flower.Yaw, 0f),
                            new Vector3(flower.Width, flower.Height, flower.Width) * grid.CellSize));
                    }
                for (int c = 0; c < blooms.Length; c++) Batch(blooms[c], batches.Blooms[s][c]);
            }
        }
    }
}
