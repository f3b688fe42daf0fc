/*
 * Shows live assembly equipment over a page, swapping between the two as the assembly's active
 * state changes. Attach puts the page's existing content and a new view into one grid and shows
 * just one of them. Which one depends on the integration's plant composition, rechecked on every
 * property change while the page is loaded.
 */
using System.Windows;
using System.Windows.Controls;
using TelteRex.ViewModels;

namespace TelteRex.Views.Controls;

/// <summary>
/// Live assembly equipment that takes the place of a page's own content
/// while the assembly is active.
/// </summary>
public partial class AssemblyLiveEquipmentView : UserControl
{
    public AssemblyLiveEquipmentView() => InitializeComponent();

    public static void Attach(
        Page page,
        SystemIntegrationViewModel? integration,
        bool io = false)
    {
        if (integration == null)
            return;

        var standalone = (UIElement)page.Content;
        var view = new AssemblyLiveEquipmentView
        {
            EquipmentTabs = { SelectedIndex = io ? 1 : 0 }
        };
        var host = new Grid();
        // The content is detached from the page first, since it cannot join the grid while the
        // page is still its parent.
        page.Content = null;
        host.Children.Add(standalone);
        host.Children.Add(view);
        page.Content = host;

        void Update()
        {
            bool active = integration.PlantComposition?.IsAssemblyActive == true;
            view.DataContext = integration.PlantComposition;
            view.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            standalone.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
        }
        void PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args) => Update();

        // Subscribing only while loaded means an unloaded page drops its handler, and the Update
        // here catches changes missed meanwhile.
        page.Loaded += (_, _) =>
        {
            integration.PropertyChanged += PropertyChanged;
            Update();
        };
        page.Unloaded += (_, _) => integration.PropertyChanged -= PropertyChanged;
        Update();
    }
}
