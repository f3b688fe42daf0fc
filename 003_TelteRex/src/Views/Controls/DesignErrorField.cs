/*
 * Flags editors that correspond to a design diagnostic. Each editor gets a scope and key pair, and
 * Scope is inherited down the element tree, so a container can set it once for all nested editors.
 * Any change to Scope or Key recomputes the read-only outputs HasError and Summary from the
 * error-severity diagnostics that DesignErrorSection.GetErrors supplies for the element.
 */
using System.Linq;
using System.Windows;
using TelteRex.Models;

namespace TelteRex.Views.Controls;

/// <summary>Marks design editors with the domain object they represent.</summary>
public static class DesignErrorField
{
    public static readonly DependencyProperty ScopeProperty =
        DependencyProperty.RegisterAttached("Scope", typeof(string), typeof(DesignErrorField),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits, Changed));

    public static readonly DependencyProperty KeyProperty =
        DependencyProperty.RegisterAttached("Key", typeof(string), typeof(DesignErrorField),
            new PropertyMetadata(null, Changed));

    public static readonly DependencyProperty HasErrorProperty =
        DependencyProperty.RegisterAttached("HasError", typeof(bool), typeof(DesignErrorField),
            new PropertyMetadata(false));

    public static readonly DependencyProperty SummaryProperty =
        DependencyProperty.RegisterAttached("Summary", typeof(string), typeof(DesignErrorField),
            new PropertyMetadata(string.Empty));

    public static string GetScope(DependencyObject target) => (string)target.GetValue(ScopeProperty);
    public static void SetScope(DependencyObject target, string value) => target.SetValue(ScopeProperty, value);
    public static string? GetKey(DependencyObject target) => (string?)target.GetValue(KeyProperty);
    public static void SetKey(DependencyObject target, string? value) => target.SetValue(KeyProperty, value);
    public static bool GetHasError(DependencyObject target) => (bool)target.GetValue(HasErrorProperty);
    public static string GetSummary(DependencyObject target) => (string)target.GetValue(SummaryProperty);

    public static bool Matches(DependencyObject target, PlantTopologyDiagnostic diagnostic)
    {
        var scope = GetScope(target);
        var key = GetKey(target);
        // A match needs a non-empty scope and key and an exact ordinal hit for "scope/key" in the
        // target IDs. For example, scope "pump" and key "inlet" match "pump/inlet". A null
        // TargetIds list never matches.
        return scope?.Length > 0 && key?.Length > 0 &&
               (diagnostic.TargetIds?.Contains($"{scope}/{key}", System.StringComparer.Ordinal) ?? false);
    }

    private static void Changed(DependencyObject target, DependencyPropertyChangedEventArgs args) => Refresh(target);

    internal static void Refresh(DependencyObject target)
    {
        // Elements without a key are skipped unless they are still flagged, so an editor that
        // loses its key still has its old error cleared.
        if (GetKey(target) is null && !GetHasError(target)) return;
        var diagnostics = (DesignErrorSection.GetErrors(target) ?? [])
            .Where(diagnostic => diagnostic.Severity == PlantTopologyDiagnosticSeverity.Error && Matches(target, diagnostic))
            .ToArray();
        target.SetValue(HasErrorProperty, diagnostics.Length > 0);
        // Duplicate messages collapse into one line each, and no matching errors leaves an empty
        // summary.
        target.SetValue(SummaryProperty, string.Join("\n", diagnostics.Select(diagnostic => diagnostic.Message).Distinct()));
    }
}
