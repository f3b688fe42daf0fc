/*
 * Simulates a compressor drive's Modbus register map, answering reads from fixed defaults,
 * snapshot samples and locally held command state. Writes take two calls: ValidateWrite checks
 * access and values, changing nothing but login expiry, then CommitWrite stores the value. Reads
 * and commits first advance a time-based staging ramp. A 125-slot alias table maps addresses into
 * one block and reads them back through a second.
 */
using System.IO;
using DriverRefrigerant = TelteRex.Services.RefrigerantProperties.RefrigerantType;

namespace TelteRex.Services;

internal sealed class ModularNativeVtxDevice
{
    private readonly IReadOnlyDictionary<string, double> _boot;
    private readonly DriverRefrigerant _refrigerant;
    /// <summary>
    /// On read, a stored address wins over a catalog point. 44801 holds the access level and 44808
    /// the login timeout in seconds. 48432, 48437, 48439 and 48440 hold the staging target, the
    /// step count and the rising and falling speeds.
    /// </summary>
    private readonly Dictionary<int, ushort> _registers = new()
    {
        [43001] = 0, [43907] = 7800, [43935] = 0, [43969] = 16345, [43970] = 4000,
        [43971] = 0, [43972] = 40, [43976] = 7800, [43977] = 40, [43978] = 90,
        [43982] = 3, [43984] = 5, [44800] = 0, [44801] = 1, [44808] = 60,
        [44830] = 0, [44831] = 0, [46574] = 900, [46577] = 60, [47520] = 6000,
        [47521] = 250, [47522] = 250, [47523] = 250, [47524] = 250, [47525] = 250,
        [47526] = 250, [47527] = 250, [47529] = 240,
        [47900] = 3, [47901] = 0, [47912] = 1, [47913] = 8, [47928] = 11,
        [48403] = 0, [48411] = 0, [48419] = 50, [48432] = 0, [48437] = 2600,
        [48439] = 1000, [48440] = 1000, [48502] = 0, [49063] = 679, [49078] = 0,
        [49081] = 0, [49126] = 0
    };
    /// <summary>
    /// Writing 44833+n stores a target address in slot n, and reading 44958+n returns that target's
    /// value; 0 means the slot is empty.
    /// </summary>
    private readonly ushort[] _bulk = new ushort[125];
    /// <summary>
    /// Catalog points that have a Modbus address, keyed by it; a shared address makes ToDictionary
    /// throw.
    /// </summary>
    private readonly Dictionary<int, TelteRex.Models.CompressorPointDefinition> _catalog =
        new VTPointCatalog().GetAllDefinitions().Where(p => p.ModbusAddress.HasValue)
        .ToDictionary(p => p.ModbusAddress!.Value);
    private DateTime? _lastAccess, _motionTime;
    private double _staging;
    private ushort _demand;
    private bool _closed;
    public Action<int, ushort>? ProtectionWrite { get; set; }
    private static readonly HashSet<int> FaultWords = [46300, 46314, 46315, 46431, 46432, 46433, 46434, 46565];
    private static readonly HashSet<int> WarningWords = [46316, 46317, 46566, 49074, 49075, 49076, 49077];
    private static readonly HashSet<int> Settings = [43971, 43972, 43976, 43977, 43978, 43982, 43984, 44808, 46574, 46577, 48437, 48439, 48440];

    public ModularNativeVtxDevice(
        TelteRex.Models.ProjectModularCompressorBehavior asset,
        TelteRex.Models.ProjectDeviceDefinition device)
    {
        var tables = ModularCompressorBehaviorService.Read(asset, device);
        // Immediate boot values.
        _boot = ModularCompressorBehaviorService.CreateEngine(asset, tables).GetIdleDefaults(0);
        // Enum.TryParse also accepts numeric strings, so IsDefined is what rejects a number that
        // names no refrigerant member.
        if (!Enum.TryParse(asset.Refrigerant, ignoreCase: true, out _refrigerant) ||
            !Enum.IsDefined(_refrigerant))
            throw new InvalidDataException("Unsupported VT refrigerant: " + asset.Refrigerant);
        _registers[43935] = new TelteRex.Services.VTCompressorRuntimeService().EncodeRefrigerant(_refrigerant);
    }

    public bool Supports(int address) => _registers.ContainsKey(address) || _catalog.ContainsKey(address)
        || FaultWords.Contains(address) || WarningWords.Contains(address)
        || address is 43000 or 46578 or 46619 or 47501 or 47507 or 48493 or 49079 or 49097
        || address is >= 44833 and <= 45082;

    private void Expire(DateTime time)
    {
        // With a positive timeout T, a login at least T seconds old falls back to level 1, and 0
        // disables expiry. With the default 60, a read 60 s after login demotes it.
        if (_lastAccess is { } last && _registers[44808] > 0 && (time - last).TotalSeconds >= _registers[44808])
            _registers[44801] = 1;
    }

