using System.Linq;

namespace ValraVik.Core {
//pure data model. returns (dish,portions) rows, one per dish on the plates;
//a served table with no plates left surfaces as its dish with 0 portions.
public static class TableCardModel {
	/// <summary>
	/// unlike Dish and Portions, this accepts a null table.
	/// </summary>
	public static bool HasDish(BuildingState table) { return table!=null&&table.Portions>0; }
	public static string Dish(BuildingState table) { return table.Dish; }
	public static int Portions(BuildingState table) { return table.Portions; }
	public static System.ValueTuple<string,int>[] Rows(BuildingState table) {
		if(table?.Plates==null) return new System.ValueTuple<string,int>[0];
		// identical dish names merge into one row with their count. Null plates are skipped.
		var rows=table.Plates.Where(p=>p!=null).GroupBy(p=>p).Select(g=>(g.Key,g.Count())).ToArray();
		if(rows.Length==0) return table.Served?new[]{(table.Dish,0)}:new System.ValueTuple<string,int>[0];
		return rows;
	}
	//cat eating at this table's seat, or -1.
	public static int Occupant(FarmState s,int tableId,int seat) {
		foreach(HelperState h in s.Helpers) if(FarmKitchen.IsEatingAtTable(h)&&h.SeatTable==tableId&&h.Seat==seat) return h.Id;
		return -1;
	}
	public static int FilledSeats(FarmState s,int tableId,int seats) {
		int n=0;
		// checks seats 0..seats-1, scanning every helper per seat.
		for(int i=0;i<seats;i++) if(Occupant(s,tableId,i)>=0) n++;
		return n;
	}
	//the next meal-window boundary to switch to:
	//meal start an hour before work, meal end at its close.
	public static System.ValueTuple<bool,int> NextMeal(FarmState s,FarmRules r) {
		WorkSchedule w=s.WorkSchedule; FarmClock clock=FarmClock.At(s.SimTime,r);
		// equal start and end hours fall back to a 7 to 18 window. Otherwise the meal starts an
		// hour before work and wraps, so start 0 gives 23.
		int meal=w.StartHour==w.EndHour?7:(w.StartHour-1+24)%24;
		int end=w.StartHour==w.EndHour?18:w.EndHour;
		// the double modulo keeps hours in [0,24). At hour 20 with meal 7 this is 11.
		double toMeal=((meal-clock.HourOfDay)%24.0+24)%24.0,toEnd=((end-clock.HourOfDay)%24.0+24)%24.0;
		// on a tie the meal start wins.
		return toEnd<toMeal?(true,end):(false,meal);
	}
}
}
