/*
 * Holds this compressor view model's panel-open flags and override flags as private bool fields.
 * The CommunityToolkit source generator turns each field into a public property, named by dropping
 * the underscore and capitalising the first letter. A generated setter raises PropertyChanged only
 * when the new value differs from the old one. No field has an initializer, so every flag starts
 * false.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using TelteRex.Services;
using TelteRex.Models;
using TelteRex.Utilities;

namespace TelteRex.ViewModels
{
    public partial class CompressorInstanceViewModel : ObservableObject, IDisposable, ICompressorPopupStateHost
    {
        /// <summary>
        /// Generated as IsVtTFault1PanelOpen; the VtT fault and warning panel flags each come in
        /// numbered variants 1 to 3.
        /// </summary>
        [ObservableProperty]
        private bool _isVtTFault1PanelOpen;

        [ObservableProperty]
        private bool _isVtTFault2PanelOpen;

        [ObservableProperty]
        private bool _isVtTFault3PanelOpen;

        [ObservableProperty]
        private bool _isVtTWarning1PanelOpen;

        [ObservableProperty]
        private bool _isVtTWarning2PanelOpen;

        [ObservableProperty]
        private bool _isVtTWarning3PanelOpen;

        /// <summary>
        /// The Vfd fault and warning flags are split into Low and High for each of the numbers 1
        /// and 2, giving eight separate flags.
        /// </summary>
        [ObservableProperty]
        private bool _isVtVfdFault1LowPanelOpen;

        [ObservableProperty]
        private bool _isVtVfdFault1HighPanelOpen;

        [ObservableProperty]
        private bool _isVtVfdFault2LowPanelOpen;

        [ObservableProperty]
        private bool _isVtVfdFault2HighPanelOpen;

        [ObservableProperty]
        private bool _isVtVfdWarning1LowPanelOpen;

        [ObservableProperty]
        private bool _isVtVfdWarning1HighPanelOpen;

        [ObservableProperty]
        private bool _isVtVfdWarning2LowPanelOpen;

        [ObservableProperty]
        private bool _isVtVfdWarning2HighPanelOpen;

        [ObservableProperty]
        private bool _isVtBearingFaultPanelOpen;

        /// <summary>
        /// Kept apart from the per-item panel flags above, so toggling it leaves each of them
        /// unchanged.
        /// </summary>
        [ObservableProperty]
        private bool _isFaultWarningLimitsPanelOpen;

        /// <summary>
        /// Card-level override flags. For each one the generator also declares partial OnChanging
        /// and OnChanged hooks that another part of the class can implement.
        /// </summary>
        [ObservableProperty]
        private bool _isSystemCardOverride;

        [ObservableProperty]
        private bool _isStatusesCardOverride;

        [ObservableProperty]
        private bool _isAlarmsCardOverride;

        [ObservableProperty]
        private bool _isFaultsCardOverride;

        /// <summary>
        /// Per-value override flags follow, one for each named reading from suction pressure
        /// through discharge superheat.
        /// </summary>
        [ObservableProperty]
        private bool _isSuctionPressureOverride;

        [ObservableProperty]
        private bool _isDischargePressureOverride;

        [ObservableProperty]
        private bool _isSuctionTemperatureOverride;

        [ObservableProperty]
        private bool _isDischargeTemperatureOverride;

        [ObservableProperty]
        private bool _isSparePressureOverride;

        [ObservableProperty]
        private bool _isMotorCurrentOverride;

        [ObservableProperty]
        private bool _isMotorTemperatureOverride;

        [ObservableProperty]
        private bool _isInverterTemperatureOverride;

        [ObservableProperty]
        private bool _isActualPowerOverride;

        [ObservableProperty]
        private bool _isRequestedPowerOverride;

        [ObservableProperty]
        private bool _isMainsVoltageOverride;

        [ObservableProperty]
        private bool _isSuctionSuperheatOverride;

        [ObservableProperty]
        private bool _isDischargeSuperheatOverride;

    }
}
