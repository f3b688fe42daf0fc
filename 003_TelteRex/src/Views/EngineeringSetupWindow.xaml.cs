/*
 * Keeps count of the binding validation errors raised inside the window and passes that count to
 * an attached engineering setup view model.
 */
using TelteRex.ViewModels;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace TelteRex.Views
{
    public partial class EngineeringSetupWindow : Window
    {
        /// <summary>
        /// A set, so an error reported as added twice counts once.
        /// </summary>
        private readonly HashSet<ValidationError> _errors = [];

        public EngineeringSetupWindow()
        {
            InitializeComponent();
        }

        private void OnValidationError(object sender, ValidationErrorEventArgs e)
        {
            if (e.Action == ValidationErrorEventAction.Added)
                _errors.Add(e.Error);
            else
                _errors.Remove(e.Error);

            // Errors are still tracked while no view model is attached; the count is only pushed
            // when one is.
            if (DataContext is EngineeringSetupViewModel viewModel)
                viewModel.SetInputErrorCount(_errors.Count);
        }
    }
}
