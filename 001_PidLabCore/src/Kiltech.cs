/*
 * Turns a validated machine and load program into timed scheduled inputs, and scales cooling and
 * electrical output with environment temperature.
 */
using System;
namespace PidLab.Core;
public sealed record KiltechScheduledDemand(string Id,KiltechDemandEventMode Mode,double? Percent,double RemainingSeconds);
/// <summary>
/// Load percentages become applied kW through AppliedLoad, and the running flag turns false once
/// the phase is Complete.
/// </summary>
public sealed class LegacyChillerSchedule:IChillerInputSchedule{ readonly ChillerMachine machine; readonly ChillerLoadProgram program; public LegacyChillerSchedule(ChillerMachine machine,ChillerLoadProgram program){machine.Validate();program.Validate();this.machine=machine;this.program=program;} public double DurationSeconds=>program.Duration; public ChillerScheduledInput At(double seconds){var(phase,load)=program.At(seconds);return new ChillerScheduledInput(phase.ToString(),machine.AppliedLoad(load),phase!=ChillerTestPhase.Complete,null,null,null);}}
/// <summary>
/// Uses ambient temperature when air-cooled and condenser entering temperature otherwise, and that
/// value must be present. 5 K above reference at 2% per kelvin gives a factor of 1.10.
/// </summary>
internal sealed record ProjectSimulationModel(IChillerInputSchedule Schedule,double HeatCapacityKjPerKelvin,double[] ElectricalRatingsKw,double AuxiliaryPowerKw,bool AirCooled,PidLab.Core.Preview.PreviewThermalModel Environment){public (double Cooling,double Electrical) Factors(ChillerScheduledInput input){var t=(AirCooled?input.AmbientCelsius:input.CondenserEnteringCelsius)!.Value-Environment.ReferenceEnvironmentCelsius;return(1+t*Environment.CoolingPercentPerKelvin/100,1+t*Environment.ElectricalPercentPerKelvin/100);}}
