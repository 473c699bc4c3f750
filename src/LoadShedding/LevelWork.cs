/*
 * Runs queued named actions in first-in, first-out order, several per call, until the queue
 * empties or the given time slice is spent.
 */
using System.Diagnostics;

namespace ForgePerformance.LoadShedding;

/// <summary>Queues level-start pieces and runs them in caller-bounded time slices.</summary>
internal sealed class LevelWork
{
    internal const double LevelSliceMilliseconds = 2.0;
    internal const double ElevatorSliceMilliseconds = 12.0;
    private readonly Action<string> _report;
    private readonly Queue<(string Name, Action Run)> _items = new();
    internal LevelWork(Action<string> report) => _report = report;
    internal void Add(string name, Action run) => _items.Enqueue((name, run));
    internal void Clear() => _items.Clear();
    internal void Run(double sliceMilliseconds)
    {
        if (_items.Count == 0) return;
        var frequency = (double)Stopwatch.Frequency;
        var start = Stopwatch.GetTimestamp();
        // The do-while runs at least one piece per call even with a zero slice, so the queue
        // always advances, and a long piece can overrun the slice.
        do
        {
            var (name, run) = _items.Dequeue();
            // A throwing piece is reported and dropped; the remaining pieces still run.
            try { run(); }
            catch (Exception ex) { _report($"level-start.failed piece={name} {ex.GetType().Name}: {ex.Message}"); }
        } while (_items.Count != 0
                 && (Stopwatch.GetTimestamp() - start) * 1000.0 / frequency < sliceMilliseconds);
    }
}
