namespace PidLab.Core.Preview;

/// <summary>Display-only compressor setting or alarm threshold.</summary>
public sealed record PreviewLimit(string Id, bool IsAlarm, double Value, string Unit, string Identity);
