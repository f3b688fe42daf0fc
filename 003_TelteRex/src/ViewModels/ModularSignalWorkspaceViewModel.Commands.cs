/*
 * Holds the command handlers of the modular signal workspace view model; the CommunityToolkit
 * source generator turns each [RelayCommand] method into a command property the view binds to.
 * Most handlers first check for a loaded plant (_plantState) and either return quietly or log a
 * rejection line. They then hand the work to a helper elsewhere in the class and call
 * RefreshEntries and/or RefreshRuntimeWorkbench so the view shows the changed state. Several
 * handlers are async void, and many start tasks with "_ =" that nothing awaits. The handlers read
 * and replace the fields _process, _plantState, _activeController, _settings and _model, which
 * they share.
 */
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Services;
namespace TelteRex.ViewModels;

public sealed partial class ModularSignalWorkspaceViewModel
{
    /// <summary>
    /// Kills the running seed process and clears the run state (process, start time, SeedActive,
    /// IsBusy) before refreshing, so every refreshed view sees no active seed.
    /// </summary>
    [RelayCommand]
    private void Stop()
    {
        // Returning here when no seed is running lets StopNativeChannel call Stop at any time.
        if (_process is null)
            return;

        AppendOutput("Stop command sent to the modular Signal seed.");
        // entireProcessTree: true also ends any child processes the seed started, not only the
        // seed itself.
        _process.Kill(entireProcessTree: true);
        // Once _process is null, a second Stop returns at the guard above.
        _process = null;
        _runStartedAt = null;
        SeedActive = false;
        IsBusy = false;
        RefreshEntries();
        RefreshExternalClient();
        RefreshRuntimeWorkbench();
    }

    /// <summary>
    /// Every failure ends in the catch below as one "Test value rejected" line. This includes the
    /// InvalidOperationExceptions thrown for validation, so the async void handler does not pass
    /// exceptions on.
    /// </summary>
    [RelayCommand]
    private async void SubmitTestValue()
    {
        try
        {
            var entry = RequireCurrent();
            if (!IsWritable(entry))
                throw new InvalidOperationException($"{entry.Name} is not writable.");

            // double.TryParse without a culture argument uses the current culture, the same
            // culture TestValue is written back in below. For example, "1,5" parses as 1.5 under a
            // comma-decimal culture.
            if (!double.TryParse(TestValue, out var physical))
                throw new InvalidOperationException("Enter a numeric physical value.");

            var changedEntries = DemandChangesExposedLive(entry.Key);
            if (changedEntries.Count > 0)
            {
                // Safety-relevant: surfacing the supersede is the mechanism that keeps the
                // last-write-wins control overwrite visible to the operator, never silent.
                var emphasis = "Live value will change";
                // Each superseded entry becomes "Name: live → demanded". An entry Flow with Value
                // 10 and DemandedDisplay 12 gives "Flow: 10 → 12".
                var names = string.Join(", ",
                    changedEntries.Select(entryName => $"{entryName.Name}: {entryName.Value} → {entryName.DemandedDisplay}"));
                AppendOutput($"{emphasis}: {entry.Name} → {physical:G6}; {names}");
            }

            // "== true" makes a null _plantState count as not exposed. Nothing is written only
            // when the equipment exposes the channel live and no supersede was reported above.
            var exposedUnchanged = _plantState?.ChannelEquipmentExposesLive(entry.Key) == true
                && changedEntries.Count == 0;
            if (exposedUnchanged)
            {
                AppendOutput($"{entry.Name} is exposed from equipment; live value is controller-owned.");
            }
            else
            {
                // The invariant culture gives the equipment a dot-decimal string whatever the
                // operator's locale: 1.5 becomes "1.5" even under a comma-decimal culture.
                var formatted = physical.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
                // With a null _plantState this condition is false, so the success branch below
                // runs without writing to any plant.
                if (_plantState is not null
                    && !_plantState.TrySetChannelEquipmentValue(entry.Key, formatted))
                {
                    AppendOutput($"{entry.Name} is exposed from equipment; live value is controller-owned.");
                }
                else
                {
                    // The committed channel is mapped to plant outputs only after
                    // TrySetChannelEquipmentValue accepted the value.
                    if (_plantState is not null)
                        EnergyPlantOutputMapper.ApplyCommittedChannel(_plantState, entry.Key, formatted);
                    // TestValue is normalized to the value that was actually sent, shown in the
                    // operator's culture so it parses back to the same value.
                    TestValue = physical.ToString("G", System.Globalization.CultureInfo.CurrentCulture);
                    var engineeringHardware = ForcesEngineeringToHardware ? " (physical forced)" : "";
                    AppendOutput($"Test value queued through equipment: {entry.Name} -> {physical:G6}{engineeringHardware}.");
                }
            }

            // The external seed refresh is awaited before RefreshEntries, so the entries are
            // rebuilt after the seed has been refreshed.
            if (Contract is not null && SeedActive)
                await RefreshExternalSeedAsync();
            RefreshEntries();
            RefreshExternalClient();
        }
        catch (Exception exception)
        {
            AppendOutput($"Test value rejected: {exception.Message}");
        }
    }

