/*
 * Defines immutable records for workspace options and design review rows, whose review state
 * string picks a localized label.
 */
using TelteRex.Helpers;


namespace TelteRex.ViewModels;

public sealed record ProtocolWorkspaceOption(string Id, string DisplayName);

public sealed record SystemDesignReviewItem(
    string Key,
    string Title,
    string Value,
    string State,
    string Detail)
{
    /// <summary>
    /// Any state other than "Current" or "Not sized" uses the NeedsCalculation key; e.g. "Stale"
    /// becomes "Integration_DesignNeedsCalculation".
    /// </summary>
    public string DisplayState => LocalizationResourceHelper.GetString(
        "Integration_Design" + (State == "Current" ? "Current" : State == "Not sized" ? "NotSized" : "NeedsCalculation"),
        State);

    /// <summary>
    /// Exact match only, so an unrecognized state shows that label while this stays false.
    /// </summary>
    public bool NeedsCalculation => State == "Needs calculation";
}
