/*
 * Runs the daily life of farm colonies. Tick turns elapsed simulation time into whole days, and
 * each day grows plots, harvests the colony's crop, feeds the cats from edible stock, builds huts
 * and moves each cat's wellbeing toward a target. Found must set up a colony before it is ticked.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraVik.Core {
   public static class FarmColonies {
      public static readonly string[] NameKeys = { "colony.name.clover", "colony.name.willow", "colony.name.honey", "colony.name.moss" };
      /// <summary>
      /// The uint cast keeps negative seeds in range: seed -1 becomes 4294967295, and 4294967295 %
      /// 4 picks index 3.
      /// </summary>
      public static string NameKey(int seed)=>NameKeys[(uint)seed%NameKeys.Length];
      public static string Name(ColonyState c)=>FarmText.Has(c.Name)?FarmText.Get(c.Name):c.Name;
      public static int AnimatedCats(ColonyState c)=>Math.Min(6,c.Cats.Count);
      /// <summary>
      /// Each cat needs a Brain here, since its wellbeing is copied straight into the colony map.
      /// LastTick starts at the current time, so no earlier time is counted.
      /// </summary>
      public static void Found(FarmState s,FarmRules r,ColonyState c){c.Name=NameKey(s.Islets[c.Islet].Seed);c.Crop=r.Start.Crops[0];c.Plots=r.Migration.StartPlots;c.Campfire=true;c.LastTick=s.SimTime;foreach(var cat in c.Cats)c.Wellbeing[cat.Id]=cat.Brain.Wellbeing;}
      /// <summary>
      /// A negative LastTick means it is not yet set. The tiny epsilon lets a day close despite
      /// float drift, and the loop runs one Day per whole day, so a long gap catches up several
      /// days.
      /// </summary>
      public static void Tick(FarmState s,FarmRules r){foreach(var c in s.Colonies){if(c.LastTick<0)c.LastTick=s.SimTime;c.DayProgress+=s.SimTime-c.LastTick;c.LastTick=s.SimTime;if(c.Crop==null)c.Crop=r.Start.Crops[0];while(c.DayProgress+0.00000001>=r.Day.Seconds){c.DayProgress=Math.Max(0,c.DayProgress-r.Day.Seconds);Day(s,r,c);}}}
      /// <summary>
      /// Add caps the total at int.MaxValue instead of overflowing.
      /// </summary>
      static int Stock(ColonyState c,string id){return c.Stock.TryGetValue(id,out int q)?q:0;} static void Add(ColonyState c,string id,long q){c.Stock[id]=(int)Math.Min(int.MaxValue,Stock(c,id)+q);}
      /// <summary>
      /// Harvest is capped at two workers per plot, and food is taken from crops and dishes in
      /// AllItems order. Wellbeing moves toward the weighted target by at most
      /// ColonyRecoveryPerDay: previous 40, target 90 and step 10 give 50. Only the first
      /// Huts*HutBeds cats in list order count as housed.
      /// </summary>
      static void Day(FarmState s,FarmRules r,ColonyState c){var m=r.Migration;int n=c.Cats.Count;int minimum=Math.Max(m.StartPlots,(n+1)/2);if(c.Plots<minimum&&c.Plots<m.MaxPlots)c.Plots++;Add(c,c.Crop,(long)m.PlotYield*Math.Min(n,2*c.Plots));if(FarmMarket.StockBased(r)){c.SeedProgress.TryGetValue(c.Crop,out double sp);c.Seeds.TryGetValue(c.Crop,out int have);double produced=sp+Math.Min(n,2*c.Plots)*r.Crop(c.Crop).SeedsPerHarvest;c.Seeds[c.Crop]=(int)Math.Min(int.MaxValue,have+Math.Floor(produced));c.SeedProgress[c.Crop]=produced-Math.Floor(produced);}int required=n*m.FoodPerCat;int unmet=required;foreach(var food in r.AllItems)if((r.Crop(food.Id)!=null||r.Cooking.Recipes.Exists(d=>d.Id==food.Id))){int take=Math.Min(unmet,Stock(c,food.Id));if(take>0){c.Stock[food.Id]-=take;unmet-=take;}}bool wellFed=unmet==0;if(c.Stock.Where(p=>r.Crop(p.Key)!=null||r.Cooking.Recipes.Any(d=>d.Id==p.Key)).Sum(p=>(long)p.Value)<required&&c.Plots<m.MaxPlots)c.Plots++;if(c.Huts*m.HutBeds<n){Add(c,"wood",(long)m.FellingWoodPerWorker*n);if(Stock(c,"wood")>=m.HutWood){c.Stock["wood"]-=m.HutWood;c.Huts++;}}c.Campfire=true;foreach(var cat in c.Cats)if(cat.Brain==null)BrainPersistence.Attach(s,r,cat);foreach(var cat in c.Cats){double friendship=0;foreach(var other in c.Cats)if(other!=cat){double fs=s.Friendships.TryGetValue(FarmSocial.Key(cat.Id,other.Id),out double stored)?stored:(cat.Brain.Has(CatTrait.Social)&&other.Brain.Has(CatTrait.Social)?r.Social.SocialStart:0);friendship+=(fs+100)/2;}friendship=c.Cats.Count<=1?50:friendship/(c.Cats.Count-1);bool housed=c.Cats.IndexOf(cat)<c.Huts*m.HutBeds;double target=((wellFed?100:0)*m.ColonyFoodWeight+(housed?100:0)*m.ColonyBedWeight+friendship*m.ColonyFriendWeight)/(m.ColonyFoodWeight+m.ColonyBedWeight+m.ColonyFriendWeight);double previous=c.Wellbeing.TryGetValue(cat.Id,out double wb)?wb:cat.Brain.Wellbeing;c.Wellbeing[cat.Id]=BrainNeeds.Clamp(previous+Math.Max(-m.ColonyRecoveryPerDay,Math.Min(m.ColonyRecoveryPerDay,target-previous)));cat.Brain.Wellbeing=c.Wellbeing[cat.Id];}s.Events.Add(new FarmEvent{Kind="colony_tick",Count=c.Id});}
   }
   /// <summary>
   /// Goods uses ordinal keys, so its order does not vary with culture.
   /// </summary>
   public sealed class ColonyJourney { public int Colony,Cat,Leg; public ColonyJourneyKind Kind; public SortedDictionary<string,int> Goods=new(StringComparer.Ordinal); }
}
