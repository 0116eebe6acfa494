using Newtonsoft.Json;

namespace ValraVik.Core
{
    public sealed class MarketRules
    {
        public double Drop = 0.04, MinFactor = .3, RecoveryHalfLifeDays = 2, MaxFactor = 3;
        public double IntervalHours = 3;
        public int? InitialStock;
        public bool UnlimitedSeeds;
        /// <summary>
        /// Each double must pass Finite. MinFactor lies in (0, 1], MaxFactor in 1-100,
        /// IntervalHours in (0, 24], and InitialStock in 1-10000 when set.
        /// </summary>
        internal void Validate() => FarmRules.Require(FarmRules.Finite(Drop) && Drop >= 0 && FarmRules.Finite(MinFactor) && MinFactor > 0 && MinFactor <= 1 && FarmRules.Finite(RecoveryHalfLifeDays) && RecoveryHalfLifeDays > 0 && (!InitialStock.HasValue || InitialStock.Value is > 0 and <= 10000) && FarmRules.Finite(MaxFactor) && MaxFactor >= 1 && MaxFactor <= 100 && FarmRules.Finite(IntervalHours) && IntervalHours > 0 && IntervalHours <= 24, "Invalid market rules.");
    }

    public sealed class MarketGlut
    {
        /// <summary>
        /// Both fields are required when read from JSON.
        /// </summary>
        [JsonProperty(Required = Required.Always)] public double Glut;
        [JsonProperty(Required = Required.Always)] public double Time;
    }
}
