/*
 * Base view model whose Title property raises change notification through SetProperty.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PidLab.Core;

namespace TelteRex.ViewModels;

public abstract class ViewModelBase : ObservableObject {
    private string _title = string.Empty;

    public string Title {
        get => _title;
        set => SetProperty(ref _title, value);
    }
}
