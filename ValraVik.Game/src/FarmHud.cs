using System;
using System.Collections.Generic;
using System.Linq;
using ValraVik.Character;
using ValraVik.Core;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValraVik.Game
{
    // Immediate-mode HUD.
    public sealed partial class FarmHud
    {
        public const float ClockStepDegrees = 0.5f;

        readonly FarmGame game;
        private readonly List<Message> messages = new List<Message>(4);
        readonly ValraVik.Core.ItemRules[] items;
        readonly int[] produce, seeds;
        readonly bool[] unlocked;
        readonly string[] stockLabels, requirements, rewards;
        readonly GUIContent[] scheduleLabels;
        readonly GUIContent seed = new GUIContent();
        readonly GUIContent dayBadge = new GUIContent();
        long badgeDay = -1;
        int badgeMinute = -1;
        int badgeRevision = -1;
        /// <summary>
        /// HourLabels runs from "00:00" to "23:00". Schedule hours index it, so they must be 0 to
        /// 23.
        /// </summary>
        static readonly string[] HourLabels = CreateHourLabels();
        Material portraitMaterial;
        readonly GUIContent[] tools = new GUIContent[6];
        /// <summary>
        /// ToolKeys, ToolTips, SlotTools and ToolIcons share slot order and the length of tools
        /// (six). The toolbar loops index all of them with one slot number.
        /// </summary>
        public static readonly string[] ToolKeys = { "tool.hand", "tool.fell", "tool.plow", "tool.build", "tool.sow", "tool.weeds" };
        public static readonly string[] ToolTips = { "tool.hand.tip", "tool.fell.tip", "tool.plow.tip", "tool.build.tip", "tool.sow.tip", "tool.weeds.tip" };
        static readonly ValraVik.Core.FarmTool[] SlotTools = { FarmTool.None, FarmTool.Fell, FarmTool.Plow, FarmTool.Build, FarmTool.Sow, FarmTool.Weed };
        static readonly string[] ToolIcons = { "Icons/tool_hand", "Icons/tool_fell", "Icons/tool_plow", "Icons/tool_build", "Icons/seed_packet", "Icons/tool_weeds" };
        static readonly string[] TabKeys = { "menu.settings", "menu.economy", "mode.title" };
        static readonly string[] TabIcons = { "Icons/menu_settings", "Icons/menu_economy", "Icons/mode_normal" };
        static readonly string[] ModeKeys = { "mode.normal", "mode.relax", "mode.push" };
        static readonly string[] ModeIcons = { "Icons/mode_normal", "Icons/mode_relax", "Icons/mode_push" };
        /// <summary>
        /// ResourceIds and ResourceIcons share the header's four slots. Slot 0 is coins and is
        /// never looked up in Inventory.
        /// </summary>
        static readonly string[] ResourceIds = { null, "wood", "stone", "firewood" };
        static readonly string[] ResourceIcons = { "Icons/res_coin", "Icons/res_wood", "Icons/res_stone", "Icons/res_firewood" };
        static readonly string[] SeasonKeys = { "season.spring", "season.summer", "season.autumn", "season.winter" };
        static readonly string[] SeasonIcons = { "Icons/season_spring", "Icons/season_summer", "Icons/season_autumn", "Icons/season_winter" };
        /// <summary>
        /// OrderKeys, OrderIcons and OrderSymbols are indexed by (int)AvatarOrderKind. All three
        /// need the same length and the enum's order: 19 base entries plus 5 appended, 24 each.
        /// </summary>
        static readonly string[] OrderKeys = AppendOrders(
            new[] { "plot.clear", "plot.weed", "plot.till", "plot.plant", "plot.water", "plot.harvest", "plot.go", "plot.visit", "plot.claim_name", "plot.uproot", "plot.fell", "plot.stump", "plot.quarry", "build.build_here", "order.paint", "order.cook", "order.fill_feeder", "order.round_up", "build.demolish" },
            "plot.collect_logs", "plot.remove_plot", "plot.remove_path", "plot.plant_tree", "plot.remove_field");
        static readonly string[] OrderIcons = AppendOrders(
            new[]
            {
                "Icons/tool_weeds", "Icons/tool_weeds", "Icons/tool_fell", "Icons/seed_packet", "Icons/watering_can", "Icons/tool_harvest", "Icons/tool_hand", "Icons/tool_hand",
                "Icons/sign", "Icons/tool_weeds", "Icons/tool_fell", "Icons/tool_fell", "Icons/res_stone", "Icons/tool_build", "V02/Hud/paint_roof_terracotta", "V02/Icons/CatCard/act_eat", "Icons/seed_packet", "Icons/tool_hand", "Icons/tool_build"
            },
            "Icons/res_wood", "Icons/tool_weeds", "Icons/tool_build", "Icons/seed_packet", "Icons/tool_weeds");
        static readonly string[] OrderSymbols = AppendOrders(
            new[] { "✂", "♧", "⚒", "✿", "☂", "♜", "→", "☞", "+", "♧", "⚒", "⚒", "⚒", "⚒", "P", "♨", "▤", "↩", "⚒" },
            "+", "-", "-", "✿", "-");

        // Settings rows the current build offers; release builds drop the debug actions.
        public static readonly string[] SettingsActions = new[]
        {
            "menu.speed", "menu.save", "menu.new_game", "pause.edit_foreman", "menu.language", "menu.ui_scale", "menu.watercolour",
            "pause.uniforms", "pause.autosave", "common.season_preview", "common.debug_coins", "common.debug_crops"
        }.Where(key => FarmRelease.SettingsAction(key, FarmRelease.IsRelease, FarmRelease.DebugActions, FarmRelease.SeasonPreview)).ToArray();

        static readonly string[] WeatherIcons =
        {
            "V02/Icons/Weather/weather_clear", "V02/Icons/Weather/weather_cloudy", "V02/Icons/Weather/weather_rain",
            "V02/Icons/Weather/weather_storm", "V02/Icons/Weather/weather_snow"
        };
        static readonly string[] WeatherFallbacks = { "☀", "☁", "☂", "⚡", "❄" };

        static string[] CreateHourLabels()
        {
            string[] labels = new string[24];
            for (int hour = 0; hour < labels.Length; hour++)
                labels[hour] = hour.ToString("00") + ":00";
            return labels;
        }

        static string[] AppendOrders(string[] existing, params string[] added)
        {
            // Builds a new array, leaving both inputs unchanged.
            string[] result = new string[existing.Length + added.Length];
            Array.Copy(existing, result, existing.Length);
            Array.Copy(added, 0, result, existing.Length, added.Length);
            return result;
        }

        public static string OrderName(AvatarOrderKind kind) { return FarmText.Get(OrderKeys[(int)kind]); }
        public static string OrderIcon(AvatarOrderKind kind) { return OrderSymbols[(int)kind]; }
        public static string OrderTexture(AvatarOrderKind kind) { return OrderIcons[(int)kind]; }

        // Paint-sample orders keep the clicked colour in their data so two different swatches
        // do not share one order marker.
        public static string PaintTexture(string token) { return "V02/Hud/paint_" + token.Replace(':', '_'); }

        public static string OrderTexture(AvatarOrder order)
        {
            // SamplePaint orders keep their colour token in CropId. ':' becomes '_' for the
            // resource path, so "roof:terracotta" becomes "V02/Hud/paint_roof_terracotta".
            return order.Kind == AvatarOrderKind.Paint ? PaintTexture(order.CropId) : OrderTexture(order.Kind);
        }

        public static FarmTool ToolAt(int index) { return SlotTools[index]; }
        /// <summary>
        /// -1 when the tool has no toolbar slot.
        /// </summary>
        public static int SlotOf(FarmTool tool) { return Array.IndexOf(SlotTools, tool); }

        public PlotActionMenu PlotMenu { get; }
        public FarmPanels Panels { get; }
        public void ClosePlotMenu() { PlotMenu.Close(); }
        public void CloseMenus() { PlotMenu.Close(); modeOpen = false; }

        // A plot prompt is dismissed by clicking anywhere outside it.
        public bool DismissOutsideMenus(Vector2 screen)
        {
            bool dismissed = false;
            if (FarmHudGeometry.DismissOutside(PlotMenu.IsOpen, PlotMenu.Contains(screen)))
            {
                PlotMenu.Close();
                dismissed = true;
            }
            // Input System positions start at the bottom-left, while GUI design space starts at
            // the top-left, hence the flip.
            Vector2 design = UseMockup ? HudPoint(screen) : new Vector2(screen.x / Scale, (Screen.height - screen.y) / Scale);
            Rect popover = UseMockup ? MockupModePopover : FallbackModePopover;
            if (FarmHudGeometry.DismissOutside(modeOpen, popover.Contains(design)))
            {
                modeOpen = false;
                dismissed = true;
            }
            // Each menu is checked on its own, so one click can close several.
            if (game.Input.Buildings.DismissOutside(screen))
                dismissed = true;
            return dismissed;
        }

        public bool DebugVisible { get; set; }
        public float Scale { get { return FarmHudGeometry.FallbackScale(Screen.width, Screen.height, FarmUiSettings.Scale); } }
        float Width { get { return Screen.width / Scale; } }
        float Height { get { return Screen.height / Scale; } }
        Rect Avatar { get { return FarmHudGeometry.FallbackAvatar; } }
        Rect Header { get { return FarmHudGeometry.FallbackHeader(Width); } }
        Rect ViewButton { get { return new Rect(Header.x - 58, Header.y + 4, 50, 50); } }
        bool WallpaperAvailable { get { return game.Wallpaper != null && game.Wallpaper.Available; } }
        bool WallpaperOn { get { return game.Wallpaper != null && game.Wallpaper.IsOn; } }

        // In wallpaper mode the tag is shifted so it stays inside the wallpaper's insets.
        Rect WallpaperTag
        {
            get
            {
                Rect natural = DesktopTag;
                if (!WallpaperOn)
                    return natural;
                // KeepInsideScaled returns an offset, which is added to the natural rect.
                Vector2 shift = WallpaperGeometry.KeepInsideScaled(natural, Scale, Screen.width, Screen.height,
                    game.Wallpaper.InsetRight, game.Wallpaper.InsetBottom);
                return new Rect(natural.x + shift.x, natural.y + shift.y, natural.width, natural.height);
            }
        }

        // One screen rectangle for the return button, whether the mockup or the fallback is drawn.
        public Rect DesktopReturnButtonScreenRect()
        {
            if (UseMockup)
                return MockupReturnButtonScreenRect();
            Rect tag = WallpaperTag;
            // These offsets repeat the ActionKey rect in DrawDesktop (126, 151, 246, 42), scaled
            // into screen pixels. Change both together, or the return hit area and the drawn
            // button drift apart.
            return new Rect((tag.x + 126) * Scale, (tag.y + 151) * Scale, 246 * Scale, 42 * Scale);
        }

        public static Rect ClockRect(float width) { return new Rect(width - 174, 76, 112, 112); }
        Rect ClockArea { get { return FarmHudGeometry.ClockArea(Width, 0); } }
        Rect Tabs { get { return new Rect(12, 254, 64, 256); } }
        // The toolbar holds six tools in a fixed 94px pitch.
        Rect Toolbar { get { return FarmHudGeometry.FallbackToolbar(Width, Height); } }
        Rect SeedSelector { get { return FarmHudGeometry.FallbackSeeds(Toolbar); } }
        /// <summary>
        /// Placed at 77% of the design size, clamped to keep the 390 × 210 tag 6 units from each
        /// edge. At Width 1920, x = 1478.4.
        /// </summary>
        Rect DesktopTag { get { return new Rect(Mathf.Clamp(Width * 0.77f, 6, Width - 396), Mathf.Clamp(Height * 0.77f, 6, Height - 216), 390, 210); } }

        public readonly FarmUiSkin Ui = new FarmUiSkin(null);
        readonly FarmHudHint toolHint = new FarmHudHint();
        readonly Dictionary<string, Texture2D> readyCrops = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
        int lastObjective = -1;
        /// <summary>
        /// int.MinValue can never equal a seed count, which may be -1 for unlimited, so the first
        /// call always builds the seed label.
        /// </summary>
        int selectedCount = int.MinValue;
        /// <summary>
        /// -1 marks the labels as not yet built, so the first CacheLabels call takes the language
        /// branch.
        /// </summary>
        int revision = -1;
        float popoverWidth = 350;
        readonly GUIContent[] resourceText = new GUIContent[4];
        readonly float[] resourceWidth = new float[4];
        private float tabsSlide = -1, toolbarSlide = -1;

        sealed class Message
        {
            public string Key, Text, Item;
            public int Count;
            public float Time;
            public int Revision = -1;
        }

        public FarmHud(FarmGame game)
        {
            this.game = game;
            PlotMenu = new PlotActionMenu(game);
            pauseMenu = new PauseMenu(Ui);
            Panels = new FarmPanels(game, this);
            var rules = game.Simulation.Rules;
            scheduleLabels = new GUIContent[rules.WorkSchedules.Count];
            // items holds crops and items together, so AllItems must yield no more than
            // Crops.Count + Items.Count entries. produce, seeds, unlocked, stockLabels and
            // requirements are parallel to it by index.
            items = new ValraVik.Core.ItemRules[rules.Crops.Count + rules.Items.Count];
            int index = 0;
            foreach (var item in rules.AllItems) items[index++] = item;
            produce = new int[items.Length];
            seeds = new int[items.Length];
            unlocked = new bool[items.Length];
            stockLabels = new string[items.Length];
            requirements = new string[items.Length];
            // One reward label per objective, indexed by objective index.
            rewards = new string[rules.Objectives.Count];
            for (int i = 0; i < tools.Length; i++) tools[i] = new GUIContent();
            InitializeObjectives();
        }

        // Every on-screen panel rectangle as a pointer blocker. Keyboard shortcuts still
        // work under these; only pointer interaction on the world is blocked.
        public bool ContainsPointer(Vector2 screen)
        {
            // While pause, a panel or a tutorial modal is up, every pointer position is blocked.
            if (game.Pause.BlocksWorldInput || Panels.IsOpen || TutorialModalOpen) return true;
            if (ObjectivesContain(screen)) return true;
            if (UseMockup)
                return ContainsMockupPointer(screen);
            Vector2 design = new Vector2(screen.x / Scale, (Screen.height - screen.y) / Scale);
            // In the desktop view, only the tag (while shown) and tutorial surfaces block.
            if (game.View == FarmViewMode.Desktop)
                return TutorialContains(design) || (FarmUiSettings.DesktopTag && !desktopHidden && !desktopMinimized && DesktopTag.Contains(design));
            if (game.Input.Buildings.Contains(screen) || PlotMenu.Contains(screen)
                || Avatar.Contains(design) || Header.Contains(design) || ViewButton.Contains(design)
                || ClockArea.Contains(design) || Tabs.Contains(design) || FarmHudGeometry.Settings(Height, false).Contains(design)
                || (modeOpen && FallbackModePopover.Contains(design)) || Toolbar.Contains(design) || SeedSelector.Contains(design)
                || TutorialContains(design))
                return true;
            return false;
        }

        public void MessageText(string key, int count = 0) { AddMessage(key, null, count); }
        private void AddRaw(string text)
        {
            // Raw text is final when added and is never re-formatted on a language change.
            messages.Add(new Message { Key = "raw", Text = text, Revision = FarmText.Revision, Time = Time.unscaledTime });
            // At most four toasts are kept; the oldest is dropped first.
            if (messages.Count > 4)
                messages.RemoveAt(0);
        }
        private void AddMessage(string key, string item, int count)
        {
            // Revision stays -1, so the text is formatted at its first draw in the current
            // language.
            messages.Add(new Message { Key = key, Item = item, Count = count, Time = Time.unscaledTime });
            if (messages.Count > 4)
                messages.RemoveAt(0);
        }
        public void ConsumeEvents()
        {
            foreach (FarmEvent evt in game.Simulation.State.Events)
            {
                // Every event reaches audio, including kinds that show no message.
                game.Audio?.Event(evt);
                switch (evt.Kind)
                {
                    case "claim": AddMessage("message.claim", null, evt.Count); break;
                    case "objective": AddMessage("message.objective", evt.CropId, 0); break;
                    case "unlock": AddMessage("message.unlock", evt.CropId, 0); break;
                    case "stored": AddMessage("message.stored", evt.CropId, evt.Count); break;
                    case "weeds": MessageText("message.weeds"); break;
                    case "helper": MessageText("message.helper"); break;
                    case "no-beds": MessageText("message.no_beds"); break;
                    case "material": MessageText("message.material"); break;
                    case "felled": MessageText("message.felled"); break;
                    case "cleared": MessageText("message.cleared"); break;
                    case "weeded": MessageText("message.weeded"); break;
                    case "house-painted": AddRaw(evt.Text); break;
                    case "merchant-arrived": AddRaw(evt.Text); break;
                    case "merchant-left": AddRaw(evt.Text); break;
                    case "crow-gift":
                    case "bird-gift": AddRaw(evt.Text); break;
                    case "house-repaint-goal": MessageText("message.house_repaint_goal"); break;
                    case "fight": AddRaw(evt.Text); break;
                    case "brain-hut":
                    case "brain-campfire":
                    case "brain-table":
                    case "brain-field":
                    case "brain-path":
                    case "brain-land": AddRaw(evt.Text); break;
                    case "brain-quarry-shed":
                    case "brain-woodlot":
                    case "quarry-shed-yield": AddRaw(evt.Text); break;
                    // First-time goods are announced with their own text.
                    case "first-juice":
                    case "first-jam":
                    case "first-bread":
                    case "first-pie":
                    case "first-pond":
                    case "first-catch":
                    case "rare-fish":
                    case "brain-flower-lot":
                    case "first-honey":
                    case "first-petals":
                        AddRaw(evt.Text);
                        break;
                    default:
                        if (FarmMigration.IsAnnouncement(evt)) AddRaw(evt.Text);
                        break;
                }
            }
            // Cleared after the loop so each event is announced once and the list does not change
            // during the foreach.
            game.Simulation.State.Events.Clear();
            UpdateObjectives();
            // Expiry at 2.6 s equals MessageSeconds + MessageFade (2 + .6), the dwell and fade
            // passed to MessageAlpha in DrawMessages, so keep them together. The loop runs
            // backwards so removals do not skip entries.
            for (int i = messages.Count - 1; i >= 0; i--)
                if (Time.unscaledTime - messages[i].Time > 2.6f)
                    messages.RemoveAt(i);
        }

        void CacheLabels()
        {
            var sim = game.Simulation;
            var state = sim.State;
            bool language = revision != FarmText.Revision;
            if (language)
            {
                revision = FarmText.Revision;
                for (int i = 0; i < tools.Length; i++)
                {
                    tools[i].text = FarmText.Get(ToolKeys[i]);
                    tools[i].tooltip = FarmText.Get(ToolTips[i]);
                }
                for (int i = 0; i < rewards.Length; i++)
                {
                    var reward = sim.Rules.Objectives[i].Reward;
                    rewards[i] = FarmText.Format("economy.reward", reward.Coins);
                    if (reward.UnlockCrop != null)
                        rewards[i] += " · " + FarmText.Format("economy.seed_reward",
                            FarmText.Item(reward.UnlockCrop), reward.UnlockSeeds);
                    if (reward.AddHelper > 0)
                        rewards[i] += " · " + FarmText.Format("economy.helper_reward", reward.AddHelper);
                }
                for (int i = 0; i < scheduleLabels.Length; i++)
                {
                    var preset = sim.Rules.WorkSchedules[i];
                    scheduleLabels[i] = Ui.Content(FarmText.Get("schedule." + preset.Id) + "  "
                        + HourLabels[preset.StartHour] + "–" + HourLabels[preset.EndHour]);
                }
                // The popover is sized once per language change, never per drawn frame.
                popoverWidth = 350;
                foreach (string action in SettingsActions)
                    popoverWidth = Mathf.Max(popoverWidth, Ui.Label.CalcSize(Ui.Text(action)).x + 60);
                // The cap is applied after the 350 minimum, so on a narrow screen the width can
                // fall below 350.
                popoverWidth = Mathf.Min(popoverWidth, Width - 110);
            }
            for (int i = 0; i < items.Length; i++)
            {
                var item = items[i];
                int seedCount = sim.SeedCount(item.Id);
                bool isUnlocked = state.UnlockedCrops.Contains(item.Id);
                // The label is rebuilt only when one of its inputs changed. The objective check
                // compares against lastObjective before it is updated below.
                if (language || stockLabels[i] == null || produce[i] != state.Inventory[item.Id]
                    || seeds[i] != seedCount || unlocked[i] != isUnlocked || lastObjective != state.ObjectiveIndex)
                {
                    produce[i] = state.Inventory[item.Id];
                    seeds[i] = seedCount;
                    unlocked[i] = isUnlocked;
                    // A negative seed count means unlimited and shows as ∞. Only crops get the
                    // seed part, as in "name  4 / 12".
                    stockLabels[i] = FarmText.Item(item.Id) + "  " + produce[i] + (item is CropRules ? " / " + (seedCount < 0 ? "∞" : seedCount.ToString()) : "");
                    int needed;
                    // null when the current objective does not require the item, or when every
                    // objective is done.
                    requirements[i] = state.ObjectiveIndex < sim.Rules.Objectives.Count
                        && sim.Rules.Objectives[state.ObjectiveIndex].Require.TryGetValue(item.Id, out needed)
                        ? FarmText.Item(item.Id) + ": " + produce[i] + "/" + needed : null;
                }
            }
            if (language || lastObjective != state.ObjectiveIndex)
                objectiveTitle = state.ObjectiveIndex < sim.Rules.Objectives.Count
                    ? FarmText.Get("objective." + sim.Rules.Objectives[state.ObjectiveIndex].Id) : FarmText.Get("economy.complete");
            // Updated only after the item labels and the title have used the old value to detect a
            // change.
            lastObjective = state.ObjectiveIndex;
            string crop = game.Input.SelectedCrop;
            int count = sim.SeedCount(crop);
            if (language || selectedCrop != crop || selectedCount != count)
            {
                selectedCrop = crop;
                selectedCount = count;
                seed.text = FarmText.Item(crop) + "\n×" + (count < 0 ? "∞" : count.ToString());
                seed.tooltip = FarmText.Get("seed.tip");
            }
            seed.image = game.FarmView.CropIcons[crop];
            // The foreman noun stays in the data; only its display string is translated.
            string name = game.Cats.Appearance(0).Name;
            // A name equal to the untranslated source text of avatar.foreman is shown translated.
            // Any other name is shown as stored.
            avatarName = name == FarmText.Source("avatar.foreman") ? FarmText.Get("avatar.foreman") : name;
        }

        string selectedCrop;
        string avatarName;
        string objectiveTitle;
        readonly PauseMenu pauseMenu;
        bool desktopHidden, desktopMinimized, desktopHoverArmed;
        bool pauseWasOpen;

        public void Draw(FarmView view)
        {
            Ui.Build(GUI.skin);
            CacheLabels();
            Matrix4x4 previous = GUI.matrix;
            GUISkin previousSkin = GUI.skin;
            bool wasEnabled = GUI.enabled;
            // GUI's hotControl is a static that a closed window never clears, so release it
            // when the pause window closes.
            if (pauseWasOpen && !game.Pause.IsOpen) GUIUtility.hotControl = 0;
            // While a modal owns the screen, input events are hidden from the HUD below it.
            EventType pressLifecycle = Event.current.type;
            // Layout and Repaint still pass, so the HUD keeps drawing with matching controls in
            // both passes. Every other event becomes Ignore.
            bool suppressWorldPress = (game.Pause.IsOpen || Panels.IsOpen || TutorialModalOpen || game.Input.SuppressMenuClick)
                && pressLifecycle != EventType.Layout && pressLifecycle != EventType.Repaint;
            if (suppressWorldPress) Event.current.type = EventType.Ignore;
            // Combined with the caller's enabled state, so a disabled caller keeps the HUD
            // disabled.
            GUI.enabled = wasEnabled && !game.Pause.IsOpen && !Panels.IsOpen && !TutorialModalOpen;
            // The HUD is drawn in design units scaled by Scale, and every Rect below is in those
            // units.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one * Scale);
            GUI.skin = Ui.Skin;
            if (game.View == FarmViewMode.Desktop)
            {
                DrawDesktop();
                DrawDesktopTutorial();
            }
            else
            {
                // Order tags are whole-screen overlays drawn before the side chrome.
                view.DrawOrderTags(game.Simulation.State, game.CameraRig.Camera, Scale, Ui);
                if (game.Input.Labels)
                {
                    view.DrawPlanTags(game.CameraRig.Camera, Scale);
                    view.DrawLabels(game.Simulation.State, game.CameraRig.Camera, Scale);
                }
                // The plot popup is drawn after the HUD; while the pointer is over it, the HUD
                // below must not react to the same input event.
                EventType mouse = Event.current.type;
                // mousePosition is in scaled GUI units with y down, while PlotMenu.Contains takes
                // screen pixels with y up. Hence the × Scale and the flip.
                bool hoverSow = PlotMenu.IsOpen
                    && PlotMenu.Contains(new Vector2(Event.current.mousePosition.x * Scale, Screen.height - Event.current.mousePosition.y * Scale))
                    && (mouse == EventType.MouseDown || mouse == EventType.MouseUp || mouse == EventType.MouseDrag || mouse == EventType.ScrollWheel);
                if (hoverSow) Event.current.type = EventType.Ignore;
                // Mockup path replaces the fallback's raw-pixel calls entirely.
                if (UseMockup)
                    DrawMockupHud();
                else
                {
                    DrawAvatar();
                    DrawHeader();
                    DrawToolbar();
                }
                if (!UseMockup)
                {
                    DrawSide();
                    DrawObjectives(Width);
                    DrawMessages(Width);
                }
                if (!UseMockup) DrawTutorialFallback();
                game.Input.Buildings.DrawPalette();
                view.Buildings.DrawMaterials(game.CameraRig.Camera, Scale, Ui);
                // Restored before PlotMenu.Draw so the popup itself still receives the event.
                if (hoverSow) Event.current.type = mouse;
                PlotMenu.Draw();
                // Touch-fallback marker next to the pointer while the input flag is live.
                var mouse2 = Mouse.current;
                if (mouse2 != null && Time.unscaledTime < game.Input.NoUntil)
                {
                    // The pointer position is in screen pixels from the bottom-left. Dividing by
                    // Scale and flipping y puts the marker 12 units right of and below the
                    // pointer.
                    Vector2 position = ((Pointer)mouse2).position.ReadValue();
                    Color previousColor = GUI.color;
                    GUI.color = FarmUiSkin.Cancel;
                    GUI.Box(new Rect(position.x / Scale + 12, (Screen.height - position.y) / Scale + 12, 28, 28),
                        Ui.Content("×"), Ui.Round);
                    GUI.color = previousColor;
                }
            }
            if (!game.Pause.IsOpen && !Panels.IsOpen && !TutorialModalOpen)
                Ui.DrawHoverTip(Scale); // last HUD layer, before the GUI state is restored
            GUI.skin = previousSkin;
            GUI.matrix = previous;
            GUI.enabled = wasEnabled;
            // Restored after the HUD so the panel, tutorial modal and pause menu drawn below get
            // the real event.
            if (suppressWorldPress) Event.current.type = pressLifecycle;
            if (Panels.IsOpen)
            {
                Ui.ClearHover(); // a panel must never inherit the world hover's tip
                // Panels.Draw runs after GUI.matrix is restored, under the caller's matrix rather
                // than the HUD scale.
                Panels.Draw();
                if (!game.Pause.IsOpen && !TutorialModalOpen) Ui.DrawHoverTip(Scale);
            }
            DrawTutorialModal(); // after the panel, so the welcome / Mini is topmost
            if (game.Pause.IsOpen)
                pauseMenu.Draw(() => game.SetPause(false), game, true);
            // Recorded last so the next frame can tell that the pause window has just closed.
            pauseWasOpen = game.Pause.IsOpen;
        }

        void Portrait(Rect r)
        {
            GUI.Box(r, GUIContent.none, Ui.Round);
            DrawPortrait(new Rect(r.x + 5, r.y + 5, r.width - 10, r.height - 10), helperId: 0);
        }

        // The idle up-facing frame's head crop, tinted with the helper's fur and eye shift.
        internal void DrawPortrait(Rect inside, int helperId)
        {
            PaintedCatLibrary library = PaintedCatLibrary.LoadRuntime();
            PaintedCatClip clip = library?.Resolve("idle", CatFacing.Front);
            if (clip?.Sprites == null || clip.View != CatFacing.Front || clip.Anchors == null)
            {
                Ui.Icon(inside, Ui.Texture("Portraits/foreman"));
                return;
            }
            // Only Repaint draws. Other events return after the fallback check.
            if (Event.current.type != EventType.Repaint) return;
            // The material is created once and shared by every helper's portrait; only its
            // properties change per call.
            portraitMaterial = portraitMaterial ?? new Material(library.Material) { hideFlags = HideFlags.DontSave };
            portraitMaterial.color = Color.white;
            PaintedCatColors palette = PaintedCatPalette.ForCat(game.Cats.SeedFor(helperId), helperId == 0, game.Cats.Appearance(helperId));
            portraitMaterial.SetVector("_FurHSV", palette.Fur.Shift);
            portraitMaterial.SetVector("_EyeHSV", palette.Eyes.Shift);
            Sprite sprite = clip.Sprites[0];
            Texture2D atlas = sprite.texture;
            Rect crop = clip.HeadCrop(0);
            // The UVs are the sprite's atlas rect plus the head crop, divided by the atlas size. A
            // sprite at (512, 0) with a crop at (40, 80) sized 64, in a 1024 atlas, gives (.539,
            // .078, .0625, .0625).
            Rect portraitUv = new Rect((sprite.rect.x + crop.x) / atlas.width, (sprite.rect.y + crop.y) / atlas.height,
                crop.width / atlas.width, crop.height / atlas.height);
            portraitMaterial.SetFloat("_Portrait", 1f);
            portraitMaterial.SetVector("_PortraitUV", new Vector4(portraitUv.x, portraitUv.y, portraitUv.width, portraitUv.height));
            Graphics.DrawTexture(inside, atlas, portraitUv, 0, 0, 0, 0, Color.white, portraitMaterial);
        }

        // The same head crop as a flat single-colour silhouette.
        internal void DrawPortraitSilhouette(Rect inside, Color color)
        {
            PaintedCatClip clip = PaintedCatLibrary.LoadRuntime()?.Resolve("idle", CatFacing.Front);
            if (clip?.Sprites == null || clip.Anchors == null) return;
            Sprite sprite = clip.Sprites[0];
            Texture2D atlas = sprite.texture;
            Rect crop = clip.HeadCrop(0);
            MockupCanvas.DrawFlat(inside, atlas, new Rect((sprite.rect.x + crop.x) / atlas.width, (sprite.rect.y + crop.y) / atlas.height,
                crop.width / atlas.width, crop.height / atlas.height), color);
        }

        void DrawAvatar()
        {
            Rect r = Avatar;
            // The sway rotates only during Repaint, so other events hit-test the unrotated rects.
            // It swings ±0.6° and repeats about every 11.4 s. The saved matrix is restored at the
            // end.
            Matrix4x4 matrix = GUI.matrix;
            // A gentle sway of the avatar card.
            if (Event.current.type == EventType.Repaint)
                FarmUiSkin.RotateAround(Mathf.Sin(Time.unscaledTime * 0.55f) * .6f, r.center);
            Ui.PaperTag(r);
            Portrait(new Rect(r.x + 12, r.y + 32, 76, 76));
            DrawBeds(FarmHudGeometry.BedsChip(r, false));
            GUI.Label(new Rect(r.x + 98, r.y + 20, 175, 36), Ui.Content(avatarName), Ui.Title);
            Ui.Bar(new Rect(r.x + 98, r.y + 62, 188, 18), (float)(game.Simulation.Helper(0).Energy / game.Simulation.Rules.Helper.EnergyMax));
            // Sleeping outside hours, never refusing: the cat works again at open.
            if (!game.Simulation.State.WorkSchedule.Contains(game.Simulation.Clock))
                Ui.LabelKey(new Rect(r.x + 12, r.y + 150, 84, 42), "schedule.off_duty", true);
            var orders = game.Simulation.State.AvatarOrders;
            Ui.LabelText(new Rect(r.x + 98, r.y + 86, 194, 43), orders.Count == 0 ? FarmText.Get("avatar.no_orders") : OrderName(orders[0].Kind), false);
            // There are three slots, so orders past the third are not shown.
            for (int i = 0; i < 3; i++)
            {
                Rect slot = new Rect(r.x + 100 + i * 57, r.y + 134, 46, 46);
                GUI.Box(slot, GUIContent.none, Ui.Round);
                if (i < orders.Count)
                {
                    Texture2D art = Ui.Texture(OrderTexture(orders[i]));
                    if (art != null) Ui.Icon(new Rect(slot.x + 6, slot.y + 6, 34, 34), art);
                    else Ui.LabelText(slot, OrderIcon(orders[i].Kind), true);
                }
            }
            // Cancel is disabled while there are no orders.
            GUI.enabled = GUI.enabled && orders.Count > 0;
            Rect cancel = new Rect(r.xMax - 34, r.y + 8, 24, 24);
            if (FarmAudio.Button(GUI.Button(cancel, GUIContent.none, Ui.Round)))
                game.Simulation.CancelLastOrder();
            Ui.Icon(cancel, Ui.Texture("Kit/close"));
            // This resets to the modal-based state rather than to the value before this method.
            GUI.enabled = !game.Pause.IsOpen && !Panels.IsOpen && !TutorialModalOpen;
            GUI.matrix = matrix;
            Ui.HoverTip(cancel, "avatar.cancel_last");
        }

        void DrawDesktop()
        {
            if (UseMockup)
            {
                DrawMockupDesktop();
                return;
            }
            bool wallpaper = WallpaperOn;
            if (!FarmUiSettings.DesktopTag && !wallpaper) return;
            Rect r = WallpaperTag;
            if (!wallpaper)
            {
                bool hovered = r.Contains(Event.current.mousePosition);
                // Minimize and close disarm hover. The pointer must leave the tag once before
                // hovering brings it back, so the tag does not reopen under the pointer that just
                // clicked.
                if (!hovered) desktopHoverArmed = true;
                if (hovered && desktopHoverArmed) { desktopHidden = false; desktopMinimized = false; }
                if (desktopHidden || desktopMinimized) return;
            }
            Ui.PaperTag(r);
            Portrait(new Rect(r.x + 16, r.y + 50, 102, 102));
            GUI.Label(new Rect(r.x + 128, r.y + 26, 190, 36), Ui.Content(avatarName), Ui.Title);
            Ui.Bar(new Rect(r.x + 128, r.y + 70, 235, 20), (float)(game.Simulation.Helper(0).Energy / game.Simulation.Rules.Helper.EnergyMax));
            // Coins sit below the work bar.
            GUIContent coins = Ui.Number(game.Simulation.State.Coins);
            float coinWidth = Ui.Label.CalcSize(coins).x;
            float coinX = r.x + 128 + (199 - coinWidth) * .5f;
            Ui.Icon(new Rect(coinX, r.y + 102, 32, 32), Ui.Texture("Icons/res_coin"));
            GUI.Label(new Rect(coinX + 36, r.y + 102, coinWidth + 4, 32), coins, Ui.Label);
            if (!game.Simulation.State.WorkSchedule.Contains(game.Simulation.Clock))
                Ui.LabelKey(new Rect(r.x + 16, r.y + 155, 104, 48), "schedule.off_duty", true);
            if (wallpaper)
            {
                if (Ui.ActionKey(new Rect(r.x + 126, r.y + 151, 246, 42), "avatar.back_to_game", true, false))
                    game.Wallpaper.RequestReturn();
                return;
            }
            if (Ui.ActionKey(new Rect(r.x + 126, r.y + 151, 246, 42), "avatar.open_farm", true, false))
                game.SetView(FarmViewMode.Game, false);
            if (FarmAudio.Button(GUI.Button(new Rect(r.xMax - 70, r.y + 13, 27, 27), Ui.Content("−"), Ui.Round)))
            { desktopMinimized = true; desktopHoverArmed = false; }
            if (FarmAudio.Button(GUI.Button(new Rect(r.xMax - 36, r.y + 13, 27, 27), Ui.Content("×"), Ui.Round)))
            { desktopHidden = true; desktopHoverArmed = false; }
            Ui.HoverTip(new Rect(r.xMax - 70, r.y + 13, 27, 27), "common.minimize");
            Ui.HoverTip(new Rect(r.xMax - 36, r.y + 13, 27, 27), "common.close");
        }

        void DrawHeader()
        {
            Rect r = Header;
            Ui.Ribbon(new Rect(r.x, r.y, 440, 62));
            float section = 85.5f;
            for (int i = 0; i < 4; i++)
            {
                // Each value is measured from the text actually drawn.
                resourceText[i] = Ui.Number(i == 0 ? game.Simulation.State.Coins : game.Simulation.State.Inventory[ResourceIds[i]]);
                resourceWidth[i] = Ui.Label.CalcSize(resourceText[i]).x;
                float itemWidth = 42 + resourceWidth[i];
                // Four 85.5-wide sections start at r.x + 30, and each icon-plus-text group (42 +
                // text width) is centred in its own. With text 30 wide, x = r.x + 30 + 85.5 i +
                // 6.75.
                float x = r.x + 30 + section * i + (section - itemWidth) * .5f;
                Ui.Icon(new Rect(x, r.y + 12, 34, 34), Ui.Texture(ResourceIcons[i]));
                GUI.Label(new Rect(x + 42, r.y + 15, resourceWidth[i] + 4, 30), resourceText[i], Ui.Label);
            }
            DrawViewButton(ViewButton);
            DrawClock(Width);
        }
        // Enters wallpaper mode where available, otherwise switches to the desktop view.
        void DrawViewButton(Rect view)
        {
            Texture2D parchment = WallpaperAvailable ? Ui.Texture("V02/Icons/desktop_mode") : null;
            Texture2D icon = parchment ?? Ui.Texture("Icons/view_desktop");
            // With art, the button is invisible and the icon is drawn over it. Without art, it is
            // a round button labelled V.
            bool pressed = FarmAudio.Button(GUI.Button(view, icon != null ? GUIContent.none : Ui.Content("V"),
                icon != null ? GUIStyle.none : Ui.Round));
            if (icon != null) Ui.Icon(view, icon);
            Ui.HoverTip(view, WallpaperAvailable ? "wallpaper.enter_tooltip" : "menu.desktop_view");
            if (!pressed) return;
            if (WallpaperAvailable) game.Wallpaper.RequestEnter();
            else game.SetView(FarmViewMode.Desktop, false);
        }

        void DrawBeds(Rect chip)
        {
            var sim = game.Simulation;
            // The icon is a square with the chip's height, and the count fills the rest.
            Ui.Icon(new Rect(chip.x, chip.y, chip.height, chip.height), Ui.Texture("Icons/homes"));
            Ui.FittedText(new Rect(chip.x + chip.height + 2, chip.y, chip.width - chip.height - 2, chip.height),
                FarmText.Format("homes.count", sim.State.Helpers.Count, sim.Beds), 18, FarmUiSkin.Ink, TextAnchor.MiddleCenter, false, 1);
            Ui.Hover(chip, FarmPanelModel.Beds(sim));
        }

        void DrawClock(float width, float screenWidth = 0)
        {
            // A rotating disc on a fixed frame: the disc turns as the day progresses,
            // in 0.5-degree steps.
            int seasonIndex = (int)game.Seasons.Current;
            var clockNow = game.Simulation.Clock;
            int minuteOfDay = clockNow.Hour * 60 + clockNow.Minute;
            // The badge is re-formatted only when the day, the minute or the language changes.
            if (badgeDay != clockNow.DayIndex || badgeMinute != minuteOfDay || badgeRevision != FarmText.Revision)
            {
                badgeDay = clockNow.DayIndex;
                badgeMinute = minuteOfDay;
                badgeRevision = FarmText.Revision;
                dayBadge.text = FarmText.Format("time.day_clock", clockNow.DayIndex, clockNow.Hour, clockNow.Minute);
            }
            Rect r = ClockRect(width);
            Texture2D disc = Ui.Texture("Kit/clock_disc");
            Texture2D frame = Ui.Texture("Kit/clock_frame");
            // The weather kind indexes WeatherIcons and WeatherFallbacks, so both need one entry
            // per kind, in the kind's order.
            int weather = (int)game.Simulation.Weather.Kind;
            // The weather icon sits beside the clock, clear of the season ring in the mockup.
            Rect weatherRect = UseMockup ? new Rect(r.x - SeasonRingWidth - 44, r.y + 4, 40, 40) : new Rect(r.x - 32, r.y + 4, 40, 40);
            Texture2D weatherIcon = Ui.Texture(WeatherIcons[weather]);
            if (weatherIcon != null) Ui.Icon(weatherRect, weatherIcon);
            else GUI.Label(weatherRect, Ui.Content(WeatherFallbacks[weather]), Ui.Center);
            if (disc != null && frame != null)
            {
                if (Event.current.type == EventType.Repaint)
                {
                    Matrix4x4 matrix = GUI.matrix;
                    // Only Repaint rotates. The finally restores the matrix even if drawing
                    // throws.
                    try { FarmUiSkin.RotateAround(ClockAngle(clockNow.HourOfDay), r.center); Ui.Icon(r, disc); }
                    finally { GUI.matrix = matrix; }
                }
                Ui.Icon(r, frame);
                // The mockup paints a season ring around the clock.
                if (UseMockup)
                    DrawSeasonRing(r);
            }
            else
            {
                GUI.Box(r, GUIContent.none, Ui.Round);
                Texture2D icon = Ui.Texture(clockNow.IsNight ? "Icons/night" : "Icons/season_summer");
                if (icon != null) Ui.Icon(new Rect(r.x + 26, r.y + 26, 60, 60), icon);
                else GUI.Label(r, Ui.Content(clockNow.IsNight ? "☾" : "☀"), Ui.CompactLabel);
            }
            // The note carries the season glyph only when it is wide enough.
            Rect note = FarmHudGeometry.ClockNote(width, screenWidth);
            Ui.PaperNote(note);
            bool noteHasIcon = note.width >= 200;
            // Without room for the glyph, the season tooltip covers the clock grown by the ring
            // width on every side. 40 is twice SeasonRingWidth.
            Rect glyph = noteHasIcon ? new Rect(note.x + 10, note.y + 7, 28, 28) : new Rect(r.x - SeasonRingWidth, r.y - SeasonRingWidth, r.width + 40, r.height + 40);
            // The season index follows SeasonKeys and SeasonIcons: spring, summer, autumn, winter.
            if (noteHasIcon) Ui.Icon(glyph, Ui.Texture(SeasonIcons[seasonIndex]));
            Ui.HoverTip(glyph, SeasonKeys[seasonIndex]);
            // The inset applies on both sides, keeping the text centred in the note.
            float textInset = noteHasIcon ? 42 : 12;
            Ui.FittedText(new Rect(note.x + textInset, note.y + 6, note.width - textInset * 2, note.height - 12),
                dayBadge.text, 18, FarmUiSkin.Ink, TextAnchor.MiddleCenter, false, 1);
        }

        // Clockwise disc angle at a 0.5° cadence.
        public static float ClockAngle(double hour)
        {
            // % keeps the sign of a negative hour, hence the +24. Hour -13 gives -1, which becomes
            // 23, or 345°.
            double sinceNoon = (hour + 12.0) % 24.0;
            if (sinceNoon < 0) sinceNoon += 24;
            // 15° per hour with noon at 0. Hour 0 gives 180°; hour 6.01 gives 270.15, which snaps
            // to 270. Mathf.Round sends exact halves to the even integer.
            return Mathf.Round((float)(sinceNoon * 15.0) / ClockStepDegrees) * ClockStepDegrees;
        }

        void DrawToolbar()
        {
            Rect r = Toolbar;
            Ui.PaperPanel(r);
            for (int i = 0; i < tools.Length; i++)
                if (Ui.ToolButton(new Rect(r.x + 30 + i * 94, r.y + 6, 84, 78),
                    Ui.Texture(ToolIcons[i]), tools[i], game.Input.Tool == ToolAt(i), false))
                    game.Input.Tool = ToolAt(i);
            r = SeedSelector;
            Ui.PaperPanel(r);
            if (Ui.KeyCap(new Rect(r.x + 5, r.y + 36, 30, 34), "Q")) game.Input.CycleSeed(-1);
            Ui.Icon(new Rect(r.x + 36, r.y + 16, 57, 70), Ui.Texture("Icons/seed_packet"));
            Ui.Icon(new Rect(r.x + 48, r.y + 40, 32, 32), seed.image);
            Texture content = seed.image;
            // The image is removed while the label draws so only the text shows there, since the
            // icon is drawn above. It is restored straight after.
            seed.image = null;
            GUI.Label(new Rect(r.x + 94, r.y + 14, 100, 76), seed, Ui.Center);
            Ui.Hover(new Rect(r.x + 94, r.y + 14, 100, 76), seed.tooltip);
            seed.image = content;
            if (Ui.KeyCap(new Rect(r.xMax - 35, r.y + 36, 30, 34), "E")) game.Input.CycleSeed(1);
        }

        // Mode disclosure and the settings popup are persistent UI.
        void DrawSide()
        {
            if (Ui.ToolButton(FarmHudGeometry.Settings(Height, false), Ui.Texture(TabIcons[0]), Ui.Text(TabKeys[0]), false, false))
            { modeOpen = false; game.SetPause(true); }
            // Tab 0 opens the merchant, 1 toggles the mode popover, 2 opens the schedule and 3 the
            // album.
            for (int i = 0; i < 4; i++)
            {
                var tab = FarmHudGeometry.FallbackTab(i);
                Texture2D texture = Ui.Texture(i == 2 ? "V02/Icons/tab_schedule" : i == 1 ? ModeIcons[(int)game.Simulation.State.WorkMode] : i == 0 ? TabIcons[1] : "V02/Icons/Stickers/first_carrot");
                string tip = i == 2 ? "schedule.title" : i == 1 ? TabKeys[2] : i == 0 ? TabKeys[1] : "album.title";
                if (Ui.ToolButton(tab, texture, Ui.Text(tip), i == 1 && modeOpen, false))
                {
                    if (i == 1) modeOpen = !modeOpen;
                    else { modeOpen = false; if (i == 0) Panels.OpenMerchant(); else if (i == 2) Panels.OpenSchedule(); else Panels.OpenAlbum(); }
                }
            }
            if (!modeOpen) return;
            Rect popup = FallbackModePopover;
            Ui.PaperPanel(popup);
            // Choosing a mode also closes the popover.
            for (int i = 0; i < ModeKeys.Length; i++)
                if (Ui.ToolButton(new Rect(popup.x + 8, popup.y + 8 + i * 54, popup.width - 16, 50),
                    Ui.Texture(ModeIcons[i]), Ui.Text(ModeKeys[i]), (int)game.Simulation.State.WorkMode == i, false))
                { game.Simulation.SetWorkMode((WorkMode)i); modeOpen = false; }
        }

        Rect FallbackModePopover { get { return new Rect(86, FarmHudGeometry.FallbackTab(1).y, 220, 178); } }

        void DrawEconomy(float w)
        {
            var sim = game.Simulation;
            var state = sim.State;
            float y = 4f, h = FarmUiSkin.LineHeight;
            Ui.LabelKey(new Rect(4, y, w, h), "res.coins", false);
            GUI.Label(new Rect(w - 90, y, 90, h), Ui.Number(state.Coins));
            y += h + 8;
            Ui.LabelText(new Rect(4, y, w, h * 2), FarmPanelModel.Beds(sim), false);
            y += h * 2 + 8;
            Ui.LabelKey(new Rect(4, y, w, h * 3), "economy.stock_tip", false);
            y += h * 3 + 8;
            for (int i = 0; i < items.Length; i++)
            {
                // Hidden while the item is locked and has no produce and no seeds.
                if (!unlocked[i] && produce[i] == 0 && seeds[i] == 0) continue;
                if (items[i] is CropRules) Ui.Icon(new Rect(4, y, 26, 26), game.FarmView.CropIcons[items[i].Id]);
                Ui.LabelText(new Rect(34, y, w - 30, h), stockLabels[i], false);
                y += h + 4;
                if (produce[i] <= 0) continue;
                // Sell buttons appear only for items in stock. With the market closed, the item is
                // marked for sale instead of sold.
                if (Ui.ActionKey(new Rect(4, y, w * .48f, 34), "economy.sell_one", false, false))
                    if (sim.MarketOpen) sim.Sell(items[i].Id, 1, false);
                    else sim.MarkForSale(items[i].Id, 1, false);
                if (Ui.ActionKey(new Rect(w * .51f, y, w * .48f, 34), "economy.sell_all", false, false))
                    if (sim.MarketOpen) sim.Sell(items[i].Id, int.MaxValue, false);
                    else sim.MarkForSale(items[i].Id, 1, true);
                y += 40;
            }
            y += 16;
            Ui.LabelText(new Rect(4, y, w, h * 2), objectiveTitle, false);
            y += h * 2 + 4;
            if (state.ObjectiveIndex >= sim.Rules.Objectives.Count) return;
            for (int i = 0; i < requirements.Length; i++)
            {
                if (requirements[i] == null) continue;
                string id = items[i].Id;
                float indent = 4;
                if (sim.Rules.AnimalsEnabled) { Ui.Icon(new Rect(4, y, 26, 26), RequirementIcon(id)); indent = 34; }
                Ui.LabelText(new Rect(indent, y, sim.Rules.AnimalsEnabled ? w - 30 : w, h), requirements[i], false);
                y += h + 2;
            }
            // The reward index is the objective index; the return above keeps it in range.
            float rewardHeight = Ui.Label.CalcHeight(Ui.Content(rewards[state.ObjectiveIndex]), w) + 12;
            Ui.LabelText(new Rect(4, y, w, rewardHeight), rewards[state.ObjectiveIndex], false);
            y += rewardHeight + 4;
            GUI.enabled = sim.CanCompleteObjective();
            if (Ui.ActionKey(new Rect(4, y, w, 38), "economy.deliver", true, false)) sim.TryCompleteObjective();
            GUI.enabled = true;
        }

        Texture2D RequirementIcon(string id)
        {
            // Crops use the crop icon. Other goods try the painted prop sprite, then the icon
            // resource, otherwise null.
            if (game.Simulation.Rules.Crop(id) != null) return game.FarmView.CropIcons[id];
            string icon = FarmPanelModel.RequirementIconKey(game.Simulation.Rules, id);
            Sprite good = PaintedPropLibrary.LoadRuntime()?.Good(id)?.Sprite;
            return good?.texture ?? (icon != null ? Resources.Load<Texture2D>(icon) : null);
        }

        void DrawMessages(float width)
        {
            if (game.Pause.IsOpen || Panels.IsOpen || TutorialModalOpen) return;
            int row = 0;
            // Messages stack below the clock note and, when shown, the objective card.
            Rect note = FarmHudGeometry.ClockNote(width, 0);
            // Extended to the objective card's bottom so toasts start below it.
            if (ObjectiveVisible) note.yMax = ObjectiveBounds(width).yMax;
            // With the Build tool the messages keep clear of the building palette.
            float paletteRight = 0;
            if (game.Input.Tool == FarmTool.Build)
            {
                // The mockup uses the 1920×1080 canvas fit, while the fallback uses Scale and no
                // offset.
                float scale = UseMockup ? MockupCanvas.ScaleFor(Screen.width, Screen.height, 1920f, 1080f) : Scale;
                float originX = UseMockup ? MockupCanvas.OffsetFor(Screen.width, Screen.height, 1920f, 1080f).x : 0;
                paletteRight = FarmHudGeometry.BuildPaletteRight(Screen.width, Scale, scale, originX);
            }
            // The season notice takes the first slot while it lasts.
            if (Time.unscaledTime < game.Seasons.NoticeUntil)
                DrawMessage(FarmHudGeometry.MessageRect(width, note, row++, paletteRight), game.Seasons.Notice);
            foreach (var message in messages)
            {
                // Keyed messages are re-formatted once per language revision, and each key picks
                // its own arguments.
                if (message.Revision != FarmText.Revision && message.Key != "raw") message.Text = message.Key == "message.claim" || message.Key == "hud.land"
                    ? FarmText.Format(message.Key, message.Count) : message.Key == "message.stored"
                    ? FarmText.Format(message.Key, message.Count, FarmText.Item(message.Item)) : message.Key == "message.unlock"
                    ? FarmText.Format(message.Key, FarmText.Item(message.Item)) : message.Key == "message.objective"
                    ? FarmText.Format(message.Key, FarmText.Get("objective." + message.Item))
                    : FarmText.Get(message.Key);
                if (message.Key != "raw") message.Revision = FarmText.Revision;
                Color previous = GUI.color;
                // The fade multiplies the current alpha rather than replacing it.
                GUI.color = new Color(previous.r, previous.g, previous.b,
                    previous.a * FarmHudGeometry.MessageAlpha(Time.unscaledTime - message.Time, MessageSeconds, MessageFade));
                DrawMessage(FarmHudGeometry.MessageRect(width, note, row++, paletteRight), message.Text);
                GUI.color = previous;
            }
        }

        // How long the card dwells before it starts to go, and how long the fade takes.
        const float MessageSeconds = 2, MessageFade = .6f;

        // The sticky note, sized to the words and clamped back inside the panel.
        GUIStyle messageStyle;
        void DrawMessage(Rect r, string text)
        {
            // The style is created once; its font is reassigned on every call so the current
            // Ui.Font is used.
            messageStyle = messageStyle ?? new GUIStyle(GUIStyle.none) { fontSize = 18, wordWrap = false };
            messageStyle.font = Ui.Font;
            // The width is measured unwrapped at 18, and FitMessage then sizes the note to it.
            r = FarmHudGeometry.FitMessage(r, messageStyle.CalcSize(Ui.Content(text)).x);
            Ui.PaperNote(r);
            Ui.FittedText(FarmHudGeometry.Inset(r, 12, 6),
                text, 18, FarmUiSkin.Ink, TextAnchor.MiddleCenter, true, 1);
        }

        /// <summary>
        /// Releases the cached textures and materials.
        /// </summary>
        public void Dispose()
        {
            DisposeSeasonRing();
            PlotMenu.Dispose();
            Panels.Dispose();
            Ui.Dispose();
            if (portraitMaterial != null) GreyboxMaterials.Release(portraitMaterial);
            if (selectionMaterial != null) GreyboxMaterials.Release(selectionMaterial);
        }

        // ----- tutorial Mini-tips --------------
        // A fired Mini tip dims the farm and shows its tips panel until the player
        // understands (+ optional never-again). A Mini is never issued on top of the welcome modal.
        string activeMini;
        bool miniNeverAgain;

        internal void RequestMini(string id)
        {
            // Only one Mini shows at a time. A request while one is showing, or while the welcome
            // is open, is dropped, not queued.
            if (activeMini != null || WelcomeOpen || !FarmTutorial.ShouldShowMini(TutorialFarmState, id)) return;
            activeMini = id;
            // The never-again checkbox starts unchecked for every Mini.
            miniNeverAgain = false;
        }

        // Understood / Close closes just that page; the remaining Minis stay eligible.
        internal void DismissActiveMini(bool neverAgain = false)
        {
            if (activeMini == null) return;
            FarmTutorial.DismissMini(TutorialFarmState, activeMini, neverAgain);
            activeMini = null;
        }

        void DrawMiniTutorial()
        {
            if (!FullGameTutorials || WelcomeOpen || activeMini == null) return;
            var def = FarmTutorial.Mini(activeMini);
            // A Mini id without a definition closes quietly.
            if (def == null) { activeMini = null; return; }
            var canvas = TutorialCanvas;
            canvas.Begin("System");
            try
            {
            MockupLayout l = canvas.Layout;
            // Returning here still ends the canvas through the finally below.
            if (l.TipDiscs == null || l.Checkbox == null) return;

            canvas.Dim(.35f);
            canvas.Piece("panel");
            Rect panelRect = l.Piece("panel").Rect;
            float cx = panelRect.center.x;

            MockupText title = l.Text("title");
            string titleText = FarmText.Get(def.TitleKey);
            canvas.Text(new MockupText { Cx = cx, Cy = title.Cy, Left = cx - title.MaxWidth * .5f, MaxWidth = title.MaxWidth,
                Align = "center", Color = title.Color, Shadow = title.Shadow, Size = title.Size, MinimumSize = title.MinimumSize }, titleText);
            // Heading decoration, drawn natively around the heading.
            Texture2D leaf = canvas.Texture("title_leaf");
            if (leaf != null && Event.current.type == EventType.Repaint)
            {
                float halfWidth = canvas.TextWidth("title", titleText) * .5f, gap = 14f;
                Rect right = new Rect(cx + halfWidth + gap, title.Cy - leaf.height * .5f, leaf.width, leaf.height);
                Rect left = new Rect(cx - halfWidth - gap - leaf.width, right.y, leaf.width, leaf.height);
                MockupCanvas.Draw(right, leaf);
                // The left leaf uses a UV rect starting at 1 with width -1, a horizontal mirror of
                // the right one.
                GUI.DrawTextureWithTexCoords(left, leaf, new Rect(1, 0, -1, 1));
            }

            // ---- measure first: every caption shares one size ------------------
            string[] captions = new string[l.TipDiscs.Length];
            int tipSize = l.Text("tip1").Size;
            // def.Tips must have at least as many entries as the layout has tip discs.
            for (int i = 0; i < l.TipDiscs.Length; i++)
            {
                captions[i] = FarmText.Get(def.Tips[i].Key);
                MockupText slot = l.Text("tip" + (i + 1));
                // The lambda reads captions[i] only while ShrinkToFitHeight runs in this
                // iteration. The for variable is shared across iterations, so the delegate must
                // not be kept for later.
                tipSize = Mathf.Min(tipSize, MockupCanvas.ShrinkToFitHeight(slot.Size, 24,
                    slot.Size * 2.6f, s => canvas.WrappedHeight(captions[i], s, slot.MaxWidth)));
            }

            float badgeBottom = 0;
            foreach (var tip in l.TipDiscs) badgeBottom = Mathf.Max(badgeBottom, tip.Cy + tip.R);
            // Captions start 10 below the lowest badge. captionBottom takes the tallest caption,
            // so every caption box shares one height.
            float captionTop = badgeBottom + 10f;
            float captionBottom = captionTop;
            for (int i = 0; i < l.TipDiscs.Length; i++)
                captionBottom = Mathf.Max(captionBottom, captionTop + canvas.WrappedHeight(captions[i], tipSize, l.Text("tip" + (i + 1)).MaxWidth));

            // ---- then the badges ---------------------------------------------------------
            for (int i = 0; i < l.TipDiscs.Length; i++)
            {
                MockupTipDisc tip = l.TipDiscs[i];
                canvas.Piece(tip.Id);
                Texture2D glyph = Ui.Texture("Tutorial/System/icons/tip_" + def.Tips[i].IconId.ToString("00"));
                float dim = tip.R * 1.639f;
                Ui.Icon(new Rect(tip.Cx - dim * .5f, tip.Cy - dim * .5f, dim, dim), glyph);
                MockupText tipStyle = l.Text("tip" + (i + 1));
                canvas.TextWrapped(new Rect(tip.Cx - tipStyle.MaxWidth * .5f, captionTop,
                    tipStyle.MaxWidth, captionBottom - captionTop + 4f), captions[i], tipSize,
                    tipStyle.Color, tipStyle.Shadow, TextAnchor.UpperCenter);
            }

            // OK, with its centred label, then the optional never-again checkbox.
            MockupPiece okPiece = l.Piece("button");
            // OK moves down below the captions, 12 under the tallest, when they run past its
            // layout position.
            Rect ok = new Rect(cx - okPiece.W * .5f, Mathf.Max(okPiece.Y, captionBottom + 12f), okPiece.W, okPiece.H);
            Rect okFace = new Rect(ok.x + 6, ok.y + 6, ok.width - 12, ok.height - 12);
            if (canvas.Button(okFace, ok, "button")) DismissActiveMini(miniNeverAgain);
            MockupText okLabel = l.Text("button");
            // The label keeps its layout offset from the button centre when the button moves.
            canvas.Text(new MockupText { Cx = cx, Cy = ok.center.y + (okLabel.Cy - okPiece.Rect.center.y), Left = ok.x, MaxWidth = okLabel.MaxWidth,
                Align = "center", Color = okLabel.Color, Shadow = okLabel.Shadow, Size = okLabel.Size }, FarmText.Get("tutorial.mini.understood"));

            string caption = FarmText.Get("tutorial.mini.never_again");
            MockupText captionStyle = l.Text("checkbox_label");
            int captionSize = ShrinkMiniCaption(caption, captionStyle.Size, captionStyle.MaxWidth);
            // ShrinkMiniCaption leaves the style at whatever size its search tried last, so the
            // chosen size is set again before measuring. The measure also relies on
            // miniCaptionContent still holding this caption.
            miniCaptionStyle.fontSize = captionSize;
            float captionWidth = miniCaptionStyle.CalcSize(miniCaptionContent).x;
            MockupPiece slotPiece = l.Piece("checkbox_empty");
            // The checkbox, a 14-unit gap and the caption are centred together on the panel.
            float captionLeft = cx - (slotPiece.W + 14f + captionWidth) * .5f;
            float captionY = ok.yMax + 6f + slotPiece.H * .5f;
            Rect checkbox = new Rect(captionLeft, captionY - slotPiece.H * .5f, slotPiece.W, slotPiece.H);
            // Toggling only stores the choice. It takes effect when OK dismisses the Mini.
            if (canvas.Button(checkbox, checkbox, null)) miniNeverAgain = !miniNeverAgain;
            MockupCanvas.Draw(checkbox, canvas.Texture(miniNeverAgain ? "checkbox_checked" : "checkbox_empty"));
            canvas.Text(new MockupText { Cx = captionStyle.Cx, Cy = captionY, Left = checkbox.xMax + 14f, MaxWidth = captionStyle.MaxWidth,
                Align = "left", Color = captionStyle.Color, Shadow = captionStyle.Shadow, Size = captionSize }, caption);
            } finally { canvas.End(); }
        }

        readonly GUIContent miniCaptionContent = new GUIContent();
        GUIStyle miniCaptionStyle;
        int ShrinkMiniCaption(string text, int size, float maxWidth)
        {
            if (miniCaptionStyle == null) miniCaptionStyle = new GUIStyle(GUIStyle.none) { wordWrap = false };
            miniCaptionStyle.font = Ui.Font;
            miniCaptionContent.text = text;
            // The probe writes fontSize on the shared style, so callers must set the final size
            // themselves.
            return MockupCanvas.ShrinkToFit(size, maxWidth, s => { miniCaptionStyle.fontSize = s; return miniCaptionStyle.CalcSize(miniCaptionContent).x; });
        }

        // ----- mockup proportional layout ---------------------------------------
        MockupCanvas hudCanvas;
        bool? useMockup;
        bool modeVisible;

        // Opening or closing the mode popover plays the panel sound.
        bool modeOpen
        {
            get { return modeVisible; }
            set
            {
                // The sound plays only on a real change, so closing an already closed popover is
                // silent.
                if (modeVisible != value) FarmAudio.Panel(value);
                modeVisible = value;
            }
        }

        internal MockupCanvas HudCanvas
        {
            get { return hudCanvas ?? (hudCanvas = new MockupCanvas(Ui, "V02")); }
        }

        internal MockupLayout HudLayout { get { return HudCanvas.Load("Hud"); } }

        // The mockup HUD is used only when its art pack is present.
        internal bool UseMockup
        {
            get
            {
                // Decided once on first access and kept for the life of this HUD. Art that appears
                // later is not picked up.
                if (!useMockup.HasValue)
                    useMockup = FarmHudGeometry.CanUsePack(HudLayout, id => Ui.Texture("V02/Hud/" + id) != null);
                return useMockup.Value;
            }
        }

        static Rect Circle(MockupCircle c) { return FarmHudGeometry.Circle(c.Cx, c.Cy, c.R); }

        Rect MockupViewButton { get { return new Rect(ClockRect(MockupClockWidth).xMax - 22, 12, 54, 54); } }

        // The tab column slides left out of view when hidden.
        float TabsShift { get { return -(1f - Mathf.Clamp01(tabsSlide < 0 ? (FarmUiSettings.TabsOpen ? 1f : 0)
            : tabsSlide)) * (HudLayout.Piece("tabs").Rect.xMax + 24); } }
        Rect TabsArrow
        {
            get
            {
                var avatar = HudLayout.Piece("avatar").Rect;
                // Closed, the arrow sits on the avatar card level with tab 1. Its x offset scales
                // with the avatar's drawn width.
                if (!FarmUiSettings.TabsOpen) return new Rect(avatar.x + 39.5f * (avatar.width / 446f) - 29, FarmHudGeometry.Tab(HudLayout, 1).center.y - 29, 58, 58);
                var tabs = HudLayout.Piece("tabs").Rect;
                // Open, the arrow sits 12 below tab 3 and moves with the sliding tabs.
                return new Rect(tabs.center.x - 29 + TabsShift, FarmHudGeometry.Tab(HudLayout, 3).yMax + 12, 58, 58);
            }
        }
        float MockupClockWidth { get { return HudLayout.Width + 32; } }

        Rect MockupModePopover { get { return FarmHudGeometry.Move(HudLayout.Piece("mode_popover").Rect, FarmHudGeometry.ModeShift(HudLayout)); } }

        internal Vector2 HudPoint(Vector2 screen)
        {
            return FarmHudGeometry.DesignPoint(screen, Screen.width, Screen.height);
        }

        // The share of the screen left free by the HUD, as a fraction of its size.
        internal Vector2 FreeAreaScreenFraction()
        {
            if (!UseMockup) return new Vector2(.5f, .5f);
            Rect? step = StepOpen ? StepBubbleRect() : (Rect?)null;
            return FarmHudGeometry.FreeAreaScreenFraction(HudLayout, Screen.width, Screen.height, step);
        }

        bool ContainsMockupPointer(Vector2 screen)
        {
            var l = HudLayout;
            Vector2 p = HudPoint(screen);
            if (game.View == FarmViewMode.Desktop)
                return TutorialContains(p) || (FarmUiSettings.DesktopTag && !desktopHidden && !desktopMinimized && l.Desktop.Tag.Rect.Contains(p));
            if (game.Input.Buildings.Contains(screen) || PlotMenu.Contains(screen) || TutorialContains(p)) return true;
            foreach (string piece in new[] { "avatar", "seed_card" })
                if (l.Piece(piece).Rect.Contains(p)) return true;
            if (FarmHudGeometry.Move(l.Piece("tabs").Rect, new Vector2(TabsShift, 0)).Contains(p) || TabsArrow.Contains(p))
                return true;
            // The toolbar shifts when its arrow retracts it, so it is hit-tested where it is drawn.
            if (FarmHudGeometry.Move(l.Piece("toolbar").Rect, new Vector2(0, ToolbarDrop)).Contains(p) || ToolbarArrow.Contains(p)) return true;
            if (FarmHudGeometry.Move(Circle(l.LandButton), new Vector2(0, ToolbarDrop)).Contains(p)) return true;
            if (MockupViewButton.Contains(p) || FarmHudGeometry.ClockArea(MockupClockWidth, l.Width).Contains(p)
                || FarmHudGeometry.Settings(l.Height, true).Contains(p) || FarmHudGeometry.Move(FarmHudGeometry.Tab(l, 3), new Vector2(TabsShift, 0)).Contains(p)
                || (modeOpen && FarmHudGeometry.Move(MockupModePopover, new Vector2(TabsShift, 0)).Contains(p))) return true;
            return false;
        }

        // Redraws a layout text at its own anchor moved by delta.
        internal static void ShiftText(MockupCanvas canvas, string id, string value, Vector2 delta)
        {
            MockupText o = canvas.Layout.Text(id);
            // Left-aligned texts anchor at Left when it is set; all others anchor at Cx.
            float x = o.Align == "left" ? o.Left ?? o.Cx : o.Cx;
            canvas.TextAt(id, value, x + delta.x, o.Cy + delta.y, null);
        }

        internal static void NativeImage(MockupCanvas canvas, string id, float cx, float cy)
        {
            Texture2D texture = canvas.Texture(id);
            if (texture != null) MockupCanvas.Draw(
                new Rect(cx - (float)texture.width / 2, cy - (float)texture.height / 2, texture.width, texture.height),
                texture);
        }

        internal Texture2D SeedPacket(string crop)
        {
            // Falls back to the generic packet for a crop without its own art.
            return Ui.Texture("V02/Icons/Seeds/" + crop) ?? Ui.Texture("Icons/seed_packet");
        }

        // The ripe-stage crop image, loaded once per crop and cached.
        internal void CropChoice(Rect r, string crop)
        {
            Texture2D ready;
            if (!readyCrops.TryGetValue(crop, out ready))
            {
                ready = Resources.Load<Texture2D>("Crops/Painted/" + crop + "_s3");
                // A missing painted crop is cached as null too. The load runs once per crop, and
                // later frames fall back without reloading.
                readyCrops.Add(crop, ready);
            }
            Ui.Icon(r, ready ?? SeedPacket(crop) ?? game.FarmView.CropIcons[crop]);
        }

        // A selection ring drawn through the HUD selection shader, or the plain ring without it.
        internal void Selection(MockupCanvas c, string id, Rect rect, bool slot)
        {
            if (Event.current.type != EventType.Repaint) return;
            Material material = HudPaint;
            if (material == null)
            {
                Ui.Icon(rect, Ui.Texture("Kit/ring"));
                return;
            }
            Rect source = slot ? new Rect(1f / 22f, 3f / 23f, 20f / 22f, 20f / 23f) : new Rect(0, 0, 1, 1);
            material.SetVector("_SourceRect", new Vector4(source.x, source.y, source.width, source.height));
            material.SetFloat("_RingMask", 1f);
            material.SetFloat("_Lighten", 0f);
            Graphics.DrawTexture(rect, c.Texture(id), source, 0, 0, 0, 0, GUI.color, material);
        }

        const float SliceMiddle = 2f;

        // The mode highlight: a fixed left cap, a stretched middle column and a fixed right cap.
        static void ModeSelection(MockupCanvas c, float x, float y, string id)
        {
            Texture2D texture = c.Texture(id);
            // The drawn width equals the texture width. It is a 32-unit left cap, a middle
            // stretched from SliceMiddle source columns to width - 40, and an 8-unit right cap.
            // For a 300-wide texture: 0–32, 32–292, 292–300.
            float width = texture.width, height = texture.height;
            GUI.DrawTextureWithTexCoords(new Rect(x, y, 32, height), texture, new Rect(0, 0, 32 / width, 1));
            GUI.DrawTextureWithTexCoords(new Rect(x + 32, y, width - 40, height), texture, new Rect(32 / width, 0, SliceMiddle / width, 1));
            GUI.DrawTextureWithTexCoords(new Rect(x + width - 8, y, 8, height), texture, new Rect(1 - 8 / width, 0, 8 / width, 1));
        }

        void Energy(MockupCanvas canvas, Rect rect, float cap)
        {
            rect.width *= (float)FarmPanelModel.BarWidth(game.Simulation.Helper(0).Energy / game.Simulation.Rules.Helper.EnergyMax, 1.0);
            canvas.ThreeSlice("energy_fill", rect, cap);
        }

        void DrawMockupHud()
        {
            MockupCanvas c = HudCanvas;
            c.Begin("Hud");
            try
            {
                MockupLayout l = c.Layout;
                FarmSimulation sim = game.Simulation;
                c.Piece("avatar");
                DrawPortrait(Circle(l.Portrait), 0);
                MockupText name = l.Text("name");
                var (coinIcon, coinText) = FarmHudGeometry.PlateCoins(name.Cy);
                float nameLeft = name.Left ?? name.Cx - name.MaxWidth * .5f;
                // The name's width stops 8 short of the coin icon, so the two never overlap.
                c.Text(new MockupText { Cx = name.Cx, Cy = name.Cy, Left = name.Left, Size = name.Size,
                    MaxWidth = Math.Min(name.MaxWidth, coinIcon.x - 8 - nameLeft), Align = name.Align, Color = name.Color, Shadow = name.Shadow }, avatarName);
                Ui.Icon(coinIcon, Ui.Texture("V02/Merchant/coin_small"));
                Ui.FittedText(coinText, sim.State.Coins.ToString(), 26, FarmUiSkin.Ink, TextAnchor.MiddleLeft, false, 1);
                Ui.HoverTip(new Rect(coinIcon.x, coinIcon.y, coinText.xMax - coinIcon.x, coinIcon.height), "hud.coins");
                Energy(c, l.Energy.Rect, l.Energy.Cap);
                DrawBeds(FarmHudGeometry.BedsChip(l.Piece("avatar").Rect, true));
                // While any zone is active, zone slots replace the order slots.
                if (HasActiveZones(sim))
                    DrawZoneOrderSlots(c, l, sim);
                else
                {
                    var orders = sim.State.AvatarOrders;
                    c.Text("order", orders.Count == 0 ? FarmText.Get("avatar.no_orders") : OrderName(orders[0].Kind));
                    for (int i = 0; i < l.Orders.Length; i++)
                    {
                        float[] o = l.Orders[i];
                        Rect slot = FarmHudGeometry.Circle(o[0], o[1], l.OrderRadius);
                        if (i < orders.Count)
                            Ui.Icon(new Rect(slot.x + 6, slot.y + 6, slot.width - 12, slot.height - 12), Ui.Texture(OrderTexture(orders[i])));
                        if (i != 0) continue;
                        // The first slot doubles as the cancel-last-order button.
                        bool wasEnabled = GUI.enabled;
                        GUI.enabled = wasEnabled && orders.Count > 0;
                        if (c.Button(slot, slot, null, false, true, null)) sim.CancelLastOrder();
                        if (orders.Count > 0) Ui.HoverTip(slot, "avatar.cancel_last");
                        GUI.enabled = wasEnabled;
                    }
                }
                DrawViewButton(MockupViewButton);
                DrawClock(MockupClockWidth, l.Width);
                DrawMockupTabs(c);
                DrawMockupTools(c);
                DrawObjectives(l.Width);
                DrawMessages(l.Width);
                DrawTutorialMockup();
                DrawZonesWorld();
            }
            finally { c.End(); }
        }

        void DrawMockupTabs(MockupCanvas c)
        {
            MockupLayout l = c.Layout;
            float target = FarmUiSettings.TabsOpen ? 1f : 0f;
            // -1 means not yet set, so the first frame starts at the target with no slide-in.
            // TabsShift and TabsArrow read this same value.
            if (tabsSlide < 0) tabsSlide = target;
            if (Event.current.type == EventType.Repaint)
                tabsSlide = Mathf.MoveTowards(tabsSlide, target, Time.unscaledDeltaTime * 5f);
            // The popover closes as soon as the tabs start to hide, before the slide ends.
            if (target < 1f) modeOpen = false;
            Rect settings = FarmHudGeometry.Settings(l.Height, true);
            if (c.Button(settings, settings, "tab_settings", false, true, null))
            { modeOpen = false; game.SetPause(true); }
            Ui.HoverTip(settings, "hud.tip_settings");
            if (tabsSlide > 0)
            {
                Matrix4x4 matrix = GUI.matrix;
                // The tabs are drawn shifted here. ContainsMockupPointer applies the same
                // TabsShift, so hits match where the tabs appear.
                GUI.matrix = matrix * Matrix4x4.Translate(new Vector3(TabsShift, 0, 0));
                try { DrawTabButtons(c); }
                finally { GUI.matrix = matrix; }
            }
            // The arrow is drawn outside the translation because TabsArrow already adds TabsShift
            // when the tabs are open.
            DrawDrawerArrow(TabsArrow, FarmUiSettings.TabsOpen ? 180 : 0, FarmUiSettings.TabsOpen ? "hud.tabs_hide" : "hud.tabs_show",
                () => FarmUiSettings.SetTabsOpen(!FarmUiSettings.TabsOpen, true));
        }

        void DrawTabButtons(MockupCanvas c)
        {
            MockupLayout l = c.Layout;
            for (int i = 0; i < 4; i++)
            {
                Rect tab = FarmHudGeometry.Tab(l, i);
                string art = i == 1 ? FarmHudGeometry.ModeTexture((int)game.Simulation.State.WorkMode) : i == 0 ? "tab_economy" : null;
                bool pressed;
                // The first two tabs use canvas art. Schedule and album are plain round buttons
                // with icons inset 16.
                if (i < 2)
                    pressed = c.Button(tab, tab, art, i == 1 && modeOpen, true, i == 1 ? "tab_mode" : null);
                else
                {
                    pressed = FarmAudio.Button(GUI.Button(tab, GUIContent.none, Ui.Round));
                    Ui.Icon(new Rect(tab.x + 16, tab.y + 16, tab.width - 32, tab.height - 32),
                        Ui.Texture(i == 2 ? "V02/Icons/tab_schedule" : "V02/Icons/Stickers/first_carrot"));
                }
                if (pressed)
                {
                    if (i == 1) modeOpen = !modeOpen;
                    else { modeOpen = false; if (i == 0) Panels.OpenMerchant(); else if (i == 2) Panels.OpenSchedule(); else Panels.OpenAlbum(); }
                }
                Ui.HoverTip(tab, i == 2 ? "schedule.title" : i == 1 ? TabKeys[2] : i == 0 ? TabKeys[1] : "hud.tip_album");
            }
            if (!modeOpen) return;
            Vector2 shift = FarmHudGeometry.ModeShift(l);
            MockupCanvas.Draw(MockupModePopover, c.Texture("mode_popover"));
            for (int i = 0; i < l.Modes.Rows.Length; i++)
            {
                float y = l.Modes.Rows[i] + shift.y;
                MockupPiece popover = l.Piece("mode_popover");
                if ((int)game.Simulation.State.WorkMode == i)
                    ModeSelection(c, l.Modes.Selected.X, y + l.Modes.Selected.Dy, l.Modes.Selected.Texture);
                // The row's hit area is 40 high and centred on the row's y.
                Rect row = new Rect(popover.X + 8, y - 20, popover.W - 16, 40);
                if (c.Button(row, row, null, false, false, null))
                {
                    game.Simulation.State.WorkMode = (WorkMode)i;
                    modeOpen = false;
                }
                c.TextAt("mode", FarmText.Get(ModeKeys[i]), l.Modes.LabelLeft, y, null);
            }
        }

        // Static helpers for tool art and the slice caps of the three-slice textures.
        static float SliceCap(Texture texture)
        {
            // Two equal caps around a 2-pixel middle column: a 66-wide texture gives caps of 32. A
            // missing texture gives 0.
            return texture == null ? 0 : (texture.width - 2) * .5f;
        }

        static Rect ToolArt(MockupCanvas c, string id, Rect hit)
        {
            Texture2D t = c.Texture(id);
            // The art is drawn at its native size centred on the hit circle. The hit area itself
            // is unchanged.
            return t == null ? hit : new Rect(hit.center.x - t.width * .5f, hit.center.y - t.height * .5f, t.width, t.height);
        }

        // The selection ring under the active tool.
        void DrawToolRing(MockupCanvas c, Vector2 centre)
        {
            MockupLayout l = c.Layout;
            MockupCanvas.Draw(FarmHudGeometry.Circle(centre.x, centre.y, l.ToolRing.R), c.Texture(l.ToolRing.Texture));
        }

        // Tools that order work on cells take the longer pennant.
        static bool IsOrderTool(int i) { return i == 1 || i == 2 || i == 4 || i == 5; }

        void DrawToolTag(MockupCanvas c, Vector2 centre, bool order = false)
        {
            MockupLayout l = c.Layout;
            // Design offset → absolute design Rect, centred on the button's own centre.
            MockupPiece tag = order ? l.Piece("toolbar_tag_order") : null;
            tag = tag ?? l.Piece("toolbar_tag");
            if (tag == null) return;
            // The tag's Y in the layout is authored relative to tool 0's centre. Applying it to
            // each button's own centre puts every tag at the same offset.
            Rect dst = new Rect(centre.x - tag.W * .5f, centre.y + tag.Y - l.Tools[0].Cy, tag.W, tag.H);
            c.ThreeSlice("toolbar_tag", dst, SliceCap(c.Texture("toolbar_tag")));
        }

        void DrawToolLabel(MockupCanvas c, string key, Vector2 centre, bool order = false)
        {
            MockupLayout l = c.Layout;
            MockupText t = l.Text("toolbar_tag");
            if (t == null) return;
            // The longer pennant gets its own text width, inset from its right end.
            MockupPiece tag = order ? l.Piece("toolbar_tag_order") : null;
            // The label uses the same tool-0-relative offset. On the long pennant its width is the
            // pennant width minus 26.
            c.Text(new MockupText { Cx = centre.x, Cy = centre.y + t.Cy - l.Tools[0].Cy, Size = t.Size,
                MaxWidth = tag != null ? tag.W - 26 : t.MaxWidth, Color = t.Color, Shadow = t.Shadow, Align = "center" },
                FarmText.Get(key));
        }

        // A wooden plank with a header ribbon shrink-wrapped to its label.
        void DrawPlank(MockupCanvas c, string plankId, string headerId)
        {
            MockupLayout l = c.Layout;
            MockupPiece plank = l.Piece(plankId);
            MockupPiece header = l.Piece("toolbar_header");
            MockupText title = l.Text(headerId);
            if (plank == null || header == null || title == null) return;
            Texture2D ends = c.Texture("toolbar_plank");
            // The plank's end caps are at most a third of the art width and never above 80.
            if (ends != null) c.ThreeSlice("toolbar_plank", plank.Rect, Mathf.Min(ends.width / 3f, 80));
            string titleText = FarmText.Get(title.Key);
            if (toolbarHeaderStyle == null) toolbarHeaderStyle = new GUIStyle(GUIStyle.none) { wordWrap = false };
            toolbarHeaderStyle.font = Ui.Font;
            toolbarHeaderStyle.fontSize = title.Size;
            toolbarHeaderText.text = titleText;
            float sliceCap = SliceCap(c.Texture("toolbar_header"));
            // The header is the title width plus both caps plus 16. It is never narrower than the
            // caps plus 2, and never wider than the plank minus 24.
            float headerWidth = Mathf.Clamp(toolbarHeaderStyle.CalcSize(toolbarHeaderText).x + sliceCap * 2 + 16,
                sliceCap * 2 + 2, plank.W - 24);
            Rect headerRect = new Rect(plank.X + plank.W * .5f - headerWidth * .5f, header.Y, headerWidth, header.H);
            c.ThreeSlice("toolbar_header", headerRect, sliceCap);
            c.Text(new MockupText { Cx = headerRect.center.x, Cy = title.Cy, Size = title.Size,
                MaxWidth = Mathf.Max(1, headerWidth - sliceCap * 2 - 8), Color = title.Color, Shadow = title.Shadow, Align = "center" }, titleText);
        }

        GUIStyle toolbarHeaderStyle;
        readonly GUIContent toolbarHeaderText = new GUIContent();

        // The toolbar slides down out of view when hidden; the seed card stays.
        void DrawMockupTools(MockupCanvas c)
        {
            float target = FarmUiSettings.ToolbarOpen ? 1f : 0f;
            if (toolbarSlide < 0) toolbarSlide = target;
            if (Event.current.type == EventType.Repaint)
                toolbarSlide = Mathf.MoveTowards(toolbarSlide, target, Time.unscaledDeltaTime * 5f);
            if (toolbarSlide > 0)
            {
                Matrix4x4 matrix = GUI.matrix;
                // The land button moves with the bar. The arrow and the seed card are drawn
                // outside this translation.
                GUI.matrix = matrix * Matrix4x4.Translate(new Vector3(0, ToolbarDrop, 0));
                try { DrawToolbarBar(c); DrawLandButton(c); }
                finally { GUI.matrix = matrix; }
            }
            DrawToolbarArrow();
            DrawSeedCard(c);
        }

        float ToolbarDrop
        {
            get
            {
                // Closed, the bar drops by the distance from its top to the canvas bottom plus 8,
                // so it ends fully below the edge. Height 1080 and toolbar Y 900 give 188.
                return (1f - Mathf.Clamp01(toolbarSlide < 0 ? (FarmUiSettings.ToolbarOpen ? 1f : 0) : toolbarSlide))
                    * (HudLayout.Height - HudLayout.Piece("toolbar").Y + 8);
            }
        }

        // The visibility switch rides outside the retracting bar's right end.
        Rect ToolbarArrow
        {
            get
            {
                var bar = HudLayout.Piece("toolbar").Rect;
                // Closed, the arrow sits centred 6 above the bottom edge, since the bar it
                // normally rides beside is off-screen.
                if (!FarmUiSettings.ToolbarOpen) return new Rect(bar.center.x - 36, HudLayout.Height - 72 - 6, 72, 72);
                return new Rect(bar.xMax + 6, bar.center.y - 36 + ToolbarDrop, 72, 72);
            }
        }

        void DrawToolbarArrow()
        {
            // Pointing down to hide while shown, pointing up to show.
            bool open = FarmUiSettings.ToolbarOpen;
            DrawDrawerArrow(ToolbarArrow, open ? 90 : -90, open ? "hud.toolbar_hide" : "hud.toolbar_show", () => FarmUiSettings.SetToolbarOpen(!open, true));
        }

        void DrawDrawerArrow(Rect r, float angle, string tip, System.Action toggle)
        {
            bool hover = GUI.enabled && r.Contains(Event.current.mousePosition);
            if (FarmAudio.Button(GUI.Button(r, GUIContent.none, GUIStyle.none)))
                toggle();
            // Pressed art shows while any control holds hotControl, not only this one.
            string codes = hover ? GUIUtility.hotControl != 0 ? "_pressed" : "_hover" : "";
            // Falls back from the state art to the plain arrow, then to the album arrow pair.
            Texture2D arrow = Ui.Texture("V02/Hud/toolbar_arrow" + codes)
                ?? Ui.Texture("V02/Hud/toolbar_arrow")
                ?? Ui.Texture("V02/Album/next" + codes) ?? Ui.Texture("V02/Album/next");
            if (arrow != null && Event.current.type == EventType.Repaint)
            {
                Matrix4x4 matrix = GUI.matrix;
                FarmUiSkin.RotateAround(angle, r.center);
                MockupCanvas.Draw(r, arrow);
                GUI.matrix = matrix;
            }
            Ui.HoverTip(r, tip);
        }

        // The land-view toggle beside the tools.
        void DrawLandButton(MockupCanvas c)
        {
            Rect r = Circle(c.Layout.LandButton);
            if (game.Input.LandView) DrawToolRing(c, r.center);
            DrawToolTag(c, r.center, false);
            bool pressed = c.Button(r, ToolArt(c, "land_tool", r), "land_tool", false, true, null);
            DrawToolLabel(c, "tool.land", r.center, false);
            Ui.HoverTip(r, "hud.land_button");
            if (pressed) game.Input.ToggleLandView();
        }

        void DrawToolbarBar(MockupCanvas c)
        {
            MockupLayout l = c.Layout;
            int hover = -1;
            DrawPlank(c, "toolbar_plank_tools", "toolbar_header_tools");
            DrawPlank(c, "toolbar_plank", "toolbar_header");
            for (int i = 0; i < l.Tools.Length; i++)
            {
                var r = Circle(l.Tools[i]);
                // Hover uses the tool's circle (squared distance against the radius), not its
                // bounding rect.
                if (GUI.enabled && (Event.current.mousePosition - r.center).sqrMagnitude <= l.Tools[i].R * l.Tools[i].R)
                    hover = i;
                if (game.Input.Tool == ToolAt(i)) DrawToolRing(c, r.center);
                // Slots 1, 2, 4 and 5 are Fell, Plow, Sow and Weeds in SlotTools. Reordering
                // SlotTools changes which tools take the long pennant.
                DrawToolTag(c, r.center, IsOrderTool(i));
                if (c.Button(r, ToolArt(c, "tool" + i, r), "tool" + i, false, true, null)) game.Input.Tool = ToolAt(i);
                DrawToolLabel(c, ToolKeys[i], r.center, IsOrderTool(i));
                Ui.HoverTip(r, ToolTips[i]);
            }
            // -1 when the current tool has no toolbar slot, in which case no pinned tip is drawn.
            int selected = SlotOf(game.Input.Tool);
            if (selected < 0) return;
            // A pinned tip over the selected tool: its hint while showing, else the zone-drag tip.
            bool hinting = toolHint.Visible(selected, -1, FarmText.Revision, Time.unscaledTime);
            // The pinned tip stays hidden while the pointer is on any tool, the toolbar or the
            // land button, and during a zone drag.
            if (hover >= 0 || ContainsDesign(Event.current.mousePosition) || game.Input.ZoneDrag.HasValue) return;
            string tag = hinting ? FarmText.Get(ToolTips[selected])
                : FarmInput.IsZoneTool(game.Input.Tool) ? FarmText.Get("zone.drag_tip") : null;
            if (tag != null)
                Ui.PinnedTip(new Vector2(l.Tools[selected].Cx, l.Tools[selected].Cy - l.ToolRing.R - 6), tag);
        }

        // The whole toolbar hit region plus the land button.
        bool ContainsDesign(Vector2 p)
        {
            MockupLayout l = HudLayout;
            return l.Piece("toolbar").Rect.Contains(p) || Circle(l.LandButton).Contains(p);
        }

        // One plate plus "Q <packet> E".
        void DrawSeedCard(MockupCanvas c)
        {
            MockupLayout l = c.Layout;
            c.Piece("seed_card");
            Rect qRect = MockupLayout.RectOf(l.Seed.KeyQ), eRect = MockupLayout.RectOf(l.Seed.KeyE);
            if (c.Button(qRect, qRect, "key_q", false, false, null)) game.Input.CycleSeed(-1);
            if (c.Button(eRect, eRect, "key_e", false, false, null)) game.Input.CycleSeed(1);
            c.TextAt("key", "Q", l.Seed.QCx, l.Seed.KeyCy, null);
            c.TextAt("key", "E", l.Seed.ECx, l.Seed.KeyCy, null);
            string crop = game.Input.SelectedCrop;
            Texture2D packet = SeedPacket(crop);
            Ui.Icon(MockupLayout.RectOf(l.Seed.Packet), packet ?? game.FarmView.CropIcons[crop]);
            // A sapling packet shows its tree's name.
            TreeRules tree = game.Simulation.TreeSeedOf(crop);
            c.Text("seed_name", tree != null ? FarmText.Get("tree." + tree.Id) : FarmText.Item(crop));
            c.Text("seed_count", FarmHudGeometry.SeedStock(game.Simulation.SeedCount(crop)));
        }

        // Desktop tag text boxes, read once from the exported JSON, with built-in defaults.
        float[][] desktopBoxes;
        float[][] DesktopTextBoxes()
        {
            if (desktopBoxes == null)
            {
                var asset = Resources.Load<TextAsset>("UI/V02/Hud/desktop-text-boxes");
                try
                {
                    if (asset != null) desktopBoxes = FarmHudGeometry.DesktopBoxes(asset.text);
                }
                catch (Exception ex) when (ex is FormatException || ex is JsonException) { Debug.LogWarning(ex.Message); }
                // A missing asset and a format or JSON error both end here. Other exceptions
                // propagate. The result is kept, so the asset is read at most once per HUD.
                if (desktopBoxes == null) desktopBoxes = new[]
                {
                    new[] { 1598f, 775f, 158f, 49f },
                    new[] { 1460f, 807f, 128f, 132f },
                    new[] { 1645f, 830f, 157f, 29f },
                    new[] { 1729f, 870f, 111f, 44f },
                    new[] { 1667f, 883f, 34f, 25f },
                    new[] { 1635f, 945f, 187f, 37f },
                };
            }
            return desktopBoxes;
        }

        static void BoxText(MockupCanvas c, string style, string value, float[] box)
        {
            MockupText t = c.Layout.Text(style);
            Rect boxRect = MockupLayout.RectOf(box);
            c.Text(new MockupText { Cx = boxRect.center.x, Cy = boxRect.center.y, MaxWidth = boxRect.width,
                Size = t.Size, Color = t.Color, Shadow = t.Shadow }, value);
        }

        // In wallpaper mode the tag and its buttons move inside the wallpaper's insets.
        Vector2 WallpaperTagShift
        {
            get
            {
                if (game.Wallpaper == null || !game.Wallpaper.IsOn) return Vector2.zero;
                return WallpaperGeometry.KeepInside(HudLayout.Desktop.Tag.Rect, Screen.width, Screen.height,
                    game.Wallpaper.InsetRight, game.Wallpaper.InsetBottom);
            }
        }

        // The return button, derived from the tag origin so it stays locked to the moved label.
        static Rect ReturnButton(Rect tag)
        {
            // Offsets are in tag space. MockupReturnButtonScreenRect and the glare source rect in
            // DrawMockupDesktop both derive from these same four numbers.
            return new Rect(tag.x + 145, tag.y + 240, 307, 68);
        }

        internal Rect MockupReturnButtonScreenRect()
        {
            return WallpaperGeometry.DesignToScreen(ReturnButton(FarmHudGeometry.Move(HudLayout.Desktop.Tag.Rect, WallpaperTagShift)),
                Screen.width, Screen.height);
        }

        static Vector2 DesignCursor(Vector2? client)
        {
            // No cursor gives a point far off the canvas, so nothing counts as hovered.
            if (!client.HasValue) return new Vector2(-1000000, -1000000);
            float scale = MockupCanvas.ScaleFor(Screen.width, Screen.height, 1920f, 1080f);
            Vector2 offset = MockupCanvas.OffsetFor(Screen.width, Screen.height, 1920f, 1080f);
            // Client pixels minus the canvas offset, divided by the 1920×1080 fit scale. A zero
            // scale leaves the point unmapped.
            return scale > 0 ? (client.Value - offset) / scale : client.Value;
        }

        Material selectionMaterial;
        Material HudPaint
        {
            get
            {
                if (selectionMaterial == null)
                {
                    var shader = Resources.Load<Shader>("Shaders/FarmHudSelection");
                    // Without the shader the material stays null, and Resources.Load runs again on
                    // every access.
                    if (shader != null) selectionMaterial = new Material(shader) { hideFlags = HideFlags.DontSave };
                }
                return selectionMaterial;
            }
        }
        /// <summary>
        /// Only entries 0 and 1 are moved by the shift; entries 2 and 3 are copied as they are.
        /// </summary>
        static float[] Shifted(float[] box, Vector2 d) { return new[] { box[0] + d.x, box[1] + d.y, box[2], box[3] }; }
        void DrawMockupDesktop()
        {
            bool wallpaper = game.Wallpaper != null && game.Wallpaper.IsOn;
            if (!FarmUiSettings.DesktopTag && !wallpaper) return;
            MockupCanvas c = HudCanvas;
            c.Begin("Hud");
            try
            {
            MockupLayout l = c.Layout;
            Vector2 shift = WallpaperTagShift;
            Rect tag = FarmHudGeometry.Move(l.Desktop.Tag.Rect, shift);
            // In wallpaper mode the pointer comes from the wallpaper cursor mapped into design
            // space, not from the GUI event.
            Vector2 cursor = wallpaper ? DesignCursor(game.Wallpaper.Cursor) : Event.current.mousePosition;
            // Windowed mode can hide and minimize the tag; wallpaper mode has no such controls.
            if (!wallpaper)
            {
                bool hovered = tag.Contains(cursor);
                // Same arming rule as DrawDesktop: after minimize or close, the pointer must leave
                // the tag once before hovering restores it.
                if (!hovered) desktopHoverArmed = true;
                if (hovered && desktopHoverArmed) { desktopHidden = false; desktopMinimized = false; }
                if (desktopHidden || desktopMinimized) return;
            }
            // Dedicated wallpaper tag art where it ships.
            Texture2D wallpaperTag = wallpaper ? c.Texture("desktop_tag_wallpaper") : null;
            Texture2D art = wallpaperTag ?? c.Texture("desktop_tag");
            MockupCanvas.Draw(tag, art);
            // The UVs here are divided by the tag rect's width and height. This patch of the same
            // art lines up only while the tag rect has the art's pixel dimensions.
            if (wallpaper && wallpaperTag == null && art != null)
                GUI.DrawTextureWithTexCoords(new Rect(tag.x + 356, tag.y + 36, 100, 56), art,
                    new Rect(252f / tag.width, 1 - 92f / tag.height, 100f / tag.width, 56f / tag.height));
            float[][] boxes = DesktopTextBoxes();
            Rect portraitBox = MockupLayout.RectOf(Shifted(boxes[1], shift));
            // The portrait circle fits the smaller side of box 1 and is centred on it.
            DrawPortrait(FarmHudGeometry.Circle(portraitBox.center.x, portraitBox.center.y, Mathf.Min(portraitBox.width, portraitBox.height) / 2), 0);
            BoxText(c, "name", avatarName, Shifted(boxes[0], shift));
            Energy(c, MockupLayout.RectOf(Shifted(boxes[2], shift)), l.Energy.Cap);
            BoxText(c, "res0", game.Simulation.State.Coins.ToString(), Shifted(boxes[4], shift));
            // The return button lightens under the pointer, drawn through the selection shader.
            Rect back = ReturnButton(tag);
            bool glare = wallpaper
                ? back.Contains(cursor)
                : GUI.enabled && back.Contains(Event.current.mousePosition);
            bool pressed = c.Button(back, back, null, false, false, null);
            if (glare && Event.current.type == EventType.Repaint && HudPaint != null && art != null)
            {
                // The source rect repeats ReturnButton's offsets in texture UVs, where v runs
                // bottom-up. 240 + 68 = 308 units from the top becomes v = 1 - 308 / height.
                // Dividing by the tag rect's size lines up only while the tag is drawn at its
                // art's pixel size. These numbers must change together with ReturnButton.
                Rect source = new Rect(145f / tag.width, 1 - 308f / tag.height, 307f / tag.width, 68f / tag.height);
                selectionMaterial.SetVector("_SourceRect", new Vector4(source.x, source.y, source.width, source.height));
                selectionMaterial.SetFloat("_RingMask", 0f);
                // The button lightens more while any control is held (.24) than on plain hover
                // (.13).
                selectionMaterial.SetFloat("_Lighten", GUIUtility.hotControl == 0 ? .13f : .24f);
                Graphics.DrawTexture(back, art, source, 0, 0, 0, 0, GUI.color, selectionMaterial);
            }
            BoxText(c, "sow", FarmText.Get(wallpaper ? "avatar.back_to_game"
                : "avatar.open_farm"), Shifted(boxes[5], shift));
            if (pressed)
            {
                if (wallpaper) game.Wallpaper.RequestReturn(); else game.SetView(FarmViewMode.Game, false);
            }
            if (wallpaper) return;
            Rect minimize = FarmHudGeometry.Circle(tag.x + 382, tag.y + 63, 22);
            Rect close = FarmHudGeometry.Circle(tag.x + 431, tag.y + 61, 22);
            if (c.Button(minimize, minimize, null, false, true, null)) { desktopMinimized = true; desktopHoverArmed = false; }
            if (c.Button(close, close, null, false, true, null)) { desktopHidden = true; desktopHoverArmed = false; }
            Ui.HoverTip(minimize, "common.minimize");
            Ui.HoverTip(close, "common.close");
            }
            finally { c.End(); }
        }

        FarmObjectiveTracker objectiveTracker;

        bool ObjectiveVisible { get { return game.View == FarmViewMode.Game && !game.Pause.IsOpen && !Panels.IsOpen && !TutorialModalOpen; } }

        internal void InitializeObjectives()
        {
            objectiveTracker = new FarmObjectiveTracker(
                game.Simulation.State.ObjectiveIndex, game.Simulation.Rules.Objectives.Count);
        }

        void UpdateObjectives()
        {
            objectiveTracker.Observe(game.Simulation.State.ObjectiveIndex);
            objectiveTracker.Tick(Time.unscaledDeltaTime, ObjectiveVisible);
        }

        internal static Rect ObjectiveRect(float width, Rect clockNote, int rows)
        {
            int visible = Math.Min(4, Math.Max(0, rows));
            // Rows are clamped to 0..4, each 28 tall on a 148 base: three rows give 232. The card
            // is 344 wide and 12 from the right edge.
            return new Rect(width - 356, clockNote.yMax + 12, 344, 148 + visible * 28);
        }

        Rect ObjectiveBounds(float width)
        {
            // Sized by the tracker's index, which is the objective the card shows and may differ
            // from State.ObjectiveIndex.
            int objective = objectiveTracker.Index;
            int rows = objective < game.Simulation.Rules.Objectives.Count ? game.Simulation.Rules.Objectives[objective].Require.Count : 0;
            return ObjectiveRect(width, FarmHudGeometry.ClockNote(width, 0), rows);
        }

        bool ObjectivesContain(Vector2 screen)
        {
            if (!ObjectiveVisible) return false;
            Vector2 design = UseMockup ? HudPoint(screen) : new Vector2(screen.x / Scale, (Screen.height - screen.y) / Scale);
            return ObjectiveBounds(UseMockup ? HudLayout.Width : Width).Contains(design);
        }

        void CacheObjectiveLabels()
        {
            int objective = objectiveTracker.Index;
            int objectiveRowCount = 0;
            bool changed = false;
            var sim = game.Simulation;
            if (objective < sim.Rules.Objectives.Count)
                foreach (var limit in sim.Rules.Objectives[objective].Require)
                {
                    // Compares the raw inventory per requirement, in order. A different number of
                    // requirements also forces a rebuild.
                    if (objectiveRowCount >= objectiveAmounts.Count || objectiveAmounts[objectiveRowCount] != sim.State.Inventory[limit.Key]) changed = true;
                    objectiveRowCount++;
                }
            if (objective == objectiveLabelIndex && FarmText.Revision == objectiveLabelRevision
                && objectiveTracker.Completed == objectiveLabelCompleted && !changed && objectiveRowCount == objectiveAmounts.Count) return;
            objectiveLabelIndex = objective;
            objectiveLabelRevision = FarmText.Revision;
            objectiveLabelCompleted = objectiveTracker.Completed;
            objectiveRows.Clear();
            objectiveAmounts.Clear();
            objectiveHeading = objectiveTracker.AtEnd ? FarmText.Get("objective.tracker_done") : FarmText.Format("objective.tracker", objective + 1, sim.Rules.Objectives.Count);
            trackedTitle = objectiveTracker.AtEnd ? FarmText.Get("economy.complete") : FarmText.Get("objective." + sim.Rules.Objectives[objective].Id);
            objectiveHint = FarmText.Get(objectiveTracker.Completed ? "objective.tracker_completed" : objectiveTracker.AtEnd ? "objective.tracker_done" : "objective.tracker_hint");
            // At the end no rows are built, so the card shows only heading, title and hint.
            if (objectiveTracker.AtEnd) return;
            foreach (var limit in sim.Rules.Objectives[objective].Require)
            {
                // The shown amount is capped at the requirement, or is the full requirement once
                // completed. objectiveAmounts keeps the uncapped inventory that the check above
                // compares.
                int shown = objectiveTracker.Completed ? limit.Value : Math.Min(limit.Value, sim.State.Inventory[limit.Key]);
                objectiveAmounts.Add(sim.State.Inventory[limit.Key]);
                objectiveRows.Add(FarmText.Item(limit.Key) + "  " + shown + " / " + limit.Value);
            }
        }

        UnityEngine.GUIStyle objectiveHeadingStyle, objectiveTitleStyle, objectiveRowStyle;
        bool objectiveLabelCompleted;
        readonly List<string> objectiveRows = new List<string>(4);
        string objectiveHeading;
        string trackedTitle;
        string objectiveHint;
        readonly GUIContent objectiveContent = new GUIContent();
        int objectiveLabelIndex = -1, objectiveLabelRevision = -1;
        readonly List<int> objectiveAmounts = new List<int>(4);
        /// <summary>
        /// -1 so that the first tutorial step seen always triggers a camera focus.
        /// </summary>
        int lastFocusedStep = -1;

        void DrawObjectives(float width)
        {
            if (!ObjectiveVisible) return;
            CacheObjectiveLabels();
            if (objectiveTitleStyle == null)
            {
                objectiveHeadingStyle = new GUIStyle(Ui.Label) { fontSize = 17, wordWrap = false, alignment = TextAnchor.UpperLeft };
                objectiveTitleStyle = new GUIStyle(Ui.Label) { fontSize = 21, wordWrap = true, alignment = TextAnchor.UpperLeft };
                objectiveRowStyle = new GUIStyle(Ui.Label) { fontSize = 18, wordWrap = false, alignment = TextAnchor.MiddleLeft };
            }
            objectiveTitleStyle.font = objectiveRowStyle.font = objectiveHeadingStyle.font = Ui.Font;
            Rect r = ObjectiveBounds(width);
            Ui.PaperNote(r);
            Color ink = objectiveTracker.Completed ? new Color(.27f, .40f, .23f) : FarmUiSkin.Ink;
            objectiveHeadingStyle.normal.textColor = objectiveRowStyle.normal.textColor = ink;
            objectiveContent.text = objectiveHeading;
            GUI.Label(new Rect(r.x + 20, r.y + 14, r.width - 40, 24), objectiveContent, objectiveHeadingStyle);
            Rect titleArea = new Rect(r.x + 20, r.y + 43, r.width - 40, 57);
            Ui.FittedText(titleArea, trackedTitle, 21, ink, TextAnchor.UpperLeft, true, 17);
            if (objectiveTracker.Completed)
            {
                // A completed objective's title is struck through, one rule per drawn line.
                objectiveContent.text = trackedTitle;
                float line = Mathf.Max(1, objectiveTitleStyle.lineHeight);
                // Two strike rules when the one-line width exceeds the area, otherwise one. Each
                // rule sits half a line into its line.
                int lines = objectiveTitleStyle.CalcSize(objectiveContent).x > titleArea.width ? 2 : 1;
                Color previous = GUI.color;
                GUI.color = ink;
                for (int lineIndex = 0; lineIndex < lines; lineIndex++)
                    GUI.DrawTexture(new Rect(titleArea.x, titleArea.y + (lineIndex + .5f) * line, titleArea.width, 2), Texture2D.whiteTexture);
                GUI.color = previous;
            }
            // At most four rows, matching the cap in ObjectiveRect.
            for (int i = 0; i < 4 && i < objectiveRows.Count; i++)
            {
                objectiveContent.text = objectiveRows[i];
                GUI.Label(new Rect(r.x + 22, r.y + 103 + i * 28, r.width - 44, 26), objectiveContent, objectiveRowStyle);
            }
            Ui.FittedText(new Rect(r.x + 20, r.yMax - 35, r.width - 40, 24), objectiveHint, 16, ink, TextAnchor.MiddleLeft, false, 13);
        }

        // ----- the season ring -------------------------------
        // Position in the year: the season index plus its elapsed fraction, over four.
        public static float YearFraction(Season season, double progress)
        {
            // progress is clamped so a season never reaches into the next quarter. Autumn (2) at
            // .5 gives 2.5 / 4 = .625.
            return ((float)season + Mathf.Clamp01((float)progress)) / 4f;
        }

        public const float SeasonRingWidth = 20f;

        // The ring turns with the year in half-degree steps like the clock.
        public static float SeasonRingAngle(float yearFraction)
        {
            // Negative, so the ring turns counter-clockwise and the current year position comes
            // under the fixed top arrow. .625 gives -225°.
            return -Mathf.Round(yearFraction * 360f / ClockStepDegrees) * ClockStepDegrees;
        }

        static readonly Color[] SeasonTints =
        {
            // spring, summer, autumn, winter
            new Color32(156, 203, 106, 255),
            new Color32(242, 201, 76, 255),
            new Color32(224, 138, 60, 255),
            new Color32(156, 195, 224, 255),
        };

        Texture2D seasonRing;

        // A generated ring texture: four tinted quarters with darker edges and seams.
        Texture2D SeasonRingTexture()
        {
            // Built once and kept until DisposeSeasonRing.
            if (seasonRing != null) return seasonRing;
            float outer = 126f, inner = outer - 34.133335f;
            var texture = seasonRing = new Texture2D(256, 256, TextureFormat.RGBA32, false)
            { name = "Season ring", hideFlags = HideFlags.DontSave };
            texture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[256 * 256];
            Color brown = new Color(0.36f, 0.22f, 0.1f);
            for (int py = 0; py < 256; py++)
                for (int px = 0; px < 256; px++)
                {
                    float x = px + 0.5f - 128f, y = py + 0.5f - 128f;
                    float radius = Mathf.Sqrt(x * x + y * y);
                    // Coverage ramps over one pixel centred on each radius, which gives the band
                    // soft edges.
                    float coverage = Mathf.Clamp01(outer + .5f - radius) * Mathf.Clamp01(radius - inner + .5f);
                    if (coverage <= 0) { pixels[py * 256 + px] = new Color32(0, 0, 0, 0); continue; }
                    // Texture rows run bottom-up, so atan2(x, y) counts clockwise from the top on
                    // screen. Quarter 0 (spring) starts at twelve o'clock.
                    float around = Mathf.Repeat(Mathf.Atan2(x, y) / (Mathf.PI * 2), 1f);
                    // Min keeps the index at 3 should rounding reach 4.
                    int slot = Mathf.Min(3, (int)(around * 4f));
                    Color tint = SeasonTints[slot];
                    float mottle = Mathf.PerlinNoise(px * .09f, py * .09f) * .16f - .08f;
                    // The fill brightens toward the middle of the band.
                    float rim = 1 - Mathf.Abs((radius - (inner + outer) * .5f) / ((outer - inner) * .5f));
                    Color fill = tint * (.9f + .14f * rim + mottle);
                    // A darker hairline along the edges and at the seams between quarters.
                    float rimWidth = Mathf.Min(radius - inner, outer - radius);
                    float around90 = Mathf.Abs(Mathf.Repeat(around * 4, 1f) - .5f) * 2;
                    // Hairlines fall within 2.2 of either edge, or within 0.75% of a quarter from
                    // a seam (around90 > .985). There the fill is blended 75% toward brown.
                    if (rimWidth < 2.2f || around90 > .985f) fill = Color.Lerp(fill, brown, .75f);
                    fill.a = coverage;
                    pixels[py * 256 + px] = fill;
                }
            seasonRing.SetPixels32(pixels);
            // Apply with makeNoLongerReadable frees the CPU copy, so the pixels cannot be read
            // back afterwards.
            seasonRing.Apply(false, true);
            return seasonRing;
        }

        void DrawSeasonRing(Rect face)
        {
            if (Event.current.type != EventType.Repaint) return;
            var sim = game.Simulation;
            var time = FarmSeasons.At(sim.State.SimTime, sim.Rules);
            var season = game.Seasons.Current;
            // When the shown season differs from the simulated one, the middle of the shown
            // quarter is used.
            float year = YearFraction(season, season == time.Season ? time.Progress : .5);
            float pad = 18f;
            Rect panel = new Rect(face.x - pad, face.y - pad, face.width + 2 * pad, face.height + 2 * pad);
            Matrix4x4 matrix = GUI.matrix;
            FarmUiSkin.RotateAround(SeasonRingAngle(year), panel.center);
            GUI.DrawTexture(panel, SeasonRingTexture());
            GUI.matrix = matrix;
            // Each season's glyph sits at the centre of its quarter.
            float rim = panel.width * .5f - 10f;
            for (int quarter = 0; quarter < 4; quarter++)
            {
                // The angle is measured clockwise from the top, the same way the texture lays out
                // its quarters, so each glyph rides on its own quarter.
                float offset = (quarter + .5f) / 4f - year;
                Vector2 center = panel.center + new Vector2(Mathf.Sin(offset * Mathf.PI * 2), -Mathf.Cos(offset * Mathf.PI * 2)) * rim;
                Texture2D glyph = Ui.Texture(SeasonIcons[quarter]);
                if (glyph != null) GUI.DrawTexture(new Rect(center.x - 12, center.y - 12, 24, 24), glyph, ScaleMode.ScaleToFit, true);
            }
            // A fixed arrow at the top points at the current position.
            Texture2D arrow = Ui.Texture("Kit/arrow");
            if (arrow != null)
            {
                Vector2 tip = new Vector2(panel.center.x, panel.y + 6);
                float length = 30, thickness = 23;
                Vector2 center = new Vector2(tip.x, tip.y - length * .5f);
                FarmUiSkin.RotateAround(90, center);
                GUI.DrawTexture(new Rect(center.x - length * .5f, center.y - thickness * .5f, length, thickness), arrow);
                GUI.matrix = matrix;
            }
        }

        void DisposeSeasonRing()
        {
            if (seasonRing != null) GreyboxMaterials.Release(seasonRing);
            seasonRing = null;
        }


        // ----- interactive first-run tutorial --------------------------
        // The welcome story, the checklist steps with a highlight pill and a bouncing
        // pointer, and the first-pen note. The camera focuses each step as it begins.
        internal static readonly Rect TutorialNote = new Rect(450, 18, 670, 252);
        MockupCanvas tutorialCanvas;

        internal MockupCanvas TutorialCanvas
        {
            get { return tutorialCanvas ?? (tutorialCanvas = new MockupCanvas(Ui, "Tutorial")); }
        }

        private FarmState TutorialFarmState
        {
            get { return game.Simulation.State; }
        }

        bool TutorialActive
        {
            get { return FarmTutorial.Active(TutorialFarmState); }
        }

        // Tutorial surfaces appear only in the farm view.
        bool FullGameTutorials { get { return game.View == FarmViewMode.Game; } }

        bool WelcomeOpen
        {
            get { return FullGameTutorials && TutorialActive && FarmTutorial.Current(TutorialFarmState) == ValraVik.Core.FarmTutorial.Step.Welcome; }
        }

        /// <summary>
        /// WelcomeOpen and StepOpen split the active tutorial: in the farm view, exactly one of
        /// them is true while it runs.
        /// </summary>
        bool StepOpen
        {
            get { return FullGameTutorials && TutorialActive && FarmTutorial.Current(TutorialFarmState) != ValraVik.Core.FarmTutorial.Step.Welcome; }
        }

        bool FirstPenNoteOpen
        {
            get { return game.View == FarmViewMode.Game && FarmTutorial.FirstPenNote(TutorialFarmState, game.Simulation.Rules); }
        }

        internal bool TutorialModalOpen
        {
            // Only the welcome and an active Mini count as modal. The step panel and first-pen
            // note do not disable the HUD.
            get { return FullGameTutorials && (WelcomeOpen || activeMini != null); }
        }

        void DrawDesktopTutorial()
        {
            game.FarmView.SetTutorialGlow(null);
        }

        // The step panel yields while a Mini, a panel or the pause menu owns the screen.
        bool AnyOtherModalOpen
        {
            get { return activeMini != null || Panels.IsOpen || game.Pause.IsOpen; }
        }

        void DrawTutorialMockup()
        {
            ValraVik.Core.TutorialGuide guide = StepOpen ? FarmTutorial.Guide(game.Simulation) : null;
            // The refocus runs before the modal check, so a step change during a Mini or a panel
            // still moves the camera.
            MaybeRefocusCamera(guide);
            // Only the garden-bed step makes its cells glow.
            game.FarmView.SetTutorialGlow(guide != null && guide.ArrowTarget == ValraVik.Core.TutorialArrowTarget.Beds ? guide.Cells : null);
            if (FirstPenNoteOpen) DrawFirstPenNote();
            // The first-pen note does not depend on the step guide and is drawn even while another
            // modal is open.
            if (guide == null || AnyOtherModalOpen) return;
            MockupCanvas c = TutorialCanvas;
            c.Begin("Step");
            try
            {
                Matrix4x4 matrix = GUI.matrix;
                // The step panel is drawn translated by StepOffset. The arrow drawn after it uses
                // the untranslated matrix.
                GUI.matrix = matrix * Matrix4x4.Translate(FarmHudGeometry.StepOffset(c.Layout, HudLayout));
                try { DrawStep(c, guide); }
                finally { GUI.matrix = matrix; }
            }
            finally { c.End(); }
            DrawTutorialArrow(guide);
        }

        void DrawTutorialModal()
        {
            if (!FullGameTutorials) return;
            if (WelcomeOpen)
            {
                // The welcome story shown once per save.
                MockupCanvas c = TutorialCanvas;
                c.Begin("Welcome");
                try
                {
                    DrawWelcome(c);
                }
                finally { c.End(); }
            }
            DrawMiniTutorial();
        }

        void DrawWelcome(MockupCanvas c)
        {
            c.Dim(.4f);
            c.Piece("panel");
            c.Text("title", FarmText.Get("tutorial.v3.welcome.title"));
            c.Text("line1", FarmText.Get("tutorial.v3.welcome_line1"));
            c.Text("line2", FarmText.Get("tutorial.v3.welcome_line2"));
            if (c.Button("start")) FarmTutorial.Continue(game.Simulation);
            c.Text("button", FarmText.Get("tutorial.v3.start"));
            if (c.Button("skip")) FarmTutorial.Skip(TutorialFarmState);
            c.Text("skip", FarmText.Get("tutorial.v3.skip"));
        }

        void DrawStep(MockupCanvas c, ValraVik.Core.TutorialGuide guide)
        {
            MockupLayout l = c.Layout;
            // A layout without the step portrait draws nothing.
            if (l.StepPortrait == null) return;
            bool hasChecklist = guide.ChecklistIndex >= 0;
            c.Piece(hasChecklist ? "panel" : "panel_info");
            DrawPortrait(Circle(l.StepPortrait), 0);
            c.Piece("portrait_ring");

            Rect panel = (l.Piece(hasChecklist ? "panel" : "panel_info") ?? l.Piece("panel")).Rect;
            DrawGuideText(c, l, panel, guide);
            if (hasChecklist)
            {
                MockupCanvas.Fill(new Rect(l.Divider.X - l.Divider.Width * .5f, Mathf.Min(l.Divider.Y0, l.Divider.Y1),
                    l.Divider.Width, Mathf.Abs(l.Divider.Y1 - l.Divider.Y0)), MockupLayout.ParseColor(l.Divider.Color));
                ChecklistRows(c, l, guide);
                return;
            }
            // Info steps have no checklist and advance on this button. The Finish step labels it
            // done, the others next.
            if (guide.IsInfo && InfoButton(c, panel,
                "tutorial.v3." + (guide.CurrentStep == ValraVik.Core.FarmTutorial.Step.Farewell ? "done" : "next")))
            {
                FarmTutorial.Continue(game.Simulation);
            }
        }

        void DrawGuideText(MockupCanvas c, MockupLayout l, Rect panel, ValraVik.Core.TutorialGuide guide)
        {
            // A missing title/hint piece draws nothing.
            MockupText title = l.Text("headline"), hint = l.Text("hint");
            if (title == null || hint == null) return;
            bool hasChecklist = guide.ChecklistIndex >= 0;
            float left = title.Left ?? title.Cx - title.MaxWidth * .5f;
            // Without a checklist the copy may run to the panel's right margin.
            float width = hasChecklist ? title.MaxWidth : panel.xMax - 44 - left;
            // Progress over the heading over the hint, centred on the portrait.
            string headline = FarmText.Get(guide.TitleKey), instruction = FarmText.Get(guide.HintKey);
            // The title size shrinks under a height limit of 2.6 lines at the layout size. The
            // width depends on whether a checklist is shown.
            int titleSize = MockupCanvas.ShrinkToFitHeight(title.Size, 24, title.Size * 2.6f,
                s => c.WrappedHeight(headline, s, width));
            // Each block reserves at least 1.2 lines of its size, so an empty string still takes a
            // line.
            float titleHeight = Mathf.Max(c.WrappedHeight(headline, titleSize, width), titleSize * 1.2f);
            float hintHeight = Mathf.Max(c.WrappedHeight(instruction, hint.Size, width), hint.Size * 1.2f);
            MockupText progressStyle = hasChecklist ? l.Text("title") : null;
            string progress = progressStyle != null ? FarmText.Format("tutorial.v3.progress", guide.ChecklistIndex + 1) : null;
            float progressHeight = progressStyle != null ? progressStyle.Size * 1.3f + 4 : 0;
            float groupHeight = progressHeight + titleHeight + 8 + hintHeight;
            // Centred on the portrait, kept clear of the panel bottom or the info button.
            float anchorY = l.StepPortrait != null ? l.StepPortrait.Cy : panel.center.y;
            // Without a checklist the text must also clear the info button, staying 10 above its
            // top.
            float top = hasChecklist ? panel.yMax - 30 : InfoButtonRect(panel).y - 10;
            // The group is centred on the portrait but never placed above panel.y + 26, and never
            // so low that it passes top. The Max keeps the clamp's bounds ordered, so a group too
            // tall for the space pins to panel.y + 26. Example: anchor 200, group 100, panel.y 50,
            // top 260 give y = 150.
            float y = Mathf.Clamp(anchorY - groupHeight * .5f, panel.y + 26, Mathf.Max(panel.y + 26, top - groupHeight));
            if (progressStyle != null)
                c.TextWrapped(new Rect(left, y, width, progressHeight), progress, progressStyle.Size,
                    progressStyle.Color, progressStyle.Shadow, TextAnchor.UpperLeft);
            y += progressHeight;
            c.TextWrapped(new Rect(left, y, width, titleHeight), headline, titleSize, title.Color,
                title.Shadow, TextAnchor.UpperLeft);
            c.TextWrapped(new Rect(left, y + titleHeight + 8, width, hintHeight + 4), instruction, hint.Size, hint.Color,
                hint.Shadow, TextAnchor.UpperLeft);
        }

        // Sized from the button artwork; the same rect serves drawing and hit-testing.
        Rect InfoButtonRect(Rect panel)
        {
            Texture2D texture = Ui.Texture("Tutorial/System/button");
            float width = texture != null ? texture.width : 313, height = texture != null ? texture.height : 67;
            // The button is inset from the panel's bottom-right by SeasonRingWidth, so changing
            // that constant moves this button too. Without art, the 313 × 67 size still gives the
            // text layout and hit area a rect.
            return new Rect(panel.xMax - SeasonRingWidth - width, panel.yMax - SeasonRingWidth - height, width, height);
        }

        bool InfoButton(MockupCanvas c, Rect panel, string key)
        {
            Texture2D art = Ui.Texture("Tutorial/System/button");
            Rect rect = InfoButtonRect(panel);
            // Passive focus means the button never takes keyboard focus. GetTypeForControl filters
            // mouse events away while another control holds hotControl, so once captured, only
            // this button sees its release.
            int id = GUIUtility.GetControlID(FocusType.Passive, rect);
            bool hover = GUI.enabled && rect.Contains(Event.current.mousePosition), activate = false;
            // A press on the button captures it; the release over it activates.
            switch (Event.current.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                case EventType.TouchDown:
                    if (GUI.enabled && Event.current.button == 0 && hover) { GUIUtility.hotControl = id; Event.current.Use(); }
                    break;
                case EventType.MouseUp:
                case EventType.TouchUp:
                    // Activation needs the release to land over the button. Releasing elsewhere
                    // only clears the capture.
                    if (GUIUtility.hotControl == id && Event.current.button == 0) { GUIUtility.hotControl = 0; activate = GUI.enabled && hover; Event.current.Use(); }
                    break;
            }
            string codes = hover ? GUIUtility.hotControl == id ? "_pressed" : "_hover" : "";
            // Hover and pressed art fall back to the plain button art when missing.
            MockupCanvas.Draw(rect, (codes.Length == 0 ? null : Ui.Texture("Tutorial/System/button" + codes)) ?? art);
            c.Text(new MockupText { Cx = rect.center.x, Cy = rect.center.y, MaxWidth = rect.width - 24, Align = "center",
                Color = "#FFFFFF", Shadow = "#2F4A17", Size = 28 }, FarmText.Get(key));
            return FarmAudio.Button(activate);
        }

        void ChecklistRows(MockupCanvas c, MockupLayout l, ValraVik.Core.TutorialGuide guide)
        {
            MockupChecklist checklist = l.Checklist;
            float bullet = l.Piece(checklist.EmptyTexture).W;
            // The pill and pointer move by the active row's offset from row 0 in the layout.
            float delta = checklist.RowY[guide.ChecklistIndex] - checklist.RowY[0];
            // The highlight pill and pointer slide to the active row.
            MockupPiece pill = l.Piece("highlight_pill");
            MockupPiece pointer = l.Piece("pointer");
            MockupCanvas.Draw(new Rect(pill.X, pill.Y + delta, pill.W, pill.H), c.Texture("highlight_pill"));
            // There are exactly five rows, so ChecklistDone and Checklist.RowY need at least five
            // entries each.
            for (int i = 0; i < 5; i++)
            {
                string state = guide.ChecklistDone[i] ? checklist.DoneTexture
                    : i == guide.ChecklistIndex ? checklist.CurrentTexture : checklist.EmptyTexture;
                MockupCanvas.Draw(new Rect(checklist.BulletCx - bullet * .5f,
                    checklist.RowY[i] - bullet * .5f, bullet, bullet), c.Texture(state));
                // There are five rows; each is named after the step at its index.
                string key = "tutorial.v3.checklist." + ((ValraVik.Core.FarmTutorial.Step)(i + 1)).ToString().ToLowerInvariant();
                MockupText label = l.Text("row" + i);
                // The active row takes row0's colour and every other row takes row1's, whatever
                // their own layout colours.
                c.Text(new MockupText { Cx = label.Cx, Cy = label.Cy, Left = label.Left, MaxWidth = label.MaxWidth,
                    Size = label.Size, Align = label.Align, Shadow = label.Shadow,
                    Color = i == guide.ChecklistIndex ? l.Text("row0").Color : l.Text("row1").Color }, FarmText.Get(key));
            }
            MockupCanvas.Draw(new Rect(pointer.X, pointer.Y + delta, pointer.W, pointer.H),
                c.Texture("pointer"));
        }

        // A HUD-space point over a tutorial surface: the step panel while it shows, or the
        // first-pen note.
        bool TutorialContains(Vector2 p) =>
            (StepOpen && !AnyOtherModalOpen && StepBubbleRect().Contains(p)) || (FirstPenNoteOpen && TutorialNote.Contains(p));

        // The step panel's rect in HUD space, or the fallback note.
        Rect StepBubbleRect()
        {
            MockupLayout l = TutorialCanvas.Load("Step");
            return l.Piece("panel") != null ? FarmHudGeometry.StepBubbleRect(l, HudLayout) : TutorialNote;
        }

        void MaybeRefocusCamera(ValraVik.Core.TutorialGuide guide)
        {
            if (guide == null || (int)guide.CurrentStep == lastFocusedStep) return;
            // This is recorded before the view check. A step that begins outside the farm view is
            // therefore never refocused later.
            lastFocusedStep = (int)guide.CurrentStep;
            if (game.View == FarmViewMode.Game)
            {
                Vector3? target = TutorialTarget(guide);
                if (target != null) game.CameraRig.FocusOn(target.Value);
            }
        }

        // ArrowTarget names which HUD control or world location the current step points at.
        void DrawTutorialArrow(ValraVik.Core.TutorialGuide guide)
        {
            if (game.View != FarmViewMode.Game) return;
            if (guide.ArrowTarget == ValraVik.Core.TutorialArrowTarget.DesktopButton || guide.ArrowTarget == ValraVik.Core.TutorialArrowTarget.SeedCard)
            {
                Rect button = guide.ArrowTarget == ValraVik.Core.TutorialArrowTarget.SeedCard
                    ? (UseMockup ? HudLayout.Piece("seed_card").Rect : SeedSelector) : (UseMockup ? MockupViewButton : ViewButton);
                bool down = guide.ArrowTarget == ValraVik.Core.TutorialArrowTarget.SeedCard;
                // The seeds arrow points down from just above the seed card. The land-switch arrow
                // points up from just below the view button. Both keep 4 units of clearance.
                TutorialArrow(new Vector2(button.center.x, down ? button.yMin - 4 : button.yMax + 4), down);
                return;
            }
            Vector3? target = TutorialTarget(guide);
            if (target == null) return;
            var p = game.CameraRig.Camera.WorldToScreenPoint(target.Value);
            if (p.z <= 0) return;
            TutorialArrow(UseMockup ? FarmHudGeometry.DesignPoint(new Vector2(p.x, p.y), Screen.width, Screen.height) : new Vector2(p.x / Scale, (Screen.height - p.y) / Scale), true);
        }

        Vector3? TutorialTarget(ValraVik.Core.TutorialGuide guide)
        {
            var state = TutorialFarmState;
            // Cell indexes run row by row: index i is cell (i % Width, i / Width). With Width 20,
            // index 45 is cell (5, 2).
            var storage = game.Simulation.Rules.Places.Storage.ToVec2();
            // The guide's declared garden bed.
            if (guide.ArrowTarget == ValraVik.Core.TutorialArrowTarget.Beds && guide.Cells?.Count > 0)
                return game.FarmView.CellPoint(guide.Cells[0] % state.Width + .5f, guide.Cells[0] / state.Width + .5f, .25f);
            if (guide.ArrowTarget == ValraVik.Core.TutorialArrowTarget.Storage)
                return game.FarmView.CellPoint(storage.X, storage.Y, .6f);
            if (guide.ArrowTarget == ValraVik.Core.TutorialArrowTarget.HiringSign)
                return HiringSignView.RootPoint(game.Simulation.Rules.Grid, game.Simulation.Rules.Places.House) + Vector3.up;
            // The first campfire on the farm.
            if (guide.ArrowTarget == ValraVik.Core.TutorialArrowTarget.Campfire)
            {
                // The first campfire in Buildings order wins. With none, the step gets neither an
                // arrow nor a camera focus.
                foreach (var building in state.Buildings)
                    if (building.Type == "campfire")
                        return game.FarmView.CellPoint(building.Origin.X + .5f, building.Origin.Y + .5f, .4f);
                return null;
            }
            // The nearest rock pile or tree to storage.
            int best = -1; float bestDistance = float.MaxValue;
            for (int i = 0; i < state.Cells.Count; i++)
            {
                var cell = state.Cells[i];
                bool match;
                // Rock piles match on any claimed cell at Stage 2. Trees match only on their anchor cell
                // (their own cell when they have no anchor), so a tree covering several cells counts once.
                if (guide.ArrowTarget == ValraVik.Core.TutorialArrowTarget.RockPile)
                    match = cell.Land == ValraVik.Core.Land.Claimed && cell.Resource?.Kind == ValraVik.Core.ResourceKind.Quarry && cell.Resource.Stage == 2;
                else if (guide.ArrowTarget == ValraVik.Core.TutorialArrowTarget.Tree)
                    match = cell.Land == ValraVik.Core.Land.Claimed && cell.Resource?.Kind == ValraVik.Core.ResourceKind.Tree && (cell.Resource.Anchor ?? i) == i;
                else
                    match = false;
                if (!match) continue;
                // Distance is taken from the cell's integer coordinates to the storage point.
                float distance = ValraVik.Core.Vec2.Distance(new ValraVik.Core.Vec2(i % state.Width, i / state.Width), storage);
                // Strict < keeps the earlier cell on a tie.
                if (distance < bestDistance) { best = i; bestDistance = distance; }
            }
            if (best < 0) return null;
            int x0 = best % state.Width, y0 = best / state.Width;
            // The rock-pile target is the cell's (x0, y0) point, while a tree target is the
            // cell centre. Each uses its own height.
            return guide.ArrowTarget == ValraVik.Core.TutorialArrowTarget.RockPile ? game.FarmView.CellPoint(x0, y0, .55f) : game.FarmView.CellPoint(x0 + .5f, y0 + .5f, .45f);
        }

        void TutorialArrow(Vector2 tip, bool pointsDown)
        {
            Texture2D arrow = Ui.Texture("Kit/arrow");
            if (arrow == null || Event.current.type != EventType.Repaint) return;
            // The arrow is drawn at 62% of the texture size. The rotation turns the art to point
            // down (90) or up (-90).
            float length = arrow.width * .62f, thickness = arrow.height * .62f;
            float bounce = Mathf.Abs(Mathf.Sin(Time.unscaledTime * 4.5f)) * 12;
            // The tip stays 4 units plus the bounce away from the target. The bounce is |sin(4.5
            // t)| × 12 and repeats about every 0.7 s.
            Vector2 center = new Vector2(tip.x, pointsDown ? tip.y - length * .5f - 4 - bounce : tip.y + length * .5f + 4 + bounce);
            Matrix4x4 matrix = GUI.matrix;
            FarmUiSkin.RotateAround(pointsDown ? 90 : -90, center);
            GUI.DrawTexture(new Rect(center.x - length * .5f, center.y - thickness * .5f, length, thickness), arrow);
            GUI.matrix = matrix;
        }

        void DrawFirstPenNote()
        {
            Rect r = TutorialNote;
            Ui.PaperPanel(r);
            DrawPortrait(new Rect(r.x + 22, r.y + 50, 118, 118), 0);
            Ui.FittedText(new Rect(r.x + 160, r.y + 24, r.width - 190, 170), FarmText.Get("tutorial.first_pen"),
                24, FarmUiSkin.Ink, TextAnchor.UpperLeft, true, 1);
            if (Ui.Action(new Rect(r.xMax - 196, r.yMax - 62, 170, 46), Ui.Content(FarmText.Get("tutorial.understood")), true, false))
                FarmTutorial.DismissFirstPen(TutorialFarmState);
        }

        // The plain-panel tutorial used when the mockup art is absent.
        void DrawTutorialFallback()
        {
            // The fallback always clears the glow.
            game.FarmView.SetTutorialGlow(null);
            if (!TutorialActive && !FirstPenNoteOpen) return;
            // The first-pen note takes the panel in place of the step guide.
            if (FirstPenNoteOpen)
            {
                DrawFirstPenNote();
                return;
            }
            Rect r = TutorialNote;
            Ui.PaperPanel(r);
            DrawPortrait(new Rect(r.x + 22, r.y + 50, 118, 118), 0);
            FarmSimulation sim = game.Simulation;
            ValraVik.Core.FarmTutorial.Step step = ValraVik.Core.FarmTutorial.Current(sim.State);
            ValraVik.Core.TutorialGuide guide = ValraVik.Core.FarmTutorial.Guide(sim);
            MaybeRefocusCamera(guide);
            bool hasChecklist = guide.ChecklistIndex >= 0;
            if (hasChecklist)
            {
                Ui.FittedText(new Rect(r.x + 160, r.y + 18, 300, 30), FarmText.Format("tutorial.v3.progress", guide.ChecklistIndex + 1),
                    20, FarmUiSkin.Ink, TextAnchor.MiddleLeft, false, 1);
                for (int i = 0; i < 5; i++)
                {
                    string prefix = guide.ChecklistDone[i] ? "✓ " : i == guide.ChecklistIndex ? "▶ " : "○ ";
                    Ui.FittedText(new Rect(r.xMax - 180, r.y + 53 + i * 30, 166, 28),
                        prefix + FarmText.Get("tutorial.v3.checklist." + ((ValraVik.Core.FarmTutorial.Step)(i + 1)).ToString().ToLowerInvariant()), 18,
                        i == guide.ChecklistIndex ? FarmUiSkin.Ink : Color.gray, TextAnchor.MiddleLeft, false, 1);
                }
            }
            float titleWidth = hasChecklist ? 310 : r.width - 190;
            Ui.FittedText(new Rect(r.x + 160, r.y + 50, titleWidth, 58),
                FarmText.Get(guide.TitleKey), 24, FarmUiSkin.Ink, TextAnchor.UpperLeft, true, 1);
            Ui.FittedText(new Rect(r.x + 160, r.y + 112, titleWidth, 78),
                FarmText.Get(guide.HintKey), 20, FarmUiSkin.Ink, TextAnchor.UpperLeft, true, 1);
            Rect button = new Rect(r.xMax - 196, r.yMax - 62, 170, 46);
            if (guide.IsInfo && Ui.Action(button, Ui.Content(FarmText.Get(
                step == ValraVik.Core.FarmTutorial.Step.Farewell ? "tutorial.v3.done"
                : step == ValraVik.Core.FarmTutorial.Step.Welcome ? "tutorial.v3.start" : "tutorial.v3.next")), true, false))
                FarmTutorial.Continue(sim);
            if (step == ValraVik.Core.FarmTutorial.Step.Welcome
                && Ui.Action(new Rect(r.x + 160, r.yMax - 58, 200, 40), Ui.Content(FarmText.Get("tutorial.v3.skip")), false, false))
            {
                FarmTutorial.Skip(sim.State);
            }
            if (!AnyOtherModalOpen) DrawTutorialArrow(guide);
        }


        // ----- painted order zones ------------------------------
        bool HasActiveZones(FarmSimulation sim)
        {
            // Returns on the first element, so the rest of the sequence is never enumerated.
            foreach (FarmSimulation.ZoneProgress zone in sim.ActiveZones())
                return true;
            return false;
        }

        // While zones are active the avatar's order slots list them, each with its progress
        // and a cancel badge.
        void DrawZoneOrderSlots(MockupCanvas c, MockupLayout l, FarmSimulation sim)
        {
            int count = 0;
            foreach (FarmSimulation.ZoneProgress zone in sim.ActiveZones()) count++;
            c.Text("order", FarmText.Format(OrdersZoneKey(count), count));
            MockupCancelBadge badge = TutorialCanvas.Load("Zones").CancelBadge;
            float cardBottom = l.Piece("avatar").Rect.yMax;
            int slotIndex = 0, cancel = -1;
            foreach (FarmSimulation.ZoneProgress z in sim.ActiveZones())
            {
                // Zones beyond the layout's order slots get no slot, although the count text above
                // includes them.
                if (slotIndex >= l.Orders.Length) break;
                float[] o = l.Orders[slotIndex];
                Rect slot = FarmHudGeometry.Circle(o[0], o[1], l.OrderRadius);
                Ui.Icon(new Rect(slot.x + 6, slot.y + 6, slot.width - 12, slot.height - 12), ZoneIcon(z.Zone));
                Ui.FittedText(ZoneSlotCountRect(slot, cardBottom), z.Done + "/" + z.Total, 15, FarmUiSkin.Ink, TextAnchor.MiddleCenter, false, 1);
                if (badge != null)
                {
                    Rect cancelRect = new Rect(slot.center.x + CancelBadgeOffset.x, slot.center.y + CancelBadgeOffset.y, badge.W, badge.H);
                    int id = z.Zone.Id;
                    if (c.Button(cancelRect, cancelRect, null, false, true, null)) cancel = id;
                    MockupCanvas.Draw(cancelRect, Ui.Texture("Tutorial/Zones/" + badge.Texture));
                    Ui.HoverTip(cancelRect, "zone.cancel_tip");
                }
                slotIndex++;
            }
            // Cancelled after the loop so the zone list is not changed while it is enumerated.
            if (cancel >= 0) sim.CancelZone(cancel);
        }

        public static string OrdersZoneKey(int count)
        {
            // Only a count of exactly one takes the singular key. In this class it is called only
            // after HasActiveZones, so the count is at least one.
            return count == 1 ? "hud.orders_zone" : "hud.orders_zones";
        }

        // The done/total caption between an order slot and the bottom of the avatar card.
        public static Rect ZoneSlotCountRect(Rect circle, float cardBottom)
        {
            // room is the gap between the slot's bottom and the card's bottom. The caption is 10
            // to 18 high and centred in that gap. Room 20 gives height 18 starting at circle.yMax
            // + 1. Room 8 gives height 10, which overhangs the gap by 1 on each side.
            float room = cardBottom - circle.yMax;
            float height = Mathf.Clamp(room - 2, 10, 18);
            return new Rect(circle.x - 10, circle.yMax + room * .5f - height * .5f, circle.width + 20, height);
        }

        Texture2D ZoneIcon(ZoneOrder zone)
        {
            if (zone.Kind == ZoneKind.Sow) return SeedPacket(zone.CropId);
            switch (zone.Kind)
            {
                case ZoneKind.Fell: return Ui.Texture("Icons/tool_fell");
                case ZoneKind.Quarry: return Ui.Texture("Icons/res_stone");
                case ZoneKind.ClearWeed: return Ui.Texture("Icons/tool_weeds");
                case ZoneKind.Plow: return Ui.Texture("Icons/tool_plow");
                default: return Ui.Texture("Icons/tool_harvest");
            }
        }

        static string ZoneVerbKey(ZoneKind kind)
        {
            switch (kind)
            {
                case ZoneKind.Sow: return "zone.sow";
                case ZoneKind.Fell: return "zone.fell";
                case ZoneKind.ClearWeed: return "zone.clearweed";
                case ZoneKind.Harvest: return "zone.harvest";
                case ZoneKind.Plow: return "zone.plow";
                default: return "zone.quarry";
            }
        }

        string ZoneTagText(FarmSimulation.ZoneProgress z)
        {
            if (z.Zone.Kind == ZoneKind.Sow) return FarmText.Format("zone.tag_sow", FarmText.Get(ZoneVerbKey(z.Zone.Kind)), FarmText.Item(z.Zone.CropId), z.Total);
            return FarmText.Format("zone.tag_progress", FarmText.Get(ZoneVerbKey(z.Zone.Kind)), z.Done, z.Total);
        }

        // Overlapping zones are grouped (union-find) and outlined as one rectangle.
        const float TagRows = 60f, TagTrimRows = 7f, ZoneTagLift = 8f;

        int zoneCount;
        readonly FarmSimulation.ZoneProgress[] zoneBuffer = new FarmSimulation.ZoneProgress[8];
        readonly int[] zoneGroup = new int[8];

        GUIStyle zoneTagStyle;
        readonly GUIContent zoneTagContent = new GUIContent();
        const float ZoneTagGap = 8;
        const float TagIcon = 38;

        void DrawZonesWorld()
        {
            if (game.View != FarmViewMode.Game) return;
            FarmSimulation sim = game.Simulation;
            MockupLayout zl = TutorialCanvas.Load("Zones");
            if (zl.ZoneTag == null) return;
            zoneCount = 0;
            foreach (FarmSimulation.ZoneProgress z in sim.ActiveZones())
            {
                // Only as many active zones as the buffer holds (eight) are outlined. Later ones
                // are skipped for this frame.
                if (zoneCount == zoneBuffer.Length) break;
                zoneBuffer[zoneCount] = z; zoneGroup[zoneCount] = zoneCount; zoneCount++;
            }
            for (int a = 0; a < zoneCount; a++)
                for (int b = a + 1; b < zoneCount; b++)
                    if (Overlap(zoneBuffer[a].Zone, zoneBuffer[b].Zone)) Join(a, b);
            // Each root stands for one group. Its outline is the bounding box of every member, and
            // it takes the cream dash if any member sows.
            for (int r = 0; r < zoneCount; r++)
            {
                if (Root(r) != r) continue;
                int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
                int zones = 0; bool sow = false;
                for (int i = 0; i < zoneCount; i++)
                {
                    if (Root(i) != r) continue;
                    FarmSimulation.ZoneProgress z = zoneBuffer[i];
                    zones++;
                    minX = Mathf.Min(minX, z.Zone.X); minY = Mathf.Min(minY, z.Zone.Y);
                    maxX = Mathf.Max(maxX, z.Zone.X + z.Zone.W); maxY = Mathf.Max(maxY, z.Zone.Y + z.Zone.H);
                    sow |= z.Zone.Kind == ZoneKind.Sow;
                }
                float tagCx, tagTop;
                // A corner behind the camera skips the whole group, including its tags. A lone
                // zone gets the full tag with verb and counts; a merged group gets one compact
                // done/total tag per zone.
                if (!DrawZoneOutline(zl, minX, minY, maxX - minX, maxY - minY, sow, out tagCx, out tagTop)) continue;
                if (zones == 1) DrawZoneTag(zl, tagCx, tagTop, ZoneIcon(zoneBuffer[r].Zone), ZoneTagText(zoneBuffer[r]));
                else
                {
                    // Compact: icon + done/total tags laid end to end, centred on the shape.
                    float total = -ZoneTagGap;
                    // total starts at minus one gap, so n tags get n - 1 gaps. Widths 80 and 100
                    // give -8 + 88 + 108 = 188, and x starts at tagCx - 94.
                    for (int i = 0; i < zoneCount; i++) if (Root(i) == r) total += CompactTagWidth(zl, zoneBuffer[i]) + ZoneTagGap;
                    float x = tagCx - total * .5f;
                    for (int i = 0; i < zoneCount; i++)
                    {
                        if (Root(i) != r) continue;
                        float w = CompactTagWidth(zl, zoneBuffer[i]);
                        DrawZoneTag(zl, x + w * .5f, tagTop, ZoneIcon(zoneBuffer[i].Zone), CompactText(zoneBuffer[i]), w);
                        x += w + ZoneTagGap;
                    }
                }
            }
            // The rectangle currently being dragged out; a zero-area drag draws nothing.
            if (game.Input.ZoneDrag.HasValue && FarmInput.IsZoneTool(game.Input.Tool))
            {
                var (a, b) = game.Input.ZoneDrag.Value;
                if (a != b)
                {
                    var (x, y, w, h) = FarmZonesInput.Rect(a, b);
                    // Sow and Plow drags preview with the cream dash used for sow zones; the other
                    // zone tools use the green dash.
                    bool sow = game.Input.Tool == FarmTool.Sow || game.Input.Tool == FarmTool.Plow;
                    float _, __;
                    DrawZoneOutline(zl, x, y, w, h, sow, out _, out __);
                }
            }
        }

        // The outline runs along tile corners, half a tile outside the cell centres.
        public static (float west, float south, float east, float north) ZoneCorners(int x, int y, int w, int h)
        {
            // Cell (x, y) spans x - .5 to x + .5, so the outline runs on tile corners. A zone at x
            // = 2 with w = 3 gives west 1.5 and east 4.5.
            return (x - .5f, y - .5f, x + w - .5f, y + h - .5f);
        }

        static bool Overlap(ZoneOrder a, ZoneOrder b)
        {
            // This is a half-open test, so zones that only share an edge do not overlap. Example:
            // X=0, W=3 and X=3, W=2 give 3 < 3, which is false, so they stay in separate groups.
            return a.X < b.X + b.W && b.X < a.X + a.W && a.Y < b.Y + b.H && b.Y < a.Y + a.H;
        }

        int Root(int i)
        {
            // Path halving: each step points the node at its grandparent, which keeps later
            // lookups short.
            while (zoneGroup[i] != i)
            {
                zoneGroup[i] = zoneGroup[zoneGroup[i]];
                i = zoneGroup[i];
            }
            return i;
        }

        void Join(int a, int b)
        {
            int ra = Root(a), rb = Root(b);
            // The larger root is always hung under the smaller one, so a group's root is its
            // lowest buffer index. DrawZonesWorld relies on this: it visits each group once
            // through Root(r) == r, and for a single-zone group zoneBuffer[r] is that zone.
            if (ra != rb) zoneGroup[Mathf.Max(ra, rb)] = Mathf.Min(ra, rb);
        }

        static string CompactText(FarmSimulation.ZoneProgress z) { return z.Done + "/" + z.Total; }

        float CompactTagWidth(MockupLayout zl, FarmSimulation.ZoneProgress z)
        {
            return zl.ZoneTag.TextLeft + zl.ZoneTag.CapRight + 14 + TagTextWidth(CompactText(z));
        }

        // Projects the zone's corners and draws a dashed outline with corner pins.
        // Returns false if a corner projects behind the camera.
        bool DrawZoneOutline(MockupLayout zl, int x, int y, int w, int h, bool sow, out float tagCx, out float tagTop)
        {
            tagCx = tagTop = 0;
            (float west, float south, float east, float north) = ZoneCorners(x, y, w, h);
            Vector2 nw, ne, sw, se;
            if (!ProjectCell(west, south, out sw) || !ProjectCell(east, south, out se)
                || !ProjectCell(west, north, out nw) || !ProjectCell(east, north, out ne)) return false;
            MockupDash dash = sow ? zl.Dash.Cream : zl.Dash.Green;
            Color edgeTint = MockupLayout.ParseColor(dash.Color);
            DashedEdge(sw, se, edgeTint, dash.Len, dash.Gap, dash.Thickness);
            DashedEdge(se, ne, edgeTint, dash.Len, dash.Gap, dash.Thickness);
            DashedEdge(ne, nw, edgeTint, dash.Len, dash.Gap, dash.Thickness);
            DashedEdge(nw, sw, edgeTint, dash.Len, dash.Gap, dash.Thickness);
            MockupCornerPin cp = zl.CornerPin;
            Texture2D pinTexture = Ui.Texture("Tutorial/Zones/" + cp.Texture);
            if (Event.current.type == EventType.Repaint && pinTexture != null)
            {
                Pin(pinTexture, cp, sw); Pin(pinTexture, cp, se);
                Pin(pinTexture, cp, nw); Pin(pinTexture, cp, ne);
            }
            // The tag centres over the outline and sits above its topmost corner.
            tagCx = (Mathf.Min(nw.x, sw.x) + Mathf.Max(ne.x, se.x)) * .5f;
            // GUI y grows downward, so the smallest projected y is the corner that is topmost on
            // screen.
            tagTop = Mathf.Min(Mathf.Min(nw.y, ne.y), Mathf.Min(sw.y, se.y));
            return true;
        }

        static void Pin(Texture2D texture, MockupCornerPin pin, Vector2 corner)
        {
            // Pins bottom-anchor at the corner.
            MockupCanvas.Draw(new Rect(corner.x - pin.W * .5f, corner.y - pin.AnchorY, pin.W, pin.H), texture);
        }

        // Where a zone slot's cancel badge sits relative to the slot's centre.
        static readonly Vector2 CancelBadgeOffset = new Vector2(-12, -24);

        // World cell point → HUD design space (mockup) or scaled GUI space (fallback).
        bool ProjectCell(float cellX, float cellY, out Vector2 design)
        {
            Vector3 world = game.FarmView.CellPoint(cellX, cellY, .04f);
            Vector3 p = game.CameraRig.Camera.WorldToScreenPoint(world);
            // A point at or behind the camera plane has z <= 0 and is rejected rather than drawn
            // at a mirrored position.
            if (p.z <= 0) { design = default; return false; }
            design = UseMockup ? FarmHudGeometry.DesignPoint(new Vector2(p.x, p.y), Screen.width, Screen.height) : new Vector2(p.x / Scale, (Screen.height - p.y) / Scale);
            return true;
        }

        // Dashes from a toward b, the first starting exactly at a.
        static void DashedEdge(Vector2 a, Vector2 b, Color color, float len, float gap, float thickness)
        {
            if (Event.current.type != EventType.Repaint) return;
            float distance = Vector2.Distance(a, b);
            if (distance <= 0) return;
            Vector2 step = (b - a) / distance;
            float angle = Mathf.Atan2(step.y, step.x) * Mathf.Rad2Deg;
            // The period is at least one unit, so a zero or negative len + gap cannot stall the
            // loop. Example: distance 25, len 8 and gap 4 give dashes starting at 0, 12 and 24.
            float period = Mathf.Max(1f, len + gap);
            Color previousColor = GUI.color;
            GUI.color = color;
            for (float start = 0; start < distance; start += period)
            {
                // The last dash is cut to what is left of the edge. In the example above, the dash
                // at 24 is 1 long.
                float length = Mathf.Min(len, distance - start);
                Vector2 from = a + step * start;
                Matrix4x4 hold = GUI.matrix;
                FarmUiSkin.RotateAround(angle, from);
                GUI.DrawTexture(new Rect(from.x, from.y - thickness * .5f, length, thickness), Texture2D.whiteTexture);
                GUI.matrix = hold;
            }
            GUI.color = previousColor;
        }

        float TagTextWidth(string text)
        {
            if (zoneTagStyle == null) zoneTagStyle = new GUIStyle(GUIStyle.none) { wordWrap = false };
            zoneTagStyle.font = Ui.Font;
            zoneTagStyle.fontSize = 26;
            zoneTagContent.text = text;
            return zoneTagStyle.CalcSize(zoneTagContent).x;
        }

        // The zone name tag: a horizontal three-slice with its top rows trimmed, an icon and its text.
        void DrawZoneTag(MockupLayout zl, float cx, float topY, Texture2D icon, string text, float width = 0)
        {
            MockupZoneTag tag = zl.ZoneTag;
            // The compact form is sized to its own text.
            float w = width > 0 ? width : Mathf.Max(tag.W, TagTextWidth(text) + tag.TextLeft + tag.CapRight + 16);
            // The height keeps (TagRows - TagTrimRows) of every TagRows rows of the art. For a
            // tag.H of 60 that is 60 × 53 / 60 = 53. The same ratio goes to DrawThreeSlice as vMin,
            // so the art keeps its proportion.
            float h = tag.H * (TagRows - TagTrimRows) / TagRows;
            // Position and size are rounded to whole units. The tag's bottom edge sits ZoneTagLift
            // above topY, which is the outline's topmost corner.
            Rect rect = new Rect(Mathf.Round(cx - w * .5f), Mathf.Round(topY - ZoneTagLift - h), Mathf.Round(w), Mathf.Round(h));
            DrawThreeSlice(Ui.Texture("Tutorial/Zones/" + tag.Texture), rect, tag.CapLeft, tag.CapRight, TagTrimRows / TagRows);
            if (Event.current.type == EventType.Repaint) Ui.Icon(new Rect(rect.x + 10, rect.center.y - TagIcon * .5f, TagIcon, TagIcon), icon);
            Rect textRect = new Rect(rect.x + tag.TextLeft, rect.y, rect.width - tag.TextLeft - tag.CapRight, rect.height);
            Ui.FittedText(textRect, text, 26, FarmUiSkin.Ink, TextAnchor.MiddleLeft, false, 1);
        }

        // Horizontal three-slice over one texture, starting vMin up the source.
        static void DrawThreeSlice(Texture2D texture, Rect rect, float capLeft, float capRight, float vMin = 0)
        {
            if (texture == null || Event.current.type != EventType.Repaint || rect.width <= 0) return;
            float srcWidth = texture.width;
            float vSpan = 1 - vMin;
            // Each cap is limited to half the rect width. In a narrow rect the two caps meet and
            // the middle width drops to zero, rather than the caps overlapping.
            float left = Mathf.Min(capLeft, rect.width * .5f) / srcWidth;
            float right = Mathf.Min(capRight, rect.width * .5f) / srcWidth;
            float lc = left * srcWidth, rc = right * srcWidth;
            float center = Mathf.Max(0, rect.width - lc - rc);
            GUI.DrawTextureWithTexCoords(new Rect(rect.x, rect.y, lc, rect.height), texture, new Rect(0, vMin, left, vSpan));
            // The middle overlaps each cap by a pixel so no seam shows between them.
            if (center > 0) GUI.DrawTextureWithTexCoords(new Rect(rect.x + lc - 1, rect.y, center + 2, rect.height), texture, new Rect(left, vMin, Mathf.Max(0, 1 - left - right), vSpan));
            GUI.DrawTextureWithTexCoords(new Rect(rect.xMax - rc, rect.y, rc, rect.height), texture, new Rect(1 - right, vMin, right, vSpan));
        }
    }
}
