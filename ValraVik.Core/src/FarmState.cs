using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ValraVik.Core;

/// <summary>
/// The saved farm. Fields marked JsonIgnore are runtime-only and start at their defaults after
/// loading. Fields marked Required.Always must be present in the save, or deserialization throws.
/// </summary>
public sealed class FarmState
{
    public const int CurrentSaveVersion = 23;
    /// <summary>
    /// Order -10 writes the version ahead of every other field in the saved JSON.
    /// </summary>
    [JsonProperty(Order = -10, Required = Required.Always)] public int SaveVersion = CurrentSaveVersion;
    [JsonIgnore] public long CookSequence;

    [JsonProperty(Required = Required.Always)] public List<BuildingState> Buildings = new();
    [JsonProperty(Required = Required.Always)] public int NextBuildingId = 1;
    [JsonProperty(Required = Required.Always)] public bool ForestStart = true;
    public int FurrowDirection = 2;
    public System.Collections.Generic.SortedSet<string> ProducerNotes = new(StringComparer.Ordinal);
    public System.Collections.Generic.SortedSet<string> PondNotes = new(StringComparer.Ordinal);
    public AchievementSave Achievements = new();
    public System.Collections.Generic.SortedSet<string> MiniTutorialsSeen = new(StringComparer.Ordinal);
    public System.Collections.Generic.SortedDictionary<string, int> MiniTutorialDismissals = new(StringComparer.Ordinal);
    [JsonIgnore] public readonly System.Collections.Generic.Dictionary<string, long> LastCooked = new(StringComparer.Ordinal);
    [JsonProperty(Required = Required.DisallowNull)]
    public System.Collections.Generic.SortedDictionary<string, int> SaleMarks = new(StringComparer.Ordinal);
    [JsonIgnore] public long LastBanquetDay = -1;

