namespace ValraVik.Game
{
    /// <summary>What the wallpaper may spend on frames in one state.</summary>
    public struct WallpaperFrameDecision
    {
        public int TargetFps;
        public bool Render;
        public bool Msaa;
        public bool Watercolour;
        public float RenderScale;
        /// <summary>Asks Windows to run the process on efficient cores at low clocks.</summary>
        public bool EcoQoS;
    }

    /// <summary>The wallpaper's frame budget: a background should cost little, and nothing when nobody sees it.</summary>
    public static class WallpaperFramePolicy
    {
        public static WallpaperFrameDecision Decide(WallpaperVisibility visibility, bool battery, bool saver, long pixels)
        {
            // Fully covered: nothing is drawn, and the farm ticks on at 5 frames a second.
            if (visibility == WallpaperVisibility.Covered)
                return new WallpaperFrameDecision { TargetFps = 5, Render = false, RenderScale = 1, EcoQoS = true };
            // Above 2560×1440 the wallpaper draws at three quarters of the resolution and without MSAA.
            bool large = pixels > 2560L * 1440;
            bool partial = visibility == WallpaperVisibility.Partial;
            return new WallpaperFrameDecision
            {
                // 30 in full view, 20 when partly covered or on battery, 10 with the battery saver on.
                TargetFps = saver ? 10 : partial || battery ? 20 : 30,
                Render = true,
                Msaa = !battery && !saver && !large,
                Watercolour = !saver,
                RenderScale = large ? 0.75f : 1f,
                EcoQoS = battery || saver || partial,
            };
        }
    }

    /// <summary>
    /// Steadies the raw visibility readings: a reading that shows more of the wallpaper is taken at
    /// once, so the picture comes back without delay; one that shows less is taken only after it has
    /// lasted <see cref="Hold"/> seconds, so a passing window does not stop the drawing.
    /// </summary>
    public sealed class WallpaperVisibilityFilter
    {
        public const float Hold = 2f;
        private WallpaperVisibility state;
        private float held;

        /// <summary>Takes one reading covering period seconds and returns the steadied state.</summary>
        public WallpaperVisibility Step(WallpaperVisibility raw, float period)
        {
            // Game is the state before the first reading, so the first reading is taken as it is.
            if (state == WallpaperVisibility.Game || raw <= state) { state = raw; held = 0; return state; }
            held += period;
            if (held >= Hold) { state = raw; held = 0; }
            return state;
        }
    }
}
