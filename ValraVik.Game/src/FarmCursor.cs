using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game
{
    /// <summary>The carried tool as the system cursor. Cursor art and hotspots load from Resources
    /// (hotspots from Cursors/hotspots.json); a missing down pose falls back to the tool's ordinary
    /// pose, and a tool without any art leaves the default arrow.</summary>
    public sealed class FarmCursor
    {
        /// <summary>A click shows the tool's down pose for DownSeconds, after which the ordinary pose
        /// returns. The clock is supplied by the caller, never read from wall time here.</summary>
        public const string DownSuffix = "_down";
        public const float DownSeconds = 0.12f;
        /// <summary>
        /// Misses are cached as null too, so absent art is loaded only once.
        /// </summary>
        private readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
        private Dictionary<string, Vector2> spots;
        private string current;
        private float downUntil;

        public static string Name(FarmTool tool)
        {
            switch (tool)
            {
                case FarmTool.Fell: return "fell";
                case FarmTool.Weed: return "weed";
                case FarmTool.Plow: return "plow";
                case FarmTool.Sow: return "sow";
                case FarmTool.Build: return "build";
                default: return "hand";
            }
        }

        /// <summary>The art name for a tool's pose; a _down pose is its own file.</summary>
        public static string FrameName(FarmTool tool, bool down) => Name(tool) + (down ? DownSuffix : "");

        /// <summary>Idempotent: the cursor changes only when the frame does, and a click holds its
        /// _down pose for DownSeconds after it — pass the clock, not wall time.</summary>
        public void Update(FarmTool tool, bool show, bool held = false, bool clicked = false, float now = 0f)
        {
            // now must come from the same clock on every call, or the down window is wrong.
            if (clicked) downUntil = now + DownSeconds;
            // Holding keeps the down pose whatever the timer says. Hiding gives no name, which
            // means the default cursor.
            var name = show ? FrameName(tool, held || now < downUntil) : null;
            // The cursor is set only when the name changes, so an expired down window shows only
            // on a later Update.
            if (name == current) return;
            current = name;
            // Falls back to the ordinary pose's texture, but the hotspot is still looked up by the
            // _down name and becomes zero if that entry is missing.
            var texture = name == null ? null : Texture(name) ?? Texture(Name(tool));
            Cursor.SetCursor(texture, texture == null ? Vector2.zero : Hotspot(name), CursorMode.Auto);
        }

        public void Reset()
        {
            // Clearing current makes the next Update set the cursor even for the same frame.
            current = null;
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
        }

        private Texture2D Texture(string name)
        {
            if (!textures.TryGetValue(name, out var t))
                textures[name] = t = Resources.Load<Texture2D>("UI/V02/Cursors/" + name);
            return t;
        }

        private Vector2 Hotspot(string name)
        {
            // Read once; a missing file leaves the map empty and every hotspot at zero. Each entry
            // is an [x, y] array.
            if (spots == null)
            {
                spots = new Dictionary<string, Vector2>();
                var text = Resources.Load<TextAsset>("UI/V02/Cursors/hotspots");
                if (text != null)
                {
                    var root = JObject.Parse(text.text);
                    foreach (var pair in root)
                        spots[pair.Key] = new Vector2((float)pair.Value[0], (float)pair.Value[1]);
                }
            }
            return spots.TryGetValue(name, out var v) ? v : Vector2.zero;
        }
    }
}
