/*
 * Builds the list of licensed capabilities shown to users, each with an id, a display name, a
 * description and an icon glyph. Entries made through Existing take their text from
 * LicenseFeatures. Entries made through New look up localization resources keyed by the id and
 * pass their English text along as the second argument.
 */
using TelteRex.Helpers;
using System.Collections.Generic;

namespace TelteRex.Licensing;

public sealed record LicenseCapability(string Id, string Name, string Description, string Icon);

/// <summary>
/// Supplies stable feature identifiers, user-facing names, icons, and detail text.
/// </summary>
public static class LicenseCapabilityCatalog
{
    /// <summary>
    /// Because this is an expression-bodied property, each read builds a new list and repeats every
    /// name and description lookup.
    /// </summary>
    public static IReadOnlyList<LicenseCapability> All =>
    [
        Existing("LiveSystem", "\uE7AD"),
        Existing("IOModule", "\uE9D9"),
        Existing("BehaviorModel", "\uE9F5"),
        Existing("EngineeringTuning", "\uE713"),
        Existing("SystemIntegration", "\uE950"),
        New("PlantTest", "Plant Test", "Create and run test scenarios with measurable acceptance criteria.", "\uE9D9"),
        New("ControlMonitor", "Control Monitor", "Inspect live trends and events, and record controller and equipment responses.", "\uE9D9"),
        New("Analysis", "Analysis & Tuning", "Compare recorded evidence and evaluate tuning proposals before applying them.", "\uE9D9"),
        New("FaultTesting", "Alarm & Fault Testing", "Inject manual or scheduled equipment, power, flow, and communication faults.", "\uE7BA"),
        Existing("ReportExport", "\uE8DE")
    ];

    /// <summary>
    /// The feature string serves both as the capability id and as the key given to LicenseFeatures.
    /// </summary>
    private static LicenseCapability Existing(string feature, string icon)
    {
        return new LicenseCapability(
            feature,
            LicenseFeatures.GetDisplayName(feature),
            LicenseFeatures.GetDescription(feature),
            icon);
    }

    /// <summary>
    /// The id "Analysis", for example, is looked up as LicenseCapability_Analysis_Name and
    /// LicenseCapability_Analysis_Description.
    /// </summary>
    private static LicenseCapability New(string id, string name, string description, string icon)
    {
        return new LicenseCapability(
            id,
            LocalizationResourceHelper.GetString($"LicenseCapability_{id}_Name", name),
            LocalizationResourceHelper.GetString($"LicenseCapability_{id}_Description", description),
            icon);
    }
}
