using System.Reflection;
using System.Runtime.CompilerServices;
using TelteRex.ViewModels;

namespace Tests.ViewModels;

public class ChartPanelVmTests
{
    [Fact]
    public void A_base_taller_than_the_cap_is_kept()
    {
        // The constructor builds WPF point collections; the height rule reads only the scale.
        var panel = RuntimeHelpers.GetUninitializedObject(typeof(ChartPanelVm));
        var resolve = typeof(ChartPanelVm).GetMethod("ResolveStripHeight", BindingFlags.NonPublic | BindingFlags.Instance)!;

        Assert.Equal(700d, resolve.Invoke(panel, [700d]));
    }
}
