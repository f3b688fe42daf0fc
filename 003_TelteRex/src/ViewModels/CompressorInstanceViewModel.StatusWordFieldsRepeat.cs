/*
 * Declares the bindable state for one compressor instance as generated observable properties:
 * three temperatures as doubles, a set of raw 16-bit status, fault, alarm and warning words, and
 * nine popup panel open flags. The CommunityToolkit source generator turns each private field into
 * a public property with the leading underscore dropped and the first letter capitalised, such as
 * SpareTemperature from _spareTemperature. That is why the class must stay partial. The generated
 * setter raises PropertyChanged only when the new value differs from the stored one.
 */
using System;
using System.Windows; 
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Services; 
using TelteRex.Models;  
using SerialPorts;              
using System.Windows.Threading; 

namespace TelteRex.ViewModels;
public partial class CompressorInstanceViewModel : ObservableObject, IDisposable, TelteRex.Services.ICompressorPopupStateHost

{
/// <summary>
/// Temperatures are held as doubles, so the generated properties accept fractional readings.
/// </summary>
[ObservableProperty]
        private double _spareTemperature;

        [ObservableProperty]
        private double _entryTemperature;

        [ObservableProperty]
        private double _leaveTemperature;

        /// <summary>
        /// Status words are kept as unsigned 16-bit values, each 0 to 65535, with individual bit
        /// flags left for consumers to interpret.
        /// </summary>
        [ObservableProperty]
        private ushort _faultWord1;

        [ObservableProperty]
        private ushort _bearingFaults;

        [ObservableProperty]
        private ushort _motorFaults;

        [ObservableProperty]
        private ushort _sensorFaults;

        [ObservableProperty]
        private ushort _ccAlarms;

        [ObservableProperty]
        private ushort _sensorAlarms;

        [ObservableProperty]
        private ushort _compressorStatus;

        [ObservableProperty]
        private ushort _vtCapacityStatus;

        [ObservableProperty]
        private ushort _vtTFault1;

        [ObservableProperty]
        private ushort _vtTFault2;

        [ObservableProperty]
        private ushort _vtTFault3;

        [ObservableProperty]
        private ushort _vtTWarning1;

        [ObservableProperty]
        private ushort _vtTWarning2;

        [ObservableProperty]
        private ushort _vtTWarning3;

        /// <summary>
        /// Each Low/High pair is stored as two separate properties that notify independently, so
        /// anything combining them must read both.
        /// </summary>
        [ObservableProperty]
        private ushort _vtVfdFault1Low;

        [ObservableProperty]
        private ushort _vtVfdFault1High;

        [ObservableProperty]
        private ushort _vtVfdFault2Low;

        [ObservableProperty]
        private ushort _vtVfdFault2High;

        [ObservableProperty]
        private ushort _vtVfdWarning1Low;

        [ObservableProperty]
        private ushort _vtVfdWarning1High;

        [ObservableProperty]
        private ushort _vtVfdWarning2Low;

        [ObservableProperty]
        private ushort _vtVfdWarning2High;

        [ObservableProperty]
        private ushort _vtBearingFault;

        // Popup visibility flags
        [ObservableProperty]
        private bool _isFaultPanelOpen;

        /// <summary>
        /// Each panel flag is an independent bool, so nothing in these fields stops several panels
        /// from being open at once.
        /// </summary>
        [ObservableProperty]
        private bool _isBearingPanelOpen;

        [ObservableProperty]
        private bool _isMotorPanelOpen;

        [ObservableProperty]
        private bool _isSensorPanelOpen;

        [ObservableProperty]
        private bool _isCcAlarmsPanelOpen;

        [ObservableProperty]
        private bool _isSensorAlarmsPanelOpen;

        [ObservableProperty]
        private bool _isCompressorStatusPanelOpen;

        [ObservableProperty]
        private bool _isVtControlStatusPanelOpen;

        [ObservableProperty]
        private bool _isVtCapacityStatusPanelOpen;
}
