using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ValraVik.Core
{
	public sealed class FarmRules
	{
		public MerchantRules Merchant;
		public int Version;
		public double TickSeconds;
		public GridRules Grid;
		public WorldRules World;
		public LandRules Land;
		public WearRules Wear = new WearRules();
		public WeedRules Weeds;
		public AutoPlanRules AutoPlan;
		public WorkRules Work = new WorkRules();
		public ZoneRules Zones = new ZoneRules();
		public List<ItemRules> Items;
		public PlaceRules Places;
		public StartRules Start;
		public HelperRules Helper;
		public HomeRules Homes;
		public List<CropRules> Crops;
		public List<TreeRules> Trees;
		public List<OrchardTree> Orchard;
		public SeasonRules Seasons;
		public DayRules Day;
		public WeatherRules Weather;
		public CookingRules Cooking;
		public AnimalRules Animals;
		[JsonIgnore] bool animalContentAdded;

		public bool AnimalsEnabled { get { return Animals != null && Animals.Enabled; } }

		/// <summary>
		/// Animal recipes, objectives and achievements are merged only once, guarded by
		/// animalContentAdded, so repeated calls add no duplicates. Validate still runs on every
		/// call.
		/// </summary>
		public void EnableAnimals()
		{
			Require(Animals != null, "Missing animal rules.");
			Animals.Enabled = true;
			if (!animalContentAdded)
			{
				FarmAchievements.ValidateRules(this);
				Require(Animals.Recipes != null && Animals.Objectives != null && Animals.Achievements != null, "Missing animal content.");
				Cooking.Recipes.AddRange(Animals.Recipes);
				// Animal objectives go in before the first objective whose reward unlocks a
				// perennial crop, or at the end if none does. The position matters because
				// Validate accepts a required crop only once a start list or an earlier reward has
				// made it available.
				int insert = Objectives.FindIndex(objective => { CropRules reward = Crop(objective.Reward?.UnlockCrop); return reward?.Perennial == true; });
				Objectives.InsertRange(insert < 0 ? Objectives.Count : insert, Animals.Objectives);
				Achievements.AddRange(Animals.Achievements);
				animalContentAdded = true;
			}
			Validate();
		}

		[JsonIgnore] internal bool AnimalContentAdded { get { return animalContentAdded; } }
		/// <summary>
		/// This is static: while it is set, every FromJson enables animals whatever the file says.
		/// </summary>
		public static bool ForceAnimals = false;
		public SocialRules Social;
		public InjuryRules Injury;

		public HouseRules House;
		public MigrationRules Migration;
		public List<ObjectiveRules> Objectives;
		public List<BuildingRules> Buildings;
		public BrainRules Brain;
		public FarmBrainRules FarmBrain;
		public ForestRules Forest;
		public QuarryShedRules QuarryShed;
		public List<SprinklerTierRules> Sprinklers;
		public CompostRules Compost;
		public List<FertiliserGradeRules> Fertiliser;
		public BeehiveRules Beehives;
		public ButterflyRules Butterflies;
		public PetalRules Petals;
		public List<PondRules> Ponds;
		public FishingRules Fishing;
		public WildlifeRules Wildlife;
		public List<WorkSchedulePreset> WorkSchedules;

		public BuildingRules Building(string id)
		{
			return Buildings == null ? null : Buildings.Find(b => b.Id == id);
		}

		public CropRules Crop(string id)
		{
			foreach (CropRules crop in Crops)
				if (crop.Id == id) return crop;
			return null;
		}

		/// <summary>
		/// Crops are searched first, so a crop id would shadow an item with the same id.
		/// </summary>
		public ItemRules Item(string id)
		{
			CropRules crop = Crop(id);
			if (crop != null) return crop;
			foreach (ItemRules item in Items)
				if (item.Id == id) return item;
			return null;
		}

		public TreeRules Tree(string id)
		{
			foreach (TreeRules tree in Trees)
				if (tree.Id == id) return tree;
			return null;
		}

		public IEnumerable<ItemRules> AllItems { get { return Crops.Cast<ItemRules>().Concat(Items); } }
		public List<AchievementRules> Achievements;
		/// <summary>
		/// The camel-case resolver would name this member "plan"; the JSON key is "farmPlan".
		/// </summary>
		[JsonProperty(PropertyName = "farmPlan")] public FarmPlanRules Plan;

		public bool InBounds(int x, int y)
		{
			return x >= 0 && y >= 0 && x < Grid.Width && y < Grid.Height;
		}

		public bool IsBuilt(int x, int y) { return Places.House.Contains(x, y) || Places.Storage.Contains(x, y); }

		/// <summary>
		/// Always false when World is null.
		/// </summary>
		public bool InBorder(int x, int y)
		{
			return World != null && (x < World.BorderCells || y < World.BorderCells || x >= Grid.Width - World.BorderCells ||
				y >= Grid.Height - World.BorderCells);
		}

		/// <summary>
		/// Order matters. Positions are shifted by the origin before Validate checks them against
		/// the grid. Pace is applied only after Validate has limited it to (0, 2]. EnableAnimals
		/// validates again, so the paced values are checked too. A FormatException from Require is
		/// not in the filter and reaches the caller with its own message.
		/// </summary>
		public static FarmRules FromJson(string json)
		{
			try
			{
				FarmRules rules = JsonConvert.DeserializeObject<FarmRules>(json, JsonSettings());
				if (rules == null) throw new FormatException("Rules are null.");
				rules.ApplyOrigin();
				rules.Validate();
				rules.ApplyPace();
				if (rules.AnimalsEnabled || ForceAnimals) rules.EnableAnimals();
				return rules;
			}
			catch (Exception e) when (e is JsonException || e is ArgumentException || e is OverflowException)
			{
				/* A bad rules file is refused with a reason instead of failing later. */
				throw new FormatException("Invalid farm rules.", e);
			}
		}

		/// <summary>
		/// Scales the cat's work by Helper.Pace: speeds are multiplied, and distances and durations
		/// are divided. With pace 2, a walk speed of 1.5 becomes 3 and a 4 second action takes 2. A
		/// second call would scale again, so FromJson runs it once. Pace 1 leaves everything as
		/// read.
		/// </summary>
		void ApplyPace()
		{
			double pace = Helper.Pace;
			if (pace == 1) return;
			Helper.WalkSpeed *= pace; Helper.RunSpeed *= pace; Helper.RunDistance /= pace;
			// The keys are copied with ToList because assigning to an entry while enumerating the
			// live key collection can throw.
			foreach (string key in Helper.ActionSeconds.Keys.ToList()) Helper.ActionSeconds[key] /= pace;
			foreach (BuildingRules building in Buildings)
				foreach (var stage in building.Stages) stage.WorkSeconds /= pace;
			if (QuarryShed != null) QuarryShed.WorkSeconds /= pace;
		}

		/// <summary>
		/// JSON positions are relative to Start.Origin, and every start area, path, quarry, tree,
		/// place, orchard tree and plan anchor gets the same offset. Origin (10, 5) moves a house
		/// at (2, 3) to (12, 8). The origin itself is not moved, and absent parts are skipped.
		/// </summary>
		void ApplyOrigin()
		{
			int ox = Start?.Origin?.X ?? 0, oy = Start?.Origin?.Y ?? 0;
			void ShiftArea(ClearedPatch area) { if (area != null) { area.X += ox; area.Y += oy; } }
			void ShiftPlace(PlacePosition place) { if (place != null) { place.X += ox; place.Y += oy; } }
			if (ox == 0 && oy == 0) return;
			if (Start != null)
			{
				ShiftArea(Start.Cleared); ShiftArea(Start.Clearing); ShiftArea(Start.Plot);
				if (Start.Paths != null) foreach (var path in Start.Paths) { path.X += ox; path.Y += oy; }
				if (Start.Small != null)
				{
					ShiftArea(Start.Small.Yard); ShiftArea(Start.Small.Plot); ShiftArea(Start.Small.Parcel);
					if (Start.Small.Quarries != null) foreach (var quarry in Start.Small.Quarries) { quarry.X += ox; quarry.Y += oy; }
					if (Start.Small.Trees != null) foreach (var tree in Start.Small.Trees) { tree.X += ox; tree.Y += oy; }
				}
			}
			if (Places != null) { ShiftPlace(Places.House); ShiftPlace(Places.Storage); }
			if (Orchard != null) foreach (var tree in Orchard) { tree.X += ox; tree.Y += oy; }
			if (Plan != null)
			{
				if (Plan.Anchor != null) { Plan.Anchor.X += ox; Plan.Anchor.Y += oy; }
				ShiftArea(Plan.Hearth);
			}
		}

		/// <summary>
		/// Unknown keys fail instead of being ignored. Replace makes a JSON value replace the
		/// default instances of Wear, Work and Zones rather than merge into them. Invariant culture
		/// keeps number parsing independent of the machine's locale, and no type names are read
		/// from the file.
		/// </summary>
		internal static JsonSerializerSettings JsonSettings() => new JsonSerializerSettings
		{
			Culture = CultureInfo.InvariantCulture,
			ContractResolver = new CamelCasePropertyNamesContractResolver(),
			MissingMemberHandling = MissingMemberHandling.Error,
			ObjectCreationHandling = ObjectCreationHandling.Replace,
			FloatParseHandling = FloatParseHandling.Double,
			TypeNameHandling = TypeNameHandling.None,
			MaxDepth = 64,
		};

		/// <summary>
		/// Needs Places, Start.Clearing, Start.Plot and Start.Paths already checked, so it runs
		/// after those checks in Validate. The small plot, each quarry and each tree share one
		/// footprint set, so none of them may overlap. A cell is keyed as y * Grid.Width + x, so
		/// (3, 2) on a 40-wide grid is 83; the key is unique because x stays below the width.
		/// </summary>
		void ValidateSmallStart()
		{
			SmallStartRules small = Start.Small;
			Require(small.Yard != null && small.Plot != null && small.Parcel != null && small.Quarries != null && small.Trees != null,
				"Missing small start areas.");
			ClearedPatch parcel = small.Parcel;
			// Both parcel corners must lie in the grid and off the world border.
			Require(parcel.W > 0 && parcel.H > 0 && InBounds(parcel.X, parcel.Y) &&
				InBounds(parcel.X + parcel.W - 1, parcel.Y + parcel.H - 1) && !InBorder(parcel.X, parcel.Y) &&
				!InBorder(parcel.X + parcel.W - 1, parcel.Y + parcel.H - 1), "Invalid start parcel.");
			foreach (ClearedPatch area in new[] { small.Yard, small.Plot })
				Require(parcel.Contains(area.X, area.Y) && parcel.Contains(area.X + area.W - 1, area.Y + area.H - 1),
					"Small start area outside the parcel.");
			foreach (PlacePosition building in new[] { Places.House, Places.Storage })
				foreach (Vec2 cell in building.Cells())
					Require(parcel.Contains((int)cell.X, (int)cell.Y), "Building outside the start parcel.");
			foreach (ClearedPatch area in new[] { small.Yard, small.Plot })
				Require(area.W > 0 && area.H > 0 && Start.Clearing.Contains(area.X, area.Y) &&
					Start.Clearing.Contains(area.X + area.W - 1, area.Y + area.H - 1), "Small start area outside the clearing.");
			foreach (PlacePosition building in new[] { Places.House, Places.Storage })
				foreach (Vec2 cell in building.Cells())
					Require(small.Yard.Contains((int)cell.X, (int)cell.Y), "Building outside the small start yard.");
			Require(Start.Paths.All(p => small.Yard.Contains((int)p.X, (int)p.Y)), "Path outside the small start yard.");
			HashSet<int> footprint = new HashSet<int>();
			for (int y = small.Plot.Y; y < small.Plot.Y + small.Plot.H; ++y)
				for (int x = small.Plot.X; x < small.Plot.X + small.Plot.W; ++x)
					Require(Start.Plot.Contains(x, y) && !small.Yard.Contains(x, y) && footprint.Add(y * Grid.Width + x),
						"Small start plot must sit in the starting plot, off the yard.");
			// Each quarry covers the 2x2 cells starting at its X, Y.
			foreach (StartQuarry quarry in small.Quarries)
			{
				/* Fixed cells: a changed list must fail, not substitute somewhere else. */
				for (int dy = 0; dy < 2; ++dy)
					for (int dx = 0; dx < 2; ++dx)
						Require(quarry != null && InBounds(quarry.X + dx, quarry.Y + dy) &&
							!small.Yard.Contains(quarry.X + dx, quarry.Y + dy) && footprint.Add((quarry.Y + dy) * Grid.Width + quarry.X + dx),
							"Invalid small start quarry.");
			}
			foreach (StartTree tree in small.Trees)
				Require(tree != null && (tree.Type == "pine" || tree.Type == "oak" || tree.Type == "wildcherry") &&
					tree.Stage >= 0 && tree.Stage <= 2 && InBounds(tree.X, tree.Y) &&
					!small.Yard.Contains(tree.X, tree.Y) && footprint.Add(tree.Y * Grid.Width + tree.X), "Invalid small start tree.");
		}

		internal static void Require(bool condition, string message)
		{
			if (!condition)
				throw new FormatException(message);
		}

		internal static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

		/// <summary>
		/// Excludes NaN and infinity as well as zero and negatives.
		/// </summary>
		static bool Positive(double value)
		{
			return Finite(value) && value > 0;
		}

		void Validate()
		{
			FarmPonds.ValidateRules(this);
			Require(Merchant != null, "Missing merchant rules.");
			Merchant.Validate(); Require(Weather != null, "Missing weather rules."); Weather.Validate();
			Require(Cooking != null && Item("stew") != null, "Missing cooking rules or the stew item.");
			Cooking.Validate(this);
			Require(Social != null, "Missing social rules."); Social.Validate();
			Require(Injury != null, "Missing injury rules."); Injury.Validate();
			Require(House != null, "Missing house rules."); House.Validate();
			Require(Migration != null, "Missing migration rules."); Migration.Validate();
			FarmAchievements.ValidateRules(this);
			Require(Brain != null, "Missing brain rules."); Brain.Validate();
			Require(FarmBrain != null && Positive(FarmBrain.CheckSeconds) &&
				Positive(FarmBrain.StoneTarget) && Positive(FarmBrain.WoodTarget), "Missing/invalid farm brain rules.");
			Require(Work != null, "Missing work rules."); Work.Validate();
			Require(Zones != null && Zones.MaxActive > 0, "Invalid zone rules.");
			Require(Forest != null && Positive(Forest.StageSeconds), "Missing/invalid forest rules.");
			Require(QuarryShed != null && Finite(QuarryShed.YieldChance) && QuarryShed.YieldChance > 0 && QuarryShed.YieldChance <= 1 && Positive(QuarryShed.WorkSeconds), "Missing/invalid quarry shed rules.");
			// There must be exactly three tiers.
			Require(Sprinklers != null && Sprinklers.Count == 3 && Sprinklers.All(t => t != null && t.Radius > 0 && t.UnlockFieldLots > 0), "Invalid sprinkler tiers.");
			// Tier i must have radius i + 1 (1, 2, 3) and a strictly higher unlock count than the
			// tier before it.
			for (int i = 0; i < Sprinklers.Count; ++i) Require(Building(Sprinklers[i].Id) != null && Sprinklers[i].Radius == i + 1 && (i == 0 || Sprinklers[i].UnlockFieldLots > Sprinklers[i - 1].UnlockFieldLots), "Sprinkler tiers must widen and unlock later.");
			Require(Compost != null && Compost.BatchOrganics > 0 && Positive(Compost.GradeSeconds) && Compost.UnlockOrganics > 0, "Invalid compost rules.");
			Require(Fertiliser != null && Fertiliser.Count == 3, "Invalid fertiliser grades.");
			// Grades must be listed as 1, 2, 3 in that order.
			for (int i = 0; i < Fertiliser.Count; ++i) Require(Fertiliser[i] != null && Fertiliser[i].Grade == i + 1 && Fertiliser[i].GrowthMultiplier >= 1 && Fertiliser[i].DryMultiplier > 0 && Fertiliser[i].DryMultiplier <= 1 && Fertiliser[i].Harvests > 0, "Invalid fertiliser grade: " + (i + 1));
			Require(Beehives != null && Beehives.Tiers != null && Beehives.Tiers.Count == 3 && Positive(Beehives.HoneySeconds) && Positive(Beehives.VisitGrowthSeconds) && Positive(Beehives.IdleFeedMinSeconds) && Beehives.IdleFeedMaxSeconds >= Beehives.IdleFeedMinSeconds && Positive(Beehives.BoostSeconds) && Beehives.PollenPerHoney > 0, "Invalid beehive rules.");
			for (int i = 0; i < Beehives.Tiers.Count; ++i) Require(Beehives.Tiers[i] != null && Building(Beehives.Tiers[i].Id) != null && Beehives.Tiers[i].Bees > 0 && Beehives.Tiers[i].FlightRange > 0 && Beehives.Tiers[i].Frames > 0 && Beehives.Tiers[i].BoostRadius > 0 && (i == 0 || Beehives.Tiers[i].UnlockFieldLots > Beehives.Tiers[i - 1].UnlockFieldLots), "Beehive tiers must widen and unlock later.");
			Require(Butterflies != null && Butterflies.BedsPerButterfly > 0 && Butterflies.MaxCount > 0 && Positive(Butterflies.SpawnSeconds) && Positive(Butterflies.VisitMinSeconds) && Butterflies.VisitMaxSeconds >= Butterflies.VisitMinSeconds && Positive(Butterflies.VisitGrowthSeconds), "Invalid butterfly rules.");
			Require(Wildlife != null, "Missing wildlife rules."); Wildlife.Validate();
			Require(Petals != null && Positive(Petals.FlowerSecondsPerDrop) && Petals.MinGapSeconds >= 0 && Petals.MinDrop > 0 && Petals.MaxDrop >= Petals.MinDrop, "Invalid petal rules.");
			Require(WorkSchedules != null && WorkSchedules.Count > 0 && WorkSchedules.All(p => p != null && !string.IsNullOrWhiteSpace(p.Id)) && WorkSchedules.Select(p => p.Id).Distinct(StringComparer.Ordinal).Count() == WorkSchedules.Count, "Invalid schedule presets.");
			foreach (WorkSchedulePreset preset in WorkSchedules) preset.Create().Validate();
			// Only version 1 is accepted.
			Require(Version == 1 && Positive(TickSeconds), "Unsupported rules version or tick.");
			// The product is taken as long so that a huge width times height cannot overflow int
			// before the one-million-cell cap is applied.
			Require(Grid != null && Grid.Width > 0 && Grid.Height > 0 && Positive(Grid.CellSize) &&
				(long)Grid.Width * Grid.Height <= 1000000, "Invalid grid.");
			// Twice the border must stay below each side so that an interior remains; a width of
			// 40 allows a border of at most 19.
			Require(World != null && World.BorderCells >= 0 &&
				World.BorderCells * 2 < Grid.Width && World.BorderCells * 2 < Grid.Height, "Invalid world border.");

			FarmPlan.Validate(this);

			Require(Land != null, "Missing land rules."); Land.Validate();
			Require(Wear != null, "Missing wear rules."); Wear.Validate();
			Require(Weeds != null && Positive(Weeds.Seconds), "Invalid weeds duration.");
			Require(AutoPlan != null && AutoPlan.CoinReserve >= 0, "Invalid automatic planning reserve.");
			Require(Helper != null && Finite(Helper.Pace) && Helper.Pace > 0 && Helper.Pace <= 2, "Invalid cat pace.");
			Require(AutoPlan.SellFloor == null || (Finite(AutoPlan.SellFloor.Value) && AutoPlan.SellFloor > 0 && AutoPlan.SellFloor <= 1), "Invalid selling floor.");
			Require(AutoPlan.SellKeepPerCat >= 0 && AutoPlan.SellKeep >= 0, "Invalid selling keep.");

			Require(Start != null && Start.Cleared != null, "Missing cleared patch.");
			ClearedPatch cleared = Start.Cleared;
			// Widened to long because X + W may exceed the int range.
			Require(cleared.W > 0 && cleared.H > 0 && InBounds(cleared.X, cleared.Y) &&
				(long)cleared.X + cleared.W <= Grid.Width && (long)cleared.Y + cleared.H <= Grid.Height, "Invalid cleared patch.");

			Require(Places != null && Places.Storage != null && Places.House != null, "Missing places.");
			foreach (PlacePosition place in new[] { Places.Storage, Places.House })
			{
				// Place coordinates are doubles and must be whole numbers, since their cells are
				// later cast to int.
				Require(Finite(place.X) && Finite(place.Y) && place.X == Math.Floor(place.X) && place.Y == Math.Floor(place.Y) && place.X >= 0 && place.Y >= 0 &&
					place.W > 0 && place.H > 0 &&
					InBounds(place.MinX, place.MinY) &&
					InBounds(place.MinX + place.W - 1, place.MinY + place.H - 1), "Place footprint must fit inside the grid.");
			}
			foreach (Vec2 sc in Places.House.Cells()) Require(!Places.Storage.Contains((int)sc.X, (int)sc.Y), "Places overlap.");
			Require(Start.Clearing != null && Start.Plot != null && Start.Paths != null, "Missing forest clearing, plot or paths.");
			foreach (ClearedPatch area in new[] { Start.Clearing, Start.Plot })
				Require(area.W > 0 && area.H > 0 && InBounds(area.X, area.Y) &&
					(long)area.X + area.W <= Grid.Width && (long)area.Y + area.H <= Grid.Height, "Invalid forest start area.");
			Require(Start.Plot.W > 0 && Start.Plot.H > 0 && Start.Clearing.Contains(Start.Plot.X, Start.Plot.Y) &&
				Start.Clearing.Contains(Start.Plot.X + Start.Plot.W - 1, Start.Plot.Y + Start.Plot.H - 1),
				"Starting plot must fit the clearing.");
			foreach (PlacePosition building in new[] { Places.House, Places.Storage })
				foreach (Vec2 cell in building.Cells())
					Require(Start.Clearing.Contains((int)cell.X, (int)cell.Y) && !Start.Plot.Contains((int)cell.X, (int)cell.Y),
						"Building outside clearing or on plot.");
			Require(Start.Paths.Count > 0 && Start.Paths.All(p => p != null && p.X == Math.Floor(p.X) && p.Y == Math.Floor(p.Y) &&
				Start.Clearing.Contains((int)p.X, (int)p.Y) && !IsBuilt((int)p.X, (int)p.Y) && !Start.Plot.Contains((int)p.X, (int)p.Y)), "Invalid starting paths.");
			if (Start.Small != null) ValidateSmallStart();

			Require(Crops != null && Crops.Count > 0 && Crops.All(c => c != null && !string.IsNullOrWhiteSpace(c.Id)), "Missing crops.");
			Require(Crops.Select(c => c.Id).Distinct(StringComparer.Ordinal).Count() == Crops.Count, "Duplicate crop id.");
			foreach (CropRules crop in Crops)
			{
				// The color must be "#" plus six hex digits, such as "#A0C040". A perennial
				// regrows from a stage below Stages, with a fraction in (0, 1].
				Require(!string.IsNullOrWhiteSpace(crop.Name) && crop.SeedCost >= 0 && crop.Stages > 0 && Positive(crop.StageSeconds) &&
					crop.Yield > 0 && crop.SellPrice > 0 && crop.Color != null && crop.Color.Length == 7 && crop.Color[0] == '#' &&
					int.TryParse(crop.Color.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _) &&
					Finite(crop.SeedsPerHarvest) && crop.SeedsPerHarvest >= 0 && (!crop.Perennial ||
						(crop.RegrowStage >= 0 && crop.RegrowStage < crop.Stages && Positive(crop.RegrowFraction) && crop.RegrowFraction <= 1)), "Invalid crop: " + crop.Id);
			}
			Require(Items != null && Items.All(i => i != null && !string.IsNullOrWhiteSpace(i.Id) &&
				!string.IsNullOrWhiteSpace(i.Name) && i.SellPrice > 0 && i.BuyPrice >= 0), "Invalid items.");
			// Crops count as items too, so an id may not appear in both lists.
			Require(AllItems.Select(i => i.Id).Distinct(StringComparer.Ordinal).Count() == Crops.Count + Items.Count, "Duplicate item id.");
			// These materials must be plain items, never crops.
			foreach (string id in new[] { "hay", "wood", "firewood", "stone" })
				Require(Item(id) != null && Crop(id) == null, "Missing material: " + id);
			Require(Day != null, "Missing day clock rules."); Day.Validate();
			// A MaxFarmCats of 0 skips its comparison with MaxCats.
			Require(Homes != null && Homes.House > 0 && Homes.MaxCats >= Homes.House && Homes.CatsPerParcel >= 0 &&
				(Homes.MaxFarmCats == 0 || Homes.MaxFarmCats >= Homes.MaxCats) &&
				(Finite(Homes.VisitorBaseDays) && Homes.VisitorBaseDays > 0 && Finite(Homes.VisitorMinDays) && Homes.VisitorMinDays > 0 && Finite(Homes.VisitorMaxDays) && Homes.VisitorMaxDays >= Homes.VisitorMinDays && Finite(Homes.VisitorReadSeconds) && Homes.VisitorReadSeconds >= 0) &&
				Homes.VisitorFoodFull > 0, "Invalid homes rules.");
			Require(Seasons != null && Seasons.Order != null && Seasons.Order.Count == 4 &&
				Seasons.Order.Distinct().Count() == 4 && Seasons.Order.All(FarmSeasons.IsName), "Invalid seasons.");
			Require(Trees != null && Trees.All(t => t != null && !string.IsNullOrWhiteSpace(t.Id)) &&
				Trees.Select(t => t.Id).Distinct().Count() == Trees.Count, "Invalid trees.");
			foreach (TreeRules tree in Trees)
				Require(tree.SeedCost >= 0 && tree.Stages == 3 && Positive(tree.StageSeconds) && Positive(tree.FruitRegrowSeconds) &&
					tree.FruitYield > 0 && Item(tree.Fruit) != null && FarmSeasons.IsName(tree.BlossomSeason) &&
					tree.FruitSeasons != null && tree.FruitSeasons.All(FarmSeasons.IsName) &&
					tree.FruitSeasons.Distinct().Count() == tree.FruitSeasons.Count, "Invalid tree: " + tree.Id);
			// A tree's stage must be below its type's stage count, and the tree may not stand on a
			// house or storage cell.
			Require(Orchard != null && Orchard.All(t => t != null && Tree(t.Tree) != null && t.Stage >= 0 &&
				t.Stage < Tree(t.Tree).Stages && InBounds(t.X, t.Y) && !IsBuilt(t.X, t.Y)), "Invalid orchard.");
			/* A fruit tree needs room to grow. */
			for (int i = 0; i < Orchard.Count; ++i) for (int j = i + 1; j < Orchard.Count; ++j)
				Require(Vec2.Distance(new Vec2(Orchard[i].X, Orchard[i].Y), new Vec2(Orchard[j].X, Orchard[j].Y)) >= 3,
					"Fruit trees must be at least three cells apart.");
			Require(Start != null && Start.Coins >= 0 && Start.Helpers > 0 && Start.Crops != null && Start.Crops.Count > 0, "Invalid start.");
			Require(Start.Crops.All(c => Crop(c) != null) &&
				Start.Crops.Distinct(StringComparer.Ordinal).Count() == Start.Crops.Count, "Unknown or duplicate starting crop.");
			Require(Helper != null && Positive(Helper.WalkSpeed) && Positive(Helper.RunSpeed) && Positive(Helper.PathSpeed) &&
				Helper.CarrySlots >= 1 && Finite(Helper.RunDistance) && Helper.RunDistance >= 0 && Positive(Helper.EnergyMax) &&
				Finite(Helper.TiredBelow) && Helper.TiredBelow >= 0 && Helper.TiredBelow <= Helper.EnergyMax &&
				Positive(Helper.EatRestore) && Positive(Helper.SleepRestorePerSecond) && Positive(Helper.IdleNapAfter) &&
				Finite(Helper.WakeEnergyAbove) && Helper.WakeEnergyAbove > 0 && Helper.WakeEnergyAbove <= Helper.EnergyMax, "Invalid helper rules.");
			Require(Helper.ActionSeconds != null && Helper.EnergyCost != null, "Missing action rules.");
			// "drop" and "eat" need a duration but are absent from the energy cost list.
			foreach (string id in new[] { "plow", "plant", "water", "harvest", "clear", "weed", "drop", "eat", "fell", "removeStump", "quarry", "collectLog", "plantTree" })
			{
				double seconds;
				Require(Helper.ActionSeconds.TryGetValue(id, out seconds) && Positive(seconds), "Missing action duration: " + id);
			}
			foreach (string id in new[] { "plow", "plant", "water", "harvest", "clear", "weed", "fell", "removeStump", "quarry", "collectLog", "plantTree" })
			{
				double cost;
				Require(Helper.EnergyCost.TryGetValue(id, out cost) && Finite(cost) && cost >= 0, "Missing action cost: " + id);
			}
			BuildingRules.Validate(this);
			Require(Animals != null, "Missing animal rules."); Animals.Validate(this);
			Require(Objectives != null && Objectives.Count > 0 && Objectives.All(o => o != null && !string.IsNullOrWhiteSpace(o.Id)), "Missing objectives.");
			Require(Objectives.Select(o => o.Id).Distinct(StringComparer.Ordinal).Count() == Objectives.Count, "Duplicate objective id.");
			// Objectives are checked in list order, and a crop may be required only if it is a
			// starting crop or an earlier reward unlocked it. With start crops ["wheat"], an
			// objective can require "corn" only after one that unlocks corn.
			var available = new HashSet<string>(Start.Crops, StringComparer.Ordinal);
			foreach (ObjectiveRules objective in Objectives)
			{
				Require(!string.IsNullOrWhiteSpace(objective.Title) && objective.Require != null && objective.Require.Count > 0 && objective.Reward != null, "Invalid objective.");
				foreach (KeyValuePair<string, int> requirement in objective.Require)
					Require(Item(requirement.Key) != null && requirement.Value > 0 && (Crop(requirement.Key) == null || available.Contains(requirement.Key)), "Unknown or unreachable objective crop: " + requirement.Key);
				Require(objective.Reward.Coins >= 0 && objective.Reward.AddHelper >= 0 && objective.Reward.UnlockSeeds >= 0 && (objective.Reward.UnlockCrop == null || Crop(objective.Reward.UnlockCrop) != null), "Invalid objective reward: " + objective.Id);
				if (objective.Reward.UnlockCrop != null) available.Add(objective.Reward.UnlockCrop);
			}
		}
	}
}
