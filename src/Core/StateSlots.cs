namespace PeglinRelicRerolls.Core;

/// <summary>Where each save slot keeps its count.</summary>
public static class StateSlots
{
    public const string DefaultSlot = "default";

    public static string FileName(string slot)
        => slot == DefaultSlot ? "PeglinRelicRerolls.state" : $"PeglinRelicRerolls.{slot}.state";

    /// <summary>The legacy file is read only for the default slot, while its own file is missing.</summary>
    public static bool ReadLegacyFile(bool isDefaultSlot, bool ownFileExists) => isDefaultSlot && !ownFileExists;
}
