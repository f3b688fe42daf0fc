/*
 * Turns a chiller simulation's recorded samples into three CSV outputs: a timeline, an event log
 * and a flattened settings list. The constructor copies the samples once and scans them
 * immediately, building the event list and a time-keyed marker map. TimelineLines uses those
 * markers for each row's events column and to decide which non-scan samples to keep, while
 * EventLines writes the event list. SettingsLines serializes the simulation's settings, machine
 * and program to JSON and flattens them into dotted property paths. Save writes all three files
 * side by side, deriving the two sibling names from the given path's stem.
 */
namespace PidLab.Core;

/// <summary>Readable timeline + event CSVs. Schema 2 exports all recorded history; it is not strict replay.</summary>
public sealed class ChillerCsvExport
{
	/// <summary>
	/// The order matches the six readings returned by Timers and the indexes 3, 4 and 5 that
	/// TimerSubject uses for unit labels, so reordering breaks both.
	/// </summary>
	private static readonly string[] TimerNames = ["stage_up","stage_down","settling","minimum_on","minimum_off","startup"];
	private readonly ChillerSimulation simulation;
	private readonly ChillerSample[] samples;
	private readonly List<Event> events = [];
	/// <summary>
	/// Keyed by the exact recorded sample Time, which is the same double that TimelineLines looks
	/// up, so lookups match without tolerance.
	/// </summary>
	private readonly Dictionary<double, List<string>> markers = [];

	/// <summary>
	/// End and Status are settable so an interval event can be closed later; point events are
	/// created already closed with Status "Occurred".
	/// </summary>
	private sealed record Event(int Id,string Category,string Subject,string Detail,double Start,bool Point=false){public double? End{get;set;}public string Status{get;set;}="Ongoing";}

	/// <summary>
	/// Samples are copied to an array before indexing, so events and timeline reflect the samples
	/// present at construction.
	/// </summary>
	public ChillerCsvExport(ChillerSimulation simulation){this.simulation=simulation;samples=simulation.Samples.ToArray();IndexEvents();}

	/// <summary>
	/// Up to six decimals with trailing zeros dropped, using invariant culture so the separator is
	/// a dot: 0.1500000 becomes "0.15".
	/// </summary>
	private static string N(double value)=>value.ToString("0.######",System.Globalization.CultureInfo.InvariantCulture);
	/// <summary>
	/// Example: 3725.5 s formats as "01:02:05.50".
	/// </summary>
	private static string Clock(double seconds)=>TimeSpan.FromSeconds(seconds).ToString(@"hh\:mm\:ss\.ff",System.Globalization.CultureInfo.InvariantCulture);
	/// <summary>
	/// Quoting follows the CSV convention: a value containing a comma, quote, CR or LF is wrapped
	/// in quotes with inner quotes doubled, so a"b,c becomes "a""b,c"; booleans become 1 or 0 and
	/// null becomes empty.
	/// </summary>
	private static string Cell(object? value){var s=value switch{double d=>N(d),bool b=>b?"1":"0",null=>"",_=>Convert.ToString(value,System.Globalization.CultureInfo.InvariantCulture)??""};return s.IndexOfAny([',', '"', '\r', '\n'])<0?s:"\"" + s.Replace("\"","\"\"") + "\"";}
	private static string Row(IEnumerable<object?> values)=>string.Join(",",values.Select(Cell));

	/// <summary>
	/// Several markers at one time accumulate in creation order and are later joined with "; ".
	/// </summary>
	private void Mark(double time,string text){if(!markers.TryGetValue(time,out var list))markers[time]=list=[];list.Add(text);}
	/// <summary>
	/// Ids are 1-based and follow list order, so the "#n" in marker text matches event_id in the
	/// event CSV.
	/// </summary>
	private Event Begin(string category,string subject,string detail,double time,bool point=false){var e=new Event(events.Count+1,category,subject,detail,time,point);if(point){e.End=time;e.Status="Occurred";}events.Add(e);Mark(time, $"#{e.Id} {(point ? "EVENT" : "START")} {subject}: {detail}");return e;}
	/// <summary>
	/// The marker shows the observed duration, e.g. started at 12.5 and ended at 20 gives "7.5 s".
	/// </summary>
	private void End(Event e,double time,string status){e.End=time;e.Status=status;Mark(time, $"#{e.Id} END {e.Subject}: {e.Detail} ({N(time-e.Start)} s; {status})");}

