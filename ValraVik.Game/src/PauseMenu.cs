using UnityEngine;
using ValraVik.Core;

namespace ValraVik.Game;

public sealed class PauseMenu
{
    private readonly FarmUiSkin ui;
    private readonly MockupCanvas canvas;
    private readonly MockupText repeated = new MockupText();
    private string tab = "sound";
    private float resetDeadline = -1f;
    private bool rememberMonitor;
    private Vector2 monitorScroll;
    private GUIStyle dialogBody;
    private GUIStyle dialogButton;
    private int monitorPromptId = -1;
    private float monitorRefresh;
    /// <summary>
    /// Static, so the recording state is shared by every instance and readable through OwnsKeyboard
    /// without one.
    /// </summary>
    private static int capturedFrame = -1;
    private static volatile bool recording;
    private static string recordingError;
    private DesktopMonitor[] monitors = System.Array.Empty<DesktopMonitor>();
    private bool input = true;

    public string Tab
    {
        get { return tab; }
        // Unknown tab ids are ignored, and the current tab is kept.
        set { if (System.Array.IndexOf(PauseMenuModel.Tabs, value) >= 0) tab = value; }
    }
    /// <summary>
    /// Stays true for the whole frame in which a key was captured, even after recording has ended,
    /// so other keyboard handlers do not act on that same key press.
    /// </summary>
    public static bool OwnsKeyboard => recording || capturedFrame == Time.frameCount;
    public static bool RecordingHotkey => recording;
    public static void CancelHotkeyRecording() { recording = false; recordingError = null; }
    public static bool UpdateHotkeyRecording()
    {
        // Returns false only when not recording. Otherwise it returns true, meaning the keyboard
        // belongs to this menu this frame.
        if (!recording) return false;
        capturedFrame = Time.frameCount;
        UnityEngine.InputSystem.Keyboard keyboard = UnityEngine.InputSystem.Keyboard.current;
        // With no keyboard or no focus, recording stays on and the keyboard is still reported as
        // owned.
        if (keyboard is null || !Application.isFocused) return true;
        if (keyboard.escapeKey.wasPressedThisFrame) { CancelHotkeyRecording(); return true; }
        // Modifier bit flags: Alt 1, Ctrl 2, Shift 4, so Ctrl+Shift gives 6.
        uint modifiers = (keyboard.ctrlKey.isPressed ? 2u : 0) | (keyboard.altKey.isPressed ? 1u : 0) | (keyboard.shiftKey.isPressed ? 4u : 0);
        foreach (var candidate in keyboard.allKeys)
        {
            if (!candidate.wasPressedThisFrame) continue;
            string name = candidate.keyCode.ToString();
            // A modifier pressed alone is skipped, so recording waits for a non-modifier key.
            if (name.EndsWith("Ctrl", System.StringComparison.Ordinal) || name.EndsWith("Alt", System.StringComparison.Ordinal) || name.EndsWith("Shift", System.StringComparison.Ordinal) || name.EndsWith("Meta", System.StringComparison.Ordinal)) continue;
            // "Digit5" becomes "5"; other key names pass through unchanged.
            string key = name.StartsWith("Digit", System.StringComparison.Ordinal) ? name.Substring(5) : name;
            // The modifiers are turned into text by WallpaperHotkey itself and the last character
            // is dropped. The pressed key's name is then appended, and the whole string goes to
            // TryParse.
            string prefix = new WallpaperHotkey(modifiers, 71u).ToString();
            // An unparseable key or a held Meta key sets an error but leaves recording on, so the
            // user can press another combination straight away.
            if (!WallpaperHotkey.TryParse((prefix.Length > 0 ? prefix.Substring(0, prefix.Length - 1) : "") + key, out WallpaperHotkey parsed) || keyboard.leftMetaKey.isPressed || keyboard.rightMetaKey.isPressed)
            { recordingError = "wallpaper.hotkey_invalid"; return true; }
            WallpaperStartup.ApplyHotkey(parsed);
            recording = false;
            recordingError = null;
            return true;
        }
        return true;
    }

    public PauseMenu(FarmUiSkin skin)
    {
        ui = skin;
        canvas = new MockupCanvas(skin, "V02");
    }

