using System;
using System.Collections.Generic;

namespace ValraVik.Core;

public sealed partial class FarmSimulation
{
	public bool RemoveField(int cellIndex)
	{
		if (cellIndex < 0 || cellIndex >= State.Cells.Count) return false;
		// The plot path is tried only for cells outside a zone. Otherwise the cell falls through
		// to field, zone and lot removal.
		if (CanRemoveField(cellIndex) && State.Cells[cellIndex].ZoneId < 0)
		{
			PlotState removed = FarmPlotIndex.At(State, cellIndex);
			if (removed != null)
			{
				foreach ((int x, int y) in FarmPlots.Cells(removed.X, removed.Y, removed.W, removed.H))
				{
					int i = y * State.Width + x;
					State.ClearOut.Add(i);
					State.Cells[i].Plan = null;
				}
				// Private ring path cells are queued for clearing along with the plot.
				foreach (int ring in FarmPlotIndex.PrivateRing(State, removed))
				{
					if (State.Cells[ring].Path) State.ClearOut.Add(ring);
				}
				FarmPlotIndex.Remove(State, removed);
				RecordCare();
				Emit("field-removed", FarmText.Get("message.field_removed"));
				return true;
			}
		}
		List<int> cells = FieldCells(cellIndex, out int lot, out int zoneId);
		if (cells == null) return false;
		// Marking the lot closed and legacy stops its path ring from counting as shared for
		// neighbouring lots.
		if (lot >= 0 && State.Lots.TryGetValue(lot, out LotState state))
		{
			state.Open = false;
			state.Legacy = true;
			state.Seed = null;
			state.Flower = false;
		}
		if (zoneId >= 0) CancelZone(zoneId);
		foreach (int i in cells)
		{
			State.ClearOut.Add(i);
			State.Cells[i].Plan = null;
		}
		RecordCare();
		Emit("field-removed", FarmText.Get("message.field_removed"));
		return true;
	}
	private List<int> FieldCells(int cellIndex, out int lot, out int zoneId)
	{
		lot = -1;
		zoneId = -1;
		int width = State.Width;
		CellState cell = State.Cells[cellIndex];
		// Null means nothing removable here: the cell is not clear land, or it holds a path or a
		// building.
		if (cell.Land != Land.Clear || cell.Path || cell.BuildingId.HasValue) return null;
		List<int> cells = new List<int>();
		if (cell.ZoneId >= 0)
		{
			ZoneOrder zone = ZoneById(cell.ZoneId);
			if (zone != null && zone.Kind == ZoneKind.Sow)
			{
				zoneId = zone.Id;
				for (int yy = zone.Y; yy < zone.Y + zone.H; yy++)
				{
					for (int xx = zone.X; xx < zone.X + zone.W; xx++)
					{
						// Zone cells outside the grid are skipped.
						if (State.InBounds(xx, yy)) cells.Add(yy * width + xx);
					}
				}
				return cells;
			}
		}
		IReadOnlyList<int> lots = FarmPlan.LotsByRole(Rules, "fields");
		int found = FieldLot(cellIndex);
		if (found >= 0)
		{
			lot = found;
			foreach ((int xx, int yy) in FarmPlan.LotCells(Rules, found))
			{
				if (State.InBounds(xx, yy)) cells.Add(yy * width + xx);
			}
			// Shared ring belongs to the adjacent open lot -- never consumed.
			foreach ((int xx, int yy) in FarmPlan.LotPathRing(Rules, found))
			{
				if (!State.InBounds(xx, yy)) continue;
				int i = yy * width + xx;
				if (!State.Cells[i].Path) continue;
				bool sharedByOther = false;
				foreach (int other in lots)
				{
					if (other == found) continue;
					// Closed or legacy lots do not protect their ring, which is why RemoveField
					// marks its lot closed and legacy.
					if (!State.Lots.TryGetValue(other, out LotState state) || !state.Open || state.Legacy) continue;
					foreach ((int x2, int y2) in FarmPlan.LotPathRing(Rules, other))
					{
						if (x2 == xx && y2 == yy) { sharedByOther = true; break; }
					}
					if (sharedByOther) break;
				}
				if (!sharedByOther) cells.Add(i);
			}
			return cells;
		}
		return null;
	}
	private HelperTask ClearOutCandidate(int index)
	{
		CellState cell = State.Cells[index];
		if (cell.BuildingId.HasValue)
		{
			BuildingState path = Buildings.At(index);
			// A finished path building is queued for demolition and handled through the building
			// candidate.
			if (path != null && path.Type == "path" && path.Stage == BuildingStage.Done)
			{
				if (!path.Demolish) Buildings.QueueDemolish(path.Id);
				return Buildings.Candidate(index);
			}
			State.ClearOut.Remove(index);   // something else sits here now -- leave it alone
			return null;
		}
		if (cell.Land != Land.Clear) { State.ClearOut.Remove(index); return null; }
		// A ripe crop is harvested and any other crop is uprooted.
		if (cell.Crop != null) return BrainCandidate(cell.Crop.Ready ? TaskType.Harvest : TaskType.Uproot, index, cell.Crop.CropId);
		if (cell.Soil == Soil.Tilled && cell.Resource == null) return BrainCandidate(TaskType.RemovePlot, index);
		if (cell.Path) return BrainCandidate(TaskType.RemovePath, index);
		// Nothing is left to clear, so the cell leaves the queue and is marked player-removed
		// once.
		State.ClearOut.Remove(index);
		if (!State.PlayerRemoved.Contains(index)) MarkPlayerRemoved(index);
		return null;
	}
	internal void StopPondFishing(int id)
	{
		foreach (HelperState h in State.Helpers)
		{
			if (h.Fishing?.PondId == id)
			{
				ReleaseTask(h);
				// Resetting the decision time lets the cat choose new work straight away.
				h.Brain.NextDecision = 0;
			}
		}
	}
	private bool FishingWork(HelperState h)
	{
		RebuildWorkCensus();
		// A true result means work better than fishing exists. Kitchen work counts for the cook,
		// or for anyone when there is no cook, and animal work always counts.
		if ((censusKitchen && (h.Brain.Job == CatJob.Cook || !HasCook())) || censusAnimals) return true;
		foreach (List<WorkCandidate> bucket in workCensus)
		{
			foreach (WorkCandidate c in bucket)
			{
				if (State.Cells[c.CellIndex].ClaimedBy != -1) continue;
				// Paint work only counts for cats allowed to paint the house.
				if (c.Type == TaskType.Paint && !CanPaintHouse(h)) continue;
				return true;
			}
		}
		return false;
	}
	private bool BeginFishing(HelperState h)
	{
		BuildingState pond;
		int spot;
		if (!FarmFishing.Eligible(Rules, h, FishingWork(h)) || Weather.Wet || BrainRhythm.ShouldSleep(State, h, Clock)
			|| (h.Id == 0 && State.AvatarOrders.Count > 0) || !FarmFishing.FreeSpot(State, out pond, out spot)) return false;
		FishingSpotRules geometry = pond.PondGeometry.Spots[spot];
		if (!Walkable(geometry.Stand.X, geometry.Stand.Y)) return false;
		ReleaseTask(h);
		h.Reaction = null;
		h.Fishing = new FishingSession {
			PondId = pond.Id,
			Spot = spot,
			Remaining = 1 + (int)(h.Brain.Random() * 4),
			Deadline = State.SimTime + Math.Max(15.0, Vec2.Distance(h.Position, geometry.Stand) / Rules.Helper.WalkSpeed * 3.0 + 8.0)
		};
		BeginLeg(h, HelperPhase.ToFishing, geometry.Stand);
		return true;
	}
	private bool UpdateFishing(HelperState h, double dt)
	{
		FishingSession session = h.Fishing;
		if (session == null) return false;
		BuildingState pond = Buildings.Find(session.PondId);
		bool pondGone = pond == null || pond.Stage != BuildingStage.Done || pond.Demolish;
		if (pondGone || !FarmFishing.Eligible(Rules, h, false) || Weather.Wet || BrainRhythm.ShouldSleep(State, h, Clock) || (h.Id == 0 && State.AvatarOrders.Count > 0))
		{
			ReleaseTask(h);
			h.Brain.NextDecision = 0;
			return false;
		}
		if (State.SimTime >= session.NextReview)
		{
			// Better work is checked at most every 0.5 s and ends the session at once.
			bool better = FishingWork(h);
			session.NextReview = State.SimTime + 0.5;
			if (better)
			{
				ReleaseTask(h);
				h.Brain.NextDecision = 0;
				return false;
			}
		}
		FishingSpotRules geometry = pond.PondGeometry.Spots[session.Spot];
		session.Bobber = geometry.Bobber;
		if (h.Phase == HelperPhase.ToFishing)
		{
			if (State.SimTime > session.Deadline)
			{
				ReleaseTask(h);
				// A late arrival drops the session but still uses up this tick.
				return true;
			}
			if (!Move(h, geometry.Stand, dt)) return true;
			h.Phase = HelperPhase.Fishing;
			session.AtSpot = true;
			h.Activity = Activity.Idle;
		}
		h.Activity = Activity.Idle;
		h.Facing = geometry.Facing;
		h.Brain.Fun = Math.Min(100.0, h.Brain.Fun + dt * 0.3);
		if (session.Catch != null)
		{
			session.Presentation = Math.Max(0.0, session.Presentation - dt);
			if (session.Presentation > Epsilon) return true;
			session.Catch = null;
			if (session.Remaining == 0)
			{
				ReleaseTask(h);
				h.Brain.NextDecision = 0;
			}
			return true;
		}
		session.Timer += dt;
		if (session.Timer + Epsilon < Rules.Fishing.CheckSeconds) return true;
		// The overshoot carries into the next interval instead of being dropped: with CheckSeconds
		// 3 and a timer of 3.4, 0.4 carries over. One hook roll happens per tick at most.
		session.Timer = Math.Max(0.0, session.Timer - Rules.Fishing.CheckSeconds);
		// The session ends only after the 2-second presentation of the last catch runs out with
		// Remaining at 0, so each catch always gets shown even when it is the last.
		if (h.Brain.Random() >= Rules.Fishing.HookChance) return true;
		bool river = FarmPonds.Contains(pond.PondGeometry.Stream, geometry.Bobber);
		CatchRules caught = FarmFishing.Pick(Rules, BrainSkills.Level(Rules, h.Brain.FishingXp), river, h.Brain.Random());
		State.Inventory[caught.Id]++;
		State.Stats[caught.Id].Harvested++;
		State.Stats[caught.Id].Stored++;
		h.Brain.FishingXp += Rules.Fishing.CatchXp;
		BrainMorale.SetMood(State, Rules, h.Brain, "treat", "fishing", Rules.Fishing.TreatMood);
		session.Remaining--;
		session.Catch = caught.Id;
		session.Presentation = 2.0;
		// The first catch and the first rare fish each announce only once, because a repeated note
		// is not added again.
		if (State.PondNotes.Add("catch")) Emit("first-catch", FarmText.Get("message.first_catch"), h.Id, caught.Id, 1);
		// Rare means non-junk at level 5 or above.
		if (!caught.Junk && caught.Level >= 5 && State.PondNotes.Add("rare")) Emit("rare-fish", FarmText.Get("message.rare_fish"), h.Id, caught.Id, 1);
		return true;
	}
	public int Beds => FarmHomes.Beds(State, Rules);
	public int FreeBeds => Math.Max(0, Beds - State.Helpers.Count);
	public bool CanArrive => State.Helpers.Count < FarmHomes.FarmCatCap(State, Rules) && FarmMigration.Population(State) < Rules.Migration.MaxCats && FreeBeds > 0;
	public Vec2 HomeFor(HelperState h)
	{
		BuildingState hut = Buildings.Find(h.Home);
		if (hut == null || !FarmHomes.IsHut(hut)) return Rules.Places.House.ToVec2();
		Vec2 door = FarmHomes.DoorCell(State, Rules, h);
		if (HomeGround(door)) return door;
		int limit = Math.Max(State.Width, State.Height);
		for (int ring = 1; ring < limit; ring++)
		{
			for (int dy = -ring; dy <= ring; dy++)
			{
				for (int dx = -ring; dx <= ring; dx++)
				{
					// Only the perimeter of each square ring is tested, which gives 8 × ring
					// cells. The nearer rings are all tried first.
					if (Math.Abs(dx) != ring && Math.Abs(dy) != ring) continue;
					Vec2 cell = door + new Vec2(dx, dy);
					if (HomeGround(cell)) return cell;
				}
			}
		}
		return Rules.Places.House.ToVec2();
	}
	// Somewhere a cat can actually stand -- open, unobstructed, unbuilt.
	internal bool HomeGround(Vec2 p)
	{
		int x = (int)Math.Round(p.X);
		int y = (int)Math.Round(p.Y);
		if (!State.InBounds(x, y) || !Walkable(p.X, p.Y) || Rules.IsBuilt(x, y)) return false;
		int i = y * State.Width + x;
		CellState cell = State.Cells[i];
		BuildingState building = Buildings.At(i);
		return cell.Resource == null && (building == null || building.Type == "fence_gate" || (building.Type == "path" && building.Stage == BuildingStage.Done));
	}
	public Vec2 ArrivalPoint()
	{
		Vec2 house = Rules.Places.House.ToVec2();
		Vec2 best = house;
		float bestDistance = float.MaxValue;
		for (int index = 0; index < State.Cells.Count; index++)
		{
			int x = index % State.Width;
			int y = index / State.Width;
			if (x != 0 && y != 0 && x != State.Width - 1 && y != State.Height - 1) continue;
			Vec2 edge = new Vec2(x, y);
			float d = Vec2.Distance(edge, house);
			// Distance is tested first to skip the HomeGround check. Ties keep the first border
			// cell in row order, and the house is the fallback when no border cell is open.
			if (d >= bestDistance || !HomeGround(edge)) continue;
			best = edge;
			bestDistance = d;
		}
		return best;
	}
	private void Arrive()
	{
		HelperState helper = State.AddHelper(Rules);
		helper.Position = ArrivalPoint();
		helper.Arriving = true;
		BeginLeg(helper, HelperPhase.ToHouse, HomeFor(helper));
		Emit("helper", FarmText.Get("message.helper"), helper.Id);
	}
	public HelperState AddHelperForCapture()
	{
		return State.AddHelper(Rules);
	}
	public void ReleaseTaskForCapture(HelperState h)
	{
		ReleaseTask(h);
	}
	public void BeginStorageForCapture(HelperState h)
	{
		ReleaseTask(h);
		BeginStorage(h);
	}
	public void QueueArrival()
	{
		if (CanArrive) Arrive();
		else if (State.WaitingArrivals < int.MaxValue) State.WaitingArrivals++;
		WarnNoBeds();
	}
	private void WarnNoBeds()
	{
		// Warns at most once a day, and only while someone waits and no bed is free.
		if (State.WaitingArrivals == 0 || FreeBeds > 0 || State.LastNoBedsDay == Clock.DayIndex) return;
		State.LastNoBedsDay = Clock.DayIndex;
		Emit("no-beds", FarmText.Get("message.no_beds"));
	}
	private void AdmitWaiting()
	{
		// Each Arrive takes a bed, so the loop stops once CanArrive fails.
		while (State.WaitingArrivals > 0 && CanArrive)
		{
			State.WaitingArrivals--;
			Arrive();
		}
		WarnNoBeds();
	}
	internal void HutFinished(BuildingState hut)
	{
		knownHuts.Add(hut.Id);
		FarmHomes.FillHut(State, Rules, hut, false);
		// Arrive adds to State.Helpers, so admission is skipped while updatingHelpers is set.
		// RefreshHomes admits waiting cats itself after its loop.
		if (!updatingHelpers) AdmitWaiting();
	}
	private void RefreshHomes()
	{
		FarmHomes.Reconcile(State, Rules);
		foreach (BuildingState b in State.Buildings)
		{
			if (FarmHomes.IsHut(b) && !knownHuts.Contains(b.Id)) HutFinished(b);
		}
		AdmitWaiting();
	}
	public int Residents
	{
		get { int n = 0; foreach (HelperState h in State.Helpers) if (!h.Visitor) n++; return n; }
	}
	public bool BedForVisitor => Beds - Residents > 0;
	public double VisitorInterval(long index)
	{
		// Stored food says the yard is provisioned; mood says the
		// cats like being here. Fed and content brings company sooner.
		long food = 0;
		foreach (CropRules c in Rules.Crops) food += State.Inventory[c.Id];
		double mood = 0;
		int n = 0;
		foreach (HelperState h in State.Helpers) { if (h.Visitor || h.Brain == null) continue; mood += h.Brain.Mood; n++; }
		// Food caps at 1, and mood is read on a 0–100 scale. With no resident brains the mood half
		// is a neutral 0.5.
		double appeal = (Math.Min(1, food / (double)Rules.Homes.VisitorFoodFull) + (n > 0 ? mood / n / 100 : 0.5)) / 2;
		// The seed and the visitor index, including its high 32 bits, are hashed into a spread
		// from 0.75 up to 1.25. The same seed and index always give the same interval.
		double spread = 0.75 + (0.5 * ForestStartLayout.Hash((uint)(State.AppearanceSeed * -1640531535) ^ (uint)index ^ (uint)(index >> 32)) / 4294967296.0);
		// Appeal 0 doubles the base and appeal 1 divides it by 1.5. With a base of 6 days, appeal
		// 0.5 and spread 1, that gives 6 days, clamped to the min and max and then turned into
		// seconds.
		return Math.Max(Rules.Homes.VisitorMinDays, Math.Min(Rules.Homes.VisitorMaxDays, Rules.Homes.VisitorBaseDays / (0.5 + appeal) * spread)) * Rules.Day.Seconds;
	}
	public Vec2 SignPoint()
	{
		PlacePosition house = Rules.Places.House;
		// This is the cell just past the house's right edge, one row above its top.
		return new Vec2(house.MinX + house.W, house.MinY - 1);
	}
	public void SetHiring(bool open)
	{
		if (State.Hiring == open) return;
		RecordCare();
		State.Hiring = open;
		if (open) State.NextVisitorTime = State.SimTime + VisitorInterval(State.VisitorIndex);
	}
	private void TryVisitor()
	{
		if (!State.Hiring) return;
		// A negative time means nothing is scheduled. The first call only books the slot.
		if (State.NextVisitorTime < 0)
		{
			State.NextVisitorTime = State.SimTime + VisitorInterval(State.VisitorIndex);
			return;
		}
		if (State.SimTime < State.NextVisitorTime) return;
		// The next slot is booked before the capacity checks, so a visitor blocked by the cap uses
		// up its slot and its index.
		State.NextVisitorTime = State.SimTime + VisitorInterval(++State.VisitorIndex);
		// No visitors come to an empty farm. Beds are checked later at the sign, not here.
		if (State.Helpers.Count == 0) return;
		if (State.Helpers.Count >= FarmHomes.FarmCatCap(State, Rules) || FarmMigration.Population(State) >= Rules.Migration.MaxCats) return;
		HelperState visitor = State.AddHelper(Rules);
		visitor.Visitor = true;
		visitor.Home = 0;
		visitor.Position = ArrivalPoint();
		visitor.Phase = HelperPhase.Free;
		visitor.Activity = Activity.Walk;
	}
	private bool UpdateVisitor(HelperState h, double dt)
	{
		if (!h.Visitor) return false;
		h.Running = false;
		// The task is cleared every tick, so a visitor never takes up work.
		h.Task = null;
		if (h.Leaving)
		{
			if (h.Phase == HelperPhase.Reaction)
			{
				h.PhaseTimer -= dt;
				if (h.PhaseTimer > Epsilon) return true;
				h.Reaction = null;
			}
			h.Phase = HelperPhase.BrainWalk;
			h.Activity = Activity.Walk;
			// Removal is deferred to RemoveDeparted rather than done while helpers are being
			// updated.
			if (Move(h, ArrivalPoint(), dt)) departed.Add(h.Id);
			return true;
		}
		if (h.Phase == HelperPhase.Reaction)
		{
			h.PhaseTimer -= dt;
			if (h.PhaseTimer > Epsilon) return true;
			// A bed is judged against residents only, since visitors hold none.
			if (BedForVisitor)
			{
				h.Visitor = false;
				h.Reaction = null;
				h.Home = FarmHomes.AvailableHome(State, Rules);
				// Reconcile runs after Home is set so that hut occupancy reflects the new
				// resident.
				FarmHomes.Reconcile(State, Rules);
				h.Brain.NextDecision = 0;
				h.Phase = HelperPhase.Free;
				h.Activity = Activity.Idle;
				BrainReaction(h, "greet-cat", 2.0);
				Emit("helper", FarmText.Get("message.visitor_joined"), h.Id);
			}
			else
			{
				h.Leaving = true;
				FarmAchievementEvents.PopulationChanged(State);
				State.VisitorsTurnedAway++;
				BrainReaction(h, "grumble", ShakeSeconds);
				// One note a day: several visitors turned away together must read
				// as one thumbs-down, not a wall of identical lines.
				if (State.LastTurnedAwayDay != Clock.DayIndex)
				{
					State.LastTurnedAwayDay = Clock.DayIndex;
					Emit("no-beds", FarmText.Get("message.visitor_left"));
				}
			}
			return true;
		}
		h.Phase = HelperPhase.BrainWalk;
		h.Activity = Activity.Walk;
		if (Move(h, SignPoint(), dt))
		{
			h.Reaction = "check-crops";
			h.Phase = HelperPhase.Reaction;
			h.PhaseTimer = Rules.Homes.VisitorReadSeconds;
			h.Activity = Activity.Idle;
		}
		return true;
	}
	private void RemoveDeparted()
	{
		if (departed.Count <= 0) return;
		foreach (int id in departed)
		{
			State.Helpers.RemoveAll(h => h.Id == id);
			FarmSocial.Release(State, id, true);
		}
		departed.Clear();
		FarmAchievementEvents.PopulationChanged(State);
	}
	public bool HasPaint => State.Inventory.TryGetValue("paint", out int paint) && paint > 0;
	internal void UsePaint()
	{
		State.Inventory["paint"]--;
		State.Stats["paint"].Delivered++;
	}
	internal void ReturnPaint()
	{
		State.Inventory["paint"]++;
		State.Stats["paint"].Delivered--;
	}
	public int HouseAnchor =>
		(int)Rules.Places.House.Y * Rules.Grid.Width + (int)Rules.Places.House.X;
	public bool IsHouseCell(int index)
	{
		return index >= 0 && index < State.Cells.Count
			&& Rules.Places.House.Contains(index % Rules.Grid.Width, index / Rules.Grid.Width);
	}
	public Vec2 HousePaintPoint
	{
		get
		{
			// Stands 1.15 world units in front of the house, converted to cells.
			return ClampDrop(Rules.Places.House.X, Rules.Places.House.Y - 1.15f / Rules.Grid.CellSize);
		}
	}
	private static bool CanPaintHouse(HelperState cat) => cat.Id != 0 && cat.Brain.Job == CatJob.Builder;
	private void TickHouseGoal()
	{
		// Only one house job exists at a time. Automatic jobs are always the roof in the voted
		// colour.
		if (State.House.Job != null) return;
		if (State.House.Wear + Epsilon < Rules.House.RepaintAt
			|| PendingPlotOrder(HouseAnchor) != null || !HasPaint) return;
		State.House.Job = new HousePaintJob { Part = "roof", Colour = FarmHouse.VotedRoof(State, Rules) };
		Emit("house-repaint-goal", FarmText.Get("message.house_repaint_goal"));
	}
	private bool StartHouseOrder(HelperState h, AvatarOrder order)
	{
		if (order.Kind != AvatarOrderKind.Paint) return false;
		string part;
		string colour;
		if (!FarmHouse.Parse(Rules, order.CropId, out part, out colour))
		{
			// An unparseable order is finished as failed but still counts as handled.
			FinishOrder(h, true);
			return true;
		}
		// A player job with the same token is kept so its progress survives a repeated order.
		if (State.House.Job?.ByPlayer != true || State.House.Job.Token != order.CropId)
		{
			State.House.Job = new HousePaintJob { Part = part, Colour = colour, ByPlayer = true };
		}
		h.Task = new HelperTask { Type = TaskType.Paint, CellIndex = HouseAnchor, CropId = order.CropId };
		State.Cells[HouseAnchor].ClaimedBy = h.Id;
		return StartHouseTask(h);
	}
	private bool StartHouseTask(HelperState h)
	{
		if (h.Task?.Type != TaskType.Paint) return false;
		BeginLeg(h, HelperPhase.ToCell, HousePaintPoint, true);
		return true;
	}
	private bool UpdateHouseHelper(HelperState h, double dt)
	{
		if (h.Task?.Type != TaskType.Paint) return false;
		HousePaintJob job = State.House.Job;
		// The task is abandoned if the job was replaced, finished or its token changed, or if
		// another cat now holds the anchor claim.
		if (job == null || job.Token != h.Task.CropId || State.Cells[HouseAnchor].ClaimedBy != h.Id)
		{
			if (h.Ordered) FinishOrder(h, true);
			else ReleaseTask(h);
			return true;
		}
		if (h.Phase == HelperPhase.ToCell)
		{
			if (!Move(h, HousePaintPoint, dt)) return true;
			h.Phase = HelperPhase.Action;
			h.Activity = Activity.Paint;
		}
		else if (h.Phase == HelperPhase.Action)
		{
			Face(h, Rules.Places.House.ToVec2());
			// At speed 1 a job takes PaintSeconds. Faster cats finish proportionally sooner.
			job.Progress = Math.Min(1.0, job.Progress + dt * CatWorkSpeed(h) / Rules.House.PaintSeconds);
			h.PhaseTimer = job.Progress * Rules.House.PaintSeconds;
			if (job.Progress + Epsilon < 1.0) return true;
			if (job.Part == "roof")
			{
				State.House.Roof = job.Colour;
				State.House.Wear = 0;
				State.House.History.Add(job.Colour);
				while (State.House.History.Count > 3) State.House.History.RemoveAt(0);
			}
			else
			{
				State.House.Door = job.Colour;
			}
			// Paint is taken only when the job finishes, never reserved. Player jobs use none, and
			// an automatic job uses one only if any remains.
			if (!job.ByPlayer && HasPaint) UsePaint();
			State.House.Job = null;
			h.Brain.CompletedTasks++;
			Emit("house-painted", FarmText.Format("message.house_painted", FarmPanelModel.Name(h.Id)), h.Id);
			if (h.Ordered) FinishOrder(h, false);
			else ReleaseTask(h);
		}
		return true;
	}
	private bool CriticalNeed(HelperState cat) =>
		cat.Brain.Hunger < 15
		|| cat.Energy < Rules.Helper.TiredBelow * (cat.Brain.Drive == CatDrive.Lazy ? 1.0 : cat.Brain.Drive == CatDrive.Proactive ? 0.35 : 0.6);
	// Sheds, pens, coops and sties have roofs.
	private static bool TallRoofed(string type) =>
		type == "hut" || type == "quarry_shed"
		|| type == "coop" || type == "sty"
		|| type == "cow_pen" || type == "ahumadero"
		|| type == "duck_house" || type == "quail_hutch"
		|| type == "sheep_shed";
	// minX is the left cell column; w and h are cell counts.
	private static float? BehindFootprint(float minX, float minY, int w, int h, Vec2 p)
	{
		float southEdge = minY + h - 0.5f;
		// The band starts at the footprint's south edge and runs two cells deep across its
		// columns. For minY 4 and h 2 it covers y 5.5 up to 7.5 and returns 3.5.
		if (p.Y < southEdge || p.Y >= southEdge + 2f || p.X < minX - 0.5f || p.X > minX + w - 0.5f) return null;
		return minY - 0.5f;   // northern edge
	}
	private float? BehindBuildingSouthEdge(Vec2 p)
	{
		PlacePosition house = Rules.Places.House;
		float? edge = BehindFootprint(house.MinX, house.MinY, house.W, house.H, p);
		if (edge != null) return edge;
		PlacePosition storage = Rules.Places.Storage;
		edge = BehindFootprint(storage.MinX, storage.MinY, storage.W, storage.H, p);
		if (edge != null) return edge;
		foreach (BuildingState b in State.Buildings)
		{
			if (!TallRoofed(b.Type)) continue;
			edge = BehindFootprint(b.Origin.X, b.Origin.Y, b.Width(Rules), b.Height(Rules), p);
			if (edge != null) return edge;
		}
		return null;
	}
	private bool BehindBuilding(Vec2 p) => BehindBuildingSouthEdge(p) != null;
	private bool ClearSouth(ref Vec2 p)
	{
		float? edge = BehindBuildingSouthEdge(p);
		if (edge == null) return true;
		// The point moves to 0.3 past the northern edge, 3.2 in the example above. The move fails
		// if it lands in another footprint's band.
		Vec2 moved = ClampDrop(p.X, edge.Value - 0.3f);
		if (BehindBuilding(moved)) return false;
		p = moved;
		return true;
	}
	private void TryIdleLife(HelperState cat)
	{
		if (cat.SocialPartner >= 0 || cat.CarePartner >= 0 || cat.Hurt > 0) return;
		if (BeginWildlifeIdle(cat)) return;
		NeedRules needs = Rules.Brain.Needs;
		double roll = cat.Brain.Random();
		if (roll < needs.IdleMeetChance && TryIdleMeetup(cat)) return;
		// One roll is split into bands: meet, then sit, then wander. A roll in the meet band whose
		// meetup fails also passes this test, so it becomes a sit rather than a wander.
		if (roll < needs.IdleMeetChance + needs.IdleSitChance)
		{
			BrainReaction(cat, "sit-watch",
				needs.IdleSitMinSeconds + (cat.Brain.Random() * (needs.IdleSitMaxSeconds - needs.IdleSitMinSeconds)));
		}
		else IdleWander(cat);
	}
	// Two cats who are more or less at a loose end, close by, meet and gossip --
	// they walk over and stop for a natural chat, then each goes back and makes
	// their own decision.
	private bool TryIdleMeetup(HelperState cat)
	{
		HelperState partner = null;
		// The meet distance is converted to cells, and the nearest eligible idle cat within it
		// wins. Cat 0 and visitors never take part.
		float best = (float)(Rules.Brain.Needs.IdleMeetDistance / Rules.Grid.CellSize);
		foreach (HelperState o in State.Helpers)
		{
			if (o == cat || o.Id == 0 || o.Visitor || o.Brain == null || o.Hurt > 0 || o.Phase != HelperPhase.Free
				|| o.Activity != Activity.Idle || o.SocialPartner >= 0 || o.CarePartner >= 0) continue;
			float d = Vec2.Distance(cat.Position, o.Position);
			if (d > best) continue;
			partner = o;
			best = d;
		}
		if (partner == null) return false;
		Vec2 mid = (cat.Position + partner.Position) * 0.5f;
		// The two chat spots sit 3 units either side of the midpoint, so the cats face each other.
		float offset = 3f / Rules.Grid.CellSize;
		Vec2 a = ClampDrop(mid.X - offset, mid.Y);
		Vec2 b = ClampDrop(mid.X + offset, mid.Y);
		if (!ClearSouth(ref a) || !ClearSouth(ref b)) return false;
		if (!ReachableChatPoint(a) || !ReachableChatPoint(b)) return false;
		ReleaseTask(cat);
		ReleaseTask(partner);
		cat.Reaction = partner.Reaction = null;
		cat.SocialPartner = partner.Id;
		partner.SocialPartner = cat.Id;
		double now = State.SimTime;
		idleMeetups.Add(new IdleMeetup { A = cat, B = partner, TargetA = a, TargetB = b,
			DeadlineA = now + WalkBudget(cat.Position, a), DeadlineB = now + WalkBudget(partner.Position, b) });
		BeginLeg(cat, HelperPhase.Meeting, a);
		BeginLeg(partner, HelperPhase.Meeting, b);
		return true;
	}
	private bool ReachableChatPoint(Vec2 p)
	{
		int x = (int)Math.Round(p.X), y = (int)Math.Round(p.Y);
		int index = y * State.Width + x;
		// The bounds check short-circuits before the cell is read.
		return State.InBounds(x, y) && State.Cells[index].Land != Land.Clear && Walkable(p.X, p.Y);
	}
	private double WalkBudget(Vec2 from, Vec2 to)
	{
		NeedRules needs = Rules.Brain.Needs;
		// Walk time is clamped between the floor and the ceiling budgets.
		return Math.Max(needs.IdleMeetupWalkFloorSeconds, Math.Min(needs.IdleMeetupWalkCeilingSeconds,
			Vec2.Distance(from, to) / Rules.Helper.WalkSpeed));
	}
	private void IdleWander(HelperState cat)
	{
		// Tries up to six targets within 4 cells each way. If all of them fail, the cat stays as
		// it is.
		for (int tries = 0; tries < 6; tries++)
		{
			float dx = (float)(cat.Brain.Random() * 8 - 4);
			float dy = (float)(cat.Brain.Random() * 8 - 4);
			Vec2 target = ClampDrop(cat.Position.X + dx, cat.Position.Y + dy);
			int x = (int)Math.Round(target.X), y = (int)Math.Round(target.Y);
			int index = y * State.Width + x;
			if (!State.InBounds(x, y) || State.Cells[index].Land == Land.Clear || !Walkable(target.X, target.Y)) continue;
			if (BehindBuilding(target)) continue;
			cat.Brain.Scratch.Target = target;
			cat.Reaction = null;
			BeginLeg(cat, HelperPhase.BrainWalk, target);
			return;
		}
	}
	/// <summary>One partner was interrupted -- free both cats to decide again.</summary>
	private void CancelIdleMeetup(HelperState h)
	{
		if (h.SocialPartner < 0) return;
		IdleMeetup meetup = idleMeetups.Find(p => p.A == h || p.B == h);
		if (meetup == null)
		{
			h.SocialPartner = -1;
			return;
		}
		idleMeetups.Remove(meetup);
		meetup.A.SocialPartner = meetup.B.SocialPartner = -1;
		foreach (HelperState c in new[] { meetup.A, meetup.B })
		{
			c.Phase = HelperPhase.Free;
			c.Activity = Activity.Idle;
			c.Reaction = null;
			c.PhaseTimer = 0;
			// Invalidating the path stops any walk still heading for the meeting point.
			if (c.Path != null) c.Path.Valid = false;
			c.Brain.NextDecision = 0;
		}
	}
	private void EndIdleMeetup(IdleMeetup m)
	{
		idleMeetups.Remove(m);
		foreach (HelperState c in new[] { m.A, m.B })
		{
			c.SocialPartner = -1;
			c.Reaction = null;
			c.PhaseTimer = 0;
			c.Phase = HelperPhase.Free;
			c.Activity = Activity.Idle;
			c.Brain.NextDecision = 0;
			BrainMorale.SetMood(State, Rules, c.Brain, "social", "chatted", Rules.Brain.Needs.ChattedMoodBonus);
		}
	}
}
