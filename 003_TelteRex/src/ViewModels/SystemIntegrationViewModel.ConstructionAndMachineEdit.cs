/*
 * Lets a plant module be edited as a temporary copy in the System Setup designer, and sets up the
 * view model that hosts it. EnsurePlantComposition creates the plant composer once and points its
 * callbacks back into this class. BeginPlantMachineEdit saves the current designer draft as a
 * checkpoint in a temporary folder and opens a module copy in its place. FinishPlantMachineEdit
 * reopens that checkpoint and, when applying, puts the edited JSON back into the plant. Between
 * those two calls the edit state lives in the _machineEdit and _previous fields. The constructors
 * store the services, build the option lists and draft collections, and wire row tracking and
 * Plant Test links before the first refresh. The properties at the end derive visibility, titles
 * and summaries from WorkspaceIndex and the pending project.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;
using FluentModbus;

namespace TelteRex.ViewModels
{
    public sealed partial class SystemIntegrationViewModel : ViewModelBase
    {
        public string MachineEditNotice => Text("Setup_EditNotice", "Apply to plant keeps these module changes in the assembly. Cancel restores the previous module draft. The source file is unchanged.");

        /// <summary>
        /// Builds the composer on first use and caches it in PlantComposition, so every later call
        /// returns the same instance and its callbacks are wired only once. ValidateMachine is set
        /// only when a package service exists.
        /// </summary>
        private PlantCompositionViewModel EnsurePlantComposition()
        {
            if (PlantComposition != null) return PlantComposition;
            var vm = new PlantCompositionViewModel(null, null);
            if (_projectPackages != null) vm.ValidateMachine = _projectPackages.Validate;
            vm.EditMachineRequested = BeginPlantMachineEdit;
            // Access is checked here because the composer calls this handler directly. The design
            // error is revealed only when _machineEditId matches this machine afterwards.
            // BeginPlantMachineEdit returns quietly when an edit is already running, or reports
            // failure through Try, and in either case the id does not match.
            vm.EditDesignSectionRequested = (machine, section) =>
            {
                if (!HasEngineeringTuningAccess)
                {
                    vm.Status = "Engineering tuning access is required to edit this module.";
                    return;
                }
                BeginPlantMachineEdit(machine);
                if (_machineEditId == machine.InstanceId) VisualDesigner?.RevealDesignError(section);
            };
            // The communications editor opens only if this machine's edit actually started. If
            // another module was already being edited, BeginPlantMachineEdit returned early and
            // the id check stops the workspace switch.
            vm.EditMachineCommunicationsRequested = machine =>
            {
                BeginPlantMachineEdit(machine);
                if (IsEditingPlantMachine && _machineEditId == machine.InstanceId)
                {
                    OpenEquipmentBindingConfigurationWorkspace();
                    IsEquipmentBulkEditing = false;
                    NativeConnectionEditorRequested?.Invoke();
                }
            };
            vm.UseCurrentRequested = AddCurrentMachineToPlant;
            vm.CreateMachineRequested = OpenModuleSetup;
            vm.AdvancedWorkspaceRequested = OpenModularWorkspace;
            // Runs before the composer activates an assembly. It stops everything that may be
            // using the current project: a running Plant Test, the modular workspace test and the
            // legacy device servers. It then suspends the package service.
            vm.PrepareApplicationActivation = () =>
            {
                if (PlantTest?.IsActive == true) PlantTest.StopRunCommand.Execute(null);
                ModularWorkspace?.CloseTest();
                StopLegacyDeviceServers?.Invoke();
                _projectPackages?.SuspendForModularPlant();
            };
            // ComposerPage changes refresh SetupSteps. IsAssemblyActive hands the composer to
            // Plant Test, or null when inactive, and switches navigation between "Plant" and
            // "System". Every other property name is ignored.
            vm.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(PlantCompositionViewModel.ComposerPage)) OnPropertyChanged(nameof(SetupSteps));
                if (args.PropertyName != nameof(PlantCompositionViewModel.IsAssemblyActive)) return;
                PlantTest?.UseAssembly(vm.IsAssemblyActive ? vm : null);
                ModularNavigation = vm.IsAssemblyActive ? "Plant" : "System";
                OnPropertyChanged(nameof(CanUseLegacyWorkspace));
                OnPropertyChanged(nameof(WorkspaceIndex));
                RefreshSetupNavigation();
            };
            // The composer is given the unit system selected at the moment it is created.
            vm.MonitoringUnits = SelectedUnitSystem;
            return PlantComposition = vm;
        }

        /// <summary>
        /// Does nothing without tuning access or while a module copy is open in the designer. The
        /// composer workspace is not reachable during an embedded edit.
        /// </summary>
        [RelayCommand]
        private void OpenPlantComposition()
        {
            if (!HasEngineeringTuningAccess || IsEditingPlantMachine) return;
            EnsurePlantComposition();
            WorkspaceIndex = PlantCompositionWorkspaceIndex;
        }

        /// <summary>
        /// Returns false under the same gate or when OpenFile fails. The workspace switches only
        /// after a successful open.
        /// </summary>
        public bool OpenPlantCompositionFile(string path)
        {
            if (!HasEngineeringTuningAccess || IsEditingPlantMachine) return false;
            if (!EnsurePlantComposition().OpenFile(path)) return false;
            WorkspaceIndex = PlantCompositionWorkspaceIndex;
            return true;
        }

        /// <summary>
        /// Saves the designer's current draft to folder/file and returns that full path. Each unmet
        /// precondition throws InvalidOperationException: the designer and package service must
        /// exist, no plant may be active, and PrepareWorkflowSave must succeed, in which case
        /// WorkflowStatus becomes the message. The finally block puts back the designer path and
        /// the pending path captured before the save. A checkpoint therefore never leaves either
        /// one pointing at the temporary file, whether the save succeeds or throws.
        /// </summary>
        private string CheckpointMachine(string folder, string file)
        {
            if (VisualDesigner == null || _projectPackages == null) throw new InvalidOperationException("System Setup editor is unavailable.");
            if (PlantTest?.IsActive == true || !CanUseLegacyWorkspace)
                throw new InvalidOperationException("Stop the active plant before switching machine preparation.");
            if (!PrepareWorkflowSave()) throw new InvalidOperationException(WorkflowStatus);
            var target = Path.Combine(folder, file); var location = VisualDesigner.PortableProjectPath; var pending = _projectPackages.PendingProjectPath;
            try
            {
                if (VisualDesigner.SaveMachineEditorCheckpoint(target))
                    return target;
                // The failure message is the portable project status followed by the message of
                // each error-severity diagnostic, all joined with spaces.
                throw new InvalidOperationException(VisualDesigner.PortableProjectStatus + " " + string.Join(" ", VisualDesigner.PackageDiagnostics.Where(d => d.Severity == ProjectDiagnosticSeverity.Error).Select(d => d.Message)));
            }
            finally
            {
                VisualDesigner.RestoreMachineEditorLocation(location); _projectPackages.RestoreDraftLocation(pending);
            }
        }

        /// <summary>
        /// Each call makes a new folder under the system temp path. The GUID is formatted with "N",
        /// which gives 32 hex digits without hyphens, so concurrent edits never share a folder.
        /// </summary>
        private static string CreateMachineEditFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "QuavoDor-machine-edit", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder); return folder;
        }

        /// <summary>
        /// Checkpoints the draft now open in the designer into a new folder and adds its full JSON
        /// to the composer as an embedded copy. Try shows the success text, or the message of
        /// whatever throws.
        /// </summary>
        private void AddCurrentMachineToPlant()
        {
            if (!HasEngineeringTuningAccess || IsEditingPlantMachine) return;
            var vm = EnsurePlantComposition();
            vm.Try(() =>
            {
                // The source label falls back to a fixed name when there is no designer, and again
                // below when the designer path is empty.
                var folder = CreateMachineEditFolder(); var source = VisualDesigner?.PortableProjectPath ?? "Current machine.quavodor";
                var file = CheckpointMachine(folder, "current.quavodor");
                vm.AddMachineJson(File.ReadAllText(file), source.Length == 0 ? "Current machine.quavodor" : source);
            }, "Current machine added as a complete embedded copy. Save the plant to retain it.");
        }

        /// <summary>
        /// Swaps the designer over to an embedded module copy. The order is: check that the JSON
        /// parses, record the current locations, checkpoint the current draft as
        /// previous.quavodor, write the copy as machine.quavodor, stop servers, then open it.
        /// Returning to the plant later depends on previous.quavodor existing in the same folder.
        /// </summary>
        public void BeginPlantMachineEdit(PlantMachineSnapshot machine)
        {
            if (!HasEngineeringTuningAccess || IsEditingPlantMachine) return;
            EnsurePlantComposition().Try(() =>
            {
                if (VisualDesigner == null || _projectPackages == null) throw new InvalidOperationException("System Setup editor is unavailable.");
                PlantCompositionService.ReadMachine(machine.ProjectJson);
                var folder = CreateMachineEditFolder();
                // These locations are kept in fields because FinishPlantMachineEdit restores them
                // when the edit ends. Each new edit overwrites them, and the gate at the top
                // allows only one edit at a time.
                _previousProjectLocation = VisualDesigner.PortableProjectPath; _previousPendingLocation = _projectPackages.PendingProjectPath; _previousModuleSetupWorkspace = _lastModuleSetupWorkspace;
                // CheckpointMachine restores the designer's locations after saving, so the
                // designer still shows the original draft until the copy is opened below.
                CheckpointMachine(folder, "previous.quavodor");
                var editable = Path.Combine(folder, "machine.quavodor"); File.WriteAllText(editable, machine.ProjectJson);
                StopLegacyDeviceServers?.Invoke();
                _projectPackages.SuspendForModularPlant();
                // When the copy fails to open, the validation text is gathered before reopening
                // previous.quavodor, because that reopen changes the status. On a successful
                // restore, the catalog and locations are put back in the same way
                // FinishPlantMachineEdit does it. The edit fields have not been set yet, so no
                // edit is left active.
                if (!VisualDesigner.OpenPortableProjectFromPath(editable))
                {
                    var validation = VisualDesigner.PortableProjectStatus + " " + string.Join(" ", VisualDesigner.PackageDiagnostics.Where(d => d.Severity == ProjectDiagnosticSeverity.Error).Select(d => d.Message));
                    var restored = VisualDesigner.OpenPortableProjectFromPath(Path.Combine(folder, "previous.quavodor"));
                    if (restored) { _projectPackages.UsePendingMachineEditorCatalog(); VisualDesigner.RestoreMachineEditorLocation(_previousProjectLocation); _projectPackages.RestoreDraftLocation(_previousPendingLocation); }
                    throw new InvalidOperationException(validation + (restored ? " Previous System Setup draft restored." : $" Restore the previous draft from {Path.Combine(folder, "previous.quavodor")}."));
                }
                // The edit state is recorded only after the copy has opened.
                // FinishPlantMachineEdit needs all three fields set before it will do anything.
                _projectPackages.UsePendingMachineEditorCatalog();
                _machineEditId = machine.InstanceId; _machineEditFolder = folder; EditingPlantMachine = machine.Name;
                VisualDesigner.IsEmbeddedMachineEdit = true; OpenDesignWorkspace();
            }, "Machine copy opened in System Setup.");
        }

        /// <summary>
        /// Apply and Cancel both end in FinishPlantMachineEdit, and both commands ignore its
        /// result.
        /// </summary>
        [RelayCommand] private void ApplyMachineToPlant() => FinishPlantMachineEdit(true);
        [RelayCommand] private void CancelMachineEdit() => FinishPlantMachineEdit(false);

        /// <summary>
        /// Ends an embedded module edit. With apply, the edited copy is checkpointed and validated
        /// before the previous draft is reopened. With cancel, json stays null and the plant copy
        /// is left unchanged. Either way the previous draft is restored from previous.quavodor.
        /// Returns false when no edit is active or when the inner step throws.
        /// </summary>
        public bool FinishPlantMachineEdit(bool apply)
        {
            if (!IsEditingPlantMachine || _machineEditFolder == null || _machineEditId == null || VisualDesigner == null) return false;
            var ok = EnsurePlantComposition().Try(() =>
            {
                // Checked first, so a running test leaves the module copy open and nothing is
                // checkpointed.
                if (PlantTest?.IsActive == true) throw new InvalidOperationException("Stop the standalone Plant Test before returning to the plant.");
                string json = null;
                if (apply)
                {
                    // This must run while the edited module is still open in the designer, before
                    // previous.quavodor replaces it.
                    var file = CheckpointMachine(_machineEditFolder, "edited.quavodor");
                    // The edited copy is read back from the checkpoint file in full.
                    json = File.ReadAllText(file);
                }
                // The edited JSON is read before the servers stop or the previous draft reopens.
                // If it cannot be read, the edit stays open in the designer with the edit fields
                // intact.
                if (json != null) PlantCompositionService.ReadMachine(json);
                StopLegacyDeviceServers?.Invoke(); _projectPackages?.SuspendForModularPlant();
                // The embedded flag is cleared before the reopen and set back in the catch if
                // restoring throws. The edit fields are not cleared, so Apply or Cancel can be
                // tried again.
                VisualDesigner.IsEmbeddedMachineEdit = false;
                try
                {
                    if (!VisualDesigner.OpenPortableProjectFromPath(Path.Combine(_machineEditFolder, "previous.quavodor")))
                        throw new InvalidOperationException("The previous draft could not be restored. Machine edits remain in " + _machineEditFolder + ". " + VisualDesigner.PortableProjectStatus);
                    VisualDesigner.RestoreMachineEditorLocation(_previousProjectLocation);
                    _projectPackages?.RestoreDraftLocation(_previousPendingLocation);
                    _projectPackages?.UsePendingMachineEditorCatalog();
                }
                catch { VisualDesigner.IsEmbeddedMachineEdit = true; throw; }
                // The plant module is replaced only after the previous draft is back in place. On
                // cancel, json is null and the module is only refreshed.
                if (json != null) PlantComposition!.Session.Replace(_machineEditId, json);
                PlantComposition!.Refresh(_machineEditId);
                // Clearing these fields ends the edit. The workspace and the last module setup
                // workspace then return to what they were before the edit began.
                EditingPlantMachine = string.Empty;
                _machineEditFolder = null;
                _machineEditId = null;
                WorkspaceIndex = PlantCompositionWorkspaceIndex;
                _lastModuleSetupWorkspace = _previousModuleSetupWorkspace;
            }, apply ? "Machine changes applied to the plant copy. Save the plant to keep them." : "Machine edits cancelled. Previous System Setup draft restored.");
            // On failure the composer's status is copied to WorkflowStatus, because WorkspaceIndex
            // was not switched and the designer is still showing.
            if (!ok) WorkflowStatus = PlantComposition!.Status;
            return ok;
        }

        /// <summary>
        /// Each shorter overload passes null for the services it lacks, down to the full
        /// constructor.
        /// </summary>
        public SystemIntegrationViewModel(SystemPointRegistry registry, ILicenseService licenseService, INavigationService navigationService)
            : this(registry, licenseService, navigationService, null, null, null)
        {
        }

        public SystemIntegrationViewModel(SystemPointRegistry registry, ILicenseService licenseService, INavigationService navigationService, WaterLoopIntegrationService waterLoopIntegration)
            : this(registry, licenseService, navigationService, waterLoopIntegration, null, null)
        {
        }

        public SystemIntegrationViewModel(SystemPointRegistry registry, ILicenseService licenseService, INavigationService navigationService, WaterLoopIntegrationService waterLoopIntegration, VisualIntegrationDesignerViewModel visualDesigner)
            : this(registry, licenseService, navigationService, waterLoopIntegration, visualDesigner, null)
        {
        }

        public SystemIntegrationViewModel(
            SystemPointRegistry registry,
            ILicenseService licenseService,
            INavigationService navigationService,
            WaterLoopIntegrationService waterLoopIntegration,
            VisualIntegrationDesignerViewModel visualDesigner,
            SystemIntegrationSupervisoryService supervisoryService)
            : this(registry, licenseService, navigationService, waterLoopIntegration, visualDesigner, supervisoryService, null, null, null, null, null, null, null, null)
        {
        }

        /// <summary>
        /// Services a host does not have may be null; each workspace that needs one stays
        /// unavailable without it. The explorer is filled once before the first page refresh.
        /// </summary>
        public SystemIntegrationViewModel(
            SystemPointRegistry registry,
            ILicenseService licenseService,
            INavigationService navigationService,
            WaterLoopIntegrationService waterLoopIntegration,
            VisualIntegrationDesignerViewModel visualDesigner,
            SystemIntegrationSupervisoryService supervisoryService,
            PlantTestWorkspaceViewModel plantTest,
            ILocalizationService localizationService,
            SystemSignalRegistry systemSignalRegistry,
            EquipmentBindingRuntimeService equipmentBindingRuntime,
            ProtocolProjectionRuntimeService protocolProjectionRuntime,
            ProtocolEndpointTransportService protocolEndpointTransport,
            SystemIntegrationProjectPackageService projectPackages,
            AlarmFaultInjectionViewModel injection)
        {
            // Fields are assigned first because the row trackers, the Plant Test wiring and the
            // closing Refresh all read them.
            _registry = registry;
            _licenseService = licenseService;
            _navigationService = navigationService;
            _waterLoopIntegration = waterLoopIntegration;
            _supervisoryService = supervisoryService;
            _localizationService = localizationService;
            _systemSignalRegistry = systemSignalRegistry;
            _equipmentBindingRuntime = equipmentBindingRuntime;
            _protocolProjectionRuntime = protocolProjectionRuntime;
            _protocolEndpointTransport = protocolEndpointTransport;
            _projectPackages = projectPackages;
            // The protocol map profile file service is created here rather than passed in.
            _protocolMapProfileFiles = new ProtocolMapProfileFileService();
            _itemsById = new Dictionary<SystemPointId, SystemPointExplorerItem>();
            _systemItemsById = new Dictionary<SystemSignalId, SystemSignalExplorerItem>();
            VisualDesigner = visualDesigner;
            PlantTest = plantTest;
            Injection = injection;
            // Validators are keyed by ordinal comparison, so keys differing only in case are
            // separate entries.
            CommunicationInputValidators = new Dictionary<string, Func<IReadOnlyList<CommunicationSetupIssue>>>(StringComparer.Ordinal);

            // Every collection exists before TrackRows subscribes to it and before Refresh fills
            // anything.
            Topology = new();
            Points = new();
            SystemSignals = new();
            ProtocolChannels = new();
            ProtocolEndpointImages = new();
            ProtocolChannelDrafts = new();
            ProtocolEndpointDrafts = new();
            ProtocolMapProfileDrafts = new();
            ProtocolSignalOptions = new();
            ProtocolSystemObjectOptions = new();
            ProtocolEquipmentDeviceOptions = new();
            EquipmentBindingDrafts = new();
            EquipmentDeviceInventory = new();
            EquipmentConnectionDrafts = new();
            EquipmentDeviceDrafts = new();
            HostedEndpointAssignmentDrafts = new();
            EquipmentProfileOptions = new();
            EquipmentAggregateOptions = new();
            EquipmentBindingSignalOptions = new();
            EquipmentBindingPointOptions = new();
            CompatibilityAliasMigrations = new();
            LegacyRouteMigrations = new();
            SupervisoryConnections = new();
            SupervisoryContributions = new();
            PointExplorerContributions = new();
            SupervisoryDiagnostics = new();
            SupervisorySearchResults = new();
            // Enum-based option lists hold every member in declaration order and stay fixed after
            // construction.
            EquipmentBindingDirectionOptions = Enum.GetValues<EquipmentBindingDirection>();
            // The connection types CommunicationSetupValidation accepts, and the device kinds whose
            // capabilities EquipmentDeviceClassificationService infers.
            EquipmentConnectionTypeOptions = ["Tcp", "Rtu"];
            EquipmentDeviceKindOptions = ["Compressor", "Fan", "EXV", "Pump", "Valve", "CoolingTower", "IoModule", "RemoteIo", "IoBridge", "Gateway", "PlcMirror"];
            ProtocolKindOptions = Enum.GetValues<ProtocolKind>();
            ProtocolChannelModeOptions = Enum.GetValues<ProtocolChannelMode>();
            ProtocolFlowOptions = Enum.GetValues<ProtocolProjectionFlow>();
            ProtocolValueSourceOptions = Enum.GetValues<ProtocolMapEntryValueSource>();
            ProtocolTableOptions = Enum.GetValues<RawModbusTable>();
            ProtocolValueTypeOptions = Enum.GetValues<RawRegisterValueType>();
            ProtocolByteOrderOptions = Enum.GetValues<RawByteOrder>();
            ProtocolWordOrderOptions = Enum.GetValues<RawWordOrder>();
            ProtocolCodecOptions = Enum.GetValues<RawCodecKind>();
            ProtocolAccessOptions = Enum.GetValues<ProtocolProjectionAccess>();
            ProtocolMapProfileSourceTypeOptions = ProtocolMapProfileSourceTypes.All;
            // The first option leaves a map without a target System object kind.
            ProtocolMapTargetKindOptions = Enum.GetValues<SystemObjectKind>()
                .Select(kind => new ProtocolMapTargetKindOption(kind, SystemPointDisplayFormatter.Humanize(kind.ToString())))
                .Prepend(new ProtocolMapTargetKindOption(null, "No target object"))
                .ToArray();
            UnitSystems = new(Enum.GetValues<SystemPointDisplayUnitSystem>());
            // Workspace names come from the localized list built at this point.
            WorkspaceOptions = new(LocalizedWorkspaceOptions());
            // Filter options hold the texts the explorer items show, so a selection compares equal
            // to the item it keeps.
            CategoryOptions = new(Enum.GetNames<SystemPointCategory>().Prepend(AllCategories));
            QualityOptions = new(Enum.GetNames<SystemPointQuality>().Prepend(AllQualities));
            SourceOptions = new(Enum.GetNames<SystemPointValueSource>().Select(SystemPointDisplayFormatter.Humanize).Prepend(AllSources));

            // Every row added to a draft, by a load or by an edit, is tracked for later edits. The
            // mark-dirty and refresh calls ignore changes made while a draft is loading.
            TrackRows(EquipmentConnectionDrafts, TrackEquipmentManagementDraftItem, OnEquipmentManagementDraftRowsChanged);
            TrackRows(EquipmentDeviceDrafts, TrackEquipmentDeviceDraftItem, OnEquipmentManagementDraftRowsChanged);
            TrackRows(HostedEndpointAssignmentDrafts, TrackEquipmentManagementDraftItem, OnEquipmentManagementDraftRowsChanged);
            // Binding draft changes also refresh the alias migration preview, except while a
            // binding draft is loading.
            TrackRows(EquipmentBindingDrafts, TrackEquipmentBindingDraftItem, () =>
            {
                MarkEquipmentBindingDraftDirty();
                if (!_loadingEquipmentBindingDraft) RefreshCompatibilityAliasMigrationPreview();
            });
            TrackRows(ProtocolChannelDrafts, TrackProtocolDraftItem, OnProtocolDraftRowsChanged);
            TrackRows(ProtocolEndpointDrafts, TrackProtocolDraftItem, OnProtocolDraftRowsChanged);
            TrackRows(ProtocolMapProfileDrafts, TrackProtocolMapProfile, OnProtocolDraftRowsChanged);

            // Analysis events are subscribed only when Plant Test and its Analysis both exist.
            if (PlantTest?.Analysis is { } analysis)
            {
                analysis.SignalLogicNodeFocusRequested += FocusSignalLogicNodeFromPlantTest;
                analysis.TuningDraftOpenRequested += OpenTuningDraftFromPlantTest;
            }
            // Plant Test reads the open project and edits and reviews its design in System Setup;
            // an opened project brings its saved test, a captured project takes the Plant Test
            // plan, and a saved one is the Plant Test's new save point.
            if (PlantTest is not null)
            {
                // The provider reads _projectPackages on each call, so Plant Test always sees the
                // current pending package.
                PlantTest.SystemProjectProvider = () => _projectPackages?.PendingPackage;
                PlantTest.EditSystemDesignRequested = OpenDesignWorkspace;
                PlantTest.ReviewSystemRequested = OpenDesignWorkspace;
                if (_projectPackages is not null)
                {
                    _projectPackages.PlantTestPlanProvider = () => PlantTest.CaptureProjectPlan();
                    _projectPackages.ProjectDraftOpened += package => PlantTest.LoadProjectPlan(package, _projectPackages.PendingProjectPath);
                    _projectPackages.ProjectDraftSaved += _ => PlantTest.MarkProjectPlanSaved();
                }
                // System Setup calculates and stages the Plant Test's design, opens and saves its
                // project, hears of its unsaved changes, hands it staged designs and keeps its
                // project while a test is active.
                if (VisualDesigner is not null)
                {
                    PlantTest.DesignCalculationRequested = VisualDesigner.CalculatePlantTestDesign;
                    PlantTest.OpenSystemProjectRequested = VisualDesigner.OpenPortableProject;
                    PlantTest.SaveSystemProjectRequested = VisualDesigner.SavePortableProject;
                    PlantTest.ProjectPlanDirtyChanged += VisualDesigner.SetPlantTestDraftDirty;
                    VisualDesigner.SystemDesignStaged += PlantTest.RefreshSystemDesign;
                    // The designer may replace its project only while no plant test is active.
                    VisualDesigner.ProjectReplacementAllowed = () => !PlantTest.IsActive;
                }
            }
            // A saved project records the display units chosen here.
            if (_projectPackages is not null) _projectPackages.DisplayUnitSystemProvider = () => SelectedUnitSystem.ToString();
            // License and language changes re-run the access and text refreshes. The language hook
            // exists only when a localization service is present.
            _licenseService.LicenseChanged += (_, _) => RefreshLicenseAccess();
            if (_localizationService is not null) _localizationService.LanguageChanged += (_, _) => RefreshLocalizedText();
            // Routing, the title and the access flags are all set before the first Refresh, which
            // relies on them.
            InitializeModularProjectRouting();
            Title = Text("SimPage_SystemIntegrationTitle", "System Integration");
            RefreshLicenseAccess();
            Refresh();
        }

        /// <summary>
        /// NewItems is null for removals and resets, so the empty array skips tracking. changed
        /// still runs once per collection event, whether rows were added, removed or cleared.
        /// </summary>
        private static void TrackRows<T>(ObservableCollection<T> rows, Action<T> track, Action changed)
        {
            rows.CollectionChanged += (_, args) =>
            {
                foreach (T item in args.NewItems ?? Array.Empty<T>())
                    track(item);
                changed();
            };
        }

        /// <summary>
        /// Marks the equipment draft dirty, then rebuilds the hosted endpoint summaries, the
        /// management summary and the browser with its groups.
        /// </summary>
        private void OnEquipmentManagementDraftRowsChanged()
        {
            MarkEquipmentManagementDraftDirty();
            RefreshHostedEndpointSummaries();
            RefreshEquipmentManagementSummary();
            RefreshEquipmentBrowser(null, refreshGroups: true);
        }

        /// <summary>
        /// Marks the protocol draft dirty, then rechecks endpoint compatibility and rebuilds the
        /// browser with its groups.
        /// </summary>
        private void OnProtocolDraftRowsChanged()
        {
            MarkProtocolDraftDirty();
            RefreshProtocolEndpointCompatibility();
            RefreshProtocolBrowser(null, refreshGroups: true);
        }

        /// <summary>
        /// Groups the protocol browser's endpoints under the channel draft they name; an endpoint
        /// whose channel is blank or unknown falls under the shared unassigned group.
        /// </summary>
        private sealed class ProtocolChannelGroup(SystemIntegrationViewModel owner) : GroupDescription
        {
            /// <summary>
            /// The group key is the channel draft object itself. It is matched by ordinal id, and
            /// the first match wins when ids repeat. Items must be ProtocolEndpointDraftItem
            /// because of the cast.
            /// </summary>
            public override object GroupNameFromItem(object item, int level, CultureInfo culture) =>
                owner.ProtocolChannelDrafts.FirstOrDefault(channel =>
                    string.Equals(channel.Id, ((ProtocolEndpointDraftItem)item).ChannelId, StringComparison.Ordinal))
                ?? owner._unassignedProtocolGroup;
        }

        /// <summary>
        /// Groups the equipment browser's devices by refrigerant circuit, plant/shared or unassigned.
        /// </summary>
        private sealed class EquipmentCircuitGroup(SystemIntegrationViewModel owner) : GroupDescription
        {
            /// <summary>
            /// The group key is whatever EquipmentGroupName returns for the device draft.
            /// </summary>
            public override object GroupNameFromItem(object item, int level, CultureInfo culture) =>
                owner.EquipmentGroupName((EquipmentDeviceDraftItem)item);
        }

        /// <summary>
        /// Each collection is created once in the constructor. Bindings keep the same instance
        /// while only its contents change.
        /// </summary>
        public ObservableCollection<SystemPointTreeItem> Topology { get; }

        public ObservableCollection<SystemPointExplorerItem> Points { get; }
        public ObservableCollection<SystemSignalExplorerItem> SystemSignals { get; }
        public ObservableCollection<ProtocolChannelExplorerItem> ProtocolChannels { get; }
        public ObservableCollection<ProtocolEndpointImageExplorerItem> ProtocolEndpointImages { get; }
        public ObservableCollection<ProtocolChannelDraftItem> ProtocolChannelDrafts { get; }
        public ObservableCollection<ProtocolEndpointDraftItem> ProtocolEndpointDrafts { get; }
        public ObservableCollection<ProtocolMapProfileDraftItem> ProtocolMapProfileDrafts { get; }
        public ObservableCollection<ProtocolSignalOption> ProtocolSignalOptions { get; }
        public ObservableCollection<string> ProtocolSystemObjectOptions { get; }
        public ObservableCollection<string> ProtocolEquipmentDeviceOptions { get; }
        public ObservableCollection<EquipmentBindingDraftItem> EquipmentBindingDrafts { get; }
        public ObservableCollection<EquipmentDeviceInventoryItem> EquipmentDeviceInventory { get; }
        public ObservableCollection<EquipmentConnectionDraftItem> EquipmentConnectionDrafts { get; }
        public ObservableCollection<EquipmentDeviceDraftItem> EquipmentDeviceDrafts { get; }
        public ObservableCollection<HostedEndpointAssignmentDraftItem> HostedEndpointAssignmentDrafts { get; }
        public ObservableCollection<EquipmentProfileOption> EquipmentProfileOptions { get; }
        public ObservableCollection<EquipmentAggregateOption> EquipmentAggregateOptions { get; }
        public ObservableCollection<EquipmentBindingSignalOption> EquipmentBindingSignalOptions { get; }
        public ObservableCollection<EquipmentBindingPointOption> EquipmentBindingPointOptions { get; }
        public ObservableCollection<CompatibilityAliasMigrationItem> CompatibilityAliasMigrations { get; }
        public ObservableCollection<LegacyRouteMigrationItem> LegacyRouteMigrations { get; }
        public IReadOnlyList<EquipmentBindingDirection> EquipmentBindingDirectionOptions { get; }
        public IReadOnlyList<string> EquipmentConnectionTypeOptions { get; }
        public IReadOnlyList<string> EquipmentDeviceKindOptions { get; }
        public IReadOnlyList<ProtocolKind> ProtocolKindOptions { get; }
        public IReadOnlyList<ProtocolChannelMode> ProtocolChannelModeOptions { get; }
        public IReadOnlyList<ProtocolProjectionFlow> ProtocolFlowOptions { get; }
        public IReadOnlyList<ProtocolMapEntryValueSource> ProtocolValueSourceOptions { get; }
        public IReadOnlyList<RawModbusTable> ProtocolTableOptions { get; }
        public IReadOnlyList<RawRegisterValueType> ProtocolValueTypeOptions { get; }
        public IReadOnlyList<RawByteOrder> ProtocolByteOrderOptions { get; }
        public IReadOnlyList<RawWordOrder> ProtocolWordOrderOptions { get; }
        public IReadOnlyList<RawCodecKind> ProtocolCodecOptions { get; }
        public IReadOnlyList<ProtocolProjectionAccess> ProtocolAccessOptions { get; }
        public IReadOnlyList<string> ProtocolMapProfileSourceTypeOptions { get; }
        public IReadOnlyList<ProtocolMapTargetKindOption> ProtocolMapTargetKindOptions { get; }
        public ObservableCollection<SystemPointDisplayUnitSystem> UnitSystems { get; }
        public ObservableCollection<string> WorkspaceOptions { get; }
        public ObservableCollection<string> CategoryOptions { get; }
        public ObservableCollection<string> QualityOptions { get; }
        public ObservableCollection<string> SourceOptions { get; }
        public ObservableCollection<SupervisoryConnectionItem> SupervisoryConnections { get; }
        public ObservableCollection<SupervisoryContributionItem> SupervisoryContributions { get; }
        public ObservableCollection<SupervisoryContributionItem> PointExplorerContributions { get; }
        public ObservableCollection<SupervisoryDiagnosticItem> SupervisoryDiagnostics { get; }
        public ObservableCollection<SupervisorySearchResultItem> SupervisorySearchResults { get; }
        /// <summary>
        /// VisualDesigner, PlantTest and Injection may be null when the host does not supply them.
        /// </summary>
        public VisualIntegrationDesignerViewModel VisualDesigner { get; }
        public PlantTestWorkspaceViewModel PlantTest { get; }
        public AlarmFaultInjectionViewModel Injection { get; }

        /// <summary>
        /// Checks the "EngineeringTuning" feature directly on the license service, and does nothing
        /// when Injection is null.
        /// </summary>
        [RelayCommand]
        private void OpenAlarmFaultInjection()
        {
            if (!_licenseService.HasFeature("EngineeringTuning")) return;
            Injection?.Open();
        }

        public bool HasGuidedActivationDetails => !string.IsNullOrWhiteSpace(GuidedActivationDetails);

        /// <summary>
        /// Preparation is read-only whenever the license cannot author preparation.
        /// </summary>
        public bool IsPreparationReadOnly => !_licenseService.CanAuthorPreparation;
        public string PreparationAccessMessage => TelteRex.Licensing.LicenseEditionPolicy.AuthoringRequiredMessage;
        public string LockedMessage => Text("Integration_LockedMessage", "System Integration requires the System Integration or Engineering Tuning feature.");
        public bool ShowWaterLoopSummary => ShowPointExplorer && _waterLoopIntegration != null;
        /// <summary>
        /// WorkspaceIndex values: 0 point explorer, 1 physical system, 2 signal logic, 3 Plant
        /// Test, 4 communication, 5 protocol configuration, 6 equipment management, 7
        /// review/activate, 8 design and configuration.
        /// </summary>
        public bool ShowPointExplorer => HasSystemIntegrationAccess && WorkspaceIndex == 0;
        /// <summary>
        /// The designer view covers indexes 1, 2 and 8, and also requires a designer instance.
        /// </summary>
        public bool ShowVisualDesigner => HasSystemIntegrationAccess && (WorkspaceIndex is 1 or 2 or 8)
            && VisualDesigner != null;
        public bool ShowPlantTest => HasSystemIntegrationAccess && WorkspaceIndex == 3 && PlantTest != null;
        public bool ShowCommunicationWorkspace => HasSystemIntegrationAccess && WorkspaceIndex == 4;
        public bool ShowProtocolConfigurationWorkspace => HasSystemIntegrationAccess && WorkspaceIndex == 5;
        public bool ShowEquipmentBindingConfigurationWorkspace => HasSystemIntegrationAccess && WorkspaceIndex == 6;
        public bool ShowReviewActivateWorkspace => HasSystemIntegrationAccess && WorkspaceIndex == 7;
        public bool IsPhysicalSystemWorkspace => WorkspaceIndex == 1;
        public bool IsSignalLogicWorkspace => WorkspaceIndex is 2 or 8;
        public bool IsPlantTestWorkspace => WorkspaceIndex == 3;
        public bool IsCommunicationWorkspace => WorkspaceIndex == 4;
        public bool IsProtocolConfigurationWorkspace => WorkspaceIndex == 5;
        public bool IsEquipmentBindingConfigurationWorkspace => WorkspaceIndex == 6;
        /// <summary>
        /// Every index except Plant Test counts as a System workspace, including the monitor at 0.
        /// </summary>
        public bool IsSystemWorkspace => WorkspaceIndex != 3;
        /// <summary>
        /// The stage flags cover 2/8, 1/6 and 7. Indexes 4 and 5 set none of them, although
        /// GuidedStageTitle numbers them as stage 3.
        /// </summary>
        public bool IsSystemStageOne => WorkspaceIndex is 2 or 8;
        public bool IsSystemStageTwo => WorkspaceIndex is 1 or 6;
        public bool IsSystemStageThree => WorkspaceIndex == 7;
        public bool IsSystemMonitorStage => WorkspaceIndex == 0;
        public bool CanConfigureLocalTransport => HasSystemIntegrationAccess && _projectPackages != null;
        public bool CanEditProtocolDraft => HasEngineeringTuningAccess && _projectPackages != null;
        public bool CanEditEquipmentBindingDraft => HasEngineeringTuningAccess && _projectPackages != null;
        public bool CanEditEquipmentManagementDraft => HasEngineeringTuningAccess && _projectPackages != null;
        public bool CanAddCompatibilityAliasBindings => CanEditEquipmentBindingDraft && CompatibilityAliasReadyCount > 0;
        /// <summary>
        /// Requires current or unresolved legacy routes, an unfinished migration, and no unstaged
        /// binding, protocol or equipment management draft.
        /// </summary>
        public bool CanStageLegacyRouteMigration => CanEditEquipmentBindingDraft && _projectPackages != null &&
            (LegacyRouteCurrentCount > 0 || LegacyRouteUnresolvedCount > 0) && !LegacyRouteMigrationComplete && !EquipmentBindingDraftIsDirty && !ProtocolDraftIsDirty && !EquipmentManagementDraftIsDirty;
        public bool HasPendingProtocolProject => _projectPackages?.HasPendingPackage == true;
        /// <summary>
        /// For example, index 5 gives "System  ›  3. Protocol", while index 3 shows only the leaf
        /// title "Plant Test".
        /// </summary>
        public string WorkspaceBreadcrumbTail => WorkspaceIndex == 3
            ? WorkspaceLeafTitle
            : Text("Integration_SystemWorkspace", "System") + "  ›  " + GuidedStageTitle;
        /// <summary>
        /// Pairs of indexes share a stage title. Anything outside 1 to 8, including 0, falls to
        /// Monitor.
        /// </summary>
        public string GuidedStageTitle => WorkspaceIndex switch
        {
            2 or 8 => Text("Integration_FlowDesign", "1. Design & configuration"),
            1 or 6 => Text("Integration_FlowEquipment", "2. Equipment"),
            4 or 5 => Text("Integration_FlowProtocol", "3. Protocol"),
            7 => Text("Integration_FlowReview", "4. Review & activate"),
            3 => Text("Integration_FlowTest", "5. Plant Test"),
            _ => Text("Integration_GuidedMonitor", "Monitor")
        };

        /// <summary>
        /// Only the monitor and Plant Test have their own titles; every other index shows the
        /// System title.
        /// </summary>
        public string WorkspaceTitle => WorkspaceIndex switch
        {
            0 => $"{Text("SimPage_SystemIntegrationTitle", "System Integration")} · {Text("Integration_SystemWorkspace", "System")} · {Text("Integration_GuidedMonitor", "Monitor")}",
            3 => Text("SimPage_SystemIntegrationTitle", "System Integration") + " · " + Text("PlantTest_Title", "Plant Test"),
            _ => Text("SimPage_SystemIntegrationTitle", "System Integration") + " · " + Text("Integration_SystemWorkspace", "System")
        };

        /// <summary>
        /// Indexes 2 and 8 share a stage title but get different subtitles here.
        /// </summary>
        public string WorkspaceSubtitle => WorkspaceIndex switch
        {
            3 => Text("Integration_PlantTestDescription", "Define plant loads, run the complete external-control loop, and preserve acceptance evidence."),
            8 => Text("Integration_FlowDesignDescription", "Define System design, select equipment and map I/O. Continue validates and stages the configuration together."),
            2 => Text("Integration_GuidedStage1Description", "Open or create one project, apply canonical topology, and compile Signal Logic without changing runtime."),
            1 or 6 => Text("Integration_FlowEquipmentDescription", "Review devices, equipment relationships and signal bindings. Continue validates both equipment sections."),
            4 or 5 => Text("Integration_FlowProtocolDescription", "Configure protocol channels and external controller signal maps. Continue validates the draft and opens unified review."),
            7 => Text("Integration_GuidedStage3Description", "Review the unified staged project once, activate it, save it, and then start I/O and compressor communications."),
            _ => Text("Integration_PointExplorerDescription", "Find live HVAC values by connection, device, and engineering name. This view is read-only.")
        };

        public string WorkspaceLeafTitle => WorkspaceIndex switch
        {
            8 => Text("Integration_FlowDesign", "1. Design & configuration"),
            1 => Text("Integration_PhysicalSystem", "Physical System"),
            2 => Text("Integration_SignalLogic", "Signal Logic"),
            3 => Text("PlantTest_Title", "Plant Test"),
            4 => Text("Integration_Communication", "Communication"),
            5 => Text("Integration_ProtocolConfiguration", "Protocol configuration"),
            6 => Text("Integration_EquipmentManagement", "Equipment management"),
            7 => Text("Integration_ReviewActivate", "Review / Activate"),
            _ => Text("Integration_PointExplorer", "Point Explorer")
        };

        /// <summary>
        /// With a pending package, the summary reads, for example, "Name · design.json · 12 objects
        /// · 40 signals". Without one, it shows the no-project text.
        /// </summary>
        public string GuidedProjectSummary
        {
            get
            {
                var package = _projectPackages?.PendingPackage;
                if (package == null) return Text("Integration_GuidedNoProject", "No pending project. Open or create a project in step 1.");
                // Only the file name is shown, and "not saved" appears when the pending path is
                // blank.
                var file = string.IsNullOrWhiteSpace(_projectPackages?.PendingProjectPath) ? Text("Integration_GuidedUnsaved", "not saved") : Path.GetFileName(_projectPackages.PendingProjectPath);
                return $"{package.System.Name} · {file} · {package.SystemModel.Objects.Count} objects · {package.SystemModel.Signals.Count} signals";
            }
        }

        public string GuidedTopologySummary
        {
            get
            {
                // Null when there is no pending package or the package has no topology yet.
                var topology = _projectPackages?.PendingPackage?.PlantTopology;
                return topology == null ? Text("Integration_GuidedTopologyMissing", "Canonical topology has not been applied.")
                    : $"{topology.CircuitCount} circuit(s) · {topology.Compressors.Count} compressor(s) · {topology.FanBanks.Count} fan bank(s) · {topology.AggregateConfirmations.Count} aggregate(s)";
            }
        }

        /// <summary>
        /// Without a designer, the unavailable text is shown instead of lifecycle state and last
        /// action.
        /// </summary>
        public string GuidedSignalLogicSummary => VisualDesigner == null
            ? Text("Integration_GuidedSignalUnavailable", "Signal Logic is unavailable.")
            : $"{Text("Integration_Lifecycle", "Lifecycle")}: {VisualDesigner.LocalizedLifecycleState} · {VisualDesigner.LocalizedLastAction}";

        /// <summary>
        /// Unstaged equipment or binding changes replace the counts with a prompt to stage them.
        /// </summary>
        public string GuidedEquipmentSummary => EquipmentManagementDraftIsDirty || EquipmentBindingDraftIsDirty
            ? Text("Integration_GuidedEquipmentUnstaged", "Equipment has unstaged changes. Return to step 2 and select Validate / Stage.")
            : $"{EquipmentConnectionDraftCount} connection(s) · {EquipmentDeviceDraftCount} device(s) · {EquipmentMembershipDraftCount} membership(s) · {EquipmentManagementIssueCount} issue(s)";
    }
}
