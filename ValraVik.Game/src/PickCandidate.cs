using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game
{
    /// <summary>
    /// One picking target: its grid cell, its screen rectangle, its depth and the alpha source used
    /// to test hits.
    /// </summary>
    public readonly struct PickCandidate
    {
        public readonly int Cell;
        public readonly Rect ScreenRect;
        public readonly float Depth;
        public readonly IPickAlpha Alpha;

        public PickCandidate(int cell, Rect screenRect, float depth, IPickAlpha alpha)
        {
            Cell = cell;
            ScreenRect = screenRect;
            Depth = depth;
            Alpha = alpha;
        }
    }
}
