using System.IO;
using System.Linq;
using Xunit;

namespace PeglinRelicRerolls.Tests;

/// <summary>One test a job, run from the start as a player would, with the plug-in loaded by the stand-in BepInEx.</summary>
public class JobTests
{
    private const string Pools = "relics common A B C D E F";
    private const string RarePool = "relics rare R1 R2 R3 R4 R5 R6";
    /// <summary>
    /// Seven boss relics: with X7 owned, the boss test expects its two screens together to show
    /// exactly the six others.
    /// </summary>
    private const string BossPool = "relics boss X1 X2 X3 X4 X5 X6 X7";

    [Fact]
    public void LoadingWritesEverySettingReadsItBackAndWarnsOfAnotherGameVersion()
    {
        var game = new Game();
        // A version other than the one the plug-in was built for only warns; loading still goes
        // on, as the next assertion shows.
        string output = game.Start("2.1.0");
        Assert.Contains("was built for Peglin v2.0.12, but this is Peglin v2.1.0", output);
        Assert.Contains("PeglinRelicRerolls 1.1.0 loaded.", output);
        string config = File.ReadAllText(game.ConfigFile);
        // Every setting is written with its default on first load, so a missing key here means a
        // name or default changed.
        foreach (var key in new[] { "StartingRerolls = 5", "RerollHotkey = T", "ControllerRerollButton = JoystickButton9", "ShowRerollBadge = True",
                     "EnableLogging = True", "EnableBattleReroll = True", "EnableChestReroll = True", "ChestRareUpgradeChance = 0.15",
                     "ChestBossUpgradeChance = 0.001", "BossRerollLimit = 1", "EnableShopReroll = True", "EnableShopRelicReroll = True",
                     "ShopRerollLimit = 3", "ShopRerollCost = 20", "PenaltyLevels = 5,10,15", "PenaltyPerLevel = 1" })
            Assert.Contains(key, config);
        // This is BepInEx's layout: the description after ##, then the type and default lines. The
        // check uses \n endings, so it fails if the file is written with \r\n.
        Assert.Contains("## Rerolls granted at the start of every new run.\n# Setting type: Int32\n# Default value: 5", config);

        // Editing the file between loads stands for a player changing it by hand. The second Start
        // gives no warning, and the new run starts with 7.
        File.WriteAllText(game.ConfigFile, config.Replace("StartingRerolls = 5", "StartingRerolls = 7"));
        Assert.DoesNotContain("built for", game.Start());
        Assert.Contains("rerolls: 7", game.Run("newrun seed", "show"));
    }

    [Fact]
    public void TheLegacyConfigMovesOnlyWhenNoConfigHasTheNewName()
    {
        // Only the old file exists, so its values are taken and it is deleted. The new run starts
        // with its 8.
        var moved = new Game().With("com.evtadex.peglin.rerolls.cfg", "[General]\nStartingRerolls = 8\n");
        Assert.Contains("Moved settings from com.evtadex.peglin.rerolls.cfg", moved.Start());
        Assert.False(File.Exists(Path.Combine(moved.ConfigFolder, "com.evtadex.peglin.rerolls.cfg")));
        Assert.Contains("rerolls: 8", moved.Run("newrun seed", "show"));

        // With both names present the new file wins (2), and the old one is left in place rather
        // than merged or deleted.
        var kept = new Game().With("com.evtadex.peglin.rerolls.cfg", "[General]\nStartingRerolls = 8\n")
            .With("PeglinRelicRerolls.cfg", "[General]\nStartingRerolls = 2\n");
        Assert.DoesNotContain("Moved settings", kept.Start());
        Assert.True(File.Exists(Path.Combine(kept.ConfigFolder, "com.evtadex.peglin.rerolls.cfg")));
        Assert.Contains("rerolls: 2", kept.Run("newrun seed", "show"));
    }

