/*
 * Keeps the System Integration workspace's lists and status text in step with the underlying
 * services. Protocol map profile drafts are swapped for built-in catalog profiles, and endpoints
 * that use them are resized to fit. RefreshSupervisory captures one supervisory snapshot, rebuilds
 * each observable collection from it and reapplies the supervisory search over the entries it
 * stores. SelectTreeItem stores the tree-selection fields that MatchesFilters reads, then
 * ApplyFilters rebuilds Points and SystemSignals together. The water-loop override commands call
 * RefreshSupervisory after acting, so the status counts reflect the change.
 */
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using TelteRex.Models;
using TelteRex.Services;
using TelteRex.Views;

namespace TelteRex.ViewModels;

/// <summary>
/// Owns the main-view System Integration workspace.
/// </summary>
public sealed partial class SystemIntegrationViewModel : ViewModelBase
{
    /// <summary>
    /// Swaps a draft for one built from the definition, keeping its list position. If the old draft
    /// is no longer in the list, nothing is inserted, yet the new draft still becomes the
    /// selection.
    /// </summary>
    private void ReplaceProtocolMapProfileDraft(
        ProtocolMapProfileDraftItem existing,
        ProjectProtocolMapProfileDefinition definition)
    {
        var replacement = ProtocolMapProfileDraftItem.FromDefinition(definition);
        var index = ProtocolMapProfileDrafts.IndexOf(existing);
        if (index >= 0)
        {
            ProtocolMapProfileDrafts[index] = replacement;
        }

        SelectedProtocolMapProfile = replacement;
        // Every endpoint whose map profile id matches the definition's id exactly (ordinal, so
        // case matters) has its register image checked against the new map.
        foreach (var endpoint in ProtocolEndpointDrafts.Where(item =>
            string.Equals(item.MapProfileId, definition.Id, StringComparison.Ordinal)))
        {
            EnsureEndpointRegisterImageCoversSelectedMap(endpoint);
        }
    }

    /// <summary>
    /// Resolves a selected built-in model-backed map. Unknown profiles are
    /// intentionally left untouched so manual content cannot be erased by a
    /// stale or user-edited profile identity.
    /// </summary>
    private static bool TryCreateKnownProtocolMapProfile(
        string profileId,
        out ProjectProtocolMapProfileDefinition definition)
    {
        // An unknown id yields null, which the null-forgiving operator lets pass into the
        // non-nullable out parameter. The check below then tells a catalog hit from a miss.
        definition = profileId switch
        {
            "reference-fan-bank-role-v1" => EquipmentProtocolMapProfileCatalog
                .CreateFanBankRoleProjectProfile(),
            "ebm-papst-fan-850rpm-v1" => EquipmentProtocolMapProfileCatalog
                .CreateEbmpapstFanProjectProfile(),
            "adam-6224-analog-output-v1" => EquipmentProtocolMapProfileCatalog
                .CreateAdam6224ProjectProfile(),
            "adam-6217-analog-input-v1" => EquipmentProtocolMapProfileCatalog
                .CreateAdam6217ProjectProfile(),
            "adam-6260-relay-output-v1" => EquipmentProtocolMapProfileCatalog
                .CreateAdam6260ProjectProfile(),
            "adam-6266-relay-io-v1" => EquipmentProtocolMapProfileCatalog
                .CreateAdam6266ProjectProfile(),
            "reference-evaporator-water-role-v1" => EquipmentProtocolMapProfileCatalog
                .CreateEvaporatorPumpRoleProjectProfile(),
            "water-cooled-circuit-1-vessel-results-v1" => EquipmentProtocolMapProfileCatalog
                .CreateWaterCooledVesselResultsProjectProfile(1),
            "external-suction-iso-valves-coils-v1" => EquipmentProtocolMapProfileCatalog
                .CreateSuctionIsoValveProjectProfile(),
            _ => null!
        };
        if (definition is not null)
        {
            return true;
        }

        // Later circuits follow the same explicit native profile pattern.
        var number = Enumerable.Range(2, 7).FirstOrDefault(candidate =>
            string.Equals(
                profileId,
                EquipmentProtocolMapProfileCatalog.WaterCooledVesselResultsMapProfileIdFor(candidate),
                StringComparison.Ordinal));
        // Enumerable.Range(2, 7) tries circuits 2 through 8, and FirstOrDefault returns 0 when
        // none match. Since 0 is outside that range, it marks "no match": an id for circuit 5
        // gives 5, an unknown id gives 0 and returns false with definition still null.
        if (number == 0)
        {
            return false;
        }

        definition = EquipmentProtocolMapProfileCatalog
            .CreateWaterCooledVesselResultsProjectProfile(number);
        return true;
    }

