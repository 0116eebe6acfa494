using System;
using System.Collections.Generic;

namespace ValraVik.Core
{
    /// <summary>
    /// Brain tuning root. Validate both checks these rules and fills in each neuron's Formula and
    /// Predicates, so it must run before any neuron is used.
    /// </summary>
    public sealed class BrainRules
    {
        public double DecisionMinSeconds = 0.5;
        public double DecisionMaxSeconds = 1.5;
        public double JobReviewSeconds = 180;
        public NeedRules Needs = new NeedRules();
        public SkillRules Skills = new SkillRules();
        public List<Neuron> Neurons;

        public void Validate()
        {
            // Between 1 and 256 neurons. This is checked before timing, needs and skills.
            FarmRules.Require(Neurons != null && Neurons.Count > 0 && Neurons.Count <= 256,
                "Missing/too many brain neurons.");
            // Both decision bounds must fall within 0.5 to 1.5 seconds, with max no lower than
            // min. Job review must be at least 60 seconds.
            FarmRules.Require(FarmRules.Finite(DecisionMinSeconds) &&
                              DecisionMinSeconds >= 0.5 &&
                              FarmRules.Finite(DecisionMaxSeconds) &&
                              DecisionMaxSeconds >= DecisionMinSeconds &&
                              DecisionMaxSeconds <= 1.5 &&
                              FarmRules.Finite(JobReviewSeconds) && JobReviewSeconds >= 60,
                "Invalid brain timing.");
            FarmRules.Require(Needs != null, "Missing needs rules.");
            Needs.Validate();
            FarmRules.Require(Skills != null, "Missing skill rules.");
            Skills.Validate();
            // Ordinal comparison, so ids that differ only in letter case count as distinct.
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (Neuron n in Neurons)
            {
                // A CooldownMaxSeconds of zero passes whatever CooldownSeconds is; any other value
                // must be at least CooldownSeconds. A missing trait is allowed.
                FarmRules.Require(n != null && !string.IsNullOrWhiteSpace(n.Id) && ids.Add(n.Id) &&
                                  Enum.IsDefined(typeof(NeuronLayer), n.Layer) &&
                                  Enum.IsDefined(typeof(WorkCategory), n.Category) &&
                                  (!n.Trait.HasValue || Enum.IsDefined(typeof(CatTrait), n.Trait.Value)) &&
                                  FarmRules.Finite(n.CooldownSeconds) && n.CooldownSeconds >= 0 &&
                                  FarmRules.Finite(n.CooldownMaxSeconds) &&
                                  (n.CooldownMaxSeconds == 0 || n.CooldownMaxSeconds >= n.CooldownSeconds) &&
                                  FarmRules.Finite(n.SuccessChance) &&
                                  n.SuccessChance >= 0 && n.SuccessChance <= 1 && n.Conditions != null,
                                  "Invalid neuron.");
                // Exact, case-sensitive match. A null or unlisted intent fails here, after the
                // earlier neuron check has passed.
                FarmRules.Require(n.Intent == "dream" || n.Intent == "sit" || n.Intent == "work" ||
                    n.Intent == "eat" || n.Intent == "cook" || n.Intent == "ranch" ||
                    n.Intent == "care" || n.Intent == "sleep" || n.Intent == "nap" ||
                    n.Intent == "sleep_here" || n.Intent == "shelter" || n.Intent == "warm" ||
                    n.Intent == "play" || n.Intent == "socialise" || n.Intent == "fight" ||
                    n.Intent == "wander" || n.Intent == "feel" || n.Intent == "mood" ||
                    n.Intent == "fish" || n.Intent == "tantrum" || n.Intent == "deliver" ||
                    n.Intent == "wait", "Unknown neuron intent: " + n.Id);
                // Only the work intent needs a real category; other intents may use None.
                FarmRules.Require(n.Intent != "work" || n.Category != WorkCategory.None, "Work needs a category.");
                FarmRules.Require(n.BasicWeight != null, "Missing basic weight.");
                // Parsing happens here, during validation, so a neuron's Formula and Predicates
                // are only set once Validate has reached that neuron.
                n.Formula = BrainFormula.Parse(n.BasicWeight);
                // One predicate per condition, in the same order. An empty Conditions array gives
                // an empty predicate array.
                n.Predicates = new BrainPredicate[n.Conditions.Length];
                for (int i = 0; i < n.Conditions.Length; i++)
                    n.Predicates[i] = BrainPredicate.Parse(n.Conditions[i]);
            }
        }
    }