    public void Draw(System.Action close, FarmGame game = null, bool interactive = true)
    {
        canvas.InputEnabled = interactive;
        canvas.Begin("Pause", false);
        bool wasEnabled = GUI.enabled;
        // Every early return still passes through finally, so GUI.enabled is restored and
        // canvas.End always runs.
        try
        {
            // The menu takes no input when the caller has already disabled the GUI.
            input = wasEnabled && interactive;
            MockupLayout design = canvas.Layout;
            var window = design.Piece("panel")?.Rect ?? new Rect(412f, 180f, 1086f, 833f);
            // A left click outside the panel is consumed and releases any held slider. If a
            // wallpaper prompt is open, the click closes only the prompt, not the menu.
            if (input && Event.current.type == EventType.MouseDown && Event.current.button == 0 && FarmHudGeometry.DismissOutside(true, window.Contains(Event.current.mousePosition)))
            { Event.current.Use(); GUIUtility.hotControl = 0; CancelHotkeyRecording();
              if (game?.Wallpaper is { MonitorPrompt: true } || game?.Wallpaper is { FallbackPrompt: true } || game?.Wallpaper is { FailurePrompt: true }) game.Wallpaper.CancelPrompt();
              else close(); return; }
            canvas.Dim(design.Dim);
            if (canvas.Texture("panel") == null)
            {
                MockupCanvas.Fill(design.Piece("panel")?.Rect ?? new Rect(412f, 180f, 1086f, 833f), new Color32(0xFF, 0xF5, 0xDA, 0xFF));
            }
            canvas.Piece("panel");
            // Without a game there is nothing to save: the two bottom art
            // buttons are hidden.
            if (game == null) { HideBakedButton("save"); HideBakedButton("to_title"); }
            canvas.Piece("title_leaves");
            canvas.Piece("heading_leaves");
            // An open prompt replaces the tab contents entirely; tabs and rows are not drawn.
            if (game?.Wallpaper is { MonitorPrompt: true } || game?.Wallpaper is { FallbackPrompt: true } || game?.Wallpaper is { FailurePrompt: true })
            {
                DrawWallpaperDialog(game);
                return;
            }
            // Without row layout, keep the panel usable with a hand-placed
            // back button.
            if (design.Rows is null)
            {
                if (FarmAudio.Button(GUI.Button(new Rect(504f, 874f, 360f, 90f), ui.Text("start.back_short"), ui.Button))) close();
                return;
            }
            foreach (MockupTab item in design.Tabs)
            {
                bool hover = input && TabHit(design, item).Contains(Event.current.mousePosition);
                if (Hit(TabHit(design, item), hover))
                {
                    // The switch sound plays only when the tab actually changes.
                    if (tab != item.Id) FarmAudio.SwitchTab();
                    tab = item.Id;
                    // Clicking any tab, even the current one, stops hotkey recording.
                    CancelHotkeyRecording();
                }
            }
            // Selection is drawn before all labels so the labels stay on top.
            foreach (MockupTab item in design.Tabs)
            {
                bool hover = input && TabHit(design, item).Contains(Event.current.mousePosition);
                if (item.Id == tab || hover) Selection(item, item.Id == tab ? 1f : 0.45f);
            }
            foreach (MockupTab item in design.Tabs) TextAt("tab", FarmText.Get("pause.tab." + item.Id), design.TabLabelLeft, item.Cy);
            canvas.Text("title", FarmText.Get("pause.title"));
            canvas.Text("heading", FarmText.Get("pause.tab." + tab));
            PauseRow[] rows = PauseMenuModel.Rows(tab);
            for (int i = 0; i < rows.Length; i++)
            {
                float rowCy = PauseMenuModel.RowCenter(design, tab, i);
                if (rows[i].Kind == PauseRowKind.Slider) Slider(rows[i], rowCy, game);
                else if (rows[i].Kind == PauseRowKind.Action) DesktopAction(rows[i], rowCy);
                else Toggle(rows[i], rowCy, i);
            }
            if (tab == "game" && game != null) GameChips(game);
            if (canvas.Button("resume")) { CancelHotkeyRecording(); close(); }
            canvas.Text("resume", FarmText.Get(game == null ? "start.back_short" : "pause.resume"));
            if (game != null)
            {
                if (canvas.Button("save")) game.Save();
                canvas.Text("save", FarmText.Get("menu.save"));
                if (canvas.Button("to_title")) game.ReturnToTitle();
                canvas.Text("to_title", FarmText.Get("pause.to_title"));
            }
        }
        finally
        {
            GUI.enabled = wasEnabled;
            canvas.End();
        }
    }

