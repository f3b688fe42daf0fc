/*
 * Holds runtime overrides that force single bits of named compressor registers on or off, and
 * applies them to raw 16-bit register values. It also keeps per-register indicators and three card
 * flags (statuses, alarms, faults) in step with those overrides. Each call that changes overrides
 * or indicators ends in RefreshState, which recomputes every flag from the current overrides, so
 * the flags match the override state after each change. The three register lists decide which card
 * a register's overrides count toward.
 */
namespace TelteRex.Services;

public sealed class CompressorBitOverrideRuntimeService
{
    private static readonly string[] StatusOverrideRegistersInternal = new[]
    {
        "CompressorStatus",
        "VtCapacityStatus"
    };

    private static readonly string[] AlarmOverrideRegistersInternal = new[]
    {
        "CCAlarms",
        "SensorAlarms",
        "VTWarning1",
        "VTWarning2",
        "VTWarning3",
        "VFDWarning1Low",
        "VFDWarning1High",
        "VFDWarning2Low",
        "VFDWarning2High"
    };

    private static readonly string[] FaultOverrideRegistersInternal = new[]
    {
        "FaultWord1",
        "BearingFaults",
        "MotorFaults",
        "SensorFaults",
        "VtTFault1",
        "VtTFault2",
        "VtTFault3",
        "VtVfdFault1Low",
        "VtVfdFault1High",
        "VtVfdFault2Low",
        "VtVfdFault2High",
        "VtBearingFault"
    };

    /// <summary>
    /// Union of the three lists with duplicates removed ignoring case. It seeds the indicator map
    /// and is the set of registers that RefreshState recomputes.
    /// </summary>
    private static readonly string[] AllOverrideRegisters = StatusOverrideRegistersInternal
        .Concat(AlarmOverrideRegistersInternal)
        .Concat(FaultOverrideRegistersInternal)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray();

    /// <summary>
    /// Maps a register name, ignoring case, to a map from bit number to the value that bit is
    /// forced to.
    /// </summary>
    private readonly Dictionary<string, Dictionary<int, bool>> _bitOverrideStates = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, bool> _registerManualOverrideIndicators = new(StringComparer.OrdinalIgnoreCase);

    public CompressorBitOverrideRuntimeService()
    {
        foreach (var registerName in AllOverrideRegisters)
        {
            _registerManualOverrideIndicators[registerName] = false;
        }

        RefreshState();
    }

    public IReadOnlyDictionary<string, bool> RegisterManualOverrideIndicators => _registerManualOverrideIndicators;
    public IReadOnlyList<string> AllRegisterOverrideNames => AllOverrideRegisters;
    public IReadOnlyList<string> StatusOverrideRegisters => StatusOverrideRegistersInternal;
    public IReadOnlyList<string> AlarmOverrideRegisters => AlarmOverrideRegistersInternal;
    public IReadOnlyList<string> FaultOverrideRegisters => FaultOverrideRegistersInternal;

    public bool IsStatusesCardOverride { get; private set; }
    public bool IsAlarmsCardOverride { get; private set; }
    public bool IsFaultsCardOverride { get; private set; }

    public bool TryGetBitOverride(string registerName, int bitNumber, out bool value)
    {
        if (_bitOverrideStates.TryGetValue(registerName, out var registerOverrides)
            && registerOverrides.TryGetValue(bitNumber, out value))
        {
            return true;
        }

        value = false;
        return false;
    }

    /// <summary>
    /// Any register name is accepted. Names outside the three lists are still applied by
    /// ApplyRegisterBitOverrides but count toward no card flag.
    /// </summary>
    public void SetBitOverride(string registerName, int bitNumber, bool value)
    {
        if (!_bitOverrideStates.TryGetValue(registerName, out var registerOverrides))
        {
            registerOverrides = new Dictionary<int, bool>();
            _bitOverrideStates[registerName] = registerOverrides;
        }

        registerOverrides[bitNumber] = value;
        RefreshState();
    }

    /// <summary>
    /// Returns false, without refreshing, when no override existed for that bit. An emptied
    /// register entry is removed so the Count checks in RefreshState see it as gone.
    /// </summary>
    public bool ClearBitOverride(string registerName, int bitNumber)
    {
        if (!_bitOverrideStates.TryGetValue(registerName, out var registerOverrides))
        {
            return false;
        }

        if (!registerOverrides.Remove(bitNumber))
        {
            return false;
        }

        if (registerOverrides.Count == 0)
        {
            _bitOverrideStates.Remove(registerName);
        }

        RefreshState();
        return true;
    }

    public void ClearBitOverrides(params string[] registerNames)
    {
        foreach (var registerName in registerNames)
        {
            _bitOverrideStates.Remove(registerName);
        }

        RefreshState();
    }

    /// <summary>
    /// For listed registers other than VtCapacityStatus, the RefreshState call right after this
    /// recomputes the indicator from bit overrides, so the value passed here does not persist. Only
    /// VtCapacityStatus and unlisted names keep it.
    /// </summary>
    public void SetRegisterManualOverrideIndicator(string registerName, bool value)
    {
        _registerManualOverrideIndicators[registerName] = value;
        RefreshState();
    }

    public bool IsRegisterManuallyOverridden(string registerName)
    {
        return _registerManualOverrideIndicators.TryGetValue(registerName, out var value) && value;
    }

    /// <summary>
    /// Forces each overridden bit in turn; the bits are independent, so order does not matter.
    /// Example: 0x0001 with bit 0 forced false and bit 2 forced true gives 0x0004. The mask is an
    /// int cast to ushort, so only bits 0 to 15 can change the result, and a register with no
    /// overrides comes back unchanged.
    /// </summary>
    public ushort ApplyRegisterBitOverrides(string registerName, ushort registerValue)
    {
        if (_bitOverrideStates.TryGetValue(registerName, out var overrides))
        {
            foreach (var (bitNumber, value) in overrides)
            {
                registerValue = value
                    ? (ushort)(registerValue | (1 << bitNumber))
                    : (ushort)(registerValue & ~(1 << bitNumber));
            }
        }

        return registerValue;
    }

    private bool HasAnyBitOverrides(IEnumerable<string> registerNames)
    {
        return registerNames.Any(name => _bitOverrideStates.TryGetValue(name, out var overrides) && overrides.Count > 0);
    }

    /// <summary>
    /// VtCapacityStatus is the exception here: its indicator comes from its manual flag rather than
    /// its bit overrides, and that flag also marks the statuses card as overridden. The indicator
    /// of each other listed register mirrors whether it has any bit override.
    /// </summary>
    private void RefreshState()
    {
        var vtCapacityManualOverride =
            _registerManualOverrideIndicators.TryGetValue("VtCapacityStatus", out var vtManualOverride) && vtManualOverride;

        foreach (var registerName in AllOverrideRegisters)
        {
            var hasRegisterOverride =
                _bitOverrideStates.TryGetValue(registerName, out var registerOverrides) && registerOverrides.Count > 0;
            _registerManualOverrideIndicators[registerName] =
                string.Equals(registerName, "VtCapacityStatus", StringComparison.OrdinalIgnoreCase)
                    ? vtCapacityManualOverride
                    : hasRegisterOverride;
        }

        IsStatusesCardOverride = HasAnyBitOverrides(StatusOverrideRegistersInternal) || vtCapacityManualOverride;
        IsAlarmsCardOverride = HasAnyBitOverrides(AlarmOverrideRegistersInternal);
        IsFaultsCardOverride = HasAnyBitOverrides(FaultOverrideRegistersInternal);
    }
}
