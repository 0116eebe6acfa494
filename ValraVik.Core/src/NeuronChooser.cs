using System;

namespace ValraVik.Core;

/// <summary>Execution context for predicates and formulas.</summary>
public readonly struct BrainContext
{
    /// <summary>Rules snapshot.</summary>
    public readonly FarmRules Rules;

    /// <summary>Mutable farm state.</summary>
    public readonly FarmState Farm;

    /// <summary>Current helper.</summary>
    public readonly HelperState Cat;

    /// <summary>Bit mask of available work categories.</summary>
    public readonly int AvailableWork;

    /// <summary>True when the chosen helper is adjacent to another helper.</summary>
    public readonly bool NearCat;

    /// <summary>Initialise the brain context.</summary>
    public BrainContext(FarmRules rules, FarmState farm, HelperState cat, int availableWork = 0, bool nearCat = false)
    {
        Rules = rules; Farm = farm; Cat = cat; AvailableWork = availableWork; NearCat = nearCat;
    }

    /// <summary>Brain state of the current helper.</summary>
    public CatBrainState Brain => Cat.Brain;

    /// <summary>True for a neuron formula variable.</summary>
    public static bool IsVariable(string name)
    {
        if (name is "discontent") return true;
        if (name is "rain" or "snow" or "storm" or "cold" or "wet" or "sheltered" or "home_distance" or "summer_night" or "on_duty" ||
            name is "mismatch" or "sleep_window" or "proactive" || name is "night" or "hunger" or "energy" or "fun" or "social" || name is "social_trait") return true;
        // Trait names match in lower case, so Playful is accepted as "playful".
        foreach (CatTrait t in Enum.GetValues(typeof(CatTrait)))
            if (name == t.ToString().ToLowerInvariant()) return true;
        // Job names need the "job_" prefix, as in "job_cook".
        foreach (CatJob job in Enum.GetValues(typeof(CatJob)))
            if (name == "job_" + job.ToString().ToLowerInvariant()) return true;
        return false;
    }

    /// <summary>Read a numeric formula variable.</summary>
    public double Variable(string name)
    {
        switch (name)
        {
            case "discontent":
                return Cat.Discontent;
            case "rain":
            case "snow":
            case "storm":
                // One weather lookup serves all three names.
                var weather = FarmWeather.At(Farm, Rules);
                return name == "rain" ? weather.Rain : name == "snow" ? weather.Snow : weather.Storm;
            case "cold":
                return FarmShelter.Cold(Farm, Rules);
            case "wet":
                return Cat.Wet;
            case "sheltered":
                return FarmShelter.Sheltered(Farm, Rules, Cat) ? 1 : 0;
            case "home_distance":
                // Distance in cells times CellSize, over HomeDistance, capped at 1: 4 cells at
                // size 2 over 16 gives 0.5.
                return Math.Min(1, Vec2.Distance(Cat.Position, FarmShelter.Home(Farm, Rules, Cat)) * Rules.Grid.CellSize / Rules.Weather.HomeDistance);
            case "summer_night":
                return FarmSeasons.At(Farm.SimTime, Rules).Season == Season.Summer && FarmClock.At(Farm.SimTime, Rules).IsNight ? 1 : 0;
            case "on_duty":
                return BrainRhythm.OnDuty(Farm, Cat, FarmClock.At(Farm.SimTime, Rules)) ? 1 : 0;
            case "night":
                return FarmClock.At(Farm.SimTime, Rules).IsNight ? 1 : 0;
            case "hunger":
                // Inverted so the value grows as the stat drops: Hunger 30 gives 0.7.
                return 1 - Brain.Hunger / 100;
            case "energy":
                return Cat.Energy / Rules.Helper.EnergyMax;
            case "fun":
                return Brain.Fun / 100;
            case "social":
                return Brain.Social / 100;
            case "mood":
                return Brain.Mood / 100;
            case "lazy":
                return Brain.Drive == CatDrive.Lazy ? 1 : 0;
            case "diligent":
            case "proactive":
                return Brain.Drive == CatDrive.Proactive ? 1 : 0;
            case "mismatch":
                return BrainRhythm.Mismatch(Farm, Cat, FarmClock.At(Farm.SimTime, Rules)) ? 1 : 0;
            case "sleep_window":
                return BrainRhythm.SleepWindow(Brain, FarmClock.At(Farm.SimTime, Rules)) ? 1 : 0;
            case "glutton":
                return Brain.Has(CatTrait.Glutton) ? 1 : 0;
            case "playful":
                return Brain.Has(CatTrait.Playful) ? 1 : 0;
            case "grumpy":
                return Brain.Has(CatTrait.Grumpy) ? 1 : 0;
            case "social_trait":
                return Brain.Has(CatTrait.Social) ? 1 : 0;
            case "curious":
                return Brain.Has(CatTrait.Curious) ? 1 : 0;
            case "clumsy":
                return Brain.Has(CatTrait.Clumsy) ? 1 : 0;
            case "job_farmer":
                return Brain.Job == CatJob.Farmer ? 1 : 0;
            case "job_woodcutter":
                return Brain.Job == CatJob.Woodcutter ? 1 : 0;
            case "job_carrier":
                return Brain.Job == CatJob.Carrier ? 1 : 0;
            case "job_cook":
                return Brain.Job == CatJob.Cook ? 1 : 0;
            case "job_rancher":
                return Brain.Job == CatJob.Rancher ? 1 : 0;
            case "job_builder":
                return Brain.Job == CatJob.Builder ? 1 : 0;
            // Any name not matched above, such as job_none, lands here and reads 1 only for a cat
            // with no job.
            default:
                return Brain.Job == CatJob.None ? 1 : 0;
        }
    }
}

