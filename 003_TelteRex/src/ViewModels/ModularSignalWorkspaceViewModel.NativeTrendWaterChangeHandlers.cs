/*
 * Reacts to the change hooks that the toolkit's generated property setters call, keeping the
 * editable text fields, status messages and workflow step in line with whatever is selected. Most
 * handlers copy values from the selected model into string properties, formatted with the current
 * culture, or hand off to a refresh or build helper. The channel handler looks up the draft
 * channel and its routes in the session by channel id. The trend handlers rebuild the chart only
 * while _refreshingTrends is false, so setting that flag lets several trend properties change
 * without a rebuild after each one.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class ModularSignalWorkspaceViewModel : ObservableObject
{
    partial void OnSelectedNativeChannelChanged(ModularChannelChoice? value)
    {
        // A null selection clears the address, port and route text; the serial fields and
        // temperature curve keep their earlier values.
        if (value is null)
        {
            NativeRoutes = "No channel is assigned to this module.";
            NativeAddress = string.Empty;
            NativePort = string.Empty;
            return;
        }
        // Single throws if no draft channel has this id, or if more than one does.
        var channel = Session.CaptureDraft().Program.Communication.Channels.Single(c => c.Id == value.Id);
        // Set before NativeTcp is read below, because the protocol handler raises change
        // notifications for NativeTcp and NativeRtu.
        NativeProtocol = channel.Protocol;
        // A channel without the nativeServer key leaves every settings field showing its earlier
        // value.
        if (channel.TransportSettings.ContainsKey("nativeServer"))
        {
            var native = ModularNativeChannelSettings.FromChannel(channel);
            // Only one transport's fields are refreshed, so the other transport's fields keep
            // stale text.
            if (NativeTcp)
            {
                NativeAddress = native.Address;
                NativePort = native.Port.ToString(System.Globalization.CultureInfo.CurrentCulture);
            }
            else
            {
                NativeComPort = native.ComPort;
                NativeBaud = native.Baud.ToString(System.Globalization.CultureInfo.CurrentCulture);
                NativeParity = native.Parity;
                NativeStopBits = native.StopBits;
            }
            NativeTemperatureCurve = native.TemperatureCurve;
        }
        // With no matching routes, string.Join returns an empty string; two routes give two lines,
        // such as "Unit 3 · path".
        var routes = Session.DraftEquipment().Routes.Where(r => r.ChannelId == value.Id).ToArray();
        NativeRoutes = string.Join(Environment.NewLine, routes.Select(r => $"Unit {r.UnitId} · {r.TargetPath}"));
    }

    partial void OnNativeProtocolChanged(TelteRex.Models.ProtocolKind value)
    {
        OnPropertyChanged(nameof(NativeTcp));
        OnPropertyChanged(nameof(NativeRtu));
    }

    partial void OnSelectedLocalModuleChanged(ModularOperatingModule? value)
    {
        // This runs only while a generation is active; First throws if that generation has no
        // snapshot for the module.
        if (value is not null && Session.ActiveGeneration is Guid generation)
            LocalModuleDemand = Session.CompressorSnapshots(generation).First(c => c.ModuleId == value.Id).Command.DemandPercent;
    }

    partial void OnSelectedParallelManifoldChanged(ModularParallelWaterDefinition? value) => RefreshParallelSelection();

    partial void OnSelectedParallelBranchChanged(ModularParallelBranchChoice? value)
    {
        ParallelBranchWeight = value?.Weight.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? "";
    }

    partial void OnSelectedWorkspaceTabChanged(int value)
    {
        // A negative index leaves WorkflowStep unchanged.
        if (value < 0) return;
        // For example, tab 17 gives step 3, tab 18 gives step 6, and any unlisted index, such as 1
        // or 3, falls through to step 5.
        WorkflowStep = value switch
        {
            0 or 19 => 1,
            2 or 7 or 8 or 10 => 2,
            17 => 3,
            6 or 11 or 12 or 13 or 14 or 15 or 16 => 4,
            18 => 6,
            _ => 5
        };
    }

    partial void OnSelectedPumpChanged(ModularPumpDefinition? value) => RefreshPumpSelection();

    partial void OnSelectedFlowProofChanged(ModularFlowProofDefinition? value)
    {
        ProofMinimumFlow = value?.MinimumFlow.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? "";
        ProofDelaySeconds = value?.DelaySeconds.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? "";
    }

    partial void OnSelectedTrendUnitChanged(string? value)
    {
        // Skipped during a bulk trend refresh, so the choice lists are not rebuilt again from
        // inside that refresh.
        if (_refreshingTrends) return;
        // The choices are refreshed first, so BuildTrend runs against the updated lists.
        RefreshTrendChoices();
        BuildTrend();
    }

    partial void OnPrimaryTrendChanged(ModularRunSignal? value)
    {
        if (!_refreshingTrends) BuildTrend();
    }

    partial void OnComparisonTrendChanged(ModularRunSignal? value)
    {
        if (!_refreshingTrends) BuildTrend();
    }

    partial void OnTrendWindowSecondsChanged(int value)
    {
        if (!_refreshingTrends) BuildTrend();
    }

    partial void OnFollowRunChanged(bool value)
    {
        // Only switching follow on triggers a refresh; switching it off changes nothing.
        if (value && !_refreshingTrends) RefreshRunEvidence();
    }

    partial void OnTrendEndSecondsChanged(double value)
    {
        if (!_refreshingTrends) BuildTrend();
    }

    /// <summary>
    /// Moving the cursor updates the readout alone, with no rebuild and no guard flag.
    /// </summary>
    partial void OnTrendCursorSecondsChanged(double value) => RefreshTrendReadout();

    partial void OnSelectedWaterSourceChanged(ModularWaterChoice? value) => RefreshWaterTargets();

    partial void OnSelectedWaterRouteChanged(ModularWaterRoute? value) => SelectWaterRoute();

    partial void OnSelectedWaterFixtureChanged(ModularWaterFixture? value)
    {
        WaterFixtureValue = value?.Value.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
    }

    partial void OnSelectedWaterInventoryChanged(ModularWaterInventoryDefinition? value)
    {
        // For a disabled segment both fields are emptied even though the model still holds values.
        WaterMassKg = value?.Enabled == true ? value.WaterMassKg.ToString(System.Globalization.CultureInfo.CurrentCulture) : "";
        WaterInitialTemperature = value?.Enabled == true ? value.InitialTemperatureC.ToString(System.Globalization.CultureInfo.CurrentCulture) : "";
        WaterStorageStatus = value is null
            ? "Choose a water segment."
            : value.Enabled
                ? "Draft: stored water enabled. Activation resets to the configured initial temperature."
                : "Draft: instantaneous water stream. Enter the filled water mass and initial temperature to enable storage for this segment.";
    }

    partial void OnSelectedWaterLoopChanged(ModularWaterLoopDefinition? value)
    {
        BasinWaterMass = value?.WaterMassKg.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? "";
        BasinInitialTemperature = value?.InitialTemperatureC.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? "";
    }

    partial void OnSelectedWaterValveChanged(ModularWaterValveDefinition? value) => RefreshValveSelection();

    partial void OnWorkflowStepChanged(int value)
    {
        OnPropertyChanged(nameof(WorkflowTitle));
        OnPropertyChanged(nameof(WorkflowHint));
        // Re-queries CanExecute so the previous and next buttons enable or disable for the new
        // step.
        PreviousWorkflowCommand.NotifyCanExecuteChanged();
        NextWorkflowCommand.NotifyCanExecuteChanged();
    }
}
