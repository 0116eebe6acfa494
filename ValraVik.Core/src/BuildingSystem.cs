using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraVik.Core {
public sealed class BuildingSystem {
FarmSimulation sim;
public BuildingState? PlacePond(string type,int x,int y,BuildingState? previous=null){
// The int.MaxValue guard keeps the id increment below from overflowing.
if(!FarmPonds.CanPlace(this,type,x,y,previous)||!CanAfford(type)||State.Coins<Rules.Building(type).CoinCost||State.NextBuildingId==int.MaxValue)return null;
var rule=Rules.Building(type);
var b=new BuildingState{Id=State.NextBuildingId++,Type=type,Origin=new(x,y),FootprintW=rule.Footprint.W,FootprintH=rule.Footprint.H,CoinPaid=rule.CoinCost};
if(previous is not null)b.PondReplaced.Add(previous);
// A large pond also absorbs finished path tiles in column x+3, rows y to y+2. They are kept in
// PondReplaced so RestorePond can put them back.
if(type=="pond_large")b.PondReplaced.AddRange(State.Buildings.Where(old=>old.Type=="path"&&old.Stage==BuildingStage.Done&&old.Origin.X==x+3&&old.Origin.Y>=y&&old.Origin.Y<y+3));
foreach(var removed in b.PondReplaced){
sim.StopPondFishing(removed.Id);
State.Buildings.Remove(removed);
foreach(var cell in Cells(removed)){State.Cells[cell].BuildingId=null;State.Cells[cell].Path=false;}
}
// Every cost key must start in Delivered, because MaterialsReady and CanAfford index it directly.
// CoinPaid is refunded by Cancel.
foreach(var cost in rule.Costs)b.Delivered.Add(cost.Key,0);State.Coins-=b.CoinPaid;
State.Buildings.Add(b);
foreach(var cell in Cells(b)){var c=State.Cells[cell];c.BuildingId=b.Id;c.Path=false;c.Soil=Soil.Untilled;c.Weeds=false;c.WeedTimer=0;}
foreach(var lot in FarmPonds.Lots(Rules,type,x,y)){if(!State.Lots.TryGetValue(lot,out var state))State.Lots[lot]=state=new();state.Open=true;}
State.RecentlyCleared.Remove(Anchor(b));
sim.RebuildNavigation();sim.EvictFromFootprint(b);return b;
}
void RestorePond(BuildingState b){foreach(var cell in Cells(b))State.Cells[cell].Path=false;
foreach(var lot in FarmPonds.Lots(Rules,b.Type,(int)b.Origin.X,(int)b.Origin.Y))if(State.Lots.TryGetValue(lot,out var state))state.Open=false;
foreach(var old in b.PondReplaced){State.Buildings.Add(old);foreach(var cell in Cells(old)){State.Cells[cell].BuildingId=old.Id;State.Cells[cell].Path=old.Type=="path";}
// Indexes Lots directly, so it relies on the old pond's lots still being present from its own
// placement.
if(FarmPonds.Is(old.Type))foreach(var lot in FarmPonds.Lots(Rules,old.Type,(int)old.Origin.X,(int)old.Origin.Y))State.Lots[lot].Open=true;}
}
public FarmState State => sim.State;
public FarmRules Rules => sim.Rules;
public IBuildingPlanner Planner { get; set; } = new FarmBrain();
public BuildingSystem(FarmSimulation simulation) => sim = simulation;
internal void Emit(string kind,string text,string? cropId=null,int count=0)=>sim.Emit(kind,text,-1,cropId,count);
internal bool BuyAnimal(string species)=>sim.BuyAnimal(species);
internal (int Count,long Coins) SellSurplus()=>FarmBrainMarket.Sell(sim);
public static bool IsCampfireLit(BuildingState building,FarmState state,FarmRules rules){
var clock=FarmClock.At(state.SimTime,rules);
// A helper cooking here lights the fire at any time of day. Otherwise it is lit only at dusk or
// night with a helper nearby.
bool cooking=building.Type=="campfire"&&building.Stage==BuildingStage.Done&&state.Helpers.Any(h=>h.Phase==HelperPhase.Cooking&&h.CookSite==building.Id);
if(cooking)return true;
if(building.Type!="campfire"||building.Stage!=BuildingStage.Done||(clock.Phase is not(DayPhase.Dusk or DayPhase.Night)))return false;
// The radius is 2 divided by CellSize; a CellSize of 0.5 gives 4.
foreach(var helper in state.Helpers)if(helper.Activity!=Activity.Lifted&&Vec2.Distance(helper.Position,building.Origin)<=2f/rules.Grid.CellSize)return true;
return false;
}
public BuildingState? Find(int id)=>State.Buildings.FirstOrDefault(b=>b.Id==id);
public BuildingState? At(int cell){if(cell<0||cell>=State.Cells.Count||State.Cells[cell].BuildingId is not int id)return null;return Find(id);}
/// <summary>
/// The origin's row-major index. With Width 40, origin (3,2) gives 83.
/// </summary>
public int Anchor(BuildingState b)=>(int)b.Origin.Y*State.Width+(int)b.Origin.X;
public IEnumerable<int> Cells(BuildingState b){for(int y=0;y<b.Height(Rules);y++)for(int x=0;x<b.Width(Rules);x++)yield return((int)b.Origin.Y+y)*State.Width+(int)b.Origin.X+x;}
public bool CanPlace(string type,int x,int y,int rotation=0,bool player=false){
if(FarmPonds.Is(type))return rotation==0&&FarmPonds.CanPlace(this,type,x,y);
var rule=Rules.Building(type);
bool animal=FarmAnimals.Building(type);
if(rule is null||!((animal?Rules.AnimalsEnabled:rule.Enabled)&&rotation is 0 or 90))return false;bool segment=FarmFence.Segment(type);if(animal&&rotation!=0)return false;
int w=rule.Width(rotation),h=rule.Height(rotation);if(!State.InBounds(x,y)||!State.InBounds(x+w-1,y+h-1))return false;
// Huts need home ground one row above their horizontal centre. For x=10, w=3 that is (11, y-1).
if(type=="hut"&&!sim.HomeGround(new Vec2(x+(w-1)*.5f,y-1)))return false;
// The box is shrunk just inside the footprint so neighbours are not touched. For x=5, w=2 it spans
// 4.51 to 6.49.
if(sim.BuildingFootprintBlocked(x-.49f,y-.49f,x+w-.51f,y+h-.51f))return false;
for(int row=y;row<y+h;row++)for(int column=x;column<x+w;column++){
var c=State.Cells[row*State.Width+column];if(FarmPonds.Reserved(State,Rules,column,row))return false;
// A gate may sit on a path cell, but only if that cell has no building or holds a finished path.
var existing=At(row*State.Width+column);bool gateOnPath=type=="fence_gate"&&c.Path&&(existing is null||existing.Type=="path"&&existing.Stage==BuildingStage.Done);
bool clearLand=c.Land==Land.Clear||player&&c.Land==Land.Claimed;
if(!clearLand||(!rule.Surfaces.Contains("clear")&&!rule.Surfaces.Contains("cleared")))return false;
// Fence segments skip the weed, plan, claim and pending-order checks. The player also ignores
// weeds and plans.
if(!gateOnPath&&(c.Path||c.BuildingId is not null)||c.Resource is not null||c.GroundLogs!=0||c.Crop is not null||c.Damaged||!segment&&(!player&&(c.Weeds||c.Plan is not null)||c.ClaimedBy!=-1||sim.PendingPlotOrder(row*State.Width+column)is not null))return false;
}
return true;
}
/// <summary>
/// Only the anchor cell is checked against player removals and the cleared cooldown. A NaN cooldown
/// counts as expired.
/// </summary>
public bool BrainCanPlace(string type,int x,int y,int rotation=0)=>PlotPlacementAllowed(type,x,y,rotation)&&!State.PlayerRemoved.Contains(y*State.Width+x)&&(!State.RecentlyCleared.TryGetValue(y*State.Width+x,out double cleared)||!(cleared>State.SimTime))&&CanPlace(type,x,y,rotation);
bool PlotPlacementAllowed(string type,int x,int y,int rotation){
var rule=Rules.Building(type);
if(rule is null)return false;
for(int row=y;row<y+rule.Height(rotation);row++)for(int column=x;column<x+rule.Width(rotation);column++){
var plot=FarmPlotIndex.At(State,column,row);
if(plot is null)continue;
// Inside a plot, only a sprinkler on a non-flower plot or a bee building on a flower plot is
// allowed. It must sit on the centre cell of a plot that is not retiring. For X=4, W=5 that is
// column 6.
if(!(((FarmSprinklers.Is(type)&&!plot.Flower)||(FarmBees.Is(type)&&plot.Flower))&&!plot.Retiring&&column==plot.X+plot.W/2&&row==plot.Y+plot.H/2))return false;
}
return true;
}
public bool NeedsClaim(string type,int x,int y,int rotation=0){
var rule=Rules.Building(type);
if(rule is null)return false;
for(int row=y;row<y+rule.Height(rotation);row++)for(int column=x;column<x+rule.Width(rotation);column++)if(State.InBounds(column,row)&&State.Cells[row*State.Width+column].Land==Land.Wild)return true;
return false;
}
public bool CanAfford(string type){
var r=Rules.Building(type);
if(r is null||!(FarmAnimals.Building(type)?Rules.AnimalsEnabled:r.Enabled))return false;
foreach(var cost in r.Costs){
long inventory=State.Inventory[cost.Key];
// Each unfinished building reserves what it still lacks. Units in transit have already left
// inventory at pickup, so they are not reserved twice. The balance may go negative.
foreach(var active in State.Buildings)if(active.Stage!=BuildingStage.Done&&Rules.Building(active.Type).Costs.TryGetValue(cost.Key,out int need))inventory-=need-active.Delivered[cost.Key]-InTransit(active.Id,cost.Key);
if(inventory<cost.Value)return false;
}
return true;
}
public bool StoneShort(){
long target=(long)Math.Ceiling(Rules.FarmBrain.StoneTarget);
// Like CanAfford, but each building's shortfall is clamped at zero, so oversupply never lowers the
// target.
foreach(var active in State.Buildings)if(active.Stage!=BuildingStage.Done&&Rules.Building(active.Type).Costs.TryGetValue("stone",out int need))target+=Math.Max(0,need-active.Delivered["stone"]-InTransit(active.Id,"stone"));
return State.Inventory["stone"]<target;
}
int InTransit(int id,string material){int n=0;foreach(var h in State.Helpers)foreach(var carrying in FarmCarry.All(h))if(carrying.DestinationBuildingId==id&&carrying.CropId==material)n+=carrying.Count;return n;}
public BuildingState? PlaceBlueprint(string type,int x,int y,int rotation=0,bool player=false){
if(FarmPonds.Is(type))return rotation==0?PlacePond(type,x,y):null;
if(!CanPlace(type,x,y,rotation,player)||State.NextBuildingId==int.MaxValue)return null;
var rule=Rules.Building(type);
if(player)for(int row=y;row<y+rule.Height(rotation);row++)for(int column=x;column<x+rule.Width(rotation);column++){int cell=row*State.Width+column;State.PlayerRemoved.Remove(cell);sim.ClearForBuilding(cell);}
var b=new BuildingState{Id=State.NextBuildingId++,Type=type,Origin=new(x,y),Rotation=rotation,FootprintW=rule.Footprint.W,FootprintH=rule.Footprint.H};
State.RecentlyCleared.Remove(y*State.Width+x);
if(type=="table")b.Plates=new string[Rules.Building(type).Seats];
// The finished path under a gate leaves the building list but is kept as UnderPath. Cancel and
// demolish hand its cells back and re-add it.
if(type=="fence_gate"){b.UnderPath=At(y*State.Width+x);if(b.UnderPath is not null)State.Buildings.Remove(b.UnderPath);}
foreach(var cost in Rules.Building(type).Costs)b.Delivered.Add(cost.Key,0);
State.Buildings.Add(b);
foreach(var cell in Cells(b)){var c=State.Cells[cell];c.BuildingId=b.Id;c.Soil=Soil.Untilled;c.WeedTimer=0;c.Weeds=false;if(FarmFence.Segment(type))c.Plan=null;}
if(FarmFence.Segment(type))sim.ReleaseBuildingWorkers(b);
sim.RebuildNavigation();sim.EvictFromFootprint(b);
return b;
}
/// <summary>
/// Finished buildings can only be cancelled if they are huts.
/// </summary>
public bool Cancel(int id){var b=Find(id);if(b is null||(b.Stage==BuildingStage.Done&&b.Type!="hut"))return false;
sim.ReleaseBuildingWorkers(b);
// Full refund, unlike demolition. The anchor stays off limits to the planner for one day.
foreach(var material in b.Delivered)State.Inventory[material.Key]+=material.Value;State.Coins+=b.CoinPaid;State.RecentlyCleared[Anchor(b)]=State.SimTime+Rules.Day.Seconds;
foreach(var cell in Cells(b)){State.Cells[cell].BuildingId=b.UnderPath?.Id;State.Cells[cell].ClaimedBy=-1;if(b.Type=="path")State.Cells[cell].Path=false;}
// Order matters: the building is removed first, then RestorePond and UnderPath re-add the
// buildings it displaced.
State.Buildings.Remove(b);if(FarmPonds.Is(b.Type))RestorePond(b);if(b.UnderPath is not null)State.Buildings.Add(b.UnderPath);if(FarmSprinklers.Is(b.Type))FarmSprinklers.Removed(State,Rules,b);sim.RebuildNavigation();FarmHomes.Reconcile(State,Rules);sim.CheckFenceDone();return true;
}
public bool CanMove(BuildingState? b)
{
return b is not null&&b.Stage==BuildingStage.Done&&!b.Demolish&&b.MoveTo is null&&!FarmPonds.Is(b.Type)&&!FarmFence.Segment(b.Type)&&b.Type!="path"&&b.Type!="bridge_segment";
}
public bool CanMoveTo(BuildingState b,int x,int y,int rotation)
{
if(b is null||x==(int)b.Origin.X&&y==(int)b.Origin.Y&&rotation==b.Rotation)return false;
var cells=Cells(b).ToList();
// The building's own cells are freed for the check so it does not collide with itself, then handed
// back; player=true lets the target include claimed land.
foreach(int cell in cells)State.Cells[cell].BuildingId=null;
bool ok=CanPlace(b.Type,x,y,rotation,true);
foreach(int cell in cells)State.Cells[cell].BuildingId=b.Id;
return ok;
}
public bool OrderMove(int id,int x,int y,int rotation)
{
var b=Find(id);
if(!CanMove(b)||!CanMoveTo(b!,x,y,rotation))return false;
b!.MoveTo=new(x,y);b.MoveRotation=rotation;b.MoveProgress=0;b.MoveAssembling=false;sim.Emit("move-ordered",FarmText.Format("message.move_ordered",FarmText.Get(BuildingNameKey(b.Type))),-1,null,0);
return true;
}
static string BuildingNameKey(string type)=>"build."+type;
/// <summary>
/// Half the summed stage work, at least 4 seconds. Stages of 6 and 10 give 8; stages of 3 and 2
/// give 4.
/// </summary>
double MoveSeconds(BuildingState b)=>Math.Max(4,Rules.Building(b.Type).Stages.Sum(s=>s.WorkSeconds)*.5);
/// <summary>
/// The first half of MoveSeconds dismantles, then Relocate runs and assembly starts. Progress is
/// not reset, so assembly ends when the total reaches the full MoveSeconds.
/// </summary>
bool WorkMove(BuildingState b,double seconds)
{
b.MoveProgress+=seconds;
if(!b.MoveAssembling)
{
if(b.MoveProgress+1e-8<MoveSeconds(b)*.5)
return false;
Relocate(b);
return true;
}
if(b.MoveProgress+1e-8<MoveSeconds(b))
return false;
b.MoveTo=null;b.MoveProgress=0;b.MoveAssembling=false;sim.Emit("moved",FarmText.Format("message.moved",FarmText.Get(BuildingNameKey(b.Type))),-1,null,0);
return true;
}
void Relocate(BuildingState b)
{
int x=(int)b.MoveTo!.Value.X,y=(int)b.MoveTo.Value.Y;
// The target is checked again because it may have filled since the order. A blocked move is
// dropped.
if(!CanMoveTo(b,x,y,b.MoveRotation))
{
b.MoveTo=null;b.MoveProgress=0;sim.Emit("move-blocked",FarmText.Format("message.move_blocked",FarmText.Get(BuildingNameKey(b.Type))),-1,null,0);
return;
}
sim.ReleaseBuildingWorkers(b);if(FarmSprinklers.Is(b.Type))FarmSprinklers.Removed(State,Rules,b);foreach(int cell in Cells(b))
{
State.Cells[cell].BuildingId=null;State.Cells[cell].ClaimedBy=-1;
}
// The same offset shifts penned animals along with their targets and wander paths.
var delta=new Vec2(x,y)-b.Origin;b.Origin=new(x,y);b.Rotation=b.MoveRotation;
foreach(int cell in Cells(b))
{
var c=State.Cells[cell];c.BuildingId=b.Id;c.Land=Land.Clear;c.Plan=null;c.Soil=Soil.Untilled;c.Weeds=false;c.WeedTimer=0;c.Fallow=false;
State.OwnedCells.Add(cell);
}
b.MoveAssembling=true;if(FarmSprinklers.Is(b.Type))FarmSprinklers.Built(State,Rules,b);
if(FarmBees.Is(b.Type))FarmBees.Built(State,Rules,b);foreach(var animal in State.Animals)if(animal.PenId==b.Id&&!animal.Loose&&(int)animal.Activity<4)
{
animal.Position+=delta;animal.Target+=delta;for(int i=0;i<animal.WanderPath.Count;i++)animal.WanderPath[i]+=delta;
}
sim.KitchenSiteMoved(b);sim.RebuildNavigation();FarmHomes.Reconcile(State,Rules);
}
/// <summary>
/// Pens that still hold animals cannot be demolished.
/// </summary>
public bool CanDemolish(BuildingState? b)=>b is not null&&b.Stage==BuildingStage.Done&&!b.Demolish&&!State.Animals.Any(a=>a.PenId==b.Id);
public bool QueueDemolish(int id){var b=Find(id);if(!CanDemolish(b))return false;sim.ReleaseBuildingWorkers(b!);if(b!.Type=="campfire")sim.KitchenSiteMoved(b);b.Demolish=true;b.Progress=0;if(FarmPonds.Is(b.Type))sim.StopPondFishing(b.Id);return true;}
/// <summary>
/// Demolition takes the first stage's work time. Delivered materials come back halved with integer
/// division, so 5 returns 2. Station stock and output return in full.
/// </summary>
bool WorkDemolish(BuildingState b,double seconds){var rule=Rules.Building(b.Type);b.Progress+=seconds;if(b.Progress+1e-8<rule.Stages[0].WorkSeconds)return false;foreach(var spent in b.Delivered)if(spent.Value>0)State.Inventory[spent.Key]+=spent.Value/2;foreach(var material in b.StationStock)State.Inventory[material.Key]+=material.Value;if(b.StationOutput>0){State.Inventory[b.StationRecipe!]+=b.StationOutput;State.Stats[b.StationRecipe!].Harvested+=b.StationOutput;State.Stats[b.StationRecipe!].Stored+=b.StationOutput;}
State.RecentlyCleared[Anchor(b)]=State.SimTime+Rules.Day.Seconds;foreach(var cell in Cells(b)){State.Cells[cell].BuildingId=b.UnderPath?.Id;State.Cells[cell].ClaimedBy=-1;if(b.Type=="path")State.Cells[cell].Path=false;}State.Buildings.Remove(b);if(FarmPonds.Is(b.Type))RestorePond(b);if(b.UnderPath is not null)State.Buildings.Add(b.UnderPath);if(FarmSprinklers.Is(b.Type))FarmSprinklers.Removed(State,Rules,b);sim.RebuildNavigation();FarmHomes.Reconcile(State,Rules);sim.CheckFenceDone();return true;}
public string? MissingMaterial(BuildingState? b,bool availableOnly=false)
{
if(b is null||b.Stage==BuildingStage.Done)return null;
var rule=Rules.Building(b.Type);
foreach(var needed in rule.Costs)
if(b.Delivered[needed.Key]+InTransit(b.Id,needed.Key)<rule.Required(needed.Key,b.Stage)&&(!availableOnly||State.Inventory[needed.Key]>0))return needed.Key;
return null;
}
public bool MaterialsReady(BuildingState? b){
if(b is null||b.Stage==BuildingStage.Done)return false;
var r=Rules.Building(b.Type);
foreach(var cost in r.Costs)
if(b.Delivered[cost.Key] < r.Required(cost.Key,b.Stage)) return false;return true;
}
public HelperTask? Candidate(int index)
{
var b=At(index);
// Only the anchor cell yields a task, so a multi-cell building offers one task.
if(b is null||index!=Anchor(b))return null;
if(b.Demolish)return new(){ CellIndex=index, Type=TaskType.Build};if(b.MoveTo is not null&&b.Stage==BuildingStage.Done)return new(){ CellIndex=index, Type=TaskType.Build};
if(b.Stage!=BuildingStage.Done)return MaterialsReady(b)?new(){ CellIndex=index, Type=TaskType.Build }:MissingMaterial(b,true) is{} missing? new(){ CellIndex=index, Type=TaskType.DeliverBuilding, CropId=missing}:null;
if(b.Type=="quarry_shed")return StoneShort()?new(){CellIndex=index,Type=TaskType.Quarry}:null;
if(b.Type=="compost_bin"){
if(b.CompostGrade>0)return new(){CellIndex=index,Type=TaskType.CollectCompost};
if(b.CompostOrganics>=Rules.Compost.BatchOrganics||State.Inventory["organics"]<=0)return null;
return new(){CellIndex=index,Type=TaskType.SupplyCompost};
}
if(FarmProducers.Station(b.Type))return b.StationOutput>0?new(){CellIndex=index,Type=TaskType.CollectStation,CropId=b.StationRecipe}:null;
if(FarmBees.Is(b.Type))return FarmBees.HasHoney(b)?new(){CellIndex=index,Type=TaskType.CollectHoney}:null;
return null;
}
public bool Pickup(HelperState h,int id,string material)
{
var b=Find(id);
// A helper must be empty-handed and at storage, and may take only the material currently missing,
// one unit at a time.
if(h.Carrying is not null||b is null||MissingMaterial(b,true)!=material||State.Inventory[material]<=0||Vec2.Distance(h.Position,Rules.Places.Storage.ToVec2())>.01f)return false;
State.Inventory[material]--;h.Carrying=new CarryingState{CropId=material,Count=1,DestinationBuildingId=id};return true;
}
public bool Deliver(HelperState h)
{
var box=h.Carrying;
if(box?.DestinationBuildingId is null)return false;
var b=Find(box.DestinationBuildingId.Value);
if(b is null||b.Stage==BuildingStage.Done||!b.Delivered.ContainsKey(box.CropId)||Vec2.Distance(h.Position,b.Origin)>.01f)return false;
b.Delivered[box.CropId]+=box.Count;h.Carrying=null;FarmCarry.Next(h);return true;
}
public bool Work(int id,double seconds)
{
var b=Find(id);
// Rejects NaN, infinite or negative time.
if(b is null||!FarmRules.Finite(seconds)||seconds<0)return false;
if(b.Demolish)return WorkDemolish(b,seconds);if(b.MoveTo is not null&&b.Stage==BuildingStage.Done)return WorkMove(b,seconds);
if(!MaterialsReady(b))return false;
var r=Rules.Building(b.Type);
b.Progress+=seconds;
// Once a stage completes, Progress resets to zero, so seconds beyond the stage's need are dropped.
if(b.Progress+1e-8<r.Stages[(int)b.Stage].WorkSeconds)return false;
b.Progress=0;b.Stage=(int)b.Stage+1>=r.Stages.Count?BuildingStage.Done:BuildingStage.Build1;
// Path cells speed up walking only once the path is finished.
if(b.Stage==BuildingStage.Done&&b.Type=="path"){foreach(int cell in Cells(b))State.Cells[cell].Path=true;sim.RefreshNavigationSpeeds();}
if(b.Stage==BuildingStage.Done&&b.Type=="hut")sim.HutFinished(b);
if(b.Stage==BuildingStage.Done)FarmTutorial.PenFinished(State,Rules,b);if(b.Stage==BuildingStage.Done&&FarmFence.Segment(b.Type))sim.CheckFenceDone();if(b.Stage==BuildingStage.Done&&FarmSprinklers.Is(b.Type))FarmSprinklers.Built(State,Rules,b);if(b.Stage==BuildingStage.Done&&FarmBees.Is(b.Type))FarmBees.Built(State,Rules,b);
// PondNotes.Add returns true only the first time, so the message is shown once.
if(b.Stage==BuildingStage.Done&&FarmPonds.Is(b.Type)){FarmPonds.Built(State,Rules,b);if(State.PondNotes.Add("pond"))Emit("first-pond",FarmText.Get("message.first_pond"));sim.RebuildNavigation();}
return true;
}
public double SpeedAt(Vec2 position){
// Rounds to the nearest cell, so 2.5 maps to 3 and 2.49 maps to 2. Off-grid positions move at
// speed 1.
int column=(int)Math.Floor(position.X+.5),row=(int)Math.Floor(position.Y+.5);
return State.InBounds(column,row)&&State.Cells[row*State.Width+column].Path?Rules.Helper.PathSpeed:1;
}
internal void RecordWalk(HelperState h,Vec2 before,Vec2 target){
int column=(int)Math.Floor(h.Position.X+.5),row=(int)Math.Floor(h.Position.Y+.5);
// A walk is counted only when the helper enters a new in-bounds cell.
if(column==(int)Math.Floor(before.X+.5)&&row==(int)Math.Floor(before.Y+.5)||!State.InBounds(column,row))return;
bool routine=Vec2.Distance(target,Rules.Places.House.ToVec2())<.01f||Vec2.Distance(target,Rules.Places.Storage.ToVec2())<.01f||h.Task is{Type:TaskType.Plow or TaskType.Plant or TaskType.Water or TaskType.Harvest};
// The count saturates at int.MaxValue instead of wrapping.
var cell=State.Cells[row*State.Width+column];if(routine&&cell.WalkCount<int.MaxValue)cell.WalkCount++;
}
}
}
