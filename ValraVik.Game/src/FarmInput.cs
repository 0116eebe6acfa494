using System;
using UnityEngine;
using UnityEngine.InputSystem;
using ValraVik.Core;
using ValraVik.Character;

namespace ValraVik.Game
{
    /// <summary>Screen gestures over the 3D farm. A cat that is dragged or held follows the cursor as a
    /// carry; a still click on a cat opens that cat's card.</summary>
    public sealed class FarmInput
    {
        /// <summary>
        /// Squared pixel radius, so a release within 8 pixels of its press (8 × 8 = 64) still
        /// counts as a still click rather than a drag.
        /// </summary>
        private const float GestureRadiusSquared = 64f;

        private readonly FarmGame game;
        private int pressedCat = -1;
        private int liftedCat = -1;
        private Vector2Int? lastCell;             // block build and zone drags
        private FarmTool tool;                    // field so the choice clears the build trail
        private readonly bool[] painted;
        private Vector2Int? zoneAnchor;           // zone tools: where the drag began
        private Vector2 pressPosition;
        private Vector2 rightPress;
        private float held;
        private bool leftGesture, rightGesture;
        private bool labels;

        public string SelectedCrop { get; set; }
        public BuildingTool Buildings { get; }

        /// <summary>Unscaled time until which the last refusal is still shown.</summary>
        public float NoUntil { get; private set; }

        public FarmTool Tool
        {
            get => tool;
            set
            {
                // The panel sound plays only when entering or leaving Build, never when switching
                // between two other tools.
                if (tool != value && (tool == FarmTool.Build || value == FarmTool.Build))
                    FarmAudio.Panel(value == FarmTool.Build);
                // A new selection begins only on entering Build, so setting Build again keeps the
                // chosen shape.
                if (value == FarmTool.Build && tool != value) Buildings?.BeginSelection();
                tool = value;
                // Runs on every assignment, even of the same tool, so re-picking a tool also drops
                // any half-painted trail and open zone drag.
                Buildings?.Reset();
                game.FarmView.Buildings.HidePreview();
                game.Hud.ClosePlotMenu();
                lastCell = null;
                zoneAnchor = null;
                if (IsZoneTool(value)) game.Hud.RequestMini("zones");
            }
        }

        public static bool IsZoneTool(FarmTool t) =>
            t == FarmTool.Plow || t == FarmTool.Sow || t == FarmTool.Harvest
            || t == FarmTool.Weed || t == FarmTool.Fell;

        /// <summary>Two corners of a zone being dragged, or null; the view draws them while it lasts.</summary>
        public (Vector2Int, Vector2Int)? ZoneDrag
            => zoneAnchor.HasValue ? (zoneAnchor.Value, lastCell ?? zoneAnchor.Value) : (ValueTuple<Vector2Int, Vector2Int>?)null;

        // --- seed selection ---
        public void CycleSeed(int direction) => SelectedCrop = game.Simulation.CycleSeed(SelectedCrop, direction);

        private void Reject() => NoUntil = Time.unscaledTime + 0.25f;

        /// <summary>True once a dismissed menu consumed the press; cleared only on release, so edge-triggered gestures don't miss their matching release.</summary>
        public bool SuppressMenuClick { get; private set; }

        // Editor runs and the diagnostic builds read screen internals on demand; a player in either
        // build shape never sees them. The one deliberate switch is the L key below.
        public static bool LabelsAllowed(bool editor, bool brainDebug) => editor || brainDebug;

        private static bool TouchOnly => Application.platform == RuntimePlatform.Android;

        // Shape and colony names are a developer aid. They are gated by the same dev switch as
        // the overlay: in a shipped build a pressed L does nothing and no code path can turn this on.
        public bool Labels
        {
            // All three conditions must hold. Storing true through the setter alone shows nothing
            // in a build without developer keys, or outside the editor without -brainDebug.
            get => FarmRelease.DeveloperKeys && labels && LabelsAllowed(Application.isEditor, BrainDebug);
            set => labels = value;
        }

        /// <summary>The land outline shown on request, whatever tool is active.</summary>
        public bool LandView { get; set; }

