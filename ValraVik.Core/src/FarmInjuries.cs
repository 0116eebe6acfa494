using System;
using System.Linq;
using Newtonsoft.Json;

namespace ValraVik.Core
{
    public sealed class InjuryRules
    {
        [JsonProperty(Required = Required.Always)]
        public double HurtBase;
        [JsonProperty(Required = Required.Always)]
        public double HurtPerFighter;
        [JsonProperty(Required = Required.Always)]
        public double HurtMax;
        [JsonProperty(Required = Required.Always)]
        public double HurtPoints;
        [JsonProperty(Required = Required.Always)]
        public double HealPerMinute;
        [JsonProperty(Required = Required.Always)]
        public double RestHealFactor;
        [JsonProperty(Required = Required.Always)]
        public double MaxHurtMinutes;
        [JsonProperty(Required = Required.Always)]
        public double HurtSpeed;
        [JsonProperty(Required = Required.Always)]
        public double CareDistance;
        [JsonProperty(Required = Required.Always)]
        public double CareFriendship;
        [JsonProperty(Required = Required.Always)]
        public double CareCooldownMinutes;
        [JsonProperty(Required = Required.Always)]
        public double CareSeconds;
        [JsonProperty(Required = Required.Always)]
        public double CareHeal;
        [JsonProperty(Required = Required.Always)]
        public double CareGain;
        [JsonProperty(Required = Required.Always)]
        public double RepairSeconds;
        [JsonProperty(Required = Required.Always)]
        public double RepairDelaySeconds;

        internal void Validate()
        {
            // These values may be zero; the next group must be strictly positive.
            foreach (double v in new[] { HurtBase, HurtPerFighter, HurtMax, CareGain, RepairDelaySeconds })
                FarmRules.Require(FarmRules.Finite(v) && v >= 0, "Invalid injury rules.");
            foreach (double v in new[] { HurtPoints, HealPerMinute, RestHealFactor, MaxHurtMinutes,
                HurtSpeed, CareDistance, CareCooldownMinutes, CareSeconds, CareHeal, RepairSeconds })
                FarmRules.Require(FarmRules.Finite(v) && v > 0, "Invalid injury rules.");
            // Chances and the hurt speed multiplier stay at or below 1, and CareFriendship is kept
            // on a 0–100 scale.
            FarmRules.Require(HurtBase <= HurtMax && HurtPerFighter <= 1 && HurtMax <= 1 && HurtSpeed <= 1
                && RestHealFactor >= 1 && FarmRules.Finite(CareFriendship) && CareFriendship >= 0
                && CareFriendship <= 100,
                "Invalid injury rules.");
        }
    }

    public static class FarmInjuries
    {
        public const long HurtStep = 1000033L;

        public static double Speed(FarmRules r, HelperState h)
        {
            return h.Hurt > 0 ? r.Injury.HurtSpeed : 1;
        }

        public static double HurtChance(FarmRules r, int fighters, bool separated)
        {
            // The first two fighters add nothing, and the cap is applied before halving; base 0.1,
            // 0.05 per fighter, max 0.3 and 5 fighters give 0.25, or 0.125 when separated.
            return Math.Min(r.Injury.HurtMax, r.Injury.HurtBase
                + r.Injury.HurtPerFighter * Math.Max(0, fighters - 2)) * (separated ? 0.5 : 1);
        }

        public static bool CareAvailable(HelperState h)
        {
            return h != null && !h.Visitor && !h.Arriving && h.Activity != Activity.Lifted
                && h.Activity != Activity.Dropped && h.Activity != Activity.Fight
                && h.Activity != Activity.Ko && h.Activity != Activity.KoFall
                && h.Phase != HelperPhase.Fighting && h.Phase != HelperPhase.KnockedOut
                && h.Phase != HelperPhase.Watching && h.SocialPartner < 0 && !h.InsideHome
                && h.Carrying == null;
        }

        public static bool CanCareFor(FarmState s, FarmRules r, HelperState carer, HelperState friend)
        {
            return !ReferenceEquals(carer, friend) && CareAvailable(carer) && CareAvailable(friend)
                && friend.Hurt > 0
                && (s.SimTime - friend.LastCare) * 1440.0 / r.Day.Seconds >= r.Injury.CareCooldownMinutes
                && FarmSocial.Get(s, r, carer.Id, friend.Id) >= r.Injury.CareFriendship;
        }

        public static HelperState CareTarget(FarmState s, FarmRules r, HelperState h)
        {
            // Carers must be free, awake and not already caring.
            if (!CareAvailable(h) || h.Brain == null || h.CarePartner >= 0 || h.Activity == Activity.Sleep)
                return null;
            HelperState best = null;
            // CareDistance is converted into cells; the radius shrinks to each match so the
            // nearest friend wins, and on equal distance the later one in the list replaces it.
            float radius = (float)(r.Injury.CareDistance / r.Grid.CellSize);
            foreach (HelperState o in s.Helpers)
            {
                if (o.CarePartner >= 0 || !CanCareFor(s, r, h, o))
                    continue;
                float d = Vec2.Distance(h.Position, o.Position);
                if (d <= radius)
                {
                    best = o;
                    radius = d;
                }
            }
            return best;
        }

        public static int DamageCell(FarmState s, Vec2 centre)
        {
            int cx = (int)Math.Floor(centre.X + 0.5f), cz = (int)Math.Floor(centre.Y + 0.5f);
            // Only cells within squared distance 4 of the rounded centre count; starting at 5 with
            // a strict test means the first cell in scan order wins a tie. Returns -1 if no clear,
            // empty cell is found.
            int best = -1, bestDistance = 5;
            for (int z = cz - 2; z <= cz + 2; z++)
                for (int x = cx - 2; x <= cx + 2; x++)
                {
                    int distance = (x - cx) * (x - cx) + (z - cz) * (z - cz);
                    if (distance > 4 || distance >= bestDistance || !s.InBounds(x, z))
                        continue;
                    int index = z * s.Width + x;
                    CellState c = s.Cells[index];
                    if (c.Land == Land.Clear && c.Resource == null && !c.BuildingId.HasValue)
                    {
                        best = index;
                        bestDistance = distance;
                    }
                }
            return best;
        }
    }
}
