using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using AOT;
using UnityEngine;

namespace ValraVik.Game
{
    // All Win32 desktop-shell work on ONE dedicated thread: the tray icon, the
    // wallpaper-mode polling timer, the Explorer-restart notification and the
    // global hotkey. A dedicated, otherwise idle thread keeps the 16 ms polling
    // period on its own clock, independent of the game's frame time.
    //
    // The thread owns every window and hook it creates and posts its own quit
    // message in Stop.
    //
    // Tray and timer messages are not handled inline on the main thread, so this
    // thread only QUEUES events and its observable state; the main thread dequeues
    // the events and applies them.
    public sealed class DesktopShellThread
    {
        const string ClassName = "RallefenLandShellHelper";
        // Called back from native code, which finds it through this reference.
        static NativeDesktop.WndProc procedure;
        static DesktopShellThread current;

        const uint CmdPolling = 0x8001; const uint CmdTray = 0x8002; const uint CmdBalloon = 0x8003;
        const uint CmdHotkey = 0x8004; const uint CmdStop = 0x8005;
        static readonly IntPtr TimerId = new IntPtr(1);
        const uint TrayCallback = 0x800A;
        const int HotkeyId = 1;
        const uint NifShowTip = 0x80;

        readonly string exePath, tip, returnText, quitText;
        // Per process when isolated, so a second copy of this helper does not find
        // the first one's window when it calls FindWindow.
        readonly string className;
        readonly bool hotkeyEnabled;
        Thread thread;
        readonly ConcurrentQueue<ShellEvent> events = new ConcurrentQueue<ShellEvent>();
        readonly ManualResetEvent ready = new ManualResetEvent(false);
        volatile IntPtr window;
        uint taskbarCreated, returnMessage;
        // Process that owns the shell's tray window; 0 when the shell is not running.
        uint shellPid;
        volatile bool sessionLocked;

        // Wallpaper-mode state. The main thread writes these and posts a message.
        volatile int left, top, right, bottom;
        volatile bool polling, trayWanted, hotkeyOk;
        volatile uint hotMods = WallpaperHotkey.DefaultModifiers, hotKey = WallpaperHotkey.DefaultKey;
        volatile string balloonTitle, balloonText;
        /// <summary>
        /// MinValue marks the cursor as outside the monitor.
        /// </summary>
        int lastX = int.MinValue, lastY = int.MinValue;

        // Owned by this thread alone.
        bool trayShown;
        IntPtr icon;
        bool pressed, pressValid; int pressX, pressY;

        public DesktopShellThread(string exePath, string tip, string returnText,
            string quitText, WallpaperHotkey? hotkey = null, bool enableHotkey = true)
        {
            this.exePath = exePath;
            this.tip = tip;
            this.returnText = returnText;
            this.quitText = quitText;
            className = WallpaperStartup.Isolated(Environment.GetCommandLineArgs())
                ? ClassName + ".Isolated." + NativeDesktop.GetCurrentProcessId()
                : ClassName;
            WallpaperHotkey h = hotkey ?? WallpaperHotkey.Default;
            hotMods = h.Modifiers;
            hotKey = h.Key;
            hotkeyEnabled = enableHotkey;
        }

        public bool HotkeyRegistered { get { return hotkeyOk; } }
        public bool HotkeyEnabled { get { return hotkeyEnabled; } }
        public bool SessionLocked { get { return sessionLocked; } }
        public bool Running { get { return window != IntPtr.Zero; } }

        public void Start()
        {
            // Start is idempotent while a thread exists.
            if (thread != null) return;
            // Only one instance receives window messages; the last one started replaces any
            // earlier one.
            current = this;
            ready.Reset();
            thread = new Thread(Run) { IsBackground = true, Name = "RallefenShell" };
            thread.Start();
            // Wait for the window to exist so the caller can post to it right away;
            // without this the first SetPolling after Start would race the thread.
            ready.WaitOne(2000);
        }

        public bool TryDequeue(out ShellEvent e) { return events.TryDequeue(out e); }

        public void SetPolling(bool on, int monitorLeft, int monitorTop, int monitorRight, int monitorBottom)
        {
            left = monitorLeft; top = monitorTop; right = monitorRight; bottom = monitorBottom;
            polling = on;
            Post(CmdPolling);
        }

        public void ShowTray(bool show) { trayWanted = show; Post(CmdTray); }

        public void Balloon(string title, string text)
        {
            balloonTitle = title; balloonText = text;
            Post(CmdBalloon);
        }

