/*
 * Plugin entry point that BepInEx loads. On Awake it sets up logging, moves settings over from an
 * older config file name, and warns when the running game version differs from the one this build
 * targets. It then binds every setting and applies all Harmony patches in the assembly. The
 * settings are static, so patches and helpers anywhere in the mod can read them. The logger is
 * assigned first because the migration and the version check write to it, and migration runs
 * before the binds so that they read the moved values.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PeglinRelicRerolls
{
    /// <summary>
    /// BepInEx uses Guid as the plugin's identity and as the config file's name. The same string
    /// names the Harmony instance, which tags its patches.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "PeglinRelicRerolls";
        public const string Name = "PeglinRelicRerolls";
        public const string Version = "1.1.0";
        /// <summary>
        /// Compared exactly against Application.version. Any other string, newer or older, produces
        /// the warning.
        /// </summary>
        public const string SupportedGameVersion = "2.0.12";
        private const string LegacyConfigFile = "com.evtadex.peglin.rerolls.cfg";
        internal const string LegacyStateFile = "PeglinRerolls.state";

        /// <summary>
        /// Assigned first in Awake, before anything else that logs.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Static entries filled by the Bind calls in Awake. They stay null until Awake runs, and
        /// ModLog.Info allows for that by still logging when EnableLogging is null.
        /// </summary>
        internal static ConfigEntry<int> StartingRerolls;
        internal static ConfigEntry<bool> EnableBattleReroll;
        internal static ConfigEntry<bool> EnableChestReroll;
        internal static ConfigEntry<bool> EnableShopReroll;
        internal static ConfigEntry<bool> EnableShopRelicReroll;
        internal static ConfigEntry<int> ShopRerollLimit;
        internal static ConfigEntry<int> ShopRerollCost;
        internal static ConfigEntry<double> ChestRareUpgradeChance;
        internal static ConfigEntry<double> ChestBossUpgradeChance;
        internal static ConfigEntry<KeyboardShortcut> RerollHotkey;
        internal static ConfigEntry<KeyboardShortcut> ControllerRerollButton;
        internal static ConfigEntry<bool> ShowRerollBadge;
        internal static ConfigEntry<bool> EnableLogging;
        internal static ConfigEntry<int> BossRerollLimit;
        internal static ConfigEntry<string> CruciballPenaltyLevels;
        internal static ConfigEntry<int> CruciballPenaltyPerLevel;

        // Shown next to every key binding instead of repeating the tip in each description.
        private const string KeyHelp =
            " Key names: https://docs.unity3d.com/ScriptReference/KeyCode.html";

        // Always off in this build.
        internal static bool DevModeActive { get { return false; } }

        private void CheckGameVersion()
        {
            // A mismatch only produces a warning; the mod keeps loading.
            string gameVersion = Application.version;
            if (gameVersion == SupportedGameVersion)
            {
                return;
            }
            Log.LogWarning(
                "PeglinRelicRerolls " + Version + " was built for Peglin v" + SupportedGameVersion
                + ", but this is Peglin v" + gameVersion + ". Rerolls may not work correctly until the "
                + "mod is updated for this game version.");
        }

        // Settings under the old config file name move over, unless a config under
        // the new name already exists.
        private void MigrateLegacyConfig()
        {
            string legacy = Path.Combine(Paths.ConfigPath, LegacyConfigFile);
            // Skips when there is nothing to move, or when the new file already exists, so a
            // config the player already has under the new name is never overwritten.
            if (!File.Exists(legacy) || File.Exists(Config.ConfigFilePath))
            {
                return;
            }
            try
            {
                // The file is moved rather than copied, so the old name cannot trigger migration
                // again. Reload makes the loaded config match the moved file before any Bind reads
                // it.
                File.Move(legacy, Config.ConfigFilePath);
                Config.Reload();
                Log.LogInfo("Moved settings from " + LegacyConfigFile + " to " + Path.GetFileName(Config.ConfigFilePath) + ".");
            }
            catch (System.Exception e)
            {
                // A failed move only logs a warning. The new file then doesn't exist, so the binds
                // below write their defaults.
                Log.LogWarning("Couldn't move " + LegacyConfigFile + " to the new config name: " + e.Message);
            }
        }

        private void Awake()
        {
            Log = Logger;
            MigrateLegacyConfig();
            CheckGameVersion();

            // Bind returns the value already stored in the config file when there is one,
            // otherwise it writes this default. The section name groups entries in the file.
            StartingRerolls = Config.Bind(
                "General",
                "StartingRerolls",
                5,
                "Rerolls granted at the start of every new run.");
            RerollHotkey = Config.Bind(
                "General",
                "RerollHotkey",
                new KeyboardShortcut(KeyCode.T),
                "Keyboard shortcut for the reroll button on relic screens and in the shop." + KeyHelp);
            // KeyboardShortcut can hold joystick buttons as well, because they are KeyCode values.
            ControllerRerollButton = Config.Bind(
                "General",
                "ControllerRerollButton",
                new KeyboardShortcut(KeyCode.JoystickButton9),
                "Controller button for rerolling. Default JoystickButton9 is clicking the right stick (R3) on Xbox-layout controllers, including PlayStation and other pads when Steam Input is on. Set to None to disable." + KeyHelp);
            ShowRerollBadge = Config.Bind(
                "General",
                "ShowRerollBadge",
                true,
                "Show a die with your reroll count above the relic bar, whenever the relic bar is on screen.");
            EnableLogging = Config.Bind(
                "General",
                "EnableLogging",
                true,
                "Write reroll details (offers, do-not-offer lists, saves) to BepInEx/LogOutput.log. Warnings and errors are always logged.");
            EnableBattleReroll = Config.Bind(
                "Relic Screens",
                "EnableBattleReroll",
                true,
                "Show the reroll button on the relic reward screen after miniboss/boss battles. Rerolls keep the same rarity.");
            EnableChestReroll = Config.Bind(
                "Relic Screens",
                "EnableChestReroll",
                true,
                "Show the reroll button when opening a treasure chest.");
            // AcceptableValueRange limits the chance to 0..1, and BepInEx clamps out-of-range
            // values read from the file.
            ChestRareUpgradeChance = Config.Bind(
                "Relic Screens",
                "ChestRareUpgradeChance",
                0.15,
                new ConfigDescription(
                    "Chance that rerolling a common chest offers a rare relic instead.",
                    new AcceptableValueRange<double>(0.0, 1.0)));
            ChestBossUpgradeChance = Config.Bind(
                "Relic Screens",
                "ChestBossUpgradeChance",
                0.001,
                new ConfigDescription(
                    "Chance of something special when rerolling a rare chest.",
                    new AcceptableValueRange<double>(0.0, 1.0)));
            // Plain int with no range check, so -1 and any other value pass through exactly as
            // written.
            BossRerollLimit = Config.Bind(
                "Relic Screens",
                "BossRerollLimit",
                1,
                "Rerolls allowed on the floor boss relic reward. Set to -1 for no limit.");
            EnableShopReroll = Config.Bind(
                "Shop",
                "EnableShopReroll",
                true,
                "Replace one common relic in each shop with a purchasable reroll (one per shop).");
            EnableShopRelicReroll = Config.Bind(
                "Shop",
                "EnableShopRelicReroll",
                true,
                "Allow spending a reroll in the shop to reroll its unbought relics.");
            ShopRerollLimit = Config.Bind(
                "Shop",
                "ShopRerollLimit",
                3,
                "How many times each shop's relics can be rerolled. Set to -1 for no limit.");
            ShopRerollCost = Config.Bind(
                "Shop",
                "ShopRerollCost",
                20,
                "Gold cost of a reroll in the shop. Doubled by Wand of Greed and in act 4, like relic prices.");
            // Kept as text. CruciballDescriptionPatch parses it with
            // RerollRules.ParsePenaltyLevels each time the level screen updates its selection.
            CruciballPenaltyLevels = Config.Bind(
                "Cruciball",
                "PenaltyLevels",
                "5,10,15",
                "Comma-separated cruciball levels that each reduce your starting rerolls.");
            // Read together with PenaltyLevels by CruciballDescriptionPatch, which also uses this
            // count to choose singular or plural wording.
            CruciballPenaltyPerLevel = Config.Bind(
                "Cruciball",
                "PenaltyPerLevel",
                1,
                "Rerolls removed for each penalty level reached. Set to 0 to disable.");

            // Applies every HarmonyPatch class in this assembly, including the bomb prefab capture
            // and the cruciball description patch. It runs last, so all settings are bound before
            // any patch can read them.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo(Name + " " + Version + " loaded.");
        }
    }
}
