/*
 * Counts the input validation errors currently active in the editor and passes the count to the
 * view model on every change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TelteRex.ViewModels;

namespace TelteRex.Views.Controls;

/// <summary>
/// Incremental input-validation counting for the System Context Design Editor.
/// </summary>
public partial class SystemDesignEditor : UserControl
{
    /// <summary>
    /// A set, so a repeated Added for the same error is counted once and removing an unknown one
    /// does nothing.
    /// </summary>
    private readonly HashSet<ValidationError> _inputErrors = new();

    public SystemDesignEditor() => InitializeComponent();

    private void OnInputValidationError(object sender, ValidationErrorEventArgs args)
    {
        if (args.Action == ValidationErrorEventAction.Added) _inputErrors.Add(args.Error);
        else _inputErrors.Remove(args.Error);
        // Skipped when the data context is not the editor view model; the count still stays
        // current for the next event.
        if (DataContext is SystemDesignEditorViewModel vm) vm.SetInputErrorCount(_inputErrors.Count);
    }
}
