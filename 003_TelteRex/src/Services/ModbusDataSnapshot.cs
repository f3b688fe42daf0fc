using System.Collections.Generic;

namespace TelteRex.Services
{
    /// <summary>
    /// Represents a read-only snapshot of all Modbus slave data.
    /// </summary>
    public record ModbusDataSnapshot(
        IReadOnlyList<double> AnalogOutputs,
        IReadOnlyList<bool> DigitalOutputs,
        IReadOnlyList<double> TemperatureInputs,
        IReadOnlyList<double> AnalogInputs,
        IReadOnlyList<bool> DigitalInputs
    );
}
