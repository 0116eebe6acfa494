namespace ValraVik.Game {
    public enum WallpaperVisibility {
        /// <summary>
        /// Game mode; also the enum's default value, being zero.
        /// </summary>
        Game,
        Visible, // Wallpaper is fully visible.
        Partial, // Wallpaper is partially visible.
        Covered, // Wallpaper is fully covered.
    }
}
