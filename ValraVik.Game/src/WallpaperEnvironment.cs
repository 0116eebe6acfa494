using System;
using System.Runtime.InteropServices;

namespace ValraVik.Game
{
    /// <summary>What the wallpaper reads from its surroundings: monitor rectangles, how much of it can be seen, and the power supply.</summary>
    public static class WallpaperEnvironment
    {
        /// <summary>Why the last Visibility reading came out as it did, for the log.</summary>
        public static string Reason { get; private set; } = "";

        public static NativeDesktop.RECT Bounds(DesktopMonitor m)
        {
            return new NativeDesktop.RECT { Left = m.Left, Top = m.Top, Right = m.Left + m.Width, Bottom = m.Top + m.Height };
        }

        public static NativeDesktop.RECT Work(DesktopMonitor m)
        {
            return new NativeDesktop.RECT { Left = m.WorkLeft, Top = m.WorkTop, Right = m.WorkLeft + m.WorkWidth, Bottom = m.WorkTop + m.WorkHeight };
        }

        /// <summary>
        /// Judged from the foreground window: the desktop, the taskbar or the game itself in front
        /// leave the wallpaper Visible; another window over the whole monitor Covers it, over part of
        /// it makes it Partial. A locked session covers everything.
        /// </summary>
        public static WallpaperVisibility Visibility(IntPtr window, DesktopMonitor target, bool locked)
        {
            if (locked) { Reason = "session locked"; return WallpaperVisibility.Covered; }
            IntPtr front = NativeDesktop.GetForegroundWindow();
            string cls = NativeDesktop.ClassOf(front);
            if (front == IntPtr.Zero || front == window || cls == "Progman" || cls == "WorkerW" || cls == "Shell_TrayWnd")
            { Reason = "desktop in front"; return WallpaperVisibility.Visible; }
            NativeDesktop.RECT r;
            NativeDesktop.RECT m = Bounds(target);
            if (NativeDesktop.IsIconic(front) || !NativeDesktop.GetWindowRect(front, out r))
            { Reason = cls + " minimized"; return WallpaperVisibility.Visible; }
            long w = Math.Min(r.Right, m.Right) - Math.Max(r.Left, m.Left), h = Math.Min(r.Bottom, m.Bottom) - Math.Max(r.Top, m.Top);
            if (w <= 0 || h <= 0) { Reason = cls + " on another monitor"; return WallpaperVisibility.Visible; }
            if (w * h >= (long)m.Width * m.Height) { Reason = cls + " covers the monitor"; return WallpaperVisibility.Covered; }
            Reason = cls + " over part of the desktop";
            return WallpaperVisibility.Partial;
        }

        /// <summary>On battery when unplugged; saver when Windows' battery saver is on. Both false when unknown.</summary>
        public static void Power(out bool battery, out bool saver)
        {
            NativeDesktop.SYSTEM_POWER_STATUS status;
            bool known = NativeDesktop.GetSystemPowerStatus(out status);
            battery = known && status.ACLineStatus == 0;
            saver = known && status.SystemStatusFlag == 1;
        }

        /// <summary>Turns Windows' execution-speed throttling (EcoQoS) for this process on or off.</summary>
        public static void EcoQoS(bool on)
        {
            NativeDesktop.PROCESS_POWER_THROTTLING_STATE state = new NativeDesktop.PROCESS_POWER_THROTTLING_STATE
            {
                Version = NativeDesktop.PROCESS_POWER_THROTTLING_CURRENT_VERSION,
                ControlMask = NativeDesktop.PROCESS_POWER_THROTTLING_EXECUTION_SPEED,
                StateMask = on ? NativeDesktop.PROCESS_POWER_THROTTLING_EXECUTION_SPEED : 0
            };
            NativeDesktop.SetProcessInformation(NativeDesktop.GetCurrentProcess(), NativeDesktop.ProcessPowerThrottling,
                ref state, (uint)Marshal.SizeOf(typeof(NativeDesktop.PROCESS_POWER_THROTTLING_STATE)));
        }
    }
}