        public bool SetHotkey(uint modifiers, uint key)
        {
            // Before Start or after Stop there is no window to ask, so the change is refused.
            if (!new WallpaperHotkey(modifiers, key).Valid || window == IntPtr.Zero) return false;
            // The re-register happens between two messages of the same thread, so
            // it cannot interleave with a WM_HOTKEY. SendMessageTimeout rather than
            // SendMessage so a wedged helper cannot freeze the settings page.
            IntPtr result;
            // True only when the send completed and ChangeHotkey answered nonzero; a timeout or a
            // rejected combination both give false.
            return NativeDesktop.SendMessageTimeout(window, CmdHotkey, new IntPtr(modifiers), new IntPtr(key),
                3u, 2000, out result) != IntPtr.Zero
                && result != IntPtr.Zero;
        }

        public void Stop()
        {
            if (thread == null) return;
            Post(CmdStop);
            // Do not block Unity's thread beyond this. The thread posts its own
            // WM_QUIT, so a failed join is not waited on further.
            thread.Join(1500);
            // Cleared even when the join timed out, so a later Start creates a fresh thread.
            thread = null;
            if (current == this) current = null;
        }

        void Post(uint message)
        {
            IntPtr w = window;
            if (w != IntPtr.Zero) NativeDesktop.PostMessage(w, message, IntPtr.Zero, IntPtr.Zero);
        }

        void Enqueue(ShellEventKind kind, int x = 0, int y = 0) { events.Enqueue(new ShellEvent(kind, x, y)); }

        // The thread proc owns the window end to end: whoever creates it destroys
        // it and posts the quit message, because a thread cannot post WM_QUIT to
        // one it does not own.
        void Run()
        {
            try
            {
                IntPtr instance = NativeDesktop.GetModuleHandle(null);
                // A static field, not a local: the runtime marshals the delegate for
                // its whole life, and a local one can be collected while native code
                // still holds the pointer.
                if (procedure == null) procedure = WindowProcedure;
                NativeDesktop.WNDCLASSEX cls = new NativeDesktop.WNDCLASSEX
                {
                    cbSize = (uint)Marshal.SizeOf(typeof(NativeDesktop.WNDCLASSEX)),
                    lpfnWndProc = procedure, hInstance = instance, lpszClassName = className
                };
                NativeDesktop.RegisterClassEx(ref cls);
                window = NativeDesktop.CreateWindowEx(0, className, "Rallefen Land", 0,
                    0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, instance, IntPtr.Zero);
                taskbarCreated = NativeDesktop.RegisterWindowMessage("TaskbarCreated");
                returnMessage = NativeDesktop.RegisterWindowMessage("RallefenLand.ReturnToGame");
                // Baseline shell pid for the TaskbarCreated comparison; stays 0 when no tray
                // window exists.
                NativeDesktop.GetWindowThreadProcessId(NativeDesktop.FindWindow("Shell_TrayWnd", null), out shellPid);
                if (window != IntPtr.Zero)
                {
                    RegisterHotkey();
                    NativeDesktop.WTSRegisterSessionNotification(window, NativeDesktop.NOTIFY_FOR_THIS_SESSION);
                }
            }
            catch (Exception e) { Debug.LogWarning("[Wallpaper] helper thread: " + e.Message); }
            finally { ready.Set(); }
            // If the window was not created the thread ends here; Running stays false and Post
            // drops every command.
            if (window == IntPtr.Zero) return;
            NativeDesktop.MSG msg;
            // GetMessage returns 0 for WM_QUIT and -1 on error; both end the loop.
            while (NativeDesktop.GetMessage(out msg, IntPtr.Zero, 0, 0) > 0)
            {
                NativeDesktop.TranslateMessage(ref msg);
                NativeDesktop.DispatchMessage(ref msg);
            }
            if (icon != IntPtr.Zero) { NativeDesktop.DestroyIcon(icon); icon = IntPtr.Zero; }
            // The window is already destroyed by CmdStop, so the class has no windows left and can
            // be unregistered.
            NativeDesktop.UnregisterClass(className, NativeDesktop.GetModuleHandle(null));
        }

        /// <summary>
        /// MOD_NOREPEAT keeps a held combination from firing repeated toggles.
        /// </summary>
        void RegisterHotkey() { hotkeyOk = hotkeyEnabled && NativeDesktop.RegisterHotKey(window, HotkeyId, hotMods | NativeDesktop.MOD_NOREPEAT, hotKey); }

