using ValraVik.Core;
using Newtonsoft.Json;
using UnityEngine;

namespace ValraVik.Game
{
    /// <summary>Placement of the demolish button, relative to the close button.</summary>
    public sealed class DemolishRect
    {
        /// <summary>
        /// Dx and Dy offset from the close button's origin; W and H are the demolish button's size.
        /// </summary>
        public float Dx, Dy, W, H;
        static DemolishRect cached;

        public static DemolishRect Load()
        {
            // Loaded once and shared by every caller.
            if (cached != null) return cached;
            TextAsset asset = Resources.Load<TextAsset>("UI/Kit/Demolish/layout");
            // Built-in fallback when the layout asset is missing.
            cached = asset != null ? JsonConvert.DeserializeObject<DemolishRect>(asset.text) : new DemolishRect { Dx = -96.660f, Dy = -6.28f, W = 91.150f, H = 90.740f };
            return cached;
        }

        /// <summary>
        /// Example: a close rect at (500, 20) gives (403.34, 13.72, 91.15, 90.74).
        /// </summary>
        public Rect From(Rect close) => new Rect(close.x + Dx, close.y + Dy, W, H);
    }

    /// <summary>A first tap arms Demolish for a building and a second tap on it confirms; arming
    /// lapses after three seconds. Time is injected so the state machine is testable.</summary>
    public sealed class DemolishConfirm
    {
        const float WindowSeconds = 3f;
        int id = -1;
        float until;

        /// <summary>
        /// Strictly before until: a tap exactly at the deadline re-arms instead of confirming.
        /// </summary>
        public bool Confirming(int buildingId, float now) { return id == buildingId && now < until; }

        /// <returns>True on the confirmation tap; otherwise the countdown is (re)armed.</returns>
        public bool Click(int buildingId, float now)
        {
            // Confirming disarms, so a third tap starts over.
            if (Confirming(buildingId, now)) { id = -1; return true; }
            // A tap on another building or after the lapse arms it afresh. Example: arm at 10,
            // confirm before 13, and a tap at 13 re-arms until 16.
            id = buildingId;
            until = now + WindowSeconds;
            return false;
        }

        public void Reset() { id = -1; }
    }
}