    /// <summary>
    /// Rates for needs, mood, stress and idle behaviour. Mood and stress fields are grouped by the
    /// check that covers them in Validate.
    /// </summary>
    public sealed class NeedRules
    {
        public double HungerDecay = 0.035;
        public double FunDecay = 0.045;
        public double SocialDecay = 0.025;
        public double EatRestore = 65;
        public double PlayRestorePerSecond = 12;
        public double SocialRestorePerSecond = 10;
        public double IdleFunRestorePerSecond = 0.04;
        public double MoodSmoothingSeconds = 20;
        public double PushStrainPerSecond = 0.025;
        public double StrainRecoveryPerSecond = 0.04;
        public double MismatchEnergyMultiplier = 1.5, FavouriteWorkSpeed = 1.1, MismatchMemoryDays = 3, MismatchWellbeingPerHour = 0.8;
        public double TiredNeuronBoost = 1.5, AnnoyedNeuronBoost = 1.2;
        public double EatUntil = 95;
        public double AwakeEnergyDrain = 0.15;
        public double OwnBedRestorePerSecond = 2.1, OtherBedRestorePerSecond = 1.9, ShelteredRestorePerSecond = 1.4;
        public double StarvingWorkSpeed = 0.8;
        public double BaseMorale = 3, BaseExpectation = 2, MoodMidpoint = 50, MoodScale = 6;
        public double StewMoodBonus = 2, DishMoodBonus = 4, TableMoodBonus = 2;
        public double CompanyMoodPerDiner = 1, CompanyMoodMax = 3;
        public double OwnBedMoodBonus = 3, OtherBedMoodBonus = 2, StiffBackMoodPenalty = 3;
        public double BadNightMoodPenalty = 2, SoakedMoralePenalty = 3, HungryMoralePenalty = 2;
        public double StarvingMoralePenalty = 5, TiredMoralePenalty = 2;
        public double PlayedMoodBonus = 2, ChattedMoodBonus = 1, PrettyFarmMoodMax = 3, CheeredMoodBonus = 1;
        public double CheeredDistance = 3;
        public double StressBelowPerPointPerDay = 2.5, StressBelowCapPerDay = 25;
        public double StressAbovePerPointPerDay = 10, StressAboveCapPerDay = 20;
        public double StressAtExpectationPerDay = 5, StressAsleepPerDay = 5;
        public double StressStarvingPerDay = 10, StressFightHit = 10;
        public double StressedWorkSpeed = 0.9, JoyWorkSpeed = 1.1;
        public double JoyChancePerHour = 0.015, JoySurplus = 8;
        public double IdleMeetChance = 0.30;
        public double IdleSitChance = 0.30;
        public double IdleSitMinSeconds = 5, IdleSitMaxSeconds = 8;
        public double IdleMeetDistance = 6;
        public double IdleMeetupWalkFloorSeconds = 8, IdleMeetupWalkCeilingSeconds = 60;

        public void Validate()
        {
            // Zero is accepted for each of these rates and weights; negatives and non-finite
            // values are not.
            foreach (double d in new[] { HungerDecay, FunDecay, SocialDecay, EatRestore,
                PlayRestorePerSecond, SocialRestorePerSecond, IdleFunRestorePerSecond,
                PushStrainPerSecond, StrainRecoveryPerSecond, MismatchWellbeingPerHour,
                TiredNeuronBoost, AnnoyedNeuronBoost, AwakeEnergyDrain, OwnBedRestorePerSecond,
                OtherBedRestorePerSecond, ShelteredRestorePerSecond })
                FarmRules.Require(FarmRules.Finite(d) && d >= 0, "Invalid need rate/weight.");
            // The mismatch energy multiplier must be at least 1. FavouriteWorkSpeed only has to be
            // positive, so it may be below 1.
            FarmRules.Require(FarmRules.Finite(MismatchEnergyMultiplier) && MismatchEnergyMultiplier >= 1 &&
                FarmRules.Finite(FavouriteWorkSpeed) && FavouriteWorkSpeed > 0 &&
                FarmRules.Finite(MismatchMemoryDays) && MismatchMemoryDays > 0, "Invalid rhythm rules.");
            FarmRules.Require(FarmRules.Finite(MoodSmoothingSeconds) && MoodSmoothingSeconds > 0,
                "Invalid mood smoothing.");
            // EatUntil must lie in (0, 100]. StarvingWorkSpeed must lie in (0, 1].
            FarmRules.Require(FarmRules.Finite(EatUntil) && EatUntil > 0 && EatUntil <= 100 &&
                FarmRules.Finite(StarvingWorkSpeed) && StarvingWorkSpeed > 0 &&
                StarvingWorkSpeed <= 1, "Invalid meal/starvation rules.");
            // Zero is accepted for every value here, MoodScale included.
            foreach (double d in new[] { BaseMorale, BaseExpectation, MoodScale,
                StewMoodBonus, DishMoodBonus, TableMoodBonus, CompanyMoodPerDiner, CompanyMoodMax,
                OwnBedMoodBonus, OtherBedMoodBonus, StiffBackMoodPenalty, BadNightMoodPenalty,
                SoakedMoralePenalty, HungryMoralePenalty, StarvingMoralePenalty, TiredMoralePenalty,
                PlayedMoodBonus, ChattedMoodBonus, PrettyFarmMoodMax, CheeredMoodBonus,
                CheeredDistance, StressBelowPerPointPerDay, StressBelowCapPerDay,
                StressAbovePerPointPerDay, StressAboveCapPerDay, StressAtExpectationPerDay,
                StressAsleepPerDay, StressStarvingPerDay, StressFightHit, JoyChancePerHour, JoySurplus,
                IdleMeetDistance })
                FarmRules.Require(FarmRules.Finite(d) && d >= 0, "Invalid morale/stress rate.");
            // MoodMidpoint is checked apart from the list above and must lie in 0 to 100.
            // StressedWorkSpeed must be in (0, 1]. JoyWorkSpeed must be at least 1.
            FarmRules.Require(FarmRules.Finite(MoodMidpoint) && MoodMidpoint >= 0 && MoodMidpoint <= 100 &&
                FarmRules.Finite(StressedWorkSpeed) && StressedWorkSpeed > 0 && StressedWorkSpeed <= 1 &&
                FarmRules.Finite(JoyWorkSpeed) && JoyWorkSpeed >= 1, "Invalid mood/work-speed rules.");
            // Each chance only has a lower bound. Their sum is capped at 1, so with the defaults
            // 0.30 + 0.30 leaves 0.40 for neither.
            FarmRules.Require(FarmRules.Finite(IdleMeetChance) && IdleMeetChance >= 0 &&
                FarmRules.Finite(IdleSitChance) && IdleSitChance >= 0 &&
                IdleMeetChance + IdleSitChance <= 1 && FarmRules.Finite(IdleSitMinSeconds) &&
                IdleSitMinSeconds > 0 && FarmRules.Finite(IdleSitMaxSeconds) &&
                IdleSitMaxSeconds >= IdleSitMinSeconds, "Invalid idle-life rules.");
            // The walk ceiling may equal the floor but never be below it.
            FarmRules.Require(FarmRules.Finite(IdleMeetupWalkFloorSeconds) && IdleMeetupWalkFloorSeconds > 0 &&
                FarmRules.Finite(IdleMeetupWalkCeilingSeconds) &&
                IdleMeetupWalkCeilingSeconds >= IdleMeetupWalkFloorSeconds, "Invalid idle-meetup walk timeout.");
        }
    }

