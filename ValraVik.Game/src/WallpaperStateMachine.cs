namespace ValraVik.Game
{
    /// <summary>The wallpaper mode's states on their own, without any window: entering, on, leaving and failing.</summary>
    public sealed class WallpaperStateMachine
    {
        public WallpaperState State { get; private set; }
        public bool ReturnRequested { get; private set; }
        public int WaitFrames { get; private set; }

        /// <summary>
        /// An isolated run is allowed only as a self-test.
        /// </summary>
        public static bool Allowed(bool supported, bool initialized, bool noWallpaper, bool isolated, bool selfTest)
        {
            return supported && initialized && !noWallpaper && (!isolated || selfTest);
        }

        // Leaving fullscreen first gets two frames to settle before attaching.
        public bool RequestEnter(bool allowed, bool fullscreen)
        {
            if (State != WallpaperState.Off || !allowed) return false;
            State = WallpaperState.Entering;
            ReturnRequested = false;
            // Each of these frames makes Tick return Wait once before it returns Attach.
            WaitFrames = fullscreen ? 2 : 0;
            return true;
        }

        // A return while entering is remembered and carried out once the entry is decided.
        public bool RequestReturn()
        {
            if (State == WallpaperState.On) { State = WallpaperState.Exiting; return true; }
            if (State == WallpaperState.Entering && !ReturnRequested) { ReturnRequested = true; return true; }
            return false;
        }

        public WallpaperStep Tick()
        {
            // Failed drops to Off as it reports, so ShowFailure comes back exactly once per
            // failure.
            if (State == WallpaperState.Failed) { State = WallpaperState.Off; return WallpaperStep.ShowFailure; }
            if (State != WallpaperState.Entering) return WallpaperStep.None;
            // A queued return wins over waiting. Nothing has been attached yet, so there is
            // nothing to detach.
            if (ReturnRequested) { State = WallpaperState.Off; ReturnRequested = false; return WallpaperStep.Cancelled; }
            if (WaitFrames > 0) { WaitFrames--; return WallpaperStep.Wait; }
            // Attach repeats on every Tick while Entering until Attached is called.
            return WallpaperStep.Attach;
        }

        public void Attached(bool success)
        {
            // Ignored outside Entering, so a result arriving after Reset or a cancel changes
            // nothing.
            if (State != WallpaperState.Entering) return;
            if (!success) { State = WallpaperState.Failed; return; }
            State = ReturnRequested ? WallpaperState.Exiting : WallpaperState.On;
            ReturnRequested = false;
        }

        public void Detached()
        {
            // Acts only on Exiting. In any other state it has no effect.
            if (State == WallpaperState.Exiting) State = WallpaperState.Off;
        }

        public void Reset()
        {
            State = WallpaperState.Off;
            ReturnRequested = false;
            WaitFrames = 0;
        }
    }
}