    public WorkSchedule WorkSchedule = new();
    public System.Collections.Generic.List<AnimalState> Animals = new();
    public int NextAnimalId = 1;
    public WildlifeSave Wildlife = new();
    [JsonIgnore] public readonly System.Collections.Generic.List<CritterSpot> CritterSpots = new(3);
    public System.Collections.Generic.List<ButterflyState> Butterflies = new();
    [JsonIgnore] public double LastPetalDrop = double.NegativeInfinity;
    [JsonIgnore] public bool MigrationActive = true;
    public long MigrationHour = -1;
    public long MigrationDay = -1;
    public System.Collections.Generic.List<IsletState> Islets = new();
    public System.Collections.Generic.List<BridgeState> Bridges = new();
    public System.Collections.Generic.List<ColonyState> Colonies = new();
    public long TravelDay = -1;
    public System.Collections.Generic.List<ColonyJourney> ColonyJourneys = new();
    public System.Collections.Generic.SortedDictionary<string, MarketGlut> Market = new(StringComparer.Ordinal);
    [JsonProperty(Required = Required.Always)] public System.Collections.Generic.SortedDictionary<string, double> Friendships = new(StringComparer.Ordinal);
    [JsonProperty(Required = Required.Always)] public long FriendshipDay = -1;
    [JsonProperty(Required = Required.DisallowNull)] public System.Collections.Generic.List<ResolutionState> Resolutions = new();
    [JsonProperty(Required = Required.DisallowNull)] public System.Collections.Generic.List<SulkState> Sulks = new();
    [JsonProperty(Required = Required.Always)] public System.Collections.Generic.List<AvatarOrder> AvatarOrders = new(12);
    [JsonProperty(Required = Required.DisallowNull)] public System.Collections.Generic.List<ZoneOrder> Zones = new();
    public int NextZoneId = 1;
    [JsonIgnore] public System.Collections.Generic.List<MediationOpportunity> MediationOpportunities = new(16);
    [JsonProperty(Required = Required.Always)] public double NextVisitorTime = -1;
    [JsonProperty(Required = Required.Always)] public long LastTurnedAwayDay = -1;
    [JsonProperty(Required = Required.Always)] public System.Collections.Generic.SortedDictionary<string, int> Inventory = new(StringComparer.Ordinal);
    [JsonProperty(Required = Required.Always)] public System.Collections.Generic.SortedDictionary<string, int> Seeds = new(StringComparer.Ordinal);
    public System.Collections.Generic.SortedDictionary<string, int> TreeSeeds = new(StringComparer.Ordinal);
    [JsonProperty(Required = Required.Always)] public System.Collections.Generic.SortedSet<string> UnlockedCrops = new(StringComparer.Ordinal);
    [JsonProperty(Required = Required.Always)] public System.Collections.Generic.SortedDictionary<string, CropStats> Stats = new(StringComparer.Ordinal);
    [JsonProperty(Required = Required.Always)] public List<CellState> Cells = new();
    [JsonIgnore] public int Width { get; internal set; }
    [JsonIgnore] public int Height { get; internal set; }
    public System.Collections.Generic.SortedDictionary<int, LotState> Lots = new();
    public System.Collections.Generic.SortedDictionary<int, float> Wear = new();
    [JsonProperty(Required = Required.Always)] public HouseState House;
    public System.Collections.Generic.List<PlotState> Plots = new();
    public int NextPlotId = 1;
    public System.Collections.Generic.SortedSet<int> Gardens = new();
    public System.Collections.Generic.SortedSet<int> PlotClearing = new();
    /// <summary>
    /// Runtime-only lookup grid. PlotMapVersion starts at -1, so it never matches a real version
    /// until the map is built.
    /// </summary>
    [JsonIgnore] internal int[] PlotMap;
    [JsonIgnore] internal int PlotMapVersion = -1;
    public double LastCareTime;
    public System.Collections.Generic.SortedDictionary<int, double> RecentlyCleared = new();
    public System.Collections.Generic.SortedSet<int> PlayerRemoved = new();
    public System.Collections.Generic.SortedSet<int> ClearOut = new();
    public System.Collections.Generic.SortedSet<int> OwnedCells = new();
    public int MigrationWoodBudget;
    public int MigrationWoodTaken;
    [JsonProperty(Required = Required.Always)] public int ClaimedCount = 0;
    [JsonIgnore] public bool ColonyTrade;
    /// <summary>
    /// Counts Claimed cells plus Clear cells outside the current start patch. A cleared cell inside
    /// the starting yard is not counted as claimed.
    /// </summary>
    public int CountClaimed(FarmRules rules)
    {
        var patch = StartPatch(rules);
        int count = 0;
        for (int index = 0; index < Cells.Count; index++)
        {
            // Cells are row-major, so index % Width is x and index / Width is y. Width is not
            // saved, so it must be set before this runs; a zero Width with any cells throws on the
            // division.
            if (Cells[index].Land == Land.Claimed || (Cells[index].Land == Land.Clear
                                                       && !patch.Contains(index % Width, index / Width))) count++;
        }
        return count;
    }
    [JsonProperty(Required = Required.Always)] public int ObjectiveIndex = 0;
    public long SavedAtUtcTicks;
    [JsonIgnore] public int WearVersion;
    public bool FirstHoneyNoteShown;
    public bool FirstPenNoteShown;
    public bool FirstPenNotePending;
    public bool SmallStart;
    public bool OrchardPlanted;
    public int PlotLandPurchases;
    [JsonIgnore] public int PlotsVersion;
    public TutorialState Tutorial;
    public MerchantState Merchant;
    public MarketSupplyState MarketSupply;
    public FenceState Fence;
    public LandParcel Parcel;
    public int ParcelPurchases;
    [JsonIgnore] public FightState Fight;
    [JsonIgnore] public CrowState Crow;
    [JsonProperty(Required = Required.Always)] public int WaitingArrivals;
    /// <summary>
    /// Uses the small yard only when the farm was flagged SmallStart and the rules still define a
    /// small start. Otherwise ForestStart picks the forest clearing or the pre-cleared patch.
    /// </summary>
    public ClearedPatch StartPatch(FarmRules rules)
        => SmallStart && rules.Start.Small != null ? rules.Start.Small.Yard
            : ForestStart ? rules.Start.Clearing : rules.Start.Cleared;
    [JsonProperty(Required = Required.Always)] public bool Hiring = false;
    [JsonIgnore] public WeatherKind? WeatherOverride;
    [JsonProperty(Required = Required.Always)] public long VisitorIndex = 0;
    [JsonProperty(Required = Required.Always)] public long VisitorsTurnedAway = 0;
    [JsonProperty(Required = Required.Always)] public long LastNoBedsDay;
    [JsonIgnore] public bool NewGrid;
    [JsonIgnore] public bool WorldExpanded;
    [JsonProperty(Required = Required.Always)] public WorkMode WorkMode;
    [JsonProperty(Required = Required.Always)] public int AppearanceSeed;
    public double ButterflySpawnTimer;
    public int ButterflySeq;
    [JsonProperty(Required = Required.Always)] public double SimTime;
    [JsonProperty(Required = Required.Always)] public int Coins;
    public bool InBounds(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height;
    /// <summary>
    /// The bounds check runs first so the row-major index y * Width + x is always valid.
    /// </summary>
    public bool IsFarmable(int x, int y) => InBounds(x, y)
        && Cells[y * Width + x].Land == Land.Clear && !Cells[y * Width + x].Path
        && !Cells[y * Width + x].BuildingId.HasValue;
    /// <summary>
    /// Builds a new farm from the rules. The cell list is filled in row-major order to match the y
    /// * Width + x lookups, and the layout, orchard, helper and land steps run only after every
    /// cell exists.
    /// </summary>
    public static FarmState Create(FarmRules rules, int appearanceSeed = 0, bool smallStart = false)
    {
        // This is null unless a small start was asked for and the rules define one. SmallStart
        // records whether it actually applied.
        var small = smallStart ? rules.Start.Small : null;
        var state = new FarmState
        {
            House = HouseState.Create(rules),
            AppearanceSeed = appearanceSeed,
            Coins = rules.Start.Coins,
            Width = rules.Grid.Width,
            Height = rules.Grid.Height,
            SmallStart = small != null
        };

        // Every item gets an inventory entry of 0 and an empty stats record, so later lookups by
        // item id find a key.
        foreach (var item in rules.AllItems)
        {
            state.Inventory.Add(item.Id, 0);
            state.Stats.Add(item.Id, new CropStats());
        }

        foreach (var crop in rules.Crops)
        {
            // Only the first starting crop receives the starting seeds. Start.Crops must hold at
            // least one entry, or the index throws.
            state.Seeds.Add(crop.Id, crop.Id == rules.Start.Crops[0] ? rules.Start.Seeds : 0);
        }

        foreach (var crop in rules.Start.Crops)
        {
            state.UnlockedCrops.Add(crop);
        }

        // The small start's plot replaces the default starting plot when present.
        var plot = small?.Plot ?? rules.Start.Plot;

        for (int y = 0; y < rules.Grid.Height; y++)
        {
            for (int x = 0; x < rules.Grid.Width; x++)
            {
                // On a small start, both the yard and its plot count as cleared land; otherwise
                // only the forest clearing does.
                bool startPatch = small != null ? small.Yard.Contains(x, y) || plot.Contains(x, y)
                    : rules.Start.Clearing.Contains(x, y);
                // Built cells are always Built land. A normal start gets a tilled plot. A small start
                // gets an untilled plot that is weedy, has a full weed timer, and is planned for
                // the first starting crop. Paths are never laid on built cells.
                state.Cells.Add(new CellState
                {
                    Land = rules.IsBuilt(x, y) ? Land.Built : startPatch ? Land.Clear : Land.Wild,
                    Soil = small == null && plot.Contains(x, y) ? Soil.Tilled : Soil.Untilled,
                    Weeds = small != null && plot.Contains(x, y),
                    WeedTimer = small != null && plot.Contains(x, y) ? rules.Weeds.Seconds : 0,
                    Plan = small != null && plot.Contains(x, y) ? rules.Start.Crops[0] : null,
                    Path = !rules.IsBuilt(x, y) && rules.Start.Paths.Exists(p => p.X == x && p.Y == y)
                });
            }
        }
        ForestStartLayout.Populate(state, rules);
        if (small != null)
        {
            ForestStartLayout.PlaceSmallStart(state, rules, small);
            state.Tutorial = new TutorialState();
        }
        FarmProducers.PlantOrchard(state, rules);
        // Extra homes are prepared only when the starting helpers outnumber what the house holds.
        if (rules.Start.Helpers > rules.Homes.House) ShowcaseFarm.PrepareHomes(state, rules, rules.Start.Helpers);
        for (int i = 0; i < rules.Start.Helpers; i++) state.AddHelper(rules);
        FarmMigration.EnsureIslets(state, rules);
        FarmLots.MarkLegacyLots(state, rules);
        FarmLand.Settle(state, rules, small?.Parcel);
        FarmMarket.InitializeSupply(state, rules);
        return state;
    }
    internal HelperState AddHelper(FarmRules rules)
    {
        // The new id is one past the last helper's id and past every colony cat's id. Example:
        // last helper 3 and a colony cat 7 give id 8. This assumes the last helper in the list
        // holds the highest helper id.
        int id = Helpers.Count == 0 ? 0 : Helpers[^1].Id + 1;
        foreach (var colony in Colonies) foreach (var h in colony.Cats) id = Math.Max(id, h.Id + 1);
        var helper = new HelperState
        {
            Id = id, Position = rules.Places.House.ToVec2(), Facing = new Vec2(0, -1), Energy = rules.Helper.EnergyMax,
            Home = FarmHomes.AvailableHome(this, rules)
        };
        Helpers.Add(helper);
        // Attach runs after the helper is added, so it sees the helper in Helpers.
        BrainPersistence.Attach(this, rules, helper);
        return helper;
    }
    [JsonProperty(Required = Required.Always)] public System.Collections.Generic.List<HelperState> Helpers = new();
    [JsonIgnore] public System.Collections.Generic.List<FarmEvent> Events = new();
    public BrainSave Brain;
}
