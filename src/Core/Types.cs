namespace PeglinRelicRerolls.Core;

public enum ChestTier
{
    Common,
    Rare,
    Boss
}

public enum ShopSlotKind
{
    Other,
    Common,
    Rare,
    Boss,
    ShopOnly
}

/// <summary>Tells one relic screen from another: the canvas, its rarity and whether it is a chest.</summary>
public readonly struct ScreenKey
{
    public ScreenKey(object canvas, int rarity, bool isTreasure)
    {
        Canvas = canvas;
        Rarity = rarity;
        IsTreasure = isTreasure;
    }

    public object Canvas { get; }

    public int Rarity { get; }

    public bool IsTreasure { get; }
}
