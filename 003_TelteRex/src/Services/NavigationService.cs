/*
 * Keeps the current page type and a back stack of earlier pages. It raises NavigationRequested so
 * a view can show a page, and CanGoBackChanged only when CanGoBack actually changes value.
 */
using System;
using System.Collections.Generic;

namespace TelteRex.Services;

/// <summary>
/// Service for navigation between pages
/// </summary>
public class NavigationService : INavigationService
{
    private readonly Stack<Type> _backStack = new();
    private Type? _currentPageType;

    public event EventHandler<Type>? NavigationRequested;
    public event EventHandler? CanGoBackChanged;

    public bool CanGoBack => _backStack.Count > 0;

    public void NavigateTo<T>() where T : class
    {
        NavigateTo(typeof(T));
    }

    public void NavigateTo(Type pageType)
    {
        // The redirect happens before the duplicate check, so asking for SystemPage while
        // SystemIntegrationPage is shown does nothing.
        if (pageType == typeof(Views.SystemPage))
            pageType = typeof(Views.SystemIntegrationPage);
        if (_currentPageType == pageType)
            return;

        // Captured before the push, so the first push, which takes the count from 0 to 1, raises
        // CanGoBackChanged.
        var canGoBack = CanGoBack;

        if (_currentPageType != null)
        {
            _backStack.Push(_currentPageType);
        }

        _currentPageType = pageType;
        NavigationRequested?.Invoke(this, pageType);
        NotifyCanGoBackChanged(canGoBack);
    }

    public void GoBack()
    {
        if (CanGoBack)
        {
            // Popping the last entry takes the count from 1 to 0, so the change event fires.
            var canGoBack = CanGoBack;
            var previousPage = _backStack.Pop();
            _currentPageType = previousPage;
            NavigationRequested?.Invoke(this, previousPage);
            NotifyCanGoBackChanged(canGoBack);
        }
    }

    private void NotifyCanGoBackChanged(bool previousValue)
    {
        if (previousValue != CanGoBack)
            CanGoBackChanged?.Invoke(this, EventArgs.Empty);
    }
}
