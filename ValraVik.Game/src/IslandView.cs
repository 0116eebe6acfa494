using System;
using System.Collections.Generic;
using ValraVik.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValraVik.Game
{
    public sealed partial class IslandView : IDisposable
    {
        /// <summary>
        /// One built island: its root object, its geometry, and the meshes it creates. Bounds and
        /// FramePoints are the live values; the Base copies hold what Build alone produced.
        /// </summary>
        private sealed class Island : IDisposable
        {
            public GameObject Root;
            public IslandGeometry Geometry;
            public Bounds Bounds, BaseBounds;
            public Vector3[] BaseFramePoints, FramePoints;
            public Renderer Top;
            public Mesh TopMesh;
            /// <summary>
            /// One list of instance batches per vine card mesh variant, three in all to match
            /// vineMeshes.
            /// </summary>
            public readonly List<Matrix4x4[]>[] Vines = { new List<Matrix4x4[]>(), new List<Matrix4x4[]>(), new List<Matrix4x4[]>() };
            public readonly List<Matrix4x4[]>[] Roots = { new List<Matrix4x4[]>(), new List<Matrix4x4[]>(), new List<Matrix4x4[]>() };
            public readonly List<Mesh> Meshes = new List<Mesh>();

            public void Dispose()
            {
                // Destroying a GameObject leaves its shared meshes alive, so the meshes are
                // released separately below.
                if (Root != null) { Root.SetActive(false); GreyboxMaterials.Release(Root); }
                foreach (var mesh in Meshes) GreyboxMaterials.Release(mesh);
                Meshes.Clear();
            }
        }

        private static readonly EnvironmentSurface[] FlowerSurfaces =
        {
            EnvironmentSurface.FlowerWhite, EnvironmentSurface.FlowerYellow, EnvironmentSurface.FlowerOrange,
            EnvironmentSurface.FlowerCarpet, EnvironmentSurface.FlowerTall,
        };

        private static readonly string[] RimSpecies = { "pine", "oak", "wildcherry" };

        private sealed class GrassBatches
        {
            public readonly List<Matrix4x4[]> Grass = new List<Matrix4x4[]>();
            public readonly List<Matrix4x4[]> Tall = new List<Matrix4x4[]>();
            public readonly List<Matrix4x4[]> Low = new List<Matrix4x4[]>();
            // A third, lower species grown into complete ground cover and a second
            // dense bottom layer for structure.
            public readonly List<Matrix4x4[]> Undergrowth = new List<Matrix4x4[]>();
            public readonly List<Matrix4x4[]> Second = new List<Matrix4x4[]>();
            // One list per flower colour for each season.
            public readonly List<Matrix4x4[]>[][] Blooms = new List<Matrix4x4[]>[4][];

            public GrassBatches()
            {
                for (int season = 0; season < 4; season++)
                {
                    Blooms[season] = new List<Matrix4x4[]>[FlowerSurfaces.Length];
                    for (int colour = 0; colour < FlowerSurfaces.Length; colour++)
                        Blooms[season][colour] = new List<Matrix4x4[]>();
                }
            }
        }

        /// <summary>
        /// Everything here is already offset into the parent's space by BuildIslet.
        /// </summary>
        public sealed class IsletInfo
        {
            public GameObject Root;
            public Bounds Bounds;
            public Vector3[] FramePoints;
            public Vector2[] Outline;
        }

        private readonly GridRules grid;
        private readonly Transform parent;
        private readonly EnvironmentMaterials materials;
        private readonly EnvironmentModels models;
        private readonly IReadOnlyList<Bounds> modelFootprints;
        private readonly IReadOnlyList<Bounds> resourceBounds;
        private readonly IReadOnlyList<Bounds> propBounds;
        private bool framesChanged;
        private Material grassTop, blades, bladesB, vines, tall, low, undergrowth;
        private bool forestStart;
        private readonly Material soil, earth, roots;
        private readonly Material[] flowerColors;
        private readonly Mesh clump, log;
        private Mesh[] rimMeshes;
        private Material[] rimMaterials;
        private Mesh hazeMesh;
        private Material hazeMaterial;
        private Bounds rimBounds;
        private readonly List<Vector2Int> all = new List<Vector2Int>();
        private readonly List<Vector2Int> developed = new List<Vector2Int>();
        private readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        private Season season = Season.Summer;
        private readonly Mesh[] vineMeshes = new Mesh[3];
        /// <summary>
        /// Width 40 gives (40 + 15) / 16 = 3 chunk columns; the last column is partly empty.
        /// </summary>
        private const int ChunkSize = 16;
        private readonly int chunksX, chunksZ, chunkCount;
        private readonly bool[] chunkDirty;
        private readonly List<GrassCardInstance>[] fullChunkGrass, desktopChunkGrass;
        private readonly List<FlowerCardInstance>[,] fullChunkFlowers, desktopChunkFlowers;
        private readonly List<Matrix4x4[]>[] rimBatches =
        {
            new List<Matrix4x4[]>(), new List<Matrix4x4[]>(), new List<Matrix4x4[]>(),
        };
        private readonly List<Matrix4x4[]> hazeBatches = new List<Matrix4x4[]>();
        private readonly GrassBatches fullGrass = new GrassBatches(), desktopGrass = new GrassBatches();
        /// <summary>
        /// The first Refresh rebuilds regardless, because full is still null then.
        /// </summary>
        private int seed = int.MinValue;
        private readonly Land[] land;
        // Per-cell snapshots from the last Refresh, used to find the chunks whose
        // grass must be rebuilt.
        private readonly bool[] weeds, forest;
        /// <summary>
        /// Fixed at construction. When the painted library has weeds, weed changes alone never mark
        /// grass dirty.
        /// </summary>
        private readonly bool paintedWeeds;
        private readonly List<Vector2> clearings = new List<Vector2>();
        private readonly List<float> rowCrossings = new List<float>();
        private readonly List<Island> islets = new List<Island>();
        private Island full, desktop;
        private FarmViewMode mode = FarmViewMode.Game;
        private bool desktopFramesPending;
        private int desktopFramesWait;
        /// <summary>
        /// Counted in Refresh calls that leave a desktop recompute pending, not in seconds.
        /// </summary>
        private const int DesktopFramesEvery = 120;
        private GameObject parcelFence;
        private LandParcel fencedParcel;
        /// <summary>
        /// Null means the game view shows everything.
        /// </summary>
        public Bounds? CameraGround;
        private Bounds desktopReject;
        private bool[] desktopInside, desktopEdge;

        // Request a frame recompute the next time Refresh runs. Used when bounds-relevant
        // content changes without a grid change: repainted plants, outline offsets.
        public void InvalidateFrames() => framesChanged = true;

        // Chunk index for a grid cell. Chunking is a renderer construct, so it
        // lives here — the core GridRules knows nothing about meshes.
        private int ChunkIndex(int x, int z) => (z / ChunkSize) * chunksX + (x / ChunkSize);

        public Bounds FullBounds => full.Bounds;
        /// <summary>
        /// Flushes any pending recompute first. RecentDesktopBounds skips that cost and may be
        /// stale.
        /// </summary>
        public Bounds DesktopBounds { get { FlushDesktopFrames(); return desktop.Bounds; } }
        public Bounds RecentDesktopBounds => desktop.Bounds;
        public Vector3[] RecentDesktopFramePoints => desktop.FramePoints;

        private void FlushDesktopFrames()
        {
            if (!desktopFramesPending) return;
            desktopFramesPending = false;
            // Resets the wait so the 120-call countdown restarts after every recompute.
            desktopFramesWait = 0;
            FarmPerf.BeginSub(10);
            RefreshFrames(desktop);
            FarmPerf.EndSub(10);
        }

        public Vector3[] FullFramePoints => full.FramePoints;
        public Vector2[] FullOutline => full.Geometry.Outline;
        public Vector3[] DesktopFramePoints { get { FlushDesktopFrames(); return desktop.FramePoints; } }
        public int DesktopCellCount => developed.Count;
        public Mesh DesktopTopMesh => desktop?.TopMesh;
        public FarmViewMode Mode => mode;

        public IslandView(GridRules grid, Transform parent, EnvironmentMaterials materials,
            EnvironmentModels models, IReadOnlyList<Bounds> modelFootprints,
            IReadOnlyList<Bounds> resourceBounds = null, IReadOnlyList<Bounds> propBounds = null)
        {
            this.grid = grid; this.parent = parent; this.materials = materials; this.models = models;
            this.modelFootprints = modelFootprints; this.resourceBounds = resourceBounds;
            this.propBounds = propBounds;
            paintedWeeds = PaintedCropLibrary.LoadRuntime()?.HasWeeds ?? false;
            land = new Land[grid.Width * grid.Height];
            weeds = new bool[land.Length]; forest = new bool[land.Length];
            for (int z = 0; z < grid.Height; z++)
                for (int x = 0; x < grid.Width; x++) all.Add(new Vector2Int(x, z));
            grassTop = materials.Get(EnvironmentSurface.GrassTop);
            soil = materials.Get(EnvironmentSurface.IslandSide);
            earth = materials.Get(EnvironmentSurface.UndersideEarth);
            blades = materials.Get(EnvironmentSurface.GrassTuft);
            bladesB = materials.Get(EnvironmentSurface.GrassTuftB);
            vines = materials.Get(EnvironmentSurface.Vines);
            flowerColors = new Material[FlowerSurfaces.Length];
            for (int c = 0; c < FlowerSurfaces.Length; c++)
                flowerColors[c] = FlowerMaterial(FlowerSurfaces[c], season);
            tall = materials.Get(EnvironmentSurface.GrassTall);
            low = materials.Get(EnvironmentSurface.WeedsLow);
            roots = materials.Get(EnvironmentSurface.RootsHanging);
            undergrowth = materials.Get(EnvironmentSurface.Undergrowth);
            clump = MakeClump(); owned.Add(clump);
            log = MakeLog(); owned.Add(log);
            chunksX = (grid.Width + ChunkSize - 1) / ChunkSize;
            chunksZ = (grid.Height + ChunkSize - 1) / ChunkSize;
            chunkCount = chunksX * chunksZ;
            chunkDirty = new bool[chunkCount];
            fullChunkGrass = new List<GrassCardInstance>[chunkCount];
            desktopChunkGrass = new List<GrassCardInstance>[chunkCount];
            // Indexed by chunk and then by season, so each season's flowers are kept per chunk.
            fullChunkFlowers = new List<FlowerCardInstance>[chunkCount, 4];
            desktopChunkFlowers = new List<FlowerCardInstance>[chunkCount, 4];
            for (int i = 0; i < vineMeshes.Length; i++) { vineMeshes[i] = MakeVine(i); owned.Add(vineMeshes[i]); }
        }

        public void Refresh(FarmState state)
        {
            // A new appearance seed changes every generated shape, so the whole structure is
            // rebuilt.
            bool structureChanged = full == null || seed != state.AppearanceSeed;
            bool frames = framesChanged;
            framesChanged = false;
            bool frameCellsChanged = structureChanged || frames;
            bool developedChanged = structureChanged;
            bool grassChanged = structureChanged;
            // Compared before the cell loop; the loop reads the new value from state directly.
            bool forestChanged = forestStart != state.ForestStart;
            if (forestChanged) { forestStart = state.ForestStart; grassChanged = true; }
            FarmPerf.BeginSub(7);
            // Only cells that change during this call mark their chunk, so stale marks from
            // earlier calls must go.
            Array.Clear(chunkDirty, 0, chunkDirty.Length);
            for (int i = 0; i < land.Length; i++)
            {
                CellState cell = state.Cells[i];
                bool forestCell = state.ForestStart && (cell.Land == Land.Wild || cell.Land == Land.Claimed);
                // Both sides compare "is Cleared", so only a change into or out of Cleared moves
                // the frame and the developed set. A change between any two non-Cleared kinds
                // reaches only the grass check below.
                if (land[i] == Land.Wild != (cell.Land == Land.Wild))
                {
                    frameCellsChanged = true;
                    developedChanged = true;
                }
                // Any difference in land kind, weeds or forest status requires new grass for the
                // cell's chunk.
                if (land[i] != cell.Land || (!paintedWeeds && weeds[i] != cell.Weeds) || forest[i] != forestCell)
                {
                    grassChanged = true;
                    chunkDirty[ChunkIndex(i % grid.Width, i / grid.Width)] = true;
                }
                land[i] = cell.Land;
                weeds[i] = cell.Weeds;
                forest[i] = forestCell;
            }
            FarmPerf.EndSub(7);
            // Stored before any Build call, because Build, the fences, vines and stones all read
            // this seed.
            seed = state.AppearanceSeed;
            // The rim reads full.Bounds, so it must be built after the full island.
            if (structureChanged)
            {
                full?.Dispose();
                full = Build("Full island", all, 1.2f);
                BuildForestRim();
            }
            if (developedChanged)
            {
                FarmPerf.BeginSub(8);
                developed.Clear();
                for (int i = 0; i < land.Length; i++)
                    if (land[i] != Land.Wild) developed.Add(new Vector2Int(i % grid.Width, i / grid.Width));
                desktop?.Dispose();
                desktop = Build("Desktop island", developed, 1.5f);
                // One-cell grace ring over the static base bounds only; dynamic frames
                // must not widen this rejection and let objects appear outside.
                Bounds raw = desktop.BaseBounds;
                // With a cell size of 1 and base bounds from x 0 to 10, the rejection box runs
                // from -1 to 11; Y is left unpadded.
                float pad = grid.CellSize;
                desktopReject.SetMinMax(
                    new Vector3(raw.min.x - pad, raw.min.y, raw.min.z - pad),
                    new Vector3(raw.max.x + pad, raw.max.y, raw.max.z + pad));
                // Must follow the assignment above, because the mask is rasterised from the new
                // desktop outline.
                BuildDesktopMask();
                FarmPerf.EndSub(8);
            }
            if (frameCellsChanged)
            {
                FarmPerf.BeginSub(9);
                RefreshFrames(full);
                FarmPerf.EndSub(9);
                // The desktop recompute is deferred, because it is unseen in game mode.
                desktopFramesPending = true;
            }
            // The short-circuit matters: the wait counter only ticks on calls that neither show
            // the desktop nor rebuilt it. At 120 such calls the deferred recompute runs anyway.
            if (desktopFramesPending && (mode == FarmViewMode.Desktop || developedChanged
                || ++desktopFramesWait >= DesktopFramesEvery))
                FlushDesktopFrames();
            // The full island's plot changes only with structure or forest. The desktop's plot
            // also changes when its cell set does.
            bool plotChanged = structureChanged || forestChanged;
            if (grassChanged || developedChanged)
            {
                FarmPerf.BeginSub(11);
                RebuildGrass(full, fullGrass, fullChunkGrass, fullChunkFlowers, plotChanged);
                FarmPerf.EndSub(11);
                FarmPerf.BeginSub(12);
                RebuildGrass(desktop, desktopGrass, desktopChunkGrass, desktopChunkFlowers,
                    plotChanged || developedChanged);
                FarmPerf.EndSub(12);
            }
            if (developedChanged) FarmPerf.Count(0);
            if (grassChanged) FarmPerf.Count(1);
            if (frameCellsChanged) FarmPerf.Count(2);
            if (forestChanged) FarmPerf.Count(3);
            RefreshParcelFence(state);
            // Re-applies the active flags. A freshly built island root starts active, so without
            // this the hidden island would show after a rebuild.
            SetView(mode);
        }

        public GameObject ParcelFence => parcelFence;

        // The wooden fence around the current purchased parcel's rectangle, rebuilt
        // only when the parcel changes.
        private void RefreshParcelFence(FarmState state)
        {
            LandParcel parcel = state.Parcel;
            // The fence is parented under the full island, so nothing is built before that island
            // exists or without a parcel.
            if (full == null || parcel == null) return;
            if (parcelFence != null && parcel.Same(fencedParcel)) return;
            if (parcelFence != null) GreyboxMaterials.Release(parcelFence);

            // A copy, so an in-place edit of the state's parcel still compares as different next
            // time.
            fencedParcel = new LandParcel { X = parcel.X, Y = parcel.Y, W = parcel.W, H = parcel.H };
            float cs = grid.CellSize;
            // Cell centres lie at multiples of the cell size, so parcel edges sit half a cell out.
            // X = 2, W = 3 and cell size 1 give x from 1.5 to 4.5.
            float minX = (parcel.X - 0.5f) * cs, minZ = (parcel.Y - 0.5f) * cs;
            float maxX = (parcel.X + parcel.W - 0.5f) * cs, maxZ = (parcel.Y + parcel.H - 0.5f) * cs;
            parcelFence = new GameObject("Parcel fence");
            parcelFence.transform.SetParent(full.Root.transform, false);
            // The first corner is repeated so BuildFence walks all four sides, including the
            // closing one.
            var outline = new[]
            {
                new Vector2(minX, minZ), new Vector2(maxX, minZ), new Vector2(maxX, maxZ),
                new Vector2(minX, maxZ), new Vector2(minX, minZ),
            };
            BuildFence(parcelFence.transform, outline, 0f, 0.9f, false);
        }

        private Island Build(string name, List<Vector2Int> cells, float margin)
        {
            // The name alone selects the full island's rectangle builder. It also skips the soil,
            // underside, fence, vines and stones below.
            IslandGeometry geometry = name == "Full island"
                ? IslandBuilder.BuildRectangle(grid, margin)
                : IslandBuilder.Build(cells, margin, grid, seed);
            var island = new Island { Root = new GameObject(name), Geometry = geometry };
            island.Root.transform.SetParent(parent, false);
            AddMesh(island, "Grass top", geometry.Top, grassTop);
            if (name != "Full island")
            {
                AddMesh(island, "Soil band", geometry.Soil, soil);
                AddMesh(island, "Faceted earth underside", geometry.Underside, earth);
            }
            // Starts from a real vertex rather than from zero, so the origin is not pulled in; the
            // top mesh needs at least one vertex.
            var bounds = new Bounds(geometry.Top.Vertices[0], Vector3.zero);
            foreach (Vector3 vertex in geometry.Top.Vertices) { bounds.Encapsulate(vertex); bounds.Encapsulate(vertex + Vector3.up * 0.6048f); }
            // Soil-band cells have vertical sides, so the top vertices already cover
            // them. Faceted underside tips are the only vertices outside the band.
            foreach (Vector3 vertex in geometry.Underside.Vertices) bounds.Encapsulate(vertex);
            island.Bounds = bounds;
            var frame = new List<Vector3>();
            // Each outline point is framed at ground level and at grass height.
            for (int i = 0; i < geometry.Outline.Length - 1; i++)
            {
                Vector2 point = geometry.Outline[i];
                frame.Add(new Vector3(point.x, 0f, point.y));
                frame.Add(new Vector3(point.x, 0.6048f, point.y));
            }
            // Underside tips visibly stick out below the island. The tips are the
            // same data as the earth mesh itself, not a second implementation of
            // the depth formula.
            var tips = new HashSet<int>();
            foreach (int[] ring in geometry.Underside.Rings)
                foreach (int index in ring)
                    if (index >= 0 && tips.Add(index)) frame.Add(geometry.Underside.Vertices[index]);
            island.FramePoints = frame.ToArray();
            if (name != "Full island") Fence(island);
            if (name != "Full island") { BuildVines(island); EmbeddedStones(island); BuildUndersideDetails(island); }
            // Captured after the fence, vines and stones have widened the bounds. Those static
            // details become part of the base that RefreshFrames restarts from.
            island.BaseBounds = island.Bounds;
            island.BaseFramePoints = island.FramePoints;
            RefreshFrames(island);
            return island;
        }

        // World-scale trees set back from the island boundary make the edge read as
        // the rim of a valley instead of a detail on a board. The trees are painted
        // billboards, with soft haze cards behind the deeper ones.
        private void BuildForestRim()
        {
            // Loaded only once, but if any species lacks a portrait both arrays stay null, and
            // loading is tried again on the next structural rebuild.
            if (rimMeshes == null && rimMaterials == null)
            {
                PaintedCropLibrary library = PaintedCropLibrary.LoadRuntime();
                Shader shader = Resources.Load<Shader>("FarmGrass");
                if (library != null && shader != null)
                {
                    var meshes = new Mesh[RimSpecies.Length];
                    var surfaces = new Material[RimSpecies.Length];
                    for (int i = 0; i < RimSpecies.Length; i++)
                    {
                        PaintedPlantImage portrait = library.Tree(RimSpecies[i])?.For(season);
                        // One missing species disables the whole rim; meshes and materials made
                        // before the break stay in owned.
                        if (portrait?.Sprite?.texture == null) { meshes = null; surfaces = null; break; }
                        Mesh mesh = MakeRimCard((float)portrait.Width / portrait.Height);
                        owned.Add(mesh);
                        meshes[i] = mesh;
                        Material material = RimMaterial(shader, RimSpecies[i], portrait.Sprite.texture);
                        owned.Add(material);
                        surfaces[i] = material;
                    }
                    rimMeshes = meshes;
                    rimMaterials = surfaces;
                }
            }

            var lists = new List<Matrix4x4>[RimSpecies.Length];
            for (int i = 0; i < lists.Length; i++) lists[i] = new List<Matrix4x4>();
            var haze = new List<Matrix4x4>();
            // With cell size 1, the rim bounds reach 9 units beyond the full island on X and Z.
            float spread = 9f * grid.CellSize;
            rimBounds = full.Bounds;
            rimBounds.Encapsulate(full.Bounds.min - new Vector3(spread, 0f, spread));
            rimBounds.Encapsulate(full.Bounds.max + new Vector3(spread, 0f, spread));
            if (rimMaterials != null)
            {
                foreach (ForestRimTree tree in ForestRimCards.Build(grid, seed))
                {
                    float size = PaintedPlants.TreeWorldScale * tree.Scale;
                    lists[tree.Species].Add(Matrix4x4.TRS(
                        tree.Position, Quaternion.Euler(0f, tree.Yaw, 0f), Vector3.one * size));
                    // Only trees deeper than 6 get a haze card behind them.
                    if (tree.Depth <= 6) continue;
                    haze.Add(Matrix4x4.TRS(
                        tree.Position + Vector3.up * size * 0.4f, Quaternion.Euler(0f, tree.Yaw * 1.7f, 0f),
                        Vector3.one * size * 2.2f));
                }
            }
            // Runs even without materials, so batches from an earlier seed are always cleared.
            for (int i = 0; i < lists.Length; i++) Batch(lists[i], rimBatches[i]);

            if (hazeMesh == null) { hazeMesh = MakeRimCard(1f); owned.Add(hazeMesh); }
            if (hazeMaterial == null)
            {
                Shader skyShader = Resources.Load<Shader>("FarmSky");
                if (skyShader != null)
                {
                    Texture2D texture = MakeHazeTexture(); owned.Add(texture);
                    hazeMaterial = new Material(skyShader) { name = "Forest rim haze", enableInstancing = true };
                    hazeMaterial.SetTexture("_BaseMap", texture);
                    // Draws after alpha-tested geometry (2450) and before the default transparent
                    // queue (3000).
                    hazeMaterial.renderQueue = 2900;
                    owned.Add(hazeMaterial);
                }
            }
            Batch(haze, hazeBatches);
        }

        internal static Material RimMaterial(Shader shader, string species, Texture texture)
        {
            var material = new Material(shader) { name = "Forest rim " + species, enableInstancing = true };
            GreyboxMaterials.ConfigureLighting(material);
            material.SetTexture("_BaseMap", texture);
            material.SetFloat("_HasTexture", 1f);
            material.SetFloat("_Saturation", 1f);
            material.SetFloat("_SunlitTips", 0f);
            material.SetFloat("_Cutoff", 0.35f);
            return material;
        }

        private static Mesh MakeRimCard(float aspect)
        {
            // Aspect 0.4 gives a half width of 0.3, the minimum; aspect 2 gives 1.
            float half = Math.Max(0.3f, aspect * 0.5f);
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var indices = new List<int>();
            for (int quad = 0; quad < 2; quad++)
            {
                Vector3 x = quad == 0 ? Vector3.right * half : Vector3.forward * half;
                int i = vertices.Count;
                vertices.Add(-x); vertices.Add(x); vertices.Add(x + Vector3.up); vertices.Add(-x + Vector3.up);
                uvs.AddRange(new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up });
                indices.AddRange(new[] { i, i + 2, i + 1, i, i + 3, i + 2 });
            }
            var colors = new Color[vertices.Count];
            for (int i = 0; i < colors.Length; i++) colors[i] = Color.white;
            var mesh = new Mesh { name = "Forest rim card", vertices = vertices.ToArray(), uv = uvs.ToArray(), colors = colors, triangles = indices.ToArray() };
            mesh.RecalculateNormals();
            // At least one unit wide and padded by 20%, so instanced culling does not clip a card.
            mesh.bounds = new Bounds(new Vector3(0f, 0.5f, 0f),
                new Vector3(Math.Max(1f, half * 2f) * 1.2f, 1.2f, Math.Max(1f, half * 2f) * 1.2f));
            return mesh;
        }

        private static Texture2D MakeHazeTexture()
        {
            var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "Forest rim haze" };
            texture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color[1024];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // Radial falloff: alpha is 0.5 at the centre and zero at distance 1. The
                    // corners, beyond 1, are fully clear.
                    float dx = x / 31f * 2f - 1f, dy = y / 31f * 2f - 1f, d = Mathf.Sqrt(dx * dx + dy * dy);
                    pixels[y * 32 + x] = new Color(0.82f, 0.87f, 0.86f, Mathf.Clamp01(1f - d) * 0.50f);
                }
            // No mipmaps, and the CPU copy is dropped because the pixels are never read back.
            texture.SetPixels(pixels); texture.Apply(false, true);
            return texture;
        }

        // Recomputed from the stored base frame points, never derived from the current
        // frame points (which a previous frame computation may already have widened, or
        // shrunk back to this). Keeping the untouched base separate is what makes this
        // call repeatable without progressive inflation.
        private void RefreshFrames(Island island)
        {
            island.Bounds = island.BaseBounds;
            var frame = new List<Vector3>(island.BaseFramePoints);
            AppendBounds(island, frame, modelFootprints);
            AppendBounds(island, frame, resourceBounds);
            AppendBounds(island, frame, propBounds);
            island.FramePoints = frame.ToArray();
        }

        // Only items that belong to this view contribute, so the hidden full
        // island cannot expand (or reveal details in) the desktop frame.
        private void AppendBounds(Island island, List<Vector3> frame, IReadOnlyList<Bounds> bounds)
        {
            if (bounds == null) return;
            float pad = grid.CellSize;
            Bounds raw = island.BaseBounds;
            float minX = raw.min.x - pad, maxX = raw.max.x + pad;
            float minZ = raw.min.z - pad, maxZ = raw.max.z + pad;
            foreach (Bounds bound in bounds)
            {
                // A cheap rectangle test before the polygon test; one cell of padding matches the
                // desktop rejection box.
                if (bound.center.x < minX || bound.center.x > maxX
                    || bound.center.z < minZ || bound.center.z > maxZ) continue;
                var p = new Vector2(bound.center.x, bound.center.z);
                // Desktop uses the cached cell mask; the full island and islets use the exact
                // outline.
                if (island == desktop ? !InsideDesktop(p) : !IslandBuilder.Contains(island.Geometry.Outline, p)) continue;
                island.Bounds.Encapsulate(bound);
                // The three low bits of i choose min or max on X, Y and Z, giving the eight box
                // corners.
                for (int i = 0; i < 8; i++)
                    frame.Add(new Vector3((i & 1) == 0 ? bound.min.x : bound.max.x,
                        (i & 2) == 0 ? bound.min.y : bound.max.y, (i & 4) == 0 ? bound.min.z : bound.max.z));
            }
        }

        private void AddMesh(Island island, string name, IslandMesh data, Material material)
        {
            // 32-bit indices allow meshes above 65,535 vertices.
            var mesh = new Mesh { name = name, indexFormat = IndexFormat.UInt32, vertices = data.Vertices,
                uv = data.UV, triangles = data.Triangles };
            if (data.Colors != null) mesh.colors = data.Colors;
            if (data.Normals != null) mesh.normals = data.Normals;
            else mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            island.Meshes.Add(mesh);
            var child = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            child.transform.SetParent(island.Root.transform, false);
            child.GetComponent<MeshFilter>().sharedMesh = mesh;
            child.GetComponent<MeshRenderer>().sharedMaterial = material;
            // The grass top is found by name so SetSeason can swap its material later.
            if (name == "Grass top") { island.Top = child.GetComponent<Renderer>(); island.TopMesh = mesh; }
        }

        private void Fence(Island island)
        {
            var fence = new GameObject("Rim fence");
            fence.transform.SetParent(island.Root.transform, false);
            BuildFence(fence.transform, island.Geometry.Outline, 0.25f, 0.55f, true);
        }

        // Posts stand just inside the given polygon, spaced by perimeter arc length.
        // `sag` gives the rails a droop between posts; otherwise they run straight.
        private void BuildFence(Transform fence, Vector2[] p, float inset, float spacing, bool sag)
        {
            var posts = new List<Vector3>();
            var heights = new List<float>();
            // Seeded anew for each fence, so the same seed yields the same posts. Reordering the
            // random draws below changes every fence.
            var rng = new System.Random(seed);
            float perimeter = 0f;
            for (int i = 1; i < p.Length; i++) perimeter += (p[i] - p[i - 1]).magnitude;
            // A perimeter of 20 with spacing 0.9 and cell size 1 gives ceil(22.2) = 23 posts. A
            // zero perimeter gives no posts and no rails.
            int count = Mathf.CeilToInt(perimeter / (spacing * grid.CellSize));
            int segment = 0;
            float consumed = 0f;
            for (int i = 0; i < count; i++)
            {
                float distance = perimeter * i / count;
                // Advance `consumed` across whole segments until the target arc-length
                // position falls inside the current one.
                while (segment < p.Length - 2 && consumed + (p[segment + 1] - p[segment]).magnitude < distance)
                {
                    consumed += (p[segment + 1] - p[segment]).magnitude;
                    segment++;
                }
                Vector2 tangent = (p[segment + 1] - p[segment]).normalized;
                // The left-hand perpendicular of travel; the inset moves posts that way.
                Vector2 inward = new Vector2(-tangent.y, tangent.x);
                Vector2 ground = p[segment] + tangent * (distance - consumed) + inward * (inset * grid.CellSize);
                // Posts are 0.62 to 0.74 cells tall.
                float height = (0.62f + (float)rng.NextDouble() * 0.12f) * grid.CellSize;
                var root = new Vector3(ground.x, 0f, ground.y);
                posts.Add(root); heights.Add(height);
                // Drawn even when a model is spawned, so the random sequence does not depend on
                // which branch runs.
                float radius = (0.042f + (float)rng.NextDouble() * 0.006f) * grid.CellSize;
                GameObject post = models.Spawn(EnvironmentModel.FencePost, fence.transform);
                if (post == null)
                {
                    post = Log(fence.transform, "Post", root, root + Vector3.up * height, radius);
                }
                else
                {
                    ModelMeasurement fenceMeasurement = models.Measurement(EnvironmentModel.FencePost);
                    post.transform.localPosition = root;
                    // Scaled so the model's measured height matches the post height; the floor
                    // avoids dividing by zero.
                    post.transform.localScale = new Vector3(grid.CellSize,
                        height / Math.Max(0.001f, fenceMeasurement.Bounds.size.y), grid.CellSize);
                }
                OverrideSurface(post, EnvironmentSurface.FenceWood);
                // Each post leans up to 4 degrees on X and Z.
                post.transform.localRotation = Quaternion.Euler((float)rng.NextDouble() * 8f - 4f, 0f, (float)rng.NextDouble() * 8f - 4f);
            }
            for (int i = 0; i < count; i++)
                for (int rail = 1; rail <= 2; rail++)
                {
                    // Wrapping to post 0 closes the fence between the last and first posts.
                    int next = (i + 1) % count;
                    // Two rails, at one third and two thirds of each post's height.
                    Vector3 a = posts[i] + Vector3.up * heights[i] * rail / 3f;
                    Vector3 b = posts[next] + Vector3.up * heights[next] * rail / 3f;
                    if (!sag) { Rail(fence, a, b); continue; }
                    // The sag drops the rail midpoint by 0.045 cells; each half is a separate
                    // rail.
                    Vector3 middle = (a + b) * 0.5f - Vector3.up * 0.045f * grid.CellSize;
                    Rail(fence, a, middle); Rail(fence, middle, b);
                }
        }

        private void Rail(Transform parentTransform, Vector3 a, Vector3 b)
        {
            GameObject rail = models.Spawn(EnvironmentModel.FenceRail, parentTransform);
            if (rail == null) { Log(parentTransform, "Sagging rail", a, b, 0.021f * grid.CellSize); return; }
            OverrideSurface(rail, EnvironmentSurface.FenceWood);
            ModelMeasurement railMeasurement = models.Measurement(EnvironmentModel.FenceRail);
            Vector3 scale = Vector3.one * grid.CellSize;
            // Only the long axis is stretched to the span; the other axes keep cell scale.
            scale[railMeasurement.LongAxis] = (b - a).magnitude / Math.Max(0.001f, railMeasurement.Length);
            Quaternion rotation = Quaternion.FromToRotation(railMeasurement.Direction, b - a);
            rail.transform.localScale = scale;
            rail.transform.localRotation = rotation;
            // Offsets the model so its measured start point lands exactly on a.
            rail.transform.localPosition = a - rotation * Vector3.Scale(railMeasurement.Start, scale);
        }

        private GameObject Log(Transform parentTransform, string name, Vector3 a, Vector3 b, float radius)
        {
            var logObject = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            logObject.transform.SetParent(parentTransform, false);
            logObject.transform.localPosition = (a + b) * 0.5f;
            logObject.transform.localRotation = Quaternion.FromToRotation(Vector3.up, b - a);
            // The log mesh has radius 1 and height 1 centred on the origin, so X and Z scale set
            // the radius and Y sets the length.
            logObject.transform.localScale = new Vector3(radius, (b - a).magnitude, radius);
            logObject.GetComponent<MeshFilter>().sharedMesh = log;
            logObject.GetComponent<MeshRenderer>().sharedMaterial = materials.Get(EnvironmentSurface.FenceWood);
            return logObject;
        }

        private static Mesh MakeLog()
        {
            // Two irregular seven-sided rings; every point has its own radial
            // distance, so the rail has faceted humps rather than a circle.
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var indices = new List<int>();
            for (int ring = 0; ring < 2; ring++)
                for (int point = 0; point <= 7; point++)
                {
                    // Point 7 repeats point 0 with U = 1, so the texture seam closes without a
                    // duplicate angle.
                    float angle = point % 7 * Mathf.PI * 2f / 7f;
                    // Radius varies by up to 9% per point; point 7 reuses point 0's value.
                    float radius = 1f + Mathf.Sin(point % 7 * 3.7f) * 0.09f;
                    vertices.Add(new Vector3(Mathf.Cos(angle) * radius, ring - 0.5f, Mathf.Sin(angle) * radius));
                    uvs.Add(new Vector2(point / 7f, ring));
                    if (ring == 0 && point < 7)
                    {
                        // Each ring has 8 vertices, so the upper ring starts at index 8.
                        int a = point, b = point + 1, top = 8 + point, d = top + 1;
                        indices.AddRange(new[] { a, top, b, b, top, d });
                    }
                }
            // Each cap is a fan of five triangles over ring points 0 to 6. The top cap's winding
            // is reversed so both caps face outward.
            for (int cap = 0; cap < 2; cap++)
                for (int triangle = 1; triangle < 6; triangle++)
                {
                    int a = cap * 8;
                    indices.Add(a); indices.Add(a + (cap == 0 ? triangle : triangle + 1));
                    indices.Add(a + (cap == 0 ? triangle + 1 : triangle));
                }
            var mesh = new Mesh { name = "Irregular seven sided log", vertices = vertices.ToArray(), uv = uvs.ToArray(), triangles = indices.ToArray() };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Mesh MakeClump()
        {
            // Two crossed cards with a paler base.
            var vertices = new List<Vector3>();
            var colors = new List<Color>();
            var uvs = new List<Vector2>();
            var indices = new List<int>();
            for (int blade = 0; blade < 2; blade++)
            {
                Vector3 x = blade == 0 ? Vector3.right * 0.34f : Vector3.forward * 0.34f;
                int i = vertices.Count;
                vertices.Add(-x); vertices.Add(x); vertices.Add(x + Vector3.up); vertices.Add(-x + Vector3.up);
                uvs.AddRange(new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up });
                colors.AddRange(new[] { new Color(0.72f, 0.78f, 0.6f), new Color(0.72f, 0.78f, 0.6f),
                    Color.white, Color.white });
                indices.AddRange(new[] { i, i + 2, i + 1, i, i + 3, i + 2 });
            }
            var mesh = new Mesh { name = "Two crossed grass cards", vertices = vertices.ToArray(),
                uv = uvs.ToArray(), colors = colors.ToArray(), triangles = indices.ToArray() };
            mesh.RecalculateNormals();
            // Padded beyond the 0.68-wide cards so culling tolerates scaled and swaying instances.
            mesh.bounds = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(1.05f, 1.10f, 1.05f));
            return mesh;
        }

        public void SetClearings(IEnumerable<Vector2> centres)
        {
            clearings.Clear();
            clearings.AddRange(centres);
            // Before the first Refresh the centres are only stored; the first build uses them.
            if (full == null) return;
            RebuildGrass(full, fullGrass, fullChunkGrass, fullChunkFlowers, true);
            RebuildGrass(desktop, desktopGrass, desktopChunkGrass, desktopChunkFlowers, true);
        }

        private void OverrideSurface(GameObject obj, EnvironmentSurface surface)
        {
            foreach (Renderer renderer in obj.GetComponentsInChildren<Renderer>(true))
                models.OverrideSurface(renderer, surface);
        }

        // Swaps every seasonal material and retextures the forest rim for the new season.
        public void SetSeason(Season value)
        {
            season = value;
            grassTop = materials.Get(EnvironmentSurface.GrassTop, value);
            blades = materials.Get(EnvironmentSurface.GrassTuft, value);
            bladesB = materials.Get(EnvironmentSurface.GrassTuftB, value);
            tall = materials.Get(EnvironmentSurface.GrassTall, value);
            low = materials.Get(EnvironmentSurface.WeedsLow, value);
            undergrowth = materials.Get(EnvironmentSurface.Undergrowth, value);
            vines = materials.Get(EnvironmentSurface.Vines, value);
            for (int c = 0; c < FlowerSurfaces.Length; c++)
                flowerColors[c] = FlowerMaterial(FlowerSurfaces[c], value);
            // Both islands reuse the seasonal grass-top material.
            if (full != null) full.Top.sharedMaterial = grassTop;
            if (desktop != null) desktop.Top.sharedMaterial = grassTop;
            if (rimMaterials != null)
            {
                PaintedCropLibrary library = PaintedCropLibrary.LoadRuntime();
                for (int i = 0; i < RimSpecies.Length; i++)
                {
                    // A season with no texture keeps the previous season's texture.
                    Texture2D texture = library?.Tree(RimSpecies[i])?.For(value)?.Sprite?.texture;
                    if (texture != null) rimMaterials[i].SetTexture("_BaseMap", texture);
                }
            }
        }

        private Material FlowerMaterial(EnvironmentSurface surface, Season value)
        {
            // The carpet and tall flowers exist only for spring; other seasons
            // fall back to the white and orange flowers.
            if (value != Season.Spring)
            {
                if (surface == EnvironmentSurface.FlowerCarpet) surface = EnvironmentSurface.FlowerWhite;
                if (surface == EnvironmentSurface.FlowerTall) surface = EnvironmentSurface.FlowerOrange;
            }
            return materials.Get(surface, value);
        }

        // A unit card hanging below its origin; each variant shifts the texture
        // horizontally.
        private static Mesh MakeVine(int variant)
        {
            // Variants 0, 1 and 2 start at U = 0, 1/3 and 2/3.
            float column = variant / 3f;
            var mesh = new Mesh { name = "Hanging rim card " + variant };
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, -1f, 0f), new Vector3(0.5f, -1f, 0f),
                new Vector3(0.5f, 0f, 0f), new Vector3(-0.5f, 0f, 0f),
            };
            mesh.uv = new[]
            {
                new Vector2(column, 0f), new Vector2(column + 1f, 0f),
                new Vector2(column + 1f, 1f), new Vector2(column, 1f),
            };
            mesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            mesh.RecalculateNormals();
            // A thin box padded 12% around the card.
            mesh.bounds = new Bounds(new Vector3(0f, -0.5f, 0f), new Vector3(1.12f, 1.12f, 0.12f));
            return mesh;
        }

        private void BuildVines(Island island)
        {
            var batches = new List<Matrix4x4>[] { new List<Matrix4x4>(), new List<Matrix4x4>(), new List<Matrix4x4>() };
            foreach (VineCardInstance instance in VineCards.Build(island.Geometry.Outline, seed))
            {
                Quaternion rotation = Quaternion.LookRotation(instance.Normal, Vector3.up);
                batches[instance.Variant].Add(Matrix4x4.TRS(instance.Position, rotation,
                    new Vector3(instance.Width, instance.Height, 1f)));
                // Widens the bounds by both top corners of each card.
                for (int side = -1; side <= 1; side += 2)
                    island.Bounds.Encapsulate(instance.Position + rotation * Vector3.right * side * instance.Width * 0.5f);
            }
            for (int i = 0; i < batches.Length; i++) Batch(batches[i], island.Vines[i]);
        }

        private void EmbeddedStones(Island island)
        {
            var root = new GameObject("Embedded rim stones");
            root.transform.SetParent(island.Root.transform, false);
            foreach (SoilBandStoneInstance instance in SoilBandStones.Build(island.Geometry.Outline, seed))
            {
                // Relies on the stone models following RockA in order within the enum.
                EnvironmentModel model = EnvironmentModel.RockA + instance.Variant;
                GameObject stone = models.Spawn(model, root.transform);
                // A stone whose model is unavailable is skipped.
                if (stone == null) continue;
                OverrideSurface(stone, EnvironmentSurface.EmbeddedRock);
                Quaternion rotation = Quaternion.Euler(instance.Euler);
                Bounds raw = EnvironmentModels.TransformBounds(
                    models.Measurement(model).Bounds,
                    Matrix4x4.TRS(Vector3.zero, rotation, Vector3.one * instance.Scale));
                stone.transform.localPosition = instance.Position(raw);
                stone.transform.localRotation = rotation;
                stone.transform.localScale = Vector3.one * instance.Scale;
                // The measured bounds were rotated and scaled at the origin, so they are moved to
                // the placed position before widening.
                raw.center += stone.transform.localPosition;
                island.Bounds.Encapsulate(raw);
            }
        }

        private void BuildUndersideDetails(Island island)
        {
            var root = new GameObject("Embedded underside stones");
            root.transform.SetParent(island.Root.transform, false);
            foreach (UndersideStoneInstance instance in UndersideDetails.Stones(island.Geometry, seed))
            {
                EnvironmentModel model = EnvironmentModel.RockA + instance.Variant;
                GameObject stone = models.Spawn(model, root.transform);
                if (stone == null) continue;
                Quaternion rotation = Quaternion.Euler(instance.Euler);
                Bounds raw = EnvironmentModels.TransformBounds(
                    models.Measurement(model).Bounds,
                    Matrix4x4.TRS(Vector3.zero, rotation, Vector3.one * instance.Scale));
                stone.transform.localPosition = instance.Position(island.Geometry.Underside, raw);
                stone.transform.localRotation = rotation;
                stone.transform.localScale = Vector3.one * instance.Scale;
                OverrideSurface(stone, EnvironmentSurface.EmbeddedRock);
                raw.center += stone.transform.localPosition;
                island.Bounds.Encapsulate(raw);
            }

            var batches = new List<Matrix4x4>[] { new List<Matrix4x4>(), new List<Matrix4x4>(), new List<Matrix4x4>() };
            foreach (VineCardInstance instance in UndersideDetails.Roots(island.Geometry, seed))
            {
                Quaternion rotation = Quaternion.LookRotation(instance.Normal, Vector3.up);
                batches[instance.Variant].Add(Matrix4x4.TRS(instance.Position, rotation,
                    new Vector3(instance.Width, instance.Height, 1f)));
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 corner = instance.Position + rotation * Vector3.right * side * instance.Width * 0.5f;
                    island.Bounds.Encapsulate(corner);
                    // Roots hang below their origin, so the bottom corners are added too.
                    island.Bounds.Encapsulate(corner - Vector3.up * instance.Height);
                }
            }
            for (int i = 0; i < batches.Length; i++) Batch(batches[i], island.Roots[i]);
        }

        private static void Batch(List<Matrix4x4> instances, List<Matrix4x4[]> batches)
        {
            batches.Clear();
            // 1200 instances give batches of 511, 511 and 178; an empty list leaves no batches.
            for (int start = 0; start < instances.Count; start += 511)
            {
                int count = Math.Min(511, instances.Count - start);
                var batch = new Matrix4x4[count];
                instances.CopyTo(start, batch, 0, count);
                batches.Add(batch);
            }
        }

        public void SetView(FarmViewMode view)
        {
            mode = view;
            full?.Root.SetActive(view == FarmViewMode.Game);
            desktop?.Root.SetActive(view == FarmViewMode.Desktop);
            if (view == FarmViewMode.Desktop && desktop != null)
                FlushDesktopFrames();
        }

        public bool Visible(Vector3 position)
        {
            // In game mode, positions are tested against CameraGround alone.
            if (mode == FarmViewMode.Game) return !CameraGround.HasValue || Contains2D(CameraGround.Value, position);
            // The cheap padded rectangle first, then the cell mask or outline.
            return Contains2D(desktopReject, position) && InsideDesktop(new Vector2(position.x, position.z));
        }

        // Desktop visibility, tested per cell against the true outline polygon rather
        // than the render bounds, so objects are constrained independently of them and
        // invisible clutter cannot extend the camera frame. Cells on the boundary band
        // fall back to the exact point-in-polygon test.
        private bool InsideDesktop(Vector2 p)
        {
            // Cells are centred on multiples of the cell size, so adding a half before flooring
            // picks the nearest centre. With cell size 2, x = 4.9 gives 2.95 and cell 2; x = 5.1
            // gives 3.05 and cell 3.
            int x = Mathf.FloorToInt(p.x / grid.CellSize + 0.5f);
            int z = Mathf.FloorToInt(p.y / grid.CellSize + 0.5f);
            int index = z * grid.Width + x;
            // Cells outside the grid, cells in the edge band, and every call before the first mask
            // is built all take the exact polygon test.
            if (desktopInside != null && x >= 0 && z >= 0 && x < grid.Width && z < grid.Height
                && !desktopEdge[index])
                return desktopInside[index];
            return IslandBuilder.Contains(desktop.Geometry.Outline, p);
        }

        // Cell-level visibility, for decorations which already know their cell.
        public bool VisibleCell(int index)
        {
            // Desktop cells use the mask directly, even on the boundary band; the index must lie
            // inside the grid.
            if (mode == FarmViewMode.Desktop && desktopInside != null) return desktopInside[index];
            return Visible(GridPresentation.AtHeight(grid.ToWorld(index), 0f));
        }
        private static bool Contains2D(Bounds b, Vector3 p) =>
            p.x >= b.min.x && p.x <= b.max.x && p.z >= b.min.z && p.z <= b.max.z;

        private void BuildDesktopMask()
        {
            if (desktopInside == null)
            {
                desktopInside = new bool[grid.Width * grid.Height];
                desktopEdge = new bool[grid.Width * grid.Height];
            }
            CellMask(desktop.Geometry.Outline, grid.Width, grid.Height, grid.CellSize,
                desktopInside, desktopEdge, rowCrossings);
        }

        // Rasterises the outline polygon into per-cell inside flags (row scanline,
        // even-odd) and marks a band of cells around the boundary.
        public static void CellMask(Vector2[] p, int w, int h, float cs, bool[] inside, bool[] edge,
            List<float> rowCrossings)
        {
            System.Array.Clear(edge, 0, edge.Length);
            for (int z = 0; z < h; z++)
            {
                // Each row is sampled at its cell-centre height, z times the cell size.
                float py = z * cs;
                rowCrossings.Clear();
                for (int i = 0, j = p.Length - 1; i < p.Length; j = i++)
                {
                    // Half-open comparison: an edge counts only when exactly one end lies above
                    // the scanline. A horizontal edge never counts, and a vertex on the line
                    // counts once.
                    if (p[i].y > py != p[j].y > py)
                    {
                        rowCrossings.Add((p[j].x - p[i].x) * (py - p[i].y) / (p[j].y - p[i].y) + p[i].x);
                    }
                }
                for (int x = 0; x < w; x++)
                {
                    float px = x * cs;
                    var oddCrossings = false;
                    // Even-odd over edges straddling this row, strictly so a vertex
                    // touching the scanline is not double counted.
                    for (int i = 0; i < rowCrossings.Count; i++)
                        if (px < rowCrossings[i]) oddCrossings = !oddCrossings;
                    inside[z * w + x] = oddCrossings;
                }
            }
            // Mark a one-cell band around the true boundary. A cell centre mathematically
            // lying on an edge is undefined, so it defers to the exact test downstream.
            for (int i = 0, j = p.Length - 1; i < p.Length; j = i++)
            {
                // Each polygon edge marks its own cell-space bounding box, widened by one cell on
                // every side and clamped to the grid. A long diagonal edge therefore marks a whole
                // rectangle of cells.
                int x0 = System.Math.Max(0, Mathf.FloorToInt(Mathf.Min(p[i].x, p[j].x) / cs + 0.5f) - 1);
                int x1 = System.Math.Min(w - 1, Mathf.FloorToInt(Mathf.Max(p[i].x, p[j].x) / cs + 0.5f) + 1);
                int z0 = System.Math.Max(0, Mathf.FloorToInt(Mathf.Min(p[i].y, p[j].y) / cs + 0.5f) - 1);
                int z1 = System.Math.Min(h - 1, Mathf.FloorToInt(Mathf.Max(p[i].y, p[j].y) / cs + 0.5f) + 1);
                for (int z = z0; z <= z1; z++)
                    for (int x = x0; x <= x1; x++)
                        edge[z * w + x] = true;
            }
        }

        // Draws the instanced ground cover, the forest rim and, on the desktop island,
        // the hanging vines and roots.
        public void Draw(Camera camera)
        {
            // Culling bounds come from the island of the current view.
            var grassParams = new RenderParams(blades) { camera = camera, shadowCastingMode = ShadowCastingMode.Off, receiveShadows = true, worldBounds = mode == FarmViewMode.Game ? full.Bounds : desktop.Bounds };
            GrassBatches batches = mode == FarmViewMode.Game ? fullGrass : desktopGrass;
            foreach (Matrix4x4[] batch in batches.Grass) Graphics.RenderMeshInstanced(grassParams, clump, 0, batch);
            grassParams.material = tall;
            foreach (Matrix4x4[] batch in batches.Tall) Graphics.RenderMeshInstanced(grassParams, clump, 0, batch);
            grassParams.material = low;
            foreach (Matrix4x4[] batch in batches.Low) Graphics.RenderMeshInstanced(grassParams, clump, 0, batch);
            grassParams.material = undergrowth;
            foreach (Matrix4x4[] batch in batches.Undergrowth) Graphics.RenderMeshInstanced(grassParams, clump, 0, batch);
            grassParams.material = bladesB;
            foreach (Matrix4x4[] batch in batches.Second) Graphics.RenderMeshInstanced(grassParams, clump, 0, batch);
            for (int colour = 0; colour < flowerColors.Length; colour++)
            {
                grassParams.material = flowerColors[colour];
                // Only the current season's flower lists are drawn.
                foreach (Matrix4x4[] batch in batches.Blooms[(int)season][colour])
                    Graphics.RenderMeshInstanced(grassParams, clump, 0, batch);
            }
            // The rim and haze belong to the game view only.
            if (mode == FarmViewMode.Game && rimMaterials != null)
            {
                var forest = new RenderParams(rimMaterials[0]) { camera = camera,
                    shadowCastingMode = ShadowCastingMode.Off, receiveShadows = false,
                    worldBounds = rimBounds };
                for (int i = 0; i < rimBatches.Length; i++)
                {
                    forest.material = rimMaterials[i];
                    foreach (Matrix4x4[] batch in rimBatches[i]) Graphics.RenderMeshInstanced(forest, rimMeshes[i], 0, batch);
                }
                if (hazeMaterial != null)
                {
                    forest.material = hazeMaterial;
                    foreach (Matrix4x4[] batch in hazeBatches) Graphics.RenderMeshInstanced(forest, hazeMesh, 0, batch);
                }
            }
            var vineParams = new RenderParams(vines) { camera = camera, shadowCastingMode = ShadowCastingMode.Off, receiveShadows = false };
            // Vines and roots are drawn only in the desktop view.
            if (mode == FarmViewMode.Game)
                return;
            Island island = mode == FarmViewMode.Game ? full : desktop;
            for (int i = 0; i < vineMeshes.Length; i++)
                foreach (Matrix4x4[] batch in island.Vines[i]) Graphics.RenderMeshInstanced(vineParams, vineMeshes[i], 0, batch);
            vineParams.material = roots;
            for (int i = 0; i < vineMeshes.Length; i++)
                foreach (Matrix4x4[] batch in island.Roots[i]) Graphics.RenderMeshInstanced(vineParams, vineMeshes[i], 0, batch);
        }

        public IsletInfo BuildIslet(int width, int height, Vector3 eastRim, float gap,
            int? isletSeed = null, bool west = false)
        {
            var cells = new List<Vector2Int>();
            for (int z = 0; z < height; z++)
                for (int x = 0; x < width; x++) cells.Add(new Vector2Int(1 + x, 1 + z));
            // An explicit seed gives the islet a shape of its own.
            int saved = seed;
            // Build reads the seed field, so it is swapped for this call and restored right after.
            // Refresh's structure check therefore still compares the state's seed.
            if (isletSeed.HasValue) seed = isletSeed.Value;
            Island islet = Build("Colony islet", cells, 1.2f);
            seed = saved;
            // Sit just off the given rim point (to the east, or to the west when asked),
            // centred on its Z. Only X and Z are placed from the rim point.
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (Vector2 point in islet.Geometry.Outline)
            {
                minX = Mathf.Min(minX, point.x); maxX = Mathf.Max(maxX, point.x);
                minZ = Mathf.Min(minZ, point.y); maxZ = Mathf.Max(maxZ, point.y);
            }
            var position = new Vector3(
                west ? eastRim.x - gap - maxX : eastRim.x + gap - minX, 0f,
                eastRim.z - (minZ + maxZ) * 0.5f);
            islet.Root.transform.localPosition += position;
            islets.Add(islet);
            var info = new IsletInfo { Root = islet.Root, Bounds = islet.Bounds };
            // Bounds, frame points and outline are in the islet's local space, so each one is
            // shifted by the same offset.
            info.Bounds.center += position;
            info.FramePoints = new Vector3[islet.FramePoints.Length];
            for (int i = 0; i < islet.FramePoints.Length; i++) info.FramePoints[i] = islet.FramePoints[i] + position;
            info.Outline = new Vector2[islet.Geometry.Outline.Length];
            for (int i = 0; i < info.Outline.Length; i++)
                info.Outline[i] = islet.Geometry.Outline[i] + new Vector2(position.x, position.z);
            return info;
        }

        public void Dispose()
        {
            full?.Dispose(); desktop?.Dispose();
            foreach (Island islet in islets) islet.Dispose();
            islets.Clear();
            // Shared meshes, textures and materials made here are released once, after every
            // island.
            foreach (UnityEngine.Object resource in owned) GreyboxMaterials.Release(resource);
        }
    }
}
