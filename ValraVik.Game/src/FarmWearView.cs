using System;
using System.Collections.Generic;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game
{
    /// <summary>
    /// The paths the cats tread into the ground: one flat decal per worn cell, as opaque as the
    /// cell is worn. Core's FarmWear keeps the wear; this only shows it.
    /// </summary>
    public sealed class FarmWearView : IDisposable
    {
        /// <summary>Wear is shown in sixteenths, so slow fading rebuilds the mesh only now and then.</summary>
        const float Steps = 16f;

        readonly GridRules grid;
        GameObject root;
        Mesh mesh;
        Material material;
        long shown = -1;
        Season shownSeason;

        public FarmWearView(GridRules grid) => this.grid = grid;

        public void Refresh(FarmState state, Season season, Transform parent)
        {
            // Built on the first refresh, under the farm view's root.
            if (root == null)
            {
                root = new GameObject("Worn paths", typeof(MeshFilter), typeof(MeshRenderer));
                root.transform.SetParent(parent, false);
                mesh = new Mesh { name = "Worn paths" };
                var source = Resources.Load<Material>("Materials/CatGround");
                material = source != null ? new Material(source) : new Material(Shader.Find("Universal Render Pipeline/Unlit"));
                CatViewAssets.ConfigureGroundMaterial(material);
                material.SetTexture("_BaseMap", Texture2D.whiteTexture);
                root.GetComponent<MeshFilter>().sharedMesh = mesh;
                root.GetComponent<MeshRenderer>().sharedMaterial = material;
            }
            // A cheap signature of the shown levels; the mesh is rebuilt only when it changes.
            long signature = 17;
            foreach (KeyValuePair<int, float> worn in state.Wear)
                signature = signature * 31 + worn.Key * 64 + Level(worn.Value);
            if (signature == shown && season == shownSeason) return;
            shown = signature; shownSeason = season;
            // Trodden snow reads pale blue-grey; the rest of the year the path is bare earth.
            var tint = season == Season.Winter ? new Color(.78f, .8f, .86f) : new Color(.55f, .43f, .3f);
            var vertices = new List<Vector3>();
            var colors = new List<Color>();
            var triangles = new List<int>();
            var half = grid.CellSize * .5f;
            foreach (KeyValuePair<int, float> worn in state.Wear)
            {
                var level = Level(worn.Value);
                if (level == 0) continue;
                var centre = GridPresentation.AtHeight(grid.ToWorld(worn.Key), .015f * grid.CellSize);
                var colour = new Color(tint.r, tint.g, tint.b, .7f * level / Steps);
                var i = vertices.Count;
                vertices.Add(centre + new Vector3(-half, 0, -half)); vertices.Add(centre + new Vector3(half, 0, -half));
                vertices.Add(centre + new Vector3(half, 0, half)); vertices.Add(centre + new Vector3(-half, 0, half));
                for (var c = 0; c < 4; c++) colors.Add(colour);
                triangles.AddRange(new[] { i, i + 2, i + 1, i, i + 3, i + 2 });
            }
            mesh.Clear();
            mesh.vertices = vertices.ToArray();
            mesh.colors = colors.ToArray();
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateBounds();
            root.SetActive(vertices.Count > 0);
        }

        static int Level(float wear) => Mathf.RoundToInt(Mathf.Clamp01(wear) * Steps);

        public void Dispose()
        {
            if (root == null) return;
            root.SetActive(false);
            GreyboxMaterials.Release(root);
            GreyboxMaterials.Release(mesh);
            GreyboxMaterials.Release(material);
        }
    }
}