    /// <summary>
    /// CreateDirectory does nothing when the folder already exists, so every call returns a path
    /// that can be written to straight away.
    /// </summary>
    private static string GetProtocolMapProfileDirectory()
    {
        var directory = Path.Combine(ConfigPaths.Dir, "SystemIntegration", "MapProfiles");
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// Returns the smallest positive integer not yet used as a suffix after the prefix. The prefix
    /// match ignores case, and null identities are skipped. For prefix "Map-" with "Map-1", "map-3"
    /// and "Map-x", the used set is {1, 3, 0}, so the result is 2. Non-numeric suffixes become 0,
    /// which never collides because the search starts at 1.
    /// </summary>
    private static int NextNumber(IEnumerable<string> identities, string prefix)
    {
        var used = identities
            .Where(item => item?.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) == true)
            .Select(item =>
            {
                // The range slice keeps only the text after the prefix. StartsWith above
                // guarantees the item is at least as long as the prefix.
                var suffix = item[prefix.Length..];
                return int.TryParse(
                    suffix,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out var number)
                    ? number
                    : 0;
            })
            .ToHashSet();
        var candidate = 1;
        while (used.Contains(candidate))
        {
            candidate++;
        }

        return candidate;
    }

    /// <summary>
    /// On failure, appends up to three error-severity diagnostics, and warnings are left out. For
    /// example, "Save failed." with errors E1 "x" and E2 "y" becomes "Save failed. E1: x | E2: y".
    /// With no errors, the message is returned unchanged.
    /// </summary>
    private static string ResultMessage(ProjectPackageOperationResult result)
    {
        if (result.Succeeded)
        {
            return result.Message;
        }

        var diagnostics = result.Diagnostics
            .Where(item => item.Severity == ProjectDiagnosticSeverity.Error)
            .Take(3)
            .Select(item => $"{item.Code}: {item.Message}")
            .ToArray();
        return diagnostics.Length == 0
            ? result.Message
            : $"{result.Message} {string.Join(" | ", diagnostics)}";
    }

    /// <summary>
    /// Each guided summary, brush and flag is recomputed by the view when notified. The two
    /// NotifyCanExecuteChanged calls make the validate and activate commands re-query their enabled
    /// state after the matching Can… properties change.
    /// </summary>
    private void RaiseGuidedWorkflowProperties()
    {
        // Publish every guided workflow property together.
        OnPropertyChanged(nameof(HelpTopic));
        OnPropertyChanged(nameof(GuidedProjectSummary));
        OnPropertyChanged(nameof(GuidedTopologySummary));
        OnPropertyChanged(nameof(GuidedSignalLogicSummary));
        OnPropertyChanged(nameof(GuidedEquipmentSummary));
        OnPropertyChanged(nameof(GuidedCommunicationSummary));
        OnPropertyChanged(nameof(GuidedValidationSummary));
        OnPropertyChanged(nameof(GuidedValidationDiagnostics));
        OnPropertyChanged(nameof(CanValidateGuidedSystem));
        ValidateGuidedSystemCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(GuidedProjectReviewBrush));
        OnPropertyChanged(nameof(GuidedTopologyReviewBrush));
        OnPropertyChanged(nameof(GuidedSignalLogicReviewBrush));
        OnPropertyChanged(nameof(GuidedEquipmentReviewBrush));
        OnPropertyChanged(nameof(GuidedCommunicationReviewBrush));
        OnPropertyChanged(nameof(GuidedValidationReviewBrush));
        OnPropertyChanged(nameof(CanActivateGuidedSystem));
        OnPropertyChanged(nameof(GuidedSystemIsActive));
        ActivateGuidedSystemCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Same shape as ResultMessage, but it reads map-profile file results, whose diagnostics use
    /// the projection severity enum.
    /// </summary>
    private static string MapProfileFileResultMessage(
        ProtocolMapProfileFileOperationResult result)
    {
        if (result.Succeeded)
        {
            return result.Message;
        }

        var diagnostics = result.Diagnostics
            .Where(item => item.Severity == ProtocolProjectionDiagnosticSeverity.Error)
            .Take(3)
            .Select(item => $"{item.Code}: {item.Message}")
            .ToArray();
        return diagnostics.Length == 0
            ? result.Message
            : $"{result.Message} {string.Join(" | ", diagnostics)}";
    }

