namespace TelteRex.ViewModels;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;

/// <summary>
/// Presentation projection for a functional module's Working Design control
/// signals. The source <see cref="AssemblyModuleControlBinding" /> remains the
/// compile target; this record carries only row-local display state.
/// </summary>
public sealed record MachineLogicInput(string PointId, string Label, string Value, string Quality);

/// <summary>
/// Display-only row derived after compiling the Assembly runtime.
/// </summary>
public sealed record MachineLogicOutput(string Name, string Value, string Quality);

/// <summary>
/// Legal module-enable point presented to the operator.
/// </summary>
public sealed record AssemblyEnablePoint(string Id, string Label);
public sealed partial class AssemblyCompressorEligibility : ObservableObject
{
	public string Id { get; init; } = "";
	public string Label { get; init; } = "";
	[ObservableProperty]
	private bool _outOfService;
	[ObservableProperty]
	private string _reason = "";
}
public sealed partial class AssemblyModuleControlEditor : ObservableObject
{
	public string Id { get; init; } = "";
	public string Label { get; init; } = "";
	public IReadOnlyList<AssemblyEnablePoint> EnablePoints { get; init; } = [];
	public ObservableCollection<AssemblyCompressorEligibility> Compressors { get; } = [];
	/// <summary>
	/// Lists every enable authority for the selector, read from the enum each time the property is
	/// read.
	/// </summary>
	public Array Authorities => Enum.GetValues<AssemblyEnableAuthority>();
	/// <summary>Channel endpoint configured in Settings, or null for a digital I/O contact.</summary>
	public string? ControllerEndpoint { get; init; }
	/// <summary>
	/// Exactly one of these two flags is true, both decided by whether an endpoint was configured.
	/// </summary>
	public bool UsesDigitalContact => ControllerEndpoint is null;
	public bool UsesControllerEndpoint => ControllerEndpoint is not null;
	[ObservableProperty]
	private bool _configure;
	[ObservableProperty]
	private AssemblyEnableAuthority _authority;
	[ObservableProperty]
	private string? _enablePointId;
	[ObservableProperty]
	private string _observation = "Validate and activate to observe module signals.";
	[ObservableProperty]
	private bool _canEnable;
	/// <summary>
	/// Snapshot of the editor as a binding; a configured controller endpoint always takes
	/// precedence over the selected enable point.
	/// </summary>
	public AssemblyModuleControlBinding Capture() => new()
	{
		MachineId = Id,
		EnableAuthority = Authority,
		EnableRequestPointId = UsesControllerEndpoint ? ModuleEnableTcpEndpoint.Signal.Value
			: string.IsNullOrWhiteSpace(EnablePointId) ? null : EnablePointId,
		OutOfServiceCompressors = Compressors.Where(c => c.OutOfService).ToDictionary(c => c.Id, c => c.Reason.Trim())
	};
}
