using System;
using System.Collections.Generic;
using System.Linq;
namespace ValraVik.Core
{
    /// <summary>
    /// Basket of item id to count for one shop visit. While selling with the market closed, Items
    /// is the SaleMarks dictionary itself, so edits become sale marks. Otherwise it is a private
    /// copy.
    /// </summary>
    public sealed class MerchantBasket
    {
        public SortedDictionary<string,int>Items{get;private set;}=new SortedDictionary<string,int>(StringComparer.Ordinal);
        public bool Selling;
        bool marksBound;
        public const string TreeSeedPrefix="tree_";
        public void Select(FarmSimulation sim,bool selling)
        {
            Selling=selling;
            // Selling starts from a copy of the current sale marks, so marked stock is preloaded.
            // Buying starts empty.
            Items=selling?new SortedDictionary<string,int>(sim.State.SaleMarks,StringComparer.Ordinal):new SortedDictionary<string,int>(StringComparer.Ordinal);
            marksBound=false;
            Sync(sim);
        }
        public void Sync(FarmSimulation sim)
        {
            // marksBound records that Items aliases SaleMarks. Once the market opens, the alias is
            // swapped for a copy so later basket edits stop touching the marks.
            bool closed=Selling&&!sim.MarketOpen;
            if(closed)
                Items=sim.State.SaleMarks;
            else if(marksBound)
                Items=new SortedDictionary<string,int>(sim.State.SaleMarks,StringComparer.Ordinal);
            marksBound=closed;
            if(!closed)
                return;
            // Runs only on the aliased marks. Keys are copied first because entries are removed
            // inside the loop. Marks for stock no longer owned drop out, and the rest are capped
            // at the owned count.
            foreach(string id in Items.Keys.ToArray())
            {
                int owned=sim.State.Inventory[id];
                if(owned<=0)
                    Items.Remove(id);
                else
                    Items[id]=Math.Min(Items[id],owned);
            }
        }
        public void ClearMarks(FarmSimulation sim)
        {
            sim.ClearSaleMarks();
            Sync(sim);
        }
        public static AnimalSpeciesRules Animal(FarmRules rules,string id)
        { return rules.AnimalsEnabled?rules.Animals.Species.Find(s=>s.Young==id):null; }
        public static bool Paint(string id)
        { return id=="paint"; }
        public static ItemRules Material(FarmRules rules,string id)
        {
            // Paint and crop ids are never materials, and an item needs a positive BuyPrice to be
            // bought.
            if(id==null||Paint(id)||rules.Crop(id)!=null)return null;
            ItemRules item=rules.Items.Find(i=>i.Id==id);
            return item!=null && item.BuyPrice>0?item:null;
        }
        public static bool StoredGoods(FarmRules rules,string id)
        { return Paint(id)||Material(rules,id)!=null; }
        public static TreeRules TreeSeed(FarmRules rules,string id)
        {
            // The id is "tree_" plus a tree id, e.g. "tree_oak" names the oak's seed. Trees whose
            // SeedCost is not positive have no seed for sale.
            if(id==null||!id.StartsWith(TreeSeedPrefix,StringComparison.Ordinal))return null;
            TreeRules tree=rules.Tree(id.Substring(TreeSeedPrefix.Length));
            return tree!=null && tree.SeedCost>0?tree:null;
        }
        public static long Price(FarmRules rules,string id,bool selling)
        {
            // Buying checks animal young, tree seeds and materials before paint and crops. Paint
            // buys at the house PaintCost but sells at its item SellPrice. Unknown ids price at 0.
            if(!selling && Animal(rules,id)!=null)return Animal(rules,id).YoungPrice;
            if(!selling && TreeSeed(rules,id)!=null)return TreeSeed(rules,id).SeedCost;
            if(!selling && Material(rules,id)!=null)return Material(rules,id).BuyPrice;
            if(Paint(id))
                return selling?rules.Items.Find(i=>i.Id==id).SellPrice:rules.House.PaintCost;
            CropRules c=rules.Crop(id);
            if(!selling)return c==null?0:c.SeedCost;
            ItemRules item=rules.Item(id);
            return item==null?0:item.SellPrice;
        }
        public static bool AnimalGood(FarmRules rules,string id)
        {
            return FarmAnimals.Good(rules,id);
        }
        public static bool Known(FarmRules rules,string id,bool selling)
        {
            return selling?Sellable(rules,id):rules.Crop(id)!=null||Paint(id)||Animal(rules,id)!=null||TreeSeed(rules,id)!=null||Material(rules,id)!=null;
        }
        static bool Sellable(FarmRules rules,string id)
        {
            // Paint is never sellable. With animals disabled, anything a species produces (its
            // Daily item or an Ahumadero key) is withheld from sale.
            if(rules.Item(id)==null||Paint(id))
                return false;
            if(rules.AnimalsEnabled)
                return true;
            return rules.Animals!=null && rules.Animals.Species!=null
                ?!rules.Animals.Species.Any(s=>s.Daily?.Item==id||s.Ahumadero.ContainsKey(id))
                :true;
        }
        public static CropRules[]Listings(FarmSimulation sim,bool selling)
        {
            // Selling lists owned sellable items, with non-crop items wrapped as CropRules
            // carrying only Id and SellPrice. Buying lists unlocked crops first (the stable
            // descending sort on a bool puts true first), then tree seeds, materials, paint and,
            // when enabled, animal young.
            if(selling)return sim.Rules.AllItems.Where(c=>Sellable(sim.Rules,c.Id)&&sim.State.Inventory[c.Id]>0).Select(c=>c is CropRules crop?crop:new CropRules{Id=c.Id,SellPrice=c.SellPrice}).ToArray();
            IEnumerable<CropRules>crops=sim.Rules.Crops.OrderByDescending(c=>sim.State.UnlockedCrops.Contains(c.Id));
            IEnumerable<CropRules>seeds=sim.Rules.Trees.Where(t=>t.SeedCost>0).Select(t=>new CropRules{Id=TreeSeedPrefix+t.Id,SeedCost=t.SeedCost});
            IEnumerable<CropRules>materials=sim.Rules.Items.Where(i=>Material(sim.Rules,i.Id)!=null).Select(i=>new CropRules{Id=i.Id,SeedCost=i.BuyPrice});
            return crops.Concat(seeds).Concat(materials).Concat(new[]{new CropRules{Id="paint",SeedCost=sim.Rules.House.PaintCost}}).Concat(sim.Rules.AnimalsEnabled?sim.Rules.Animals.Species.Select(s=>new CropRules{Id=s.Young,SeedCost=s.YoungPrice}):Enumerable.Empty<CropRules>()).ToArray();
        }
        public long Total(FarmSimulation sim)
        {
            long total=0;
            foreach(KeyValuePair<string,int>p in Items)
            {
                long value=Selling?FarmMarket.SaleValue(sim.State,sim.Rules,p.Key,p.Value):FarmMarket.PurchaseValue(sim.State,sim.Rules,p.Key,p.Value);
                // Saturates at long.MaxValue instead of wrapping, so an overflowing or negative
                // line makes the basket fail the coin checks in Legal.
                if(value<0 || value>long.MaxValue-total)return long.MaxValue;
                total+=value;
            }
            return total;
        }
        public bool Add(FarmSimulation sim,string id)
        {
            Sync(sim);
            // Buying needs the market open. Selling while closed falls through to marking below.
            if(!Selling&&!sim.MarketOpen)return false;
            // Beyond being known, a purchase must be stored goods, animal young, a tree seed or an
            // unlocked crop.
            if(!Known(sim.Rules,id,Selling)||!Selling&&!StoredGoods(sim.Rules,id)&&Animal(sim.Rules,id)==null&&TreeSeed(sim.Rules,id)==null&&!sim.State.UnlockedCrops.Contains(id))return false;
            if(Selling&&!sim.MarketOpen)return sim.MarkForSale(id,1,false);
            int old;Items.TryGetValue(id,out old);
            // Counts stop at int.MaxValue and, when selling, at the owned amount.
            if(old==int.MaxValue||Selling&&old>=sim.State.Inventory[id])return false;
            // When buying, counts stop at the shop stock for the purchase key.
            if(!Selling&&old>=FarmMarket.Stock(sim.State,sim.Rules,FarmMarket.PurchaseKey(sim.Rules,id)))return false;
            Items[id]=old+1;return true;
        }
        public bool AddAll(FarmSimulation sim,string id)
        {
            Sync(sim);
            if(!Selling||!Known(sim.Rules,id,true))return false;
            // With the market closed, the amount is recorded through MarkForSale instead of
            // entering the basket.
            if(!sim.MarketOpen)return sim.MarkForSale(id,1,true);
            int owned=sim.State.Inventory[id];
            if(owned<=0)return false;
            Items[id]=owned;return true;
        }
        public bool Legal(FarmSimulation sim)
        {
            Sync(sim);
            if(!sim.MarketOpen)return false;
            // An empty basket, or any non-positive or unknown line, fails.
            if(Items.Count==0||Items.Any(p=>p.Value<=0||!Known(sim.Rules,p.Key,Selling)))return false;
            long total=Total(sim);
            if(!Selling)
            {
                if(total > sim.State.Coins)return false;
                long animals=Items.Where(p=>Animal(sim.Rules,p.Key)!=null).Sum(p=>(long)p.Value);
                // Each bought animal takes the next id, so the basket must not push NextAnimalId
                // past int.MaxValue.
                if(sim.State.NextAnimalId+animals>int.MaxValue)return false;
                return Items.All(p=>{AnimalSpeciesRules animal=Animal(sim.Rules,p.Key);
                    if(animal!=null)return FarmAnimals.PurchaseRoom(sim.State,sim.Rules,animal)>=p.Value;
                    if(StoredGoods(sim.Rules,p.Key))return (long)sim.State.Inventory[p.Key]+p.Value<=int.MaxValue;
                    TreeRules tree=TreeSeed(sim.Rules,p.Key);
                    if(tree!=null)
                    {
                        int seeds;
                        return (long)(sim.State.TreeSeeds.TryGetValue(tree.Id,out seeds)?seeds:0)+p.Value<=int.MaxValue;
                    }
                    // A negative SeedCount is accepted here, and Trade then leaves Seeds untouched
                    // for that crop.
                    return sim.State.UnlockedCrops.Contains(p.Key)
                        &&(sim.SeedCount(p.Key)<0||sim.SeedCount(p.Key)+(long)p.Value<=int.MaxValue);
                });
            }
            // Selling must keep Coins within int, sell no more than is owned, and stay within
            // SaleRoom for each item.
            return total<=int.MaxValue-sim.State.Coins&&Items.All(p=>sim.State.Inventory[p.Key]>=p.Value&&p.Value<=FarmMarket.SaleRoom(sim.State,sim.Rules,p.Key));
        }
        public bool Trade(FarmSimulation sim)
        {
            // Everything is validated before the first change, so a failing basket changes
            // nothing.
            if(!Legal(sim))return false;
            // Legal requires the market open, so Items is a copy here and removing SaleMarks
            // entries does not disturb this loop.
            foreach(KeyValuePair<string,int>p in Items)
            {
                if(Selling)
                {
                    sim.Sell(p.Key,p.Value,false);sim.State.SaleMarks.Remove(p.Key);
                }
                else
                {
                    AnimalSpeciesRules animal=Animal(sim.Rules,p.Key);
                    if(animal!=null)
                    {
                        // Animals are bought one at a time through BuyAnimal and skip the coin,
                        // stock and inventory steps below.
                        for(int i=0;i<p.Value;i++)sim.BuyAnimal(animal.Id);
                        continue;
                    }
                    // The cast fits because Legal kept the whole total at or below Coins.
                    sim.State.Coins-=(int)FarmMarket.PurchaseValue(sim.State,sim.Rules,p.Key,p.Value);
                    FarmMarket.Take(sim.State,sim.Rules,FarmMarket.PurchaseKey(sim.Rules,p.Key),p.Value);
                    if(StoredGoods(sim.Rules,p.Key))
                    {
                        sim.State.Inventory[p.Key]+=p.Value;
                        sim.State.Stats[p.Key].Harvested+=p.Value;
                        sim.State.Stats[p.Key].Stored+=p.Value;
                        continue;
                    }
                    TreeRules tree=TreeSeed(sim.Rules,p.Key);
                    if(tree==null)
                    {
                        int seedCount=sim.SeedCount(p.Key);
                        if(seedCount>=0)sim.State.Seeds[p.Key]+=p.Value;
                    }
                    else
                    {int owned;sim.State.TreeSeeds.TryGetValue(tree.Id,out owned);
                        sim.State.TreeSeeds[tree.Id]=owned+p.Value;}
                }
            }
            sim.RecordCare();Items.Clear();FarmAchievements.Check(sim.State,sim.Rules,null);return true;
        }
    }
}
