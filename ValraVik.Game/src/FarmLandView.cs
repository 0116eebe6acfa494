using System.Collections.Generic;
using UnityEngine;
using ValraVik.Core;

namespace ValraVik.Game
{
    /// <summary>The outline of the farm land: a faint ground tint over its cells and a solid line on
    /// its outer edge.</summary>
    public sealed class FarmLandView : System.IDisposable
    {
        private readonly GridRules grid;
        private readonly GameObject root;
        private readonly Mesh tint;
        private readonly Mesh border;
        private readonly Material tintMaterial;
        private readonly Material borderMaterial;
        private readonly bool[] owned;
        private bool initialized;

        public FarmLandView(GridRules grid, Transform parent)
        {
            this.grid = grid;
            // One flag per grid cell, indexed the same way FarmLand.Owned is asked; all start
            // unowned.
            owned = new bool[grid.Width * grid.Height];
            root = new GameObject("Farm land");
            root.transform.SetParent(parent, worldPositionStays: false);
            // The tint at alpha 0.16 stays faint; the border at 0.75 reads solid. Queue 2971 draws
            // the border after the tint.
            tintMaterial = CreateMaterial(new Color(0.98f, 0.85f, 0.54f, 0.16f), 2970);
            borderMaterial = CreateMaterial(new Color(0.48f, 0.31f, 0.1f, 0.75f), 2971);
            tint = Part("Owned cells", tintMaterial);
            border = Part("Outer border", borderMaterial);
            // Hidden until Refresh is called with visible true.
            root.SetActive(false);
        }

        // Built on the ground material, so the outline reads on the same ground it lies over.
        private static Material CreateMaterial(Color color, int queue)
        {
            var source = Resources.Load<Material>("Materials/CatGround");
            // Falls back to the URP unlit shader when the ground material is not in Resources.
            var material = source != null ? new Material(source) : new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            CatViewAssets.ConfigureGroundMaterial(material);
            // A white texture leaves _BaseColor as the only colour.
            material.SetTexture("_BaseMap", Texture2D.whiteTexture);
            material.SetColor("_BaseColor", color);
            material.renderQueue = queue;
            return material;
        }

        private Mesh Part(string name, Material material)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(root.transform, worldPositionStays: false);
            // 32-bit indices let a large outline exceed 65,535 vertices.
            var mesh = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.sortingOrder = -60;
            return mesh;
        }

        /// <summary>Show or hide, rebuilding the meshes only when the owned set changed.</summary>
        public void Refresh(FarmState state, FarmRules rules, bool visible)
        {
            if (root.activeSelf != visible) root.SetActive(visible);
            if (!visible) return;

            // The first visible call always builds, even if every cell is unowned and matches the
            // all-false start.
            bool changed = !initialized;
            // Ownership is compared only while shown; after a hidden stretch the next show
            // compares against the last built snapshot.
            for (int i = 0; i < owned.Length; i++)
            {
                bool now = FarmLand.Owned(state, rules, i);
                if (owned[i] != now)
                {
                    owned[i] = now;
                    changed = true;
                }
            }
            if (!changed) return;
            initialized = true;

            var outline = FarmLand.Outline(state, rules);
            float half = grid.CellSize * 0.5f;
            // Lift scales with cell size, e.g. 2 units gives 0.032 above ground; the border sits
            // 0.001 higher still so it never fights the tint.
            float lift = 0.016f * grid.CellSize;

            var vertices = new List<Vector3>(outline.cells.Count * 4);
            var triangles = new List<int>(outline.cells.Count * 6);
            foreach (var id in outline.cells)
            {
                var centre = grid.ToWorld(id);
                Quad(vertices, triangles, centre.X - half, centre.Y - half, centre.X + half, centre.Y + half, lift);
            }
            Set(tint, vertices, triangles);

            vertices.Clear();
            triangles.Clear();
            // In world units and not scaled by cell size, so each border strip is 0.06 wide at any
            // grid scale.
            const float thickness = 0.03f;
            foreach (var edge in outline.edges)
            {
                var centre = grid.ToWorld(edge.CellIndex);
                // West and east edges run along z; north and south edges run along x.
                bool along = edge.Side == LandSide.West || edge.Side == LandSide.East;
                // e.g. a West edge of the cell centred at (5, 5) with half 0.5 gives a strip from
                // x 4.47 to 4.53 and z 4.5 to 5.5.
                float ox = centre.X + (edge.Side == LandSide.West ? -half : edge.Side == LandSide.East ? half : 0f);
                float oy = centre.Y + (edge.Side == LandSide.South ? -half : edge.Side == LandSide.North ? half : 0f);
                Quad(vertices, triangles,
                    ox - (along ? thickness : half), oy - (along ? half : thickness),
                    ox + (along ? thickness : half), oy + (along ? half : thickness), lift + 0.001f);
            }
            Set(border, vertices, triangles);
        }

        private static void Quad(List<Vector3> vertices, List<int> triangles, float x0, float z0, float x1, float z1, float height)
        {
            int b = vertices.Count;
            // Ground is x/z; height is y.
            vertices.Add(new Vector3(x0, height, z0));
            // Clockwise seen from above, so the face points up.
            vertices.Add(new Vector3(x0, height, z1));
            vertices.Add(new Vector3(x1, height, z1));
            vertices.Add(new Vector3(x1, height, z0));
            triangles.Add(b); triangles.Add(b + 1); triangles.Add(b + 2);
            triangles.Add(b); triangles.Add(b + 2); triangles.Add(b + 3);
        }

        private static void Set(Mesh mesh, List<Vector3> vertices, List<int> triangles)
        {
            // Cleared first so old triangles never index past a shorter new vertex list.
            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            // Fresh bounds keep the renderer from being culled using the old outline's extent.
            mesh.RecalculateBounds();
        }

        public void Dispose()
        {
            // The meshes, materials and root are this view's own.
            GreyboxMaterials.Release(tint);
            GreyboxMaterials.Release(border);
            GreyboxMaterials.Release(tintMaterial);
            GreyboxMaterials.Release(borderMaterial);
            GreyboxMaterials.Release(root);
        }
    }
}
