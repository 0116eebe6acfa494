using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValraVik.Core
{
    // One entry of the achievement catalog.
    public sealed class AchievementRules
    {
        public string Id;
        public string Category;
        public string Condition;
        public bool Hidden;
        public bool Todo;
    }

    // The date an achievement was earned: day, season, year (year
    // counted from 1), shown as dd/mm/yy.
    public sealed class AchievementDate
    {
        public int Day;
        public int Month;
        public long Year;
        /// <summary>
        /// Only the last two year digits show, so year 123 reads as 23.
        /// </summary>
        public override string ToString() =>
            Day.ToString("00") + "/" + Month.ToString("00") + "/"
            + (Year % 100).ToString("00");
    }

    // The save's achievement block.
    public sealed class AchievementSave
    {
        public double DesktopSeconds;

        public SortedDictionary<string, AchievementDate> Earned
            = new SortedDictionary<string, AchievementDate>(StringComparer.Ordinal);

        public SortedSet<string> MerchantSeen
            = new SortedSet<string>(StringComparer.Ordinal);

        public AchievementProgress Progress
            = new AchievementProgress();
    }

    // The achievement watches; Earned fires for each newly earned one.
    public static class FarmAchievements
    {
        public static event Action<FarmState, string> Earned;
        // The display order of the bell's spreads.
        public static readonly string[] Categories = {
            "farm", "cats", "funny", "building", "seasons" };
        private static readonly string[] Conditions = {
            "firstBridge", "secondIsland", "logTrip", "napOnDuty",
            "bump", "butterfly", "pumpkinDrop", "lazyWatch", "grumpyDawn",
            "fullBasket", "treeSeasons", "perfectShift", "weekPeace",
            "harvest", "carrots100", "everyCrop", "coins1000", "secondCat",
            "fiveJobs", "hut", "winter", "year", "lift", "desktopHour" };

        // The animal watches, checked only while animals are enabled.
        private static readonly string[] AnimalConditions = {
            "firstYoung", "firstGoodbye", "fullBarn", "mudBath", "hungryMoo" };

        public static void ValidateRules(FarmRules rules)
        {
            // 24 base entries, plus 5 animal entries when that content is added: 29.
            int total = rules.AnimalContentAdded ? 29 : 24;
            FarmRules.Require(
                rules.Achievements != null
                && rules.Achievements.Count == total
                && rules.Achievements.All(a => a != null
                    && !string.IsNullOrWhiteSpace(a.Id)
                    && Categories.Contains(a.Category)
                    && a.Hidden == (a.Category == "funny"))
                && rules.Achievements.Take(24).All(a => a.Todo
                    ? a.Condition == null : Conditions.Contains(a.Condition))
                && rules.Achievements.Skip(24).All(a => !a.Todo
                    && AnimalConditions.Contains(a.Condition))
                && rules.Achievements.Skip(24).Select(a => a.Condition)
                    .Distinct().Count() == total - 24
                && rules.Achievements.Select(a => a.Id).Distinct().Count()
                    == total,
                "Invalid achievements table.");
        }

        public static void ValidateSave(
            FarmState s, FarmRules rules)
        {
            AchievementSave a = s.Achievements;
            FarmRules.Require(a != null
                && a.Progress != null && a.Progress.Day >= 0
                && a.Progress.Day <= FarmClock.At(s.SimTime, rules).DayIndex
                && a.Progress.PeaceDays >= 0
                && a.Progress.PeaceDays
                    <= 7
                && a.Progress.TreeSeasons != null
                && a.Progress.TreeSeasons.All(p =>
                    !string.IsNullOrWhiteSpace(p.Key)
                    && p.Value > 0
                    && p.Value <= 15)
                && a.Earned != null && a.MerchantSeen != null
                && FarmRules.Finite(a.DesktopSeconds) && a.DesktopSeconds >= 0
                && a.Earned.All(p => rules.Achievements.Any(r =>
                    r.Id == p.Key && !r.Todo)
                    && p.Value != null && p.Value.Day >= 1
                    && p.Value.Day <= rules.Day.DaysPerSeason
                    && p.Value.Month >= 1
                    && p.Value.Month <= rules.Seasons.Order.Count
                    && p.Value.Year >= 1)
                && a.MerchantSeen.All(id => rules.Crop(id) != null),
                "Invalid achievement save.");
        }

        // One spread of a category, in the catalog's own order.
        public static AchievementRules[] Spread(
            FarmRules rules, string category, int spread,
            int perPage = 12)
        {
            // A negative spread reads as the first. Spread 1 with 12 per page gives that
            // category's 13th to 24th entries.
            return rules.Achievements.Where(a => a.Category == category)
                .Skip(Math.Max(0, spread) * perPage).Take(perPage).ToArray();
        }

        // The panel never names an undiscovered hidden achievement —
        // icon, name, description and unlock date withheld alike.
        public static bool Concealed(
            AchievementRules rule, AchievementSave save) =>
            rule.Hidden && !save.Earned.ContainsKey(rule.Id);

        // Checks every unearned achievement; trigger names an event
        // that just happened.
        public static void Check(
            FarmState s, FarmRules rules, string trigger = null)
        {
            foreach (AchievementRules rule in rules.Achievements)
            {
                if (rule.Todo
                    || s.Achievements.Earned.ContainsKey(rule.Id))
                    continue;
                // Animal watches wait while animals are disabled; they stay unearned, not lost.
                if (AnimalConditions.Contains(rule.Condition)
                    && !rules.AnimalsEnabled)
                    continue;
                bool earned = rule.Condition switch
                {
                    "harvest" => rules.Crops.Any(c =>
                        s.Stats[c.Id].Harvested > 0),
                    "carrots100" => s.Stats["carrot"].Harvested >= 100,
                    "everyCrop" => rules.Crops.All(c =>
                        s.Stats[c.Id].Harvested > 0),
                    "coins1000" => s.Coins >= 1000,
                    "secondCat" => s.Helpers.Count >= 2,
                    "fiveJobs" => FarmPanelModel.Jobs
                        .Where(j => j != CatJob.None)
                        .All(j => s.Helpers.Any(h =>
                            h.Brain?.Job == j)),
                    "hut" => s.Buildings.Any(b =>
                        b.Type == "hut" && b.Stage == BuildingStage.Done),
                    "winter" => s.SimTime >=
                        rules.Day.Seconds * rules.Day.DaysPerSeason
                        * rules.Seasons.Order.IndexOf("winter")
                        - rules.Day.Seconds * rules.Day.StartHour / 24d,
                    "year" => s.SimTime >=
                        rules.Day.Seconds * rules.Day.DaysPerSeason
                        * rules.Seasons.Order.Count,
                    "lift" => trigger == "lift",
                    "desktopHour" =>
                        s.Achievements.DesktopSeconds
                        >= 3600d,
                    "fullBarn" => new[] { "hen", "pig", "cow" }.All(species =>
                        s.Animals.Any(animal =>
                            animal.Species == species)),
                    _ => trigger != null && rule.Condition == trigger,
                };
                if (earned)
                {
                    // Days are counted from 1 here. With 28 days a season and 4 seasons, day index
                    // 30 gives day 2, month 2, year 1.
                    long day = FarmClock.At(
                        s.SimTime, rules).DayIndex - 1;
                    s.Achievements.Earned.Add(rule.Id, new AchievementDate {
                        Day = (int)(day % rules.Day.DaysPerSeason) + 1,
                        Month = (int)(day / rules.Day.DaysPerSeason
                            % rules.Seasons.Order.Count) + 1,
                        Year = day / (rules.Day.DaysPerSeason
                            * rules.Seasons.Order.Count) + 1,
                    });
                    // The entry is stored before the event fires, so handlers already see it
                    // earned.
                    Earned?.Invoke(s, rule.Id);
                }
            }
        }

        // The desktop clock's seconds, capped at the one hour the
        // watch needs.
        public static void DesktopTime(
            FarmState s, FarmRules rules, double seconds)
        {
            // NaN, infinity and negative time are rejected before they can reach the save.
            if (!FarmRules.Finite(seconds) || seconds < 0)
                throw new ArgumentOutOfRangeException(nameof(seconds));
            // Capped at 3600 so the stored value stays small and the one-hour watch stays
            // reachable.
            s.Achievements.DesktopSeconds = Math.Min(
                3600d,
                s.Achievements.DesktopSeconds + seconds);
            Check(s, rules);
        }
    }
}
