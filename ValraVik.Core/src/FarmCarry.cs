using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraVik.Core {
   public static class FarmCarry {
      /// <summary>
      /// Hands come first, then the pack newest first, the same order in which Next hands loads
      /// out.
      /// </summary>
      public static IEnumerable<CarryingState> All(HelperState h){if(h.Carrying!=null)yield return h.Carrying;if(h.Pack!=null)for(int i=h.Pack.Count-1;i>=0;i--)yield return h.Pack[i];}
      public static int Stacks(HelperState h){return (h.Carrying==null?0:1)+((h.Pack==null)?0:h.Pack.Count);}
      public static void Pick(FarmState s,FarmRules r,HelperState h,CarryingState load,bool merge=true){if(h.Carrying!=null)Stow(s,r,h,h.Carrying,merge);h.Carrying=load;}
      /// <summary>
      /// Plain loads merge into a matching plain pack stack. The pack holds one less than
      /// CarrySlots because the hands take a slot, and overflow sends the oldest stack straight
      /// into inventory.
      /// </summary>
      static void Stow(FarmState s,FarmRules r,HelperState h,CarryingState load,bool merge){h.Pack??=new List<CarryingState>();if(merge&&load.DestinationBuildingId==null){var last=h.Pack.Find(p=>p.CropId==load.CropId&&p.DestinationBuildingId==null);if(last!=null){last.Count+=load.Count;return;}}h.Pack.Add(load);while(h.Pack.Count>Math.Max(0,r.Helper.CarrySlots-1)){Store(s,h.Pack[0]);h.Pack.RemoveAt(0);}}
      public static void Next(HelperState h){if(h.Carrying!=null||h.Pack==null||h.Pack.Count==0)return;h.Carrying=h.Pack[h.Pack.Count-1];h.Pack.RemoveAt(h.Pack.Count-1);}
      public static void Store(FarmState s,CarryingState load){s.Inventory[load.CropId]+=load.Count;if(load.DestinationBuildingId==null)s.Stats[load.CropId].Stored+=load.Count;}
      /// <summary>
      /// Walks backwards so RemoveAt skips nothing. Afterwards any wood left in the pack moves into
      /// empty hands.
      /// </summary>
      public static List<CarryingState> StoreAll(FarmState s,HelperState h,bool keepWood=false){var stored=new List<CarryingState>();if(h.Pack!=null)for(int i=h.Pack.Count-1;i>=0;i--)if(!keepWood||h.Pack[i].CropId!="wood"){Store(s,h.Pack[i]);stored.Add(h.Pack[i]);h.Pack.RemoveAt(i);}if(h.Carrying!=null&&(!keepWood||h.Carrying.CropId!="wood")){Store(s,h.Carrying);stored.Add(h.Carrying);h.Carrying=null;}Next(h);return stored;}
      public static long Carried(FarmState s,string item,bool plainOnly=true)=>s.Helpers.SelectMany(All).Where(x=>x.CropId==item&&(!plainOnly||x.DestinationBuildingId==null)).Sum(x=>(long)x.Count);
   }
}
