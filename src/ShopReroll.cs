/*
 * Sells a reroll die in the shop and lets the player reroll the shop's unbought relics. When the
 * shop sets up its relic offer, the postfix may swap one slot's relic for a PurchasableReroll,
 * then always calls ShopRerollSession.Begin, which records the shop and the relics already shown
 * in the static session state that Refresh, IsActive and TryReroll read. Begin must run before the
 * rest of the session is useful, since _shop stays null until then and IsActive is false. Each
 * reroll draws from the relic pools while excluding relics already seen, so new relics are
 * offered. Purchases refresh that state, and clicking the die buys it straight away.
 */
using System.Collections.Generic;
using System.Linq;
using Battle;
using HarmonyLib;
using PeglinRelicRerolls.Core;
using PeglinUI;
using Relics;
using Scenarios.Shop;
using UnityEngine;

namespace PeglinRelicRerolls;

/// <summary>
/// The reroll die sold in the shop; buying it adds one reroll to the bag.
/// </summary>
internal class PurchasableReroll : IPurchasableItem
{
    /// <summary>
    /// Set once in the constructor from the price PlaceDie computes; GetCost returns it unchanged.
    /// </summary>
    private readonly int _cost;

    public PurchasableReroll(int cost)
    {
        _cost = cost;
    }

    /// <summary>
    /// Adds exactly one reroll to RerollState; the die carries no relic, so ShopRelics never lists
    /// it.
    /// </summary>
    public void PurchaseItem()
    {
        RerollState.Add(1);
        ModLog.Info(string.Format("Bought a reroll. Rerolls: {0}", RerollState.Count));
    }

    public Sprite GetPurchasableImage()
    {
        return DieSprite.Get();
    }

    public Vector3 GetSpriteLocalScale()
    {
        return Vector3.one;
    }

    public Color GetSpriteColor()
    {
        return Color.white;
    }

    public int GetCost()
    {
        return _cost;
    }

    /// <summary>
    /// Shows the fake reroll relic through the game's relic tooltip, where the Tooltip.Initialize
    /// prefix swaps in the die's title and description.
    /// </summary>
    public void ShowTooltip(Vector3 position, Vector3 offset, bool followMousePosition = false)
    {
        TooltipManager.Instance.ShowTooltipRelic(RerollTooltip.Relic, position, offset, followMousePosition);
    }

    public bool GetUnlocked()
    {
        return true;
    }
}

/// <summary>
/// Rerolling the unbought relics of the open shop. Relics already offered in this shop go on a
/// do-not-offer list so a reroll always brings new ones.
/// </summary>
internal static class ShopRerollSession
{
    /// <summary>
    /// Holds this shop's do-not-offer list (Seen) and the rerolls used here, which RemainingInShop
    /// checks against the configured limit.
    /// </summary>
    private static readonly RelicScreenInstance<Relic> Instance = new RelicScreenInstance<Relic>();

    /// <summary>
    /// Null until Begin runs; IsActive and Refresh bail out while it is null.
    /// </summary>
    private static ShopManager _shop;

    /// <summary>
    /// Starts true and is overwritten by each Begin call with the API's shop permission.
    /// </summary>
    private static bool _allowedByApi = true;

    /// <summary>
    /// Cached by Refresh so that CanRerollNow and DisabledReason do not rescan the relic pools each
    /// time they are read.
    /// </summary>
    private static bool _anySlotCanChange;

    private static bool _hasUnboughtRelics;

    /// <summary>
    /// Marks every unbought relic on the shelf as seen, plus the relic the die displaced, so a
    /// reroll cannot bring those back while the list lasts.
    /// </summary>
    public static void Begin(ShopManager shop, Relic removedForDie, bool allowedByApi)
    {
        _shop = shop;
        _allowedByApi = allowedByApi;
        Instance.Enter(shop);
        Instance.MarkSeen(ShopRelics().Select(slot => slot.Relic));
        if (removedForDie != null)
        {
            Instance.MarkSeen(new[] { removedForDie });
        }

        Refresh();
        ModLog.Info(string.Format("Shop opened: {0} relic(s) can be rerolled.", ShopRelics().Count));
    }

