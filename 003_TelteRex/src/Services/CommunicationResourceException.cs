namespace TelteRex.Services;

/// <summary>A channel start refused because communication resources on this PC are missing or taken.</summary>
public sealed class CommunicationResourceException : InvalidOperationException
{
    public CommunicationResourceException(IReadOnlyList<CommunicationResourceIssue> issues, Exception? innerException = null)
        : base(string.Join("\n\n", issues), innerException)
    {
        Issues = issues;
    }

    public IReadOnlyList<CommunicationResourceIssue> Issues { get; }
}
