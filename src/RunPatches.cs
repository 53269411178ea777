using HarmonyLib;
using Map;

namespace PeglinRelicRerolls;

/// <summary>
/// Starting a new game resets the reroll count and ends any open relic reroll session.
/// </summary>
[HarmonyPatch(typeof(GameInit), "Start")]
internal static class NewRunPatch
{
    private static void Prefix(GameInit __instance, Cruciball.CruciballManager ____cruciballManager)
    {
        // Only a new game resets. A continued run keeps the count restored on load.
        if (Traverse.Create(__instance).Field("LoadData").Field("NewGame").GetValue<bool>())
        {
            RerollState.ResetForNewRun(____cruciballManager);
            RelicRerollSession.EndInstance();
        }
    }
}

/// <summary>
/// The same reset when a new game starts straight on the map.
/// </summary>
[HarmonyPatch(typeof(MapController), "Start")]
internal static class NewRunMapPatch
{
    private static void Prefix(MapController __instance, Cruciball.CruciballManager ____cruciballManager)
    {
        // A new game may start on the map instead of through GameInit, so the same check runs
        // here.
        if (Traverse.Create(__instance).Field("_loadMapData").Field("NewGame").GetValue<bool>())
        {
            RerollState.ResetForNewRun(____cruciballManager);
            RelicRerollSession.EndInstance();
        }
    }
}

/// <summary>
/// Whenever the run is saved, the reroll count is committed with it.
/// </summary>
[HarmonyPatch(typeof(MapController), "SaveData")]
internal static class RunSavePatch
{
    private static void Postfix()
    {
        if (RelicRerollsApi.AutoSaveAllowed())
        {
            RerollState.Commit();
        }

        // The session ends on every save, even when the count isn't committed.
        RelicRerollSession.EndInstance();
    }
}

/// <summary>
/// Loading a save restores the reroll count that was committed with it.
/// </summary>
[HarmonyPatch(typeof(SaveManager), "RequestLoad")]
internal static class RunLoadPatch
{
    /// <summary>
    /// Runs after the load request, only when autosaving is allowed, the same condition under which
    /// saves commit the count.
    /// </summary>
    private static void Postfix()
    {
        if (RelicRerollsApi.AutoSaveAllowed())
        {
            RerollState.Restore();
        }
    }
}