    [RelayCommand]
    private void ApplyEnergyRating()
    {
        if (_plantState is null)
        {
            AppendOutput("Energy BTU/M3 rating rejected: no installation is loaded.");
            return;
        }

        ApplyEnergyRatingToPlant();
        RefreshEntries();
    }

    /// <summary>
    /// Unlike ApplyEnergyRating, this and the water connect/disconnect commands below ignore the
    /// command without any output line when no plant is loaded.
    /// </summary>
    [RelayCommand]
    private void RemoveEnergyRating()
    {
        if (_plantState is null)
            return;

        RemoveEnergyRatingFromPlant();
        RefreshEntries();
        RefreshRuntimeWorkbench();
    }

    [RelayCommand]
    private void ConnectEnergyWater()
    {
        if (_plantState is null)
            return;

        ConnectEnergyWaterReturnFromPlant();
        RefreshEntries();
        RefreshRuntimeWorkbench();
    }

    [RelayCommand]
    private void DisconnectEnergyWater()
    {
        if (_plantState is null)
            return;

        DisconnectEnergyWaterReturnFromPlant();
        RefreshEntries();
        RefreshRuntimeWorkbench();
    }

    /// <summary>
    /// InstalledModuleCount is set before the draft call. The draft task is discarded, so the
    /// command returns before the draft finishes.
    /// </summary>
    [RelayCommand]
    private void NewOneChillerDraft()
    {
        if (_plantState is null)
            return;

        InstalledModuleCount = 1;
        _ = ApplyEnergyRecipeDraftIfInstallationSelected("One chiller");
    }

    [RelayCommand]
    private void NewTwoChillerDrafts()
    {
        if (_plantState is null)
            return;

        InstalledModuleCount = 2;
        _ = ApplyEnergyRecipeDraftIfInstallationSelected("Two chillers");
    }

    [RelayCommand]
    private void ValidatePlant()
    {
        if (_plantState is null)
        {
            AppendOutput("Validation rejected: no active plant is loaded.");
            return;
        }

        ValidatePlantInstallation();
        RefreshEntries();
        RefreshRuntimeWorkbench();
    }

    /// <summary>
    /// CanActivatePlant gates the command, but the null check still runs. When
    /// TryGetControllerSelection fails, the handler returns without an output line of its own.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanActivatePlant))]
    private async void ActivatePlant()
    {
        if (_plantState is null)
        {
            AppendOutput("Activation rejected: no active plant is loaded.");
            return;
        }

        if (!TryGetControllerSelection(out var selection))
            return;

        await ActivatePlantAsync(selection.Profile, selection.Settings);
    }

    /// <summary>
    /// A refused manual output is recorded to CommandHistory with the controller's LastReason and
    /// source "operator". A successful one is recorded as an impact on the setpoint's target key.
    /// </summary>
    [RelayCommand]
    private void ApplyManual()
    {
        if (_plantState is null || _activeController is null)
        {
            AppendOutput("Manual intervention rejected: activate an installation first.");
            return;
        }

        if (!_activeController.TrySetManualOutput(
                ManualChannelName,
                ManualModuleName,
                ManualChannelNumber,
                ManualSetpointText,
                out var setpoint))
        {
            _ = CommandHistory.RecordAsync("manual output", "refused", _activeController.LastReason, source: "operator");
            AppendOutput(_activeController.LastReason);
            return;
        }

        // After TrySetManualOutput succeeds, ActiveSetpoint is asserted non-null here, while the
        // next line still reads it through "?.".
        AppendOutput($"Manual setpoint applied to {_activeController.ActiveSetpoint!.Name}: {setpoint:G6}.");
        _ = RecordImpactAsync("manual output", _activeController.ActiveSetpoint?.Target.Key);
    }