    /// <summary>
    /// Passing null clears all three tree filters and resets the label to the "all" text. Either
    /// way, the lists are rebuilt immediately from the new tree fields.
    /// </summary>
    public void SelectTreeItem(SystemPointTreeItem? item)
    {
        _treeConnectionId = item?.ConnectionId;
        _treeDeviceId = item?.DeviceId;
        _treeCategory = item?.Category;
        ActiveTreeFilter = item?.DisplayName ?? "All connections and devices";
        ApplyFilters();
    }

    [RelayCommand]
    private void ClearFilters()
    {
        SearchText = string.Empty;
        SelectedCategory = AllCategories;
        SelectedQuality = AllQualities;
        SelectedSource = AllSources;
        SelectTreeItem(null);
    }

    [RelayCommand]
    private void NavigateBack()
    {
        _navigationService.NavigateTo<SystemPage>();
    }

    /// <summary>
    /// Engineering tuning needs both the feature and preparation-authoring rights. System
    /// integration access follows from engineering access or from its own feature alone.
    /// </summary>
    private void RefreshLicenseAccess()
    {
        HasEngineeringTuningAccess =
            _licenseService.HasFeature("EngineeringTuning") &&
            _licenseService.CanAuthorPreparation;
        HasSystemIntegrationAccess = HasEngineeringTuningAccess ||
            _licenseService.HasFeature("SystemIntegration");
        // The visual designer may be absent, so the null-conditional call skips it.
        VisualDesigner?.SetEngineeringAccess(HasEngineeringTuningAccess);
        // Access-dependent view properties are raised here because they are derived, not stored,
        // and would not refresh otherwise.
        OnPropertyChanged(nameof(IsPreparationReadOnly));
        OnPropertyChanged(nameof(CanConfigureLocalTransport));
        OnPropertyChanged(nameof(PreparationAccessMessage));
        OnPropertyChanged(nameof(LockedMessage));
        OnPropertyChanged(nameof(ShowWaterLoopSummary));
        OnPropertyChanged(nameof(ShowPointExplorer));
        OnPropertyChanged(nameof(ShowVisualDesigner));
        OnPropertyChanged(nameof(ShowPlantTest));
        RaiseGuidedWorkflowProperties();
    }

