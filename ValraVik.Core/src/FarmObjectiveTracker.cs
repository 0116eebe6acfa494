using System;
using System.Collections.Generic;
namespace ValraVik.Core {
public sealed class FarmObjectiveTracker {
    public const double CompletionSeconds = 1.2;

    private readonly int total;
    private readonly Queue<int> completed = new Queue<int>();
    private int observed;
    private double elapsed;

    /// <summary>
    /// The starting index counts as already seen, so it queues no notice.
    /// </summary>
    public FarmObjectiveTracker(int current, int count) {
        total = Math.Max(0, count);
        observed = Clamp(current);
    }

    private int Clamp(int current) {
        return Math.Max(0, Math.Min(total, current));
    }

    public int Index {
        get { return completed.Count > 0 ? completed.Peek() : observed; }
    }

    public bool Completed {
        get { return completed.Count > 0; }
    }

    public bool AtEnd {
        get { return !Completed && observed >= total; }
    }

    public int Pending {
        get { return completed.Count; }
    }

    /// <summary>
    /// Going backwards is treated as a reset. Jumping forward queues every skipped objective, so
    /// going from 2 to 5 shows 2, 3 and 4 in turn.
    /// </summary>
    public void Observe(int current) {
        current = Clamp(current);
        if (current < observed) {
            completed.Clear();
            elapsed = 0;
            observed = current;
            return;
        }
        for (int i = observed; i < current; i++) completed.Enqueue(i);
        observed = current;
    }

    public void Tick(double dt, bool visible) {
        if (!visible || completed.Count == 0 || double.IsNaN(dt) || dt <= 0) return;
        // Capping dt stops one long frame from skipping a notice. Time counts only while the
        // notice is visible.
        elapsed += Math.Min(dt, 0.1);
        if (elapsed + 1e-9 < CompletionSeconds) return;
        completed.Dequeue();
        elapsed = 0;
    }
}
}
