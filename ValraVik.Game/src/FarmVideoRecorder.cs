using System;
using System.Collections;
using System.Globalization;
using System.IO;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game
{
    /// <summary>
    /// Captures a framebuffer frame each rendered frame and asks Unity to
    /// quit at the end. The capture frame rate fixes each frame's time step,
    /// so frame N is second N/Fps regardless of machine speed.
    /// </summary>
    public sealed class FarmVideoRecorder : MonoBehaviour
    {
        string directory;
        int fps, total, frame;
        double after;
        bool warming;
        float[] rampSeconds, rampSpeeds;
        bool rampStarted;
        float rampOrigin;
        GUIStyle chip;
        /// <summary>
        /// Time.captureFramerate fixes each frame's step at this value.
        /// </summary>
        public float FrameSeconds => 1f / fps;
        /// <summary>True while the simulated time is before the capture start.</summary>
        public bool WarmingUp(double simTime) => warming = simTime < after;
        /// <summary>Simulated seconds since the first captured frame.</summary>
        public float Seconds => frame / (float)fps;
        /// <summary>True when a ramp was parsed and has been started.</summary>
        public bool HasRamp => rampSeconds != null && rampStarted;

        /// <summary>Re-zeroes ramp time at the current captured second.</summary>
        public void StartRamp()
        {
            // Later calls keep the first origin.
            if (rampStarted) return;
            rampStarted = true;
            rampOrigin = Seconds;
        }

        /// <summary>Speed multiplier selected by simulated seconds since the ramp opening.</summary>
        public float RampSpeed => SpeedAt(Seconds - rampOrigin, rampSeconds, rampSpeeds);

        /// <summary>The capture component reachable from a running scene.</summary>
        public static FarmVideoRecorder Current { get; private set; }

        /// <summary>The running recorder, creating one when launch flags ask.</summary>
        public static FarmVideoRecorder Ensure()
        {
            if (Current != null) return Current;
            var host = new GameObject("Video recorder");
            var made = FromArgs(host);
            // Without -recordVideo and a path, the empty host is discarded.
            if (made == null) { Destroy(host); return null; }
            // This keeps the recorder alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(host);
            return Current = made;
        }

        /// <summary>Speed of the ramp segment containing the given second.</summary>
        public static float SpeedAt(float seconds, float[] durations, float[] speeds)
        {
            // Durations add up to segment ends. With durations [10, 5] and speeds [1, 4], second
            // 12 gives 4. After second 15 the last speed holds. Both arrays must be non-empty and
            // the same length, which ParseRamp ensures.
            var at = 0f;
            for (var i = 0; i < durations.Length; i++)
            {
                at += durations[i];
                if (seconds < at) return speeds[i];
            }
            return speeds[speeds.Length - 1];
        }

        /// <summary>Parses a "seconds:speed,seconds:speed" ramp; false on any malformed part.</summary>
        public static bool ParseRamp(string text, out float[] durations, out float[] speeds)
        {
            durations = speeds = null;
            if (string.IsNullOrWhiteSpace(text)) return false;
            var parts = text.Split(',');
            var d = new float[parts.Length];
            var s = new float[parts.Length];
            for (var i = 0; i < parts.Length; i++)
            {
                var ds = parts[i].Split(':');
                // Invariant culture makes "1.5" parse on any locale. Zero or negative durations
                // and speeds are rejected, for example "10:1,5:4".
                if (ds.Length != 2 || !float.TryParse(ds[0], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out d[i])
                    || !float.TryParse(ds[1], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out s[i])
                    || d[i] <= 0f || s[i] <= 0f) return false;
            }
            durations = d; speeds = s;
            return true;
        }

        /// <summary>True when the camera orbit was requested on the command line.</summary>
        public bool Orbit { get; private set; }

        /// <summary>Yaw the camera rig adds on top of its home direction.</summary>
        /// <remarks>Swings ±14 degrees over a 48 simulated second period.</remarks>
        public float OrbitYaw => Mathf.Sin(Seconds * 2f * Mathf.PI / 48f) * 14f;

        /// <summary>Zoom eased in over the first 32 simulated seconds.</summary>
        public float OrbitZoom => Mathf.Lerp(0.18f, 0.62f, Mathf.SmoothStep(0f, 1f, Seconds / 32f));

        /// <summary>Integer following a flag, falling back when absent or unparseable.</summary>
        public static int IntArg(string flag, int fallback)
        {
            var args = Environment.GetCommandLineArgs();
            var i = Array.IndexOf(args, flag);
            return i >= 0 && i + 1 < args.Length
                && int.TryParse(args[i + 1], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var n) ? n : fallback;
        }

        public static FarmVideoRecorder FromArgs(GameObject host)
        {
            var args = Environment.GetCommandLineArgs();
            var i = Array.IndexOf(args, "-recordVideo");
            if (i < 0 || i + 1 >= args.Length) return null;
            var seconds = 60f;
            var fps = 30;
            var seconds_i = Array.IndexOf(args, "-recordSeconds");
            // A failed TryParse writes 0, which the clamps below raise to 1 second and 1 fps.
            if (seconds_i >= 0 && seconds_i + 1 < args.Length)
                float.TryParse(args[seconds_i + 1], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out seconds);
            var fps_i = Array.IndexOf(args, "-recordFps");
            if (fps_i >= 0 && fps_i + 1 < args.Length)
                int.TryParse(args[fps_i + 1], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out fps);
            var video = host.AddComponent<FarmVideoRecorder>();
            video.directory = Path.GetFullPath(args[i + 1]);
            Directory.CreateDirectory(video.directory);
            video.fps = Mathf.Max(1, fps);
            // For example, 60 s at 30 fps gives 1800 frames and 2.5 s gives 75.
            video.total = Mathf.CeilToInt(Mathf.Max(1f, seconds) * video.fps);
            // The start delay is in whole seconds only.
            video.after = IntArg("-recordAfter", 0);
            video.warming = video.after > 0d;
            Time.captureFramerate = video.fps;
            var isolated = FarmLaunchOptions.Parse(args).Isolated;
            var r = Array.IndexOf(args, "-speedRamp");
            // If no ramp is kept, rampSeconds stays null and HasRamp is false.
            if (FarmRelease.SpeedAllowed(FarmRelease.IsRelease, isolated)
                && r >= 0 && r + 1 < args.Length
                && ParseRamp(args[r + 1], out var durations, out var speeds))
            {
                video.rampSeconds = durations;
                video.rampSpeeds = speeds;
            }
            video.Orbit = Array.IndexOf(args, "-cameraOrbit") >= 0;
            return video;
        }

        void OnGUI()
        {
            if (!HasRamp || warming) return;
            var speed = RampSpeed;
            // Near-normal speeds show no chip. Others are rounded, so 2.6 shows "×3".
            if (speed <= 1.01f) return;
            // The style is built here because GUI.skin is only usable inside OnGUI.
            if (chip == null)
            {
                chip = new GUIStyle(GUI.skin.box)
                {
                    fontSize = Mathf.RoundToInt(Screen.height / 24f),
                    alignment = TextAnchor.MiddleCenter
                };
                chip.normal.textColor = Color.white;
            }
            var h = Screen.height / 14f;
            // The box is 2.1h wide and its left edge sits 2.6h from the right, leaving a 0.5h
            // margin.
            GUI.Box(new Rect(Screen.width - h * 2.6f, h * 0.5f, h * 2.1f, h),
                "×" + speed.ToString("0", CultureInfo.InvariantCulture), chip);
        }

        IEnumerator Start()
        {
            // Let the first frames run before capturing.
            for (var warmup = 0; warmup < 3; warmup++) yield return null;
            var end = new WaitForEndOfFrame();
            while (frame < total)
            {
                // Capturing at end of frame reads the fully rendered image.
                yield return end;
                // Warm-up frames are skipped without advancing the frame counter, so numbering
                // starts at f00000.
                if (warming) continue;
                var capture = ScreenCapture.CaptureScreenshotAsTexture();
                File.WriteAllBytes(Path.Combine(directory, "f"
                    + frame.ToString("00000", CultureInfo.InvariantCulture) + ".jpg"),
                    capture.EncodeToJPG(94));
                // Each capture is a new texture, so it is destroyed to avoid accumulating one per
                // frame.
                Destroy(capture);
                frame++;
            }
            Debug.Log("FarmVideoRecorder: wrote " + frame + " frames to " + directory);
            Application.Quit(0);
        }
    }
}
