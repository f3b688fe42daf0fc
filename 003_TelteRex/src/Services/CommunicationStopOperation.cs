using System;
using System.Threading;
using System.Threading.Tasks;

namespace TelteRex.Services;

/// <summary>Runs a stop action on a background task and hands back the stop that is still in progress instead of starting another.</summary>
public sealed class CommunicationStopOperation
{
    private readonly object _gate = new();
    private Task? _pending;

    public Task Run(Action stop)
    {
        // While a stop is still running, callers get that same task, so the stop action runs at
        // most once at a time. A stop that has finished, faulted or not, is replaced by a new run.
        lock (_gate)
            return _pending?.IsCompleted is false
                ? _pending
                : _pending = Task.Factory.StartNew(stop, CancellationToken.None,
                    TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }
}
