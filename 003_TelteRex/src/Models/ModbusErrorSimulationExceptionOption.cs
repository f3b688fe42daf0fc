/*
 * Pairs a FluentModbus exception code with a localizable display name and the connection kinds it
 * applies to, defaulting to Common.
 */
using FluentModbus;
using TelteRex.Helpers;

namespace TelteRex.Models;

public sealed record ModbusErrorSimulationExceptionOption(
    string ResourceKey,
    string FallbackDisplayName,
    ModbusExceptionCode Code,
    ModbusErrorSimulationConnectionApplicability Applicability =
        ModbusErrorSimulationConnectionApplicability.Common)
{
    /// <summary>
    /// Evaluated on every access, so the name follows the current localization state rather than
    /// being cached.
    /// </summary>
    public string DisplayName => LocalizationResourceHelper.GetString(ResourceKey, FallbackDisplayName);
}
