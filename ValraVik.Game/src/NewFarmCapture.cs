using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ValraVik.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValraVik.Game
{
    /// <summary>
    /// Plays a scripted opening and writes one numbered PNG per scene. Each scene's state is set by
    /// editing the simulation directly. The app exits with 2 if any step logged an error, otherwise
    /// 0.
    /// </summary>
    internal static class NewFarmCapture
    {
        /// <summary>
        /// Coroutine that must be run by a MonoBehaviour, because Shot waits for end of frame. The
        /// directory is resolved against the working directory; if it cannot be created, the app
        /// quits with code 2 before any shot.
        /// </summary>
        public static IEnumerator Run(FarmGame game, string directory)
        {
            string output;
            try
            {
                output = Path.GetFullPath(directory);
                Directory.CreateDirectory(output);
            }
            catch (Exception e)
            {
                Debug.LogError("New farm capture directory: " + e);
                Application.Quit(2);
                yield break;
            }
            var index = 0;
            var failed = false;
            var sim = game.Simulation;
            var s = sim.State;
            var startGrid = sim.Rules.Grid;
            yield return Shot("welcome", 2.5f);
            ValraVik.Core.FarmTutorial.Continue(sim);
            var beds = ValraVik.Core.FarmTutorial.BedCells(sim);
            yield return Shot("weed", 0.6f);
            foreach (var bed in beds)
            {
                s.Cells[bed].Weeds = false;
                s.Cells[bed].WeedTimer = 0;
            }
            // Update runs after each edit so the tutorial checks each step against its own
            // condition, in the order weed, till, sow, water and harvest.
            ValraVik.Core.FarmTutorial.Update(sim);
            foreach (var bed in beds)
                s.Cells[bed].Soil = Soil.Tilled;
            ValraVik.Core.FarmTutorial.Update(sim);
            yield return Shot("sow", 0.6f);
            foreach (var bed in beds)
            {
                var cell = s.Cells[bed];
                if (cell.Crop == null)
                    cell.Crop = new CropState { CropId = sim.Rules.Start.Crops[0] };
            }
            ValraVik.Core.FarmTutorial.Update(sim);
            foreach (var bed in beds)
                s.Cells[bed].Crop.Watered = true;
            ValraVik.Core.FarmTutorial.Update(sim);
            yield return Shot("harvest", 0.6f);
            // The harvest is counted through stats only; no crop is picked.
            s.Stats[sim.Rules.Start.Crops[0]].Harvested++;
            ValraVik.Core.FarmTutorial.Update(sim);
            yield return Shot("info_step", 0.6f);
            sim.StartMerchantVisit();
            sim.OpenMerchantVisit();
            game.Hud.Panels.OpenMerchant();
            yield return Shot("merchant_tip", 0.8f);
            game.Hud.DismissActiveMini(false);
            game.Hud.Panels.Close();
            // All mini tips are marked seen so none cover the later shots.
            foreach (var mini in ValraVik.Core.FarmTutorial.Minis)
                s.MiniTutorialsSeen.Add(mini.Id);
            FarmUiSettings.SetToolbarOpen(false, false);
            yield return Shot("toolbar_folded", 0.8f);
            FarmUiSettings.SetToolbarOpen(true, false);
            ValraVik.Core.FarmTutorial.Skip(s);
            s.Inventory["carrot"] = 36;
            s.Inventory["wood"] = 5;
            s.Inventory["stone"] = 4;
            s.Inventory["hay"] = 3;
            yield return Shot("storage", 0.8f, () => game.Hud.PlotMenu.Open(CellAt((int)sim.Rules.Places.Storage.X, (int)sim.Rules.Places.Storage.Y)));
            var heldInventory = new Dictionary<string, int>(s.Inventory);
            var montageKinds = new (string, int)[] {
                ("lettuce", 318), ("tomato", 140), ("pumpkin", 57), ("corn", 44), ("potato", 28),
                ("cherry", 126), ("orange", 33), ("apple", 12), ("egg", 6), ("honey_plain", 33),
                ("stew", 7), ("firewood", 21),
                ("organics", 90), ("trout", 2)
            };
            for (var i = 0; i < montageKinds.Length; i++)
            {
                var (id, count) = montageKinds[i];
                // Only keys that already exist are overwritten, never added. The restore loop
                // further down writes back just the held keys, so this rule lets it return every
                // changed entry to its old value.
                if (s.Inventory.ContainsKey(id))
                    s.Inventory[id] = count;
            }
            game.Hud.Panels.OpenStorage();
            yield return Shot("storage_inventory", 0.8f);
            game.Hud.Panels.OpenStorageForCapture(Array.IndexOf(ValraVik.Core.FarmStorage.Tabs, "fruits"));
            yield return Shot("storage_fruits", 0.8f);
            var heldSeeds = new Dictionary<string, int>(s.Seeds);
            var heldTreeSeeds = new Dictionary<string, int>(s.TreeSeeds);
            var montageSeeds = new (string, int)[] {
                ("carrot", 10), ("lettuce", 6), ("tomato", 4), ("pumpkin", 3)
            };
            for (var i = 0; i < montageSeeds.Length; i++)
            {
                var (id, count) = montageSeeds[i];
                if (s.Seeds.ContainsKey(id))
                    s.Seeds[id] = count;
            }
            s.TreeSeeds["apple"] = 2;
            game.Hud.Panels.OpenStorageForCapture(Array.IndexOf(ValraVik.Core.FarmStorage.Tabs, "seeds"));
            yield return Shot("storage_seeds", 0.8f);
            game.Hud.Panels.Close();
            foreach (var held in heldSeeds)
                s.Seeds[held.Key] = held.Value;
            // TreeSeeds is cleared before the copy-back because "apple" was set above whether or
            // not it existed. A plain overwrite would leave a newly added key behind.
            s.TreeSeeds.Clear();
            foreach (var held in heldTreeSeeds)
                s.TreeSeeds[held.Key] = held.Value;
            foreach (var held in heldInventory)
                s.Inventory[held.Key] = held.Value;
            heldInventory = null;
            heldSeeds = null;
            heldTreeSeeds = null;
            s.TreeSeeds["apple"] = 2;
            game.Input.SelectedCrop = "tree_apple";
            yield return Shot("seed_selector_tree", 0.6f);
            // Left at zero rather than removed.
            s.TreeSeeds["apple"] = 0;
            game.Input.SelectedCrop = sim.Rules.Start.Crops[0];

            // Conjured goods are mirrored in Stats throughout this script: Harvested always, and
            // Stored when they enter storage.
            s.Coins = 40;
            var hand = sim.Helper(0);
            var handStack = new (string, int)[] { ("carrot", 2), ("lettuce", 1), ("stone", 1) };
            for (var i = 0; i < handStack.Length; i++)
            {
                var (id, count) = handStack[i];
                // Ids without an item rule are skipped.
                if (sim.Rules.Item(id) == null)
                    continue;
                s.Stats[id].Harvested += count;
                FarmCarry.Pick(s, sim.Rules, hand, new CarryingState { CropId = id, Count = count }, true);
            }
            game.Hud.PlotMenu.Close();
            hand.Position = sim.Rules.Places.Storage.ToVec2() + new Vec2(6, -3);
            sim.BeginStorageForCapture(hand);
            // Zoom is held so it can be restored after the close shots.
            var heldZoom = game.CameraRig.Zoom;
            game.CameraRig.Showcase(game.CameraRig.Yaw, 0);
            game.CameraRig.FocusOn(GridPresentation.AtHeight(startGrid.ToWorld(hand.Position), 0));
            yield return Shot("carry_pile", 1.2f);
            game.CameraRig.FocusOn(GridPresentation.AtHeight(startGrid.ToWorld(sim.Rules.Places.House.ToVec2()), 0));
            yield return Shot("selection_outline", 0.9f, () => game.FarmView.GlowCabinForCapture(true));
            game.FarmView.GlowCabinForCapture(false);
            game.CameraRig.Showcase(game.CameraRig.Yaw, heldZoom);
            yield return Shot("house", 0.8f, () => game.Hud.PlotMenu.Open(sim.HouseAnchor));

            s.Inventory["paint"] = 2;
            s.Stats["paint"].Harvested += 2;
            s.Stats["paint"].Stored += 2;
            yield return Shot("house_decorate", 0.8f, () => game.Hud.PlotMenu.OpenDecorate(sim.HouseAnchor));
            game.Hud.PlotMenu.Close();
            var catZoom = game.CameraRig.Zoom;
            var catCabin = sim.Rules.Places.House;
            var catHelper = sim.Helper(0);
            game.Hud.Panels.Close();
            game.Hud.PlotMenu.Close();
            game.CameraRig.FocusOn(GridPresentation.AtHeight(startGrid.ToWorld(catCabin.X + 1, catCabin.Y - 0.5f), 0));
            game.CameraRig.Showcase(game.CameraRig.Yaw, 0.18f);
            if (catHelper != null)
            {
                var steps = new (string, Vec2)[]
                {
                    ("door", new Vec2(catCabin.X, catCabin.Y - 1.45f)),
                    ("front_left", new Vec2(catCabin.X - 1.1f, catCabin.Y - 1.25f)),
                    ("side", new Vec2(catCabin.X + 1.9f, catCabin.Y - 0.2f)),
                    ("behind", new Vec2(catCabin.X + 0.4f, catCabin.Y + 1.6f)),
                    ("behind_roof", new Vec2(catCabin.X - 0.3f, catCabin.Y + 1.15f))
                };
                foreach (var (name, stand) in steps)
                {
                    // Re-applied on every pose in case the simulation moved the helper during the
                    // previous wait. PhaseTimer 600 holds the phase across the shot.
                    catHelper.Phase = HelperPhase.Rest;
                    catHelper.Reaction = null;
                    catHelper.PhaseTimer = 600;
                    catHelper.Activity = Activity.Idle;
                    catHelper.Task = null;
                    catHelper.Position = stand;
                    catHelper.Facing = new Vec2(0, -1);
                    yield return Shot("house_cat_" + name, 0.8f);
                }
                catHelper.Phase = HelperPhase.Free;
                catHelper.PhaseTimer = 0;
            }
            BuildingState quarry = null;
            for (var oy = (int)catCabin.Y + 4; oy <= (int)catCabin.Y + 9 && quarry == null; oy++)
                for (var ox = (int)catCabin.X - 3; ox <= (int)catCabin.X + 6 && quarry == null; ox++)
                {
                    // A candidate's unowned cells are claimed only for the length of the CanPlace
                    // check. ClaimedCount grows only when the building is placed; otherwise the
                    // same cells go back to Unowned, so the count only ever covers kept claims.
                    // The campfire, table, turned-table, hut and PlanLot searches all follow this
                    // rule, each with its own window.
                    var claimed = new List<int>();
                    for (var y = oy - 1; y <= oy + 1; y++)
                        for (var x = ox - 1; x <= ox + 1; x++)
                            if (s.InBounds(x, y) && s.Cells[y * s.Width + x].Land == Land.Wild)
                            {
                                s.Cells[y * s.Width + x].Land = Land.Claimed;
                                claimed.Add(y * s.Width + x);
                            }
                    if (sim.Buildings.CanPlace("quarry_shed", ox, oy, 0, true))
                    {
                        s.ClaimedCount += claimed.Count;
                        quarry = sim.Buildings.PlaceBlueprint("quarry_shed", ox, oy, 0, true);
                    }
                    else
                        foreach (var c in claimed)
                            s.Cells[c].Land = Land.Wild;
                }
            if (quarry != null && catHelper != null)
            {
                foreach (var cost in sim.Rules.Building("quarry_shed").Costs)
                {
                    quarry.Delivered[cost.Key] = cost.Value;
                    s.Stats[cost.Key].Harvested += cost.Value;
                    s.Stats[cost.Key].Stored += cost.Value;
                }
                quarry.Stage = BuildingStage.Done;
                var quarryAnchor = sim.Buildings.Anchor(quarry);
                game.CameraRig.FocusOn(GridPresentation.AtHeight(startGrid.ToWorld(quarry.Origin.X, quarry.Origin.Y), 0));
                catHelper.Task = new HelperTask { CellIndex = quarryAnchor, Type = TaskType.Quarry };
                catHelper.Phase = HelperPhase.Action;
                catHelper.Activity = Activity.Hammer;
                catHelper.PhaseTimer = -600;
                catHelper.Position = quarry.Origin;
                catHelper.Ordered = true;
                // The helper's claim on the anchor cell is released again after the quarry shots;
                // -1 means unclaimed.
                s.Cells[quarryAnchor].ClaimedBy = catHelper.Id;
                yield return Shot("quarry_shed_digging", 1f);
                game.Hud.Panels.OpenBuilding(quarry.Id);
                yield return Shot("quarry_card", 0.8f);
                game.Hud.Panels.Close();
                catHelper.Task = null;
                catHelper.Ordered = false;
                s.Cells[quarryAnchor].ClaimedBy = -1;
                catHelper.Phase = HelperPhase.Free;
                catHelper.Activity = Activity.Idle;
                catHelper.PhaseTimer = 0;
            }
            game.CameraRig.Showcase(game.CameraRig.Yaw, catZoom);
            catCabin = null;
            catHelper = null;
            quarry = null;

            FarmUiSettings.SetTabsOpen(false, false);
            yield return Shot("tabs_folded", 0.8f);
            FarmUiSettings.SetTabsOpen(true, false);
            game.Hud.Panels.Close();
            game.CameraRig.FocusOn(GridPresentation.AtHeight(startGrid.ToWorld(sim.Rules.Places.House.ToVec2()), 0));
            yield return Shot("parcel_fence", 0.8f);
            game.Input.LandView = true;
            yield return Shot("land_view", 0.8f);

            // Coins are raised to at least the land price so the buy-land action shows as enabled.
            // The old amount is restored after the shot.
            var heldCoins = s.Coins;
            s.Coins = Math.Max(s.Coins, sim.LandPrice);
            var wildCell = -1;
            var actions = new List<PlotAction>();
            var parcel = s.Parcel;
            for (var i = 0; i < s.Cells.Count && wildCell < 0; i++)
            {
                // Walks rows outward from the row just before parcel.Y, one row per s.Width steps.
                // Within a row, columns fan out from the parcel's centre, alternating right and
                // left. Example: parcel.X 10 and W 8 give x = 14, 14, 15, 13, 16, 12, …, so the
                // centre column is tried twice.
                var y = parcel.Y - 1 - i / s.Width;
                var x = parcel.X + parcel.W / 2 + i % s.Width / 2 * (i % s.Width % 2 == 0 ? 1 : -1);
                if (!s.InBounds(x, y))
                    continue;
                var cell = y * s.Width + x;
                if (s.Cells[cell].Land == Land.Wild && s.Cells[cell].Resource == null)
                {
                    sim.GetPlotActions(cell, actions);
                    // Only the first action is checked; the cell qualifies when it is an enabled
                    // BuyLand.
                    if (actions.Count > 0 && actions[0].Kind == AvatarOrderKind.Claim && actions[0].Enabled)
                        wildCell = cell;
                }
            }
            game.Input.LandView = false;
            if (wildCell >= 0)
            {
                game.CameraRig.FocusOn(GridPresentation.AtHeight(startGrid.ToWorld(wildCell), 0));
                yield return Shot("buy_land", 0.8f, () => game.Hud.PlotMenu.Open(wildCell), 0.3f);
                game.Hud.PlotMenu.Close();
            }
            s.Coins = heldCoins;
            game.Input.Tool = FarmTool.Sow;
            yield return Shot("tool_hint", 0.4f);

            game.Input.Tool = FarmTool.Build;
            game.Input.Buildings.Select("hut");
            yield return Shot("land_build", 0.8f);
            game.Input.Tool = FarmTool.None;
            BuildingState fire = null;
            s.Inventory["wood"] += 2;
            s.Stats["wood"].Harvested += 2;
            s.Stats["wood"].Stored += 2;
            s.Inventory["stone"] += 2;
            s.Stats["stone"].Harvested += 2;
            s.Stats["stone"].Stored += 2;
            var clearing = sim.Rules.Start.Clearing;
            for (var oy = clearing.Y + 1; oy <= clearing.Y + clearing.H + 1 && fire == null; oy++)
                for (var ox = clearing.X + 1; ox <= clearing.X + clearing.W && fire == null; ox++)
                {
                    var claimed = new List<int>();
                    for (var y = oy; y < oy + 2; y++)
                        for (var x = ox; x < ox + 2; x++)
                            if (s.InBounds(x, y) && s.Cells[y * s.Width + x].Land == Land.Wild)
                            {
                                s.Cells[y * s.Width + x].Land = Land.Claimed;
                                claimed.Add(y * s.Width + x);
                            }
                    if (sim.Buildings.CanPlace("campfire", ox, oy, 0, true))
                    {
                        s.ClaimedCount += claimed.Count;
                        fire = sim.Buildings.PlaceBlueprint("campfire", ox, oy, 0, true);
                    }
                    else
                        foreach (var c in claimed)
                            s.Cells[c].Land = Land.Wild;
                }
            Debug.Log("[NewFarmCapture] campfire blueprint " +
                      (fire == null ? "not placed" : fire.Origin.X + "," + fire.Origin.Y));
            yield return Shot("campfire_blueprint", 1f);
            if (fire != null)
            {
                BuildingState table = null;
                foreach (var cost in sim.Rules.Building("campfire").Costs)
                {
                    fire.Delivered[cost.Key] = cost.Value;
                    s.Stats[cost.Key].Harvested += cost.Value;
                    s.Stats[cost.Key].Stored += cost.Value;
                }
                fire.Stage = BuildingStage.Done;
                s.Inventory["carrot"] += 12;
                s.Stats["carrot"].Harvested += 12;
                s.Stats["carrot"].Stored += 12;
                sim.OrderAvatar(sim.Buildings.Anchor(fire), AvatarOrderKind.Cook, null);
                var cook = sim.Helper(0);
                var cookSeconds = 0f;
                // Waits frame by frame, in real time, up to 40 s or until helper 0 starts
                // Socializing.
                while (cookSeconds < 40 && cook.Phase != HelperPhase.Cooking)
                {
                    yield return null;
                    cookSeconds += Time.unscaledDeltaTime;
                }
                yield return Shot("campfire_cooking", 1.5f);
                yield return Shot("campfire_card", 0.8f, () => game.Hud.Panels.OpenCampfire(fire.Id, sim.Buildings.Anchor(fire)));
                yield return Shot("campfire_gear_menu", 0.5f, () =>
                {
                    game.Hud.Panels.OpenCampfire(fire.Id, sim.Buildings.Anchor(fire));
                    game.Hud.Panels.OpenGearForCapture(fire.Id);
                });
                game.Hud.Panels.Close();
                yield return Shot("campfire_land_view", 0.6f, () => game.Input.LandView = true, 0.4f);
                game.Input.LandView = false;
                table = null;
                // Row offsets from the fire's origin, tried in this order; columns run two to six
                // cells to the right.
                var tableYards = new[] { 0, 1, -1, 2, 3, -2 };
                for (var yi = 0; yi < tableYards.Length && table == null; yi++)
                {
                    for (var ox = (int)fire.Origin.X + 2; ox <= (int)fire.Origin.X + 6 && table == null; ox++)
                    {
                        var oy = (int)fire.Origin.Y + tableYards[yi];
                        if (table != null)
                            break;
                        var claimed = new List<int>();
                        for (var y = oy; y < oy + 2; y++)
                        for (var x = ox; x < ox + 3; x++)
                            if (s.InBounds(x, y) && s.Cells[y * s.Width + x].Land == Land.Wild)
                            {
                                s.Cells[y * s.Width + x].Land = Land.Claimed;
                                claimed.Add(y * s.Width + x);
                            }
                        if (sim.Buildings.CanPlace("table", ox, oy, 0, true))
                        {
                            s.ClaimedCount += claimed.Count;
                            table = sim.Buildings.PlaceBlueprint("table", ox, oy, 0, true);
                        }
                        else
                            foreach (var c in claimed)
                                s.Cells[c].Land = Land.Wild;
                    }
                }
                Debug.Log("[NewFarmCapture] table " +
                          (table == null ? "not placed" : table.Origin.X + "," + table.Origin.Y));
                if (table != null)
                {
                    foreach (var cost in sim.Rules.Building("table").Costs)
                    {
                        table.Delivered[cost.Key] = cost.Value;
                        s.Stats[cost.Key].Harvested += cost.Value;
                        s.Stats[cost.Key].Stored += cost.Value;
                    }
                    table.Stage = BuildingStage.Done;
                    s.Stats["stew"].Harvested += 8;
                    s.Stats["stew"].Stored += 8;
                    FarmKitchen.ServePlates(sim.Rules, table, "stew", 8);
                    FarmUiSettings.SetToolbarOpen(false, false);
                    yield return Shot("table_plates", 1f);
                    for (var i = 0; i < 2; i++)
                    {
                        var eater = sim.Helper(i);
                        var seat = i == 0 ? 1 : 6;
                        if (eater == null)
                            continue;
                        eater.Phase = HelperPhase.EatTable;
                        eater.Activity = Activity.Eat;
                        eater.SeatTable = table.Id;
                        eater.Seat = seat;
                        eater.PhaseTimer = -600;
                        eater.Position = FarmKitchen.SeatPoint(sim.Rules, table, seat);
                        eater.Facing = FarmKitchen.SeatFacing(table, seat);
                    }
                    yield return Shot("table_eating", 1f);
                    var tableZoom = game.CameraRig.Zoom;
                    var tableHelper = sim.Helper(0);
                    game.CameraRig.FocusOn(GridPresentation.AtHeight(startGrid.ToWorld(table.Origin.X + 1, table.Origin.Y + 0.5f), 0));
                    game.CameraRig.Showcase(game.CameraRig.Yaw, 0);
                    yield return Shot("table_eating_close", 1f);
                    if (tableHelper != null)
                    {
                        // Helper 0 moves to seat 5 facing up for one shot, then returns to seat 1
                        // facing down.
                        tableHelper.Seat = 5;
                        tableHelper.Position = FarmKitchen.SeatPoint(sim.Rules, table, 5);
                        tableHelper.Facing = new Vec2(0, 1);
                        yield return Shot("table_eating_near_close", 1f);
                        tableHelper.Seat = 1;
                        tableHelper.Position = FarmKitchen.SeatPoint(sim.Rules, table, 1);
                        tableHelper.Facing = new Vec2(0, -1);
                    }
                    game.CameraRig.Showcase(game.CameraRig.Yaw, tableZoom);
                    tableHelper = null;
                    yield return Shot("table_card", 0.8f, () => game.Hud.Panels.OpenTable(table.Id));
                    game.Hud.Panels.Close();
                    // Two plates are cleared so the shot shows two eaten portions.
                    FarmKitchen.ClearPlate(table, 2);
                    FarmKitchen.ClearPlate(table, 5);
                    yield return Shot("table_two_eaten", 0.8f);
                    var turnCells = new List<int>();
                    var turnX = -1;
                    var turnY = -1;
                    foreach (var dy in new[] { 0, -1, 1, -2, 2 })
                        foreach (var dx in new[] { 0, 1, -1, 2, -2, 3 })
                        {
                            // This break comes before turnCells.Clear(), so once a spot is found
                            // the list keeps the winning candidate's claimed cells for the
                            // ClaimedCount update below. The outer foreach keeps going, but every
                            // inner pass stops here at once.
                            if (turnX >= 0)
                                break;
                            var ox = (int)table.Origin.X + dx;
                            var oy = (int)table.Origin.Y + dy;
                            turnCells.Clear();
                            // Two wide and three tall because the table is tried at 90 degrees,
                            // against the three-by-two window used for the unturned table.
                            for (var y = oy; y < oy + 3; y++)
                            for (var x = ox; x < ox + 2; x++)
                                if (s.InBounds(x, y) && s.Cells[y * s.Width + x].Land == Land.Wild)
                                {
                                    s.Cells[y * s.Width + x].Land = Land.Claimed;
                                    turnCells.Add(y * s.Width + x);
                                }
                            if (sim.Buildings.CanMoveTo(table, ox, oy, 90))
                            {
                                turnX = ox;
                                turnY = oy;
                            }
                            else
                                foreach (var c in turnCells)
                                    s.Cells[c].Land = Land.Wild;
                        }
                    if (turnX >= 0)
                    {
                        s.ClaimedCount += turnCells.Count;
                        // The old footprint is read and cleared before Origin and Rotation change,
                        // and the new one is stamped after. It is copied to a list before the
                        // BuildingId writes.
                        foreach (var c in new List<int>(sim.Buildings.Cells(table)))
                            s.Cells[c].BuildingId = null;
                        table.Origin = new Vec2(turnX, turnY);
                        table.Rotation = 90;
                        foreach (var c in sim.Buildings.Cells(table))
                        {
                            s.Cells[c].BuildingId = table.Id;
                            // The turned footprint becomes Parcel land.
                            s.Cells[c].Land = Land.Clear;
                        }
                        FarmKitchen.ServePlates(sim.Rules, table, "stew", 2);
                        for (var i = 0; i < 2; i++)
                        {
                            var eater = sim.Helper(i);
                            var seat = i == 0 ? 1 : 6;
                            if (eater == null)
                                continue;
                            eater.Seat = seat;
                            eater.Position = FarmKitchen.SeatPoint(sim.Rules, table, seat);
                            eater.Facing = FarmKitchen.SeatFacing(table, seat);
                        }
                        yield return Shot("table_turned_eating", 1f);
                        var turnedZoom = game.CameraRig.Zoom;
                        game.CameraRig.FocusOn(GridPresentation.AtHeight(startGrid.ToWorld(table.Origin.X + 0.5f, table.Origin.Y + 0.7f), 0));
                        game.CameraRig.Showcase(game.CameraRig.Yaw, 0);
                        yield return Resources.UnloadUnusedAssets();
                        yield return Shot("table_turned_close", 1f);
                        game.CameraRig.Showcase(game.CameraRig.Yaw, turnedZoom);
                    }
                    else
                        Debug.Log("[NewFarmCapture] turned table: no room");
                    for (var i = 0; i < 2; i++)
                    {
                        var eater = sim.Helper(i);
                        if (eater != null)
                        {
                            eater.Phase = HelperPhase.Free;
                            eater.Activity = Activity.Idle;
                            eater.SeatTable = eater.Seat = -1;
                        }
                    }
                    FarmUiSettings.SetToolbarOpen(true, false);
                }
            }

            var heldMerchantTime = s.SimTime;
            // With the merchant cleared, StartMerchantVisit can begin a fresh visit. It returns
            // false when it does not.
            s.Merchant = null;
            game.Hud.Panels.Close();
            if (sim.StartMerchantVisit() && s.Merchant != null)
            {
                var arriving = s.Merchant;
                // ahead points from Parked toward Entry, so subtracting it places the merchant 2.5
                // units from Parked on the side away from Entry. Example: Entry (0,0) and Parked
                // (10,0) give (12.5,0).
                var ahead = (arriving.Entry - arriving.Parked).Normalized();
                arriving.Position = new Vec2(arriving.Parked.X - ahead.X * 2.5f, arriving.Parked.Y - ahead.Y * 2.5f);
                yield return Shot("merchant_walking_a", 0.6f);
                yield return Shot("merchant_walking_b", 0.35f);
            }
            s.Merchant = null;
            sim.StartMerchantVisit();
            sim.OpenMerchantVisit();
            game.Hud.Panels.Close();
            yield return Shot("merchant_parked", 0.8f);
            game.Hud.Panels.OpenMerchantSelling();
            yield return Shot("merchant_sell", 0.8f);
            game.Hud.Panels.Close();
            game.Hud.Panels.OpenMerchantFor("tree_apple");
            yield return Shot("merchant_tree_seeds", 0.8f);
            game.Hud.Panels.Close();
            game.Hud.Panels.OpenMerchantFor("wood");
            yield return Shot("merchant_goods", 0.8f);
            game.Hud.Panels.Close();
            s.Merchant = null;
            // One sim second past the merchant's leave hour, counting SimTime 0 as the day's start
            // hour. Example: LeaveHour 17, StartHour 6 and Day.Seconds 1440 give 11/24 × 1440 + 1
            // = 661.
            s.SimTime = (sim.Rules.Merchant.LeaveHour - sim.Rules.Day.StartHour) / 24d * sim.Rules.Day.Seconds + 1;
            s.Inventory["carrot"] += 8;
            s.Stats["carrot"].Harvested += 8;
            s.Stats["carrot"].Stored += 8;
            game.Hud.Panels.OpenMerchantSelling();
            var basket = new MerchantBasket { Selling = true };
            basket.Add(sim, "carrot");
            basket.Add(sim, "carrot");
            yield return Shot("merchant_marks", 0.8f);
            game.Hud.Panels.Close();
            s.SimTime = heldMerchantTime;
            sim.StartMerchantVisit();
            sim.OpenMerchantVisit();

            var grid = sim.Rules.Grid;
            game.CameraRig.Showcase(0, 1);
            game.CameraRig.LookAt(GridPresentation.AtHeight(grid.ToWorld(0), 0));
            yield return Shot("world_edge_a", 2f);
            // Last cell index of the grid, for example 64 × 48 − 1 = 3071.
            game.CameraRig.LookAt(GridPresentation.AtHeight(grid.ToWorld(grid.Width * grid.Height - 1), 0));
            yield return Shot("world_edge_b", 2f);

            game.CameraRig.Showcase(0, 0.45f);
            yield return new WaitForSecondsRealtime(1);
            ZoneOrder sowZone = null;
            ZoneOrder plowZone = null;
            var plowCentreX = 0f;
            var sowCentreX = 0f;
            var plowCentreY = 0f;
            var sowCentreY = 0f;
            // C# forbids yield return inside a try block that has a catch. So each risky setup
            // runs inside try/catch and stores its results in locals, and the shots that depend on
            // them are taken after the block. A thrown setup sets failed and skips those shots.
            try
            {
                var yard = sim.Rules.Start.Small.Yard;
                var mapWidth = sim.Rules.Grid.Width;
                s.Merchant = null;
                var patchX = -1;
                var patchY = -1;
                // The upper bounds keep a 3×3 patch inside the yard. Example: yard.Y 10 and H 8
                // allow topY 10..15. Cells are indexed without a bounds check, so the yard must
                // lie inside the map.
                for (var topY = yard.Y; topY <= yard.Y + yard.H - 3 && patchX < 0; topY++)
                    for (var leftX = yard.X; leftX <= yard.X + yard.W - 3 && patchX < 0; leftX++)
                    {
                        var clean = true;
                        for (var dy = 0; dy < 3 && clean; dy++)
                            for (var dx = 0; dx < 3 && clean; dx++)
                            {
                                var cell = s.Cells[(topY + dy) * mapWidth + leftX + dx];
                                clean = cell.Land == Land.Clear && cell.BuildingId == null
                                    && cell.Resource == null && cell.Crop == null && !cell.Weeds
                                    && cell.Plan == null && !cell.Path;
                            }
                        if (clean)
                        {
                            patchX = leftX;
                            patchY = topY;
                        }
                    }
                Debug.Log("[NewFarmCapture] zones sow patch " +
                    (patchX < 0 ? "none found in the yard (clean of the stall/path/building)" : patchX + "," + patchY));
                if (patchX >= 0)
                {
                    // The patch is marked owned before the zone is created on it.
                    for (var dy = 0; dy < 3; dy++)
                        for (var dx = 0; dx < 3; dx++)
                            s.OwnedCells.Add((patchY + dy) * mapWidth + patchX + dx);
                    sowZone = sim.CreateZone(ZoneKind.Sow, "carrot", patchX, patchY, 3, 3);
                    // A 3×3 patch's centre lies one cell in from its corner.
                    plowCentreX = sowCentreX = patchX + 1;
                    plowCentreY = sowCentreY = patchY + 1;
                    var plowX = int.MinValue;
                    // Picks the start-tree column holding at least two trees that lies nearest the
                    // sow patch. ya becomes the nearest tree in that column by Y and yb the second
                    // nearest.
                    foreach (var tree in sim.Rules.Start.Small.Trees)
                        if (sim.Rules.Start.Small.Trees.FindAll(o => o.X == tree.X).Count >= 2 &&
                            (plowX == int.MinValue || Math.Abs(tree.X - patchX) < Math.Abs(plowX - patchX)))
                            plowX = tree.X;
                    var ya = int.MinValue;
                    var yb = int.MinValue;
                    foreach (var tree in sim.Rules.Start.Small.Trees)
                        if (tree.X == plowX)
                        {
                            if (ya == int.MinValue || Math.Abs(tree.Y - patchY) < Math.Abs(ya - patchY))
                            {
                                yb = ya;
                                ya = tree.Y;
                            }
                            else if (yb == int.MinValue || Math.Abs(tree.Y - patchY) < Math.Abs(yb - patchY))
                                yb = tree.Y;
                        }
                    if (ya != int.MinValue && yb != int.MinValue)
                    {
                        // One column wide, spanning both trees inclusive. Example: ya 15 and yb 12
                        // give Y 12 and height 4.
                        plowZone = sim.CreateZone(ZoneKind.Plow, null, plowX, Math.Min(ya, yb), 1, Math.Abs(yb - ya) + 1);
                        plowCentreX = plowX;
                        plowCentreY = (ya + yb) * 0.5f;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[NewFarmCapture] zones: " + e);
                failed = true;
            }
            if (sowZone != null || plowZone != null)
            {
                // Aims between the sow patch centre and the plow column's midpoint. With no plow
                // zone, both points are the patch centre.
                game.CameraRig.FocusOn(GridPresentation.AtHeight(grid.ToWorld((plowCentreX + sowCentreX) * 0.5f, (plowCentreY + sowCentreY) * 0.5f), 0));
                yield return new WaitForSecondsRealtime(2);
                yield return Shot("zones", 0f);
                if (sowZone != null)
                {
                    var cornerCell = PlotSignsView.ZoneSignCorner(sim.Rules, sowZone);
                    var cornerWorld = grid.ToWorld(cornerCell.Item1, cornerCell.Item2);
                    var zoneZoom = game.CameraRig.Zoom;
                    game.CameraRig.FocusOn(GridPresentation.AtHeight(cornerWorld, 0));
                    game.CameraRig.Showcase(game.CameraRig.Yaw, 0);
                    yield return Shot("zone_sign", 1.2f);
                    // The sign's cell index is row × width + column.
                    yield return Shot("zone_sign_menu", 0.2f, () => game.Hud.PlotMenu.OpenZoneSign(sowZone.Id, cornerCell.Item2 * s.Width + cornerCell.Item1), 0.3f);
                    game.Hud.PlotMenu.Close();
                    game.CameraRig.Showcase(game.CameraRig.Yaw, zoneZoom);
                    // Shifted one cell right, so it overlaps the sow zone on W−1 columns.
                    // CreateZone returns null when it refuses.
                    var overlapZone = sim.CreateZone(ZoneKind.Harvest, null, sowZone.X + 1, sowZone.Y, sowZone.W, sowZone.H);
                    if (overlapZone != null)
                    {
                        game.CameraRig.FocusOn(GridPresentation.AtHeight(grid.ToWorld(sowZone.X + 2, sowZone.Y + 1), 0));
                        yield return Shot("zones_overlap", 0.6f);
                        sim.CancelZone(overlapZone.Id);
                    }
                    else
                        Debug.LogWarning("[NewFarmCapture] zones_overlap: no plow zone beside the sow zone");
                }
            }
            else
                Debug.LogWarning("[NewFarmCapture] zones: no clean 3x3 yard patch found");
            // Both zones are cancelled once their shots are done.
            if (sowZone != null)
                sim.CancelZone(sowZone.Id);
            if (plowZone != null)
                sim.CancelZone(plowZone.Id);

            BuildingState hut = null;
            try
            {
                var cabin = sim.Rules.Places.House;
                var anchorX = (int)cabin.X;
                var anchorY = (int)cabin.Y;
                // Searches square rings around the house, nearest first. Only cells whose
                // Chebyshev distance equals the radius are tried, for example the 16 edge cells of
                // the 5×5 ring at radius 2. Both corners of the 2×2 window are checked in bounds,
                // so the inner loop needs no per-cell check.
                for (var radius = 1; radius <= 16 && hut == null; radius++)
                    for (var dy = -radius; dy <= radius && hut == null; dy++)
                        for (var dx = -radius; dx <= radius && hut == null; dx++)
                            if (Math.Max(Math.Abs(dx), Math.Abs(dy)) == radius)
                            {
                                var ox = anchorX + dx;
                                var oy = anchorY + dy;
                                if (!s.InBounds(ox, oy) || !s.InBounds(ox + 1, oy + 1))
                                    continue;
                                var claimed = new List<int>();
                                for (var y = oy; y < oy + 2; y++)
                                    for (var x = ox; x < ox + 2; x++)
                                        if (s.Cells[y * s.Width + x].Land == Land.Wild)
                                        {
                                            s.Cells[y * s.Width + x].Land = Land.Claimed;
                                            claimed.Add(y * s.Width + x);
                                        }
                                if (sim.Buildings.CanPlace("hut", ox, oy, 0, true))
                                {
                                    s.ClaimedCount += claimed.Count;
                                    hut = sim.Buildings.PlaceBlueprint("hut", ox, oy, 0, true);
                                }
                                else
                                    foreach (var c in claimed)
                                        s.Cells[c].Land = Land.Wild;
                            }
                if (hut != null)
                {
                    foreach (var cost in sim.Rules.Building("hut").Costs)
                    {
                        hut.Delivered[cost.Key] = cost.Value;
                        s.Stats[cost.Key].Harvested += cost.Value;
                        s.Stats[cost.Key].Stored += cost.Value;
                    }
                    hut.Stage = BuildingStage.Done;
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[NewFarmCapture] hut: " + e);
                failed = true;
                hut = null;
            }
            if (hut != null)
            {
                var hutCell = sim.Buildings.Anchor(hut);
                // Footprint centre: origin plus (size − 1) / 2, for example +0.5 for a 2-cell
                // side.
                game.CameraRig.FocusOn(GridPresentation.AtHeight(grid.ToWorld(
                    hut.Origin.X + (hut.Width(sim.Rules) - 1) * 0.5f,
                    hut.Origin.Y + (hut.Height(sim.Rules) - 1) * 0.5f), 0));
                yield return Shot("hut_card_demolish", 0.8f, () => game.Hud.PlotMenu.Open(hutCell));
                yield return Shot("hut_gear_menu", 0.5f, () =>
                {
                    game.Hud.PlotMenu.Open(hutCell);
                    game.Hud.Panels.OpenGearForCapture(hut.Id);
                });
                // Each setup reopens the plot menu and gear from the start, since the gear needs
                // the plot menu open and the confirm needs the gear open.
                yield return Shot("hut_demolish_confirm", 0.5f, () =>
                {
                    game.Hud.PlotMenu.Open(hutCell);
                    game.Hud.Panels.OpenGearForCapture(hut.Id);
                    game.Hud.Panels.ArmDemolishConfirmForCapture(hut.Id);
                });
                game.Hud.Panels.Close();
            }
            else
                Debug.LogWarning("[NewFarmCapture] hut: no buildable spot found near the house");

            BuildingState pond = null;
            var pondX = 0f;
            var pondY = 0f;
            try
            {
                // The objective index moves past "quiet_water" so the pond can be dug.
                var firstObjective = sim.Rules.Objectives.FindIndex(o => o.Id == "quiet_water");
                if (firstObjective >= 0)
                    s.ObjectiveIndex = Math.Max(s.ObjectiveIndex, firstObjective + 1);
                s.Coins = Math.Max(s.Coins, 600);
                s.Inventory["stone"] += 30;
                s.Stats["stone"].Harvested += 30;
                s.Stats["stone"].Stored += 30;
                s.Inventory["wood"] += 20;
                s.Stats["wood"].Harvested += 20;
                s.Stats["wood"].Stored += 20;
                var lotSize = sim.Rules.Plan.LotSize;
                var pondLot = -1;
                foreach (var lot in FarmPlan.LotsByRole(sim.Rules, "pens"))
                {
                    // Lot ids are cell indices, so lot + lotSize is the lot lotSize columns to the
                    // right in the same row. Example: width 50, lot 1210 and lotSize 4 give lots
                    // at (10,24) and (14,24).
                    var other = lot + lotSize;
                    if (!FarmPlan.Exists(sim.Rules, other) || FarmPlan.Role(sim.Rules, other) != "pens")
                        continue;
                    var blocked = false;
                    foreach (var one in new[] { lot, other })
                        foreach (var spot in FarmPlan.LotCells(sim.Rules, one))
                            if (s.Cells[spot.Item2 * s.Width + spot.Item1].BuildingId != null)
                            {
                                blocked = true;
                                break;
                            }
                    if (!blocked)
                    {
                        pondLot = lot;
                        break;
                    }
                }
                Debug.Log("[NewFarmCapture] pond lot " +
                    (pondLot >= 0 ? pondLot % s.Width + "," + pondLot / s.Width
                     : "none: every pens lot pair near the house already has a building on it"));
                if (pondLot >= 0)
                {
                var lotX = pondLot % s.Width;
                var lotY = pondLot / s.Width;
                pondX = lotX;
                pondY = lotY;
                const int pondMargin = 1;
                // Clears from one cell before the lot pair to three cells past its end, across
                // five rows. Example: lotX 10, lotY 24 and lotSize 4 clear x 9..17 and y 23..27.
                for (var y = lotY - pondMargin; y <= lotY + 3; y++)
                    for (var x = lotX - pondMargin; x <= lotX + lotSize + 3; x++)
                    {
                        if (!s.InBounds(x, y))
                            continue;
                        var cell = s.Cells[y * s.Width + x];
                        if (cell.Land == Land.Wild)
                            cell.Land = Land.Claimed;
                        var resource = cell.Resource;
                        if (resource != null)
                        {
                            if (resource.Kind == ResourceKind.Tree)
                            {
                                // A tree's resource object can appear in more than one cell. Every
                                // cell holding the same reference is cleared so no part of the
                                // tree is left behind. Other resources are cleared from this cell
                                // only.
                                foreach (var each in s.Cells)
                                    if (each.Resource == resource)
                                        each.Resource = null;
                            }
                            else
                                cell.Resource = null;
                        }
                        cell.Land = Land.Clear;
                        cell.Path = false;
                        cell.Fallow = true;
                        cell.Plan = null;
                        cell.Weeds = false;
                        cell.WeedTimer = 0;
                        cell.Crop = null;
                        cell.Damaged = false;
                        cell.GroundLogs = 0;
                        cell.ZoneId = -1;
                        // Any helper holding a claim on a cleared cell has its task released
                        // before the claim is dropped.
                        if (cell.ClaimedBy != -1)
                        {
                            var holder = sim.Helper(cell.ClaimedBy);
                            if (holder != null)
                                sim.ReleaseTaskForCapture(holder);
                            cell.ClaimedBy = -1;
                        }
                    }
                s.Lots.Remove(pondLot);
                s.Lots.Remove(pondLot + lotSize);
                // Cells were changed directly above, so the claimed count is recomputed instead of
                // adjusted.
                s.ClaimedCount = s.CountClaimed(sim.Rules);
                var pondObjective = sim.Rules.Objectives.FindIndex(o => o.Id == "quiet_water");
                if (pondObjective >= 0 && s.ObjectiveIndex <= pondObjective)
                    s.ObjectiveIndex = pondObjective + 1;
                s.Coins += 1000;
                s.Inventory["stone"] += 40;
                s.Inventory["wood"] += 40;
                pond = sim.Buildings.PlacePond("pond_small", lotX, lotY, null);
                Debug.Log("[NewFarmCapture] pond_small " +
                    (pond == null ? "PlacePond refused at " + lotX + "," + lotY + " after clearing" : "placed at " + lotX + "," + lotY));
                if (pond != null)
                    foreach (var cost in sim.Rules.Building("pond_small").Costs)
                        pond.Delivered[cost.Key] = cost.Value;
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[NewFarmCapture] pond_dig: " + e);
                failed = true;
                pond = null;
            }
            if (pond != null)
            {
                game.CameraRig.FocusOn(GridPresentation.AtHeight(grid.ToWorld(pondX + (pond.Width(sim.Rules) - 1) * 0.5f,
                    pondY + (pond.Height(sim.Rules) - 1) * 0.5f), 0));
                yield return Shot("pond_dig", 0.8f);
            }
            else
                Debug.LogWarning("[NewFarmCapture] pond_dig: no free pens lot pair found");
            BuildingState largePond = null;
            HelperState angler = null;
            HelperState crosser = null;
            FishingSpotRules anglerSpot = null;
            try
            {
                if (pond != null)
                {
                    // Each size is placed on the previous pond at the same origin and finished
                    // with Work. The result is logged only; the chain carries on after a refusal,
                    // and PlacePond returning null ends it.
                    var dug = sim.Buildings.Work(pond.Id, 999);
                    Debug.Log("[NewFarmCapture] pond_small Work " + (dug ? "finished (Done)" : "refused"));
                    var mediumPond = sim.Buildings.PlacePond("pond", (int)pondX, (int)pondY, pond);
                    Debug.Log("[NewFarmCapture] pond (medium) " + (mediumPond == null ? "PlacePond refused" : "placed"));
                    if (mediumPond != null)
                    {
                        foreach (var cost in sim.Rules.Building("pond").Costs)
                            mediumPond.Delivered[cost.Key] = cost.Value;
                        var grew = sim.Buildings.Work(mediumPond.Id, 999);
                        Debug.Log("[NewFarmCapture] pond (medium) Work " + (grew ? "finished (Done)" : "refused"));
                        largePond = sim.Buildings.PlacePond("pond_large", (int)pondX, (int)pondY, mediumPond);
                        Debug.Log("[NewFarmCapture] pond_large " + (largePond == null ? "PlacePond refused" : "placed"));
                        if (largePond != null)
                        {
                            foreach (var cost in sim.Rules.Building("pond_large").Costs)
                                largePond.Delivered[cost.Key] = cost.Value;
                            var done = sim.Buildings.Work(largePond.Id, 999);
                            Debug.Log("[NewFarmCapture] pond_large Work " + (done ? "finished (Done)" : "refused")
                                + "; geometry " + (largePond.PondGeometry == null ? "missing" : "cached"));
                        }
                    }
                }
                if (largePond != null)
                {
                    angler = sim.AddHelperForCapture();
                    // Needs at least two fishing spots and cached geometry. Either lack throws,
                    // and the catch marks the run failed. Spot 1 matches the session's Spot.
                    anglerSpot = largePond.PondGeometry.Spots[1];
                    crosser = sim.Helper(0);
                    Debug.Log("[NewFarmCapture] pond cats: angler=" + (angler != null)
                        + " crosser=" + (crosser != null));
                    if (angler != null && crosser != null)
                    {
                        angler.Fishing = new FishingSession
                        {
                            PondId = largePond.Id, Spot = 1, Remaining = 3,
                            Deadline = s.SimTime + 600,
                            NextReview = s.SimTime + 600,
                            AtSpot = true, Timer = 0.2
                        };
                        angler.Phase = HelperPhase.Fishing;
                        angler.Activity = Activity.Idle;
                        angler.Position = anglerSpot.Stand;
                        angler.Facing = anglerSpot.Facing;
                        crosser.Phase = HelperPhase.Free;
                        crosser.Activity = Activity.Idle;
                        crosser.Running = false;
                        crosser.Position = new Vec2(pondX + 3f, pondY + 1f);
                        crosser.Facing = new Vec2(0, 1);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[NewFarmCapture] pond_large: " + e);
                failed = true;
                largePond = null;
            }
            if (largePond != null && angler != null && crosser != null)
            {
                game.CameraRig.FocusOn(GridPresentation.AtHeight(grid.ToWorld(pondX + (largePond.Width(sim.Rules) - 1) * 0.5f,
                    pondY + (largePond.Height(sim.Rules) - 1) * 0.5f), 0));
                // The 6 s wait lets the pose settle between the first two pond shots. Each shot
                // re-poses both cats with a different timer, catch and presentation value.
                yield return Shot("pond_large", 0.8f, () => PoseAngler(0.2, null, 0), 0.35f);
                yield return new WaitForSecondsRealtime(6);
                yield return Shot("pond_fishing", 0f, () => PoseAngler(2.5, null, 0), 0.35f);
                var fish = ValraVik.Core.FarmFishing.Pick(sim.Rules, 0, false, 0);
                if (fish != null)
                    yield return Shot("pond_catch", 0.4f, () => PoseAngler(2.5, fish.Id, 2), 0.35f);
                else
                    Debug.LogWarning("[NewFarmCapture] pond_catch: no catch rule found");
            }
            else
                Debug.LogWarning("[NewFarmCapture] pond_large: upgrade chain or second cat unavailable");

            // Assumes BedCells returned at least one cell; the first bed hosts every wildlife
            // scene.
            var wildlifeBed = beds[0];
            var wildlifePoint = ValraVik.Core.FarmWildlife.Position(s, wildlifeBed);
            yield return Shot("bugs_on_beds", 0.6f, () =>
            {
                StageWildlife();
                for (var i = 0; i < System.Math.Min(3, beds.Count); i++)
                {
                    var cell = s.Cells[beds[i]];
                    cell.Land = Land.Clear;
                    cell.Path = false;
                    cell.Resource = null;
                    cell.BuildingId = null;
                    cell.Soil = Soil.Tilled;
                    // Bug ages 8, 11 and 14 on up to three beds.
                    s.Wildlife.Bugs.Add(new BugSave { Cell = beds[i], Age = 8 + i * 3 });
                }
            }, 0.35f);
            yield return Shot("crow_landed", 0.5f, () =>
            {
                StageWildlife();
                s.Crow = new CrowState { Cell = wildlifeBed, Phase = CrowPhase.Landed, Stay = 600 };
            }, 0.35f);
            yield return Shot("crow_chase", 0.5f, () =>
            {
                StageWildlife(Activity.Shoo);
                s.Crow = new CrowState { Cell = wildlifeBed, Phase = CrowPhase.Startle, PhaseAge = -600, Stay = 30 };
            }, 0.35f);
            yield return Shot("critter_point", 0.5f, () =>
            {
                StageWildlife(Activity.Point);
                sim.Helper(0).Facing = new Vec2(0, -1);
                s.CritterSpots.Add(new CritterSpot { Id = "ladybug", Cell = wildlifeBed, Noticed = true });
            }, 0.35f);
            yield return Shot("butterflies", 0.5f, () =>
            {
                StageWildlife();
                // This changes the shared rules and stays at 1 for the rest of the run.
                sim.Rules.Butterflies.BedsPerButterfly = 1;
                for (var i = 0; i < System.Math.Min(4, beds.Count); i++)
                {
                    var cell = s.Cells[beds[i]];
                    cell.Land = Land.Clear;
                    cell.Path = false;
                    cell.Resource = null;
                    cell.BuildingId = null;
                    cell.Soil = Soil.Tilled;
                    if (cell.Crop == null)
                        cell.Crop = new CropState { CropId = sim.Rules.Start.Crops[0], Watered = true };
                }
                s.Butterflies.Clear();
                for (var i = 0; i < System.Math.Min(4, beds.Count); i++)
                    s.Butterflies.Add(new ButterflyState { Target = beds[i], Timer = 600 });
            }, 0.35f);
            var heldSceneTime = s.SimTime;
            yield return Shot("fireflies_night", 0.3f, () =>
            {
                StageWildlife();
                var time = s.SimTime;
                var minutes = 0;
                // Steps forward one game minute at a time, at most one full day, until the clock
                // reads night, then adds half an hour. Example: Day.Seconds 1440 means 1 s per
                // minute plus 30 s. If no night is found, the time ends a day later plus 30 s.
                while (minutes < 1440 && !FarmClock.At(time, sim.Rules).IsNight)
                {
                    time += sim.Rules.Day.Seconds / 1440d;
                    minutes++;
                }
                s.SimTime = time + sim.Rules.Day.Seconds / 48d;
            }, 1.5f);
            // The scene's SimTime is put back after the night shot.
            s.SimTime = heldSceneTime;
            yield return Shot("album_farm", 0.6f, () => game.Hud.Panels.OpenAlbumForCapture("farm"));
            foreach (var critterId in new[] { "ladybug", "grasshopper", "frog", "robin", "crow", "bee" })
                ValraVik.Core.FarmWildlife.Record(s, sim.Rules, critterId, false);
            // Ladybug is recorded three times in all.
            ValraVik.Core.FarmWildlife.Record(s, sim.Rules, "ladybug", false);
            ValraVik.Core.FarmWildlife.Record(s, sim.Rules, "ladybug", false);
            yield return Shot("album_critters", 0.6f, () => game.Hud.Panels.OpenAlbumForCapture("critters"));

            game.Hud.Panels.Close();
            yield return Shot("merchant_buy", 0.6f, () => game.Hud.Panels.OpenMerchant());
            yield return Shot("merchant_buy_young", 0.6f, () => game.Hud.Panels.OpenMerchantYoung());
            game.Hud.Panels.Close();
            var oven = PlanLot("oven");
            if (oven != null)
            {
                s.Inventory["wheat"] += 5;
                s.Stats["wheat"].Harvested += 5;
                s.Stats["wheat"].Stored += 5;
                yield return Shot("oven_card", 0.8f, () => game.Hud.Panels.OpenBuilding(oven.Id));
                game.Hud.Panels.Close();
            }
            var bin = PlanLot("compost_bin");
            if (bin != null)
            {
                bin.CompostOrganics = 4;
                yield return Shot("compost_card", 0.8f, () => game.Hud.Panels.OpenBuilding(bin.Id));
                game.Hud.Panels.Close();
            }
            var hive = PlanLot("beehive_1");
            if (hive != null)
            {
                hive.PollenWildflower = 8;
                yield return Shot("hive_card", 0.8f, () => game.Hud.Panels.OpenBuilding(hive.Id));
                game.Hud.Panels.Close();
            }
            // The parcel's price is added first. If BuyParcel refuses, the extra coins stay.
            s.Coins += sim.LandPrice;
            if (sim.BuyParcel())
            {
                game.CameraRig.FocusOn(GridPresentation.AtHeight(startGrid.ToWorld(sim.Rules.Places.House.ToVec2()), 0));
                yield return Shot("parcel_bought", 1f);
            }
            game.SetView(FarmViewMode.Desktop, true);
            yield return Shot("desktop_a", 1.5f);
            yield return Shot("desktop_b", 6f);
            Application.Quit(failed ? 2 : 0);

            IEnumerator Shot(string name, float wait, Action before = null, float settle = 0f)
            {
                // Real-time waits, so the wait lengths do not depend on Time.timeScale.
                yield return new WaitForSecondsRealtime(wait);
                try
                {
                    // A failing setup marks the run failed, but the shot is still taken.
                    before?.Invoke();
                }
                catch (Exception e)
                {
                    Debug.LogError("New farm capture before-shot " + name + ": " + e);
                    failed = true;
                }
                if (settle > 0f)
                    yield return new WaitForSecondsRealtime(settle);
                // Unity's screen capture needs a finished frame, so the capture runs after end of
                // frame.
                yield return new WaitForEndOfFrame();
                Texture2D texture = null;
                try
                {
                    texture = ScreenCapture.CaptureScreenshotAsTexture();
                    // The number is taken before EncodeToPNG and the write run, so a failed write
                    // still uses up an index. A scene that is skipped or whose capture throws
                    // takes no number, and the later files move down by one. Example: index 7 and
                    // "sow" give newfarm_07_sow.png. The "00" format pads to two digits only, so
                    // the 101st file is newfarm_100_….
                    File.WriteAllBytes(Path.Combine(output, string.Format("newfarm_{0:00}_{1}.png", index++, name)), texture.EncodeToPNG());
                }
                catch (Exception e)
                {
                    Debug.LogError("New farm capture: " + e);
                    failed = true;
                }
                finally
                {
                    // The texture is destroyed whether or not encoding or writing failed.
                    if (texture != null)
                        UnityEngine.Object.Destroy(texture);
                }
            }

            // Row-major index on the rules grid width, for example width 40 and (3,2) give 83.
            int CellAt(int cellX, int cellY)
            {
                return cellY * sim.Rules.Grid.Width + cellX;
            }

            // Uses angler, anglerSpot and crosser, so it is called only after all three were set.
            void PoseAngler(double timer, string catchId, double presentation)
            {
                angler.Fishing.AtSpot = true;
                angler.Fishing.Timer = timer;
                angler.Fishing.Catch = catchId;
                angler.Fishing.Presentation = presentation;
                angler.Phase = HelperPhase.Fishing;
                angler.Activity = Activity.Idle;
                angler.Position = anglerSpot.Stand;
                angler.Facing = anglerSpot.Facing;
                crosser.Phase = HelperPhase.Free;
                crosser.Activity = Activity.Idle;
                crosser.Running = false;
                crosser.Position = new Vec2(pondX + 3f, pondY + 1f);
                crosser.Facing = new Vec2(0, 1);
            }

            // Resets every wildlife scene to the same start: no critters, bugs or crow; the first
            // bed as a tilled, watered crop; and helper 0 cleared of duties and placed just left
            // of the bed, facing right.
            void StageWildlife(Activity activity = Activity.Idle)
            {
                game.Hud.Panels.Close();
                game.Hud.PlotMenu.Close();
                s.CritterSpots.Clear();
                s.Wildlife.Bugs.Clear();
                s.Crow = null;
                var flowerCell = s.Cells[wildlifeBed];
                flowerCell.Land = Land.Clear;
                flowerCell.Resource = null;
                flowerCell.BuildingId = null;
                flowerCell.Path = false;
                flowerCell.Soil = Soil.Tilled;
                flowerCell.Weeds = false;
                flowerCell.WeedTimer = 0;
                flowerCell.Crop = new CropState { CropId = sim.Rules.Start.Crops[0], Watered = true };
                var watcher = sim.Helper(0);
                s.AvatarOrders.Clear();
                watcher.Task = null;
                watcher.Ranch = null;
                watcher.Fishing = null;
                watcher.WildlifeIdle = null;
                watcher.InsideHome = watcher.Arriving = false;
                watcher.SocialPartner = watcher.CarePartner = -1;
                watcher.Position = wildlifePoint + new Vec2(-.8f, -.3f);
                watcher.Facing = new Vec2(1, 0);
                watcher.Phase = HelperPhase.Free;
                watcher.Activity = activity;
                watcher.WildlifePause = 600;
                // Non-idle poses get the "sit-watch" reaction. NextDecision is pushed 600 sim
                // seconds out and energy and hunger are topped up so the helper holds the pose.
                watcher.Reaction = activity == Activity.Idle ? null : "sit-watch";
                watcher.Energy = sim.Rules.Helper.EnergyMax;
                watcher.Brain.Hunger = 100;
                watcher.Brain.NextDecision = s.SimTime + 600;
                game.CameraRig.FocusOn(GridPresentation.AtHeight(grid.ToWorld(wildlifePoint), 0));
            }

            // Tries origins from three cells before to three cells past the clearing, row by row,
            // and returns the first fit, placed and fully built. It returns null when none fits.
            BuildingState PlanLot(string type)
            {
                var patch = sim.Rules.Start.Clearing;
                var footprint = sim.Rules.Building(type).Footprint;
                for (var lotY = patch.Y - 3; lotY <= patch.Y + patch.H + 3; lotY++)
                    for (var lotX = patch.X - 3; lotX <= patch.X + patch.W + 3; lotX++)
                    {
                        var taken = new List<int>();
                        for (var py = lotY; py < lotY + footprint.H; py++)
                            for (var px = lotX; px < lotX + footprint.W; px++)
                                if (s.InBounds(px, py) && s.Cells[py * s.Width + px].Land == Land.Wild)
                                {
                                    s.Cells[py * s.Width + px].Land = Land.Claimed;
                                    taken.Add(py * s.Width + px);
                                }
                        if (sim.Buildings.CanPlace(type, lotX, lotY, 0, true))
                        {
                            s.ClaimedCount += taken.Count;
                            var building = sim.Buildings.PlaceBlueprint(type, lotX, lotY, 0, true);
                            foreach (var cost in sim.Rules.Building(type).Costs)
                            {
                                building.Delivered[cost.Key] = cost.Value;
                                s.Stats[cost.Key].Harvested += cost.Value;
                                s.Stats[cost.Key].Stored += cost.Value;
                            }
                            building.Stage = BuildingStage.Done;
                            // Beehives get the bee setup once built.
                            if (type.StartsWith("beehive", StringComparison.Ordinal))
                                ValraVik.Core.FarmBees.Built(s, sim.Rules, building);
                            return building;
                        }
                        foreach (var c in taken)
                            s.Cells[c].Land = Land.Wild;
                    }
                return null;
            }
        }
    }
}
