namespace TelteRex.Services;

/// <summary>
/// Recognizes the TT legacy Modbus "positive demand, zero demand, positive demand,
/// zero demand" fault-clear motion without letting the service tool write
/// fault registers directly. A valid motion produces one atomic soft-reset
/// request.
/// </summary>
public sealed class TtLegacyFaultResetRuntimeService
{
    /// <summary>
    /// Any value at or below 0.5 counts as zero demand, so 0.3 is zero and 0.6 is positive.
    /// </summary>
    private const double DemandThreshold = 0.5;
    private const double TimeoutSeconds = 10.0;
    private int _sequenceStep;
    private DateTime _lastTransitionUtc = DateTime.MinValue;
    private bool _pendingResetRequest;

    public void ObserveDemandWrite(double demandValue, bool hasActiveFault, int compressorNumber, DateTime utcNow)
    {
        // While a completed request waits to be consumed, further writes neither advance nor reset
        // the sequence.
        if (_pendingResetRequest)
        {
            // A completed motion wins until the simulation engine consumes it.
            // This avoids two writes in the same scan double-counting one pass.
            return;
        }

        // Without an active fault, any partial motion is dropped, so all four steps must happen
        // while the fault is active.
        if (!hasActiveFault)
        {
            ResetSequence();
            return;
        }

        var positiveDemand = demandValue > DemandThreshold;
        var zeroDemand = demandValue <= DemandThreshold;
        // The two flags are exact opposites, so this branch is never taken.
        if (!positiveDemand && !zeroDemand)
        {
            return;
        }

        // Times the gap since the last accepted step, not the whole motion, so four writes 9
        // seconds apart still complete.
        if (_sequenceStep > 0 && (utcNow - _lastTransitionUtc).TotalSeconds > TimeoutSeconds)
        {
            ResetSequence();
        }

        switch (_sequenceStep)
        {
            case 0:
                if (positiveDemand)
                {
                    _sequenceStep = 1;
                    _lastTransitionUtc = utcNow;
                    Console.WriteLine($"[Compressor {compressorNumber}] TT legacy fault reset sequence: step 1/4 (positive demand)");
                }
                // In step 0 a zero write is ignored and does not reach the restart below.
                return;

            case 1:
                if (zeroDemand)
                {
                    _sequenceStep = 2;
                    _lastTransitionUtc = utcNow;
                    Console.WriteLine($"[Compressor {compressorNumber}] TT legacy fault reset sequence: step 2/4 (zero demand)");
                    return;
                }
                break;

            case 2:
                if (positiveDemand)
                {
                    _sequenceStep = 3;
                    _lastTransitionUtc = utcNow;
                    Console.WriteLine($"[Compressor {compressorNumber}] TT legacy fault reset sequence: step 3/4 (positive demand)");
                    return;
                }
                break;

            case 3:
                if (zeroDemand)
                {
                    _pendingResetRequest = true;
                    ResetSequence();
                    Console.WriteLine($"[Compressor {compressorNumber}] TT legacy fault reset sequence complete");
                    return;
                }
                break;
        }

        // Reached only when a write repeats the level of the previous step, for example positive
        // after positive.
        ResetSequence();
        if (positiveDemand)
        {
            // An unrelated non-zero demand abandons the incomplete motion and
            // begins a fresh candidate immediately.
            _sequenceStep = 1;
            _lastTransitionUtc = utcNow;
            Console.WriteLine($"[Compressor {compressorNumber}] TT legacy fault reset sequence restarted");
        }
    }

    /// <summary>
    /// Returns true once per completed motion, then clears the flag so the same motion cannot reset
    /// twice.
    /// </summary>
    public bool TryConsumePendingResetRequest()
    {
        if (!_pendingResetRequest)
        {
            return false;
        }

        _pendingResetRequest = false;
        return true;
    }

    /// <summary>
    /// Also drops an unconsumed request, unlike ResetSequence, which keeps it.
    /// </summary>
    public void Reset()
    {
        ResetSequence();
        _pendingResetRequest = false;
    }

    private void ResetSequence()
    {
        _sequenceStep = 0;
        _lastTransitionUtc = DateTime.MinValue;
    }
}
