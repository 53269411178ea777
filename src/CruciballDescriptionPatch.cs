using HarmonyLib;
using TMPro;

namespace PeglinRelicRerolls
{
    // Cruciball levels can each take away starting rerolls. The level screen's class
    // description is the natural place to explain it. The selected class is read
    // from the selector's private field, injected by Harmony.
    [HarmonyPatch(typeof(PeglinUI.MainMenu.Cruciball.CruciballLevelSelector), nameof(PeglinUI.MainMenu.Cruciball.CruciballLevelSelector.UpdateCruciballSelection))]
    internal static class CruciballDescriptionPatch
    {
        private static void Postfix(
            PeglinUI.MainMenu.Cruciball.CruciballLevelSelector __instance,
            Peglin.ClassSystem.Class ____selectedClass)
        {
            // The level for the class currently selected, so the text follows class changes.
            int level = Saving.PersistentPlayerData.Instance.GetSelectedCruciballLevel(____selectedClass);
            int perLevel = Plugin.CruciballPenaltyPerLevel.Value;
            int[] penaltyLevels = Core.RerollRules.ParsePenaltyLevels(Plugin.CruciballPenaltyLevels.Value);
            // On levels that carry no penalty, the game's text stays unchanged.
            if (!Core.RerollRules.IsPenaltyLevel(perLevel, penaltyLevels, level))
            {
                return;
            }
            TMP_Text description = __instance.currentLevelDescText;
            if (description == null)
            {
                return;
            }
            string word = perLevel == 1 ? "relic reroll" : "relic rerolls";
            // The postfix appends after the game has set the text. For example, perLevel 2 adds "
            // Start with 2 fewer relic rerolls."
            description.text += string.Format(" Start with {0} fewer {1}.", perLevel, word);
        }
    }
}
