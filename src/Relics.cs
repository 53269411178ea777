using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Relics;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PeglinRelicRerolls;

/// <summary>
///     Reads the game's relic pools and draws relics for rerolls. Every roll comes
///     off the game's own shuffled relic queue. Shop relics are counted for
///     ownership and never handed out.
/// </summary>
internal static class RelicPool
{
    public static int CountAvailable(RelicManager relicManager, RelicRarity rarity,
        IEnumerable<Relic> exclude)
    {
        // Without the game's members, the pool is treated as unlimited, so a reroll is never
        // disabled for being exhausted. The draw itself can still come up empty and be refunded.
        if (relicManager == null || PossibleRelicsOfRarity == null || IsRelicValid == null)
            return int.MaxValue;
        try
        {
            // Only the regular list is counted here, never the include-all one.
            var possible = (System.Collections.IEnumerable)PossibleRelicsOfRarity.Invoke(
                relicManager, new object[] { rarity, false });
            var excluded = Exclusions(relicManager, exclude);
            var count = 0;
            foreach (var entry in possible)
                if ((bool)IsRelicValid.Invoke(relicManager,
                        new[] { entry, rarity, excluded, false }))
                    count++;
            return count;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Couldn't count {rarity} relics: {e.Message}");
            return int.MaxValue;
        }
    }

    /// <summary>
    ///     Draws relics of one rarity straight off the shuffled queue of every relic
    ///     available in the run, passed through the game's seeded-offer check with
    ///     the exclusions. The consolation prize and repeats are dropped.
    /// </summary>
    public static Relic[] Draw(RelicManager relicManager, RelicRarity rarity, int count,
        IEnumerable<Relic> exclude)
    {
        // The result can be shorter than count, because nulls, the consolation prize and repeats
        // are dropped after the draw. Callers must handle fewer relics than slots.
        var drawn = relicManager.GetMultipleRelicsOffOfQueue(count, rarity, false);
        // There is one rarity per drawn relic, parallel to the drawn array. For example, count 3
        // gives three copies of the same rarity.
        var rarities = Enumerable.Repeat(rarity, count).ToArray();
        return relicManager
            .CheckAndUpdateSeededRelicOffers(drawn, rarities, Exclusions(relicManager, exclude).ToArray(), false, false)
            .Where(relic => relic != null && relic != relicManager.consolationPrize)
            .Distinct()
            .ToArray();
    }

    /// <summary>
    /// Shop relics that are not excluded, not owned and allowed by another mod's filter, each
    /// listed once.
    /// </summary>
    public static List<Relic> AvailableShopOnly(RelicManager relicManager,
        IEnumerable<Relic> exclude)
    {
        var excluded = new HashSet<Relic>(exclude.Where(relic => relic != null));
        return (relicManager.ShopRelicPool ?? new List<Relic>())
            .Where(relic => relic != null
                            && !excluded.Contains(relic)
                            && !Owns(relicManager, relic)
                            && RelicRerollsApi.RelicAllowed(relic))
            .Distinct()
            .ToList();
    }

    /// <summary>
    ///     Draws shop-only relics off the game's queue, at most once per pool entry,
    ///     until one comes up that isn't excluded and is allowed.
    /// </summary>
    public static Relic? DrawShopOnly(RelicManager relicManager, IEnumerable<Relic> exclude)
    {
        var excluded = new HashSet<Relic>(exclude.Where(relic => relic != null));
        // The loop is bounded by the pool size, so a queue that keeps returning excluded relics
        // can't spin forever. A null or empty pool returns null without drawing.
        var poolCount = relicManager.ShopRelicPool?.Count ?? 0;
        for (var i = 0; i < poolCount; i++)
        {
            var relic = relicManager.GetShopOnlyRelicOffOfQueue();
            if (relic != null && !excluded.Contains(relic) && RelicRerollsApi.RelicAllowed(relic))
                return relic;
        }
        return null;
    }

    /// <summary>
    ///     The rarity a relic is listed under by the game, falling back to its global
    ///     rarity for relics that aren't listed anywhere.
    /// </summary>
    public static RelicRarity RarityOf(RelicManager? relicManager, Relic? relic)
        => ListedRarityOf(relicManager, relic) ?? (relic != null ? relic.globalRarity : default(RelicRarity));

