/*
 * View models for an assembly screen. AssemblyChannelIndicator turns successive
 * AssemblyChannelState snapshots into a display state, LED brush, pulsing opacity and a request
 * rate over a two-second window, so it must be fed by repeated Update calls. The records carry
 * signals, channel-to-device links, machine cards and strategy choices for binding.
 * AssemblyDesignInputRow holds editable duty and flow text per machine.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;
using System.Text;
using System.Windows.Media;

namespace TelteRex.ViewModels;

public sealed record AssemblyApplicationSignal(
    string Id,
    string Name,
    string Group,
    string Unit,
    string Role,
    bool Discrete,
    double? Value,
    SystemPointQuality Quality,
    string Source
);
public sealed class AssemblyChannelIndicator : ObservableObject
{
    /// <summary>
    /// Pairs of sample time and cumulative request count. The oldest kept sample is the baseline
    /// for the rate.
    /// </summary>
    private readonly Queue<(DateTime T, long R)> _rateSamples = new();
    private long _lastRequests;
    private DateTime _lastUpdate;
    private bool _pulse;
    public AssemblyChannelIndicator(
        string key,
        string label)
    {
        Key = key;
        Label = label;
        Endpoint = string.Empty;
        DeviceLinks = Array.Empty<AssemblyChannelDeviceLink>();
        Detail = string.Empty;
        State = "Stopped";
        Led = Brushes.Gray;
        LedOpacity = 1;
    }
    public string Key { get; }
    public string Label { get; }
    public PlantEquipmentTarget? Target { get; init; }
    public string Endpoint { get; private set; }
    public IReadOnlyList<AssemblyChannelDeviceLink> DeviceLinks { get; init; }
    public string Detail { get; private set; }
    public string State { get; private set; }
    public Brush Led { get; private set; }
    public double LedOpacity { get; private set; }
    public double RequestsPerSecond { get; private set; }
    public string RateText => $"{RequestsPerSecond:0.0} req/s";
    public string DisplayState => LocalizationResourceHelper.GetString(
        $"PlantStage3_{State}",
        State);
    public void Update(
        AssemblyChannelState channel,
        DateTime now)
    {
        // Traffic counts as recent only if activity was under one second ago. An activity time
        // later than now never counts.
        var recentTraffic = channel.Running
            && channel.LastActivityUtc is { } lastActivity
            && now >= lastActivity
            && now - lastActivity < TimeSpan.FromSeconds(1);
        // The history is dropped when the channel stops, the counter goes down or the clock moves
        // backwards, so the rate is never measured against a stale baseline.
        if (!channel.Running || channel.Requests < _lastRequests || now < _lastUpdate)
        {
            _rateSamples.Clear();
        }

        // A sample is taken at most every 0.1 s, or at once if the history is empty.
        if (_rateSamples.Count == 0 || (now - _lastUpdate).TotalSeconds >= .1)
        {
            _rateSamples.Enqueue((now, channel.Requests));
            _lastUpdate = now;
            // Samples older than two seconds are removed, but one is always kept so Peek has a
            // baseline.
            while (_rateSamples.Count > 1 && now - _rateSamples.Peek().T > TimeSpan.FromSeconds(2))
            {
                _rateSamples.Dequeue();
            }

            var baseline = _rateSamples.Peek();
            // Example: baseline 100 requests at t, now 130 at t+1.5 s, gives 30 / 1.5 = 20 req/s.
            // Under 0.1 s of span gives 0.
            RequestsPerSecond = channel.Running && (now - baseline.T).TotalSeconds >= .1
                ? Math.Max(0, (channel.Requests - baseline.R) / (now - baseline.T).TotalSeconds)
                : 0;
        }

        // The pulse flips on each call that sees new requests, which makes the LED opacity
        // alternate between 1 and .35 during traffic.
        if (channel.Requests > _lastRequests)
        {
            _pulse = !_pulse;
        }

        _lastRequests = channel.Requests;
        // Precedence: a "Channel failed" status outranks stopped, then recent traffic, then a
        // connected client, then listening.
        State = !channel.Running
            ? channel.Status.StartsWith("Channel failed") ? "Failed" : "Stopped"
            : recentTraffic
                ? "Traffic"
                : channel.ClientConnected == true
                    ? "Connected"
                    : "Listening";
        Led = State == "Failed" ? Brushes.IndianRed : recentTraffic
            ? Brushes.LimeGreen
            : State == "Connected"
                ? Brushes.DeepSkyBlue
                : channel.Running ? Brushes.Goldenrod : Brushes.Gray;
        LedOpacity = recentTraffic ? _pulse ? 1 : .35 : 1;
        Endpoint = channel.Endpoint;
        Detail = $"{channel.Name}\n{channel.Endpoint}\n{channel.Devices}\n{channel.Status}\nRequests: {channel.Requests}; rejected: {channel.Rejected}; {RateText} (2 s)\n{channel.LastRequest}";
        // An empty property name notifies bindings that every property may have changed.
        OnPropertyChanged(string.Empty);
    }
}
public sealed record AssemblyChannelDeviceLink(
    string Label,
    PlantEquipmentTarget Target
);
public sealed record PlantMachineCard(
    PlantMachineSnapshot Snapshot,
    string Equipment,
    string Channels,
    string Evidence)
{
    public string Id => Snapshot.InstanceId;
    public string Name => Snapshot.Name;
    public string Provenance =>
        $"{Snapshot.SourceFileName} · embedded copy · revision {Snapshot.Revision}";
}
public sealed record AssemblyDesignStrategyChoice(
    AssemblyDesignStrategy Value,
    string Label
);
public sealed partial class AssemblyDesignInputRow : ObservableObject
{
    public string MachineId { get; }
    public string Name { get; }
    public double Density { get; }
    /// <summary>
    /// The toolkit generates observable Duty and Flow properties from these fields.
    /// </summary>
    [ObservableProperty] private string _duty = "";
    [ObservableProperty] private string _flow = "";
    public AssemblyDesignInputRow(string id, string name, double density)
    {
        MachineId = id; Name = name; Density = density;
    }
}
