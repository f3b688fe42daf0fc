/*
 * Observable draft row pairing an endpoint identifier and optional display name with an equipment
 * device identifier.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TelteRex.ViewModels;

public sealed partial class HostedEndpointAssignmentDraftItem : ObservableObject
{
    /// <summary>
    /// Empty or whitespace display names yield just the identifier; otherwise the text reads "Name
    /// · Id".
    /// </summary>
    public string Endpoint => string.IsNullOrWhiteSpace(DisplayName)
        ? EndpointId
        : $"{DisplayName} · {EndpointId}";

    [ObservableProperty]
    private string _endpointId = string.Empty;

    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private string _equipmentDeviceId = string.Empty;
}