    /// <summary>
    ///     The rarity a relic is listed under for the selected class, or null for a
    ///     relic in no list. Both the regular and the include-all lists are searched.
    /// </summary>
    public static RelicRarity? ListedRarityOf(RelicManager? relicManager, Relic? relic)
    {
        if (relicManager == null || relic == null || PossibleRelicsOfRarity == null)
            return null;

        var selectedClass = Traverse.Create(relicManager).Field("_selectedClass").GetValue();
        // Regular lists are searched before include-all lists, and common, rare, boss in that
        // order. The first list holding the relic decides, so a relic listed twice takes its
        // earliest listing.
        foreach (var includeAll in new[] { false, true })
        foreach (var rarity in KnownRarities)
        {
            var possible = PossibleRelicsOfRarity.Invoke(
                relicManager, new object[] { rarity, includeAll }) as System.Collections.IEnumerable;
            if (possible == null) continue;

            foreach (var entry in possible)
            {
                var pool = Traverse.Create(entry);
                if (pool.Field("relic").GetValue<Relic>() != relic) continue;

                var rarities = pool.Field("classRarities").GetValue() as System.Collections.IDictionary;
                // A class-specific rarity for the selected class wins over the list the relic was
                // found in. For example, a relic found in the common list but mapped to rare for
                // this class counts as rare.
                return rarities != null && selectedClass != null && rarities.Contains(selectedClass)
                    ? (RelicRarity)rarities[selectedClass]
                    : rarity;
            }
        }
        return null;
    }

    /// <summary>
    ///     Relics a reroll must not offer: the given ones, every shop relic the game
    ///     knows about, and the relics another mod's filter has switched off.
    /// </summary>
    public static List<Relic> Exclusions(RelicManager relicManager, IEnumerable<Relic> relics)
    {
        // The result keeps the given relics first, then shop relics, then filtered ones, each
        // added only once.
        var excluded = relics.Where(relic => relic != null).ToList();
        excluded.AddRange(ShopRelics(relicManager).Where(relic => !excluded.Contains(relic)));
        if (RelicRerollsApi.HasRelicFilter)
            excluded.AddRange(FilteredOut(relicManager).Where(relic => !excluded.Contains(relic)));
        return excluded;
    }

