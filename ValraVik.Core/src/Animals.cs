using System; using System.Collections.Generic; using System.Linq;

namespace ValraVik.Core
{ public sealed class AnimalRules
  { public bool Enabled;
    public List<AnimalSpeciesRules> Species;
    public int FeederCapacity; public int FeedPerTrip;
    public double FedAbove; public double SadSeconds; public double GoodbyeSeconds; public double InsideSeconds; public double LeadDistance;
    /// <summary>
    /// Matches an adult or a young id, so a young id returns its parent species. Returns null when
    /// Species is null.
    /// </summary>
    public AnimalSpeciesRules Find(string id)=>Species?.Find(s=>s.Id==id||s.Young==id); public AnimalSpeciesRules ForPen(string type)=>Species?.Find(s=>s.Pen==type);
    public List<RecipeRules> Recipes=new List<RecipeRules>();
    public List<ObjectiveRules> Objectives=new List<ObjectiveRules>();
    public List<AchievementRules> Achievements=new List<AchievementRules>();
    public double EscapeChance=.2; public Dictionary<CatDrive,double> ForgetGate=new Dictionary<CatDrive,double>{[CatDrive.Lazy]=.2,[CatDrive.Normal]=.06,[CatDrive.Proactive]=.02};
    internal void Validate(FarmRules r)
    { FarmRules.Require(FarmRules.Finite(EscapeChance)&&EscapeChance>=0&&EscapeChance<=1&&ForgetGate!=null&&Enum.GetValues(typeof(CatDrive)).Cast<CatDrive>().All(d=>ForgetGate.ContainsKey(d)&&FarmRules.Finite(ForgetGate[d])&&ForgetGate[d]>=0&&ForgetGate[d]<=1),"Invalid animal gate chances.");
      // Twelve distinct names across Id and Young means no adult id may equal any young id, so
      // Find can never match two species. Distinct pens keep ForPen to one match.
      FarmRules.Require(Species!=null&&Species.Count==6&&Species.All(s=>s!=null&&!string.IsNullOrWhiteSpace(s.Id)&&!string.IsNullOrWhiteSpace(s.Young))&&Species.SelectMany(s=>new[]{s.Id,s.Young}).Distinct(StringComparer.Ordinal).Count()==12&&Species.Select(s=>s.Pen).Distinct().Count()==6,"Invalid animal species.");
      FarmRules.Require(FeederCapacity>0&&FeedPerTrip>0&&FeedPerTrip<=FeederCapacity&&FarmRules.Finite(FedAbove)&&FedAbove>=0&&FedAbove<100&&new[]{SadSeconds,GoodbyeSeconds,InsideSeconds,LeadDistance}.All(v=>FarmRules.Finite(v)&&v>0),"Invalid animal rules.");
      // The "*crop" feed entry skips the item lookup. Daily is optional, but Ahumadero needs at
      // least one product.
      foreach(AnimalSpeciesRules s in Species){ FarmRules.Require(r.Building(s.Pen)!=null&&r.Building(s.Pen).Capacity>0&&new[]{s.GrowDays,s.BreedDays,s.HungerPerDay,s.EatRestore}.All(v=>FarmRules.Finite(v)&&v>0)&&s.EatRestore<=100&&s.YoungPrice>0&&s.Feed!=null&&s.Feed.Count>0&&s.Feed.Distinct().Count()==s.Feed.Count&&s.Feed.All(f=>f=="*crop"||f!=null&&r.Item(f)!=null)&&(s.Daily==null||(r.Item(s.Daily.Item)!=null&&s.Daily.Count>0))&&s.Ahumadero!=null&&s.Ahumadero.Count>0&&s.Ahumadero.All(p=>r.Item(p.Key)!=null&&p.Value>0),"Invalid animal species: "+s.Id);}
      // Ordinal sort makes the set match exact and order-free.
      FarmRules.Require(Species.Select(s=>s.Id).OrderBy(id=>id,StringComparer.Ordinal).SequenceEqual(new[]{"cow","duck","hen","pig","quail","sheep"}),"Missing animal species.");
  } }
 public sealed class AnimalState
 { public int Id,PenId; public string Species; public bool Adult,Queued,ProductReady; public double Hunger=100,Born; public Vec2 Position,Target,Facing=new Vec2(0,-1); public AnimalActivity Activity; public long LastProductDay,LastBreedDay; public int Carer=-1; public double ActivityUntil; public int CropCell=-1,LastCropVisit=-1; public long LastCropMessageDay=-1; public bool Loose; public int EscapePhase; public List<Vec2> WanderPath=new List<Vec2>(); }
 /// <summary>
 /// An ordinal SortedDictionary keeps Feed iteration order stable.
 /// </summary>
 public sealed class RanchChore
 { public int PenId,AnimalId=-1,SiteId=-1; public HelperPhase Phase; public double Timer,LeadGap=.25; public SortedDictionary<string,int> Feed=new SortedDictionary<string,int>(StringComparer.Ordinal); public List<Vec2> Trail=new List<Vec2>(); public bool Ordered; public bool RoundUp; public bool Completed; public HelperPhase ResumePhase; }
}