    [Fact]
    public void ANewRunStartsWithFewerRerollsForEachPenaltyLevelReachedAndAContinuedRunKeepsItsCount()
    {
        var game = new Game();
        game.Start();
        // The defaults are 5 rerolls and penalty levels 5,10,15 at 1 each. Cruciball 10 reaches 5
        // and 10, so the run starts with 5 - 2 = 3.
        Assert.Contains("rerolls: 3", game.Run("cruciball 10", "newrun s1", "show"));
        // A new run starts again from 3; the +4 given to the previous run is not carried over.
        Assert.Contains("rerolls: 3", game.Run("mod adjust 4", "newrun s2 map", "show"));
        // The 3 + 3 = 6 is saved for seed s2, and continuing s2 restores it rather than
        // recomputing the start.
        Assert.Contains("rerolls: 6", game.Run("mod adjust 3", "save", "continue s2", "show"));
        // s3 has no saved count, so continuing it uses the start set by mod start. The expected 2
        // at cruciball 10 shows no penalty is taken from that value.
        Assert.Contains("rerolls: 2", game.Run("mod start 2", "continue s3", "show"));
    }

    [Fact]
    public void TheCountIsSavedPerSlotAndRestoredOnlyForItsOwnSeedWithTheLegacyFileReadUntilTheSlotHasItsOwn()
    {
        // The file under the old state name is read while the default slot has no file of its own.
        var game = new Game().With("PeglinRerolls.state", "seed=old\ncount=9\nused=2\n");
        game.Start();
        // The legacy seed matches, so its count of 9 is restored.
        Assert.Contains("rerolls: 9", game.Run("continue old", "show"));
        // The 5 - 2 = 3 is saved to the new slot file, and that save removes the legacy file so it
        // is not read again.
        game.Run("newrun s1", "mod adjust -2", "save");
        Assert.False(File.Exists(Path.Combine(game.ConfigFolder, "PeglinRerolls.state")));
        Assert.Contains("count=3", File.ReadAllText(Path.Combine(game.ConfigFolder, "PeglinRelicRerolls.state")));

        // Start reloads the plug-in, so the count must come back from the file, and only for the
        // seed it was saved with. For s2 it falls back to the starting 5 with a warning.
        game.Start();
        Assert.Contains("rerolls: 3", game.Run("continue s1", "show"));
        string other = game.Run("continue s2", "show");
        Assert.Contains("No saved rerolls for this run; using starting count 5", other);
        Assert.Contains("rerolls: 5", other);
    }

    [Fact]
    public void TheBossRewardRerollsOnceIntoUnofferedBossRelicsThatAreNeitherOwnedNorShopRelics()
    {
        var game = new Game();
        game.Start();
        // X7 is owned and S1 is a shop relic, so neither may be offered. The label shows the count
        // and the hotkey.
        string first = game.Run(Pools, BossPool, "relics shop S1", "own X7", "newrun s", "reward boss", "show");
        Assert.Contains("button: \"Reroll (5)  [T]\"", first);
        string second = game.Run("key T", "show");
        Assert.Contains("rerolls: 4", second);
        // Six distinct names over both screens means the reroll offered none of the first screen's
        // relics again.
        var offers = Game.Screen(first).Concat(Game.Screen(second)).ToArray();
        Assert.Equal(6, offers.Distinct().Count());
        Assert.All(offers, relic => Assert.Matches("^X[1-6] \\(boss\\)$", relic));

        // The default BossRerollLimit of 1 is already used. The second press plays the invalid
        // sound, disables the button with the reason, and leaves the offers as they were.
        string refused = game.Run("frames 20", "key T", "show");
        Assert.Contains("(sound: invalid selection)", refused);
        Assert.Contains("button: \"Rerolls - 4 (disabled, the floor boss reroll has been used)\" (disabled)", refused);
        Assert.Equal(Game.Screen(second), Game.Screen(refused));
        // While paused the button is hidden and the key does nothing, so the count stays at 4.
        string paused = game.Run("reward boss", "pause on", "key T", "show");
        Assert.Contains("button: hidden", paused);
        Assert.Contains("rerolls: 4", paused);
    }

