using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ValraVik.Core {
    public sealed class BuildingState {
        [JsonProperty(Required = Required.Always)] public int Id;
        [JsonProperty(Required = Required.Always)] public string Type;
        [JsonProperty(Required = Required.Always)] public Vec2 Origin;
        [JsonProperty(Required = Required.Always)] public int Rotation;
        [JsonProperty(Required = Required.Always)] public BuildingStage Stage;
        // Stage-local elapsed work, not an absolute lifetime progress percentage.
        [JsonProperty(Required = Required.Always)] public double Progress;
        // Zero means a state that never stored its footprint: the current
        // type defaults are read then.
        public int FootprintW;
        public int FootprintH;
        [JsonProperty(Required = Required.Always)] public SortedDictionary<string, int> Delivered =
            new SortedDictionary<string, int>(StringComparer.Ordinal);
        public int CoinPaid;
        [JsonIgnore] public PondGeometry PondGeometry;
        public bool Demolish;
        [JsonProperty(Required = Required.Always)] public int Portions;
        public string[] Plates;
        [JsonProperty(Required = Required.DisallowNull)] public string Dish = "stew";
        public int Feed;
        public bool GateOpen;
        public long LastGateMessageDay = -1;
        public long LastEscapeMessageHour = -1;
        public int QuarryVisits;
        public Vec2? MoveTo;
        public int MoveRotation;
        public double MoveProgress;
        public bool MoveAssembling;
        [JsonIgnore] public bool Banquet;
        [JsonIgnore] public bool Served;
        public int CompostOrganics;
        public int CompostGrade;
        public string StationRecipe;
        public bool StationActive;
        [JsonIgnore] public string StationOrder;
        public SortedDictionary<string, int> StationIngredients = new SortedDictionary<string, int>(StringComparer.Ordinal);
        public Dictionary<string, int> StationStock = new Dictionary<string, int>(StringComparer.Ordinal);
        public double StationProgress;
        public int StationOutput;
        public double CompostProgress;
        // Beehive
        public int PollenWildflower;
        public int PollenTree;
        public int PollenPlain;
        public string HiveBrewType;
        public double HiveBrewProgress;
        public int HoneyWildflower;
        public int HoneyTree;
        public int HoneyPlain;
        public double[] BeeTimer;
        public int[] BeeTarget;
        public int BeeSeq;
        public double HiveBoostTimer;
        public double HiveIdleTimer;
        public int[] HiveRangeCells;

        /// <summary>
        /// A stored footprint wins over the catalogue one, so a saved building keeps its size if
        /// the catalogue entry later changes.
        /// </summary>
        private int BaseW(FarmRules rules) {
            return FootprintW > 0 ? FootprintW : rules.Building(Type).Footprint.W;
        }

        private int BaseH(FarmRules rules) {
            return FootprintH > 0 ? FootprintH : rules.Building(Type).Footprint.H;
        }

        /// <summary>
        /// Only a rotation of 90 swaps the sides; every other value uses the unrotated footprint.
        /// Saves only allow 0 or 90.
        /// </summary>
        public int Width(FarmRules rules) { return Rotation == 90 ? BaseH(rules) : BaseW(rules); }
        public int Height(FarmRules rules) { return Rotation == 90 ? BaseW(rules) : BaseH(rules); }
        public List<BuildingState> PondReplaced = new List<BuildingState>();
        public BuildingState UnderPath;
    }

    public sealed class BuildingStageRules {
        public string Id;
        public double WorkSeconds;
        public SortedDictionary<string, int> Costs;
    }

    public sealed class BuildingRules {
        public string Id;
        public string Name;
        public ClearedPatch Footprint;
        public SortedDictionary<string, int> Costs;
        public List<BuildingStageRules> Stages;
        public List<string> Surfaces;
        public bool Autonomous;
        public bool Enabled;
        public int CoinCost;
        public int Capacity;
        public int Seats;
        public int Order;
        public float SeatSpacing = 0.6375f, FarSeat = 0.4f, NearSeat = 0.066f, TableDepth = 0.1f, BenchDepth = 0.42f;
        public float SideSeat = 0.657f, SideFront = 0.351f, SideSpacing = 0.31f;
        public float SideTableDepth = 0.95f;

        public int Width(int rotation) { return rotation == 90 ? Footprint.H : Footprint.W; }
        public int Height(int rotation) { return rotation == 90 ? Footprint.W : Footprint.H; }

        /// <summary>
        /// Cumulative cost of a material through the given stage, inclusive. With build0 costing 3
        /// wood and build1 costing 2 wood, Build0 gives 3 and Build1 gives 5. A stage index past
        /// the last stage sums every stage.
        /// </summary>
        public int Required(string material, BuildingStage stage) {
            int total = 0;
            for (int i = 0; i < Stages.Count && i <= (int)stage; i++) {
                int count;
                if (Stages[i].Costs.TryGetValue(material, out count)) total += count;
            }
            return total;
        }

        internal static void Validate(FarmRules rules) {
            // The catalogue must hold exactly 27 entries with distinct ids. Null entries all count
            // as the same null id.
            FarmRules.Require(rules.Buildings != null && rules.Buildings.Count == 27 &&
                              rules.Buildings.Select(b => b == null ? null : b.Id).Distinct().Count() == 27,
                              "Invalid building catalogue.");
            foreach (var b in rules.Buildings) {
                FarmRules.Require(b != null && !string.IsNullOrWhiteSpace(b.Name) &&
                                  b.Footprint != null && b.Footprint.W > 0 && b.Footprint.H > 0 &&
                                  b.Footprint.W <= rules.Grid.Width && b.Footprint.H <= rules.Grid.Height &&
                                  b.Capacity >= 0 && b.Seats >= 0 && b.Costs != null && b.Costs.Count > 0 &&
                                  b.Costs.All(p => rules.Item(p.Key) != null && rules.Crop(p.Key) == null && p.Value > 0) &&
                                  b.Surfaces != null && b.Surfaces.Count > 0 &&
                                  b.Surfaces.All(s => s == "clear" || s == "cleared" || s == "rim"),
                                  "Invalid building.");
                FarmRules.Require(b.Stages != null && b.Stages.Count is >= 1 and <= 2, "Invalid building stages.");
                for (int i = 0; i < b.Stages.Count; i++) {
                    // Pond stages must be named "dig". Other buildings name their stages "build0"
                    // and "build1" by position.
                    FarmRules.Require(b.Stages[i] != null && b.Stages[i].Id == (FarmPonds.Is(b.Id) ? "dig" : "build" + i) &&
                                      FarmRules.Finite(b.Stages[i].WorkSeconds) && b.Stages[i].WorkSeconds > 0 && b.Stages[i].Costs != null &&
                                      b.Stages[i].Costs.All(p => b.Costs.ContainsKey(p.Key) && p.Value > 0),
                                      "Invalid stage costs/work.");
                }
                // Each stage only costs catalogue materials, and the stages must add up to the
                // catalogue cost. This makes Required at the last stage equal the full catalogue
                // cost.
                foreach (var cost in b.Costs) FarmRules.Require(
                    b.Stages.Sum(s => { int c; return s.Costs.TryGetValue(cost.Key, out c) ? c : 0; }) == cost.Value,
                    "Stage costs must sum to catalogue cost.");
            }
            // Orders must be positive and unique among the buildings that FarmFence.Segment does
            // not select.
            var buildOrders = rules.Buildings.Where(b => !FarmFence.Segment(b.Id)).ToList();
            FarmRules.Require(buildOrders.All(b => b.Order > 0) && buildOrders.Select(b => b.Order).Distinct().Count() == buildOrders.Count, "Invalid building order.");
            foreach (var infrastructure in new[] { "fence", "fence_gate" })
                FarmRules.Require(rules.Building(infrastructure).Order == 0, "Fence segments must stay out of the build order.");
            // These types must exist, because the checks below dereference them by name.
            foreach (var required in new[] { "path", "campfire", "hut", "table", "bridge_segment", "fence", "fence_gate",
                "coop", "sty", "cow_pen", "ahumadero", "quarry_shed", "duck_house", "quail_hutch", "sheep_shed" }) {
                FarmRules.Require(rules.Building(required) != null, "Missing building: " + required);
            }
            foreach (var fence in new[] { "fence", "fence_gate" }) FarmRules.Require(rules.Building(fence).Footprint.W == 1 && rules.Building(fence).Footprint.H == 1
                && !rules.Building(fence).Autonomous && rules.Building(fence).Capacity == 0 && rules.Building(fence).Enabled, "Invalid fence building.");
            var table = rules.Building("table"); var min = Math.Min(table.Footprint.W, table.Footprint.H);
            // With the default spacing of 0.6375, three gaps span 1.9125, so the table's shorter
            // side must be at least 2 cells.
            FarmRules.Require(table.Seats == 8 && FarmRules.Finite(table.SeatSpacing) && table.SeatSpacing > 0 && table.SeatSpacing * 3 < min && FarmRules.Finite(table.FarSeat) && table.FarSeat < min &&
                FarmRules.Finite(table.NearSeat) && table.NearSeat >= 0 && table.FarSeat > table.NearSeat, "Invalid dining table seats.");
            // Depths must nest in this order: near seat × cell size < table depth < far seat ×
            // cell size < bench depth. With a cell size of 1 the defaults give 0.066 < 0.1 < 0.4 <
            // 0.42.
            FarmRules.Require(FarmRules.Finite(table.TableDepth) && FarmRules.Finite(table.BenchDepth) && table.NearSeat * rules.Grid.CellSize < table.TableDepth &&
                table.TableDepth < table.FarSeat * rules.Grid.CellSize && table.FarSeat * rules.Grid.CellSize < table.BenchDepth, "Invalid dining table depths.");
            // With the defaults, SideFront + 3 × SideSpacing is 1.281. So the table must be at
            // least 2 cells wide, and a SideTableDepth of 0.95 only passes while the cell size is
            // below about 0.74.
            FarmRules.Require(FarmRules.Finite(table.SideSeat) && table.SideSeat > 0 && table.SideSeat < table.Footprint.H * .5f &&
                FarmRules.Finite(table.SideFront) && FarmRules.Finite(table.SideSpacing) && table.SideFront > 0 && table.SideSpacing > 0 &&
                table.SideFront + 3 * table.SideSpacing < table.Footprint.W && FarmRules.Finite(table.SideTableDepth) && table.SideTableDepth > (table.SideFront + 3 * table.SideSpacing) * rules.Grid.CellSize,
                "Invalid turned table seats.");
            // The catalogue hut must be 2×2, although saves may store a 3×3 hut footprint.
            FarmRules.Require(rules.Building("hut").Capacity > 0 && rules.Building("hut").Footprint.W == 2 && rules.Building("hut").Footprint.H == 2, "Invalid hut beds or footprint.");
        }
    }

    // A straight line of blueprint placements. Multiple tiles belong to path
    // only; other types place a single tile per stroke.
    public sealed class BuildingStroke {
        private readonly BuildingSystem buildings;
        public int Count { get; private set; }
        private readonly HashSet<int> visited = new HashSet<int>();
        public BuildingStroke(BuildingSystem buildings) { this.buildings = buildings; }

        public void Reset() { visited.Clear(); Count = 0; }

        // Returns false when the line is too long, or when a tile on it was
        // out of bounds, unaffordable or could not be placed.
        public bool Paint(string type, int rotation, int fromX, int fromY, int toX, int toY) {
            // Steps is the larger of the x and y distances, giving one sample per cell along the
            // major axis. Overlong lines are rejected before anything is placed.
            int steps = Math.Max(Math.Abs(toX - fromX), Math.Abs(toY - fromY));
            if (steps > 256) return false;
            bool complete = true;
            for (int i = 0; i <= steps; i++) {
                // A zero-length stroke samples only its end point, which is the same as its start.
                double t = steps == 0 ? 1 : (double)i / steps;
                // Math.Round defaults to rounding half to even, which decides which cell a
                // midpoint sample lands on.
                int x = (int)Math.Round(fromX + (toX - fromX) * t), y = (int)Math.Round(fromY + (toY - fromY) * t);
                if (!buildings.State.InBounds(x, y)) { complete = false; continue; }
                // Visited cells persist across Paint calls until Reset, so re-dragging over a cell
                // never places it again. This includes cells that failed to place. The cap check
                // comes after this, so a cell reached at the cap is still marked visited.
                if (!visited.Add(y * buildings.State.Width + x)) continue;
                // Path drags place up to 12 tiles; everything else one tile.
                if (Count >= (type == "path" ? 12 : 1)) break;
                // Count only counts successful placements, and the cap it feeds is shared by every
                // Paint call of one stroke. Breaking at the cap does not make the result false.
                if (!buildings.CanAfford(type) || buildings.PlaceBlueprint(type, x, y, rotation, true) == null) complete = false;
                else Count++;
            }
            return complete;
        }
    }
}
