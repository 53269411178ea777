// Stand-in for the game's shop (Scenarios.Shop and the UI pieces its items carry): the shop lays out
// its relic items from the relic manager's pools, an item shows its tooltip on hover, a purchase
// gives the item, and a click opens the upgrade information. Patched methods keep their names and
// are never inlined.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Battle;
using PeglinUI;
using PeglinUI.PostBattle;
using Relics;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Models a relic shop: ShopManager.Awake builds an item prefab in code with the image, background
/// and selection children that ShopItem.Initialize looks up. Start marks the shop open and asks the
/// RelicManager for two common, one rare and one shop-only relic, skipping nulls, the consolation
/// prize and repeats. Each kept relic becomes a prefab copy whose ShopItem wraps a
/// PurchasableRelic. That item routes pointer and selection events to the tooltip and buys at most
/// once through RelicManager.AddRelic. For example, a rare relic under multiplier 2 with Wand of
/// Greed costs 100 × 2 × 2 = 400.
/// </summary>
public class MouseOverDetectorPointerHandler : MonoBehaviour
{
    public Action OnPointerEntered;
    public Action OnPointerExited;
}

namespace PeglinUI
{
    public class SelectionEventListener : MonoBehaviour
    {
        public Action OnSelectionEvent;
        public Action OnDeselectionEvent;
    }

    public class ArrowSelection : MonoBehaviour
    {
        public object rewiredEventSystem;
    }
}

namespace Battle
{
    public class PlayerHealthController : MonoBehaviour
    {
        public delegate void PlayerHealthEvent(float amount);

        public static PlayerHealthEvent OnPlayerDamaged;
        public static PlayerHealthEvent OnPlayerHealed;
    }
}

namespace Scenarios.Shop
{
    public interface IPurchasableItem
    {
        void PurchaseItem();
        Sprite GetPurchasableImage();
        Vector3 GetSpriteLocalScale();
        Color GetSpriteColor();
        int GetCost();
        void ShowTooltip(Vector3 position, Vector3 offset, bool followMousePosition = false);
        bool GetUnlocked();
    }

    public class PurchasableRelic : IPurchasableItem
    {
        private readonly Relic _relic;
        private readonly RelicManager _relicManager;
        private int _costMultiplier;
        private int _cost;
        private int _numPriceIncreases;

        public PurchasableRelic(Relic relic, RelicManager relicManager, int costMultiplier)
        {
            _relic = relic;
            _relicManager = relicManager;
            _costMultiplier = costMultiplier;
            _cost = relicManager.IsRelicShopOnlyRelic(relic) ? 80
                : relic.globalRarity == RelicRarity.BOSS ? 150 : relic.globalRarity == RelicRarity.RARE ? 100 : 50;
        }

        public Relic Relic => _relic;

        public void PurchaseItem() => _relicManager.AddRelic(_relic);

        public Sprite GetPurchasableImage() => _relic.sprite;

        public Vector3 GetSpriteLocalScale() => Vector3.one;

        public Color GetSpriteColor() => Color.white;

        /// <summary>The price times the shop's multiplier, doubled by Wand of Greed.</summary>
        public int GetCost() => (_cost + 10 * _numPriceIncreases) * Math.Max(1, _costMultiplier) * (_relicManager.WandOfGreedEffectActive() ? 2 : 1);

        public void ShowTooltip(Vector3 position, Vector3 offset, bool followMousePosition = false)
            => TooltipManager.Instance.ShowTooltipRelic(_relic, position, offset, followMousePosition);

        public bool GetUnlocked() => true;
    }

    public class ShopItem : MonoBehaviour
    {
        public Image itemImage;
        public Image itemBackground;
        private IPurchasableItem _item;
        private bool _purchased;
        private ShopManager _shop;

        public IPurchasableItem Item => _item;

        public bool Purchased => _purchased;

        public void Initialize(IPurchasableItem item, ShopManager shop, PlayerHealthController playerHealthController, RelicManager relicManager)
        {
            _item = item;
            _shop = shop;
            _purchased = false;
            itemImage.sprite = item.GetPurchasableImage();
            PlayerHealthController.OnPlayerDamaged += OnHealthChanged;
            PlayerHealthController.OnPlayerHealed += OnHealthChanged;
            var pointer = GetComponent<MouseOverDetectorPointerHandler>();
            pointer.OnPointerEntered += ShowTooltip;
            pointer.OnPointerExited += HideTooltip;
            var selection = GetComponentInChildren<SelectionEventListener>(true);
            selection.OnSelectionEvent += ShowTooltip;
            selection.OnDeselectionEvent += HideTooltip;
        }

