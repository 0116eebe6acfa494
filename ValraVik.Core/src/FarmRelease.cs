using Newtonsoft.Json;

namespace ValraVik.Core {
  public static class FarmRelease {
    /// <summary>
    /// Constant true, so every review switch is off and run speed is fixed at 1.
    /// </summary>
    public static bool IsRelease => true;
    public static bool DebugActions => ReviewEnabled(IsRelease);
    public static bool SeasonPreview => ReviewEnabled(IsRelease);
    public static bool DeveloperKeys => ReviewEnabled(IsRelease);
    public static bool DevelopmentFlags => ReviewEnabled(IsRelease);
    public static bool ReviewEnabled(bool release) { return !release; }
    /// <summary>
    /// Isolated runs keep their chosen speed even in release.
    /// </summary>
    public static bool SpeedAllowed(bool release, bool isolated) { return !release || isolated; }
    public static double RunSpeed(bool release, bool isolated, double speed) { return SpeedAllowed(release, isolated) ? speed : 1; }
    public static float SavedSpeed(bool release, float speed) { return release ? 1 : speed; }
    public static bool SettingsAction(string key, bool release, bool debugActions, bool seasonPreview) {
      // Foreman editing is never offered.
      if (key == "pause.edit_foreman") return false;
      if (key == "menu.speed" && release) return false;
      if ((key == "common.debug_coins" || key == "common.debug_crops") && !debugActions) return false;
      return key != "common.season_preview" || seasonPreview;
    }
  }
  public static class FarmSteamRelease {
    public const uint AppId = 0;
    /// <summary>
    /// Only release builds with a nonzero, non-excluded app id initialize.
    /// </summary>
    public static bool CanInitialize(bool release, uint appId) { return release && appId != 0 && appId != 480; }
    /// <summary>
    /// Wallpaper mode never restarts.
    /// </summary>
    public static bool ShouldRestart(bool release, uint appId, bool wallpaper) { return CanInitialize(release, appId) && !wallpaper; }
  }
  /// <summary>
  /// Required.Always makes deserialization fail when any of these fields is missing.
  /// </summary>
  public sealed class ResolutionState { [JsonProperty(Required=Required.Always)] public int A, B; [JsonProperty(Required=Required.Always)] public double Since; [JsonProperty(Required=Required.Always)] public bool Mediated; }
  public sealed class SulkState { [JsonProperty(Required=Required.Always)] public int A, B; [JsonProperty(Required=Required.Always)] public double Until; }
}