    [Fact]
    public void TheBossLimitLiftsAtMinusOneAndTheRerollRecyclesThenRefundsWhenThePoolRunsOut()
    {
        // A value of -1 lifts the one-reroll limit on boss screens.
        var game = new Game().With("PeglinRelicRerolls.cfg", "[Relic Screens]\nBossRerollLimit = -1\n");
        game.Start();
        // The controller button rerolls just as the hotkey does.
        game.Run("relics boss X1 X2 X3 X4", "newrun s", "reward boss", "key JoystickButton9", "frames 20");
        // With only four boss relics, nothing unseen is left by the second reroll. The
        // do-not-offer list is recycled and the reroll goes ahead, so two spent from 5 leaves 3.
        string recycled = game.Run("key T", "frames 20", "show");
        Assert.Contains("Do-not-offer list was full: recycled it", recycled);
        Assert.Contains("rerolls: 3", recycled);

        var empty = new Game().With("PeglinRelicRerolls.cfg", "[Relic Screens]\nBossRerollLimit = -1\n");
        empty.Start();
        // Both boss relics are already on screen, so there is nothing to reroll into. The reroll
        // is refunded, leaving 5, and the button states why.
        string none = empty.Run("relics boss X1 X2", "newrun s", "reward boss", "click", "show");
        Assert.Contains("button: \"Rerolls - 5 (disabled, no more boss relics to reroll into)\" (disabled)", none);
        Assert.Contains("rerolls: 5", none);
    }

    [Fact]
    public void AScreenOfferingMixedRaritiesRerollsEachSlotAtItsOwnRarity()
    {
        var game = new Game();
        game.Start();
        // Crown is rare although it sits in the boss pool, so its slot rerolls from the rare pool
        // and every offer starts with R.
        string output = game.Run(RarePool, "relics boss Crown:rare", "newrun s", "reward boss", "key T", "show");
        Assert.Contains("Rerolled at each slot's own rarity", output);
        Assert.Equal(new[] { "R" }, Game.Screen(output).Select(relic => relic.Substring(0, 1)).Distinct());
    }

    [Fact]
    public void AChestRerollMayUpgradeItsRarityAndABossRollCelebratesWithBombs()
    {
        // Both chances at 1 make every chest reroll upgrade. The next check shows the upgrade goes
        // one tier at a time: a common chest becomes rare, not boss.
        var game = new Game().With("PeglinRelicRerolls.cfg", "[Relic Screens]\nChestRareUpgradeChance = 1\nChestBossUpgradeChance = 1\n");
        game.Start();
        string rare = game.Run(Pools, RarePool, BossPool, "newrun s", "chest common", "key T", "show");
        Assert.All(Game.Screen(rare), relic => Assert.EndsWith("(rare)", relic));
        // A rare chest rerolled into boss outside a battle skips the bomb celebration.
        Assert.Contains("Bomb celebration skipped", game.Run("take 1", "chest rare", "frames 20", "key T"));

        // Inside a battle the same upgrade drops bombs. The frames let them appear and then clear,
        // so the count goes from positive back to 0.
        string bombs = game.Run("battle", "chest rare", "frames 20", "key T", "frames 30", "frames 90");
        Assert.All(Game.Screen(game.Run("show")), relic => Assert.EndsWith("(boss)", relic));
        Assert.Contains("Chest rerolled into a boss relic!", bombs);
        // The output is passed as the message so a failure prints what was seen.
        Assert.True(bombs.Contains("(sound: BombExplosion)"), bombs);
        Assert.Matches("bombs on screen: [1-9][0-9]*\n(.|\n)*bombs on screen: 0\n", bombs);
    }

    [Fact]
    public void ACommonChestKeepsItsRarityAtZeroChanceAndNoButtonShowsWhenChestRerollsAreOff()
    {
        var game = new Game().With("PeglinRelicRerolls.cfg", "[Relic Screens]\nChestRareUpgradeChance = 0\n");
        game.Start();
        // At chance 0 a common chest never upgrades, so every rerolled offer stays common.
        string common = game.Run(Pools, RarePool, "newrun s", "chest common", "key T", "show");
        Assert.All(Game.Screen(common), relic => Assert.EndsWith("(common)", relic));

        var off = new Game().With("PeglinRelicRerolls.cfg", "[Relic Screens]\nEnableChestReroll = false\n");
        off.Start();
        // With chest rerolls off, the button is hidden and the hotkey spends nothing.
        string hidden = off.Run(Pools, "newrun s", "chest common", "key T", "show");
        Assert.Contains("button: hidden", hidden);
        Assert.Contains("rerolls: 5", hidden);
    }