    /// <summary>
    /// Skill level curve, XP per task, and tier-2 perk multipliers.
    /// </summary>
    public sealed class SkillRules
    {
        public double LevelXpBase = 1000, LevelXpExponent = 1.7;
        public double SpeedPerLevel = 0.05;
        public double InterestXpMultiplier = 1.5;
        public double InterestMoralePerTier = 1;
        public double JobLevelWeight = 0.1;
        public double FarmerPlantXp = 2, FarmerWaterXp = 1, FarmerHarvestXp = 3, FarmerWeedXp = 1;
        public double WoodcutterFellXp = 4, WoodcutterStumpXp = 2, WoodcutterSaplingXp = 5, WoodcutterQuarryXp = 3;
        public double CarrierLoadXp = 1, CarrierLogXp = 2;
        public double BuilderStageXp = 6;
        public double CookStewXp = 8;
        public double CookDishXp = 10, CookBanquetXp = 40;
        public double RancherFeedXp = 2, RancherCollectXp = 3;
        public double BuilderTier2Speed = 1.15;
        public double ForesterTier2SaplingSpeed = 1.15;
        public double FarmerTier2GrowthBoost = 1.10;
        public double RancherTier2FeedMood = 1.00;

        public void Validate()
        {
            // The level curve needs a positive base and exponent. SpeedPerLevel may be zero.
            FarmRules.Require(FarmRules.Finite(LevelXpBase) && LevelXpBase > 0 &&
                FarmRules.Finite(LevelXpExponent) && LevelXpExponent > 0 &&
                FarmRules.Finite(SpeedPerLevel) && SpeedPerLevel >= 0, "Invalid skill level curve.");
            FarmRules.Require(FarmRules.Finite(InterestXpMultiplier) && InterestXpMultiplier >= 1 &&
                FarmRules.Finite(InterestMoralePerTier) && InterestMoralePerTier >= 0 &&
                FarmRules.Finite(JobLevelWeight) && JobLevelWeight >= 0, "Invalid interest rules.");
            // RancherTier2FeedMood is checked only for being finite and non-negative. Unlike the
            // three tier-2 speed perks below, it may be under 1.
            foreach (double d in new[] { FarmerPlantXp, FarmerWaterXp, FarmerHarvestXp, FarmerWeedXp,
                WoodcutterFellXp, WoodcutterStumpXp, WoodcutterSaplingXp, WoodcutterQuarryXp,
                CarrierLoadXp, CarrierLogXp, BuilderStageXp, CookStewXp, CookDishXp, CookBanquetXp,
                RancherFeedXp, RancherCollectXp, RancherTier2FeedMood })
                FarmRules.Require(FarmRules.Finite(d) && d >= 0, "Invalid skill xp amount.");
            // These perks must be at least 1.
            FarmRules.Require(FarmRules.Finite(BuilderTier2Speed) && BuilderTier2Speed >= 1 &&
                FarmRules.Finite(ForesterTier2SaplingSpeed) && ForesterTier2SaplingSpeed >= 1 &&
                FarmRules.Finite(FarmerTier2GrowthBoost) && FarmerTier2GrowthBoost >= 1,
                "Invalid tier-2 perk rules.");
        }
    }
}