    [RelayCommand]
    private void ReleaseManual()
    {
        if (_activeController is null)
        {
            AppendOutput("Manual release rejected: no controller is active.");
            return;
        }

        // A successful release can still leave manual output active. switchoverReady decides which
        // message is shown and whether the impact record carries the target key or null.
        if (!_activeController.TryReleaseManualOutput(out var switchoverReady))
        {
            AppendOutput(_activeController.LastReason);
            return;
        }

        AppendOutput(switchoverReady
            ? "Switchover proof is fresh. Manual output released to controller."
            : "No switchover proof. Manual output remains active for safety.");
        _ = RecordImpactAsync(
            "manual release",
            switchoverReady ? _activeController.ActiveSetpoint?.Target.Key : null);
    }

    [RelayCommand]
    private void ApplyNativePilot()
    {
        // resynchronizePoints: true asks Commit to resynchronize points together with the result
        // of TryApplyNativePilot.
        Commit(TryApplyNativePilot(), resynchronizePoints: true);
    }

    [RelayCommand]
    private void ApplyNativeModules()
    {
        if (_plantState is null)
        {
            AppendOutput("Native module update rejected: activate an installation first.");
            return;
        }

        if (!NativeRecipeValidation.CanUpdateModuleToolOptions(_plantState, out var reason))
        {
            AppendOutput(reason);
            return;
        }

        if (!TryGetControllerSelection(out var selection))
            return;

        var equipment = BuildEquipmentConfigFromControls();
        // Take(1) means at most the first Chiller or Cooling tower entry sets
        // ChillerCoolingOptions. With no such entry, the existing options stay as they were.
        foreach (var item in equipment.Where(entry => entry.Category is "Chiller" or "Cooling tower").Take(1))
            ChillerCoolingOptions = item.Recipe;

        // The profile is built by chaining onto the selected profile: configured hardware, then
        // allocation, then the equipment config read from the controls.
        var profile = EnergyChillerControllerProfile.WithConfiguredHardware(
            selection.Profile,
            BuildNativeModuleHardwareFromControls())
            .WithAllocation(BuildNativeAllocationFromControls())
            .WithEquipmentConfig(BuildEquipmentConfigFromControls());
        // Recording the test, recalibrating learning and logging happen only after the controller
        // accepted the new profile. The first two tasks are started without being awaited.
        if (!TryUpdateController(profile, selection.Settings))
            return;

        _ = RecordCurrentTestAsync();
        _ = RecalibrateActiveLearningAsync();
        AppendOutput(
            $"[{NativeControllerName}] Module/Tool options updated: {profile.ModuleName}, {profile.ToolScope}.");
        RefreshEntries();
    }

    [RelayCommand]
    private void ApplyNativeSettings()
    {
        if (_plantState is null)
        {
            AppendOutput("Native settings update rejected: activate an installation first.");
            return;
        }

        // _settings and _model are replaced before TryUpdateController runs. If the update is
        // refused, the new settings stay stored even though the method returns early.
        var settings = BuildSettingsFromControls(_settings, out var changed);
        _settings = settings;
        _model = new BeckhoffModel(settings);
        if (_activeController is not null && !TryUpdateController(_activeController.Profile, settings))
            return;

        _ = RecordCurrentTestAsync();
        _ = RecalibrateActiveLearningAsync();
        // N0 prints the target rounded with group separators and no decimals; under en-US, 12345.6
        // appears as "12,346".
        AppendOutput(
            $"[{NativeControllerName}] Settings updated: target {settings.TargetBtuMscmd:N0} BTU/MSCMD, validation {(settings.ValidationEnabled ? "ON" : "OFF")}.");
        RefreshEntries();
    }