    public static bool IsActive
    {
        get
        {
            // Any of these blocks rerolling: the config switch, the API, no shop yet, a closed
            // shop, the pause menu or a blocking window.
            if (!Plugin.EnableShopRelicReroll.Value || !_allowedByApi || _shop == null || !ShopManager.isOpen
                || PauseMenu.Paused || GameBlockingWindow.windowOpen)
            {
                return false;
            }

            var shop = Traverse.Create(_shop);
            // An open relic or orb upgrade confirmation counts as busy, as do a closed store and
            // an open inventory.
            bool confirming = (_shop.upgradeConfirmationRelic != null && _shop.upgradeConfirmationRelic.gameObject.activeInHierarchy)
                || (_shop.upgradeConfirmationOrbInspect != null && _shop.upgradeConfirmationOrbInspect.gameObject.activeInHierarchy);
            return !shop.Field("_storeClosed").GetValue<bool>() && !confirming && !shop.Field("inventoryOpen").GetValue<bool>();
        }
    }

    public static int RemainingInShop => RerollRules.RemainingUnderLimit(Instance.RerollsUsed, Plugin.ShopRerollLimit.Value);

    /// <summary>
    /// Needs a reroll in the bag, a reroll left under this shop's limit, and at least one slot that
    /// Refresh found able to change.
    /// </summary>
    public static bool CanRerollNow => RerollState.Count > 0 && RemainingInShop > 0 && _anySlotCanChange;

    public static string DisabledReason
    {
        get
        {
            // Checks run in this order and the first match wins; a limit of 0 is reported as
            // rerolls disabled in shops, and null means nothing is blocking.
            if (RemainingInShop <= 0)
            {
                if (Plugin.ShopRerollLimit.Value != 0)
                {
                    return string.Format("disabled, this shop's {0} rerolls have been used", Plugin.ShopRerollLimit.Value);
                }

                return "disabled in shops";
            }

            if (!_hasUnboughtRelics)
            {
                return "no relics left in this shop to reroll";
            }

            if (!_anySlotCanChange)
            {
                return "disabled, no more relics to reroll into";
            }

            return null;
        }
    }

    /// <summary>
    /// Recomputes both cached flags from the current unbought slots; with no shop or no slots, both
    /// stay false.
    /// </summary>
    public static void Refresh()
    {
        var slots = ShopRelics();
        _hasUnboughtRelics = slots.Count > 0;
        _anySlotCanChange = false;
        if (_shop == null || slots.Count == 0)
        {
            return;
        }

        var relicManager = _shop.relicManager;
        var offered = slots.Select(slot => slot.Relic).ToArray();
        foreach (var group in slots.GroupBy(slot => slot.ShopOnly))
        {
            if (group.Key)
            {
                // Shop-only slots are checked only against relics on the shelf, not against Seen,
                // because TryReroll recycles Seen when it runs out.
                _anySlotCanChange |= RelicPool.AvailableShopOnly(relicManager, offered).Count > 0;
            }
            else
            {
                foreach (var rarity in group.Select(slot => slot.Rarity).Distinct().Where(RelicPool.IsRerollable))
                {
                    // Both counts are passed because Seen may be recycled down to the shelf;
                    // RerollRules.AvailableToReroll decides how they combine.
                    int notSeen = RelicPool.CountAvailable(relicManager, rarity, Instance.Seen);
                    int notOffered = RelicPool.CountAvailable(relicManager, rarity, offered);
                    _anySlotCanChange |= RerollRules.AvailableToReroll(notSeen, notOffered) > 0;
                }
            }
        }
    }

