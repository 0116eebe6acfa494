using System;
using System.Collections.Generic;
using System.Linq;
namespace ValraVik.Core {
/// <summary>Small *system*-owned tutorial/advisor rule.</summary>
public static class FarmTutorial {
    public enum Step {
        Welcome, Weed, Plow, Sow, Water, Harvest, Storage, Wood, Stone, Cook,
        Hiring, FirstCat, Desktop, Farewell
    }
    /// <summary>
    /// Advance finishes the tutorial on index Count - 1 instead of stepping past it, and Validate
    /// requires Step &lt; Count.
    /// </summary>
    public static readonly int Count = Enum.GetValues(typeof(Step)).Length;
    public static bool Active(FarmState s) => s?.Tutorial is {Finished: false};

    /// <summary>While the tutorial has not passed the cooking step, one stew's
    /// worth of ingredients is kept back from assisted labor.</summary>
    public static int StewKeep(FarmState s, FarmRules r) =>
        !Active(s) || Current(s) > Step.Cook || r.Cooking is null ? 0
        : r.Cooking.Ingredients;

    /// <summary>Presentation cue: demonstration food is enough to start the
    /// campfire. Harvesting remains optional until the step deliberately
    /// switches to the campfire as the guided target.</summary>
    public static bool StewReady(FarmState s, FarmRules r) =>
        r.Cooking is null || r.Crops.Any(c => s.UnlockedCrops.Contains(c.Id) &&
            s.Inventory[c.Id] >= r.Cooking.Ingredients);

    /// <summary>
    /// Clamps the stored step into range; a null state or tutorial reads as Welcome. A stored 20
    /// reads as Farewell (index 13).
    /// </summary>
    public static Step Current(FarmState s) => (Step) Math.Max(0,
        Math.Min(Count - 1, s?.Tutorial?.Step ?? 0));

    public static bool IsInfo(Step step) => step == Step.Welcome ||
        step == Step.Storage || step == Step.Farewell;

    public static string Key(Step step) => TitleKey(step);
    public static string TitleKey(Step step) =>
        "tutorial.v3." + step.ToString().ToLowerInvariant() + ".title";
    public static string HintKey(Step step) =>
        "tutorial.v3." + step.ToString().ToLowerInvariant() + ".hint";

    /// <summary>Counts distinct arrivals that have actually completed, not
    /// queued payments or arrivals that merely began walking.</summary>
    static bool FirstCatArrived(FarmState s) =>
        s.Helpers.Count(h => !h.Visitor && !h.Leaving && !h.Arriving) >= 2;

    /// <summary>The first completed home is an orthogonal reminder: it does
    /// not insert or own a guided step, but can be left without skipping the
    /// tutorial because the dialog host may decline/cancel the offer.</summary>
    public static void PenFinished(FarmState s, FarmRules rules,
            BuildingState pen) {
        if (!rules.AnimalsEnabled || s.FirstPenNoteShown ||
                pen?.Stage != BuildingStage.Done ||
                rules.Animals.ForPen(pen.Type) == null) return;
        // Shown keeps the note from re-arming; pending is cleared only by DismissFirstPen.
        // Validate requires pending to imply shown.
        s.FirstPenNoteShown = s.FirstPenNotePending = true;
    }
    public static bool FirstPenNote(FarmState s, FarmRules rules) =>
        rules.AnimalsEnabled && s.FirstPenNotePending && !Active(s);
    public static void DismissFirstPen(FarmState s) =>
        s.FirstPenNotePending = false;

    public static bool CanContinue(FarmState s) =>
        Active(s) && (IsInfo(Current(s)) ||
            Current(s) == Step.FirstCat && FirstCatArrived(s));
    /// <summary>
    /// Advances exactly one step, then Update may advance further past steps already complete.
    /// </summary>
    public static bool Continue(FarmSimulation sim) {
        if (!CanContinue(sim.State)) return false;
        Advance(sim.State);
        Update(sim);
        return true;
    }

    public static void Skip(FarmState s) {
        if (s?.Tutorial != null) s.Tutorial.Finished = true;
    }

    public static void Ordered(FarmSimulation sim, AvatarOrderKind kind) =>
        Update(sim);

    public static List<int> BedCells(FarmSimulation sim) {
        ClearedPatch patch = sim.Rules.Start.Small?.Plot ?? sim.Rules.Start.Plot;
        var cells = new List<int>(4);
        // Out-of-bounds cells are skipped, so fewer than four may be returned; Weed, Plow and Sow
        // then cannot complete.
        for (int y = patch.Y; y < patch.Y + 2; y++)
            for (int x = patch.X; x < patch.X + 2; x++)
                if (sim.State.InBounds(x, y)) cells.Add(y * sim.State.Width + x);
        return cells;
    }

