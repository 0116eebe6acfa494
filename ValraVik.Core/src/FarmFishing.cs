using System;
using System.Linq;

namespace ValraVik.Core
{
    /// <summary>
    /// Pure rules for a fisher's idle visit to a pond or stream.
    /// </summary>
    public static class FarmFishing
    {
        /// <summary>
        /// Probability that an idle check starts a fishing visit, scaled by the number of
        /// cats already fishing.
        /// </summary>
        public static double Chance(FarmRules r, int fishers)
        {
            // With no cats already fishing this is just IdleChance, and negative counts are
            // treated as zero; for example IdleChance 0.1 with multiplier 0.5 and 2 fishers gives
            // 0.025.
            return r.Fishing.IdleChance * Math.Pow(r.Fishing.ExtraFisherMultiplier, Math.Max(0, fishers));
        }

        public static bool Eligible(FarmRules r, HelperState h, bool work)
        {
            // Partner fields use a negative value for none, so any partner id of 0 or more blocks
            // fishing, as does a task, a carried item or an order.
            if (work || h.Brain == null || h.Visitor || h.Arriving || h.Hurt > 0 || h.Task != null
                || h.Carrying != null || h.SocialPartner >= 0 || h.CarePartner >= 0 || h.Ordered
                || h.Activity == Activity.Lifted)
                return false;
            return h.Brain.Hunger >= 45 && h.Brain.Fun >= 15
                && h.Brain.Social >= 15 && h.Energy >= r.Helper.TiredBelow;
        }

        /// <summary>
        /// Finds the first unoccupied standing spot at a finished pond.
        /// </summary>
        public static bool FreeSpot(FarmState s, out BuildingState pond, out int spot)
        {
            foreach (BuildingState b in s.Buildings)
            {
                if (!FarmPonds.Is(b.Type) || b.Stage != BuildingStage.Done || b.Demolish
                    || b.PondGeometry == null)
                    continue;
                for (int c = 0; c < b.PondGeometry.Spots.Length; c++)
                {
                    Vec2 p = b.PondGeometry.Spots[c].Stand;
                    // Rounds the stand point to the nearest cell with halves going up, so 2.5
                    // becomes 3 and -0.5 becomes 0.
                    int x = (int)Math.Floor(p.X + 0.5f), z = (int)Math.Floor(p.Y + 0.5f);
                    if (!s.InBounds(x, z))
                        continue;
                    CellState cell = s.Cells[z * s.Width + x];
                    // Only paths and fence gates may cover a standing spot.
                    if (cell.Land != Land.Wild && cell.Resource == null)
                    {
                        // A cell owned by this pond is allowed; a cell whose building cannot be
                        // found is skipped like any other cover.
                        if (cell.BuildingId.HasValue && cell.BuildingId != b.Id)
                        {
                            BuildingState cover = s.Buildings.Find(p2 => p2.Id == cell.BuildingId);
                            if (cover == null || (cover.Type != "path" && cover.Type != "fence_gate"))
                                continue;
                        }
                        bool occupied = false;
                        foreach (HelperState h in s.Helpers)
                            if (h.Fishing?.PondId == b.Id && h.Fishing.Spot == c)
                            {
                                occupied = true;
                                break;
                            }
                        if (occupied)
                            continue;
                        pond = b;
                        spot = c;
                        return true;
                    }
                }
            }
            pond = null;
            spot = -1;
            return false;
        }

        public static bool Allowed(CatchRules fish, int level, bool stream)
        {
            return level >= fish.Level && (fish.Where == "both" || fish.Where == (stream ? "river" : "pond"));
        }

        public static CatchRules Pick(FarmRules r, int level, bool stream, double roll)
        {
            int sum = 0;
            foreach (CatchRules fish in r.Fishing.Catches)
                if (Allowed(fish, level, stream))
                    sum += fish.Weight;
            // The roll is kept below 1 so pick stays under sum; if no catch is allowed the loop
            // finds nothing and null is returned.
            double pick = Math.Max(0, Math.Min(0.999999999, roll)) * sum;
            foreach (CatchRules fish in r.Fishing.Catches)
            {
                if (!Allowed(fish, level, stream))
                    continue;
                pick -= fish.Weight;
                // The strict test means a zero-weight catch is never picked; weights 3 and 1 with
                // roll 0.8 give pick 3.2, which goes below zero only at the second catch.
                if (pick < 0)
                    return fish;
            }
            return null;
        }


        public static int Frame(FishingSession session)
        {
            // While a catch is shown, frames run 5 to 8 as Presentation falls; otherwise frames 0
            // to 2 play over the first half second, then 3 and 4 alternate six times a second.
            if (session.Catch != null)
                return session.Presentation > 1.5 ? 5
                    : session.Presentation > 1.0 ? 6
                    : session.Presentation > 0.5 ? 7 : 8;
            return session.Timer < 0.5
                ? Math.Min(2, (int)(session.Timer * 6))
                : 3 + (int)(session.Timer * 6) % 2;
        }
    }
}