        // The window procedure runs on this thread, so unregistering, registering
        // and reporting back involve no race. When the new combination is taken,
        // the previous one is registered again so no hotkey is dropped.
        bool ChangeHotkey(uint modifiers, uint key)
        {
            if (!hotkeyEnabled) return false;
            // Same combination already registered: nothing to do.
            if (modifiers == hotMods && key == hotKey && hotkeyOk) return true;
            uint prevMods = hotMods, prevKey = hotKey;
            NativeDesktop.UnregisterHotKey(window, HotkeyId);
            hotMods = modifiers; hotKey = key;
            RegisterHotkey();
            if (hotkeyOk) return true;
            // The new combination was taken, so the previous one is restored and false reported.
            hotMods = prevMods; hotKey = prevKey;
            RegisterHotkey();
            return false;
        }

        [MonoPInvokeCallback(typeof(NativeDesktop.WndProc))]
        static IntPtr WindowProcedure(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            DesktopShellThread s = current;
            if (s != null)
            {
                // Registering a hotkey touches this thread only, so the answer can
                // be given inline instead of round-tripping through the Unity
                // thread.
                if (msg == CmdHotkey)
                    return s.ChangeHotkey((uint)wParam.ToInt64(), (uint)lParam.ToInt64())
                        ? new IntPtr(1) : IntPtr.Zero;
                // Exceptions must not unwind into native code; they are logged and the message
                // falls through to DefWindowProc.
                try { if (s.Handle(hWnd, msg, wParam, lParam)) return IntPtr.Zero; }
                catch (Exception e) { Debug.LogWarning("[Wallpaper] helper window: " + e.Message); }
            }
            return NativeDesktop.DefWindowProc(hWnd, msg, wParam, lParam);
        }

        bool Handle(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            // RegisterWindowMessage returns 0 on failure, and 0 is WM_NULL, which ShowMenu posts
            // itself, so without the zero check every menu close would also enqueue ReturnToGame.
            if (msg == returnMessage && returnMessage != 0) { Enqueue(ShellEventKind.ReturnToGame); return true; }
            switch (msg)
            {
                case CmdPolling:
                    // Drops any press begun before polling changed, so a press from one phase
                    // never completes as a click in the next.
                    pressed = false;
                    // SetTimer with the same window and id replaces the running timer, so repeated
                    // CmdPolling posts never stack timers.
                    if (polling) NativeDesktop.SetTimer(hWnd, TimerId, 16u, IntPtr.Zero);
                    else NativeDesktop.KillTimer(hWnd, TimerId);
                    return true;

                case NativeDesktop.WM_TIMER:
                    if (polling) Poll();
                    return true;

                case CmdTray:
                    if (trayWanted) AddTray();
                    else RemoveTray();
                    return true;

                case CmdBalloon: ShowBalloon(); return true;

                case CmdStop:
                    NativeDesktop.KillTimer(hWnd, TimerId);
                    // RemoveTray must run while window is still set, because Data copies window
                    // into the icon data; clearing it first would send NIM_DELETE for a zero
                    // handle and leave the icon behind.
                    RemoveTray();
                    NativeDesktop.UnregisterHotKey(hWnd, HotkeyId);
                    NativeDesktop.WTSUnRegisterSessionNotification(hWnd);
                    // Cleared before DestroyWindow so Post from the main thread stops targeting
                    // this handle, Running reports false, and SetHotkey and AddTray refuse.
                    window = IntPtr.Zero;
                    NativeDesktop.DestroyWindow(hWnd);
                    NativeDesktop.PostQuitMessage(0);
                    return true;

                case NativeDesktop.WM_HOTKEY:
                    // Suppressed while the settings page records a new combination, so pressing
                    // the current one there does not toggle.
                    if (wParam.ToInt64() == HotkeyId && !PauseMenu.RecordingHotkey) Enqueue(ShellEventKind.Toggle);
                    return true;

                case TrayCallback:
                    // With version 4 the low word of lParam is the notification and the high word
                    // is the icon id.
                    uint notification = (uint)(lParam.ToInt64() & 0xFFFF);
                    if (notification == NativeDesktop.NIN_SELECT || notification == NativeDesktop.NIN_KEYSELECT
                        || notification == NativeDesktop.WM_LBUTTONUP) Enqueue(ShellEventKind.ReturnToGame);
                    else if (notification == NativeDesktop.WM_CONTEXTMENU)
                    {
                        long at = wParam.ToInt64();
                        // With NOTIFYICON_VERSION_4, wParam packs the anchor point, x in the low
                        // word and y in the high word. The short casts keep coordinates on
                        // monitors left of or above the primary negative.
                        ShowMenu((short)(at & 0xFFFF), (short)((at >> 16) & 0xFFFF));
                    }
                    return true;

                case NativeDesktop.WM_WTSSESSION_CHANGE:
                    // Tracked so the wallpaper wait can tell it is the lock screen.
                    if (wParam.ToInt64() == NativeDesktop.WTS_SESSION_LOCK) sessionLocked = true;
                    else if (wParam.ToInt64() == NativeDesktop.WTS_SESSION_UNLOCK) sessionLocked = false;
                    return true;

                case NativeDesktop.WM_DISPLAYCHANGE:
                case NativeDesktop.WM_SETTINGCHANGE:
                case NativeDesktop.WM_DPICHANGED:
                    Enqueue(ShellEventKind.DisplayChanged);
                    // Returns false so DefWindowProc still processes these messages.
                    return false;

                default:
                    // Same zero guard as returnMessage, so WM_NULL is never taken for a shell
                    // restart.
                    if (msg == taskbarCreated && taskbarCreated != 0)
                    {
                        // The tray icon was destroyed with Explorer, so it is added
                        // again rather than waiting for the next settings page.
                        if (trayShown) { trayShown = false; AddTray(); }
                        // The process that owns the shell's tray window tells a
                        // real restart apart from a repeated broadcast.
                        uint pid;
                        NativeDesktop.GetWindowThreadProcessId(NativeDesktop.FindWindow("Shell_TrayWnd", null), out pid);
                        // A changed pid means Explorer restarted; the same pid means a repeated
                        // broadcast from the running shell.
                        Enqueue(pid != shellPid ? ShellEventKind.ShellRestarted : ShellEventKind.ShellIdle);
                        shellPid = pid;
                        return true;
                    }
                    return false;
            }
        }