    [Fact]
    public void TheShopSellsAPricedRerollDieThatAClickBuysAndThatShowsItsOwnTooltip()
    {
        var game = new Game();
        game.Start();
        // The die takes the first common slot. Its 80g is in line with ShopRerollCost in
        // RuleTests: 20 times 2 is 40, doubled by greed.
        string shop = game.Run(Pools, RarePool, "relics shop S1 S2", "newrun s", "greed", "shop 2", "show");
        Assert.Equal("Reroll die 80g", Game.Shelf(shop)[0]);
        // Only the die's slot shows the reroll tooltip, with the number inside a color tag.
        string tooltip = game.Run("hover 1", "show");
        Assert.Contains("tooltip: Reroll - Gain <color=#3A9A2A>1</color>", tooltip);
        Assert.DoesNotContain("tooltip: Reroll", game.Run("hover 2", "show"));
        // Selecting the die buys it for one more reroll (6) and marks it bought. Selecting a relic
        // still shows the game's upgrade information.
        string bought = game.Run("select 1", "select 2", "show");
        Assert.Contains("rerolls: 6", bought);
        Assert.Equal("Reroll die (bought)", Game.Shelf(bought)[0]);
        Assert.Contains("upgrade information: ", bought);

        var rareOnly = new Game();
        rareOnly.Start();
        // With only rare relics the die takes the first rare slot and costs the plain 20g.
        Assert.Equal("Reroll die 20g", Game.Shelf(rareOnly.Run(RarePool, "newrun s", "shop", "show"))[0]);
        Assert.Contains("rerolls: 6", rareOnly.Run("buy 1", "show"));
    }

    [Fact]
    public void TheShopRerollReplacesUnboughtRelicsAtTheirPriceUpToTheShopLimitAndRefundsWhenNothingChanges()
    {
        // ShopRerollLimit 1 allows one relic reroll in this shop.
        var game = new Game().With("PeglinRelicRerolls.cfg", "[Shop]\nShopRerollLimit = 1\nEnableShopReroll = false\n");
        game.Start();
        string before = game.Run(Pools, RarePool, "relics shop S1 S2", "newrun s", "shop", "buy 1", "show");
        Assert.Contains("button: \"Reroll shop relics (5, 1 left in this shop)  [T]\"", before);
        // The bought first slot stays. Every other slot gets a new relic of its own kind at that
        // kind's price, and none repeats from before.
        string after = game.Run("key T", "show");
        var old = Game.Shelf(before);
        var now = Game.Shelf(after);
        Assert.Equal(old[0], now[0]);
        Assert.Matches("^[A-F] \\(common\\) 50g$", now[1]);
        Assert.Matches("^R[1-6] \\(rare\\) 100g$", now[2]);
        Assert.Matches("^S[12] \\(shop\\) 80g$", now[3]);
        Assert.Empty(old.Skip(1).Intersect(now.Skip(1)));
        // One reroll spent from 5 leaves 4 and uses up the shop's limit, so the button disables.
        Assert.Contains("rerolls: 4", after);
        Assert.Contains("button: \"Rerolls - 4 (disabled, this shop's 1 rerolls have been used)\" (disabled)", after);

        var refund = new Game().With("PeglinRelicRerolls.cfg", "[Shop]\nEnableShopReroll = false\n");
        refund.Start();
        // A single common relic leaves nothing to change to, so the reroll is refunded and the
        // count stays 5. Leaving the shop hides the button.
        string none = refund.Run("relics common A", "newrun s", "shop", "key T", "show");
        Assert.Contains("button: \"Rerolls - 5 (disabled, no more relics to reroll into)\" (disabled)", none);
        Assert.Contains("button: hidden", refund.Run("leave", "show"));
    }

