// Stand-in for the game's relic types (Relics, RelicIcon, RelicUI, the post-battle relic screen and
// the relic tooltip). Plain, but its results come from what the start gives it: the relic manager
// holds the pools it is given, draws from a shuffled queue seeded by the run, skips owned and
// excluded relics, and knows the shop-only pool and the consolation prize. Methods that the
// plug-in patches keep their names and are never inlined, so the patches always run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using I2.Loc;
using Peglin.ClassSystem;
using Relics;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Relics
{
    public enum RelicRarity { NONE, COMMON, RARE, BOSS }

    public enum RelicEffect { NONE, WAND_OF_GREED }

    public class Relic : ScriptableObject
    {
        public string locKey;
        public Sprite sprite;
        public string englishDisplayName;
        public RelicEffect effect;
        public RelicRarity globalRarity;
    }

    /// <summary>One relic in a rarity list, with the rarities some classes give it instead.</summary>
    public class RelicListEntry
    {
        public Relic relic;
        public Dictionary<Class, RelicRarity> classRarities = new Dictionary<Class, RelicRarity>();
    }

    public class RelicManager : MonoBehaviour
    {
        public Relic consolationPrize;
        public List<Relic> ShopRelicPool = new List<Relic>();
        public Class _selectedClass;
        private readonly Dictionary<RelicEffect, Relic> _ownedRelics = new Dictionary<RelicEffect, Relic>();
        private readonly Dictionary<RelicRarity, List<RelicListEntry>> _lists = new Dictionary<RelicRarity, List<RelicListEntry>>();
        private readonly Dictionary<RelicRarity, List<Relic>> _queues = new Dictionary<RelicRarity, List<Relic>>();
        private List<Relic> _shopQueue;
        private string _shuffledFor;
        private static int _nextEffect = 1000;

        private void Awake() => consolationPrize = NewRelic("Consolation Prize", RelicRarity.NONE);

        public IEnumerable<Relic> OwnedRelics => _ownedRelics.Values;

        /// <summary>Adds a relic to a rarity list (NONE: the shop-only pool), optionally with its own rarity for the selected class.</summary>
        public Relic AddToPool(RelicRarity list, string name, RelicRarity? classRarity = null)
        {
            var relic = NewRelic(name, list);
            if (list == RelicRarity.NONE) ShopRelicPool.Add(relic);
            else
            {
                var entry = new RelicListEntry { relic = relic };
                if (classRarity.HasValue) entry.classRarities[_selectedClass] = classRarity.Value;
                List(list).Add(entry);
            }
            _shuffledFor = null;
            return relic;
        }

        public Relic NewRelic(string name, RelicRarity rarity, RelicEffect? effect = null) => new Relic
        {
            name = name.Replace(" ", ""), englishDisplayName = name, locKey = name.Replace(" ", "").ToLowerInvariant(),
            globalRarity = rarity, effect = effect ?? (RelicEffect)_nextEffect++
        };

        public Relic Find(string name)
            => _lists.Values.SelectMany(l => l).Select(e => e.relic).Concat(ShopRelicPool).FirstOrDefault(r => r.englishDisplayName == name);

        /// <summary>The player gains the relic.</summary>
        public void AddRelic(Relic relic) => _ownedRelics[relic.effect] = relic;

        public bool WandOfGreedEffectActive() => _ownedRelics.ContainsKey(RelicEffect.WAND_OF_GREED);

        public bool IsRelicShopOnlyRelic(Relic relic) => ShopRelicPool.Contains(relic);

        public Relic[] GetMultipleRelicsOffOfQueue(int count, RelicRarity rarity, bool ignoreOwned)
        {
            var drawn = new List<Relic>();
            for (int i = 0; i < count; i++) drawn.Add(Next(Queue(rarity), drawn));
            return drawn.ToArray();
        }

        /// <summary>Each offer that is missing, excluded, owned or repeated is replaced from its rarity's queue, else by the consolation prize.</summary>
        public Relic[] CheckAndUpdateSeededRelicOffers(Relic[] offers, RelicRarity[] rarities, Relic[] exclusions, bool isTreasure, bool isShop)
        {
            var result = new List<Relic>();
            for (int i = 0; i < offers.Length; i++)
            {
                var relic = offers[i];
                if (relic == null || exclusions.Contains(relic) || result.Contains(relic) || Owned(relic))
                    relic = Next(Queue(rarities[i]), exclusions.Concat(result).ToList()) ?? consolationPrize;
                result.Add(relic);
            }
            return result.ToArray();
        }

        public Relic GetShopOnlyRelicOffOfQueue()
        {
            Shuffle();
            return Next(_shopQueue, new List<Relic>());
        }

        private List<RelicListEntry> GetAllPosibleRelicsOfRarityList(RelicRarity rarity, bool includeAll) => List(rarity);

        private bool CheckIfRelicValid(RelicListEntry entry, RelicRarity rarity, List<Relic> excluded, bool ignoreOwned)
            => entry.relic != null && !excluded.Contains(entry.relic) && (ignoreOwned || !Owned(entry.relic));

        private bool Owned(Relic relic) => _ownedRelics.ContainsKey(relic.effect);

        private List<RelicListEntry> List(RelicRarity rarity)
        {
            if (!_lists.TryGetValue(rarity, out var list)) _lists[rarity] = list = new List<RelicListEntry>();
            return list;
        }

        private List<Relic> Queue(RelicRarity rarity)
        {
            Shuffle();
            return _queues.TryGetValue(rarity, out var queue) ? queue : new List<Relic>();
        }

        // The queues are shuffled by the run's seed whenever the seed or the pools change.
        private void Shuffle()
        {
            string seed = StaticGameData.currentSeed ?? "";
            if (_shuffledFor == seed) return;
            _shuffledFor = seed;
            var random = new System.Random(seed.Aggregate(17, (hash, c) => hash * 31 + c));
            foreach (var pair in _lists) _queues[pair.Key] = pair.Value.Select(e => e.relic).OrderBy(_ => random.Next()).ToList();
            _shopQueue = ShopRelicPool.OrderBy(_ => random.Next()).ToList();
        }

        // The first relic in the queue that is neither owned nor skipped goes to the back and is drawn.
        private Relic Next(List<Relic> queue, ICollection<Relic> skip)
        {
            for (int i = 0; i < queue.Count; i++)
            {
                var relic = queue[i];
                if (Owned(relic) || skip.Contains(relic)) continue;
                queue.RemoveAt(i);
                queue.Add(relic);
                return relic;
            }
            return null;
        }
    }
}