        /// <summary>Whether the land outline should be drawn. Reduced to a plain flag so the farm view takes
        /// no build-tool type.</summary>
        public bool ShowLand => LandView || (Tool == FarmTool.Build && Buildings.Selected != null);

        public void ToggleLandView()
        {
            LandView = !LandView;
            if (LandView) game.Hud.MessageText("hud.land", FarmLand.Outline(game.Simulation.State, game.Simulation.Rules).cells.Count);
        }

        public FarmInput(FarmGame game)
        {
            this.game = game;
            Buildings = new BuildingTool(game);
            painted = new bool[game.Simulation.State.Cells.Count];
            // Requires the rules to list at least one start crop; an empty list throws here.
            SelectedCrop = game.Simulation.Rules.Start.Crops[0];
            // Labels start on only for -brainDebug runs that are not clean captures.
            Labels = BrainDebug && !game.CleanCapture;
        }

        public void Update(float dt)
        {
            // While a hotkey is being recorded, every key and click goes to the recorder and
            // nothing else runs this frame.
            if (PauseMenu.UpdateHotkeyRecording()) return;
            var kb = Keyboard.current;

            if (kb != null && Application.isFocused && kb.escapeKey.wasPressedThisFrame)
            {
                // Escape is resolved in this priority: wallpaper prompt, open panel, camera
                // follow, then pause. Each step consumes the key.
                if (game.Wallpaper is { MonitorPrompt: true } or { FallbackPrompt: true } or { FailurePrompt: true })
                {
                    game.Wallpaper.CancelPrompt();
                    return;
                }
                // Escape closes the topmost panel before it ever pauses the game.
                if (game.Hud.Panels.IsOpen) { game.Hud.Panels.Close(); return; }
                // While following a cat, Escape releases the follow instead of pausing; a second
                // Escape pauses as usual.
                if (!game.Pause.IsOpen && game.CameraRig.IsFollowing) { game.CameraRig.StopFollow(); return; }
                game.TogglePause();
                return;
            }
            // While the pause overlay is up the world is frozen: no clicks past it, and F1 stays so
            // the overlay can still be turned off.
            if (game.Pause.BlocksWorldInput)
            {
                if (kb != null && kb.f1Key.wasPressedThisFrame && FarmRelease.DeveloperKeys)
                    game.Hud.DebugVisible = !game.Hud.DebugVisible;
                return;
            }
            if (kb != null && Application.isFocused && game.View == FarmViewMode.Game && kb.jKey.wasPressedThisFrame)
            {
                if (game.Hud.Panels.IsAlbum) game.Hud.Panels.Close();
                else game.Hud.Panels.OpenAlbum();
                return;
            }
            // An open panel takes the keyboard and also ends the frame, so no camera, hover or
            // click handling happens under it.
            if (game.Hud.Panels.IsOpen) { game.Hud.Panels.KeyboardInput(kb); return; }

            if (kb != null)
            {
                // Farm-view keys. Desktop-view owns its own keyboard; while it is shown the hidden
                // farm must not also act on the same keystroke.
                if (game.View == FarmViewMode.Game && Application.isFocused)
                {
                    // Q / E cycle the crop the next seed wears.
                    if (kb.qKey.wasPressedThisFrame) CycleSeed(-1);
                    if (kb.eKey.wasPressedThisFrame) CycleSeed(1);
                    if (kb.digit1Key.wasPressedThisFrame) Tool = KeyTools[0];
                    if (kb.digit2Key.wasPressedThisFrame) Tool = KeyTools[1];
                    if (kb.digit3Key.wasPressedThisFrame) Tool = KeyTools[2];
                    if (kb.digit4Key.wasPressedThisFrame) Tool = KeyTools[3];
                    // R is shared: it rotates the shape in Build and toggles furrows under the
                    // water and orchard zone tools.
                    if (Tool == FarmTool.Build && kb.rKey.wasPressedThisFrame) Buildings.Rotate();
                    else if ((Tool == FarmTool.Fell || Tool == FarmTool.Sow) && kb.rKey.wasPressedThisFrame)
                        game.Simulation.ToggleFurrows();
                    if (kb.digit5Key.wasPressedThisFrame) Tool = KeyTools[4];
                    if (kb.digit6Key.wasPressedThisFrame) Tool = KeyTools[5];
                }
                // V switches views from either view, which is why it sits outside the farm-only
                // block.
                if (kb.vKey.wasPressedThisFrame) game.ToggleView();
                // keyboardControl is zero only when no IMGUI text field has focus, so typing a T
                // into a field does not toggle the land view.
                if (game.View == FarmViewMode.Game && Application.isFocused && GUIUtility.keyboardControl == 0 && kb.tKey.wasPressedThisFrame)
                    ToggleLandView();
                if (FarmRelease.DeveloperKeys && kb.lKey.wasPressedThisFrame) Labels = !Labels;
                // One keystroke: the overlay and the screen's own diagnostics. F1 never opens or
                // closes a panel, so the screen behind can be asked what it knows.
                if (kb.f1Key.wasPressedThisFrame && FarmRelease.DeveloperKeys)
                    game.Hud.DebugVisible = !game.Hud.DebugVisible;
                if (!FarmRelease.IsRelease && kb.f2Key.wasPressedThisFrame) game.Speed = 1d;
                if (!FarmRelease.IsRelease && kb.f3Key.wasPressedThisFrame) game.Speed = 4d;
                if (!FarmRelease.IsRelease && kb.f4Key.wasPressedThisFrame) game.Speed = 16d;
                if (FarmRelease.SeasonPreview && kb.f8Key.wasPressedThisFrame) game.CycleSeason();
                if (kb.f7Key.wasPressedThisFrame) {
                    FarmWatercolorFeature.Enabled = !FarmWatercolorFeature.Enabled;
                    // The switch is stored as a setting as well as applied.
                    FarmUiSettings.SetWatercolour(FarmWatercolorFeature.Enabled);
                }
            }


            var mouse = Mouse.current;
            if (mouse != null)
            {
                // Cleared only once the button is up and its release frame has passed. The release
                // frame still returns below, so the swallowed press never yields a click.
                if (!mouse.leftButton.isPressed && !mouse.leftButton.wasReleasedThisFrame) SuppressMenuClick = false;
                if (mouse.leftButton.wasPressedThisFrame && Application.isFocused && game.View == FarmViewMode.Game
                    && game.Hud.DismissOutsideMenus(mouse.position.ReadValue()))
                {
                    SuppressMenuClick = true;
                    leftGesture = false;
                    pressedCat = -1;
                    lastCell = null;
                    // Frees any IMGUI control that captured the press, so it is not left holding
                    // the mouse.
                    GUIUtility.hotControl = 0;
                }
                // Returns before the camera update, so the camera does not move during a swallowed
                // click.
                if (SuppressMenuClick) { game.FarmView.Buildings.HidePreview(); return; }
            }
            var mp = mouse != null ? mouse.position.ReadValue() : Vector2.zero;
            bool overHud = mouse != null && game.Hud.ContainsPointer(mp);
            // The camera updates even without a mouse; the pointer only tells it whether the HUD
            // is under the cursor.
            game.CameraRig.Update(dt, overHud);
            if (mouse == null)
            {
                game.FarmView.Buildings.HidePreview();
                EndGesture();
                return;
            }

            var cursor = mouse.position.ReadValue();
            // The placement preview shows only in the farm view with the window focused, outside
            // demo mode, off the HUD and while no cat is carried.
            Buildings.Preview(cursor, Tool == FarmTool.Build
                && game.View == FarmViewMode.Game && !game.IsDemo
                && Application.isFocused && !overHud && liftedCat < 0);

            // Outside the farm view, in demo mode or when the window is unfocused, any carried cat
            // is dropped and every gesture is abandoned. Clicks on colonies in the desktop view
            // are the only world action left.
            bool desktop = game.IsDemo || game.View == FarmViewMode.Desktop || !Application.isFocused;
            if (desktop)
            {
                if (!game.IsDemo && Application.isFocused && game.View == FarmViewMode.Desktop && !overHud
                    && mouse.leftButton.wasReleasedThisFrame && game.CameraRig.GroundPoint(cursor, out var ground))
                {
                    int colony = game.FarmView.Migration?.PickColony(game.Simulation.State, ground) ?? -1;
                    if (colony >= 0) { game.Hud.Panels.OpenColony(colony); }
                }
                game.Hud.ClosePlotMenu();
                game.FarmView.Hover(null, cursor, false);
                if (liftedCat >= 0) Drop(cursor);
                leftGesture = rightGesture = false;
                pressedCat = -1;
                lastCell = null;
                return;
            }

            // On Android hover shows only while a finger is down, since there is no resting
            // pointer.
            game.FarmView.Hover(game.CameraRig.Camera, cursor, !overHud && !game.CleanCapture && (!TouchOnly || mouse.leftButton.isPressed));

            // A right press that closes the plot menu does not start a right gesture, so its
            // release does nothing.
            if (mouse.rightButton.wasPressedThisFrame && game.Hud.PlotMenu.IsOpen) { game.Hud.ClosePlotMenu(); rightGesture = false; }
            else if (mouse.rightButton.wasPressedThisFrame && !overHud) { rightPress = cursor; rightGesture = true; }
            if (mouse.rightButton.wasReleasedThisFrame && rightGesture)
            {
                if ((cursor - rightPress).sqrMagnitude <= GestureRadiusSquared) RightClick(cursor);
                rightGesture = false;
            }

            if (mouse.leftButton.wasPressedThisFrame && !overHud)
            {
                // Each new press starts a fresh paint mask and build trail; painted has one entry
                // per state cell.
                Array.Clear(painted, 0, painted.Length);
                Buildings.Reset();
                lastCell = null;
                leftGesture = true;
                pressedCat = game.FarmView.PickCat(game.CameraRig.Camera, cursor);
                pressPosition = cursor;
                held = 0f;
            }

            // A held cat turns the same gesture into a carry: the cat follows the cursor on the
            // ground until the button goes up.
            if (leftGesture && mouse.leftButton.isPressed && pressedCat >= 0)
            {
                held += dt;
                // A pressed cat becomes a carry once the cursor moves past 8 pixels or the press
                // lasts over 0.18 s. If Lift refuses, it is tried again every frame while the
                // button stays down.
                if (liftedCat < 0 && ((cursor - pressPosition).sqrMagnitude > GestureRadiusSquared || held > 0.18f))
                    if (game.Simulation.Lift(pressedCat)) liftedCat = pressedCat;
            }

            if (liftedCat >= 0 && game.CameraRig.GroundPoint(cursor, out var carry))
            {
                game.FarmView.CarryCat(liftedCat, carry, mouse.delta.ReadValue());
            }

            // On release the branches are tried in order and the first match wins: drop a carried
            // cat, open a cat card, then zone sign, fight, merchant, hiring, building, colony,
            // ground, zone drag.
            if (mouse.leftButton.wasReleasedThisFrame && leftGesture)
            {
                if (liftedCat >= 0) Drop(cursor);
                else if (!overHud && pressedCat >= 0)
                {
                    game.Audio?.CatSound("sfx.cat_meow", pressedCat);
                    game.Hud.Panels.Open("CatCard", pressedCat);
                }
                else
                {
                if (!overHud && Tool != FarmTool.Build && (cursor - pressPosition).sqrMagnitude <= GestureRadiusSquared
                    && game.FarmView.PickZoneSign(game.CameraRig.Camera, cursor, out int zx, out int zy))
                {
                    game.Hud.PlotMenu.OpenZoneSign(zx, zy);
                }
                else if (!overHud && Tool == FarmTool.None && (cursor - pressPosition).sqrMagnitude <= GestureRadiusSquared
                         && game.FarmView.PickFight(game.CameraRig.Camera, cursor))
                {
                    game.Simulation.SeparateFight();
                }
                else if (!overHud && Tool == FarmTool.None && (cursor - pressPosition).sqrMagnitude <= GestureRadiusSquared
                         && game.FarmView.PickMerchant(game.CameraRig.Camera, cursor))
                    game.Hud.Panels.OpenMerchant();
                else if (!overHud && Tool == FarmTool.None && (cursor - pressPosition).sqrMagnitude <= GestureRadiusSquared
                         && game.FarmView.PickHiring(game.CameraRig.Camera, cursor))
                {
                    game.Simulation.SetHiring(!game.Simulation.State.Hiring);
                    game.Hud.RequestMini("hiring");
                }
                // A still click on a placed building opens its menu.
                else if (!overHud && Tool == FarmTool.None && (cursor - pressPosition).sqrMagnitude <= GestureRadiusSquared
                         && game.FarmView.PickPlace(game.CameraRig.Camera, cursor) is int place && place >= 0)
                    game.Hud.PlotMenu.Open(place);
                // Still on a colony marker: open the same panel the Colonies button lists.
                else if (!overHud && Tool == FarmTool.None && (cursor - pressPosition).sqrMagnitude <= GestureRadiusSquared
                    && game.CameraRig.GroundPoint(cursor, out var markerGround)
                    && (game.FarmView.Migration?.PickColony(game.Simulation.State, markerGround) ?? -1) is int marked && marked >= 0)
                {
                    game.Hud.Panels.OpenColony(marked);
                    // This branch returns early, so it clears the gesture state itself.
                    leftGesture = false;
                    pressedCat = -1;
                    lastCell = null;
                    return;
                }
                // A still click on the ground opens the plot menu for the card under the cursor,
                // or else for the cell itself.
                else if (Tool == FarmTool.None && !overHud && (cursor - pressPosition).sqrMagnitude <= GestureRadiusSquared
                    && game.CameraRig.GroundPoint(cursor, out var groundPoint)
                    && GridPresentation.Ground(groundPoint) is var flat
                    && game.Simulation.Rules.Grid.ToCell(flat) is var c
                    && game.Simulation.State.InBounds((int)c.X, (int)c.Y))
                {
                    // Row-major index, e.g. width 40 and cell (3, 2) give 2 × 40 + 3 = 83.
                    int cell = (int)c.Y * game.Simulation.Rules.Grid.Width + (int)c.X;
                    // Shift plus a click is the ask-the-caller shortcut: the same order the Demands
                    // panel's Ask control gives, one gesture instead of two clicks. A refused order
                    // spends the ordinary refusal and opens nothing.
                    if (kb != null && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed))
                    {
                        if (!game.Simulation.OrderAvatar(cell, AvatarOrderKind.CollectLogs, SelectedCrop))
                            Reject();
                    }
                    else
                    {
                        int card = game.FarmView.PickCard(game.CameraRig.Camera, cursor);
                        game.Hud.PlotMenu.Open(card >= 0 ? card : cell);
                    }
                }
                // A release finishes a zone drag.
                else if (!overHud && IsZoneTool(Tool) && zoneAnchor.HasValue) FinishZoneDrag();
                }
                leftGesture = false;
                pressedCat = -1;
                lastCell = null;
                zoneAnchor = null;
            }

