/*
 * Edits one preview capacity action as text fields typed in the current culture and turns them
 * into a PreviewCapacityAction on Capture. textCulture records which culture the text was written
 * in. RefreshCulture rewrites the text for a new culture, and a field it cannot reparse is flagged
 * invalid until the user edits it. DraftIdentity gives a culture-neutral snapshot for comparing
 * drafts.
 */
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PidLab.Core.Preview;

namespace TelteRex.ViewModels;

public partial class PreviewActionEditor : ObservableObject
{
    private string originalScope;
    private PreviewCapacityBinding binding = PreviewCapacityBinding.Unavailable;
    private CultureInfo textCulture = CultureInfo.CurrentCulture;
    /// <summary>
    /// Holds the property names whose text could not be reparsed on a culture change; each
    /// On*Changed handler clears its own name when the user edits that field.
    /// </summary>
    private readonly HashSet<string> invalidAcrossCultureChange = [];

    public string Id { get; } = "preview-action-" + System.Guid.NewGuid().ToString("N");
    [ObservableProperty] private string _phaseId = "";
    public PreviewActionEditor() { }
    public PreviewActionEditor(PreviewCapacityAction action)
    {
        Id = action.Id; PhaseId = action.PhaseId; Mode = action.Mode; binding = action.Binding; originalScope = action.ScopeId; Offset = action.OffsetSeconds.ToString("G", CultureInfo.CurrentCulture); Duration = action.DurationSeconds.ToString("G", CultureInfo.CurrentCulture); Percent = action.DemandPercent?.ToString("G", CultureInfo.CurrentCulture) ?? "";
    }
    [ObservableProperty] private string _offset = "0";
    [ObservableProperty] private string _duration = "30";
    [ObservableProperty] private PreviewCapacityMode _mode;
    [ObservableProperty] private string _percent = "45";
    public bool RequiresPercent => Mode != PreviewCapacityMode.HoldLast;
    /// <summary>
    /// An anonymous type compares by value, so two drafts match when their numbers agree, e.g.
    /// "1,5" under de-DE and "1.5" under en-US both give "1.5". Percent counts as "" in HoldLast
    /// mode.
    /// </summary>
    internal object DraftIdentity => new
    {
        Id, PhaseId, Mode, OriginalScope = originalScope, binding,
        Offset = Number(Offset, "Offset"), Duration = Number(Duration, "Duration"),
        Percent = RequiresPercent ? Number(Percent, "Percent") : ""
    };

    private string Number(string text, string property)
    {
        if (invalidAcrossCultureChange.Contains(property) ||
            !double.TryParse(text, NumberStyles.Float, textCulture, out var value) ||
            !double.IsFinite(value))
        {
            // The prefix keeps bad text from equalling any valid number while still telling
            // different bad texts apart.
            return "invalid:" + text;
        }
        return value.ToString("R", CultureInfo.InvariantCulture);
    }

    public void RefreshCulture()
    {
        // Same culture name means the text already parses, so nothing is rewritten or flagged.
        if (textCulture.Name == CultureInfo.CurrentCulture.Name) return;
        // Writing the backing fields through ref skips the generated setters, so the On*Changed
        // handlers do not clear a flag just set; Reinterpret raises PropertyChanged itself.
        Reinterpret(ref _offset, "Offset");
        Reinterpret(ref _duration, "Duration");
        Reinterpret(ref _percent, "Percent");
        // Updated last because Reinterpret parses with the old culture.
        textCulture = CultureInfo.CurrentCulture;
    }

    public string BindingDescription => binding.Execution switch
    {
        PreviewCapacityExecution.PreviewOnly => "Preview only · no execution binding",
        PreviewCapacityExecution.InternalController when binding.RequestPointId.StartsWith("capacity-controller/", System.StringComparison.Ordinal) && binding.RequestPointId.EndsWith("/request", System.StringComparison.Ordinal) =>
            "Native controller: " + binding.RequestPointId[20..^8] + " · requires Plant Test preflight",
        _ => "Controller binding: " + binding.RequestPointId
    };

    public void SetBinding(string scope, PreviewCapacityBinding value)
    {
        originalScope = scope;
        binding = value;
        OnPropertyChanged(nameof(BindingDescription));
    }
    public PreviewCapacityAction Capture(string scope)
    {
        double Parse(string value, string name, string property) =>
            invalidAcrossCultureChange.Contains(property) ||
            !double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out var parsed) || !double.IsFinite(parsed)
                ? throw new System.ArgumentException(name + ": enter a finite number.") : parsed;
        // A scope from the loaded action or from SetBinding wins; the argument is used only when
        // neither set one.
        return new PreviewCapacityAction(Id, PhaseId, originalScope ?? scope,
            Parse(Offset, "Action offset", nameof(Offset)), Parse(Duration, "Action duration", nameof(Duration)), Mode,
            RequiresPercent ? Parse(Percent, "Capacity percent", nameof(Percent)) : null, binding);
    }

    partial void OnOffsetChanged(string value) => invalidAcrossCultureChange.Remove(nameof(Offset));
    partial void OnDurationChanged(string value) => invalidAcrossCultureChange.Remove(nameof(Duration));
    partial void OnModeChanged(PreviewCapacityMode value) => OnPropertyChanged(nameof(RequiresPercent));
    partial void OnPercentChanged(string value) => invalidAcrossCultureChange.Remove(nameof(Percent));

    private void Reinterpret(ref string text, string property)
    {
        if (!invalidAcrossCultureChange.Contains(property) &&
            double.TryParse(text, NumberStyles.Float, textCulture, out var value) && double.IsFinite(value))
            text = value.ToString("G", CultureInfo.CurrentCulture);
        else if (!string.IsNullOrWhiteSpace(text)) invalidAcrossCultureChange.Add(property);
        OnPropertyChanged(property);
    }
}