	/// <summary>
	/// Missing staging yields six inactive zero readings, keeping the timer loop and the timer
	/// column count fixed.
	/// </summary>
	private static ChillerTimerReading[] Timers(ChillerSample s)
	{var none=new ChillerTimerReading(false,0,0);var staging=s.Staging;return[staging?.StageUp??none,staging?.StageDown??none,staging?.Settling??none,staging?.MinimumOn??none,staging?.MinimumOff??none,staging?.Startup??none];}
	/// <summary>
	/// The subject names the unit being waited on: minimum_on uses the next unit to stop,
	/// minimum_off the next to start, and startup joins all starting compressors, e.g. "startup
	/// C1+C3"; IndexEvents treats a changed subject as a reassignment.
	/// </summary>
	private static string TimerSubject(ChillerSample s,int index)
	{var name=TimerNames[index];return name + index switch{3=>s.Staging?.NextStop is int c?$" C{c}":"",4=>s.Staging?.NextStart is int c?$" C{c}":"",5=>" " + string.Join("+",s.Compressors.Where(c=>c.Phase==CompressorPhase.Starting).Select(c=>$"C{c.Number}")),_=>""};}

	/// <summary>
	/// states holds one open interval per subject, open holds the open event per timer index,
	/// elapsed remembers which timer events were already flagged, and holdStart/holdRecorded track
	/// continuous time inside the band.
	/// </summary>
	private void IndexEvents()
	{var states=new Dictionary<string,Event>();var open=new Dictionary<int,Event>();var elapsed=new HashSet<int>();ChillerSample? previous=null;var holdStart=-1.0;var holdRecorded=false;
		foreach(var s in samples)
		{
			if(previous is null)Begin("Recording","Recording","First recorded sample",s.Time,true);
			// Same detail does nothing; a different detail closes the current interval and opens a
			// new one at this sample, and a null detail only closes it, as for Constraint None.
			void Set(string category,string subject,string? detail)
			{if(states.TryGetValue(subject,out var current)){if(current.Detail==detail)return;End(current,s.Time,"Ended");states.Remove(subject);}if(detail is not null)states[subject]=Begin(category,subject,detail,s.Time);}

			Set("Phase","Test phase",s.TestPhase.ToString());
			Set("Mode","Control mode",s.Manual?"Manual":"Automatic");
			Set("Constraint","Constraint",s.Constraint==ChillerConstraint.None?null:s.Constraint.ToString());
			Set("Controller","Controller state",s.ControllerState);Set("Controller","PID hold reason",s.ControllerHoldReason);
			Set("Demand event","Demand event",s.DemandLimitRemainingSeconds>0?$"{s.DemandEventMode.GetValueOrDefault()} {s.DemandLimitPercent?.ToString("0.###",System.Globalization.CultureInfo.InvariantCulture)}%":null);
			// Clearing the band first on a setpoint or phase change closes and reopens the band
			// interval even when inside/outside is unchanged, so each target gets its own
			// interval.
			var inBand=ChillerRecommender.InBand(s);if(previous is not null && (previous.Setpoint!=s.Setpoint || previous.TestPhase!=s.TestPhase))Set("Band","Target band",null);Set("Band","Target band",inBand?"Inside":"Outside");
			foreach(var c in s.Compressors)Set("Compressor",$"C{c.Number}",c.Phase.ToString());

			var timers=Timers(s);var previousTimers=previous is null?null:Timers(previous);
			for(var i=0;i<timers.Length;i++)
			{
				var t=timers[i];var active=t.Active && s.TestPhase!=ChillerTestPhase.Complete;
				// A running timer counts as changed when its elapsed time went backwards beyond a
				// 1e-8 tolerance, its duration changed, or its subject changed; previous is
				// non-null whenever previousTimers is.
				var changed=active && previousTimers is not null && (t.Elapsed + 1e-8 < previousTimers[i].Elapsed || t.Duration!=previousTimers[i].Duration || TimerSubject(previous!,i)!=TimerSubject(s,i));
				// The closing status checks a change first; otherwise it extrapolates the previous
				// elapsed by the time step, e.g. 29.96 + 0.05 reaches a duration of 30, giving
				// "Elapsed" rather than "Cancelled".
				if(open.TryGetValue(i,out var e) && (!active || changed)){bool observedElapsed=previousTimers is not null && previousTimers[i].Elapsed + s.Time - previous!.Time >= previousTimers[i].Duration - 1e-8;End(e,s.Time,changed ? "Restarted or reassigned" : observedElapsed ? "Elapsed" : "Cancelled");open.Remove(i);}
				// Runs after the close above, so a restart produces an END and a START marker at
				// the same time.
				if(active && !open.ContainsKey(i))open[i]=Begin("Timer",TimerSubject(s,i), $"Duration {N(t.Duration)} s",s.Time);
				// Adding the event id to elapsed limits this point event to one per timer
				// interval, even while the timer sits at its duration for many samples.
				if(active && t.Elapsed>=t.Duration-1e-8 && elapsed.Add(open[i].Id))Begin("Timer",TimerSubject(s,i), $"Timer #{open[i].Id} elapsed; awaiting release/action",s.Time,true);
			}

			if(previous is not null)
			{
				// Exact comparison, so any change in value is logged as a point event.
				void Input(string subject,double before,double after){if(before!=after)Begin("Input",subject,$"{N(before)} -> {N(after)}",s.Time,true);}
				Input("Setpoint C",previous.Setpoint,s.Setpoint);Input("Power limit kW",previous.PowerLimitKw,s.PowerLimitKw);Input("Manual command %",previous.ManualCommand,s.ManualCommand);
				// Load changes are logged as inputs only while the simulation's program is not
				// enabled.
				if(!simulation.ProgramEnabled)Input("Load kW",previous.LoadKw,s.LoadKw);
			}

			// Leaving the band or changing setpoint or phase restarts the hold count.
			if(!inBand || previous?.Setpoint!=s.Setpoint || previous?.TestPhase!=s.TestPhase){holdStart=-1;holdRecorded=false;}
			// Example: inside the band from 100 s, the "Target held" event is recorded once at 160
			// s and not again until the hold is reset.
			if(inBand){if(holdStart<0)holdStart=s.Time;if(!holdRecorded && s.Time-holdStart>=60-1e-8){Begin("Band","Target held","Inside band for 60 s",s.Time,true);holdRecorded=true;}}
			previous=s;
		}
		// No samples means no events at all, which EventLines relies on when it reads the last
		// sample.
		if(samples.Length>0)Begin("Recording","Recording",simulation.Finished?"Test finished; final recorded sample":"Export boundary; test not finished",samples[^1].Time,true);
	}

	public IEnumerable<string> TimelineLines(bool fullResolution=false)
	{
		var cfg=simulation.Settings;var k=cfg.Kiltech;
		// Header order must match the value order built for each row below.
		var headers=new List<object?>{"elapsed","time_s","scan","events","test_phase","phase_elapsed_s","mode","sp_C","measured_C","pv_C","error_measured_minus_sp_K","target_low_C","target_high_C","in_target_band","p_pct","i_pct","d_pct","bias_pct","request_pct","selected_pct","controller_raw_request_pct","constraint","controller_state","load_kW","campus_load_pct","cooling_kW","electrical_kW","power_limit_kW","allowed_cooling_kW","pulldown_K_min","manual_pct","running","starting","next_start","next_stop","pid_mode","pid_hold_reason","demand_limit_remaining_s","lwt_regression_60s_C_per_min","legacy_hand_increment_pct_per_scan","demand_event_mode","demand_event_percent"};
		foreach(var name in TimerNames){headers.Add(name+"_active");headers.Add(name+"_elapsed_s");headers.Add(name+"_remaining_s");}
		// Compressor column groups come from the configured count, while rows add one group per
		// compressor in the sample, so the two must agree for columns to line up.
		for(var i=1;i<=cfg.Compressors;i++){headers.Add($"c{i}_state");headers.Add($"c{i}_command_pct");headers.Add($"c{i}_starts");}
		headers.AddRange(["controller","scan_interval_s","kp_pct_per_K","ki_pct_per_K_s","kd_pct_s_per_K","p_enabled","i_enabled","d_enabled","kiltech_p_band","kiltech_integral_gain","kiltech_derivative_gain","kiltech_input_multiplier","kiltech_deadband","derivative_filter_s"]);
		yield return Row(headers);

		var phaseStart=0.0;ChillerTestPhase? phase=null;
		// phaseStart resets on each phase change and feeds phase_elapsed_s.
		for(var index=0;index<samples.Length;index++){var s=samples[index];if(phase is not ChillerTestPhase previous || previous!=s.TestPhase){phase=s.TestPhase;phaseStart=s.Time;}markers.TryGetValue(s.Time,out var markerList);
			// Reduced output keeps scan samples, samples carrying event markers and the final
			// sample.
			if(!fullResolution && !s.Scan && markerList is null && index != samples.Length - 1)continue;
			var staging=s.Staging;
			// The ±0.15 band edges match the Target.Band_K row in the settings output.
			var row=new List<object?>{Clock(s.Time),s.Time,s.Scan,markerList is null?"":string.Join("; ",markerList),s.TestPhase,s.Time-phaseStart,s.Manual?"Manual":"Automatic",s.Setpoint,s.Measured,s.Temperature,s.Measured-s.Setpoint,s.Setpoint-0.15,s.Setpoint+0.15,ChillerRecommender.InBand(s),s.P,s.I,s.D,s.Bias,s.Requested,s.Selected,s.ControllerRawRequest,s.Constraint,s.ControllerState,s.LoadKw,s.CampusLoadPercent,s.CoolingKw,s.PowerKw,s.PowerLimitKw,s.AllowedKw,s.PullDown,s.ManualCommand,s.Compressors.Count(c=>c.Phase==CompressorPhase.Running),s.Compressors.Count(c=>c.Phase==CompressorPhase.Starting),staging?.NextStart,staging?.NextStop,s.ControllerState is null?null:KiltechProfiles.StateName(s.ControllerState),s.ControllerHoldReason,s.DemandLimitRemainingSeconds,s.LegacySlopeCelsiusPerMinute,s.LegacyHandIncrement,s.DemandEventMode,s.DemandLimitPercent};
			foreach(var t in Timers(s))row.AddRange([(object?)t.Active,t.Elapsed,t.Remaining]);foreach(var c in s.Compressors)row.AddRange([(object?)c.Phase,c.Command,c.Starts]);
			// With a Kiltech profile the parallel gains are left blank and Kiltech fields are
			// filled; without one, each term's enabled flag is derived from its gain being above
			// zero.
			row.AddRange([k?.Implementation??"Parallel PID",cfg.ScanSeconds,k is null?cfg.Kp:null,k is null?cfg.Ki:null,k is null?cfg.Kd:null,k?.ProportionalEnabled??cfg.Kp>0,k?.IntegralEnabled??cfg.Ki>0,k?.DerivativeEnabled??cfg.Kd>0,k?.PBand,k?.IntegralGain,k?.DerivativeGain,k?.InputMultiplier,k?.DeadBand,k?.DerivativeFilterSeconds??cfg.FilterSeconds]);
			yield return Row(row);}
	}

	/// <summary>
	/// Events with no end leave the end columns empty, and their observed duration and
	/// observed_until run to the last recorded sample.
	/// </summary>
	public IEnumerable<string> EventLines()
	{yield return "event_id,category,subject,detail,start_elapsed,start_s,end_elapsed,end_s,observed_duration_s,status,observed_until_s";foreach(var e in events)yield return Row([e.Id,e.Category,e.Subject,e.Detail,Clock(e.Start),e.Start,e.End is double end?Clock(end):null,e.End,(e.End ?? samples[^1].Time)-e.Start,e.Status,e.End ?? samples[^1].Time]);}

	public IEnumerable<string> SettingsLines()
	{
		yield return "property,value,notes";
		yield return Row(["Export.SchemaVersion",2,"Readable timeline + events + applied settings"]);
		yield return Row(["Export.Time","Simulated elapsed time","Not wall clock; event boundaries use recorded 0.05 s samples"]);
		yield return Row(["Export.Timeline","PID scans + all event boundaries + final sample","All recorded history; numbers rounded to 6 decimals; not a replay file"]);
		yield return Row(["Export.RecordedSamples",samples.Length,"Before timeline reduction"]);
		yield return Row(["Export.Finished",simulation.Finished,"Ongoing events have no observed end; observed duration ends at last recorded sample"]);
		yield return Row(["Target.Band_K",0.15,"Both true and measured temperature must be within setpoint +/- band"]);
		yield return Row(["Target.HoldSeconds",60,"Resets on leaving band or changing target/phase"]);
		yield return Row(["PID.Terms","Output percentage points before supervisor tracking","Request/selected expose supervisory limiting; Kiltech raw request is before native limiting"]);
		yield return Row(["PID.KiltechPoints","Native scaled-input divisor points","Not parallel Kp/Ki/Kd; target band is a separate test criterion"]);
		yield return Row(["Timers","Aggregate selected unit/group","Elapsed means observed timer duration reached; Cancelled means ended early; not proof of a compressor action"]);
		// Enums are written by name rather than number.
		var options=new System.Text.Json.JsonSerializerOptions();options.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
		var snapshot=new{simulation.Settings,simulation.Machine,simulation.Program,ProgramEnabled=simulation.ProgramEnabled};
		foreach(var(key,value)in Flatten(System.Text.Json.JsonSerializer.SerializeToElement(snapshot,options),""))yield return Row(new object?[]{key,value,"Applied configuration; canonical Celsius / kW / seconds unless property specifies otherwise"});
	}

	private static IEnumerable<KeyValuePair<string,string>> Flatten(System.Text.Json.JsonElement element,string path)
	{
		// Object names join with dots and array items get 1-based indexes, e.g.
		// Program.Steps[2].Setpoint; null leaves become empty strings and an empty object or array
		// yields no rows.
		if(element.ValueKind==System.Text.Json.JsonValueKind.Object)foreach(var property in element.EnumerateObject())foreach(var item in Flatten(property.Value,path.Length==0?property.Name:path+"."+property.Name))yield return item;
		else if(element.ValueKind==System.Text.Json.JsonValueKind.Array){var index=1;foreach(var item in element.EnumerateArray())foreach(var child in Flatten(item,$"{path}[{index++}]"))yield return child;}
		else yield return new(path,element.ValueKind==System.Text.Json.JsonValueKind.Null?"":element.ToString());
	}

	public void Save(string path)
	{
		// Given "out/run.csv", this writes run.csv, run.events.csv and run.settings.csv in out,
		// with the timeline at reduced resolution.
		var dir=Path.GetDirectoryName(Path.GetFullPath(path));var stem=Path.GetFileNameWithoutExtension(path);
		File.WriteAllLines(path,TimelineLines(),System.Text.Encoding.UTF8);
		File.WriteAllLines(Path.Combine(dir!,stem+".events.csv"),EventLines(),System.Text.Encoding.UTF8);
		File.WriteAllLines(Path.Combine(dir!,stem+".settings.csv"),SettingsLines(),System.Text.Encoding.UTF8);
	}
}
