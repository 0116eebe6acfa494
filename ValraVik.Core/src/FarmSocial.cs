using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ValraVik.Core;

/// <summary>
/// Cat↔cat friendship (-100..100, keyed by the cat id pair), sulks after a
/// cancelled fight, make-up resolutions and care partners — pure state +
/// deterministic rolls, so save/reload and headless runs aren't bent by
/// time-seeded RNG.
/// </summary>
public static class FarmSocial {
    public const long ResolutionStep = 1000037; // prime, for the per-step roll

    public static bool Pair(int a, int b, int x, int y)
    {
        return (a == x && b == y) || (a == y && b == x);
    }

    public static bool Sulking(FarmState s, int a, int b)
    {
        // Only sulks that are still running count; expired entries stay in the list.
        return s.Sulks.Exists(p => Pair(a, b, p.A, p.B) && p.Until > s.SimTime);
    }

    /// <summary>Chance that a and b (already together mid-fight) settle out.</summary>
    public static double MakeUpChance(FarmState s, FarmRules r,
        HelperState a, HelperState b, bool mediated)
    {
        SocialRules c = r.Social;
        // Uses the pair's average mood, measured from the baseline, plus friendship and mediation,
        // before trait adjustments and clamping.
        double chance = c.ResolveBase
            + ((a.Brain.Mood + b.Brain.Mood) * 0.5 - c.ResolveMoodBaseline) / c.ResolveMoodScale
            + Get(s, r, a.Id, b.Id) / c.ResolveFriendshipScale
            + (mediated ? c.MediationBonus : 0);
        // Traits apply per cat, so two Grumpy cats subtract ResolveGrumpy twice.
        foreach (HelperState h in new[] { a, b })
        {
            if (h.Brain.Has(CatTrait.Social)) chance += c.ResolveSocial;
            if (h.Brain.Has(CatTrait.Grumpy)) chance -= c.ResolveGrumpy;
            if (h.Brain.Has(CatTrait.Playful)) chance += c.ResolvePlayful;
        }
        return Math.Max(c.ResolveChanceMin, Math.Min(c.ResolveChanceMax, chance));
    }

    public static bool ResolutionAvailable(HelperState h)
    {
        return h != null
            && h.Id != 0
            && h.Brain != null
            && !h.Visitor
            && !h.Arriving
            && !h.InsideHome
            && !h.Ordered
            && h.CarePartner < 0
            && h.SocialPartner < 0
            && h.Activity != Activity.Sleep
            && h.Activity != Activity.Lifted
            && h.Activity != Activity.Dropped
            && h.Activity != Activity.Fight
            && h.Activity != Activity.Ko
            && h.Activity != Activity.KoFall
            && h.Phase != HelperPhase.Fighting
            && h.Phase != HelperPhase.Watching
            && h.Phase != HelperPhase.KnockedOut
            && h.Phase != HelperPhase.Rest
            && h.Phase != HelperPhase.OutsideRest
            && h.Phase != HelperPhase.Cooking
            && h.Phase != HelperPhase.EatTable;
    }

    public static string Key(int a, int b)
    {
        // Lower id first, so (7,3) and (3,7) share the key "3-7".
        return a < b ? a + "-" + b : b + "-" + a;
    }

    /// <summary>Remove relationship state for a cat leaving the population.</summary>
    public static void Release(FarmState s, int id, bool gone)
    {
        s.Resolutions.RemoveAll(p => p.A == id || p.B == id);
        s.Sulks.RemoveAll(p => p.A == id || p.B == id);
        s.AvatarOrders.RemoveAll(
            o => o.Kind == AvatarOrderKind.VisitCat && o.TargetHelperId == id);
        // A cat that is only leaving the farm keeps its brain, friendships and carer links.
        if (!gone) return;
        s.Brain?.Cats.Remove(id);
        foreach (AnimalState c in s.Animals)
            if (c.Carer == id) c.Carer = -1;
        foreach (string key in s.Friendships.Keys.Where(k => Involves(k, id)).ToList())
            s.Friendships.Remove(key);
    }

