/*
 * Keeps the limit registers and the fault manager's alarm and fault limits in agreement, in both
 * directions. SyncLimitsToRegisters pushes each defined limit through the binding registry's raw
 * conversion into the register runtime, and can also write the TT suction-pressure factor and
 * delay registers. ApplyExternalLimitUpdates takes register values written from outside, stores
 * them in the runtime, converts them back to limits and updates the fault manager. The TT
 * suction-pressure register is handled specially in the inbound path: zero writes are accepted,
 * the stored value is normalized by its codec, and fault manager updates happen only when the
 * limit actually changes.
 */
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Synchronizes threshold-register state without owning fault semantics or redefining registers.
/// </summary>
public sealed class CompressorLimitRegisterSynchronizationService
{
    private const string TtSuctionPressureFaultAlertId = "FaultWord1_Bit2";
    private const string TtSuctionPressureAlarmAlertId = "CCAlarm_SuctionPressureLow";

    public void SyncLimitsToRegisters(
        FaultManager faultManager,
        RegisterBindingRegistry registerBindingRegistry,
        CompressorRegisterRuntime registerRuntime,
        bool useStructuredTracking,
        bool includeTtAuxiliaryRegisters = false,
        int ttSuctionPressureFactorOffset = 0,
        int ttSuctionPressureDelayOffset = 0,
        RuntimePointSource source = RuntimePointSource.ActiveSimulationModeOutput)
    {
        ArgumentNullException.ThrowIfNull(faultManager);
        ArgumentNullException.ThrowIfNull(registerBindingRegistry);
        ArgumentNullException.ThrowIfNull(registerRuntime);

        // Each binding is either an alarm-limit or a fault-limit register; definitions without
        // parameters or without the chosen limit are skipped.
        foreach (var binding in registerBindingRegistry.GetLimitRegisterBindings(faultManager.GetAllFaultDefinitions()))
        {
            var limitValue = binding.IsAlarmLimit
                ? binding.Definition.Parameters?.AlarmLimit
                : binding.Definition.Parameters?.FaultLimit;
            if (limitValue == null)
                continue;

            // Limits that cannot be converted to a raw register value are skipped, leaving the
            // register unchanged.
            if (!registerBindingRegistry.TryConvertFaultManagerLimitToRegisterRaw(
                    binding.Definition, binding.IsAlarmLimit, limitValue.Value, out var registerValue))
            {
                continue;
            }

            // The alert ID is recorded as the last writer so that each register can be traced to
            // its definition.
            registerRuntime.SetValue(
                binding.RegisterOffset,
                registerValue,
                useStructuredTracking,
                source,
                binding.Definition.AlertId);
        }

        // The factor and delay registers are written only when asked for, and the caller supplies
        // their offsets, which default to 0.
        if (!includeTtAuxiliaryRegisters)
            return;

        var ttSuctionDefinitions = faultManager.GetAllFaultDefinitions()
            .Where(def => def.AlertId == TtSuctionPressureFaultAlertId
                        || def.AlertId == TtSuctionPressureAlarmAlertId)
            .ToArray();

        // The first suction definition with a factor wins; the factor is stored scaled by 1000, so
        // 0.85 is written as 850, and values are clamped to the ushort range.
        var factor = ttSuctionDefinitions.Select(def => def.Parameters?.AlarmFaultFactor).FirstOrDefault(value => value.HasValue);
        if (factor.HasValue)
        {
            registerRuntime.SetValue(
                ttSuctionPressureFactorOffset,
                (ushort)Math.Clamp(Math.Round(factor.Value * 1000.0), 0, 65535),
                useStructuredTracking,
                source,
                "FaultWord1_Bit2 factor");
        }

        // Within each definition the fault delay is preferred over the alarm delay; seconds are
        // rounded with Math.Round's default midpoint-to-even rule, so 2.5 becomes 2.
        var delay = ttSuctionDefinitions
            .Select(def => def.Parameters?.FaultDelaySeconds ?? def.Parameters?.AlarmDelaySeconds)
            .FirstOrDefault(value => value.HasValue);
        if (delay.HasValue)
        {
            registerRuntime.SetValue(
                ttSuctionPressureDelayOffset,
                (ushort)Math.Clamp(Math.Round(delay.Value), 0, 65535),
                useStructuredTracking,
                source,
                "FaultWord1_Bit2 delay");
        }
    }

