using TelteRex.Models;
using TelteRex.ViewModels;
using PidLab.Core;

namespace TelteRex.Services;

/// <summary>
/// Read-only command-line diagnostics for the application-level system-architecture migration checks.
/// </summary>
public sealed partial class SystemArchitectureValidationCliService
{
    private sealed partial class ValidationLicenseService : ILicenseService
    {
        /// <summary>
        /// Licence change notices are ignored; there is no user interface to refresh.
        /// </summary>
        public void NotifyLicenseChanged()
        {
        }
    }

    /// <summary>
    /// Stands in for navigation so services that require INavigationService can be built
    /// headlessly.
    /// </summary>
    private sealed class ValidationNavigationService : INavigationService
    {
        /// <summary>
        /// The empty accessors discard every handler, so subscribers are never kept alive and this
        /// event never fires.
        /// </summary>
        public event EventHandler<Type>? NavigationRequested
        {
            add { }
            remove { }
        }

        /// <summary>
        /// Never raised, because CanGoBack is fixed at false.
        /// </summary>
        public event EventHandler? CanGoBackChanged
        {
            add { }
            remove { }
        }

        public bool CanGoBack => false;

        public void NavigateTo<T>() where T : class
        {
            // Validation mode has no user interface and must not trigger navigation.
        }

        public void NavigateTo(Type pageType)
        {
            // Validation mode has no user interface and must not trigger navigation.
        }

        public void GoBack()
        {
            // Validation mode has no user interface and must not trigger navigation.
        }
    }
}
