/*
 * Code-behind for the About page: it sets the injected view model as DataContext and rearranges
 * the hero area whenever its size changes.
 */
using System.Windows;
using System.Windows.Controls;
using TelteRex.ViewModels;

namespace TelteRex.Views;

public partial class AboutApplicationPage : Page
{
    public AboutApplicationPage(AboutApplicationViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void AboutHero_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Below 760 px wide, the information block moves under the artwork and spans both columns.
        // The artwork shrinks from 260×348 to 180×241 and gets a bottom margin instead of a right
        // one.
        var stacked = AboutHero.ActualWidth < 760;
        Grid.SetRow(AboutInformation, stacked ? 1 : 0);
        Grid.SetColumn(AboutInformation, stacked ? 0 : 1);
        Grid.SetColumnSpan(AboutInformation, stacked ? 2 : 1);
        Grid.SetColumnSpan(AboutArtwork, stacked ? 2 : 1);
        AboutArtwork.Width = stacked ? 180 : 260;
        AboutArtwork.Height = stacked ? 241 : 348;
        AboutArtwork.Margin = stacked ? new Thickness(0, 0, 0, 24) : new Thickness(0, 0, 32, 0);
    }
}
