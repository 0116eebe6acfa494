using System.Collections.Generic;
using Newtonsoft.Json;

namespace ValraVik.Core;

public sealed class FishingSpotRules
{
    public Vec2 Stand, Facing, Bobber;
}

public sealed class PondRules
{
    public string Id;
    public Vec2[] Water, Stream;
    public FishingSpotRules[] Spots;
    /// <summary>
    /// -1 is the value kept when the data sets none.
    /// </summary>
    public int BridgeColumn = -1;
}

public sealed class CatchRules
{
    public string Id, Where;
    public int Level;
    public bool Junk;
    /// <summary>
    /// A catch gets weight 10 when the data gives none.
    /// </summary>
    public int Weight = 10;
}

public sealed class FishingRules
{
    public List<CatchRules> Catches;
    public double IdleChance = .6, ExtraFisherMultiplier = .9, CheckSeconds = 12, HookChance = .35, CatchXp = 8, TreatMood = 1;
}

public sealed class PondGeometry
{
    public Vec2[] Water, Stream;
    public FishingSpotRules[] Spots;
    public GroundObstacle[] Obstacles;
}

/// <summary>One villager fishing at one numbered pond spot.</summary>
public sealed class FishingSession
{
    public int PondId, Spot, Remaining;
    public double Timer, Presentation, Deadline, NextReview;
    public string Catch;
    public bool AtSpot;
    /// <summary>
    /// Not serialized, so after loading Bobber holds its default value.
    /// </summary>
    [JsonIgnore] public Vec2 Bobber;
}
