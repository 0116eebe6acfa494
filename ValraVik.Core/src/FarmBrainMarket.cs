using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraVik.Core {
   public static class FarmBrainMarket {
      /// <summary>
      /// Coins to hold before selling stops: the reserve, plus seeds still missing for planned
      /// empty cells, plus the next land plot if there is one. A negative purchase value falls back
      /// to unit price times the shortfall.
      /// </summary>
      public static long Target(FarmState s,FarmRules r){ long t=r.AutoPlan.CoinReserve; var need=new Dictionary<string,int>(StringComparer.Ordinal); foreach(var c in s.Cells) if(c.Plan!=null&&c.Crop==null){ need.TryGetValue(c.Plan,out int n); need[c.Plan]=n+1; } foreach(var kv in need){ var cr=r.Crop(kv.Key); if(cr==null)continue; s.Seeds.TryGetValue(kv.Key,out int have); long v=FarmMarket.PurchaseValue(s,r,cr.Id,Math.Max(0,kv.Value-have)); t+=v>=0?v:(long)Math.Max(0,kv.Value-have)*FarmMarket.PurchaseUnitPrice(s,r,cr.Id);} if(FarmLand.Next(s,r)!=null)t+=FarmLand.Price(s,r); return t; }
      public static bool Kept(FarmRules r,string id){return id=="firewood"||id=="paint"||id.StartsWith("fertiliser",StringComparison.Ordinal)||r.Buildings.Exists(b=>b.Costs.ContainsKey(id));}
      /// <summary>
      /// Kept items are never sold. The keep amount rises by what the current and next objective
      /// require, and for animal feed it is at least two feeder loads per occupied pen.
      /// </summary>
      public static int Keep(FarmState s,FarmRules r,string id){ if(Kept(r,id))return int.MaxValue; long need=FarmStorage.Tab(r,id)=="materials"?r.AutoPlan.SellKeep:(long)r.AutoPlan.SellKeepPerCat*Math.Max(1,s.Helpers.Count); for(int i=s.ObjectiveIndex;i<Math.Min(r.Objectives.Count,s.ObjectiveIndex+2);i++)if(r.Objectives[i].Require.TryGetValue(id,out int q))need+=q; if(r.AnimalsEnabled)foreach(var species in r.Animals.Species)if(species.Feed!=null&&(species.Feed.Contains(id)||species.Feed.Contains("*crop")&&r.Crop(id)!=null)){int pens=s.Buildings.Count(b=>b.Type==species.Pen&&s.Animals.Any(a=>a.PenId==b.Id));need=Math.Max(need,2L*r.Animals.FeederCapacity*pens);}return (int)Math.Min(int.MaxValue,need);}
      public static int AboveFloor(FarmState s,FarmRules r,string id){ if(r.AutoPlan.SellFloor is double floor){int n=0;while(n<10000&&FarmMarket.PriceFactor(s,r,id,n)>=floor-1e-9)n++;return n;}return 0;}
      /// <summary>
      /// Sells the highest-priced goods first, each in the smallest amount that closes the gap to
      /// the target, never dipping below the keep amount or the price floor.
      /// </summary>
      public static (int,long) Sell(FarmSimulation sim){var s=sim.State;var r=sim.Rules;if(r.AutoPlan.SellFloor==null||!sim.MarketOpen)return (0,0);long target=Target(s,r);long before=s.Coins;if(s.Coins>=target)return (0,0);int stacks=0;foreach(var item in r.AllItems.Where(i=>i.SellPrice>0&&s.Inventory.TryGetValue(i.Id,out int q)&&q>0).OrderByDescending(i=>FarmMarket.UnitPrice(s,r,i.Id)).ThenBy(i=>i.Id,StringComparer.Ordinal).ToList()){int q=Math.Min(s.Inventory[item.Id]-Keep(s,r,item.Id),AboveFloor(s,r,item.Id));if(q<=0)continue;long need=target-s.Coins;int n=1;while(n<q&&FarmMarket.SaleValue(s,r,item.Id,n)<need)n++;
        stacks+=sim.Sell(item.Id,n,true);if(s.Coins>=target)break;}
        return (stacks,s.Coins-before);}
   }
}
