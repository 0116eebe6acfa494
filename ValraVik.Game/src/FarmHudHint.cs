namespace ValraVik.Game
{
    /// The option hint's fade rule: a hover always shows it, and after a tool or revision
    /// change it stays for a short while.
    public sealed class FarmHudHint
    {
        public const float AfterChangeSeconds = 2f;

        public FarmHudHint()
        {
        }

        /// <summary>
        /// Starting at -1 makes the first call count as a change and open the show window.
        /// </summary>
        int lastTool = -1;

        int lastRevision = -1;

        float changed;

        public bool Visible(int tool, int hover, int revision, float now)
        {
            if (tool != lastTool || revision != lastRevision)
            {
                lastTool = tool;
                lastRevision = revision;
                changed = now;
            }
            // A hover index of 0 or more means the pointer is on an option.
            return hover >= 0 || now - changed < AfterChangeSeconds;
        }
    }
}
