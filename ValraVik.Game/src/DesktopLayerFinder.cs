using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace ValraVik.Game
{
    /// <summary>One shell window as seen at capture time.</summary>
    public struct DesktopWindowInfo
    {
        public long Handle;
        /// <summary>Zero for a top-level window.</summary>
        public long Parent;
        public string Class;
        /// <summary>Z-order among the top-level windows, 0 at the top; 0 for a child.</summary>
        public int Order;
        /// <summary>WS_EX_NOREDIRECTIONBITMAP, which Progman carries once the desktop layer is raised into it.</summary>
        public bool NoRedirectionBitmap;
    }

    /// <summary>The desktop's Progman and WorkerW windows with their direct children, for DesktopLayers.Classify.</summary>
    public sealed class DesktopSnapshot
    {
        public readonly List<DesktopWindowInfo> Windows = new List<DesktopWindowInfo>();
    }

    /// <summary>Reads the desktop's window stack and asks the shell for the layer behind the icons.</summary>
    public static class DesktopLayerFinder
    {
        /// <summary>Progman's undocumented message that splits a WorkerW off behind the desktop icons.</summary>
        private const uint SpawnWorkerW = 0x052C;

        public static IntPtr Progman() { return NativeDesktop.FindWindow(DesktopLayers.Progman, null); }

        /// <summary>
        /// Sends 0x052C to Progman. The plain request is (0, 0); the alternative (0xD, 1) is the form
        /// some shell builds answer instead.
        /// </summary>
        public static void RequestWorkerW(bool alternative)
        {
            IntPtr progman = Progman();
            if (progman == IntPtr.Zero) return;
            NativeDesktop.SendMessageTimeout(progman, SpawnWorkerW, new IntPtr(alternative ? 0xD : 0), new IntPtr(alternative ? 1 : 0),
                NativeDesktop.SMTO_NORMAL, 1000, out IntPtr _);
        }

        /// <summary>The top-level Progman and WorkerW windows in z-order, each followed by its direct children.</summary>
        public static DesktopSnapshot Capture()
        {
            DesktopSnapshot snapshot = new DesktopSnapshot();
            int order = 0;
            for (IntPtr w = NativeDesktop.FindWindowEx(IntPtr.Zero, IntPtr.Zero, null, null); w != IntPtr.Zero;
                 w = NativeDesktop.FindWindowEx(IntPtr.Zero, w, null, null), order++)
            {
                string cls = NativeDesktop.ClassOf(w);
                if (cls != DesktopLayers.Progman && cls != DesktopLayers.WorkerW) continue;
                snapshot.Windows.Add(Info(w, IntPtr.Zero, cls, order));
                for (IntPtr c = NativeDesktop.FindWindowEx(w, IntPtr.Zero, null, null); c != IntPtr.Zero; c = NativeDesktop.FindWindowEx(w, c, null, null))
                    snapshot.Windows.Add(Info(c, w, NativeDesktop.ClassOf(c), 0));
            }
            return snapshot;
        }

        private static DesktopWindowInfo Info(IntPtr window, IntPtr parent, string cls, int order)
        {
            long exStyle = NativeDesktop.GetWindowLongPtr(window, NativeDesktop.GWL_EXSTYLE).ToInt64();
            return new DesktopWindowInfo
            {
                Handle = window.ToInt64(), Parent = parent.ToInt64(), Class = cls, Order = order,
                NoRedirectionBitmap = (exStyle & NativeDesktop.WS_EX_NOREDIRECTIONBITMAP) != 0
            };
        }

        /// <summary>Logs the game window's parent and the desktop's shell windows, for -wallpaperDiag.</summary>
        public static void Diag(IntPtr window, string label)
        {
            DesktopSnapshot snapshot = Capture();
            StringBuilder text = new StringBuilder("[Wallpaper] diag " + label + ": window " + window.ToInt64().ToString("X")
                + " parent " + NativeDesktop.GetParent(window).ToInt64().ToString("X") + ", " + DesktopLayers.Classify(snapshot));
            foreach (DesktopWindowInfo w in snapshot.Windows)
                text.Append("\n  ").Append(w.Class).Append(' ').Append(w.Handle.ToString("X")).Append(" parent ").Append(w.Parent.ToString("X"))
                    .Append(" order ").Append(w.Order).Append(w.NoRedirectionBitmap ? " noRedirectionBitmap" : "");
            Debug.Log(text.ToString());
        }
    }
}