    /// <summary>A direct watering accumulates a monotonic 2x2 source mask.
    /// Sprinklers/rain may finish the crop later, so tutorial step retention
    /// never watches bed moisture relax back to zero.</summary>
    public static void Watered(FarmSimulation sim, int cellIndex) {
        if (!Active(sim.State)) return;
        ClearedPatch patch = sim.Rules.Start.Small?.Plot ?? sim.Rules.Start.Plot;
        int dx = cellIndex % sim.State.Width - patch.X;
        int dy = cellIndex / sim.State.Width - patch.Y;
        // Bit dy*2+dx: top-left 1, top-right 2, bottom-left 4, bottom-right 8. Bits are only ever
        // added.
        if (dx >= 0 && dx < 2 && dy >= 0 && dy < 2)
            sim.State.Tutorial.WateredBeds |= 1 << (dy * 2 + dx);
    }

    /// <summary>Assistant work cannot erase proof already earned from a direct
    /// bucket click. Crop presence preserves irrigated-but-dry evidence too.</summary>
    static void ObserveBeds(FarmSimulation sim) {
        List<int> beds = BedCells(sim);
        for (int i = 0; i < beds.Count; i++) {
            CropState c = sim.State.Cells[beds[i]].Crop;
            // Bit i follows BedCells order, which is the same row-major order as Watered when all
            // four cells are in bounds.
            if (c != null && (c.Watered || c.Stage > 0 || c.Progress > 0 || c.Ready))
                sim.State.Tutorial.WateredBeds |= 1 << i;
        }
    }

    static bool Complete(FarmSimulation sim, Step step) {
        FarmState s = sim.State; List<int> beds = BedCells(sim);
        switch (step) {
            case Step.Weed: return beds.Count == 4 && beds.All(i =>
                s.Cells[i].Land == Land.Clear && !s.Cells[i].Weeds);
            case Step.Plow: return beds.Count == 4 && beds.All(i =>
                s.Cells[i].Soil == Soil.Tilled);
            case Step.Sow:  return beds.Count == 4 && beds.All(i =>
                s.Cells[i].Crop != null);
            // All four bed bits must be set.
            case Step.Water:return s.Tutorial.WateredBeds == 0b1111;
            case Step.Harvest: return sim.Rules.Crops.Any(c =>
                s.Stats[c.Id].Harvested > 0);
            case Step.Wood: return s.Inventory["wood"] >= 1;
            case Step.Stone:return s.Inventory["stone"] >= 1;
            case Step.Cook: return s.Stats["stew"].Harvested > 0 ||
                sim.Rules.Cooking.Recipes.Any(r => s.Stats[r.Id].Harvested > 0);
            case Step.Hiring:return s.Hiring;
            case Step.FirstCat:return FirstCatArrived(s);
            case Step.Desktop:return s.Tutorial.DesktopVisited;
            default: return false;
        }
    }

    public static void Update(FarmSimulation sim) {
        if (!Active(sim.State)) return;
        ObserveBeds(sim);
        // Info steps, and FirstCat once the cat has arrived, wait for Continue. Other steps may
        // chain forward in one call.
        while (Active(sim.State) && !IsInfo(Current(sim.State)) &&
                !(Current(sim.State) == Step.FirstCat && FirstCatArrived(sim.State))) {
            if (Complete(sim, Current(sim.State))) { Advance(sim.State); continue; }
            // The arrival is requested at most once per tutorial, because ArrivalRequested stays
            // set.
            if (Current(sim.State) != Step.FirstCat ||
                    sim.State.Tutorial.ArrivalRequested) break;
            sim.State.Tutorial.ArrivalRequested = true;
            // No new arrival is queued while a non-visitor helper is already walking in or
            // arrivals are waiting.
            if (sim.State.Helpers.Any(h => !h.Visitor && !h.Leaving && h.Arriving) ||
                    sim.State.WaitingArrivals != 0) break;
            sim.QueueArrival(); break;
        }
    }

    public static void DesktopEntered(FarmSimulation sim) {
        if (!Active(sim.State)) return;
        sim.State.Tutorial.DesktopVisited = true;
        Update(sim);
    }

    static void Advance(FarmState s) {
        if (s.Tutorial.Step == Count - 1) s.Tutorial.Finished = true;
        else s.Tutorial.Step++;
    }