/// <summary>Validated neuron predicate semantics.</summary>
public readonly struct BrainPredicate
{
    private readonly string name;
    private readonly WorkCategory category;
    private readonly CatJob job;
    private readonly BrainPredicate[]? children;

    private BrainPredicate(string name, WorkCategory category = WorkCategory.None, CatJob job = CatJob.None, BrainPredicate[]? children = null)
    {
        this.name = name; this.category = category; this.job = job; this.children = children;
    }

    /// <summary>Job string to enum.</summary>
    public static CatJob Job(string text)
    {
        // TryParse is case-insensitive and also accepts numeric text, so IsDefined rejects numbers
        // that name no member.
        if (!Enum.TryParse(text, true, out CatJob value) || !Enum.IsDefined(typeof(CatJob), value)) throw new FormatException("Unknown job: " + text);
        return value;
    }

    /// <summary>Parse a predicate string.</summary>
    public static BrainPredicate Parse(string text)
    {
        if (text is null) throw new FormatException("Null brain predicate.");
        if (text.StartsWith("not(", StringComparison.Ordinal) && text.EndsWith(")", StringComparison.Ordinal))
            return new BrainPredicate("not", children: new[] { Parse(text[4..^1]) });
        if (text.StartsWith("any(", StringComparison.Ordinal) && text.EndsWith(")", StringComparison.Ordinal))
        {
            // The split is flat, so no alternative may itself contain '|'; an any nested inside
            // any does not parse.
            var parts = text[4..^1].Split('|');
            // A single alternative is rejected; use that predicate directly.
            if (parts.Length < 2) throw new FormatException("any needs alternatives.");
            var children = new BrainPredicate[parts.Length];
            for (var i = 0; i < parts.Length; i++) children[i] = Parse(parts[i]);
            return new BrainPredicate("any", children: children);
        }
        // 7 is the length of "job_is(".
        if (text.StartsWith("job_is(", StringComparison.Ordinal) && text.EndsWith(")", StringComparison.Ordinal)) return new BrainPredicate("job_is", job: Job(text[7..^1]));
        if (text.StartsWith("work_available(", StringComparison.Ordinal) && text.EndsWith(")", StringComparison.Ordinal))
        {
            // 15 is the length of "work_available(".
            var raw = text[15..^1];
            // None is rejected as a category.
            if (!Enum.TryParse(raw, true, out WorkCategory work) || work == WorkCategory.None || !Enum.IsDefined(typeof(WorkCategory), work)) throw new FormatException("Unknown work category: " + raw);
            return new BrainPredicate("work_available", category: work);
        }
        // Names outside this list fail at parse time, so an unknown name never reaches Test.
        switch (text)
        {
            case "can_fish": case "discontented": case "raining": case "snowing": case "wet_weather": case "sheltered":
            case "not_sheltered": case "is_wet": case "campfire_lit": case "cold": case "can_cook": case "job_cook":
            case "can_ranch": case "job_rancher": case "quarrel_mood": case "quarrel_target": case "mixed_nearby": case "lonely":
            case "on_duty": case "off_duty": case "overtime": case "sleep_time": case "lazy_drive": case "proactive_drive": case "slack": case "annoyed": case "tired_or_mismatch": case "clumsy_or_mismatch":
            case "has_bed": case "hungry": case "peckish_at_mealtime": case "starving": case "tired": case "worn_out": case "exhausted": case "carrying": case "has_job": case "storage_has_food": case "no_food":
            case "near_cat": case "not_lifted": case "night": case "bored": case "no_work": case "awake": case "settled": case "hurt_friend_near": case "summer_night": case "mood_high":
            case "playful": case "curious": case "social_trait": case "stressed": case "tantrum_ready": case "joyful":
                return new BrainPredicate(text);
            default:
                throw new FormatException("Unknown brain predicate: " + text);
        }
    }

    /// <summary>Evaluate this predicate in a context.</summary>
    public bool Test(BrainContext c)
    {
        if (name == "not") return !children![0].Test(c);
        // Stops at the first true alternative.
        if (name == "any") { foreach (var child in children!) if (child.Test(c)) return true; return false; }
        // A default-constructed predicate has a null name and tests false here.
        return name switch
        {
            "can_fish" => FarmFishing.Eligible(c.Rules, c.Cat, c.AvailableWork != 0) && FarmFishing.FreeSpot(c.Farm, out _, out _),
            "discontented" => c.Farm.MigrationActive && FarmMigration.Resident(c.Cat) && c.Cat.Discontent >= c.Rules.Migration.DreamDays && FarmSocial.ResolutionAvailable(c.Cat),
            "raining" => c.Variable("rain") > c.Rules.Weather.WeatherThreshold,
            "snowing" => c.Variable("snow") > c.Rules.Weather.WeatherThreshold,
            "wet_weather" => c.Variable("rain") > c.Rules.Weather.WeatherThreshold || c.Variable("snow") > c.Rules.Weather.WeatherThreshold,
            "sheltered" => c.Variable("sheltered") > 0,
            "not_sheltered" => c.Variable("sheltered") == 0,
            "is_wet" => c.Cat.Wet > c.Rules.Weather.WetPredicateThreshold,
            "campfire_lit" => FarmShelter.Fire(c.Farm, c.Rules, c.Cat, out _, false),
            "cold" => c.Variable("cold") > .5,
            "can_ranch" => FarmAnimals.CanRanch(c.Farm, c.Rules, c.Cat),
            "job_rancher" => c.Rules.AnimalsEnabled && c.Brain.Job == CatJob.Rancher,
            "can_cook" => FarmKitchen.CanCook(c.Farm, c.Rules, c.Cat) || FarmProducers.HasWork(c.Farm, c.Rules) || FarmProducers.CanServe(c.Farm, c.Rules),
            "job_cook" => c.Brain.Job == CatJob.Cook,
            "quarrel_mood" => FarmSocial.QuarrelMood(c.Farm, c.Rules, c.Cat),
            "quarrel_target" => FarmSocial.QuarrelTarget(c.Farm, c.Rules, c.Cat) != null,
            "hurt_friend_near" => FarmInjuries.CareTarget(c.Farm, c.Rules, c.Cat) != null,
            "on_duty" => BrainRhythm.OnDuty(c.Farm, c.Cat, FarmClock.At(c.Farm.SimTime, c.Rules)),
            "off_duty" => !BrainRhythm.OnDuty(c.Farm, c.Cat, FarmClock.At(c.Farm.SimTime, c.Rules)),
            "overtime" => BrainRhythm.Overtime(c.Farm, c.Rules, c.Cat, FarmClock.At(c.Farm.SimTime, c.Rules)),
            "sleep_time" => BrainRhythm.ShouldSleep(c.Farm, c.Cat, FarmClock.At(c.Farm.SimTime, c.Rules)),
            "lazy_drive" => c.Brain.Drive == CatDrive.Lazy,
            "proactive_drive" => c.Brain.Drive == CatDrive.Proactive,
            "slack" => c.Brain.Drive == CatDrive.Lazy || c.Variable("mismatch") > 0,
            "annoyed" => c.Brain.Has(CatTrait.Grumpy) || c.Brain.Stress >= BrainMorale.StressGrumbleAt || c.Variable("mismatch") > 0,
            "stressed" => c.Brain.Stress >= BrainMorale.StressedAt,
            "tantrum_ready" => c.Brain.Stress >= BrainMorale.TantrumAt,
            "joyful" => BrainMorale.Joyful(c.Farm, c.Cat),
            "tired_or_mismatch" => c.Cat.Energy < c.Rules.Helper.TiredBelow || c.Variable("mismatch") > 0,
            "clumsy_or_mismatch" => c.Brain.Has(CatTrait.Clumsy) || c.Variable("mismatch") > 0,
            "has_bed" => FarmHomes.HasBed(c.Farm, c.Rules, c.Cat),
            "hungry" => c.Brain.Hunger < BrainNeeds.HungryBelow,
            "peckish_at_mealtime" => c.Brain.Hunger < BrainNeeds.PeckishBelow && BrainRhythm.MealTime(c.Farm, FarmClock.At(c.Farm.SimTime, c.Rules)),
            "starving" => c.Brain.Hunger < BrainNeeds.StarvingBelow,
            "tired" => c.Cat.Energy < c.Rules.Helper.TiredBelow,
            "exhausted" => c.Cat.Energy <= .001,
            "worn_out" => c.Cat.Energy < c.Rules.Helper.TiredBelow * (c.Brain.Drive == CatDrive.Lazy ? 1 : c.Brain.Drive == CatDrive.Proactive ? .35 : .6),
            "carrying" => c.Cat.Carrying != null,
            "has_job" => c.Brain.Job != CatJob.None,
            "job_is" => c.Brain.Job == job,
            "work_available" => (c.AvailableWork & (1 << (int)category)) != 0,
            "no_work" => c.AvailableWork == 0 || !BrainRhythm.OnDuty(c.Farm, c.Cat, FarmClock.At(c.Farm.SimTime, c.Rules)),
            "storage_has_food" => BrainNeeds.Food(c.Farm, c.Rules, c.Brain, false) != null || FarmKitchen.MealsOnHand(c.Farm, c.Rules) > 0,
            "no_food" => BrainNeeds.Food(c.Farm, c.Rules, c.Brain, false) == null && FarmKitchen.MealsOnHand(c.Farm, c.Rules) == 0,
            "near_cat" => c.NearCat,
            "not_lifted" => c.Cat.Activity != Activity.Lifted && c.Cat.Activity != Activity.Dropped,
            "awake" => c.Cat.Activity != Activity.Sleep,
            "bored" => c.Brain.Fun < 55,
            "lonely" => c.Brain.Social < 55,
            "mixed_nearby" => FarmOrder.MixedNear(c.Farm, c.Rules.Grid, c.Cat.Position, 3) >= 0,
            "settled" => c.Farm.SimTime > 15,
            "night" => FarmClock.At(c.Farm.SimTime, c.Rules).IsNight,
            "summer_night" => c.Variable("summer_night") > 0,
            "mood_high" => c.Brain.Mood >= 80,
            "playful" => c.Brain.Has(CatTrait.Playful),
            "curious" => c.Brain.Has(CatTrait.Curious),
            "social_trait" => c.Brain.Has(CatTrait.Social),
            _ => false,
        };
    }
}