        private void ShowTooltip() => _item.ShowTooltip(transform.position, Vector3.zero);

        private void HideTooltip() => TooltipManager.Instance.HideTooltip();

        // The price shown can depend on the player's health; the stand-in has nothing to redraw.
        private void OnHealthChanged(float amount) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PurchaseItem()
        {
            if (_purchased) return;
            _purchased = true;
            _item.PurchaseItem();
            itemImage.gameObject.SetActive(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowUpgradeInformation()
        {
            if (!_purchased && _item is PurchasableRelic relic) _shop.upgradeConfirmationRelic.Show(relic.Relic);
        }
    }

    public class ShopManager : MonoBehaviour
    {
        public static bool isOpen;

        public RelicManager relicManager;
        public GameObject purchasablePrefab;
        public GameObject relicContainer;
        public UpgradeConfirmationRelic upgradeConfirmationRelic;
        public Component upgradeConfirmationOrbInspect;
        public int costMultiplier = 1;
        private bool _storeClosed;
        private bool inventoryOpen;
        private PlayerHealthController _playerHealthController;
        private IPurchasableItem[] _purchasableRelics = new IPurchasableItem[0];
        private List<ShopItem> relicItems = new List<ShopItem>();

        public IReadOnlyList<ShopItem> RelicItems => relicItems;

        private void Awake()
        {
            relicContainer = new GameObject("RelicContainer", typeof(RectTransform));
            relicContainer.transform.SetParent(transform, false);
            upgradeConfirmationRelic = new GameObject("UpgradeConfirmation", typeof(UpgradeConfirmationRelic)).GetComponent<UpgradeConfirmationRelic>();
            upgradeConfirmationRelic.transform.SetParent(transform, false);
            upgradeConfirmationRelic.gameObject.SetActive(false);
            purchasablePrefab = GameObject.Asset("PurchasableItem", typeof(RectTransform), typeof(ShopItem), typeof(MouseOverDetectorPointerHandler));
            var item = purchasablePrefab.GetComponent<ShopItem>();
            item.itemImage = PrefabChild<Image>("Image");
            item.itemBackground = PrefabChild<Image>("Background");
            PrefabChild<SelectionEventListener>("Selection").gameObject.AddComponent<ArrowSelection>();
        }

        private T PrefabChild<T>(string childName) where T : Component
        {
            var child = GameObject.Asset(childName, typeof(RectTransform), typeof(T));
            child.transform.SetParent(purchasablePrefab.transform, false);
            return child.GetComponent<T>();
        }

        private void Start()
        {
            isOpen = true;
            SetUpRelicOffer();
        }

        // Two common relics, a rare one and a shop-only one, as far as the pools hold them.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetUpRelicOffer()
        {
            var shelf = new List<Relic>();
            foreach (var rarity in new[] { RelicRarity.COMMON, RelicRarity.COMMON, RelicRarity.RARE, RelicRarity.NONE })
            {
                var relic = rarity == RelicRarity.NONE
                    ? relicManager.GetShopOnlyRelicOffOfQueue()
                    : relicManager.CheckAndUpdateSeededRelicOffers(relicManager.GetMultipleRelicsOffOfQueue(1, rarity, false),
                        new[] { rarity }, shelf.ToArray(), false, true)[0];
                if (relic == null || relic == relicManager.consolationPrize || shelf.Contains(relic)) continue;
                shelf.Add(relic);
                var shopItem = Instantiate(purchasablePrefab, relicContainer.transform).GetComponent<ShopItem>();
                shopItem.Initialize(new PurchasableRelic(relic, relicManager, costMultiplier), this, _playerHealthController, relicManager);
                relicItems.Add(shopItem);
            }
            _purchasableRelics = relicItems.Select(item => item.Item).ToArray();
        }

        /// <summary>The player leaves; the shop scene unloads.</summary>
        public void Leave()
        {
            isOpen = false;
            _storeClosed = true;
            TooltipManager.Instance.HideTooltip();
            Destroy(gameObject);
        }
    }
}
