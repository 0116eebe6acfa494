using UnityEngine;

namespace ValraVik.Game
{
    /// <summary>
    /// Restrained page-turn motion for OnGUI panels: scale and fade from the
    /// panel centre, 150 ms ease-out.
    /// </summary>
    public sealed class PaperMotion
    {
        float opened;
        Matrix4x4 matrix;
        Color color;

        /// <summary>Call when the panel transitions from closed to open.</summary>
        public void Open() => opened = Time.unscaledTime;

        /// <summary>Bracket the panel body with Begin/End inside OnGUI.</summary>
        public void Begin(Rect rect)
        {
            matrix = GUI.matrix;
            color = GUI.color;
            // Matrix and colour are saved before the early return so End restores them for every
            // event type; only Repaint draws scaled and faded.
            if (Event.current.type != EventType.Repaint) return;
            var t = Mathf.Clamp01((Time.unscaledTime - opened) / 0.15f);
            var e = Mathf.SmoothStep(0f, 1f, t);
            GUI.color = new Color(color.r, color.g, color.b, color.a * e);
            // Scale runs from 0.9 to 1. Translating by centre × (1 − s) pins the centre: at x =
            // 400 and s = 0.9 the offset is 40, and 400 × 0.9 + 40 = 400.
            var s = 0.9f + 0.1f * e;
            GUI.matrix = matrix * Matrix4x4.TRS(new Vector3(rect.center.x * (1f - s),
                rect.center.y * (1f - s), 0f), Quaternion.identity, new Vector3(s, s, 1f));
        }

        public void End()
        {
            GUI.matrix = matrix;
            GUI.color = color;
        }
    }
}