/// <summary>Weighted neuron choice, exhaustion and failure cooldown.</summary>
public readonly struct NeuronChoice
{
    /// <summary>Selected neuron.</summary>
    public readonly Neuron Neuron;

    /// <summary>Whether the selected intent succeeded.</summary>
    public readonly bool Success;

    /// <summary>Whether this was the dominant top layer 80 percent band.</summary>
    public readonly bool TopLayerOnly;

    /// <summary>Initialise a neuron choice.</summary>
    public NeuronChoice(Neuron neuron, bool success, bool top) => (Neuron, Success, TopLayerOnly) = (neuron, success, top);
}

/// <summary>Behaviour softmax, temperature, jobs, moods and variable weights.</summary>
public static class NeuronChooser
{
    /// <summary>Softmax weight.</summary>
    public static double Weight(Neuron n, BrainContext c)
    {
        var w = n.Formula.Evaluate(c);
        if (n.Intent == "work")
        {
            if (c.Brain.Drive == CatDrive.Proactive) w += 0.6;
            if (c.Brain.Drive == CatDrive.Lazy) w -= 0.6;
            if (BrainJobs.Matches(c.Brain.Job, n.Category)) w += 1.2;
            // && binds tighter than ||, so Plant focus adds 6 to every category except Harvest.
            if (c.Cat.Focus == HelperFocus.Water && n.Category == WorkCategory.Farmer || c.Cat.Focus == HelperFocus.Harvest && n.Category == WorkCategory.Harvest ||
                c.Cat.Focus == HelperFocus.Plant && n.Category != WorkCategory.Harvest) w += 6;
            w += c.Farm.WorkMode == WorkMode.Relax ? -0.5 : c.Farm.WorkMode == WorkMode.Exploit ? 0.6 : 0;
        }
        // The or patterns bind before &&, so all three sleep intents need a lazy cat.
        if (n.Intent is "nap" or "sleep" or "sleep_here" && c.Brain.Drive == CatDrive.Lazy) w += 0.8;
        if (n.Intent == "eat" && c.Brain.Has(CatTrait.Glutton)) w += 1;
        // Only layers below 3 get the work-mode shift on rest and play.
        if (n.Intent is "nap" or "sleep" or "sleep_here" or "play" && (int)n.Layer < 3) w += c.Farm.WorkMode == WorkMode.Relax ? .6 : c.Farm.WorkMode == WorkMode.Exploit ? -.8 : 0;
        if (c.Variable("mismatch") > 0)
        {
            if (n.Id is "yawn" || n.Intent is "nap" || n.Id is "trip") w += c.Rules.Brain.Needs.TiredNeuronBoost;
            if (n.Id is "grumble" or "kick-post" or "grumble-mixed") w += c.Rules.Brain.Needs.AnnoyedNeuronBoost;
        }
        return w;
    }

