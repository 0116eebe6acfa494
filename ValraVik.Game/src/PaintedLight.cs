using System.Runtime.CompilerServices;
using UnityEngine;

namespace ValraVik.Game
{
    // Tints the painted materials to follow the scene's sky and daylight.
    public static class PaintedLight
    {
        public static Color CurrentTint { get; private set; } = Color.white;

        /// <summary>
        /// Daylight 0 keeps 55% of the sky tint and 1 keeps all of it, e.g. 0.5 scales it by 0.775.
        /// Alpha is forced to 1 so tinting never makes cards transparent.
        /// </summary>
        public static Color Tint(Color skyTint, float daylight)
        {
            var result = skyTint * (0.55f + 0.45f * daylight);
            result.a = 1f;
            return result;
        }

        public static void Apply(Color tint)
        {
            CurrentTint = tint;
            PaintedCatLibrary.Current?.Material?.SetColor("_Color", tint);
            PaintedCropLibrary.SetLight(tint);
            PaintedPropLibrary.Current?.Material?.SetColor("_Color", tint);
        }

        [RuntimeInitializeOnLoadMethod(
            RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset() => CurrentTint = Color.white;
    }
}