    /// <summary>
    ///     The relics another mod's filter has switched off, so a reroll can't hand
    ///     them out.
    /// </summary>
    private static IEnumerable<Relic> FilteredOut(RelicManager relicManager)
    {
        var filtered = new HashSet<Relic>();
        // Without the game's member, no relic is treated as filtered out.
        if (PossibleRelicsOfRarity == null)
            return filtered;
        try
        {
            foreach (var includeAll in new[] { false, true })
            foreach (var rarity in KnownRarities)
            {
                var possible = PossibleRelicsOfRarity.Invoke(
                    relicManager, new object[] { rarity, includeAll }) as System.Collections.IEnumerable;
                if (possible == null) continue;

                foreach (var entry in possible)
                {
                    var relic = Traverse.Create(entry).Field("relic").GetValue<Relic>();
                    if (relic != null && !filtered.Contains(relic) && !RelicRerollsApi.RelicAllowed(relic))
                        filtered.Add(relic);
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Couldn't apply another mod's relic filter: " + e.Message);
        }
        return filtered;
    }

    /// <summary>
    ///     Whether a rarity is one of the relic rarities a reroll can draw.
    /// </summary>
    public static bool IsRerollable(RelicRarity rarity)
        => Array.IndexOf(KnownRarities, rarity) >= 0;

    // Every shop relic, including the shop relic overrides of the class loadouts.
    public static IEnumerable<Relic> ShopRelics(RelicManager relicManager)
    {
        var result = new HashSet<Relic>();
        if (relicManager.ShopRelicPool != null)
            result.UnionWith(relicManager.ShopRelicPool.Where(relic => relic != null));

        // If the loadouts can't be read, only ShopRelicPool counts as shop relics.
        if (Traverse.Create(relicManager).Field("_classLoadouts").GetValue() is
            System.Collections.IEnumerable classLoadouts)
            foreach (var entry in classLoadouts)
            {
                var overrides = Traverse.Create(entry).Field("Loadout").Field("ShopRelicOverrides")
                    .Field("relics").GetValue<List<Relic>>();
                if (overrides != null)
                    result.UnionWith(overrides.Where(relic => relic != null));
            }
        return result;
    }

    /// <summary>
    /// Falls back to the asset name when the English name is null or empty.
    /// </summary>
    public static string DisplayName(Relic? relic)
        => relic == null
            ? "(none)"
            : !string.IsNullOrEmpty(relic.englishDisplayName) ? relic.englishDisplayName : relic.name;

    /// <summary>
    /// Ownership is keyed by the relic's effect in _ownedRelics. If that field can't be read as a
    /// dictionary, nothing counts as owned.
    /// </summary>
    private static bool Owns(RelicManager relicManager, Relic relic)
        => Traverse.Create(relicManager).Field("_ownedRelics").GetValue() is System.Collections.IDictionary owned
           && owned.Contains(relic.effect);

    /// <summary>
    ///     Non-public RelicManager members, looked up by name, so a rename or a
    ///     missing member falls back to a safe default instead of failing outright.
    /// </summary>
    private static readonly MethodInfo? PossibleRelicsOfRarity = AccessTools.Method(
        typeof(RelicManager), "GetAllPosibleRelicsOfRarityList");

    private static readonly MethodInfo? IsRelicValid = AccessTools.Method(
        typeof(RelicManager), "CheckIfRelicValid");

    /// <summary>
    /// This order is the search order in ListedRarityOf and FilteredOut.
    /// </summary>
    private static readonly RelicRarity[] KnownRarities =
        { RelicRarity.COMMON, RelicRarity.RARE, RelicRarity.BOSS };
}

/// <summary>
///     Keeps track of the open relic screen between rerolls.
/// </summary>
internal static class RelicRerollSession
{
    private static readonly Core.RelicScreenInstance<Relic> Instance = new();
    private static PeglinUI.PostBattle.BattleUpgradeCanvas? _canvas;
    private static RelicIcon[] _slots = Array.Empty<RelicIcon>();
    private static int[] _slotKinds = Array.Empty<int>();
    private static RelicRarity _baseRarity;
    private static bool _isTreasure;
    /// <summary>
    /// This count excludes every relic offered on this screen so far, while the next excludes only
    /// the icons now showing. While relics are off screen but not unseen, the two differ, and that
    /// gap is what recycling can draw from.
    /// </summary>
    private static int _unseenInScreenPool;
    private static int _notOnScreenInPool;

    // The reroll limit another mod set for this screen, if any.
    private static int? _apiLimit;

    /// <summary>
    ///     A screen, other than a chest, whose offered slots hold more than one
    ///     rarity: it rerolls per slot, each group of slots at its own rarity.
    /// </summary>
    private static bool MixedRarities
        => !_isTreasure && Core.RerollRules.GroupSlots(_slotKinds).Count > 1;

    /// <summary>
    ///     Every rarity a reroll can put a relic on for this screen: just the base
    ///     rarity, or on a mixed screen each of the offered rarities.
    /// </summary>
    private static IEnumerable<RelicRarity> ScreenRarities
        => MixedRarities
            ? Core.RerollRules.GroupSlots(_slotKinds).Keys.Select(g => (RelicRarity)g)
            : new[] { _baseRarity };

    // Boss rewards are decided on the source of the relic screen, not its rarity alone:
    // a chest that offers boss relics is not a boss reward.
    private static bool IsBossReward => !_isTreasure && _baseRarity == RelicRarity.BOSS;

    /// <summary>
    ///     Relics of the screen's rarity that haven't been offered here and aren't on
    ///     screen: what a reroll can still change into.
    /// </summary>
    private static int AvailableInScreenPool
        => Core.RerollRules.AvailableToReroll(_unseenInScreenPool, _notOnScreenInPool);

    /// <summary>
    ///     How many rerolls this screen still allows, from the boss reroll setting,
    ///     the rerolls used here and another mod's limit.
    /// </summary>
    public static int RemainingOnScreen
        => Core.RerollRules.RemainingOnScreen(IsBossReward, Instance.RerollsUsed,
            Plugin.BossRerollLimit.Value, _apiLimit);

    /// <summary>
    /// This needs a reroll in stock, allowance left on this screen and something left to draw, all
    /// three at once.
    /// </summary>
    public static bool CanRerollNow
        => Core.RerollRules.CanReroll(RerollState.Count, RemainingOnScreen, AvailableInScreenPool);

    /// <summary>
    ///     This screen's reroll allowance is spent.
    /// </summary>
    public static bool ScreenLimitReached => RemainingOnScreen <= 0;

    /// <summary>
    ///     No relic left that a reroll could produce.
    /// </summary>
    public static bool PoolExhausted => AvailableInScreenPool <= 0;

    /// <summary>
    ///     Why rerolling is disabled right now, or null while it isn't.
    /// </summary>
    public static string? DisabledReason
        => ScreenLimitReached
            ? _apiLimit.HasValue ? "disabled, this screen's reroll limit has been used"
              : Plugin.BossRerollLimit.Value == 0 ? "disabled for floor boss rewards"
              : "disabled, the floor boss reroll has been used"
        : PoolExhausted
            ? IsBossReward ? "disabled, no more boss relics to reroll into"
            : "disabled for this non floor boss encounter, no more relics to reroll into"
        : null;

    /// <summary>
    /// Rarity, chest flag and the other mod's limit are stored before anything else, because the
    /// slot kinds, pool counts and HUD below all read them.
    /// </summary>
    public static void Begin(PeglinUI.PostBattle.BattleUpgradeCanvas canvas, RelicRarity rarity,
        bool isTreasure)
    {
        _canvas = canvas;
        _baseRarity = rarity;
        _isTreasure = isTreasure;
        // A negative limit from another mod means unlimited. Zero switches rerolls off in
        // IsActive.
        _apiLimit = RelicRerollsApi.RelicScreenLimit(rarity, isTreasure);

        Instance.Enter(new Core.ScreenKey(canvas, (int)rarity, isTreasure));

        // Slots are captured once per screen.
        _slots = OfferedIcons();
        var relicManager = RelicManagerFor(canvas);
        _slotKinds = Core.RerollRules.SlotKinds(_slots.Select(
            icon => SlotRarity(relicManager, icon != null ? icon.relic : null)).ToArray(),
            _slots.Length, (int)rarity);

        // The opening offer is marked seen so the first reroll can't hand it back.
        Instance.MarkSeen(OfferedRelics());

        // This must come after the slot kinds are set, since ScreenRarities reads them to decide
        // between the base rarity and each group's rarity.
        RefreshPoolCounts(relicManager);
        RerollHud.Ensure();
        ModLog.Info($"Relic screen opened: rarity={rarity}, chest={isTreasure}"
            + (_apiLimit.HasValue
                ? ", limit from another mod: " + (_apiLimit.Value < 0 ? "unlimited" : _apiLimit.Value.ToString())
                : string.Empty));
        LogSeen();
    }

    /// <summary>
    ///     Counts the relics of the screen's rarities that haven't been offered here,
    ///     and those that aren't on screen, via the game's own eligibility check.
    /// </summary>
    private static void RefreshPoolCounts(RelicManager? relicManager)
    {
        // Each count can be int.MaxValue when the pool can't be read, and a plain Sum would
        // overflow on two of those.
        _unseenInScreenPool = Core.RerollRules.SafeSum(ScreenRarities.Select(
            r => RelicPool.CountAvailable(relicManager, r, Instance.Seen)));
        _notOnScreenInPool = Core.RerollRules.SafeSum(ScreenRarities.Select(
            r => RelicPool.CountAvailable(relicManager, r, OfferedRelics())));
    }

    /// <summary>
    ///     Which rarity a screen slot rerolls as: the relic's listed rarity, or null
    ///     for the consolation prize and relics not listed at a rerollable rarity.
    /// </summary>
    private static int? SlotRarity(RelicManager? relicManager, Relic? relic)
    {
        // The consolation prize slot never rerolls at a rarity of its own.
        if (relic == null || relicManager == null || relic == relicManager.consolationPrize)
            return null;
        var rarity = RelicPool.ListedRarityOf(relicManager, relic);
        return rarity.HasValue && RelicPool.IsRerollable(rarity.Value) ? (int)rarity.Value : null;
    }

    /// <summary>
    ///     A fresh offer for a mixed screen: each group of slots rerolls into its
    ///     own rarity. Relics picked for one group are not offered again in another.
    /// </summary>
    private static Relic[] DrawPerSlot(RelicManager relicManager)
    {
        var drawn = new Dictionary<int, IList<Relic>>();
        // Relics drawn for earlier groups are excluded from later ones, so two slot groups never
        // offer the same relic in one reroll.
        var picked = new List<Relic>();
        var offered = OfferedRelics();
        foreach (var group in Core.RerollRules.GroupSlots(_slotKinds))
        {
            var rarity = (RelicRarity)group.Key;
            // A rarity whose every relic has been offered here would hand out nothing:
            // draw from the relics not on screen instead, excluding this offer's own picks too.
            var exclude = Instance.Seen.Concat(picked).ToList();
            var unseen = RelicPool.CountAvailable(relicManager, rarity, exclude);
            // If every relic of this rarity has been offered here, exclusions fall back to what is
            // on screen plus this offer's picks.
            if (Core.RerollRules.ShouldRecycleSeen(
                    unseen, RelicPool.CountAvailable(relicManager, rarity, offered.Concat(picked))))
            {
                // In the recycled case, only the relics on screen and this offer's picks are kept
                // out.
                exclude = offered.Concat(picked).ToList();
                ModLog.Info($"Every {rarity} relic has been offered here: drawing {rarity} from those not on screen.");
            }

            var groupRelics = RelicPool.Draw(relicManager, rarity, group.Value, exclude);
            drawn[group.Key] = groupRelics;
            picked.AddRange(groupRelics);
        }
        // Groups were drawn separately, so the relics are put back into the screen's slot order
        // before being handed to the icons.
        return Core.RerollRules.InSlotOrder(_slotKinds, drawn).ToArray();
    }

    /// <summary>
    ///     The relic manager the canvas takes its pools from.
    /// </summary>
    private static RelicManager? RelicManagerFor(PeglinUI.PostBattle.BattleUpgradeCanvas? canvas)
        => canvas != null ? Traverse.Create(canvas).Field("_relicManager").GetValue<RelicManager>() : null;

    /// <summary>
    ///     Clears the do-not-offer list once the player has moved on.
    /// </summary>
    public static void EndInstance()
    {
        // The count is logged before Clear empties the list.
        if (Instance.Seen.Count > 0)
            ModLog.Info($"Moved on: cleared {Instance.Seen.Count} relic(s) from the do-not-offer list.");
        Instance.Clear();
    }

    private static void LogSeen()
    {
        var names = string.Join(", ", Instance.Seen.Select(RelicPool.DisplayName));
        ModLog.Info($"Do-not-offer list for this screen ({Instance.Seen.Count}): {names}");
        ModLog.Info(
            $"{_baseRarity} relics left: {_unseenInScreenPool} unseen, {_notOnScreenInPool} not on screen (shop relics excluded)");
    }

    public static bool IsActive
    {
        get
        {
            // A null or disabled canvas means no screen is open, or it has closed since Begin.
            if (_canvas == null || !_canvas.isActiveAndEnabled)
                return false;
            // Another mod has switched rerolls off for this screen.
            if (_apiLimit is 0)
                return false;
            // A blocking window is open on top of the canvas.
            if (PeglinUI.GameBlockingWindow.windowOpen)
                return false;

            var canvasTraverse = Traverse.Create(_canvas);
            if (canvasTraverse.Field("_state").GetValue<PeglinUI.PostBattle.BattleUpgradeCanvas.State>()
                != PeglinUI.PostBattle.BattleUpgradeCanvas.State.Selecting)
                return false;

            // The canvas is non-interactable while something blocks it.
            var canvasGroup = canvasTraverse.Field("_mainCanvasGroup").GetValue<CanvasGroup>();
            if (canvasGroup != null && !canvasGroup.interactable)
                return false;

            var relicPanel = canvasTraverse.Field("_relicPanel").GetValue<GameObject>();
            if (relicPanel == null || !relicPanel.activeInHierarchy)
                return false;

            // Not while an upgrade confirmation prompt is showing.
            var confirmation = canvasTraverse.Field("_upgradeConfirmationRelic")
                .GetValue<PeglinUI.PostBattle.UpgradeConfirmationRelic>();
            return confirmation == null || !confirmation.gameObject.activeInHierarchy;
        }
    }

    /// <summary>
    ///     Swaps the relics on screen for fresh ones that haven't been offered on this
    ///     screen. A mixed screen rerolls each slot at its own rarity, and a chest may
    ///     roll its rarity instead. A reroll that draws nothing new is refunded.
    /// </summary>
    public static void TryReroll()
    {
        if (!IsActive || PauseMenu.Paused) return;

        var relicManager = RelicManagerFor(_canvas);

        // Icons destroyed since the screen opened are dropped together with their slot kinds.
        if (_slots.Any(icon => icon == null))
        {
            // Slot kinds are filtered against the old slot array, so this must run before the
            // slots are compacted. Otherwise kinds would pair with the wrong icons.
            _slotKinds = _slots.Select((icon, i) => icon != null && i < _slotKinds.Length ? (int?)_slotKinds[i] : null)
                .Where(kind => kind.HasValue).Select(kind => kind!.Value).ToArray();
            _slots = _slots.Where(icon => icon != null).ToArray();
        }

        var icons = _slots;
        // TrySpend comes last, so a reroll is only spent once every other check has passed. A draw
        // that brings nothing new is refunded further down.
        if (relicManager == null || icons.Length == 0 || !CanRerollNow || !RerollState.TrySpend())
        {
            PeglinUI.UIAudioManager.InvalidSelectionSfxRequested?.Invoke();
            return;
        }

        if (Core.RerollRules.ShouldRecycleSeen(_unseenInScreenPool, _notOnScreenInPool))
        {
            Instance.RecycleSeen(OfferedRelics());
            // After recycling, the do-not-offer list holds only the relics on screen, so the
            // unseen count equals the not-on-screen count and needs no fresh count.
            _unseenInScreenPool = _notOnScreenInPool;
            ModLog.Info("Do-not-offer list was full: recycled it, keeping only the relics on screen.");
        }

        var mixed = MixedRarities;
        // Mixed screens never roll a chest rarity. Their rarity stays the base rarity, so the boss
        // celebration below can't fire for them.
        var rarity = mixed ? _baseRarity : RollRarity(relicManager);
        var newRelics = mixed ? DrawPerSlot(relicManager) : RelicPool.Draw(
            relicManager, rarity, icons.Length, Instance.Seen);
        if (!Instance.OffersSomethingNew(newRelics))
        {
            RerollState.Refund();
            PeglinUI.UIAudioManager.InvalidSelectionSfxRequested?.Invoke();
            ModLog.Info("Reroll refunded: no unseen relics left to offer.");
            return;
        }

        // Hide any open tooltip before the icons change their relic.
        RelicIcon.HideTooltip?.Invoke(false);

        for (var i = 0; i < icons.Length; i++)
        {
            // With fewer relics available than icons, the spare icons are put away rather than repeated.
            var available = i < newRelics.Length;
            // The slot's parent is toggled rather than the icon, so a slot hidden by one reroll is
            // shown again by a later one that fills it.
            icons[i].transform.parent.gameObject.SetActive(available);
            if (!available) continue;

            icons[i].SetRelic(newRelics[i]);
            // A pointer resting over the icon must not raise the new relic's tooltip at once.
            icons[i].shouldShowTooltip = false;
            RerollAnimation.FlipIn(icons[i].transform.parent, i);
        }
        RerollAnimation.PlaySound();
        KeepControllerSelectionVisible(icons);

        // The new offer is marked seen before the counts are refreshed, so the counts already
        // exclude it.
        Instance.MarkSeen(newRelics);
        Instance.RecordReroll();

        RefreshPoolCounts(relicManager);

        ModLog.Info($"Rerolled at {(mixed ? "each slot's own rarity" : rarity.ToString())}:"
                         + $"{newRelics.Length} of {icons.Length} slot(s) filled: " +
                         $"{string.Join(", ", newRelics.Select(RelicPool.DisplayName))}. " +
                         $"Rerolls left: {RerollState.Count}");
        LogSeen();

        // This reports what the icons now hold, read back from the panel rather than from the
        // draw.
        RelicRerollsApi.RerollHappened(_isTreasure ? "chest" : "relic_screen", OfferedRelics());

        // Only a chest whose base rarity is below boss can reach here with a boss rarity.
        if (rarity == RelicRarity.BOSS && _baseRarity != RelicRarity.BOSS)
        {
            ModLog.Info("Chest rerolled into a boss relic!");
            BombCelebration.Play();
        }
    }

    /// <summary>
    ///     If the controller's selection was hidden along with a swapped-out icon, it
    ///     moves to the first icon's slot.
    /// </summary>
    private static void KeepControllerSelectionVisible(RelicIcon[] icons)
    {
        var eventSystem = EventSystem.current;
        var selected = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
        // This only acts when the selected object has been hidden, for example along with a spare
        // slot put away above.
        if (selected == null || selected.activeInHierarchy || icons.Length == 0)
            return;
        eventSystem.SetSelectedGameObject(icons[0].transform.parent.gameObject);
    }

    /// <summary>
    ///     The relic icons on the canvas's relic panel.
    /// </summary>
    private static RelicIcon[] OfferedIcons()
    {
        var relicPanel = _canvas != null
            ? Traverse.Create(_canvas).Field("_relicPanel").GetValue<GameObject>()
            : null;
        return relicPanel != null ? relicPanel.GetComponentsInChildren<RelicIcon>() : Array.Empty<RelicIcon>();
    }

    private static Relic[] OfferedRelics()
        => OfferedIcons().Select(icon => icon.relic).Where(relic => relic != null).ToArray();

    private static RelicRarity RollRarity(RelicManager? relicManager)
    {
        // Only chests below boss tier roll their rarity.
        var tier = ToTier(_baseRarity);
        // Non-chest screens, rarities outside the known ones and boss chests all keep their base
        // rarity.
        if (!_isTreasure || tier == null || tier == Core.ChestTier.Boss)
            return _baseRarity;

        // Seeded by the run and counted per use.
        var roll = Core.RerollRules.UpgradeRoll(StaticGameData.currentSeed, RerollState.Used);
        var baseTier = tier.GetValueOrDefault();
        var chest = Core.RerollRules.ChestRerollTier(
            baseTier, roll, Plugin.ChestRareUpgradeChance.Value, Plugin.ChestBossUpgradeChance.Value);

        // A rolled tier with nothing left to draw falls back to what's left.
        var upgradedPool = chest == baseTier ? _unseenInScreenPool : RelicPool.CountAvailable(relicManager, ToRarity(chest), Instance.Seen);
        return ToRarity(Core.RerollRules.AvailableTier(baseTier, chest, upgradedPool));
    }

    private static Core.ChestTier? ToTier(RelicRarity rarity) => rarity switch
    {
        RelicRarity.COMMON => Core.ChestTier.Common,
        RelicRarity.RARE => Core.ChestTier.Rare,
        RelicRarity.BOSS => Core.ChestTier.Boss,
        _ => null
    };

    private static RelicRarity ToRarity(Core.ChestTier tier) => tier switch
    {
        Core.ChestTier.Common => RelicRarity.COMMON,
        Core.ChestTier.Rare => RelicRarity.RARE,
        Core.ChestTier.Boss => RelicRarity.BOSS,
        _ => throw new ArgumentOutOfRangeException(nameof(tier), tier, "Unknown chest tier.")
    };
}
