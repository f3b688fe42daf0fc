/*
 * Runs an engineering setup screen: it holds a working project package and a set of answers stored
 * in SI units, and shows them to the user in metric or imperial units. Every edit to the answers,
 * the design editor, the input error counts, a loaded template or a point map goes through Dirty,
 * which drops the current preview and disables saving. Preview must run again before saving is
 * allowed; it can run directly or through the design editor's calculate request. Preview merges
 * the service's decisions with validator findings and pushes an accepted calculation back into the
 * editor. It also refills the decision, question, design point and mapping lists that the save
 * commands and the view read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;

namespace TelteRex.ViewModels;
public sealed partial class EngineeringSetupViewModel : ObservableObject
{
    /// <summary>
    /// Shared by template loading and saving: enums are written as names, and property names match
    /// without regard to case when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
    /// <summary>
    /// Channel choices keyed by point id, passed to every preview. They are cleared when a new
    /// template or point map is loaded, because their ids belong to the previous I/O layout.
    /// </summary>
    private readonly Dictionary<string, string> _overrides = new();
    /// <summary>
    /// _map null means the package's embedded I/O configuration is used. _preview null means there
    /// is no usable preview, which keeps CanSave false.
    /// </summary>
    private SystemIntegrationProjectPackage _source; private EngineeringSetup _answers; private ProjectPointConfiguration? _map; private EngineeringSetupPreview? _preview;
    private readonly SystemPointDisplayUnitSystem _units;
    /// <summary>
    /// Receives the chosen path and the previewed package; its Message and error diagnostics become
    /// the Status text.
    /// </summary>
    private readonly Func<string, SystemIntegrationProjectPackage, ProjectPackageOperationResult> _save;
    /// <summary>
    /// When null, a preview's decisions come only from EngineeringSetupService.
    /// </summary>
    private readonly Func<SystemIntegrationProjectPackage, ProjectPackageValidationResult>? _validate;
    /// <summary>
    /// _loading stops Dirty while the design editor is filled from code. _inputErrors is the count
    /// the view reports through SetInputErrorCount.
    /// </summary>
    private bool _loading; private int _inputErrors;
    public SystemDesignEditorViewModel Design { get; } = new();
    public ObservableCollection<EngineeringDecision> Decisions { get; } = new();
    public ObservableCollection<EngineeringAnswer> Questions { get; } = new();
    public ObservableCollection<CompressorDesignPoint> DesignPoints { get; } = new();
    public ObservableCollection<EngineeringMappingChoice> Mappings { get; } = new();
    /// <summary>
    /// Rebuilt on every read and raised again after Preview refills DesignPoints. Pressures are
    /// divided by 6.894757 kPa per psi, so 689.4757 kPag shows as "100 psig".
    /// </summary>
    public object[] DesignPointRows => DesignPoints.Select(p => new
    {
        p.Number,
        p.Model,
        p.Refrigerant,
        Suction = $"{(Imperial ? p.SuctionPressureKpag / 6.894757 : p.SuctionPressureKpag):0.##} {(Imperial ? "psig" : "kPag")}",
        Discharge = $"{(Imperial ? p.DischargePressureKpag / 6.894757 : p.DischargePressureKpag):0.##} {(Imperial ? "psig" : "kPag")}",
        SuctionTemperature = $"{Temp(p.SuctionTemperatureCelsius):0.##} {TemperatureUnit}",
        DischargeTemperature = $"{Temp(p.DischargeTemperatureCelsius):0.##} {TemperatureUnit}",
        SuctionSuperheat = $"{Delta(p.SuctionSuperheatKelvin):0.##} {DifferenceUnit}",
        DischargeSuperheat = $"{Delta(p.DischargeSuperheatKelvin):0.##} {DifferenceUnit}",
        PressureRatio = p.PressureRatio.ToString("0.###")
    }).ToArray<object>();
    [ObservableProperty] private int selectedTab;
    [ObservableProperty] private string status = "Load an equipment template or use this project, then preview the design.";
    /// <summary>
    /// Also the CanExecute of both save commands, so each change to the preview or the error counts
    /// must notify the commands.
    /// </summary>
    public bool CanSave => _preview is not null && !_preview.Decisions.Any(d => d.BlocksApply) && _inputErrors == 0 && Design.InputErrorCount == 0;
    public string TemplateSummary => _answers.TemplateName;
    public string MapSummary => _map?.SourceFilePath ?? _source.EquipmentEnvironment?.IoPointConfiguration.SourceFilePath ?? "No I/O map";
    public bool Imperial => _units == SystemPointDisplayUnitSystem.Imperial;
    public string TemperatureUnit => Imperial ? "°F" : "°C";
    public string DifferenceUnit => Imperial ? "Δ°F" : "K";
    public string FlowUnit => Imperial ? "US GPM" : "L/s";
    /// <summary>
    /// Setters convert display values back to SI before storing, then call Dirty. AutomaticFlow is
    /// also mirrored into the design editor.
    /// </summary>
    public bool AutomaticFlow { get => _answers.AutomaticFlow; set { _answers.AutomaticFlow = value; Design.AutomaticFlow = value; Dirty(); } }
    public bool CalibratePressures { get => _answers.CalibratePressures; set { _answers.CalibratePressures = value; Dirty(); } }
    /// <summary>
    /// In imperial mode, entering 77 stores (77 - 32) / 1.8 = 25 °C.
    /// </summary>
    public double Ambient { get => Temp(_answers.AmbientCelsius); set { _answers.AmbientCelsius = Celsius(value); Dirty(); } }
    public double EvaporatorApproach { get => Delta(_answers.EvaporatorApproachKelvin); set { _answers.EvaporatorApproachKelvin = Kelvin(value); Dirty(); } }
    public double CondenserApproach { get => Delta(_answers.CondenserApproachKelvin); set { _answers.CondenserApproachKelvin = Kelvin(value); Dirty(); } }
    public double SuctionSuperheat { get => Delta(_answers.SuctionSuperheatKelvin); set { _answers.SuctionSuperheatKelvin = Kelvin(value); Dirty(); } }
    public double? CondensingTemperature { get => _answers.CondensingCelsius.HasValue ? Temp(_answers.CondensingCelsius.Value) : null; set { _answers.CondensingCelsius = value.HasValue ? Celsius(value.Value) : null; Dirty(); } }
    public int? EvaporatorPasses { get => _answers.EvaporatorPasses; set { _answers.EvaporatorPasses = value; Dirty(); } }
    /// <summary>
    /// Converts mass flow in kg/s to volume flow at the editor's current fluid density, using 1000
    /// L per m³ or 15850.32 US gal/min per m³/s. At 998 kg/m³ in metric, 1 kg/s shows as about
    /// 1.002 L/s. Each read calls Design.Capture().
    /// </summary>
    private double FlowFactor => (Imperial ? 15850.323141488903 : 1000.0) / Design.Capture().FluidDensityKgPerM3;
    /// <summary>
    /// A null flow stays null through the lifted multiply and divide.
    /// </summary>
    public double? MinimumFlow { get => _answers.MinimumWaterFlowKgPerSecond * FlowFactor; set { _answers.MinimumWaterFlowKgPerSecond = value / FlowFactor; Dirty(); } }
    public double? MaximumFlow { get => _answers.MaximumWaterFlowKgPerSecond * FlowFactor; set { _answers.MaximumWaterFlowKgPerSecond = value / FlowFactor; Dirty(); } }
    public event Action<string>? DraftSaved;
    public EngineeringSetupViewModel(SystemIntegrationProjectPackage source, SystemPointDisplayUnitSystem units, Func<string, SystemIntegrationProjectPackage, ProjectPackageOperationResult> save, Func<SystemIntegrationProjectPackage, ProjectPackageValidationResult>? validate = null)
    {
        // Works on the result of ProjectSystemDesignService.Copy rather than on the caller's
        // instance, and derives the starting answers from it.
        _source = ProjectSystemDesignService.Copy(source); _units = units; _save = save; _validate = validate; _answers = EngineeringSetupService.CreateAnswers(_source);
        Design.CalculateRequested = Preview;
        // Any editor property change dirties the preview, except status text changes and changes
        // made while loading. A Density change also refreshes both flow displays, because
        // FlowFactor depends on density.
        Design.PropertyChanged += (_, e) => { if (!_loading && e.PropertyName is not "Status" and not "DisplayStatus") Dirty(); if (e.PropertyName == "Density") { OnPropertyChanged(nameof(MinimumFlow)); OnPropertyChanged(nameof(MaximumFlow)); } };
        LoadDesign();
    }
    private void LoadDesign()
    {
        // Design.Load raises property changes; the flag keeps them from calling Dirty.
        _loading = true;
        try { Design.Load(_source.SystemDesign?.Basis ?? new ProjectDesignBasis(), _source.PlantTopology, _units); Design.AutomaticFlow = _answers.AutomaticFlow; }
        finally { _loading = false; }
        // An empty name notifies every property, refreshing all unit-converted values and
        // summaries.
        OnPropertyChanged(string.Empty);
    }
    public void SetInputErrorCount(int count) { _inputErrors = count; Dirty(); }
    /// <summary>
    /// Drops the preview so CanSave turns false until Preview runs again.
    /// </summary>
    private void Dirty() { if (_loading) return; _preview = null; Status = "Inputs changed. Preview to update the decisions and calculated values."; OnPropertyChanged(nameof(CanSave)); SaveDraftCommand.NotifyCanExecuteChanged(); SaveTemplateCommand.NotifyCanExecuteChanged(); }
    [RelayCommand]
    public void Preview()
    {
        if (_inputErrors > 0 || Design.InputErrorCount > 0) { Status = "Correct the highlighted numeric fields."; return; }
        try
        {
            // The editor may have changed AutomaticFlow, so the answers take its value before the
            // service reads them.
            _answers.AutomaticFlow = Design.AutomaticFlow;
            _preview = EngineeringSetupService.Preview(_source, Design.Capture(), _answers, _map, _overrides);
            if (!_preview.Decisions.Any(d => d.BlocksApply) && _validate is not null)
            {
                // The validator runs only when the service found no blockers. Error diagnostics
                // become blocking decisions; the two named codes become non-blocking notes. All of
                // them are filed under DesignBasisSection.
                var issues = _validate(_preview.Package).Diagnostics.Where(d => d.Severity == ProjectDiagnosticSeverity.Error || d.Code is "PlantTestDesignReviewRequired" or "LegacyRouteMigrationIncomplete").Select(d => new EngineeringDecision(d.Code, d.Message, "DesignBasisSection", d.Severity == ProjectDiagnosticSeverity.Error));
                _preview = _preview with { Decisions = _preview.Decisions.Concat(issues).ToArray() };
            }
            // Only an unblocked preview is pushed into the editor. This is done under _loading so
            // the editor's resulting property changes do not dirty the preview just built.
            if (!_preview.Decisions.Any(d => d.BlocksApply)) { _loading = true; try { Design.AcceptCalculation(ProjectSystemDesignService.CreateDesignPlan(_preview.Package.SystemDesign!.Basis), _preview.Package.PlantTopology!, "Engineering preview calculated; review the decisions before saving."); } finally { _loading = false; } }
            Decisions.Clear(); foreach (var d in _preview.Decisions) Decisions.Add(d);
            Questions.Clear(); foreach (var q in _preview.Answers) Questions.Add(q);
            DesignPoints.Clear(); foreach (var p in _preview.Package.SystemDesign!.EngineeringSetup!.DesignPoints) DesignPoints.Add(p); OnPropertyChanged(nameof(DesignPointRows));
            Mappings.Clear();
            // Mapping choices are offered only when an external point map was loaded and the
            // package has an equipment environment.
            if (_map is not null && _source.EquipmentEnvironment is not null)
            {
                var choices = PointConfigFunctionService.ReadPointMap(_map); var pointMap = PointConfigFunctionService.ReadPointMap(_source.EquipmentEnvironment.IoPointConfiguration);
                var io = _source.Devices.SingleOrDefault(d => d.DeviceKind == "IoModule");
                if (io is not null) foreach (var d in Decisions.Where(d => d.Code.StartsWith("Map:", StringComparison.Ordinal)))
                {
                    // Decision codes look like "Map:<point id>". The id is matched against
                    // TI/AI/AO/DI/DO channels of the embedded map. If nothing matches, First
                    // throws and the catch below puts the message in Status.
                    var id = d.Code[4..]; var channel = pointMap.First(p => new[] { "TI", "AI", "AO", "DI", "DO" }.Contains(p.Type) && EngineeringSetupService.PointId(io.StableId, p.Type, p.Index) == id);
                    // The choices are the loaded map's points of the same type. Picking one
                    // records an override and dirties the preview.
                    Mappings.Add(new(d.Message, choices.Where(p => p.Type == channel.Type).Select(p => new EngineeringChannelChoice(EngineeringSetupService.PointId(io.StableId, p.Type, p.Index), $"{p.Type}{p.Index}: {p.RawFunction} — {p.RawName}")).ToArray(), choice => { _overrides[id] = choice; Dirty(); }));
                }
            }
            int blockers = Decisions.Count(d => d.BlocksApply); Status = blockers > 0 ? $"{blockers} decision(s) require attention before saving." : $"Ready to save a draft. {Decisions.Count} review note(s); {DesignPoints.Count} compressor design point(s).";
            SelectedTab = 0;
        }
        catch (Exception ex) { _preview = null; Status = ex.Message; }
        // Runs after both success and failure, so the save buttons and the flow toggle reflect the
        // final preview state.
        OnPropertyChanged(nameof(CanSave)); OnPropertyChanged(nameof(AutomaticFlow)); SaveDraftCommand.NotifyCanExecuteChanged(); SaveTemplateCommand.NotifyCanExecuteChanged();
    }
    [RelayCommand] private void EditDesign() => SelectedTab = 1;
    [RelayCommand] private void EditCalibration() => SelectedTab = 2;
    /// <summary>
    /// Mapping decisions go to tab 0, compressor-section and hydraulic or flow decisions to tab 2,
    /// and all others, including a null decision, to tab 1.
    /// </summary>
    [RelayCommand] private void FocusDecision(EngineeringDecision decision) => SelectedTab = decision?.Code.StartsWith("Map:", StringComparison.Ordinal) == true ? 0 : decision?.Section == "CompressorsSection" || decision?.Code is "HydraulicReview" or "Hydraulics" or "FlowEnvelope" ? 2 : 1;
    [RelayCommand]
    private void LoadTemplate()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Equipment template or System project|*.equipment.json;*.quavodor" };
        if (!dialog.ShowDialog().GetValueOrDefault()) return;
        try
        {
            var json = File.ReadAllText(dialog.FileName);
            SystemIntegrationProjectPackage? package;
            string? sourceName = null;
            if (dialog.FileName.EndsWith(".equipment.json", StringComparison.OrdinalIgnoreCase))
            {
                var template = JsonSerializer.Deserialize<EngineeringEquipmentTemplate>(json, Json)!;
                // Only version 1 templates are accepted; other versions raise an error that ends
                // up in Status.
                if (template.Version != 1) throw new InvalidDataException("Unsupported equipment template version.");
                package = template.Package; sourceName = template.Name;
            }
            else package = JsonSerializer.Deserialize<SystemIntegrationProjectPackage>(json, Json);
            // Requires at least one compressor, an equipment environment and a null ProjectKind. A
            // package that fails to deserialize to null is rejected here as well.
            if (package?.PlantTopology?.Compressors?.Count is not > 0 || package.EquipmentEnvironment is null || package.ProjectKind is not null)
                throw new InvalidDataException("Select a System project equipment template with embedded compressors and I/O configuration.");
            var answers = EngineeringSetupService.CreateAnswers(package);
            if (sourceName is not null) answers.TemplateName = sourceName;
            // Dirty runs after LoadDesign, because LoadDesign keeps _loading set while it runs.
            // The final Status assignment replaces Dirty's message.
            _source = package; _answers = answers; _map = null; _overrides.Clear(); LoadDesign(); Dirty(); Status = "Equipment template loaded into the preview. Load its I/O map or use the embedded map.";
        }
        catch (Exception ex) { Status = ex.Message; }
    }
    [RelayCommand]
    private void LoadPointMap()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "PointConfig XML|*.xml" };
        if (!dialog.ShowDialog().GetValueOrDefault()) return;
        // The map is parsed once only to check it; if parsing throws, the previous map and
        // overrides stay in place.
        try { var map = new ProjectPointConfiguration { SourceFilePath = dialog.FileName, XmlContent = File.ReadAllText(dialog.FileName) }; _ = PointConfigFunctionService.ReadPointMap(map); _map = map; _overrides.Clear(); Dirty(); OnPropertyChanged(nameof(MapSummary)); }
        catch (Exception ex) { Status = ex.Message; }
    }
    [RelayCommand(CanExecute = nameof(CanSave))]
    private void SaveDraft()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "QuavoDor System project|*.quavodor", FileName = "Engineering-" + SafeName(_source.System.Name) + ".quavodor" };
        // The preview is checked again after the dialog closes before it is used.
        if (!dialog.ShowDialog().GetValueOrDefault() || _preview is null) return;
        // DraftSaved fires only when the save result reports success.
        try { var result = _save(dialog.FileName, _preview.Package); Status = result.Message + " " + string.Join("; ", result.Diagnostics.Where(d => d.Severity == ProjectDiagnosticSeverity.Error).Select(d => d.Message)); if (result.Succeeded) DraftSaved?.Invoke(dialog.FileName); }
        catch (Exception ex) { Status = ex.Message; }
    }
    [RelayCommand(CanExecute = nameof(CanSave))]
    private void SaveTemplate()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Equipment template|*.equipment.json", FileName = SafeName(_answers.TemplateName) + ".equipment.json" };
        if (!dialog.ShowDialog().GetValueOrDefault() || _preview is null) return;
        try { File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(new EngineeringEquipmentTemplate { Name = _answers.TemplateName, Package = _preview.Package }, Json)); Status = "Equipment template and answers saved."; }
        catch (Exception ex) { Status = ex.Message; }
    }
    /// <summary>
    /// Replaces each invalid file-name character with '_', so "A/B" becomes "A_B".
    /// </summary>
    private static string SafeName(string name) => string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
    /// <summary>
    /// Absolute temperatures use the offset (25 °C becomes 77 °F). Differences only scale by 1.8,
    /// so 5 K becomes 9 Δ°F.
    /// </summary>
    private double Temp(double c) => Imperial ? c * 1.8 + 32 : c;
    private double Celsius(double t) => Imperial ? (t - 32) / 1.8 : t;
    private double Delta(double k) => Imperial ? k * 1.8 : k;
    private double Kelvin(double t) => Imperial ? t / 1.8 : t;
}
