// The start: plays BepInEx (loads Plugin into a GameObject), Unity (runs frames) and the game with
// its player (calls what a player's actions call), one command a line from standard input, and
// prints what the screen would show. Arguments: the game folder, then optionally the game's version.
using System;
using System.Collections.Generic;
using System.Linq;
using Audio;
using Battle;
using BepInEx;
using Cruciball;
using Map;
using PeglinRelicRerolls;
using PeglinUI;
using PeglinUI.MainMenu.Cruciball;
using PeglinUI.PostBattle;
using Relics;
using Scenarios.Shop;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal static class Program
{
    /// <summary>
    /// The single relic manager made in Start. The relic screen, the relic bar and every shop read
    /// from it, and Describe compares relics with its consolation prize.
    /// </summary>
    private static RelicManager _relics;
    /// <summary>
    /// The post-battle relic screen. It stays inactive until a reward or chest command, and Show
    /// lists its offers only while it is active.
    /// </summary>
    private static BattleUpgradeCanvas _canvas;
    /// <summary>
    /// Parent canvas of the relic bar. It starts inactive, so each "relicbar on" enables it again,
    /// and the bar's OnEnable rebuilds one icon per relic owned at that moment.
    /// </summary>
    private static GameObject _relicBar;
    private static CruciballLevelSelector _cruciballScreen;
    /// <summary>
    /// Set only by newrun and continue. A save before either of them reaches a null map, and
    /// Execute prints the NullReferenceException as an error.
    /// </summary>
    private static MapController _map;
    /// <summary>
    /// Null while no shop is open. Hover, select, buy and leave then fail with a
    /// NullReferenceException that Execute reports.
    /// </summary>
    private static ShopManager _shop;
    /// <summary>
    /// The item hovered last, kept so that the next hover can first send it the pointer-exit event.
    /// </summary>
    private static ShopItem _hovered;
    /// <summary>
    /// At most one battle object lives at a time, because a new battle command destroys the
    /// previous one.
    /// </summary>
    private static GameObject _battle;
    /// <summary>
    /// The bomb count seen after the previous command, so that a line is printed only when the
    /// count changes.
    /// </summary>
    private static int _bombs;
    /// <summary>
    /// Start can run more than once. The handlers below are added with +=, so without this flag
    /// each later Start would add another copy, and every sound and reroll line would print once
    /// per copy.
    /// </summary>
    private static bool _listening;

    /// <summary>
    /// Returns exit code 2 when the game folder is missing, and 0 once standard input ends.
    /// </summary>
    private static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <game folder> [game version]");
            return 2;
        }
        // With no second argument, the game version is taken as "2.0.12".
        Start(args[0], args.Length > 1 ? args[1] : "2.0.12");
        string line;
        while ((line = Console.ReadLine()) != null) Execute(line);
        return 0;
    }

    /// <summary>The game starts, and BepInEx loads the plug-in.</summary>
    internal static void Start(string gameFolder, string gameVersion)
    {
        // GetFullPath resolves a relative folder against the working directory, so the config file
        // and LogOutput.log, both built from Paths, stay in one place.
        Paths.GameRootPath = System.IO.Path.GetFullPath(gameFolder);
        Application.version = gameVersion;

        // The game's scene: camera, event system, tooltips, relics, the relic screen, the relic bar and the cruciball screen.
        new GameObject("Main Camera", typeof(Camera));
        new GameObject("EventSystem", typeof(UnityEngine.EventSystems.EventSystem));
        new GameObject("TooltipManager", typeof(RectTransform), typeof(TooltipManager));
        _relics = new GameObject("RelicManager", typeof(RelicManager)).GetComponent<RelicManager>();
        _canvas = new GameObject("PostBattleCanvas", typeof(RectTransform), typeof(BattleUpgradeCanvas)).GetComponent<BattleUpgradeCanvas>();
        // The screen draws its offers from the same manager that the relics and own commands fill.
        _canvas._relicManager = _relics;
        // Hidden until a reward or chest command calls SetupRelicGrant.
        _canvas.gameObject.SetActive(false);
        _relicBar = new GameObject("RelicBarCanvas", typeof(RectTransform), typeof(Canvas));
        _relicBar.SetActive(false);
        var bar = new GameObject("RelicBar", typeof(RectTransform), typeof(RelicUI));
        // With false, the bar keeps its local layout under the canvas rather than its world
        // position.
        bar.transform.SetParent(_relicBar.transform, false);
        bar.GetComponent<RelicUI>().relicManager = _relics;
        _cruciballScreen = new GameObject("CruciballScreen", typeof(CruciballLevelSelector)).GetComponent<CruciballLevelSelector>();
        // Cleared so that a repeated Start does not keep a shop, a hovered item or a bomb count
        // from an earlier scene.
        _shop = null;
        _hovered = null;
        _bombs = 0;

        // These are plain assignments, so calling Start again replaces these handlers rather than
        // adding to them.
        UIAudioManager.InvalidSelectionSfxRequested = () => Console.WriteLine("(sound: invalid selection)");
        UIAudioManager.ButtonClickSfxRequested = () => Console.WriteLine("(sound: reroll)");
        if (!_listening)
        {
            _listening = true;
            AudioSource.Played += (source, clip) => Console.WriteLine($"(sound: {clip.name})");
            RelicRerollsApi.Rerolled += (source, offered) =>
                Console.WriteLine($"[other mod] reroll from {source}: {string.Join(", ", offered.Select(r => r.englishDisplayName))}");
        }

        // The plug-in is added last. BaseUnityPlugin's constructor builds its config path from
        // Paths.GameRootPath, which must already be set, and the scene objects above already exist
        // when the plug-in comes up.
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        StandInHost.Step();
    }

    /// <summary>One command line; '#' starts a comment.</summary>
    internal static void Execute(string line)
    {
        // Everything from the first '#' on is dropped, so "take 2 # the first" runs as "take 2",
        // and a line holding only a comment does nothing.
        line = line.Split('#')[0].Trim();
        if (line.Length == 0) return;
        Console.WriteLine("> " + line);
        // Repeated spaces make no empty words. The trimmed line is not empty here, so words[0]
        // always exists.
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            // A missing argument throws IndexOutOfRangeException, a bad number FormatException, an
            // unknown key or rarity name ArgumentException, and a command with no shop or map
            // NullReferenceException. Each of these prints one error line and the loop goes on;
            // any other exception ends the program.
            Run(words[0], words.Skip(1).ToArray());
        }
        catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException || e is NullReferenceException)
        {
            Console.WriteLine("error: " + e.Message);
        }
        // FindObjectsOfTypeAll also returns inactive objects and assets, and the valid-scene test
        // keeps only bombs placed in a scene. This count runs even after a failed command.
        int bombs = Resources.FindObjectsOfTypeAll<Battle.Attacks.BombLob>().Count(b => b.gameObject.scene.IsValid());
        if (bombs != _bombs) Console.WriteLine($"bombs on screen: {bombs}");
        _bombs = bombs;
    }

    private static void Run(string command, string[] a)
    {
        // One frame runs after most commands. "frames N" runs N frames instead, and show returns
        // before this step.
        int frames = 1;
        switch (command)
        {
            case "relics":
                // The first word names the list: "shop" for the shop-only pool, otherwise a rarity
                // name. For example, "relics rare Pyrite:common" adds Pyrite to the rare list,
                // with common as its rarity for the selected class.
                var list = a[0] == "shop" ? RelicRarity.NONE : Rarity(a[0]);
                foreach (var spec in a.Skip(1))
                {
                    var parts = spec.Split(':');
                    _relics.AddToPool(list, parts[0], parts.Length > 1 ? Rarity(parts[1]) : (RelicRarity?)null);
                }
                break;
            case "own":
                // A relic already pooled under that display name is owned as it is, and any other
                // name becomes a new common relic in no pool. Names are single words, since the
                // line is split on spaces.
                _relics.AddRelic(_relics.Find(a[0]) ?? _relics.NewRelic(a[0], RelicRarity.COMMON));
                break;
            case "greed":
                // Only the WAND_OF_GREED effect makes WandOfGreedEffectActive true, because
                // NewRelic otherwise gives each relic a fresh effect number.
                _relics.AddRelic(_relics.NewRelic("Wand of Greed", RelicRarity.RARE, RelicEffect.WAND_OF_GREED));
                break;
            case "cruciball":
                _cruciballScreen.SelectLevel(int.Parse(a[0]));
                Console.WriteLine("cruciball screen: " + _cruciballScreen.currentLevelDescText.text);
                break;
            case "newrun":
                // Objects from the earlier run go first, so a new game never sits beside an old
                // map or cruciball manager.
                NewScene();
                var cruciball = new GameObject("Cruciball", typeof(CruciballManager)).GetComponent<CruciballManager>();
                // "newrun SEED map" makes only a map marked as a new game, with no GameInit.
                if (a.Length > 1 && a[1] == "map")
                {
                    _map = NewMap(cruciball, true, a[0]);
                    break;
                }
                var init = new GameObject("GameInit", typeof(GameInit)).GetComponent<GameInit>();
                init.LoadData.NewGame = true;
                init.LoadData.Seed = a[0];
                init._cruciballManager = cruciball;
                // A frame runs between GameInit and the map, so GameInit's start-up happens before
                // the map exists.
                StandInHost.Step();
                _map = NewMap(cruciball, false, a[0]);
                break;
            case "save":
                _map.SaveData();
                break;
            case "continue":
                NewScene();
                var loaded = new GameObject("Cruciball", typeof(CruciballManager)).GetComponent<CruciballManager>();
                var saves = new GameObject("SaveManager", typeof(SaveManager)).GetComponent<SaveManager>();
                // The seed given to continue is also the seed the loaded map is created with.
                saves.savedSeed = a[0];
                saves.RequestLoad();
                _map = NewMap(loaded, false, a[0]);
                break;
            case "battle":
                // Destroy takes effect at the end of the frame, so the old and new battles both
                // exist until the step after the switch.
                if (_battle != null) UnityEngine.Object.Destroy(_battle);
                _battle = new GameObject("Battle", typeof(BattleController), typeof(PegAudioManager));
                break;
            case "reward":
            case "chest":
                // The two commands differ only in isTreasure, which is true for chest.
                _canvas.SetupRelicGrant(Rarity(a[0]), command == "chest");
                break;
            case "take":
                // Offers are numbered from 1 on screen. "take 0", or a number past the last offer,
                // gives an index error that Execute prints.
                _canvas.TakeRelic(int.Parse(a[0]) - 1);
                break;
            case "shop":
                // An open shop is left before a new one replaces it.
                if (_shop != null) _shop.Leave();
                _shop = new GameObject("Shop", typeof(ShopManager)).GetComponent<ShopManager>();
                _shop.relicManager = _relics;
                // The cost multiplier is 1 when no argument is given.
                _shop.costMultiplier = a.Length > 0 ? int.Parse(a[0]) : 1;
                break;
            case "hover":
                // On the first hover nothing is exited. After that, the previous item gets the
                // exit event before the new one gets the enter event.
                _hovered?.GetComponent<MouseOverDetectorPointerHandler>().OnPointerExited?.Invoke();
                // Items are numbered from 1, and a number out of range raises an error that
                // Execute catches.
                _hovered = _shop.RelicItems[int.Parse(a[0]) - 1];
                _hovered.GetComponent<MouseOverDetectorPointerHandler>().OnPointerEntered?.Invoke();
                break;
            case "select":
                _shop.RelicItems[int.Parse(a[0]) - 1].ShowUpgradeInformation();
                break;
            case "buy":
                _shop.RelicItems[int.Parse(a[0]) - 1].PurchaseItem();
                break;
            case "leave":
                _shop.Leave();
                _shop = null;
                _hovered = null;
                break;
            case "key":
                // Key names are matched without regard to case, so "key r" presses KeyCode.R.
                StandInHost.Press((KeyCode)Enum.Parse(typeof(KeyCode), a[0], true));
                break;
            case "click":
                // The reroll button is found by its object name. FindObjectsOfType skips inactive
                // objects, so a hidden button counts as absent.
                var button = UnityEngine.Object.FindObjectsOfType<Button>().FirstOrDefault(b => b.name == "RerollButton");
                if (button == null) Console.WriteLine("no reroll button on screen");
                else button.Click();
                break;
            case "frames":
                frames = int.Parse(a[0]);
                break;
            case "pause":
                // Any word other than "on" unpauses.
                PauseMenu.Paused = a[0] == "on";
                break;
            case "relicbar":
                _relicBar.SetActive(a[0] == "on");
                break;
            case "show":
                // What the screen shows once a frame has drawn it.
                StandInHost.Step();
                Show();
                // Returning here skips the frame step at the end, so show advances only the one
                // frame above.
                return;
            case "mod":
                Mod(a[0], a.Skip(1).ToArray());
                break;
            default:
                Console.WriteLine("unknown command: " + command);
                break;
        }
        StandInHost.Step(frames);
    }

    // Lines that another mod would write against the plug-in's API.
    private static void Mod(string what, string[] a)
    {
        switch (what)
        {
            case "filter":
                // With no names, the filter is removed. Otherwise a relic passes only if its
                // English display name matches none of the given words.
                RelicRerollsApi.RelicFilter = a.Length == 0 ? null : relic => !a.Contains(relic.englishDisplayName);
                break;
            case "limit":
                // One count applies to every rarity and to chests alike, and "off" removes the
                // limit.
                RelicRerollsApi.ScreenLimit = a[0] == "off" ? null : (rarity, isTreasure) => int.Parse(a[0]);
                break;
            case "shop":
                RelicRerollsApi.ShopEnabled = a[0] == "on";
                break;
            case "start":
                // "off" gives null, and any other word must be an integer.
                RelicRerollsApi.StartingRerolls = a[0] == "off" ? (int?)null : int.Parse(a[0]);
                break;
            case "autosave":
                RelicRerollsApi.AutoSave = a[0] == "on";
                break;
            case "slot":
                RelicRerollsApi.SaveSlot = a[0];
                break;
            case "adjust":
                RelicRerollsApi.AdjustRerolls(int.Parse(a[0]));
                Console.WriteLine("rerolls: " + RelicRerollsApi.Rerolls);
                break;
            default:
                Console.WriteLine("unknown mod command: " + what);
                break;
        }
    }

    private static void Show()
    {
        Console.WriteLine("rerolls: " + RelicRerollsApi.Rerolls);
        var button = UnityEngine.Object.FindObjectsOfType<Button>().FirstOrDefault(b => b.name == "RerollButton");
        Console.WriteLine(button == null ? "button: hidden"
            : $"button: \"{button.GetComponentInChildren<TextMeshProUGUI>().text}\"{(button.interactable ? "" : " (disabled)")}");
        var badge = UnityEngine.Object.FindObjectsOfType<Image>().FirstOrDefault(i => i.name == "PeglinRelicRerollsBadge");
        Console.WriteLine(badge == null ? "badge: hidden"
            : $"badge: die showing {badge.GetComponentsInChildren<TextMeshProUGUI>().First(t => t.name == "Count").text}, above the relic bar");
        // activeInHierarchy is false while the screen is hidden, so offers from a reward already
        // taken are not listed.
        if (_canvas.gameObject.activeInHierarchy)
            Console.WriteLine("relic screen: " + string.Join(" | ", _canvas.OfferedIcons.Select((icon, i) =>
                $"{i + 1}. {(icon.gameObject.activeInHierarchy ? Describe(icon.relic) : "(empty)")}")));
        if (_shop != null)
            Console.WriteLine("shop: " + string.Join(" | ", _shop.RelicItems.Select((item, i) => $"{i + 1}. "
                + (item == null ? "(gone)" : (item.Item is PurchasableRelic relic ? Describe(relic.Relic) : "Reroll die")
                    + (item.Purchased ? " (bought)" : $" {item.Item.GetCost()}g")))));
        var tooltip = TooltipManager.Instance.tooltip;
        if (tooltip.gameObject.activeInHierarchy)
            Console.WriteLine($"tooltip: {tooltip.nameText.text} - {tooltip.descriptionText.text}");
        // FindObjectsOfType ignores inactive objects, so this line appears only while the
        // confirmation is shown.
        var information = UnityEngine.Object.FindObjectsOfType<UpgradeConfirmationRelic>().FirstOrDefault();
        if (information != null) Console.WriteLine("upgrade information: " + Describe(information.relic));
    }

    private static string Describe(Relic relic)
    {
        // The consolation prize prints without a rarity.
        if (relic == _relics.consolationPrize) return relic.englishDisplayName;
        // NONE, the shop-only rarity, prints as "shop", and other rarities print in lower case;
        // for example, RARE prints as "rare".
        var rarity = relic.globalRarity == RelicRarity.NONE ? "shop" : relic.globalRarity.ToString().ToLowerInvariant();
        return $"{relic.englishDisplayName} ({rarity})";
    }

    /// <summary>
    /// Matching ignores case, so "Boss" gives BOSS. An unknown name throws ArgumentException, which
    /// Execute prints.
    /// </summary>
    private static RelicRarity Rarity(string name) => (RelicRarity)Enum.Parse(typeof(RelicRarity), name, true);

    private static MapController NewMap(CruciballManager cruciball, bool newGame, string seed)
    {
        var map = new GameObject("Map", typeof(MapController)).GetComponent<MapController>();
        map._loadMapData.NewGame = newGame;
        map._loadMapData.Seed = seed;
        map._cruciballManager = cruciball;
        return map;
    }

    // A new game or a load leaves the scenes before it.
    private static void NewScene()
    {
        // Only root objects with these names are destroyed, including inactive ones, since
        // FindObjectsOfTypeAll also returns inactive objects.
        foreach (var name in new[] { "Cruciball", "GameInit", "Map", "SaveManager" })
            foreach (var old in Resources.FindObjectsOfTypeAll<Transform>().Where(t => t.name == name && t.parent == null))
                UnityEngine.Object.Destroy(old.gameObject);
        // The step lets the deferred Destroy calls finish, so the old objects are gone before the
        // caller creates new ones with the same names.
        StandInHost.Step();
    }
}
