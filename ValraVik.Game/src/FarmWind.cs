using System;
using UnityEngine;

namespace ValraVik.Game
{
    /// <summary>Deterministic presentation wind: no game state, save, or RNG involvement.</summary>
    public sealed class FarmWind
    {
        private const double PrevailingAngle = 0.463647609;
        private readonly uint seed;
        private readonly double centreX;
        private readonly double centreZ;
        private readonly double sweepRadius;
        private readonly double sweepDuration;
        private uint random;
        private double time;
        private double nextGust;
        private double calmStart;
        private double calmDuration;
        private double gustFade;
        private double gustPeak;
        private double gustStart = double.NegativeInfinity;
        public const double GustSpeed = 3;
        public const double GustHalfWidth = 2.5;
        public double Strength { get; private set; }
        public double Phase { get; private set; }
        public double DirectionX { get; private set; }
        public double DirectionZ { get; private set; }
        public double GustX { get; private set; }
        public double GustZ { get; private set; }
        public double GustStrength { get; private set; }

        /// <summary>
        /// Example: islandRadius 12 gives sweepRadius 14.5 and sweepDuration 14.5 * 2 / 3 ≈ 9.67 s.
        /// The extra GustHalfWidth lets the gust band start and end fully off the island.
        /// </summary>
        public FarmWind(int seed, double centreX = 0, double centreZ = 0, double islandRadius = 12)
        {
            this.seed = (uint)seed;
            random = this.seed ^ 0xA34B5C6Cu;
            this.centreX = centreX;
            this.centreZ = centreZ;
            // A negative island radius is treated as zero.
            sweepRadius = Math.Max(0, islandRadius) + GustHalfWidth;
            sweepDuration = sweepRadius * 2 / GustSpeed;
            // The first gust comes 15 to 60 s in, and the first calm is fitted into the gap before
            // it.
            nextGust = Range(15, 60);
            ScheduleCalm(0, nextGust);
            Sample();
        }

        public void Advance(double unscaledSeconds)
        {
            // NaN, infinite and negative steps throw. A zero step returns early, so Strength and
            // Phase stay unchanged.
            if (double.IsNaN(unscaledSeconds) || double.IsInfinity(unscaledSeconds) || unscaledSeconds < 0)
                throw new ArgumentOutOfRangeException(nameof(unscaledSeconds));
            if (unscaledSeconds == 0) return;
            time += unscaledSeconds;
            // A long step can pass several gust times. Each one is consumed in turn, so the gust
            // schedule depends only on total elapsed time, not on how it was split into steps.
            while (time >= nextGust)
            {
                gustStart = nextGust;
                gustFade = Range(2, 4);
                gustPeak = Range(0.8, 1);
                nextGust += Range(15, 60);
                // The calm may only begin after the gust has swept across and faded: whichever is
                // later of sweepDuration and the 1 s rise plus gustFade.
                ScheduleCalm(gustStart + Math.Max(sweepDuration, 1 + gustFade), nextGust);
            }
            Sample();
            // Phase uses the freshly sampled Strength. Since Strength is clamped to 0..1, Phase
            // grows at 0.5 to 2.2 units per second.
            Phase += unscaledSeconds * (0.5 + 1.7 * Strength);
        }

        private void ScheduleCalm(double from, double until)
        {
            // Four seconds are held back for the 2 s ease-in and 2 s ease-out. Windows under 5 s
            // get no calm at all (calmDuration 0).
            double window = until - from - 4;
            calmDuration = window >= 5 ? Range(5, Math.Min(20, window)) : 0;
            // Example: from 10, until 30 gives window 16, a calm of 5..16 s, starting anywhere
            // that still fits inside the window.
            calmStart = from + Range(0, Math.Max(0, window - calmDuration));
        }

