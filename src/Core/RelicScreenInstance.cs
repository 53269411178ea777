using System.Collections.Generic;
using System.Linq;

namespace PeglinRelicRerolls.Core;

/// <summary>
/// One open relic screen or shop: what it has offered so far (the do-not-offer list) and how
/// many rerolls it has used. Entering another screen starts afresh.
/// </summary>
public class RelicScreenInstance<T> where T : class
{
    private readonly List<T> _seen = new List<T>();
    private object? _key;

    public IReadOnlyList<T> Seen => _seen;

    public int RerollsUsed { get; private set; }

    public void Enter(object key)
    {
        if (Equals(_key, key)) return;
        Clear();
        _key = key;
    }

    public void MarkSeen(IEnumerable<T> relics)
    {
        foreach (var relic in relics)
            if (relic != null && !_seen.Contains(relic))
                _seen.Add(relic);
    }

    /// <summary>Empties the do-not-offer list down to the relics still on offer.</summary>
    public void RecycleSeen(IEnumerable<T> onOffer)
    {
        _seen.Clear();
        MarkSeen(onOffer);
    }

    public bool OffersSomethingNew(IEnumerable<T> relics) => relics.Any(relic => relic != null && !_seen.Contains(relic));

    public void RecordReroll() => RerollsUsed++;

    public void Clear()
    {
        _seen.Clear();
        RerollsUsed = 0;
        _key = null;
    }
}
