using HarmonyLib;
using PeglinUI;
using Relics;
using TMPro;
using UnityEngine;

namespace PeglinRelicRerolls;

/// <summary>
/// A fake relic carrying the reroll die's name and description, shown through the game's own
/// relic tooltip whenever the die is hovered (chest, miniboss, shop).
/// </summary>
internal static class RerollTooltip
{
    public const string Title = "Reroll";

    public const string Description =
        "Gain <color=#3A9A2A>1</color> <color=#D2662E>Reroll</color>. Use it to swap the relics offered after minibosses and bosses, in chests, or in the shop.";

    private static Relic _relic;

    public static Relic Relic
    {
        get
        {
            // Created once and cached. The tooltip patch recognises the die by comparing against
            // this same instance.
            if (_relic == null)
            {
                _relic = ScriptableObject.CreateInstance<Relic>();
                _relic.name = "PeglinRelicRerollsReroll";
                _relic.locKey = "peglinrerolls_reroll";
                _relic.sprite = DieSprite.Get();
                // No scene or asset references this runtime instance, so the flag keeps Unity's
                // unused-asset sweep from unloading it.
                _relic.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }

            return _relic;
        }
    }
}

/// <summary>
/// The game's relic tooltip can't describe the fake relic, so fill the panel with the die's
/// name and description instead.
/// </summary>
[HarmonyPatch(typeof(Tooltip), nameof(Tooltip.Initialize), new[] { typeof(Relic) })]
internal static class RelicTooltipPatch
{
    private static bool Prefix(Tooltip __instance, Relic relic)
    {
        var localize = __instance.descriptionText.GetComponent<I2.Loc.Localize>();

        if (relic == null || relic != RerollTooltip.Relic)
        {
            // Re-enable the component so the relic's name and keyword links localize again.
            if (localize != null) localize.enabled = true;
            return true;
        }

        // Disabled so localization doesn't overwrite the text set below. Any other relic turns it
        // back on.
        if (localize != null) localize.enabled = false;

        __instance.nameText.gameObject.SetActive(true);
        __instance.damageInfo.gameObject.SetActive(false);

        __instance.nameText.text = RerollTooltip.Title;
        __instance.descriptionText.text = RerollTooltip.Description;
        __instance.keywordDesc?.UpdateString("none");
        // Zeroed along with the keyword string so no keywords from the previously shown relic
        // remain.
        Traverse.Create(__instance).Field("_keywordDescCount").SetValue(0);
        __instance.cruciballIndicator.gameObject.SetActive(false);
        return false;
    }
}
