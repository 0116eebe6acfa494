using System;
using System.Diagnostics;
using ValraVik.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace ValraVik.Game
{
    /// <summary>
    /// Puts the running game on the desktop as its wallpaper and brings it back again. The wallpaper is one state of the same process: same world, same money, same actors.</summary>
    public sealed class WallpaperMode
    {
        private const string FirstTimeKey = "farm.wallpaper.first_time";
        private readonly FarmGame game;
        private readonly FarmLaunchOptions options;
        private readonly DesktopShellThread shell;
        // Found on the first entry, once Unity's window exists.
        private WallpaperWindow window;
        private readonly WallpaperStateMachine machine = new WallpaperStateMachine();
        private readonly WallpaperVisibilityFilter visibility = new WallpaperVisibilityFilter();
        private NativeDesktop.RECT monitor;
        // Chosen on entry, and again when the displays change.
        private DesktopMonitor target;
        private string gameDevice;
        private string sessionTarget;
        private bool selectionReady;
        private bool promptPause;
        private bool frameSaved;
        private bool inWindowFallback;
        private WallpaperVisibility loggedState;
        private float policyClock;
        private int previousInterval;
        private int previousVsync;
        private bool previousCamera;
        private bool previousWatercolour;
        private bool previousMsaa;
        private bool previousSuspended;
        private float previousScale;
        private UniversalRenderPipelineAsset pipeline;
        /// <summary>
        /// Consumed and cleared once per Update. Repeated requests before then collapse into one.
        /// </summary>
        private volatile bool enterRequested, returnRequested;
        private FullScreenMode previousMode;
        private bool changedMode;
        private bool layerRequested, alternativeTried;
        private int previousFps;
        /// <summary>
        /// quitAt below zero means no self-test quit is scheduled.
        /// </summary>
        private float layerSeconds, watchdog, recoverySeconds, quitAt = -1f, selfTestClock;
        private int selfTestPhase;
        private bool selfTestPassed = true;

        public bool Available { get; }
        public bool IsOn { get { return machine.State == WallpaperState.On; } }
        public WallpaperState State { get { return machine.State; } }
        public Vector2? Cursor { get; private set; }
        public float InsetRight { get; private set; }
        public float InsetBottom { get; private set; }
        public string HotkeyText { get { return FarmUiSettings.WallpaperHotkey; } }
        public bool MonitorPrompt { get; private set; }
        public bool FallbackPrompt { get; private set; }
        public bool FailurePrompt { get; private set; }
        public int MonitorPromptId { get; private set; }
        public string GameMonitorDevice { get { return gameDevice; } }
        public DesktopMonitor[] Monitors { get; private set; } = Array.Empty<DesktopMonitor>();

        public WallpaperMode(FarmGame game, FarmLaunchOptions options)
        {
            this.game = game;
            this.options = options;
            Available = !options.NoWallpaper && (!options.Isolated || options.WallpaperSelfTest > 0);
            // Without a shell, Update and Shutdown return at once, so this instance stays inert.
            if (options.Isolated && (options.WallpaperSelfTest <= 0 || options.NoWallpaper)) return;
            string exe = null;
            // If the path cannot be read, exe stays null.
            try { exe = Process.GetCurrentProcess().MainModule?.FileName; } catch (Exception) { }
            // The shell may already have been started early in Boot; it is reused then.
            WallpaperStartup.InitializeShell();
            WallpaperHotkey hotkey;
            WallpaperHotkey.TryParse(HotkeyText, out hotkey);
            shell = WallpaperStartup.Shell ?? new DesktopShellThread(exe, "Rallefen Land", FarmText.Get("wallpaper.tray_return"), FarmText.Get("wallpaper.tray_quit"), hotkey, true);
            shell.Start();
            // A taken hotkey is only logged. The tray icon and the on-screen button still return.
            if (shell.HotkeyEnabled && !shell.HotkeyRegistered) Log("the hotkey " + HotkeyText + " is taken by another app");
        }


        private bool Allowed { get { return WallpaperStateMachine.Allowed(Available, game.Initialized, options.NoWallpaper, options.Isolated, options.WallpaperSelfTest > 0); } }

        private static void Log(string text) { UnityEngine.Debug.Log("[Wallpaper] " + text); }

        public void RequestEnter() { enterRequested = true; }
        public void RequestReturn() { returnRequested = true; }


        public void ChooseMonitor(string setting, bool remember)
        {
            if (!MonitorPrompt) return;
            // An isolated run never writes the saved monitor.
            if (remember && !options.Isolated) FarmUiSettings.SetWallpaperMonitor(setting);
            sessionTarget = setting;
            MonitorPrompt = false;
            selectionReady = true;
            // selectionReady makes the next Enter use sessionTarget instead of the saved setting.
            enterRequested = true;
        }

        public void CancelPrompt()
        {
            // Restores whatever pause state existed before the prompt opened.
            if (MonitorPrompt) { MonitorPrompt = false; selectionReady = false; game.SetPause(promptPause); }
            // Declining the bottom window counts as a failure, so the game falls back to showing
            // the desktop view in its window.
            if (FallbackPrompt) { FallbackPrompt = false; game.SetPause(false); Fail("bottom window declined"); }
            else if (FailurePrompt) { FailurePrompt = false; game.SetPause(false); }
        }

        public void ChooseFallback(bool accept)
        {
            if (!FallbackPrompt) return;
            FallbackPrompt = false;
            game.SetPause(false);
            if (!accept) { Fail("bottom window declined"); return; }
            // The bottom window covers the work area, not the full bounds. monitor is updated only
            // after the attach succeeds.
            if (!window.AttachBottom(WallpaperEnvironment.Work(target))) { Fail("bottom window failed"); return; }
            monitor = WallpaperEnvironment.Work(target);
            FinishEnter();
        }


        public void Update(float dt)
        {
            if (shell == null) return;
            Drain();

            // Enter runs before the return. If both arrive in the same frame, the entry starts and
            // the first tick then cancels it.
            if (enterRequested) { enterRequested = false; Enter(); }
            if (returnRequested)
            {
                returnRequested = false;
                CancelPrompt();
                // Set by Fail: the desktop view is being shown inside the game's own window.
                if (inWindowFallback)
                {
                    // The window was never handed over, so there is nothing to detach.
                    inWindowFallback = FailurePrompt = false;
                    game.SetPause(false);
                    shell.ShowTray(false);
                    window?.BringToFront();
                    game.SetView(FarmViewMode.Game, true);
                }
                else if (machine.State == WallpaperState.Off) { WallpaperStartup.FocusGame(); game.SetPause(false); game.SetView(FarmViewMode.Game, true); }
                else if (machine.RequestReturn() && machine.State == WallpaperState.Exiting) Exit();
            }

            switch (machine.State)
            {
                case WallpaperState.Entering: StepEnter(); break;
                case WallpaperState.Failed:
                    if (machine.Tick() == WallpaperStep.ShowFailure) { game.Hud?.MessageText("wallpaper.failed", 0); selfTestPassed = false; }
                    break;
                case WallpaperState.On:
                    Watch(dt);
                    ApplyFramePolicy(dt);
                    break;
            }

            if (Available) SelfTest(dt);
        }

        private void Drain()
        {
            while (shell.TryDequeue(out ShellEvent ev))
                switch (ev.Kind)
                {
                    case ShellEventKind.ReturnToGame: returnRequested = true; break;
                    // Toggle enters only when fully idle. Otherwise it acts as a return, which
                    // also closes any open prompt.
                    case ShellEventKind.Toggle: if (machine.State == WallpaperState.Off && !inWindowFallback && !MonitorPrompt) enterRequested = true; else returnRequested = true; break;
                    case ShellEventKind.Quit: Application.Quit(); break;
                    // Setting watchdog to 2 makes the next Watch check at once instead of waiting
                    // two seconds.
                    case ShellEventKind.ShellRestarted: if (IsOn) { Reposition(); watchdog = 2; } else watchdog = 2; break;
                    case ShellEventKind.DisplayChanged: if (IsOn) Reposition(); break;
                    case ShellEventKind.Cursor:
                        // An X of int.MinValue clears the cursor.
                        if (ev.X == int.MinValue || window == null) { Cursor = null; break; }
                        if (window.ScreenToClientPoint(ev.X, ev.Y, out Vector2 c)) Cursor = c;
                        break;
                    case ShellEventKind.Click:
                        if (IsOn && window != null && window.ScreenToClientPoint(ev.X, ev.Y, out Vector2 q) && WallpaperGeometry.Hit(q, game.Hud.DesktopReturnButtonScreenRect())) returnRequested = true;
                        break;
                }
        }

        private void Enter()
        {
            // Ignored while a prompt is open or while any other state is active.
            if (!Allowed || machine.State != WallpaperState.Off || MonitorPrompt) return;
            if (window == null) window = new WallpaperWindow(WallpaperWindow.FindUnityWindow());
            if (window.Handle == IntPtr.Zero) { game.Hud?.MessageText("wallpaper.failed", 0); return; }
            gameDevice = DesktopMonitors.GameDevice(window.Handle);
            Monitors = DesktopMonitors.Enumerate();
            string setting = selectionReady ? sessionTarget : FarmUiSettings.WallpaperMonitor;
            if (options.WallpaperSelfTest > 0 && setting == "ask") setting = "game"; // A self-test has nobody to answer the monitor dialog.
            int index = WallpaperMonitorChoice.Choose(Monitors, setting, gameDevice);
            // -1 means the player must choose. Any other negative index means no monitor can be
            // used.
            if (index == -1)
            {
                // Remembered so that cancelling the prompt leaves the pause menu as it was.
                promptPause = game.Pause.IsOpen;
                MonitorPrompt = true;
                MonitorPromptId++;
                game.SetPause(true);
                return;
            }
            // The session choice is consumed here. Later entries read the saved setting again.
            selectionReady = false;
            if (index < 0) { game.Hud?.MessageText("wallpaper.failed", 0); return; }
            sessionTarget = setting;
            target = Monitors[index];
            monitor = WallpaperEnvironment.Bounds(target);
            // Only a non-windowed mode is switched, and it earns the two settling frames.
            bool changeMode = Screen.fullScreenMode != FullScreenMode.Windowed;
            if (!machine.RequestEnter(Allowed, changeMode))
            {
                // Logged only when the machine stayed Off. A machine already Entering refuses
                // silently.
                if (machine.State == WallpaperState.Off) Log("refused (isolated run, -noWallpaper or not ready)");
                return;
            }
            Log("entering");
            inWindowFallback = FailurePrompt = false;
            // An open pause menu is closed first: it could not be used on the desktop.
            if (game.Pause.IsOpen) game.SetPause(false);
            // The game is saved before it leaves its window.
            game.Save();
            previousMode = Screen.fullScreenMode;
            changedMode = changeMode;
            if (changeMode) Screen.fullScreenMode = FullScreenMode.Windowed;
            // Reset per entry, so each entry sends the plain request once and the alternative
            // request once.
            layerRequested = alternativeTried = false;
            layerSeconds = 0;
        }

        // Only undo the change that was made.
        private void RestoreMode() { if (changedMode) { Screen.fullScreenMode = previousMode; changedMode = false; } }

        // ---- entering and leaving -------------------------------------------

        private void StepEnter()
        {
            // The machine is not ticked while the fallback prompt waits, unless a return is
            // queued.
            if (FallbackPrompt && !machine.ReturnRequested) return;
            WallpaperStep step = machine.Tick();
            if (step == WallpaperStep.Cancelled) { RestoreMode(); Log("cancelled"); return; }
            if (step != WallpaperStep.Attach) return;
            if (!layerRequested) { DesktopLayerFinder.RequestWorkerW(false); layerRequested = true; }

            DesktopLayout found = DesktopLayers.Classify(DesktopLayerFinder.Capture());
            if (found.Kind == DesktopLayoutKind.Unsplit)
            {
                // The plain request gets two seconds. Setting layerSeconds back to 1 gives the
                // alternative one more second, so the fallback comes about three seconds after the
                // first attempt.
                layerSeconds += Time.unscaledDeltaTime;
                if (layerSeconds < 2) return;
                if (!alternativeTried) { alternativeTried = true; layerSeconds = 1; DesktopLayerFinder.RequestWorkerW(true); return; }
                OfferFallback("no desktop layer found");
                return;
            }
            if (window == null) window = new WallpaperWindow(WallpaperWindow.FindUnityWindow());
            if (window.Handle == IntPtr.Zero) { Fail("the game window was not found"); return; }
            // A failed attach offers the bottom window rather than failing outright.
            if (!window.Attach(found, monitor, out string error, false)) { OfferFallback(error); return; }
            FinishEnter();
        }

        private void FinishEnter()
        {
            NativeDesktop.RECT work = WallpaperEnvironment.Work(target);
            // Insets are how far the work area falls short of the monitor. A monitor bottom of
            // 1080 with a work-area bottom of 1040 gives an InsetBottom of 40.
            InsetRight = Math.Max(0, monitor.Right - work.Right);
            InsetBottom = Math.Max(0, monitor.Bottom - work.Bottom);
            if (options.WallpaperDiag) DesktopLayerFinder.Diag(window.Handle, "attached");
            Log("on the desktop: " + window.Layout + ", monitor " + target.Device + " " + monitor.Width + "x" + monitor.Height);
            // This may turn a queued return into Exiting, which is checked at the end of this
            // method.
            machine.Attached(true);
            game.SetView(FarmViewMode.Desktop, true);
            // The frame settings are saved before the first policy change, so RestoreFrames
            // returns to the values in use before the wallpaper.
            RememberFrames();
            // The first decision is made at once.
            ApplyFramePolicy(0);
            shell.SetPolling(true, monitor.Left, monitor.Top, monitor.Right, monitor.Bottom);
            shell.ShowTray(true);
            // The first visit explains how to come back.
            if (!options.Isolated && PlayerPrefs.GetInt(FirstTimeKey, 0) == 0) { PlayerPrefs.SetInt(FirstTimeKey, 1); PlayerPrefs.Save(); shell.Balloon("Rallefen Land", FarmText.Format("wallpaper.first_time", HotkeyText)); }
            // Both counters start from zero, so the first watchdog check comes two seconds after
            // entry.
            watchdog = recoverySeconds = 0;
            // A return queued while entering means the player has already left: execute it now rather than making them wait twice.
            if (machine.State == WallpaperState.Exiting) Exit();
        }

        private void OfferFallback(string reason)
        {
            Log("desktop layer unavailable: " + reason);
            window?.Detach(false);
            // Without a Progman there is no desktop to fall back to, and a self-test has nobody to ask.
            if (DesktopLayerFinder.Progman() == IntPtr.Zero || options.WallpaperSelfTest > 0) { Fail(reason); return; }
            FallbackPrompt = true;
            game.SetPause(true);
        }

        private void Fail(string reason)
        {
            Log("failed: " + reason);
            if (options.WallpaperDiag) DesktopLayerFinder.Diag(window?.Handle ?? IntPtr.Zero, "failed");
            // Acts only while Entering. It moves the machine to Failed, so the next Update shows
            // the failure message once.
            machine.Attached(false);
            RestoreMode();
            window?.Detach(false);
            RestoreFrames();
            FallbackPrompt = false;
            // The game stays in its window but shows the desktop view, with inWindowFallback
            // marking this state.
            game.SetView(FarmViewMode.Desktop, true);
            inWindowFallback = true;
            // A self-test gets neither the failure prompt nor the pause.
            FailurePrompt = options.WallpaperSelfTest <= 0;
            if (FailurePrompt) game.SetPause(true);
            shell.ShowTray(true);
        }

        private void Exit()
        {
            Log("returning to the game");
            shell.SetPolling(false, 0, 0, 0, 0);
            shell.ShowTray(false);
            window?.Detach(true);
            window?.BringToFront();
            RestoreMode();
            RestoreFrames();
            Cursor = null;
            // Called after the window is back, so Off is reached only once the detach and restore
            // have run.
            machine.Detached();
            game.SetView(FarmViewMode.Game, true);
        }

        private void Reposition()
        {
            if (window == null) return;
            // Re-read, since the displays may have changed. An ask session keeps the monitor it was given.
            Monitors = DesktopMonitors.Enumerate();
            // An ask session passes its current device, so the same monitor is kept. If that
            // device is gone, the index is negative.
            int index = WallpaperMonitorChoice.Choose(Monitors, sessionTarget == "ask" ? target.Device : sessionTarget, gameDevice);
            // Only queues the return, which the next Update carries out.
            if (index < 0) { RequestReturn(); return; }
            target = Monitors[index];
            // A bottom window uses the work area, so its insets come out as zero.
            NativeDesktop.RECT geometry = window.BottomWindow ? WallpaperEnvironment.Work(target) : WallpaperEnvironment.Bounds(target);
            NativeDesktop.RECT work = WallpaperEnvironment.Work(target);
            monitor = geometry;
            InsetRight = Math.Max(0, geometry.Right - work.Right);
            InsetBottom = Math.Max(0, geometry.Bottom - work.Bottom);
            window.Reposition(geometry);
            shell.SetPolling(true, geometry.Left, geometry.Top, geometry.Right, geometry.Bottom);
        }

        private void Watch(float dt)
        {
            watchdog += dt;
            // The checks run at most once every two seconds.
            if (watchdog < 2) return;
            watchdog = 0;

            if (!NativeDesktop.IsWindow(window.Handle))
            {
                // The game's window is gone: save and quit rather than live on without one.
                RestoreFrames();
                game.Save();
                Application.Quit();
                return;
            }

            if (window.ParentAlive) { recoverySeconds = 0; window.RepairZOrder(); return; }

            // The desktop layer went away, usually because the shell restarted: look for it again.
            DesktopLayout now = DesktopLayers.Classify(DesktopLayerFinder.Capture());
            if (now.Kind == DesktopLayoutKind.Unsplit)
            {
                // recoverySeconds moves in two-second steps. At 2 the plain request is sent, at 4
                // the alternative, and at 6 recovery gives up.
                recoverySeconds += 2;
                if (recoverySeconds <= 4) { DesktopLayerFinder.RequestWorkerW(recoverySeconds > 2); return; }
                RecoverFallback("desktop layer did not recover");
                return;
            }
            // Reposition also re-reads the monitors after the re-attach.
            if (window.Attach(now, monitor, out string error, false)) { Reposition(); Log("re-attached after a shell change: " + now); return; }
            RecoverFallback(error);
        }

        private void RecoverFallback(string reason)
        {
            RestoreFrames();
            shell.SetPolling(false, 0, 0, 0, 0);
            // Back to Entering, so that the fallback or the failure finishes this entry like any other.
            machine.Reset();
            machine.RequestEnter(true, false);
            OfferFallback(reason);
        }

        // ---- the frame policy ---------------------------------------------

        // Every value the policy touches is saved before its first change. renderScale is saved too, because the policy may lower it.
        private void RememberFrames()
        {
            previousFps = Application.targetFrameRate;
            previousInterval = OnDemandRendering.renderFrameInterval;
            previousVsync = QualitySettings.vSyncCount;
            previousCamera = game.CameraRig.Camera.enabled;
            previousMsaa = game.CameraRig.Camera.allowMSAA;
            previousWatercolour = FarmWatercolorFeature.Enabled;
            previousSuspended = game.RenderSuspended;
            pipeline = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            previousScale = pipeline != null ? pipeline.renderScale : 1;
            frameSaved = true;
            policyClock = 0.5f; // The very first decision is immediate.
        }

        private void ApplyFramePolicy(float dt)
        {
            policyClock += dt;
            // Runs at most every half second. period is the real elapsed time that the visibility
            // filter receives.
            if (!frameSaved || policyClock < 0.5f) return;
            float period = policyClock;
            policyClock = 0;

            WallpaperVisibility state = WallpaperEnvironment.Visibility(window.Handle, target, shell.SessionLocked);
            WallpaperVisibility filtered = visibility.Step(state, period);
            if (filtered != loggedState) { loggedState = filtered; Log("visibility " + filtered + " (" + WallpaperEnvironment.Reason + ")"); }

            // The filtered state drives the frame control, not the raw one: deciding from raw readings would re-toggle OnDemandRendering.renderFrameInterval after every blip.
            WallpaperEnvironment.Power(out bool battery, out bool saver);
            // The cast to long makes the pixel count multiply in 64 bits.
            WallpaperFrameDecision decision = WallpaperFramePolicy.Decide(filtered, battery, saver, (long)target.Width * target.Height);
            Application.targetFrameRate = decision.TargetFps;
            // vSync is turned off because Unity ignores targetFrameRate while vSyncCount is above
            // zero.
            QualitySettings.vSyncCount = 0;
            game.RenderSuspended = !decision.Render;
            // The policy can only turn the camera, MSAA and watercolour off. A feature that was
            // off before never comes on.
            game.CameraRig.Camera.enabled = decision.Render && previousCamera;
            game.CameraRig.Camera.allowMSAA = decision.Msaa && previousMsaa;
            // An interval of 1000 renders one frame in a thousand, close to a pause.
            OnDemandRendering.renderFrameInterval = decision.Render ? 1 : 1000;
            FarmWatercolorFeature.Enabled = decision.Watercolour && previousWatercolour;
            // Min keeps any lower scale that was already set.
            if (pipeline != null) pipeline.renderScale = Math.Min(previousScale, decision.RenderScale);
            WallpaperEnvironment.EcoQoS(decision.EcoQoS);
        }

        private void RestoreFrames()
        {
            // frameSaved is cleared below, so a second restore does nothing.
            if (!frameSaved) return;
            Application.targetFrameRate = previousFps;
            QualitySettings.vSyncCount = previousVsync;
            OnDemandRendering.renderFrameInterval = previousInterval;
            game.RenderSuspended = previousSuspended;
            game.CameraRig.Camera.enabled = previousCamera;
            game.CameraRig.Camera.allowMSAA = previousMsaa;
            FarmWatercolorFeature.Enabled = previousWatercolour;
            if (pipeline != null) pipeline.renderScale = previousScale;
            WallpaperEnvironment.EcoQoS(false);
            frameSaved = false;
        }

        // ---- the short self-test --------------------------------------------

        private void SelfTest(float dt)
        {
            if (options.WallpaperSelfTest <= 0) return;
            selfTestClock += dt;

            if (quitAt >= 0)
            {
                // Only an isolated run is closed by the self-test, never the player's own session.
                if (selfTestClock >= quitAt && options.Isolated) Application.Quit(selfTestPassed ? 0 : 3);
                return;
            }

            switch (selfTestPhase)
            {
                case 0:
                    if (selfTestClock < 3) return;
                    Log("self-test: entering");
                    RequestEnter();
                    selfTestPhase = 1; selfTestClock = 0;
                    break;
                case 1:
                    // The phases are 0 wait 3 s, 1 enter and verify, 2 stay on the desktop, 3
                    // return and verify, and 4 wait to quit.
                    if (IsOn && selfTestClock > 1)
                    {
                        // The window must also fill the monitor.
                        bool filled = Mathf.Abs(Screen.width - monitor.Width) <= 2 && Mathf.Abs(Screen.height - monitor.Height) <= 2;
                        bool ok = window.Verify() && filled;
                        Log("self-test: attached " + (ok ? "PASS" : "FAIL") + " (parent and visible " + window.Verify() + ", screen " + Screen.width + "x" + Screen.height + " vs monitor " + monitor.Width + "x" + monitor.Height + ", layout " + window.Layout.Kind + ", hotkey " + shell.HotkeyRegistered + ")");
                        selfTestPassed &= ok;
                        selfTestPhase = 2; selfTestClock = 0;
                    }
                    else if (machine.State == WallpaperState.Off && selfTestClock > 1)
                    {
                        // Entering takes a few frames, so Off counts as final only after a second.
                        Log("self-test: could not enter FAIL");
                        selfTestPassed = false;
                        Finish();
                    }
                    else if (selfTestClock > 15)
                    {
                        Log("self-test: timed out entering FAIL");
                        selfTestPassed = false;
                        RequestReturn();
                        Finish();
                    }
                    break;
                case 2:
                    // WallpaperSelfTest is the number of seconds spent on the desktop.
                    if (selfTestClock < options.WallpaperSelfTest) return;
                    Log("self-test: returning");
                    RequestReturn();
                    selfTestPhase = 3; selfTestClock = 0;
                    break;
                case 3:
                    if (machine.State != WallpaperState.Off || selfTestClock < 1) return;
                    bool back = window.Restored;
                    Log("self-test: returned " + (back ? "PASS" : "FAIL") + " (window restored " + back + ", view " + game.View + ")");
                    selfTestPassed &= back && game.View == FarmViewMode.Game;
                    Finish();
                    break;
            }
        }

        private void Finish()
        {
            Log("self-test " + (selfTestPassed ? "PASSED" : "FAILED"));
            // Quits three seconds later with exit code 0 on a pass or 3 on a failure, and only in
            // an isolated run.
            selfTestPhase = 4; quitAt = selfTestClock + 3;
        }

        // ---- shutdown -------------------------------------------------------

        /// <summary>Puts the window back, restores the frame settings and takes the tray icon away.</summary>
        public void Shutdown()
        {
            if (shell == null) return;
            // Detached only while attached, so a window that never left stays untouched.
            if (window != null && window.Attached) { window.Detach(true); Log("detached on shutdown"); }
            RestoreFrames();
            shell.SetPolling(false, 0, 0, 0, 0);
            shell.ShowTray(false);
            // A shell started early belongs to WallpaperStartup, which stops it.
            if (shell != WallpaperStartup.Shell) shell.Stop();
            // Leaves the machine Off with no queued return.
            machine.Reset();
        }
    }
}
