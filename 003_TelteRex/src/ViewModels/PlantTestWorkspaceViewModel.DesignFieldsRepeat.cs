/*
 * Declares the bindable state of the plant test workspace view model as private fields.
 * CommunityToolkit's source generator turns each field into a public property that raises change
 * notifications. The fields cover design temperatures and flows, response times, the variable
 * evaporator flow options, string point identifiers, access flags and the session's status text.
 * Other parts of the partial class read and set these values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Services.PlantTest;
using PidLab.Core.PlantTest;

namespace TelteRex.ViewModels;

public partial class PlantTestWorkspaceViewModel : ObservableObject
{
    /// <summary>
    /// The generated property takes the field name without the underscore and with a capital first
    /// letter, so this becomes EvaporatorEnteringCelsius.
    /// </summary>
    [ObservableProperty]
    private double _evaporatorEnteringCelsius;

    [ObservableProperty]
    private double _evaporatorLeavingCelsius;

    [ObservableProperty]
    private double _evaporatorFlowKgPerSecond;

    [ObservableProperty]
    private double _condenserEnteringCelsius;

    [ObservableProperty]
    private double _condenserLeavingCelsius;

    [ObservableProperty]
    private double _condenserFlowKgPerSecond;

    [ObservableProperty]
    private double _ambientCelsius;

    /// <summary>
    /// Nullable, so the generated property is a double? and null stays separate from a value of
    /// zero.
    /// </summary>
    [ObservableProperty]
    private double? _assemblyLoadSourceCelsius;

    [ObservableProperty]
    private double _evaporatorResponseSeconds = 20.0;

    [ObservableProperty]
    private bool _initializeEnteringAboveDesign;

    [ObservableProperty]
    private double _condenserResponseSeconds = 30.0;

    [ObservableProperty]
    private bool _useVariableEvaporatorFlow;

    /// <summary>
    /// Defaults to 70.0, so the value is on a 0–100 scale and not a 0.7 fraction.
    /// </summary>
    [ObservableProperty]
    private double _minimumEvaporatorFlowPercent = 70.0;

    [ObservableProperty]
    private double _evaporatorFlowResponseSeconds = 20.0;

    /// <summary>
    /// Point identifiers are plain strings with preset defaults, and no format is checked here.
    /// </summary>
    [ObservableProperty]
    private string _evaporatorEnteringPointId = "1";

    [ObservableProperty]
    private string _evaporatorLeavingPointId = "2";

    [ObservableProperty]
    private string _evaporatorFlowPointId = string.Empty;

    [ObservableProperty]
    private string _refrigerantLevelPointId = string.Empty;

    [ObservableProperty]
    private string _condenserEnteringPointId = "3";

    [ObservableProperty]
    private string _condenserLeavingPointId = "4";

    [ObservableProperty]
    private string _condenserFlowPointId = "5";

    [ObservableProperty]
    private string _ambientPointId = "6";

    [ObservableProperty]
    private string _enablePointId = "1";

    [ObservableProperty]
    private string _readyPointId = "2";

    [ObservableProperty]
    private bool _hasEngineeringAccess;

    [ObservableProperty]
    private bool _hasReportExportAccess;

    [ObservableProperty]
    private string _status = "No test session";

    [ObservableProperty]
    private string _validationSummary = "Validation will appear when the test starts.";

    /// <summary>
    /// Holds the enum member's name as text, so it starts as "NotStarted" and any comparison must
    /// use the string form.
    /// </summary>
    [ObservableProperty]
    private string _runState = PlantTestRunState.NotStarted.ToString();

    [ObservableProperty]
    private string _outcome = PlantTestOutcome.None.ToString();

    [ObservableProperty]
    private string _currentPhase = "No active phase";

    /// <summary>
    /// Elapsed time is kept as preformatted text, starting at zero in hours:minutes:seconds layout.
    /// </summary>
    [ObservableProperty]
    private string _elapsed = "00:00:00";

    [ObservableProperty]
    private string _phaseTiming = string.Empty;
}