    private void HideBakedButton(string id)
    {
        var panel = canvas.Layout.Piece("panel");
        var piece = canvas.Layout.Piece(id);
        var panelTexture = canvas.Texture("panel");
        // If any piece, the panel texture or the content area is missing, nothing is covered.
        if (panel is null || piece is null || panelTexture == null || canvas.Layout.Content is null) return;
        var restored = piece.Rect;
        // The patch is taken 12 px above the bottom of the content area, where the panel art has
        // no baked button. It is then drawn over the button's own rect.
        restored.y = MockupLayout.RectOf(canvas.Layout.Content).yMax - restored.height - 12f;
        // Texture coordinates run bottom-up while GUI rects run top-down, so v is flipped.
        // Example: panel Y=180, H=833, restored yMax=900 gives v = 1 - 720/833 ≈ 0.136.
        Rect crop = new Rect((restored.x - panel.X) / panel.W, 1f - (restored.yMax - panel.Y) / panel.H, restored.width / panel.W, restored.height / panel.H);
        GUI.DrawTextureWithTexCoords(piece.Rect, panelTexture, crop, true);
    }

    public static Rect TabHit(MockupLayout layout, MockupTab item)
    {
        float left = item.Cx - item.R;
        // The hit area reaches right to cover the label at its maximum width, but never ends short
        // of the circle.
        float right = Mathf.Max(item.Cx + item.R, layout.TabLabelLeft + (layout.Text("tab")?.MaxWidth ?? 0f));
        return new Rect(left, item.Cy - item.R, right - left, item.R * 2f);
    }

    private void Selection(MockupTab item, float alpha)
    {
        MockupRing ring = canvas.Layout.TabSelected;
        Texture2D selected = canvas.Texture(ring.Texture);
        if (selected == null) return;
        Color before = GUI.color;
        GUI.color = new Color(before.r, before.g, before.b, before.a * alpha);
        MockupCanvas.Draw(new Rect(item.Cx + ring.OffsetX, item.Cy + ring.OffsetY, selected.width, selected.height), selected);
        GUI.color = before;
    }

    // Draws text in a layout style's look at a given left edge and vertical
    // centre.
    private void TextAt(string style, string value, float left, float cy, float maxWidth = 0)
    {
        MockupText source = canvas.Layout.Text(style);
        if (source is null) return;
        // One shared MockupText is reused; its fields are overwritten on every call.
        repeated.Left = left;
        repeated.Cx = left;
        repeated.Cy = cy;
        repeated.Align = "left";
        repeated.Size = source.Size;
        // A maxWidth above 0 can only narrow the style's width, never widen it. 0 keeps the
        // style's width.
        repeated.MaxWidth = maxWidth > 0f ? Mathf.Min(source.MaxWidth, maxWidth) : source.MaxWidth;
        repeated.Color = source.Color;
        repeated.Shadow = source.Shadow;
        canvas.Text(repeated, value);
    }

    private bool Hit(Rect rect, bool hover)
    {
        // A click counts only when the press began on this control and the release happens over
        // it. Releasing elsewhere just frees the control.
        int id = GUIUtility.GetControlID(FocusType.Passive, rect);
        bool clicked = false;
        switch (Event.current.GetTypeForControl(id))
        {
            case EventType.MouseDown:
                if (input && Event.current.button == 0 && hover)
                {
                    GUIUtility.hotControl = id;
                    Event.current.Use();
                }
                break;
            case EventType.MouseUp:
                if (GUIUtility.hotControl == id && Event.current.button == 0)
                {
                    GUIUtility.hotControl = 0;
                    clicked = input && hover;
                    Event.current.Use();
                }
                break;
        }
        return FarmAudio.Button(clicked);
    }

    private void Part(string id, Rect rect, Color fallback)
    {
        Texture2D texture = canvas.Texture(id);
        if (texture == null) MockupCanvas.Fill(rect, fallback);
        else MockupCanvas.Draw(rect, texture);
    }

