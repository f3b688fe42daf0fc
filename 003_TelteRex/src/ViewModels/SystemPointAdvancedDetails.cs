namespace TelteRex.ViewModels;

public sealed class SystemPointAdvancedDetails
{
    public string StableId { get; init; } = string.Empty;
    public string CanonicalValue { get; init; } = string.Empty;
    public long Version { get; init; }
    /// <summary>
    /// These defaults are the texts shown when a point has no register mapping or protocol binding.
    /// </summary>
    public string RegisterAddress { get; init; } = "Not mapped";
    public string BitIndex { get; init; } = "—";
    public string RawValue { get; init; } = "Not available";
    public string Encoding { get; init; } = "No protocol binding";
    public string LastWriter { get; init; } = string.Empty;
}
