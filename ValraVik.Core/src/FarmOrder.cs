using System;
namespace ValraVik.Core {
public static class FarmOrder {
    /// <summary>
    /// A planted crop wins. A plan counts only on clear land that is not a path.
    /// </summary>
    public static string CropOf(CellState cell) {
        var clear = cell.Land == Land.Clear && !cell.Path;
        return cell.Crop?.CropId ?? (clear ? cell.Plan : null);
    }
    /// <summary>
    /// A crop is lone when none of its four neighbours match and at least two hold other crops.
    /// Empty neighbours and cells off the grid are ignored.
    /// </summary>
    public static bool OutOfPlace(FarmState state, GridRules grid, int index) {
        var here = CropOf(state.Cells[index]);
        if (here == null) return false;
        int x = index % grid.Width, y = index / grid.Width;
        int around = 0, conflicts = 0;
        for (int i = 0; i < 4; i++) {
            int nx = x + (i == 0 ? 1 : i == 1 ? -1 : 0), ny = y + (i == 2 ? 1 : i == 3 ? -1 : 0);
            if (nx < 0 || ny < 0 || nx >= grid.Width || ny >= grid.Height) continue;
            var neighbour = CropOf(state.Cells[ny * grid.Width + nx]);
            if (neighbour == null) continue;
            if (neighbour == here) around++; else conflicts++;
        }
        return around == 0 && conflicts >= 2;
    }
    /// <summary>
    /// Returns the nearest lone cell inside the square, or −1. The strict &lt; keeps the first
    /// row-major cell on ties.
    /// </summary>
    public static int MixedNear(FarmState state, GridRules grid, Vec2 position, int radius) {
        int cx = (int)Math.Round(position.X), cy = (int)Math.Round(position.Y), best = -1;
        float bestScore = float.MaxValue;
        for (int y = Math.Max(0, cy - radius); y <= Math.Min(grid.Height - 1, cy + radius); y++)
        for (int x = Math.Max(0, cx - radius); x <= Math.Min(grid.Width - 1, cx + radius); x++) {
            var index = y * grid.Width + x;
            if (!OutOfPlace(state, grid, index)) continue;
            float dx = x - position.X, dy = y - position.Y, d = dx * dx + dy * dy;
            if (d < bestScore) { bestScore = d; best = index; }
        }
        return best;
    }
    /// <summary>
    /// Returns the share of crop cells that are not lone, e.g. 8 crops with 2 lone gives 0.75. A
    /// grid with no crops scores 1.
    /// </summary>
    public static double SectorScore(FarmState state, GridRules grid) {
        int checkedCount = 0, good = 0;
        for (int i = 0; i < state.Cells.Count; i++) if (CropOf(state.Cells[i]) != null) {
            checkedCount++;
            if (!OutOfPlace(state, grid, i)) good++;
        }
        return checkedCount == 0 ? 1 : (double)good / checkedCount;
    }
}
}
