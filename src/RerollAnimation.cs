using System.Collections;
using UnityEngine;

namespace PeglinRelicRerolls;

/// <summary>
/// The flip that shows a slot has changed, run on the HUD's coroutine host in unscaled time so it
/// plays while the game is paused or slowed.
/// </summary>
internal static class RerollAnimation
{
    private const float StaggerSeconds = 0.05f;
    private const float FlipSeconds = 0.15f;

    /// <summary>Flips the slot in, each slot after the one before it by its index.</summary>
    public static void FlipIn(Transform target, int index)
        => RerollHud.RunCoroutine(Flip(target, index * StaggerSeconds));

    /// <summary>One UI sound for the whole reroll.</summary>
    public static void PlaySound() => PeglinUI.UIAudioManager.ButtonClickSfxRequested?.Invoke();

    private static IEnumerator Flip(Transform target, float delay)
    {
        if (delay > 0f) yield return new WaitForSecondsRealtime(delay);
        float start = Time.unscaledTime;
        for (float t = 0f; t < 1f; t = (Time.unscaledTime - start) / FlipSeconds)
        {
            // The slot may be destroyed mid-flip, for example when its screen closes.
            if (target == null) yield break;
            target.localScale = new Vector3(t, 1f, 1f);
            yield return null;
        }
        if (target != null) target.localScale = Vector3.one;
    }
}
