using System;
using System.Collections.Generic;
using System.Linq;

namespace PeglinRelicRerolls.Core;

/// <summary>
/// The reroll rules, free of Unity and game types so they can be reasoned about on their own.
/// </summary>
public static class RerollRules
{
    /// <summary>Seconds that must pass between two reroll attempts.</summary>
    public const double DebounceSeconds = 0.25;

    /// <summary>Comma-separated levels; entries that are not whole numbers are skipped.</summary>
    public static int[] ParsePenaltyLevels(string text)
        => (text ?? string.Empty).Split(',')
            .Select(part => int.TryParse(part.Trim(), out int level) ? (int?)level : null)
            .Where(level => level.HasValue)
            .Select(level => level!.Value)
            .ToArray();

    public static bool IsPenaltyLevel(int perLevel, int[] penaltyLevels, int level)
        => perLevel != 0 && penaltyLevels.Contains(level);

    /// <summary>PerLevel is taken off for each listed level at or below the run's level, never below 0.</summary>
    public static int StartingCount(int starting, int perLevel, int[] penaltyLevels, int level)
        => Math.Max(0, starting - perLevel * penaltyLevels.Count(penalty => penalty <= level));

    /// <summary>Slot count per kind, in the order the kinds first appear.</summary>
    public static Dictionary<int, int> GroupSlots(int[] slotKinds)
    {
        var groups = new Dictionary<int, int>();
        foreach (int kind in slotKinds)
            groups[kind] = groups.TryGetValue(kind, out int count) ? count + 1 : 1;
        return groups;
    }

    /// <summary>Each slot's own kind, or the base kind where it has none.</summary>
    public static int[] SlotKinds(int?[] slotRarities, int slotCount, int baseKind)
        => Enumerable.Range(0, slotCount)
            .Select(i => i < slotRarities.Length && slotRarities[i].HasValue ? slotRarities[i]!.Value : baseKind)
            .ToArray();

    /// <summary>Puts relics drawn per kind back into slot order; a slot whose kind ran out is left out.</summary>
    public static IEnumerable<T> InSlotOrder<T>(int[] slotKinds, IDictionary<int, IList<T>> drawn)
    {
        var taken = new Dictionary<int, int>();
        foreach (int kind in slotKinds)
        {
            taken.TryGetValue(kind, out int next);
            if (!drawn.TryGetValue(kind, out var relics) || next >= relics.Count) continue;
            taken[kind] = next + 1;
            yield return relics[next];
        }
    }

    /// <summary>What a reroll can still draw: unseen relics, else those off screen once the list recycles.</summary>
    public static int AvailableToReroll(int unseen, int notOnScreen) => unseen > 0 ? unseen : notOnScreen;

    public static bool ShouldRecycleSeen(int unseen, int notOnScreen) => unseen <= 0 && notOnScreen > 0;

    /// <summary>A sum that stops at int.MaxValue instead of overflowing.</summary>
    public static int SafeSum(IEnumerable<int> counts)
        => (int)Math.Min(int.MaxValue, counts.Sum(count => (long)count));

    /// <summary>
    /// Rerolls left on a relic screen. Another mod's limit applies to any screen and replaces the
    /// boss limit, which counts only on boss rewards.
    /// </summary>
    public static int RemainingOnScreen(bool isBossReward, int used, int bossLimit, int? apiLimit)
        => apiLimit.HasValue ? RemainingUnderLimit(used, apiLimit.Value)
            : isBossReward ? RemainingUnderLimit(used, bossLimit)
            : int.MaxValue;

    /// <summary>A negative limit means none, leaving int.MaxValue.</summary>
    public static int RemainingUnderLimit(int used, int limit)
        => limit < 0 ? int.MaxValue : Math.Max(0, limit - used);

    public static bool CanReroll(int count, int remaining, int available)
        => count > 0 && remaining > 0 && available > 0;

    /// <summary>
    /// A roll in 0..1 from the run's seed and the rerolls used, the same on every machine
    /// (FNV-1a over the text, not string.GetHashCode).
    /// </summary>
    public static double UpgradeRoll(string seed, int used)
    {
        uint hash = 2166136261;
        foreach (char c in (seed ?? string.Empty) + "#" + used)
            hash = (hash ^ c) * 16777619;
        return hash / 4294967296.0;
    }

    /// <summary>A common chest rolls rare below rareChance, a rare one boss below bossChance.</summary>
    public static ChestTier ChestRerollTier(ChestTier tier, double roll, double rareChance, double bossChance)
        => tier == ChestTier.Common && roll < rareChance ? ChestTier.Rare
            : tier == ChestTier.Rare && roll < bossChance ? ChestTier.Boss
            : tier;

    /// <summary>The rolled tier, or the chest's own when the rolled one has nothing left.</summary>
    public static ChestTier AvailableTier(ChestTier own, ChestTier rolled, int rolledAvailable)
        => rolledAvailable > 0 ? rolled : own;

    public static bool DebouncePassed(double now, double last) => now - last >= DebounceSeconds;

    /// <summary>The first common slot, else the first rare one, else -1.</summary>
    public static int DieSlot(IList<ShopSlotKind> kinds)
    {
        int common = kinds.IndexOf(ShopSlotKind.Common);
        return common >= 0 ? common : kinds.IndexOf(ShopSlotKind.Rare);
    }

    /// <summary>The base cost times the shop's multiplier when above 0, doubled by Wand of Greed.</summary>
    public static int ShopRerollCost(int baseCost, int multiplier, bool wandOfGreed)
        => (multiplier > 0 ? baseCost * multiplier : baseCost) * (wandOfGreed ? 2 : 1);
}