    // Scale maps 0.75..1.5 onto the unit track.
    private void Slider(PauseRow row, float cy, FarmGame game)
    {
        MockupLayout design = canvas.Layout;
        // Scale example: 0.75 → 0, 1.125 → 0.5, 1.5 → 1.
        float unit = row.Id == "speed" ? PauseMenuModel.SpeedToUnit((float)(game is null ? FarmUiSettings.Speed : game.Speed))
            : row.Id == "scale" ? (FarmUiSettings.Scale - 0.75f) / 0.75f
            : row.Id == "music" ? FarmUiSettings.Music
            : row.Id == "effects" ? FarmUiSettings.Effects : FarmUiSettings.Ambient;
        TextAt("row", FarmText.Get(row.Key), design.Rows.LabelLeft, cy);
        Rect track = new Rect(design.Rows.TrackX, cy + design.Rows.TrackOffset - design.Parts.Track[1] / 2f,
            design.Parts.Track[0], design.Parts.Track[1]);
        Rect knob() => new Rect(PauseMenuModel.ValueToX(unit, track.x, track.width) - design.Parts.Knob[0] / 2f,
            track.center.y - design.Parts.Knob[1] / 2f, design.Parts.Knob[0], design.Parts.Knob[1]);
        int id = GUIUtility.GetControlID(FocusType.Passive, track);
        Event current = Event.current;
        EventType type = current.GetTypeForControl(id);
        // The knob counts as part of the grab area, since it can stick out past the track.
        bool grab = type == EventType.MouseDown && current.button == 0
            && (track.Contains(current.mousePosition) || knob().Contains(current.mousePosition));
        // Once grabbed, drag and release events keep updating the value even when the mouse leaves
        // the track.
        if (input && (grab || (GUIUtility.hotControl == id && (type == EventType.MouseDrag || type == EventType.MouseUp))))
        {
            if (grab) GUIUtility.hotControl = id;
            unit = PauseMenuModel.XToValue(current.mousePosition.x, track.x, track.width);
            switch (row.Id)
            {
                // The knob is placed from the speed value that was actually stored, not from the
                // raw mouse position.
                case "speed": { float speed = PauseMenuModel.UnitToSpeed(unit); FarmUiSettings.SetSpeed(speed); if (game != null) game.Speed = speed; unit = PauseMenuModel.SpeedToUnit(speed); break; }
                // Scale is read back from FarmUiSettings after setting, so the knob matches what
                // was stored.
                case "scale": FarmUiSettings.SetScale(0.75f + unit * 0.75f); unit = (FarmUiSettings.Scale - 0.75f) / 0.75f; break;
                case "music": FarmUiSettings.SetMusic(unit); break;
                case "effects": FarmUiSettings.SetEffects(unit); break;
                default: FarmUiSettings.SetAmbient(unit); break;
            }
            if (type == EventType.MouseUp) GUIUtility.hotControl = 0;
            current.Use();
        }
        Part("track", track, new Color32(0xA1, 0x85, 0x5C, 0xFF));
        Rect fill = new Rect(track.x, track.y, track.width * unit, track.height);
        Texture2D fillImage = canvas.Texture("track_fill");
        // At 0 no fill is drawn.
        if (unit > 0f)
        {
            if (fillImage == null) MockupCanvas.Fill(fill, FarmUiSkin.Moss);
            else GUI.DrawTextureWithTexCoords(fill, fillImage, new Rect(0f, 0f, unit, 1f), true);
        }
        Part("knob", knob(), new Color32(0xE6, 0xC2, 0x7E, 0xFF));
    }

