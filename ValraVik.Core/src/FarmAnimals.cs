using System;
using System.Collections.Generic;
using System.Linq;
namespace ValraVik.Core{
public static class FarmAnimals{
 public const float FrontBand=1.2f;
 public static bool Building(string type)=>type=="coop"||type=="sty"||type=="cow_pen"||type=="ahumadero"||type=="duck_house"||type=="quail_hutch"||type=="sheep_shed";
 public static bool IsBird(string species)=>species=="hen"||species=="duck"||species=="quail";
 public static Activity ProductActivity(string species)=>species=="cow"?Activity.Milk:species=="sheep"?Activity.Shear:Activity.CollectEggs;
 public static bool Finished(BuildingState b,string type)=>b!=null&&b.Type==type&&b.Stage==BuildingStage.Done;
 /// <summary>
 /// Width 4 gives cells {1,2}. Width 3 gives {1}.
 /// </summary>
 public static int[] GateCells(BuildingRules rule,int width)=>width%2==0?new[]{width/2-1,width/2}:new[]{width/2};
 public static Vec2 GatePoint(BuildingState pen)=>pen.Origin+new Vec2((PenWidth(pen)-1)*0.5f,-.85f);
 public static Vec2 GateInside(BuildingState pen)=>pen.Origin+new Vec2((PenWidth(pen)-1)*0.5f,-.15f);
 /// <summary>
 /// Folds the 64-bit slot into 32 bits, then divides by 2^32 to get a fraction. The same cat, pen
 /// and slot always give the same value.
 /// </summary>
 public static double GateHash(int catId,int penId,long slot)=>ForestStartLayout.CellSeed(catId*7919^penId*104729^4674629,unchecked((int)(slot^slot>>32)))/4294967296.0;
 public static bool ForgetsGate(AnimalRules rules,CatDrive drive,int catId,int penId,long slot)=>GateHash(catId,penId,slot)<rules.ForgetGate[drive];
 public static int LooseCount(FarmState s,FarmRules r,BuildingState pen)=>!r.AnimalsEnabled||pen==null||pen.Stage!=BuildingStage.Done||r.Animals.ForPen(pen.Type)==null?0:s.Animals.Count(a=>a.PenId==pen.Id&&a.Loose);
 public static bool OnLand(FarmState s,Vec2 p)=>FiniteVector(p)&&p.X>=0&&p.Y>=0&&p.X<=s.Width-1&&p.Y<=s.Height-1;
 /// <summary>
 /// Cells are centred on whole coordinates, so the pen spans Origin-0.5 to Origin+size-0.5.
 /// </summary>
 public static bool InPen(FarmRules r,BuildingState pen,Vec2 p)=>p.X>=pen.Origin.X-.5f&&p.X<=pen.Origin.X+r.Building(pen.Type).Width(pen.Rotation)-.5f&&p.Y>=pen.Origin.Y-.5f&&p.Y<=pen.Origin.Y+r.Building(pen.Type).Height(pen.Rotation)-.5f;
 public static Vec2 Feeder(BuildingState b)=>b.Origin+new Vec2(PenWidth(b)-1.1f,0.35f);
 static int PenWidth(BuildingState b)=>b.Type=="cow_pen"?4:3;
 public static Vec2 FeedSpot(BuildingState b)=>Feeder(b)-new Vec2(.55f,0);
 /// <summary>
 /// Math.Max keeps the nest off the near edge in pens less than 1.4 tall.
 /// </summary>
 public static Vec2 Nest(FarmRules r,BuildingState b)=>b.Origin+new Vec2((r.Building(b.Type).Width(b.Rotation)-1)*.5f+.2f,Math.Max(0,r.Building(b.Type).Height(b.Rotation)-1.4f));
 public static Vec2 MilkSpot(AnimalState cow)=>cow.Position-new Vec2(.55f,0);
 public static Vec2 GoodbyeSpot(FarmRules r,BuildingState b)=>Entry(r,b)-new Vec2(.6f,0);
 public static Vec2 SleepPoint(FarmRules r,BuildingState b)=>b.Origin+new Vec2((r.Building(b.Type).Width(b.Rotation)-1)*.5f,r.Building(b.Type).Height(b.Rotation)-1);
 static float SleepWidth(AnimalState a)=>a.Species=="hen"?(a.Adult?.5f:.32f):a.Species=="duck"?(a.Adult?.55f:.35f):a.Species=="quail"?(a.Adult?.4f:.28f):a.Species=="pig"?(a.Adult?.95f:.55f):a.Species=="sheep"?(a.Adult?1:.65f):(a.Adult?FrontBand:.75f);
 static float ShedCells(string pen)=>pen=="coop"||pen=="duck_house"||pen=="quail_hutch"?1.6f:pen=="sty"||pen=="sheep_shed"?2.3f:3.2f;
 static float RowStep(string pen)=>pen=="coop"||pen=="duck_house"||pen=="quail_hutch"?.3f:pen=="sty"||pen=="sheep_shed"?.5f:.6f;
 public static void SleepPlaces(FarmState s,FarmRules r,BuildingState pen,Dictionary<int,Vec2> places){
  // Adults go first and ties are broken by id, so the layout is the same on every call and adults
  // get the back rows.
  var residents=s.Animals.Where(a=>a.PenId==pen.Id&&!a.Loose).OrderByDescending(a=>a.Adult).ThenBy(a=>a.Id).ToList();
  var rule=r.Building(pen.Type);int w=rule.Width(pen.Rotation),h=rule.Height(pen.Rotation);
  float center=pen.Origin.X+(w-1)*.5f,backY=pen.Origin.Y+h-1.1f,left=pen.Origin.X-.3f,right=pen.Origin.X+w-.7f;
  var feeder=Feeder(pen);int next=0;bool atWall=false;
  for(int row=0;next<residents.Count&&!atWall;row++){
   float y=backY-row*RowStep(pen.Type);
   if(y<=pen.Origin.Y+.05f){
    // At the front wall, stop if the previous row is already within 0.8 of a row step from it.
    // Otherwise one last row goes on the wall itself.
    if(row>0&&backY-(row-1)*RowStep(pen.Type)-pen.Origin.Y<RowStep(pen.Type)*.8f)break;
    y=pen.Origin.Y;atWall=true;
   }
   // Only the back row is narrowed to the shed's width. Later rows span the whole pen.
   float half=row==0?ShedCells(pen.Type)*.5f:(right-left)*.5f;
   var shelves=new List<(float,float)>{(Math.Max(left,center-half),Math.Min(right,center+half))};
   float fromFeeder=y-feeder.Y;
   // A row level with the feeder is split, leaving 0.6 clear on each side of the feeder.
   if(fromFeeder>-.3f&&fromFeeder<.55f){var(s1,e1)=shelves[0];shelves.Clear();
    if(feeder.X-.6f>s1)shelves.Add((s1,Math.Min(e1,feeder.X-.6f)));
    if(feeder.X+.6f<e1)shelves.Add((Math.Max(s1,feeder.X+.6f),e1));
   }
   foreach(var(sx,ex)in shelves){
    if(InFrontBand(pen,y)){next=BetweenPosts(residents,next,pen,w,sx,ex,y,places);continue;}
    // Fills the row greedily in resident order, then centres it. The 0.001 absorbs float rounding.
    int start=next;float width=0;while(next<residents.Count&&width+SleepWidth(residents[next])<=ex-sx+.001f)width+=SleepWidth(residents[next++]);
    float x=(sx+ex)*.5f-width*.5f;
    for(int i=start;i<next;i++){float sw=SleepWidth(residents[i]);places[residents[i].Id]=Inside(pen,w,h,new Vec2(x+sw*.5f,y));x+=sw;}
   }
  }
  // Residents left over are lined up along the front wall in 0.3 steps, clamped inside the pen.
  for(int i=next;i<residents.Count;i++)places[residents[i].Id]=Inside(pen,w,h,new Vec2(center+(i-next)*.3f-.3f,pen.Origin.Y-0f));
 }
 /// <summary>
 /// The band runs 1.2 deep from the pen's near edge.
 /// </summary>
 public static bool InFrontBand(BuildingState pen,float y)=>y<pen.Origin.Y-.5f+FrontBand;
 /// <summary>
 /// Posts stand at whole-number offsets from the pen's left edge.
 /// </summary>
 public static float PostGap(BuildingState pen,float x){var gap=x-(pen.Origin.X-.5f);return Math.Abs(gap-(float)Math.Round(gap));}
 static int BetweenPosts(List<AnimalState> residents,int next,BuildingState pen,int w,float a,float b,float y,Dictionary<int,Vec2> places){
  float x=a;float posts=pen.Origin.X-.5f;
  while(next<residents.Count){
   float sw=SleepWidth(residents[next]);
   float centre=Math.Max(x+sw*.5f,pen.Origin.X);
   float gap=centre-posts-(float)Math.Floor(centre-posts);
   // A centre within 0.2 after a post moves to 0.2 after it, and one within 0.2 before the next
   // post moves to 0.2 past that post. For example, a gap of 0.9 adds 1.2-0.9=0.3.
   if(gap<.2f)centre+=.2f-gap;else if(gap>.8f)centre+=FrontBand-gap;
   if(centre>Math.Min(pen.Origin.X+w-1,b-sw*.5f+.05f))break;
   places[residents[next++].Id]=new Vec2(centre,y);x=centre+sw*.5f;
  }
  return next;
 }
 static Vec2 Inside(BuildingState pen,int w,int h,Vec2 p)=>new Vec2(Math.Max(pen.Origin.X,Math.Min(pen.Origin.X+w-1,p.X)),Math.Max(pen.Origin.Y,Math.Min(pen.Origin.Y+h-1,p.Y)));
 /// <summary>
 /// Clamped to 0 so the point stays on land for pens on the Y=0 edge.
 /// </summary>
 public static Vec2 Entry(FarmRules r,BuildingState b)=>new Vec2(b.Origin.X,Math.Max(0,b.Origin.Y-.75f));
 public static Vec2 Exit(FarmRules r,BuildingState b)=>new Vec2(b.Origin.X+.8f,Math.Max(0,b.Origin.Y-.75f));
 /// <summary>
 /// Young animals count too, up to 1.5 times capacity. For example, capacity 4 allows 6 in total.
 /// </summary>
 public static bool Room(FarmState s,FarmRules r,BuildingState pen,int additional=1)=>pen.Stage==BuildingStage.Done&&s.Animals.Count(a=>a.PenId==pen.Id)+additional<=r.Building(pen.Type).Capacity*1.5;
 /// <summary>
 /// Spare places are truncated per pen. For example, capacity 3 allows 4 animals, not 4.5.
 /// </summary>
 public static int PurchaseRoom(FarmState s,FarmRules r,AnimalSpeciesRules species)=>s.Buildings.Where(b=>Finished(b,species.Pen)).Sum(b=>Math.Max(0,(int)(r.Building(b.Type).Capacity*1.5)-s.Animals.Count(a=>a.PenId==b.Id)));
 public static bool Fed(AnimalState a,FarmRules r)=>a.Hunger>r.Animals.FedAbove;
 /// <summary>
 /// With an animal id, checks whether another helper has reserved that animal. Without one, checks
 /// for another pen-level chore on the pen.
 /// </summary>
 public static bool Busy(FarmState s,HelperState cat,int pen,int animal=-1)=>s.Helpers.Any(h=>h!=cat&&h.Ranch!=null&&(animal>=0?h.Ranch.AnimalId==animal:h.Ranch.PenId==pen&&h.Ranch.AnimalId<0));
 public static bool Good(FarmRules r,string id)=>r.AnimalsEnabled&&id!=null&&r.Animals.Species.Any(s=>s.Daily?.Item==id||s.Ahumadero.ContainsKey(id));
 public static bool HasFeed(FarmState s,FarmRules r,BuildingState pen)=>r.AnimalsEnabled&&pen!=null&&pen.Stage==BuildingStage.Done&&r.Animals.ForPen(pen.Type) is { } species&&pen.Feed<r.Animals.FeederCapacity&&r.AllItems.Any(i=>species.Eats(r,i.Id)&&s.Inventory[i.Id]>0);
 /// <summary>
 /// An animal that is both ready and queued or loose counts twice.
 /// </summary>
 public static int Demand(FarmState s,FarmRules r)=>r.AnimalsEnabled?s.Buildings.Count(b=>b.Stage==BuildingStage.Done&&r.Animals.ForPen(b.Type)!=null&&b.Feed*2<r.Animals.FeederCapacity&&s.Animals.Any(a=>a.PenId==b.Id))+s.Animals.Count(a=>a.Queued||a.Loose)+s.Animals.Count(a=>a.ProductReady):0;
 /// <summary>
 /// Queued animals are work only once an ahumadero is finished. Feeding is work only for a feeder
 /// under half full with stock to refill it.
 /// </summary>
 public static bool CanRanch(FarmState s,FarmRules r,HelperState cat)=>r.AnimalsEnabled&&cat.Ranch==null&&cat.Carrying==null&&cat.Activity!=Activity.Lifted&&cat.Activity!=Activity.Dropped&&(s.Animals.Any(a=>!Busy(s,cat,a.PenId,a.Id)&&(a.Loose||a.ProductReady||(a.Queued&&s.Buildings.Any(b=>Finished(b,"ahumadero")))))||s.Buildings.Any(b=>b.Feed*2<r.Animals.FeederCapacity&&s.Animals.Any(a=>a.PenId==b.Id)&&!Busy(s,cat,b.Id)&&HasFeed(s,r,b)));
 public static bool AnyWork(FarmState s,FarmRules r)=>r.AnimalsEnabled&&(s.Animals.Any(a=>a.Loose||a.ProductReady||(a.Queued&&s.Buildings.Any(b=>Finished(b,"ahumadero"))))||s.Buildings.Any(b=>b.Feed*2<r.Animals.FeederCapacity&&s.Animals.Any(a=>a.PenId==b.Id)&&HasFeed(s,r,b)));
 internal static void Restore(FarmState s,HelperState h){if(h.Ranch==null)return;h.Phase=h.Ranch.Phase;h.PhaseTimer=h.Ranch.Timer;var animal=s.Animals.Find(a=>a.Id==h.Ranch.AnimalId);
  // Phases that read animal.Species need the chore's animal to exist.
  h.Activity=h.Phase switch{HelperPhase.ToFeedStore=>Activity.Walk,HelperPhase.ToPenFeeder=>Activity.Carry,HelperPhase.Feeding=>Activity.Feed,HelperPhase.ToProduct=>Activity.Walk,HelperPhase.Collecting=>ProductActivity(animal.Species),HelperPhase.ToAnimal=>Activity.Walk,HelperPhase.Leading=>IsBird(animal.Species)?Activity.CarryHen:Activity.Lead,HelperPhase.ToGate=>h.Ranch.Feed.Count>0?Activity.Carry:Activity.Walk,HelperPhase.EnterGate=>h.Ranch.RoundUp?IsBird(animal.Species)?Activity.CarryHen:Activity.Lead:h.Ranch.Feed.Count>0?Activity.Carry:Activity.Walk,HelperPhase.ToExitGate=>h.Ranch.ResumePhase==HelperPhase.Leading?IsBird(animal.Species)?Activity.CarryHen:Activity.Lead:Activity.Walk,HelperPhase.ExitGate=>h.Ranch.ResumePhase==HelperPhase.Leading?IsBird(animal.Species)?Activity.CarryHen:Activity.Lead:Activity.Walk,HelperPhase.LeadClearGate=>IsBird(animal.Species)?Activity.CarryHen:Activity.Lead,HelperPhase.ToLooseAnimal=>Activity.Walk,HelperPhase.RoundUpToGate=>IsBird(animal.Species)?Activity.CarryHen:Activity.Lead,HelperPhase.RoundUpInside=>IsBird(animal.Species)?Activity.CarryHen:Activity.Lead,HelperPhase.LeavingAhumadero=>ProductCarry(h),_=>Activity.Idle};
 }
 /// <summary>
 /// Pork fat and milk are carried as jars. Everything else is carried as meat.
 /// </summary>
 internal static Activity ProductCarry(HelperState h)=>h.Carrying?.CropId=="pork_fat"||h.Carrying?.CropId=="milk"?Activity.CarryJar:Activity.CarryMeat;
 internal static bool FiniteVector(Vec2 v)=>FarmRules.Finite(v.X)&&FarmRules.Finite(v.Y);
 internal static void Validate(FarmState s,FarmRules r){
  FarmRules.Require(s.Animals!=null&&s.NextAnimalId>0&&s.Animals.All(a=>a!=null)&&s.Animals.Select(a=>a.Id).Distinct().Count()==s.Animals.Count,"Invalid animals.");
  foreach(var a in s.Animals){var species=r.Animals.Find(a.Species);var pen=s.Buildings.Find(b=>b.Id==a.PenId);
   // Facing must be a unit vector. Day fields cannot be later than today. Only adults may be
   // queued or have a product ready.
   FarmRules.Require(species!=null&&a.Species==species.Id&&Finished(pen,species.Pen)&&a.Id>0&&a.Id<s.NextAnimalId&&FarmRules.Finite(a.Born)&&a.Born>=0&&a.Born<=s.SimTime&&FarmRules.Finite(a.Hunger)&&a.Hunger>=0&&a.Hunger<=100&&FiniteVector(a.Position)&&FiniteVector(a.Facing)&&Math.Abs(a.Facing.Length()-1)<.001&&FiniteVector(a.Target)&&Enum.IsDefined(typeof(AnimalActivity),a.Activity)&&FarmRules.Finite(a.ActivityUntil)&&a.ActivityUntil>=0&&a.LastProductDay>=0&&a.LastProductDay<=FarmClock.At(s.SimTime,r).DayIndex&&a.LastBreedDay>=0&&a.LastBreedDay<=FarmClock.At(s.SimTime,r).DayIndex&&(a.Carer==-1||s.Helpers.Concat(s.Colonies.SelectMany(c=>c.Cats)).Any(h=>h.Id==a.Carer))&&!(a.Queued&&!a.Adult)&&!(a.ProductReady&&species.Daily==null)&&!(a.ProductReady&&!a.Adult),"Invalid animal state.");
   // Depends on enum order: every activity from Led onward counts as held.
   bool held=a.Activity>=AnimalActivity.Led;
   var leaving=a.EscapePhase>0&&a.EscapePhase<=3&&Math.Abs(a.Position.X-GatePoint(pen).X)<.001f&&a.Position.Y>=GatePoint(pen).Y&&a.Position.Y<=pen.Origin.Y;
   FarmRules.Require(a.EscapePhase>=0&&a.EscapePhase<=3&&a.CropCell>=-1&&a.CropCell<s.Cells.Count&&a.LastCropVisit>=-1&&a.LastCropVisit<s.Cells.Count&&a.LastCropMessageDay>=-1&&a.WanderPath!=null&&a.WanderPath.Count<=4096&&a.WanderPath.All(p=>OnLand(s,p)),"Invalid loose animal route.");
   // Loose animals must be on land. Held ones must be reserved by a feed-site or round-up chore.
   // Others must be inside the pen or on the gate column while escaping.
   FarmRules.Require(a.Loose?OnLand(s,a.Position):held?s.Helpers.Any(h=>h.Ranch?.AnimalId==a.Id&&(h.Ranch.SiteId>0||h.Ranch.RoundUp)):leaving||InPen(r,pen,a.Position),"Animal outside its pen.");
  }
  // The adult total per species across all pens is capped at one pen's capacity.
  foreach(var species in r.Animals.Species)FarmRules.Require(s.Animals.Count(a=>a.Species==species.Id&&a.Adult)<=r.Building(species.Pen).Capacity,"Too many adult animals.");
  // Only finished pen buildings may hold feed. A pen may hold its capacity in adults and 1.5 times
  // its capacity in animals overall.
  foreach(var b in s.Buildings){var pen=r.Animals.ForPen(b.Type)!=null;FarmRules.Require(b.Feed>=0&&b.Feed<=r.Animals.FeederCapacity&&(pen&&b.Stage==BuildingStage.Done||b.Feed==0)&&(!pen||s.Animals.Count(a=>a.PenId==b.Id&&a.Adult)<=r.Building(b.Type).Capacity&&s.Animals.Count(a=>a.PenId==b.Id)<=r.Building(b.Type).Capacity*1.5),"Invalid pen capacity or feed.");}
  var reserved=new HashSet<int>();var roundUps=new HashSet<int>();foreach(var h in s.Helpers){
   FarmRules.Require(FarmRules.Finite(h.GoodbyeSadSeconds)&&h.GoodbyeSadSeconds>=0,"Invalid goodbye reaction.");
   var chore=h.Ranch;if(chore==null)continue;
   var pen=s.Buildings.Find(b=>b.Id==chore.PenId);var species=r.Animals.ForPen(pen?.Type);
   // Depends on enum order: every gate leg, from ToGate to CloseGate, is an escort.
   bool escort=chore.Phase>=HelperPhase.ToGate&&chore.Phase<=HelperPhase.CloseGate;
   bool roundUp=chore.RoundUp&&(chore.Phase==HelperPhase.ToLooseAnimal||chore.Phase==HelperPhase.RoundUpToGate||chore.Phase==HelperPhase.RoundUpInside);
   bool placing=chore.AnimalId==-1&&chore.SiteId==-1&&!chore.RoundUp;
   bool product=chore.AnimalId>0&&chore.SiteId==-1&&!chore.RoundUp;
   bool feed=chore.SiteId>0;
   bool phaseOk=escort||roundUp||(placing&&chore.Phase>=HelperPhase.ToFeedStore&&chore.Phase<=HelperPhase.Feeding)||(product&&(chore.Phase==HelperPhase.ToProduct||chore.Phase==HelperPhase.Collecting))||(feed&&chore.Phase>=HelperPhase.ToAnimal&&chore.Phase<=HelperPhase.LeavingAhumadero);
   // Only pen-feeding chores may carry feed. A carried item is allowed only while leaving the
   // ahumadero or on a completed product escort.
   FarmRules.Require(species!=null&&pen.Stage==BuildingStage.Done&&phaseOk&&FarmRules.Finite(chore.Timer)&&chore.Timer>=0&&chore.Feed!=null&&chore.Feed.All(p=>species.Eats(r,p.Key)&&p.Value>0)&&chore.Feed.Values.Sum(v=>(long)v)<=r.Animals.FeedPerTrip&&(placing||chore.Feed.Count==0)&&(chore.Feed.Count==0||chore.Phase!=HelperPhase.ToFeedStore)&&chore.Trail!=null&&chore.Trail.Count<=4096&&chore.Trail.All(FiniteVector)&&(h.Carrying==null||chore.Phase==HelperPhase.LeavingAhumadero||product&&chore.Completed&&escort),"Invalid ranch chore.");
   // Pen-feeding chores add their pen to roundUps, so each pen has at most one. Every other chore
   // except leaving the ahumadero reserves its animal id, so no animal is claimed twice.
   FarmRules.Require(placing?chore.AnimalId==-1&&chore.SiteId==-1&&roundUps.Add(chore.PenId):chore.Phase==HelperPhase.LeavingAhumadero?chore.AnimalId==-1:reserved.Add(chore.AnimalId)&&s.Animals.Any(a=>a.Id==chore.AnimalId&&a.PenId==chore.PenId&&(chore.RoundUp?a.Loose||chore.Completed:product?a.ProductReady||chore.Completed:a.Queued)),"Invalid ranch reservation.");
   FarmRules.Require(!feed||s.Buildings.Any(b=>b.Id==chore.SiteId&&Finished(b,"ahumadero")),"Missing Ahumadero.");
  }
 }
}
}