    public void ValidateWrite(int address, ushort value, DateTime time, bool graphInterlock)
    {
        Expire(time);
        if (address is >= 44833 and <= 44957)
        {
            // A target must be a served address outside both alias blocks, which keeps Read's
            // indirection to one step; 0 clears the slot.
            if (value != 0 && (!Supports(value) || value is >= 44833 and <= 45082))
                throw new ArgumentException("Bulk alias must name a supported non-bulk register.");
            return;
        }

        if (address is 44800 or 44801) return;
        if (_registers[44801] == 0) throw new InvalidOperationException("Read-only access.");

        if (address == 43903)
        {
            if (value > 1000) throw new ArgumentException("Demand must be 0–1000.");
            return;
        }
        // With graphInterlock true this branch is skipped, and 47500, not being a setting, ends in
        // ModularNativeAddressException.
        if (address == 47500 && !graphInterlock)
        {
            if (value > 1) throw new ArgumentException("Interlock must be 0/1.");
            return;
        }
        if (address == 47900)
        {
            if (value != 3) throw new ArgumentException("This behavior profile supports capacity control (3).");
            return;
        }
        if (address == 47901)
        {
            if (value > 1) throw new ArgumentException("Reset must be 0/1.");
            return;
        }
        if (address == 48432)
        {
            if (value > 1000) throw new ArgumentException("Staging target must be 0–1000.");
            return;
        }

        if (!Settings.Contains(address)) throw new ModularNativeAddressException();
        if (_registers[44801] < 3) throw new InvalidOperationException("OEM access required for configuration.");
        // 48437 divides the ramp rate in AdvanceStaging and the speeds scale it, so zero is
        // refused.
        if (address is 48437 or 48439 or 48440 && value == 0)
            throw new ArgumentException("Staging steps and speeds must be positive.");
    }

    public void CommitWrite(int address, ushort value, DateTime time)
    {
        // Staging is advanced first so the elapsed time is integrated with the old target and
        // speeds before the new value applies.
        AdvanceStaging(time);
        // Alias slots, demand and the local interlock live in fields, not in the register store;
        // writing 0 to 47500 marks the interlock closed.
        if (address is >= 44833 and <= 44957) _bulk[address - 44833] = value;
        else if (address == 43903) _demand = value;
        else if (address == 47500) _closed = value == 0;
        else if (address == 44801)
        {
            // Writing 44801 is a login: ResolveAccess weighs the code previously written to 44800
            // against this value. A missing level becomes 0, which is read-only.
            var result = new TelteRex.Services.VTCompressorRuntimeService().ResolveAccess(
                _registers[44800], value,
                30568, 56470, 1, 56470);
            _registers[44801] = (ushort)result.AccessLevelValue.GetValueOrDefault();
            _lastAccess = time;
        }
        else
        {
            ProtectionWrite?.Invoke(address, value);
            // 47901 acts as a pulse and always reads back 0.
            _registers[address] = address == 47901 ? (ushort)0 : value;
        }
    }

    private void AdvanceStaging(DateTime time)
    {
        // dt is the time since the last update, clamped so a clock moving backwards adds nothing;
        // the first call only records the time.
        double dt = _motionTime is { } last ? Math.Max(0, (time - last).TotalSeconds) : 0;
        _motionTime = time;
        double target = _registers[48432] / 10d, speed = _registers[target >= _staging ? 48439 : 48440];
        // With the defaults, speed 1000 over 2600 steps allows about 38.5 units per second. A
        // target register of 50 (5.0) is then reached from 0 within 1 s, after which 48434 reads
        // 50.
        double maxDelta = dt * speed * 100 / _registers[48437];
        _staging += Math.Clamp(target - _staging, -maxDelta, maxDelta);
    }