    private void Toggle(PauseRow row, float cy, int index)
    {
        bool option = row.Kind == PauseRowKind.Option;
        // Option rows are languages; a language is on when it is the current one.
        bool on = option ? FarmText.CurrentLanguage == row.Id : row.Id == "uniforms" ? FarmUiSettings.Accessories
            : row.Id == "autosave" ? FarmUiSettings.Autosave : row.Id == "mute_night" ? FarmUiSettings.MuteNight
            : row.Id == "desktop_music" ? FarmUiSettings.DesktopMusic : row.Id == "colony_trade" ? FarmUiSettings.ColonyTrade
            : row.Id == "watercolour" ? FarmWatercolorFeature.Enabled
            : row.Id == "fullscreen" ? Screen.fullScreen
            : row.Id == "desktop_start" ? FarmUiSettings.DesktopStart
            : row.Id == "windows_startup" ? FarmUiSettings.WindowsStartup : FarmUiSettings.DesktopTag;
        MockupLayout design = canvas.Layout;
        MockupToggle spec = design.Rows.Toggle;
        // Language pills are drawn at 65% of the toggle art.
        float width = option ? design.Parts.Toggle[0] * 0.65f : spec.W;
        float height = option ? design.Parts.Toggle[1] * 0.65f : spec.H;
        Rect art = new Rect(spec.X, cy - height / 2f, width, height);
        float labelLeft = spec.LabelLeft;
        // The hit area runs from the toggle art to the right edge of the content, so clicking the
        // label also toggles.
        Rect pill = new Rect(art.x, art.y, MockupLayout.RectOf(design.Content).xMax - art.x, art.height);
        if (Hit(pill, pill.Contains(Event.current.mousePosition)))
        {
            on = !on;
            switch (row.Id)
            {
                case "uniforms": FarmUiSettings.SetAccessories(on); break;
                case "autosave": FarmUiSettings.SetAutosave(on); break;
                case "colony_trade": FarmUiSettings.SetColonyTrade(on); break;
                case "mute_night": FarmUiSettings.SetMuteNight(on); break;
                case "desktop_music": FarmUiSettings.SetDesktopMusic(on); break;
                case "watercolour": FarmWatercolorFeature.Enabled = on; FarmUiSettings.SetWatercolour(on); break;
                case "fullscreen": Screen.fullScreen = on; break;
                case "desktop_start": FarmUiSettings.SetDesktopStart(on); break;
                case "desktop_tag": FarmUiSettings.SetDesktopTag(on); break;
                case "windows_startup": FarmUiSettings.SetWindowsStartup(on); break;
                // Picking a language always leaves it on; clicking the active language does not
                // turn it off.
                default: FarmUiSettings.SetLanguage(row.Id); on = true; break;
            }
        }
        Part(on ? "toggle_on" : "toggle_off", art, on ? FarmUiSkin.Moss : new Color32(0xB4, 0x9D, 0x7A, 0xFF));
        // index is the row's position in the tab, so LanguageNames must follow the same order as
        // the option rows.
        string rowText = option ? FarmText.LanguageNames[index] : FarmText.Get(row.Key);
        Font labelFont = ui.Font;
        // Each language name is drawn in its own font, and the font is restored in finally.
        if (option) ui.Font = Resources.Load<Font>(FarmUiSkin.FontFor(row.Id)) ?? labelFont;
        try
        {
            TextAt("row", rowText, labelLeft, cy, MockupLayout.RectOf(design.Content).xMax - labelLeft);
            if (row.Id == "windows_startup" && WallpaperStartup.AutostartError is not null)
                TextAt("row", FarmText.Format("wallpaper.startup_error", WallpaperStartup.AutostartError), labelLeft, cy + 28f, MockupLayout.RectOf(design.Content).xMax - labelLeft);
        }
        finally { ui.Font = labelFont; }
    }

    private void RefreshMonitors()
    {
        // Monitors are enumerated at most once every 2 s of unscaled time. The first call always
        // enumerates, because monitorRefresh starts at 0.
        if (Time.unscaledTime < monitorRefresh) return;
        monitors = DesktopMonitors.Enumerate();
        monitorRefresh = Time.unscaledTime + 2f;
    }

    private string MonitorSettingText(string setting)
    {
        if (setting == "ask") return FarmText.Get("wallpaper.ask");
        if (setting == "game") return FarmText.Get("wallpaper.game");
        foreach (DesktopMonitor monitor in monitors)
            if (monitor.Device == setting) return FarmText.Format("wallpaper.monitor_number", monitor.Number);
        // A saved device that is no longer present is shown as the game-monitor setting.
        return FarmText.Get("wallpaper.game");
    }

