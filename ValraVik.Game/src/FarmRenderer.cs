using ValraVik.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace ValraVik.Game
{
    public struct ShellEvent
    {
        public ShellEventKind Kind;
        public int X, Y;
        /// <summary>
        /// Position defaults to 0,0 for events raised without a location.
        /// </summary>
        public ShellEvent(ShellEventKind kind, int x = 0, int y = 0) { Kind = kind; X = x; Y = y; }
    }

    /// <summary>
    /// The switch of the renderer's watercolour pass and the camera it applies to; the pass
    /// itself is the renderer's.
    /// </summary>
    public static class FarmWatercolorFeature
    {
        public static bool Enabled;
        public static Camera TargetCamera;
    }
}
