/*
 * These partial methods are the CommunityToolkit change hooks that run after the view model's
 * observable properties are set. Each one resets paging or pinned and hover times where needed,
 * raises change notifications for dependent computed properties, and re-runs either Refresh or
 * RefreshHistoryPresentation. The flags _settingViewport, _presentingHistory, _refreshing,
 * _followingContext and _refreshingModuleChoices keep property writes made by the view model
 * itself from setting off another refresh or another selection.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Services;
using PidLab.Core;

namespace TelteRex.ViewModels;

public sealed partial class HomeSystemOverviewViewModel : ObservableObject
{
    partial void OnSelectedCircuitChanged(int value)
    {
        // A different circuit has a different list, so paging restarts at the first page.
        _page = 0;
        // The selection is passed to the shared context only for a user change: not while
        // following the context, not during a refresh, and not while a loaded run is shown.
        if (!_followingContext && !_refreshing && _loadedRun is null)
        {
            if (_integration.PlantComposition?.IsAssemblyActive != true)
            {
                // A circuit of 3 selects "circuit-3"; 0 or a negative value selects "plant".
                _context?.SelectForOverview(value > 0 ? $"circuit-{value}" : "plant", HasActivePlant);
            }
        }
        Refresh();
        OnPropertyChanged("SelectedCircuitOption");
    }

    partial void OnShowAllCompressorsChanged(bool value)
    {
        _page = 0;
        Refresh();
    }

    partial void OnSelectedTrendChanged(int value)
    {
        Refresh();
    }

    partial void OnSystemTrendZoomChanged(double value)
    {
        OnPropertyChanged("SystemTrendWindowText");
        Refresh();
    }

    partial void OnCardWidthChanged(double value)
    {
        // CardHeight depends on CardWidth, so bindings must be told it changed.
        OnPropertyChanged("CardHeight");
    }

    partial void OnSelectedEventDetailChanged(string? value)
    {
        OnPropertyChanged("HasSelectedEvent");
    }

    partial void OnSelectedSavedRunChanged(OverviewSavedRun? value)
    {
        OnPropertyChanged("CanOpenSavedRun");
    }

    partial void OnFollowLiveChanged(bool value)
    {
        if (value)
        {
            // Going live drops the pinned and hover times so the view follows the newest data.
            _pinnedSeconds = null;
            _hoverSeconds = null;
        }
        // Skipped while the viewport is being set or the history is being presented, so these
        // writes do not start a nested refresh.
        if (!_settingViewport && !_presentingHistory)
        {
            RefreshHistoryPresentation();
        }
    }

    partial void OnShowEnteringWaterChanged(bool value)
    {
        RefreshHistoryPresentation();
    }

    partial void OnWaterTraceModeChanged(WaterTraceMode value)
    {
        RefreshHistoryPresentation();
    }

    partial void OnHistoryWindowChanged(int value)
    {
        // Writes made by SetViewportPosition land here too and must not move the viewport again.
        if (_settingViewport)
        {
            return;
        }
        // A pinned time stays centred: pinned at 300 with a 120-second window gives a start of
        // 240. Without a pin, the current position is kept.
        SetViewportPosition(_pinnedSeconds.HasValue ? _pinnedSeconds.Value - HistoryWindowSeconds / 2d : HistoryPosition);
        RefreshHistoryPresentation();
    }

    partial void OnHistoryPositionChanged(double value)
    {
        if (_settingViewport)
        {
            return;
        }
        // Scrolling by hand leaves live mode and drops the hover time.
        FollowLive = false;
        _hoverSeconds = null;
        SetViewportPosition(value);
        RefreshHistoryPresentation();
    }

    partial void OnIsHistoryBusyChanged(bool value)
    {
        // The busy flag feeds these command-availability properties.
        OnPropertyChanged("CanLoadHistory");
        OnPropertyChanged("CanSaveHistory");
        OnPropertyChanged("CanOpenSavedRun");
    }

    partial void OnHistoryMessageChanged(string? value)
    {
        OnPropertyChanged("HasHistoryMessage");
    }

    partial void OnIsTrendFocusChanged(bool value)
    {
        // Focusing the trend closes both panels, and leaving focus reopens them.
        IsOverviewDetailsOpen = IsCompressorGroupOpen = !value;
    }

    partial void OnIsHistoryBrowserOpenChanged(bool value)
    {
        if (value)
        {
            // Saved runs are reloaded only when the browser opens.
            RefreshSavedRuns();
        }
    }

    partial void OnOverviewModuleIdChanged(string? value)
    {
        if (_refreshingModuleChoices)
        {
            return;
        }
        PlantCompositionViewModel? plant = OperatingPlant;
        // The plant's module is set only for an id it knows. An unknown or null id still resets
        // the circuit.
        if (plant is not null && plant.MonitoringModules.Any(module => module.Id == value))
        {
            plant.MonitoringModuleId = value;
        }
        // Returning to circuit 0 runs OnSelectedCircuitChanged if the value actually changes.
        SelectedCircuit = 0;
        RefreshHistoryPresentation();
    }

    partial void OnSelectedLowerTrendChanged(int value)
    {
        OnPropertyChanged("IsLowerTrendOpen");
    }

    partial void OnShowPidEstimateChanged(bool value)
    {
        // Each estimate setting below re-runs RefreshHistoryPresentation in the same way.
        RefreshHistoryPresentation();
    }

    partial void OnEstimatePBandChanged(double value)
    {
        RefreshHistoryPresentation();
    }

    partial void OnEstimateIntegralBandChanged(double value)
    {
        RefreshHistoryPresentation();
    }

    partial void OnEstimateDerivativeBandChanged(double value)
    {
        RefreshHistoryPresentation();
    }

    partial void OnEstimateInputMultiplierChanged(double value)
    {
        RefreshHistoryPresentation();
    }

    partial void OnEstimateLoopSecondsChanged(double value)
    {
        RefreshHistoryPresentation();
    }

    partial void OnEstimateInitialIntegralChanged(double value)
    {
        RefreshHistoryPresentation();
    }

    partial void OnEstimateProportionalEnabledChanged(bool value)
    {
        RefreshHistoryPresentation();
    }

    partial void OnEstimateIntegralEnabledChanged(bool value)
    {
        RefreshHistoryPresentation();
    }

    partial void OnEstimateDerivativeEnabledChanged(bool value)
    {
        RefreshHistoryPresentation();
    }

    partial void OnEstimateForwardActingChanged(bool value)
    {
        RefreshHistoryPresentation();
    }

    partial void OnEstimateUseControllerMeasurementChanged(bool value)
    {
        RefreshHistoryPresentation();
    }

    partial void OnEstimateControllerCurveChanged(int value)
    {
        RefreshHistoryPresentation();
    }

    partial void OnEstimateTemperatureInputChanged(int value)
    {
        RefreshHistoryPresentation();
    }
}
