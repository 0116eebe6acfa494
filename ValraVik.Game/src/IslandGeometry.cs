using UnityEngine;

namespace ValraVik.Game
{
    public sealed class IslandMesh
    {
        public Vector3[] Vertices;
        public Vector2[] UV;
        public int[] Triangles;
        public Vector3[] Normals;
        public Color[] Colors;
        public int[][] Rings;
    }

    /// <summary>
    /// Island outline plus three separate meshes: top surface, soil and underside.
    /// </summary>
    public sealed class IslandGeometry
    {
        public Vector2[] Outline;
        public IslandMesh Top;
        public IslandMesh Soil;
        public IslandMesh Underside;
    }
}
