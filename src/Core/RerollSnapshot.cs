using System.Collections.Generic;

namespace PeglinRelicRerolls.Core;

/// <summary>The count saved with a run, tagged with the run's seed. Its file text is one key=value a line.</summary>
public class RerollSnapshot
{
    public RerollSnapshot(string seed, int count, int used)
    {
        Seed = seed;
        Count = count;
        Used = used;
    }

    public string Seed { get; }

    public int Count { get; }

    public int Used { get; }

    public string Serialize() => $"seed={Seed}\ncount={Count}\nused={Used}\n";

    public static bool TryParse(string? raw, out RerollSnapshot snapshot)
    {
        snapshot = null!;
        if (raw == null) return false;
        var values = new Dictionary<string, string>();
        foreach (var line in raw.Split('\n'))
        {
            int equals = line.IndexOf('=');
            if (equals > 0) values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
        }
        if (!values.TryGetValue("seed", out var seed)
            || !values.TryGetValue("count", out var countText) || !int.TryParse(countText, out int count))
            return false;
        values.TryGetValue("used", out var usedText);
        int.TryParse(usedText, out int used);
        snapshot = new RerollSnapshot(seed, count, used);
        return true;
    }

    /// <summary>The saved snapshot when it belongs to this seed, else a fresh one at the starting count.</summary>
    public static RerollSnapshot ResolveOnContinue(string? raw, string seed, int starting)
        => TryParse(raw, out var saved) && saved.Seed == seed ? saved : new RerollSnapshot(seed, starting, 0);
}
