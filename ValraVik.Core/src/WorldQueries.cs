namespace ValraVik.Core
{
    /// <summary>
    /// Progress is the fraction of the current season already passed, from 0 up to just under 1.
    /// </summary>
    public readonly struct SeasonTime
    {
        public readonly Season Season; public readonly double Progress;
        public SeasonTime(Season season, double progress) { this.Season = season; Progress = progress; }
    }

    /// <summary>Seasons are a repeating cycle of days, with snow blowing between the seasons.</summary>
    public static class FarmSeasons
    {
        public static bool IsName(string name) =>
            name == "spring" || name == "summer" || name == "autumn" || name == "winter";

        public static string Name(Season season)
        {
            switch (season)
            {
                case Season.Spring: return "spring";
                case Season.Summer: return "summer";
                case Season.Autumn: return "autumn";
                default: return "winter";
            }
        }

        public static Season Parse(string name)
        {
            switch (name)
            {
                case "spring": return Season.Spring;
                case "summer": return Season.Summer;
                case "autumn": return Season.Autumn;
                case "winter": return Season.Winter;
                default: throw new System.ArgumentException("Unknown season: " + name);
            }
        }

        public static SeasonTime At(double simTime, FarmRules rules)
        {
            // NaN, infinite and negative times throw here rather than turning into a bogus season
            // index.
            if (!FarmRules.Finite(simTime) || simTime < 0) throw new System.ArgumentOutOfRangeException(nameof(simTime));
            // span is the days in one season and days is a full cycle of every season in Order.
            // With 7 days per season and 4 seasons, a cycle is 28 days.
            double span = rules.Day.DaysPerSeason, days = rules.Day.DaysPerSeason * rules.Seasons.Order.Count;
            double offset = FarmClock.CycleDays(simTime, rules.Day, days);
            // The Min keeps the index inside Order if offset ever lands exactly on the cycle
            // length. With 7-day seasons, offset 15.5 gives index 2 and progress 1.5 / 7, about
            // 0.21.
            int index = System.Math.Min((int)(offset / span), rules.Seasons.Order.Count - 1);
            // Parse throws if Order holds a name it does not know.
            return new SeasonTime(Parse(rules.Seasons.Order[index]), offset % span / span);
        }

        /// <summary>Snowfall, fading in over the start of winter and out over the start of spring.</summary>
        public static float Snow(Season season, double progress)
        {
            // t reaches 1 a tenth of the way into the season, and fade eases it in smoothly.
            // Progress 0.05 gives t 0.5 and fade 0.5.
            double t = System.Math.Max(0, System.Math.Min(1, progress * 10)), fade = t * t * (3 - 2 * t);
            if (season == Season.Winter) return (float)fade;
            // Spring starts fully snowy and is clear after its first tenth. Summer and autumn
            // never snow.
            return season == Season.Spring ? (float)(1 - fade) : 0;
        }
    }

    public static class FarmShelter
    {
        public static Vec2 Home(FarmState farm, FarmRules rules, HelperState cat)
        {
            foreach (BuildingState building in farm.Buildings)
                if (building.Id == cat.Home && FarmHomes.IsHut(building))
                    return building.Origin + new Vec2((building.Width(rules) - 1) * .5f, -1);
            // This falls back to the house when the cat's home is not a hut on the farm.
            return rules.Places.House.ToVec2();
        }

        public static Vec2 StorageRoof(FarmRules rules)
        {
            return rules.Places.Storage.ToVec2() + new Vec2(0, -1.15f / rules.Grid.CellSize);
        }

        public static Vec2 FirePoint(BuildingState fire, FarmRules rules)
        {
            return fire.Origin + new Vec2((rules.Building("campfire").Width(fire.Rotation) - 1) * .5f, -1);
        }

        public static bool Fire(FarmState farm, FarmRules rules, HelperState cat, out Vec2 point, bool nearbyOnly = false)
        {
            // With no lit fire, point stays at the cat's own position and the result is false.
            point = cat.Position;
            float best = float.MaxValue;
            bool found = false;
            foreach (BuildingState building in farm.Buildings)
            {
                if (!BuildingSystem.IsCampfireLit(building, farm, rules)) continue;
                Vec2 firePoint = FirePoint(building, rules);
                // Scaling by CellSize puts the distance in the same units as FireRadius.
                float distance = Vec2.Distance(firePoint, cat.Position) * rules.Grid.CellSize;
                // The strict comparison keeps the first of two fires at equal distance.
                if (distance >= best || (nearbyOnly && distance > rules.Weather.FireRadius)) continue;
                found = true;
                best = distance;
                point = firePoint;
            }
            return found;
        }

        public static bool Sheltered(FarmState farm, FarmRules rules, HelperState cat)
        {
            // A lifted or dropped cat is never sheltered, even if InsideHome is set.
            if (cat.Activity == Activity.Lifted || cat.Activity == Activity.Dropped) return false;
            if (cat.InsideHome || Fire(farm, rules, cat, out _, true)) return true;
            // RoofRadius is given in the same units as CellSize, so dividing by it makes the
            // radius comparable with cell positions.
            double radius = rules.Weather.RoofRadius / rules.Grid.CellSize;
            if (Vec2.Distance(cat.Position, StorageRoof(rules)) <= radius) return true;
            foreach (BuildingState building in farm.Buildings)
                if (FarmHomes.IsHut(building) && Vec2.Distance(cat.Position, building.Origin + new Vec2((building.Width(rules) - 1) * .5f, -1)) <= radius)
                    return true;
            return false;
        }

        public static double Cold(FarmState farm, FarmRules rules)
        {
            Season season = FarmSeasons.At(farm.SimTime, rules).Season;
            // This gives 1 all through winter and on autumn nights, and 0 at every other time.
            return season == Season.Winter || (season == Season.Autumn && FarmClock.At(farm.SimTime, rules).IsNight)
                ? 1 : 0;
        }

        /// <summary>Gets wet outdoors in rain or snow, and dries off by a fire, under shelter or outside.</summary>
        public static void TickWet(FarmState farm, FarmRules rules, HelperState cat, double dt)
        {
            FarmWeather weather = FarmWeather.At(farm, rules);
            WeatherRules w = rules.Weather;
            bool sheltered = Sheltered(farm, rules, cat);
            double perMinute;
            if (sheltered || !weather.Wet)
            {
                // A nearby fire dries fastest, then shelter, then the open air. The rates are
                // negated so they lower Wet.
                perMinute = -(Fire(farm, rules, cat, out _, true) ? w.FireDryPerMinute
                    : sheltered ? w.ShelterDryPerMinute : w.OutsideDryPerMinute);
            }
            else perMinute = weather.Rain * w.RainWetPerMinute + weather.Snow * w.SnowWetPerMinute;
            // A day is 1440 game minutes over Day.Seconds real seconds, so this value is in game
            // minutes to match the PerMinute rates. With a 720-second day, one real second is 2
            // minutes.
            double minutes = dt * 1440d / rules.Day.Seconds;
            // Wet is always held between 0 and 1.
            cat.Wet = System.Math.Max(0, System.Math.Min(1, cat.Wet + perMinute * minutes));
        }
    }
}
