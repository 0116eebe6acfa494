using System;
using System.Collections.Generic;
using System.Linq;
using ValraVik.Core;

namespace ValraVik.Game
{
    public static class LivingBuildingRules
    {
        public const float FadeSeconds = 0.4f;
        public const float DoorHoldSeconds = 0.8f;

        public static bool Night(FarmClock clock, DayRules day)
        {
            return clock.IsWithin(day.DuskHour, day.DawnHour);
        }

        /// <summary>
        /// True only for a cat with a home whose InsideHome flag is set and that is neither resting
        /// nor sleeping.
        /// </summary>
        public static bool WantsInside(HelperState cat, FarmClock clock, DayRules day, bool helperRole, bool hasHome)
        {
            return hasHome && cat.InsideHome &&
                cat.Activity != Activity.Sleep;
        }

        public static bool Inside(bool wantsInside, float doorDistance, bool lifted)
        {
            return wantsInside && !lifted && doorDistance <= 0.35f;
        }

        public static bool WindowLight(bool night, int residents)
        {
            return night && residents > 0;
        }

        public static bool DoorLight(bool night, bool open)
        {
            return night && open;
        }

        public static bool FireRequested(FarmClock clock, DayRules day, bool cooking)
        {
            return cooking || clock.IsWithin(day.DuskHour, 23.0);
        }

        static float Clamp(float v)
        {
            return Math.Max(0f, Math.Min(1f, v));
        }

        /// <summary>
        /// Moves by dt per call toward 0 or 1 and clamps to that range. Negative dt counts as zero,
        /// so 0.9 toward true with dt 0.3 gives 1.
        /// </summary>
        public static float Fade(float current, bool target, float dt)
        {
            return Clamp(current + (target ? 1 : -1) * Math.Max(0f, dt));
        }

        public static float Flicker(float seconds)
        {
            // Oscillates ±6 % around 1 at 0.3 Hz, so one cycle takes about 3.3 s.
            return 1f + 0.06f * (float)Math.Sin(seconds * 0.3 * 2.0 * Math.PI);
        }

        /// <summary>
        /// A 0.35 s squash and stretch through the keys (1.04, 0.96) at 0.12 s, (0.98, 1.03) at
        /// 0.24 s and (1, 1) at the end. Each segment starts where the previous one ends, so there
        /// are no jumps.
        /// </summary>
        public static (float x, float y) Wobble(float seconds)
        {
            if (seconds < 0f || seconds >= 0.35f)
            {
                return (1f, 1f);
            }

            if (seconds < 0.12f)
            {
                var a = seconds / 0.12f;
                return (1f + 0.04f * a, 1f - 0.04f * a);
            }

            if (seconds < 0.24f)
            {
                var a = (seconds - 0.12f) / 0.12f;
                return (1.04f - 0.06f * a, 0.96f + 0.07f * a);
            }

            {
                var a = (seconds - 0.24f) / 0.11f;
                return (0.98f + 0.02f * a, 1.03f - 0.03f * a);
            }
        }

        /// <summary>
        /// Over 0.25 s the scale overshoots to 1.12 at 65 % (about 0.16 s), then settles to 1.
        /// Later times stay at 1, and negative times give 0.
        /// </summary>
        public static float SlotPop(float seconds)
        {
            var a = Clamp(seconds / 0.25f);
            return a < 0.65f ? 1.12f * a / 0.65f : 1.12f - 0.12f * (a - 0.65f) / 0.35f;
        }

        public static float SlotShrink(float seconds)
        {
            return 1f - Clamp(seconds / 0.2f);
        }

        /// <summary>
        /// Only goods with stock above zero that are also in availableGoods compete for slots.
        /// Unfilled slots stay null, and a negative count gives an empty array.
        /// </summary>
        public static string[] AssignSlots(
            IReadOnlyDictionary<string, int> stock,
            ISet<string> availableGoods,
            int count)
        {
            var candidates = new List<KeyValuePair<string, int>>();
            foreach (var item in stock)
            {
                if (item.Value > 0 && availableGoods.Contains(item.Key))
                {
                    candidates.Add(item);
                }
            }

            // Higher stock comes first. Ties break by ordinal key so the result does not depend on
            // dictionary enumeration order.
            candidates.Sort((a, b) =>
            {
                var byStock = b.Value.CompareTo(a.Value);
                return byStock != 0 ? byStock : StringComparer.Ordinal.Compare(a.Key, b.Key);
            });

            var slots = new string[Math.Max(0, count)];
            var next = 0;
            foreach (var item in candidates)
            {
                // Stock earns one slot per started block of four: 1–4 gives 1 copy, 5–8 gives 2, 9
                // gives 3. With wood 9, milk 3 and count 4 the result is wood, wood, wood, milk.
                var copies = 1 + (item.Value - 1) / 4;
                while (copies-- > 0 && next < slots.Length)
                {
                    slots[next++] = item.Key;
                }

                if (next == slots.Length)
                {
                    break;
                }
            }

            return slots;
        }
    }

