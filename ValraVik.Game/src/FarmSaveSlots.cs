using System;
using System.IO;
using UnityEngine;
using Newtonsoft.Json.Linq;
using ValraVik.Core;

namespace ValraVik.Game
{
    /// <summary>Where a slot keeps its farm. Slot 1 keeps the unnumbered file name, so an
    /// existing single save remains slot 1; the other slots carry their number.</summary>
    public static class FarmSaveSlots
    {
        public const int Count = 5;
        const string ActiveKey = "Rallefen.SaveSlot";

        public static string SaveFile(int slot) { return "valravik-save" + Suffix(slot) + ".json"; }
        public static string CatFile(int slot)  { return "valravik-cat" + Suffix(slot) + ".json"; }

        /// <summary>
        /// Slot 1 gives "valravik-save.json" and slot 3 gives "valravik-save-3.json". Any
        /// value of 1 or below gets no suffix.
        /// </summary>
        static string Suffix(int slot) { return slot > 1 ? "-" + slot : ""; }

        public static int Active
        {
            get
            {
                int slot = PlayerPrefs.GetInt(ActiveKey, 1);
                // A stored value outside 1 to Count falls back to slot 1.
                return slot >= 1 && slot <= Count ? slot : 1;
            }
            // Out-of-range values are clamped (7 becomes 5, 0 becomes 1) and written to disk at
            // once.
            set { PlayerPrefs.SetInt(ActiveKey, Math.Max(1, Math.Min(Count, value))); PlayerPrefs.Save(); }
        }

        public static string SavePath(int slot) { return Path.Combine(Application.persistentDataPath, SaveFile(slot)); }
        public static string CatPath(int slot)  { return Path.Combine(Application.persistentDataPath, CatFile(slot)); }

        public static bool Exists(int slot) { return File.Exists(SavePath(slot)); }

        public static bool Any()
        {
            for (int i = 1; i <= Count; i++) if (Exists(i)) return true;
            return false;
        }

        /// <summary>The lowest-numbered free slot, or -1 when every slot is taken.</summary>
        public static int FirstEmpty()
        {
            for (int i = 1; i <= Count; i++) if (!Exists(i)) return i;
            return -1;
        }

        public static int MostRecent()
        {
            int best = -1;
            DateTime when = DateTime.MinValue;
            for (int i = 1; i <= Count; i++)
            {
                if (!Exists(i)) continue;
                // UTC stamps keep a daylight-saving change from reordering saves. With equal
                // stamps the lower slot wins, because the comparison is strict.
                DateTime stamp = File.GetLastWriteTimeUtc(SavePath(i));
                if (best < 0 || stamp > when) { best = i; when = stamp; }
            }
            return best;
        }

        /// <summary>The file, its backup and temporary copies, then the cat's own file. If the
        /// deleted slot was the active one, the most recent remaining slot becomes active.</summary>
        public static void Delete(int slot)
        {
            // Files that are not there are skipped, so deleting a slot that is already partly gone
            // does not throw.
            foreach (string path in new[] { SavePath(slot), SavePath(slot) + ".bak", SavePath(slot) + ".tmp", CatPath(slot) })
                if (File.Exists(path)) File.Delete(path);
            // Active is read after the files are gone, so MostRecent only considers the remaining
            // slots. With none left, slot 1 becomes active.
            if (Active == slot)
            {
                int other = MostRecent();
                Active = other > 0 ? other : 1;
            }
        }

        /// <summary>Read a slot: a file that is not there is an empty slot, and one that is there
        /// but will not read is shown as unreadable rather than hidden.</summary>
        public static SlotSummary Read(int slot, FarmRules rules)
        {
            if (!Exists(slot)) return SlotSummary.Empty(slot);
            try { return Summarise(slot, File.ReadAllText(SavePath(slot)), rules, File.GetLastWriteTime(SavePath(slot))); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                || e is Newtonsoft.Json.JsonException || e is FormatException || e is ArgumentException)
            {
                UnityEngine.Debug.LogWarning("Save slot " + slot + ": " + e.Message);
                return new SlotSummary { Slot = slot, Exists = true, Unreadable = true, Saved = File.GetLastWriteTime(SavePath(slot)) };
            }
        }

        /// <summary>Takes the JSON and the file's stamp rather than reading a real slot, so it
        /// can be tested without a save folder.</summary>
        public static SlotSummary Summarise(int slot, string json, FarmRules rules, DateTime saved)
        {
            var o = JObject.Parse(json);
            // A missing simTime counts as 0, and a missing coins value also becomes 0.
            double simTime = (double?)o["simTime"] ?? 0;
            var calendar = FarmClock.At(simTime, rules);
            var season = FarmSeasons.At(simTime, rules);
            // Days per year is DaysPerSeason times the number of seasons, rounded and at least 1
            // so the year division never divides by zero. For example, 7 × 4 = 28.
            long daysPerYear = Math.Max(1, (int)Math.Round((double)rules.Day.DaysPerSeason * rules.Seasons.Order.Count));
            int cats = 0;
            // Every helper entry not marked visitor true counts as a cat. Without a helpers array
            // the count is 0.
            if (o["helpers"] is JArray helpers)
                foreach (JToken helper in helpers)
                    if ((bool?)helper["visitor"] != true) cats++;
            // Year treats DayIndex as 1-based: with 28-day years, days 1 to 28 are year 1 and day
            // 29 is year 2.
            return new SlotSummary
            {
                Slot = slot, Exists = true,
                Day = calendar.DayIndex, Season = FarmSeasons.Name(season.Season),
                Year = (int)((calendar.DayIndex - 1) / daysPerYear + 1),
                Cats = cats, Cookies = (long?)o["coins"] ?? 0, Saved = saved,
            };
        }

        public static string SavedLabel(DateTime saved, DateTime now, string language)
        {
            // Invariant culture keeps the time in 24-hour form on every device.
            string time = saved.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            if (saved.Date == now.Date) return FarmText.Format("load.today", time);
            if (saved.Date == now.Date.AddDays(-1)) return FarmText.Format("load.yesterday", time);
            // Older saves show a month and day in the language's own order.
            switch (language)
            {
                case "ja": return saved.Month + "月" + saved.Day + "日";
                case "zh-CN": return saved.Month + "月" + saved.Day + "日";
                case "en": return saved.ToString("MMM d", System.Globalization.CultureInfo.GetCultureInfo("en-US"));
                // Abbreviated month names can end in a period, and it is dropped here.
                case "ru": return saved.ToString("d MMM", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")).TrimEnd('.');
                // Every language other than ja, zh-CN, en and ru uses Spanish month names.
                default: return saved.ToString("d MMM", System.Globalization.CultureInfo.GetCultureInfo("es-ES")).TrimEnd('.');
            }
        }
    }

    public sealed class SlotSummary
    {
        public int Slot;
        public bool Exists, Unreadable;
        public int Year, Cats;
        public long Day, Cookies;
        public string Season;
        public DateTime Saved;

        public static SlotSummary Empty(int slot) { return new SlotSummary { Slot = slot }; }

        public string Name     { get { return FarmText.Format("load.farm", Slot); } }
        /// <summary>
        /// An unreadable slot never sets Day, Season or Year, so it shows fixed text instead.
        /// </summary>
        public string Calendar { get { return Unreadable ? FarmText.Get("load.unreadable")
            : FarmText.Format("load.calendar", Day, FarmText.Get("season." + Season), Year); } }
    }
}
