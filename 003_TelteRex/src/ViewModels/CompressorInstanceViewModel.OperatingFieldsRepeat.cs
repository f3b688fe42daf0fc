/*
 * Holds the live operating values of a compressor instance: staging valve data, control mode and
 * state, speed limits, vane positions, suction and discharge readings, electrical values, motor
 * temperatures, unit flags and terminal access values. Each field carries [ObservableProperty], so
 * the CommunityToolkit.Mvvm source generator adds a matching public property with a capitalized
 * name. That property raises property-change notifications only when the assigned value differs
 * from the current one. The class must stay partial so the generated code can merge into it.
 * Nothing here computes or validates the values; they are only stored and announced.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;
using PidLab.Core;

namespace TelteRex.ViewModels {
    public partial class CompressorInstanceViewModel: ObservableObject, IDisposable, ICompressorPopupStateHost {
        /// <summary>
        /// Code should set values through the generated properties, such as StagingTarget. Writing
        /// the field directly skips the change notification, so bound views would not refresh.
        /// </summary>
        [ObservableProperty]
        private double stagingTarget;

        [ObservableProperty]
        private double stagingPosition;

        [ObservableProperty]
        private double stagingMaxSteps;

        [ObservableProperty]
        private double stagingOpenSpeed;

        [ObservableProperty]
        private double stagingCloseSpeed;

        [ObservableProperty]
        private ControlModeType controlMode;

        [ObservableProperty]
        private SystemStateType systemState;

        [ObservableProperty]
        private string currentStateName;

        [ObservableProperty]
        private double chokeSpeed;

        [ObservableProperty]
        private double surgeSpeed;

        [ObservableProperty]
        private double igvPosition;

        [ObservableProperty]
        private double ifvPosition;

        [ObservableProperty]
        private double suctionPressure;

        [ObservableProperty]
        private double suctionTemperature;

        [ObservableProperty]
        private double suctionSatTemperature;

        [ObservableProperty]
        private double suctionSuperheat;

        [ObservableProperty]
        private double dischargePressure;

        [ObservableProperty]
        private double dischargeTemperature;

        [ObservableProperty]
        private double dischargeSatTemperature;

        [ObservableProperty]
        private double dischargeSuperheat;

        [ObservableProperty]
        private double mainsVoltage;

        [ObservableProperty]
        private double inverterTemperature;

        [ObservableProperty]
        private double scrTemperature;

        [ObservableProperty]
        private double actualPower;

        [ObservableProperty]
        private double actualCurrent;

        [ObservableProperty]
        private double requestedPower;

        [ObservableProperty]
        private double cavityTemperature;

        [ObservableProperty]
        private int coolingSolenoids;

        [ObservableProperty]
        private double windingTemperature1;

        [ObservableProperty]
        private double windingTemperature2;

        /// <summary>
        /// The display unit and the Modbus unit are kept as two separate flags, so they can differ.
        /// </summary>
        [ObservableProperty]
        private bool isMetricUnit;

        [ObservableProperty]
        private bool isModbusMetricUnit;

        [ObservableProperty]
        private int vtWritePrivilege;

        [ObservableProperty]
        private int vtConnectedTo;


        [ObservableProperty]
        private double liqTemperature;

        [ObservableProperty]
        private double sparePressure;
    }

}