    public void ApplyExternalLimitUpdates(
        FaultManager faultManager,
        RegisterBindingRegistry registerBindingRegistry,
        CompressorRegisterRuntime registerRuntime,
        IReadOnlyDictionary<int, ushort> registers,
        bool useStructuredTracking,
        Action<string, bool, double>? onLimitChangedExternally = null,
        RuntimePointSource source = RuntimePointSource.ExternalModbusWrite,
        IReadOnlySet<int>? externalWriteOffsets = null)
    {
        ArgumentNullException.ThrowIfNull(faultManager);
        ArgumentNullException.ThrowIfNull(registerBindingRegistry);
        ArgumentNullException.ThrowIfNull(registerRuntime);
        ArgumentNullException.ThrowIfNull(registers);

        // Bindings are grouped by offset because one register can feed more than one definition;
        // each register is written once per group.
        var bindingGroups = registerBindingRegistry
            .GetLimitRegisterBindings(faultManager.GetAllFaultDefinitions())
            .GroupBy(binding => binding.RegisterOffset);

        foreach (var group in bindingGroups)
        {
            var registerOffset = group.Key;
            // When a set of externally written offsets is supplied, any register outside it is
            // ignored.
            if (externalWriteOffsets != null && !externalWriteOffsets.Contains(registerOffset))
                continue;

            var isTtSuctionOffset = TtSuctionPressureLimitCodec.IsRegisterOffset(registerOffset);
            if (!registers.TryGetValue(registerOffset, out var externalValue))
                continue;
            // A zero value is treated as "not written" except on the TT suction register, where
            // zero is a real value.
            if (externalValue == 0 && !isTtSuctionOffset)
                continue;

            var currentValue = useStructuredTracking
                ? registerRuntime.GetStructuredAwareValueOrDefault(registerOffset)
                : registerRuntime.GetValueOrDefault(registerOffset);
            // An unchanged value on an ordinary register causes no write and no limit update; the
            // TT suction register always goes on to the per-binding check.
            if (!isTtSuctionOffset && currentValue == externalValue)
                continue;

            // Only the runtime copy is normalized; the limit conversion below still uses the raw
            // external value.
            var normalizedRuntimeValue = isTtSuctionOffset
                ? TtSuctionPressureLimitCodec.WriteToReadback(externalValue)
                : externalValue;

            registerRuntime.SetValue(
                registerOffset,
                normalizedRuntimeValue,
                useStructuredTracking,
                source,
                "ApplyExternalLimitUpdates");

            foreach (var binding in group)
            {
                if (!registerBindingRegistry.TryConvertExternalLimitWriteToFaultManagerLimit(
                        binding.Definition, binding.IsAlarmLimit, externalValue, out var limit))
                {
                    continue;
                }

                var currentLimit = binding.IsAlarmLimit
                    ? binding.Definition.Parameters?.AlarmLimit
                    : binding.Definition.Parameters?.FaultLimit;
                // For TT suction, an unchanged limit produces no update and no callback, which
                // stops repeated external writes from firing events.
                if (isTtSuctionOffset && currentLimit == limit)
                    continue;

                if (binding.IsAlarmLimit)
                    faultManager.UpdateAlarmLimit(binding.Definition.AlertId, limit);
                else
                    faultManager.UpdateFaultLimit(binding.Definition.AlertId, limit);

                // The callback receives the alert ID, whether it is an alarm limit, and the new
                // limit value.
                onLimitChangedExternally?.Invoke(binding.Definition.AlertId, binding.IsAlarmLimit, limit);
            }
        }
    }
}
