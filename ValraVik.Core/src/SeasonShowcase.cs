using System;
using System.Collections.Generic;

namespace ValraVik.Core {
public readonly struct ShowcaseCrop {
	public readonly string Crop; public readonly int Stage, X, Y;
	public ShowcaseCrop(string crop,int stage,int x,int y){Crop=crop;Stage=stage;X=x;Y=y;}
}
/// <summary>
/// lays out every stage of every crop and tree near the start origin, for display.
/// </summary>
public static class SeasonShowcase {
	public static List<ShowcaseCrop> Crops(FarmRules rules) {
		int ox=rules.Start.Origin?.X??0,oy=rules.Start.Origin?.Y??0; var result=new List<ShowcaseCrop>();
		for(int c=0;c<rules.Crops.Count;c++) for(int s=0;s<rules.Crops[c].Stages;s++) {
			// six crop rows per band, each band 4 cells wide, one cell per stage. Crop 7 stage 2
			// lands at origin +(1+4+2, 1+1) = (7, 2).
			int x=ox+1+c/6*4+s,y=oy+1+c%6; if(!rules.InBounds(x,y)||rules.IsBuilt(x,y)) throw new InvalidOperationException("Showcase crop block does not fit.");
			result.Add(new ShowcaseCrop(rules.Crops[c].Id,s,x,y));
		}
		return result;
	}
	public static List<OrchardTree> Trees(FarmRules rules) {
		int ox=rules.Start.Origin?.X??0,oy=rules.Start.Origin?.Y??0; var result=new List<OrchardTree>();
		// trees start 14 cells right of the origin, 3 cells per stage, 4 rows per tree.
		for(int t=0;t<rules.Trees.Count;t++) for(int s=0;s<rules.Trees[t].Stages;s++) result.Add(new OrchardTree{Tree=rules.Trees[t].Id,Stage=s,X=ox+14+s*3,Y=oy+5+t*4});
		return result;
	}
	public static FarmState Create(FarmRules rules) {
		// the fixed seed makes the showcase farm the same every run.
		var s=FarmState.Create(rules,1234,false); s.Helpers.Clear(); s.Brain.Cats.Clear();
		foreach(CellState c in s.Cells){c.Resource=null;c.Path=false;c.GroundLogs=0;}
		// cells are row-major (y*Width+x). A wild cell turned into a plot is counted as claimed.
		foreach(ShowcaseCrop item in Crops(rules)){CellState c=s.Cells[item.Y*rules.Grid.Width+item.X];if(c.Land==Land.Wild)s.ClaimedCount++;c.Land=Land.Clear;c.Soil=Soil.Tilled;c.Crop=new CropState{CropId=item.Crop,Stage=item.Stage};}
		foreach(CropRules crop in rules.Crops)s.UnlockedCrops.Add(crop.Id);
		return s;
	}
}
}