    /// <summary>
    /// Does nothing without a supervisory service. RefreshWaterLoopSummary then supplies the
    /// point-explorer contributions instead.
    /// </summary>
    private void RefreshSupervisory()
    {
        if (_supervisoryService is null)
        {
            return;
        }

        var snapshot = _supervisoryService.Capture();
        Replace(SupervisoryConnections, snapshot.Connections
            .Select(item => new SupervisoryConnectionItem { Snapshot = item }));
        // Each contribution item gets the unit system selected at capture time.
        Replace(SupervisoryContributions, snapshot.Contributions
            .Select(item => new SupervisoryContributionItem
            {
                Snapshot = item,
                UnitSystem = SelectedUnitSystem
            }));
        // The point explorer shows the same contributions minus the water-loop entry, matched by
        // equipment name ignoring case.
        Replace(PointExplorerContributions, snapshot.Contributions
            .Where(item => !string.Equals(
                item.Equipment,
                "Water loop",
                StringComparison.OrdinalIgnoreCase))
            .Select(item => new SupervisoryContributionItem
            {
                Snapshot = item,
                UnitSystem = SelectedUnitSystem
            }));
        Replace(SupervisoryDiagnostics, snapshot.Diagnostics
            .Select(item => new SupervisoryDiagnosticItem { Snapshot = item }));
        // The entries are stored before the search runs, because ApplySupervisorySearch filters
        // this field rather than the snapshot.
        _supervisorySearchEntries = snapshot.SearchEntries;
        ApplySupervisorySearch();
        OverallSystemStatus = snapshot.OverallStatus;
        OverallSystemHealth = snapshot.OverallHealth.ToString();
        OverallSystemHealthBrush = HealthBrush(snapshot.OverallHealth);
        ActiveAlarmCount = snapshot.ActiveAlarmCount;
        StalePointCount = snapshot.StalePointCount;
        ManualOverrideCount = snapshot.ManualOverrideCount;
        ConflictCount = snapshot.ConflictCount;
        ActiveRuntimePlan = $"Plan {snapshot.ActivePlanSignature} · revision {snapshot.ActivePlanRevision}";
        // Cycle counts use N0 grouping and timings keep up to three decimals, so a p95 of 1.23456
        // shows as "1.235 ms".
        RuntimePerformance =
            $"{snapshot.RuntimeMetrics.CompletedCycles:N0} cycles · p95 {snapshot.RuntimeMetrics.ComputationP95Milliseconds:0.###} ms · " +
            $"max {snapshot.RuntimeMetrics.ComputationMaximumMilliseconds:0.###} ms · {snapshot.RuntimeMetrics.OverrunCycles:N0} overruns";
    }

    /// <summary>
    /// A blank term shows the first 8 entries. Otherwise, entries whose search text or path
    /// contains the term, ignoring case, are listed up to 24.
    /// </summary>
    private void ApplySupervisorySearch()
    {
        var term = SupervisorySearchText.Trim();
        var filtered = string.IsNullOrWhiteSpace(term)
            ? _supervisorySearchEntries.Take(8)
            : _supervisorySearchEntries
                .Where(item =>
                    item.SearchText.Contains(term, StringComparison.CurrentCultureIgnoreCase) ||
                    item.Path.Contains(term, StringComparison.CurrentCultureIgnoreCase))
                .Take(24);
        Replace(SupervisorySearchResults, filtered
            .Select(item => new SupervisorySearchResultItem { Entry = item }));
    }

    [RelayCommand]
    private void OpenSupervisorySearchResult(SupervisorySearchResultItem? result)
    {
        if (result is null)
        {
            return;
        }

        // Points, devices and connections switch to workspace 0 and put the id into SearchText.
        // Any other kind switches to workspace 2.
        if (result.Entry.Kind is "Point" or "Device" or "Connection")
        {
            // Exact IDs are also explorer filters; choosing one opens
            // the explorer filtered to the corresponding row.
            WorkspaceIndex = 0;
            SearchText = result.Entry.Id;
            return;
        }

        // Other entries are focused in the Visual Designer.
        WorkspaceIndex = 2;
        VisualDesigner?.FocusElement(result.Entry.Kind, result.Entry.Id);
    }

