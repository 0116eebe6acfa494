using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraVik.Core {
	public static class FarmPanelModel {
		public static readonly CatJob[] Jobs={CatJob.Farmer,CatJob.Woodcutter,CatJob.Builder,CatJob.Carrier,CatJob.Cook,CatJob.Rancher,CatJob.None};

		public static string Beds(FarmSimulation sim) => FarmText.Format("homes.beds",sim.State.Helpers.Count,sim.Beds)+(sim.State.WaitingArrivals>0?FarmText.Format("homes.waiting",sim.State.WaitingArrivals):"");
		/// <summary>
		/// Crops use their stage-3 sprite; bugs and animal goods use a goods icon; any other id
		/// gets null.
		/// </summary>
		public static string RequirementIconKey(FarmRules rules,string id) => rules.Crop(id)!=null?"Crops/Painted/"+id+"_s3":id=="bugs"||FarmAnimals.Good(rules,id)?"Buildings/Painted/goods_"+id:null;
		public static HelperIdleReason IdleReason(HelperState cat)=>cat.IdleReason;
		public static string StatusKey(FarmSimulation sim, HelperState cat) {
			// Hunger is checked first, so it outranks sleep and stress.
			var b=cat.Brain;if(b.Hunger<15)return "status.starving";if(b.Hunger<45)return "status.hungry";
			if(cat.Activity==Activity.Sleep){
				if(cat.Phase==HelperPhase.Rest)return "status.sleep_bed";
				if(cat.Phase==HelperPhase.OutsideRest)return FarmShelter.Sheltered(sim.State,sim.Rules,cat)?"status.sleep_sheltered":"status.sleep_outside";
				// Sleep in any other phase shows no status, which also hides stress and joy.
				return null;
			}
			if(b.Stress>=70)return "status.stressed";if(b.Stress>=40)return "status.grumpy";
			if (BrainMorale.Joyful(sim.State, cat)) return "status.joyful";
			return null;
		}
		public static double Stress(HelperState cat)=>cat.Brain.Stress;
		public static double Morale(FarmRules rules, HelperState cat)=>BrainMorale.Morale(rules,cat);
		public static double Expectation(FarmRules rules, HelperState cat)=>BrainMorale.Expectation(rules,cat.Brain);
		public static IEnumerable<CatMoraleMood> Moods(HelperState cat)=>cat.Brain.Moods;
		public static int Level(FarmRules rules,HelperState cat,CatJob job)=>BrainSkills.Level(rules,cat.Brain,job);
		public static int Tier(FarmRules rules,HelperState cat,CatJob job)=>BrainSkills.Tier(rules,cat.Brain,job);
		/// <summary>
		/// Level 10 is treated as the cap and reports 0 XP to go.
		/// </summary>
		public static double XpToNextLevel(FarmRules rules,HelperState cat,CatJob job){var level=BrainSkills.Level(rules,cat.Brain,job);return level<BrainSkills.MaxLevel?BrainSkills.XpForLevel(rules,level+1)-BrainSkills.Xp(cat.Brain,job):0;}
		public static IEnumerable<CatJob> Interests(HelperState cat)=>BrainSkills.Interests(cat.Brain);
		/// <summary>One 0–1 meter becomes width; bad data renders empty.</summary>
		public static double BarWidth(double value,double width)=>double.IsNaN(value)?0:Math.Max(0,Math.Min(1,value))*width;
		/// <summary>Linear schedule timeline. Hour 24 lands on x24.</summary>
		public static double HourX(double hour,double x0,double x24)=>x0+hour/24*(x24-x0);
		/// <summary>Keep a peg-centred label inside the visible schedule.</summary>
		public static double BubbleCenter(double pegX,double x0,double x24,double width)=>Math.Max(x0+width/2,Math.Min(x24-width/2,pegX));
		/// <summary>Visual-only endpoint transform used by schedule pegs, gaps, and labels.</summary>
		public static int EndPegHour(int start,int end)=>end==0&&start!=0?24:end;
		/// <summary>Draggable schedule bands; each endpoint handle keeps its radius
		/// clear. Equal endpoints share a single handle.</summary>
		public static IEnumerable<(double Left,double Right)> ScheduleBands(int start,int end,double x0,double x24,double radius){
			// Distinct merges equal endpoints into one handle. Sorting lets `left` only move
			// rightward.
			var ends=new[]{HourX(start,x0,x24),HourX(EndPegHour(start,end),x0,x24)}.Distinct().OrderBy(x=>x).ToArray();
			foreach(var segment in Segments(start,end)){
				double left=HourX(segment.Start,x0,x24),right=HourX(segment.End,x0,x24);
				foreach(var end2 in ends){
					if(end2+radius<=left||end2-radius>=right)continue;
					// This piece ends where the handle's radius begins; the next starts past it.
					if(end2-radius>left)yield return(left,end2-radius);
					left=Math.Max(left,end2+radius);
				}
				if(right>left)yield return(left,right);
			}
		}
		/// <summary>Map pointer x to the nearest hour, clamped to the day.</summary>
		public static int DragHour(double x,double x0,double x24)=>(int)Math.Round(Math.Max(0,Math.Min(24,(x-x0)*24/(x24-x0))),MidpointRounding.AwayFromZero)%24;
		public static (int Start,int End) Preferred(CatBodyClock? clock)=>BrainRhythm.FavouriteHours(clock);
		/// <summary>One or two contiguous hour slices; equal endpoints are twenty-four hours.</summary>
		public static (int Start,int End)[] Segments(int start,int end){
			if(start==end)return new[]{(0,24)};
			if(start<end)return new[]{(start,end)};
			// A wrapping shift splits in two, e.g. 22–6 → (22,24) and (0,6).
			return new[]{(start,24),(0,end)};
		}
		/// <summary>
		/// Example: 22–6 → (6-22+24)%24 = 8 hours.
		/// </summary>
		public static int Duration(int start,int end)=>start==end?24:(end-start+24)%24;
		/// <summary>Hour-weighted overlap across every segment on the circular day.</summary>
		public static int Overlap(int start,int end,int otherStart,int otherEnd){
			var value=0;
			// Example: 22–6 against 4–8 overlaps only in (0,6)∩(4,8), which gives 2.
			foreach(var a in Segments(start,end)) foreach(var b in Segments(otherStart,otherEnd)) value+=Math.Max(0,Math.Min(a.End,b.End)-Math.Max(a.Start,b.Start));
			return value;
		}
		/// <summary>Hard disagreement: the shift is outside the preferred window for most of the shift.</summary>
		public static bool Clash(CatBodyClock? clock,WorkSchedule shift){
			var preferred=Preferred(clock);
			// Overlap of exactly half the shift is not a clash, e.g. 7 of 14 hours.
			return Overlap(preferred.Start,preferred.End,shift.StartHour,shift.EndHour)*2<Duration(shift.StartHour,shift.EndHour);
		}
		/// <summary>Night Owls sleep through a shift that mostly falls in their
		/// sleeping hours; any other clash makes a cat grumpy.</summary>
		public static string ScheduleMood(CatBodyClock? clock,WorkSchedule shift)
			=>clock==CatBodyClock.NightOwl&&Overlap(4,20,shift.StartHour,shift.EndHour)*2>Duration(shift.StartHour,shift.EndHour)?"sleep":Clash(clock,shift)?"grumpy":"happy";
		/// <summary>
		/// The uint cast keeps the index non-negative after the product wraps. The same id always
		/// maps to the same name. Entries are trimmed, so spaces after commas are allowed.
		/// </summary>
		public static string Name(int id) { var names=FarmText.Get("cat.names").Split(','); return names[unchecked((int)((uint)(id*-1640531535)%names.Length))].Trim(); }
	}
}