    public static void TryReroll()
    {
        // TrySpend takes the reroll before anything is drawn; it is handed back by Refund if no
        // slot changes.
        if (!IsActive || !CanRerollNow || !RerollState.TrySpend())
        {
            UIAudioManager.InvalidSelectionSfxRequested?.Invoke();
            return;
        }

        var relicManager = _shop.relicManager;
        var slots = ShopRelics();
        var offered = slots.Select(slot => slot.Relic).ToArray();
        // If no slot could draw anything outside Seen, Seen is recycled to just the relics now
        // offered, so earlier relics can return rather than the reroll failing.
        if (!slots.Any(slot => slot.ShopOnly
                ? RelicPool.AvailableShopOnly(relicManager, Instance.Seen).Count > 0
                : RelicPool.IsRerollable(slot.Rarity) && RelicPool.CountAvailable(relicManager, slot.Rarity, Instance.Seen) > 0))
        {
            Instance.RecycleSeen(offered);
            ModLog.Info("Shop do-not-offer list was full: recycled it, keeping only the relics on the shelf.");
        }

        // Relics drawn so far in this reroll; excluding them keeps two slots of the same rarity
        // from getting the same relic.
        var drawn = new List<Relic>();
        int changed = 0;
        TooltipManager.Instance?.HideTooltip();
        foreach (var slot in slots)
        {
            if (!slot.ShopOnly && !RelicPool.IsRerollable(slot.Rarity))
            {
                ModLog.Info(string.Format("Shop reroll skipped {0}: unknown rarity {1}.", RelicPool.DisplayName(slot.Relic), slot.Rarity));
                continue;
            }

            // offered is the shelf as it was before this reroll, so no slot can draw a relic that
            // was on display when the reroll began.
            var exclude = Instance.Seen.Concat(offered).Concat(drawn);
            var relic = slot.ShopOnly
                ? RelicPool.DrawShopOnly(relicManager, exclude)
                : RelicPool.Draw(relicManager, slot.Rarity, 1, exclude).FirstOrDefault();
            // A null draw means that pool is exhausted under the exclusions, and this slot keeps
            // its relic.
            if (relic == null)
            {
                continue;
            }

            ReplaceRelic(slot, relic);
            // changed is the number of slots already replaced in this reroll; the item image is
            // animated when there is one, otherwise the whole item.
            RerollAnimation.FlipIn(slot.ShopItem.itemImage != null ? slot.ShopItem.itemImage.transform : slot.ShopItem.transform, changed);
            drawn.Add(relic);
            changed++;
        }

        // Nothing changed, so the spent reroll is returned, the reroll is not counted against the
        // shop limit, and no sound plays.
        if (changed == 0)
        {
            RerollState.Refund();
            UIAudioManager.InvalidSelectionSfxRequested?.Invoke();
            ModLog.Info("Shop reroll refunded: no new relics to offer.");
            Refresh();
            return;
        }

        RerollAnimation.PlaySound();
        // Only relics actually placed join Seen, and RecordReroll is what counts against this
        // shop's limit.
        Instance.MarkSeen(drawn);
        Instance.RecordReroll();
        Refresh();
        ModLog.Info(string.Format("Shop reroll: {0} of {1} relic(s) changed: {2}. ", changed, slots.Count, string.Join(", ", drawn.Select(RelicPool.DisplayName)))
            + string.Format("Rerolls left: {0}, shop rerolls left here: {1}", RerollState.Count, RemainingInShop == int.MaxValue ? "unlimited" : RemainingInShop.ToString()));
        ModLog.Info(string.Format("Shop do-not-offer list ({0}): {1}", Instance.Seen.Count, string.Join(", ", Instance.Seen.Select(RelicPool.DisplayName))));
        // The shelf is read again here, so the API receives the relics now on display.
        RelicRerollsApi.RerollHappened("shop", ShopRelics().Select(slot => slot.Relic).ToArray());
    }

    /// <summary>
    /// Puts a new relic in the slot at the old item's price, dropping the old item's listeners first.
    /// </summary>
    private static void ReplaceRelic(ShopRelicSlot slot, Relic relic)
    {
        // Builds the new relic with the old item's cost multiplier, then copies _cost and
        // _numPriceIncreases, so the slot keeps the old item's price rather than one from the new
        // relic.
        var oldItem = Traverse.Create(slot.Item);
        var newItem = new PurchasableRelic(relic, _shop.relicManager, oldItem.Field("_costMultiplier").GetValue<int>());
        var newItemFields = Traverse.Create(newItem);
        newItemFields.Field("_cost").SetValue(oldItem.Field("_cost").GetValue<int>());
        newItemFields.Field("_numPriceIncreases").SetValue(oldItem.Field("_numPriceIncreases").GetValue<int>());

        // Clears the pointer and selection events so handlers registered for the old item do not
        // keep firing next to the new item's.
        var pointerHandler = slot.ShopItem.GetComponent("MouseOverDetectorPointerHandler");
        if (pointerHandler != null)
        {
            Traverse.Create(pointerHandler).Field("OnPointerEntered").SetValue(null);
            Traverse.Create(pointerHandler).Field("OnPointerExited").SetValue(null);
        }

        var selectionListener = slot.ShopItem.GetComponentInChildren<SelectionEventListener>(true);
        if (selectionListener != null)
        {
            Traverse.Create(selectionListener).Field("OnSelectionEvent").SetValue(null);
            Traverse.Create(selectionListener).Field("OnDeselectionEvent").SetValue(null);
        }

        if (slot.ShopItem.itemBackground != null)
        {
            // Resets any rotation left on the background so the new item starts upright.
            slot.ShopItem.itemBackground.transform.localRotation = Quaternion.identity;
        }

        // Drops the old item's player health listeners before the item is initialized again for
        // the new relic.
        ShopHealthListeners.Remove(slot.ShopItem);
        var shop = Traverse.Create(_shop);
        slot.ShopItem.Initialize(newItem, _shop, shop.Field("_playerHealthController").GetValue<PlayerHealthController>(), _shop.relicManager);
        // The shop's own purchasable array is pointed at the new item too; if the old item isn't
        // in it (index -1), the array is left alone.
        var purchasableRelics = shop.Field("_purchasableRelics").GetValue<IPurchasableItem[]>();
        int index = System.Array.IndexOf(purchasableRelics, slot.Item);
        if (index >= 0)
        {
            purchasableRelics[index] = newItem;
        }
    }

