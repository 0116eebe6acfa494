using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ValraVik.Core
{
    // The small state behind the streak and shift achievements: the
    // last counted day, the days since a fight, the tree-season masks
    // and the unsaved per-shift guards.
    public sealed class AchievementProgress
    {
        public long Day;
        public int PeaceDays;
        public bool FightToday;

        // "tree:x:y" → bitmask of the seasons that tree has been seen in.
        public SortedDictionary<string, int> TreeSeasons
            = new SortedDictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// These guards are not saved. Begin clears Shift, so a shift running at save time never
        /// completes after a load.
        /// </summary>
        [JsonIgnore] public bool Shift;
        [JsonIgnore] public bool Spoiled;
        [JsonIgnore] public int Start;
        [JsonIgnore] public int End;
    }

    // The farm events that feed the achievement watches.
    public static class FarmAchievementEvents
    {
        /// <summary>
        /// Visitors, leaving or arriving cats and cats without a brain never count toward or
        /// trigger a watch.
        /// </summary>
        private static bool Resident(HelperState h) =>
            !h.Visitor && !h.Leaving && !h.Arriving && h.Brain != null;

        // Watching somebody work: holding a task, a load, or a dish in
        // the kitchen.
        private static bool Working(HelperState h) =>
            Resident(h) && (h.Task != null || h.Carrying != null
                || h.Activity == Activity.Cook)
            && h.Activity != Activity.Sleep && h.Activity != Activity.Idle
            && h.Activity != Activity.Lifted && h.Activity != Activity.Fight;

        public static void Reaction(
            FarmState s, FarmRules r, HelperState cat, string reaction)
        {
            if (!Resident(cat))
                return;

            if (reaction == "trip")
            {
                // A trip spoils the running shift even when no watch fires.
                s.Achievements.Progress.Spoiled = true;
                FarmAchievements.Check(s, r, "bump");
                if (cat.Carrying?.CropId == "wood")
                    FarmAchievements.Check(s, r, "logTrip");
                if (cat.Carrying?.CropId == "pumpkin")
                    FarmAchievements.Check(s, r, "pumpkinDrop");
            }

            if (reaction == "chase-butterfly")
                FarmAchievements.Check(s, r, "butterfly");

            if (reaction == "nap-on-job"
                && BrainRhythm.OnDuty(s, cat, FarmClock.At(s.SimTime, r)))
            {
                s.Achievements.Progress.Spoiled = true;
                // A lazy cat napping on duty while others work nearby
                // also earns the watch.
                FarmAchievements.Check(s, r, "napOnDuty");
                // The lazy watch needs at least two other working helpers within 3 units of the
                // napper.
                if (cat.Brain.Drive == CatDrive.Lazy
                    && s.Helpers.Count(h =>
                        h != cat && Working(h)
                        && Vec2.Distance(cat.Position, h.Position)
                            <= 3f)
                    >= 2)
                    FarmAchievements.Check(s, r, "lazyWatch");
            }
        }

        // The one watch for a full basket of crops.
        public static void Stored(FarmState s, FarmRules r)
        {
            // Summed as long so large stocks cannot overflow; 100 is across all crops together.
            if (r.Crops.Sum(c => (long)s.Inventory[c.Id])
                >= 100)
                FarmAchievements.Check(s, r, "fullBasket");
        }

        public static void Fight(FarmState s)
        {
            s.Achievements.Progress.Spoiled = true;
            s.Achievements.Progress.FightToday = true;
            s.Achievements.Progress.PeaceDays = 0;
        }

        // A changed schedule ends the running shift's count.
        public static void ScheduleChanged(FarmState s) =>
            s.Achievements.Progress.Shift = false;

        public static void PopulationChanged(FarmState s)
        {
            if (s.Helpers.Count(Resident) < 3)
                s.Achievements.Progress.Spoiled = true;
        }

        // Sets the watches up before the first update.
        public static void Begin(FarmState s, FarmRules r)
        {
            AchievementProgress p = s.Achievements.Progress;
            // Day 0 marks fresh progress. Marking today as a fight day keeps the first day change
            // from counting as peaceful.
            if (p.Day == 0)
            {
                p.Day = FarmClock.At(s.SimTime, r).DayIndex;
                p.FightToday = true;
            }

            p.Shift = false;
            // Loading exactly at the start hour opens the shift, as the hourly tick would.
            if (Math.Abs(FarmClock.At(s.SimTime, r).HourOfDay
                    - s.WorkSchedule.StartHour) < 1e-8)
                Hour(s, r);
            Season(s, r);
            Stored(s, r);
        }

        private static void Season(FarmState s, FarmRules r)
        {
            SortedDictionary<string, int> seen = s.Achievements.Progress.TreeSeasons;
            var keys = new HashSet<string>(r.Orchard.Select(t =>
                t.Tree + ":" + t.X + ":" + t.Y));
            // Trees gone from the orchard lose their masks, so removed trees cannot earn the
            // watch.
            foreach (string k in seen.Keys.Where(k => !keys.Contains(k)).ToArray())
                seen.Remove(k);
            // One bit per season index. 15 is bits 0 to 3, meaning seasons 0 to 3 were all seen.
            int bit = 1 << (int)FarmSeasons.At(s.SimTime, r).Season;
            foreach (string k in keys)
            {
                seen.TryGetValue(k, out int mask);
                seen[k] = mask | bit;
            }

            if (seen.Values.Any(mask => mask == 15))
                FarmAchievements.Check(s, r, "treeSeasons");
        }

        public static void Hour(FarmState s, FarmRules r)
        {
            FarmClock clock = FarmClock.At(s.SimTime, r);
            AchievementProgress p = s.Achievements.Progress;
            if (p.Day != clock.DayIndex)
            {
                // A day with a fight resets the streak, and the streak caps at 7, matching the
                // save check.
                p.PeaceDays = p.FightToday
                    ? 0 : Math.Min(7, p.PeaceDays + 1);
                p.Day = clock.DayIndex;
                p.FightToday = false;
                if (p.PeaceDays >= 7)
                    FarmAchievements.Check(s, r, "weekPeace");
                Season(s, r);
            }

            WorkSchedule sch = s.WorkSchedule;
            // A schedule edited mid-shift cancels the shift even if the event was missed.
            if (p.Shift && (p.Start != sch.StartHour
                || p.End != sch.EndHour))
                p.Shift = false;
            // The shift closing bell.
            if (clock.Hour == sch.EndHour)
            {
                if (p.Shift && !p.Spoiled
                    && s.Helpers.Count(Resident) >= 3)
                    FarmAchievements.Check(s, r, "perfectShift");
                p.Shift = false;
            }

            if (clock.Hour == sch.StartHour)
            {
                p.Shift = true;
                // A shift is spoiled from the start with fewer than 3 residents or a fight under
                // way.
                p.Spoiled = s.Helpers.Count(Resident) < 3 || s.Fight != null;
                p.Start = sch.StartHour;
                p.End = sch.EndHour;
            }

            // The hour after start wraps at midnight: a start of 23 checks hour 0.
            if (clock.Hour == (sch.StartHour + 1) % 24
                && s.Helpers.Any(h => Resident(h)
                    && h.Brain.Has(CatTrait.Grumpy)
                    && h.Activity == Activity.Sleep))
                FarmAchievements.Check(s, r, "grumpyDawn");
        }
    }
}
