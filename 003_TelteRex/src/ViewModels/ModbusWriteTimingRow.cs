/*
 * Turns Modbus write-timing snapshots into display rows for a bound view. Each
 * ModbusWriteTimingRow holds the latest snapshot plus an expected interval, and derives every
 * column as a formatted string; missing values show as a dash. Callers push new data through
 * Update, which replaces the snapshot and raises one blanket change notification so all columns
 * refresh together. WriteTimingFilter is a separate observable pairing of a fixed id and an
 * editable label.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Helpers;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed class WriteTimingFilter : ObservableObject
{
    private string _label;
    public WriteTimingFilter(int id, string label) { Id = id; _label = label; }
    public int Id { get; }
    public string Label { get => _label; set => SetProperty(ref _label, value); }
}

public sealed class ModbusWriteTimingRow : ObservableObject
{
    /// <summary>
    /// _expected is the threshold that StateKey compares AgeMs against, so it is in the same
    /// millisecond unit.
    /// </summary>
    private double _expected; private bool _periodic;
    public ModbusWriteTimingSnapshot Snapshot { get; private set; }

    /// <summary>
    /// Operation (on/off tick vs. periodic write) comes from the server snapshot;
    /// the interval threshold is supplied with each snapshot.
    /// </summary>
    public bool Periodic
    {
        get => _periodic;
        set
        {
            if (!SetProperty(ref _periodic, value)) return;
            // An empty property name refreshes every binding, because StateKey, State and
            // OverTarget all depend on Periodic.
            OnPropertyChanged(string.Empty);
        }
    }

    public string Equipment => $"{Snapshot.Point.Equipment} · {T("Unit")} {Snapshot.Point.Key.Unit}";
    public string Channel => Snapshot.Point.ChannelLabel;
    public string Point => Snapshot.Point.Point.Length > 0 ? Snapshot.Point.Point : T(Snapshot.Point.Kind.ToString());
    public string Operation => T(Snapshot.Point.Key.Operation.ToString());
    public string Address
    {
        get
        {
            // Coils are shown 1-based from the raw offset, so offset 0 displays as Coil 1.
            if (Snapshot.Point.Key.Table == RawModbusTable.Coil) return $"Coil {Snapshot.Point.Key.Offset + 1}";
            var prefix = Snapshot.Point.Key.Table == RawModbusTable.InputRegister ? "IR " : "HR ";
            var start = AddressBase + Snapshot.Point.Key.Offset;
            // For a multi-word point the range end is base - 1 + offset + WordCount, so a holding
            // register at offset 10 with 2 words shows HR 40011–40012.
            var end = Snapshot.Point.WordCount > 1 ? "–" + (AddressBase - 1 + Snapshot.Point.Key.Offset + Snapshot.Point.WordCount) : "";
            return prefix + start + end;
        }
    }
    private int AddressBase => Snapshot.Point.Key.Table == RawModbusTable.InputRegister ? 30001 : 40001;
    /// <summary>Localized label for <see cref="StateKey"/>.</summary>
    public string State => T(StateKey);
    /// <summary>Stable verdict for tests and styling: Waiting/OnChange/WithinTarget/Gaps/Late/Stopped.</summary>
    public string StateKey => !Snapshot.Active ? "Stopped" : Snapshot.TotalWrites == 0 ? "Waiting"
        : !Periodic ? "OnChange"
        : (Snapshot.AgeMs is { } age && age > _expected ? "Late" : Snapshot.OverTargetIntervals > 0 ? "Gaps" : "WithinTarget");
    public string Writes => Snapshot.WindowWrites.ToString("N0");
    public string Changes => Snapshot.WindowChanges.ToString("N0");
    public string Minimum => Ms(Snapshot.MinimumMs);
    public string Average => Ms(Snapshot.AverageMs);
    public string P95 => Ms(Snapshot.P95Ms);
    public string Maximum => Ms(Snapshot.MaximumMs);
    public string LastInterval => Ms(Snapshot.LastIntervalMs);
    public string Age => Ms(Snapshot.AgeMs);
    /// <summary>
    /// Converts the average interval in milliseconds to writes per second, so 250 ms gives 4.00; a
    /// null or zero average shows a dash.
    /// </summary>
    public string Frequency => Snapshot.AverageMs is { } avg && avg > 0 ? (1000 / avg).ToString("N2") : "—";
    public string RawValue => Snapshot.LastRaw.Length > 0 ? Snapshot.LastRaw : "—";
    public string OverTarget => Periodic ? Snapshot.OverTargetIntervals.ToString("N0") : "—";
    public string LastUtc => Snapshot.LastUtc is { } t ? t.ToLocalTime().ToString("HH:mm:ss.fff") : "—";

    /// <summary>
    /// Periodic starts true only for the Output and Input point kinds; every other kind starts as
    /// on-change.
    /// </summary>
    public ModbusWriteTimingRow(ModbusWriteTimingSnapshot snapshot, double expected)
    { Snapshot = snapshot; _expected = expected; _periodic = snapshot.Point.Kind is ModbusWritePointKind.Output or ModbusWritePointKind.Input; }

    public void Update(ModbusWriteTimingSnapshot snapshot, double expected)
    { Snapshot = snapshot; _expected = expected; OnPropertyChanged(string.Empty); }

    /// <summary>
    /// Resource keys are prefixed with WriteTiming_, and the bare key is also passed to the lookup.
    /// </summary>
    internal static string T(string key) => LocalizationResourceHelper.GetString("WriteTiming_" + key, key);
    /// <summary>
    /// Formats milliseconds with one decimal in the current culture, or a dash when there is no
    /// value.
    /// </summary>
    internal static string Ms(double? v) => v is { } x ? x.ToString("N1", System.Globalization.CultureInfo.CurrentCulture) : "—";
}