        NativeDesktop.NOTIFYICONDATA Data(uint flags)
        {
            return new NativeDesktop.NOTIFYICONDATA
            {
                cbSize = Marshal.SizeOf(typeof(NativeDesktop.NOTIFYICONDATA)),
                hWnd = window, uID = 1, uFlags = flags, szTip = string.Empty,
                szInfo = string.Empty, szInfoTitle = string.Empty
            };
        }

        void AddTray()
        {
            if (trayShown || window == IntPtr.Zero) return;
            // Extracted once and reused across re-adds; destroyed when the message loop ends.
            if (icon == IntPtr.Zero && !string.IsNullOrEmpty(exePath))
            {
                IntPtr[] large = new IntPtr[1];
                IntPtr[] small = new IntPtr[1];
                if (NativeDesktop.ExtractIconEx(exePath, 0, large, small, 1) > 0)
                {
                    // The small icon is preferred; large is destroyed only when both were
                    // extracted, since otherwise large is the icon kept.
                    icon = small[0] != IntPtr.Zero ? small[0] : large[0];
                    if (small[0] != IntPtr.Zero && large[0] != IntPtr.Zero) NativeDesktop.DestroyIcon(large[0]);
                }
            }
            // Under version 4 the standard tooltip appears only with NifShowTip set.
            NativeDesktop.NOTIFYICONDATA nid = Data(NativeDesktop.NIF_MESSAGE | NativeDesktop.NIF_ICON | NativeDesktop.NIF_TIP | NifShowTip);
            nid.uCallbackMessage = TrayCallback;
            nid.hIcon = icon;
            nid.szTip = tip;
            trayShown = NativeDesktop.Shell_NotifyIcon(NativeDesktop.NIM_ADD, ref nid);
            // Version 4 sets the callback layout that the TrayCallback case decodes.
            nid.uVersion = NativeDesktop.NOTIFYICON_VERSION_4;
            NativeDesktop.Shell_NotifyIcon(NativeDesktop.NIM_SETVERSION, ref nid);
        }

        void RemoveTray()
        {
            if (!trayShown) return;
            NativeDesktop.NOTIFYICONDATA nid = Data(0);
            NativeDesktop.Shell_NotifyIcon(NativeDesktop.NIM_DELETE, ref nid);
            trayShown = false;
        }

