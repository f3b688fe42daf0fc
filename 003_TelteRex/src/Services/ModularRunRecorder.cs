using System.Security.Cryptography;
using System.Text;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Bounded evidence record of one activated modular run: signal descriptions, one frame of values
/// per committed cycle, and lifecycle events. It takes no lock; the workspace calls it under its
/// native gate.
/// </summary>
public sealed class ModularRunRecorder
{
    private readonly Guid _generation;
    private readonly string _projectName;
    private readonly string _programJson;
    private readonly string _programSha256;
    private readonly DateTime _activatedUtc = DateTime.UtcNow;
    private readonly int _maximumFrames;
    private readonly int _maximumValues;
    private readonly int _maximumEvents;
    private readonly Dictionary<string, ModularRunSignal> _signals = new(StringComparer.Ordinal);
    private readonly List<ModularRunSignal> _signalOrder = [];
    private readonly LinkedList<ModularRunFrame> _frames = new();
    private readonly LinkedList<ModularRunEvent> _events = new();
    private readonly Dictionary<string, string> _lastTransitions = new(StringComparer.Ordinal);
    private int _retainedValues;
    private long _droppedFrames;
    private long _droppedEvents;
    private string _state = "Activated";
    private string _mode = "Local test";

    public ModularRunRecorder(Guid generation, string projectName, string programJson, int maximumFrames, int maximumValues, int maximumEvents)
    {
        _generation = generation;
        _projectName = projectName;
        _programJson = programJson;
        _programSha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(programJson))).ToLowerInvariant();
        _maximumFrames = maximumFrames;
        _maximumValues = maximumValues;
        _maximumEvents = maximumEvents;
    }

    /// <summary>The first description of a signal id is kept; later ones are ignored.</summary>
    public void Describe(ModularRunSignal signal)
    {
        if (_signals.TryAdd(signal.Id, signal)) _signalOrder.Add(signal);
    }

    /// <summary>
    /// Appends one committed cycle. The oldest frames are dropped beyond the frame or value limit,
    /// but the newest frame is always kept whole.
    /// </summary>
    public void Append(long cycle, double seconds, IReadOnlyList<ModularRunValue> values)
    {
        _frames.AddLast(new ModularRunFrame(cycle, seconds, values.ToArray()));
        _retainedValues += values.Count;
        while (_frames.Count > 1 && (_frames.Count > _maximumFrames || _retainedValues > _maximumValues))
        {
            _retainedValues -= _frames.First!.Value.Values.Count;
            _frames.RemoveFirst();
            _droppedFrames++;
        }
    }

    public void Event(double seconds, string kind, string component, string detail)
    {
        _events.AddLast(new ModularRunEvent(seconds, kind, component, detail));
        while (_events.Count > _maximumEvents)
        {
            _events.RemoveFirst();
            _droppedEvents++;
        }
    }

    /// <summary>Records an event only when the detail of this key differs from the last one seen.</summary>
    public void Transition(double seconds, string key, string kind, string component, string detail)
    {
        if (_lastTransitions.TryGetValue(key, out var last) && last == detail) return;
        _lastTransitions[key] = detail;
        Event(seconds, kind, component, detail);
    }

    /// <summary>Sets the run state, and the mode when one is given, and records the change.</summary>
    public void State(double seconds, string state, string? mode = null)
    {
        _state = state;
        if (mode is not null) _mode = mode;
        Event(seconds, "Run state", _mode, state);
    }

    public ModularRunCapture Capture() => new(
        _generation, _projectName, _programJson, _programSha256, _activatedUtc, _state, _mode,
        _signalOrder.ToArray(), _frames.ToArray(), _events.ToArray(), _droppedFrames, _droppedEvents);
}
