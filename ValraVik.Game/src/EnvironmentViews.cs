using System;
using System.Collections.Generic;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game;

public enum EnvironmentModel
{
    Cabin, Crate, Tree, FencePost, FenceRail, Carrot, Lettuce, Pumpkin, RockA, RockB, RockC,
    Wheat, Corn, Tomato, Potato, Strawberry, Radish, Onion, Sunflower, Watermelon, AppleTree, CherryTree, OrangeTree,
    Pine, Oak, Wildcherry, Log, Logpile, Firewood, Quarry, Stone, Stonepile, Hut, Campfire, Bridge
}

public enum EnvironmentSurface
{
    GrassTop, ClearedGrass, IslandSide, IslandRock, TilledSoil, WateredSoil, GrassTuft, FlowerTuft,
    Bark, WoodPlanks, RoofShingles, Foliage, Chimney, WoodPlanksDark, Moss, GrassTuftB,
    FlowerWhite, FlowerYellow, FlowerOrange, Vines, ClearedSoil, FenceWood, UndersideEarth,
    GrassTall, WeedsLow, RootsHanging, TilledSoilB, TilledSoilC, ClearedSoilB, ClearedSoilC,
    WateredSoilB, WateredSoilC, Snow, FruitFoliage, FlowerCarpet, FlowerTall, Petals,
    ForestFloor, Undergrowth, PathStones, PineNeedles, EmbeddedRock
}

public enum SoilPlotKind { Wild, Cleared, Tilled, Built, Forest, Path }

/// <summary>
/// One surface's texture, tints and card flag; Season is set only on the seasonal copies.
/// </summary>
public sealed class EnvironmentMaterialDefinition
{
    public readonly EnvironmentSurface Surface;
    public readonly string ResourcePath, Tint, TintB;
    public readonly bool Card;
    public readonly Season? Season;

    public EnvironmentMaterialDefinition(EnvironmentSurface surface, string resourcePath, string tint, string secondary, bool card, Season? season = null)
    {
        Surface = surface; ResourcePath = resourcePath; Tint = tint; TintB = secondary; Card = card; Season = season;
    }
}

public enum GrassTier { Tall, Medium, Low, Undergrowth }

