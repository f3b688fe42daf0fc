/*
 * Tracks binding validation errors raised inside the editor and mirrors whether any remain onto
 * the workspace view model's HasAssemblyEditorErrors flag.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using TelteRex.ViewModels;

namespace TelteRex.Views.Controls;

public partial class AssemblyTestScenarioEditor:UserControl
{
    /// <summary>
    /// A set, so an error reported twice counts once; the flag stays true until every added error
    /// has been removed.
    /// </summary>
    readonly HashSet<ValidationError> _errors = [];
    public AssemblyTestScenarioEditor()
    {
        InitializeComponent();
        AddHandler(Validation.ErrorEvent, new EventHandler<ValidationErrorEventArgs>((_, args) =>
        {
            if (args.Action == ValidationErrorEventAction.Added) _errors.Add(args.Error); else _errors.Remove(args.Error);
            if (DataContext is PlantTestWorkspaceViewModel viewModel) viewModel.HasAssemblyEditorErrors = _errors.Count > 0;
        }));
    }
}
