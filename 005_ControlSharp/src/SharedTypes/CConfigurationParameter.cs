/*
 * Converts measured values and settings between imperial (IP) and metric (SI) units, and holds the
 * serializable records that carry those values. CUnit does the arithmetic for fixed pairs of
 * units. Its ConvertToSi and ConvertToIP methods build new CPoint objects, while the
 * underscore-prefixed versions rewrite a ConfigParam in place. CPoint stores a rounded value
 * together with its unit, decimal precision, locator string and XML index. Its SetValue overloads
 * decide whether an incoming value is accepted, clamped or rescaled, and it uses one shared CUnit
 * to turn metric UI input into its own unit. ConfigParam, hwPointConfig, FaultMsg, TrendPoint and
 * RemoteDataPoint are data holders for settings, hardware points, fault records, comma-separated
 * trend values and value/index pairs.
 */
using System;
using System.Collections;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

    namespace SharedTypes
    {

        /// <summary>
        /// Holds no state, only constants, so one instance can be shared freely, as CPoint does
        /// with its static converter.
        /// </summary>
        [Serializable]
        public class CUnit {
            /// <summary>
            /// Ratio of Fahrenheit to Celsius degree size. It is used alone for temperature
            /// differences and together with the 32-degree offset for absolute temperatures.
            /// </summary>
            private const double FahrenheitPerCelsiusDelta = 1.8;
            private const double FreezingInFahrenheit = 32.0;
            private const double KilowattsPerTonRefrigeration = 3.517;
            private const double KilopascalsPerPoundForcePerSquareInch = 6.895;
            /// <summary>
            /// Offset in kilopascals between gauge and absolute pressure in every kPa conversion.
            /// The psia/psig pair uses its own literal offset instead.
            /// </summary>
            private const double KilopascalsInAtmosphericPressure = 101.0;
            private const double LitersPerSecondPerUsGallonPerMinute = 0.06309;

            public CUnit()
            {
                
            }

            /// <summary>
            /// Returns value expressed in targetUnit. Only the pairs listed in the switch are
            /// supported, and anything else throws ArgumentException. Callers that cannot guarantee
            /// a supported pair must catch that exception, as SetUIValue does.
            /// </summary>
            public double ConvertToUnit(double value, enUnit sourceUnit, enUnit targetUnit)
            {
                // A same-unit request returns the input before the switch, so even units with no
                // case here, such as none to none, succeed instead of throwing.
                if (sourceUnit == targetUnit)
                {
                    return value;
                }

                // Each case handles one source unit, and its inner ifs pick the target. An
                // unmatched target reaches break and falls through to the throw at the end.
                switch (sourceUnit)
                {
                    case enUnit.fahrenheit:
                        if (targetUnit == enUnit.celsius)
                        {
                            // Example: 212 °F gives (212 - 32) / 1.8 = 100 °C.
                            return (value - FreezingInFahrenheit) / FahrenheitPerCelsiusDelta;
                        }
                        break;

                    case enUnit.celsius:
                        if (targetUnit == enUnit.fahrenheit)
                        {
                            // Example: 100 °C gives 1.8 * 100 + 32 = 212 °F.
                            return (FahrenheitPerCelsiusDelta * value) + FreezingInFahrenheit;
                        }
                        break;

                    case enUnit.kilowatt_refrig:
                        if (targetUnit == enUnit.tonR)
                        {
                            // Example: 35.17 kW gives 35.17 / 3.517 = 10 tons.
                            return value / KilowattsPerTonRefrigeration;
                        }
                        break;

                    case enUnit.tonR:
                        if (targetUnit == enUnit.kilowatt_refrig)
                        {
                            return KilowattsPerTonRefrigeration * value;
                        }
                        break;

                    case enUnit.psia:
                        if (targetUnit == enUnit.psig)
                        {
                            // Absolute-to-gauge in psi subtracts a fixed literal, and psig-to-psia
                            // adds the same literal back, so the two directions undo each other.
                            return value - 14.6482958665699800;
                        }

                        if (targetUnit == enUnit.kpag)
                        {
                            // Scales to kPa and then removes the gauge offset. Example: 20 psia
                            // gives 137.9 - 101 = 36.9 kPag.
                            return (KilopascalsPerPoundForcePerSquareInch * value) - KilopascalsInAtmosphericPressure;
                        }

                        if (targetUnit == enUnit.kpa)
                        {
                            return KilopascalsPerPoundForcePerSquareInch * value;
                        }
                        break;

                    case enUnit.psig:
                        if (targetUnit == enUnit.psia)
                        {
                            return value + 14.6482958665699800;
                        }

                        if (targetUnit == enUnit.kpag)
                        {
                            // A gauge-to-gauge conversion needs only the scale factor, with no
                            // offset. Example: 10 psig gives 68.95 kPag.
                            return KilopascalsPerPoundForcePerSquareInch * value;
                        }

                        if (targetUnit == enUnit.kpa)
                        {
                            // Example: 10 psig gives 68.95 + 101 = 169.95 kPa.
                            return (KilopascalsPerPoundForcePerSquareInch * value) + KilopascalsInAtmosphericPressure;
                        }
                        break;

                    case enUnit.kpag:
                        if (targetUnit == enUnit.psia)
                        {
                            // The offset is added back before scaling, which inverts the
                            // psia-to-kpag branch. Example: 36.9 kPag gives 137.9 / 6.895 = 20
                            // psia.
                            return (value + KilopascalsInAtmosphericPressure) / KilopascalsPerPoundForcePerSquareInch;
                        }

                        if (targetUnit == enUnit.psig)
                        {
                            return value / KilopascalsPerPoundForcePerSquareInch;
                        }

                        if (targetUnit == enUnit.kpa)
                        {
                            return value + KilopascalsInAtmosphericPressure;
                        }
                        break;

                    case enUnit.kpa:
                        if (targetUnit == enUnit.psia)
                        {
                            return value / KilopascalsPerPoundForcePerSquareInch;
                        }

                        if (targetUnit == enUnit.psig)
                        {
                            // Example: 169.95 kPa gives (169.95 - 101) / 6.895 = 10 psig.
                            return (value - KilopascalsInAtmosphericPressure) / KilopascalsPerPoundForcePerSquareInch;
                        }

                        if (targetUnit == enUnit.kpag)
                        {
                            return value - KilopascalsInAtmosphericPressure;
                        }
                        break;

                    case enUnit.liters_per_second:
                        if (targetUnit == enUnit.gallon_per_minute_us)
                        {
                            // Example: 6.309 L/s gives 6.309 / 0.06309 = 100 US gpm.
                            return value / LitersPerSecondPerUsGallonPerMinute;
                        }
                        break;

                    case enUnit.gallon_per_minute_us:
                        if (targetUnit == enUnit.liters_per_second)
                        {
                            return LitersPerSecondPerUsGallonPerMinute * value;
                        }
                        break;

                    case enUnit.psid:
                        if (targetUnit == enUnit.kpad)
                        {
                            // Differential pressures are scaled only, with no atmospheric offset.
                            // Example: 10 psid gives 68.95 kPad.
                            return KilopascalsPerPoundForcePerSquareInch * value;
                        }
                        break;

                    case enUnit.kpad:
                        if (targetUnit == enUnit.psid)
                        {
                            return value / KilopascalsPerPoundForcePerSquareInch;
                        }
                        break;

                    case enUnit.fahrenheit_Td:
                        if (targetUnit == enUnit.Celsius_Td)
                        {
                            // Temperature differences scale by 1.8 without the 32-degree offset.
                            // Example: a rise of 18 °F gives 10 °C.
                            return value / FahrenheitPerCelsiusDelta;
                        }
                        break;

                    case enUnit.Celsius_Td:
                        if (targetUnit == enUnit.fahrenheit_Td)
                        {
                            return FahrenheitPerCelsiusDelta * value;
                        }
                        break;
                }

                // Reached by every unsupported pair. The SI/IP helpers in this class map only to
                // targets that have a branch above, so they do not hit this.
                throw new ArgumentException($"No conversion exists from {nameof(sourceUnit)} {sourceUnit} to {nameof(targetUnit)} {targetUnit}.");
            }

            /// <summary>
            /// Builds a new metric point from an imperial one and gives it a fixed display
            /// precision for each unit. Points whose unit has no mapping come back as the same
            /// instance, not a copy.
            /// </summary>
            public CPoint ConvertToSi(CPoint cp)
            {
                enUnit targetUnit;
                int precision;
                // Only these seven imperial units are converted. Metric or unitless points go to
                // default and are returned untouched.
                switch (cp.Unit)
                {
                    case enUnit.tonR:
                        targetUnit = enUnit.kilowatt_refrig;
                        precision = 1;
                        break;
                    case enUnit.fahrenheit:
                        targetUnit = enUnit.celsius;
                        precision = 1;
                        break;
                    case enUnit.fahrenheit_Td:
                        targetUnit = enUnit.Celsius_Td;
                        precision = 3;
                        break;
                    case enUnit.gallon_per_minute_us:
                        targetUnit = enUnit.liters_per_second;
                        precision = 2;
                        break;
                    case enUnit.psid:
                        targetUnit = enUnit.kpad;
                        precision = 0;
                        break;
                    case enUnit.psia:
                        targetUnit = enUnit.kpa;
                        precision = 0;
                        break;
                    case enUnit.psig:
                        targetUnit = enUnit.kpag;
                        precision = 0;
                        break;
                    default:
                        return cp;
                }

                // The new point starts with the source precision, so the SetValue below rounds to
                // at least that many digits.
                CPoint result = new CPoint(cp.Precision, targetUnit);
                // A zero or negative index is not copied, and the result keeps the 0 set by the
                // constructor.
                if (cp.XmlIndex > 0) {
                    result.XmlIndex = cp.XmlIndex;
                }

                // The value is accepted because the result's unit already equals targetUnit.
                // SetValue may raise precision by magnitude before rounding. Example: 50 °F gives
                // 10 °C, SetPrecision(10) is 2, and Value becomes 10.
                result.SetValue(ConvertToUnit(cp.Value, cp.Unit, targetUnit), targetUnit, cp.Slocater);
                // This is assigned after rounding, so it affects only later rounding and display.
                // The value already stored stays as SetValue rounded it.
                result.Precision = precision;

                return result;
            }

            /// <summary>
            /// This mutates the caller's point before converting, and the Precision setter ignores
            /// values outside 0 to 14. For a point that needs no conversion, the returned instance
            /// is cp with the new precision.
            /// </summary>
            public CPoint ConvertToSi(CPoint cp, int precision) {
                cp.Precision = precision;
                return ConvertToSi(cp);
            }

            /// <summary>
            /// The reverse of ConvertToSi, except that precision is not overridden. The result
            /// keeps the source precision, raised by magnitude inside SetValue if needed.
            /// </summary>
            public CPoint ConvertToIP(CPoint cp)
            {
                enUnit targetUnit;
                switch (cp.Unit)
                {
                    case enUnit.kilowatt_refrig:
                        targetUnit = enUnit.tonR;
                        break;
                    case enUnit.celsius:
                        targetUnit = enUnit.fahrenheit;
                        break;
                    case enUnit.Celsius_Td:
                        targetUnit = enUnit.fahrenheit_Td;
                        break;
                    case enUnit.liters_per_second:
                        targetUnit = enUnit.gallon_per_minute_us;
                        break;
                    case enUnit.kpad:
                        targetUnit = enUnit.psid;
                        break;
                    case enUnit.kpa:
                        targetUnit = enUnit.psia;
                        break;
                    case enUnit.kpag:
                        targetUnit = enUnit.psig;
                        break;
                    default:
                        return cp;
                }

                CPoint result = new CPoint(cp.Precision, targetUnit);
                if (cp.XmlIndex > 0) {
                    result.XmlIndex = cp.XmlIndex;
                }

                result.SetValue(ConvertToUnit(cp.Value, cp.Unit, targetUnit), targetUnit, cp.Slocater);

                return result;
            }

        /// <summary>
        /// Rewrites cp in place and returns the same instance. Limits are rounded with ipPrecision
        /// and the value with siPrecision.
        /// </summary>
        public ConfigParam _ConvertToSi(ConfigParam cp)
            {
                enUnit targetUnit;
                int siPrecision;
                int ipPrecision;
                switch (cp.Unit)
                {
                    case enUnit.tonR:
                        targetUnit = enUnit.kilowatt_refrig;
                        siPrecision = 0;
                        ipPrecision = 0;
                        break;
                    case enUnit.fahrenheit:
                        targetUnit = enUnit.celsius;
                        // The digit count is chosen from the Fahrenheit value before conversion.
                        // Example: 68 °F is above 50, so it uses 1 digit and gives 20.0 °C. 40 °F
                        // uses 2 digits and gives 4.44 °C.
                        siPrecision = cp.Value > 50 ? 1 : 2;
                        ipPrecision = 1;
                        break;
                    case enUnit.fahrenheit_Td:
                        targetUnit = enUnit.Celsius_Td;
                        siPrecision = cp.Value > 50 ? 1 : 2;
                        ipPrecision = 1;
                        break;
                    case enUnit.gallon_per_minute_us:
                        targetUnit = enUnit.liters_per_second;
                        siPrecision = 2;
                        ipPrecision = 1;
                        break;
                    case enUnit.psid:
                        targetUnit = enUnit.kpad;
                        siPrecision = 0;
                        ipPrecision = 0;
                        break;
                    case enUnit.psia:
                        targetUnit = enUnit.kpa;
                        siPrecision = 0;
                        ipPrecision = 0;
                        break;
                    case enUnit.psig:
                        targetUnit = enUnit.kpag;
                        siPrecision = 0;
                        ipPrecision = 0;
                        break;
                    default:
                        return cp;
                }

                // All three numbers are converted while cp.Unit still holds the source unit. If
                // Unit were assigned first, each call would see source equal to target and return
                // the numbers unchanged.
                cp.LowLimit = ConvertToRoundedUnit(cp.LowLimit, cp.Unit, targetUnit, ipPrecision);
                cp.Value = ConvertToRoundedUnit(cp.Value, cp.Unit, targetUnit, siPrecision);
                cp.HighLimit = ConvertToRoundedUnit(cp.HighLimit, cp.Unit, targetUnit, ipPrecision);
                cp.Unit = targetUnit;

                return cp;
            }

            /// <summary>
            /// Mirrors _ConvertToSi for metric settings, mutating cp in place. Example: a kpa value
            /// of 200 gives 200 / 6.895 = 29.0065, which rounds to 29.0 psia at 1 digit.
            /// </summary>
            public ConfigParam _ConvertToIP(ConfigParam cp)
            {
                enUnit targetUnit;
                int siPrecision;
                int ipPrecision;
                switch (cp.Unit)
                {
                    case enUnit.kilowatt_refrig:
                        targetUnit = enUnit.tonR;
                        siPrecision = 1;
                        ipPrecision = 0;
                        break;
                    case enUnit.celsius:
                        targetUnit = enUnit.fahrenheit;
                        siPrecision = 2;
                        ipPrecision = 0;
                        break;
                    case enUnit.Celsius_Td:
                        targetUnit = enUnit.fahrenheit_Td;
                        siPrecision = 2;
                        ipPrecision= 0;
                        break;
                    case enUnit.liters_per_second:
                        targetUnit = enUnit.gallon_per_minute_us;
                        siPrecision = 1;
                        ipPrecision = 0;
                        break;
                    case enUnit.kpad:
                        targetUnit = enUnit.psid;
                        siPrecision = 1;
                        ipPrecision= 0;
                        break;
                    case enUnit.kpa:
                        targetUnit = enUnit.psia;
                        siPrecision = 1;
                        ipPrecision = 0;
                        break;
                    case enUnit.kpag:
                        targetUnit = enUnit.psig;
                        siPrecision = 1;
                        ipPrecision = 0;
                        break;
                    default:
                        return cp;
                }

                cp.LowLimit = ConvertToRoundedUnit(cp.LowLimit, cp.Unit, targetUnit, ipPrecision);
                cp.Value = ConvertToRoundedUnit(cp.Value, cp.Unit, targetUnit, siPrecision);
                cp.HighLimit = ConvertToRoundedUnit(cp.HighLimit, cp.Unit, targetUnit, ipPrecision);
                cp.Unit = targetUnit;

                return cp;
            }

            /// <summary>
            /// Converts and then rounds with Math.Round's default midpoint-to-even rule, so 2.25 at
            /// 1 digit gives 2.2.
            /// </summary>
            private double ConvertToRoundedUnit(double value, enUnit sourceUnit, enUnit targetUnit, int digits) {
                return Math.Round(ConvertToUnit(value, sourceUnit, targetUnit), digits);
            }
        }
        

        /// <summary>
        /// A single measured value with its unit, decimal precision, locator string and XML index.
        /// Every write goes through Round, which uses the current unit and precision, so those must
        /// be set before the value.
        /// </summary>
        [Serializable]
        public class CPoint
        {
            private string _sloc;
            private string _name;
            
            private int _xmlIndex;
            /// <summary>
            /// This public field is the stored value behind Value, and writing it directly skips
            /// clamping and rounding.
            /// </summary>
            public double value_current;

            /// <summary>
            /// One converter is shared by all points. This works because CUnit keeps no state.
            /// </summary>
            private static readonly CUnit unitConverter = new CUnit();
            private enUnit m_Unit;
            private int m_precision;

            /// <summary>
            /// Precision goes through the setter, and 2 is within its 0 to 14 range.
            /// </summary>
            public CPoint()
            {
                Precision = 2;
                Unit = enUnit.none;
                _sloc = "";
                _xmlIndex = 0;
                value_current = 0;
            }
            public CPoint(int decimal_precision) : this(decimal_precision, enUnit.none)
            {
            }
            /// <summary>
            /// value_current is not assigned here and stays at its default of 0.
            /// </summary>
            public CPoint(int decimal_precision, enUnit unit)
            {
                Precision = decimal_precision;
                Unit = unit;
                _sloc = "";
                _xmlIndex = 0;
            }
            public CPoint(int decimal_precision, enUnit unit, int xmlIndex) {
                Precision = decimal_precision;
                Unit = unit;
                _sloc = "";
                _xmlIndex = xmlIndex;
            }

            /// <summary>
            /// Returns a digit count for a value's magnitude and changes no field. Above 100 it
            /// gives 0, above 10 it gives 1, above 1 it gives 2, above 0 it gives 3, and otherwise
            /// 4. Examples: 150 gives 0, 50 gives 1, 5 gives 2, 0.5 gives 3.
            /// </summary>
            internal int SetPrecision(double value)
            {
                int p = 0;
                if (value > 100)
                {
                    p = 0;
                }
                else if (value <= 100 && value > 10)
                {
                    p = 1;
                }
                else if (value <= 10 && value > 1)
                {
                    p = 2;
                }
                else if (value <= 1 && value > 0)
                {
                    p = 3;
                }
                else
                {
                    // Zero and every negative value land here. Example: -200 gets 4 digits.
                    p = 4;
                }

                return p;
            }

            public CPoint(double value, enUnit unit, string slocater, int xmlIndex) {
                try {
                    // Precision and unit are set before Round, because Round reads both. An
                    // exception here is swallowed, and fields assigned before the failure keep
                    // their new values.
                    m_precision = SetPrecision(value);

                    m_Unit = unit;
                    value_current = Round(value);
                    _sloc = slocater;
                    _xmlIndex = xmlIndex;
                }
                catch { }

            }


            /// <summary>
            /// Copies the value, precision, index and locator from another point, but only when the
            /// units match or this point has none. The unit itself is not copied. NaN is ignored.
            /// </summary>
            /// <summary>
            /// A point holding a value, with its precision chosen from the magnitude as in the
            /// located constructor.
            /// </summary>
            public CPoint(double value) : this(value, enUnit.none, "", 0) {
            }

            public void SetValue(CPoint c) {
                if (Double.IsNaN(c.Value)) {
                    return;
                }
                try { 
                 
                if (c.Unit == this.Unit || this.Unit == enUnit.none) {
                        // The index is copied even when c's index is 0.
                        _xmlIndex = c.XmlIndex;
                        // Precision is copied before rounding, so the value is rounded with c's
                        // digits rather than this point's old ones.
                        m_precision = c.Precision;
                 _sloc = c.Slocater;
                        value_current = Round(c.Value);
                    }
                }
            catch { }
          

        }
            
            /// <summary>
            /// Treats the input as metric. When this point holds an imperial unit, the input is
            /// first converted from that unit's metric counterpart, so 20 entered for a Fahrenheit
            /// point is stored as 68. Metric points store the input as given.
            /// </summary>
            public void SetUIValue(double value)
            {
            if (Double.IsNaN(value)) {
                return;
            }
            try {
                // pound_per_second counts as imperial but has no branch below, so its input passes
                // through unconverted.
                if (isIP()) {
                    switch (m_Unit) {
                        case enUnit.tonR:
                            value = unitConverter.ConvertToUnit(value, enUnit.kilowatt_refrig, enUnit.tonR);
                            break;
                        case enUnit.fahrenheit:
                            value = unitConverter.ConvertToUnit(value, enUnit.celsius, enUnit.fahrenheit);
                            break;
                        case enUnit.fahrenheit_Td:
                            value = unitConverter.ConvertToUnit(value, enUnit.Celsius_Td, enUnit.fahrenheit_Td);
                            break;
                        case enUnit.gallon_per_minute_us:
                            value = unitConverter.ConvertToUnit(value, enUnit.liters_per_second, enUnit.gallon_per_minute_us);
                            break;
                        case enUnit.psid:
                            value = unitConverter.ConvertToUnit(value, enUnit.kpad, enUnit.psid);
                            break;
                        case enUnit.psia:
                            value = unitConverter.ConvertToUnit(value, enUnit.kpa, enUnit.psia);
                            break;
                        case enUnit.psig:
                            value = unitConverter.ConvertToUnit(value, enUnit.kpag, enUnit.psig);
                            break;
                    }
                }
                // Passing this point's own unit always satisfies the unit check inside SetValue.
                SetValue(value, Unit);
            }
            catch { }
          
        }

            /// <summary>
            /// Accepts the value only when the unit matches or this point has none. It never
            /// changes Unit, even for a unitless point.
            /// </summary>
            public void SetValue(double value, enUnit unit) {
            if (Double.IsNaN(value)) {
                return;
            }
            try {

                    if (unit == this.Unit || this.Unit == enUnit.none) {

                        // Percent values are clamped to 0 to 100. Example: -5 becomes 0 and 120
                        // becomes 100.
                        if (m_Unit == enUnit.percent) {
                            if (value < 0) {
                                value = 0;
                            }

                            if (value > 100) {
                                value = 100;
                            }
                        }
                        // Precision is only ever raised here, never lowered. Example: a point at 0
                        // digits receiving 5 moves to 2 digits and keeps them afterwards.
                        if (m_precision < SetPrecision(value)) {
                            m_precision = SetPrecision(value);
                        }
                        value_current = Round(value);
                    
                }
                }
                catch { }
        }

            /// <summary>
            /// Skips the unit check. The value is rounded with the unit held before the assignment,
            /// and then the new unit is stored.
            /// </summary>
            public void SetTemperatureValue(double value, enUnit unit)
            {
                try
                {
                    value_current = Round(value);
                    m_Unit = unit;
                }
                catch { }
            }

        /// <summary>
        /// Stores true as 1 and false as 0 with no rounding or precision change, under the same
        /// unit check as SetValue.
        /// </summary>
        public void SetValueb(bool value, enUnit unit) {
            try {
                if (unit == this.Unit || this.Unit == enUnit.none) {
                    if (value == true) {
                        value_current = 1;
                    } else {
                        value_current = 0;
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Like the two-argument SetValue, but it also replaces the locator and can adopt a unit.
        /// ConvertToSi and ConvertToIP fill their new points through this overload.
        /// </summary>
        public void SetValue(double value, enUnit unit, string slocater) {
            if (Double.IsNaN(value)) {
                return;
            }
            try {
                if (unit == this.Unit || this.Unit == enUnit.none) {
                        if (m_Unit == enUnit.percent) {
                            if (value < 0) {
                                value = 0;
                            }

                            if (value > 100) {
                                value = 100;
                            }
                        } else {
                            // A non-percent point takes the incoming unit here, which is how a
                            // unitless point gains one. A percent point keeps percent.
                            Unit = unit;
                        }
                        if(m_precision < SetPrecision(value))
                        {
                            m_precision = SetPrecision(value);
                        }

                        value_current = Round(value);
                        _sloc = slocater;
                    
                }
            }
            catch { }
        }

            /// <summary>
            /// Uses exactly the given precision, with no raise by magnitude.
            /// </summary>
            public void SetValue(double value, enUnit unit, string slocater, int precision) {
                if (Double.IsNaN(value)) {
                    return;
                }
                try {
                    // Precision is applied before the unit check, so it changes even when the
                    // value is rejected, provided it is within 0 to 14. Example: precision 1 with
                    // 3.14159 stores 3.1.
                    Precision = precision;
                    if (unit == this.Unit || this.Unit == enUnit.none) {
                        if (m_Unit == enUnit.percent) {
                            if (value < 0) {
                                value = 0;
                            }

                            if (value > 100) {
                                value = 100;
                            }
                        } else {
                            Unit = unit;
                        }
                        

                        value_current = Round(value);
                        _sloc = slocater;

                    }
                }
                catch { }
            }

            /// <summary>
            /// Treats value as a percentage of the min-to-max span. It has no unit check, and it
            /// ignores NaN.
            /// </summary>
            public void SetValue(double value, CPoint max, CPoint min)
        {
            if (Double.IsNaN(value)) {
                return;
            }

            try
            { 
                // Clamping to 0 to 100 keeps the result between min and max when max is at least
                // min.
                if (value < 0)
                    value = 0;

                if (value > 100)
                    value = 100;

                // Example: min 0, max 200 and value 25 give 25 * 200 * 0.01 + 0 = 50.
                double val = (value) * (max.Value - min.Value) * 0.01 + min.Value;

                // The precision raise is computed from the percentage input, not from the scaled
                // result. Example: 25 gives 1 digit.
                if (m_precision < SetPrecision(value))
                {
                    m_precision = SetPrecision(value);
                }
                value_current = Round(val);
            }
            catch { }
        }
        
        /// <summary>
        /// Same scaling as the three-argument overload, but brun false forces the value to 0
        /// without rounding, even when min is not 0.
        /// </summary>
        public void SetValue(double value, CPoint max, CPoint min, bool brun)
        {
            if (Double.IsNaN(value)) {
                return;
            }
            try
            { 
            if (brun)
            {
                if (value < 0)
                    value = 0;

                if (value > 100)
                    value = 100;

                double val = (value ) * (max.Value - min.Value) * 0.01 + min.Value;
                if (m_precision < SetPrecision(value))
                {
                    m_precision = SetPrecision(value);
                }
                value_current = Round(val);
            }
            else               
                value_current = 0;
            }

            catch { }

        }
        /// <summary>
        /// True for the imperial units fahrenheit, fahrenheit_Td, tonR, psia, psig, psid,
        /// gallon_per_minute_us and pound_per_second. Every other unit, including any not listed,
        /// gives false.
        /// </summary>
        public bool isIP() {

                switch (m_Unit) {
                    case enUnit.fahrenheit:
                        return true;
                    case enUnit.celsius:
                        return false;
                    case enUnit.amperes:
                        return false;
                    case enUnit.kilowatt:
                        return false;
                    case enUnit.kilowatt_refrig:
                        return false;
                    case enUnit.tonR:
                        return true;
                    case enUnit.psia:
                        return true;
                    case enUnit.psig:
                        return true;
                    case enUnit.kpag:
                        return false;
                    case enUnit.kpa:
                        return false;
                    case enUnit.hertz:
                        return false;
                    case enUnit.kilo_hertz:
                        return false;
                    case enUnit.rpm:
                        return false;
                    case enUnit.percent:
                        return false;
                    case enUnit.number:
                        return false;
                    case enUnit.liters_per_second:
                        return false;
                    case enUnit.gallon_per_minute_us:
                        return true;
                    case enUnit.volts:
                        return false;
                    case enUnit.kg_per_second:
                        return false;
                    case enUnit.pound_per_second:
                        return true;
                    case enUnit.none:
                        return false;
                    case enUnit.millisecond:
                        return false;
                    case enUnit.second:
                        return false;
                    case enUnit.minute:
                        return false;
                    case enUnit.hour:
                        return false;
                    case enUnit.day:
                        return false;
                    case enUnit.week:
                        return false;
                    case enUnit.month:
                        return false;
                    case enUnit.year:
                        return false;
                    case enUnit.boolean:
                        return false;
                    case enUnit.psid:
                        return true;
                    case enUnit.kpad:
                        return false;
                    case enUnit.fahrenheit_Td:
                        return true;
                    case enUnit.Celsius_Td:
                        return false;
                    case enUnit.kJ_per_kilogram_per_kelvin:
                        return false;
                    default:
                        return false;
                }
        }
        /// <summary>
        /// Each call returns a new snapshot of the current value and index, so later changes to
        /// this point do not reach it.
        /// </summary>
        public RemoteDataPoint GetRemoteData()
        {
            return new RemoteDataPoint(this.Value, this.XmlIndex);
        }

        public string Slocater
        {
            get
            {
                return _sloc;
            }
            set
            {
                _sloc = value;
               
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        public int XmlIndex {
            get
            {
                return _xmlIndex;
            }
            set
            {
                _xmlIndex = value;
            }
        }

        /// <summary>
        /// Read-only, so writes go through the SetValue family or the public value_current field.
        /// </summary>
        public double Value
        {
            get
            {
                return value_current;
            }
        }

        public enUnit Unit
        {           
            get
            {
                return m_Unit;
            }
            set
            {
                m_Unit = value;
            }
        }

        public int Precision
        {
            get
            {
                return m_precision;
            }
            set
            {
                // Out-of-range precision is silently ignored. Keeping digits within 0 to 14 stays
                // inside the range Math.Round accepts.
                if (value >= 0 && value < 15)
                {
                    m_precision = value;
                }
            }
        }

        /// <summary>
        /// Rounds to the current precision but does not store the result. If rounding throws, the
        /// stored value comes back, so an assignment from it leaves the point unchanged.
        /// </summary>
        public double Round(double source) {
            try {
                // Coefficient and kJ per kg per K values are returned unrounded.
                if (m_Unit == enUnit.coefficient || m_Unit == enUnit.kJ_per_kilogram_per_kelvin) {
                    return (source);
                }
                return Math.Round(source, m_precision);
            }
            catch { return value_current; }
        }
        
        /// <summary>
        /// Rounds the stored value without saving it. Unlike Round(double), only the coefficient
        /// unit is exempt here.
        /// </summary>
        public double Round()
        {
            try {
                if (m_Unit == enUnit.coefficient) {
                    return (Value);
                }
                return Math.Round(Value, m_precision);
            }
            catch { return value_current; }
        }
    }
    
    /// <summary>
    /// A configurable setting with a unit, limits and access level. CUnit's underscore methods
    /// convert it in place.
    /// </summary>
    [Serializable]
        public class ConfigParam
        {
            private int _id;
        private enUnit _unit;
            private string _description;
            private double _value;
            private double _highlimit;
            private double _lowlimit;
            private int _accesslevel;
           
                       
            /// <summary>
            /// The default has id 999 and limits of ±999999, so it accepts almost any value.
            /// </summary>
            public ConfigParam() {
                _id = 999;
                _unit = enUnit.none;
                _description = "";
                _value = 0;
                _highlimit = 999999;
                _lowlimit = -999999;
                _accesslevel = 0;
            }

        /// <summary>
        /// Clamps the initial value into the low-to-high range. Example: with limits 0 to 10, 15
        /// becomes 10 and -3 becomes 0.
        /// </summary>
        public ConfigParam(int id, enUnit unit, string description, double value, double highlimit, double lowlimit, int accesslevel)
        {
            _id = id;
                _unit = unit;
                _description = description;
                _highlimit = highlimit;
                _lowlimit = lowlimit;
                _accesslevel = accesslevel;
                
                // NaN fails every comparison here and below, so _value stays at 0.
                if(lowlimit <= value  && value <= highlimit)
                {
                    _value = value;
                }
                else
                {
                    // If lowlimit exceeds highlimit, a value below lowlimit takes lowlimit, and
                    // one between them takes highlimit. Example: limits 10 to 0 with value 20
                    // gives 0.
                    if (lowlimit > value)
                    {
                        _value = lowlimit;
                    }
                    else if (value > highlimit)
                    {
                        _value = highlimit;
                    }
                }
              
        
        }

            
        /// <summary>
        /// XmlSerializer writes this property under the element name ID.
        /// </summary>
        [XmlElement(ElementName = "ID")]
        public int Id
            {
                get
                {
                    return _id;
                }
                set
                {
                    _id = value;
                }
            }        

            public enUnit Unit
            {
                get
                {
                    return _unit;
                }
                set
                {
                    _unit = value;
                }
            }
            public string Description
            {
                get
                {
                    return _description;
                }
                set
                {
                    _description = value;
                }
            }

            /// <summary>
            /// The setter does not clamp, and values written after construction may lie outside the
            /// limits.
            /// </summary>
            public double Value
            {
                get
                {
                    return _value;
                }
                set
                {
                    _value = value;
                }
            }
            public double HighLimit
            {
                get
                {
                    return _highlimit;
                }
                set
                {
                    _highlimit = value;
                }
            }
            public double LowLimit
            {
                get
                {
                    return _lowlimit;
                }
                set
                {
                    _lowlimit = value;
                }
            }

            public int AccessLevel
            {
                get
                {
                    return _accesslevel;
                }
                set
                {
                    _accesslevel = value;
                }
            }      

    }
    
        /// <summary>
        /// Describes one hardware I/O point by name, function, type string and index.
        /// </summary>
        [Serializable]
        public class hwPointConfig
        {
            private string _name;
            private string _function;
            private string _type;
        private int _pointIndex;

        public hwPointConfig() {
                _name = string.Empty;
                _function = string.Empty;
                _type = string.Empty;
            }

            /// <summary>
            /// Func is stored in Function and FuncName in Name, so the argument order differs from
            /// the property order.
            /// </summary>
            public hwPointConfig(String Func, string FuncName, string iotype, int index)
            {
                _name = FuncName;
                _function = Func;
                _type = iotype;
                _pointIndex = index;
            }

            public string Name
            {
                get
                {
                    return _name;
                }
                set
                {
                    _name = value;
                }
            }
            public string Function
            {
                get
                {
                    return _function;
                }
                set
                {
                    _function = value;
                }
            }

            /// <summary>
            /// Serialized as Type rather than PointType.
            /// </summary>
            [XmlElement(ElementName = "Type")]
            public string PointType
            {
                get
                {
                    return _type;
                }
                set
                {
                    _type = value;
                }
            }
            /// <summary>
            /// Serialized as ID rather than PointIndex.
            /// </summary>
            [XmlElement(ElementName = "ID")]
            public int PointIndex
                {
                    get
                    {
                        return _pointIndex;
                    }
                    set
                    {
                        _pointIndex = value;
                    }
                }


        }

        /// <summary>
        /// A fault record with source level, view level, violated limit, circuit, message and
        /// creation time.
        /// </summary>
        [Serializable]
        public class FaultMsg{

            public enum SOURCE {
                Chiller = 0,
                Circuit = 1,
                Compressor = 2
            }

            public enum VIEWLEVEL
            {
                Operator = 0,
                Tech = 1,
                Oem = 2
            }
            
            private DateTime _timeStamp;
            private SOURCE _source;
            private VIEWLEVEL _viewlevel;
            private CPoint _limit;
            private int _circuitId;
            private string _msg;


            public FaultMsg()
            {
                
            }

            /// <summary>
            /// Contructor 
            /// </summary>
            /// <param name="source">The level of where the event had occurred</param>
            /// <param name="viewlevel">the authentication levell required for a user to programically reset the error</param>
            /// <param name="limit">The limit that was violated</param>
            /// <param name="refCircuit">Which circuit did it occur in</param>
            /// <param name="message">A log message of the event when it occured.</param>
            public FaultMsg(SOURCE source, VIEWLEVEL viewlevel,CPoint limit, int refCircuit,string message)
            {
                // The time is local (DateTime.Now) and taken at construction.
                _timeStamp = DateTime.Now;
                _source = source;
                _viewlevel = viewlevel;
                _limit = limit;
                _circuitId = refCircuit;
                _msg = message;
            }

            /// <summary>
            /// With XmlSerializer, only TimeStamp among these properties is written, because the
            /// others have no setter.
            /// </summary>
            public DateTime TimeStamp
            {
                get
                {
                    return _timeStamp;
                }
                set
                {
                    _timeStamp = value;
                }
            }

            public SOURCE Source
            {
                get
                {
                    return _source;
                }
            }


            public VIEWLEVEL ViewLevel
            {
                get
                {
                    return _viewlevel;
                }
            }

            public CPoint Limit
            {
                get
                {
                    return _limit;
                }
            }

            public int CircuitId
            {
                get
                {
                    return _circuitId;
                }
            }

            public string Message
            {
                get
                {
                    return _msg;
                }
            }
        }
        /// <summary>
        /// A series of doubles that converts to and from comma-separated text.
        /// </summary>
        [Serializable]
        public class TrendPoint {
        public double[] trend;
        /// <summary>
        /// This holds the entry count, set by both constructors to the array length.
        /// </summary>
        internal int size;

        public TrendPoint() {
        }

        /// <summary>
        /// The ArrayList is expected to hold doubles, since its elements are copied straight into a
        /// double array.
        /// </summary>
        public TrendPoint(ArrayList _trend) {
            trend = new double[_trend.Count];
            _trend.CopyTo(this.trend);
            this.size = trend.Length;
        }
        /// <summary>
        /// Parses comma-separated numbers with the invariant culture, so "1.5,2,3" gives three
        /// entries. A parse failure is swallowed, leaving earlier entries filled and the rest 0.
        /// </summary>
        public TrendPoint(String xmlstring) {
            try {
               
            String s = String.Copy(xmlstring);
            // size is always 0 on a new instance, so the count comes from the comma split. An
            // empty string gives one empty item, which fails to parse and leaves a single 0. A
            // null string throws and leaves trend null.
            if (this.size == 0)
            {
                this.size = s.Split(',').Length;
            }

            if (trend == null) {
                    this.trend = new double[size];
                }

                char[] delimiter = { ',' };
            string[] values = s.Split(delimiter);

            for (int i = 0; i < size; i++) {
                this.trend[i] = Convert.ToDouble(values[i], CultureInfo.InvariantCulture);
            }
            }
            catch { }
        }


        /// <summary>
        /// Builds the inverse of the string constructor: values joined by commas with no trailing
        /// separator, e.g. {1.5, 2} gives "1.5,2". Values are written with the invariant culture,
        /// so the decimal separator is always a period and never splits a value.
        /// </summary>
        public string getXMLrecords() {
        // Each value is followed by a comma, and the final comma is removed afterwards.
        String records = String.Empty;
            foreach (double d in trend) {
            records += Convert.ToString(d, CultureInfo.InvariantCulture) + ",";
        }




        // For an empty trend, records is still empty here, and Remove with start index -1 throws
        // ArgumentOutOfRangeException.
        records = records.Remove(records.Length - 1, 1);
        return records;
    }


}


        /// <summary>
        /// A value paired with an XML index, as produced by CPoint.GetRemoteData.
        /// </summary>
        [Serializable]
        public class RemoteDataPoint
        {
            private int _Index;
            private double _value;


            public RemoteDataPoint() {
            this.Value = 0;
            this.Index = 0;
       
            }
            /// <summary>
            /// Both values go through the property setters, which store them unchanged.
            /// </summary>
            public RemoteDataPoint(double _value, int _index)
            {
                this.Value = _value;
                this.Index = _index;
            }

        public int Index {
                get {
                    return _Index ;
                }
            set {
                    _Index=value;
            }
            }

            public double Value {
                get {
                    return _value;
                }
                set {
                _value = value;
                }
            }
}
}
