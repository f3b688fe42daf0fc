using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Services;
using TelteRex.Models;

namespace TelteRex.ViewModels;

public enum ControlModeType
{
  Modbus,
  AnalogInput,
  LevitateOnly,
  Calibration
}

public enum LimitLineType
{
  Fault,
  Alarm
}

/// <summary>
/// Duplicates the Services enum of the same name; the two types are not interchangeable.
/// </summary>
public enum ModbusConnectionType
{
  Tcp,
  Rtu
}