    [RelayCommand]
    private void ActivateLeavingWaterOverride()
    {
        // && binds tighter than ||, so this rejects when there is no integration or when both
        // parses fail. The current culture is tried first, so "21,5" works under a comma-decimal
        // culture and "21.5" still parses through the invariant culture.
        if (_waterLoopIntegration is null ||
            !double.TryParse(OverrideTemperatureText, NumberStyles.Float, CultureInfo.CurrentCulture, out var celsius) &&
            !double.TryParse(OverrideTemperatureText, NumberStyles.Float, CultureInfo.InvariantCulture, out celsius))
        {
            OverrideAction = "Enter a valid leaving-water temperature.";
            return;
        }

        // On rejection, the service's message is shown, with a fixed fallback when that message is
        // null.
        OverrideAction = _waterLoopIntegration.ActivateManualOverride(
            celsius,
            out var message)
            ? $"Manual TI-2 override active at {celsius:0.##} °C."
            : message ?? "The override was rejected by output ownership.";
        RefreshSupervisory();
    }

    [RelayCommand]
    private void ReleaseLeavingWaterOverride()
    {
        // Comparing to true treats a missing integration the same as a failed release.
        OverrideAction = _waterLoopIntegration?.ReleaseManualOverride() == true
            ? "Manual TI-2 override released; the compiled integration owner is restored."
            : "No active TI-2 override was available to release.";
        RefreshSupervisory();
    }

    /// <summary>
    /// Clearing and re-adding keeps the same collection instance, so existing bindings stay
    /// attached and receive a reset followed by one add per item.
    /// </summary>
    private static void Replace<T>(
        ObservableCollection<T> target,
        IEnumerable<T> values)
    {
        target.Clear();
        foreach (var item in values)
        {
            target.Add(item);
        }
    }

    /// <summary>
    /// Unlisted health values fall to the last, default colour.
    /// </summary>
    public static string HealthBrush(SupervisoryHealth health) => health switch
    {
        SupervisoryHealth.Online => "#2E7D32",
        SupervisoryHealth.Stale => "#ED6C02",
        SupervisoryHealth.Fault => "#C62828",
        SupervisoryHealth.Stopped => "#607D8B",
        SupervisoryHealth.Disabled => "#757575",
        _ => "#1565C0"
    };

    /// <summary>
    /// Does nothing without a water-loop integration. The status line humanizes the enum name and
    /// appends the quality.
    /// </summary>
    private void RefreshWaterLoopSummary()
    {
        if (_waterLoopIntegration is null)
        {
            return;
        }

        var summary = _waterLoopIntegration.Summary;
        WaterLoopStatus = $"{SystemPointDisplayFormatter.Humanize(summary.Status.ToString())} · {summary.Quality}";
        // The fallback maps each contributor to a snapshot. It counts as active only when online
        // with contribution above zero, and its health is Online only for Good quality, otherwise
        // Fault.
        if (_supervisoryService is null)
        {
            // Fall back to the water-loop contributors when no supervisory
            // service is available.
            Replace(PointExplorerContributions, summary.Contributions.Select(item => new SupervisoryContributionItem
            {
                UnitSystem = SelectedUnitSystem,
                Snapshot = new SupervisoryContributionSnapshot(
                        item.Model,
                        item.Online ? "Online" : "Offline",
                        $"{item.DemandPercent:0.#}%",
                        $"{item.ContributionKw:0.#} kW",
                        item.Online && item.ContributionKw > 0,
                        item.Quality == SystemPointQuality.Good
                            ? SupervisoryHealth.Online
                            : SupervisoryHealth.Fault)
            }));
        }

        // Present the temperatures and flow in the selected unit system.
        var entering = FormatTemperature(summary.EnteringTemperatureCelsius);
        var target = FormatTemperature(summary.TargetLeavingTemperatureCelsius);
        var actual = FormatTemperature(summary.SimulatedLeavingTemperatureCelsius);
        // Flow is stored in kg/s and converted by the shared formatter into the selected unit
        // system's value and unit.
        var (flowValue, flowUnit) = SystemPointDisplayFormatter.Format(
            SystemPointDataType.FloatingPoint,
            EngineeringUnits.KilogramsPerSecond,
            summary.WaterFlowKgPerSecond,
            SelectedUnitSystem);
        WaterLoopThermalResult = $"TI-1 {entering} → target {target} → TI-2 {actual} · {flowValue} {flowUnit}";
        WaterLoopExplanation = summary.Explanation;
    }

