/*
 * Gives saturation temperature and pressure for six refrigerants, with pressure in kPa gauge, plus
 * the superheat and subcooling derived from them. Each lookup first tries
 * EngineeringSaturationProperties under the enum's name. Otherwise it falls back to a cubic
 * polynomial in pressure whose result is clamped to a per-refrigerant pressure range. Pressure
 * from temperature inverts that cubic numerically, and results are rounded to 0.1.
 */
using System;
using System.Collections.Generic;

namespace TelteRex.Services;

public static class RefrigerantProperties
{
    /// <summary>
    /// Per refrigerant, T = A + B·P + C·P² + D·P³ with P in kPa gauge, valid between
    /// MinPressureKPag and MaxPressureKPag. All six enum members have an entry.
    /// </summary>
    private static readonly Dictionary<RefrigerantType, PolynomialCoefficients> Coefficients = new()
    {
        [RefrigerantType.R134a] = new()
        {
            A = -22.158, 
            B = 0.13265, 
            C = -0.00010782, 
            D = 3.913e-8, 
            MinPressureKPag = 50, 
            MaxPressureKPag = 1250
        },
        [RefrigerantType.R513A] = new()
        {
            A = -21.816, 
            B = 0.13724, 
            C = -0.00012362, 
            D = 5.238e-8, 
            MinPressureKPag = 50, 
            MaxPressureKPag = 1000
        },
        [RefrigerantType.R515B] = new()
        {
            A = -12.023, 
            B = 0.14208, 
            C = -0.00013202, 
            D = 5.766e-8, 
            MinPressureKPag = 50, 
            MaxPressureKPag = 1000
        },
        [RefrigerantType.R1234ze] = new()
        {
            A = -12.679, 
            B = 0.13751, 
            C = -0.00012115, 
            D = 5.029e-8, 
            MinPressureKPag = 50, 
            MaxPressureKPag = 1000
        },
        [RefrigerantType.R1234yf] = new()
        {
            A = -22.13, 
            B = 0.1321, 
            C = -0.00011434, 
            D = 4.639e-8, 
            MinPressureKPag = 50, 
            MaxPressureKPag = 1250
        },
        [RefrigerantType.R22] = new()
        {
            A = -35.035, 
            B = 0.11531, 
            C = -0.00007733, 
            D = 2.332e-8, 
            MinPressureKPag = 100, 
            MaxPressureKPag = 1500
        }
    };
    
    public static double GetSaturatedTemperature(RefrigerantType refrigerant, double pressureKPaGauge, double atmosphericPressureKPa = 101.325)
    {
        // The enum name, such as "R134a", selects the engineering table. An out-of-range exception
        // from it falls through to the clamped polynomial instead of propagating.
        if (EngineeringSaturationProperties.Supports(refrigerant.ToString()))
        {
            try
            {
                return EngineeringSaturationProperties.TemperatureCelsius(refrigerant.ToString(), pressureKPaGauge);
            }
            catch (ArgumentOutOfRangeException)
            {
                // The legacy service clamps out-of-range operating points instead of dropping its result.
            }
        }

        if (!Coefficients.TryGetValue(refrigerant, out var coef))
            throw new ArgumentException($"Refrigerant {refrigerant} not supported", nameof(refrigerant));
        
        // Out-of-range pressure evaluates at the nearest bound: R22 at 2000 is computed at 1500.
        double clampedP = Math.Clamp(pressureKPaGauge, coef.MinPressureKPag, coef.MaxPressureKPag);
        
        double temperature = coef.A + 
                           coef.B * clampedP + 
                           coef.C * clampedP * clampedP + 
                           coef.D * clampedP * clampedP * clampedP;
        
        return Math.Round(temperature, 1);
    }
    
    public static double GetSaturatedPressure(RefrigerantType refrigerant, double temperatureC, double atmosphericPressureKPa = 101.325)
    {
        // The engineering path is used only from -40 to 75 °C; outside that span, or for an
        // unsupported name, the polynomial is inverted.
        if (EngineeringSaturationProperties.Supports(refrigerant.ToString())
            && temperatureC is >= -40d and <= 75d)
        {
            return EngineeringSaturationProperties.PressureKpag(refrigerant.ToString(), temperatureC);
        }

        if (!Coefficients.TryGetValue(refrigerant, out var coef))
            throw new ArgumentException($"Refrigerant {refrigerant} not supported", nameof(refrigerant));
        
        // Newton iteration from 400 kPa for at most 20 steps, stopping once the cubic is within
        // 0.01 °C of the target. Each step is clamped to the valid range, so a target outside it
        // ends at a bound. A near-zero slope stops the iteration rather than dividing by it.
        double pressure = 400.0;
        const int iterations = 20;
        
        for (int i = 0; i < iterations; i++)
        {
            double calcTemp = coef.A + 
                            coef.B * pressure + 
                            coef.C * pressure * pressure + 
                            coef.D * pressure * pressure * pressure;
            
            double error = temperatureC - calcTemp;
            if (Math.Abs(error) < 0.01) break;
            
            double derivative = coef.B + 
                              2 * coef.C * pressure + 
                              3 * coef.D * pressure * pressure;
            
            if (Math.Abs(derivative) < 0.0001) break;
            
            pressure += error / derivative;
            pressure = Math.Clamp(pressure, coef.MinPressureKPag, coef.MaxPressureKPag);
        }
        
        return Math.Round(pressure, 1);
    }
    
    public static double GetSuperheat(RefrigerantType refrigerant, double pressureKPaGauge, double temperatureC)
    {
        // Measured minus saturated: a saturation of 5.0 °C and a reading of 12.3 °C give 7.3.
        double satTemp = GetSaturatedTemperature(refrigerant, pressureKPaGauge);
        return Math.Round(temperatureC - satTemp, 1);
    }
    
    public static double GetSubcooling(RefrigerantType refrigerant, double pressureKPaGauge, double temperatureC)
    {
        // Saturated minus measured, the reverse of superheat.
        double satTemp = GetSaturatedTemperature(refrigerant, pressureKPaGauge);
        return Math.Round(satTemp - temperatureC, 1);
    }
    
    /// <summary>
    /// Reports only the polynomial range, even for refrigerants the engineering table handles. It
    /// throws only for values outside the enum.
    /// </summary>
    public static (double min, double max) GetValidPressureRange(RefrigerantType refrigerant)
    {
        if (!Coefficients.TryGetValue(refrigerant, out var coef))
            throw new ArgumentException($"Refrigerant {refrigerant} not supported", nameof(refrigerant));
        
        return (coef.MinPressureKPag, coef.MaxPressureKPag);
    }
    
    public enum RefrigerantType
    {
        R134a,
        R513A,
        R515B,
        R1234ze,
        R1234yf,
        R22
    }
    
    private class PolynomialCoefficients
    {
        public double A { get; set; }
        public double B { get; set; }
        public double C { get; set; }
        public double D { get; set; }
        public double MinPressureKPag { get; set; }
        public double MaxPressureKPag { get; set; }
    }
}
