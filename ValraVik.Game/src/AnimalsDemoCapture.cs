using System;
using System.Collections;
using System.IO;
using System.Linq;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game
{
    /// Crisp crops of the animal loop for the portfolio: days over the pens (panel, young-stock
    /// merchant), the ranch beats — feeding/eggs, leading a pig, the goodbye spin, the smoke, the
    /// walk home with bacon — the escaped pig at the gate, and the night version of every pen.
    /// Each beat is captured when reached in sim time.
    internal static class AnimalsDemoCapture
    {
        /// <summary>
        /// Coroutine that quits the app when done: exit code 0 only if every required shot was
        /// written, otherwise 2.
        /// </summary>
        public static IEnumerator Run(FarmGame game, AnimalsDemo demo, string directory)
        {
            string output;
            try
            {
                output = Path.GetFullPath(directory);
                Directory.CreateDirectory(output);
            }
            catch (Exception e)
            {
                Debug.LogError("Animals capture directory: " + e);
                Application.Quit(2);
                yield break;
            }

            bool failed = false;
            int index = 0;
            // Each name is added only after its PNG is written, so every beat is captured at most
            // once, and a failed write shows up later as missing.
            var shots = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            FarmSimulation sim = game.Simulation;
            FarmState s = sim.State;
            FarmRules r = sim.Rules;
            // When set, this overrides both the close-up and the day framing for every shot.
            Bounds? framing = null;

            Bounds DayFraming()
            {
                // Assumes at least one animal building exists, since pens[0] seeds the bounds.
                BuildingState[] pens = s.Buildings.Where(b => FarmAnimals.Building(b.Type)).ToArray();
                var bounds = new Bounds(GridPresentation.AtHeight(r.Grid.ToWorld(pens[0].Origin), 0.6f), Vector3.one);
                foreach (BuildingState pen in pens)
                {
                    bounds.Encapsulate(GridPresentation.AtHeight(r.Grid.ToWorld(pen.Origin + new Vec2(-1, -3)), 0));
                    bounds.Encapsulate(GridPresentation.AtHeight(r.Grid.ToWorld(pen.Origin + new Vec2(r.Building(pen.Type).Width(0),
                        r.Building(pen.Type).Height(0))), 2));
                }
                return bounds;
            }

            // The default front of 1.6 cells suits the plain night shots; the gate shots pass 2.6
            // to show more ground in front of the sty.
            Bounds NightFraming(BuildingState pen, float front = 1.6f)
            {
                BuildingRules rules = r.Building(pen.Type);
                var bounds = new Bounds(GridPresentation.AtHeight(r.Grid.ToWorld(pen.Origin + new Vec2(-1, -front)), 0), Vector3.zero);
                bounds.Encapsulate(GridPresentation.AtHeight(r.Grid.ToWorld(pen.Origin + new Vec2(rules.Width(0), rules.Height(0))), 1.6f));
                return bounds;
            }

            Bounds YardClose() => new Bounds(GridPresentation.AtHeight(r.Grid.ToWorld(demo.Rancher.Position - new Vec2(0, .8f)), .4f),
                new Vector3(3.6f, .8f, 3.2f));

            IEnumerator Shot(string name, Action before = null, bool closeUp = false)
            {
                before?.Invoke();
                yield return null; // the frame draws the open panel and swapped prop before the camera waits for us
                game.CameraRig.SnapGarden(framing ?? (closeUp ? YardClose() : DayFraming()));
                yield return new WaitForEndOfFrame();
                Texture2D shot = null;
                try
                {
                    shot = ScreenCapture.CaptureScreenshotAsTexture();
                    // The counter advances before the write, so numbers follow capture order even
                    // when a write fails; the two-digit padding keeps names sorting in that order.
                    File.WriteAllBytes(Path.Combine(output, $"animals_{index++:00}_{name}.png"), shot.EncodeToPNG());
                    shots.Add(name);
                    Debug.Log("[AnimalsDemo] captured " + name);
                }
                catch (Exception e) { Debug.LogError("Animals capture: " + e); failed = true; }
                finally { if (shot != null) UnityEngine.Object.Destroy(shot); }
            }

            game.Speed = 1;
            // Real time is used, so this pause does not depend on game speed.
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Shot("pens_day");
            yield return Shot("pen_panel", () => game.Hud.PlotMenu.Open(sim.Buildings.Anchor(demo.Coop)));
            // Closed before the next shot so the panel does not appear in it.
            game.Hud.PlotMenu.Close();
            yield return Shot("merchant_young", () => game.Hud.Panels.OpenMerchantYoung());
            game.Hud.Panels.Close();

            // two days: the ranch beats, the gate sequence and finally the night over the pens.
            double end = s.SimTime + r.Day.Seconds * 2;
            // Runs for at most two in-game days and stops at the first failed capture.
            while (s.SimTime < end && !failed)
            {
                // The first matching phase wins. Thresholds wait a moment into each phase; for
                // example, a GoodbyeSeconds of 1 gives min(.8, .5) = .5, so the shot still falls
                // inside the phase.
                string pass = demo.Rancher.Ranch?.Phase == HelperPhase.Feeding && (demo.Rancher.Ranch?.Timer ?? 0) >= .3 ? "rancher_feeding"
                    : demo.Rancher.Ranch?.Phase == HelperPhase.Collecting && (demo.Rancher.Ranch?.Timer ?? 0) >= .3
                        && demo.Rancher.Activity == Activity.CollectEggs ? "collecting_eggs"
                    : demo.Rancher.Ranch?.Phase == HelperPhase.Leading && (demo.Rancher.Ranch?.Timer ?? 0) >= .3 ? "leading_pig"
                    : demo.Rancher.Ranch?.Phase == HelperPhase.AtAhumadero && (demo.Rancher.Ranch?.Timer ?? 0) >= Math.Min(.8, r.Animals.GoodbyeSeconds * .5) ? "goodbye"
                    : demo.Rancher.Ranch?.Phase == HelperPhase.InsideAhumadero && (demo.Rancher.Ranch?.Timer ?? 0) >= Math.Min(.6, r.Animals.InsideSeconds * .5) ? "smoke"
                    : demo.Rancher.Carrying?.CropId == "pork_fat" ? "leaving_with_bacon" : null;
                if (pass is not null && !shots.Contains(pass))
                {
                    yield return Shot(pass, closeUp: true);
                }

                HelperState rancher = demo.Escaped is null ? null
                    : s.Helpers.FirstOrDefault(h => h.Ranch?.RoundUp == true && h.Ranch.AnimalId == demo.Escaped.Id
                        && h.Ranch.Phase != HelperPhase.RoundUpInside);
                // Rounded gives gate_closed. A live round-up helper with the pig loose gives
                // round_up. Otherwise a loose pig that is foraging gives pig_eating, a loose pig
                // gives pig_loose, and anything else gives gate_open.
                string shot = demo.GateSequence
                    ? !demo.Rounded
                        ? (rancher is null || !demo.Escaped.Loose
                            ? demo.Escaped?.Activity == AnimalActivity.Eat && demo.Escaped.Loose ? "pig_eating"
                                : demo.Escaped?.Loose == true ? "pig_loose" : "gate_open"
                            : "round_up")
                        : "gate_closed"
                    : null;
                if (shot is not null && !shots.Contains(shot))
                {
                    // round_up is the only case that reaches the rancher branch, and it only
                    // occurs when rancher is non-null.
                    framing = shot is "gate_open" or "pig_loose" or "gate_closed" ? NightFraming(demo.Sty, 2.6f)
                        : shot == "pig_eating"
                            ? new Bounds(GridPresentation.AtHeight(r.Grid.ToWorld(demo.Escaped.Position - new Vec2(0, .8f)), .4f),
                                new Vector3(3.6f, .8f, 3.2f))
                            : new Bounds(GridPresentation.AtHeight(r.Grid.ToWorld(rancher.Position - new Vec2(0, .8f)), .4f),
                                new Vector3(3.6f, .8f, 3.2f));
                    yield return Shot(shot, closeUp: true);
                    // Cleared so later ranch beats go back to the close-up framing.
                    framing = null;
                }

                FarmClock clock = sim.Clock;
                // The count check is needed because All is true on an empty list.
                if (clock.IsNight && s.Animals.Count > 0 && s.Animals.All(a => a.Activity == AnimalActivity.Sleep))
                {
                    yield return Shot("pens_night");
                    BuildingState[] pens = s.Buildings.Where(p => r.Animals.ForPen(p.Type) != null).ToArray();
                    for (int p = 0; p < pens.Length; p++)
                    {
                        framing = NightFraming(pens[p]);
                        yield return Shot("night_" + pens[p].Type);
                    }
                    framing = null;
                    // Only one night pass is taken.
                    break;
                }
                yield return null;
            }

            // The per-pen night_ shots are not part of this required list.
            string[] missing = new[] {"pens_day", "pen_panel", "merchant_young", "rancher_feeding", "collecting_eggs", "leading_pig",
                "goodbye", "smoke", "leaving_with_bacon", "gate_open", "pig_loose", "pig_eating", "round_up", "gate_closed", "pens_night"}
                .Where(k => !shots.Contains(k)).ToArray();
            if (missing.Length > 0) { Debug.LogError("Animals captures missing: " + string.Join(", ", missing)); failed = true; }
            Application.Quit(failed ? 2 : 0);
        }
    }
}
