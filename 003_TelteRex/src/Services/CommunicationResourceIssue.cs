namespace TelteRex.Services;

/// <summary>One communication resource on this PC that a channel cannot use, with what to do about it.</summary>
public sealed record CommunicationResourceIssue(string Channel, string Endpoint, string Problem, string Remedy)
{
    public override string ToString() => $"{Channel} ({Endpoint}): {Problem}\n{Remedy}";
}
