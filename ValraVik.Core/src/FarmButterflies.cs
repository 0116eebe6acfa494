using System;
using System.Collections.Generic;

namespace ValraVik.Core {
   public sealed class ButterflyState { public double Timer; public int Target = -1; } // Target: cell index, -1 = none.
   public static class FarmButterflies {
      const double Epsilon = 1e-9;

      public static bool Active(bool raining,bool night,bool winter){ return !raining && !night && !winter; }
      /// <summary>
      /// Floor division: 10 planted beds at 4 beds per butterfly give 2, capped at MaxCount.
      /// </summary>
      public static int TargetCount(FarmRules rules,int plantedCount){ return Math.Min(rules.Butterflies.MaxCount,plantedCount/rules.Butterflies.BedsPerButterfly); }

      public static void Tick(FarmState state,FarmRules rules,double dt,bool active,IReadOnlyList<int> plantedCells) {
         var flits=state.Butterflies;
         // Outside active conditions every flit leaves and the arrival wait starts over.
         if(!active){flits.Clear();state.ButterflySpawnTimer=0;return;}
         // Butterflies arrive staggered at a fixed rate as the garden blooms,
         // rather than all at once; surplus flits leave one per tick.
         int target=TargetCount(rules,plantedCells.Count);
         // The timer only runs while below the target and resets to zero, so at most one flit
         // arrives per tick. The epsilon absorbs float drift.
         if(flits.Count<target){state.ButterflySpawnTimer+=dt;if(state.ButterflySpawnTimer+Epsilon>=rules.Butterflies.SpawnSeconds){state.ButterflySpawnTimer=0;flits.Add(new ButterflyState());}}
         else if(flits.Count>target)flits.RemoveAt(flits.Count-1);
         for(int i=0;i<flits.Count;i++)TickOne(state,rules,flits[i],i,dt,plantedCells);
      }

      // When its timer runs out the flit visits its target, then picks a
      // random planted cell as the next flower and perches a random while.
      static void TickOne(FarmState state,FarmRules rules,ButterflyState b,int index,double dt,IReadOnlyList<int> plantedCells) {
         b.Timer-=dt;
         if(b.Timer>Epsilon)return;
         if(b.Target>=0)Visit(state,rules,b.Target);
         state.ButterflySeq++;
         // Mixing in the index and the rising sequence gives each flit and each pick a different
         // cell.
         b.Target=plantedCells.Count==0?-1:plantedCells[(int)(ForestStartLayout.CellSeed(state.AppearanceSeed,index*311+state.ButterflySeq*29)%(uint)plantedCells.Count)];
         double span=rules.Butterflies.VisitMaxSeconds-rules.Butterflies.VisitMinSeconds;
         // Dwell is (seed mod 1000)/1000 of the span: with min 2 and max 6, a value of 250 gives 3
         // seconds. With nothing planted the flit tries again after 1 second.
         double dwell=b.Target<0?1:ForestStartLayout.CellSeed(state.AppearanceSeed,index*97+state.ButterflySeq*13)%1000/1000.0*span;
         b.Timer=b.Target<0?1:rules.Butterflies.VisitMinSeconds+dwell;
      }

      static void Visit(FarmState state,FarmRules rules,int cellIndex) {
         var crop=state.Cells[cellIndex].Crop;
         if(crop==null||crop.Ready)return;
         // Wildflowers always gain a visit's growth; other crops only while watered.
         if(rules.Crop(crop.CropId).Wildflower||crop.Watered)crop.Progress=Math.Min(crop.Progress+rules.Butterflies.VisitGrowthSeconds,FarmProducers.StageSeconds(crop,rules.Crop(crop.CropId))-1e-6);
      }
   }
}