    [Fact]
    public void TheBadgeShowsTheCountAboveTheRelicBarOnlyWhileTheBarIsShown()
    {
        var game = new Game();
        game.Start();
        // The badge follows the count (5, then 5 - 3 = 2) and hides along with the relic bar.
        Assert.Contains("badge: die showing 5, above the relic bar", game.Run("newrun s", "relicbar on", "frames 40", "show"));
        Assert.Contains("badge: die showing 2, above the relic bar", game.Run("mod adjust -3", "show"));
        Assert.Contains("badge: hidden", game.Run("relicbar off", "show"));

        var off = new Game().With("PeglinRelicRerolls.cfg", "[General]\nShowRerollBadge = false\n");
        off.Start();
        // ShowRerollBadge off keeps the badge hidden even while the bar shows.
        Assert.Contains("badge: hidden", off.Run("newrun s", "relicbar on", "frames 40", "show"));
    }

    [Fact]
    public void TheCruciballScreenTellsOfThePenaltyOnPenaltyLevelsOnly()
    {
        var game = new Game();
        game.Start();
        // Level 5 is a penalty level; level 6 is not, so its line ends right after the level. Any
        // \r is dropped so the check holds on either line ending.
        Assert.Contains("cruciball screen: Cruciball level 5. Start with 1 fewer relic reroll.", game.Run("cruciball 5"));
        Assert.Contains("cruciball screen: Cruciball level 6.\n", game.Run("cruciball 6").Replace("\r", ""));

        var plural = new Game().With("PeglinRelicRerolls.cfg", "[Cruciball]\nPenaltyPerLevel = 2\n");
        plural.Start();
        // A penalty above 1 takes the plural.
        Assert.Contains("Start with 2 fewer relic rerolls.", plural.Run("cruciball 15"));
    }

    [Fact]
    public void WithLoggingOffInfoLinesAreSilentAndWarningsStay()
    {
        var game = new Game().With("PeglinRelicRerolls.cfg", "[General]\nEnableLogging = false\n");
        game.Start();
        // The run includes a reroll, a save and a continue on another seed, so info lines would
        // otherwise be written. The seed-mismatch warning still shows.
        string output = game.Run(BossPool, "newrun s1", "reward boss", "key T", "save", "continue s2");
        Assert.DoesNotContain("[Info", output);
        Assert.Contains("[Warning:PeglinRelicRerolls] No saved rerolls for this run", output);
    }

    [Fact]
    public void AnotherModCanFilterLimitKeepTheShopOutSetTheStartStopSavesNameTheSlotAndHearEachReroll()
    {
        var game = new Game();
        game.Start();
        // mod start 2 sets the run's start, and a screen limit of 0 hides the button.
        game.Run(Pools, BossPool, "mod start 2", "newrun s", "mod filter X1 X2 X3 X4", "mod limit 0", "reward boss");
        Assert.Contains("button: hidden", game.Run("show"));
        // With limit 1 the first reroll goes ahead and is reported to the other mod. The second is
        // refused with 2 - 1 = 1 left.
        string limited = game.Run("mod limit 1", "reward boss", "key T", "frames 20", "key T", "show");
        Assert.Contains("[other mod] reroll from relic_screen:", limited);
        Assert.DoesNotContain("X1", Game.Line(limited, "[other mod]"));
        Assert.Contains("button: \"Rerolls - 1 (disabled, this screen's reroll limit has been used)\" (disabled)", limited);

        // mod shop off keeps the die off the shelf.
        Assert.DoesNotContain("Reroll die", game.Run("take 1", "mod shop off", "shop", "show"));
        // After slot second is named, the save goes to its own file. With autosave off the later
        // save writes nothing, so the file keeps count=1 and the default slot file is never
        // created.
        game.Run("leave", "mod slot second", "save", "mod autosave off", "mod adjust 5", "save");
        Assert.Contains("count=1", File.ReadAllText(Path.Combine(game.ConfigFolder, "PeglinRelicRerolls.second.state")));
        Assert.False(File.Exists(Path.Combine(game.ConfigFolder, "PeglinRelicRerolls.state")));
        // The count of 6 minus 9 stops at 0.
        Assert.Contains("rerolls: 0", game.Run("mod adjust -9"));
        // A folder in the file's place makes the write fail, which logs a warning rather than
        // throwing out of Run.
        Directory.CreateDirectory(Path.Combine(game.ConfigFolder, "PeglinRelicRerolls.broken.state"));
        Assert.Contains("[Warning:PeglinRelicRerolls] Could not write", game.Run("mod autosave on", "mod slot broken", "save"));
    }
}
