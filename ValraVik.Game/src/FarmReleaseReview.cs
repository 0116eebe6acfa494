using System;
using System.Collections;
using UnityEngine;

namespace ValraVik.Game
{
    /// <summary>
    /// Temporary visual gate for each release-critical claim. It normalizes the
    /// savegame, performs one deterministic action, writes a native screenshot and exits.
    /// </summary>
    internal sealed class FarmReleaseReview
    {
        readonly FarmGame game;
        readonly string scenario;
        readonly string directory;
        double seconds;
        int stage;
        int warmFrames;
        readonly int seedBefore;

        public FarmReleaseReview(FarmGame game, string scenario, string directory)
        {
            this.game = game; this.scenario = scenario; this.directory = directory;
            System.IO.Directory.CreateDirectory(directory);
            var sim = game.Simulation; var state = sim.State; var rules = sim.Rules;
            state.Tutorial = new Core.TutorialState { Finished = true };
            state.FirstPenNotePending = false;
            state.FirstPenNoteShown = true;
            state.WeatherOverride = Core.WeatherKind.Clear;
            sim.AutoDeliverObjectives = false;
            // Captured after the savegame is normalized but before any scenario changes stock, so
            // the birds and merchant logs report only what the scenario itself added.
            seedBefore = state.Seeds["carrot"];
            if (scenario == "goals")
            {
                state.ObjectiveIndex = 0;
                game.Hud.InitializeObjectives();
                // Inventory starts at zero, so each item ends at the sum of its needs. If two
                // objectives each require 5 of an item, the item ends at 10.
                foreach (var item in rules.AllItems) state.Inventory[item.Id] = 0;
                // At most three objectives are pre-filled. With fewer objectives the loop stops at
                // their count, so it never indexes past the list.
                int completed = Math.Min(3, rules.Objectives.Count);
                for (int i = 0; i < completed; i++)
                    foreach (var need in rules.Objectives[i].Require)
                    {
                        state.Inventory[need.Key] += need.Value;
                        state.Stats[need.Key].Harvested += need.Value;
                        state.Stats[need.Key].Stored += need.Value;
                    }
                // Goals is the only scenario that hands in objectives on its own, which lets the
                // staged stock complete them once the game runs.
                sim.AutoDeliverObjectives = true;
            }
            else if (scenario == "birds")
            {
                state.SimTime = rules.Day.Seconds * 0.1;
                rules.Wildlife.Crows.SeedChance = 1;
                int door = (int)rules.Places.House.X;
                // Row-major cell index two rows below the house's MinY, in the door column. With
                // Width 40, MinY 10 and X 12 this is 8 × 40 + 12 = 332.
                int entry = (rules.Places.House.MinY - 2) * state.Width + door;
                state.Crow = new Core.CrowState { Cell = entry, Phase = Core.CrowPhase.Landed, Stay = 0.6, Seed = "carrot" };
                state.CritterSpots.Clear();
                state.CritterSpots.Add(new Core.CritterSpot { Id = "robin", Cell = entry + 1, Seed = "carrot", Age = 1.5 });
            }
            else if (scenario == "tutorial")
            {
                state.MiniTutorialsSeen.Remove("desktop");
                state.MiniTutorialDismissals.Remove("desktop");
                game.SetView(FarmViewMode.Desktop, true);
                game.Hud.RequestMini("desktop");
            }
            else if (scenario == "merchant")
            {
                sim.AlwaysOpenMarket = true;
                state.Coins = 100000;
                state.MarketSupply.Stock["seed:carrot"] = 0;
                var cart = new Core.MerchantBasket();
                cart.Select(sim, false);
                cart.Items["carrot"] = 100;            // what the player had chosen before stock fell
                // The quote is taken before Trade so the log can set the price shown to the player
                // against what the trade actually gave.
                long stale = cart.Total(sim);
                bool bought = cart.Trade(sim);
                Debug.Log("[Patch391Review] depleted seed purchase: bought=" + bought +
                    " quote=" + stale + " gained=" + (state.Seeds["carrot"] - seedBefore) +
                    " old-stock=" + state.MarketSupply.Stock["seed:carrot"]);
                game.Hud.Panels.OpenMerchant();
                game.Hud.DismissActiveMini(true);
            }
            Debug.Log("[Patch391Review] scenario=" + scenario + " pace=" + rules.Helper.Pace +
                      " unlimited-seeds=" + rules.Merchant.Market.UnlimitedSeeds);
            game.Speed = 0;                            // the first shot remains fully deterministic
        }

        public void Step(float dt)
        {
            // The first 60 frames run at speed 0 so the UI can settle before any timer counts.
            if (++warmFrames <= 60) return;
            if (warmFrames == 61) game.Speed = 1;      // normal pace once UI has appeared
            // Each frame adds at most 0.05 s, so a long hitch cannot skip a stage. A 0.5 s frame
            // advances the schedule by only 0.05 s.
            seconds += Math.Min(dt, 0.05f);
            if (scenario == "goals")
            {
                if (stage == 0 && seconds >= 0.7) { Shot("objective-completed"); stage++; }
                if (stage == 1 && seconds >= 4.5) { Shot("objective-next"); stage++; }
            }
            else if (scenario == "birds" && stage == 0 && seconds >= 1.0)
            {
                Shot("bird-seed-gifts");
                Debug.Log("[Patch391Review] bird and crow gained=" +
                          (game.Simulation.State.Seeds["carrot"] - seedBefore));
                stage++;
            }
            else if (scenario == "merchant" && stage == 0 && seconds >= 0.8)
            { Shot("unlimited-seed-merchant"); stage++; }
            else if (scenario == "tutorial")
            {
                if (stage == 0 && seconds >= 1.0) { Shot("desktop-no-tutorial"); Debug.Log("[Patch391Review] desktop-modal=" + game.Hud.TutorialModalOpen); stage++; }
                if (stage == 1 && seconds >= 2.5) { game.SetView(FarmViewMode.Game, true); stage++; }
                if (stage == 2 && seconds >= 3.2) { Shot("fullscreen-deferred-tutorial"); Debug.Log("[Patch391Review] fullscreen-modal=" + game.Hud.TutorialModalOpen); stage++; }
                // This acknowledges the mini tutorial and then asks for it again, so the log shows
                // whether an acknowledged tutorial reopens.
                if (stage == 3 && seconds >= 4.5)
                {
                    game.Hud.DismissActiveMini(true);
                    game.Hud.RequestMini("desktop");
                    Debug.Log("[Patch391Review] acknowledged-modal=" + game.Hud.TutorialModalOpen);
                    stage++;
                }
            }
            // Each quit time must stay after that scenario's last stage (goals 4.5, tutorial 4.5,
            // others 1.0 or less), or the last shot is lost.
            if (seconds >= (scenario == "goals" ? 6.0 : scenario == "tutorial" ? 5.5 : 2.5)) Application.Quit(0);
        }

        void Shot(string name) { game.StartCoroutine(Capture(name)); }

        IEnumerator Capture(string name)
        {
            // The capture waits until rendering has finished, so the image includes the UI drawn
            // this frame.
            yield return new WaitForEndOfFrame();
            var tex = ScreenCapture.CaptureScreenshotAsTexture();
            // Exit code 2 separates a missing capture from the normal exit code 0.
            if (tex == null) { Debug.LogError("[Patch391Review] Native capture unavailable: " + name); Application.Quit(2); yield break; }
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(directory, name + ".png"), ImageConversion.EncodeToPNG(tex));
            // Textures are engine objects that garbage collection does not free, so each capture
            // is destroyed once written.
            UnityEngine.Object.Destroy(tex);
        }
    }
}
