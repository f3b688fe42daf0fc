/*
 * Tracks the design-input errors shown in the plant configuration wizard and moves the user to the
 * panel that holds each one. PresentDesignErrors keeps only error-severity diagnostics, selects
 * the first, and reveals it. NextDesignError and FocusDesignError change that selection.
 * RevealDesignError expands the matching circuit, economizer or compressor panels and then raises
 * DesignErrorFocusRequested so the view can scroll to the section. ValidateDesignInputEntries runs
 * before topology is applied and turns a failed check into errors plus red status text. The three
 * constructors shown chain to a twelve-argument constructor, creating a topology service and graph
 * composer and passing null for the remaining services.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class VisualIntegrationDesignerViewModel : ObservableObject
{
    /// <summary>
    /// Backing field for SelectedDesignError. PresentDesignErrors writes it directly and raises the
    /// notifications itself, so the setter's equality check cannot skip the reveal when the first
    /// new error equals the old selection.
    /// </summary>
    private PlantTopologyDiagnostic? _selectedDesignError;
    private readonly VisualIntegrationGraphService _service;
    private readonly ReusableBlockLibrary _blockLibrary;
    private readonly SystemIntegrationProjectPackageService _projectPackages;
    private readonly PlantIntegrationTopologyService _topologyService;
    private readonly PlantIntegrationGraphComposer _graphComposer;
    private readonly SystemPointRegistry _pointRegistry;
    private readonly PlantProgramService _plantProgram;
    private readonly PlantControlQualityMonitorService _controlQualityMonitor;
    private readonly PointConfigFunctionService _pointConfigFunctions;
    private readonly ISettingsService _settingsService;
    private readonly ProjectWorkspacePaths _workspacePaths;
    private readonly ILocalizationService _localizationService;
    private bool _suppressFlowChange;
    private bool _suppressProjectChange;
    private bool _suppressLogicViewChange;
    private bool _suppressCircuitCountChange;
    private bool _updatingNodeSelection;
    private bool _startupDraftInitialized;
    private string? _selectedConstantNodeId;
    private SystemPointId? _selectedOverridePointId;
    [ObservableProperty]
    private bool _useStandaloneCondenserSupply = true;
    [ObservableProperty]
    private VisualGraphNodeItem? _selectedNode;
    [ObservableProperty]
    private VisualGraphLinkItem? _selectedLink;
    [ObservableProperty]
    private bool _useNamedFlowPoint = true;
    [ObservableProperty]
    private bool _isPaused = true;
    [ObservableProperty]
    private long _executedCycles;
    [ObservableProperty]
    private long _skippedCycles;
    [ObservableProperty]
    private int _selectedProjectIndex;
    [ObservableProperty]
    private bool _isRawProject;
    [ObservableProperty]
    private bool _isRunMode;
    [ObservableProperty]
    private bool _hasEditableSelectedConstant;
    [ObservableProperty]
    private bool _hasCommissioningOverrideTarget;
    [ObservableProperty]
    private bool _selectedOverrideIsBoolean;
    [ObservableProperty]
    private bool _selectedSignalOverrideActive;
    [ObservableProperty]
    private PlantLogicViewItem? _selectedLogicView;
    [ObservableProperty]
    private bool _isPlantConfigurationOpen;
    [ObservableProperty]
    private bool _hasUnsavedPlantTestChanges;

    /// <summary>
    /// Through NotifyPropertyChangedFor, changing this index also raises a change notification for
    /// IsProtocolEnable.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsProtocolEnable))]
    private int _moduleEnableSourceIndex;
    private string? _savedEnableContact;
    private bool _loadingDesignDependencies;
    private bool _designCollectionHooksAdded;

    private PortableReplayVerification? _replayVerification;

    private bool _isVerifyingReplay;

    private ProjectRunComparison? _runComparison;

    private bool _isComparingRuns;

    public IReadOnlyList<PlantTopologyDiagnostic> DesignErrors => _designErrors;
    public bool HasDesignErrors => _designErrors.Count > 0;

    public event Action<string>? DesignErrorFocusRequested;

    public Func<IReadOnlyList<PlantTopologyDiagnostic>>? DesignInputValidator { get; set; }

    public PlantTopologyDiagnostic? SelectedDesignError
    {
        get => _selectedDesignError;
        set
        {
            // SetProperty returns false when the value equals the current one. In that case
            // neither the position nor the reveal fires, which is why NextDesignError and
            // FocusDesignError call RevealDesignError themselves.
            if (!SetProperty(ref _selectedDesignError, value))
                return;
            OnPropertyChanged(nameof(DesignErrorPosition));
            if (value is not null)
                RevealDesignError(value.SectionId);
        }
    }
    /// <summary>
    /// With three errors and the second one selected, IndexOf gives 1 and the text is "2 / 3". A
    /// selection that is not in the list gives "0 / 3".
    /// </summary>
    public string DesignErrorPosition => HasDesignErrors
        ? $"{Array.IndexOf(_designErrors.ToArray(), SelectedDesignError) + 1} / {_designErrors.Count}"
        : "";

    public void PresentDesignErrors(IEnumerable<PlantTopologyDiagnostic> diagnostics)
    {
        // Warnings and other non-error severities are dropped here, so they never count toward
        // HasDesignErrors or the position text.
        _designErrors = diagnostics
            .Where(d => d.Severity == PlantTopologyDiagnosticSeverity.Error)
            .ToArray();
        OnPropertyChanged(nameof(DesignErrors));
        OnPropertyChanged(nameof(HasDesignErrors));
        _selectedDesignError = _designErrors.FirstOrDefault();
        OnPropertyChanged(nameof(SelectedDesignError));
        OnPropertyChanged(nameof(DesignErrorPosition));
        if (_selectedDesignError is { } selected)
            RevealDesignError(selected.SectionId);
    }

    private bool ValidateDesignInputEntries()
    {
        // A null validator is treated as reporting nothing.
        IReadOnlyList<PlantTopologyDiagnostic> synchronous = DesignInputValidator?.Invoke() ?? [];
        // When the validator finds nothing but the editor still counts bad numeric entries, one
        // synthetic error is raised. It points at DesignBasisSection so the wizard still blocks
        // the apply and jumps to the entries.
        if (synchronous.Count == 0 && SystemDesignEditor.InputErrorCount > 0)
        {
            synchronous = [new PlantTopologyDiagnostic(
                PlantTopologyDiagnosticSeverity.Error,
                "DesignInput",
                "Correct the highlighted numeric entries before applying topology.",
                "DesignBasisSection")];
        }
        if (synchronous.Count == 0)
            return true;

        // Only the first diagnostic's message goes into both status lines. All diagnostics go into
        // the error list.
        PresentDesignErrors(synchronous);
        PlantConfigurationStatus = synchronous[0].Message;
        PlantConfigurationStatusBrush = "#C62828";
        PortableProjectStatus = PlantConfigurationStatus;
        PortableProjectStatusBrush = "#C62828";
        return false;
    }

    [RelayCommand]
    private void NextDesignError()
    {
        if (!HasDesignErrors) return;
        // The index wraps around. With three errors and the third selected, (2+1)%3 gives 0, the
        // first error. A null selection gives IndexOf -1, so the first error is chosen.
        var index = (Array.IndexOf(_designErrors.ToArray(), SelectedDesignError) + 1) % _designErrors.Count;
        SelectedDesignError = _designErrors[index];
        // A selection change fires no notification when this is the only error,
        // so the wizard jump is requested explicitly.
        if (_designErrors.Count == 1)
            RevealDesignError(_designErrors[0].SectionId);
    }

    /// <summary>
    /// Passing an empty list resets the selection to null and the position text to an empty string,
    /// and it reveals nothing.
    /// </summary>
    private void ClearDesignErrors() => PresentDesignErrors(Array.Empty<PlantTopologyDiagnostic>());

    /// <summary>
    /// Maps wizard section ids to the logic view ids used by FocusDesignErrorForLogicView. Any
    /// unknown section, including DesignBasisSection, maps to plant-overview.
    /// </summary>
    public static string DesignErrorLogicId(string section) => section switch
    {
        "EvaporatorWaterSection" or "CondenserWaterSection" => "water-system",
        "PressureReliefSection" or "CircuitLevelsSection" or
        "HeatExchangerSection" or "FlashTankSection" or "CompressorInterstageSection"
            => "circuits",
        "AggregateConfirmationSection" => "aggregate-confirmations",
        "ProtocolAdaptersSection" => "protocol-adapters",
        _ => "plant-overview",
    };

    /// <summary>
    /// Returns false when the configuration is closed or no error maps to this logic view.
    /// Otherwise it focuses the first matching error and returns true.
    /// </summary>
    public bool FocusDesignErrorForLogicView(string logicId)
    {
        if (!IsPlantConfigurationOpen) return false;
        var error = DesignErrors.FirstOrDefault(d => DesignErrorLogicId(d.SectionId) == logicId);
        if (error is null) return false;
        FocusDesignError(error.SectionId);
        return true;
    }

    [RelayCommand]
    private void FocusDesignError(string? section)
    {
        // A section with no error gives null. If something was selected, the setter clears it and
        // reveals nothing. If nothing was selected, the else branch reveals the section, or
        // DesignBasisSection when the section is null.
        var error = DesignErrors.FirstOrDefault(d => d.SectionId == section);
        if (error != SelectedDesignError)
            SelectedDesignError = error;
        else
            // Selection didn't change, so the reveal it would have triggered
            // fires no property notification. Invoke directly.
            RevealDesignError(section ?? "DesignBasisSection");
    }

    internal void RevealDesignError(string? section)
    {
        // Expands the collapsed panels before raising the focus event, so the control holding the
        // error exists on screen when the view scrolls to it. Each section name expands only its
        // own panels.
        if (section == "FlashTankSection")
        {
            IsFlashTankEconomizerPanelExpanded = true;
            foreach (var circuit in PlantCircuits)
                foreach (var economizer in circuit.Economizers)
                    economizer.IsExpanded = true;
        }
        if (section == "CompressorInterstageSection")
        {
            foreach (var compressor in PlantCompressors)
                compressor.IsConfigurationExpanded = true;
        }
        if (section == "CircuitLevelsSection")
        {
            foreach (var circuit in PlantCircuits)
            {
                circuit.IsEvaporatorLevelExpanded = true;
                foreach (var level in circuit.CondenserLevels)
                    level.IsExpanded = true;
            }
        }
        // A null section falls back to DesignBasisSection, matching FocusDesignError.
        DesignErrorFocusRequested?.Invoke(section ?? "DesignBasisSection");
    }

    public event Action<VisualGraphNodeItem>? NodeFocusRequested;

    /// <summary>
    /// This is the shortest of the three constructors. It creates a new block library and supplies
    /// no project package service.
    /// </summary>
    public VisualIntegrationDesignerViewModel(VisualIntegrationGraphService service)
        : this(service, new ReusableBlockLibrary(), null, new PlantIntegrationTopologyService(), new PlantIntegrationGraphComposer(), null, null, null, null, null, null, null)
    {
    }

    public VisualIntegrationDesignerViewModel(VisualIntegrationGraphService service, ReusableBlockLibrary blockLibrary)
        : this(service, blockLibrary, null, new PlantIntegrationTopologyService(), new PlantIntegrationGraphComposer(), null, null, null, null, null, null, null)
    {
    }

    public VisualIntegrationDesignerViewModel(VisualIntegrationGraphService service, ReusableBlockLibrary blockLibrary, SystemIntegrationProjectPackageService? projectPackages)
        : this(service, blockLibrary, projectPackages, new PlantIntegrationTopologyService(), new PlantIntegrationGraphComposer(), null, null, null, null, null, null, null)
    {
    }
}
