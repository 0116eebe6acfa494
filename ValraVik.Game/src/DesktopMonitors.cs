using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ValraVik.Game
{
    /// <summary>The displays attached to the desktop, as Windows lists them.</summary>
    public static class DesktopMonitors
    {
        /// <summary>Every monitor in Windows' order, numbered from 1.</summary>
        public static DesktopMonitor[] Enumerate()
        {
            List<DesktopMonitor> found = new List<DesktopMonitor>();
            NativeDesktop.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (handle, hdc, rect, data) =>
            {
                NativeDesktop.MONITORINFOEX info;
                if (Info(handle, out info))
                    found.Add(new DesktopMonitor
                    {
                        Device = info.szDevice, Number = found.Count + 1, Handle = handle.ToInt64(),
                        Left = info.rcMonitor.Left, Top = info.rcMonitor.Top, Width = info.rcMonitor.Width, Height = info.rcMonitor.Height,
                        WorkLeft = info.rcWork.Left, WorkTop = info.rcWork.Top, WorkWidth = info.rcWork.Width, WorkHeight = info.rcWork.Height,
                        Primary = (info.dwFlags & NativeDesktop.MONITORINFOF_PRIMARY) != 0
                    });
                return true;
            }, IntPtr.Zero);
            return found.ToArray();
        }

        /// <summary>The device name of the monitor that holds most of the window, or null.</summary>
        public static string GameDevice(IntPtr window)
        {
            NativeDesktop.MONITORINFOEX info;
            return Info(NativeDesktop.MonitorFromWindow(window, NativeDesktop.MONITOR_DEFAULTTONEAREST), out info) ? info.szDevice : null;
        }

        private static bool Info(IntPtr monitor, out NativeDesktop.MONITORINFOEX info)
        {
            info = new NativeDesktop.MONITORINFOEX { cbSize = Marshal.SizeOf(typeof(NativeDesktop.MONITORINFOEX)) };
            return monitor != IntPtr.Zero && NativeDesktop.GetMonitorInfo(monitor, ref info);
        }
    }

    /// <summary>
    /// The wallpaper monitor setting: "ask", "game" (the monitor the game window is on) or a
    /// monitor's device name.
    /// </summary>
    public static class WallpaperMonitorChoice
    {
        /// <summary>
        /// The index of the monitor to use; -1 when the player must choose among several, -2 when
        /// no monitor fits (no monitors, or the named device is gone).
        /// </summary>
        public static int Choose(DesktopMonitor[] monitors, string setting, string gameDevice)
        {
            if (monitors == null || monitors.Length == 0) return -2;
            if (setting == "ask") return monitors.Length > 1 ? -1 : 0;
            if (setting == "game")
            {
                int game = Array.FindIndex(monitors, m => m.Device == gameDevice);
                // The game window's monitor not being listed falls back to the primary, then the first.
                if (game < 0) game = Array.FindIndex(monitors, m => m.Primary);
                return Math.Max(game, 0);
            }
            int named = Array.FindIndex(monitors, m => m.Device == setting);
            return named >= 0 ? named : -2;
        }

        /// <summary>The next setting in the pause menu's cycle: ask, game, then each monitor, then ask again.</summary>
        public static string Cycle(DesktopMonitor[] monitors, string current)
        {
            if (current == "ask") return "game";
            // An unknown device counts as "game", as the menu shows it.
            int at = current == "game" ? -1 : Array.FindIndex(monitors, m => m.Device == current);
            return at + 1 < monitors.Length ? monitors[at + 1].Device : "ask";
        }
    }
}
