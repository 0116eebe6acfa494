using System;
using System.Linq;

namespace ValraVik.Core {
/// <summary>
/// checks run in order and later ones index Islets and Bridges directly, so the count, null and
/// slot checks must stay ahead of them.
/// </summary>
public static class MigrationSaveValidation {
	static bool Point(Vec2 p) { return FarmRules.Finite(p.X) && FarmRules.Finite(p.Y); }
	public static void Validate(FarmState s, FarmRules r) {
		FarmRules.Require(s.Helpers != null && s.Helpers.All(h => h != null), "Invalid migration residents.");
		// MigrationHour counts whole hours since the sim started, and -1 is allowed. With a 1200 s
		// day and SimTime 3000 the cap is floor(3000*24/1200) = 60.
		FarmRules.Require(FarmRules.Finite(s.LastCareTime) && s.LastCareTime >= 0 && s.LastCareTime <= s.SimTime && s.MigrationHour >= -1 && s.MigrationHour <= Math.Floor(s.SimTime * 24 / r.Day.Seconds) && s.MigrationDay >= -1 && s.MigrationDay <= FarmClock.At(s.SimTime, r).DayIndex && s.MigrationWoodTaken >= 0 && s.MigrationWoodBudget >= s.MigrationWoodTaken,
			"Invalid migration clock/allowance.");
		// exactly four slots, one per IsletSide, with no side repeated.
		FarmRules.Require(s.Islets != null && s.Islets.Count == 4 && s.Islets.All(i => i != null && Enum.IsDefined(typeof(IsletSide), i.Side) && Enum.IsDefined(typeof(IsletStatus), i.State) && Point(i.Rim) && Point(i.Landing) && Point(i.Centre)) && s.Islets.Select(i => i.Side).Distinct().Count() == 4, "Invalid islet slots.");
		// islet geometry is rebuilt from AppearanceSeed alone, so a save whose slots differ from a
		// fresh seeding is rejected. The .001 tolerance absorbs float rounding.
		var seeded = new FarmState { AppearanceSeed = s.AppearanceSeed };
		FarmMigration.EnsureIslets(seeded, r);
		for (int i = 0; i < 4; i++) {
			IsletState a = s.Islets[i], b = seeded.Islets[i];
			FarmRules.Require(a.Side == b.Side && a.Seed == b.Seed && Vec2.Distance(a.Rim, b.Rim) < .001 && Vec2.Distance(a.Landing, b.Landing) < .001 && Vec2.Distance(a.Centre, b.Centre) < .001, "Invalid seeded islet geometry.");
		}
		// one bridge per islet, and at most one bridge not yet founded at a time.
		FarmRules.Require(s.Colonies != null && s.Colonies.Count <= r.Migration.MaxColonies && s.Bridges != null && s.Bridges.Count <= 4 && s.Bridges.All(b => b != null) && s.Bridges.Count(b => !b.Founded) <= 1 && s.Bridges.Select(b => b.Islet).Distinct().Count() == s.Bridges.Count, "Invalid migration projects.");
		foreach (BridgeState b in s.Bridges) {
			// the range check must precede the Islets lookup below.
			FarmRules.Require(b.Islet >= 0 && b.Islet < 4, "Invalid bridge slot.");
			IsletState i = s.Islets[b.Islet];
			// segment count comes from the rim-to-landing distance times CellSize. Bundling only
			// starts once every segment is built. Group members of an unfounded bridge must be
			// resident, non-visitor helpers.
			FarmRules.Require(b.Segments == FarmMigration.SegmentCount(Vec2.Distance(i.Rim, i.Landing) * r.Grid.CellSize, r.Migration) && b.Built >= 0 && b.Built <= b.Segments && FarmRules.Finite(b.Progress) && b.Progress >= 0 && b.Progress < r.Migration.SegmentWork
				&& b.Wood >= 0 && b.Wood <= r.Migration.SegmentWood + r.Migration.MaxGroup && b.WoodUsed == b.Built * r.Migration.SegmentWood && b.Group != null && b.Group.Count >= r.Migration.MinGroup
				&& b.Group.Count <= r.Migration.MaxGroup && b.Group.All(id => id > 0) && b.Group.Distinct().Count() == b.Group.Count && b.Group.Contains(b.Leader) && b.Bundled != null && b.Crossed != null && b.Bundled.Distinct().Count() == b.Bundled.Count && b.Crossed.Distinct().Count() == b.Crossed.Count
				&& b.Bundled.All(id => b.Group.Contains(id)) && b.Crossed.All(id => b.Bundled.Contains(id)) && b.Bundles != null && b.Bundles.All(p => r.Crop(p.Key) != null && p.Value >= 0) && b.Bundles.Sum(p => p.Value) <= b.Bundled.Count
				&& (b.Built == b.Segments || b.Bundled.Count == 0) && (!b.Founded || (b.Built == b.Segments && b.Crossed.Count == b.Group.Count)) && (b.Founded || b.Group.All(id => s.Helpers.Exists(h => h.Id == id && !h.Visitor))), "Invalid bridge state.");
			// islet state follows its bridge: founded gives Colony, fully built gives Bridged,
			// otherwise 0 (Free).
			FarmRules.Require((int)i.State == (b.Founded ? (int)IsletStatus.Colony : b.Built == b.Segments ? (int)IsletStatus.Bridged : 0), "Bridge/islet mismatch.");
		}
		foreach (ColonyState c in s.Colonies) {
			// the hut cap is MaxCats/HutBeds rounded up, e.g. 10 cats with 4 beds allows 3 huts.
			// LastTick may be -1.
			FarmRules.Require(c != null && c.Id > 0 && c.Islet >= 0 && c.Islet < 4 && c.AppearanceSeed == s.AppearanceSeed && !string.IsNullOrWhiteSpace(c.Name) && FarmRules.Finite(c.Founded) && c.Founded >= 0 && c.Founded <= s.SimTime && c.Cats != null && c.Cats.Count <= r.Migration.MaxCats
				&& c.Cats.All(h => h != null && h.Id > 0 && !h.Visitor && h.Carrying == null && (h.Pack == null || h.Pack.Count == 0)) && c.Stock != null && c.Stock.All(p => r.Item(p.Key) != null && p.Value >= 0)
				&& c.Coins >= 0 && c.Plots >= 0 && c.Plots <= r.Migration.MaxPlots && c.Huts >= 0 && c.Huts <= (r.Migration.MaxCats + r.Migration.HutBeds - 1) / r.Migration.HutBeds && (c.Crop == null || r.Crop(c.Crop) != null) && FarmRules.Finite(c.LastTick) && (c.LastTick == -1 || (c.LastTick >= c.Founded && c.LastTick <= s.SimTime)) && FarmRules.Finite(c.DayProgress) && c.DayProgress >= 0 && c.DayProgress < r.Day.Seconds && c.Wellbeing != null && c.Wellbeing.All(p => FarmRules.Finite(p.Value) && p.Value >= 0 && p.Value <= 100) && s.Bridges.Exists(b => b.Islet == c.Islet && b.Founded), "Invalid founders archive.");
		}
		// every colony has its own islet and matches exactly one founded bridge. Any islet that is
		// not Free needs a bridge.
		FarmRules.Require(s.Colonies.Select(c => c.Id).Distinct().Count() == s.Colonies.Count && s.Colonies.Select(c => c.Islet).Distinct().Count() == s.Colonies.Count && s.Bridges.Count(b => b.Founded) == s.Colonies.Count && s.Islets.All(i => i.State == IsletStatus.Free || s.Bridges.Exists(b => b.Islet == s.Islets.IndexOf(i))), "Invalid colony identity.");
		// ids are shared between resident helpers and colony cats, so a repeat anywhere fails.
		var ids = new System.Collections.Generic.HashSet<int>();
		foreach (HelperState h in s.Helpers.Concat(s.Colonies.SelectMany(c => c.Cats))) FarmRules.Require(h != null && ids.Add(h.Id) && FarmRules.Finite(h.Discontent) && h.Discontent >= 0 && FarmRules.Finite(h.MigrationHours) && h.MigrationHours >= 0 && h.MigrationHours < 24 && FarmRules.Finite(h.UnhappyHours) && h.UnhappyHours >= 0 && h.UnhappyHours <= h.MigrationHours, "Invalid discontent/cat identity.");
		// journeys are walked by visitor helpers, one journey per cat. Only Trade may be on leg 1.
		FarmRules.Require(s.ColonyJourneys != null && s.ColonyJourneys.All(j => j != null && Enum.IsDefined(typeof(ColonyJourneyKind), j.Kind) && (j.Leg == 0 || (j.Leg == 1 && j.Kind == ColonyJourneyKind.Trade)) && s.Colonies.Exists(c => c.Id == j.Colony) && s.Helpers.Exists(h => h.Id == j.Cat && h.Visitor) && j.Goods != null && j.Goods.All(p => r.Item(p.Key) != null && p.Value >= 0)) && s.ColonyJourneys.Select(j => j.Cat).Distinct().Count() == s.ColonyJourneys.Count, "Invalid colony journeys.");
		FarmRules.Require(s.TravelDay >= -1 && s.SavedAtUtcTicks >= 0 && s.Colonies.All(c => c.Seeds != null && c.SeedProgress != null && c.SeedProgress.All(p => r.Crop(p.Key) != null && FarmRules.Finite(p.Value) && p.Value >= 0 && p.Value < 1) && c.Seeds.All(p => r.Crop(p.Key) != null && p.Value >= 0) && c.TradeDay >= -1 && c.ReturnDay >= -1), "Invalid colony trade state.");
	}
}
}
