using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game
{
    /// <summary>
    /// What the desktop side needs before and beside the farm: one running copy of the game, the
    /// shell helper (tray, hotkey) started early, the hotkey setting, and the Windows autostart entry.
    /// </summary>
    public static class WallpaperStartup
    {
        private const string InstanceName = "RallefenLand.Instance";
        // DesktopShellThread's class and registered message, which a second copy uses to reach the first.
        private const string HelperClass = "RallefenLandShellHelper";
        private const string ReturnMessage = "RallefenLand.ReturnToGame";
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunValue = "Rallefen Land";

        // Held for the life of the process: while it is open, later copies see the name taken.
        private static Mutex instance;
        private static bool? second;

        /// <summary>
        /// True in a copy started while another normal copy runs. Isolated runs (demos, captures) never
        /// count as either, so they run beside the player's game.
        /// </summary>
        public static bool SecondInstance
        {
            get
            {
                if (second == null)
                {
                    second = false;
                    if (!Isolated(Environment.GetCommandLineArgs())) { instance = Claim(InstanceName); second = instance == null; }
                }
                return second.Value;
            }
        }

        /// <summary>The shell helper started early, or null (second copy, isolated run, or not yet started).</summary>
        public static DesktopShellThread Shell { get; private set; }
        /// <summary>Set when the shell refused the last hotkey the player chose.</summary>
        public static bool HotkeyError { get; private set; }
        /// <summary>Why the last autostart change failed, or null.</summary>
        public static string AutostartError { get; private set; }

        /// <summary>Takes the named instance. Null when another holder already has it.</summary>
        public static Mutex Claim(string name)
        {
            Mutex mutex = new Mutex(false, name, out bool created);
            if (created) return mutex;
            mutex.Dispose();
            return null;
        }

        /// <summary>The launch options' Isolated rule, or a capture run; arguments that do not parse count as isolated.</summary>
        public static bool Isolated(string[] args)
        {
            try { return FarmLaunchOptions.Parse(args).Isolated || FarmStartCapture.Parse(args).Enabled || Array.IndexOf(args, "-recordVideo") >= 0; }
            catch (ArgumentException) { return true; }
        }

        /// <summary>A second copy hands over to the first, which returns to the game, and quits.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            if (!SecondInstance) return;
            UnityEngine.Debug.Log("[Wallpaper] already running: " + (NotifyFirst() ? "the running copy returns to the game" : "the running copy was not reached"));
            Application.Quit();
        }

        /// <summary>Posts the return request to the first copy's shell helper; false when there is none.</summary>
        public static bool NotifyFirst()
        {
            IntPtr helper = NativeDesktop.FindWindow(HelperClass, null);
            return helper != IntPtr.Zero && NativeDesktop.PostMessage(helper, NativeDesktop.RegisterWindowMessage(ReturnMessage), IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>Starts the shell helper once, so the tray and the hotkey work from the title screen on. Needs the settings read.</summary>
        public static void InitializeShell()
        {
            if (Shell != null || SecondInstance) return;
            string[] args = Environment.GetCommandLineArgs();
            if (Isolated(args)) return;
            WallpaperHotkey.TryParse(FarmUiSettings.WallpaperHotkey, out WallpaperHotkey hotkey);
            // -noWallpaper keeps the tray but leaves the hotkey unregistered.
            Shell = new DesktopShellThread(ExePath(), "Rallefen Land", FarmText.Get("wallpaper.tray_return"), FarmText.Get("wallpaper.tray_quit"),
                hotkey, Array.IndexOf(args, "-noWallpaper") < 0);
            Shell.Start();
            Application.quitting += Shell.Stop;
        }

        /// <summary>Brings the game's window to the front, restoring it when minimized.</summary>
        public static void FocusGame()
        {
            IntPtr window = WallpaperWindow.FindUnityWindow();
            if (window != IntPtr.Zero) new WallpaperWindow(window).BringToFront();
        }

        /// <summary>Registers the new hotkey and saves it; a combination the shell refuses is not saved.</summary>
        public static void ApplyHotkey(WallpaperHotkey hotkey)
        {
            HotkeyError = Shell != null && !Shell.SetHotkey(hotkey.Modifiers, hotkey.Key);
            if (!HotkeyError) FarmUiSettings.SetWallpaperHotkey(hotkey);
        }

        /// <summary>Adds or removes the per-user Run entry that starts the game as the wallpaper at sign-in.</summary>
        public static void SyncAutostart(bool on)
        {
            AutostartError = null;
#pragma warning disable CA1416 // The Run key is Windows' own; without a user registry the error is shown.
            try
            {
                using (RegistryKey run = Registry.CurrentUser?.CreateSubKey(RunKey))
                {
                    // Without a user registry, or when the key cannot be opened, there is no key to write.
                    if (run == null) AutostartError = "the Run key cannot be opened";
                    else if (on) run.SetValue(RunValue, "\"" + ExePath() + "\" -wallpaper");
                    else run.DeleteValue(RunValue, false);
                }
            }
            catch (Exception e) { AutostartError = e.Message; }
#pragma warning restore CA1416
        }

        private static string ExePath()
        {
            try { return Process.GetCurrentProcess().MainModule?.FileName; }
            catch (Exception) { return null; }
        }
    }
}
