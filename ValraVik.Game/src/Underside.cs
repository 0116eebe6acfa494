using System;
using System.Collections.Generic;
using UnityEngine;
using Random = System.Random;

namespace ValraVik.Game
{
    /// One anchored stone on the underside: dressing sits ON the surface and sinks in the
    /// one along its inward normal, sized so the drop reads as a bite — no float, no deep cut.
    public readonly struct UndersideStoneInstance
    {
        public readonly int VertexIndex;        // surface anchor in the underside mesh
        public readonly int Variant;            // model material + stone rotation, per-instance scale
        public readonly float Scale;
        public readonly Vector3 Euler;          // arbitrary, cross-form identical
        public UndersideStoneInstance(int vertexIndex, int variant, float scale, Vector3 euler) {
            VertexIndex = vertexIndex; Variant = variant; Scale = scale; Euler = euler;
        }

        public Vector3 Anchor(IslandMesh mesh) => mesh.Vertices[VertexIndex];

        /// Local position that preserves the model's true padded bounds while rotating, then
        /// moves that rotated envelope BITE_* onto its inward-normal side of the surface.
        public Vector3 Position(IslandMesh mesh, Bounds rotatedBounds) {
            // The radius is the box's half-extent along the normal. Moving 1.02 times that against
            // the normal leaves the rotated bounds 2% clear of the anchor, and subtracting the
            // centre offsets the model's pivot. For example, normal (0,-1,0) with extents
            // (0.3,0.2,0.3) gives radius 0.2 and a shift of 0.204 upward.
            var inward = mesh.Normals[VertexIndex];
            var extents = rotatedBounds.extents;
            var radius = Math.Abs(inward.x) * extents.x + Math.Abs(inward.y) * extents.y
                       + Math.Abs(inward.z) * extents.z;
            return Anchor(mesh) - inward * (radius * 1.02f) - rotatedBounds.center;
        }
    }

    /// Derived underside dressing: a dangling vine hem along the rim and anchored stone.
    /// Everything follows the realized mesh (where stone can truly go); the dressing
    /// vocabulary is the SHARED catalog's, so greybox and downstream art read one brief.
    public static class UndersideDetails
    {
        static float Perimeter(Vector2[] outline) {
            var perimeter = 0f;
            for (var i = 1; i < outline.Length; i++)
                perimeter += (outline[i] - outline[i - 1]).magnitude;
            return perimeter;
        }

        /// One stone roughly every six meters on the lower underside bands.
        public static List<UndersideStoneInstance> Stones(IslandGeometry geometry, int seed) {
            // Fixed seed offsets keep stones, roots and soil-band stones on separate streams for
            // one seed.
            var random = new Random(seed + 1927);
            var perimeter = Perimeter(geometry.Outline);
            // For example, a 40 m perimeter gives round(6.06) = 6 stones, and there is always at
            // least one.
            var count = Math.Max(1, (int)Math.Round(perimeter / 6.6f));
            var stones = new List<UndersideStoneInstance>(count);
            for (var i = 0; i < count; i++) {
                // Next(2) picks ring 1 or ring 2, so the mesh needs at least three rings.
                var layer = 1 + random.Next(2);             // anchor only the lower two rings
                var ring = geometry.Underside.Rings[layer];
                // The ring is split into count equal slices, with one jittered vertex per slice;
                // the modulo guards the top edge. For example, 48 vertices and 6 stones put stone
                // 2 on index 16–23.
                var vertex = ring[(int)(((i + random.NextDouble()) * ring.Length / count) % ring.Length)];
                stones.Add(new UndersideStoneInstance(vertex, random.Next(3),
                    0.4f + (float)random.NextDouble() * 0.7f,
                    // Arbitrary upright Y — a lateral Y tip erased the authored samples, which
                    // must stand readable in any orientation.
                    new Vector3((float)random.NextDouble() * 34f - 17f,
                                (float)random.NextDouble() * 360f,
                                (float)random.NextDouble() * 34f - 17f)));
            }
            return stones;
        }

