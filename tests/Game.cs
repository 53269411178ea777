using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Peglin.ClassSystem;
using PeglinRelicRerolls;
using PeglinRelicRerolls.Core;
using Saving;
using Scenarios.Shop;
using Xunit;

// The game, the engine and the plug-in's static state are one per process, as in the game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeglinRelicRerolls.Tests;

/// <summary>
/// A game folder, started as a player starts the game: the start loads Plugin as BepInEx does,
/// and commands play the game and its player. Each call returns what was printed.
/// </summary>
internal sealed class Game
{
    public Game() => Directory.CreateDirectory(ConfigFolder);

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "relic-rerolls-" + Guid.NewGuid().ToString("N"));

    public string ConfigFolder => Path.Combine(Folder, "BepInEx", "config");

    public string ConfigFile => Path.Combine(ConfigFolder, "PeglinRelicRerolls.cfg");

    /// <summary>Writes a file under BepInEx/config before the game starts.</summary>
    public Game With(string file, string text)
    {
        File.WriteAllText(Path.Combine(ConfigFolder, file), text);
        return this;
    }

    /// <summary>Quits any game that ran before, then starts this one.</summary>
    public string Start(string version = "2.0.12")
    {
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        UnityEngine.StandInHost.Reset();
        RelicRerollsApi.RelicFilter = null;
        RelicRerollsApi.ScreenLimit = null;
        RelicRerollsApi.ShopEnabled = true;
        RelicRerollsApi.StartingRerolls = null;
        RelicRerollsApi.AutoSave = true;
        RelicRerollsApi.SaveSlot = StateSlots.DefaultSlot;
        PauseMenu.Paused = false;
        ShopManager.isOpen = false;
        PersistentPlayerData.Instance.SetSelectedCruciballLevel(Class.Peglin, 0);
        // Loading takes a moment, so a reroll from a game before is past its debounce.
        UnityEngine.StandInHost.Step(30);
        return Capture(() => Program.Start(Folder, version));
    }

    public string Run(params string[] lines) => Capture(() => Array.ForEach(lines, Program.Execute));

    /// <summary>The relics on the relic screen in the last "show" of the output.</summary>
    public static string[] Screen(string output) => Names(output, "relic screen: ");

    /// <summary>The shop's slots in the last "show" of the output, as printed.</summary>
    public static string[] Shelf(string output) => Names(output, "shop: ");

    public static string Line(string output, string start) => output.Split('\n').Last(l => l.StartsWith(start)).Trim();

    private static string[] Names(string output, string start)
        => Line(output, start).Substring(start.Length).Split(" | ").Select(slot => slot.Substring(slot.IndexOf(' ') + 1)).ToArray();

    private static string Capture(Action action)
    {
        var before = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(before);
        }
        return output.ToString();
    }
}
