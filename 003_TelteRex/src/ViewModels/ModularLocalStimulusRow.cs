using TelteRex.Models;

namespace TelteRex.ViewModels;

/// <summary>
/// Carries one <see cref="ProjectIoPointReference"/>, its coordinate text, and the requested analogue value.
/// </summary>
public sealed record ModularLocalStimulusRow(ProjectIoPointReference Point, string Coordinate, double Value);
