/*
 * Recalibrates a copied compressor behavior so that its STARTING and RUNNING curves sit at the
 * evaporating and condensing temperatures implied by a design basis, then returns the copy with a
 * design-point summary. The reference point of the RUNNING curve supplies the original saturation
 * temperatures, a superheat baseline and an effective compression exponent. Every point in the two
 * curves is shifted by the change in saturation temperature, with the shift blended in over time
 * for STARTING, and its pressures and temperatures are rewritten. Other tables and other values
 * are left as they were, and the tables JSON and its hash are regenerated.
 */
namespace TelteRex.Services;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TelteRex.Models;

/// <summary>
/// Applies an explicitly requested engineering pressure/temperature calibration over a retained state model.
/// This is not a substitute for manufacturer mapping or physical validation.
/// </summary>
public static class CompressorDesignCalibration
{
    /// <summary>
    /// Curve pressures are stored in psi. They are converted to kPa on every read and back to psi
    /// on every write, so pressures inside the calculation are in kPa.
    /// </summary>
    private const double PsiToKpa = 6.894757293d;
    public static (ProjectBehaviorAsset Behavior, CompressorDesignPoint Point) Calculate(
        ProjectBehaviorAsset original,
        int number,
        string model,
        string refrigerant,
        ProjectDesignBasis design,
        EngineeringSetup settings)
    {
        // All edits go to the result of Copy; the original is only passed to it.
        var behavior = ProjectSystemDesignService.Copy(original);
        var tables = JsonSerializer.Deserialize<StateSimulationTableSet>(behavior.TableJson, ProjectSystemDesignService.Options)
                     ?? throw new InvalidOperationException("The compressor behavior table is missing.");
        var reference = tables.GetTable(CompressorState.RUNNING);
        if (reference?.DataPoints.Count is not > 0) throw new InvalidOperationException("A RUNNING reference curve is required.");
        // The reference operating point is read with arguments 100 and 0. Its pressures and
        // temperatures anchor every shift below.
        var s = reference.GetValues(100, 0);
        // Evaporating temperature is the evaporator leaving-water temperature minus the approach:
        // 7 °C with a 3 K approach gives 4 °C.
        var te = (design.EvaporatorLeavingCelsius ?? throw new InvalidOperationException("Leaving-water temperature is required.")) - settings.EvaporatorApproachKelvin;
        // An explicit condensing setting wins. Otherwise air-cooled plants use ambient plus
        // approach, and other condenser types use condenser leaving water plus approach, e.g. 35
        // °C + 2 K = 37 °C.
        var tc = settings.CondensingCelsius ?? (design.CondenserType == PlantTestCondenserType.AirCooled
            ? settings.AmbientCelsius + settings.CondenserApproachKelvin
            : (design.CondenserLeavingCelsius ?? throw new InvalidOperationException("Condenser leaving-water temperature is required.")) + settings.CondenserApproachKelvin);
        // These checks run after te and tc are derived, so missing inputs fail first. A zero or
        // negative lift is rejected before any curve is touched.
        if (settings.EvaporatorApproachKelvin <= 0 || settings.CondenserApproachKelvin <= 0 ||
            settings.SuctionSuperheatKelvin <= 0 || tc <= te)
        {
            throw new InvalidOperationException("Approaches and suction superheat must be positive, with condensing temperature above evaporating temperature.");
        }
        var oldTe = Sat(s, "SuctionPressure");
        var oldTc = Sat(s, "DischargePressure");
        // Running points keep their own offset from this reference superheat when the superheat
        // target is applied.
        var referenceSh = Value(s, "SuctionTemperature") - oldTe;
        var exponent = Exponent(s);
        double Exponent(Dictionary<string,double> values)
        {
            // The ratio uses absolute pressures: psi is converted to kPa and 101.325 kPa is added
            // to the gauge reading. The exponent is ln(Td/Ts)/ln(ratio) with temperatures in
            // kelvin, so 10 °C to 70 °C at ratio 3 gives ln(1.212)/ln(3) ≈ 0.175. Non-finite
            // values and values outside (0, 0.5] are rejected.
            var r = (Value(values, "DischargePressure") * PsiToKpa + 101.325d) / (Value(values, "SuctionPressure") * PsiToKpa + 101.325d);
            var n = Math.Log((Value(values, "DischargeTemperature") + 273.15d) / (Value(values, "SuctionTemperature") + 273.15d)) / Math.Log(r);
            if (!double.IsFinite(n) || n <= 0 || n > 0.5d) throw new InvalidOperationException("Reference compressor temperatures and pressure ratio do not define a usable compression model.");
            return n;
        }
        double Sat(Dictionary<string,double> values,string key)=>EngineeringSaturationProperties.TemperatureCelsius(refrigerant, Value(values,key)*PsiToKpa);
        foreach (var table in tables.Tables.Values.Where(t=>t.State is CompressorState.STARTING or CompressorState.RUNNING))
        {
            // STARTING points blend by their share of the table's time span. The earliest point
            // keeps its own saturation temperatures and superheat, and the last point is fully
            // shifted. When the span is 0, every point takes the full blend.
            var max = table.DataPoints.Max(p=>p.TimeInState);
            foreach (var point in table.DataPoints)
            {
                var blend = table.State == CompressorState.STARTING && max > 0 ? Math.Clamp(point.TimeInState / max, 0d, 1d) : 1d;
                Transform(point.Values, blend, table.State == CompressorState.STARTING);
            }
        }
        void Transform(Dictionary<string,double> values,double blend,bool starting)
        {
            // Points that lack either pressure are left untouched.
            if (!values.ContainsKey("SuctionPressure") || !values.ContainsKey("DischargePressure")) return;
            var newSuctionSat = Sat(values,"SuctionPressure")+(te-oldTe)*blend;
            var newDischargeSat = Sat(values,"DischargePressure")+(tc-oldTc)*blend;
            // Only fully blended points, meaning every RUNNING point and STARTING points at the
            // end of the span, must keep discharge saturation above suction saturation.
            if (newDischargeSat <= newSuctionSat && blend >= 1d) throw new InvalidOperationException("Calibration produces a non-positive lift in an operating curve.");
            // Running points keep their deviation from the reference superheat: with a reference
            // of 8 K and a target of 5 K, a point at 10 K becomes 7 K.
            var refSh=Value(values,"SuctionTemperature")-Sat(values,"SuctionPressure");
            // Startup blends from retained startup reference to the design target.
            var sh = starting ? refSh * (1d - blend) + settings.SuctionSuperheatKelvin * blend : refSh + settings.SuctionSuperheatKelvin - referenceSh;
            if (sh < 0) throw new InvalidOperationException("Calibration produces negative suction superheat in an operating curve. Review the reference curve or superheat target.");
            var newSuctionPressureKpag=EngineeringSaturationProperties.PressureKpag(refrigerant,newSuctionSat);
            var newDischargePressureKpag=EngineeringSaturationProperties.PressureKpag(refrigerant,newDischargeSat);
            var newSuctionT=newSuctionSat+sh;
            // Discharge temperature is the absolute suction temperature times the absolute
            // pressure ratio raised to the reference exponent. For STARTING points it is then
            // blended with the point's original discharge temperature.
            var newDischargeT=(newSuctionT+273.15d)*Math.Pow((newDischargePressureKpag+101.325d)/(newSuctionPressureKpag+101.325d),exponent)-273.15d;
            newDischargeT=Value(values,"DischargeTemperature")*(1d-blend)+newDischargeT*blend;
            // Pressures go back in psi. Saturation temperatures and both superheats are written as
            // well, so the stored derived values agree with the new pressures.
            values["SuctionPressure"]=newSuctionPressureKpag/PsiToKpa;
            values["DischargePressure"]=newDischargePressureKpag/PsiToKpa;
            values["SuctionTemperature"]=newSuctionT;
            values["DischargeTemperature"]=newDischargeT;
            values["SuctionSatTemperature"]=newSuctionSat;
            values["DischargeSatTemperature"]=newDischargeSat;
            values["SuctionSuperheat"]=sh;
            values["DischargeSuperheat"]=newDischargeT-newDischargeSat;
        }
        tables.Metadata.Warnings.Add("Engineering pressure/temperature calibration: reference effective polytropic model; capacity and electrical curves retained. Not a manufacturer performance selection.");
        tables.Metadata.ValidationStatus = "Engineering calibration; runtime validation required";
        // The hash is computed over exactly the stored JSON text, so it must follow any change to
        // TableJson.
        behavior.TableJson = JsonSerializer.Serialize(tables, options: null);
        behavior.TableSha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(behavior.TableJson)));
        // This is read after the curves were rewritten. The design point reports pressures in kPa,
        // superheats measured against te and tc, and the absolute pressure ratio.
        var v = reference.GetValues(100, 0);
        var designPoint=new CompressorDesignPoint(number,model,refrigerant,te,tc,v["SuctionPressure"]*PsiToKpa,
            v["DischargePressure"]*PsiToKpa,v["SuctionTemperature"],v["DischargeTemperature"],
            v["SuctionTemperature"]-te,v["DischargeTemperature"]-tc,(v["DischargePressure"]*PsiToKpa+101.325d)/(v["SuctionPressure"]*PsiToKpa+101.325d),
            "Engineering dew tables (Ambrose-Walton correlation); effective polytropic exponent from original RUNNING curve; electrical/capacity data retained");
        return (behavior, designPoint);
    }
    private static double Value(Dictionary<string,double> values,string key)=>
        values.TryGetValue(key, out var value) && double.IsFinite(value)
            ? value
            : throw new InvalidOperationException($"Missing finite compressor reference: {key}");
}
