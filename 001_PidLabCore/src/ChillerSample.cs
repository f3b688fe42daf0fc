/*
 * Carries one immutable snapshot of controller and plant values as a positional record, with
 * value-based equality generated from its properties.
 */
namespace PidLab.Core;
/// <summary>
/// Parameters from TestPhase onward have defaults, so callers may omit them. Equality compares the
/// Compressors array by reference, so two samples holding separate but identical arrays are not
/// equal.
/// </summary>
public sealed record ChillerSample(double Time,bool Scan,double Temperature,double Measured,double Setpoint,double LoadKw,double PowerLimitKw,bool Manual,double ManualCommand,double Requested,double Selected,double CoolingKw,double PowerKw,double AllowedKw,double P,double I,double D,double Bias,double PullDown,ChillerConstraint Constraint,CompressorReading[] Compressors,ChillerTestPhase TestPhase=ChillerTestPhase.Manual,double CampusLoadPercent=0,ChillerStagingReading? Staging=null,string? ControllerState=null,double? ControllerRawRequest=null,string? ControllerHoldReason=null,double DemandLimitRemainingSeconds=0,double? LegacySlopeCelsiusPerMinute=null,double? LegacyHandIncrement=null,double? DemandLimitPercent=null,KiltechDemandEventMode? DemandEventMode=null);