    private void DesktopAction(PauseRow row, float cy)
    {
        RefreshMonitors();
        MockupLayout design = canvas.Layout;
        float left = design.Rows.Toggle.X;
        float right = MockupLayout.RectOf(design.Content).xMax;
        Rect button = new Rect(left, cy - 28f, right - left, 56f);
        if (Hit(button, button.Contains(Event.current.mousePosition)))
        {
            // Hotkey recording can only start when the shell exists and allows hotkeys.
            if (row.Id == "wallpaper_monitor") FarmUiSettings.SetWallpaperMonitor(WallpaperMonitorChoice.Cycle(monitors, FarmUiSettings.WallpaperMonitor));
            else if (WallpaperStartup.Shell?.HotkeyEnabled == true) { recording = true; recordingError = null; }
        }
        if (row.Id == "wallpaper_monitor")
            TextAt("row", FarmText.Get(row.Key) + ": " + MonitorSettingText(FarmUiSettings.WallpaperMonitor), left, cy, right - left);
        else
        {
            TextAt("row", FarmText.Get(row.Key) + ": " + (recording ? FarmText.Get("wallpaper.recording") : FarmUiSettings.WallpaperHotkey), left, cy - 13f, right - left);
            // Priority: a recording error first, then rejected, unavailable, disabled, active, and
            // finally busy.
            string detail = recordingError ?? (WallpaperStartup.HotkeyError ? "wallpaper.hotkey_rejected" : WallpaperStartup.Shell is null ? "wallpaper.unavailable" : !WallpaperStartup.Shell.HotkeyEnabled ? "wallpaper.disabled" : WallpaperStartup.Shell.HotkeyRegistered ? "wallpaper.hotkey_active" : "wallpaper.hotkey_busy");
            TextAt("row", FarmText.Get(detail), left, cy + 20f, right - left);
        }
    }

    private void DrawWallpaperDialog(FarmGame game)
    {
        WallpaperMode wallpaper = game.Wallpaper;
        HideBakedButton("save"); HideBakedButton("to_title");
        if (dialogBody is null)
            dialogBody = new GUIStyle(ui.Label) { fontSize = 28, wordWrap = true };
        if (dialogButton is null)
            dialogButton = new GUIStyle(ui.Button) { fontSize = 26, wordWrap = true };
        dialogBody.font = dialogButton.font = ui.Font;
        canvas.Text("title", FarmText.Get("wallpaper.enter_tooltip"));
        canvas.Text("heading", FarmText.Get(wallpaper.MonitorPrompt ? "wallpaper.choose_monitor" : "wallpaper.fallback_title"));
        bool wasEnabled = GUI.enabled;
        // The built-in GUI.Button calls do not check input, so disabling the GUI blocks them when
        // the menu is not interactive.
        GUI.enabled = wasEnabled && input;
        try
        {
            if (wallpaper.MonitorPrompt)
            {
                // A new prompt resets the remember checkbox and the scroll position.
                if (monitorPromptId != wallpaper.MonitorPromptId) { monitorPromptId = wallpaper.MonitorPromptId; rememberMonitor = false; monitorScroll = Vector2.zero; }
                DesktopMonitor[] choices = wallpaper.Monitors;
                Rect scroll = new Rect(812f, 385f, 580f, 315f);
                // One 72 px row for the game-monitor entry plus one per monitor. With 3 monitors
                // the content is 288 px tall.
                monitorScroll = GUI.BeginScrollView(scroll, monitorScroll, new Rect(0f, 0f, 550f, (choices.Length + 1) * 72f));
                try
                {
                    int gameNumber = 1;
                    // If the game's monitor is not in the list, it is labelled as number 1.
                    foreach (DesktopMonitor monitor in choices) if (monitor.Device == wallpaper.GameMonitorDevice) gameNumber = monitor.Number;
                    if (FarmAudio.Button(GUI.Button(new Rect(0f, 0f, 548f, 64f), FarmText.Format("wallpaper.game_monitor", gameNumber), dialogButton)))
                    { wallpaper.ChooseMonitor("game", rememberMonitor); rememberMonitor = false; }
                    for (int i = 0; i < choices.Length; i++)
                    {
                        DesktopMonitor monitor = choices[i];
                        string line = FarmText.Format("wallpaper.monitor_details", monitor.Number, monitor.Primary ? FarmText.Get("wallpaper.primary") : "", monitor.Width, monitor.Height);
                        if (FarmAudio.Button(GUI.Button(new Rect(0f, (i + 1) * 72f, 548f, 64f), line, dialogButton)))
                        { wallpaper.ChooseMonitor(monitor.Device, rememberMonitor); rememberMonitor = false; }
                    }
                }
                finally { GUI.EndScrollView(); }
                Rect checkbox = new Rect(819f, 724f, 50f, 50f);
                // The click area is wider than the box so that the label is clickable too.
                if (Hit(new Rect(819f, 716f, 570f, 66f), input && new Rect(819f, 716f, 570f, 66f).Contains(Event.current.mousePosition))) rememberMonitor = !rememberMonitor;
                GUI.Box(checkbox, rememberMonitor ? ui.Content("✓") : GUIContent.none, ui.Chip);
                TextAt("row", FarmText.Get("wallpaper.remember"), 885f, 749f, 510f);
            }
            else if (wallpaper.FailurePrompt)
            {
                GUI.Label(new Rect(820f, 415f, 550f, 250f), ui.Text("wallpaper.in_window"), dialogBody);
            }
            else
            {
                GUI.Label(new Rect(820f, 415f, 550f, 230f), ui.Text("wallpaper.fallback_explanation"), dialogBody);
                if (FarmAudio.Button(GUI.Button(new Rect(820f, 680f, 550f, 76f), ui.Text("wallpaper.fallback_accept"), dialogButton))) wallpaper.ChooseFallback(true);
            }
            // In a prompt, the resume button cancels the prompt instead of closing the menu.
            if (canvas.Button("resume")) { wallpaper.CancelPrompt(); rememberMonitor = false; }
            canvas.Text("resume", FarmText.Get("wallpaper.cancel"));
        }
        finally { GUI.enabled = wasEnabled; }
    }

