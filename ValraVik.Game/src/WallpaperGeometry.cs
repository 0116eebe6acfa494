using UnityEngine;

namespace ValraVik.Game
{
    /// <summary>
    /// Maps the 1920×1080 design onto the screen and keeps the desktop HUD clear of the work area's right and bottom edges.
    /// The 8 px clamp, in one definition, so its callers cannot drift apart.
    /// </summary>
    public static class WallpaperGeometry
    {
        public const float Margin = 8;

        public static Rect DesignToScreen(Rect design, float screenWidth, float screenHeight)
        {
            float scale = MockupCanvas.ScaleFor(screenWidth, screenHeight, 1920, 1080);
            Vector2 origin = MockupCanvas.OffsetFor(screenWidth, screenHeight, 1920, 1080);
            return new Rect(origin.x + design.x * scale, origin.y + design.y * scale, design.width * scale, design.height * scale);
        }

        /// <summary>The full shift, design px, that keeps the HUD 8 px clear of an inset's bottom and right work-area edge, and is zero when it already is. A negative shift moves up and left.</summary>
        public static Vector2 KeepInside(Rect design, float screenWidth, float screenHeight, float insetRight, float insetBottom)
        {
            float scale = MockupCanvas.ScaleFor(screenWidth, screenHeight, 1920, 1080);
            Rect fit = DesignToScreen(design, screenWidth, screenHeight);
            // Shift = min(0, screen − inset − 8 − right or bottom edge). With a screen 1080 high,
            // an inset of 40 and a HUD bottom at 1060, it is 1080 − 40 − 8 − 1060 = −28.
            float shiftX = Mathf.Min(0, screenWidth - Mathf.Max(0, insetRight) - Margin - fit.xMax);
            float shiftY = Mathf.Min(0, screenHeight - Mathf.Max(0, insetBottom) - Margin - fit.yMax);
            // Converted back to design px, so at scale 2 a shift of −28 screen px becomes −14. A
            // scale of zero gives no shift instead of a division by zero.
            return scale > 0 ? new Vector2(shiftX / scale, shiftY / scale) : Vector2.zero;
        }

        // The same clamp for a rectangle laid out at the given scale.
        public static Vector2 KeepInsideScaled(Rect hud, float scale, float screenWidth, float screenHeight, float insetRight, float insetBottom)
        {
            // A non-positive scale returns no shift, which also avoids the division below.
            if (scale <= 0) return Vector2.zero;
            float shiftX = Mathf.Min(0, screenWidth - Mathf.Max(0, insetRight) - Margin - hud.xMax * scale);
            float shiftY = Mathf.Min(0, screenHeight - Mathf.Max(0, insetBottom) - Margin - hud.yMax * scale);
            return new Vector2(shiftX / scale, shiftY / scale);
        }

        public static bool Hit(Vector2 client, Rect screen) { return screen.Contains(client); }

        /// <summary>A click is a button coming up within 8 px of where it went down.</summary>
        public static bool IsClick(Vector2 press, Vector2 release) { return (release - press).sqrMagnitude <= 64; }
    }
}
