using BepInEx.Logging;

namespace PeglinRelicRerolls
{
    // Log lines that only matter to the player verifying the mod (offers, do-not-offer
    // lists, saves) go through here, so the "Enable logging" setting can silence them.
    // Warnings and errors stay unconditional in the patches.
    internal static class ModLog
    {
        public static void Info(string message)
        {
            // A null entry, before Awake has bound it, still logs, so messages are not dropped
            // that early.
            if (Plugin.EnableLogging == null || Plugin.EnableLogging.Value)
            {
                Plugin.Log.LogInfo(message);
            }
        }
    }
}