    // Debug chips sit below the last row of the game tab.
    private void GameChips(FarmGame game)
    {
        PauseRow[] rows = PauseMenuModel.Rows("game");
        float cy = PauseMenuModel.RowCenter(canvas.Layout, "game", rows.Length - 1) + 44f;
        // Chips appear only with the debug HUD visible and at least one debug or preview build
        // flag set.
        if (!game.Hud.DebugVisible || (!Debug.isDebugBuild && !FarmRelease.SeasonPreview && !FarmRelease.DebugActions)) return;
        bool wasEnabled = GUI.enabled;
        // The chips are greyed out in the demo.
        GUI.enabled = wasEnabled && !game.IsDemo;
        float y = cy;
        if (Debug.isDebugBuild)
        {
            // Reset takes two clicks. The first arms it for 3 s, and a second click within that
            // time starts a new game.
            if (FarmAudio.Button(GUI.Button(new Rect(822f, y, 270f, 38f), ui.Text(Time.unscaledTime < resetDeadline ? "common.confirm_reset" : "menu.new_game"), ui.Chip)))
            {
                if (Time.unscaledTime < resetDeadline)
                {
                    FarmAudio.Confirm(); game.NewGame(); resetDeadline = -1f;
                }
                else resetDeadline = Time.unscaledTime + 3f;
            }
        }
        if (FarmRelease.SeasonPreview && FarmAudio.Button(GUI.Button(new Rect(1104f, y, 278f, 38f), ui.Text("common.season_preview"), ui.Chip))) game.CycleSeason();
        if (FarmRelease.DebugActions)
        {
            y += 44f;
            // The sum is computed as a long so that +500 clamps at int.MaxValue instead of
            // wrapping.
            if (FarmAudio.Button(GUI.Button(new Rect(822f, y, 270f, 38f), ui.Text("common.debug_coins"), ui.Chip))) { game.Simulation.State.Coins = (int)System.Math.Min(int.MaxValue, game.Simulation.State.Coins + 500L); }
            if (FarmAudio.Button(GUI.Button(new Rect(1104f, y, 278f, 38f), ui.Text("common.debug_crops"), ui.Chip)))
            {
                foreach (string fruit in game.Simulation.State.UnlockedCrops)
                {
                    game.Simulation.State.Inventory[fruit] += 10;
                    game.Simulation.State.Stats[fruit].Harvested += 10; game.Simulation.State.Stats[fruit].Stored += 10;
                }
            }
        }
        GUI.enabled = wasEnabled;
    }
}
