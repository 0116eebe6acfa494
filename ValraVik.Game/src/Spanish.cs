using ValraVik.Core;

namespace ValraVik.Game
{
    /// <summary>Names in the source language (Spanish), for the demo log and debug labels.</summary>
    public static class Spanish
    {
        public static string ActivityName(Activity activity) => FarmText.Source("activity." + activity.ToString().ToLowerInvariant());
    }
}