    private static bool Involves(string key, int id)
    {
        int dash = key.IndexOf('-');
        string me = id.ToString(CultureInfo.InvariantCulture);
        // Splits at the first dash and compares both ids as invariant-culture text.
        return dash > 0 && (key.Substring(0, dash) == me || key.Substring(dash + 1) == me);
    }

    /// <summary>
    /// Drop cat brains, relations, orders and carers that still reference cats
    /// no longer on the farm or in a colony, so the simulation does not spin.
    /// </summary>
    public static int DropOrphans(FarmState s)
    {
        if (s?.Helpers == null) return 0;
        int changed = 0;
        var onFarm = new HashSet<int>(s.Helpers.Where(h => h != null).Select(h => h.Id));
        // Brains and carers survive while the cat is in a colony; pair state below needs both cats
        // on the farm, matching Release with gone false.
        var known = new HashSet<int>(onFarm);
        if (s.Colonies != null)
            foreach (ColonyState c in s.Colonies)
                if (c?.Cats != null)
                    foreach (HelperState h in c.Cats)
                        if (h != null) known.Add(h.Id);
        if (s.Brain?.Cats != null)
            foreach (int id in s.Brain.Cats.Keys.Where(id => !known.Contains(id)).ToList())
            {
                s.Brain.Cats.Remove(id);
                changed++;
            }
        changed += s.Resolutions?.RemoveAll(
            p => p != null && (!onFarm.Contains(p.A) || !onFarm.Contains(p.B))) ?? 0;
        changed += s.Sulks?.RemoveAll(
            p => p != null && (!onFarm.Contains(p.A) || !onFarm.Contains(p.B))) ?? 0;
        changed += s.AvatarOrders?.RemoveAll(
            o => o != null && o.Kind == AvatarOrderKind.VisitCat
                && !onFarm.Contains(o.TargetHelperId)) ?? 0;
        if (s.Animals != null)
            foreach (AnimalState a in s.Animals)
                if (a != null && a.Carer != -1 && !known.Contains(a.Carer))
                {
                    a.Carer = -1;
                    changed++;
                }
        // Counts every removal and reset, so zero means the save needed no cleanup.
        return changed;
    }

    private static bool BothSocial(FarmState s, int a, int b)
    {
        HelperState ha = null;
        HelperState hb = null;
        foreach (HelperState h in s.Helpers)
        {
            if (h.Id == a) ha = h;
            else if (h.Id == b) hb = h;
        }
        return ha?.Brain != null && hb?.Brain != null
            && ha.Brain.Has(CatTrait.Social) && hb.Brain.Has(CatTrait.Social);
    }

    public static double Get(FarmState s, FarmRules r, int a, int b)
    {
        // A cat counts as its own best friend.
        if (a == b) return 100;
        if (s.Friendships.TryGetValue(Key(a, b), out double v)) return v;
        // With no stored score, two Social cats start at SocialStart and any other pair at 0.
        return BothSocial(s, a, b) ? r.Social.SocialStart : 0;
    }

    public static void Add(FarmState s, FarmRules r, int a, int b, double delta)
    {
        if (a == b || delta == 0) return;
        // Clamped to -100..100; e.g. 95 + 10 stores 100.
        double v = Math.Max(-100, Math.Min(100, Get(s, r, a, b) + delta));
        // A score that returns to zero drops its entry, so Get falls back to its default for that
        // pair.
        if (Math.Abs(v) < 1e-9) s.Friendships.Remove(Key(a, b));
        else s.Friendships[Key(a, b)] = Math.Round(v, 4);
    }

    /// <summary>Deterministic [0,1) roll per fight × cat × sim step × rule.</summary>
    public static double Roll(FarmState s, int fight, int cat, long step)
    {
        // Mixes seed, fight and cat into one 32-bit value; the same save, fight, cat and step
        // always give the same roll.
        uint mix = (uint)(s.AppearanceSeed * unchecked((int)0x9E3779B1)
            ^ fight * unchecked((int)0x85EBCA77)
            ^ cat * unchecked((int)0xC2B2AE3D));
        // Dividing by 2^32 maps the 32-bit hash into [0,1), so the roll can never reach 1.
        return ForestStartLayout.Hash(mix ^ unchecked((uint)step)) / 4294967296.0;
    }

