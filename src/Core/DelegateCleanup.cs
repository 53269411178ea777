using System;
using System.Linq;

namespace PeglinRelicRerolls.Core;

public static class DelegateCleanup
{
    /// <summary>The delegate without the handlers bound to target; null when none are left.</summary>
    public static TDelegate? RemoveTarget<TDelegate>(TDelegate? handlers, object target) where TDelegate : Delegate
        => handlers == null
            ? null
            : (TDelegate?)Delegate.Combine(handlers.GetInvocationList().Where(handler => !ReferenceEquals(handler.Target, target)).ToArray());
}
