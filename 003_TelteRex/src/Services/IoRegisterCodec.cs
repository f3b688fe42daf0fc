/*
 * Converts temperatures to and from 16-bit I/O register values under a selectable profile. The
 * legacy profile maps Celsius to raw with a quartic polynomial, and decoding inverts it by
 * bisection. The Kiltech profiles map a raw ADC count to Celsius with sixth-degree polynomials,
 * and encoding inverts those by bisection followed by a nearest-integer pick. Both searches assume
 * the forward curve falls as its input rises.
 */
namespace TelteRex.Services;

/// <summary>
/// Temperature register conversions for the I/O Modbus server.
/// </summary>
public static class IoRegisterCodec
{
    /// <summary>
    /// Each Kiltech curve holds seven coefficients, lowest order first; DecodeKiltech reads them
    /// from index 6 down to 0 and gets kelvin.
    /// </summary>
    private static readonly double[] Curve0 =
    {
        436.47626, -0.72756214, 0.0023425901, -4.971158E-06,
        6.0834118E-09, -3.9350482E-12, 1.0109685E-15
    };

    private static readonly double[] Curve1 =
    {
        456.456383214, -1.21682271498, 0.00547194505079, -1.37589990932E-05,
        1.82329071918E-08, -1.19471845064E-11, 2.99396434051E-15
    };

    private static readonly double[] Curve2 =
    {
        446.395261921, -1.16303236984, 0.00515429864947, -1.23202587459E-05,
        1.50164970282E-08, -8.66631281569E-12, 1.76569300146E-15
    };

    /// <summary>
    /// These are the quartic coefficients for the legacy profile: at 0 °C the polynomial gives
    /// 823.21, which encodes as register 823.
    /// </summary>
    private const double TempC4 = -3.000000E-06;
    private const double TempC3 = 0.0009000000;
    private const double TempC2 = -0.0508000000;
    private const double TempC1 = -7.8535000000;
    private const double TempC0 = 8.2321000000E+02;

    /// <summary>Encodes degrees C to a 16-bit register.</summary>
    public static ushort EncodeTemperatureCelsius(
        double celsius,
        IoTemperatureProfile profile = IoTemperatureProfile.LegacyPolynomial)
    {
        if (!double.IsFinite(celsius))
            throw new ArgumentOutOfRangeException(nameof(celsius));
        if (profile != IoTemperatureProfile.LegacyPolynomial)
        {
            // The lower bound is the temperature at count 1023, the highest count, since counts
            // rise as temperature falls. Anything below that bound or above 150 °C throws.
            if (celsius < DecodeKiltech(1023, profile) || celsius > 150)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(celsius),
                    "Temperature is outside the selected Kiltech curve's ADC range.");
            }
            var low = 4.0;
            var high = 1023.0;
            // Forty halvings of the 4–1023 interval leave a width far below one count, so low and
            // high bracket the fractional count whose decoded value equals celsius.
            for (var iteration = 0; iteration < 40; iteration++)
            {
                var middle = (low + high) / 2.0;
                if (DecodeKiltech(middle, profile) > celsius) low = middle;
                else high = middle;
            }
            // Compares the floor count with the next one, capped at 1023, and returns whichever
            // decodes closer to celsius; a tie goes to the lower count.
            var lower = (int)Math.Floor((low + high) / 2.0);
            var upper = Math.Min(1023, lower + 1);
            var lowerError = Math.Abs(DecodeKiltech(lower, profile) - celsius);
            var upperError = Math.Abs(DecodeKiltech(upper, profile) - celsius);
            return (ushort)(lowerError <= upperError ? lower : upper);
        }

        // The rounded polynomial result is clamped to the signed 16-bit range, and its bits are
        // then reinterpreted as ushort, so a raw value of -1 comes out as 65535.
        var raw = (short)Math.Clamp(
            Math.Round(EvaluateTemperaturePolynomial(celsius)),
            short.MinValue,
            short.MaxValue);
        return unchecked((ushort)raw);
    }

    /// <summary>Decodes a 16-bit register to degrees C.</summary>
    public static double DecodeTemperatureCelsius(
        ushort rawValue,
        IoTemperatureProfile profile = IoTemperatureProfile.LegacyPolynomial)
    {
        if (profile != IoTemperatureProfile.LegacyPolynomial)
        {
            // Decoded Kiltech temperatures are capped at 150 °C, the encoder's upper limit; no
            // lower cap is applied.
            return Math.Min(150.0, DecodeKiltech(rawValue, profile));
        }

        // Reinterprets the register bits as signed, which undoes the encoder's cast, so 65535 is
        // read as -1.
        var raw = unchecked((short)rawValue);

        var low = -50.0;
        var high = 200.0;

        // Bisection over -50 to 200 °C: when the polynomial at the midpoint exceeds raw, the
        // answer lies higher. Raw values beyond the curve's span over that range converge to one
        // endpoint.
        for (var iteration = 0; iteration < 40; iteration++)
        {
            var middle = (low + high) / 2.0;
            var rawAtMiddle = EvaluateTemperaturePolynomial(middle);

            if (rawAtMiddle > raw)
                low = middle;
            else
                high = middle;
        }

        // Rounds the result to two decimal places, so a register round trip may not return the
        // exact input.
        return Math.Round((low + high) / 2.0, 2);
    }

    private static double DecodeKiltech(double raw, IoTemperatureProfile profile)
    {
        // Only the three Kiltech profiles are accepted; any other value, including
        // LegacyPolynomial, throws.
        var coefficients = profile switch
        {
            IoTemperatureProfile.KiltechCurve0 => Curve0,
            IoTemperatureProfile.KiltechCurve1 => Curve1,
            IoTemperatureProfile.KiltechCurve2 => Curve2,
            _ => throw new ArgumentOutOfRangeException(nameof(profile))
        };

        // Horner evaluation on the count minus 4, so count 4 yields coefficients[0] kelvin
        // directly.
        var x = raw - 4.0;
        var kelvin = coefficients[6];

        for (var index = 5; index >= 0; index--)
        {
            kelvin = kelvin * x + coefficients[index];
        }

        return kelvin - 273.15;
    }

    private static double EvaluateTemperaturePolynomial(double celsius)
    {
        return
            TempC4 * Math.Pow(celsius, 4) +
            TempC3 * Math.Pow(celsius, 3) +
            TempC2 * Math.Pow(celsius, 2) +
            TempC1 * celsius +
            TempC0;
    }
}
