using System;
using System.Collections.Generic;
using System.Linq;
namespace ValraVik.Core
{
 public static class FarmMarket
 {
  public const string SeedPrefix="seed:";
  static readonly MarketRules Default=new MarketRules();
  static MarketRules Rules(FarmRules r){return r.Merchant?.Market??Default;}
  public static double Glut(FarmState s,FarmRules r,string id)
  {
   MarketGlut g;
   if(s.Market==null||!s.Market.TryGetValue(id,out g))return 0;
   // Glut halves every RecoveryHalfLifeDays. For example, glut 8 after two half-lives reads as 2.
   // A SimTime earlier than the stored Time counts as no elapsed time, so glut never grows here.
   return g.Glut*Math.Pow(.5,(Math.Max(0,s.SimTime-g.Time)/r.Day.Seconds)/Rules(r).RecoveryHalfLifeDays);
  }
  /// <summary>
  /// With Drop 0.1 and glut 10 the factor is 1/(1+1) = 0.5, but it never falls below MinFactor.
  /// </summary>
  static double Factor(MarketRules m,double glut){return Math.Max(m.MinFactor,1/(1+m.Drop*Math.Max(0,glut)));}
  public static int UnitPrice(FarmState s,FarmRules r,string id)
  {
   if(StockBased(r))return SaleUnit(r.Item(id)?.SellPrice??0,StockFactor(s,r,id,0));
   int b=r.Item(id)?.SellPrice??0;if(b<=0)return 0;
   // Any positive base price yields at least 1 coin.
   return Math.Max(1,(int)Math.Round(b*Factor(Rules(r),Glut(s,r,id)),MidpointRounding.AwayFromZero));
  }
  public static double PriceFactor(FarmState s,FarmRules r,string id){return StockBased(r)?StockFactor(s,r,id,0):Factor(Rules(r),Glut(s,r,id));}
  public static double PriceFactor(FarmState s,FarmRules r,string id,int already)
  {
   if(StockBased(r))return StockFactor(s,r,id,already);
   // Adds the units as if sold at this instant, with no decay.
   return Factor(Rules(r),Glut(s,r,id)+already);
  }
  public static long SaleValue(FarmState s,FarmRules r,string id,int count)
  {
   if(StockBased(r))return QuoteStock(s,r,id,r.Item(id)?.SellPrice??0,count,false);
   int b=r.Item(id)?.SellPrice??0;if(b<=0||count<=0)return 0;
   MarketRules m=Rules(r);double glut=Glut(s,r,id),sum=0;
   // Each unit is priced after the glut of the units before it, so a batch pays what single sales
   // at the same instant would.
   for(int i=0;i<count;i++)sum+=b*Factor(m,glut+i);
   // Pays at least 1 coin per unit.
   return Math.Max(count,(long)Math.Round(sum,MidpointRounding.AwayFromZero));
  }
  public static void Sold(FarmState s,FarmRules r,string id,int count)
  {
   if(count<=0)return;
   if(StockBased(r))
   {
    if(Unlimited(r,id))return;
    MarketSupplyState m=Supply(s,r);
    // Also throws when the id is not in the catalogue, so unknown goods are never added to stock.
    if(!m.Stock.ContainsKey(id)||count>long.MaxValue-m.Stock[id])throw new InvalidOperationException("Market stock overflow.");
    m.Stock[id]+=count;return;
   }
   if(s.Market==null)s.Market=new SortedDictionary<string,MarketGlut>(StringComparer.Ordinal);
   // Folds the decayed glut into the new total and restarts its decay from now.
   double glut=Glut(s,r,id)+count;s.Market[id]=new MarketGlut{Glut=glut,Time=s.SimTime};
  }
  public static void Validate(FarmState s,FarmRules r)
  {
   if(s.Market==null)s.Market=new SortedDictionary<string,MarketGlut>(StringComparer.Ordinal);
   FarmRules.Require(s.Market.All(p=>r.Item(p.Key)!=null&&p.Value!=null&&FarmRules.Finite(p.Value.Glut)&&p.Value.Glut>=0&&FarmRules.Finite(p.Value.Time)&&p.Value.Time>=0),"Invalid market.");
   ValidateSupply(s,r);
  }
  public static bool StockBased(FarmRules r){return Rules(r).InitialStock.HasValue;}
  public static bool Unlimited(FarmRules r,string key){return Rules(r).UnlimitedSeeds&&key!=null&&((key.StartsWith(SeedPrefix,StringComparison.Ordinal)&&r.Crop(key.Substring(SeedPrefix.Length))?.SeedCost>0)||MerchantBasket.TreeSeed(r,key)!=null);}
  public static string PurchaseKey(FarmRules r,string id){return r.Crop(id)==null?id:SeedPrefix+id;}
  /// <summary>
  /// With Day.Seconds 1200 and IntervalHours 6, a round lasts 300 seconds, so SimTime 900 is round
  /// 3. The 1e-9 keeps a time that lands just below a boundary through float error in the next
  /// round.
  /// </summary>
  public static long RoundAt(FarmState s,FarmRules r){return (long)Math.Floor(s.SimTime/(r.Day.Seconds* Rules(r).IntervalHours/24)+1e-9);}
  static IEnumerable<string> Products(FarmRules r)
  {
   foreach(ItemRules i in r.AllItems)yield return i.Id;
   foreach(CropRules c in r.Crops)if(c.SeedCost>0)yield return SeedPrefix+c.Id;
   foreach(TreeRules t in r.Trees)if(t.SeedCost>0)yield return "tree_"+t.Id;
   if(r.Animals?.Species!=null)foreach(AnimalSpeciesRules a in r.Animals.Species)yield return a.Young;
  }
  public static void InitializeSupply(FarmState s,FarmRules r)
  {
   if(!StockBased(r)||s.MarketSupply!=null)return;
   MarketSupplyState m=new MarketSupplyState{Round=RoundAt(s,r)};
   foreach(string id in Products(r))m.Stock[id]=(long)Rules(r).InitialStock.Value;
   // Goods already glutted start with extra stock. The cap keeps the double-to-long cast in range.
   if(s.Market!=null)foreach(string id in s.Market.Keys)if(m.Stock.ContainsKey(id))m.Stock[id]=(long)Math.Min(4.611686018427388e18,m.Stock[id]+Math.Ceiling(Glut(s,r,id)));
   s.MarketSupply=m;
  }
  static MarketSupplyState Supply(FarmState s,FarmRules r){InitializeSupply(s,r);return s.MarketSupply;}
  /// <summary>
  /// Unlimited goods, and markets without stock, report long.MaxValue. An unknown or null key
  /// reports 0.
  /// </summary>
  public static long Stock(FarmState s,FarmRules r,string key){return StockBased(r)&&!Unlimited(r,key)?(key==null||!Supply(s,r).Stock.TryGetValue(key,out long value)?0L:value):long.MaxValue;}
  /// <summary>
  /// How many more units can be sold before stock would overflow long, capped at int.MaxValue.
  /// </summary>
  public static int SaleRoom(FarmState s,FarmRules r,string id){return StockBased(r)&&!Unlimited(r,id)?(int)Math.Min(int.MaxValue,long.MaxValue-Stock(s,r,id)):int.MaxValue;}
  public static double StockFactor(FarmState s,FarmRules r,string key,int delta)
  {
   if(Unlimited(r,key))return 1;double after=Stock(s,r,key)+(double)delta;MarketRules m=Rules(r);
   // With InitialStock 20, a stock of 40 gives 0.5 and a stock of 10 gives 2, within MinFactor and
   // MaxFactor. Max(1, after) avoids dividing by zero.
   return Math.Max(m.MinFactor,Math.Min(m.MaxFactor,m.InitialStock.Value/Math.Max(1,after)));
  }
  /// <summary>
  /// Sale prices round down and buy prices round up. The 1e-9 stops float error from moving a whole
  /// number by one.
  /// </summary>
  static int SaleUnit(int baseline,double factor){return baseline<=0?0:(int)Math.Max(1,Math.Min(int.MaxValue,Math.Floor(baseline*factor+1e-9)));}
  static int BuyUnit(long baseline,double factor){return baseline<=0?0:(int)Math.Max(1,Math.Min(int.MaxValue,Math.Ceiling(baseline*factor-1e-9)));}
  static long QuoteStock(FarmState s,FarmRules r,string key,long baseline,int count,bool buying)
  {
   // -1 means the stock cannot cover the request, and Affordable treats it as unaffordable.
   if(count<=0||baseline<=0)return 0;if(Unlimited(r,key))return baseline*count;if(buying&&count>Stock(s,r,key))return -1;
   MarketRules m=Rules(r);double stock=Stock(s,r,key);long total=0;
   for(int i=0;i<count;i++)
   {
    // A sold unit is priced at the stock before it arrives, and a bought unit at the stock after
    // it leaves. This matches UnitPrice (delta 0) and PurchaseUnitPrice (delta -1).
    double after=stock+(buying?-i-1:i);
    if(buying&&after>=m.InitialStock.Value/m.MinFactor)
    {
     int n=(int)Math.Min(count-i,Math.Floor(stock-i-m.InitialStock.Value/m.MinFactor));
     if(n>0){total+=(long)n*BuyUnit(baseline,m.MinFactor);i+=n-1;continue;}
    }
    // Stock only rises while selling, so once at the floor every remaining unit is at the floor.
    if(!buying&&after>=m.InitialStock.Value/m.MinFactor||buying&&stock-count>=m.InitialStock.Value/m.MinFactor){int u=buying?BuyUnit(baseline,m.MinFactor):SaleUnit((int)baseline,m.MinFactor);return total+(long)(count-i)*u;}
    double f=Math.Max(m.MinFactor,Math.Min(m.MaxFactor,m.InitialStock.Value/Math.Max(1,after)));
    total+=buying?BuyUnit(baseline,f):SaleUnit((int)baseline,f);
   }
   return total;
  }
  public static int PurchaseUnitPrice(FarmState s,FarmRules r,string id){return StockBased(r)?BuyUnit(MerchantBasket.Price(r,id,false),StockFactor(s,r,PurchaseKey(r,id),-1)):(int)MerchantBasket.Price(r,id,false);}
  public static long PurchaseValue(FarmState s,FarmRules r,string id,int count){return StockBased(r)?QuoteStock(s,r,PurchaseKey(r,id),MerchantBasket.Price(r,id,false),count,true):MerchantBasket.Price(r,id,false)*Math.Max(0,count);}
  public static long GoodsPurchaseValue(FarmState s,FarmRules r,string id,int count){return QuoteStock(s,r,id,r.Item(id)?.SellPrice??0,count,true);}
  public static int GoodsPurchaseUnitPrice(FarmState s,FarmRules r,string id){return BuyUnit(r.Item(id)?.SellPrice??0,StockFactor(s,r,id,-1));}
  public static bool Take(FarmState s,FarmRules r,string key,int count)
  {
   if(count<0)return false;if(!StockBased(r)||Unlimited(r,key))return true;MarketSupplyState m=Supply(s,r);
   if(key==null||!m.Stock.TryGetValue(key,out long stock)||stock<count)return false;m.Stock[key]=stock-count;return true;
  }
  static void ValidateSupply(FarmState s,FarmRules r)
  {
   if(!StockBased(r))return;InitializeSupply(s,r);MarketSupplyState m=s.MarketSupply;
   FarmRules.Require(m!=null&&m.Stock!=null&&m.Round>=0&&m.Round<=RoundAt(s,r)&&m.Stock.All(p=>p.Value>=0),"Invalid market supply.");
   var names=new HashSet<string>(Products(r),StringComparer.Ordinal);FarmRules.Require(m.Stock.Count==names.Count&&m.Stock.Keys.All(names.Contains),"Invalid market catalogue.");
  }
  internal static int Affordable(int count,long coins,Func<int,long> quote)
  {
   int low=0,high=count;while(low<high)
   {
    // Mid rounds up so the loop ends when low=mid, and long keeps high-low+1 from overflowing.
    int mid=low+(int)(((long)high-low+1)/2);long value=quote(mid);if(value>=0&&value<=coins)low=mid;else high=mid-1;
   }
   return low;
  }
  public static void Simulate(FarmState s,FarmRules r,bool coloniesEnabled)
  {
   if(!StockBased(r))return;
   // Only the current round is cleared, however many have passed. The round advances even without
   // colonies, so missed rounds are never replayed.
   MarketSupplyState m=Supply(s,r);long round=RoundAt(s,r);if(round<=m.Round)return;m.Round=round;
   if(!coloniesEnabled)return;
   ClearRound(s,r);
  }
  static void ClearRound(FarmState s,FarmRules r)
  {
   // Ordered by Id so clearing is deterministic.
   foreach(ColonyState c in s.Colonies.OrderBy(c=>c.Id))
   {
    if(c.Cats.Count==0||!FarmColonyTrade.Connected(s,c))continue;
    // Cats away on trade journeys still count toward needs.
    int cats=c.Cats.Count+s.ColonyJourneys.Count(j=>j.Colony==c.Id&&j.Kind==ColonyJourneyKind.Trade);
    // With 3 cats, FoodPerCat 2 and FoodReserveDays 5 the reserve is 30. Only food above it may be
    // sold.
    long foodNeed=cats*(long)r.Migration.FoodPerCat*r.Migration.FoodReserveDays,foodRoom=Math.Max(0,FarmColonyTrade.FoodStock(r,c)-foodNeed);
    // Beds needed round up: 5 cats with 2 beds per hut need 3 huts, so 1 hut leaves 2*HutWood
    // needed.
    long woodNeed=Math.Max(0,((cats+r.Migration.HutBeds-1L)/r.Migration.HutBeds-c.Huts)*r.Migration.HutWood);
    foreach(KeyValuePair<string,int> p in FarmColonyTrade.Surplus(r,c))
    {
     int n=Math.Min(p.Value,SaleRoom(s,r,p.Key));
     if(FarmColonyTrade.Food(r,p.Key))n=(int)Math.Min(n,foodRoom);
     if(p.Key=="wood")n=(int)Math.Min(n,Math.Max(0,FarmColonyTrade.Stock(c,"wood")-woodNeed));
     // Proceeds are limited so that Coins cannot overflow int.
     n=Affordable(n,int.MaxValue-c.Coins,k=>SaleValue(s,r,p.Key,k));
     if(n>0)
     {
      long value=SaleValue(s,r,p.Key,n);c.Stock[p.Key]-=n;c.Coins+=(int)value;Sold(s,r,p.Key,n);
      // Later food surplus can then only sell what is left above the reserve.
      if(FarmColonyTrade.Food(r,p.Key))foodRoom-=n;
     }
    }
    // Copied because Seeds is changed inside the loop.
    foreach(KeyValuePair<string,int> seed in c.Seeds.ToArray())
    {
     // One seed per plot of the current crop is kept.
     if(r.Crop(seed.Key).SeedCost<=0)continue;string key=SeedPrefix+seed.Key;int keep=seed.Key==c.Crop?c.Plots:0;
     int n=Math.Min(Math.Max(0,seed.Value-keep),SaleRoom(s,r,key));
     n=Affordable(n,int.MaxValue-c.Coins,k=>QuoteStock(s,r,key,r.Crop(seed.Key).SeedCost,k,false));
     if(n>0){long value=QuoteStock(s,r,key,r.Crop(seed.Key).SeedCost,n,false);c.Seeds[seed.Key]-=n;c.Coins+=(int)value;Sold(s,r,key,n);}
    }
    // Food already carried on journeys counts against the shortfall.
    long carriedFood=s.ColonyJourneys.Where(j=>j.Colony==c.Id).Sum(j=>j.Goods.Where(g=>FarmColonyTrade.Food(r,g.Key)).Sum(g=>(long)g.Value));
    // Cheapest food is bought first. The shortfall is recomputed for each item, since each
    // purchase raises FoodStock.
    foreach(ItemRules i in r.AllItems.Where(i=>FarmColonyTrade.Food(r,i.Id)).OrderBy(i=>GoodsPurchaseUnitPrice(s,r,i.Id)).ThenBy(i=>i.Id,StringComparer.Ordinal))ColonyBuy(s,r,c,i.Id,(int)Math.Min(int.MaxValue,Math.Max(0,foodNeed-FarmColonyTrade.FoodStock(r,c)-carriedFood)));
    int woodHave=(int)Math.Min(int.MaxValue,s.ColonyJourneys.Where(j=>j.Colony==c.Id).Sum(j=>j.Goods.TryGetValue("wood",out int cartWood)?cartWood:0L));
    ColonyBuy(s,r,c,"wood",(int)Math.Min(int.MaxValue,Math.Max(0,woodNeed-FarmColonyTrade.Stock(c,"wood")-woodHave)));
    if(c.Crop!=null&&c.Crop!=r.Start.Crops[0])
    {
     c.Seeds.TryGetValue(c.Crop,out int have);int n=(int)Math.Min(Math.Max(0,c.Plots-have),Stock(s,r,SeedPrefix+c.Crop));
     n=Affordable(n,c.Coins,k=>PurchaseValue(s,r,c.Crop,k));
     // The price is quoted before Take, which changes the stock it depends on.
     if(n>0){c.Coins-=(int)PurchaseValue(s,r,c.Crop,n);Take(s,r,SeedPrefix+c.Crop,n);c.Seeds[c.Crop]=have+n;}
    }
   }
  }
  static void ColonyBuy(FarmState s,FarmRules r,ColonyState c,string id,int need)
  {
   // Limited so that have+n cannot overflow int.
   int have=FarmColonyTrade.Stock(c,id);int n=(int)Math.Min(Math.Min(need,int.MaxValue-have),Stock(s,r,id));
   n=Affordable(n,c.Coins,k=>GoodsPurchaseValue(s,r,id,k));if(n<=0)return;
   // The quote is taken before Take, which changes the stock it depends on.
   c.Coins-=(int)GoodsPurchaseValue(s,r,id,n);Take(s,r,id,n);c.Stock[id]=have+n;
  }
 }
}
