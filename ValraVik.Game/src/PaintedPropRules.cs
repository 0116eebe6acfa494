using ValraVik.Core;

namespace ValraVik.Game;

/// <summary>Card anchoring and sprite-state rules for painted props: X centred, Z at the footprint's front edge.</summary>
public static class PaintedPropRules
{
    /// <summary>
    /// Z is the footprint's minimum Z edge, so the card stands at its front.
    /// </summary>
    public static (float X, float Z) CardRoot(float minX, float minZ, float width, float depth) =>
        (minX + width / 2, minZ);

    /// <summary>Buildings anchor at the front edge of their footprint; sprinklers at the footprint centre.</summary>
    public static (float X, float Z) BuildingCardRoot(string type, float minX, float minZ, float width, float depth) =>
        FarmSprinklers.Is(type) ? (minX + width / 2, minZ + depth / 2) : CardRoot(minX, minZ, width, depth);

    /// <summary>
    /// One or two fighters get the small cloud, three or four the medium one, and five or more the
    /// large one.
    /// </summary>
    public static string CloudFor(int fighters) => fighters >= 5 ? "fight_cloud_large" : fighters >= 3 ? "fight_cloud_medium" : "fight_cloud_small";

    /// <summary>The sprite state a structure shows for its build stage. Null means no state (e.g. an unfinished compost bin).
    /// Fence bases use the variant's alias singles (`done`/`done_v`).</summary>
    public static string BuildingState(string key, BuildingStage stage, bool lit, bool blueprint = false, int rotation = 0,
        int compostOrganics = 0, int compostGrade = 0, int hiveHoney = 0) =>
        key == "fence_gate" ? "done"
        : key == "fence" && !blueprint && stage == BuildingStage.Done ? (rotation == 90 ? "done_v" : "done")
        : key == "fence" ? "build0"
        : key == "hut" && blueprint is false && stage != BuildingStage.Build0 ? (stage == BuildingStage.Done ? "done" : "build1") : key == "hut" ? "build0"
        : key == "quarry_shed" && blueprint is false && stage != BuildingStage.Build0 ? (stage == BuildingStage.Done ? "done" : "build1") : key == "quarry_shed" ? "build0"
        : key == "campfire" && !blueprint && stage == BuildingStage.Done ? (lit ? "lit" : "unlit")
        : key == "campfire" ? "build"
        : key == "compost_bin" && !blueprint && stage == BuildingStage.Done ? CompostState(compostOrganics, compostGrade)
        : key == "compost_bin" ? null
        : FarmSprinklers.Is(key) && !blueprint && stage == BuildingStage.Done ? "idle"
        : FarmSprinklers.Is(key) ? null
        : FarmBees.Is(key) && blueprint is false && stage == BuildingStage.Done ? (hiveHoney > 0 ? "full" : "idle") : null;

    /// <summary>
    /// Any positive grade shows ready, whatever the organics count. Organics only matter while the
    /// grade is zero.
    /// </summary>
    public static string CompostState(int organics, int grade) => grade <= 0 ? (organics <= 0 ? "empty" : "filling") : "ready";
}
