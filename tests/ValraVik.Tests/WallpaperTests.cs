using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using ValraVik.Game;
using Xunit;

namespace ValraVik.Tests
{
    // One in-memory Windows desktop (stubs/Windows) per process, and one shell helper receives its
    // window messages, so these tests run alone.
    [CollectionDefinition("Windows desktop", DisableParallelization = true)]
    public class WindowsDesktopCollection { }

    [Collection("Windows desktop")]
    public class WallpaperTests
    {
        // The stand-in's own hook: the person presses a key combination.
        [DllImport("user32.dll")]
        private static extern int StandInPressHotkey(uint modifiers, uint key);

        /// <summary>
        /// Polls the shell's queue every 5 ms for up to 3 seconds, then throws TimeoutException.
        /// </summary>
        private static ShellEvent NextEvent(DesktopShellThread shell)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < 3000)
            {
                if (shell.TryDequeue(out ShellEvent e)) return e;
                Thread.Sleep(5);
            }
            throw new TimeoutException("no shell event");
        }

        [Fact]
        public void SecondInstanceIsToldApartFromTheFirst()
        {
            // A fresh name for each run keeps other processes and tests away from this mutex.
            string name = "ValraVik.Tests." + Guid.NewGuid().ToString("N");
            Mutex first = WallpaperStartup.Claim(name);
            Assert.NotNull(first);
            // While the first mutex is held, a second claim returns null.
            Assert.Null(WallpaperStartup.Claim(name));
            // Once the first copy is gone, the next one is first again.
            first.Dispose();
            using (Mutex next = WallpaperStartup.Claim(name)) Assert.NotNull(next);
            // Scripted runs stand aside: they never count as a first or second copy.
            Assert.True(WallpaperStartup.Isolated(new[] { "-farmDemo" }));
            Assert.True(WallpaperStartup.Isolated(new[] { "-captureStart", "start.png" }));
            Assert.True(WallpaperStartup.Isolated(new[] { "-recordVideo", "video" }));
            Assert.False(WallpaperStartup.Isolated(new[] { "-wallpaper" }));
        }

        [Fact]
        public void SecondCopyHandsOverToTheFirst()
        {
            DesktopShellThread shell = new DesktopShellThread(null, "Rallefen Land", "Return", "Quit", WallpaperHotkey.Default, false);
            shell.Start();
            try
            {
                // The running shell receives the hand-over as ReturnToGame.
                Assert.True(WallpaperStartup.NotifyFirst());
                Assert.Equal(ShellEventKind.ReturnToGame, NextEvent(shell).Kind);
            }
            finally { shell.Stop(); }
            // Once the shell has stopped, there is no first copy left to notify.
            Assert.False(WallpaperStartup.NotifyFirst());
        }

        private static DesktopWindowInfo Win(long handle, long parent, string cls, int order = 0, bool raised = false)
        {
            return new DesktopWindowInfo { Handle = handle, Parent = parent, Class = cls, Order = order, NoRedirectionBitmap = raised };
        }

        private static DesktopLayout Classify(params DesktopWindowInfo[] windows)
        {
            DesktopSnapshot snapshot = new DesktopSnapshot();
            snapshot.Windows.AddRange(windows);
            return DesktopLayers.Classify(snapshot);
        }

        [Fact]
        public void DesktopLayersAreClassifiedFromASnapshot()
        {
            // Before 0x052C: Progman carries the icons and no WorkerW stands behind it.
            DesktopLayout unsplit = Classify(Win(1, 0, "Progman", 3), Win(2, 1, "SHELLDLL_DefView"));
            Assert.Equal(DesktopLayoutKind.Unsplit, unsplit.Kind);
            Assert.Equal(0, unsplit.Parent);

            // Classic: the nearest lower top-level WorkerW beside the carrier, not a farther one.
            DesktopLayout classic = Classify(Win(9, 0, "WorkerW", 1), Win(1, 0, "Progman", 3), Win(2, 1, "SHELLDLL_DefView"),
                Win(7, 0, "WorkerW", 6), Win(5, 0, "WorkerW", 4));
            Assert.Equal(DesktopLayoutKind.Classic, classic.Kind);
            // Order grows downward. The WorkerWs at orders 4 and 6 lie below Progman's 3 and the
            // one at 1 lies above it, so the nearest one below is handle 5.
            Assert.Equal(5, classic.Parent);

            // Raised (Progman with WS_EX_NOREDIRECTIONBITMAP): both children under Progman, which is the parent.
            DesktopLayout raised = Classify(Win(1, 0, "Progman", 2, true), Win(2, 1, "SHELLDLL_DefView"), Win(3, 1, "WorkerW"));
            Assert.Equal(DesktopLayoutKind.Raised, raised.Kind);
            Assert.Equal(1, raised.Parent);
            // ShellView is the SHELLDLL_DefView child, handle 2.
            Assert.Equal(2, raised.ShellView);

            // Raised without its WorkerW is not usable, even with a classic WorkerW around.
            Assert.Equal(DesktopLayoutKind.Unsplit, Classify(Win(1, 0, "Progman", 2, true), Win(2, 1, "SHELLDLL_DefView"), Win(5, 0, "WorkerW", 3)).Kind);
        }

        [Fact]
        public void EnteringAttachesToTheDesktopAndLeavingRestoresTheWindow()
        {
            WallpaperWindow window = new WallpaperWindow(WallpaperWindow.FindUnityWindow());
            Assert.NotEqual(IntPtr.Zero, window.Handle);
            // A windowed game somewhere on the screen.
            NativeDesktop.SetWindowPos(window.Handle, NativeDesktop.HWND_TOP, 100, 50, 800, 600, 0);
            // The rect and style are saved before attaching so that the restore can be checked.
            NativeDesktop.GetWindowRect(window.Handle, out NativeDesktop.RECT before);
            IntPtr style = NativeDesktop.GetWindowLongPtr(window.Handle, NativeDesktop.GWL_STYLE);

            // The classic WorkerW is requested before the capture, so the layout classifies as
            // Classic.
            DesktopLayerFinder.RequestWorkerW(false);
            DesktopLayout layout = DesktopLayers.Classify(DesktopLayerFinder.Capture());
            Assert.Equal(DesktopLayoutKind.Classic, layout.Kind);
            DesktopMonitor monitor = DesktopMonitors.Enumerate()[0];
            NativeDesktop.RECT bounds = WallpaperEnvironment.Bounds(monitor);

            Assert.True(window.Attach(layout, bounds, out string error, false), error);
            Assert.True(window.Verify());
            // Attached means parented to the WorkerW and covering the monitor's bounds exactly.
            Assert.Equal(new IntPtr(layout.WorkerW), NativeDesktop.GetParent(window.Handle));
            NativeDesktop.GetWindowRect(window.Handle, out NativeDesktop.RECT covering);
            Assert.Equal(bounds, covering);

            // Detaching must bring back no parent, the original style and the original rect.
            window.Detach(true);
            Assert.True(window.Restored);
            Assert.False(window.Attached);
            Assert.Equal(IntPtr.Zero, NativeDesktop.GetParent(window.Handle));
            Assert.Equal(style, NativeDesktop.GetWindowLongPtr(window.Handle, NativeDesktop.GWL_STYLE));
            NativeDesktop.GetWindowRect(window.Handle, out NativeDesktop.RECT after);
            Assert.Equal(before, after);
        }

        [Fact]
        public void TheHotkeyIsRegisteredAndItsPressReachesTheGame()
        {
            // Not the default combination, which a game started by another test may hold.
            WallpaperHotkey hotkey = new WallpaperHotkey(WallpaperHotkey.Ctrl | WallpaperHotkey.Shift, 'H');
            DesktopShellThread shell = new DesktopShellThread(null, "Rallefen Land", "Return", "Quit", hotkey);
            shell.Start();
            try
            {
                Assert.True(shell.HotkeyRegistered);
                // 1 means the press reached a registered combination, and 0 means nothing holds
                // it.
                Assert.Equal(1, StandInPressHotkey(hotkey.Modifiers, hotkey.Key));
                Assert.Equal(ShellEventKind.Toggle, NextEvent(shell).Kind);

                // A new combination replaces the old one.
                Assert.True(shell.SetHotkey(WallpaperHotkey.Ctrl | WallpaperHotkey.Shift, 'W'));
                // The old combination has been released, so pressing it now reaches nothing.
                Assert.Equal(0, StandInPressHotkey(hotkey.Modifiers, hotkey.Key));
                Assert.Equal(1, StandInPressHotkey(WallpaperHotkey.Ctrl | WallpaperHotkey.Shift, 'W'));
                Assert.Equal(ShellEventKind.Toggle, NextEvent(shell).Kind);
            }
            finally { shell.Stop(); }
        }

        [Fact]
        public void HotkeyParsesAndWritesItsText()
        {
            // Spaces, case and modifier order are ignored and "control" reads as Ctrl; the text is
            // written with Ctrl first.
            Assert.True(WallpaperHotkey.TryParse(" alt + control + g ", out WallpaperHotkey parsed));
            Assert.Equal(WallpaperHotkey.Default.Modifiers, parsed.Modifiers);
            Assert.Equal(WallpaperHotkey.Default.Key, parsed.Key);
            Assert.Equal("Ctrl+Alt+G", parsed.ToString());
            Assert.True(WallpaperHotkey.TryParse("Shift+Ctrl+F12", out parsed));
            Assert.Equal("Ctrl+Shift+F12", parsed.ToString());
            Assert.True(WallpaperHotkey.TryParse("Alt+7", out parsed));
            // A digit key is stored as its character code.
            Assert.Equal((uint)'7', parsed.Key);

            // No modifier, a repeated or unknown one, or a key outside letters, digits and F1-F12.
            foreach (string bad in new[] { null, "", "G", "Ctrl+Ctrl+G", "Win+G", "Ctrl+Alt+", "Ctrl+Space", "Ctrl+F13", "Ctrl+F0" })
                Assert.False(WallpaperHotkey.TryParse(bad, out _), bad);
            Assert.False(new WallpaperHotkey(8, 'G').Valid);
        }

        [Fact]
        public void FrameBudgetFollowsWhatCanBeSeen()
        {
            // Both sizes are pixel counts: 1920 × 1080 is 2,073,600, and 3840 × 2160 is four times
            // that, 8,294,400.
            WallpaperFrameDecision covered = WallpaperFramePolicy.Decide(WallpaperVisibility.Covered, false, false, 1920L * 1080);
            // When fully covered, nothing is rendered and EcoQoS is on.
            Assert.False(covered.Render);
            Assert.True(covered.EcoQoS);

            WallpaperFrameDecision visible = WallpaperFramePolicy.Decide(WallpaperVisibility.Visible, false, false, 1920L * 1080);
            Assert.True(visible.Render && visible.Msaa && visible.Watercolour && !visible.EcoQoS);
            Assert.Equal(30, visible.TargetFps);
            Assert.Equal(1f, visible.RenderScale);

            Assert.Equal(20, WallpaperFramePolicy.Decide(WallpaperVisibility.Partial, false, false, 1920L * 1080).TargetFps);
            // On battery the result is 20 fps, no MSAA and EcoQoS; with the saver also on, it
            // drops to 10 fps and no watercolour.
            WallpaperFrameDecision battery = WallpaperFramePolicy.Decide(WallpaperVisibility.Visible, true, false, 1920L * 1080);
            Assert.True(battery.TargetFps == 20 && !battery.Msaa && battery.EcoQoS);
            WallpaperFrameDecision saver = WallpaperFramePolicy.Decide(WallpaperVisibility.Visible, true, true, 1920L * 1080);
            Assert.True(saver.TargetFps == 10 && !saver.Watercolour);
            // At four times the pixels, the render scale drops below 1 and MSAA is turned off.
            WallpaperFrameDecision large = WallpaperFramePolicy.Decide(WallpaperVisibility.Visible, false, false, 3840L * 2160);
            Assert.True(large.RenderScale < 1f && !large.Msaa);
        }

        [Fact]
        public void VisibilityComesBackAtOnceButGoesOnlyWhenItLasts()
        {
            WallpaperVisibilityFilter filter = new WallpaperVisibilityFilter();
            Assert.Equal(WallpaperVisibility.Visible, filter.Step(WallpaperVisibility.Visible, 0.5f));
            // A window passing over for a second and a half changes nothing.
            for (int i = 0; i < 3; i++) Assert.Equal(WallpaperVisibility.Visible, filter.Step(WallpaperVisibility.Covered, 0.5f));
            // A visible reading resets the covered time, so the next stretch needs a full 2
            // seconds, which is four steps of 0.5.
            Assert.Equal(WallpaperVisibility.Visible, filter.Step(WallpaperVisibility.Visible, 0.5f));
            // Covered for two seconds is covered.
            for (int i = 0; i < 3; i++) filter.Step(WallpaperVisibility.Covered, 0.5f);
            Assert.Equal(WallpaperVisibility.Covered, filter.Step(WallpaperVisibility.Covered, 0.5f));
            // The desktop showing again is taken on the first reading.
            Assert.Equal(WallpaperVisibility.Partial, filter.Step(WallpaperVisibility.Partial, 0.5f));
        }

        [Fact]
        public void MonitorSettingPicksTheMonitor()
        {
            DesktopMonitor[] two =
            {
                new DesktopMonitor { Device = @"\\.\DISPLAY1", Number = 1, Primary = true },
                new DesktopMonitor { Device = @"\\.\DISPLAY2", Number = 2 },
            };
            // With more than one monitor, "ask" gives -1, while a single monitor is chosen
            // directly.
            Assert.Equal(-1, WallpaperMonitorChoice.Choose(two, "ask", @"\\.\DISPLAY2"));
            Assert.Equal(0, WallpaperMonitorChoice.Choose(new[] { two[1] }, "ask", null));
            // "game" follows the given device and falls back to index 0 when that device is
            // absent.
            Assert.Equal(1, WallpaperMonitorChoice.Choose(two, "game", @"\\.\DISPLAY2"));
            Assert.Equal(0, WallpaperMonitorChoice.Choose(two, "game", @"\\.\DISPLAY9"));
            // A device name picks that monitor, and an unknown name or an empty list gives a value
            // below -1.
            Assert.Equal(1, WallpaperMonitorChoice.Choose(two, @"\\.\DISPLAY2", null));
            Assert.True(WallpaperMonitorChoice.Choose(two, @"\\.\DISPLAY9", null) < -1);
            Assert.True(WallpaperMonitorChoice.Choose(Array.Empty<DesktopMonitor>(), "game", null) < -1);

            string setting = "ask";
            string[] cycle = new string[4];
            // Cycle goes from ask to game, then through each device in order, then back to ask.
            for (int i = 0; i < 4; i++) cycle[i] = setting = WallpaperMonitorChoice.Cycle(two, setting);
            Assert.Equal(new[] { "game", @"\\.\DISPLAY1", @"\\.\DISPLAY2", "ask" }, cycle);
        }
    }
}
