using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Hardware;
using TelteRex.Models;
using TelteRex.Protocol;
using TelteRex.Simulation;

namespace TelteRex.ViewModels;

public sealed partial class VisualIntegrationDesignerViewModel : ObservableObject
{
    [ObservableProperty]
    private PlantCondenserType _selectedCondenserType;

    [ObservableProperty]
    private SystemPointDisplayUnitSystem _selectedUnitSystem;

    partial void OnSelectedNodeChanged(VisualGraphNodeItem value)
    {
        // Re-entrancy guard: while the flag is set, selection changes are assigned without
        // clearing the link, re-marking nodes or rebuilding context.
        if (_updatingNodeSelection)
        {
            return;
        }

        if (value is not null)
        {
            // Node and link selection are mutually exclusive. Clearing the link re-enters
            // OnSelectedLinkChanged with null, which skips clearing the node and only refreshes
            // the inspector.
            SelectedLink = null;
        }

        // Marks exactly the selected instance by reference; a null value deselects every node.
        foreach (var node in SignalNodes)
        {
            node.IsSelected = ReferenceEquals(node, value);
        }

        UpdateSelectedNodeContext();
    }

    partial void OnSelectedLinkChanged(VisualGraphLinkItem? value)
    {
        if (value is not null)
        {
            // Setting the node to null re-enters OnSelectedNodeChanged, which clears every node's
            // IsSelected and refreshes the node context before the inspector update below.
            SelectedNode = null;
        }

        UpdateInspector();
    }
}
