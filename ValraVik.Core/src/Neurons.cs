namespace ValraVik.Core;

using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

// Neuron weights are parsed into small arithmetic formulas.
public sealed class BrainFormula {
    private readonly char op;
    private readonly double number;
    private readonly string variable;
    private readonly BrainFormula left, right;
    private BrainFormula(double value) { number = value; }
    private BrainFormula(string name) { variable = name; }
    private BrainFormula(char operation, BrainFormula a, BrainFormula b) { op = operation; left = a; right = b; }
    public double Evaluate(BrainContext c) {
        if (variable != null)
            return c.Variable(variable);
        // A leaf either names a variable or has op 0 and holds a constant. Operator nodes always
        // have both children.
        if (op == 0)
            return number;
        double a = left.Evaluate(c), b = right.Evaluate(c);
        // Division by zero yields 0 rather than infinity or NaN, so a weight like "x / y" stays
        // finite when y evaluates to 0.
        return op switch {
            '+' => a + b,
            '-' => a - b,
            '*' => a * b,
            _ when b != 0.0 => a / b,
            _ => 0.0,
        };
    }
    public static BrainFormula Parse(object value) {
        // Non-string weights, such as a JSON number, are read with the invariant culture. NaN and
        // infinities are refused.
        if (value is not string sourceText) {
            if (!double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out double constant) || !FarmRules.Finite(constant))
                throw new FormatException("Invalid numeric brain weight.");
            return new BrainFormula(constant);
        }
        Parser p = new(sourceText);
        // Each "(" or unary sign consumes a character and recurses, so the 256 limit also bounds
        // recursion depth.
        if (p.Text.Length > 256)
            throw new FormatException("Brain weight formula is too long.");
        BrainFormula result = p.Expression(); p.Space();
        // Trailing text is an error: "2 3" parses "2", stops, and fails here.
        if (p.Offset != p.Text.Length)
            throw new FormatException("Invalid brain weight: " + p.Text);
        return result;
    }
    private sealed class Parser {
        public readonly string Text; public int Offset;
        public Parser(string text) { Text = text ?? ""; }
        public void Space() { while (Offset < Text.Length && char.IsWhiteSpace(Text[Offset])) Offset++; }
        public BrainFormula Expression() {
            BrainFormula result = Term(); Space();
            // These loops build left-leaning trees, so "8-2-1" is (8-2)-1 = 5, and "*" and "/"
            // bind tighter than "+" and "-".
            while (Offset < Text.Length && (Text[Offset] == '+' || Text[Offset] == '-')) {
                char op = Text[Offset++]; result = new BrainFormula(op, result, Term()); Space();
            }
            return result;
        }
        private BrainFormula Term() {
            BrainFormula result = Atom(); Space();
            while (Offset < Text.Length && (Text[Offset] == '*' || Text[Offset] == '/')) {
                char op = Text[Offset++]; result = new BrainFormula(op, result, Atom()); Space();
            }
            return result;
        }
        private BrainFormula Atom() {
            Space();
            if (Offset >= Text.Length)
                throw new FormatException("Missing brain weight.");
            char c = Text[Offset];
            if (c == '-' || c == '+') {
                Offset++;
                // A leading sign becomes 0 ± operand and binds tighter than "*": "-2*3" is
                // (0-2)*3. Repeated signs nest, so "--2" is 0-(0-2) = 2.
                return new BrainFormula(c, new BrainFormula(0.0), Atom());
            }
            if (c == '(') {
                Offset++;
                BrainFormula group = Expression();
                Space();
                if (Offset >= Text.Length || Text[Offset++] != ')')
                    throw new FormatException("Unclosed brain weight.");
                return group;
            }
            int start = Offset;
            // Names start with a letter and continue with letters, digits or "_". Unknown names
            // fail at parse time rather than during evaluation.
            if (char.IsLetter(c)) {
                while (Offset < Text.Length && (char.IsLetterOrDigit(Text[Offset]) || Text[Offset] == '_')) Offset++;
                string name = Text[start..Offset];
                if (!BrainContext.IsVariable(name))
                    throw new FormatException("Unknown brain variable: " + name);
                return new BrainFormula(name);
            }
            while (Offset < Text.Length && (char.IsDigit(Text[Offset]) || Text[Offset] == '.')) Offset++;
            // Only digits and "." are taken: no exponent, and no sign, since signs are handled
            // above. A stray operator leaves empty text, and "1.2.3" is refused by TryParse.
            if (!double.TryParse(Text[start..Offset], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double value) || !FarmRules.Finite(value))
                throw new FormatException("Invalid brain number.");
            return new BrainFormula(value);
        }
    }
}
public sealed class Neuron {
    public string Id;
    public string Intent;
    public NeuronLayer Layer;
    public object BasicWeight;
    public double SuccessChance = 1.0;
    public double CooldownSeconds, CooldownMaxSeconds;
    public bool CooldownOnFail;
    public System.Nullable<CatTrait> Trait;
    public string[] Conditions = Array.Empty<string>();
    public WorkCategory Category;
    [JsonIgnore] public BrainFormula Formula;
    [JsonIgnore] public BrainPredicate[] Predicates;
}
public struct FarmJobNeed {
    public int Ready, Weedy, Logs, Forestry, Farming, Builders, Kitchens, Ranch;
    public static FarmJobNeed Read(FarmState farm, FarmRules rules = null) {
        FarmJobNeed n = new();
        for (int i = 0; i < farm.Cells.Count; i++) {
            CellState c = farm.Cells[i];
            // Logs count on any non-wild cell, even paths and building lots, because this runs
            // before the clear-cell filter.
            if (c.GroundLogs > 0 && c.Land != Land.Wild) n.Logs += c.GroundLogs;
            // Claimed cells are never Clear, so they contribute only here: forestry if they hold a
            // resource, otherwise weeding.
            if (c.Land == Land.Claimed) { if (c.Resource != null) n.Forestry++; else n.Weedy++; }
            if (c.Land != Land.Clear || c.Path || c.BuildingId.HasValue) continue;
            if (c.Resource != null) { n.Forestry++; continue; }
            if (c.Weeds) n.Weedy++;
            // One cell can add to Weedy and also to one of Ready, Forestry or Farming. Woodlot
            // planting is considered only when rules are passed.
            if (c.Crop?.Ready == true) n.Ready++;
            else if (rules != null && c.Crop == null && c.Resource == null && FarmLots.PlantableWoodlotSpecies(farm, rules, i) != null) n.Forestry++;
            else if (c.Plan != null || FarmAutoPlan.Plannable(c) || c.Crop?.Watered == false) n.Farming++;
        }
        foreach (BuildingState b in farm.Buildings) if (b.Stage != BuildingStage.Done) n.Builders++;
        if (farm.House?.Job != null && !farm.House.Job.ByPlayer) n.Builders++;
        // Only resident cats count towards the meal reserve; visitors are left out.
        int resident = 0; foreach (HelperState h in farm.Helpers) if (!h.Visitor) resident++;
        long reserve = rules == null ? FarmKitchen.StewOnHand(farm) : FarmKitchen.MealsOnHand(farm, rules);
        // For example, with 3 residents and PerCat 2, fewer than 6 meals makes each finished
        // campfire add one kitchen. Max(1, resident) keeps the target above zero when there are no
        // residents. Without rules only stew counts, at 2 per cat.
        if (reserve < (long)(rules != null ? rules.Cooking.PerCat : 2) * Math.Max(1, resident))
            foreach (BuildingState b in farm.Buildings) if (b.Type == "campfire" && b.Stage == BuildingStage.Done) n.Kitchens++;
        if (rules != null) {
            // Pending producer work or serving keeps at least one cook slot open even when meals
            // are plentiful.
            if (FarmProducers.HasWork(farm, rules) || FarmProducers.CanServe(farm, rules)) n.Kitchens = Math.Max(1, n.Kitchens);
            n.Ranch = FarmAnimals.Demand(farm, rules);
        }
        return n;
    }
    public int Demand(CatJob job) => job switch {
        CatJob.Carrier => Logs,
        CatJob.Woodcutter => Forestry,
        CatJob.Builder => Builders,
        CatJob.Farmer => Farming + Ready + Weedy,  // garden chores stay open while anything needs doing
        CatJob.Cook => Kitchens,
        CatJob.Rancher => Ranch,
        _ => 0,
    };
    // With plenty of wood banked one cat cuts; once stock is low three share the work.
    public int Cap(CatJob job, FarmState farm) => job switch {
        CatJob.Woodcutter => farm.Inventory["wood"] < 15 ? 3 : 1,
        // One carrier per two logs on the ground, ten at most.
        CatJob.Carrier => Math.Min(10, (Logs + 1) / 2),
        CatJob.Builder => Math.Min(3, Builders),
        // One farmer per three garden chores, ten at most.
        CatJob.Farmer => Math.Min(10, (Farming + Ready + Weedy + 2) / 3),
        CatJob.Cook => Kitchens,
        CatJob.Rancher => Math.Min(2, Ranch),
        _ => 0,
    };
}
public static class BrainJobs {
    // Moves the cat to the next job in the panel's order and stops automatic
    // job review for it.
    public static CatJob Cycle(CatBrainState brain) => Cycle(brain, true);
    public static CatJob Cycle(CatBrainState brain, bool animalsEnabled) {
        // A job missing from the panel list gives IndexOf -1, so the cat lands on the first entry.
        // The last entry wraps round to the first.
        brain.Job = FarmPanelModel.Jobs[(Array.IndexOf(FarmPanelModel.Jobs, brain.Job) + 1) % FarmPanelModel.Jobs.Length];
        // With animals off, the Rancher slot maps to None rather than moving on to the next job.
        if (!animalsEnabled && brain.Job == CatJob.Rancher) brain.Job = CatJob.None;
        brain.NextJobReview = double.MaxValue; return brain.Job;
    }
    public static WorkCategory Category(CatJob job) => job switch {
        CatJob.Farmer => WorkCategory.Farmer, CatJob.Woodcutter => WorkCategory.Wood, CatJob.Carrier => WorkCategory.Carry, CatJob.Builder => WorkCategory.Build, _ => WorkCategory.None,
    };
    /// <summary>
    /// Farmers also match harvest and weeding tasks. Cooks and ranchers map to None here.
    /// </summary>
    public static bool Matches(CatJob job, WorkCategory category) => Category(job) == category || (job == CatJob.Farmer && (category == WorkCategory.Harvest || category == WorkCategory.Weed));
    public static WorkCategory Category(TaskType task) => task switch {
        TaskType.Harvest => WorkCategory.Harvest, TaskType.Clear or TaskType.Uproot or TaskType.Weed or TaskType.Repair => WorkCategory.Weed,
        TaskType.Fell or TaskType.RemoveStump or TaskType.PlantTree or TaskType.Quarry => WorkCategory.Wood, TaskType.CollectLog or TaskType.SupplyCompost or TaskType.CollectCompost or TaskType.CollectStation => WorkCategory.Carry,
        TaskType.DeliverBuilding or TaskType.Build or TaskType.Paint or TaskType.Bridge => WorkCategory.Build, _ => WorkCategory.Farmer,
    };
    public static double Affinity(CatBrainState b, CatJob job) {
        double a = 0;
        if (b.Drive is CatDrive.Proactive && (job == CatJob.Farmer || job == CatJob.Builder)) a += .8;
        if (b.Drive is CatDrive.Lazy && (job == CatJob.Farmer || job == CatJob.Carrier)) a += .7;
        if (b.Has(CatTrait.Glutton) && job == CatJob.Farmer) a++;
        if (b.Has(CatTrait.Grumpy) && job == CatJob.Woodcutter) a += .9;
        if (b.Has(CatTrait.Curious) && (job == CatJob.Woodcutter || job == CatJob.Builder)) a += .6;
        if (b.Has(CatTrait.Playful) && job == CatJob.Farmer) a += .5;
        if (b.Has(CatTrait.Social) && job == CatJob.Carrier) a += .6;
        if (b.Has(CatTrait.Clumsy) && job == CatJob.Farmer) a += .4;
        if (b.Has(CatTrait.Glutton) && job == CatJob.Cook) a += .8;
        if (b.Drive is CatDrive.Proactive && job == CatJob.Cook) a += .4;
        if (b.Has(CatTrait.Social) && job == CatJob.Rancher) a += .4;
        if (b.Has(CatTrait.Curious) && job == CatJob.Rancher) a += .4;
        return a;
    }
    private static readonly CatJob[] JobPriority = { CatJob.Farmer, CatJob.Builder, CatJob.Carrier, CatJob.Cook, CatJob.Rancher, CatJob.Woodcutter };
    public static void Review(FarmState farm, FarmRules rules, HelperState cat) {
        CatBrainState b = cat.Brain;
        // Review never changes a cat whose timer holds MaxValue, which is the value Cycle sets.
        if (b.NextJobReview == double.MaxValue) return;
        // A cat with no job ignores the timer and reviews on every call until it gets one.
        if (b.Job != CatJob.None && farm.SimTime < b.NextJobReview) return;
        // The jitter is fixed per cat and seed. The wrapped product modulo 3000, divided by 100,
        // adds 0 to 29.99 seconds, so cats hired together review at different times.
        double jitter = ((uint)(farm.AppearanceSeed + (cat.Id * unchecked((int)2654435761)))) % 3000 / 100.0;
        b.NextJobReview = farm.SimTime + rules.Brain.JobReviewSeconds + jitter;
        FarmJobNeed need = FarmJobNeed.Read(farm, rules);
        CatJob best = CatJob.None;
        double bestScore = double.NegativeInfinity;
        foreach (CatJob job in JobPriority) {
            // The cat itself is left out of the crowd, so its current job does not count against
            // the cap.
            int crowd = 0; foreach (HelperState h in farm.Helpers) if (h.Id != cat.Id && h.Brain != null && h.Brain.Job == job) crowd++;
            if (crowd >= need.Cap(job, farm)) continue;
            if (need.Demand(job) == 0) continue;
            // An untaken cook or rancher chore gets a bonus so it is staffed
            // before other jobs double up.
            bool trained = crowd == 0 && (job == CatJob.Cook || job == CatJob.Rancher);
            // The demand share is capped at 3: demand 6 with one other cat gives 3, demand 2 with
            // one other gives 1. The .35 keeps a content cat in its current job. Strict > sends
            // ties to the earlier JobPriority entry, and if every job is full or has no demand the
            // cat ends up with None.
            double score = Affinity(b, job) + BrainSkills.Level(rules, b, job) * rules.Brain.Skills.JobLevelWeight + Math.Min(3, (double)need.Demand(job) / (crowd + 1)) + (trained ? 3 : 0) + (job == b.Job && b.Mood >= 40 ? .35 : 0);
            if (score > bestScore) { bestScore = score; best = job; }
        }
        b.Job = best;
    }
}
public static class BrainMorale {
    // Stress thresholds on the 0-100 scale.
    public const double StressGrumbleAt = 40;
    public const double StressedAt = 70;
    public const double TantrumAt = 100;
    public const double TantrumResetTo = 60;
    public static void Prune(FarmState farm, CatBrainState b) {
        // Walking backwards keeps RemoveAt from skipping the entry after a removed one. A mood
        // goes at exactly its expiry time.
        for (int i = b.Moods.Count - 1; i >= 0; i--) if (b.Moods[i].ExpiresAt <= farm.SimTime) b.Moods.RemoveAt(i);
    }
    public static void SetMood(FarmState farm, FarmRules rules, CatBrainState b, string category, string id, double value) {
        int i = b.Moods.FindIndex(m => m.Category == category);
        CatMoraleMood mood = new() { Category = category, Id = id, Value = value, ExpiresAt = farm.SimTime + rules.Day.Seconds };
        // A category holds one mood at a time. A new mood replaces the old one and restarts the
        // one-day lifetime.
        if (i >= 0) b.Moods[i] = mood; else b.Moods.Add(mood);
    }
    // A cat's expectation is a base plus the skill tiers it has learned.
    public static double Expectation(FarmRules rules, CatBrainState b)
        => rules.Brain.Needs.BaseExpectation + BrainSkills.TiersLearned(rules, b);
    // Emotional state: baseline plus interest and event moods, less penalties
    // for wetness, hunger and tiredness.
    public static double Morale(FarmRules rules, HelperState cat) {
        CatBrainState b = cat.Brain; NeedRules need = rules.Brain.Needs; double value = need.BaseMorale + BrainSkills.InterestMoraleBonus(rules, b);
        for (int i = 0; i < b.Moods.Count; i++) value += b.Moods[i].Value;
        if (cat.Wet > rules.Weather.WetMoodThreshold) value -= need.SoakedMoralePenalty * (b.Has(CatTrait.Grumpy) ? rules.Weather.GrumpyMoodMultiplier : 1);
        // The starving penalty replaces the hungry penalty; the two never stack.
        value -= b.Hunger < BrainNeeds.StarvingBelow ? need.StarvingMoralePenalty : b.Hunger < BrainNeeds.HungryBelow ? need.HungryMoralePenalty : 0;
        if (cat.Energy < rules.Helper.TiredBelow) value -= need.TiredMoralePenalty;
        return value;
    }
    public static double MoodTarget(FarmRules rules, HelperState cat)
        => BrainNeeds.Clamp(rules.Brain.Needs.MoodMidpoint + rules.Brain.Needs.MoodScale * (Morale(rules, cat) - Expectation(rules, cat.Brain)));
    // Stress rises while morale sits below expectation and falls while it is
    // at or above it; sleep relieves stress and starvation adds to it.
    public static void TickStress(FarmState farm, FarmRules rules, HelperState cat, double dt) {
        CatBrainState b = cat.Brain; NeedRules need = rules.Brain.Needs;
        double gap = Expectation(rules, b) - Morale(rules, cat);
        // Rates are per day. Above expectation the gap is negative, so per-point times gap is a
        // decrease limited by the cap. Exactly at expectation, stress still eases at a fixed rate.
        double rate = gap > 0 ? Math.Min(need.StressBelowCapPerDay, need.StressBelowPerPointPerDay * gap) : gap < 0 ? Math.Max(-need.StressAboveCapPerDay, need.StressAbovePerPointPerDay * gap) : -need.StressAtExpectationPerDay;
        if (cat.Activity == Activity.Sleep) rate -= need.StressAsleepPerDay;
        if (b.Hunger < BrainNeeds.StarvingBelow) rate += need.StressStarvingPerDay;
        // Dividing by the day length turns the per-day rate into a per-second rate before scaling
        // by dt.
        b.Stress = BrainNeeds.Clamp(b.Stress + rate / rules.Day.Seconds * dt);
    }
    // Joy: evaluated hourly and needs morale above expectation by a surplus;
    // while joyful, only OTHER cats within cheer range get the small cheer mood.
    public static void TickJoy(FarmState farm, FarmRules rules, HelperState cat) {
        CatBrainState b = cat.Brain; NeedRules need = rules.Brain.Needs;
        // This is the hour index since time zero. The early return makes the body run once per
        // game hour however often it is called.
        long hour = (long)Math.Floor(farm.SimTime * 24 / rules.Day.Seconds);
        if (hour == b.LastJoyHour) return;
        b.LastJoyHour = hour;
        if (farm.SimTime < b.JoyUntil) {
            // Positions are in cells and are scaled by cell size to compare with the cheer
            // distance. The cheer repeats every hour of joy, renewing the other cats' mood.
            // Visitors are left out.
            foreach (HelperState other in farm.Helpers) if (other != cat && !other.Visitor && other.Brain != null && Vec2.Distance(cat.Position, other.Position) * rules.Grid.CellSize <= need.CheeredDistance)
                SetMood(farm, rules, other.Brain, "cheered", "cheered-up", need.CheeredMoodBonus);
            return;
        }
        // A new joy roll happens only after the previous joy has ended.
        if (Morale(rules, cat) < Expectation(rules, b) + need.JoySurplus) return;
        if (b.Random() < need.JoyChancePerHour) b.JoyUntil = farm.SimTime + rules.Day.Seconds;
    }
    public static bool Joyful(FarmState farm, HelperState cat) => farm.SimTime < cat.Brain.JoyUntil;
}
public static class BrainNeeds {
    public const double PeckishBelow = 75, HungryBelow = 45, StarvingBelow = 15;
    public static double Clamp(double value) => Math.Max(0, Math.Min(100, value));
    public static void Tick(FarmState farm, FarmRules rules, HelperState cat, double dt) {
        CatBrainState b = cat.Brain;
        NeedRules need = rules.Brain.Needs;
        double hungerRate = -need.HungerDecay * (b.Has(CatTrait.Glutton) ? 1.3 : 1);
        b.Hunger = Clamp(b.Hunger + hungerRate * dt);
        b.Scratch.HungerContribution = "awake"; b.Scratch.HungerRate = hungerRate;
        if (cat.Activity != Activity.Sleep) {
            cat.Energy = Math.Max(0, cat.Energy - need.AwakeEnergyDrain * dt);
            b.Scratch.EnergyContribution = "awake"; b.Scratch.EnergyRate = -need.AwakeEnergyDrain;
        } else if (cat.Phase == HelperPhase.Rest) {
            bool own = FarmHomes.HasBed(farm, rules, cat);
            double restore = own ? need.OwnBedRestorePerSecond : need.OtherBedRestorePerSecond;
            cat.Energy = Math.Min(rules.Helper.EnergyMax, cat.Energy + restore * dt);
            b.Scratch.EnergyContribution = own ? "own bed" : "another bed"; b.Scratch.EnergyRate = restore;
        } else if (cat.Phase == HelperPhase.OutsideRest) {
            cat.Energy = Math.Min(rules.Helper.EnergyMax, cat.Energy + need.ShelteredRestorePerSecond * dt);
            b.Scratch.EnergyContribution = FarmShelter.Sheltered(farm, rules, cat) ? "sheltered" : "outdoors"; b.Scratch.EnergyRate = need.ShelteredRestorePerSecond;
        }
        b.Fun = Clamp(b.Fun - need.FunDecay * dt);
        b.Social = Clamp(b.Social - need.SocialDecay * dt);
        if (cat.Phase == HelperPhase.Reaction) {
            if (cat.Reaction == "play" || cat.Reaction == "chase-butterfly" || cat.Reaction == "play-in-rain" || cat.Reaction == "play-in-snow") b.Fun = Clamp(b.Fun + need.PlayRestorePerSecond * dt);
            if (cat.Reaction == "socialise") b.Social = Clamp(b.Social + need.SocialRestorePerSecond * dt);
            if (cat.Activity == Activity.Sleep) cat.Energy = Math.Min(rules.Helper.EnergyMax, cat.Energy + rules.Helper.SleepRestorePerSecond * dt);
        }
        if (cat.Activity == Activity.Idle) b.Fun = Clamp(b.Fun + need.IdleFunRestorePerSecond * dt);
        FarmClock now = FarmClock.At(farm.SimTime, rules);
        bool onDuty = BrainRhythm.OnDuty(farm, cat, now);
        bool mismatch = BrainRhythm.Mismatch(farm, cat, now);
        double memoryRetention = Math.Exp(-dt / (rules.Day.Seconds * need.MismatchMemoryDays));
        bool workPosture = cat.Phase == HelperPhase.Action || cat.Phase == HelperPhase.BuildingWork || cat.Phase == HelperPhase.ToCell || cat.Phase == HelperPhase.BuildingPickup || cat.Phase == HelperPhase.BuildingSite;
        // An exponential memory: while mismatched in a work posture the value tends to
        // MismatchMemoryDays * 24, and otherwise it decays towards 0. With a memory longer than
        // three days the 72 cap binds first, and Validate refuses anything above 72.
        b.MismatchedHours = Math.Min(72, b.MismatchedHours * memoryRetention + (mismatch && workPosture ? need.MismatchMemoryDays * 24 * (1 - memoryRetention) : 0));
        bool pushing = farm.WorkMode == WorkMode.Exploit && cat.Activity != Activity.Sleep && !cat.Ordered && onDuty;
        // Strain builds only in Exploit mode while the cat is awake, on duty and not under a
        // direct order; otherwise it recovers.
        b.Strain = Clamp(b.Strain + (pushing ? need.PushStrainPerSecond : -need.StrainRecoveryPerSecond) * dt);
        // Expired moods must be removed before the target is computed, or they would still count
        // toward morale.
        BrainMorale.Prune(farm, b);
        double target = BrainMorale.MoodTarget(rules, cat);
        // Each tick closes the fraction 1 - e^(-dt/T) of the gap, so the result does not depend on
        // tick size. After T seconds about 63% of the gap is gone.
        b.Mood = Clamp(b.Mood + (target - b.Mood) * (1 - Math.Exp(-dt / need.MoodSmoothingSeconds)));
        BrainMorale.TickStress(farm, rules, cat, dt);
        BrainMorale.TickJoy(farm, rules, cat);
        // StarvingBelow + 10 is a constant 25. For example, target 60 and mood 50 give 24 + 17.5 +
        // 25 = 66.5 before the mismatch penalty. A migrating resident's wellbeing is left
        // unchanged.
        if (!farm.MigrationActive || !FarmMigration.Resident(cat)) b.Wellbeing = Clamp(0.4 * target + 0.35 * b.Mood + StarvingBelow + 10 - b.MismatchedHours * need.MismatchWellbeingPerHour);
    }
    // Picks the crop a cat eats: gluttons the priciest, others the cheapest,
    // sparing kept stock unless the cat is starving.
    public static CropRules Food(FarmState farm, FarmRules rules, CatBrainState brain, bool forceReserve = false) {
        bool glutton = brain.Has(CatTrait.Glutton); bool starving = forceReserve || brain.Hunger < BrainNeeds.StarvingBelow;
        CropRules best = null;
        foreach (CropRules crop in rules.Crops) {
            if (farm.Inventory[crop.Id] <= 0) continue;
            if (!starving) {
                int keep = FarmTutorial.StewKeep(farm, rules); int want;
                // An objective's required amount raises the kept stock for that crop. Stock must
                // exceed the kept amount before the crop can be eaten.
                if (farm.ObjectiveIndex < rules.Objectives.Count && rules.Objectives[farm.ObjectiveIndex].Require.TryGetValue(crop.Id, out want)) keep = Math.Max(keep, want);
                if (farm.Inventory[crop.Id] <= keep) continue;
            }
            // Gluttons keep the highest price and others the lowest. Equal prices go to the
            // ordinally smaller Id, so the choice never depends on list order.
            if (best != null && (glutton ? crop.SellPrice <= best.SellPrice : crop.SellPrice >= best.SellPrice) && (crop.SellPrice != best.SellPrice || string.CompareOrdinal(crop.Id, best.Id) >= 0)) continue;
            best = crop;
        }
        return best;
    }
    public static bool Eat(FarmState farm, FarmRules rules, HelperState cat, bool forceReserve = false) {
        string dish = rules.Cooking == null ? null : FarmKitchen.StoredDish(farm, rules);
        // A stored dish always comes before raw crops, and dishes are used only when cooking rules
        // exist.
        if (dish != null) {
            farm.Inventory[dish]--; farm.Stats[dish].Eaten++;
            cat.Energy = Math.Min(rules.Helper.EnergyMax, cat.Energy + rules.Helper.EatRestore);
            cat.Brain.Hunger = BrainNeeds.Clamp(cat.Brain.Hunger + FarmKitchen.Restore(rules, dish));
            BrainMorale.SetMood(farm, rules, cat.Brain, "food", dish, dish == "stew" ? rules.Brain.Needs.StewMoodBonus : rules.Brain.Needs.DishMoodBonus);
            return true;
        }
        CropRules crop = BrainNeeds.Food(farm, rules, cat.Brain, forceReserve);
        if (crop == null) return false;
        farm.Inventory[crop.Id]--; farm.Stats[crop.Id].Eaten++;
        cat.Energy = Math.Min(rules.Helper.EnergyMax, cat.Energy + rules.Helper.EatRestore);
        cat.Brain.Hunger = BrainNeeds.Clamp(cat.Brain.Hunger + rules.Brain.Needs.EatRestore);
        // Raw food replaces any earlier food mood with a zero-valued one, which ends a stew or
        // dish bonus early.
        BrainMorale.SetMood(farm, rules, cat.Brain, "food", crop.Id, 0);
        return true;
    }
}
public static class BrainPersistence {
    // Attach is safe to call on every load: an extremely old farm or reset brain
    // document still gets a deterministic per-cat brain before any AI reads it.
    public static void Attach(FarmState farm, FarmRules rules, HelperState cat) {
        if (farm.Brain == null) farm.Brain = new BrainSave();
        if (!farm.Brain.Cats.TryGetValue(cat.Id, out CatBrainState state))
            farm.Brain.Cats.Add(cat.Id, state = CatBrainState.Create(farm.AppearanceSeed, cat.Id));
        Normalize(state, farm.AppearanceSeed, cat.Id);
        cat.Brain = state;
        // The scratch is rebuilt only when the neuron count differs. Existing cooldowns are kept
        // and missing ones start at 0. Ranch neurons get none while animals are disabled.
        if (state.Scratch == null || state.Scratch.Weights.Length != rules.Brain.Neurons.Count) {
            state.Scratch = new BrainScratch(rules.Brain.Neurons.Count);
            foreach (Neuron n in rules.Brain.Neurons)
                if ((n.Intent != "ranch" || rules.AnimalsEnabled) && !state.Cooldowns.ContainsKey(n.Id))
                    state.Cooldowns.Add(n.Id, 0);
        }
    }
    public static void Load(FarmState farm, FarmRules rules) {
        if (farm.Brain != null) {
            FarmRules.Require(farm.Brain.Cats != null && farm.Brain.Cats.Count <= FarmMigration.Population(farm), "Invalid brain cats.");
            foreach (KeyValuePair<int, CatBrainState> pair in farm.Brain.Cats) {
                bool found = false; foreach (HelperState h in AllCats(farm)) if (h.Id == pair.Key) { found = true; break; }
                FarmRules.Require(found && pair.Value != null, "Brain references unknown cat.");
                // Normalize runs before Validate so that a brain stored with a Lazy or Diligent
                // trait and no drive is converted before the two-trait check.
                Normalize(pair.Value, farm.AppearanceSeed, pair.Key); Validate(pair.Value);
            }
        }
        foreach (HelperState cat in AllCats(farm)) Attach(farm, rules, cat);
    }
    private static IEnumerable<HelperState> AllCats(FarmState farm) {
        foreach (HelperState c in farm.Helpers) yield return c;
        foreach (ColonyState colony in farm.Colonies) foreach (HelperState c in colony.Cats) yield return c;
    }
    private static void Normalize(CatBrainState b, int seed, int id) {
        CatBrainState fresh = CatBrainState.Create(seed, id);
        // A missing drive comes from a Lazy or Diligent trait, or else from the freshly seeded
        // brain.
        if (b.Drive == null) b.Drive = b.Has(CatTrait.Lazy) ? CatDrive.Lazy : b.Has(CatTrait.Diligent) ? CatDrive.Proactive : fresh.Drive;
        if (b.BodyClock == null) b.BodyClock = fresh.BodyClock;
        if (b.Traits != null && (b.Has(CatTrait.Lazy) || b.Has(CatTrait.Diligent))) {
            // None, Diligent and duplicates are dropped, then the list is topped up from the
            // seeded traits to two.
            List<CatTrait> traits = new(); foreach (CatTrait t in b.Traits) if (t != CatTrait.None && t != CatTrait.Diligent && !traits.Contains(t)) traits.Add(t);
            foreach (CatTrait t in fresh.Traits) if (traits.Count < 2 && !traits.Contains(t)) traits.Add(t);
            b.Traits = traits.ToArray();
        }
        // Cat 0 is always a day cat with a normal drive, whatever was saved.
        if (id == 0) { b.BodyClock = CatBodyClock.DayCat; b.Drive = CatDrive.Normal; }
    }
    private static void Validate(CatBrainState b) {
        FarmRules.Require(FarmRules.Finite(b.FishingXp) && b.FishingXp >= 0, "Invalid fishing xp.");
        foreach (double v in new[] { b.Hunger, b.Fun, b.Social, b.Mood, b.Wellbeing, b.Strain, b.Stress }) FarmRules.Require(FarmRules.Finite(v) && v >= 0 && v <= 100, "Invalid brain need.");
        FarmRules.Require(b.Moods != null && b.Moods.Count <= 16, "Invalid moods list.");
        HashSet<string> seen = new(StringComparer.Ordinal);
        // Mood categories must be unique, matching SetMood's one-per-category rule.
        foreach (CatMoraleMood m in b.Moods) FarmRules.Require(m != null && !string.IsNullOrWhiteSpace(m.Category) && !string.IsNullOrWhiteSpace(m.Id) && FarmRules.Finite(m.Value) && FarmRules.Finite(m.ExpiresAt) && seen.Add(m.Category), "Invalid mood entry.");
        FarmRules.Require(FarmRules.Finite(b.JoyUntil) && b.LastJoyHour >= -1, "Invalid joy state.");
        FarmRules.Require(b.BodyClock != null && Enum.IsDefined(typeof(CatBodyClock), b.BodyClock.Value) && b.Drive != null && Enum.IsDefined(typeof(CatDrive), b.Drive.Value) && FarmRules.Finite(b.MismatchedHours) && b.MismatchedHours >= 0 && b.MismatchedHours <= 72, "Invalid body clock/drive history.");
        FarmRules.Require(b.RandomState != 0 && b.Traits != null && b.Traits.Length == 2 && b.Traits[0] != b.Traits[1] && Enum.IsDefined(typeof(CatTrait), b.Traits[0]) && Enum.IsDefined(typeof(CatTrait), b.Traits[1]) && Enum.IsDefined(typeof(CatJob), b.Job) && FarmRules.Finite(b.NextDecision) && b.NextDecision >= 0 && FarmRules.Finite(b.NextJobReview) && b.NextJobReview >= 0 && b.CompletedTasks >= 0 && b.Cooldowns != null && b.Cooldowns.Count <= 512, "Invalid brain state.");
        FarmRules.Require(b.Xp != null && b.Xp.Count <= 16, "Invalid skill xp.");
        foreach (KeyValuePair<CatJob, double> item in b.Xp) FarmRules.Require(Enum.IsDefined(typeof(CatJob), item.Key) && item.Key != CatJob.None && FarmRules.Finite(item.Value) && item.Value >= 0, "Invalid skill xp entry.");
        foreach (KeyValuePair<string, double> item in b.Cooldowns) FarmRules.Require(!string.IsNullOrWhiteSpace(item.Key) && FarmRules.Finite(item.Value) && item.Value >= 0, "Invalid neuron cooldown.");
    }
}
