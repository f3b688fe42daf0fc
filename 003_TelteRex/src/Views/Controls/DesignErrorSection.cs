/*
 * Filters a list of diagnostics down to the error-severity entries that belong to one designer
 * section, and publishes the result as attached properties on the element. Errors is inherited
 * down the element tree. Each element that receives the list, and each element whose Key or
 * LogicId changes, runs Update again. Update writes HasError, SectionErrors and a newline-joined
 * Summary, then calls DesignErrorField.Refresh.
 */
using System.Linq;
using System.Windows;
using TelteRex.Models;
using TelteRex.ViewModels;

namespace TelteRex.Views.Controls
{
    /// <summary>Designer section attached properties that collect the section's error diagnostics.</summary>
    public static class DesignErrorSection
    {
        /// <summary>
        /// Marked Inherits, so setting the list on a container passes it to every descendant, and
        /// each descendant's change callback recomputes that element's own section errors.
        /// </summary>
        public static readonly DependencyProperty ErrorsProperty =
            DependencyProperty.RegisterAttached("Errors", typeof(System.Collections.Generic.IReadOnlyList<PlantTopologyDiagnostic>),
                typeof(DesignErrorSection),
                new FrameworkPropertyMetadata(default, FrameworkPropertyMetadataOptions.Inherits, Update));
        public static readonly DependencyProperty KeyProperty = DependencyProperty.RegisterAttached("Key", typeof(string), typeof(DesignErrorSection), new PropertyMetadata(default, Update));
        public static readonly DependencyProperty LogicIdProperty = DependencyProperty.RegisterAttached("LogicId", typeof(string), typeof(DesignErrorSection), new PropertyMetadata(default, Update));
        public static readonly DependencyProperty HasErrorProperty =
            DependencyProperty.RegisterAttached("HasError", typeof(bool), typeof(DesignErrorSection), new PropertyMetadata(false));
        /// <summary>
        /// Only Update writes this property and Summary, and neither has a public setter, so
        /// callers can read the computed result but not replace it.
        /// </summary>
        public static readonly DependencyProperty SectionErrorsProperty =
            DependencyProperty.RegisterAttached("SectionErrors", typeof(System.Collections.Generic.IReadOnlyList<PlantTopologyDiagnostic>),
                typeof(DesignErrorSection), new PropertyMetadata());
        public static readonly DependencyProperty SummaryProperty =
            DependencyProperty.RegisterAttached("Summary", typeof(string), typeof(DesignErrorSection), new PropertyMetadata(string.Empty));

        public static void SetErrors(DependencyObject target, System.Collections.Generic.IReadOnlyList<PlantTopologyDiagnostic>? value) => target.SetValue(ErrorsProperty, value);
        public static System.Collections.Generic.IReadOnlyList<PlantTopologyDiagnostic>? GetErrors(DependencyObject target) => (System.Collections.Generic.IReadOnlyList<PlantTopologyDiagnostic>?)target.GetValue(ErrorsProperty);
        public static void SetKey(DependencyObject target, string? value) => target.SetValue(KeyProperty, value);
        public static string? GetKey(DependencyObject target) => (string?)target.GetValue(KeyProperty);
        public static string? GetLogicId(DependencyObject target) => (string?)target.GetValue(LogicIdProperty);
        public static void SetLogicId(DependencyObject target, string? value) => target.SetValue(LogicIdProperty, value);
        public static bool GetHasError(DependencyObject target) => (bool)target.GetValue(HasErrorProperty);
        public static void SetHasError(DependencyObject target, bool value) => target.SetValue(HasErrorProperty, value);
        public static System.Collections.Generic.IReadOnlyList<PlantTopologyDiagnostic> GetSectionErrors(DependencyObject target) =>
            (System.Collections.Generic.IReadOnlyList<PlantTopologyDiagnostic>)target.GetValue(SectionErrorsProperty);
        public static string GetSummary(DependencyObject target) => (string)target.GetValue(SummaryProperty);

        private static void Update(DependencyObject target, DependencyPropertyChangedEventArgs args)
        {
            // A diagnostic matches the section when its SectionId equals Key, or when the logic id
            // derived from SectionId equals LogicId. A null Errors list yields an empty array, so
            // HasError becomes false and Summary an empty string.
            var errors = GetErrors(target)?.Where(d => d.Severity == PlantTopologyDiagnosticSeverity.Error && (d.SectionId == GetKey(target)
                || VisualIntegrationDesignerViewModel.DesignErrorLogicId(d.SectionId) == GetLogicId(target))).ToArray()
                ?? System.Array.Empty<PlantTopologyDiagnostic>();
            SetHasError(target, errors.Length > 0);
            target.SetValue(SectionErrorsProperty, errors);
            // Example: two matching errors with messages A and B give a Summary of A, a line
            // break, then B.
            target.SetValue(SummaryProperty, string.Join("\n", errors.Select(d => d.Message)));
            // Called after all three outputs are written, so anything that reads them during the
            // refresh gets the new values.
            DesignErrorField.Refresh(target);
        }
    }
}
