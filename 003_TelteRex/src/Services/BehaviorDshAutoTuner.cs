/*
 * Raises the Starting and Running discharge-temperature curves by one shared lift, so that
 * discharge superheat, measured against a refrigerant saturation table, stays at or above the low
 * limit plus margin. Tune first validates both curves. It then finds the lowest superheat along
 * each curve's segments, across the Starting-to-Running handoff, and at saturation knots crossed
 * between points. The lift is checked against the temperature ceiling before anything is written.
 * It is then applied to a JSON deep copy, so the source set is only read and a throw leaves no
 * curves changed.
 */
using TelteRex.Models;
using System.Text.Json;
namespace TelteRex.Services;
public sealed record DshStateTuningResult(CompressorState State,double MinimumBeforeK,double MinimumAfterK,double MaximumTemperatureC);
public sealed record DshTuningResult(StateSimulationTableSet Table,double LiftK,double TargetK,double TransitionMinimumBeforeK,IReadOnlyList<DshStateTuningResult> States,bool Changed);
public static class BehaviorDshAutoTuner
{
    public const string SourceType="AutoTuned";
    /// <summary>
    /// Point pressures are in psi and are converted to kPa gauge for saturation lookups. The 0.1 K
    /// reserve is the smallest allowed margin, the headroom kept below the temperature ceiling, and
    /// an extra amount added to any lift.
    /// </summary>
    const double PsiToKpag=6.894757,RoundingReserveK=.1;
    public static DshTuningResult Tune(StateSimulationTableSet source,string refrigerant,double lowLimitK,double marginK,
        double maximumTemperatureC)
    {
        if(!EngineeringSaturationProperties.Supports(refrigerant))throw new InvalidOperationException("This refrigerant has no bounded saturation table for DSH tuning.");
        if(!double.IsFinite(lowLimitK)||lowLimitK<0||!double.IsFinite(marginK)||marginK<RoundingReserveK||marginK>30||!double.IsFinite(maximumTemperatureC))throw new InvalidOperationException("Enter a DSH margin from 0.1 to 30 K and finite configured limits.");
        var targets=new[]{CompressorState.STARTING,CompressorState.RUNNING}.Select(state=>{var table=source.GetTable(state);
            if((table?.DataPoints.Count??0)==0)throw new InvalidOperationException($"{state}: discharge pressure and temperature data are required.");
            // Refuse to lift only the primary regime of a multi-regime curve.
            if(table.Regimes?.Count>0)throw new InvalidOperationException($"{state}: multiple running regimes require separate DSH review; no curves changed.");
            var expected=state==CompressorState.STARTING?LookupMode.TimeBasedInterpolation:LookupMode.DemandBasedInterpolation;
            if(table.LookupMode!=expected)throw new InvalidOperationException($"{state}: unsupported lookup mode for DSH tuning.");
            foreach(var p in table.DataPoints)
            {
                if(!double.IsFinite(p.TimeInState)||!double.IsFinite(p.Demand)||!p.Values.TryGetValue("DischargePressure",out var pressure)||
                    !double.IsFinite(pressure)||!p.Values.TryGetValue("DischargeTemperature",out var temp)||!double.IsFinite(temp))
                    throw new InvalidOperationException($"{state}: a point has missing or invalid discharge pressure/temperature.");
                // The result is discarded; the lookup runs on every point during validation,
                // before anything is copied.
                EngineeringSaturationProperties.TemperatureCelsius(refrigerant,pressure*PsiToKpag);
            }
            // Points are sorted by demand, or by time for the Starting curve, so neighbouring
            // points form the segments checked below.
            var points=table.DataPoints.OrderBy(p=>Axis(table,p)).ToArray();
            if(points.Select(p=>Axis(table,p)).Distinct().Count()!=points.Length)throw new InvalidOperationException($"{state}: duplicate curve coordinates require review before tuning.");
            return(table,points);
        }).ToArray();
        // There are 461 knots at saturation temperatures from -40 to 75 °C in 0.25 K steps (-40 +
        // 460 × 0.25 = 75). They are converted back to psi so they compare directly with point
        // pressures.
        double[] pressureKnots=Enumerable.Range(0,461).Select(i=>EngineeringSaturationProperties.PressureKpag(refrigerant,-40+i*.25)/PsiToKpag).ToArray();
        double minimumThrough(StateDataPoint a,StateDataPoint b)
        {
            double pa=a.Values["DischargePressure"],pb=b.Values["DischargePressure"],ta=a.Values["DischargeTemperature"],tb=b.Values["DischargeTemperature"];
            // This is the superheat at a fraction along the segment: linearly interpolated
            // temperature minus the saturation temperature at the linearly interpolated pressure.
            double difference(double fraction)=>ta+(tb-ta)*fraction-EngineeringSaturationProperties.TemperatureCelsius(refrigerant,(pa+(pb-pa)*fraction)*PsiToKpag);
            double minimum=Math.Min(difference(0),difference(1));
            // Also check every saturation-table knot pressure crossed between the two points.
            if(Math.Abs(pb-pa)>1e-10)foreach(var pressure in pressureKnots.Where(p=>p>Math.Min(pa,pb)&&p<Math.Max(pa,pb)))minimum=Math.Min(minimum,difference((pressure-pa)/(pb-pa)));
            return minimum;
        }
        // Each point pairs with its successor. The last point pairs with itself, so a one-point
        // curve still yields its own superheat.
        var minima=targets.Select(t=>t.points.Select((point,i)=>minimumThrough(point,t.points[Math.Min(i+1,t.points.Length-1)])).Min()).ToArray();
        // Also check the handoff from the last Starting point to each Running point.
        var startingExit=targets[0].points[^1];
        // The last Starting point is paired with every Running point, not just the first one.
        double transitionMinimumBeforeK=targets[1].points.Min(point=>minimumThrough(startingExit,point));
        var minimumWithMargin=lowLimitK+marginK;
        double overallMinimumK=Math.Min(minima.Min(),transitionMinimumBeforeK);
        // Example: a 10 K limit and 5 K margin with a lowest superheat of 12.3456 K gives 15 + 0.1
        // - 12.3456 = 2.7544, rounded up to 2.755 K. A minimum of 15 K or more gives no lift.
        double lift=overallMinimumK>=minimumWithMargin?0
            // Round up to 0.001 K so the requested margin plus a small reserve is kept.
            :Math.Ceiling((minimumWithMargin+RoundingReserveK-overallMinimumK)*1000)/1000;
        foreach(var t in targets)
        {
            // Only the hottest point matters, because every point rises by the same lift.
            var adjusted=t.points.Max(p=>p.Values["DischargeTemperature"])+lift;
            if(adjusted>maximumTemperatureC-RoundingReserveK)throw new InvalidOperationException($"{t.table.State}: tuning requires {adjusted:F1} °C, above the allowed {maximumTemperatureC:F1} °C discharge-temperature limit. Review pressure/temperature curves or reduce the requested margin; no curves changed.");
        }
        var table=JsonSerializer.Deserialize<StateSimulationTableSet>(JsonSerializer.Serialize(source))!;
        // A zero lift still counts as a change when either curve lacks the coupling flag, so the
        // metadata below gets set.
        bool changed=lift>0||targets.Any(t=>!t.table.Metadata.CoupleDischargeSuperheatDynamics);
        if(changed)foreach(var state in new[]{CompressorState.STARTING,CompressorState.RUNNING})
        {
            // Pressures are unchanged, so saturation is recomputed only to rewrite it. Superheat
            // is taken from the lifted temperature, rounded to 0.1 K, and stored under both
            // superheat keys.
            var curve=table.GetTable(state);foreach(var point in curve.DataPoints)
            {point.Values["DischargeTemperature"]+=lift;
                double saturation=EngineeringSaturationProperties.TemperatureCelsius(refrigerant,point.Values["DischargePressure"]*PsiToKpag);
                point.Values["DischargeSatTemperature"]=saturation;point.Values["DischargeSuperheat"]=point.Values["DSH"]=Math.Round(point.Values["DischargeTemperature"]-saturation,1);}
            // Anchor sets for the three rewritten variables are dropped, leaving the rewritten
            // point values as their only source.
            curve.AnchorSets?.RemoveAll(a=>a.Variable is "DischargeTemperature" or "DischargeSuperheat" or "DSH");
            curve.Metadata.SourceType=SourceType;curve.Metadata.CoupleDischargeSuperheatDynamics=true;
            curve.Metadata.Description+=$" DSH auto-tuned: temperature +{lift:F3} K, target {lowLimitK+marginK:F2} K; review required.";curve.Origin=TableOrigin.Synthetic;
        }
        // Any change resets the set-level validation status and clears its date.
        if(changed){table.Metadata.ValidationStatus="Unvalidated";table.Metadata.ValidationDate=null;}
        // MinimumAfterK is the earlier minimum plus the lift. This holds because the lift shifts
        // every temperature equally while the saturation temperatures stay fixed.
        return new(table,lift,lowLimitK+marginK,transitionMinimumBeforeK,[.. targets.Select((t,i)=>new DshStateTuningResult(t.table.State,minima[i],minima[i]+lift,t.points.Max(p=>p.Values["DischargeTemperature"])+lift))],changed);
    }
    /// <summary>
    /// Demand is the axis for every lookup mode except time-based interpolation.
    /// </summary>
    static double Axis(StateSimulationTable table,StateDataPoint p)=>table.LookupMode!=LookupMode.TimeBasedInterpolation?p.Demand:p.TimeInState;
}