    /// <summary>Evaluate eligibility, top layer and probabilities with stateless math.</summary>
    public static void Evaluate(BrainContext c, BrainScratch s)
    {
        var neurons = c.Rules.Brain.Neurons;
        // topLayer ends as the highest layer among eligible neurons.
        var topLayer = -1;
        var max = double.NegativeInfinity;
        s.Count = 0;
        for (var i = 0; i < neurons.Count; i++)
        {
            var n = neurons[i];
            var ok = n.Trait is null || c.Brain.Has(n.Trait.Value);
            // An exhausted cat is never offered work.
            if (n.Intent == "work" && c.Cat.Energy <= .001) ok = false;
            // The overtime neuron is gated by Overtime, every other work neuron by OnDuty; the two
            // never hold together.
            if (n.Intent == "work") ok &= n.Id == "overtime" ? BrainRhythm.Overtime(c.Farm, c.Rules, c.Cat, FarmClock.At(c.Farm.SimTime, c.Rules)) : BrainRhythm.OnDuty(c.Farm, c.Cat, FarmClock.At(c.Farm.SimTime, c.Rules));
            // The 1e-8 slack treats a cooldown ending exactly now as over.
            if (c.Brain.Cooldowns.TryGetValue(n.Id, out var end) && end > c.Farm.SimTime + 1e-8) ok = false;
            for (var j = 0; ok && j < n.Predicates.Length; j++) ok = n.Predicates[j].Test(c);
            s.Eligible[i] = ok;
            // Weights of ineligible entries are left stale and are read only under Eligible.
            s.Probabilities[i] = 0;
            if (!ok) continue;
            var weight = Weight(n, c);
            s.Weights[i] = weight;
            max = Math.Max(max, weight);
            topLayer = Math.Max(topLayer, (int)n.Layer);
            s.Count++;
        }
        var totalAll = 0.0;
        var total = 0.0;
        var maxTop = double.NegativeInfinity;
        for (var i = 0; i < neurons.Count; i++) if (s.Eligible[i] && (int)neurons[i].Layer == topLayer) maxTop = Math.Max(maxTop, s.Weights[i]);
        for (var i = 0; i < neurons.Count; i++)
            if (s.Eligible[i])
            {
                // Shifting by the maximum keeps Math.Exp from overflowing on large weights; the
                // ratios are unchanged.
                totalAll += Math.Exp(s.Weights[i] - max);
                if ((int)neurons[i].Layer == topLayer) total += Math.Exp(s.Weights[i] - maxTop);
            }
        for (var i = 0; i < 3; i++) s.Top[i] = -1;
        for (var i = 0; i < neurons.Count; i++)
        {
            if (!s.Eligible[i]) continue;
            // Each eligible neuron gets 20% of a softmax over all eligible ones plus, if in the
            // top layer, 80% of a softmax over that layer; with equal weights, top-layer A and
            // lower B get 0.1 + 0.8 = 0.9 and 0.1.
            s.Probabilities[i] = 0.2 * Math.Exp(s.Weights[i] - max) / totalAll +
                                 ((int)neurons[i].Layer == topLayer ? 0.8 * Math.Exp(s.Weights[i] - maxTop) / total : 0);
            // Inserts into the descending top three; ties keep the earlier index.
            for (var k = 0; k < 3; k++) if (s.Top[k] < 0 || s.Probabilities[i] > s.Probabilities[s.Top[k]]) { for (var m = 2; m > k; m--) s.Top[m] = s.Top[m - 1]; s.Top[k] = i; break; }
        }
    }

