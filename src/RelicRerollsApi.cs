using System;
using PeglinRelicRerolls.Core;
using Relics;

namespace PeglinRelicRerolls;

/// <summary>
/// What other mods may set or hear. Until one sets something: autosave allowed, the default save
/// slot, every relic allowed, no screen limit, the shop allowed and no starting-count override.
/// </summary>
public static class RelicRerollsApi
{
    /// <summary>Relics for which this returns false are never offered by a reroll.</summary>
    public static Func<Relic, bool>? RelicFilter;

    /// <summary>A relic screen's reroll limit by rarity and chest flag; null keeps the settings, 0 hides the button, a negative value lifts every limit.</summary>
    public static Func<RelicRarity, bool, int?>? ScreenLimit;

    /// <summary>False keeps the die and the shop reroll out of the shop.</summary>
    public static bool ShopEnabled = true;

    /// <summary>Rerolls a new run starts with, in place of the settings.</summary>
    public static int? StartingRerolls;

    /// <summary>False stops the count being saved with the run and restored on continue.</summary>
    public static bool AutoSave = true;

    /// <summary>The save slot whose state file holds the count; null when no slot is known.</summary>
    public static string? SaveSlot = StateSlots.DefaultSlot;

    /// <summary>Each reroll, with its source ("relic_screen", "chest" or "shop") and the relics then offered.</summary>
    public static event Action<string, Relic[]>? Rerolled;

    public static int Rerolls => RerollState.Count;

    /// <summary>Changes the count by any amount, never below 0.</summary>
    public static void AdjustRerolls(int amount) => RerollState.Adjust(amount);

    internal static bool AutoSaveAllowed() => AutoSave;

    internal static bool TryCurrentSlot(out string slot)
    {
        slot = SaveSlot!;
        return slot != null;
    }

    internal static int? StartingCount() => StartingRerolls;

    internal static bool HasRelicFilter => RelicFilter != null;

    internal static bool RelicAllowed(Relic relic) => RelicFilter == null || RelicFilter(relic);

    internal static int? RelicScreenLimit(RelicRarity rarity, bool isTreasure) => ScreenLimit?.Invoke(rarity, isTreasure);

    internal static bool ShopAllowed() => ShopEnabled;

    internal static void RerollHappened(string source, Relic[] relics) => Rerolled?.Invoke(source, relics);
}
