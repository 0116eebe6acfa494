using System;
using System.Globalization;
using System.IO;
using System.Text;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game
{
    /// <summary>The unattended demo: steps the simulation and the auto-player, requests captures,
    /// logs progress per capture and writes a summary when the run ends.</summary>
    public sealed class FarmDemo
    {
        /// <summary>
        /// Tolerates rounding in summed ticks, so a time landing just under a boundary still
        /// counts.
        /// </summary>
        private const double Epsilon = 1e-8;
        private readonly FarmSimulation sim;
        private readonly FarmLaunchOptions options;
        private readonly string output;
        private readonly bool screenshots;
        /// <summary>
        /// The auto-player steps once per sim second after the step made in the constructor.
        /// </summary>
        private double accumulator, nextCapture, nextStep = 1d;
        private bool ending, finished, layout = true;
        private double finishAt = double.PositiveInfinity;
        public bool CapturePending { get; private set; }

        public FarmDemo(FarmSimulation sim, FarmLaunchOptions options)
        {
            this.sim = sim;
            this.options = options;
            // The auto-player delivers the objectives, so Advance sees each one change and ends
            // the run after the last.
            sim.AutoDeliverObjectives = false;
            screenshots = !string.IsNullOrWhiteSpace(options.CaptureDirectory);
            output = screenshots ? Path.GetFullPath(options.CaptureDirectory)
                : Path.Combine(Application.persistentDataPath, "ValraVikDemo");
            Directory.CreateDirectory(output);
            nextCapture = options.CaptureEvery;
            // layout stays true only when AllLots yields nothing; the loop just tests emptiness.
            foreach (var lot in FarmPlan.AllLots(sim.Rules)) { layout = false; break; }
            FarmAutoPlayer.Step(sim, layout);
            // The first frame is captured before any tick.
            if (screenshots) CapturePending = true;
        }

        public void Advance(double seconds)
        {
            // Time passed in while a capture is pending is dropped, not accumulated.
            if (finished || CapturePending) return;
            accumulator += seconds;
            // A capture request stops the loop mid-batch; the leftover time waits for the next
            // Advance.
            while (accumulator + Epsilon >= sim.Rules.TickSeconds && !finished && !CapturePending)
            {
                // The Max absorbs the epsilon slop so the accumulator never goes negative.
                accumulator = Math.Max(0d, accumulator - sim.Rules.TickSeconds);
                sim.Tick();
                var capture = false;
                if (sim.State.SimTime + Epsilon >= nextStep)
                {
                    var before = sim.State.ObjectiveIndex;
                    FarmAutoPlayer.Step(sim, layout);
                    nextStep += 1d;
                    if (sim.State.ObjectiveIndex != before)
                    {
                        capture = true;
                        // Finishing the last objective ends the run 3 s later.
                        if (sim.State.ObjectiveIndex == sim.Rules.Objectives.Count)
                            finishAt = sim.State.SimTime + 3.0;
                    }
                }
                if (sim.State.SimTime + Epsilon >= nextCapture)
                {
                    capture = true;
                    // Missed capture times are skipped. With CaptureEvery 10 and SimTime 25,
                    // nextCapture goes 10 → 20 → 30. CaptureEvery must be positive or this never
                    // ends.
                    do nextCapture += options.CaptureEvery;
                    while (sim.State.SimTime + Epsilon >= nextCapture);
                }
                if (sim.State.SimTime + Epsilon >= finishAt || sim.State.SimTime + Epsilon >= options.DemoSeconds)
                {
                    ending = true;
                    capture = true;
                }
                // Without screenshots the run finishes at once. With them, finishing waits for
                // CaptureFinished.
                if (capture && screenshots) CapturePending = true;
                else if (ending) Finish();
            }
        }

        public string CapturePath(FarmViewMode view)
        {
            var suffix = view == FarmViewMode.Game ? "_game.png" : "_desktop.png";
            // Named by whole sim seconds, padded to five digits: SimTime 42.99999999 gives
            // frame_00043.
            return Path.Combine(output, "frame_" + ((long)Math.Floor(sim.State.SimTime + Epsilon))
                .ToString("00000", CultureInfo.InvariantCulture) + suffix);
        }

        public void CaptureFinished(int desktopCells, float cameraDistance)
        {
            var s = sim.State;
            var builder = new StringBuilder();
            builder.Append("time=").Append(s.SimTime.ToString("F1", CultureInfo.InvariantCulture))
                .Append(" coins=").Append(s.Coins).Append(" inventory=");
            foreach (var item in s.Inventory) builder.Append(item.Key).Append(':').Append(item.Value).Append(' ');
            int wild = 0, claimed = 0, clear = 0, weedy = 0;
            foreach (var cell in s.Cells)
            {
                if (cell.Land == Land.Wild) wild++;
                if (cell.Land == Land.Claimed) claimed++;
                if (cell.Land == Land.Clear) clear++;
                if (cell.Weeds) weedy++;
            }
            builder.Append("land=wild:").Append(wild).Append(" claimed:").Append(claimed)
                .Append(" clear:").Append(clear).Append(" weedy:").Append(weedy).Append(' ');
            builder.Append("desktopCells=").Append(desktopCells)
                .Append(" desktopDistance=").Append(cameraDistance.ToString("F3", CultureInfo.InvariantCulture)).Append(' ');
            builder.Append("objective=").Append(s.ObjectiveIndex);
            foreach (var helper in s.Helpers)
                builder.Append(" helper=").Append(helper.Id).Append(':')
                    .Append(Spanish.ActivityName(helper.Activity)).Append(':')
                    .Append(helper.Energy.ToString("F1", CultureInfo.InvariantCulture));
            // One line per capture, appended, UTF-8 without a byte order mark.
            File.AppendAllText(Path.Combine(output, "demo-log.txt"), builder + Environment.NewLine,
                new UTF8Encoding(false));

            CapturePending = false;
            if (ending) Finish();
        }

        private void Finish()
        {
            if (finished) return;
            finished = true;
            // Complete only when every objective is done, which sets exit code 0; otherwise the
            // code is 2.
            var complete = sim.State.ObjectiveIndex == sim.Rules.Objectives.Count;
            File.WriteAllText(Path.Combine(output, "demo-summary.json"), FarmSaveIO.DemoSummaryToJson(sim.State, complete),
                new UTF8Encoding(false));
            UnityEngine.Debug.Log(complete ? "Demostración completada." : "La demostración terminó sin completar la cadena.");
            Application.Quit(complete ? 0 : 2);
        }

        /// <summary>
        /// Ends with code 2 and writes no summary.
        /// </summary>
        public void Fail()
        {
            finished = true;
            CapturePending = false;
            Application.Quit(2);
        }
    }
}
