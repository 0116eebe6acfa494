using ValraVik.Core;
using System;
using UnityEngine;

namespace ValraVik.Game
{
    // Record + codec for the UI settings. Read/Write take delegates for the storage calls.
    // Read() runs the values through the same snap/clamp the setters use.
    public sealed class FarmSettingsData
    {
        public float Scale = 1f;
        public float Music = 0.6f;
        public float Effects = 0.75f;
        public float Ambient = 0.65f;
        public float Speed = 1f;
        public bool Accessories = true;
        public bool Autosave = true;
        public bool MuteNight = true;
        public bool DesktopStart = false;
        public bool ColonyTrade = false;
        public bool DesktopMusic = false;
        public bool DesktopTag = true;
        public bool Watercolour = true;
        public bool ToolbarOpen = true;
        public bool TabsOpen = true;
        public string WallpaperMonitor = "ask";
        public string WallpaperHotkey = "Ctrl+Alt+G";
        public bool WindowsStartup = false;

        public static float Clamp(float value, float min, float max, float fallback)
        {
            // Math.Max and Math.Min pass NaN through, so NaN and infinities take the fallback
            // instead. For example, Clamp(1.4, 0, 1, 0.6) gives 1, and Clamp(NaN, 0, 1, 0.6) gives
            // 0.6.
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return fallback;
            }

            return Math.Max(min, Math.Min(max, value));
        }

        public static FarmSettingsData Read(Func<string,float,float> number, Func<string,int,int> flag,
            Func<string, string, string> text = null, bool? release = null)
        {
            var data = new FarmSettingsData
            {
                Scale = PauseMenuModel.SnapScale(number("farm.ui.scale", 1f)),
                Speed = FarmRelease.SavedSpeed(release ?? FarmRelease.IsRelease, PauseMenuModel.SnapSpeed(number("farm.ui.speed", 1f))),
                Music = Clamp(number("farm.ui.music", 0.6f), 0f, 1f, 0.6f),
                Effects = Clamp(number("farm.ui.effects", 0.75f), 0f, 1f, 0.75f),
                Ambient = Clamp(number("farm.ui.ambient", 0.65f), 0f, 1f, 0.65f),
                Accessories = flag("farm.ui.accessories", 1) != 0,
                Autosave = flag("farm.ui.autosave", 1) != 0,
                MuteNight = flag("farm.ui.mute_night", 1) != 0,
                DesktopMusic = flag("farm.ui.desktop_music", 0) != 0,
                DesktopStart = flag("farm.ui.desktop_start", 0) != 0,
                ColonyTrade = flag("farm.colony.trade", 0) != 0,
                DesktopTag = flag("farm.ui.desktop_tag", 1) != 0,
                Watercolour = flag("farm.ui.watercolour", 1) != 0,
                ToolbarOpen = flag("farm.ui.toolbar_open", 1) != 0,
                TabsOpen = flag("farm.ui.tabs_open", 1) != 0,
                WindowsStartup = flag("farm.wallpaper.windows_startup", 0) != 0,
                WallpaperMonitor = text?.Invoke("farm.wallpaper.monitor", "ask") ?? "ask",
            };
            // The hotkey is parsed and written back with ToString. A stored chord that does not
            // parse reverts to "Ctrl+Alt+G".
            data.WallpaperHotkey = ValraVik.Game.WallpaperHotkey.TryParse(text?.Invoke("farm.wallpaper.hotkey", "Ctrl+Alt+G"), out var chord) ? chord.ToString() : "Ctrl+Alt+G";
            return data;
        }

