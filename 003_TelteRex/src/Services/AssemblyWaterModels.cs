using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>An observed value or an explicit reason why it should not affect any calculation.</summary>
public sealed record AssemblyWaterSignalSample(string MachineId, string PointId, double? Value, SystemPointQuality Quality, string Source, DateTime TimestampUtc);

/// <summary>A transient valve command and position proof with its quality preserved.</summary>
public sealed record AssemblyValveSample(string Id, AssemblyWaterSignalSample Command, double PositionPercent, bool OpenProven, bool Stuck, SystemPointQuality Quality);