    /// <summary>Roll one neuron. The first success ranking compatibility uses consecutive double calls.</summary>
    public static NeuronChoice Choose(BrainContext c, BrainScratch s)
    {
        Evaluate(c, s);
        // With nothing eligible the result is default, with a null Neuron.
        if (s.Count == 0) return default;
        var neurons = c.Rules.Brain.Neurons;
        // Consumes the first random draw; the order band, pick, success, cooldown jitter fixes the
        // sequence, so reordering changes every later roll.
        var band = c.Brain.Random() < 0.8;
        var topLayer = -1;
        // Same highest-eligible-layer rule as Evaluate.
        for (var i = 0; i < neurons.Count; i++) if (s.Eligible[i]) topLayer = Math.Max(topLayer, (int)neurons[i].Layer);
        var max = double.NegativeInfinity;
        // The band is the same 80% split that Evaluate reports, settled here by one draw instead
        // of mixing.
        for (var i = 0; i < neurons.Count; i++) if (s.Eligible[i] && (!band || (int)neurons[i].Layer == topLayer)) max = Math.Max(max, s.Weights[i]);
        var total = 0.0;
        for (var i = 0; i < neurons.Count; i++) if (s.Eligible[i] && (!band || (int)neurons[i].Layer == topLayer)) total += Math.Exp(s.Weights[i] - max);
        var draw = c.Brain.Random() * total;
        for (var i = 0; i < neurons.Count; i++)
        {
            if (!s.Eligible[i] || (band && (int)neurons[i].Layer != topLayer)) continue;
            draw -= Math.Exp(s.Weights[i] - max);
            // Picks the first neuron where the running sum reaches the draw, so a draw of 0 picks
            // the first candidate.
            if (draw > 0) continue;
            var n = neurons[i];
            // Fishing odds depend on how many helpers are fishing right now.
            var chance = n.Intent == "fish" ? FarmFishing.Chance(c.Rules, c.Farm.Helpers.FindAll(h => h.Fishing != null).Count) : n.SuccessChance;
            var success = c.Brain.Random() < chance;
            c.Brain.LastNeuron = n.Id;
            // Success always starts the cooldown; failure does so only when CooldownOnFail is set.
            if (success || n.CooldownOnFail)
                c.Brain.Cooldowns[n.Id] = c.Farm.SimTime + n.CooldownSeconds + (n.CooldownMaxSeconds > n.CooldownSeconds ? c.Brain.Random() * (n.CooldownMaxSeconds - n.CooldownSeconds) : 0);
            return new NeuronChoice(n, success, band);
        }
        // Reached only if rounding leaves a positive remainder after the last candidate.
        throw new InvalidOperationException("Brain softmax did not select a neuron.");
    }
}
