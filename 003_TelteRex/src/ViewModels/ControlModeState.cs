/*
 * Enums choosing the control mode and whether a limit line marks a fault or an alarm.
 */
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

