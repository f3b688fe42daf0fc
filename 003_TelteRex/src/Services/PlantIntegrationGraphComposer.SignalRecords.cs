using System.Text.Json;

namespace TelteRex.Services;

public sealed partial class PlantIntegrationGraphComposer
{
    /// <summary>
    /// One circuit's capacity and mass flow sources, keyed by CircuitNumber.
    /// </summary>
    private sealed record CircuitSignal(int CircuitNumber, SignalSource Capacity, SignalSource MassFlow);

    /// <summary>
    /// Groups the four refrigerant pressure sources of one compressor; InterstageSlot is kept as
    /// given, with no format check here.
    /// </summary>
    private sealed record CompressorRefrigerantSignals(
        int CompressorNumber,
        SignalSource Suction,
        SignalSource Interstage,
        SignalSource Discharge,
        SignalSource MainLiquid,
        string InterstageSlot);

    /// <summary>Saturation curve with an offset in degrees Celsius and a slope in degrees Celsius per psig.</summary>
    private sealed record SaturationCurve(double OffsetC, double SlopeCPerPsig);
}
