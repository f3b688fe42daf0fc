/*
 * Tracks one module-enable value through a write-then-readback handshake, with every state change
 * taken under a single lock. Request records the desired value and a new pending Write. Observe
 * clears that write only when given the same Write object and a matching readback, and throws
 * IOException on a mismatch. Release switches the desired value to disabled with a release-flagged
 * write, and its task completes once that write is confirmed, or at once if nothing was requested.
 * Fail keeps the first message and starts release.
 */
using System.IO;

namespace TelteRex.Services;

internal sealed class StandaloneModuleEnableCommand
{
    private readonly object _gate = new();
    private readonly TaskCompletionSource _released = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Write? _pending;
    private bool? _desired;
    private bool _ending;
    private string? _failure;
    public Write? Pending { get { lock (_gate) return _pending; } }
    public string? Failure { get { lock (_gate) return _failure; } }
    public bool Released => _released.Task.IsCompletedSuccessfully;
    internal static readonly TimeSpan ReleaseTimeout = TimeSpan.FromSeconds(4);
    public void Request(bool enabled)
    {
        lock (_gate)
        {
            if (_ending || enabled == _desired) return;
            // A new request while a write is still unconfirmed counts as a failure and begins
            // release.
            if (_pending is not null) { Fail("The phase changed before the module enable write was confirmed."); return; }
            _desired = enabled; _pending = new(enabled);
        }
    }
    public void Observe(Write? sent, ushort readback)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(sent, _pending) || _desired is null || Released) return;
            if (readback != (_desired.Value ? 1 : 0)) throw new IOException($"Module enable readback was {readback}, expected {(_desired.Value ? 1 : 0)}.");
            _pending = null;
            if (sent?.Release == true) _released.TrySetResult();
        }
    }
    public void Fail(string message)
    {
        lock (_gate) { if (Released) return; _failure ??= message; Release(); }
    }
    public Task Release()
    {
        lock (_gate)
        {
            if (!_ending)
            {
                _ending = true;
                if (_desired is null) _released.TrySetResult();
                else { _desired = false; _pending = new(false, true); }
            }
            return _released.Task;
        }
    }

    internal sealed record Write(bool Enabled, bool Release = false);
}
