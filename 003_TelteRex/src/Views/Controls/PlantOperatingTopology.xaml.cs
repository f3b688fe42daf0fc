/*
 * Hosts the operating topology for one asset and exposes OpenAssemblyEquipmentCommand through Tag,
 * taken from the hosting window's DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using TelteRex.Services;
using TelteRex.ViewModels;

namespace TelteRex.Views.Controls;

/// <summary>Visual assembly for one operating asset and its measurable interfaces.</summary>
public partial class PlantOperatingTopology : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Defaults to 230.
    /// </summary>
    public static readonly DependencyProperty MaximumTopologyHeightProperty=DependencyProperty.Register(nameof(MaximumTopologyHeight),typeof(double),typeof(PlantOperatingTopology),new PropertyMetadata(230.0));
    public double MaximumTopologyHeight{get=>(double)GetValue(MaximumTopologyHeightProperty);set=>SetValue(MaximumTopologyHeightProperty,value);}
    public PlantOperatingTopology()
    {
        // The window is resolved on Loaded, when the control is in a window's tree. Clearing the
        // binding on Unloaded drops the link to that window.
        InitializeComponent();Loaded+=(_,_)=>SetBinding(FrameworkElement.TagProperty,new Binding("DataContext.OpenAssemblyEquipmentCommand"){Source=Window.GetWindow(this)});Unloaded+=(_,_)=>System.Windows.Data.BindingOperations.ClearBinding(this,FrameworkElement.TagProperty);
    }
}
