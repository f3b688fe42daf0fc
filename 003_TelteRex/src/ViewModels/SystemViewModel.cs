/*
 * Adapts I/O points for display and editing. AssemblyIoPoint shows the last snapshot value,
 * converted to Fahrenheit for TI points when TemperatureMetric is false. Setting Value or State
 * sends the metric value to the write callback without changing the shown value, which only moves
 * when Update applies the next snapshot.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;

namespace TelteRex.ViewModels;
public sealed record AssemblyIoChoice(string MachineId, string DeviceId, string Label);
public sealed class AssemblyIoPoint : ObservableObject
{
    private double _value; private readonly Action<double> _write;
    public string Id { get; } public string Name { get; } public string Function { get; } public string Kind { get; }
    public string Detail { get; private set; } = ""; public bool IsReadOnly { get; private set; } public bool TemperatureMetric { get; set; } = true;
    public AssemblyIoPoint(string id,string name,string function,string kind,Action<double> write){Id=id;Name=name;Function=function;Kind=kind;_write=write;}
    /// <summary>
    /// For example, with Kind "TI", metric off and 20 stored, reads give 68, and writing 68 sends
    /// 20. The write is skipped when the point is read-only, the value is unchanged or it is not
    /// finite.
    /// </summary>
    public double Value { get => Kind=="TI"&&!TemperatureMetric?_value*1.8+32:_value; set { var n=Kind=="TI"&&!TemperatureMetric?(value-32)/1.8:value; if(!IsReadOnly&&n!=_value&&double.IsFinite(n))_write(n); } }
    /// <summary>
    /// NaN from a non-Good point reads as false. Setting true writes 1 through Value.
    /// </summary>
    public bool State { get => double.IsFinite(_value)&&_value!=0; set => Value=value?1:0; }
    /// <summary>
    /// Non-Good quality or a null value stores NaN; the empty property name tells bindings to refresh
    /// every property.
    /// </summary>
    internal void Update(SystemPointSnapshotEntry point,bool writable,string owner){_value=point.State is {Quality:SystemPointQuality.Good,Value:not null}?Convert.ToDouble(point.State.Value):double.NaN;IsReadOnly=!writable;Detail=$"{point.State.Quality} · {owner}";OnPropertyChanged(string.Empty);}
}
