using System;
using System.Linq;

namespace ValraVik.Core
{
    public sealed partial class FarmSimulation
    {
        private bool UpdateIdleMeetup(HelperState h, double dt)
        {
            if (h.SocialPartner < 0) { return false; }
            var meetup = idleMeetups.Find((p) => p.A == h || p.B == h);
            if (meetup == null)
            {
                // A partner index with no matching meetup is stale. Clearing it makes later ticks
                // skip this path.
                h.SocialPartner = -1;
                return false;
            }
            if (CriticalNeed(h))
            {
                CancelIdleMeetup(h);
                return false;
            }
            var partner = meetup.A == h ? meetup.B : meetup.A;
            if (h.Phase == HelperPhase.Meeting)
            {
                var arrived = Move(h, h == meetup.A ? meetup.TargetA : meetup.TargetB, dt);
                if (arrived)
                {
                    h.Phase = HelperPhase.Chatting;
                    h.PhaseTimer = 0;
                    h.Reaction = "talk";
                }
                else if (State.SimTime > (h == meetup.A ? meetup.DeadlineA : meetup.DeadlineB))
                {
                    // The deadline applies only while walking. Once chatting, only the talk timer
                    // and the partner's phase end the meetup.
                    CancelIdleMeetup(h);
                    return false;
                }
                Face(h, partner.Position);
                return true;
            }
            if (h.Phase != HelperPhase.Chatting)
            {
                CancelIdleMeetup(h);
                return false;
            }
            Face(h, partner.Position);
            if (partner.Phase != HelperPhase.Chatting && partner.Phase != HelperPhase.Meeting)
            {
                CancelIdleMeetup(h);
                return true;
            }
            // The partner is still walking, so wait without counting talk time.
            if (partner.Phase != HelperPhase.Chatting) { return true; }
            h.PhaseTimer += dt;
            // Epsilon lets a timer summed from many dt steps finish on the tick it reaches the
            // target, instead of one tick late through rounding.
            if (h.PhaseTimer + Epsilon < Rules.Social.TalkSeconds) { return true; }
            // Only A ends the meetup, so the pair is closed once even though both helpers run this
            // every tick.
            if (h == meetup.A) { EndIdleMeetup(meetup); }
            return true;
        }
        private bool RepairReady(int index)
        {
            // A cell with no recorded damage is ready at once.
            return !damagedAt.TryGetValue(index, out var time)
                || State.SimTime - time >= Rules.Injury.RepairDelaySeconds;
        }
        private void Hurt(HelperState h)
        {
            // Hurting again resets HurtMinutes, so a fresh injury restarts the MaxHurtMinutes
            // limit.
            h.Hurt = Rules.Injury.HurtPoints;
            h.HurtMinutes = 0;
            Emit("hurt", FarmText.Format("message.hurt", FarmPanelModel.Name(h.Id)), h.Id);
        }
        private void Heal(HelperState h, double points)
        {
            if (h.Hurt <= 0) { return; }
            h.Hurt = Math.Max(0, h.Hurt - points);
            // A remainder within Epsilon snaps to zero so the healed message fires once, and the
            // Hurt <= 0 guard keeps it from repeating.
            if (h.Hurt > Epsilon) { return; }
            h.Hurt = 0;
            h.HurtMinutes = 0;
            Emit("healed", FarmText.Format("message.healed", FarmPanelModel.Name(h.Id)), h.Id);
        }
        private void TickInjury(HelperState h, double dt)
        {
            if (h.Hurt <= 0) { return; }
            var c = Rules.Injury;
            // Converts sim seconds to in-game minutes at 1440 per day: with Day.Seconds 720, a 1 s
            // tick adds 2 minutes.
            var minutes = dt * 1440 / Rules.Day.Seconds;
            h.HurtMinutes += minutes;
            var resting = h.Activity == Activity.Sleep || h.Phase == HelperPhase.Rest || h.Phase == HelperPhase.OutsideRest;
            // Once hurt time reaches MaxHurtMinutes, all remaining Hurt is healed, so no injury
            // outlasts that limit. Before then, healing is per minute and scaled by RestHealFactor
            // while sleeping or resting.
            Heal(h, h.HurtMinutes + Epsilon >= c.MaxHurtMinutes
                ? h.Hurt
                : minutes * c.HealPerMinute * (resting ? c.RestHealFactor : 1));
        }
        public bool BeginCare(HelperState carer)
        {
            var hurt = FarmInjuries.CareTarget(State, Rules, carer);
            if (hurt == null) { return false; }
            ReleaseTask(carer);
            carer.Reaction = null;
            carer.CarePartner = hurt.Id;
            hurt.CarePartner = carer.Id;
            BeginLeg(carer, HelperPhase.ToCare, hurt.Position, false);
            return true;
        }
        private void CancelCare(HelperState h)
        {
            // This side's link is always cleared. The other side is reset only if it still points
            // back here, and its phase only if it is in a care phase.
            if (h.CarePartner < 0) { return; }
            var other = Helper(h.CarePartner);
            h.CarePartner = -1;
            if (other == null || other.CarePartner != h.Id) { return; }
            other.CarePartner = -1;
            if (other.Phase == HelperPhase.ToCare || other.Phase == HelperPhase.Caring)
            {
                other.Phase = HelperPhase.Free;
                other.Activity = Activity.Idle;
                other.Reaction = null;
                other.PhaseTimer = 0;
            }
        }
        private bool UpdateCare(HelperState h, double dt)
        {
            if (h.Phase != HelperPhase.ToCare && h.Phase != HelperPhase.Caring) { return false; }
            var injured = Helper(h.CarePartner);
            // caring is true on the carer's side, while walking over or holding the care reaction.
            // The cared-for side checks eligibility with the roles swapped.
            var caring = h.Phase == HelperPhase.ToCare || h.Reaction == "care";
            if (injured == null
                || injured.CarePartner != h.Id
                || !(caring
                    ? FarmInjuries.CanCareFor(State, Rules, h, injured)
                    : FarmInjuries.CanCareFor(State, Rules, injured, h)))
            {
                ReleaseTask(h);
                h.Reaction = null;
                return true;
            }
            if (h.Phase == HelperPhase.ToCare)
            {
                // The carer stops 0.6 / CellSize from the injured, on the side it approaches from.
                // A near-zero offset falls back to +X rather than normalizing a zero vector.
                var offset = h.Position - injured.Position;
                var dropOffset = offset.Length() > 0.001f ? offset.Normalized() : new Vec2(1, 0);
                var drop = ClampDrop(
                    injured.Position.X + dropOffset.X * 0.6f / Rules.Grid.CellSize,
                    injured.Position.Y + dropOffset.Y * 0.6f / Rules.Grid.CellSize);
                if (!Move(h, drop, dt)) { return true; }
                // ClampDrop may move the stop. If it ends more than 1 / CellSize from the injured,
                // the care is dropped.
                if (Vec2.Distance(h.Position, injured.Position) > 1f / Rules.Grid.CellSize)
                {
                    ReleaseTask(h);
                    return true;
                }
                // Both links are cleared while the two tasks are released and set again
                // afterwards, so each helper leaves the release linked only to the other.
                h.CarePartner = injured.CarePartner = -1;
                ReleaseTask(h);
                ReleaseTask(injured);
                h.CarePartner = injured.Id;
                injured.CarePartner = h.Id;
                h.Phase = injured.Phase = HelperPhase.Caring;
                h.Activity = injured.Activity = Activity.Idle;
                h.Reaction = "care";
                injured.Reaction = "cared-for";
            }
            Face(h, injured.Position);
            Face(injured, h.Position);
            // Only the carer advances the timer and applies the care; the cared-for side just
            // keeps facing.
            if (!caring) { return true; }
            h.PhaseTimer += dt;
            if (h.PhaseTimer + Epsilon < Rules.Injury.CareSeconds) { return true; }
            injured.LastCare = State.SimTime;
            Heal(injured, Rules.Injury.CareHeal);
            SharedMoment(h, injured, Rules.Injury.CareGain, false);
            Emit("care", FarmText.Format("message.care", FarmPanelModel.Name(h.Id), FarmPanelModel.Name(injured.Id)), h.Id);
            ReleaseTask(h);
            h.Reaction = null;
            return true;
        }
        private void PlanBanquet(HelperState h)
        {
            h.CookBanquet = FarmKitchen.BanquetReady(State, Rules, h);
            if (!h.CookBanquet) { return; }
            // The day is stamped when the banquet is planned, not when it is served.
            State.LastBanquetDay = Clock.DayIndex;
            Emit("banquet", FarmText.Get("message.banquet_tonight"), h.Id);
        }
        private bool BeginOrderedCook(HelperState h, int cell, string dish = null)
        {
            var site = Buildings.At(cell);
            if (!FarmKitchen.CanCookOrdered(State, Rules, h, site)) { return false; }
            h.CookSite = site.Id;
            h.CookCrop = h.CookDish = null;
            h.CookRequestedDish = dish;
            h.CookForPlayer = true;
            PlanBanquet(h);
            BeginLeg(h, HelperPhase.ToIngredients, Rules.Places.Storage.ToVec2(), false);
            return true;
        }
        public bool BeginCook(HelperState h)
        {
            if (!FarmKitchen.CanCook(State, Rules, h)) { return false; }
            var site = FarmKitchen.FreeCampfire(State, h);
            h.CookSite = site.Id;
            h.CookCrop = h.CookDish = null;
            PlanBanquet(h);
            BeginLeg(h, HelperPhase.ToIngredients, Rules.Places.Storage.ToVec2(), false);
            return true;
        }
        public bool BeginTableMeal(HelperState h)
        {
            if (Rules.Cooking == null) { return false; }
            BuildingState table = null;
            var seat = -1;
            var best = float.MaxValue;
            foreach (var site in State.Buildings)
            {
                if (site.Type != "table"
                    || site.Stage != BuildingStage.Done
                    || site.Portions <= 0) { continue; }
                // A seat counts only if it has a plate and is free; the nearest seat over all
                // finished tables with portions wins.
                for (int i = 0, seats = Rules.Building("table").Seats; i < seats; i++)
                {
                    if (!FarmKitchen.HasPlate(site, i) || !FarmKitchen.SeatFree(State, site, i)) { continue; }
                    var distance = Vec2.Distance(h.Position, FarmKitchen.SeatPoint(Rules, site, i));
                    if (distance >= best) { continue; }
                    best = distance;
                    table = site;
                    seat = i;
                }
            }
            if (table == null) { return false; }
            h.SeatTable = table.Id;
            h.Seat = seat;
            BeginLeg(h, HelperPhase.ToSeat, FarmKitchen.SeatPoint(Rules, table, seat), false);
            return true;
        }
        internal void KitchenSiteMoved(BuildingState b)
        {
            // A moved table reroutes its diners to their seat and its server to the new serve
            // point. Anyone else tied to the site abandons the kitchen.
            foreach (var h in State.Helpers)
            {
                if (b.Type == "table" && h.SeatTable == b.Id && h.Seat >= 0
                    && (h.Phase == HelperPhase.ToSeat || h.Phase == HelperPhase.EatTable))
                {
                    BeginLeg(
                        h,
                        HelperPhase.ToSeat,
                        FarmKitchen.SeatPoint(Rules, b, h.Seat),
                        false);
                }
                else if (b.Type == "table" && h.CookSite == b.Id
                    && h.Phase == HelperPhase.ToTable)
                {
                    BeginLeg(h, HelperPhase.ToTable, FarmKitchen.ServePoint(Rules, b), false);
                }
                else if (h.CookSite == b.Id || h.SeatTable == b.Id)
                {
                    AbandonKitchen(h);
                }
            }
        }
        private void AbandonKitchen(HelperState h)
        {
            h.CookSite = -1;
            h.CookCrop = h.CookDish = h.CookRequestedDish = null;
            h.CookForPlayer = false;
            h.SeatTable = -1;
            h.Seat = -1;
            h.CookBanquet = false;
            // Carried goods are taken to storage rather than dropped.
            if (h.Carrying != null) { BeginStorage(h); }
            else
            {
                h.Phase = HelperPhase.Free;
                h.Activity = Activity.Idle;
            }
        }
        private bool UpdateKitchen(HelperState h, double dt)
        {
            var r = Rules.Cooking;
            switch (h.Phase)
            {
                case HelperPhase.ToIngredients:
                    if (!Move(h, Rules.Places.Storage.ToVec2(), dt)) { return true; }
                    var site = Buildings.Find(h.CookSite);
                    var requested = h.CookRequestedDish;
                    // The request is used up here, so it applies to this cook only.
                    h.CookRequestedDish = null;
                    // "stew" is no dish recipe: it is made from a crop picked by
                    // FarmKitchen.Recipe, so it is handled apart from requested dishes.
                    var requestedRecipe = requested != null && requested != "stew"
                        ? Rules.Cooking.Dish(requested) : null;
                    var ordered = h.CookForPlayer;
                    if (requested == "stew" && FarmKitchen.Recipe(State, Rules, ordered) != null)
                    {
                        h.CookDish = null;
                        h.CookCrop = FarmKitchen.Recipe(State, Rules, ordered);
                    }
                    else if (requestedRecipe != null && FarmKitchen.CanMake(
                            State, Rules, requestedRecipe, 1, ordered))
                    {
                        h.CookDish = requestedRecipe.Id;
                        h.CookCrop = null;
                    }
                    else
                    {
                        // The kitchen chooses; stock is checked again at the campfire.
                        h.CookDish = FarmKitchen.ChooseRecipe(State, Rules)?.Id;
                        h.CookCrop = h.CookDish == null
                            ? FarmKitchen.Recipe(State, Rules, false) : null;
                    }
                    // With nothing cookable or the site gone, give up before carrying anything.
                    if (site == null || (h.CookDish == null && h.CookCrop == null))
                    {
                        AbandonKitchen(h);
                        return true;
                    }
                    h.Phase = HelperPhase.ToCampfire;
                    h.Activity = Activity.Carry;
                    h.PhaseTimer = 0;
                    return true;
                case HelperPhase.ToCampfire:
                    var campfire = Buildings.Find(h.CookSite);
                    if (campfire == null || campfire.Stage != BuildingStage.Done)
                    {
                        AbandonKitchen(h);
                        return true;
                    }
                    h.Activity = Activity.Carry;
                    if (!Move(h, FarmKitchen.FirePoint(Rules, campfire), dt)) { return true; }
                    // Stock is only taken here, after CanMake is checked again. A banquet uses
                    // BanquetIngredientBatches times the recipe.
                    var batches = h.CookBanquet ? r.BanquetIngredientBatches : 1;
                    var dish = r.Dish(h.CookDish);
                    if (dish != null)
                    {
                        if (!FarmKitchen.CanMake(State, Rules, dish, batches, h.CookForPlayer))
                        {
                            AbandonKitchen(h);
                            return true;
                        }
                        foreach (var i in dish.Ingredients)
                        {
                            State.Inventory[i.Key] -= i.Value * batches;
                            State.Stats[i.Key].Eaten += i.Value * batches;
                        }
                    }
                    else
                    {
                        if (h.CookCrop == null
                            || FarmKitchen.Recipe(State, Rules, h.CookForPlayer) == null)
                        {
                            AbandonKitchen(h);
                            return true;
                        }
                        // The crop is picked again because stock may have changed during the walk.
                        h.CookCrop = FarmKitchen.Recipe(State, Rules, h.CookForPlayer);
                        State.Inventory[h.CookCrop] -= r.Ingredients * batches;
                        State.Stats[h.CookCrop].Eaten += r.Ingredients * batches;
                    }
                    h.Phase = HelperPhase.Cooking;
                    h.PhaseTimer = 0;
                    h.Activity = Activity.Cook;
                    h.Facing = new Vec2(1, 0);
                    return true;
                case HelperPhase.Cooking:
                    // Cook work speed scales progress, and a banquet multiplies the time needed.
                    h.PhaseTimer += dt * CatWorkSpeed(h, CatJob.Cook);
                    var cookSeconds = r.CookSeconds * (h.CookBanquet ? r.BanquetCookSecondsMultiplier : 1);
                    if (h.PhaseTimer + Epsilon < cookSeconds) { return true; }
                    var made = r.Dish(h.CookDish);
                    var cooked = made?.Id ?? "stew";
                    var tier = BrainSkills.Tier(Rules, h.Brain, CatJob.Cook);
                    var recipePortions = made?.Portions ?? r.Portions;
                    // A skilled cook may stretch a pot to feed another gathering.
                    var portions = h.CookBanquet
                        ? r.BanquetPortions
                        : tier >= 2
                        ? Math.Max(recipePortions, r.SharedPotPortions)
                        : recipePortions;
                    // A rising sequence number records how recently each dish was made; stew gets
                    // none.
                    if (made != null) { State.LastCooked[made.Id] = ++State.CookSequence; }
                    State.Stats[cooked].Harvested += portions;
                    FarmCarry.Pick(State, Rules, h, new CarryingState
                    {
                        CropId = cooked,
                        Count = portions
                    }, true);
                    BrainSkills.Gain(Rules, h.Brain, CatJob.Cook,
                        h.CookBanquet ? Rules.Brain.Skills.CookBanquetXp : cooked == "stew" ? Rules.Brain.Skills.CookStewXp : Rules.Brain.Skills.CookDishXp);
                    Emit("stored", h.CookBanquet
                        ? FarmText.Get("message.banquet_ready")
                        : made == null
                        ? FarmText.Get("message.stew_ready")
                        : FarmText.Format("message.dish_ready", FarmText.Item(cooked)), h.Id, cooked, portions);
                    var banquet = h.CookBanquet;
                    h.CookBanquet = false;
                    // Look for a table to serve; without one, the helper stores the pot.
                    BuildingState table = null;
                    var best = float.MaxValue;
                    foreach (var candidate in State.Buildings)
                    {
                        // A banquet needs an empty table. Otherwise a table qualifies while it
                        // holds fewer than min(TablePortions, Seats) portions and is empty or
                        // already holds this dish: with TablePortions 6 and 4 seats it counts as
                        // full at 4.
                        if (candidate.Type != "table"
                            || candidate.Stage != BuildingStage.Done
                            || (banquet
                                ? candidate.Portions != 0
                                : candidate.Portions >= Math.Min(r.TablePortions, Rules.Building("table").Seats)
                                    || (candidate.Portions != 0 && candidate.Dish != cooked))) { continue; }
                        var d = Vec2.Distance(h.Position, candidate.Origin);
                        if (d >= best) { continue; }
                        best = d;
                        table = candidate;
                    }
                    h.CookCrop = h.CookDish = null;
                    if (table == null)
                    {
                        h.CookSite = -1;
                        BeginStorage(h);
                        h.Activity = Activity.CarryPot;
                        return true;
                    }
                    // The flag sits on the table, so its diners get the banquet mood until it runs
                    // empty.
                    if (banquet) { table.Banquet = true; }
                    h.CookSite = table.Id;
                    h.Phase = HelperPhase.ToTable;
                    h.PhaseTimer = 0;
                    h.Activity = Activity.CarryPot;
                    return true;
                case HelperPhase.ToTable:
                    var tableSite = Buildings.Find(h.CookSite);
                    if (tableSite == null || tableSite.Stage != BuildingStage.Done || h.Carrying == null)
                    {
                        AbandonKitchen(h);
                        return true;
                    }
                    h.Activity = Activity.CarryPot;
                    if (!Move(h, FarmKitchen.ServePoint(Rules, tableSite), dt)) { return true; }
                    // ServePlates returns how many portions were placed; any left over go to
                    // storage.
                    var served = FarmKitchen.ServePlates(Rules, tableSite, h.Carrying.CropId, h.Carrying.Count);
                    if (served > 0)
                    {
                        h.Carrying.Count -= served;
                        State.Stats[h.Carrying.CropId].Stored += served;
                        State.Stats[h.Carrying.CropId].Delivered += served;
                    }
                    h.CookSite = -1;
                    if (h.Carrying.Count > 0)
                    {
                        BeginStorage(h);
                        h.Activity = Activity.CarryPot;
                    }
                    else
                    {
                        h.Carrying = null;
                        // The next carried item, if any, is taken to storage as well.
                        FarmCarry.Next(h);
                        if (h.Carrying != null) { BeginStorage(h); }
                        else
                        {
                            h.Phase = HelperPhase.Free;
                            h.Activity = Activity.Idle;
                        }
                    }
                    return true;
                case HelperPhase.ToSeat:
                    var diningTable = Buildings.Find(h.SeatTable);
                    if (diningTable == null || diningTable.Stage != BuildingStage.Done
                        || !FarmKitchen.HasPlate(diningTable, h.Seat))
                    {
                        h.SeatTable = -1;
                        h.Seat = -1;
                        // If the plate is gone, pick the nearest other free plate, or else leave
                        // the kitchen.
                        if (!BeginTableMeal(h)) { AbandonKitchen(h); }
                        return true;
                    }
                    if (!Move(h, FarmKitchen.SeatPoint(Rules, diningTable, h.Seat), dt))
                    {
                        return true;
                    }
                    h.Phase = HelperPhase.EatTable;
                    h.PhaseTimer = 0;
                    h.Activity = Activity.EatTable;
                    h.Facing = FarmKitchen.SeatFacing(diningTable, h.Seat);
                    return true;
                case HelperPhase.EatTable:
                    var eatTable = Buildings.Find(h.SeatTable);
                    h.PhaseTimer += dt;
                    if (h.PhaseTimer + Epsilon < r.EatTableSeconds) { return true; }
                    // Read before ClearPlate, which may empty the table and clear the flag.
                    var banquetMeal = eatTable.Banquet;
                    var ate = FarmKitchen.ClearPlate(eatTable, h.Seat);
                    if (ate != null)
                    {
                        h.Brain.Hunger = BrainNeeds.Clamp(h.Brain.Hunger + FarmKitchen.Restore(Rules, ate));
                        h.Energy = Math.Min(Rules.Helper.EnergyMax, h.Energy + Rules.Helper.EatRestore);
                        BrainMorale.SetMood(State, Rules, h.Brain, "food", banquetMeal ? "banquet" : ate,
                            banquetMeal ? Rules.Cooking.BanquetMoodBonus : ate == "stew"
                            ? Rules.Brain.Needs.StewMoodBonus : Rules.Brain.Needs.DishMoodBonus);
                        BrainMorale.SetMood(State, Rules, h.Brain, "table", "ate-at-table",
                            Rules.Brain.Needs.TableMoodBonus);
                        var company = 0;
                        // Each other helper eating at the same table adds company and a shared
                        // moment. The company mood is capped at CompanyMoodMax.
                        foreach (var other in State.Helpers) if (other != h && other.Phase == HelperPhase.EatTable && other.SeatTable == h.SeatTable)
                        {
                            company++;
                            if (Rules.Social != null) { SharedMoment(h, other, Rules.Social.SharedMeal, true); }
                        }
                        if (company > 0)
                        {
                            BrainMorale.SetMood(State, Rules, h.Brain, "company", "ate-with-company",
                                Math.Min(Rules.Brain.Needs.CompanyMoodMax,
                                    company * Rules.Brain.Needs.CompanyMoodPerDiner));
                        }
                        if (eatTable.Portions == 0) { eatTable.Banquet = false; }
                    }
                    h.SeatTable = -1;
                    h.Seat = -1;
                    h.Phase = HelperPhase.Free;
                    h.Activity = Activity.Idle;
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>True only while the farm's single visiting-merchant window is open.</summary>
        public bool MerchantHere => State.Merchant?.Phase == MerchantPhase.Open;
        public bool MarketOpen => AlwaysOpenMarket || MerchantHere;
        /// <summary>
        /// Absolute seconds for the arrival hour on a zero-based day, counted from the day's
        /// StartHour. With Day.Seconds 600, ArriveHour 10 and StartHour 6, day 2 gives (2 + 4/24) *
        /// 600 = 1300.
        /// </summary>
        private double MerchantTime(long day)
            => (day + (Rules.Merchant.ArriveHour - Rules.Day.StartHour) / 24.0)
               * Rules.Day.Seconds;
        /// <summary>Absolute simulated seconds of the visit that is not yet complete.</summary>
        public double NextMerchantArrival()
        {
            // Days here are zero-based (DayIndex - 1), and visits fall on multiples of EveryDays,
            // so this rounds up to the next one. With EveryDays 3 and DayIndex 5, day 4 has phase
            // 1 and becomes day 6.
            var day = Clock.DayIndex - 1;
            var phase = day % Rules.Merchant.EveryDays;
            if (phase != 0) { day += Rules.Merchant.EveryDays - phase; }
            // A visit already in progress, or one arriving this instant, must
            // not be announced (or scheduled) as the arrival after the next.
            if (MerchantTime(day) + Epsilon < State.SimTime
                || (State.Merchant != null && day <= State.Merchant.VisitDay))
            {
                day += Rules.Merchant.EveryDays;
            }
            return Math.Max(0, MerchantTime(day));
        }
        /// <summary>
        /// Clamped so it never goes below zero.
        /// </summary>
        public long DaysUntilMerchant
            => Math.Max(0, FarmClock.At(NextMerchantArrival(), Rules).DayIndex - Clock.DayIndex);
        public string MerchantArrivalText()
        {
            // An arriving merchant reads as today, even if DaysUntilMerchant would already point
            // past this visit.
            var days = State.Merchant?.Phase == MerchantPhase.Arriving ? 0 : DaysUntilMerchant;
            // Holds whole minutes: ArriveHour 9.5 gives 570, printed as 9:30 with invariant
            // digits.
            var minutes = (int)Math.Round(Rules.Merchant.ArriveHour * 60);
            var time = (minutes / 60).ToString(System.Globalization.CultureInfo.InvariantCulture)
                + ":" + (minutes % 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
            return days == 0 ? FarmText.Format("merchant.when_today", time)
                : days == 1 ? FarmText.Format("merchant.when_tomorrow", time)
                : FarmText.Format("merchant.when_days", days);
        }
        public bool MerchantParkingFree(Vec2 centre)
        {
            var house = Rules.Places.House;
            var sign = SignPoint();
            var porch = new Vec2(
                house.MinX + house.W - 0.5f + 0.12f / Rules.Grid.CellSize + 0.4f,
                house.MinY - 0.12f / Rules.Grid.CellSize);
            // The merchant takes two cells, the centre and the one at x + 1. Both must be walkable
            // open ground with nothing built, growing, lying or pathed on it, and away from the
            // sign and porch.
            for (var dx = 0; dx <= 1; dx++)
            {
                var x = (int)centre.X + dx;
                var y = (int)centre.Y;
                if (!State.InBounds(x, y) || Rules.IsBuilt(x, y) || !Walkable(x, y)
                    || (State.Cells[y * State.Width + x].Land != Land.Clear
                        && State.Cells[y * State.Width + x].Land != Land.Claimed)
                    || State.Cells[y * State.Width + x].Resource != null
                    || State.Cells[y * State.Width + x].BuildingId != null
                    || State.Cells[y * State.Width + x].Path
                    || State.Cells[y * State.Width + x].Crop != null
                    || State.Cells[y * State.Width + x].GroundLogs > 0
                    || (Math.Abs(x - sign.X) < 0.6f && Math.Abs(y - sign.Y) < 0.6f)
                    || (Math.Abs(x - porch.X) < 0.8f && Math.Abs(y - porch.Y) < 0.8f)) { return false; }
            }
            return true;
        }
        public bool TryMerchantParking(out Vec2 point)
        {
            var house = Rules.Places.House;
            // Prefer the east, then the west, beside the house.
            for (var side = 0; side < 2; side++)
                for (var offset = house.MinY; offset <= house.MinY + house.H - 1; offset++)
                    for (var step = 0; step < 4; step++)
                    {
                        // East candidates start at MinX + W + 1 and west ones at MinX - 2, so the
                        // two-cell footprint leaves a one-cell gap from the house on either side.
                        var x = side == 0 ? house.MinX + house.W + 1 + step : house.MinX - 2 - step;
                        var centre = new Vec2(x, offset);
                        // Keeping x within 1..Width-2 keeps the x + 1 half of the footprint on the
                        // map.
                        if (x < 1 || x >= State.Width - 1 || !MerchantParkingFree(centre)) { continue; }
                        point = centre;
                        return true;
                    }
            // As a fallback, the whole map is searched for the cell nearest the house origin by
            // squared distance. Point stays default and false is returned when no cell fits.
            point = default;
            var best = double.MaxValue;
            for (var y = 0; y < State.Height; y++)
                for (var x = 1; x < State.Width - 1; x++)
                {
                    var centre = new Vec2(x, y);
                    var distance = (x - house.X) * (double)(x - house.X)
                        + (y - house.Y) * (double)(y - house.Y);
                    if (distance >= best || !MerchantParkingFree(centre)) { continue; }
                    best = distance;
                    point = centre;
                }
            return best < double.MaxValue;
        }
        public bool StartMerchantVisit()
        {
            if (State.Merchant != null || !TryMerchantParking(out var parked)) { return false; }
            var entry = ArrivalPoint();
            State.Merchant = new MerchantState
            {
                Phase = MerchantPhase.Arriving,
                Position = entry,
                Entry = entry,
                Parked = parked,
                VisitDay = Clock.DayIndex - 1
            };
            // A visit never reuses another visit's persisted walking leg.
            merchantWalker.Path = null;
            return true;
        }
        public void OpenMerchantVisit()
        {
            var merchant = State.Merchant;
            if (merchant == null || merchant.Phase != MerchantPhase.Arriving) { return; }
            merchant.Position = merchant.Parked;
            merchant.Phase = MerchantPhase.Open;
            var price = 0L;
            var before = State.Coins;
            foreach (var mark in State.SaleMarks) { price += Sell(mark.Key, mark.Value, false); }
            // All marks are used up by this visit, whatever each sale returned.
            State.SaleMarks.Clear();
            var paid = State.Coins - before;
            Emit("merchant-arrived", price > 0
                ? FarmText.Format("message.merchant_bought", price, paid)
                : FarmText.Get("message.merchant_arrived"), -1, null, (int)Math.Min(int.MaxValue, price));
            // This relies on Emit having just appended this event as the last entry. The coins
            // field gets the actual coin change, kept apart from the summed sale price.
            State.Events[State.Events.Count - 1].Coins = paid;
        }
        private bool MerchantOverdue(MerchantState merchant)
            => Clock.DayIndex - 1 > merchant.VisitDay
               || Clock.HourOfDay + Epsilon >= Rules.Merchant.LeaveHour
               || Clock.IsNight;
        private void UpdateMerchant(double dt)
        {
            var clock = Clock;
            var merchant = State.Merchant;
            // With no visit, the same zero-based day test as NextMerchantArrival decides whether
            // one may start. If parking fails, State.Merchant stays null and the start is tried
            // again next tick.
            if (merchant == null)
            {
                // Arrival only happens in the configured window on a visiting day.
                if ((clock.DayIndex - 1) % Rules.Merchant.EveryDays == 0
                    && clock.HourOfDay + Epsilon >= Rules.Merchant.ArriveHour
                    && clock.HourOfDay + Epsilon < Rules.Merchant.LeaveHour && !clock.IsNight)
                { StartMerchantVisit(); }
                return;
            }
            // This check runs before the Open early return, so an open visit still turns to
            // Leaving once its day, the leave hour or night has passed.
            if (merchant.Phase != MerchantPhase.Leaving && MerchantOverdue(merchant))
            {
                merchant.Phase = MerchantPhase.Leaving;
            }
            if (merchant.Phase == MerchantPhase.Open) { return; }
            // Parking is re-checked only while arriving. A blocked spot is swapped for the nearest
            // free one, or the visit turns around when none exists.
            if (merchant.Phase == MerchantPhase.Arriving && !MerchantParkingFree(merchant.Parked))
            {
                if (TryMerchantParking(out var parked)) { merchant.Parked = parked; }
                else { merchant.Phase = MerchantPhase.Leaving; }
            }
            var goal = merchant.Phase == MerchantPhase.Arriving ? merchant.Parked : merchant.Entry;
            // The shared walker keeps the path between ticks. Its position is copied in and back
            // out, so the merchant's Position follows every step.
            merchantWalker.Position = merchant.Position;
            var arrived = FollowPath(merchantWalker, goal, (float)(Rules.Merchant.WalkSpeed * dt), dt);
            merchant.Position = merchantWalker.Position;
            if (!arrived) { return; }
            if (merchant.Phase == MerchantPhase.Arriving) { OpenMerchantVisit(); return; }
            // Reaching Entry while leaving ends the visit, and the null merchant lets a later
            // visiting day start a new one.
            State.Merchant = null;
            Emit("merchant-left", FarmText.Format("message.merchant_left", DaysUntilMerchant));
        }
        /// <summary>Marks stock to sell on the next merchant visit;
        /// all marks everything currently held.</summary>
        public bool MarkForSale(string id, int count, bool all = false)
        {
            if (id == null || count <= 0 || Rules.Item(id) == null || !State.Inventory.TryGetValue(id, out var held) || held <= 0) { return false; }
            State.SaleMarks.TryGetValue(id, out var marked);
            // The sum is done in long so marked + count cannot overflow int, and the result is
            // capped at what is held: held 5, marked 3, count 4 gives 5.
            var next = all ? held : (int)Math.Min((long)held, (long)marked + count);
            // An unchanged mark, such as one already at the cap, returns false without recording
            // care.
            if (next == marked) { return false; }
            RecordCare();
            State.SaleMarks[id] = next;
            return true;
        }
        public void ClearSaleMarks() { if (State.SaleMarks.Count > 0) { RecordCare(); } State.SaleMarks.Clear(); }
        internal static void ValidateMerchantSave(FarmState state, FarmRules rules)
        {
            // On load, every mark must name a known item with a positive count. A merchant, if
            // present, needs a defined phase, a non-negative VisitDay and finite positions.
            FarmRules.Require(state.SaleMarks != null && state.SaleMarks.All((pair) => rules.Item(pair.Key) != null && pair.Value > 0), "Invalid sale marks.");
            FarmMarket.Validate(state, rules);
            var merchant = state.Merchant;
            if (merchant == null) { return; }
            FarmRules.Require(Enum.IsDefined(typeof(MerchantPhase), merchant.Phase) && merchant.VisitDay >= 0 && FarmAnimals.FiniteVector(merchant.Position) && FarmAnimals.FiniteVector(merchant.Entry) && FarmAnimals.FiniteVector(merchant.Parked), "Invalid merchant visit.");
        }
        public bool MigrationEnabled
        {
            get => State.MigrationActive;
            set => State.MigrationActive = value;
        }
        /// <summary>
        /// Stamps LastCareTime with the current sim time.
        /// </summary>
        public void RecordCare() { State.LastCareTime = State.SimTime; }
        public void SetWorkMode(WorkMode mode)
        {
            State.WorkMode = mode;
            RecordCare();
        }
        private void MigrationMediation(HelperState h, float x, float y)
        {
            var bridge = FarmMigration.Project(State);
            // Only the current bridge leader is eased, and only when dropped within 1 / CellSize
            // of a non-visitor, unlifted helper it has a positive relation with.
            if (!MigrationEnabled || bridge == null || bridge.Leader != h.Id) { return; }
            var dropped = ClampDrop(x, y);
            if (!State.Helpers.Exists((other) => other != h
                && !other.Visitor
                && other.Activity != Activity.Lifted
                && Vec2.Distance(dropped, other.Position) <= 1f / Rules.Grid.CellSize
                && FarmSocial.Get(State, Rules, h.Id, other.Id) > 0)) { return; }
            h.Discontent = Math.Max(0, h.Discontent - Rules.Migration.MediationRelief);
        }
        /// <summary>The live construction edge of a paused bridge.</summary>
        public Vec2 BridgeFront(BridgeState b)
        {
            var islet = State.Islets[b.Islet];
            var edge = islet.Landing - islet.Rim;
            // Each segment adds SegmentWidth less its overlap: Built 3, width 0.5, overlap 0.2 and
            // CellSize 1 give 1.2, capped at the rim-to-landing length.
            var built = (float)Math.Min(edge.Length(),
                b.Built * Rules.Migration.SegmentWidth * (1 - Rules.Migration.SegmentOverlap)
                / Rules.Grid.CellSize);
            return islet.Rim + edge.Normalized() * built;
        }
        private void BeginDream(HelperState h)
        {
            if (!MigrationEnabled || !FarmMigration.Resident(h) || !FarmSocial.ResolutionAvailable(h)) { return; }
            // There must be at least one islet, since First throws on an empty sequence.
            var islet = State.Islets.OrderBy((candidate) => Vec2.Distance(h.Position, candidate.Rim)).First();
            var bridge = FarmMigration.Project(State);
            // A paused, started bridge to the nearest islet draws the helper
            // to its front; otherwise the helper heads for the islet's rim.
            h.Brain.Scratch.Target = bridge != null && bridge.Paused && bridge.Built > 0
                && State.Islets[bridge.Islet] == islet
                ? BridgeFront(bridge) : ClampDrop(islet.Rim.X, islet.Rim.Y);
            migrationStage[h.Id] = -1;
            BeginLeg(h, HelperPhase.BrainWalk, h.Brain.Scratch.Target, false);
        }
    }
}