    public ushort Read(
        int address,
        TelteRex.Models.ModularCompressorSnapshot snapshot,
        DateTime time)
    {
        Expire(time); AdvanceStaging(time);
        if (address is >= 44833 and <= 44957) return _bulk[address - 44833];
        if (address is >= 44958 and <= 45082)
        {
            ushort selected = _bulk[address - 44958];
            return selected == 0 ? (ushort)0 : Read(selected, snapshot, time);
        }
        var state = snapshot.State.GetValueOrDefault();
        bool running = state == TelteRex.Models.CompressorState.RUNNING;
        bool starting = state == TelteRex.Models.CompressorState.STARTING;
        bool fault = snapshot.Command.FaultActive || state == TelteRex.Models.CompressorState.FAULT;
        // An InterlockClosed command source in the snapshot overrides the locally written
        // interlock.
        bool closed = snapshot.CommandSources.ContainsKey("InterlockClosed")
            ? snapshot.EffectiveCommand?.InterlockClosed == true : _closed;

        if (address == 43903) return _demand;
        if (address == 47500) return (ushort)(closed ? 0 : 1);
        if (address == 49097) return (ushort)(closed ? 1 : 0);
        if (address == 43000) return (ushort)(fault ? 4 : running ? 2
            : starting ? 1 : 0);
        if (address == 47501) return (ushort)(running ? 1 : 0);
        if (address == 47507) return (ushort)(Sample("ActualSpeedRPM", snapshot) > 0 ? 1 : 0);
        if (address == 46565) return (ushort)snapshot.Values.GetValueOrDefault(
            "VtTFault3", new(0, "", "")).Value;
        if (address == 46566) return (ushort)snapshot.Values.GetValueOrDefault(
            "VTWarning3", new(0, "", "")).Value;
        if (address == 46619) return (ushort)snapshot.Values.GetValueOrDefault(
            "LowDischargeSuperheatFaultDelayRemaining", new(0, "", "")).Value;
        // The limit is scaled by ten and rounded, so the 5.56 fallback reads 56.
        if (address == 46578) return (ushort)Math.Round(snapshot.Values.GetValueOrDefault(
            "LowDischargeSuperheatFaultLimit",
            new(5.56, "", "")).Value * 10);
        // Of the fault words reaching here, only 46314 can be non-zero: it reads 0x80 when a fault
        // is active but VtTFault3 holds no code.
        if (FaultWords.Contains(address)) return (ushort)(address == 46314 && fault &&
            snapshot.Values.GetValueOrDefault("VtTFault3",
                new(0, "", "")).Value == 0 ? 0x80 : 0);
        if (WarningWords.Contains(address)) return 0;
        // A fault gives 0x400; otherwise a non-zero demand gives 0x10 with the interlock open, or
        // 4 when it is closed.
        if (address == 43908) return (ushort)(fault ? 0x400
            : !closed && _demand > 0 ? 0x10 : closed && _demand > 0 ? 4 : 0);
        if (address == 43909) return (ushort)(snapshot.Values.TryGetValue("VtCapacityStatus", out var s) ? s.Value
            : running ? 0x10 : starting ? 1 : 0);
        if (address == 48434) return (ushort)Math.Round(_staging * 10);
        if (address == 48493) address = 48494;
        if (address == 49079) return NamedPointRegisterCodec.Encode(Sample("InverterTemperature", snapshot), "TemperatureCelsiusTimes10", null, 0);
        // The point is sampled by chart name, else by runtime id, and encoded with its register
        // encoding.
        if (_catalog.TryGetValue(address, out var point) && !_registers.ContainsKey(address))
            return NamedPointRegisterCodec.Encode(
                Sample(point.ChartVariableName ?? point.RuntimeId, snapshot),
                point.RegisterEncoding.ToString(), null, 0);
        if (_registers.TryGetValue(address, out var v)) return v;
        throw new ModularNativeAddressException();
    }

    private double Sample(string name, TelteRex.Models.ModularCompressorSnapshot snapshot)
    {
        // Boot values serve only snapshots without a timestamp; a timestamped snapshot must have
        // Good quality to supply values.
        if (snapshot.TimestampUtc is null && _boot.TryGetValue(name, out var initial)) return initial;
        if (snapshot.Quality == TelteRex.Models.SystemPointQuality.Good && snapshot.Values.TryGetValue(name, out var sample)) return sample.Value;
        // Converts psi to kPa, and 101.325 is added below to make the pressures absolute. For
        // example, 200 and 50 psi give 1480.28/446.06 ≈ 3.32 as PressureRatio.
        double Kpa(string field) => Sample(field, snapshot) * 6.894757;
        // Derived names recurse into raw ones, which end in the exception, so a timestamped
        // snapshot without Good quality makes every sample throw.
        return name switch
        {
            "PressureRatio" => (Kpa("DischargePressure") + 101.325) / (Kpa("SuctionPressure") + 101.325),
            "SuctionSatTemperature" => RefrigerantProperties.GetSaturatedTemperature(_refrigerant, Kpa("SuctionPressure"), 101.325),
            "DischargeSatTemperature" => RefrigerantProperties.GetSaturatedTemperature(_refrigerant, Kpa("DischargePressure"), 101.325),
            "SuctionSuperheat" => Sample("SuctionTemperature", snapshot) - Sample("SuctionSatTemperature", snapshot),
            "DischargeSuperheat" => Sample("DischargeTemperature", snapshot) - Sample("DischargeSatTemperature", snapshot),
            _ => throw new InvalidOperationException("Behavior measurement unavailable.")
        };
    }
}

/// <summary>
/// Thrown by ValidateWrite and Read for an address this device does not serve.
/// </summary>
internal sealed class ModularNativeAddressException : Exception;