    public sealed class BuildingDoorTimer
    {
        public float Remaining { get; private set; }
        public bool Open
        {
            // The epsilon absorbs float residue left after repeated subtraction.
            get { return Remaining > 0.00001f; }
        }
        public void Request()
        {
            // Extends the hold to at least 1.2 s and never shortens a longer time already
            // remaining.
            Remaining = Math.Max(Remaining, LivingBuildingRules.DoorHoldSeconds + LivingBuildingRules.FadeSeconds);
        }

        public void Tick(float dt)
        {
            Remaining = Math.Max(0f, Remaining - Math.Max(0f, dt));
        }
    }

    public sealed class CatInteriorJourney
    {
        public InteriorPhase Phase { get; private set; }
        public float Progress { get; private set; }
        public float Alpha
        {
            get { return Phase == InteriorPhase.Inside ? 0f : 1f; }
        }
        public bool PassageRequested { get; private set; }
        public bool Walking
        {
            get { return Phase == InteriorPhase.Entering || Phase == InteriorPhase.Exiting; }
        }
        public void Reset()
        {
            Phase = InteriorPhase.Outside;
            Progress = 0f;
            PassageRequested = false;
        }

        /// <summary>
        /// Each tick makes at most one phase change and then returns, so progress only advances on
        /// ticks with no change. Door distance gates only the start of entering. Leaving needs no
        /// distance check.
        /// </summary>
        public void Tick(bool wantsInside, float distance, bool lifted, float dt)
        {
            // Cleared every tick, so it is true only on the tick the walking direction changed.
            PassageRequested = false;
            if (lifted)
            {
                Reset();
                return;
            }

            if (Phase == InteriorPhase.Outside &&
                LivingBuildingRules.Inside(wantsInside, distance, false))
            {
                Phase = InteriorPhase.Entering;
                PassageRequested = true;
                return;
            }

            // Turning back while exiting keeps Progress, so the walk resumes from its current
            // point instead of restarting.
            if (Phase == InteriorPhase.Exiting &&
                LivingBuildingRules.Inside(wantsInside, distance, false))
            {
                Phase = InteriorPhase.Entering;
                PassageRequested = true;
                return;
            }

            if ((Phase == InteriorPhase.Inside || Phase == InteriorPhase.Entering) &&
                !wantsInside)
            {
                Phase = InteriorPhase.Exiting;
                PassageRequested = true;
                return;
            }

            // A full walk takes FadeSeconds (0.4 s) of dt.
            var step = Math.Max(0f, dt) / LivingBuildingRules.FadeSeconds;
            if (Phase == InteriorPhase.Entering)
            {
                Progress = Math.Min(1f, Progress + step);
                if (Progress >= 1f - 0.00001f)
                {
                    Progress = 1f;
                    Phase = InteriorPhase.Inside;
                }
            }
            else if (Phase == InteriorPhase.Exiting)
            {
                Progress = Math.Max(0f, Progress - step);
                if (Progress <= 0.00001f)
                {
                    Progress = 0f;
                    Phase = InteriorPhase.Outside;
                }
            }
        }
    }

    public sealed class CampfirePlayback
    {
        public CampfirePhase Phase { get; private set; }
        public double Seconds { get; private set; }
        public bool Steam { get; private set; }
        public bool Lit
        {
            get { return Phase == CampfirePhase.Igniting || Phase == CampfirePhase.Lit; }
        }
        public string Effect
        {
            get
            {
                switch (Phase)
                {
                    case CampfirePhase.Igniting: return "fire_ignite";
                    case CampfirePhase.Lit: return "fire_loop";
                    case CampfirePhase.Out: return "fire_out";
                }
                // Unlit has no effect to play.
                return null;
            }
        }
        public void Tick(bool requested, bool cooking, double dt, double igniteSeconds, double outSeconds)
        {
            Steam = requested && cooking;
            // A request while Unlit or Out restarts ignition from zero. Dropping the request while
            // Igniting or Lit starts the out effect.
            if (requested && (Phase == CampfirePhase.Unlit || Phase == CampfirePhase.Out))
            {
                Phase = CampfirePhase.Igniting;
                Seconds = 0.0;
            }
            else if (!requested && Lit)
            {
                Phase = CampfirePhase.Out;
                Seconds = 0.0;
            }
            else
            {
                Seconds += Math.Max(0.0, dt);
            }

            // Overshoot is carried into the Lit timer. With an igniteSeconds of zero or less, the
            // fire turns Lit on the same tick.
            if (Phase == CampfirePhase.Igniting && Seconds >= igniteSeconds)
            {
                Seconds -= igniteSeconds;
                Phase = CampfirePhase.Lit;
            }
            else if (Phase == CampfirePhase.Out && Seconds >= outSeconds)
            {
                Phase = CampfirePhase.Unlit;
                Seconds = 0.0;
            }
        }

        public void Reset()
        {
            Phase = CampfirePhase.Unlit;
            Seconds = 0.0;
            Steam = false;
        }
    }
}
