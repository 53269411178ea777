using System.Linq;
using BepInEx;
using Cruciball;
using HarmonyLib;
using PeglinRelicRerolls.Core;
using UnityEngine;

namespace PeglinRelicRerolls
{
    internal static class RerollState
    {
        private const string DefaultSlotFileName = "PeglinRelicRerolls.state";

        private static readonly RerollCounter Counter = new RerollCounter();

        /// <summary>
        /// One state file per save slot, in the BepInEx config folder.
        /// </summary>
        private static string FilePath(string slot) => System.IO.Path.Combine(Paths.ConfigPath, StateSlots.FileName(slot));

        public static int Count => Counter.Count;
        public static int Used => Counter.Used;

        public static void ResetForNewRun(CruciballManager cruciball)
        {
            // No CruciballManager counts as level 0.
            int crucLevel = cruciball != null ? cruciball.currentCruciballLevel : 0;
            Counter.Reset(StartingCountFor(crucLevel));
            ModLog.Info($"New run (cruciball {crucLevel}): rerolls set to {Count}");
        }

        /// <summary>Grants rerolls right now. Does not save to the file.</summary>
        public static void Add(int amount) => Counter.Add(amount);

        /// <summary>Adjusts the count by any amount - the counterpart of <see cref="Add"/>.</summary>
        public static void Adjust(int amount) => Counter.Adjust(amount);

        /// <summary>Spends one reroll if any are left, reporting whether it did.</summary>
        public static bool TrySpend() => Counter.TrySpend();

        /// <summary>Gives back a reroll after a failed spend.</summary>
        public static void Refund() => Counter.Refund();

        /// <summary>
        /// Rerolls a new run starts with, for a given cruciball level. The API's
        /// override gets first say; otherwise the configuration decides.
        /// </summary>
        public static int StartingCountFor(int cruciballLevel)
            => RelicRerollsApi.StartingCount() ?? ConfiguredStartingCount(cruciballLevel);

        private static int ConfiguredStartingCount(int cruciballLevel)
            => RerollRules.StartingCount(Plugin.StartingRerolls.Value,
                Plugin.CruciballPenaltyPerLevel.Value,
                RerollRules.ParsePenaltyLevels(Plugin.CruciballPenaltyLevels.Value),
                cruciballLevel);

        /// <summary>
        /// Writes the current state to the current save slot's state file.
        /// Does nothing when no save slot is known.
        /// </summary>
        public static void Commit()
        {
            // With no known slot, nothing is written.
            if (!RelicRerollsApi.TryCurrentSlot(out string slot)) return;

            string path = FilePath(slot);
            try
            {
                // The snapshot is tagged with the current seed so Restore can tell whether it
                // belongs to this run.
                System.IO.File.WriteAllText(path, Counter.Snapshot(StaticGameData.currentSeed).Serialize());
                // Once the default slot has its own file, the legacy file is
                // no longer needed - remove it rather than leave it stale.
                string legacyFile = System.IO.Path.Combine(Paths.ConfigPath, Plugin.LegacyStateFile);
                // This is reached only after the write succeeded, because a failed write throws
                // first and the legacy file stays.
                if (IsDefaultSlot(slot) && System.IO.File.Exists(legacyFile)) System.IO.File.Delete(legacyFile);
            }
            catch (System.Exception ex)
            {
                // Write failures are logged rather than thrown, so the game carries on with the
                // count in memory.
                Plugin.Log?.LogWarning($"Could not write {path}: {ex.Message}");
            }
        }

        /// <summary>
        /// Restores the count on continue from the slot's state file, resolved
        /// against this run's seed and the starting count for the run's
        /// cruciball level.
        /// </summary>
        public static void Restore()
        {
            if (!RelicRerollsApi.TryCurrentSlot(out string slot)) return;

            string path = FilePath(slot);
            string raw = null;
            try
            {
                // The default slot's legacy .state file is still accepted
                // until its own file exists.
                string legacy = System.IO.Path.Combine(Paths.ConfigPath, Plugin.LegacyStateFile);
                string source = StateSlots.ReadLegacyFile(IsDefaultSlot(slot), System.IO.File.Exists(path))
                    ? legacy
                    : path;
                // A missing file, like a failed read, leaves raw null for ResolveOnContinue.
                if (System.IO.File.Exists(source)) raw = System.IO.File.ReadAllText(source);
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"Could not read {path}: {ex.Message}"); }

            // FindObjectsOfTypeAll also finds inactive objects. With no CruciballManager, the
            // level is taken as 0.
            var cruciball = Resources.FindObjectsOfTypeAll<CruciballManager>().FirstOrDefault();
            int starting = StartingCountFor(cruciball != null ? cruciball.currentCruciballLevel : 0);
            string seed = StaticGameData.currentSeed;
            var snapshot = RerollSnapshot.ResolveOnContinue(raw, seed, starting);
            Counter.Restore(snapshot);
            // Only a snapshot whose seed matches this run is logged as restored; anything else is
            // reported as the starting count.
            if (RerollSnapshot.TryParse(raw, out RerollSnapshot saved) && saved.Seed == seed)
                ModLog.Info($"Continued run: rerolls restored to {Count}");
            else
                Plugin.Log.LogWarning($"No saved rerolls for this run; using starting count {Count}");
        }

        /// <summary>True for the default save slot, whose history the legacy file also holds.</summary>
        private static bool IsDefaultSlot(string slot) => StateSlots.FileName(slot) == DefaultSlotFileName;
    }

    /// <summary>
    /// The HUD is created once any relic bar is enabled; Ensure returns at once if it already
    /// exists.
    /// </summary>
    [HarmonyPatch(typeof(RelicUI), "OnEnable")]
    internal static class RelicBarEnablePatch
    {
        private static void Postfix() => RerollHud.Ensure();
    }

    /// <summary>
    /// Once the relic screen has laid out its relics, the reroll session begins for it when the
    /// matching setting is on.
    /// </summary>
    [HarmonyPatch(typeof(PeglinUI.PostBattle.BattleUpgradeCanvas), "SetupRelicGrant")]
    internal static class RelicGrantPatch
    {
        private static void Postfix(PeglinUI.PostBattle.BattleUpgradeCanvas __instance, Relics.RelicRarity rarity, bool isTreasure)
        {
            if ((isTreasure ? Plugin.EnableChestReroll : Plugin.EnableBattleReroll).Value)
                RelicRerollSession.Begin(__instance, rarity, isTreasure);
        }
    }
}
