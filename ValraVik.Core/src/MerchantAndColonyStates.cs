using Newtonsoft.Json;
using System;
using System.Collections.Generic;
namespace ValraVik.Core
{
 /// <summary>
 /// Round is the last round already processed. Stock is keyed by product id, with seeds under the
 /// "seed:" prefix.
 /// </summary>
 public sealed class MarketSupplyState
 {
  [JsonProperty(Required=Required.Always)]public long Round;
  /// <summary>
  /// Ordinal ordering keeps the key order independent of culture.
  /// </summary>
  [JsonProperty(Required=Required.Always)]public SortedDictionary<string,long> Stock=new SortedDictionary<string,long>(StringComparer.Ordinal);
 }
 public sealed class MerchantRules
 {
  public int EveryDays;public double ArriveHour,LeaveHour,WalkSpeed;public MarketRules Market=new MarketRules();
  internal void Validate()
  {
   // The merchant's visit must fall within one day: 0 <= ArriveHour < LeaveHour <= 24, and
   // EveryDays is at least 1.
   FarmRules.Require(EveryDays>=1&&FarmRules.Finite(ArriveHour)&&FarmRules.Finite(LeaveHour)&&ArriveHour>=0&&ArriveHour<LeaveHour&&LeaveHour<=24&&FarmRules.Finite(WalkSpeed)&&WalkSpeed>0,"Invalid merchant rules.");
   (Market??=new MarketRules()).Validate();
  }
 }
 public sealed class MerchantState
 {
  [JsonProperty(Required=Required.Always)]public MerchantPhase Phase;
  [JsonProperty(Required=Required.Always)]public Vec2 Position,Parked,Entry;
  public long VisitDay;
 }
 public sealed class IsletState
 {
  public int Seed;public IsletSide Side;public IsletStatus State;public Vec2 Rim,Landing,Centre;
 }
 public sealed class BridgeState
 {
  public int Islet,Segments,Built,Wood,WoodUsed,Leader;public double Progress;public bool Paused,Founded;
  public List<int> Group=new List<int>(),Bundled=new List<int>(),Crossed=new List<int>();
  public SortedDictionary<string,int> Bundles=new SortedDictionary<string,int>(StringComparer.Ordinal);
 }
 public sealed class ColonyState
 {
  public int Id,Islet,AppearanceSeed;public string Name;public double Founded;public int Coins,Plots,Huts;public bool Campfire;public string Crop;public double DayProgress;
  public List<HelperState> Cats=new List<HelperState>();public SortedDictionary<string,int> Stock=new SortedDictionary<string,int>(StringComparer.Ordinal);
  public double LastTick=-1;public SortedDictionary<int,double> Wellbeing=new SortedDictionary<int,double>();
  public long TradeDay=-1,ReturnDay=-1;
  public SortedDictionary<string,int> Seeds=new SortedDictionary<string,int>(StringComparer.Ordinal);
  public SortedDictionary<string,double> SeedProgress=new SortedDictionary<string,double>(StringComparer.Ordinal);
 }
}
