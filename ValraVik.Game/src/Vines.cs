using System;
using System.Collections.Generic;
using UnityEngine;
using Random = System.Random;

namespace ValraVik.Game
{
    /// One ivy curtain card: painted plane resting on the rim wall, foliage up, leaves out.
    public readonly struct VineCardInstance
    {
        public readonly Vector3 Position;
        public readonly Vector3 Normal;
        public readonly float Width;
        public readonly float Height;
        public readonly int Variant;
        public VineCardInstance(Vector3 position, Vector3 normal, float width, float height, int variant) {
            Position = position; Normal = normal; Width = width; Height = height; Variant = variant;
        }
    }

    /// <summary>
    /// Ivy cards come from a single walk along the outline, so card order follows the outline's
    /// point order.
    /// </summary>
    public static class VineCards
    {
        /// Curtain around the rim: cover-shot ivy in overlapping runs that yield to openings
        /// of varying width and interval, so the wall reads as organic growth, not coverage.
        public static List<VineCardInstance> Build(Vector2[] outline, int seed) {
            var perimeter = 0f;
            for (var i = 1; i < outline.Length; i++)
                perimeter += (outline[i] - outline[i - 1]).magnitude;
            // Bunches every ~1.3 m: ragged, gapped foliage read at game scale; second bunches
            // packed tight gave the rim the green-stripe artifact (observed).
            var count = Math.Max(1, (int)Math.Ceiling(perimeter / 1.3f));
            var random = new Random(seed);
            var weights = new float[count];
            var total = 0f;
            // The weights run 0.94–1.06 and are normalised by their total, so the shares sum
            // exactly to the perimeter.
            for (var i = 0; i < count; i++) { weights[i] = 0.94f + (float)random.NextDouble() * 0.12f; total += weights[i]; }
            var cards = new List<VineCardInstance>(count);
            var segment = 0;
            var walked = 0f;
            var cursor = 0f;
            for (var i = 0; i < count; i++) {
                var width = perimeter * weights[i] / total;
                var bunch = width * 0.85f;
                // Each bunch spans 85% of its share, and its centre jitters only within the
                // leftover 15%, so bunches never overlap. For example, a 1.3 m share gives a 1.105
                // m bunch centred 0.55–0.75 m into the share.
                var along = cursor + bunch * 0.5f + (width - bunch) * (float)random.NextDouble();
                // Positions only increase, so the segment walk moves forward only. Past the last
                // segment, a position extrapolates along that segment.
                while (segment < outline.Length - 2 && walked + (outline[segment + 1] - outline[segment]).magnitude < along) {
                    walked += (outline[segment + 1] - outline[segment]).magnitude;
                    segment++;
                }
                var edge = (outline[segment + 1] - outline[segment]).normalized;
                // This is the clockwise perpendicular, which points outward only for
                // counter-clockwise outlines.
                var outward = new Vector2(edge.y, -edge.x);
                // Ivy creeps off the ground LAW_* lifts it by: at rim height the block
                // closers cover it from outside and strand it mid-air (observed).
                var rest = outline[segment] + edge * (along - walked) + outward * 0.04f;
                cards.Add(new VineCardInstance(
                    new Vector3(rest.x, 0.06f, rest.y),
                    new Vector3(outward.x, 0f, outward.y), bunch,
                    0.55f + (float)random.NextDouble() * 0.4f, random.Next(3)));
                cursor += width;
            }
            return cards;
        }
    }
}
