/*
 * Code-behind for a user control that only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using TelteRex.ViewModels;

namespace TelteRex.Views.Controls;

public partial class AssemblyOptimizationWorkspace:UserControl
{
    public AssemblyOptimizationWorkspace() => InitializeComponent();
}
