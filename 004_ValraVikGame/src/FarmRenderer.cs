using ValraVik.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace ValraVik.Game
{
    /// <summary>Player-readable feedback the shell raises (sound and floats).</summary>
    public enum ShellEventKind { Walk, Harvest, Crop, Unlock }

    public struct ShellEvent
    {
        public ShellEventKind Kind;
        public int X, Y;
        /// <summary>
        /// Position defaults to 0,0 for events raised without a location.
        /// </summary>
        public ShellEvent(ShellEventKind kind, int x = 0, int y = 0) { Kind = kind; X = x; Y = y; }
    }
}
