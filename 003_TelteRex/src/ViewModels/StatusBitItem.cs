namespace TelteRex.ViewModels;

/// <summary>One bit of a status register word: its number, short name and description.</summary>
public sealed class StatusBitItem
{
    public int BitNumber { get; init; }
    public string ShortName { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
}
