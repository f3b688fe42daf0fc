namespace PidLab.Core.Preview;

/// <summary>Display-only binding to a compressor behavior asset.</summary>
public sealed record PreviewBehaviorAsset(string Sha256, string TableJson, string SourceMode, string Identity);
