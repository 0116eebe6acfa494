using UnityEngine;

namespace ValraVik.Game
{
    public static partial class PaintedCardPicking
    {
        public const float AlphaThreshold = 0.3f;
        public static int Pick(
            System.Collections.Generic.List<PickCandidate> candidates, Vector2 screen)
        {
            return TryPick(candidates, screen, out PickCandidate best) ? best.Cell : -1;
        }

        static int ByDepth(PickCandidate a, PickCandidate b) => a.Depth.CompareTo(b.Depth);

        /// <summary>
        /// The nearest candidate whose rectangle holds the point and whose art is opaque enough
        /// there; the list is sorted by depth on the way.
        /// </summary>
        public static bool TryPick(
            System.Collections.Generic.List<PickCandidate> candidates, Vector2 screen, out PickCandidate best)
        {
            candidates.Sort(ByDepth);
            foreach (var candidate in candidates)
            {
                Rect r = candidate.ScreenRect;
                if (!r.Contains(screen)) continue;
                if (candidate.Alpha != null && candidate.Alpha.Sample((screen.x - r.x) / r.width, (screen.y - r.y) / r.height) < AlphaThreshold) continue;
                best = candidate;
                return true;
            }
            best = default;
            return false;
        }

        // Camera-facing screen rectangle of a world box (cheap broad
        // phase). z > 0 = in front of the camera.
        public static bool TryScreenRect(
            Camera camera, Bounds worldBounds, out Rect rect, out float depth)
        {
            var projection = new ScreenProjection(camera);
            return TryScreenRect(
                in projection, worldBounds, out rect, out depth);
        }

        /// <summary>
        /// Takes the projection by reference so one projection can serve many boxes. Returns false
        /// with a default rect when no corner is in front.
        /// </summary>
        public static bool TryScreenRect(
            in ScreenProjection projection,
            Bounds worldBounds, out Rect rect, out float depth)
        {
            float minX = float.MaxValue, minY = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue;
            depth = float.MaxValue;
            bool any = false;
            // Bits 0, 1 and 2 of i choose max over min for x, y and z, so the eight passes cover
            // each corner once.
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3(
                    (i & 1) == 0
                        ? worldBounds.min.x
                        : worldBounds.max.x,
                    (i & 2) == 0
                        ? worldBounds.min.y
                        : worldBounds.max.y,
                    (i & 4) == 0
                        ? worldBounds.min.z
                        : worldBounds.max.z);
                var screenPoint = projection.ToScreen(corner);
                // Corners at or behind the camera plane are skipped, so the rect spans only the
                // corners in front and depth is the nearest of those.
                if (screenPoint.z <= 0)
                {
                    continue;
                }

                any = true;
                minX = Mathf.Min(minX, screenPoint.x);
                maxX = Mathf.Max(maxX, screenPoint.x);
                minY = Mathf.Min(minY, screenPoint.y);
                maxY = Mathf.Max(maxY, screenPoint.y);
                depth = Mathf.Min(depth, screenPoint.z);
            }

            rect = any ? Rect.MinMaxRect(minX, minY, maxX, maxY) : default;
            return any;
        }
    }
}