        /// Hanging hem: cards rooted in vertices at three depths along the rim, leaves out
        /// heading down and away, the under-ivy side the fixing decides to paint.
        public static List<VineCardInstance> Roots(IslandGeometry geometry, int seed) {
            var cards = new List<VineCardInstance>();
            var random = new Random(seed + 3257);
            var apex = IslandBuilder.ApexDepth(geometry.Outline);
            // Three depth bands push the hem's dense span down so a low first-person
            // overhang meets foliage.
            foreach (var deep in new[] { 0f, 0.4f, 0.65f }) {
                var mesh = geometry.Underside;
                // Band 0 uses ring 0. Deeper bands index rings 1–6 with the same i, so those rings
                // must match ring 1's length.
                var size = mesh.Rings[deep == 0f ? 0 : 1].Length;
                var points = new Vector3[size];
                var normals = new Vector3[size];
                for (var i = 0; i < size; i++) {
                    int fromRing;
                    if (deep > 0f) {
                        // The target height is apex times the band fraction. The loop walks down
                        // until the next ring is at or below that height, stopping at ring 5.
                        var depth = apex * deep;
                        fromRing = 1;
                        while (fromRing < 5 && mesh.Vertices[mesh.Rings[fromRing + 1][i]].y > depth) fromRing++;
                        var above = mesh.Vertices[mesh.Rings[fromRing][i]];
                        var below = mesh.Vertices[mesh.Rings[fromRing + 1][i]];
                        // Vector3.Lerp clamps t, so a target below ring 6 snaps to the ring 6
                        // vertex.
                        points[i] = Vector3.Lerp(above, below, (depth - above.y) / (below.y - above.y));
                    } else {
                        fromRing = 0;
                        points[i] = mesh.Vertices[mesh.Rings[0][i]];
                    }
                    // Radial out over the vertex's own outward direction (real surface normal),
                    // so leaves rest flush against the dangling plane everywhere.
                    var outward = mesh.Normals[mesh.Rings[fromRing][i]];
                    outward.y = 0f;
                    outward.Normalize();
                    normals[i] = outward;
                }
                var perimeter = 0f;
                // This loop closes the ring with a modulo, unlike the outline perimeters, which
                // rely on a repeated end point.
                for (var i = 0; i < points.Length; i++)
                    perimeter += (points[(i + 1) % points.Length] - points[i]).magnitude;
                // There is one card per 1.2 m, each 80% of its share. For example, 36 m gives 30
                // cards 0.96 m wide.
                var count = Math.Max(1, (int)Math.Round(perimeter / 1.2f));
                var width = perimeter * 0.8f / count;
                for (var i = 0; i < count; i++) {
                    var at = (int)(((i + random.NextDouble()) * points.Length / count) % points.Length);
                    cards.Add(new VineCardInstance(points[at], normals[at],
                        width, 0.8f + (float)random.NextDouble() * 0.8f, random.Next(3)));
                }
            }
            return cards;
        }
    }

    /// One seated stone band: point on the undercut face plus its inward cant (horizontal,
    /// unit length) and face angle — rotation is in the instance MATRIX, never the drawable.
    public readonly struct SoilBandStoneInstance
    {
        public readonly Vector2 Point;
        public readonly float Depth;       // growth meters below the apex surface
        public readonly Vector3 Normal;
        public readonly int Variant;
        public readonly float Scale;
        public readonly Vector3 Euler;
        public SoilBandStoneInstance(Vector2 point, float depth, Vector3 normal, int variant, float scale, Vector3 euler) {
            Point = point; Depth = depth; Normal = normal; Variant = variant; Scale = scale; Euler = euler;
        }

        /// Local position that preserves the model's true padded bounds while rotating, then
        /// lands the rotated envelope on its inward-normal side of the face.
        public Vector3 Position(Bounds rotatedBounds) {
            var extents = rotatedBounds.extents;
            // The normal has no y component, so only horizontal extents count. Depth is stored
            // positive and negated for y.
            var radius = Math.Abs(Normal.x) * extents.x + Math.Abs(Normal.z) * extents.z;
            return new Vector3(Point.x, -Depth, Point.y) - Normal * (radius * 1.02f) - rotatedBounds.center;
        }
    }