public class RelicIcon : MonoBehaviour
{
    public static Action<bool> HideTooltip;

    public Relic relic;
    public bool shouldShowTooltip = true;
    public TextMeshProUGUI countdownText;
    public TextMeshProUGUI countdownTextDropShadow;

    public void SetRelic(Relic newRelic)
    {
        relic = newRelic;
        shouldShowTooltip = true;
    }

    /// <summary>An icon in its own slot object, as the relic screen and the relic bar lay them out.</summary>
    public static RelicIcon Create(Transform parent, Relic relic, float x)
    {
        var slot = new GameObject("Slot", typeof(RectTransform));
        slot.transform.SetParent(parent, false);
        ((RectTransform)slot.transform).anchoredPosition = new Vector2(x, 0f);
        var icon = new GameObject("RelicIcon", typeof(RectTransform), typeof(RelicIcon)).GetComponent<RelicIcon>();
        icon.transform.SetParent(slot.transform, false);
        ((RectTransform)icon.transform).sizeDelta = new Vector2(80f, 72f);
        icon.SetRelic(relic);
        return icon;
    }
}

/// <summary>The relic bar: one icon for each owned relic.</summary>
public class RelicUI : MonoBehaviour
{
    public RelicManager relicManager;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
        foreach (var child in Enumerable.Range(0, transform.childCount).Select(transform.GetChild).ToArray()) Destroy(child.gameObject);
        float x = 0f;
        foreach (var relic in relicManager != null ? relicManager.OwnedRelics : Enumerable.Empty<Relic>())
        {
            var icon = new GameObject("RelicIcon", typeof(RectTransform), typeof(RelicIcon)).GetComponent<RelicIcon>();
            icon.transform.SetParent(transform, false);
            icon.transform.localPosition = new Vector3(x += 90f, 0f, 0f);
            ((RectTransform)icon.transform).sizeDelta = new Vector2(80f, 72f);
            icon.SetRelic(relic);
        }
    }
}

namespace PeglinUI
{
    public static class GameBlockingWindow
    {
        public static bool windowOpen;
    }

    public static class UIAudioManager
    {
        public static Action InvalidSelectionSfxRequested;
        public static Action ButtonClickSfxRequested;
    }

    public class KeywordDescription : MonoBehaviour
    {
        public string keywords = "";
        public void UpdateString(string text) => keywords = text;
    }

    public class TooltipManager : MonoBehaviour
    {
        public static TooltipManager Instance;
        public Tooltip tooltip;