    /// <summary>The shop's relic slots that are not bought yet.</summary>
    private static List<ShopRelicSlot> ShopRelics()
    {
        // Returns an empty list when there is no shop or no relic item list; null items, bought
        // items, non-relic items such as the die, and items with no relic are skipped.
        var slots = new List<ShopRelicSlot>();
        var relicItems = _shop != null ? Traverse.Create(_shop).Field("relicItems").GetValue<List<ShopItem>>() : null;
        if (relicItems == null)
        {
            return slots;
        }

        foreach (var shopItem in relicItems)
        {
            if (shopItem == null || Traverse.Create(shopItem).Field("_purchased").GetValue<bool>())
            {
                continue;
            }

            if (Traverse.Create(shopItem).Field("_item").GetValue<IPurchasableItem>() is PurchasableRelic item)
            {
                var relic = Traverse.Create(item).Field("_relic").GetValue<Relic>();
                if (relic != null)
                {
                    bool shopOnly = _shop.relicManager.IsRelicShopOnlyRelic(relic);
                    slots.Add(new ShopRelicSlot(shopItem, item, relic, shopOnly, RelicPool.RarityOf(_shop.relicManager, relic)));
                }
            }
        }

        return slots;
    }

    /// <summary>
    /// A snapshot of one unbought relic slot, taken fresh by each ShopRelics call.
    /// </summary>
    private readonly struct ShopRelicSlot
    {
        public ShopRelicSlot(ShopItem shopItem, PurchasableRelic item, Relic relic, bool shopOnly, RelicRarity rarity)
        {
            ShopItem = shopItem;
            Item = item;
            Relic = relic;
            ShopOnly = shopOnly;
            Rarity = rarity;
        }

        public ShopItem ShopItem { get; }

        public PurchasableRelic Item { get; }

        public Relic Relic { get; }

        public bool ShopOnly { get; }

        public RelicRarity Rarity { get; }
    }
}

/// <summary>
/// When the shop sets up its relics, swap one common or rare relic for the reroll die and start
/// the shop's reroll session.
/// </summary>
[HarmonyPatch(typeof(ShopManager), "SetUpRelicOffer")]
internal static class ShopRelicOfferPatch
{
    /// <summary>
    /// Begin always runs, even when the die is not placed; removed is null then, and allowed is
    /// passed on so IsActive honours the API.
    /// </summary>
    private static void Postfix(ShopManager __instance, List<ShopItem> ___relicItems, IPurchasableItem[] ____purchasableRelics, PlayerHealthController ____playerHealthController)
    {
        RerollHud.Ensure();
        bool allowed = RelicRerollsApi.ShopAllowed();
        var removed = Plugin.EnableShopReroll.Value && allowed
            ? PlaceDie(__instance, ___relicItems, ____purchasableRelics, ____playerHealthController)
            : null;
        ShopRerollSession.Begin(__instance, removed, allowed);
    }