    /// Stones seated between each UPWARD soil core and its cavity, measured along the PAINTED
    /// face so the cant follows the line the grower sees: thick at the shoulder, fading into
    /// the core, growing toward the cavity. Authoring-time: the job is small and fixed, and
    /// every client must land the same read of the stone-bearing surface.
    public static class SoilBandStones
    {
        /// <summary>
        /// This is a radial scale about the outline's centre: 1 at depth 0, bulging to 1.008 at
        /// 0.12, falling to 0.995 at 0.48, easing to 0.96 at 1.15 and held there. For example,
        /// depth 0.3 gives 1.0015. Lerp clamps, so a negative depth gives 1.
        /// </summary>
        public static float Scale(float depth) =>
            depth <= 0.12f
                ? Mathf.Lerp(1f, 1.008f, depth / 0.12f)
                : depth <= 0.48f
                    ? Mathf.Lerp(1.008f, 0.995f, (depth - 0.12f) / 0.36f)
                    : Mathf.Lerp(0.995f, 0.96f, Mathf.Clamp01((depth - 0.48f) / 0.67f));

        public static List<SoilBandStoneInstance> Build(Vector2[] outline, int seed) {
            var perimeter = 0f;
            for (var i = 1; i < outline.Length; i++) perimeter += (outline[i] - outline[i - 1]).magnitude;
            // There is one stone per 4.2 m, and always at least one.
            var count = Math.Max(1, (int)Math.Round(perimeter / 4.2f));
            var segment = 0;
            var walked = 0f;
            var random = new Random(seed + 773);
            var center = Vector2.zero;
            // The centre averages every point except the last, which is assumed to repeat the
            // first. Max(1, ...) keeps tiny outlines from dividing by zero.
            for (var i = 0; i < outline.Length - 1; i++) center += outline[i];
            center /= Math.Max(1, outline.Length - 1);
            var stones = new List<SoilBandStoneInstance>(count);
            for (var i = 0; i < count; i++) {
                // The target sits in the middle 70% of slice i, so stones keep apart and targets
                // increase, letting the segment walk move forward only.
                var target = (i + 0.15f + (float)random.NextDouble() * 0.7f) * perimeter / count;
                while (segment < outline.Length - 2 && walked + (outline[segment + 1] - outline[segment]).magnitude < target) {
                    walked += (outline[segment + 1] - outline[segment]).magnitude;
                    segment++;
                }
                var edge = (outline[segment + 1] - outline[segment]).normalized;
                // Inward over this SEGMENT's own constant normal — the painter reads the same.
                var inward = new Vector3(edge.y, 0f, -edge.x);
                // The draw order (variant, scale, tilt, depth) is fixed; reordering it changes
                // every stone for a given seed.
                var variant = random.Next(3);
                var scale = 0.45f + (float)random.NextDouble() * 0.35f;
                var euler = new Vector3((float)random.NextDouble() * 34f - 17f,
                                        (float)random.NextDouble() * 360f,
                                        (float)random.NextDouble() * 34f - 17f);
                var depth = 0.3f + (float)random.NextDouble() * 0.7f;
                // Moving the rim point in or out by Scale(depth) follows the undercut face at that
                // depth.
                var point = center + (outline[segment] + edge * (target - walked) - center) * Scale(depth);
                stones.Add(new SoilBandStoneInstance(point, depth, inward, variant, scale, euler));
            }
            return stones;
        }
    }
}
