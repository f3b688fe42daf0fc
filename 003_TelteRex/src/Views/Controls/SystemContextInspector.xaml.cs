using System.Windows;
using System.Windows.Controls;
using TelteRex.ViewModels;

namespace TelteRex.Views.Controls;

/// <summary>A compact, command-free inspector for the System Context view's rich selection tree.</summary>
public partial class SystemContextInspector : UserControl
{
    public SystemContextInspector() => InitializeComponent();

    private void OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Only the item id goes to the view model, and selections that are not SystemContextItem
        // are ignored.
        if (DataContext is SystemContextViewModel vm && e.NewValue is SystemContextItem item) vm.Select(item.Id);
    }
}
