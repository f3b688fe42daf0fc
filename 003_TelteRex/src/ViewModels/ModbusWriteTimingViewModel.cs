/*
 * Polls one or more ModbusWriteTimingService sources every 500 ms on the UI dispatcher and turns
 * their snapshots into a filtered, sorted list of rows, a summary line, a truncation note and a
 * CSV export. Refresh is the single pipeline: it captures every source, keeps one row object per
 * source and key, drops keys that vanished, rebuilds the filter choices from the point kinds
 * present, then refills Rows when the filtered order changes. The constructor refreshes once, but
 * timed updates only run between Start and Stop. Changing the interval or the filter also
 * refreshes.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class ModbusWriteTimingViewModel : ObservableObject
{
	/// <summary>
	/// When null or returning false, the Limits filter is not offered and suction alarm and fault
	/// rows are hidden under every filter.
	/// </summary>
	public Func<bool>? SuctionLimitsAvailable { get; init; }

	private readonly ModbusWriteTimingService[] _sources;
	private readonly DispatcherTimer _timer;
	/// <summary>
	/// Keyed by source index as well, so the same key reported by two sources gives two rows; rows
	/// survive across refreshes and are updated in place.
	/// </summary>
	private readonly Dictionary<(int Source, ModbusWriteTimingKey Key), ModbusWriteTimingRow> _rows = new();
	/// <summary>
	/// Refresh assigns SelectedFilter, whose change handler calls Refresh again; this flag makes
	/// that nested call return at once.
	/// </summary>
	private bool _refreshing;

	public bool HasRows => Rows.Count > 0;

	public ModbusWriteTimingViewModel(params ModbusWriteTimingService[] sources)
	{
		_sources = sources;
		_timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(500) };
		_timer.Tick += (_, _) => Refresh();
		Refresh();
	}

	public ObservableCollection<ModbusWriteTimingRow> Rows { get; } = [];
	public ObservableCollection<WriteTimingFilter> Filters { get; } = [];

	[ObservableProperty]
	private int _expectedIntervalMs = 1000;

	[ObservableProperty]
	private int _selectedFilter = 1;

	[ObservableProperty]
	private bool _isExpanded;

	[ObservableProperty]
	private string _summary = "";

	[ObservableProperty]
	private string _capacityNote = "";

	[ObservableProperty]
	private string _exportMessage = "";

	partial void OnExpectedIntervalMsChanged(int value)
	{
		// Clamping writes the property back, which re-enters this handler with an in-range value
		// that then refreshes, e.g. 0 becomes 1.
		if (value is < 1 or > 60000)
			ExpectedIntervalMs = Math.Clamp(value, 1, 60000);
		else
			Refresh();
	}

	partial void OnSelectedFilterChanged(int value) => Refresh();

	public void Start()
	{
		Refresh();
		_timer.Start();
	}

	public void Stop() => _timer.Stop();

	// Drops rows of sources that no longer report.
	public void Refresh()
	{
		if (_refreshing) return;
		_refreshing = true;
		try
		{
			var alive = new HashSet<(int Source, ModbusWriteTimingKey Key)>();
			for (int s = 0; s < _sources.Length; s++)
			{
				foreach (var snap in _sources[s].Capture(Math.Max(1, ExpectedIntervalMs)))
				{
					var key = (s, snap.Point.Key);
					alive.Add(key);
					if (_rows.TryGetValue(key, out var row)) row.Update(snap, ExpectedIntervalMs);
					else _rows[key] = new ModbusWriteTimingRow(snap, ExpectedIntervalMs);
				}
			}
			// The keys are copied with ToArray first because the dictionary cannot be modified
			// while it is enumerated.
			foreach (var k in _rows.Keys.Where(k => !alive.Contains(k)).ToArray()) _rows.Remove(k);

			bool limits = SuctionLimitsAvailable?.Invoke() == true && _rows.Values.Any(r => r.Snapshot.Point.Kind == ModbusWritePointKind.SuctionAlarm);
			bool staging = _rows.Values.Any(r => r.Snapshot.Point.Kind == ModbusWritePointKind.StagingValve);
			bool steppers = _rows.Values.Any(r => r.Snapshot.Point.Kind is ModbusWritePointKind.Stepper1 or ModbusWritePointKind.Stepper2);
			// Filter ids are indexes into this list.
			string[] options = ["All", "Demand", "Limits", "Outputs", "Inputs", "IO", "StagingValve", "Steppers"];
			var offered = Enumerable.Range(0, options.Length).Where(i => i switch
			{
				2 => limits,
				6 => staging,
				7 => steppers,
				_ => true,
			}).ToArray();
			// The filter list is rebuilt only when the set of offered ids changes; otherwise only
			// the labels are reassigned through T.
			if (!Filters.Select(x => x.Id).SequenceEqual(offered))
			{
				int keep = SelectedFilter;
				Filters.Clear();
				foreach (int i in offered) Filters.Add(new WriteTimingFilter(i, ModbusWriteTimingRow.T(options[i])));
				// A vanished StagingValve choice falls back to Steppers if present, a vanished
				// Steppers choice to StagingValve, anything else to All (0).
				SelectedFilter = offered.Contains(keep) ? keep : keep == 6 && steppers
					? 7 : keep == 7 && staging ? 6 : 0;
			}
			else foreach (var f in Filters) f.Label = ModbusWriteTimingRow.T(options[f.Id]);
			// Covers an unchanged filter list with a selected id that is not offered, using the
			// same fallback order.
			if (!offered.Contains(SelectedFilter))
				SelectedFilter = SelectedFilter == 6 && steppers
					? 7 : SelectedFilter == 7 && staging
					? 6 : 0;

			// The switch ids match the options array; the default selection 1 shows Demand rows
			// only.
			var shown = _rows.Values.Where(r => limits || r.Snapshot.Point.Kind is not (ModbusWritePointKind.SuctionAlarm or ModbusWritePointKind.SuctionFault))
				.Where(r => SelectedFilter switch
			{
				1 => r.Snapshot.Point.Kind == ModbusWritePointKind.Demand,
				2 => r.Snapshot.Point.Kind is ModbusWritePointKind.SuctionAlarm or ModbusWritePointKind.SuctionFault,
				3 => r.Snapshot.Point.Kind == ModbusWritePointKind.Output,
				4 => r.Snapshot.Point.Kind == ModbusWritePointKind.Input,
				5 => r.Snapshot.Point.Kind is ModbusWritePointKind.Output or ModbusWritePointKind.Input,
				6 => r.Snapshot.Point.Kind == ModbusWritePointKind.StagingValve,
				7 => r.Snapshot.Point.Kind is ModbusWritePointKind.Stepper1 or ModbusWritePointKind.Stepper2,
				_ => true,
			}).OrderBy(r => r.Channel).ThenBy(r => r.Snapshot.Point.Key.Unit).ThenBy(r => r.Snapshot.Point.Key.Offset)
				.ThenBy(r => r.Snapshot.Point.Key.Operation).ToArray();
			// Rows is cleared and refilled only when membership or order differs, which limits
			// collection change notifications.
			if (!Rows.SequenceEqual(shown))
			{
				Rows.Clear();
				foreach (var row in shown) Rows.Add(row);
				OnPropertyChanged(nameof(HasRows));
			}

			var active = shown.Where(r => r.Snapshot.Active).ToArray();
			// Max over an empty nullable sequence yields null, so with no active rows both maxima
			// reach Ms as null.
			double? maxAverage = active.Select(r => r.Snapshot.AverageMs).Where(v => v.HasValue).Max();
			double? maxAge = active.Select(r => r.Snapshot.AgeMs).Where(v => v.HasValue).Max();
			Summary = string.Format(CultureInfo.CurrentCulture, ModbusWriteTimingRow.T("Summary"),
				active.Length, ModbusWriteTimingRow.Ms(maxAverage), ModbusWriteTimingRow.Ms(maxAge), active.Count(r => r.Snapshot.TotalWrites == 0));
			// Looks at every tracked row, including rows hidden by the current filter.
			CapacityNote = _rows.Values.Any(r => r.Snapshot.WindowTruncated) ? ModbusWriteTimingRow.T("Truncated") : "";
		}
		finally { _refreshing = false; }
	}

	[RelayCommand]
	private void ResetStatistics()
	{
		// Every source is reset, and the old export path or error is cleared.
		foreach (var s in _sources) s.ResetStatistics();
		ExportMessage = "";
		Refresh();
	}

	[RelayCommand]
	private void UseFastRefresh() => ExpectedIntervalMs = 200;

	[RelayCommand]
	private void ExportStatistics()
	{
		// Refreshing first makes the exported rows match the latest captures.
		Refresh();
		var dialog = new SaveFileDialog
		{ Filter = "CSV (*.csv)|*.csv", FileName = $"Modbus-read-write-timing-{DateTime.Now:yyyyMMdd-HHmmss}.csv" };
		if (dialog.ShowDialog() != true) return;
		// Writes UTF-8 with a byte order mark; on success the message is the file path, on failure
		// the exception text.
		try { File.WriteAllText(dialog.FileName, BuildCsv(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true)); ExportMessage = dialog.FileName; }
		catch (Exception ex) { ExportMessage = ex.Message; }
	}

	public string BuildCsv()
	{
		// Column order here must match the fields array below one for one.
		var csv = new StringBuilder("CapturedUtc,WindowSeconds,ExpectedMs,Channel,Equipment,Unit,Table,Offset,Point,Periodic,Active,OperationsInWindow,ChangesInWindow,IntervalCount,MinMs,AverageMs,P95Ms,MaxMs,LastIntervalMs,AgeMs,OverTargetIntervals,LastActivityUtc,RawValue,SessionOperations,WindowTruncated,Operation\r\n");
		string captured = DateTime.UtcNow.ToString("O");
		foreach (var row in Rows)
		{
			var s = row.Snapshot;
			// WindowSeconds is written as a fixed 60; OverTargetIntervals is null for non-periodic
			// rows and so exports as an empty field.
			var fields = new object?[] { captured, 60d, ExpectedIntervalMs, row.Channel, s.Point.Equipment, s.Point.Key.Unit, s.Point.Key.Table, s.Point.Key.Offset, row.Point,
				row.Periodic, s.Active, s.WindowWrites, s.WindowChanges, s.IntervalCount, s.MinimumMs, s.AverageMs, s.P95Ms, s.MaximumMs, s.LastIntervalMs, s.AgeMs, row.Periodic ? s.OverTargetIntervals : null,
				s.LastUtc?.ToString("O"), s.LastRaw, s.TotalWrites, s.WindowTruncated, s.Point.Key.Operation };
			// Every field is quoted with inner quotes doubled and formatted with the invariant
			// culture; null becomes an empty string.
			csv.AppendLine(string.Join(",", fields.Select(static value => "\"" + (Convert.ToString(value, CultureInfo.InvariantCulture) ?? "").Replace("\"", "\"\"") + "\"")));
		}
		return csv.ToString();
	}
}
