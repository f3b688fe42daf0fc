/*
 * Converts a Celsius temperature into a raw ADC count for a chosen curve. It inverts a decreasing
 * polynomial count-to-temperature mapping by bisection, then picks the nearest whole count. The
 * legacy curve is handed to IoRegisterCodec instead.
 */
namespace TelteRex.Services;

public static class ModularNativeTemperatureCodec
{
    // ADC counts decrease monotonically with temperature for every qualified curve.
    public static ushort Encode(double celsius, ModularNativeTemperatureCurve curve)
    {
        // NaN or infinity would defeat the range check and the bisection, so both are rejected up
        // front.
        if (!double.IsFinite(celsius)) throw new ArgumentException("Finite temperature required.");
        if (curve == ModularNativeTemperatureCurve.LegacyPolynomial)
            return IoRegisterCodec.EncodeTemperatureCelsius(celsius, IoTemperatureProfile.LegacyPolynomial);
        double[] c = Coefficients(curve);
        // Shifts the count by 4, evaluates the degree-6 polynomial and treats the result as
        // kelvin.
        double Decode(double raw)
        {
            double x = raw - 4;
            double y = c[6];
            for (int i = 5; i >= 0; i--) y = y * x + c[i];   // Horner's method
            return y - 273.15;
        }
        // Because counts fall as temperature rises, Decode(1023) is the coldest allowed value and
        // Decode(4) the hottest, further capped at 150 °C.
        if (celsius < Decode(1023) || celsius > Math.Min(150, Decode(4)))
            throw new ArgumentException("Temperature outside the selected ADC curve.");
        double low = 4, high = 1023;
        // 40 halvings shrink the 1019-count interval far below one count; a decoded value above
        // the target means the answer lies at a higher count.
        for (int i = 0; i < 40; i++)
        {
            double mid = (low + high) / 2;
            if (Decode(mid) > celsius) low = mid; else high = mid;
        }
        // For example, bisection settling at 512.3 compares counts 512 and 513 and returns
        // whichever decodes closer, preferring 512 on a tie.
        int low32 = (int)Math.Floor((low + high) / 2);
        int high32 = Math.Min(1023, low32 + 1);
        return (ushort)(Math.Abs(Decode(low32) - celsius) <= Math.Abs(Decode(high32) - celsius) ? low32 : high32);
    }

    /// <summary>
    /// Unlisted curves throw, so a curve must be chosen explicitly.
    /// </summary>
    private static double[] Coefficients(ModularNativeTemperatureCurve curve) => curve switch
    {
        ModularNativeTemperatureCurve.KiltechCurve0 =>
        [436.47626, -0.72756214, 0.0023425901, -4.971158E-06, 6.0834118E-09, -3.9350482E-12, 1.0109685E-15],
        ModularNativeTemperatureCurve.KiltechCurve1 =>
        [456.456383214, -1.21682271498, 0.00547194505079, -1.37589990932E-05,
         1.82329071918E-08, -1.19471845064E-11, 2.99396434051E-15],
        ModularNativeTemperatureCurve.KiltechCurve2 =>
        [446.395261921, -1.16303236984, 0.00515429864947, -1.23202587459E-05,
         1.50164970282E-08, -8.66631281569E-12, 1.76569300146E-15],
        _ => throw new ArgumentException("Select an explicit temperature curve before exposing TI registers.")
    };
}