        public void Write(Action<string,float> number, Action<string,int> flag, Action<string, string> text = null)
        {
            number("farm.ui.scale", Scale);
            number("farm.ui.speed", Speed);
            number("farm.ui.music", Music);
            number("farm.ui.effects", Effects);
            number("farm.ui.ambient", Ambient);
            flag("farm.ui.accessories", Accessories ? 1 : 0);
            flag("farm.ui.autosave", Autosave ? 1 : 0);
            flag("farm.ui.mute_night", MuteNight ? 1 : 0);
            flag("farm.ui.desktop_music", DesktopMusic ? 1 : 0);
            flag("farm.ui.desktop_start", DesktopStart ? 1 : 0);
            flag("farm.colony.trade", ColonyTrade ? 1 : 0);
            flag("farm.ui.desktop_tag", DesktopTag ? 1 : 0);
            flag("farm.ui.watercolour", Watercolour ? 1 : 0);
            flag("farm.ui.toolbar_open", ToolbarOpen ? 1 : 0);
            flag("farm.ui.tabs_open", TabsOpen ? 1 : 0);
            flag("farm.wallpaper.windows_startup", WindowsStartup ? 1 : 0);
            // With no text writer, the two wallpaper strings are not stored.
            if (text != null) text("farm.wallpaper.monitor", WallpaperMonitor);
            if (text != null) text("farm.wallpaper.hotkey", WallpaperHotkey);
        }
    }

    // The shell's preferences, stored in PlayerPrefs. Setters that change a value save it right away.
    public static class FarmUiSettings
    {
        /// <summary>
        /// Getters return these defaults until Initialize has read PlayerPrefs.
        /// </summary>
        static FarmSettingsData data = new FarmSettingsData();

        public static float Scale => data.Scale;
        public static bool Accessories => data.Accessories;
        public static bool Autosave => data.Autosave;
        public static float Music => data.Music;
        public static float Effects => data.Effects;
        public static float Ambient => data.Ambient;
        public static float Speed => data.Speed;
        public static bool MuteNight => data.MuteNight;
        public static bool DesktopMusic => data.DesktopMusic;
        public static bool ColonyTrade => data.ColonyTrade;
        public static bool DesktopStart => data.DesktopStart;
        public static bool DesktopTag => data.DesktopTag;
        public static bool ToolbarOpen => data.ToolbarOpen;
        public static bool TabsOpen => data.TabsOpen;
        public static bool Watercolour => data.Watercolour;
        public static string WallpaperMonitor => data.WallpaperMonitor;
        public static string WallpaperHotkey => data.WallpaperHotkey;
        public static bool WindowsStartup => data.WindowsStartup;
        public static float Volume { get; private set; } = 1f;
        // Supplies the Steam language for the language override.
        public static Func<string> SteamLanguage;

        public static void Initialize()
        {
            var text = Resources.Load<TextAsset>("Localization/ui-strings");
            FarmText.LogMissing = key => Debug.LogWarning("Missing UI text: " + key);
            // Without the asset, no strings are loaded, and LogMissing is still set for later
            // lookups.
            if (text != null) FarmText.Load(text.text);

            const string LanguageKey = "farm.ui.language";
            // The stored choice wins. Otherwise the Steam language as mapped by
            // FarmText.SteamLanguage is used, and the system language when that mapping gives
            // null. The fallback is evaluated on every start, even when a choice is stored.
            FarmText.CurrentLanguage = PlayerPrefs.GetString(LanguageKey, FarmText.SteamLanguage(SteamLanguage?.Invoke()) ?? FarmText.SystemLanguage(Application.systemLanguage.ToString()));
            // A "-language" launch option overrides the stored and detected language.
            var arguments = Environment.GetCommandLineArgs();
            var index = Array.IndexOf(arguments, "-language");
            // The launch option applies only when a value follows it, and it is not written to
            // PlayerPrefs.
            if (index >= 0 && index + 1 < arguments.Length) FarmText.CurrentLanguage = arguments[index + 1];

            data = FarmSettingsData.Read(PlayerPrefs.GetFloat, PlayerPrefs.GetInt, PlayerPrefs.GetString);
            // In release builds, a stored speed other than 1 is rewritten right away with the
            // value Read derived through SavedSpeed, so the stored speed matches the speed in use.
            if (FarmRelease.IsRelease && PlayerPrefs.GetFloat("farm.ui.speed", 1f) != 1f) Save();
            Volume = Mathf.Clamp01(PlayerPrefs.GetFloat("farm.ui.volume", 1f));
            WallpaperStartup.InitializeShell();
        }

        public static void SetLanguage(string language)
        {
            FarmText.CurrentLanguage = language;
            // The value stored is read back from FarmText.CurrentLanguage after assignment, not
            // the raw argument.
            PlayerPrefs.SetString("farm.ui.language", FarmText.CurrentLanguage);
            PlayerPrefs.Save();
        }

        static void Save()
        {
            // Every field is written, not just the one that changed, so this also stores unsaved
            // changes from SetToolbarOpen or SetTabsOpen.
            data.Write(PlayerPrefs.SetFloat, PlayerPrefs.SetInt, PlayerPrefs.SetString);
            PlayerPrefs.Save();
        }

        public static void SetWallpaperMonitor(string value) { data.WallpaperMonitor = value; Save(); }
        /// <summary>
        /// Invalid chords are ignored, and the stored hotkey is kept.
        /// </summary>
        public static void SetWallpaperHotkey(WallpaperHotkey value) { if (!value.Valid) return; data.WallpaperHotkey = value.ToString(); Save(); }
        /// <summary>
        /// This saves and syncs autostart even when the value is unchanged.
        /// </summary>
        public static void SetWindowsStartup(bool value) { data.WindowsStartup = value; Save(); WallpaperStartup.SyncAutostart(value); }
        /// <summary>
        /// The value is snapped before it is compared, so input that snaps to the current scale
        /// saves nothing.
        /// </summary>
        public static void SetScale(float value) { value = PauseMenuModel.SnapScale(value); if (Scale == value) return; data.Scale = value; Save(); }
        /// <summary>
        /// Volume has its own key outside the record. It is neither clamped here nor flushed with
        /// PlayerPrefs.Save.
        /// </summary>
        public static void SetVolume(float value) { if (Volume == value) return; Volume = value; PlayerPrefs.SetFloat("farm.ui.volume", value); }
        public static void SetAccessories(bool value) { if (Accessories == value) return; data.Accessories = value; Save(); }
        public static void SetAutosave(bool value) { if (Autosave == value) return; data.Autosave = value; Save(); }
        /// <summary>
        /// The value is clamped before it is compared, so out-of-range input equal to the clamped
        /// current value saves nothing.
        /// </summary>
        public static void SetMusic(float value) { value = FarmSettingsData.Clamp(value, 0f, 1f, 0.6f); if (Music == value) return; data.Music = value; Save(); }
        public static void SetEffects(float value) { value = FarmSettingsData.Clamp(value, 0f, 1f, 0.75f); if (Effects == value) return; data.Effects = value; Save(); }
        public static void SetAmbient(float value) { value = FarmSettingsData.Clamp(value, 0f, 1f, 0.65f); if (Ambient == value) return; data.Ambient = value; Save(); }
        public static void SetSpeed(float value) { value = FarmRelease.SavedSpeed(FarmRelease.IsRelease, PauseMenuModel.SnapSpeed(value)); if (Speed == value) return; data.Speed = value; Save(); }
        public static void SetMuteNight(bool value) { if (MuteNight == value) return; data.MuteNight = value; Save(); }
        public static void SetDesktopMusic(bool value) { if (DesktopMusic == value) return; data.DesktopMusic = value; Save(); }
        public static void SetColonyTrade(bool value) { if (ColonyTrade == value) return; data.ColonyTrade = value; Save(); }
        public static void SetDesktopStart(bool value) { if (DesktopStart == value) return; data.DesktopStart = value; Save(); }
        public static void SetDesktopTag(bool value) { if (DesktopTag == value) return; data.DesktopTag = value; Save(); }
        /// <summary>
        /// With save false, the change stays in memory until some other setter calls Save.
        /// </summary>
        public static void SetToolbarOpen(bool value, bool save = true) { if (ToolbarOpen == value) return; data.ToolbarOpen = value; if (save) Save(); }
        public static void SetTabsOpen(bool value, bool save = true) { if (TabsOpen == value) return; data.TabsOpen = value; if (save) Save(); }
        public static void SetWatercolour(bool value) { if (Watercolour == value) return; data.Watercolour = value; Save(); }
    }
}
