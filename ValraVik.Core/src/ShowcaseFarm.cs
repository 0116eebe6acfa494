using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraVik.Core {
	/// <summary>Presentation-only farm setup.</summary>
	public static class ShowcaseFarm {
		public static readonly string[] Crops = {"carrot","lettuce","tomato","pumpkin","wheat","corn","strawberry","sunflower"};
		/// <summary>
		/// A quarry resource can be shared by several cells, so every cell holding it is cleared;
		/// any other resource is cleared from this cell only.
		/// </summary>
		static void ClearResource(FarmState state, CellState cell) {
			var resource = cell.Resource;
			if(resource!=null && resource.Kind==ResourceKind.Quarry) {
				foreach(var c in state.Cells) if(c.Resource==resource) c.Resource=null;
			}
			else cell.Resource=null;
		}
		/// <summary>Create debug homes, clearing only the footprint.</summary>
		public static void PrepareHomes(FarmState state, FarmRules rules, int population) {
			// Returns at once when the existing beds already cover the population, leaving the map
			// untouched.
			if(FarmHomes.Beds(state,rules)>=population) return;
			var sim=new FarmSimulation(rules,state);
			while(sim.Beds<population) {
				var best=-1;var bestDistance=float.MaxValue;var house=rules.Places.House.ToVec2();
				// Bounds keep the whole footprint on the grid: columns x to x+2 and rows y-1 to
				// y+2.
				for(var y=1;y+2<state.Height;y++) for(var x=0;x+2<state.Width;x++) {
					var cell=new Vec2(x,y);var distance=Vec2.Distance(cell,house);
					// Candidates no closer than the current best are skipped before the costlier
					// footprint checks.
					if(distance>=bestDistance||sim.BuildingFootprintBlocked(x-.49f,y-.49f,x+2.49f,y+2.49f,false)) continue;
					var good=sim.Walkable(x+1,y-1);
					for(var by=y-1;by<=y+2;by++) for(var bx=x;bx<=x+2;bx++) { var c=state.Cells[by*state.Width+bx]; if(c.Land==Land.Built||c.BuildingId!=null||c.Path||c.Crop!=null||c.Plan!=null||c.GroundLogs!=0||c.ClaimedBy!=-1||rules.Start.Plot.Contains(bx,by)) good=false; }
					if(good){best=y*state.Width+x;bestDistance=distance;}
				}
				// Without this throw the loop would never end, because no hut is added and Beds
				// stays short.
				if(best<0) throw new InvalidOperationException("No clearable land for debug homes: "+population);
				var x0=best%state.Width;var y0=best/state.Width;
				for(var y=y0-1;y<=y0+2;y++) for(var x=x0;x<=x0+2;x++) {
					var cell=state.Cells[y*state.Width+x];
					ClearResource(state,cell);
					// Only Wild land raises ClaimedCount; Claimed land becomes Clear without
					// counting it twice.
					if(cell.Land==Land.Wild){cell.Land=Land.Clear;++state.ClaimedCount;}
					else if(cell.Land==Land.Claimed) cell.Land=Land.Clear;
					cell.Weeds=false;cell.WeedTimer=0;
				}
				var building=sim.Buildings.PlaceBlueprint("hut",x0,y0,0,false);
				if(building==null) throw new InvalidOperationException("Debug hut placement failed.");
				// Costs are marked delivered and also added to harvested and stored stats, as if
				// the materials had been gathered.
				foreach(var cost in rules.Building("hut").Costs) { building.Delivered[cost.Key]=cost.Value;state.Stats[cost.Key].Harvested+=cost.Value;state.Stats[cost.Key].Stored+=cost.Value; }
				building.Stage=BuildingStage.Done;FarmHomes.Reconcile(state,rules);
			}
		}
		public static void Build(FarmState state, FarmRules rules, int seed=2026) {
			// Homes go first, so the planting pass skips their built cells.
			PrepareHomes(state,rules,state.Helpers.Count);
			var geometry=rules.Grid;
			var random=new Random(seed);
			var avoid=new Vec2[]{rules.Places.House.ToVec2(),rules.Places.Storage.ToVec2()};
			var seedlings=new List<int>();
			for(var index=0;index<state.Cells.Count;index++) {
				var x=index%geometry.Width;var y=index/geometry.Width;var cell=state.Cells[index];
				// The outer ring of cells is never planted.
				if(x<1||y<1||x>geometry.Width-2||y>geometry.Height-2||cell.Path||cell.BuildingId!=null||cell.Land==Land.Built) continue;
				// Cells closer than 2.4 to the house or storage on both axes stay free.
				var crowded=false;foreach(var a in avoid) if(Math.Abs(a.X-x)<2.4f&&Math.Abs(a.Y-y)<2.4f) crowded=true;
				if(crowded) continue;
				// Each four-by-three patch shares one crop at mixed growth stages.
				var patch=x/4*31+y/3*17;var crop=Crops[ForestStartLayout.Hash((uint)(patch+seed))%(uint)Crops.Length];var c=rules.Crop(crop);if(c==null) continue;
				ClearResource(state,cell);cell.GroundLogs=0;cell.Weeds=false;cell.WeedTimer=0;cell.Land=Land.Clear;cell.Soil=Soil.Tilled;cell.Plan=crop;
				var stage=random.Next(c.Stages);cell.Crop=new CropState{CropId=crop,Stage=stage,Progress=random.NextDouble()*c.StageSeconds,Watered=random.NextDouble()<.6,Ready=false};
				state.UnlockedCrops.Add(crop);
				// At most one cell per patch (x%4==1, y%3==1) can be picked, with an 8% chance.
				if(x%4==1&&y%3==1&&random.NextDouble()<.08) seedlings.Add(index);
			}
			// At most two picks get a fresh seedling: indices 0 and count/2, e.g. 0 and 2 of 5.
			// The new crop is the first one in Crops that differs from the current crop.
			for(var i=0;i<Math.Min(2,seedlings.Count);i++) { var cell=state.Cells[seedlings[i*seedlings.Count/2]];var crop=Array.Find(Crops,c=>c!=cell.Crop.CropId);cell.Plan=crop;cell.Crop=new CropState{CropId=crop,Stage=0,Progress=0,Watered=true,Ready=false};state.UnlockedCrops.Add(crop); }
			// Only seed entries that already exist are raised to at least 30; none are lowered or
			// added.
			foreach(var crop in Crops) if(state.Seeds.ContainsKey(crop)) state.Seeds[crop]=Math.Max(state.Seeds[crop],30);
			state.Coins=Math.Max(state.Coins,400);
			state.WorkSchedule=new WorkSchedule {StartHour=6,EndHour=20};
			// The kitchen clears planted cells, so it runs after planting. ClaimedCount is then
			// recounted, which replaces the running increments.
			PrepareKitchen(state,rules);state.ClaimedCount=state.CountClaimed(rules);
		}
		/// <summary>Build the kitchen chain through the normal blueprint/process path.</summary>
		public static void PrepareKitchen(FarmState state, FarmRules rules, int cooks=2) {
			var sim=new FarmSimulation(rules,state);
			foreach(var type in new[]{"campfire","table"}) if(!state.Buildings.Exists(b=>b.Type==type)) {
				var building=rules.Building(type);int best=-1;float bestDistance=float.MaxValue;
				for(var y=1;y+building.Height(0)<state.Height;y++) for(var x=1;x+building.Width(0)<state.Width;x++) {
					// Distance is measured from the middle of the top row. Spots nearer than 2.6
					// to storage are rejected.
					var distance=Vec2.Distance(new Vec2(x+building.Width(0)*.5f,y),rules.Places.Storage.ToVec2());
					if(distance>=bestDistance||distance<2.6f||sim.BuildingFootprintBlocked(x-.49f,y-.49f,x+building.Width(0)-.51f,y+building.Height(0)-.51f,true)) continue;
					var good=true;
					// One row above and one below the footprint must also be free, and any
					// resource there blocks the spot.
					for(var by=y-1;by<y+building.Height(0)+1&&good;by++) for(var bx=x;bx<x+building.Width(0);bx++) {
						var cell=state.Cells[by*state.Width+bx];
						if(cell.Land==Land.Built||cell.BuildingId!=null||cell.Path||rules.Start.Plot.Contains(bx,by)||cell.Resource!=null) {good=false;break;}
					}
					if(good) {best=y*state.Width+x;bestDistance=distance;}
				}
				// When no spot is found, that building is skipped without an error, unlike homes.
				if(best<0) continue;
				var x0=best%state.Width;var y0=best/state.Width;
				for(var y=y0-1;y<y0+building.Height(0)+1;y++) for(var x=x0;x<x0+building.Width(0);x++) {
					var cell=state.Cells[y*state.Width+x];
					ClearResource(state,cell);
					cell.Crop=null;cell.Plan=null;cell.Soil=Soil.Untilled;cell.Weeds=false;cell.WeedTimer=0;
					cell.GroundLogs=0;if(cell.Land!=Land.Clear) cell.Land=Land.Clear;
				}
				var instance=sim.Buildings.PlaceBlueprint(type,x0,y0,0,false);if(instance==null) continue;
				foreach(var cost in building.Costs) { instance.Delivered[cost.Key]=cost.Value;state.Stats[cost.Key].Harvested+=cost.Value;state.Stats[cost.Key].Stored+=cost.Value; }
				instance.Stage=BuildingStage.Done;
			}
			// Keep early testing livable: assign cooks and stock
			// enough ingredients for the first meal chain.
			var assigned=0;
			foreach(var cat in state.Helpers) {
				// Cat 0 and cats without a brain are never counted. At most `cooks` cats become
				// cooks.
				if(cat.Id==0||cat.Brain==null||assigned++>=cooks) continue;
				// A review time of double.MaxValue is never reached, so the cook job stays.
				cat.Brain.Job=CatJob.Cook;cat.Brain.NextJobReview=double.MaxValue;
			}
			// Only ingredients already in the inventory get +12. Stats are raised by the same
			// amount.
			foreach(var item in new[]{"carrot","lettuce","potato"}) if(state.Inventory.ContainsKey(item)) {
				state.Inventory[item]+=12;state.Stats[item].Harvested+=12;state.Stats[item].Stored+=12;
			}
		}
	}
}
