/*
 * Checks the pure rule helpers one area at a time, with direct inputs and hand-computed results:
 * penalties, screen limits, the do-not-offer list, mixed slots, chest tiers, shop pricing, the
 * counter and its snapshots, shortcuts, and delegate cleanup. Nothing here loads the game;
 * RelicScreenInstance is the only stateful object, and its test depends on the order of Enter
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PeglinRelicRerolls.Core;
using Xunit;

namespace PeglinRelicRerolls.Tests;

/// <summary>The rules in PeglinRelicRerolls.Core that the jobs rest on, by area.</summary>
public class RuleTests
{
    [Fact]
    public void PenaltyLevelsSkipBadEntriesAndTakeRerollsForEachLevelReachedNeverBelowZero()
    {
        // Entries are trimmed, and the non-number and the empty entry are skipped rather than
        // failing the whole list.
        int[] levels = RerollRules.ParsePenaltyLevels(" 5, x,10,,15 ");
        Assert.Equal(new[] { 5, 10, 15 }, levels);
        // From a start of 5 at 1 a level: level 4 reaches none (5), level 10 reaches 5 and 10 (3).
        // At 2 a level, level 20 reaches all three, and 5 - 6 clamps to 0.
        Assert.Equal(5, RerollRules.StartingCount(5, 1, levels, 4));
        Assert.Equal(3, RerollRules.StartingCount(5, 1, levels, 10));
        Assert.Equal(0, RerollRules.StartingCount(5, 2, levels, 20));
        // True only on a listed level with a nonzero penalty: 11 is not listed, and a penalty of 0
        // never counts.
        Assert.True(RerollRules.IsPenaltyLevel(1, levels, 10));
        Assert.False(RerollRules.IsPenaltyLevel(1, levels, 11));
        Assert.False(RerollRules.IsPenaltyLevel(0, levels, 10));
    }

    [Fact]
    public void TheBossLimitCountsOnBossRewardsOnlyAndAnotherModsLimitReplacesItOnAnyScreen()
    {
        // Only boss screens use the boss limit, so 1 used of 1 leaves 0 there, while other screens
        // are unlimited. A boss limit of -1 also lifts it. The other mod's limit applies on any
        // screen (2 - 1 = 1), and its -1 overrides the boss limit.
        Assert.Equal(0, RerollRules.RemainingOnScreen(true, 1, 1, null));
        Assert.Equal(int.MaxValue, RerollRules.RemainingOnScreen(false, 9, 1, null));
        Assert.Equal(int.MaxValue, RerollRules.RemainingOnScreen(true, 9, -1, null));
        Assert.Equal(1, RerollRules.RemainingOnScreen(false, 1, 1, 2));
        Assert.Equal(int.MaxValue, RerollRules.RemainingOnScreen(true, 5, 1, -1));
        // Using more than the limit gives 0, not a negative.
        Assert.Equal(0, RerollRules.RemainingUnderLimit(5, 3));
        // Each of the three inputs must be positive.
        Assert.True(RerollRules.CanReroll(1, 1, 1));
        Assert.False(RerollRules.CanReroll(0, 1, 1));
        Assert.False(RerollRules.CanReroll(1, 0, 1));
        Assert.False(RerollRules.CanReroll(1, 1, 0));
    }

    [Fact]
    public void TheDoNotOfferListRecyclesOnlyWhenNothingUnseenIsLeftButSomethingIsOffScreen()
    {
        // Unseen relics are offered first; with none unseen, all 5 off screen become available.
        Assert.Equal(2, RerollRules.AvailableToReroll(2, 5));
        Assert.Equal(5, RerollRules.AvailableToReroll(0, 5));
        // Recycle only when nothing unseen is left and something is off screen.
        Assert.True(RerollRules.ShouldRecycleSeen(0, 5));
        Assert.False(RerollRules.ShouldRecycleSeen(1, 5));
        Assert.False(RerollRules.ShouldRecycleSeen(0, 0));
        // The sum saturates instead of wrapping.
        Assert.Equal(int.MaxValue, RerollRules.SafeSum(new[] { int.MaxValue, int.MaxValue }));

        // Re-entering the same key keeps the seen list, and null entries are never recorded.
        var screen = new RelicScreenInstance<string>();
        screen.Enter(new ScreenKey("canvas", 3, false));
        screen.MarkSeen(new[] { "a", "b", null });
        screen.RecordReroll();
        screen.Enter(new ScreenKey("canvas", 3, false));
        Assert.Equal(new[] { "a", "b" }, screen.Seen);
        Assert.False(screen.OffersSomethingNew(new[] { "b" }));
        Assert.True(screen.OffersSomethingNew(new[] { "b", "c" }));
        // Recycling keeps only the relics passed in, here the one still on screen.
        screen.RecycleSeen(new[] { "b" });
        Assert.Equal(new[] { "b" }, screen.Seen);
        // A different key clears both the seen list and the reroll count.
        screen.Enter(new ScreenKey("canvas", 3, true));
        Assert.Empty(screen.Seen);
        Assert.Equal(0, screen.RerollsUsed);
    }

    [Fact]
    public void MixedSlotsGroupByRarityAndTheirDrawsGoBackInSlotOrder()
    {
        // Slots without a rarity, and slots past the given ones, take the default 3.
        int[] kinds = RerollRules.SlotKinds(new int?[] { 3, null, 2 }, 4, 3);
        Assert.Equal(new[] { 3, 3, 2, 3 }, kinds);
        // Groups follow first appearance, each with its slot count.
        Assert.Equal(new[] { new KeyValuePair<int, int>(3, 3), new KeyValuePair<int, int>(2, 1) }, RerollRules.GroupSlots(kinds));
        var drawn = new Dictionary<int, IList<string>> { [3] = new[] { "a", "b" }, [2] = new[] { "c" } };
        // Each kind's draws are handed out in slot order, so kinds 3,2,3 give a, c, b.
        Assert.Equal(new[] { "a", "b", "c" }, RerollRules.InSlotOrder(kinds, drawn));
        Assert.Equal(new[] { "a", "c", "b" }, RerollRules.InSlotOrder(new[] { 3, 2, 3 }, drawn));
    }

    [Fact]
    public void AChestRollsUpOneTierBelowItsChanceFallsBackWhenThatTierIsEmptyAndRollsTheSameEverywhere()
    {
        // Common moves up to rare when the roll is below the rare chance (0.1 < 0.15) and stays
        // common at 0.2.
        Assert.Equal(ChestTier.Rare, RerollRules.ChestRerollTier(ChestTier.Common, 0.1, 0.15, 0.5));
        Assert.Equal(ChestTier.Common, RerollRules.ChestRerollTier(ChestTier.Common, 0.2, 0.15, 0.5));
        // A rare chest checks only the boss chance: 0.0005 < 0.001 gives boss, while 0.1 stays
        // rare even with a rare chance of 1. Boss stays boss.
        Assert.Equal(ChestTier.Boss, RerollRules.ChestRerollTier(ChestTier.Rare, 0.0005, 0.0, 0.001));
        Assert.Equal(ChestTier.Rare, RerollRules.ChestRerollTier(ChestTier.Rare, 0.1, 1.0, 0.001));
        Assert.Equal(ChestTier.Boss, RerollRules.ChestRerollTier(ChestTier.Boss, 0.0, 1.0, 1.0));
        // With no relics in the target tier, the chest falls back to its own tier.
        Assert.Equal(ChestTier.Common, RerollRules.AvailableTier(ChestTier.Common, ChestTier.Rare, 0));
        Assert.Equal(ChestTier.Rare, RerollRules.AvailableTier(ChestTier.Common, ChestTier.Rare, 1));
        // The roll is fixed by seed and index, so this exact value must match on every platform,
        // and a different index gives a different roll.
        double roll = RerollRules.UpgradeRoll("seed", 0);
        Assert.InRange(roll, 0.0, 0.999999);
        Assert.Equal(0.9202, roll, 4);
        Assert.NotEqual(roll, RerollRules.UpgradeRoll("seed", 1));
    }

    [Fact]
    public void TheDieTakesTheFirstCommonSlotElseTheFirstRareAndIsPricedByMultiplierAndGreed()
    {
        // The first common slot is index 2. With no common slot the first rare slot (1) is taken,
        // and with neither the result is -1.
        Assert.Equal(2, RerollRules.DieSlot(new[] { ShopSlotKind.Other, ShopSlotKind.Rare, ShopSlotKind.Common, ShopSlotKind.Common }));
        Assert.Equal(1, RerollRules.DieSlot(new[] { ShopSlotKind.ShopOnly, ShopSlotKind.Rare }));
        Assert.Equal(-1, RerollRules.DieSlot(new[] { ShopSlotKind.Boss, ShopSlotKind.ShopOnly }));
        // 20 times 3 gives 60; a multiplier of 0 with greed gives 40.
        Assert.Equal(60, RerollRules.ShopRerollCost(20, 3, false));
        Assert.Equal(40, RerollRules.ShopRerollCost(20, 0, true));
    }

    [Fact]
    public void TheCountNeverGoesBelowZeroAndASnapshotCountsOnlyForItsOwnSeed()
    {
        var counter = new RerollCounter();
        counter.Reset(1);
        // Spending at 0 fails, and the count never drops below zero: a refund to 1 adjusted by -5
        // stops at 0.
        Assert.True(counter.TrySpend());
        Assert.False(counter.TrySpend());
        counter.Refund();
        counter.Adjust(-5);
        Assert.Equal(0, counter.Count);

        counter.Reset(4);
        counter.TrySpend();
        // After a reset to 4 and one spend, the snapshot round-trips as count 3 with 1 used.
        string text = counter.Snapshot("s1").Serialize();
        Assert.True(RerollSnapshot.TryParse(text, out var saved));
        Assert.Equal(("s1", 3, 1), (saved.Seed, saved.Count, saved.Used));
        // A count that is not a number makes parsing fail.
        Assert.False(RerollSnapshot.TryParse("count=x\nseed=s1", out _));
        // The count is restored only for the same seed; another seed, or no text, gives the
        // starting 5 with 0 used.
        Assert.Equal(3, RerollSnapshot.ResolveOnContinue(text, "s1", 5).Count);
        var other = RerollSnapshot.ResolveOnContinue(text, "s2", 5);
        Assert.Equal((5, 0), (other.Count, other.Used));
        Assert.Equal(5, RerollSnapshot.ResolveOnContinue(null, "s1", 5).Count);

        Assert.Equal("PeglinRelicRerolls.state", StateSlots.FileName(StateSlots.DefaultSlot));
        Assert.Equal("PeglinRelicRerolls.second.state", StateSlots.FileName("second"));
        // The legacy file is read only when it exists and the slot has no file of its own.
        Assert.True(StateSlots.ReadLegacyFile(true, false));
        Assert.False(StateSlots.ReadLegacyFile(true, true));
        Assert.False(StateSlots.ReadLegacyFile(false, false));
    }

    [Fact]
    public void AShortcutNeedsItsKeyDownAndEveryModifierHeldAndHandlersAreDroppedByTarget()
    {
        var held = new HashSet<int> { 1, 2 };
        // Key 1 is down and modifier 2 is held, so this is true; an unheld modifier 3 makes it
        // false.
        Assert.True(ShortcutRules.IsDown(1, new[] { 2 }, held.Contains, held.Contains));
        Assert.False(ShortcutRules.IsDown(1, new[] { 3 }, held.Contains, held.Contains));
        // Key 0 never fires, even when every query returns true.
        Assert.False(ShortcutRules.IsDown(0, new int[0], _ => true, _ => true));

        var item = new List<string>();
        var other = new List<string>();
        Action<string> handlers = item.Add;
        handlers += other.Add;
        // Only the handler whose target is item is dropped, so the call reaches other alone.
        DelegateCleanup.RemoveTarget(handlers, item)!("x");
        Assert.Equal(new[] { "x" }, other);
        Assert.Empty(item);
        // Dropping the only handler leaves null.
        Assert.Null(DelegateCleanup.RemoveTarget((Action<string>)item.Add, item));
    }
}