    [RelayCommand]
    private async void StartNativeChannel()
    {
        // The pilot is applied synchronously first, so the start that follows sees the committed
        // pilot.
        ApplyNativePilot();

        await StartSelectedOrConfiguredAsync();
    }

    [RelayCommand]
    private void StopNativeChannel()
    {
        Stop();
    }

    [RelayCommand]
    private void NewOperatingChiller()
    {
        if (_plantState is null)
            return;

        // First throws InvalidOperationException if no preset key contains "chiller-basic"
        // (case-insensitive). forceReset: true makes the preset replace the current plant state.
        EnergyMainWindow.ApplyOperatingPlantPreset(
            _plantState,
            EnergyMainWindow.OperatingPlantPresets.Select(preset => preset.Key).First(
                key => key.Contains("chiller-basic", StringComparison.OrdinalIgnoreCase)),
            forceReset: true);
        _ = ApplyEnergyRecipeDraftIfInstallationSelected("single-chiller VTX operating bench");
        AppendOutput("One-chiller operating plant loaded; adjacent module blocks remain unloaded until selected/started.");
        RefreshEntries();
        RefreshRuntimeWorkbench();
    }

    [RelayCommand]
    private void NewTwoOperatingChillers()
    {
        if (_plantState is null)
            return;

        // Same flow as NewOperatingChiller, but it picks the preset whose key contains
        // "chiller-frontier" and logs a two-chiller draft.
        EnergyMainWindow.ApplyOperatingPlantPreset(
            _plantState,
            EnergyMainWindow.OperatingPlantPresets.Select(preset => preset.Key).First(
                key => key.Contains("chiller-frontier", StringComparison.OrdinalIgnoreCase)),
            forceReset: true);
        _ = ApplyEnergyRecipeDraftIfInstallationSelected("two-chiller shared-plant bench");
        AppendOutput("Two-chiller operating plant loaded; shared plant capability is visible and adjacent blocks remain unloaded until selected/started.");
        RefreshEntries();
        RefreshRuntimeWorkbench();
    }

    [RelayCommand]
    private void ShowOperatingPlant()
    {
        ShowPlantUnitDetail(SelectedPlantUnitName);
    }

    [RelayCommand]
    private void ApplyLocalModuleDemand()
    {
        // ApplyNativeModules logs its own rejections. The workbench is refreshed whether or not it
        // succeeded.
        ApplyNativeModules();
        RefreshRuntimeWorkbench();
    }

    [RelayCommand(CanExecute = nameof(CanRunLocalPlant))]
    private async void RunLocalChiller()
    {
        if (_plantState is null)
            return;

        // ApplyLocalModuleDemand returns no result, so hardware configuration and start/resume
        // run, in that order, even when the module update was rejected.
        ApplyLocalModuleDemand();
        await ConfigureLocalHardwareAsync();
        await StartOrResumeOperatingChillerAsync();
        RefreshRuntimeWorkbench();
    }

    /// <summary>
    /// Exercises the loaded installation's own controller/allocator against the
    /// candidate hardware configuration without committing that configuration.
    /// This is how non-chiller installations prove their process before the
    /// operator writes/starts hardware.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRunControllerPlant))]
    private async void RunControllerChiller()
    {
        // Both a plant and an active controller definition are needed here, while
        // CanRunControllerPlant only decides whether the command is enabled.
        if (_plantState is null || _activeControllerDefinition is null)
            return;

        await RunControllerPreflightAsync();
        RefreshRuntimeWorkbench();
    }

    [RelayCommand]
    private void UnloadLocalChiller()
    {
        if (_plantState is null)
            return;

        // The stop task is not awaited, so the workbench is refreshed before the plant has
        // stopped. StopOperatingPlant below awaits the same task instead.
        _ = StopOperatingPlantAsync();
        RefreshRuntimeWorkbench();
    }

    [RelayCommand(CanExecute = nameof(CanStopPlant))]
    private async void StopOperatingPlant()
    {
        if (_plantState is null)
            return;

        await StopOperatingPlantAsync();
        RefreshRuntimeWorkbench();
    }

