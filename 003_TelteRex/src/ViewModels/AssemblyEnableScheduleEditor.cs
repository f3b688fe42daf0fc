/*
 * Edits a module's enable schedule on a working copy: Steps starts as a copy of the definition's
 * transitions and the two commands add or remove rows. Capture then writes the rows back into the
 * same definition object and returns it.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using TelteRex.Models;

namespace TelteRex.ViewModels;

/// <summary>
/// Editor for a module's scripted enable schedule: a staircase of
/// enable/disable steps at chosen seconds.
/// </summary>
public sealed class AssemblyEnableScheduleEditor
{
    public ObservableCollection<AssemblyEnableTransition> Steps { get; }
    public string Label { get; }
    public AssemblyModuleEnableSchedule Definition { get; }

    public IRelayCommand AddStepCommand { get; }
    public IRelayCommand<AssemblyEnableTransition> RemoveStepCommand { get; }

    public AssemblyEnableScheduleEditor(string label, AssemblyModuleEnableSchedule definition)
    {
        Label = label;
        Definition = definition;
        Steps = new ObservableCollection<AssemblyEnableTransition>(definition.Transitions);

        AddStepCommand = new RelayCommand(() =>
        {
            // A new step goes 30 seconds after the last one and starts enabled; with no steps it
            // goes at 30 s.
            var last = Steps.LastOrDefault();
            Steps.Add(new AssemblyEnableTransition { AtSeconds = (last?.AtSeconds ?? 0) + 30, Enabled = true });
        });
        RemoveStepCommand = new RelayCommand<AssemblyEnableTransition>(s =>
        {
            if (s != null)
            {
                Steps.Remove(s);
            }
        });
    }

    public AssemblyModuleEnableSchedule Capture()
    {
        // Edits stay off the definition until this call replaces its transitions with a snapshot
        // of Steps in their current order.
        Definition.Transitions = Steps.ToList();
        return Definition;
    }
}