        private void Awake()
        {
            Instance = this;
            tooltip = new GameObject("Tooltip", typeof(RectTransform), typeof(Tooltip)).GetComponent<Tooltip>();
            tooltip.transform.SetParent(transform, false);
            tooltip.gameObject.SetActive(false);
            RelicIcon.HideTooltip = _ => HideTooltip();
        }

        public void ShowTooltipRelic(Relic relic, Vector3 position, Vector3 offset, bool followMousePosition)
        {
            tooltip.gameObject.SetActive(true);
            tooltip.Initialize(relic);
        }

        public void HideTooltip() => tooltip.gameObject.SetActive(false);
    }

    public class Tooltip : MonoBehaviour
    {
        public TextMeshProUGUI nameText;
        public TextMeshProUGUI descriptionText;
        public TextMeshProUGUI damageInfo;
        public KeywordDescription keywordDesc;
        public Image cruciballIndicator;
        private int _keywordDescCount;

        private void Awake()
        {
            nameText = Child<TextMeshProUGUI>("Name");
            descriptionText = Child<TextMeshProUGUI>("Description");
            descriptionText.gameObject.AddComponent<Localize>();
            damageInfo = Child<TextMeshProUGUI>("DamageInfo");
            keywordDesc = Child<KeywordDescription>("Keywords");
            cruciballIndicator = Child<Image>("CruciballIndicator");
        }

        private T Child<T>(string childName) where T : Component
        {
            var child = new GameObject(childName, typeof(RectTransform), typeof(T));
            child.transform.SetParent(transform, false);
            return child.GetComponent<T>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(Relic relic)
        {
            nameText.gameObject.SetActive(true);
            nameText.text = relic.englishDisplayName;
            descriptionText.GetComponent<Localize>().SetTerm("Relics/" + relic.locKey + "_desc");
            keywordDesc.UpdateString(relic.locKey);
            _keywordDescCount = 1;
        }
    }
}

namespace PeglinUI.PostBattle
{
    /// <summary>The confirmation that shows what an upgrade or relic does before it is taken.</summary>
    public class UpgradeConfirmationRelic : MonoBehaviour
    {
        public Relic relic;

        public void Show(Relic shown)
        {
            relic = shown;
            gameObject.SetActive(true);
        }
    }

    /// <summary>The relic screen after a miniboss or boss battle, and in a treasure chest.</summary>
    public class BattleUpgradeCanvas : MonoBehaviour
    {
        public enum State { Hidden, Selecting }

        private const int OfferSize = 3;

        private State _state;
        private CanvasGroup _mainCanvasGroup;
        private GameObject _relicPanel;
        private UpgradeConfirmationRelic _upgradeConfirmationRelic;
        public RelicManager _relicManager;

        private void Awake()
        {
            _mainCanvasGroup = gameObject.AddComponent<CanvasGroup>();
            _relicPanel = new GameObject("RelicPanel", typeof(RectTransform));
            _relicPanel.transform.SetParent(transform, false);
            _upgradeConfirmationRelic = new GameObject("UpgradeConfirmation", typeof(UpgradeConfirmationRelic)).GetComponent<UpgradeConfirmationRelic>();
            _upgradeConfirmationRelic.transform.SetParent(transform, false);
            _upgradeConfirmationRelic.gameObject.SetActive(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupRelicGrant(RelicRarity rarity, bool isTreasure = false)
        {
            gameObject.SetActive(true);
            foreach (var slot in Enumerable.Range(0, _relicPanel.transform.childCount).Select(_relicPanel.transform.GetChild).ToArray())
            {
                slot.gameObject.SetActive(false);
                Destroy(slot.gameObject);
            }
            var drawn = _relicManager.GetMultipleRelicsOffOfQueue(OfferSize, rarity, false);
            var offer = _relicManager.CheckAndUpdateSeededRelicOffers(drawn, Enumerable.Repeat(rarity, OfferSize).ToArray(), new Relic[0], isTreasure, false);
            float x = 0f;
            foreach (var relic in offer.Where(r => r != null).Distinct()) RelicIcon.Create(_relicPanel.transform, relic, x += 120f);
            _state = State.Selecting;
        }

        public RelicIcon[] OfferedIcons => _state == State.Selecting ? _relicPanel.GetComponentsInChildren<RelicIcon>() : new RelicIcon[0];

        /// <summary>The player takes offered relic number index (from 0); the screen closes.</summary>
        public void TakeRelic(int index)
        {
            _relicManager.AddRelic(OfferedIcons[index].relic);
            _state = State.Hidden;
            gameObject.SetActive(false);
        }
    }
}
