using ValraVik.Core;

namespace ValraVik.Game;

public enum DesktopLayoutKind
{
    Unsplit,
    Classic,
    Raised,
}

/// <summary>One physical display in desktop virtual-screen coordinates.</summary>
public struct DesktopMonitor
{
    public string Device;
    public int Number;
    public int Left, Top, Width, Height;
    /// <summary>
    /// The work area is a second rectangle beside the full bounds, in the same virtual-screen
    /// coordinates.
    /// </summary>
    public int WorkLeft, WorkTop, WorkWidth, WorkHeight;
    public bool Primary;
    public long Handle;
}

public enum ShellEventKind
{
    ReturnToGame,
    Toggle,
    Quit,
    ShellRestarted,
    DisplayChanged,
    Click,
    Cursor,
    ShellIdle,
    Activate,
}

public enum WallpaperState
{
    Off,
    Entering,
    On,
    Exiting,
    Failed,
}

public enum WallpaperStep
{
    None,
    Wait,
    Attach,
    Cancelled,
    ShowFailure,
}
