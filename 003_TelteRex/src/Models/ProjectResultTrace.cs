/*
 * Serializable containers for a project result trace: a class carrying hashes, an encoded payload,
 * channel ids and sizes, plus records for one sample and one channel.
 */
namespace TelteRex.Models;

public sealed class ProjectResultTrace
{
    public string SchemaVersion { get; set; } = "1.0";
    public string EngineBuildSha256 { get; set; } = "";
    public string ContentSha256 { get; set; } = "";
    public string GzipBase64 { get; set; } = "";
    public string[] ChannelIds { get; set; } = Array.Empty<string>();
    public long Samples { get; set; }
    public long ExpandedBytes { get; set; }
    public string UnavailableReason { get; set; } = "";
}

/// <summary>
/// Values is an array, so record equality compares it by reference, not element by element.
/// </summary>
internal sealed record ProjectResultSample(double Seconds, string Phase, double[] Values);

public sealed record ProjectResultChannel(string Id, string Unit, bool Discrete = false);
