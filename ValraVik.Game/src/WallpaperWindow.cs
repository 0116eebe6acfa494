using System;
using UnityEngine;

namespace ValraVik.Game
{
    /// <summary>
    /// The game's own window on its way to the desktop and back: parented under the desktop layer
    /// (or kept as a bottom-most window), then given back its parent, style and place.
    /// </summary>
    public sealed class WallpaperWindow
    {
        public IntPtr Handle { get; }
        public bool Attached { get; private set; }
        /// <summary>The fallback: a top-level window held at the bottom of the z-order over the work area.</summary>
        public bool BottomWindow { get; private set; }
        /// <summary>True once the last Detach(true) gave the window back its parent and style.</summary>
        public bool Restored { get; private set; }
        public DesktopLayout Layout { get; private set; }

        // Taken before the first change and kept until the window is detached, so a re-attach after a
        // shell restart still returns the window to where it was before the wallpaper.
        private bool saved;
        private IntPtr savedParent, savedStyle;
        private NativeDesktop.RECT savedRect;

        public WallpaperWindow(IntPtr handle) { Handle = handle; }

        /// <summary>This process's top-level Unity window; zero when there is none.</summary>
        public static IntPtr FindUnityWindow()
        {
            uint self = NativeDesktop.GetCurrentProcessId();
            for (IntPtr w = NativeDesktop.FindWindowEx(IntPtr.Zero, IntPtr.Zero, "UnityWndClass", null); w != IntPtr.Zero;
                 w = NativeDesktop.FindWindowEx(IntPtr.Zero, w, "UnityWndClass", null))
            {
                // Another Unity game's window has the same class.
                NativeDesktop.GetWindowThreadProcessId(w, out uint pid);
                if (pid == self) return w;
            }
            return IntPtr.Zero;
        }

        /// <summary>Makes the window a borderless child of the layout's parent, covering the monitor.</summary>
        public bool Attach(DesktopLayout layout, NativeDesktop.RECT monitor, out string error, bool log)
        {
            IntPtr parent = new IntPtr(layout.Parent);
            if (parent == IntPtr.Zero) { error = "no desktop layer (" + layout + ")"; return false; }
            Save();
            long style = savedStyle.ToInt64() & ~(NativeDesktop.WS_POPUP | NativeDesktop.WS_CAPTION | NativeDesktop.WS_THICKFRAME);
            NativeDesktop.SetWindowLongPtr(Handle, NativeDesktop.GWL_STYLE, new IntPtr(style | NativeDesktop.WS_CHILD));
            if (NativeDesktop.SetParent(Handle, parent) == IntPtr.Zero) { error = "SetParent failed"; return false; }
            Layout = layout;
            BottomWindow = false;
            Attached = true;
            Reposition(monitor);
            if (log) Debug.Log("[Wallpaper] attached under " + layout);
            error = Verify() ? null : "the window is not visible under " + layout;
            return error == null;
        }

        /// <summary>The fallback: a borderless top-level window over the work area, under every other window.</summary>
        public bool AttachBottom(NativeDesktop.RECT work)
        {
            Save();
            long style = savedStyle.ToInt64() & ~(NativeDesktop.WS_CAPTION | NativeDesktop.WS_THICKFRAME);
            NativeDesktop.SetWindowLongPtr(Handle, NativeDesktop.GWL_STYLE, new IntPtr(style));
            Layout = default;
            BottomWindow = true;
            Attached = true;
            Reposition(work);
            return Verify();
        }

        /// <summary>Gives back the parent and style; with restorePlace also the saved position and size.</summary>
        public void Detach(bool restorePlace)
        {
            if (!saved) return;
            NativeDesktop.SetParent(Handle, savedParent);
            NativeDesktop.SetWindowLongPtr(Handle, NativeDesktop.GWL_STYLE, savedStyle);
            uint keep = restorePlace ? 0 : NativeDesktop.SWP_NOMOVE | NativeDesktop.SWP_NOSIZE;
            NativeDesktop.SetWindowPos(Handle, NativeDesktop.HWND_TOP, savedRect.Left, savedRect.Top, savedRect.Width, savedRect.Height,
                keep | NativeDesktop.SWP_FRAMECHANGED | NativeDesktop.SWP_SHOWWINDOW);
            Restored = restorePlace && NativeDesktop.GetParent(Handle) == savedParent
                && NativeDesktop.GetWindowLongPtr(Handle, NativeDesktop.GWL_STYLE) == savedStyle;
            saved = Attached = BottomWindow = false;
            Layout = default;
        }

        /// <summary>Covers the given screen rectangle; a child is placed in its parent's client coordinates.</summary>
        public void Reposition(NativeDesktop.RECT r)
        {
            NativeDesktop.POINT at = new NativeDesktop.POINT { X = r.Left, Y = r.Top };
            if (!BottomWindow) NativeDesktop.ScreenToClient(new IntPtr(Layout.Parent), ref at);
            NativeDesktop.SetWindowPos(Handle, InsertAfter, at.X, at.Y, r.Width, r.Height,
                NativeDesktop.SWP_NOACTIVATE | NativeDesktop.SWP_FRAMECHANGED | NativeDesktop.SWP_SHOWWINDOW);
        }

        /// <summary>Puts the window back in its layer: under the icons when raised, on top inside the WorkerW, at the bottom as the fallback.</summary>
        public void RepairZOrder()
        {
            NativeDesktop.SetWindowPos(Handle, InsertAfter, 0, 0, 0, 0, NativeDesktop.SWP_NOMOVE | NativeDesktop.SWP_NOSIZE | NativeDesktop.SWP_NOACTIVATE);
        }

        private IntPtr InsertAfter
        {
            get
            {
                if (BottomWindow) return NativeDesktop.HWND_BOTTOM;
                return Layout.Kind == DesktopLayoutKind.Raised ? new IntPtr(Layout.ShellView) : NativeDesktop.HWND_TOP;
            }
        }

        /// <summary>False once the desktop layer the window hangs under is gone, usually after a shell restart.</summary>
        public bool ParentAlive
        {
            get
            {
                IntPtr parent = new IntPtr(Layout.Parent);
                return BottomWindow || (NativeDesktop.IsWindow(parent) && NativeDesktop.GetParent(Handle) == parent);
            }
        }

        public bool Verify() { return Attached && ParentAlive && NativeDesktop.IsWindowVisible(Handle); }

        public void BringToFront()
        {
            if (NativeDesktop.IsIconic(Handle)) NativeDesktop.ShowWindow(Handle, NativeDesktop.SW_RESTORE);
            NativeDesktop.SetForegroundWindow(Handle);
        }

        /// <summary>A screen point in the window's client coordinates, which are IMGUI's: origin top left, y down.</summary>
        public bool ScreenToClientPoint(int x, int y, out Vector2 client)
        {
            NativeDesktop.POINT p = new NativeDesktop.POINT { X = x, Y = y };
            bool ok = NativeDesktop.ScreenToClient(Handle, ref p);
            client = new Vector2(p.X, p.Y);
            return ok;
        }

        private void Save()
        {
            if (saved) return;
            savedParent = NativeDesktop.GetParent(Handle);
            savedStyle = NativeDesktop.GetWindowLongPtr(Handle, NativeDesktop.GWL_STYLE);
            NativeDesktop.GetWindowRect(Handle, out savedRect);
            saved = true;
            Restored = false;
        }
    }
}
