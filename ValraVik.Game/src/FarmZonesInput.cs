using UnityEngine;

namespace ValraVik.Game
{
    public static class FarmZonesInput
    {
        /// <summary>
        /// Both corners are inclusive, and they may be given in any order. Example: (3,5) and (1,2)
        /// give x 1, y 2, width 3, height 4.
        /// </summary>
        public static (int x, int y, int width, int height) Rect(Vector2Int a, Vector2Int b)
        {
            int x = Mathf.Min(a.x, b.x), y = Mathf.Min(a.y, b.y);
            return (x, y, Mathf.Max(a.x, b.x) - x + 1, Mathf.Max(a.y, b.y) - y + 1);
        }

        public static ValraVik.Core.ZoneKind KindFor(ValraVik.Core.FarmTool tool,
            ValraVik.Core.FarmState state, int x, int y, int w, int h)
        {
            if (tool == ValraVik.Core.FarmTool.Plow) return ValraVik.Core.ZoneKind.Plow;
            if (tool == ValraVik.Core.FarmTool.Sow) return ValraVik.Core.ZoneKind.Sow;
            if (tool == ValraVik.Core.FarmTool.Harvest) return ValraVik.Core.ZoneKind.Harvest;
            if (tool == ValraVik.Core.FarmTool.Weed) return ValraVik.Core.ZoneKind.ClearWeed;
            // Only in-bounds cells holding a resource are counted. A tie, including an area with
            // no resources, gives HarvestWood.
            int trees = 0, rocks = 0;
            for (int cy = y; cy < y + h; cy++)
                for (int cx = x; cx < x + w; cx++)
                    if (state.InBounds(cx, cy) && state.Cells[cy * state.Width + cx].Resource is { } resource)
                    {
                        if (resource.Kind == ValraVik.Core.ResourceKind.Tree) trees++;
                        if (resource.Kind == ValraVik.Core.ResourceKind.Quarry) rocks++;
                    }
            return rocks > trees ? ValraVik.Core.ZoneKind.Quarry : ValraVik.Core.ZoneKind.Fell;
        }
    }
}