    private static Relic PlaceDie(ShopManager shop, List<ShopItem> relicItems, IPurchasableItem[] purchasableRelics, PlayerHealthController playerHealthController)
    {
        var relicManager = shop.relicManager;
        var kinds = relicItems.Select(item => KindOf(relicManager, item)).ToList();
        ModLog.Info("Shop relic slots: " + string.Join(", ", kinds.Select((kind, i) => string.Format("{0}={1}", i + 1, kind))));

        // RerollRules.DieSlot picks an index from the slot kinds; a negative result means no slot
        // suits the die.
        int slot = RerollRules.DieSlot(kinds);
        if (slot < 0)
        {
            ModLog.Info("Shop has no common or rare relic to swap for the reroll die; no die this time.");
            return null;
        }

        var oldShopItem = relicItems[slot];
        var oldItem = Traverse.Create(oldShopItem).Field("_item").GetValue<IPurchasableItem>();
        // Null when the old item was not a relic; the return value then tells Begin there is
        // nothing extra to mark seen.
        var replaced = oldItem is PurchasableRelic ? Traverse.Create(oldItem).Field("_relic").GetValue<Relic>() : null;
        int index = System.Array.IndexOf(purchasableRelics, oldItem);
        var oldArrow = oldShopItem.GetComponentInChildren<ArrowSelection>();

        var dieShopItem = Object.Instantiate(shop.purchasablePrefab, shop.relicContainer.transform).GetComponent<ShopItem>();
        // The new item takes the old one's sibling index so the die sits where the replaced relic
        // was.
        dieShopItem.transform.SetSiblingIndex(oldShopItem.transform.GetSiblingIndex());
        ShopHealthListeners.Remove(oldShopItem);
        // Unity's Destroy is deferred to the end of the frame, so the object is deactivated first
        // to hide it at once.
        oldShopItem.gameObject.SetActive(false);
        Object.Destroy(oldShopItem.gameObject);

        // 0 when the old item is not a relic; ShopRerollCost then gets no multiplier, as the
        // warning says.
        int costMultiplier = oldItem is PurchasableRelic ? Traverse.Create(oldItem).Field("_costMultiplier").GetValue<int>() : 0;
        if (costMultiplier <= 0)
        {
            Plugin.Log.LogWarning("Couldn't read the shop's price multiplier; the reroll die is priced with Wand of Greed only.");
        }

        int cost = RerollRules.ShopRerollCost(Plugin.ShopRerollCost.Value, costMultiplier, relicManager.WandOfGreedEffectActive());
        var die = new PurchasableReroll(cost);
        dieShopItem.Initialize(die, shop, playerHealthController, relicManager);

        var dieArrow = dieShopItem.GetComponentInChildren<ArrowSelection>();
        if (dieArrow != null && oldArrow != null)
        {
            // The new item's arrow gets the same event system reference as the arrow it replaces.
            Traverse.Create(dieArrow).Field("rewiredEventSystem").SetValue(Traverse.Create(oldArrow).Field("rewiredEventSystem").GetValue());
        }

        // Both the shop's item list and its purchasable array must point at the die, or the shop
        // would still refer to the destroyed item.
        relicItems[slot] = dieShopItem;
        if (index >= 0)
        {
            purchasableRelics[index] = die;
        }

        ModLog.Info(string.Format("Reroll die placed in shop slot {0} for {1}g, replacing {2}.", slot + 1, cost, RelicPool.DisplayName(replaced)));
        // The displaced relic goes back to Begin to be marked seen.
        return replaced;
    }

    private static ShopSlotKind KindOf(RelicManager relicManager, ShopItem shopItem)
    {
        if (!(Traverse.Create(shopItem).Field("_item").GetValue<IPurchasableItem>() is PurchasableRelic item))
        {
            return ShopSlotKind.Other;
        }

        var relic = Traverse.Create(item).Field("_relic").GetValue<Relic>();
        if (relic == null)
        {
            return ShopSlotKind.Other;
        }

        if (relicManager.IsRelicShopOnlyRelic(relic))
        {
            return ShopSlotKind.ShopOnly;
        }

        // Boss relics get their own kind, and any other rarity counts as Other.
        switch (RelicPool.RarityOf(relicManager, relic))
        {
            case RelicRarity.RARE:
                return ShopSlotKind.Rare;
            case RelicRarity.BOSS:
                return ShopSlotKind.Boss;
            case RelicRarity.COMMON:
                return ShopSlotKind.Common;
            default:
                return ShopSlotKind.Other;
        }
    }
}

/// <summary>
/// Drops a shop item's player health listeners before it is replaced or destroyed.
/// </summary>
internal static class ShopHealthListeners
{
    /// <summary>
    /// The health events are static and outlive the item, so any delegate targeting it is removed
    /// from both.
    /// </summary>
    public static void Remove(ShopItem item)
    {
        PlayerHealthController.OnPlayerDamaged = DelegateCleanup.RemoveTarget<PlayerHealthController.PlayerHealthEvent>(PlayerHealthController.OnPlayerDamaged, item);
        PlayerHealthController.OnPlayerHealed = DelegateCleanup.RemoveTarget<PlayerHealthController.PlayerHealthEvent>(PlayerHealthController.OnPlayerHealed, item);
    }
}

[HarmonyPatch(typeof(ShopItem), "PurchaseItem")]
internal static class ShopPurchasePatch
{
    private static void Postfix()
    {
        // A bought slot drops out of ShopRelics, so the cached flags are recomputed.
        ShopRerollSession.Refresh();
    }
}

/// <summary>
/// Clicking the reroll die buys it directly instead of opening the upgrade information.
/// </summary>
[HarmonyPatch(typeof(ShopItem), "ShowUpgradeInformation")]
internal static class ShopItemClickPatch
{
    private static bool Prefix(ShopItem __instance, IPurchasableItem ____item)
    {
        // Returning false skips the original method, so the die never opens the upgrade
        // information.
        if (____item is PurchasableReroll)
        {
            __instance.PurchaseItem();
            return false;
        }

        return true;
    }
}
