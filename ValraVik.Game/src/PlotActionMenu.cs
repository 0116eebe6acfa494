using System;
using System.Collections.Generic;
using System.Linq;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game
{
    /// <summary>Small contextual popup for the selected land plot or one finished structure.</summary>
    public sealed class PlotActionMenu
    {
        private readonly FarmGame game;
        private readonly BuildingPlotMenu buildingMenu;
        private readonly List<PlotAction> actions;
        private readonly PlotAction[] cached;
        private readonly GUIContent[] labels;
        private readonly Action close;
        private Rect bounds;
        private float tailX;
        private string heading;
        private float demolishConfirmUntil;
        private Vector2 animalScroll;
        private int mockupAction;
        private bool decorating;
        private int cell = -1;
        private int labelCount = -1;
        private int price = -1;
        private int revision = -1;
        private float titleHeight = 32;
        private float actionHeight = 40;
        private int demolishConfirmCell = -1;
        private int zoneSign = -1;
        private int mockupCell = -1;

        public PlotActionMenu(FarmGame game)
        {
            this.game = game;
            buildingMenu = new BuildingPlotMenu(game);
            // A delegate made once and passed to the building menu each frame, so no new delegate
            // is allocated per draw.
            close = Close;
            // Room for the largest list this popup fills: one paint action per roof and door, or
            // one sow per crop plus three further entries. The cached and labels arrays are
            // indexed by action position.
            int capacity = Mathf.Max(game.Simulation.Rules.House.Roofs.Count
                                     + game.Simulation.Rules.House.Doors.Count,
                                     game.Simulation.Rules.Crops.Count + 3);
            actions = new List<PlotAction>(capacity);
            cached = new PlotAction[capacity];
            labels = new GUIContent[capacity];
            for (int i = 0; i < capacity; i++)
                labels[i] = new GUIContent();
        }

        public bool IsOpen => cell >= 0;

        public void Open(int index)
        {
            // Routing order matters. Pens, huts, the house, campfires, tables and carded buildings
            // go to their own panels before this popup opens. Setting cell to -1 directly leaves
            // the popup shut without the close sound.
            if (InfoKind(index) == PlaceInfo.Pen)
            {
                cell = -1;
                game.Hud.Panels.OpenPen(game.Simulation.Buildings.At(index).Id);
                return;
            }
            if (InfoKind(index) == PlaceInfo.Hut)
            {
                cell = -1;
                game.Hud.Panels.OpenHouse(game.Simulation.Buildings.At(index).Id, index);
                return;
            }
            if (game.Simulation.IsHouseCell(index) && game.Simulation.PendingPlotOrder(index) == null)
            {
                // This fills actions as a side effect. Refresh refills it once the popup opens
                // here.
                game.Simulation.GetPlotActions(index, actions);
                if (actions.Count > 0 && actions[0].Kind == AvatarOrderKind.Paint && !actions[0].Cancel)
                {
                    cell = -1;
                    game.Hud.Panels.OpenHouse(0, index);
                    return;
                }
            }
            BuildingState building = game.Simulation.Buildings.At(index);
            if (building != null && building.Type == "campfire" && building.Stage == BuildingStage.Done
                && game.Simulation.PendingPlotOrder(index) == null)
            {
                game.Simulation.GetPlotActions(index, actions);
            if (actions.Count > 0 && actions[0].Kind == AvatarOrderKind.Cook && !actions[0].Cancel)
            {
                cell = -1;
                game.Hud.Panels.OpenCampfire(building.Id, index);
                return;
            }
        }
        // Unlike the branches around it, a finished table opens its panel even while an order is
        // pending.
        if (building != null && building.Type == "table" && building.Stage == BuildingStage.Done)
        {
            cell = -1;
            game.Hud.Panels.OpenTable(building.Id);
            return;
        }
        if (building != null && building.Stage == BuildingStage.Done && !building.Demolish
                && FarmPanels.HasBuildingCard(game.Simulation.Rules, building.Type)
                && game.Simulation.PendingPlotOrder(index) == null)
                {
                    cell = -1;
                    game.Hud.Panels.OpenBuilding(building.Id);
                    return;
                }
            if (InfoKind(index) == PlaceInfo.Storage && game.Hud.UseMockup)
            {
                cell = -1;
                game.Hud.Panels.OpenStorage();
                game.Hud.RequestMini("storage");
                return;
            }
            // labelCount = -1 forces Refresh to rebuild every label.
            cell = index;
            labelCount = -1;
            decorating = false;
            animalScroll = Vector2.zero;
            motion.Open();
            Refresh();
            // Refresh closes the popup when the cell offers no actions, so the sound plays only if
            // it stayed open.
            if (IsOpen) FarmAudio.Panel(true);
            if (InfoKind(index) == PlaceInfo.Storage)
                game.Hud.RequestMini("storage");
            else if (game.Simulation.Buildings.At(index)?.Type == "campfire")
                game.Hud.RequestMini("cooking");
        }

        public void Close()
        {
            if (IsOpen) FarmAudio.Panel(false);
            cell = -1;
            // Clearing these makes the next opening start unarmed and in plot mode.
            demolishConfirmCell = -1;
            zoneSign = -1;
        }

        /// <summary>True while this popup is rendering a zone's sign rather than a land plot.</summary>
        public bool IsZoneSign => IsOpen && zoneSign >= 0;

        /// <summary>
        /// Opens the standing sign of a zone in this same popup. Deliberately a separate mode:
        /// the sign only lets the player change the crop the zone sows.
        /// </summary>
        public void OpenZoneSign(int zoneId, int signCell)
        {
            // A zone destroyed meanwhile is no longer a sign.
            if (game.Simulation.State.Zones.Find(z => z.Id == zoneId && z.Kind == ZoneKind.Sow) == null)
                return;
            // Close runs first so a previous popup's confirm state and sound are handled.
            // mockupCell = -1 makes the mockup reselect the zone's current crop.
            Close();
            cell = signCell;
            zoneSign = zoneId;
            labelCount = -1;
            decorating = false;
            mockupCell = -1;
            motion.Open();
            FarmAudio.Panel(true);
        }

        void ZoneCropActions()
        {
            // A sign lists one sow action per unlocked crop, in rules order, with the player's
            // seed count.
            actions.Clear();
            FarmSimulation sim = game.Simulation;
            foreach (CropRules crop in sim.Rules.Crops)
                if (sim.State.UnlockedCrops.Contains(crop.Id))
                    actions.Add(new PlotAction(AvatarOrderKind.Plant, true, crop.Id, sim.SeedCount(crop.Id), false, false));
        }

        ZoneOrder SignZone => zoneSign >= 0
            ? game.Simulation.State.Zones.Find(z => z.Id == zoneSign) : null;

        /// <summary>
        /// Picks what to sow. A zone's sign never changes the farmer's own selected crop.
        /// </summary>
        void PickSeed(string crop)
        {
            if (zoneSign < 0) game.Input.SelectedCrop = crop;
        }

        internal void OpenDecorate(int index)
        {
            Open(index);
            // Set after Open, because Open resets decorating to false.
            decorating = true;
        }

        public bool Contains(Vector2 screen)
        {
            if (game.Hud.UseMockup) return ContainsMockup(screen);
            if (!IsOpen) return false;
            // Refresh can close the popup, for example when the anchor goes behind the camera, so
            // IsOpen is checked again.
            Refresh();
            float scale = game.Hud.Scale;
            // Converts bottom-left pixel coordinates to top-left GUI units. With screen height
            // 1080 and scale 2, y = 1000 becomes (1080 - 1000) / 2 = 40.
            return IsOpen && bounds.Contains(new Vector2(screen.x / scale,
                                                         (Screen.height - screen.y) / scale));
        }

        void Refresh()
        {
            FarmSimulation sim = game.Simulation;
            FarmUiSkin ui = game.Hud.Ui;
            if (buildingMenu.IsBlueprint(cell))
            {
                bounds = buildingMenu.Bounds(cell);
                tailX = Anchor().x;
                return;
            }
            if (InfoKind(cell) != PlaceInfo.None)
            {
                Vector2 anchorPoint = Anchor();
                tailX = anchorPoint.x;
                Vector2 panelSize = InfoKind(cell) == PlaceInfo.Pen || InfoKind(cell) == PlaceInfo.Ahumadero
                    ? AnimalPanelSize(InfoKind(cell)) : new Vector2(420, 260);
                bounds = Fit(anchorPoint, new Vector2(Screen.width / game.Hud.Scale, Screen.height / game.Hud.Scale),
                             panelSize.x, panelSize.y);
                return;
            }
            // A zone's sign lists the crops it can sow, as the mockup popup does.
            if (SignZone != null) ZoneCropActions(); else sim.GetPlotActions(cell, actions);
            if (actions.Count == 0)
            {
                Close();
                return;
            }
            // Label strings are rebuilt only when the action count, the land price, the text
            // revision or any cached action field changes. An unchanged popup keeps its formatted
            // labels from frame to frame.
            bool changed = labelCount != actions.Count || price != sim.LandPrice
                           || revision != FarmText.Revision;
            for (int i = 0; i < actions.Count && !changed; i++)
            {
                PlotAction a = actions[i]; PlotAction b = cached[i];
                changed = a.Kind != b.Kind || a.CropId != b.CropId || a.SeedCount != b.SeedCount
                          || a.Enabled != b.Enabled || a.Cancel != b.Cancel;
            }
            // Any non-cancel sow action switches the popup to the crop grid and its plant button.
            bool singleCrop = actions.Exists(o => o.Kind == AvatarOrderKind.Plant && !o.Cancel);
            if (changed)
            {
                revision = FarmText.Revision;
                price = sim.LandPrice;
                labelCount = actions.Count;
                // A first action that cancels means an order is already queued here, so the
                // heading names it as pending.
                heading = actions[0].Cancel
                    ? FarmText.Format("common.pending", FarmHud.OrderName(actions[0].Kind))
                    : FarmText.Get(singleCrop ? "plot.plant" : "plot.title");
                for (int i = 0; i < actions.Count; i++)
                {
                    PlotAction action = actions[i];
                    cached[i] = action;
                    labels[i].text = action.Cancel ? FarmText.Get("common.cancel_order")
                        : action.Kind == AvatarOrderKind.Plant ? FarmText.Item(action.CropId) + "\n" + (action.SeedCount < 0 ? "∞" : action.SeedCount.ToString())
                        : action.Kind == AvatarOrderKind.Claim
                            ? FarmText.Format("plot.claim", price) : FarmHud.OrderName(action.Kind);
                }
            }
            // Images are reassigned every frame, outside the cache check. The crop grid in Draw
            // leaves each label holding the art it drew with, so non-sow labels are cleared back
            // to no image here.
            for (int i = 0; i < actions.Count; i++)
                labels[i].image = actions[i].Kind == AvatarOrderKind.Plant && !actions[i].Cancel
                    ? game.FarmView.CropIcons[actions[i].CropId] : null;
            bool house = actions[0].Kind == AvatarOrderKind.Paint && !actions[0].Cancel;
            // Labels must fit their own buttons rather than truncate.
            float width = house ? 390 : singleCrop ? Mathf.Max(310, Mathf.Min(6, actions.Count) * 88 + 32) : 310;
            if (ui.Skin != null)
            {
                width = Mathf.Max(width, ui.Title.CalcSize(ui.Content(heading)).x + 40);
                // Only list buttons are measured. Grid labels sit in fixed 84 px tiles.
                if (!singleCrop) for (int i = 0; i < actions.Count; i++)
                    width = Mathf.Max(width, ui.Center.CalcSize(labels[i]).x + 60);
            }
            // 12 leaves the 6 px margin Fit keeps on each side.
            width = Mathf.Min(width, Screen.width / game.Hud.Scale - 12);
            // Measured at width - 40 because Draw insets the title 20 px on each side.
            titleHeight = ui.Skin == null ? 36 : Mathf.Max(36, ui.Title.CalcHeight(ui.Content(heading), width - 40));
            actionHeight = FarmUiSkin.Cjk(FarmText.CurrentLanguage) ? 48 : 40;
            // Grid rows are (count + 5) / 6, rounded up. Seven crops give two 100 px rows plus the
            // plant button and 64 px of padding.
            float height = house ? 250
                : singleCrop ? titleHeight + ((actions.Count + 5) / 6) * 100 + actionHeight + 64
                : titleHeight + actions.Count * (actionHeight + 6) + 60;
            Vector2 anchor = Anchor();
            tailX = anchor.x;
            bounds = Fit(anchor, new Vector2(Screen.width / game.Hud.Scale, Screen.height / game.Hud.Scale),
                         width, height);
        }

        Vector2 Anchor()
        {
            float scale = game.Hud.Scale;
            Vector3 anchorScreen = game.CameraRig.Camera.WorldToScreenPoint(game.FarmView.PlotMenuAnchor(cell));
            // A point behind the camera gives z <= 0. The popup closes, but the converted point is
            // still returned for this frame.
            if (anchorScreen.z <= 0) Close();
            return new Vector2(anchorScreen.x / scale, (Screen.height - anchorScreen.y) / scale);
        }

        internal enum PlaceInfo { None, Storage, Hut, Pen, Ahumadero }

        public static Rect Fit(Vector2 anchor, Vector2 window, float width, float height)
        {
            // Shrinking first keeps window.x - width - 6 at least 6, so the clamps below always
            // have a valid range. The popup is centred on the anchor and sits above it. An anchor
            // at (100, 300) in an 800×600 window with a 310×200 popup gives x = 6 (clamped up from
            // -55) and y = 100.
            width = Mathf.Min(width, window.x - 12);
            height = Mathf.Min(height, window.y - 12);
            return new Rect(Mathf.Clamp(anchor.x - width * 0.5f, 6, window.x - width - 6),
                            Mathf.Clamp(anchor.y - height, 6, window.y - height - 6),
                            width, height);
        }

        public void Draw()
        {
            if (game.Hud.UseMockup) { DrawMockup(); return; }
            if (!IsOpen) return;
            Refresh();
            // Refresh may have closed the popup.
            if (!IsOpen) return;
            FarmUiSkin ui = game.Hud.Ui;
            // The closing shrink and fade must cover the bubble, not just the labels that were on top of it.
            motion.Begin(bounds);
            ui.Bubble(bounds, tailX);
            if (buildingMenu.IsBlueprint(cell))
            {
                buildingMenu.Draw(cell, bounds, close);
                motion.End();
                return;
            }
            PlaceInfo kind = InfoKind(cell);
            if (kind != PlaceInfo.None)
            {
                if (kind == PlaceInfo.Storage) DrawStorage(bounds);
                else if (kind == PlaceInfo.Hut) DrawHut(bounds);
                else DrawAnimalPanel(bounds, kind);
                motion.End();
                return;
            }
            GUI.Label(new Rect(bounds.x + 20, bounds.y + 12, bounds.width - 40, titleHeight),
                      ui.Content(heading), ui.Title);
            bool singleCrop = actions.Exists(o => o.Kind == AvatarOrderKind.Plant && !o.Cancel);
            float top = bounds.y + titleHeight + 14;
            if (actions[0].Kind == AvatarOrderKind.Paint && !actions[0].Cancel)
            {
                DrawPaintRows(new Rect(bounds.x + 18, top, bounds.width - 36, 180));
                motion.End();
                return;
            }
            for (int i = 0; i < actions.Count; i++)
            {
                PlotAction action = actions[i];
                if (singleCrop)
                {
                    Texture art = action.Kind == AvatarOrderKind.Plant
                        ? labels[i].image : ui.Texture(FarmHud.OrderTexture(action.Kind));
                    // The art is passed separately, so the label's image is removed for the call
                    // and put back afterwards.
                    labels[i].image = null;
                    bool picked = ui.ToolButton(new Rect(bounds.x + 16 + (i % 6) * 88, top + (i / 6) * 100, 84, 96), art, labels[i],
                        action.Kind == AvatarOrderKind.Plant && action.CropId == game.Input.SelectedCrop, !action.Enabled);
                    labels[i].image = art;
                    if (!picked) continue;
                    // Picking a crop only selects it. Sowing happens through the plant button
                    // below.
                    if (action.Kind == AvatarOrderKind.Plant) game.Input.SelectedCrop = action.CropId;
                    else { Execute(action); break; }
                    continue;
                }
                bool destructive = action.Kind == AvatarOrderKind.Demolish || action.Kind == AvatarOrderKind.RemoveField;
                // Demolish and remove-field need two clicks within 3 seconds. Unscaled time keeps
                // the window running while the game is paused. The cell check stops an arm on one
                // plot from carrying over to another.
                bool armed = destructive && demolishConfirmCell == cell && Time.unscaledTime < demolishConfirmUntil;
                if (action.Kind == AvatarOrderKind.Demolish)
                    labels[i].text = FarmText.Get(armed ? "common.confirm" : "build.demolish");
                if (action.Kind == AvatarOrderKind.RemoveField)
                    labels[i].text = FarmText.Get(armed ? "common.confirm" : "plot.remove_field");
                GUI.enabled = action.Enabled;
                bool clicked = ui.Action(new Rect(bounds.x + 18, top + i * (actionHeight + 6), bounds.width - 36, actionHeight),
                                         labels[i], !action.Cancel, action.Cancel);
                GUI.enabled = true;
                if (clicked && destructive && !armed)
                {
                    demolishConfirmCell = cell;
                    demolishConfirmUntil = Time.unscaledTime + 3;
                }
                else if (clicked)
                {
                    Execute(action);
                    // Execute closes the popup and may change the action list, so the loop stops
                    // here.
                    break;
                }
            }
            if (singleCrop)
            {
                int selected = -1;
                for (int i = 0; i < actions.Count; i++)
                    if (actions[i].Kind == AvatarOrderKind.Plant && actions[i].CropId == game.Input.SelectedCrop) selected = i;
                GUI.enabled = selected >= 0 && actions[selected].Enabled;
                if (ui.ActionKey(new Rect(bounds.x + 24, bounds.yMax - 40 - actionHeight, bounds.width - 48, actionHeight)
                    ,"plot.plant", true, false) && selected >= 0)
                    Execute(actions[selected]);
                GUI.enabled = true;
            }
            motion.End();
        }

        void Execute(PlotAction action)
        {
            if (zoneSign >= 0)
            {
                // A sign only changes its zone's crop. Other kinds just close, still with the
                // confirm sound.
                if (action.Kind == AvatarOrderKind.Plant) game.Simulation.ChangeZoneCrop(zoneSign, action.CropId);
            }
            else if (action.Kind == AvatarOrderKind.Demolish)
                game.Simulation.Buildings.QueueDemolish(game.Simulation.Buildings.At(cell).Id);
            else if (action.Cancel) game.Simulation.CancelPlotOrder(cell);
            else game.Simulation.OrderAvatar(cell, action.Kind, action.CropId);
            FarmAudio.Confirm();
            Close();
        }

        public void Dispose()
        {
        }

        Vector2 AnimalPanelSize(PlaceInfo info)
        {
            int queued = Math.Max(1, game.Simulation.State.Animals.Count(a => a.Queued));
            // Grows 56 px per queued animal, counting at least one, capped at 880. Three queued
            // give 348 + 168 = 516.
            return new Vector2(520, Math.Min(880, 348 + queued * 56));
        }

        void DrawAnimalPanel(Rect r, PlaceInfo info)
        {
            FarmSimulation sim = game.Simulation;
            BuildingState state = sim.Buildings.At(cell);
            // Only the smokehouse draws here. Pens are handed to their own panel in Open.
            if (state == null || !sim.Rules.AnimalsEnabled || info != PlaceInfo.Ahumadero) return;
            game.Hud.Ui.FittedText(new Rect(r.x + 24, r.y + 16, r.width - 48, 40),
                FarmText.Get(BuildingTool.NameKey(state.Type)), 30, FarmUiSkin.Ink);

            DrawAhumadero(r);
        }

        void DrawAhumadero(Rect r)
        {
            FarmSimulation sim = game.Simulation;
            FarmUiSkin ui = game.Hud.Ui;
            // Sorted by id so portraits keep their places from frame to frame.
            AnimalState[] queue = sim.State.Animals.Where(a => a.Queued).OrderBy(a => a.Id).ToArray();
            ui.FittedText(new Rect(r.x + 24, r.y + 62, r.width - 48, 30),
                FarmText.Format("animals.queue", queue.Length), 22, FarmUiSkin.Ink);
            // The queue view is at most 170 tall and leaves 340 px of the panel for the title and
            // species rows. Its content is at least one 56 px row, six portraits per row.
            Rect q = new Rect(r.x + 24, r.y + 100, r.width - 48, Math.Min(170, r.height - 340));
            animalScroll = GUI.BeginScrollView(q, animalScroll,
                new Rect(0, 0, q.width - 20, Math.Max(1, (queue.Length + 5) / 6) * 56));
            for (int i = 0; i < queue.Length; i++)
                PaintedAnimalLibrary.Portrait(new Rect((i % 6) * 64, (i / 6) * 56, 48, 48), queue[i].Species, queue[i].Adult);
            GUI.EndScrollView();

            float y = q.yMax + 18;
            foreach (AnimalSpeciesRules species in sim.Rules.Animals.Species)
            {
                PaintedAnimalLibrary.Portrait(new Rect(r.x + 30, y, 52, 52), species.Id, true);
                int col = 0;
                foreach (KeyValuePair<string, int> good in species.Ahumadero)
                {
                    Rect icon = new Rect(r.x + 106 + col++ * 118, y, 64, 52);
                    Texture2D tex = PaintedPropLibrary.LoadRuntime()?.Good(good.Key)?.Sprite?.texture;
                    if (tex != null) GUI.DrawTexture(icon, tex, ScaleMode.ScaleToFit, true);
                    ui.FittedText(new Rect(icon.xMax, y, 42, 52), "×" + good.Value, 22, FarmUiSkin.Ink);
                    ui.Hover(icon, FarmText.Item(good.Key));
                }
                y += 68;
            }
        }

        internal PlaceInfo InfoKind(int index)
        {
            FarmSimulation sim = game.Simulation;
            if (index < 0 || index >= sim.State.Cells.Count) return PlaceInfo.None;
            BuildingState building = sim.Buildings.At(index);
            // Pens and the smokehouse are checked before the pending-order test, so they show
            // their info even with an order queued. Storage and the hut give way to the action
            // popup so the order can be cancelled.
            if (sim.Rules.AnimalsEnabled && building != null && building.Stage == BuildingStage.Done)
            {
                if (sim.Rules.Animals.ForPen(building.Type) != null) return PlaceInfo.Pen;
                if (building.Type == "ahumadero") return PlaceInfo.Ahumadero;
            }
            if (sim.PendingPlotOrder(index) != null) return PlaceInfo.None;
            // The cell index is row-major: with width 20, index 45 is (5, 2).
            if (sim.Rules.Places.Storage.Contains(index % sim.State.Width, index / sim.State.Width))
                return PlaceInfo.Storage;
            return building != null && building.Type == "hut" && building.Stage == BuildingStage.Done
                ? PlaceInfo.Hut : PlaceInfo.None;
        }

        int StoredKinds()
        {
            int kinds = 0;
            foreach (ItemRules item in game.Simulation.Rules.AllItems)
                if (game.Simulation.State.Inventory[item.Id] > 0) kinds++;
            return kinds;
        }

        Rect MockupBounds()
        {
            Vector3 anchorScreen = game.CameraRig.Camera.WorldToScreenPoint(game.FarmView.PlotMenuAnchor(cell));
            if (anchorScreen.z <= 0) Close();
            Rect panel = FarmHudGeometry.Popup(game.Hud.HudLayout, game.Hud.HudPoint(new Vector2(anchorScreen.x, anchorScreen.y)));
            if (zoneSign >= 0) return panel;
            PlaceInfo kind = InfoKind(cell);
            if (kind != PlaceInfo.None)
            {
                // Five item kinds per storage row, at least one row. Twelve kinds give (12 + 4) /
                // 5 = 3 rows.
                int storageRows = Math.Max(1, (StoredKinds() + StorageColumns - 1) / StorageColumns);
                Vector2 size = kind == PlaceInfo.Pen || kind == PlaceInfo.Ahumadero ? AnimalPanelSize(kind)
                    : kind == PlaceInfo.Storage ? new Vector2(476, 128 + storageRows * 102)
                    : new Vector2(400, 170 + ResidentRows(game.Simulation.Buildings.At(cell)?.Id ?? -1) * 60);
                // Resized around the layout popup's centre x and bottom edge, so it still grows
                // upward from the anchor.
                panel = new Rect(panel.center.x - size.x * 0.5f, panel.yMax - size.y, size.x, size.y);
            }
            if (kind != PlaceInfo.None || (game.Simulation.IsHouseCell(cell)
                && game.Simulation.PendingPlotOrder(cell) == null))
            {
                if (kind == PlaceInfo.None)
                {
                    panel.width = Mathf.Max(panel.width, 360);
                    // Home 0 is used for the farmhouse throughout this class.
                    panel.height = decorating ? 350 : 196 + ResidentRows(0) * 60;
                }
                MockupLayout layout = game.Hud.HudLayout;
                panel.x = Mathf.Clamp(panel.x, 8, layout.Width - panel.width - 8);
                panel.y = Mathf.Clamp(panel.y, 8, layout.Height - panel.height - 8);
                Rect avatar = game.Hud.HudLayout.Piece("avatar").Rect;
                // Clamped to an 8 px margin, then moved 12 px to the right of the avatar piece if
                // the two overlap.
                if (panel.Overlaps(avatar)) panel.x = avatar.xMax + 12;
            }
            return panel;
        }

        bool ContainsMockup(Vector2 screen)
        {
            if (!IsOpen) return false;
            Rect panel = MockupBounds();
            // MockupBounds may close the popup, so IsOpen is checked again.
            return IsOpen && panel.Contains(game.Hud.HudPoint(screen));
        }

        void DrawMockup()
        {
            if (!IsOpen) return;
            Rect panel = MockupBounds();
            if (!IsOpen) return;
            ZoneOrder zone = SignZone;
            // The zone may have been removed since the sign was opened.
            if (zoneSign >= 0 && zone == null) { Close(); return; }
            // The blueprint plate is what previewing a build site must look like -- not the full land-plot panel.
            bool blueprint = zone == null && buildingMenu.IsBlueprint(cell);
            PlaceInfo kind = zone != null ? PlaceInfo.None : InfoKind(cell);
            if (kind != PlaceInfo.None)
            {
                MockupCanvas c = game.Hud.HudCanvas;
                c.Begin("Hud", false);
                try
                {
                    game.Hud.Ui.PaperPanel(panel);
                    if (kind == PlaceInfo.Storage) DrawStorage(panel);
                    else if (kind == PlaceInfo.Pen || kind == PlaceInfo.Ahumadero) DrawAnimalPanel(panel, kind);
                    else DrawHut(panel);
                }
                finally { c.End(); }
                return;
            }
            if (zone != null) ZoneCropActions();
            else if (!blueprint)
            {
                // A blueprint draws from the building menu, so plot actions are not fetched for
                // it.
                game.Simulation.GetPlotActions(cell, actions);
                if (actions.Count == 0) { Close(); return; }
            }
            MockupCanvas canvas = game.Hud.HudCanvas;
            canvas.Begin("Hud", false);
            try
            {
            MockupLayout layout = canvas.Layout;
            // Slot and text positions in the layout are authored relative to the plot_popup piece.
            // This offset moves them to wherever the panel actually landed.
            Vector2 offset = panel.position - layout.Piece("plot_popup").Rect.position;
            if (!blueprint && actions[0].Kind == AvatarOrderKind.Paint && !actions[0].Cancel)
            {
                game.Hud.Ui.PaperPanel(panel);
                if (decorating) DrawDecorate(panel);
                else DrawHouse(panel);
                return;
            }
            MockupCanvas.Draw(panel, canvas.Texture("plot_popup"));
            if (blueprint)
            {
                buildingMenu.DrawMockup(cell, canvas, offset, close);
                return;
            }
            bool singleCrop = actions.Exists(o => o.Kind == AvatarOrderKind.Plant && !o.Cancel);
            // The slot is reselected only when the popup moves to another cell. It starts on the
            // zone's crop or the player's selected crop, or on 0 when FindIndex finds neither.
            if (mockupCell != cell)
            {
                mockupCell = cell;
                mockupAction = Math.Max(0, actions.FindIndex(a =>
                    a.Kind == AvatarOrderKind.Plant && a.CropId == (zone?.CropId
                        ?? game.Input.SelectedCrop)));
            }
            // The action list can shrink between frames, so the remembered slot is pulled back
            // inside it.
            mockupAction = Math.Min(mockupAction, actions.Count - 1);
            if (singleCrop && Event.current.type == EventType.ScrollWheel && panel.Contains(Event.current.mousePosition))
            {
                    // Wheel down steps forward and wheel up steps back, wrapping at both ends.
                    // Adding Count - 1 instead of subtracting 1 avoids a negative modulo: with 5
                    // actions at slot 0, scrolling up gives (0 + 4) % 5 = 4.
                    int next = (mockupAction + (Event.current.delta.y > 0 ? 1 : actions.Count - 1)) % actions.Count;
                    mockupAction = next;
                    if (actions[next].Kind == AvatarOrderKind.Plant) PickSeed(actions[next].CropId);
                    // Consumes the wheel event so later GUI code in this frame does not act on it
                    // too.
                    Event.current.Use();
            }
            string title = zone != null ? FarmText.Get("zone.sign_title")
                : actions[0].Cancel ? FarmText.Format("common.pending", FarmHud.OrderName(actions[0].Kind))
                : actions[0].Kind == AvatarOrderKind.Cook ? FarmText.Get("build." + game.Simulation.Buildings.At(cell).Type)
                : actions[0].Kind == AvatarOrderKind.Claim ? FarmText.Get("plot.claim_name")
                : FarmText.Get("plot.title");
            FarmHud.ShiftText(canvas, "plot_title", title, offset);
            // Slots show three actions at a time, starting at the first index of the group of
            // three that holds the selection. A selection of 4 shows actions 3, 4 and 5.
            int page = (mockupAction / 3) * 3;
            for (int slot = 0; slot < 3 && page + slot < actions.Count; slot++)
            {
                int actionIndex = page + slot;
                PlotAction action = actions[actionIndex];
                float[] marker = layout.Plot.Slots[slot];
                float sx = marker[0] + offset.x, sy = marker[1] + offset.y;
                Rect ring = FarmHudGeometry.Circle(sx, sy, layout.Plot.SlotRadius);
                if (actionIndex == mockupAction)
                    game.Hud.Selection(canvas, "slot_selected", ring, true);
                bool enabled = GUI.enabled;
                GUI.enabled = enabled && action.Enabled;
                Rect art = new Rect(ring.x + 6, ring.y + 6, ring.width - 12, ring.height - 12);
                Color color = GUI.color;
                // Disabled actions are drawn at 45% alpha. The colour and GUI.enabled are restored
                // after each slot.
                if (!action.Enabled) GUI.color = new Color(color.r, color.g, color.b, color.a * 0.45f);
                if (action.Kind == AvatarOrderKind.Plant && !action.Cancel)
                    game.Hud.CropChoice(art, action.CropId);
                else game.Hud.Ui.Icon(art, game.Hud.Ui.Texture(action.Cancel ? "Kit/close" : FarmHud.OrderTexture(action.Kind)));
                GUI.color = color;
                // A slot only selects. Acting happens through the sow plate.
                if (canvas.Button(ring, ring, null, false, true, null))
                {
                    mockupAction = actionIndex;
                    if (action.Kind == AvatarOrderKind.Plant && !action.Cancel) PickSeed(action.CropId);
                }
                GUI.enabled = enabled;
                if (action.Kind == AvatarOrderKind.Plant && !action.Cancel)
                {
                    FarmHud.NativeImage(canvas, "count_chip", sx, layout.Plot.CountCy + offset.y);
                    canvas.TextAt("count", FarmHudGeometry.SeedStock(action.SeedCount), sx,
                                  layout.Plot.CountCy + offset.y, null, null, false);
                }
                game.Hud.Ui.HoverTip(ring, action.Kind == AvatarOrderKind.Plant && !action.Cancel ? "seed.tip"
                    : action.Cancel ? "common.cancel_order" : PlotActionKey(action.Kind));
            }
            PlotAction selected = actions[mockupAction];
            bool currentCrop = zone != null && selected.CropId == zone.CropId;
            // Choosing the crop the zone already sows becomes a copy built with false where the
            // list had true. The plate then reads as the current crop rather than a change.
            if (currentCrop)
                selected = new PlotAction(selected.Kind, false, selected.CropId, selected.SeedCount, false, false);
            Rect sow = FarmHudGeometry.Move(MockupLayout.RectOf(layout.Plot.Sow), offset);
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && selected.Enabled;
            Color oldColor = GUI.color;
            if (!selected.Enabled) GUI.color = new Color(oldColor.r, oldColor.g, oldColor.b, oldColor.a * 0.45f);
            if (canvas.Button(sow, sow, "sow", false, false, null)) Execute(selected);
            GUI.enabled = wasEnabled;
            string label = zone != null ? FarmText.Get(currentCrop ? "zone.current_crop" : "zone.change_crop")
                : selected.Cancel ? FarmText.Get("common.cancel_order")
                : selected.Kind == AvatarOrderKind.Plant ? FarmText.Get("plot.sow")
                : selected.Kind == AvatarOrderKind.Claim ? FarmText.Format("plot.claim", game.Simulation.LandPrice)
                : FarmHud.OrderName(selected.Kind);
            if (selected.Kind == AvatarOrderKind.Claim && !selected.Cancel)
            {
                // Find the largest size at which the label and the coin still fit the plate, then draw
                // each part at its own position with a gap before the coin.
                MockupText at = canvas.Layout.Text("sow");
                // The font shrinks from the layout size, down to 20 at the least, until label + 8
                // px gap + coin (1.1 × font size) fits the plate less 56 px. The label and coin
                // are then centred as one group. At size 30 the coin is 33 px.
                float available = sow.width - 56, between = 8;
                int fitted = at.Size;
                float Part(int px) => canvas.TextWidth(new MockupText { Size = px, MaxWidth = 9999 }, label);
                while (fitted > 20 && Part(fitted) + between + fitted * 1.1f > available) fitted--;
                float prefix = Part(fitted);
                float coin = fitted * 1.1f;
                float left = sow.center.x - (prefix + between + coin) * 0.5f;
                canvas.Text(new MockupText { Cx = left + prefix * 0.5f, Cy = at.Cy + offset.y, Size = fitted,
                    MaxWidth = 9999, Align = "center", Color = at.Color, Shadow = at.Shadow }, label);
                game.Hud.Ui.Icon(new Rect(left + prefix + between, at.Cy + offset.y - coin * 0.5f, coin, coin),
                                 game.Hud.Ui.Texture("Icons/res_coin"));
                game.Hud.Ui.Hover(sow, FarmText.Format("plot.claim_price", game.Simulation.LandPrice,
                                                      game.Simulation.State.Coins));
            }
            else FarmHud.ShiftText(canvas, "sow", label, offset);
            GUI.color = oldColor;
            }
            finally { canvas.End(); }
        }

        void DrawPaintRows(Rect r)
        {
            FarmUiSkin ui = game.Hud.Ui;
            float y = r.y;
            foreach (string kind in new[] { "roof", "door" })
            {
                GUI.Label(new Rect(r.x, y, r.width, 26), ui.Content(FarmText.Get("paint." + kind)), ui.Center);
                int count = kind == "roof" ? game.Simulation.Rules.House.Roofs.Count : game.Simulation.Rules.House.Doors.Count;
                // Columns divide the row width by the count for this kind, with icons at most 58
                // px.
                float size = Mathf.Min(58, r.width / count);
                int col = 0;
                foreach (PlotAction action in actions)
                {
                    // Paint actions carry "roof:" or "door:" in CropId. The text after the prefix
                    // names the colour.
                    if (!action.CropId.StartsWith(kind + ":", StringComparison.Ordinal)) continue;
                    Rect ring = new Rect(r.x + col++ * r.width / count, y + 28, size, size);
                    if (action.Selected) ui.Icon(ring, ui.Texture("Kit/ring"));
                    Rect art = new Rect(ring.x + 5, ring.y + 5, ring.width - 10, ring.height - 10);
                    ui.Icon(art, ui.Texture(FarmHud.PaintTexture(action.CropId)));
                    bool e = GUI.enabled;
                    GUI.enabled = e && action.Enabled;
                    if (FarmAudio.Button(GUI.Button(ring, GUIContent.none, GUIStyle.none)))
                    { Execute(action); GUI.enabled = e; return; }
                    GUI.enabled = e;
                    ui.HoverTip(ring, "colour." + action.CropId.Substring(kind.Length + 1));
                }
                y += size + 38;
            }
        }

        void Residents(Rect r, int home, int beds)
        {
            FarmState state = game.Simulation.State;
            int residents = 0;
            foreach (HelperState helper in state.Helpers)
                if (helper.Home == home && !helper.Visitor) residents++;
            FarmUiSkin ui = game.Hud.Ui;
            ui.FittedText(new Rect(r.x, r.y, r.width, r.height * 0.6f),
                FarmText.Format("homes.residents", residents, beds), 24, FarmUiSkin.Ink);
            // Full compares all helpers, visitors included, with the farm's total beds, not this
            // home's.
            bool full = state.Helpers.Count >= game.Simulation.Beds;
            ui.FittedText(new Rect(r.x, r.y + r.height * 0.6f, r.width, r.height * 0.5f),
                full ? FarmText.Get("homes.full") : FarmPanelModel.Beds(game.Simulation), 17,
                full ? new Color(0.62f, 0.16f, 0.10f) : FarmUiSkin.Ink);
        }

        void DrawHut(Rect r)
        {
            FarmSimulation sim = game.Simulation;
            BuildingState hut = sim.Buildings.At(cell);
            if (hut == null) return;
            FarmUiSkin ui = game.Hud.Ui;
            ui.FittedText(new Rect(r.x + 24, r.y + 18, r.width - 48, 40), FarmText.Get("build.hut"),
                30, FarmUiSkin.Ink);
            Residents(new Rect(r.x + 24, r.y + 64, r.width - 48, 52), hut.Id, sim.Rules.Building("hut").Capacity);
            DrawPortraits(new Rect(r.x + 24, r.y + 126, r.width - 48, r.height - 140), hut.Id);
        }

        /// <summary>
        /// One row per five residents, so a full house grows the panel downward
        /// instead of running past its edge.
        /// </summary>
        int ResidentRows(int home)
        {
            int residents = 0;
            foreach (HelperState helper in game.Simulation.State.Helpers)
                if (helper.Home == home && !helper.Visitor) residents++;
            return Math.Max(1, (residents + 4) / 5);
        }

        void DrawPortraits(Rect area, int home)
        {
            FarmUiSkin ui = game.Hud.Ui;
            int shown = 0;
            int residents = 0;
            foreach (HelperState h in game.Simulation.State.Helpers)
                if (h.Home == home && !h.Visitor) residents++;
            foreach (HelperState h in game.Simulation.State.Helpers)
            {
                if (h.Home != home || h.Visitor) continue;
                // Each row is centred on its own length. Seven residents give a row of 5, then a
                // row of 2 centred under it, each box 52 px on a 60 px pitch.
                int inRow = Math.Min(5, residents - (shown / 5) * 5);
                Rect r = new Rect(area.center.x - (inRow * PortraitPitch - 8) * 0.5f + (shown % 5) * PortraitPitch, area.y + (shown / 5) * PortraitPitch, PortraitSize, PortraitSize);
                shown++;
                GUI.Box(r, GUIContent.none, ui.Round);
                game.Hud.DrawPortrait(new Rect(r.x + 4, r.y + 4, r.width - 8, r.height - 8), h.Id);
                ui.Hover(r, CatName(h.Id));
            }
        }

        string CatName(int id)
        {
            string name = game.Cats.Appearance(id).Name;
            if (string.IsNullOrWhiteSpace(name)) return FarmPanelModel.Name(id);
            // The foreman's stored name is the source-language text, so it is translated for
            // display.
            return name == FarmText.Source("avatar.foreman")
                ? FarmText.Get("avatar.foreman")
                : name;
        }

        void DrawHouse(Rect r)
        {
            FarmUiSkin ui = game.Hud.Ui;
            ui.FittedText(new Rect(r.x + 24, r.y + 16, r.width - 48, 36),
                          FarmText.Get("house.title"), 30, FarmUiSkin.Ink);
            Residents(new Rect(r.x + 24, r.y + 54, r.width - 48, 52), 0, game.Simulation.Rules.Homes.House);
            float iy = r.y + 112;
            DrawPortraits(new Rect(r.x + 24, iy, r.width - 48, ResidentRows(0) * 60), 0);
            iy += ResidentRows(0) * 60 + 6;
            Rect decorate = new Rect(r.center.x - 110, iy, 220, 46);
            // Switches this same popup into the paint view.
            if (ui.Action(decorate, ui.Content(FarmText.Get("house.decorate")), true))
                decorating = true;
        }

        void DrawDecorate(Rect r)
        {
            FarmUiSkin ui = game.Hud.Ui;
            int stock = game.Simulation.State.Inventory.TryGetValue("paint", out int n) ? n : 0;
            Texture2D art = PaintedPropLibrary.LoadRuntime()?.Good("paint")?.Sprite?.texture;
            float row = Mathf.Min(r.width - 140, 240);
            float left = r.center.x - (row + 48) * 0.5f;
            if (art != null) GUI.DrawTexture(new Rect(left + 8, r.y + 26, 42, 42), art, ScaleMode.ScaleToFit, true);
            // When there is no paint the stock line is shorter, leaving room for the hint under
            // it.
            ui.FittedText(new Rect(left + 56, r.y + 26, row, stock == 0 ? 22 : 42),
                          FarmText.Format("paint.stock", stock), 22, FarmUiSkin.Ink, TextAnchor.MiddleLeft);
            if (stock == 0)
                ui.FittedText(new Rect(left + 56, r.y + 48, row, 20), FarmText.Get("paint.buy_hint"),
                              16, new Color(0.62f, 0.16f, 0.10f), TextAnchor.MiddleLeft);
            DrawPaintRows(new Rect(r.x + 24, r.y + 76, r.width - 48, r.height - 140));
            if (!IsOpen) return;        // picking a colour executed, i.e. Close() already ran
            Rect back = new Rect(r.center.x - 90, r.yMax - 62, 180, 44);
            if (ui.Action(back, ui.Content(FarmText.Get("house.back")), false))
                decorating = false;
        }

        void DrawStorage(Rect r)
        {
            FarmSimulation sim = game.Simulation;
            FarmUiSkin ui = game.Hud.Ui;
            // Summed as long so many large stacks cannot overflow int.
            long total = 0;
            foreach (ItemRules item in sim.Rules.AllItems) total += sim.State.Inventory[item.Id];
            ui.FittedText(new Rect(r.x + 24, r.y + 16, r.width - 48, 40), FarmText.Get("storage.title"),
                          30, FarmUiSkin.Ink);
            ui.FittedText(new Rect(r.x + 24, r.y + 58, r.width - 48, 28),
                          FarmText.Format("storage.total", total) + " · " + FarmText.Get("storage.space"), 20, FarmUiSkin.Ink);
            if (total == 0)
            {
                ui.FittedText(new Rect(r.x + 24, r.y + 96, r.width - 48, 40), FarmText.Get("storage.empty"),
                              22, FarmUiSkin.Ink);
                return;
            }
            PaintedPropLibrary catalog = PaintedPropLibrary.LoadRuntime();
            int visible = 0;
            foreach (ItemRules item in sim.Rules.AllItems)
            {
                int count = sim.State.Inventory[item.Id];
                if (count <= 0) continue;
                // Five 84 px columns with rows PortraitPitch + 42 = 102 tall, the same 102
                // MockupBounds allows per storage row.
                Rect cell = new Rect(r.x + 28 + (visible % StorageColumns) * StorageSlot, r.y + 100 + (visible / StorageColumns) * (PortraitPitch + 42), StorageSlot, PortraitPitch + 42);
                visible++;
                Rect icon = new Rect(cell.x + 8, cell.y, 68, 68);
                Texture2D art = catalog?.Good(item.Id)?.Sprite?.texture;
                // Fitted to the slot's bottom with the sprite's own proportions. Items without a
                // sprite fall back to a seed packet.
                if (art != null) MockupCanvas.Draw(FarmHudGeometry.FitBottom(icon, art.width, art.height), art);
                else ui.Icon(icon, game.Hud.SeedPacket(item.Id));
                ui.FittedText(new Rect(cell.x, icon.yMax, cell.width, 30), "×" + count,
                              22, FarmUiSkin.Ink);
                ui.Hover(cell, FarmText.Item(item.Id));
            }
        }
        static string PlotActionKey(AvatarOrderKind kind) =>
            kind == AvatarOrderKind.Build ? "build.build_here" : "plot.title";
        const int StorageColumns = 5;
        const float StorageSlot = 84, PortraitSize = 52, PortraitPitch = PortraitSize + 8;
        private readonly PaperMotion motion = new PaperMotion();

    }
}
