using FluentModbus;
using System.IO.Ports;
using TelteRex.ViewModels;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Alert types for manual and condition-based faults/alarms
/// </summary>
public enum AlertType
{
  /// <summary>
  /// Manual and condition kinds exist for both faults and alarms; FaultType is kept only as the
  /// obsolete alias.
  /// </summary>
  ManualFault,
  ConditionFault,
  ManualAlarm,
  ConditionAlarm
}