    [RelayCommand(CanExecute = nameof(CanConvertToParallelWater))]
    private void ConvertToParallelWater()
    {
        if (_plantState is null)
            return;

        // The plant is converted first. Pump settings are then pushed without waiting, so the
        // refreshes below can run before they finish.
        ConvertToParallelWater(_plantState);
        _ = ApplyPumpSettingsAsync();
        RefreshEntries();
        RefreshRuntimeWorkbench();
    }

    [RelayCommand]
    private void ApplyParallelBranchWeight()
    {
        if (_plantState is null)
            return;

        ApplyParallelBranchWeight(_plantState);
        _ = ApplyPumpSettingsAsync();
        RefreshEntries();
        RefreshRuntimeWorkbench();
    }

    [RelayCommand]
    private void ApplyParallelPressure()
    {
        if (_plantState is null)
            return;

        // Unlike branch weights, changing the parallel pressure does not re-apply pump settings.
        ApplyParallelPressure(_plantState);
        RefreshEntries();
        RefreshRuntimeWorkbench();
    }

    [RelayCommand]
    private void UseParallelWeights()
    {
        if (_plantState is null)
            return;

        UseParallelWeights(_plantState);
        _ = ApplyPumpSettingsAsync();
        RefreshEntries();
        RefreshRuntimeWorkbench();
    }

    [RelayCommand]
    private void AddSharedPumps()
    {
        if (_plantState is null)
            return;

        AddSharedPumps(_plantState);
        RefreshEntries();
        RefreshRuntimeWorkbench();
    }

    [RelayCommand]
    private async void ApplyPumpSettings()
    {
        await ApplyPumpSettingsAsync();
        RefreshEntries();
        RefreshRuntimeWorkbench();
    }

    [RelayCommand]
    private async void ApplyProofSettings()
    {
        await ApplyProofSettingsAsync();
        RefreshRuntimeWorkbench();
    }

    [RelayCommand]
    private async void ConnectPumpCommand()
    {
        if (_plantState is null || string.IsNullOrWhiteSpace(SelectedPlc))
        {
            AppendOutput("Pump command PLC assignment rejected: no active plant or selected PLC.");
            return;
        }

        // The order matters: the old pump command binding is dropped, the PLC is unloaded, the new
        // assignment is loaded, and only then is the selected PLC loaded again.
        DisconnectPumpCommandCore();
        // The default profile is reordered so the first MonitoredPumpCount pumps come first.
        var profile = EnergyChillerControllerProfile.WithSelectedPumpsFirst(
            EnergyChillerControllerProfile.Default,
            MonitoredPumpCount);
        await UnloadPlcAsync();
        LoadControllerAssignment(profile, LastLoadedOrderKey, SelectedPlc);
        await LoadSelectedPlcAsync();
        // Both controller references are cleared after the reload, so nothing built before the
        // reassignment stays referenced.
        _energyChillerController = null;
        _activeControllerDefinition = null;
        RefreshEntries();
        RefreshRuntimeWorkbench();
    }

    [RelayCommand]
    private void ConnectPumpFault()
    {
        if (_plantState is null || string.IsNullOrWhiteSpace(SelectedPlc))
        {
            AppendOutput("Pump fault PLC assignment rejected: no active plant or selected PLC.");
            return;
        }

        // Any seed channel keyed "motor.pump.fault" is removed before the plant is put into
        // Maintenance.
        _seedChannels.RemoveAll(channel => channel.Key == "motor.pump.fault");
        _plantState.Mode = EnergyInstallationMode.Maintenance;
        // The pump0 fault flag is the latched setting or Enabled[1]. Enabled must therefore hold
        // at least two elements, or indexing it throws.
        _plantState.AssetHealth.MarkFault("pump0", PumpFaultLatched || _plantState.Enabled[1]);
        // The plant is stepped once with an argument of 0 after the mode and fault changes, so it
        // steps with those changes already applied.
        _plantState.Step(0);
        RefreshEntries();
        RefreshRuntimeWorkbench();
    }

    [RelayCommand]
    private void DisconnectPumpFault()
    {
        // No plant check is made here. The core disconnect runs and the chiller controller is
        // cleared in every case.
        DisconnectPumpFaultCore();
        _energyChillerController = null;
        RefreshEntries();
        RefreshRuntimeWorkbench();
    }

