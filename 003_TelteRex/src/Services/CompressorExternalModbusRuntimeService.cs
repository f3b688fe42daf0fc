/*
 * Tracks the clear-faults register shared with an external Modbus master and turns a rising edge
 * on it into a single fault-clear action. Three fields carry state across calls: the last observed
 * register value, whether a local reset to 0 is waiting to be written to Modbus, and an explicit
 * reset request. SyncExternalClearFaultRegister copies incoming values into the register cache,
 * and TryObserveClearFaultCommand detects the edge. ProcessFaultClearCommand then runs the fault
 * manager, writes 0 back and marks that write pending. Reset clears all three fields.
 */
namespace TelteRex.Services;

using TelteRex.Models;

/// <summary>
/// Owns compressor-runtime handling for values that arrived from the active external Modbus endpoint.
/// The service coordinates register-cache and fault-manager participation.
/// </summary>
public sealed class CompressorExternalModbusRuntimeService
{
    private const int TtClearFaultsRegisterOffset = 1894;
    private const int VtClearFaultsRegisterOffset = 7900;
    private ushort _lastClearFaultsValue;
    private bool _clearFaultsCommandPending;
    private bool _receivedResetRequest;

    public void Reset()
    {
        _lastClearFaultsValue = 0;
        _clearFaultsCommandPending = false;
        _receivedResetRequest = false;
    }

    /// <summary>
    /// This logs only when the snapshot holds 0 while the last observed value was non-zero. The
    /// printed number adds 40001 to the zero-based offset, which is the usual holding-register
    /// numbering.
    /// </summary>
    public void LogPendingClearFaultRegisterWrite(
        IReadOnlyDictionary<int, ushort> registerSnapshot,
        int clearFaultsRegisterOffset,
        int compressorNumber)
    {
        if (registerSnapshot.TryGetValue(clearFaultsRegisterOffset, out var clearFaultsValue) &&
            clearFaultsValue == 0 && _lastClearFaultsValue != 0)
        {
            Console.WriteLine(
                $"[Compressor {compressorNumber}] Writing Clear Faults register = 0 to Modbus " +
                $"(register {clearFaultsRegisterOffset + 40001})");
        }
    }

    public void SyncExternalClearFaultRegister(
        IReadOnlyDictionary<int, ushort> registers,
        int clearFaultsRegisterOffset,
        Func<int, ushort> getRegisterCacheValue,
        Action<int, ushort, RuntimePointSource, string> setRegisterCacheValue,
        int compressorNumber,
        bool newResetRequest = false)
    {
        ArgumentNullException.ThrowIfNull(registers);
        ArgumentNullException.ThrowIfNull(getRegisterCacheValue);
        ArgumentNullException.ThrowIfNull(setRegisterCacheValue);

        // A reset request from outside counts as a command on the next observe call, and it drops
        // any pending local write.
        if (newResetRequest)
        {
            _receivedResetRequest = true;
            _clearFaultsCommandPending = false;
        }

        if (!registers.TryGetValue(clearFaultsRegisterOffset, out var currentValue))
        {
            return;
        }

        var cachedValue = getRegisterCacheValue(clearFaultsRegisterOffset);

        // A 0 from Modbus ends the pending write, and the cache is brought to 0 to match.
        if (currentValue == 0)
        {
            _lastClearFaultsValue = 0;
            _clearFaultsCommandPending = false;
            if (cachedValue != 0)
            {
                setRegisterCacheValue(
                    clearFaultsRegisterOffset,
                    0,
                    RuntimePointSource.ExternalModbusWrite,
                    "ClearFaults register");
            }
            return;
        }

        // While a local 0 waits for its write, Modbus still reporting 1 is the old command.
        // Copying that 1 into the cache would undo the local reset.
        if (_clearFaultsCommandPending && currentValue == 1 && cachedValue == 0)
        {
            Console.WriteLine(
                $"[Compressor {compressorNumber}] Clear Faults: Protecting internal 0 " +
                $"(Modbus still has 1, pending write)");
        }
        else if (currentValue != cachedValue)
        {
            setRegisterCacheValue(
                clearFaultsRegisterOffset,
                currentValue,
                RuntimePointSource.ExternalModbusWrite,
                "ClearFaults register");
            Console.WriteLine(
                $"[Compressor {compressorNumber}] Clear Faults register updated from Modbus: {currentValue} (was {cachedValue})");
        }
    }

    public bool TryObserveClearFaultCommand(
        CompressorRegisterRuntime registerRuntime,
        int clearFaultsRegisterOffset,
        int compressorNumber)
    {
        ArgumentNullException.ThrowIfNull(registerRuntime);

        var currentValue = registerRuntime.GetValueOrDefault(clearFaultsRegisterOffset);
        // A command is either a pending reset request or a 0-to-1 edge seen while no local write
        // is pending. For example, last 0, current 1 and nothing pending gives true.
        var commandEdgeObserved =
            _receivedResetRequest ||
            (currentValue == 1 &&
             _lastClearFaultsValue == 0 &&
             !_clearFaultsCommandPending);
        // The request is consumed on every call, whether or not an edge was found.
        _receivedResetRequest = false;

        if (commandEdgeObserved)
        {
            Console.WriteLine($"[Compressor {compressorNumber}] Clear Faults command received");
        }

        // Remembering the current value makes a held 1 fire only once.
        _lastClearFaultsValue = currentValue;
        return commandEdgeObserved;
    }

    public void ProcessFaultClearCommand(
        FaultManager? faultManager,
        CompressorSystemData systemData,
        string source,
        bool resetRegisterAfterCommand,
        bool isTtMode,
        CompressorRegisterRuntime registerRuntime,
        Action<int, ushort, RuntimePointSource, string> setRegisterCacheValue,
        int compressorNumber)
    {
        ArgumentNullException.ThrowIfNull(registerRuntime);
        ArgumentNullException.ThrowIfNull(setRegisterCacheValue);

        // Without a fault manager nothing is cleared and the register is not reset.
        if (faultManager is null)
        {
            return;
        }

        var result = faultManager.ProcessClearFaultsCommand(systemData);
        Console.WriteLine(
            $"[Compressor {compressorNumber}] {source}: active faults={result.ActiveFaultCount}, " +
            $"cleared={result.ClearedFaultCount}, blocked={result.BlockedFaultCount}, " +
            $"critical={result.CriticalFaultCount}");

        if (!resetRegisterAfterCommand)
        {
            return;
        }

        // The offset is chosen by mode here rather than taken from the caller. TT mode writes
        // through the cache callback, and the other mode writes through the register runtime
        // directly.
        var clearFaultsRegisterOffset = isTtMode
            ? TtClearFaultsRegisterOffset
            : VtClearFaultsRegisterOffset;
        if (isTtMode)
        {
            setRegisterCacheValue(
                clearFaultsRegisterOffset,
                0,
                RuntimePointSource.ActiveSimulationModeOutput,
                nameof(ProcessFaultClearCommand));
        }
        else
        {
            registerRuntime.SetValue(
                clearFaultsRegisterOffset,
                0,
                false,
                RuntimePointSource.ActiveSimulationModeOutput,
                nameof(ProcessFaultClearCommand));
        }
        // Marking the local 0 as pending stops the stale 1 still on the bus from being copied back
        // or taken as a new command.
        _clearFaultsCommandPending = true;
        _lastClearFaultsValue = 0;
        Console.WriteLine(
            $"[Compressor {compressorNumber}] Clear Faults register reset to 0 (will be written to Modbus)");
    }
}