    /// <summary>Presentation contract consumed by views.</summary>
    public static TutorialGuide Guide(FarmSimulation sim) {
        Step c = Current(sim.State);
        // Weed (1) maps to checklist 0, through Harvest (5) to 4.
        int checklist = c >= Step.Weed && c <= Step.Harvest ?
            (int) c - 1 : -1;
        bool firstCatArrived = c == Step.FirstCat && FirstCatArrived(sim.State);
        var g = new TutorialGuide {
            CurrentStep = c,
            IsInfo = IsInfo(c) || firstCatArrived,
            TitleKey = firstCatArrived ?
                "tutorial.v3.firstcat_arrived.title" : TitleKey(c),
            HintKey = firstCatArrived ?
                "tutorial.v3.firstcat_arrived.hint" : HintKey(c),
            ChecklistIndex = checklist,
            ChecklistDone = Enumerable.Range(0, 5).Select(i =>
                sim.State.Tutorial != null &&
                sim.State.Tutorial.Step > i + 1).ToArray()
        };
        // A finished tutorial still gets its keys, but no arrow or cells.
        if (!Active(sim.State)) return g;
        switch (c) {
            case Step.Weed: case Step.Plow: case Step.Water: case Step.Harvest:
                g.ArrowTarget = TutorialArrowTarget.Beds;
                g.Cells = BedCells(sim);
                break;
            case Step.Sow: g.ArrowTarget = TutorialArrowTarget.SeedCard; break;
            case Step.Storage: g.ArrowTarget = TutorialArrowTarget.Storage; break;
            case Step.Wood: g.ArrowTarget = TutorialArrowTarget.Tree; break;
            case Step.Stone: g.ArrowTarget = TutorialArrowTarget.RockPile; break;
            case Step.Cook:
                // Without enough demonstration food, ask for the plot again
                // instead of pointing at an unavailable campfire control.
                if (StewReady(sim.State, sim.Rules))
                    g.ArrowTarget = TutorialArrowTarget.Campfire;
                else {
                    g.HintKey = "tutorial.v3.cook.hint_short";
                    g.ArrowTarget = TutorialArrowTarget.Beds;
                    g.Cells = BedCells(sim);
                }
                break;
            case Step.Hiring: g.ArrowTarget = TutorialArrowTarget.HiringSign; break;
            case Step.FirstCat:
                if (!firstCatArrived) g.ArrowTarget = TutorialArrowTarget.HiringSign;
                break;
            case Step.Desktop: g.ArrowTarget = TutorialArrowTarget.DesktopButton; break;
        }
        return g;
    }

    public static readonly IReadOnlyList<MiniTutorial> Minis =
        Array.AsReadOnly(new[] {
            new MiniTutorial("merchant", 1, 2, 3),
            new MiniTutorial("zones", 4, 5, 6),
            new MiniTutorial("schedule", 7, 8, 9),
            new MiniTutorial("album", 10, 11, 12),
            new MiniTutorial("hiring", 13, 5, 9),
            new MiniTutorial("desktop", 14, 7, 8),
            new MiniTutorial("cooking", 15, 9, 5),
            new MiniTutorial("storage", 16, 1, 15)
        });

    public static MiniTutorial Mini(string id) =>
        Minis.FirstOrDefault(m => m.Id == id);

    /// <summary>
    /// Minis show only outside guided steps. They stay hidden once seen or after a second
    /// dismissal.
    /// </summary>
    public static bool ShouldShowMini(FarmState state, string id) =>
        state != null && Mini(id) != null && (!Active(state) || IsInfo(Current(state))) &&
            !state.MiniTutorialsSeen.Contains(id) &&
            (!state.MiniTutorialDismissals.TryGetValue(id, out int dismissed) || dismissed < 2);

    public static void DismissMini(FarmState state, string id, bool neverAgain) {
        if (state == null || Mini(id) == null || state.MiniTutorialsSeen.Contains(id))
            return;
        state.MiniTutorialDismissals.TryGetValue(id, out int dismissed);
        // The count caps at 2, matching the 1..2 range Validate accepts.
        if (dismissed >= 2) return;
        state.MiniTutorialDismissals[id] = ++dismissed;
        // The second dismissal or an explicit neverAgain retires the mini for good.
        if (neverAgain || dismissed >= 2) state.MiniTutorialsSeen.Add(id);
    }

    public static void Validate(FarmState s) {
        FarmRules.Require(!s.FirstPenNotePending || s.FirstPenNoteShown,
            "Invalid first pen note.");
        FarmRules.Require(s.MiniTutorialsSeen != null &&
            s.MiniTutorialsSeen.All(id => Mini(id) != null) &&
            s.MiniTutorialDismissals != null && s.MiniTutorialDismissals.All(p =>
                Mini(p.Key) != null && p.Value >= 1 && p.Value <= 2),
            "Invalid mini tutorials.");
        // Active is false for a null tutorial, so no step checks apply.
        if (s.Tutorial == null) return;   // old/ordinary farm: implicit finish
        FarmRules.Require(s.Tutorial.Step >= 0 && s.Tutorial.Step < Count &&
            s.Tutorial.WateredBeds >= 0 && s.Tutorial.WateredBeds <= 0b1111,
            "Invalid tutorial.");
    }
}
}
