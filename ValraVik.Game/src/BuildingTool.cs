using System;
using System.Collections.Generic;
using System.Linq;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game
{
    /// <summary>
    /// Build mode state, palette, placement preview, demolish.
    /// </summary>
    public sealed class BuildingTool
    {
        readonly FarmGame game;
        readonly BuildingStroke stroke;

        public string Selected { get; private set; }
        public int Rotation { get; private set; }

        // The building being moved, or -1. Its icon stays in place while the ghost follows the
        // cursor; on commit the move is an ordered walk, refused if the walk cannot be made.
        public int MovingId { get; private set; } = -1;

        /// <summary>
        /// ResourceIds and ResourceIcons are parallel: the same index names a resource and its
        /// icon.
        /// </summary>
        static readonly string[] ResourceIds = { "wood", "stone", "firewood" };
        static readonly string[] ResourceIcons = { "Icons/res_wood", "Icons/res_stone", "Icons/res_firewood" };

        // Display name key: one key per BUILDING TYPE, not per building.
        public static string NameKey(string id)
        {
            if (FarmPonds.Is(id))
            {
                return "build." + id;
            }
            switch (id)
            {
                case "coop": return "build.coop";
                case "sty": return "build.sty";
                case "cow_pen": return "build.cow_pen";
                case "ahumadero": return "build.ahumadero";
                case "duck_house": return "build.duck_house";
                case "quail_hutch": return "build.quail_hutch";
                case "sheep_shed": return "build.sheep_shed";
                case "fence": return "build.fence";
                case "fence_gate": return "build.fence_gate";
                // Bridge segments share one name key.
                case "bridge_segment": return "build.bridge";
                case "path": return "build.path";
                case "campfire": return "build.campfire";
                case "table": return "build.table";
                case "quarry_shed": return "build.quarry_shed";
                case "sprinkler_1": return "build.sprinkler_1";
                case "sprinkler_2": return "build.sprinkler_2";
                case "sprinkler_3": return "build.sprinkler_3";
                case "compost_bin": return "build.compost_bin";
                case "press": return "build.press";
                case "oven": return "build.oven";
                case "beehive_1": return "build.beehive_1";
                case "beehive_2": return "build.beehive_2";
                case "beehive_3": return "build.beehive_3";
            }
            // Any id not listed falls back to the hut's name.
            return "build.hut";
        }

        // Which painted state an icon wears. A building with no work of its own is built and standing,
        // so its finished look IS the icon.
        static string IconState(string id)
        {
            switch (id)
            {
                case "campfire":
                    return "unlit";
                case "table":
                case "compost_bin":
                    return "empty";
                case "bridge_segment":
                    return "segment";
                case "oven":
                    return "cold";
                // Working structures: once built, their icon shows them idle, never the unbuilt poster.
                case "press":
                case "beehive_1":
                case "beehive_2":
                case "beehive_3":
                case "sprinkler_1":
                case "sprinkler_2":
                case "sprinkler_3":
                    return "idle";
                default:
                    // Any structure not listed wears its finished look.
                    return "done";
            }
        }

        // The live atlas's own frame: one picture per thing, so the palette can never drift out of
        // step with the structure it buys.
        internal static Texture2D PaintedIcon(string id)
        {
            PaintedPropLibrary library = PaintedPropLibrary.LoadRuntime();
            if (library == null)
            {
                return null;
            }
            PaintedBuildingState painted = library.Building(BuildingView.PaintedKey(id), IconState(id));
            // Null means no painted picture, and callers then fall back to the sign icon.
            return painted == null || painted.Sprite == null ? null : painted.Sprite.texture;
        }

        // The palette's order and its demand, named once. The bar builds one button per entry.
        public static BuildingRules[] PaletteEntries(FarmRules rules)
        {
            // Fence segments never get a button, and animal buildings appear only while animals
            // are enabled. OrderBy is stable, so ties keep the rules' order.
            return rules.Buildings
                .Where(b => !FarmFence.Segment(b.Id) && (!FarmAnimals.Building(b.Id) || rules.AnimalsEnabled))
                .OrderBy(b => b.Order)
                .ToArray();
        }

        public float PaletteTop { get { return BarRect.y; } }

        // The bar's own page rectangle, read off the laid-out root so the hit box is exactly
        // where the page was drawn.
        Rect BarRect
        {
            get { return game.Hud.HudLayout.Piece("build_bar").Rect; }
        }

        public bool Contains(Vector2 screen)
        {
            // Only the open palette can claim the pointer. Screen points are mapped into HUD space
            // first.
            return game.Input.Tool == FarmTool.Build && BarRect.Contains(game.Hud.HudPoint(screen));
        }

        // The palette closes when the player acts anywhere outside it -- a tile, the other
        // tools, the menu, another button -- so nothing stays stuck on screen.
        public bool DismissOutside(Vector2 screen)
        {
            bool tileGhost = Selected != null;
            // This returns true only when it actually closed the build tool.
            if (game.Input.Tool != FarmTool.Build || !FarmHudGeometry.DismissBuildPalette(tileGhost, Contains(screen)))
            {
                return false;
            }
            game.Input.Tool = FarmTool.None;
            return true;
        }

        public void Reset()
        {
            stroke.Reset();
        }

        // Dragging the sheet sideways is reading, not placing.
        float scroll;
        bool dragging;
        float dragScrollAt;
        float dragMouseAt;

        readonly BuildingRules[] entries;
        readonly GUIContent[] labels;

        public BuildingTool(FarmGame game)
        {
            this.game = game;
            stroke = new BuildingStroke(game.Simulation.Buildings);
            // Entries are fixed here, so the button set is decided once per tool.
            entries = PaletteEntries(game.Simulation.Rules);
            labels = new GUIContent[entries.Length];
            for (int i = 0; i < labels.Length; i++)
            {
                labels[i] = new GUIContent();
            }
        }

        readonly GUIContent costScratch = new GUIContent();
        GUIStyle costStyle;
        int revision = -1;

        const float ButtonDiameter = 96f;
        const float Pitch = 116f;
        const float ArrowZone = 68f;
        const float ArrowDiameter = 70f;
        const float TitleY = 14f;
        const float ButtonCenterY = 100f;
        const float CostRow1Y = 168f;
        const float CostRow2Y = 194f;
        const float LockDiameter = 36f;
        const int TitleSize = 23;
        const int CostFontSize = 22;

        public void BeginSelection()
        {
            Selected = null;
            Rotation = 0;
            MovingId = -1;
            Reset();
        }

        public void BeginMove(int buildingId)
        {
            BuildingState from = game.Simulation.State.Buildings.Find(x => x.Id == buildingId);
            // An unknown id leaves the current selection untouched.
            if (from == null) return;
            Selected = from.Type;
            Rotation = from.Rotation;
            MovingId = buildingId;
            Reset();
            game.Hud.MessageText("build.move_hint");
        }

        BuildingState Moving
        {
            // The building is looked up again on each read, so this is null once the building is
            // gone.
            get { return MovingId < 0 ? null : game.Simulation.State.Buildings.Find(x => x.Id == MovingId); }
        }

        public void Select(string type)
        {
            Selected = type;
            Rotation = 0;
            MovingId = -1;
            Reset();
        }

        public void Rotate()
        {
            // Only a thing whose painted look actually turns may be turned.
            if (Rotatable(game.Simulation.Rules, Selected))
            {
                // Rotation only ever toggles between 0 and 90.
                Rotation = Rotation == 0 ? 90 : 0;
            }
        }

        public static bool Rotatable(FarmRules rules, string type)
        {
            switch (type)
            {
                case "hut":
                    return true;
                case "table":
                    PaintedPropLibrary library = PaintedPropLibrary.LoadRuntime();
                    // A table turns only if the library holds its rotated picture.
                    return library != null && library.Building("dining_table_v", "empty") != null;
            }
            return false;
        }

        public bool Paint(Vector2Int from, Vector2Int to)
        {
            if (Selected == null)
            {
                return false;
            }
            if (MovingId >= 0)
            {
                // A placed building cannot be painted into -- only walked to one definite spot.
                if (!game.Simulation.Buildings.OrderMove(MovingId, to.x, to.y, Rotation))
                {
                    return false;
                }
                BeginSelection();
                game.Input.Tool = FarmTool.None;
                return true;
            }
            return stroke.Paint(Selected, Rotation, from.x, from.y, to.x, to.y);
        }

        // Why a placement repeatedly refuses, said once (build.claim_first) -- only when the
        // refusal is the JOINT rule, so the message never cries wolf at an ordinary overlap.
        float claimNoteUntil;
        public void ExplainRefusal(Vector2Int cell)
        {
            // Unscaled time keeps the three-second hold working when the game clock is slowed or
            // paused.
            if (Selected == null || Time.unscaledTime < claimNoteUntil)
            {
                return;
            }
            // Asked of the whole footprint, like the verdict it explains.
            if (!game.Simulation.Buildings.NeedsClaim(Selected, cell.x, cell.y, Rotation))
            {
                return;
            }
            claimNoteUntil = Time.unscaledTime + 3f;
            game.Hud.MessageText("build.claim_first");
        }

        public void Preview(Vector2 cursor, bool visible)
        {
            Vector3 point;
            if (!visible || Selected == null || !game.CameraRig.GroundPoint(cursor, out point))
            {
                game.FarmView.Buildings.HidePreview();
                return;
            }
            Vec2 cell = game.Simulation.Rules.Grid.ToCell(GridPresentation.Ground(point));
            int x = (int)cell.X;
            int z = (int)cell.Y;
            bool placement;
            if (MovingId >= 0)
            {
                // A move is judged by CanMoveTo alone. A new placement must be both affordable and
                // placeable.
                placement = game.Simulation.Buildings.CanMoveTo(Moving, x, z, Rotation);
            }
            else
            {
                placement = game.Simulation.Buildings.CanAfford(Selected)
                    && game.Simulation.Buildings.CanPlace(Selected, x, z, Rotation, true);
            }
            game.FarmView.Buildings.Preview(game.Simulation.Rules.Building(Selected), x, z, Rotation,
                placement);
        }

        public bool Cancel(Vector2 cursor)
        {
            Vector3 point;
            if (!game.CameraRig.GroundPoint(cursor, out point))
            {
                return false;
            }
            Vec2 c = game.Simulation.Rules.Grid.ToCell(GridPresentation.Ground(point));
            int x = (int)c.X;
            int z = (int)c.Y;
            if (!game.Simulation.State.InBounds(x, z))
            {
                return false;
            }
            // Buildings are looked up by row-major cell index. InBounds runs first, so the index
            // stays within the grid.
            BuildingState building = game.Simulation.Buildings.At(z * game.Simulation.State.Width + x);
            // Foundations are never cancelled from here. Cancel is only reached once both checks
            // pass.
            return building != null && building.Stage != BuildingStage.Build1
                && game.Simulation.Buildings.Cancel(building.Id);
        }

        public void DrawPalette()
        {
            if (game.Input.Tool != FarmTool.Build)
            {
                return;
            }
            FarmUiSkin ui = game.Hud.Ui;
            // Labels are rebuilt only when the text revision changes. The starting value of -1
            // makes the first draw fill them, since the constructor leaves them empty.
            if (revision != FarmText.Revision)
            {
                revision = FarmText.Revision;
                for (int i = 0; i < entries.Length; i++)
                {
                    labels[i].text = FarmText.Get(NameKey(entries[i].Id));
                }
            }

            Rect bar = BarRect;
            // The strip is the page width minus the two arrow zones; the arrows ride its seam.
            float viewport = bar.width - ArrowZone * 2f;
            // A page is the number of whole buttons that fit, at least one. A 600 px bar gives a
            // 464 px viewport and 4 visible buttons. With 10 entries, maxScroll is 1160 - 464 =
            // 696.
            int visible = Mathf.Max(1, Mathf.FloorToInt(viewport / Pitch));
            float maxScroll = Mathf.Max(0f, entries.Length * Pitch - viewport);
            // The clamp runs again each draw because the bar width comes from the live layout and
            // may shrink.
            scroll = Mathf.Clamp(scroll, 0f, maxScroll);
            MockupCanvas canvas = game.Hud.HudCanvas;
            canvas.Begin("Hud", false);
            // The try/finally keeps Begin and End paired even if drawing throws.
            try
            {
            ui.PaperPanel(bar);
            ui.FittedText(new Rect(bar.x + 40f, bar.y + TitleY, bar.width - 80f, LockDiameter), FarmText.Get("build.bar_tip"), TitleSize, FarmUiSkin.Ink, TextAnchor.MiddleCenter);
            Rect content = new Rect(bar.x + ArrowZone, bar.y, viewport, bar.height);
            GUI.BeginGroup(content);
            for (int i = 0; i < entries.Length; i++)
            {
                float cx = Pitch * (i + 0.5f) - scroll;
                // Entries more than a button's width outside the strip are skipped. Partly visible
                // ones are still drawn and clipped by the group.
                if (cx < -ButtonDiameter || cx > content.width + ButtonDiameter)
                {
                    continue;
                }
                DrawEntry(ui, entries[i], labels[i], cx);
            }
            HandleScroll(new Rect(0f, 0f, content.width, content.height), maxScroll);
            GUI.EndGroup();
            Rect left = new Rect(bar.x - 1f, bar.y + ButtonCenterY - ArrowDiameter / 2f, ArrowDiameter, ArrowDiameter);
            Rect right = new Rect(bar.xMax - ArrowZone - 1f, bar.y + ButtonCenterY - ArrowDiameter / 2f, ArrowDiameter, ArrowDiameter);
            DrawArrow(ui, left, true, maxScroll, visible);
            DrawArrow(ui, right, false, maxScroll, visible);
            }
            finally
            {
                canvas.End();
            }
        }

        void DrawEntry(FarmUiSkin ui, BuildingRules b, GUIContent label, float cx)
        {
            // Animal buildings are gated by the farm-wide switch, and the rest by their own
            // Enabled flag.
            bool soon = FarmAnimals.Building(b.Id) ? !game.Simulation.Rules.AnimalsEnabled : !b.Enabled;
            bool broke = soon || !game.Simulation.Buildings.CanAfford(b.Id);
            // The unlock hint rides the visible label as its tooltip: the palette owns the
            // "why can't I build this?" account, and the mouse-over is its natural surface.
            string hint = FarmUnlocks.BuildingHint(game.Simulation.State, game.Simulation.Rules, b.Id);
            label.tooltip = hint == null ? null : label.text + "\n" + hint;
            Rect r = new Rect(cx - ButtonDiameter / 2f, 52f, ButtonDiameter, ButtonDiameter);

            // The painted thing; a path's icon is the sign.
            Texture2D icon;
            if (b.Id == "path")
            {
                icon = ui.Texture("Icons/sign");
            }
            else if (b.Id == "table")
            {
                icon = ui.Texture("Icons/build_table") ?? PaintedIcon(b.Id) ?? ui.Texture("Icons/sign");
            }
            else
            {
                icon = PaintedIcon(b.Id) ?? ui.Texture("Icons/sign");
            }
            // This fades only entries that are locked by a hint yet enabled and affordable.
            // Entries that are "broke" are already shown disabled through ToolButton.
            bool forLater = hint != null && !broke;
            // A locked button stays drawn but recedes -- same picture, same name.
            Color wash = GUI.color;
            if (forLater)
            {
                GUI.color = new Color(wash.r, wash.g, wash.b, wash.a * 0.55f);
            }
            if (ui.ToolButton(r, icon, label, Selected == b.Id, broke))
            {
                Selected = b.Id;
                Rotation = 0;
                MovingId = -1;
                Reset();
            }
            // The colour is restored right after the button so the fade never reaches the padlock
            // or the cost lines.
            GUI.color = wash;
            if (hint != null)
            {
                // On a 96 px button the badge square is 88 px, centred on the button.
                float padlock = Mathf.Min(r.width - 8f, r.height - 8f);
                Rect badge = new Rect(r.center.x - padlock * 0.5f, r.y + (r.height - padlock) * 0.5f, padlock, padlock);
                Texture2D padlockIcon = ui.Texture("Kit/lock-badge");
                if (padlockIcon != null)
                {
                    ui.Icon(new Rect(badge.center.x + badge.width * 0.5f - 25.920002f, badge.center.y + badge.height * 0.5f - 25.920002f, LockDiameter, LockDiameter), padlockIcon);
                }
            }
            if (!b.Enabled && !FarmAnimals.Building(b.Id))
            {
                ui.FittedText(new Rect(cx - r.width / 2f, 167f, r.width, 28f), FarmText.Get("build.soon"), CostFontSize, FarmUiSkin.Ink, TextAnchor.MiddleCenter);
                return;
            }
            // A single cost sits at 181, midway between the two cost rows (168 and 194).
            if (b.Costs.Count == 1)
            {
                var only = b.Costs.First();
                DrawCostLine(ui, cx, 181f, only.Key, only.Value);
                return;
            }
            // A building can cost more than one resource: render up to two lines.
            int line = 0;
            // Costs after the second are not drawn.
            foreach (KeyValuePair<string, int> cost in b.Costs)
            {
                if (line >= 2)
                {
                    break;
                }
                DrawCostLine(ui, cx, line == 0 ? CostRow1Y : CostRow2Y, cost.Key, cost.Value);
                line++;
            }
        }

        void DrawCostLine(FarmUiSkin ui, float cx, float cy, string resource, int amount)
        {
            // The cost line carries the iconed count of the resource it draws. The number and
            // its icon are packed into one tight pair and centred together under the button.
            if (costStyle == null)
            {
                costStyle = new GUIStyle(GUIStyle.none) { fontSize = CostFontSize, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            }
            // Font and colour are set on every call so the cached style follows the skin.
            costStyle.font = ui.Font;
            costStyle.normal.textColor = FarmUiSkin.Ink;
            // InvariantCulture keeps the digits the same whatever the player's locale.
            costScratch.text = amount.ToString(System.Globalization.CultureInfo.InvariantCulture);
            float numberW = costStyle.CalcSize(costScratch).x;
            const float CostIcon = 22f;
            const float CostGap = 5f;
            // The number and its icon are centred as one pair. A 24 px wide number gives a pair 24
            // + 5 + 22 = 51 px wide, starting at cx - 25.5.
            float pairLeft = cx - (numberW + CostGap + CostIcon) / 2f;
            GUI.Label(new Rect(pairLeft, cy - 13f, numberW, 26f), costScratch, costStyle);
            int costIconIndex = Array.IndexOf(ResourceIds, resource);
            // A resource not in ResourceIds gets the coin icon.
            Texture2D costIcon = ui.Texture(costIconIndex < 0 ? "Icons/res_coin" : ResourceIcons[costIconIndex]);
            if (costIcon != null)
            {
                ui.Icon(new Rect(pairLeft + numberW + CostGap, cy - 11f, CostIcon, CostIcon), costIcon);
            }
        }

        /// <summary>
        /// Hit test for drag start: 48 is half of ButtonDiameter, and ButtonCenterY (100) is also
        /// the centre of the 52 + 96 button rect. With scroll 0 and Pitch 116, x 130 gives index 1
        /// and centre 174, which is 44 px away and so on the button.
        /// </summary>
        bool OnButton(Vector2 point)
        {
            // Button centers sit at 116px intervals; the clickable surface is the 96px circle.
            int index = Mathf.FloorToInt((point.x + scroll) / Pitch);
            // A point left of the first button or past the last one floors outside the entries, so
            // it counts as empty strip.
            if (index < 0 || index >= entries.Length)
            {
                return false;
            }
            float center = Pitch * (index + 0.5f) - scroll;
            return Vector2.Distance(point, new Vector2(center, ButtonCenterY)) <= 48f;
        }

        void HandleScroll(Rect content, float maxScroll)
        {
            Event e = Event.current;
            if (content.Contains(e.mousePosition))
            {
                if (e.type == EventType.ScrollWheel)
                {
                    // Each wheel delta unit moves the strip 42 px, clamped to the same range as a
                    // drag.
                    scroll = Mathf.Clamp(scroll + e.delta.y * 42f, 0f, maxScroll);
                    e.Use();
                }
                else if (!dragging && e.type == EventType.MouseDown && e.button == 0 && GUIUtility.hotControl == 0
                    && !OnButton(e.mousePosition))
                {
                    // Buttons keep their clicks.
                    dragging = true;
                    dragScrollAt = scroll;
                    dragMouseAt = e.mousePosition.x;
                    GUIUtility.hotControl = GUIUtility.GetControlID(FocusType.Passive);
                    e.Use();
                }
            }
            // This runs outside the Contains check so a drag keeps tracking after the mouse leaves
            // the strip. The hot control captures the mouse for that.
            if (dragging && (e.type == EventType.MouseDrag || e.type == EventType.MouseUp))
            {
                // The sheet follows the finger, so moving right scrolls back. Starting at scroll
                // 200 and mouse 300, the mouse at 350 gives scroll 150. MouseUp applies the final
                // position before releasing.
                scroll = Mathf.Clamp(dragScrollAt - (e.mousePosition.x - dragMouseAt), 0f, maxScroll);
                if (e.type == EventType.MouseUp)
                {
                    dragging = false;
                    GUIUtility.hotControl = 0;
                }
                e.Use();
            }
        }

        void DrawArrow(FarmUiSkin ui, Rect r, bool flip, float maxScroll, int visibleCount)
        {
            // The button is handled on every event so clicks register. The picture is drawn only
            // on Repaint, even when the texture is missing.
            bool clicked = FarmAudio.Button(GUI.Button(r, GUIContent.none, GUIStyle.none));
            Texture2D arrow = ui.Texture("V02/Hud/toolbar_arrow");
            if (arrow != null && Event.current.type == EventType.Repaint)
            {
                // The rotation changes GUI.matrix, so it is restored before the next control
                // draws.
                Matrix4x4 saved = GUI.matrix;
                if (flip)
                {
                    FarmUiSkin.RotateAround(180f, r.center);
                }
                MockupCanvas.Draw(r, arrow);
                GUI.matrix = saved;
            }
            ui.HoverTip(r, "build.scroll");
            if (clicked)
            {
                // One click moves a whole page, for example 4 visible buttons times 116 = 464 px,
                // clamped at both ends.
                scroll = Mathf.Clamp(scroll + (flip ? -1 : 1) * visibleCount * Pitch, 0f, maxScroll);
            }
        }
    }
}