        void ShowBalloon()
        {
            if (!trayShown) return;
            NativeDesktop.NOTIFYICONDATA nid = Data(NativeDesktop.NIF_INFO);
            nid.szInfoTitle = balloonTitle ?? string.Empty;
            nid.szInfo = balloonText ?? string.Empty;
            nid.dwInfoFlags = NativeDesktop.NIIF_INFO;
            NativeDesktop.Shell_NotifyIcon(NativeDesktop.NIM_MODIFY, ref nid);
        }

        void ShowMenu(int x, int y)
        {
            IntPtr menu = NativeDesktop.CreatePopupMenu();
            NativeDesktop.AppendMenu(menu, NativeDesktop.MF_STRING, (UIntPtr)1, returnText);
            NativeDesktop.AppendMenu(menu, NativeDesktop.MF_STRING, (UIntPtr)2, quitText);
            // The menu only closes on a click elsewhere when its owner is the foreground window.
            NativeDesktop.SetForegroundWindow(window);
            int id = NativeDesktop.TrackPopupMenu(menu, NativeDesktop.TPM_RETURNCMD | NativeDesktop.TPM_RIGHTBUTTON
                | NativeDesktop.TPM_NONOTIFY,
                x, y, 0, window, IntPtr.Zero);
            // Forces a task switch after the menu closes, so the next tray click opens it again
            // rather than being swallowed.
            NativeDesktop.PostMessage(window, NativeDesktop.WM_NULL, IntPtr.Zero, IntPtr.Zero);
            NativeDesktop.DestroyMenu(menu);
            if (id == 1) Enqueue(ShellEventKind.ReturnToGame);
            else if (id == 2) Enqueue(ShellEventKind.Quit);
        }

        // Cursor poll plus click detection.
        void Poll()
        {
            NativeDesktop.POINT pt;
            if (!NativeDesktop.GetCursorPos(out pt)) return;
            // Right and bottom are exclusive: on a monitor spanning 0 to 1920, x = 1920 is
            // outside.
            bool inside = pt.X >= left && pt.X < right && pt.Y >= top && pt.Y < bottom;
            if (inside)
            {
                if (pt.X != lastX || pt.Y != lastY)
                {
                    lastX = pt.X; lastY = pt.Y;
                    Enqueue(ShellEventKind.Cursor, pt.X, pt.Y);
                }
            }
            else if (lastX != int.MinValue)
            {
                // Leaving the monitor sends one MinValue cursor event; resetting lastX stops it
                // repeating until the cursor comes back.
                lastX = lastY = int.MinValue;
                Enqueue(ShellEventKind.Cursor, int.MinValue, int.MinValue);
            }
            // GetAsyncKeyState reports physical buttons, so with swapped buttons the primary
            // button is the right one.
            int buttonKey = NativeDesktop.GetSystemMetrics(NativeDesktop.SM_SWAPBUTTON) != 0 ? NativeDesktop.VK_RBUTTON : NativeDesktop.VK_LBUTTON;
            bool down = (NativeDesktop.GetAsyncKeyState(buttonKey) & 0x8000) != 0;
            if (down && !pressed)
            {
                pressed = true;
                pressValid = inside && OnDesktop(pt);
                pressX = pt.X; pressY = pt.Y;
            }
            else if (!down && pressed)
            {
                pressed = false;
                int dx = pt.X - pressX, dy = pt.Y - pressY;
                // The press and release must lie within 8 pixels of each other, both over the
                // desktop: a 5 right, 6 down drift gives 25 + 36 = 61 <= 64 and counts as a click,
                // while 6 and 6 gives 72 and does not.
                if (pressValid && inside && dx * dx + dy * dy <= 64 && OnDesktop(pt))
                    Enqueue(ShellEventKind.Click, pt.X, pt.Y);
            }
        }

        // Only desktop-class windows count, plus this process's own Unity window.
        static bool OnDesktop(NativeDesktop.POINT p)
        {
            // GA_ROOT maps child windows, such as the desktop icon list, to their top-level window
            // before the class check.
            IntPtr window = NativeDesktop.GetAncestor(NativeDesktop.WindowFromPoint(p), NativeDesktop.GA_ROOT);
            string cls = NativeDesktop.ClassOf(window);
            uint pid; NativeDesktop.GetWindowThreadProcessId(window, out pid);
            // The Unity window counts only for this process, since another Unity game has the same
            // class name.
            return cls == "Progman" || cls == "WorkerW"
                || (cls == "UnityWndClass" && pid == NativeDesktop.GetCurrentProcessId());
        }
    }
}
