using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game;

/// <summary>
/// A review loop: two cats walk back and forth through the house and storage pens
/// while their logical and drawn positions are traced to a CSV file.
/// </summary>
internal sealed class FarmNavigationReview
{
    public Bounds Bounds { get; }

    private readonly FarmSimulation sim;
    private readonly HelperState[] cats = new HelperState[2];
    private readonly Vec2[] front = new Vec2[2], back = new Vec2[2];
    private readonly bool[] toBack = { true, true };
    private readonly Func<HelperState, Vec2, double, bool> move;
    private readonly Vector3[] lastDrawn = new Vector3[2];
    private readonly StreamWriter trace;
    private double seconds;
    private int frames;

    public FarmNavigationReview(FarmSimulation sim, string directory)
    {
        this.sim = sim;
        Directory.CreateDirectory(directory);
        trace = new StreamWriter(Path.Combine(directory, "navigation-trace.csv"));
        trace.AutoFlush = true;
        trace.WriteLine("seconds,cat,logical_x,logical_y,drawn_x,drawn_z,drawn_step,target_x,target_y");
        // Binds the simulation's non-public Move. If its signature changes, construction throws.
        // Step treats a true result as arrival.
        move = (Func<HelperState, Vec2, double, bool>)Delegate.CreateDelegate(
            typeof(Func<HelperState, Vec2, double, bool>), sim, typeof(FarmSimulation)
            .GetMethod("Move", BindingFlags.Instance | BindingFlags.NonPublic)!);
        // The planner, tutorial, first-pen notes and weather are pinned so every run starts from
        // the same state.
        sim.Buildings.Planner = null;
        sim.State.SimTime = 0;
        sim.State.Tutorial.Finished = true;
        sim.State.FirstPenNoteShown = true;
        sim.State.FirstPenNotePending = false;
        sim.State.WeatherOverride = WeatherKind.Clear;
        var bounds = default(Bounds);
        for (var i = 0; i < cats.Length; i++)
        {
            var pen = i == 0 ? sim.Rules.Places.House : sim.Rules.Places.Storage;
            // Needs at least one helper. With exactly one, both entries share it.
            cats[i] = sim.State.Helpers[Math.Min(i, sim.State.Helpers.Count - 1)];
            // The front target is 1.2 below the pen and the back target is 0.5 inside its far
            // edge. For example, MinY 10 and H 6 give y 8.8 and y 15.5.
            front[i] = new Vec2(pen.X, pen.MinY - 1.2f);
            back[i] = new Vec2(pen.X, pen.MinY + pen.H - 0.5f);
            cats[i].Position = front[i]; cats[i].Task = null; cats[i].InsideHome = false;
            cats[i].Phase = HelperPhase.BrainWalk; cats[i].Activity = Activity.Walk;
            cats[i].Running = false;
            FarmCarry.StoreAll(sim.State, cats[i], false);
            // Bounds span both pens with a margin of 2 to 3 cells, from the ground up to height 2.
            // The first pen seeds them.
            var ground = GridPresentation.AtHeight(sim.Rules.Grid.ToWorld(
                new Vec2(pen.MinX - 2, pen.MinY - 3)), 0f);
            var roof = GridPresentation.AtHeight(sim.Rules.Grid.ToWorld(
                new Vec2(pen.MinX + pen.W + 2, pen.MinY + pen.H + 2)), 2f);
            if (i == 0) bounds = new Bounds(ground, Vector3.zero);
            bounds.Encapsulate(ground); bounds.Encapsulate(roof);
        }
        Bounds = bounds;
    }

    public void Step(float dt)
    {
        seconds += dt;
        for (var i = 0; i < cats.Length; i++)
        {
            // Walk is forced every step so the pace stays comparable across the trace.
            cats[i].Activity = Activity.Walk;
            if (move(cats[i], toBack[i] ? back[i] : front[i], dt)) toBack[i] = !toBack[i];
        }
    }

    public void Record(FarmView view)
    {
        for (var i = 0; i < cats.Length; i++)
        {
            // A cat that is not drawn this frame gets no row.
            if (!view.TryAudioCat(cats[i].Id, out var drawn)) continue;
            var p = drawn.Position;
            var target = toBack[i] ? back[i] : front[i];
            // Step distance is zero on the first recorded frame and afterwards measured from the
            // last recorded position.
            var step = frames > 0 ? Vector3.Distance(lastDrawn[i], p) : 0f;
            // Invariant culture keeps decimal points from clashing with the CSV commas. Columns
            // follow the header order.
            trace.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "{0:F4},{1},{2:F5},{3:F5},{4:F5},{5:F5},{6:F6},{7:F3},{8:F3}",
                seconds, cats[i].Id, cats[i].Position.X, cats[i].Position.Y, p.x, p.z, step,
                target.X, target.Y));
            lastDrawn[i] = p;
        }
        frames++;
    }
}
