namespace ValraVik.Game
{
    /// <summary>The desktop's window stack as observed, not as remembered.</summary>
    public struct DesktopLayout
    {
        public DesktopLayoutKind Kind;
        public long Progman;
        public long ShellView;
        public long WorkerW;

        /// <summary>
        /// Zero for Unsplit. Raised parents under Progman and Classic under the WorkerW found
        /// beside the carrier.
        /// </summary>
        public long Parent { get { return Kind == DesktopLayoutKind.Raised ? Progman : (Kind == DesktopLayoutKind.Classic ? WorkerW : 0); } }

        public override string ToString()
        {
            return Kind + " progman=" + Progman.ToString("X") + " shellView=" + ShellView.ToString("X") + " workerW=" + WorkerW.ToString("X");
        }
    }

    public static class DesktopLayers
    {
        public const string Progman = "Progman";
        public const string WorkerW = "WorkerW";
        public const string ShellView = "SHELLDLL_DefView";

        /// <summary>
        /// Returns the first matching child, or 0 when there is none. Each call scans every window
        /// in the snapshot.
        /// </summary>
        private static long Child(DesktopSnapshot s, long parent, string cls)
        {
            foreach (DesktopWindowInfo w in s.Windows) if (w.Parent == parent && w.Class == cls) return w.Handle;
            return 0;
        }

        /// <summary>Classifies a snapshot. Pure, so the whole decision tree is testable without Windows. Public: the desktop wallpaper mode needs the same decision when the shell changes underneath it.</summary>
        public static DesktopLayout Classify(DesktopSnapshot snapshot)
        {
            // Starts as Unsplit, so every early return reports that no usable layer was found.
            DesktopLayout r = new DesktopLayout { Kind = DesktopLayoutKind.Unsplit };
            if (snapshot == null) return r;

            // When 0x052C is raised, the shell view and the WorkerW are both children of the one Progman.
            DesktopWindowInfo? progman = null;
            foreach (DesktopWindowInfo w in snapshot.Windows)
                if (w.Parent == 0 && w.Class == Progman) { progman = w; break; }
            if (progman == null) return r;
            r.Progman = progman.Value.Handle;
            // Once Progman carries this flag, only the Raised shape is tried. If either child is
            // missing, the handles found so far are kept but Kind stays Unsplit.
            if (progman.Value.NoRedirectionBitmap)
            {
                r.ShellView = Child(snapshot, r.Progman, ShellView);
                r.WorkerW = Child(snapshot, r.Progman, WorkerW);
                if (r.ShellView != 0 && r.WorkerW != 0) r.Kind = DesktopLayoutKind.Raised;
                return r;
            }

            // The classic shape: a Progman or a WorkerW at the top level carrying the shell view, with one lower WorkerW beside it.
            DesktopWindowInfo? carrier = null;
            foreach (DesktopWindowInfo w in snapshot.Windows)
                if (w.Parent == 0 && (w.Class == Progman || w.Class == WorkerW) && Child(snapshot, w.Handle, ShellView) != 0) { carrier = w; break; }
            if (carrier == null) return r;

            r.ShellView = Child(snapshot, carrier.Value.Handle, ShellView);
            DesktopWindowInfo? partner = null;
            foreach (DesktopWindowInfo w in snapshot.Windows)
                if (w.Parent == 0 && w.Class == WorkerW && w.Order > carrier.Value.Order && (partner == null || w.Order < partner.Value.Order)) partner = w;
            if (partner == null) return r;

            r.WorkerW = partner.Value.Handle;
            r.Kind = DesktopLayoutKind.Classic;
            return r;
        }
    }
}
