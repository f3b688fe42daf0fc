using TelteRex.Services;
using static TelteRex.Services.RefrigerantProperties;

namespace Tests.Services;

/// <summary>
/// The compressor runtimes' saturation lookups come from the embedded dew tables.
/// </summary>
public class RefrigerantSaturationTests
{
    [Fact]
    public void R134a_saturates_at_0_C_near_191_kPag_and_round_trips()
    {
        // R134a boils at 0 °C under 292.8 kPa absolute, 191.5 kPa gauge.
        Assert.Equal(0.0, GetSaturatedTemperature(RefrigerantType.R134a, 191.5), 0.2);
        Assert.Equal(191.5, GetSaturatedPressure(RefrigerantType.R134a, 0.0), 1.5);
        Assert.Equal(40.0, EngineeringSaturationProperties.TemperatureCelsius("R513A",
            EngineeringSaturationProperties.PressureKpag("R513A", 40.0)), 3);
        // The table covers -40 to 75 °C only.
        Assert.Throws<ArgumentOutOfRangeException>(() => EngineeringSaturationProperties.PressureKpag("R22", 80.0));
    }
}
