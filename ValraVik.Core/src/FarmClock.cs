using System;

namespace ValraVik.Core {
   /// <summary>
   /// Adding delta%24 plus 24 keeps the sum non-negative, so a start of 2 stepped by -5 gives 21.
   /// </summary>
   public sealed class WorkSchedule { public int StartHour=8,EndHour=17;public bool Contains(FarmClock clock)=>clock.IsWithin(StartHour,EndHour);public void StepStart(int delta)=>StartHour=(StartHour+delta%24+24)%24;public void StepEnd(int delta)=>EndHour=(EndHour+delta%24+24)%24;internal void Validate()=>FarmRules.Require(StartHour>=0&&StartHour<24&&EndHour>=0&&EndHour<24,"Invalid work schedule."); }
   public sealed class WorkSchedulePreset { public string Id;public int StartHour,EndHour;public WorkSchedule Create()=>new(){StartHour=StartHour,EndHour=EndHour}; }
   /// <summary>
   /// Phases must run dawn, day, noon, dusk, night within one day, and the four-season length must
   /// stay finite.
   /// </summary>
   public sealed class DayRules { public double Seconds,StartHour,DawnHour,DayHour,DuskHour,NightHour;public int DaysPerSeason;internal void Validate()=>FarmRules.Require(FarmRules.Finite(Seconds)&&Seconds>0&&FarmRules.Finite(Seconds*DaysPerSeason*4)&&DaysPerSeason>0&&FarmRules.Finite(StartHour)&&StartHour>=0&&StartHour<24&&FarmRules.Finite(DawnHour)&&FarmRules.Finite(DayHour)&&FarmRules.Finite(DuskHour)&&FarmRules.Finite(NightHour)&&DawnHour>=0&&DawnHour<DayHour&&DayHour<12&&DuskHour>12&&DuskHour<NightHour&&NightHour<24,"Invalid day clock rules."); }
   public readonly struct FarmClock {
      /// <summary>
      /// The tiny offset stops 7.5 hours reading as 29 minutes through float error.
      /// </summary>
      public readonly long DayIndex;public readonly double HourOfDay,Daylight;public readonly DayPhase Phase;public int Hour=>(int)HourOfDay;public int Minute=>Math.Min(59,(int)((HourOfDay-Hour)*60+0.00000001));public bool IsNight=>Phase==DayPhase.Night;
      FarmClock(long day,double hour,DayPhase phase,double daylight){DayIndex=day;HourOfDay=hour;Phase=phase;Daylight=daylight;}
      public static FarmClock At(double simTime,FarmRules rules)=>At(simTime,rules.Day);
      /// <summary>
      /// DayIndex is 1-based and includes the start-hour offset: with 600-second days starting at
      /// 6, time 450 falls on day 2. It saturates at long.MaxValue. Light eases from 0 to 0.6 over
      /// dawn, rises to 1 at noon, falls back to 0.6 at dusk, and reaches 0 at night.
      /// </summary>
      public static FarmClock At(double simTime,DayRules day){if(!FarmRules.Finite(simTime)||simTime<0)throw new ArgumentOutOfRangeException(nameof(simTime));double absoluteDay=simTime/day.Seconds+day.StartHour/24;double hour=CycleDays(simTime,day,1)*24;DayPhase p=hour<day.DawnHour||hour>=day.NightHour?DayPhase.Night:hour<day.DayHour?DayPhase.Dawn:hour<day.DuskHour?DayPhase.Day:DayPhase.Dusk;double light=p==DayPhase.Night?0:p==DayPhase.Dusk?0.6*(1-Ease((hour-day.DuskHour)/(day.NightHour-day.DuskHour))):p==DayPhase.Dawn?0.6*Ease((hour-day.DawnHour)/(day.DayHour-day.DawnHour)):(hour<=12?0.6+0.4*Ease((hour-day.DayHour)/(12-day.DayHour)):1-0.4*Ease((hour-12)/(day.DuskHour-12)));return new FarmClock(absoluteDay>=9.2233720368547758E+18?long.MaxValue:(long)Math.Floor(absoluteDay)+1,hour,p,light);}
      /// <summary>
      /// Equal start and end covers the whole day, and a start after the end wraps midnight, so 22
      /// to 6 includes 3. HoursUntil stays in [0,24), so from 22 to 6 is 8.
      /// </summary>
      static double Ease(double t)=>t*t*(3-2*t);internal static double CycleDays(double simTime,DayRules day,double cycleDays)=>(simTime%(day.Seconds*cycleDays)+day.Seconds*(day.StartHour/24))%(day.Seconds*cycleDays)/day.Seconds;static double Wrap(double hour)=>FarmRules.Finite(hour)?(hour%24+24)%24:throw new ArgumentOutOfRangeException(nameof(hour));public double HoursUntil(double hour)=>Wrap(Wrap(hour)-HourOfDay);public bool IsWithin(double startHour,double endHour){double start=Wrap(startHour),end=Wrap(endHour);return start==end||(start<end?HourOfDay>=start&&HourOfDay<end:HourOfDay>=start||HourOfDay<end);}
   }
}