            // Drag painting needs a non-Select tool, no cat under the press, the button still held
            // and the cursor off the HUD. Moving onto the HUD therefore clears the zone anchor,
            // and that drag's release creates nothing.
            if (!leftGesture || pressedCat >= 0 || Tool == FarmTool.None || !mouse.leftButton.isPressed || overHud)
            {
                lastCell = null;
                zoneAnchor = null;
                return;
            }

            // Off the ground only lastCell is cleared; the zone anchor stays, so the drag resumes
            // when the cursor returns.
            if (!game.CameraRig.GroundPoint(mouse.position.ReadValue(), out var p)) { lastCell = null; return; }
            var gc = game.Simulation.Rules.Grid.ToCell(GridPresentation.Ground(p));
            var cell2 = new Vector2Int((int)gc.X, (int)gc.Y);
            if (Tool == FarmTool.Build)
            {
                // One vacancy refusal explains itself from the reason most recently produced, so
                // the one call covers a rejected stroke rather than per-cell policy.
                var from = lastCell ?? cell2;
                // The previous frame's cell is passed as the stroke's start, so the painted
                // segment joins consecutive samples. The first frame passes the same cell twice.
                if (!Buildings.Paint(from, cell2))
                {
                    Reject();
                    Buildings.ExplainRefusal(cell2);
                }
            }
            else zoneAnchor ??= cell2;    // press point; FinishZoneDrag turns a still release into a point order
            lastCell = cell2;
        }

