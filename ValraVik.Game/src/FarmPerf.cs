using System;
using System.Diagnostics;

namespace ValraVik.Game
{
    /// <summary>Frame timing, switched on only by Enable(); until then every call is a no-op.
    /// Five-second averages plus the slowest frame, and which phase the spike was spent in.</summary>
    public static class FarmPerf
    {
        /// <summary>
        /// Indexes into these arrays are what End, EndSub and Count take, and every bucket array is
        /// sized from them.
        /// </summary>
        public static readonly string[] Phases =
            { "input", "sim", "view", "framing", "draw", "hud" };
        public static readonly string[] SubPhases =
            { "view.resource", "view.plots", "view.islands", "view.cells",
              "draw.fade", "sim.crop", "sim.scan",
              "islands.land", "islands.build",
              "islands.framesfull", "islands.framesdesktop",
              "islands.grassfull", "islands.grassdesktop" };
        public static readonly string[] Counters = { "topology", "grassChanged", "framesChanged", "forestStartChanged" };

        static readonly Stopwatch clock = new Stopwatch();
        static readonly Stopwatch phase = new Stopwatch();
        /// <summary>
        /// Each sub-phase has its own stopwatch, so sub-phases can overlap each other and the main
        /// phase.
        /// </summary>
        static readonly Stopwatch[] sub = Array.ConvertAll(SubPhases, _ => new Stopwatch());
        static readonly double[] frameMs = new double[Phases.Length];
        static readonly double[] sumMs = new double[Phases.Length];
        static readonly double[] worstFrameMs = new double[Phases.Length];
        static readonly double[] subFrameMs = new double[SubPhases.Length];
        static readonly double[] subSumMs = new double[SubPhases.Length];
        static readonly double[] subWorstFrameMs = new double[SubPhases.Length];
        static readonly int[] counters = new int[Counters.Length];
        /// <summary>
        /// -1 means no frame has started yet. The first Frame() only records a start time.
        /// </summary>
        static double lastFrameStart = -1;

        public static bool Enabled { get; private set; }

        public static void Enable() { Enabled = true; clock.Start(); windowStart = 0;
            gcStart = GC.CollectionCount(0); }

        /// <summary>
        /// A single shared stopwatch means phases cannot nest: a second Begin restarts timing for
        /// the first. Repeated End calls with the same index within one frame add up.
        /// </summary>
        public static void Begin() { if (Enabled) phase.Restart(); }
        public static void End(int index) { if (Enabled) frameMs[index] += phase.Elapsed.TotalMilliseconds; }

        public static void BeginSub(int index) { if (Enabled) sub[index].Restart(); }
        public static void EndSub(int index) { if (Enabled) subFrameMs[index] += sub[index].Elapsed.TotalMilliseconds; }
        /// <summary>Split a region whose own overhead lives in another bucket.</summary>
        public static void AddSub(int index, double ms) { if (Enabled) subFrameMs[index] += ms; }
        public static void Count(int index) { if (Enabled) counters[index]++; }

        public static void Frame()
        {
            if (!Enabled) return;
            double now = clock.Elapsed.TotalMilliseconds;
            if (lastFrameStart >= 0)
            {
                // The window is the gap between frame STARTS: the previous frame's own bookkeeping
                // happens after its own Frame() call and would otherwise land in the next bucket.
                double total = now - lastFrameStart;
                sumFrame += total; frames++;
                if (total > 50) slowFrames++;
                // Both breakdowns are copied from the single slowest frame, so the "worst frame"
                // figures all describe that one frame.
                if (total > worstFrame)
                {
                    worstFrame = total;
                    Array.Copy(frameMs, worstFrameMs, frameMs.Length);
                    Array.Copy(subFrameMs, subWorstFrameMs, subFrameMs.Length);
                }
                for (int i = 0; i < frameMs.Length; i++) sumMs[i] += frameMs[i];
                for (int i = 0; i < subFrameMs.Length; i++) subSumMs[i] += subFrameMs[i];
            }
            Array.Clear(frameMs, 0, frameMs.Length);
            Array.Clear(subFrameMs, 0, subFrameMs.Length);
            lastFrameStart = now;

            // Reports at most once every 5000 ms. A window with no completed frames is skipped, so
            // the averages never divide by zero.
            if (now - windowStart < 5000 || frames == 0) return;
            var line = new System.Text.StringBuilder("[Perf] ");
            line.Append(frames).Append(" frames, avg ").Append((sumFrame / frames).ToString("F1"))
                .Append(" ms (").Append((1000 * frames / sumFrame).ToString("F0")).Append(" fps)");
            line.Append(", worst ").Append(worstFrame.ToString("F1")).Append(" ms, slow(>50ms) ").Append(slowFrames);
            line.Append(", gc0 ").Append(GC.CollectionCount(0) - gcStart);
            line.Append(" | avg");
            for (int i = 0; i < Phases.Length; i++) line.Append(' ').Append(Phases[i]).Append('=').Append((sumMs[i] / frames).ToString("F2"));
            line.Append(" | worst frame");
            for (int i = 0; i < Phases.Length; i++) line.Append(' ').Append(Phases[i]).Append('=').Append(worstFrameMs[i].ToString("F1"));
            UnityEngine.Debug.Log(line.ToString());
            var s = new System.Text.StringBuilder("[Perf-sub] avg");
            for (int i = 0; i < SubPhases.Length; i++) s.Append(' ').Append(SubPhases[i]).Append('=').Append((subSumMs[i] / frames).ToString("F2"));
            s.Append(" | worst frame");
            for (int i = 0; i < SubPhases.Length; i++) s.Append(' ').Append(SubPhases[i]).Append('=').Append(subWorstFrameMs[i].ToString("F1"));
            UnityEngine.Debug.Log(s.ToString());
            var c = new System.Text.StringBuilder("[Perf-count]");
            for (int i = 0; i < Counters.Length; i++) c.Append(' ').Append(Counters[i]).Append('=').Append(counters[i]);
            UnityEngine.Debug.Log(c.ToString());

            // Every per-window total is reset here, including counters. lastFrameStart is kept, so
            // the first frame of the next window is still measured.
            windowStart = now; frames = 0; slowFrames = 0; sumFrame = worstFrame = 0;
            gcStart = GC.CollectionCount(0);
            Array.Clear(sumMs, 0, sumMs.Length); Array.Clear(worstFrameMs, 0, worstFrameMs.Length);
            Array.Clear(subSumMs, 0, subSumMs.Length); Array.Clear(subWorstFrameMs, 0, subWorstFrameMs.Length);
            Array.Clear(counters, 0, counters.Length);
        }

        static double windowStart;
        static double worstFrame, sumFrame;
        static int frames, slowFrames, gcStart;
    }
}
