using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraVik.Core
{
    public sealed class GridRules
    {
        public int Width = 0;
        public int Height = 0;
        public float CellSize = 0.6667f;

        /// <summary>
        /// Scales fractional cell coordinates, so cell (3, 2) maps to world (2.0001, 1.3334) at the
        /// default CellSize.
        /// </summary>
        public Vec2 ToWorld(float x, float y) => new(x * CellSize, y * CellSize);
        public Vec2 ToWorld(Vec2 cell) => ToWorld(cell.X, cell.Y);
        /// <summary>
        /// Row-major index. With Width 10, index 23 is cell (3, 2), which is world (2.0001,
        /// 1.3334). A Width of 0 throws DivideByZeroException.
        /// </summary>
        public Vec2 ToWorld(int index) => ToWorld(index % Width, index / Width);
        /// <summary>
        /// Multiplies by the reciprocal. A CellSize of 0 yields infinite grid coordinates instead
        /// of throwing.
        /// </summary>
        public Vec2 WorldToGrid(Vec2 world) => world * (1f / CellSize);
        // The grid cell a world point belongs to.
        public Vec2 ToCell(Vec2 world)
        {
            var grid = WorldToGrid(world);
            // Rounds to the nearest cell with halves going up, so -0.5 maps to 0 and 1.5 to 2,
            // unlike Math.Round, which sends 0.5 and 2.5 to the even neighbour. With CellSize
            // 0.6667, world x 1.0 gives grid 1.49993, which lands in cell 1.
            return new Vec2((float)Math.Floor(grid.X + 0.5f), (float)Math.Floor(grid.Y + 0.5f));
        }
    }

    public sealed class WorldRules
    {
        public int BorderCells = 0;
    }

    public sealed class FarmPlanRules
    {
        public int LotSize = 0;
        public Origin Anchor;          // Center of the starting hearth.
        public ClearedPatch Hearth;    // The free starting patch.
        public List<DistrictRule> Districts;

        // Derived from Districts. Never serialized,
        // so a config can never hold a second spelling of the distribution.
        [JsonIgnore]
        internal Dictionary<string, List<int>> LotsByRoleCache;
    }

    public sealed class DistrictRule
    {
        public string Role;
        public double FromDegrees;
        public double ToDegrees;
    }

    public sealed class SeasonRules
    {
        public List<string> Order;
    }

    public sealed class TreeRules
    {
        public string Id;
        public string Fruit;
        public string BlossomSeason;
        public int Stages;
        public double StageSeconds;
        public int SeedCost;
        public bool Deciduous;                       // Leafless outside FruitSeasons
        public List<string> FruitSeasons;            // Besides the blossom season
        /// <summary>
        /// Newtonsoft keeps these initializer values when the JSON omits the field, so only
        /// explicit entries override them.
        /// </summary>
        public double FruitRegrowSeconds = 90;       // After a harvest
        public int FruitYield = 3;                   // Fruit per harvest
    }

    // One fixed tree from config (for example one sapling near the homestead).
    public sealed class OrchardTree
    {
        public string Tree;                          // TreeRules.Id
        public int X;
        public int Y;
        public int Stage;                            // 0 = sapling
    }

    public sealed class LandRules
    {
        internal void Validate()
        {
            // Growth of at least 1 keeps each price from falling below the one before it. By the
            // field comments, 1000 then 1600 then 1000 * 1.6 * 1.6 = 2560, which rounds up to
            // 2600.
            FarmRules.Require(FirstPrice > 0 && RingsPerPurchase >= 1 && PriceRound >= 1
                && FarmRules.Finite(PriceGrowth) && PriceGrowth >= 1 && PriceGrowth <= 10, "Invalid land prices.");
        }

        public int FirstPrice = 1000;            // The 1st purchase
        public int RingsPerPurchase = 2;         // Rings each purchase buys around the lot
        public int PriceRound = 50;              // Every price rounds up to a multiple of this
        public double PriceGrowth = 1.6;         // Each purchase multiplies the running price
    }

    public sealed class FarmBrainRules
    {
        public double CheckSeconds = 45;
        public double StoneTarget = 30;
        public double WoodTarget = 30;
    }

    public sealed class ZoneRules
    {
        public int MaxActive = 3;
    }

    // Tree growth, in seconds, per stage.
    public sealed class ForestRules
    {
        public double StageSeconds = 0;
    }

    public sealed class QuarryShedRules
    {
        public double YieldChance = 0;
        public double WorkSeconds = 3.5;         // Helper time at the pit.
    }

    public sealed class SprinklerTierRules
    {
        public string Id;
        public int Radius;                       // Cells in each direction, inclusive.
        public int UnlockFieldLots;              // The FieldSpan milestone it opens at.
    }

    public sealed class CompostRules
    {
        public int BatchOrganics = 0;            // Organic a full pile takes.
        public int UnlockOrganics = 0;           // Lifetime organic at which the pile unlocks.
        public double GradeSeconds = 0;          // Helper maintenance, per point up.
    }

    public sealed class FertiliserGradeRules
    {
        public int Grade;
        public double GrowthMultiplier = 0;      // Applied to crop and tree stage times.
        public double DryMultiplier = 0;         // Applied to how fast soil dries.
        public int Harvests = 0;                 // Completed harvests needed to reach the next grade.
    }

    public sealed class BeehiveTierRules
    {
        public string Id;
        public int UnlockFieldLots;              // The FieldSpan milestone it opens at.
        public int Bees;
        public int FlightRange;                  // Farmland cells either side of the hive.
        public int Frames;                       // Crop beds a visit feeds before going home.
        public int BoostRadius;                  // Orchard trees around the hive that fruit faster.
    }

    public sealed class BeehiveRules
    {
        public List<BeehiveTierRules> Tiers;
        public double HoneySeconds;              // Per jar filled.
        public double VisitGrowthSeconds;        // Seconds of growth one visit transfers.
        public double IdleFeedMinSeconds;        // Each bee waits at the empty hive,
        public double IdleFeedMaxSeconds;        // for a time in this range.
        public double BoostSeconds;              // Renewal cadence of an orchard boost.
        public int PollenPerHoney = 0;           // Stock turned into one jar.
    }

    public sealed class ButterflyRules
    {
        public int BedsPerButterfly;             // Wild bed count buys one butterfly.
        public int MaxCount;                     // Population cap.
        public double SpawnSeconds;              // Wait between births.
        public double VisitMinSeconds;           // Each in-flight visit lasts a time
        public double VisitMaxSeconds;           // in this range.
        public double VisitGrowthSeconds;        // Seconds of growth one visit transfers to the soil.
    }

    public sealed class PetalRules
    {
        public double FlowerSecondsPerDrop = 0;
        public double MinGapSeconds = 0;
        public int MinDrop = 0;
        public int MaxDrop = 0;
    }

    public sealed class WeedRules
    {
        public double Seconds = 0;               // A weed returns this long after a manual clear
    }

    public sealed class ClearedPatch
    {
        public int X;
        public int Y;
        public int W;
        public int H;
        public bool Contains(int x, int y) =>
             x >= X && y >= Y && x < (long)X + W && y < (long)Y + H;
    }

    public sealed class PlaceRules
    {
        public PlacePosition Storage;     // Starting homestead items.
        public PlacePosition House;
    }

    // Center placement with a W x H footprint.
    public sealed class PlacePosition
    {
        public float X;
        public float Y;
        /// <summary>
        /// One cell by default, so a position given without a footprint covers only its own cell.
        /// </summary>
        public int W = 1;
        public int H = 1;
        /// <summary>
        /// (int)X truncates toward zero and W / 2 is integer division. X 5 with W 3 covers 4..6,
        /// centered. With W 2 it covers 4..5, so an even footprint sits on the center cell and the
        /// one to its right.
        /// </summary>
        [JsonIgnore] public int MinX => (int)X - W / 2;
        [JsonIgnore] public int MinY => (int)Y - H / 2;
        // Footprint containment.
        public bool Contains(int x, int y) =>
            x >= MinX && x < MinX + W && y >= MinY && y < MinY + H;
        // Footprint cells, row by row.
        public System.Collections.Generic.IEnumerable<Vec2> Cells()
        {
            // Lazy. Each enumeration reads the current X, Y, W and H, so a change between
            // enumerations moves the cells.
            for (int y = MinY; y < MinY + H; y++)
                for (int x = MinX; x < MinX + W; x++)
                    yield return new Vec2(x, y);
        }
        public Vec2 ToVec2() => new(X, Y);
    }

    public sealed class StartRules
    {
        public int Coins = 0;
        public int Helpers = 0;
        public int Seeds = 10;                   // Default head of each crop's seed pile.
        public List<string> Crops;               // Seeded crops.
        // Grid home cell.
        public Origin Origin;
        public ClearedPatch Cleared;
        public ClearedPatch Clearing;
        public ClearedPatch Plot;
        public List<PlacePosition> Paths;
        public SmallStartRules Small;
    }

    public sealed class Origin
    {
        public int X;
        public int Y;
    }

    public sealed class SmallStartRules
    {
        public ClearedPatch Yard;                        // Bare earth beside the house
        public ClearedPatch Plot;                        // Precleared, ready to work from minute one
        public ClearedPatch Parcel;                      // The rest
        public List<StartQuarry> Quarries;
        public List<StartTree> Trees;
    }

    public sealed class StartQuarry
    {
        public int X;
        public int Y;
    }

    public sealed class StartTree
    {
        public string Type;                              // Tree id
        public int X;
        public int Y;
        public int Stage;                                // 0 = sapling
    }

    public sealed class HelperRules
    {
        public double WalkSpeed = 0;             // Grid cells per second.
        public double RunSpeed = 0;
        public double RunDistance = 0;
        public double Pace = 1;                  // Scales working and eating time
        public double PathSpeed = 1.5;           // Multiplier on a path cell
        public int CarrySlots = 5;
        /// <summary>
        /// A SortedDictionary iterates in key order whatever order the JSON lists them in.
        /// </summary>
        public SortedDictionary<string, double> ActionSeconds;
        // Energy spent per action.
        public SortedDictionary<string, double> EnergyCost;
        public double EnergyMax = 0;
        public double TiredBelow = 0;            // Wants the bed once energy falls below this
        public double WakeEnergyAbove = 90;      // Leaves the bed once energy rises above this
        public double EatRestore = 0;            // Restored by eating
        public double SleepRestorePerSecond = 0;
        public double IdleNapAfter = 0;          // A helper with no work this long goes for a nap.
    }

    // SellPrice is 0 for never-for-sale items.
    public class ItemRules
    {
        public string Id;
        public string Name;
        public int SellPrice = 0;
        public int BuyPrice = 0;            // 0 = not in the shop
    }

    public sealed class CropRules : ItemRules
    {
        public string Color;        // Renderer only; the design key is the string Id.
        public int SeedCost = 0;
        public int Stages = 0;
        public int Yield = 0;         // Harvested quantity
        public double StageSeconds = 0;
        public bool Wildflower = false;
        public bool Perennial = false;       // Fruits again after harvest instead of dying
        public double SeedsPerHarvest = 0.5;
        public int RegrowStage = 2;
        public double RegrowFraction = 0.6;
    }

    public sealed class ObjectiveRules
    {
        public string Id;
        public string Title;
        /// <summary>
        /// Iterates in key order, independent of the order in the JSON.
        /// </summary>
        public SortedDictionary<string, int> Require;
        public RewardRules Reward;
    }

    public sealed class RewardRules
    {
        public int Coins = 0;
        public int AddHelper = 0;
        public string UnlockCrop;
        public int UnlockSeeds = 6;
    }

    public sealed class HomeRules
    {
        // Required: an absent value fails loading instead of defaulting to 0.
        [JsonProperty(Required = Required.Always)]
        public int House;
        [JsonProperty(Required = Required.Always)]
        public int MaxCats;
        /// <summary>
        /// Unlike the Required fields around them, these two fall back to 0 when the JSON leaves
        /// them out.
        /// </summary>
        public int CatsPerParcel;               // Cats one built parcel holds.
        public int MaxFarmCats;                 // Farm cats the whole farm holds.
        [JsonProperty(Required = Required.Always)]
        public double VisitorBaseDays;
        [JsonProperty(Required = Required.Always)]
        public double VisitorMinDays;
        [JsonProperty(Required = Required.Always)]
        public double VisitorMaxDays;
        [JsonProperty(Required = Required.Always)]
        public double VisitorReadSeconds;
        [JsonProperty(Required = Required.Always)]
        public int VisitorFoodFull;
    }

    // A save of an unsupported version is refused rather than read through as current,
    // because fields added since then would silently take their defaults.
    public sealed class SaveVersionException : FormatException
    {
        public int Version { get; }
        /// <summary>
        /// Version is kept as a property so callers can report or branch on it without parsing the
        /// message.
        /// </summary>
        public SaveVersionException(int version) : base($"Unsupported save version: {version}.")
            => Version = version;
    }
}
