using System;
using System.Collections.Generic;
using System.Linq;

namespace PeglinRelicRerolls.Core;

public static class ShortcutRules
{
    /// <summary>
    /// The main key went down this frame with every modifier held. An unbound main key (the
    /// key type's default, None) is never down.
    /// </summary>
    public static bool IsDown<TKey>(TKey mainKey, IEnumerable<TKey> modifiers, Func<TKey, bool> keyDown, Func<TKey, bool> keyHeld)
        => !EqualityComparer<TKey>.Default.Equals(mainKey, default!) && keyDown(mainKey) && modifiers.All(keyHeld);
}