    /// <summary>
    /// Converts from Celsius into the selected system and always shows two decimals with the
    /// matching symbol.
    /// </summary>
    private string FormatTemperature(double celsius)
    {
        var value = SystemPointDisplayFormatter.TemperatureFromCelsius(
            celsius,
            SelectedUnitSystem);
        return $"{value:0.00} {SystemPointDisplayFormatter.TemperatureSymbol(SelectedUnitSystem)}";
    }

    /// <summary>
    /// Sorts by device name, then category (ordinal), then display name. Points is rebuilt first,
    /// then the system-signal list, so both always reflect the same filter state.
    /// </summary>
    private void ApplyFilters()
    {
        var visible = _itemsById.Values
            .Where(MatchesFilters)
            .OrderBy(item => item.DeviceName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(item => item.Category, StringComparer.Ordinal)
            .ThenBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        Points.Clear();
        foreach (var item in visible)
        {
            Points.Add(item);
        }

        VisiblePointCount = Points.Count;
        ApplySystemSignalFilters();
    }

    /// <summary>
    /// System signals ignore the tree selection. The search here checks path, stable id, kind and
    /// description, trimming the term on each comparison.
    /// </summary>
    private void ApplySystemSignalFilters()
    {
        var visible = _systemItemsById.Values
            .Where(item => SelectedCategory == AllCategories || item.Category == SelectedCategory)
            .Where(item => SelectedQuality == AllQualities || item.Quality == SelectedQuality)
            .Where(item => SelectedSource == AllSources || item.Source == SelectedSource)
            .Where(item => string.IsNullOrWhiteSpace(SearchText) ||
                item.Path.Contains(SearchText.Trim(), StringComparison.CurrentCultureIgnoreCase) ||
                item.StableId.Contains(SearchText.Trim(), StringComparison.OrdinalIgnoreCase) ||
                item.Kind.Contains(SearchText.Trim(), StringComparison.CurrentCultureIgnoreCase) ||
                item.Description.Contains(SearchText.Trim(), StringComparison.CurrentCultureIgnoreCase))
            .OrderBy(item => item.OwnerName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(item => item.Category, StringComparer.Ordinal)
            .ThenBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        SystemSignals.Clear();
        foreach (var item in visible)
        {
            SystemSignals.Add(item);
        }

        VisibleSystemSignalCount = SystemSignals.Count;
    }

    /// <summary>
    /// Tree filters are checked first, then the drop-downs, then the search text, and an item must
    /// pass all of them. The connection comes from the item itself, while the device and category
    /// come from its definition.
    /// </summary>
    private bool MatchesFilters(SystemPointExplorerItem item)
    {
        if (_treeConnectionId.HasValue && item.ConnectionId != _treeConnectionId.Value)
        {
            return false;
        }

        if (_treeDeviceId.HasValue && item.Definition.DeviceId != _treeDeviceId.Value)
        {
            return false;
        }

        if (_treeCategory.HasValue && item.Definition.Category != _treeCategory.Value)
        {
            return false;
        }

        if (SelectedCategory != AllCategories && item.Category != SelectedCategory)
        {
            return false;
        }

        if (SelectedQuality != AllQualities && item.Quality != SelectedQuality)
        {
            return false;
        }

        if (SelectedSource != AllSources && item.Source != SelectedSource)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(SearchText))
        {
            return true;
        }

        // The search term matches path, local id, stable id, category or description, and any one
        // match is enough.
        var term = SearchText.Trim();
        return item.Path.Contains(term, StringComparison.CurrentCultureIgnoreCase) ||
               item.LocalPointId.Contains(term, StringComparison.OrdinalIgnoreCase) ||
               item.StableId.Contains(term, StringComparison.OrdinalIgnoreCase) ||
               item.Category.Contains(term, StringComparison.OrdinalIgnoreCase) ||
               item.Description.Contains(term, StringComparison.CurrentCultureIgnoreCase);
    }
}
