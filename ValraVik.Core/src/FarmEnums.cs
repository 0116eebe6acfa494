using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ValraVik.Core {
/// <summary>
/// without a converter, Json.NET writes enums like this as numbers, so inserting or reordering
/// members shifts stored meanings.
/// </summary>
public enum Activity { Idle, Walk, Run, Plow, Plant, Water, Harvest, Carry, Drop, Eat, Sleep, Clear, Weed, Lifted, Dropped, Fell, Quarry, CarryLog, Hammer, Cook, CarryPot, EatTable, Fight, KoFall, Ko, Paint, Feed, CollectEggs, Milk, CarryHen, Lead, CarryMeat, CarryJar, Shear, Pounce, Shoo, Point, MigrateHide }
public enum AnimalActivity { Idle, Walk, Eat, Sleep, Graze, Peck, Led, Carried, Goodbye, Inside }
public enum AvatarOrderKind { Clear, Weed, Plow, Plant, Water, Harvest, GoTo, VisitCat, Claim, Uproot, Fell, RemoveStump, Quarry, Build, Paint, Cook, FillFeeder, RoundUp, Demolish, CollectLogs, RemovePlot, RemovePath, PlantTree, RemoveField }
public enum BuildingStage { Build0, Build1, Done }
/// <summary>
/// StringEnumConverter stores member names, so renaming breaks saved data while reordering does
/// not.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))] public enum CatBodyClock { EarlyBird, DayCat, NightOwl }
[JsonConverter(typeof(StringEnumConverter))] public enum CatDrive { Lazy, Normal, Proactive }
/// <summary>
/// explicit values with gaps, so the numbers stay fixed when members are added or removed.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))] public enum CatJob { None = 0, Farmer = 1, Woodcutter = 4, Carrier = 5, Builder = 6, Cook = 7, Rancher = 8 }
[JsonConverter(typeof(StringEnumConverter))] public enum CatTrait { Lazy, Diligent, Glutton, Playful, Grumpy, Social, Curious, Clumsy, None }
/// <summary>
/// Trade is the only kind validation allows on a second leg.
/// </summary>
public enum ColonyJourneyKind { Trade, Return, Leave }
public enum CrowPhase { Glide, Landed, Startle, Fly }
public enum DayPhase { Dawn, Day, Dusk, Night }
public enum FarmTool { None, Fell, Harvest, Build, Sow, Weed, Plow }
public enum HelperFocus { Any, Water, Harvest, Plant }
public enum HelperIdleReason { None, NoWork, NoWorkForJob, OffDuty, Tired, NoSeeds, MaterialsShort, Unreachable, NoFood }
public enum HelperPhase {
	Free, ToCell, Action, ToStorage, Drop, ToHouse, Eat, Rest, OrderWalk, Reaction,
	BuildingPickup, BuildingSite, BuildingWork, BrainWalk, ToSleepSpot, OutsideRest, ToShelter, ShelterWait, ToWarm, ToIngredients,
	ToCampfire, Cooking, ToTable, ToSeat, EatTable, Fighting, Watching, KnockedOut, ToCare, Caring,
	Talking, ToFeedStore, ToPenFeeder, Feeding, ToProduct, Collecting, ToAnimal, Leading, AtAhumadero, InsideAhumadero,
	LeavingAhumadero, ToGate, OpenGate, EnterGate, ToExitGate, ExitGate, LeadClearGate, CloseGate, ToLooseAnimal, RoundUpToGate,
	RoundUpInside, Meeting, Chatting, CompostPickup, StationPickup, StationSupply, ServingPickup, ToFishing, Fishing
}
/// <summary>
/// validation needs all four sides present, one islet each.
/// </summary>
public enum IsletSide { East, West, NorthEast, NorthWest }
/// <summary>
/// Free must stay 0, because validation compares an unbridged islet's state with 0.
/// </summary>
public enum IsletStatus { Free, Bridged, Colony }
/// <summary>
/// a Wild cell made Clear counts towards ClaimedCount in the showcase.
/// </summary>
public enum Land { Wild, Claimed, Clear, Built }
public enum LandSide { West, East, South, North }
public enum MerchantPhase { Arriving, Open, Leaving }
[JsonConverter(typeof(StringEnumConverter))] public enum NeuronLayer { Idle, Growth, Cognitive, Survival, Immediate }
public enum ResourceKind { Tree, Quarry }
public enum Season { Spring, Summer, Autumn, Winter }
public enum Soil { Untilled, Tilled }
public enum TaskType { Plow, Plant, Water, Harvest, Clear, Weed, Uproot, Fell, RemoveStump, Quarry, CollectLog, DeliverBuilding, Build, Repair, Paint, Bridge, PlantTree, Fertilise, SupplyCompost, CollectCompost, CollectHoney, RunStation, CollectStation, RemovePlot, RemovePath }
public enum TutorialArrowTarget { None, Beds, SeedCard, Storage, Tree, RockPile, Campfire, HiringSign, DesktopButton }
public enum WeatherKind { Clear, Cloudy, Rain, Storm, Snow }
[JsonConverter(typeof(StringEnumConverter))] public enum WorkCategory { None, Farmer, Harvest, Weed, Wood, Carry, Build }
[JsonConverter(typeof(StringEnumConverter))] public enum WorkGroup { Harvest, Kitchen, Animals, Haul, Build, Water, Plant, Weed, Forestry }
public enum WorkMode { Normal, Relax, Exploit }
public enum ZoneKind { Sow, Fell, ClearWeed, Harvest, Quarry, Plow }
}