        private void RightClick(Vector2 cursor)
        {
            // Cancel last build order / remove a plan; while the Build tool has a selected shape it
            // voids that selection first, and only a further right click lets go of the tool itself.
            // Right click never opens a menu.
            if (Tool == FarmTool.None) { game.Simulation.CancelLastOrder(); return; }
            if (Tool == FarmTool.Build)
            {
                // Cancel at the cursor comes first; only when it removes nothing does the
                // selection get voided.
                if (Buildings.Cancel(cursor)) return;
                if (Buildings.Selected != null) { Buildings.BeginSelection(); return; }
            }
            Tool = FarmTool.None;
        }

        /// <summary>Turns the finished drag into a zone for the active tool. A drag that stays on one
        /// cell is the tool's point order instead.</summary>
        private void FinishZoneDrag()
        {
            // Callers check zoneAnchor.HasValue first; it is cleared at once so a second call
            // cannot reuse it.
            var a = zoneAnchor!.Value;
            zoneAnchor = null;
            // With no tracked move the drag is a single cell, a == b, which becomes a point order
            // below.
            var b = lastCell ?? a;
            // The orchard tool with a tree seed plants trees over the rectangle instead of making a zone.
            if (Tool == FarmTool.Sow && game.Simulation.TreeSeedOf(SelectedCrop) != null)
            {
                var (x, y, w, h) = FarmZonesInput.Rect(a, b);
                // Tree planting takes this path even for a single cell, and only zero trees
                // planted counts as a refusal.
                if (game.Simulation.PlantTrees(x, y, w, h, SelectedCrop) == 0) Reject();
                return;
            }
            if (a == b)
            {
                if (!game.Simulation.State.InBounds(a.x, a.y)
                    || !game.Simulation.PaintOrder(a.y * game.Simulation.State.Width + a.x, Tool)) Reject();
                return;
            }
            var (rx, ry, rw, rh) = FarmZonesInput.Rect(a, b);
            var kind = FarmZonesInput.KindFor(Tool, game.Simulation.State, rx, ry, rw, rh);
            // Only the orchard tool passes a crop to the zone; CreateZone returning null is the
            // refusal.
            if (game.Simulation.CreateZone(kind, Tool == FarmTool.Sow ? SelectedCrop : null, rx, ry, rw, rh) == null) Reject();
        }