        private void Sample()
        {
            double fbm = 0.2 + 0.3 * (0.7 * Noise(time / 19, 11) + 0.3 * Noise(time / 6, 29));
            // Calm ramps in over 2 s from calmStart, holds for calmDuration, then ramps out over 2
            // s. At 1 it silences the wind entirely.
            double calm = calmDuration == 0 ? 0 : Smooth((time - calmStart) / 2) * (1 - Smooth((time - calmStart - 2 - calmDuration) / 2));
            // Before the first gust, gustStart is negative infinity, so sinceGust is infinite and both
            // gust envelopes evaluate to zero.
            double sinceGust = time - gustStart;
            double envelope = sinceGust < 1 ? Smooth(sinceGust) : 1 - Smooth((sinceGust - 1) / gustFade);
            // Noise is in 0..1, so the baseline fbm stays within 0.2..0.5. The gust envelope pulls
            // it toward gustPeak.
            Strength = Clamp((fbm + (gustPeak - fbm) * envelope) * (1 - calm));

            // Direction wanders at most 25 degrees either side of the prevailing angle, changing
            // over roughly 95 s cells.
            double angle = PrevailingAngle + (Noise(time / 95, 47) * 2 - 1) * 25 * Math.PI / 180;
            DirectionX = Math.Cos(angle);
            DirectionZ = Math.Sin(angle);

            // The gust band fades in over its first second and out over the last 3 s of the sweep.
            GustStrength = 0.65 * Smooth(sinceGust) * (1 - Smooth((sinceGust - sweepDuration + 3) / 3));
            // The band travels along the wind direction from -sweepRadius to +sweepRadius through
            // the centre, then parks at the far edge once sinceGust passes sweepDuration.
            double progress = -sweepRadius + GustSpeed * Math.Min(sinceGust, sweepDuration);
            GustX = centreX + DirectionX * progress;
            GustZ = centreZ + DirectionZ * progress;
        }

        private double Noise(double coordinate, uint channel)
        {
            uint cell = (uint)Math.Floor(coordinate);
            return Lerp(Hash(cell, channel), Hash(cell + 1, channel), Smooth(coordinate - Math.Floor(coordinate)));
        }

        private double Hash(uint cell, uint channel)
        {
            // uint arithmetic wraps in C#'s default unchecked context. The result falls in 0..1
            // inclusive.
            uint value = cell * 374761393u + seed * 668265263u + channel * 2246822519u;
            value = (value ^ (value >> 13)) * 1274126177u;
            return (value ^ (value >> 16)) / 4294967295.0;
        }

        private double Range(double min, double max)
        {
            // Each draw steps the generator once, so reordering or adding Range calls shifts every
            // later gust and calm.
            random = random * 1664525u + 1013904223u;
            return Lerp(min, max, random / 4294967295.0);
        }

        private static double Clamp(double value) => Math.Max(0, Math.Min(1, value));
        private static double Smooth(double value) { value = Clamp(value); return value * value * (3 - 2 * value); }
        private static double Lerp(double a, double b, double t) => a + (b - a) * t;
    }

    /// <summary>Pushes the single wind sample to global shader properties (rendering only).</summary>
    internal static class FarmWindGlobals
    {
        internal static readonly int StrengthId = Shader.PropertyToID("_FarmWindStrength");
        internal static readonly int PhaseId = Shader.PropertyToID("_FarmWindPhase");
        internal static readonly int DirectionId = Shader.PropertyToID("_FarmWindDir");
        private static readonly int GustId = Shader.PropertyToID("_FarmGustPos");

        internal static void Publish(FarmWind wind)
        {
            Shader.SetGlobalFloat(StrengthId, (float)wind.Strength);
            Shader.SetGlobalFloat(PhaseId, (float)wind.Phase);
            Shader.SetGlobalVector(DirectionId, new Vector4((float)wind.DirectionX, 0, (float)wind.DirectionZ, 0));
            Shader.SetGlobalVector(GustId, new Vector4((float)wind.GustX, 0, (float)wind.GustZ, (float)wind.GustStrength));
        }

        internal static void Clear()
        {
            Shader.SetGlobalFloat(StrengthId, 0);
            Shader.SetGlobalFloat(PhaseId, 0);
            Shader.SetGlobalVector(DirectionId, Vector4.zero);
            Shader.SetGlobalVector(GustId, Vector4.zero);
        }
    }
}
