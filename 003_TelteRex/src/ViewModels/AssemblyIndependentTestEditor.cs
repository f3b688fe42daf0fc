/*
 * Edits a module's independent load staircase on a working copy: Loads starts as a copy of the
 * definition's loads and the commands add or remove rows. Capture writes them back into the same
 * definition object and returns it.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;

namespace TelteRex.ViewModels;

/// <summary>
/// Editor for a module's independent load staircase: a list of load steps,
/// each with a time in seconds and a load in kW.
/// </summary>
public sealed class AssemblyIndependentTestEditor
{
    public ObservableCollection<AssemblyLoadTransition> Loads { get; }
    public string Label { get; }
    public string Fluid { get; }
    public AssemblyIndependentLoopTest Definition { get; }

    public IRelayCommand AddStepCommand { get; }
    public IRelayCommand<AssemblyLoadTransition> RemoveStepCommand { get; }

    public AssemblyIndependentTestEditor(string label, string fluid, AssemblyIndependentLoopTest definition)
    {
        Label = label;
        Fluid = fluid;
        Definition = definition;
        Loads = new ObservableCollection<AssemblyLoadTransition>(definition.Loads);

        AddStepCommand = new RelayCommand(() =>
        {
            var last = Loads.LastOrDefault();
            // The new row sits 30 s after the last and keeps its load, so the staircase stays
            // level until edited; on an empty list it starts at 30 s and 0 kW.
            Loads.Add(new AssemblyLoadTransition { AtSeconds = (last?.AtSeconds ?? 0) + 30, LoadKw = last?.LoadKw ?? 0 });
        });
        RemoveStepCommand = new RelayCommand<AssemblyLoadTransition>(s =>
        {
            // A null parameter is ignored, and removing a row that is not in the list changes
            // nothing.
            if (s != null)
            {
                Loads.Remove(s);
            }
        });
    }

    public AssemblyIndependentLoopTest Capture()
    {
        Definition.Loads = Loads.ToList();
        return Definition;
    }
}
