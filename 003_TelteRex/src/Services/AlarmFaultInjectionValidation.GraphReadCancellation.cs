/*
 * Checks that graph history reads stop cleanly once they are cancelled or replaced by a newer
 * read. Two direct reads, one from a disk run and one from an in-memory run, go through a token
 * that is already cancelled. An InjectionGraphViewModel is then driven through many quick viewport
 * changes and mode switches. PumpReads keeps the WPF dispatcher running until every collected read
 * task has finished, and each result is passed to the check callback.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using TelteRex.Models;
using TelteRex.ViewModels;

namespace TelteRex.Services;

internal static partial class AlarmFaultInjectionValidation
{
    private static void ValidateGraphReadCancellation(
        Action<string, bool> check, InjectionHistoryRun diskRun,
        AlarmFaultInjectionDraft definition)
    {
        // Background read cancellation with a direct historical read.
        using (var reads = new AlarmFaultInjectionHistoryStore())
        {
            reads.Begin(definition, "Cancellation fixture");
            reads.Record(new InjectionHistorySample(
                0, AlarmFaultInjectionPhase.Holding, 1, 1, false, false, "Running", true));
            using var source = new CancellationTokenSource();
            // The token is cancelled before any read starts, so each read sees cancellation
            // straight away.
            source.Cancel();
            foreach (var read in new[] { diskRun, reads.Current })
            {
                var returned = false;
                // If the read throws, returned stays false, so only an empty result that comes
                // back without an exception passes.
                try { returned = read.ReadWindow(0, 500, 1200, source.Token).Count == 0; }
                catch (OperationCanceledException) { }
                check($"Superseded {(read.Folder is null ? "memory" : "disk")} graph read exits " +
                      "without throwing or partial data", returned);
            }
            var cancellationExceptions = 0;
            // The event can be raised on any thread, which is why the counter uses Interlocked.
            void CountException(object? _, FirstChanceExceptionEventArgs e)
            {
                if (e.Exception is OperationCanceledException)
                    Interlocked.Increment(ref cancellationExceptions);
            }

            var graph = new InjectionGraphViewModel(
                () => definition, () => false, (_, _) => { }, _ => { });
            graph.Attach(reads);
            var pending = new List<Task>();
            // The handler is attached only after the direct reads, so cancellations thrown there
            // are not counted. The finally block detaches it even if a step throws.
            AppDomain.CurrentDomain.FirstChanceException += CountException;
            try
            {
                graph.SelectedRun = diskRun;
                // The pending task is taken after every call that may start a read, so superseded
                // reads are awaited too, not just the last one.
                pending.Add(graph.PendingRead);
                for (var start = 0d; start < 30; start++)
                {
                    graph.WindowStart = start;
                    graph.Read();
                    pending.Add(graph.PendingRead);
                }
                // Earlier window starts run from 0 to 29, so samples only in 300 to 310 show that
                // only the final read was published.
                graph.WindowStart = 300;
                graph.WindowSpan = 10;
                graph.Read();
                pending.Add(graph.PendingRead);
                PumpReads(Task.WhenAll(pending));
                check("Rapid history refresh keeps only the latest viewport",
                    graph.Samples.Count > 0 &&
                    graph.Samples.All(s => s.Seconds is >= 300 and <= 310) &&
                    graph.ReadError.Length == 0);
                // Leaving History for Defined also supersedes an actual read.
                pending.Clear();
                graph.Actual();
                pending.Add(graph.PendingRead);
                graph.DefinedCommand.Execute(null);
                pending.Add(graph.PendingRead);
                PumpReads(Task.WhenAll(pending));
                check("Returning to defined view cannot publish an older actual read",
                    !graph.IsActual && graph.Samples.Count == 0 && graph.ReadError.Length == 0);
                check("Graph refresh cancellation raises no debugger first-chance cancellation exceptions",
                    cancellationExceptions == 0);
            }
            finally { AppDomain.CurrentDomain.FirstChanceException -= CountException; }
        }
    }

    private static void PumpGraph(InjectionGraphViewModel graph) =>
        PumpReads(graph.PendingRead);

    private static void PumpReads(Task pending)
    {
        var watch = Stopwatch.StartNew();
        // Each empty Invoke at Background priority lets dispatcher work queued at higher priority
        // run first. The loop gives up after 10 seconds.
        while (!pending.IsCompleted && watch.ElapsedMilliseconds < 10_000)
            Application.Current.Dispatcher.Invoke(static () => { }, DispatcherPriority.Background);
        if (!pending.IsCompleted)
            throw new TimeoutException("Graph history read did not finish.");
        // Rethrows a faulted or cancelled read, so it fails validation instead of passing quietly.
        pending.GetAwaiter().GetResult();
    }
}