    /// <summary>Chance a cat drops its task to join a fight it knows about.</summary>
    public static double JoinChance(FarmRules r, HelperState cat, double friendship)
    {
        CatBrainState b = cat.Brain;
        if (b == null || b.Mood >= r.Social.PeacefulMood || cat.Hurt > 0
            || cat.CarePartner >= 0 || cat.SocialPartner >= 0) return 0;
        // Only at their wits' end: high stress and morale below expectation,
        // rather than fighting by mood alone every few seconds.
        if (b.Stress < 40
            || BrainMorale.Morale(r, cat) >= BrainMorale.Expectation(r, b)) return 0;
        // Fed up + a friend + spare attention; lazy cats stay put.
        double chance = 0.05 + friendship / 100
                        * (b.Has(CatTrait.Social) ? 0.8 : 0.5)
                        + (b.Has(CatTrait.Grumpy) ? 0.15 : 0)
                        - (b.Drive == CatDrive.Lazy ? 0.1 : 0);
        // Never above 0.7, even for close friends.
        return Math.Max(0, Math.Min(0.7, chance));
    }

    public static double Duration(FarmRules r, int fighters)
    {
        // The first two fighters add nothing; with four, two PerFighterSeconds are added, capped
        // at MaxSeconds.
        return Math.Min(r.Social.MaxSeconds, r.Social.BaseSeconds + r.Social.PerFighterSeconds * Math.Max(0, fighters - 2));
    }

    public static double KoChance(FarmRules r, int fighters)
    {
        return Math.Min(r.Social.KoMax, r.Social.KoBase + r.Social.KoPerFighter * Math.Max(0, fighters - 2));
    }

    public static bool Busy(HelperState h)
    {
        if (h.Id == 0
            || h.Visitor
            || h.Activity == Activity.Lifted
            || h.Activity == Activity.Dropped
            || h.Activity == Activity.Sleep
            || h.Activity == Activity.CarryLog
            || h.Activity == Activity.Fight
            || h.Activity == Activity.Ko
            || h.Activity == Activity.KoFall
            || h.Phase == HelperPhase.Cooking
            || h.Phase == HelperPhase.EatTable
            || h.Phase == HelperPhase.Rest
            || h.Phase == HelperPhase.OutsideRest
            || h.Phase == HelperPhase.KnockedOut
            || h.CarePartner >= 0
            || h.SocialPartner >= 0) return true;
        return false;
    }

    public static bool Calm(FarmState s, FarmRules r, HelperState h)
    {
        // True during the cooldown after a cat's last fight.
        return s.SimTime - h.LastFight < r.Social.CalmSeconds;
    }

    /// <summary>Cheap gate: a cat who is highly stressed.</summary>
    public static bool QuarrelMood(FarmState s, FarmRules r, HelperState h)
    {
        return h.Brain != null && h.Brain.Stress >= BrainMorale.StressedAt;
    }

    /// <summary>A near cat ready to fight: in a bad mood, close, free, not still friendly.</summary>
    public static HelperState QuarrelTarget(FarmState s, FarmRules r, HelperState h)
    {
        if (h.Brain == null || h.Hurt > 0 || Busy(h) || Calm(s, r, h) || s.Fight != null)
            return null;
        HelperState best = null;
        // QuarrelDistance is converted to grid cells to match the cat positions.
        float range = (float)(r.Social.QuarrelDistance / r.Grid.CellSize);
        // A grumpy cat occasionally starts trouble with anyone nearby.
        bool grump = h.Brain.Has(CatTrait.Grumpy)
            && Roll(s, -1, h.Id, (long)(s.SimTime / 2)) < 0.05;
        foreach (HelperState o in s.Helpers)
        {
            if (o == h || o.Brain == null || o.Brain.Mood >= r.Social.PeacefulMood || o.Hurt > 0
                || Busy(o) || Calm(s, r, o)) continue;
            float d = Vec2.Distance(h.Position, o.Position);
            if (d > range) continue;
            // A grumpy roll skips only the friendship test; mood, busy and calm checks still
            // apply.
            if (Get(s, r, h.Id, o.Id) >= r.Social.EnemyBelow && !grump) continue;
            best = o;
            // Shrinking the range keeps the nearest qualifying cat.
            range = d;
        }
        return best;
    }
}