        private void Drop(Vector2 cursor)
        {
            var h = game.Simulation.Helper(liftedCat);
            // When the cursor misses the ground, the cat is put back at its own current cell.
            Vector3 point = game.CameraRig.GroundPoint(cursor, out var ground)
                ? ground
                : GridPresentation.AtHeight(game.Simulation.Rules.Grid.ToWorld(h.Position), 0f);
            var back = game.Simulation.Rules.Grid.WorldToGrid(GridPresentation.Ground(point));
            game.Simulation.Drop(liftedCat, back.X, back.Y);
            liftedCat = -1;
        }

        public void EndGesture()
        {
            game.Hud.CloseMenus();
            Buildings.Reset();
            game.FarmView.Buildings.HidePreview();
            // Without a mouse the carried cat lands at the point where the press began.
            if (liftedCat >= 0) Drop(Mouse.current != null ? Mouse.current.position.ReadValue() : pressPosition);
            leftGesture = rightGesture = false;
            pressedCat = -1;
            lastCell = null;
            zoneAnchor = null;
        }

        // The tools on the number keys 1 to 6, in order.
        public static readonly FarmTool[] KeyTools = { FarmTool.None, FarmTool.Build, FarmTool.Plow, FarmTool.Weed, FarmTool.Fell, FarmTool.Sow };

        /// <summary>
        /// Read once per process. The flag must match exactly, case included.
        /// </summary>
        private static readonly bool BrainDebug = Array.IndexOf(Environment.GetCommandLineArgs(), "-brainDebug") >= 0;
    }
}
