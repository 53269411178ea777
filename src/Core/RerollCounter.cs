using System;

namespace PeglinRelicRerolls.Core;

/// <summary>The rerolls in the bag, and how many this run has used.</summary>
public class RerollCounter
{
    public int Count { get; private set; }

    public int Used { get; private set; }

    public void Reset(int starting)
    {
        Count = Math.Max(0, starting);
        Used = 0;
    }

    public void Add(int amount) => Adjust(amount);

    /// <summary>Changes the count by any amount, never below 0.</summary>
    public void Adjust(int amount) => Count = Math.Max(0, Count + amount);

    public bool TrySpend()
    {
        if (Count <= 0) return false;
        Count--;
        Used++;
        return true;
    }

    public void Refund()
    {
        Count++;
        Used = Math.Max(0, Used - 1);
    }

    public RerollSnapshot Snapshot(string seed) => new RerollSnapshot(seed, Count, Used);

    public void Restore(RerollSnapshot snapshot)
    {
        Count = Math.Max(0, snapshot.Count);
        Used = Math.Max(0, snapshot.Used);
    }
}
