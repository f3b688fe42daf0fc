/*
 * Binds the injected view model as the page's data context and gates the page behind a license
 * check: each time the page loads, a lock overlay is shown unless the "Personalization" feature is
 * licensed, and its button leads to the license page.
 */
using System.Windows;
using System.Windows.Controls;
using TelteRex.Services;
using TelteRex.ViewModels;

namespace TelteRex.Views;

public partial class PersonalizationPage : Page
{
    private readonly ILicenseService _licenseService;
    private readonly INavigationService _navigationService;

    public PersonalizationPage(PersonalizationViewModel viewModel, ILicenseService licenseService, INavigationService navigationService)
    {
        InitializeComponent();
        DataContext = viewModel;
        _licenseService = licenseService;
        _navigationService = navigationService;
        
        // The check runs on Loaded rather than in the constructor, so the overlay is re-evaluated
        // whenever the page is loaded again.
        Loaded += PersonalizationPage_Loaded;
    }

    private void PersonalizationPage_Loaded(object sender, RoutedEventArgs e)
    {
        if (!_licenseService.HasFeature("Personalization"))
        {
            LockOverlay.Visibility = Visibility.Visible;
        }
        else
        {
            LockOverlay.Visibility = Visibility.Collapsed;
        }
    }

    private void GoToLicense_Click(object sender, RoutedEventArgs e)
    {
        _navigationService.NavigateTo<LicensePage>();
    }
}
