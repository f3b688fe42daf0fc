/*
 * Holds the view model's static lookup tables and a few small helpers. A reflection map lets
 * presentation fields be found by name, a table links alert IDs to the live value and label of the
 * point they concern, an alias table lists alternate point names, and two per-mode maps give
 * register tooltip text. The tooltip maps are built by BuildRegisterTooltipMap from a point
 * catalog plus tuples of key, address and label. RegisterTooltipDictionary wraps such a map so a
 * lookup for any key yields text. The remaining helpers choose threshold limits, decide which
 * points count as outside the regime, and read or restore the cooling solenoid count.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;
using TelteRex.Services;
using TelteRex.Views;
using PidLab.Core;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace TelteRex.ViewModels;

public partial class CompressorInstanceViewModel : ObservableObject, IDisposable, ICompressorPopupStateHost
{
    /// <summary>
    /// Reflects over non-public instance fields, drops readonly ones (IsInitOnly) and keeps those
    /// whose names start with an underscore. Each is keyed by its name without the underscore,
    /// matched case-insensitively, so a field named "_suctionPressure" is found under
    /// "SuctionPressure". Two such fields whose stripped names differ only by case would make
    /// ToDictionary throw while the type initializes.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, FieldInfo> PresentationFields = typeof ( CompressorInstanceViewModel )
        .GetFields ( BindingFlags.Instance | BindingFlags.NonPublic )
        .Where ( f => !f.IsInitOnly && f.Name.StartsWith ( '_' ) )
        .ToDictionary ( f => f.Name [ 1.. ], f => f, StringComparer.OrdinalIgnoreCase );

    /// <summary>
    /// Keyed by alert ID with case-sensitive ordinal matching. Many points have both an alarm-style
    /// ID and a fault-bit ID, such as CCAlarm_SuctionPressureLow and FaultWord1_Bit2, and both
    /// resolve to the same point key, label and accessor. The point key is a literal where no
    /// property of that name is referenced here ("MotorTemperature", "PressureRatio",
    /// "BearingTemperature"). The DC/DC entry reuses the InverterTemperature key and accessor under
    /// its own label.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, LimitSummaryPointBinding> LimitSummaryPointBindings = new Dictionary<string, LimitSummaryPointBinding> ( StringComparer.Ordinal )
    {
        ["CCAlarm_InverterTemperatureHigh"] = Temp ( nameof ( InverterTemperature ), "Inverter Temperature", data => data.InverterTemperature ),
        ["FaultWord1_Bit0"] = Temp ( nameof ( InverterTemperature ), "Inverter Temperature", data => data.InverterTemperature ),
        ["FaultWord1_Bit1"] = Temp ( nameof ( DischargeTemperature ), "Discharge Temperature", data => data.DischargeTemperature ),
        ["CCAlarm_SuctionPressureLow"] = Pressure ( nameof ( SuctionPressure ), "Suction Pressure", data => data.SuctionPressure ),
        ["FaultWord1_Bit2"] = Pressure ( nameof ( SuctionPressure ), "Suction Pressure", data => data.SuctionPressure ),
        ["CCAlarm_DischargePressureHigh"] = Pressure ( nameof ( DischargePressure ), "Discharge Pressure", data => data.DischargePressure ),
        ["FaultWord1_Bit3"] = Pressure ( nameof ( DischargePressure ), "Discharge Pressure", data => data.DischargePressure ),
        ["CCAlarm_ThreePhaseOvercurrent"] = Current ( nameof ( ActualCurrent ), "Input Current", data => data.MotorCurrent ),
        ["FaultWord1_Bit4"] = Current ( nameof ( ActualCurrent ), "Input Current", data => data.MotorCurrent ),
        ["CCAlarm_CavityTemperatureHigh"] = Temp ( nameof ( CavityTemperature ), "Cavity Temperature", data => data.CavityTemperature ),
        ["FaultWord1_Bit5"] = Temp ( nameof ( CavityTemperature ), "Cavity Temperature", data => data.CavityTemperature ),
        ["CCAlarm_PressureRatioHigh"] = Ratio ( "PressureRatio", "Pressure Ratio", CalculatePressureRatio ),
        ["FaultWord1_Bit7"] = Ratio ( "PressureRatio", "Pressure Ratio", CalculatePressureRatio ),
        ["CCAlarm_ScrTemperatureHigh"] = Temp ( nameof ( ScrTemperature ), "SCR Temperature", data => data.ScrTemperature ),
        ["FaultWord1_Bit10"] = Temp ( nameof ( ScrTemperature ), "SCR Temperature", data => data.ScrTemperature ),
        ["FaultWord1_Bit13"] = Superheat ( nameof ( SuctionSuperheat ), "Suction Superheat", data => data.SuctionSuperheat ),
        ["VTWarning1_WindingTemperature"] = Temp ( "MotorTemperature", "Motor Winding Temperature", data => data.MotorTemperature ),
        ["VtTFault1_Bit0"] = Temp ( "MotorTemperature", "Motor Winding Temperature", data => data.MotorTemperature ),
        ["VTWarning1_InputCurrent"] = Current ( nameof ( ActualCurrent ), "Input Current", data => data.MotorCurrent ),
        ["VtTFault1_Bit1"] = Current ( nameof ( ActualCurrent ), "Input Current", data => data.MotorCurrent ),
        ["VtTFault1_Bit2"] = Pressure ( nameof ( SuctionPressure ), "Suction Pressure", data => data.SuctionPressure ),
        ["VTWarning1_DischargePressure"] = Pressure ( nameof ( DischargePressure ), "Discharge Pressure", data => data.DischargePressure ),
        ["VtTFault1_Bit3"] = Pressure ( nameof ( DischargePressure ), "Discharge Pressure", data => data.DischargePressure ),
        ["VtTFault1_Bit4"] = Temp ( nameof ( DischargeTemperature ), "Discharge Temperature", data => data.DischargeTemperature ),
        ["VtTFault1_Bit5"] = Superheat ( nameof ( SuctionSuperheat ), "Suction Superheat", data => data.SuctionSuperheat ),
        ["VTWarning1_MaxPressureRatio"] = Ratio ( "PressureRatio", "Pressure Ratio", CalculatePressureRatio ),
        ["VtTFault2_Bit14"] = Ratio ( "PressureRatio", "Pressure Ratio", CalculatePressureRatio ),
        ["VTWarning1_DCDCTemperature"] = Temp ( nameof ( InverterTemperature ), "DC/DC Temperature", data => data.InverterTemperature ),
        ["VTWarning3_LowDischargeSuperHeat"] = Superheat ( nameof ( DischargeSuperheat ), "Discharge Superheat", data => data.DischargeSuperheat ),
        ["VtTFault3_Bit1"] = Superheat ( nameof ( DischargeSuperheat ), "Discharge Superheat", data => data.DischargeSuperheat ),
        ["VtBearingFault_Bit0"] = Temp ( "BearingTemperature", "Bearing Temperature", data => data.BearingTemperature )
    };

    /// <summary>
    /// Case-insensitive map from a point key to the names accepted for it. Every list contains the
    /// key itself, and some add alternates: the motor temperature key also accepts both winding
    /// temperature names, and the ActualPower list places "ActualPowerKW" before "ActualPower".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> SystemPointTrainingAliases = new Dictionary<string, string[]> ( StringComparer.OrdinalIgnoreCase )
    {
        [nameof ( SuctionPressure )] = [ nameof ( SuctionPressure ) ],
        [nameof ( DischargePressure )] = [ nameof ( DischargePressure ) ],
        [nameof ( DischargeTemperature )] = [ nameof ( DischargeTemperature ) ],
        [nameof ( InverterTemperature )] = [ nameof ( InverterTemperature ) ],
        [nameof ( CavityTemperature )] = [ nameof ( CavityTemperature ) ],
        ["MotorTemperature"] = [ "MotorTemperature", nameof ( WindingTemperature1 ), nameof ( WindingTemperature2 ) ],
        [nameof ( SuctionSuperheat )] = [ nameof ( SuctionSuperheat ), "SSH" ],
        [nameof ( DischargeSuperheat )] = [ nameof ( DischargeSuperheat ), "DSH" ],
        [nameof ( ActualPower )] = [ "ActualPowerKW", nameof ( ActualPower ) ]
    };

    /// <summary>
    /// Tooltip text for TT mode, seeded from a TTPointCatalog plus explicit entries. Every explicit
    /// address here goes through ToModbusAddress, and keys are either property names or literals
    /// such as "CCAlarms".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> TtRegisterTooltips = BuildRegisterTooltipMap ( new TTPointCatalog ( ),
        ( nameof ( CompressorStatus ), ToModbusAddress ( 28 ), "Compressor Status" ),
        ( "CCAlarms", ToModbusAddress ( 26 ), "Compressor Status Alarms" ),
        ( nameof ( SensorAlarms ), ToModbusAddress ( 289 ), "Compressor/Sensor Alarms" ),
        ( nameof ( FaultWord1 ), ToModbusAddress ( 25 ), "Compressor Status Faults Word 1" ),
        ( nameof ( BearingFaults ), ToModbusAddress ( 97 ), "Bearing Faults" ),
        ( nameof ( MotorFaults ), ToModbusAddress ( 105 ), "BMC Faults" ),
        ( nameof ( SensorFaults ), ToModbusAddress ( 287 ), "Compressor/Sensor Faults" ) );

    /// <summary>
    /// Tooltip text for VT mode. Warning and VFD warning registers are listed twice, under a
    /// literal key like "VTWarning1" and under the property name like VtTWarning1, with the same
    /// address and label, so either spelling finds the tooltip. Unlike the rest, the last two
    /// entries pass their addresses directly instead of through ToModbusAddress.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> VtRegisterTooltips = BuildRegisterTooltipMap ( new VTPointCatalog ( ),
        ( nameof ( Stepper1 ), ToModbusAddress ( 8433 ), "Staging Position" ),
        ( nameof ( AccessLevel ), ToModbusAddress ( 4800 ), "Access Code Entry" ),
        ( "WritePrivilege", ToModbusAddress ( 4829 ), "Write Privilege" ),
        ( "ConnectedTo", ToModbusAddress ( 4830 ), "Connected to" ),
        ( nameof ( CompressorStatus ), ToModbusAddress ( 3907 ), "Compressor Control Status" ),
        ( nameof ( VtCapacityStatus ), ToModbusAddress ( 3908 ), "Capacity Control Status" ),
        ( nameof ( VtTFault1 ), ToModbusAddress ( 6313 ), "VT Fault 1" ),
        ( nameof ( VtTFault2 ), ToModbusAddress ( 6314 ), "VT Fault 2" ),
        ( nameof ( VtTFault3 ), ToModbusAddress ( 6564 ), "VT Fault 3" ),
        ( "VTWarning1", ToModbusAddress ( 6315 ), "VT Warning 1" ),
        ( "VTWarning2", ToModbusAddress ( 6316 ), "VT Warning 2" ),
        ( "VTWarning3", ToModbusAddress ( 6565 ), "VT Warning 3" ),
        ( nameof ( VtTWarning1 ), ToModbusAddress ( 6315 ), "VT Warning 1" ),
        ( nameof ( VtTWarning2 ), ToModbusAddress ( 6316 ), "VT Warning 2" ),
        ( nameof ( VtTWarning3 ), ToModbusAddress ( 6565 ), "VT Warning 3" ),
        ( nameof ( VtVfdFault1Low ), ToModbusAddress ( 6430 ), "VT VFD Fault 1 Low" ),
        ( nameof ( VtVfdFault1High ), ToModbusAddress ( 6431 ), "VT VFD Fault 1 High" ),
        ( nameof ( VtVfdFault2Low ), ToModbusAddress ( 6432 ), "VT VFD Fault 2 Low" ),
        ( nameof ( VtVfdFault2High ), ToModbusAddress ( 6433 ), "VT VFD Fault 2 High" ),
        ( "VFDWarning1Low", ToModbusAddress ( 9073 ), "VT VFD Warning 1 Low" ),
        ( "VFDWarning1High", ToModbusAddress ( 9074 ), "VT VFD Warning 1 High" ),
        ( "VFDWarning2Low", ToModbusAddress ( 9075 ), "VT VFD Warning 2 Low" ),
        ( "VFDWarning2High", ToModbusAddress ( 9076 ), "VT VFD Warning 2 High" ),
        ( nameof ( VtVfdWarning1Low ), ToModbusAddress ( 9073 ), "VT VFD Warning 1 Low" ),
        ( nameof ( VtVfdWarning1High ), ToModbusAddress ( 9074 ), "VT VFD Warning 1 High" ),
        ( nameof ( VtVfdWarning2Low ), ToModbusAddress ( 9075 ), "VT VFD Warning 2 Low" ),
        ( nameof ( VtVfdWarning2High ), ToModbusAddress ( 9076 ), "VT VFD Warning 2 High" ),
        ( nameof ( VtBearingFault ), ToModbusAddress ( 6299 ), "VT Bearing Fault" ),
        ( nameof ( SuctionSatTemperature ), 43944, "Suction Saturated Temperature" ),
        ( nameof ( DischargeSatTemperature ), 43946, "Discharge Saturated Temperature" ) );

    /// <summary>
    /// Decides by RuntimeId whether a point is treated as outside the regime.
    /// </summary>
    private bool IsCompressorOutsideRegime ( CompressorPointDefinition point )
    {
        // Suction and discharge pressure, discharge temperature and actual current always qualify.
        // Inverter and cavity temperature qualify only in TT mode, so InverterTemperature gives
        // false when IsTtMode is false. Any other ID gives false.
        return point.RuntimeId switch
        {
            nameof ( SuctionPressure ) or nameof ( DischargePressure ) or nameof ( DischargeTemperature ) or nameof ( ActualCurrent )
                => true,
            nameof ( InverterTemperature ) or nameof ( CavityTemperature )
                => IsTtMode,
            _ => false
        };
    }

    /// <summary>
    /// Pairs a threshold with its current limit so callers get both in one tuple.
    /// </summary>
    private (CompressorPointThresholdDefinition Threshold, double? Limit) PairThresholdWithLimit ( CompressorPointThresholdDefinition threshold )
    {
        // Only the Alarm kind reads the alarm limit, and every other kind falls through to the
        // fault limit. The limit is nullable, so a threshold can come back with no limit value.
        return ( threshold, threshold.Kind == CompressorPointThresholdKind.Alarm ? GetAlarmLimit ( threshold.AlertId ) : GetFaultLimit ( threshold.AlertId ) );
    }

    /// <summary>
    /// Getter half of a get/restore pair for the cooling solenoid count, exposed as a double.
    /// </summary>
    private double GetCoolingSolenoidsValue ( )
    {
        return CoolingSolenoids;
    }

    /// <summary>
    /// Restore half of the pair, turning a double back into the integer count.
    /// </summary>
    private void RestoreCoolingSolenoidsValue ( double restored )
    {
        // Rounds half away from zero before the cast, so 2.5 becomes 3 and -2.5 becomes -3 rather
        // than rounding to even.
        CoolingSolenoids = ( int )Math.Round ( restored, MidpointRounding.AwayFromZero );
    }

    /// <summary>
    /// Inclusive-looking minimum and maximum bounds for a system point, stored as doubles.
    /// </summary>
    private readonly record struct SystemPointRange ( double Minimum, double Maximum );

    /// <summary>
    /// One row of the limit summary table: the point key and label, how the value is classed, and a
    /// function that reads the current value from CompressorSystemData.
    /// </summary>
    private readonly record struct LimitSummaryPointBinding ( string PointKey, string PointName, LimitSummaryValueKind ValueKind, Func<CompressorSystemData, double> CurrentValueAccessor );

    /// <summary>
    /// Read-only wrapper that changes only how missing keys behave and forwards all other members
    /// to the wrapped map.
    /// </summary>
    private sealed class RegisterTooltipDictionary ( IReadOnlyDictionary<string, string> values ) : IReadOnlyDictionary<string, string>
    {
        /// <summary>
        /// A missing key never throws; it yields fallback text instead, so "Foo" gives "Foo: no
        /// register tooltip available".
        /// </summary>
        public string this [ string key ] => values.TryGetValue ( key, out string? value ) ? value : key + ": no register tooltip available";
        /// <summary>
        /// Keys, Values, Count and enumeration cover only stored entries, so fallback text never
        /// shows up in them.
        /// </summary>
        public IEnumerable<string> Keys => values.Keys;
        public IEnumerable<string> Values => values.Values;
        public int Count => values.Count;
        /// <summary>
        /// ContainsKey stays false for keys that would get fallback text, even though the indexer
        /// answers for them.
        /// </summary>
        public bool ContainsKey ( string key ) => values.ContainsKey ( key );
        public IEnumerator<KeyValuePair<string, string>> GetEnumerator ( ) => values.GetEnumerator ( );

        public bool TryGetValue ( string key, out string value )
        {
            // Found keys return the stored text and true.
            if ( values.TryGetValue ( key, out value! ) ) return true;

            // On a miss, value is still filled with the fallback text but the method returns
            // false, so a caller that ignores the result still has a message to show.
            value = this [ key ];
            return false;
        }

        /// <summary>
        /// The non-generic enumerator delegates to the generic one, so both enumerate the same
        /// entries.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator ( ) => GetEnumerator ( );
    }

    private readonly partial record struct AutoReturnTransitionProfile ( double MinimumValue, double MaximumValue, double FullRangeSeconds, double MinimumDurationSeconds, double MinimumDistanceToAnimate, double SnapThreshold, double MinimumStep );
}
