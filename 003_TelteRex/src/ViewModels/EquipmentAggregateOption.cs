/*
 * Holds an aggregate's id, display text and optional required device kind.
 */
namespace TelteRex.ViewModels;

public sealed record EquipmentAggregateOption(string Id, string Display, string? RequiredDeviceKind);
