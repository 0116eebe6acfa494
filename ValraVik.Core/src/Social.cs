using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ValraVik.Core
{
    /// <summary>
    /// Fields with initialisers fall back to those values when absent from the JSON. Fields marked
    /// Required.Always make deserialisation fail if they are missing.
    /// </summary>
    public sealed class SocialRules
    {
        public double NearGainPerMinute = 0.5;
        /// <summary>How close counts as "together".</summary>
        public double NearDistance = 1.5;
        /// <summary>One pair can earn this much a day this way.</summary>
        public double DailyNearCap = 10;
        public double SharedMeal = 4, Greeting = 3, Opponents = -20, Allies = 6;
        public double DailyDecay = 0.02;
        public double SocialStart = 10;
        public double Reconcile = 8;
        public double PeacefulMood = 80;
        /// <summary>Must be this close to quarrel.</summary>
        public double QuarrelDistance = 1.2;
        /// <summary>Below this counts as an enemy.</summary>
        public double EnemyBelow = -10;
        /// <summary>How close a scuffle has to be for someone to step in.</summary>
        public double JoinDistance = 4;
        public double JoinCheckSeconds = 0.5;
        /// <summary>Fight length: base + per extra fighter, held under the cap.</summary>
        public double BaseSeconds = 5, PerFighterSeconds = 1.5, MaxSeconds = 12;
        /// <summary>Knock-out chance: base + per fighter, capped.</summary>
        public double KoBase = 0.15, KoPerFighter = 0.05, KoMax = 0.5;
        public double KoSeconds = 20, KoFallSeconds = 1.2;
        /// <summary>How long a cat stays bristly at whoever is bothering it.</summary>
        public double BristleSeconds = 2.5;
        /// <summary>How far onlookers stand off.</summary>
        public double WatchDistance = 2;
        /// <summary>
        /// These have no defaults, so every rules file must supply them.
        /// </summary>
        [JsonProperty(Required = Required.Always)] public double ResolveDelayMinutes, ResolveMaxMinutes, ResolveBase, ResolveSocial, ResolveGrumpy,
            ResolvePlayful, ResolveMoodBaseline, ResolveMoodScale, ResolveFriendshipScale,
            ResolveChanceMin, ResolveChanceMax, MediationBonus, ReconcileExtra,
            ReconcileSeconds, SulkPenalty, SulkMinutes,
            AvoidCells, AvoidPenalty, SulkDistanceCells, SulkSeconds, SulkCooldownSeconds,
            TalkSeconds, MediationCooldownMinutes;
        public double ReconcileMinutes = 60, CalmSeconds = 120;
        public int MaxFighters = 8, BrawlFighters = 5;
        [JsonProperty(Required = Required.Always)] public int ResolvePairs;
        [JsonProperty(Required = Required.Always)] public double GrudgeBelow;
        [JsonProperty(Required = Required.Always)] public double OtherSidePenalty;
        [JsonProperty(Required = Required.Always)] public int FenceGrudgePairs;
        [JsonProperty(Required = Required.Always)] public int FenceMaxSegments;
        [JsonProperty(Required = Required.Always)] public int FenceGateEvery;
        [JsonProperty(Required = Required.Always)] public int FenceCalmDays;

        internal void Validate()
        {
            // Peaceful mood must be above 0 and at most 100.
            FarmRules.Require(FarmRules.Finite(PeacefulMood) && PeacefulMood > 0 && PeacefulMood <= 100, "Invalid peaceful mood.");
            // GrudgeBelow must sit strictly below EnemyBelow, and not below -100, so a grudge is
            // always harsher than plain enmity. The fence counts must all be positive.
            FarmRules.Require(FarmRules.Finite(GrudgeBelow) && GrudgeBelow >= -100 && GrudgeBelow < EnemyBelow && FarmRules.Finite(OtherSidePenalty)
                && OtherSidePenalty >= 0 && FenceGrudgePairs > 0 && FenceMaxSegments > 0 && FenceGateEvery > 0 && FenceCalmDays > 0, "Invalid fence rules.");
            // These are chances and penalties, so zero is allowed.
            foreach (double value in new[] { ResolveBase, ResolveSocial, ResolveGrumpy, ResolvePlayful, ResolveChanceMin, ResolveChanceMax,
                MediationBonus, ResolveMoodBaseline, ReconcileExtra, SulkPenalty, AvoidPenalty })
                FarmRules.Require(FarmRules.Finite(value) && value >= 0, "Invalid resolution rules.");
            // These are durations, distances and scales, so they must be strictly positive.
            foreach (double value in new[] { ResolveDelayMinutes, ResolveMaxMinutes, ResolveMoodScale, ResolveFriendshipScale, ReconcileSeconds, SulkMinutes,
                AvoidCells, SulkDistanceCells, SulkSeconds, SulkCooldownSeconds, TalkSeconds, MediationCooldownMinutes })
                FarmRules.Require(FarmRules.Finite(value) && value > 0, "Invalid resolution rules.");
            // Both minimums must not exceed their maximums, and the chances must stay at most 1.
            // ResolvePairs must be from 1 to 12.
            FarmRules.Require(ResolveDelayMinutes <= ResolveMaxMinutes && ResolveChanceMin <= ResolveChanceMax
                && ResolveChanceMax <= 1 && ResolveMoodBaseline <= 100 && ResolveBase <= 1 && ResolveSocial <= 1 && ResolveGrumpy <= 1
                && ResolvePlayful <= 1 && MediationBonus <= 1 && ResolvePairs > 0 && ResolvePairs <= 12, "Invalid resolution bounds.");
            // Opponents and EnemyBelow are left out of this check because they are normally
            // negative.
            foreach (double value in new[] { NearGainPerMinute, NearDistance, DailyNearCap, SharedMeal, Greeting, Allies, DailyDecay, SocialStart,
                Reconcile, QuarrelDistance, JoinDistance, JoinCheckSeconds, BaseSeconds, PerFighterSeconds, MaxSeconds, KoBase, KoPerFighter,
                KoMax, KoSeconds, KoFallSeconds, BristleSeconds, WatchDistance, ReconcileMinutes, CalmSeconds })
                FarmRules.Require(FarmRules.Finite(value) && value >= 0, "Invalid social rules.");
            // A fight needs at least two fighters. DailyDecay must stay below 1.
            FarmRules.Require(FarmRules.Finite(Opponents) && FarmRules.Finite(EnemyBelow) && MaxFighters >= 2 && BrawlFighters >= 2
                && KoMax <= 1 && DailyDecay < 1, "Invalid social rules.");
        }
    }

    /// <summary>One scuffle, which can swell into a brawl. Ids are kept rather than references to the cats.</summary>
    public sealed class FightState
    {
        public int Id;
        public Vec2 Centre;
        public double Start, NextJoinCheck, Duration;
        public bool Brawl;
        public bool Separating;
        public readonly List<int> SideA = new List<int>(), SideB = new List<int>(), Watchers = new List<int>();
        /// <summary>
        /// Count covers fighters on both sides only; watchers are not counted.
        /// </summary>
        public int Count => SideA.Count + SideB.Count;
        /// <summary>
        /// This checks only the two sides, so a watcher gives false.
        /// </summary>
        public bool Has(int id) => SideA.Contains(id) || SideB.Contains(id);
    }

    /// <summary>Marks the cells a sprinkler waters.</summary>
    public static class FarmSprinklers
    {
        public static bool Is(string buildingType) =>
            buildingType == "sprinkler_1" || buildingType == "sprinkler_2" || buildingType == "sprinkler_3";

        /// <summary>
        /// An unknown type gives radius 0, and Mark then waters nothing because the only cell left
        /// is the skipped centre.
        /// </summary>
        public static int Radius(FarmRules rules, string buildingType)
        {
            foreach (SprinklerTierRules tier in rules.Sprinklers)
                if (tier.Id == buildingType) return tier.Radius;
            return 0;
        }

        private static void Mark(FarmState state, BuildingState sprinkler, int radius, bool on)
        {
            // The origin is truncated to the cell the sprinkler stands on.
            int x0 = (int)sprinkler.Origin.X, y0 = (int)sprinkler.Origin.Y;
            for (int y = y0 - radius; y <= y0 + radius; y++)
                for (int x = x0 - radius; x <= x0 + radius; x++)
                {
                    // The sprinkler's own cell is never watered. Radius 1 covers the 3x3 square
                    // minus its centre, so 8 cells.
                    if (x == x0 && y == y0) continue;
                    // Near the grid edge the square is clipped rather than wrapped.
                    if (!state.InBounds(x, y)) continue;
                    // Cells are stored row by row.
                    state.Cells[y * state.Width + x].Sprinkled = on;
                }
        }

        public static void Built(FarmState state, FarmRules rules, BuildingState sprinkler) =>
            Mark(state, sprinkler, Radius(rules, sprinkler.Type), true);

        public static void Removed(FarmState state, FarmRules rules, BuildingState removed)
        {
            int radius = Radius(rules, removed.Type);
            // This clears the whole square, including cells that other sprinklers also water. The
            // loop below marks those again.
            Mark(state, removed, radius, false);
            foreach (BuildingState other in state.Buildings)
            {
                // Only finished sprinklers other than the removed one are restored.
                if (other.Id == removed.Id || !Is(other.Type) || other.Stage != BuildingStage.Done) continue;
                int otherReach = Radius(rules, other.Type);
                // Squares can share cells only when the larger of the x and y gaps is within both
                // radii added together. Radii 1 and 2 at a gap of 3 still overlap.
                if (System.Math.Max(System.Math.Abs(other.Origin.X - removed.Origin.X), System.Math.Abs(other.Origin.Y - removed.Origin.Y)) <= radius + otherReach)
                    Mark(state, other, otherReach, true);
            }
        }
    }

    public readonly struct PlotAction
    {
        public readonly AvatarOrderKind Kind; public readonly string CropId; public readonly int SeedCount; public readonly bool Enabled, Cancel, Selected;
        public PlotAction(AvatarOrderKind kind, bool enabled, string cropId = null, int seedCount = 0, bool cancel = false, bool selected = false)
        { Kind = kind; Enabled = enabled; CropId = cropId; SeedCount = seedCount; Cancel = cancel; Selected = selected; }
    }

    public sealed class AvatarOrder
    {
        public AvatarOrderKind Kind;
        public string CropId;
        /// <summary>
        /// -1 means no cell or no target helper.
        /// </summary>
        public int CellIndex = -1, TargetHelperId = -1;
    }

    public struct GroundObstacle
    {
        public float MinX; public float MinY; public float MaxX; public float MaxY;
        public GroundObstacle(float minX, float minY, float maxX, float maxY)
        { MinX = minX; MinY = minY; MaxX = maxX; MaxY = maxY; }
    }

    public sealed class CropState
    {
        [JsonProperty(Required = Required.Always)] public string CropId;
        [JsonProperty(Required = Required.Always)] public int Stage;
        [JsonProperty(Required = Required.Always)] public double Progress;
        [JsonProperty(Required = Required.Always)] public bool Watered;
        public double WaterAge;
        public double TendedUntil;
        public bool Regrowing;
        [JsonProperty(Required = Required.Always)] public bool Ready;
        /// <summary>
        /// -1 marks a crop that has not become ready.
        /// </summary>
        public double ReadySince = -1;
    }
    public sealed class ResourceState
    {
        public int? Anchor;
        [JsonProperty(Required = Required.Always)] public ResourceKind Kind;
        /// <summary>
        /// HitLimit is derived and never saved. A quarry always takes 1 hit; otherwise stage 2
        /// takes 4, stage 1 takes 2, and any other stage takes 1.
        /// </summary>
        [JsonIgnore] public int HitLimit => Kind == ResourceKind.Quarry ? 1 : Stage == 2 ? 4 : Stage == 1 ? 2 : 1;
        [JsonProperty(Required = Required.Always)] public string Type;
        [JsonProperty(Required = Required.Always)] public int Stage;
        [JsonProperty(Required = Required.Always)] public int Hits;
        public double GrowthTimer;
        public double FruitCooldown;
    }
    public sealed class CellState
    {
        /// <summary>
        /// Claims and zone links are not saved, so on load they start at -1 and must be rebuilt.
        /// </summary>
        [JsonIgnore] public int ClaimedBy = -1;
        [JsonIgnore] public int ZoneId = -1;
        [JsonProperty(Required = Required.Always)] public bool Damaged;
        [JsonProperty(Required = Required.AllowNull)] public int? BuildingId;
        [JsonProperty(Required = Required.Always)] public int WalkCount;
        [JsonProperty(Required = Required.AllowNull)] public ResourceState Resource;
        [JsonProperty(Required = Required.Always)] public bool Path;
        [JsonProperty(Required = Required.Always)] public int GroundLogs;
        [JsonProperty(Required = Required.Always)] public Land Land;
        [JsonProperty(Required = Required.Always)] public bool Weeds;
        [JsonProperty(Required = Required.Always)] public double WeedTimer;
        [JsonProperty(Required = Required.AllowNull)] public string Plan;
        /// <summary>
        /// Zero furrows are left out of the JSON and read back as 0.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)] public int Furrows;
        [JsonProperty(Required = Required.Always)] public bool Fallow;
        [JsonProperty(Required = Required.Always)] public Soil Soil;
        [JsonProperty(Required = Required.AllowNull)] public CropState Crop;
        /// <summary>
        /// Sprinkled is optional in the JSON and reads back as false when absent.
        /// </summary>
        public bool Sprinkled;
        public int Fertiliser;
        public int FertiliserHarvestsLeft;
    }
    public sealed class ZoneOrder
    {
        [JsonProperty(Required = Required.Always)] public int Id;
        [JsonProperty(Required = Required.Always)] public ZoneKind Kind;
        public string CropId;
        [JsonProperty(Required = Required.Always)] public int X, Y, W, H;
        [JsonProperty(Required = Required.Always)] public double Created;
        [JsonProperty(Required = Required.Always)] public List<int> Cells = new List<int>();
        /// <summary>
        /// Done may be missing from the JSON, but an explicit null is rejected.
        /// </summary>
        [JsonProperty(Required = Required.DisallowNull)] public HashSet<int> Done = new HashSet<int>();
    }
    public sealed class CarryingState
    {
        [JsonProperty(Required = Required.Always)] public string CropId;
        [JsonProperty(Required = Required.Always)] public int Count;
        public int? DestinationBuildingId;
    }

    public sealed class HelperTask
    {
        public TaskType Type;
        public bool MigrationWood;
        public int CellIndex;
        public string CropId;
    }

    public sealed class HelperState
    {
        [JsonProperty(Required = Required.Always)] public int Id;
        [JsonProperty(Required = Required.Always)] public Vec2 Position, Facing;
        /// <summary>
        /// Side may be absent but not null.
        /// </summary>
        [JsonProperty(Required = Required.DisallowNull)] public int Side;
        [JsonProperty(Required = Required.Always)] public HelperFocus Focus;
        [JsonProperty(Required = Required.Always)] public double Energy;
        [JsonProperty(Required = Required.Always)] public double Hurt, HurtMinutes;
        [JsonProperty(Required = Required.Always)] public double Wet;
        [JsonProperty(Required = Required.Always)] public int Home;
        [JsonProperty(Required = Required.Always)] public bool Arriving, Visitor, Leaving;
        public List<CarryingState> Pack = new List<CarryingState>();
        [JsonProperty(Required = Required.AllowNull)] public CarryingState Carrying;
        /// <summary>
        /// Everything marked JsonIgnore below resets to its initial value on load.
        /// </summary>
        [JsonIgnore] internal HelperPath Path;
        [JsonIgnore] public WildlifeIdle WildlifeIdle;
        [JsonIgnore] public int LastWildlifeCell = -1;
        [JsonIgnore] public double WildlifePause;
        [JsonIgnore] public Activity WildlifePreviousActivity;
        [JsonIgnore] public bool InsideHome, ShelterAtHome;
        [JsonIgnore] public bool InsideAhumadero => Phase == HelperPhase.InsideAhumadero;
        [JsonIgnore] public HelperTask Task;
        [JsonIgnore] public CatBrainState Brain;
        [JsonIgnore] public HelperPhase Phase;
        [JsonIgnore] public double PhaseTimer;
        [JsonIgnore] public double IdleTimer;
        [JsonIgnore] public int TreadCell = -1;
        [JsonIgnore] public Activity Activity;
        [JsonIgnore] public bool Running, Ordered;
        [JsonIgnore] public bool BodyClockRest;
        [JsonIgnore] public bool PassedOut;
        /// <summary>
        /// Negative infinity means the event has not happened yet.
        /// </summary>
        [JsonIgnore] public double LastCare = double.NegativeInfinity;
        [JsonIgnore] public int CarePartner = -1, SocialPartner = -1;
        [JsonIgnore] public bool MealFromReserve;
        [JsonIgnore] public int CookSite = -1;
        [JsonIgnore] public string CookCrop, CookDish, CookRequestedDish;
        [JsonIgnore] public bool CookForPlayer, CookBanquet;
        [JsonIgnore] public int SeatTable = -1, Seat = -1;
        /// <summary>
        /// Half of MinValue keeps the current time minus LastShake finite, where subtracting
        /// MinValue itself would overflow to infinity.
        /// </summary>
        [JsonIgnore] public double LastShake = double.MinValue / 2, LastGrumble = double.NegativeInfinity;
        [JsonIgnore] public double LastFight = double.NegativeInfinity;
        [JsonIgnore] public string Reaction;
        [JsonIgnore] public HelperIdleReason IdleReason;
        [JsonIgnore] public bool BedTrip;
        public double FlowerSeconds;
        public RanchChore Ranch;
        public FishingSession Fishing;
        public double GoodbyeSadSeconds, Discontent, MigrationHours, UnhappyHours;
    }
}