/// <summary>
/// Per-cell plot state derived from the farm. Refresh must run before the accessors hold data;
/// Changed marks cells whose look or neighbour codes moved in the last Refresh.
/// </summary>
public sealed class SoilPlots
{
    public const float Height = 0.008f;
    public static readonly Vector3 QuadScale = Vector3.one;
    private readonly GridRules grid; private readonly SoilPlotKind[] kinds; private readonly Vector4[] neighbours, uv; private readonly int[] variants, furrows; private readonly bool[] changed, kindChanged; private bool initialized; private int seed;
    public SoilPlots(GridRules grid) { this.grid = grid; int n = grid.Width * grid.Height; kinds = new SoilPlotKind[n]; neighbours = new Vector4[n]; uv = new Vector4[n]; variants = new int[n]; furrows = new int[n]; changed = new bool[n]; kindChanged = new bool[n]; }
    public SoilPlotKind Kind(int index) => kinds[index];
    /// <summary>
    /// Wild and Built cells get no plot quad.
    /// </summary>
    public bool HasQuad(int index) => kinds[index] is SoilPlotKind.Cleared or SoilPlotKind.Tilled or SoilPlotKind.Forest or SoilPlotKind.Path;
    public int Variant(int index) => variants[index];
    public Vector4 Neighbours(int index) => neighbours[index];
    public static bool Continuous(SoilPlotKind kind) => kind is SoilPlotKind.Forest or SoilPlotKind.Path;
    // The shared map agrees at plot seams, while a fresh quad offset keeps
    // neighbouring identical plots from repeating it visibly.
    public Vector4 UV(int index) => Continuous(kinds[index]) ? new Vector4(1f, 0f, 0f, 0f) : uv[index];
    public bool Changed(int index) => changed[index];
    public static Renderer CreateQuad(int index, GridRules grid, Transform parent, Material material)
    {
        var quad = GameObject.CreatePrimitive(PrimitiveType.Quad); quad.name = "Soil plot_" + index;
        quad.transform.SetParent(parent, false); quad.transform.localPosition = GridPresentation.AtHeight(grid.ToWorld(index), Height * grid.CellSize);
        quad.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        quad.transform.localScale = QuadScale * grid.CellSize;
        var collider = quad.GetComponent<Collider>(); collider.enabled = false; GreyboxMaterials.Release(collider);
        var renderer = quad.GetComponent<Renderer>(); renderer.sharedMaterial = material; quad.SetActive(false); return renderer;
    }
    /// <summary>
    /// Precedence: a path wins over a resource, a resource over farm land, and untilled farm land
    /// reads as Cleared.
    /// </summary>
    public static SoilPlotKind KindOf(CellState cell) => cell.Path ? SoilPlotKind.Path : cell.Resource is not null ? SoilPlotKind.Forest : cell.Land == Land.Clear && cell.Soil != Soil.Untilled ? SoilPlotKind.Tilled : cell.Land == Land.Clear ? SoilPlotKind.Cleared : cell.Land == Land.Built ? SoilPlotKind.Built : SoilPlotKind.Wild;
    /// <summary>The forest start keeps unchanged woodland continuous, while player-made plots remain custom.</summary>
    public static SoilPlotKind KindFor(FarmState state, CellState cell) => !state.ForestStart ? KindOf(cell) : cell.Land is Land.Wild or Land.Claimed ? SoilPlotKind.Forest : !cell.Path && cell.Soil == Soil.Untilled && cell.Land is Land.Clear or Land.Built ? SoilPlotKind.Forest : KindOf(cell);
    public void Refresh(FarmState state)
    {
        var visualChanged = !initialized || seed != state.AppearanceSeed;
        // Variant and UV are rerolled only on the first run, a new appearance seed, or a changed
        // furrow count, so they stay stable otherwise. Furrow 1 picks arrangement 0 or 2 (u = ±1,
        // v = 0), furrow 2 picks 1 or 3 (u = 0, v = ±1), other counts any of four; z and w are
        // offsets in [0, 8).
        for (var i = 0; i < kinds.Length; i++) { var kind = KindFor(state, state.Cells[i]); kindChanged[i] = !initialized || kinds[i] != kind; kinds[i] = kind; var furrow = state.Cells[i].Furrows; if (furrow != furrows[i]) { furrows[i] = furrow; kindChanged[i] = true; } else if (!visualChanged) continue; var hash = Hash((uint)state.AppearanceSeed ^ Hash((uint)(i + 17))); variants[i] = (int)(hash % 3); var arrangement = furrow == 2 ? 1 + (hash >> 8) % 2 * 2 : furrow == 1 ? (hash >> 8) % 2 * 2 : (hash >> 8) % 4; int u = arrangement == 2 ? -1 : arrangement == 0 ? 1 : 0, v = arrangement == 3 ? -1 : arrangement == 1 ? 1 : 0; uv[i] = new Vector4(u, v, (Hash(hash + 1) & 65535) / 65536f * 8f, (Hash(hash + 2) & 65535) / 65536f * 8f); }
        // Runs as a second pass because neighbour codes read the kinds just written for every
        // cell. Order is left, right, -z, +z.
        for (var i = 0; i < kinds.Length; i++) { var x = i % grid.Width; var z = i / grid.Width; var next = new Vector4(Neighbour(x - 1, z, kinds[i]), Neighbour(x + 1, z, kinds[i]), Neighbour(x, z - 1, kinds[i]), Neighbour(x, z + 1, kinds[i])); changed[i] = visualChanged || kindChanged[i] || next != neighbours[i]; neighbours[i] = next; }
        (initialized, seed) = (true, state.AppearanceSeed);
    }
    /// <summary>
    /// 0 for off-grid or Wild, 1 for the same discrete kind, 3 for the same continuous kind, 2 for
    /// any other kind.
    /// </summary>
    private float Neighbour(int x, int z, SoilPlotKind own) { if (x < 0 || z < 0 || x >= grid.Width || z >= grid.Height) return 0; var other = kinds[z * grid.Width + x]; return other == SoilPlotKind.Wild ? 0 : other == own ? (Continuous(own) ? 3 : 1) : 2; }
    private static uint Hash(uint value) { value ^= value >> 16; value *= 0x7feb352d; value ^= value >> 15; value *= 0x846ca68b; return value ^ (value >> 16); }
    /// <summary>
    /// Rain wetness of .25 or more draws soil as watered; Forest and Path ignore watering.
    /// </summary>
    public static EnvironmentSurface Surface(SoilPlotKind kind, int variant, bool watered, double rainWetness = 0d)
        => kind == SoilPlotKind.Forest ? EnvironmentSurface.ForestFloor : kind == SoilPlotKind.Path ? EnvironmentSurface.PathStones : watered || rainWetness >= .25d ? variant switch { 1 => EnvironmentSurface.WateredSoilB, 2 => EnvironmentSurface.WateredSoilC, _ => EnvironmentSurface.WateredSoil } : kind == SoilPlotKind.Cleared ? variant switch { 1 => EnvironmentSurface.ClearedSoilB, 2 => EnvironmentSurface.ClearedSoilC, _ => EnvironmentSurface.ClearedSoil } : variant switch { 1 => EnvironmentSurface.TilledSoilB, 2 => EnvironmentSurface.TilledSoilC, _ => EnvironmentSurface.TilledSoil };
    /// <summary>
    /// Edges 0 to 3 step -x, +x, -z, +z; a step off the grid counts as wild.
    /// </summary>
    public static bool WildEdge(GridRules grid, Land[] land, int x, int z, int edge)
    { x += edge == 0 ? -1 : edge == 1 ? 1 : 0; z += edge == 2 ? -1 : edge == 3 ? 1 : 0; return x < 0 || z < 0 || x >= grid.Width || z >= grid.Height || land[z * grid.Width + x] == Land.Wild || land[z * grid.Width + x] == Land.Claimed; }
    public static List<PlotEdgeTuft> EdgeTufts(GridRules grid, Land[] land, Vector2[] outline, int seed)
    {
        var tufts = new List<PlotEdgeTuft>();
        for (var y = 0; y < grid.Height; y++) for (var x = 0; x < grid.Width; x++) if (land[y * grid.Width + x] == Land.Clear) for (var edge = 0; edge < 4; edge++) {
            if (!WildEdge(grid, land, x, y, edge)) continue;
            // A fresh generator per cell edge keeps each tuft set fixed for a seed, whatever other
            // cells hold.
            var random = new System.Random(seed * 7919 + x * 104729 + y * 13007 + edge * 3571);
            for (int count = 1 + random.Next(3), tuftItem = 0; tuftItem < count; tuftItem++)
            {
                // Splits -0.38..0.38 into count equal slices with one tuft jittered in each; for
                // count 2 the slices are -0.38..0 and 0..0.38.
                var along = -0.38f + 0.76f * (tuftItem + (float)random.NextDouble()) / count;
                var outside = 0.43f + (float)random.NextDouble() * 0.05f;
                var cell = new Vector2(x + (edge < 2 ? (edge == 0 ? -outside : outside) : along), y + (edge >= 2 ? (edge == 2 ? -outside : outside) : along));
                var point = GridPresentation.OnPlane(grid.ToWorld(cell.x, cell.y));
                var scale = 0.12f + (float)random.NextDouble() * 0.13f;
                var rotation = (float)random.NextDouble() * 360f;
                var lowTuft = random.Next(2) == 0;
                // All random draws happen before this test, so dropping a tuft outside the island
                // outline never shifts the others; an edge may end up with none.
                if (IslandBuilder.Contains(outline, point))
                    tufts.Add(new PlotEdgeTuft(new Vector2Int(x, y), edge, new GrassCardInstance(new Vector2Int(x, y), new Vector3(point.x, .012f * grid.CellSize, point.y), scale * grid.CellSize, rotation, lowTuft ? GrassTier.Low : GrassTier.Medium, false)));
            }
        }
        return tufts;
    }
}

/// <summary>One deterministic grass tuft attached just beyond a Farm cell edge.</summary>
public readonly struct PlotEdgeTuft
{
    public readonly Vector2Int Cell;
    public readonly int Edge;
    public readonly GrassCardInstance Card;
    public PlotEdgeTuft(Vector2Int cell, int edge, GrassCardInstance card) { Cell = cell; Edge = edge; Card = card; }
}