    [RelayCommand]
    private async void CheckChannelResources()
    {
        await EvaluateMonitoredChannelResourcesAsync();
        RefreshRuntimeWorkbench();
    }

    [RelayCommand]
    private async void ShowRunTrends()
    {
        await EnsureRunTrendDataAsync();
        EnsureRunComparisonDataPruned();
        // The summary is taken before the modal MessageBox. Because Show blocks until the dialog
        // is closed, the output line is appended only after the operator dismisses it.
        var report = LastRunFingerprintAssessment?.Summary ?? "No run fingerprint assessment is available yet.";
        MessageBox.Show(BuildRunTrendReport(), "Run trends", MessageBoxButton.OK, MessageBoxImage.Information);
        AppendOutput($"Run report viewed. {report}");
        RefreshRuntimeWorkbench();
    }

    [RelayCommand]
    private void ClearTrendComparison()
    {
        ClearRunComparisonBaseline();
        AppendOutput("Run comparison baseline cleared.");
        RefreshRuntimeWorkbench();
    }

    [RelayCommand]
    private void ExportRunEvidence()
    {
        // The export task is started and discarded; nothing here observes whether the export
        // completes or fails.
        _ = ExportRunEvidenceAsync();
    }

    [RelayCommand]
    private void NewOneWaterModule()
    {
        if (_plantState is null)
            return;

        // The settings are built from the controls only to read the PLC IP and port; _settings is
        // not updated.
        var settings = BuildSettingsFromControls(_settings, out _);
        // Range(0, 21) yields exports si:0:0 through si:0:20, and Range(0, 16) yields inputs
        // so:0:0 through so:0:15.
        WaterExports = string.Join(",", Enumerable.Range(0, 21).Select(address => $"si:0:{address}"));
        WaterInputs = string.Join(",", Enumerable.Range(0, 16).Select(address => $"so:0:{address}"));
        WaterChannels = SignalPlantModel.WaterModuleController.BeckhoffWordChannels(
            settings.PlcIp,
            settings.PortText);
        AppendOutput("One MSW-01 water module configured for the shared plant.");
        RefreshEntries();
        _ = RecordImpactAsync("water module configured");
    }

    [RelayCommand]
    private void NewTwoWaterModules()
    {
        if (_plantState is null)
            return;

        var settings = BuildSettingsFromControls(_settings, out _);
        WaterExports = string.Join(",", Enumerable.Range(0, 21).Select(address => $"si:0:{address}"));
        WaterInputs = string.Join(",", Enumerable.Range(0, 16).Select(address => $"so:0:{address}"));
        // Range(21, 21) adds si:21:21 through si:21:41 after the first 21 exports, and Range(16,
        // 16) adds so:16:16 through so:16:31. Each module's block therefore starts where the
        // previous one ends.
        WaterExports += "," + string.Join(
            ",",
            Enumerable.Range(21, 21).Select(address => $"si:21:{address}"));
        WaterInputs += "," + string.Join(
            ",",
            Enumerable.Range(16, 16).Select(address => $"so:16:{address}"));
        // The second call passes the second module's process image addresses, and the two channel
        // lists are joined with commas.
        WaterChannels = string.Join(
            ",",
            SignalPlantModel.WaterModuleController.BeckhoffWordChannels(settings.PlcIp, settings.PortText),
            SignalPlantModel.WaterModuleController.BeckhoffWordChannels(
                settings.PlcIp,
                settings.PortText,
                WaterModuleProcessImage.SecondInputAddress,
                WaterModuleProcessImage.SecondOutputAddress));
        AppendOutput("Two MSW-01 water module bindings configured for chiller 1 and chiller 2.");
        RefreshEntries();
        RefreshRuntimeWorkbench();
        _ = RecordImpactAsync("water module configured");
    }

    [RelayCommand]
    private void AddWaterModule()
    {
        AddWaterModuleIfAvailable();
        // This line is logged whether or not AddWaterModuleIfAvailable added a module.
        AppendOutput("Additional water modules remain indexed instead of allocated to process actuators.");
    }

    [RelayCommand]
    private async void ConnectWater()
    {
        // The workbench refresh waits until the water connection task has finished.
        await ConnectWaterAsync();
        RefreshRuntimeWorkbench();
    }

}
