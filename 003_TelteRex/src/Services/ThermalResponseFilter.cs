/*
 * Smooths a target value over time by first capping how fast it may rise or fall, then passing the
 * capped value through a first-order lag. Each stage keeps a current value and an initialized
 * flag, and its first update, or any update with a non-positive time step, snaps straight to the
 * input. PointDynamicsPipeline owns one of each stage, and its snapshot methods save and restore
 * both so a stream can resume without a jump.
 */
namespace TelteRex.Services;

/// <summary>
/// A null or non-positive limit leaves that direction unlimited; for example, value 10, target 20,
/// rise 2/s and dt 1.5 s give 13.
/// </summary>
public sealed class RateLimiter{ internal void Restore(bool initialized,double value){IsInitialized=initialized;Value=value;} public bool IsInitialized{get;private set;} public double Value{get;private set;} public double Update(double target,double dtSeconds,double? maxRisePerSecond,double? maxFallPerSecond){ if(!IsInitialized||dtSeconds<=0){IsInitialized=true;Value=target;return Value;} var delta=target-Value; if(delta>0&&maxRisePerSecond is double rise&&rise>0) delta=Math.Min(delta,rise*dtSeconds); else if(delta<0&&maxFallPerSecond is double fall&&fall>0) delta=Math.Max(delta,-fall*dtSeconds); Value+=delta; return Value;} public void Reset(){IsInitialized=false;Value=0;}}
/// <summary>
/// The step uses alpha = dt/(tau+dt): tau 9 s and dt 1 s give 0.1, so value 10 moving toward input
/// 20 becomes 11. A missing or non-positive tau passes the input through unchanged.
/// </summary>
public sealed class FirstOrderFilter{ internal void Restore(bool initialized,double value){IsInitialized=initialized;Value=value;} public bool IsInitialized{get;private set;} public double Value{get;private set;} public double Update(double input,double dtSeconds,double? tauSeconds){ if(tauSeconds is null or<=0){IsInitialized=true;Value=input;return Value;} if(!IsInitialized||dtSeconds<=0){IsInitialized=true;Value=input;return Value;} var tau=tauSeconds.Value; var alpha=dtSeconds/(tau+dtSeconds); Value+=(input-Value)*alpha; return Value;} public void Reset(){IsInitialized=false;Value=0;}}
public sealed class PointDynamicsPipeline
{
    private readonly RateLimiter _rateLimiter = new();
    private readonly FirstOrderFilter _filter = new();

    internal Models.DynamicsPipelineSnapshot CaptureState() =>
        new(_rateLimiter.IsInitialized,_rateLimiter.Value,_filter.IsInitialized,_filter.Value);

    internal void RestoreState(Models.DynamicsPipelineSnapshot state)
    {
        _rateLimiter.Restore(state.RateInitialized,state.RateValue);
        _filter.Restore(state.FilterInitialized,state.FilterValue);
    }

    public double Update(double target,double dtSeconds,
        double? maxRisePerSecond,double? maxFallPerSecond,double? tauSeconds)
    {
        // Rate limiting runs first, and the filter smooths its already-capped output.
        var limited=_rateLimiter.Update(target,dtSeconds,maxRisePerSecond,maxFallPerSecond);
        return _filter.Update(limited,dtSeconds,tauSeconds);
    }

    public void Reset(){_rateLimiter.Reset();_filter.Reset();}
}
