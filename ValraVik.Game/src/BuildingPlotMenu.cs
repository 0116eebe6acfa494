using System;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game
{
    /// <summary>Menu for a plot containing a blueprint or structure.</summary>
    public sealed class BuildingPlotMenu
    {
        readonly FarmGame game;
        readonly GUIContent heading = new GUIContent();
        readonly GUIContent progress = new GUIContent();
        readonly GUIContent materials = new GUIContent();
        /// <summary>
        /// All caches start at -1, so the first Refresh always builds the text.
        /// </summary>
        int lastId = -1;
        int revision = -1;
        int lastProgress = -1;
        int wood = -1;
        int stone = -1;
        BuildingStage stage = (BuildingStage)(-1);
        float width = 340;
        float titleHeight = 38;
        float materialHeight = 46;
        float cancelConfirmUntil;
        int cancelConfirmId = -1;
        int mockupBuilding = -1;
        int mockupChoice;

        public BuildingPlotMenu(FarmGame game)
        {
            this.game = game;
        }

        public bool IsBlueprint(int cell)
        {
            var b = game.Simulation.Buildings.At(cell);
            return b != null && b.Stage != BuildingStage.Done;
        }

        /// <summary>
        /// Expects a building at cell. Text is rebuilt only when the id, language revision, stage,
        /// whole percent, or delivered wood or stone changes. Example: 5 of 20 work seconds gives
        /// 25%.
        /// </summary>
        void Refresh(int cell)
        {
            var s = game.Simulation;
            var b = s.Buildings.At(cell);
            var rules = s.Rules.Building(b.Type);
            var percent = (int)(100.0 * b.Progress / rules.Stages[(int)b.Stage].WorkSeconds);
            // A missing entry leaves the count at 0.
            b.Delivered.TryGetValue("wood", out var delivered);
            b.Delivered.TryGetValue("stone", out var stone);
            if (lastId != b.Id || revision != FarmText.Revision || stage != b.Stage || lastProgress != percent
                || wood != delivered || this.stone != stone)
            {
                lastId = b.Id;
                revision = FarmText.Revision;
                stage = b.Stage;
                lastProgress = percent;
                wood = delivered;
                this.stone = stone;
                heading.text = FarmText.Format("build.title", FarmText.Get(BuildingTool.NameKey(b.Type)),
                    FarmText.Get(b.Stage == BuildingStage.Build0 ? "build.blueprint" : "build.structure"));
                progress.text = FarmText.Format("build.progress", percent);
                var missing = "";
                foreach (var item in rules.Costs)
                {
                    var need = rules.Required(item.Key, b.Stage) - b.Delivered[item.Key];
                    // Items still needed are joined with " + ". Items already covered are left
                    // out.
                    missing += need > 0 ? (missing.Length == 0 ? "" : " + ") + need + " " + FarmText.Item(item.Key) : "";
                }
                materials.text = missing.Length == 0 ? FarmText.Get("build.ready")
                    : FarmText.Format("build.missing", missing);
            }

            var ui = game.Hud.Ui;
            if (ui.Skin)
            {
                // Wide enough for the longer action label or the heading, at least 340. The width
                // is capped to the screen in HUD units minus a 12 px margin.
                width = Mathf.Max(340,
                    ui.Center.CalcSize(ui.Text("build.cancel_blueprint")).x + 60,
                    ui.Center.CalcSize(ui.Text("build.build_here")).x + 60,
                    ui.Title.CalcSize(heading).x + 40);
                width = Mathf.Min(width, Screen.width / game.Hud.Scale - 12);
                // Measured at width - 40, the same inner width Draw uses.
                titleHeight = Mathf.Max(38, ui.Title.CalcHeight(heading, width - 40));
                materialHeight = Mathf.Max(46, ui.Label.CalcHeight(materials, width - 40));
            }
        }

        public Rect Bounds(int cell)
        {
            Refresh(cell);
            var k = game.Hud.Scale;
            var screen = game.CameraRig.Camera.WorldToScreenPoint(game.FarmView.PlotMenuAnchor(cell));
            // Screen y is flipped to IMGUI's top-left origin and divided by the HUD scale. The
            // fixed 192 covers the progress row, the gaps and the two buttons.
            return PlotActionMenu.Fit(new Vector2(screen.x / k, (Screen.height - screen.y) / k),
                new Vector2(Screen.width / k, Screen.height / k), width, titleHeight + materialHeight + 192);
        }

        public void Draw(int cell, Rect bounds, Action close)
        {
            Refresh(cell);
            var s = game.Simulation;
            var b = s.Buildings.At(cell);
            var ui = game.Hud.Ui;
            float x = bounds.x + 20, y = bounds.y + 12, w = bounds.width - 40;
            GUI.Label(new Rect(x, y, w, titleHeight), heading, ui.Title);
            y += titleHeight + 4;
            GUI.Label(new Rect(x, y, w, 32), progress, ui.Label);
            y += 36;
            GUI.Label(new Rect(x, y, w, materialHeight), materials, ui.Label);
            y += materialHeight + 8;
            var anchor = s.Buildings.Anchor(b);
            var pending = s.PendingPlotOrder(anchor) != null;
            // New orders are refused once 12 avatar orders are queued. Cancelling a pending order
            // stays possible.
            GUI.enabled = pending || s.State.AvatarOrders.Count < FarmSimulation.AvatarQueueLimit;
            if (ui.ActionKey(new Rect(x, y, w, 40),
                pending ? "common.cancel_order" : "build.build_here", !pending, pending))
            {
                if (pending)
                {
                    s.CancelPlotOrder(anchor);
                }
                else
                {
                    s.OrderAvatar(anchor, AvatarOrderKind.Build, null);
                }
                close();
            }
            // Restored so the cancel button and later controls are not left disabled.
            GUI.enabled = true;
            // Two-tap confirmation: tap again within three seconds to cancel the blueprint.
            var confirm = cancelConfirmId == b.Id && Time.unscaledTime < cancelConfirmUntil;
            if (ui.ActionKey(new Rect(x, y + 46, w, 40),
                confirm ? "common.confirm" : "build.cancel_blueprint", false, true))
            {
                if (confirm)
                {
                    s.Buildings.Cancel(b.Id);
                    cancelConfirmId = -1;
                    close();
                }
                else
                {
                    cancelConfirmId = b.Id;
                    cancelConfirmUntil = Time.unscaledTime + 3;
                }
            }
        }

        internal void DrawMockup(int cell, MockupCanvas canvas, UnityEngine.Vector2 delta, Action close)
        {
            Refresh(cell);
            var s = game.Simulation;
            var b = s.Buildings.At(cell);
            var layout = canvas.Layout;
            // A different building resets the choice to the first slot.
            if (mockupBuilding != b.Id)
            {
                mockupBuilding = b.Id;
                mockupChoice = 0;
            }
            FarmHud.ShiftText(canvas, "plot_title", heading.text, delta);
            var anchor = s.Buildings.Anchor(b);
            var pending = s.PendingPlotOrder(anchor) != null;
            var confirmEnabled = pending || s.State.AvatarOrders.Count < FarmSimulation.AvatarQueueLimit;
            // Only an unbuilt blueprint that is not a fence segment can be moved.
            var movable = b.Stage == BuildingStage.Build0 && !FarmFence.Segment(b.Type);
            var tips = new[] {
                pending ? "common.cancel_order" : "build.build_here",
                "build.move_blueprint",
                "build.cancel_blueprint",
            };
            var icons = new[] { pending ? "Kit/close" : "Icons/tool_build",
                "Icons/tool_move", "Kit/close" };
            // Falls back to the first slot if the blueprint can no longer be moved.
            if (mockupChoice == 1 && !movable)
            {
                mockupChoice = 0;
            }
            for (var i = 0; i < 3; i++)
            {
                var p = layout.Plot.Slots[i];
                float px = p[0] + delta.x, py = p[1] + delta.y;
                var rect = FarmHudGeometry.Circle(px, py, layout.Plot.SlotRadius);
                if (i == mockupChoice)
                {
                    game.Hud.Selection(canvas, "slot_selected", rect, true);
                }
                var locked = i == 1 && !movable;
                var wasEnabled = GUI.enabled;
                // Keeps any outer disabled state and also disables the move slot when it is not
                // allowed.
                GUI.enabled = wasEnabled && (i != 1 || movable);
                var color = GUI.color;
                if (locked)
                {
                    // Greyed: present but refused.
                    GUI.color = new Color(color.r, color.g, color.b, color.a * .45f);
                }
                game.Hud.Ui.Icon(new Rect(rect.x + 6, rect.y + 6, rect.width - 12, rect.height - 12),
                    game.Hud.Ui.Texture(icons[i]));
                GUI.color = color;
                if (canvas.Button(rect, rect, null, false, true, null))
                {
                    mockupChoice = i;
                }
                GUI.enabled = wasEnabled;
                game.Hud.Ui.HoverTip(rect, tips[i]);
            }
            var wasConfirmEnabled = GUI.enabled;
            // Only the build choice is blocked by a full order queue.
            GUI.enabled = wasConfirmEnabled && (mockupChoice != 0 || confirmEnabled);
            var sow = FarmHudGeometry.Move(MockupLayout.RectOf(layout.Plot.Sow), delta);
            if (canvas.Button(sow, sow, "sow", false, false, null))
            {
                if (mockupChoice == 2)
                {
                    s.Buildings.Cancel(b.Id);
                }
                else if (mockupChoice == 1)
                {
                    // Pick up the blueprint and let it be placed again.
                    var type = b.Type;
                    // The type is read before Cancel so the build tool can reselect it for placing
                    // again.
                    s.Buildings.Cancel(b.Id);
                    game.Input.Tool = FarmTool.Build;
                    game.Input.Buildings.Select(type);
                }
                else if (pending)
                {
                    s.CancelPlotOrder(anchor);
                }
                else
                {
                    s.OrderAvatar(anchor, AvatarOrderKind.Build, null);
                }
                close();
            }
            // Restores the caller's enabled state.
            GUI.enabled = wasConfirmEnabled;
            FarmHud.ShiftText(canvas, "sow", FarmText.Get(tips[mockupChoice]), delta);
        }
    }
}
