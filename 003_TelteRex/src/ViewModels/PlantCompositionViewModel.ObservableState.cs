/*
 * Holds the bound state of the plant composition view model and the commands that edit a selected
 * machine's compressor feedback. Session owns the plant draft. Edits go through it and are
 * followed by Refresh, and Changed clears every derived result (design review, presentation draft,
 * validation error, running assembly, logic test) after a draft change. The compressor editor
 * round-trips the machine's compressor execution list as JSON: load serializes it and builds a
 * text catalog, and apply parses it back into the session. RefreshCompressors re-syncs the editor
 * when the selection changes and reports samples from the logic test and the retained evidence
 * header. The compressor commands are enabled only while no logic test is active and a machine is
 * selected.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class PlantCompositionViewModel : ObservableObject
{
    /// <summary>
    /// Never null: the constructor creates a fresh service when none is passed.
    /// </summary>
    public PlantCompositionService Session { get; }
    public Func<SystemIntegrationProjectPackage, ProjectPackageValidationResult>? ValidateMachine { get; set; }
    public Action<PlantMachineSnapshot>? EditMachineRequested { get; set; }
    public Action<PlantMachineSnapshot>? EditMachineCommunicationsRequested { get; set; }
    public Action? UseCurrentRequested { get; set; }
    public Action? CreateMachineRequested { get; set; }
    public Action? AdvancedWorkspaceRequested { get; set; }
    /// <summary>
    /// A non-empty WaterDraftError counts as unsaved work even when the session itself is clean, so
    /// ConfirmDiscard still asks before throwing away rejected water edits.
    /// </summary>
    public bool HasUnsavedChanges => Session.IsDirty || WaterDraftError.Length > 0;
    /// <summary>
    /// Example: with no path and a dirty session this reads "Unsaved plant · unsaved changes"; with
    /// a saved path and nothing pending it is just the path.
    /// </summary>
    public string FileStatus =>
        (Session.Path.Length == 0 ? "Unsaved plant" : Session.Path) + (HasUnsavedChanges ? " · unsaved changes" : "");
    /// <summary>
    /// Counts the cards in Machines, so it follows the last Refresh rather than the session
    /// directly; Changed raises its notification.
    /// </summary>
    public string Inventory => $"{Machines.Count} module(s) · independent project copies embedded in this plant";

    public ObservableCollection<AssemblyChannelIndicator> ApplicationChannels { get; } = [];
    /// <summary>
    /// Starts empty and has a private setter, so it is replaced as a whole inside this class rather
    /// than edited by callers.
    /// </summary>
    public IReadOnlyDictionary<string, AssemblyApplicationSignal> ApplicationSignals { get; private set; }
        = new Dictionary<string, AssemblyApplicationSignal>();
    private readonly List<OverviewSample> _applicationFrames = [];
    private string _applicationRunId = "";

    public ObservableCollection<PlantMachineCard> Machines { get; } = [];
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _machineName = string.Empty;
    [ObservableProperty] private string _status = "Add a prepared module, or use the module you are currently configuring.";
    [ObservableProperty] private string _review = "Machine checks have not been run for this draft.";

    /// <summary>
    /// Design fields are kept as raw text so the view can hold values that have not yet been parsed
    /// as numbers.
    /// </summary>
    [ObservableProperty] private string _selectedDesignLoop = "Evaporator";
    [ObservableProperty] private string _designEntering = "";
    [ObservableProperty] private string _designLeaving = "";
    [ObservableProperty] private string _designCommonFlow = "";
    [ObservableProperty] private string _designDeviationReason = "";
    [ObservableProperty] private string _assemblyDesignStatus =
        "Review the embedded designs against the selected water configuration.";
    [ObservableProperty] private string _assemblyDesignSummary = "";
    [ObservableProperty] private string _designProposalExplanation = "";
    public ObservableCollection<AssemblyDesignInputRow> DesignInputs { get; } = [];
    public ObservableCollection<AssemblyDesignFindingRow> DesignFindings { get; } = [];
    public ObservableCollection<AssemblyDesignComparisonRow> DesignComparison { get; } = [];
    /// <summary>
    /// Each choice keeps two of duty, flow and temperature targets fixed and derives the third; the
    /// label text is what the view shows.
    /// </summary>
    public AssemblyDesignStrategyChoice[] DesignStrategies { get; } =
    [
        new(AssemblyDesignStrategy.KeepDutiesAndTargets, "Keep duties and temperature targets; calculate flow"),
        new(AssemblyDesignStrategy.KeepFlowsAndTargets, "Keep flow and temperature targets; allocate duty"),
        new(AssemblyDesignStrategy.KeepDutiesAndFlows, "Keep duties and flow; calculate leaving temperatures")
    ];

    /// <summary>
    /// One logic test service lives for the whole view model; CanConfigureCompressors and
    /// CanExportMachineEvidence read its IsActive and LatestEvidenceJson.
    /// </summary>
    public PlantCompositionLogicTestService LogicTest { get; } = new();
    public ObservableCollection<MachineLogicInput> LogicInputs { get; } = [];
    public ObservableCollection<MachineLogicOutput> LogicOutputs { get; } = [];
    [ObservableProperty] private string _logicInputValue = string.Empty;
    [ObservableProperty] private string _logicStatus = "Check machines to prepare an independent logic test.";
    [ObservableProperty] private string _logicMachineStatus = "Select a machine to inspect its inputs and outputs.";

    public ObservableCollection<AssemblyModuleControlEditor> ModuleControls { get; } = [];
    [ObservableProperty] private string _moduleControlError = "";
    public ObservableCollection<PlantModuleChoice> MonitoringModules { get; } = [];
    public ObservableCollection<OperatingModuleStatus> OperatingTopology { get; } = [];
    [ObservableProperty] private string _monitoringModuleId = "";
    public string OperatingTopologyWater { get; private set; } = "";

    public PlantAssemblyRunService AssemblyRun { get; } = new();
    public ObservableCollection<AssemblyCompressorChoice> OperatingCompressors { get; } = [];
    public ObservableCollection<AssemblyWaterRequest> OperatingWaterRequests { get; } = [];
    public ObservableCollection<AssemblyManualInput> OperatingInputs { get; } = [];
    /// <summary>
    /// Operating demand and input are text defaulting to "0", and plant power starts on.
    /// </summary>
    [ObservableProperty] private string _operatingDemand = "0";
    [ObservableProperty] private bool _operatingPower = true;
    [ObservableProperty] private string _operatingInputValue = "0";
    [ObservableProperty] private string _assemblyRunStatus =
        "Validate local operation to check the complete machines and selected water arrangements.";
    [ObservableProperty] private string _assemblyCompressorResults = "No operating compressor samples yet.";
    [ObservableProperty] private string _assemblyWaterResults = "No operating water samples yet.";
    [ObservableProperty] private string _assemblyChannelResults = "Validate the plant to inspect controller channels.";
    [ObservableProperty] private string _assemblyPhysicsResults = "";

    /// <summary>
    /// Presentation lookups keyed by string; the package map starts empty and is replaced as a
    /// whole, not mutated.
    /// </summary>
    private readonly Dictionary<string, string> _presentationIoNames = [];
    private IReadOnlyDictionary<string, SystemIntegrationProjectPackage> _presentationPackages =
        new Dictionary<string, SystemIntegrationProjectPackage>();

    [ObservableProperty] private string _operatingMachineTitle = "Select a machine";
    [ObservableProperty] private string _operatingMachineWater = "Validate and activate to see water conditions.";
    [ObservableProperty] private string _operatingMachineCompressors = "Validate and activate to see compressor conditions.";
    [ObservableProperty] private string _operatingMachineChannels = "";
    [ObservableProperty] private string _operatingAuthority = "Draft · controls become available after activation.";
    /// <summary>
    /// The default "[]" is an empty list, which ApplyCompressorConfiguration accepts as turning
    /// engine feedback off.
    /// </summary>
    [ObservableProperty] private string _compressorConfigurationJson = "[]";
    [ObservableProperty] private string _compressorCatalog = "Select a machine, then load its configuration and catalog.";
    [ObservableProperty] private string _compressorResults = "No compressor behavior configured for this machine.";
    [ObservableProperty] private string _machineEvidenceStatus = "No committed run snapshot.";
    public ObservableCollection<AssemblyLogicOperatingRow> OperatingLogicRows { get; } = [];
    public ObservableCollection<AssemblyIoDeviceChoice> OperatingIoDevices { get; } = [];
    public ObservableCollection<AssemblyIoOperatingRow> OperatingIoRows { get; } = [];
    public ObservableCollection<AssemblyIoOperatingRow> CompressorMeasurements { get; } = [];
    public string SelectedCompressorSummary { get; private set; } = "Select a compressor";
    public ObservableCollection<AssemblyCompressorChoice> MachineOperatingCompressors { get; } = [];
    public ObservableCollection<AssemblyWaterRequest> MachineWaterRequests { get; } = [];
    public ObservableCollection<AssemblyManualInput> MachineOperatingInputs { get; } = [];

    public ObservableCollection<MachineSignalSourceChoice> SignalSources { get; } = [];
    public ObservableCollection<MachineSignalTargetChoice> SignalTargets { get; } = [];
    public ObservableCollection<MachineSignalLinkRow> SignalLinks { get; } = [];
    /// <summary>
    /// Draft signal arrays are held apart from the bound SignalSources and SignalTargets
    /// collections.
    /// </summary>
    private MachineSignalSourceChoice[] _draftSignalSources = [];
    private MachineSignalTargetChoice[] _draftSignalTargets = [];
    [ObservableProperty] private string _assemblyValidationError = "";
    [ObservableProperty] private string _waterConfigurationJson = "[]";
    [ObservableProperty] private string _waterCatalog = "Load the plant catalog to select explicit scoped sources and feedback points.";
    [ObservableProperty] private string _waterResults = "No water execution configured.";
    public ObservableCollection<AssemblyWaterLoopEditor> WaterAssemblyLoops { get; } = [];
    [ObservableProperty] private string _waterAssemblyReview = "Select water arrangements for the imported machines.";
    [ObservableProperty] private string _waterDraftError = "";
    /// <summary>
    /// Composer page numbering starts at 1.
    /// </summary>
    [ObservableProperty] private int _composerPage = 1;

    /// <summary>
    /// Both arguments are optional. Refresh runs last, after Session and the discard callback are
    /// assigned.
    /// </summary>
    public PlantCompositionViewModel(PlantCompositionService? session = null, Func<bool>? confirmDiscard = null)
    {
        Session = session ?? new();
        _confirmDiscard = confirmDiscard;
        Refresh();
    }

    /// <summary>
    /// Returns true at once when nothing is unsaved. Otherwise the injected callback decides, and a
    /// Yes/No message box is used only when no callback was supplied.
    /// </summary>
    public bool ConfirmDiscard()
    {
        if (HasUnsavedChanges)
            return _confirmDiscard?.Invoke() ?? MessageBox.Show("Discard unsaved plant composition changes?", "Modular plant",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        return true;
    }

    /// <summary>
    /// Call after every draft edit. It resets the design review, presentation draft, validation
    /// error, running assembly and logic test, and then raises change notifications for the three
    /// computed properties, which [ObservableProperty] does not cover.
    /// </summary>
    private void Changed()
    {
        InvalidateDesignReview();
        _presentationDraft = null;
        AssemblyValidationError = "";
        StopAssemblyOperation();
        InvalidateLogicTest();
        Review = "Machine checks have not been run for this draft.";
        OnPropertyChanged(nameof(HasUnsavedChanges));
        OnPropertyChanged(nameof(FileStatus));
        OnPropertyChanged(nameof(Inventory));
    }

    /// <summary>
    /// Enabled only when CanConfigureCompressors is true: a machine is selected and no logic test
    /// is running.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanConfigureCompressors))]
    private void LoadCompressorConfiguration()
    {
        Try(() =>
        {
            // Reads from a fresh capture of the session rather than the card's snapshot, so the
            // editor shows the current draft. Single throws, inside Try, if the id matches no
            // machine or more than one.
            var machine = Session.Capture().Machines.Single(m => m.InstanceId == SelectedMachine!.Id);
            CompressorConfigurationJson = JsonSerializer.Serialize(
                machine.CompressorExecution, CompressorJsonOptions);
            var project = PlantCompositionService.ReadMachine(machine.ProjectJson);
            // The runtime is disposed when the lambda ends; it is only built to read the plan and
            // point catalog.
            using var runtime = new PlantMachineLogicRuntime(machine);
            // Point ids that the logic plan itself produces are collected so they can be left out
            // of the candidate command sources.
            var produced = runtime.Plan.Outputs.Select(o => o.PointId.Value).ToHashSet();
            // The catalog has four parts: VT devices matched by exact equipment profile id,
            // embedded behaviour assets (a missing compressor number shows as "null"), candidate
            // inputs whose unit matches a compressor command unit and which the plan does not
            // produce, and the runtime's signal outputs.
            CompressorCatalog = "VT devices\n" + string.Join("\n",
                project.Devices.Where(d => d.EquipmentProfileId == "quavodor.compressor.vt")
                    .Select(d => $"{d.StableId}: {d.DisplayName} / {d.Model}")) +
                "\n\nEmbedded assets (select all three identity fields)\n" +
                string.Join("\n", (project.EquipmentEnvironment.BehaviorAssets ?? [])
                    .Select(a => $"AssetCompressorNumber={a.CompressorNumber?.ToString() ?? "null"}; " +
                        $"AssetSourceMode={a.SourceMode}; AssetSha256={a.TableSha256}; {a.Identity}")) +
                "\n\nCandidate command sources (Check rejects owned feedback and incompatible types/units)\n" +
                string.Join("\n", runtime.CapturePoints().Points
                    .Where(p => !produced.Contains(p.Definition.Id.Value) &&
                        PlantMachineLogicRuntime.CompressorCommandUnits.Values.Any(u =>
                            u.Id == p.Definition.EngineeringUnit?.Id))
                    .Select(p => $"Input | {p.Definition.Id.Value} | {p.Definition.DataType} | {p.Definition.EngineeringUnit?.Id}")) +
                "\n" + string.Join("\n", runtime.SignalOutputs
                    .Select(o => $"Output | {o.Id} | {o.DataType} | {o.Unit?.Id}"));
        }, "Configuration and catalog loaded for the selected machine. No command sources were chosen automatically.");
    }

    [RelayCommand(CanExecute = nameof(CanConfigureCompressors))]
    private void ApplyCompressorConfiguration()
    {
        Try(() =>
        {
            // The JSON text "null" deserializes to null and raises this message, while "[]" gives
            // an empty list that clears the configuration.
            var rows = JsonSerializer.Deserialize<List<PlantCompressorExecution>>(
                  CompressorConfigurationJson, CompressorJsonOptions)
                ?? throw new InvalidOperationException("Enter a JSON list, or [] to disable engine feedback.");
            // The machine id is captured before the session edit, and Refresh is given the same
            // id.
            var id = SelectedMachine!.Id;
            Session.SetCompressorExecution(id, rows);
            Refresh(id);
        }, "Compressor feedback saved in the plant draft. Save the plant, then check and activate a new local test.");
    }

    [RelayCommand(CanExecute = nameof(CanExportMachineEvidence))]
    private void ExportMachineEvidence()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Export latest committed machine test snapshot",
            Filter = "JSON evidence (*.json)|*.json",
            FileName = "Machine-test-snapshot.json",
            DefaultExt = ".json",
            AddExtension = true
        };
        // A cancelled dialog returns without touching the status or running Try.
        if (dialog.ShowDialog() != true) return;
        // The session path is passed along with the chosen file name to the export.
        Try(() => LogicTest.ExportLatestEvidence(dialog.FileName, Session.Path),
            "Latest committed snapshot exported with run identity, frozen configuration, graph results and compressor provenance.");
    }

    /// <summary>
    /// Gates both compressor commands; RefreshCompressors raises its notification so the buttons
    /// re-evaluate.
    /// </summary>
    public bool CanConfigureCompressors => !LogicTest.IsActive && SelectedMachine is not null;
    public bool CanExportMachineEvidence => LogicTest.LatestEvidenceJson is not null;
    private void RefreshCompressors()
    {
        // The editor text is reset only when the selected machine changes. Unapplied JSON edits
        // survive refreshes for the same machine, and switching machines discards them.
        if (_compressorEditorMachine != SelectedMachine?.Id)
        {
            _compressorEditorMachine = SelectedMachine?.Id;
            CompressorConfigurationJson = JsonSerializer.Serialize(
                SelectedMachine?.Snapshot.CompressorExecution ?? [], CompressorJsonOptions);
            CompressorCatalog = "Load the catalog to inspect exact device, asset and command source IDs.";
        }
        // Samples come only from a logic-test machine whose instance id matches the selection.
        // When no test holds that machine, the list is empty.
        var runtime = LogicTest.Machines.FirstOrDefault(m => m.InstanceId == SelectedMachine?.Id);
        var samples = runtime?.CaptureCompressors() ?? [];
        // Counts the configured adapters in the selected card's snapshot, or 0 with no selection.
        var configured = SelectedMachine?.Snapshot.CompressorExecution.Count ?? 0;
        // Three cases: samples exist, so one block per sample is shown; no samples and nothing
        // configured; or a configuration without samples. Example: 2 adapters and no active test
        // gives "2 compressor adapter(s) configured…".
        CompressorResults = (SelectedMachine is null ? "" : SelectedMachine.Name + " [" + SelectedMachine.Id + "]\n") + (samples.Count == 0
            ? configured == 0 ? "No engine feedback configured for this machine; equipment values remain software test inputs."
                : $"{configured} compressor adapter(s) configured. Check and activate a local test to view modeled feedback."
            : string.Join("\n\n", samples.Select(s =>
                $"{s.DeviceId}: {s.State ?? "unavailable"} | {s.Quality} | {s.SpeedRpm?.ToString("0.0") ?? "—"} RPM | {s.PowerKw?.ToString("0.0") ?? "—"} kW\n" +
                $"Modeled sample: {s.SampleTimeUtc:O} | table origin: {s.Origin}\n" +
                $"Graph consumed: {s.FeedbackConsumedTimeUtc:O} ({s.FeedbackConsumedQuality})\n" +
                string.Join("; ", s.Commands.Select(c =>
                    $"{c.Role}: {c.Value?.ToString("0.###") ?? "—"} {c.Quality} @ {c.SourceTimeUtc:O}")))));
        var evidence = LogicTest.LatestEvidenceJson;
        if (evidence is not null)
        {
            // The retained evidence is parsed only for its header fields. GetProperty throws if
            // RunId, LastCommittedTick or Status is missing, so the snapshot JSON must always carry them.
            using var document = JsonDocument.Parse(evidence);
            var root = document.RootElement;
            MachineEvidenceStatus = $"Retained snapshot (frozen run configuration): {root.GetProperty("RunId").GetString()} " +
                $"| committed tick {root.GetProperty("LastCommittedTick")} | {root.GetProperty("Status").GetString()}";
        }
        else MachineEvidenceStatus = "No committed run snapshot.";
        // Both can-execute properties depend on LogicTest and SelectedMachine, so their
        // notifications and all three commands are refreshed here together.
        OnPropertyChanged(nameof(CanConfigureCompressors)); OnPropertyChanged(nameof(CanExportMachineEvidence));
        LoadCompressorConfigurationCommand.NotifyCanExecuteChanged();
        ApplyCompressorConfigurationCommand.NotifyCanExecuteChanged();
        ExportMachineEvidenceCommand.NotifyCanExecuteChanged();
    }
}
