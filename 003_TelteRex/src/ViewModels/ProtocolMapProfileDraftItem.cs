/*
 * Holds an editable, observable draft of a protocol map profile that round-trips with a stored
 * profile definition. FromDefinition fills the draft, turning null provenance and lists into
 * defaults or empty collections, wrapping each entry in an entry draft and copying each
 * compatibility contract into a new object. ToDefinition builds a fresh definition, trimming the
 * text fields. UpgradeSuctionIsoValveSpares changes one specific profile's entries and revision in
 * place, so callers should run it before ToDefinition if they want the upgraded result saved.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.ViewModels;

public sealed partial class ProtocolMapProfileDraftItem : ObservableObject
{
    [ObservableProperty]
    private string _id = string.Empty;

    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private int _revision = 1;

    [ObservableProperty]
    private SystemObjectKind? _targetSystemObjectKind;

    [ObservableProperty]
    private string _sourceType = "Custom";

    [ObservableProperty]
    private string _manufacturer = string.Empty;

    [ObservableProperty]
    private string _productFamily = string.Empty;

    [ObservableProperty]
    private string _firmware = string.Empty;

    [ObservableProperty]
    private string _sourceDocument = string.Empty;

    [ObservableProperty]
    private string _notes = string.Empty;

    public ObservableCollection<ProtocolMapEntryDraftItem> Entries { get; } = [];

    public List<ProjectEquipmentProfileCompatibilityDefinition> CompatibleEquipmentProfiles { get; } = [];

    /// <summary>
    /// Upgrades an older revision of the bundled suction valve profile draft to the catalog revision.
    /// Missing spare rows are added; an existing row at a spare offset is only switched to a
    /// register-only spare when it is a target row with no signal or point binding.
    /// </summary>
    public bool UpgradeSuctionIsoValveSpares()
    {
        // Drafts with any other id are left untouched and report false.
        if (Id != "external-suction-iso-valves-coils-v1")
        {
            return false;
        }

        var target = EquipmentProtocolMapProfileCatalog.CreateSuctionIsoValveProjectProfile();
        // A draft whose revision equals or exceeds the catalog's is skipped, so once the upgrade
        // sets Revision below, later calls return false.
        if (Revision >= target.Revision)
        {
            return false;
        }

        // Every catalog entry after the first four counts as a spare. Rows are matched by table
        // and register offset, not by position.
        foreach (var spare in target.Entries.Skip(4))
        {
            // If several draft rows share the same table and offset, only the first one is
            // considered.
            var existing = Entries.FirstOrDefault(entry =>
                entry.Table == spare.Table && entry.RegisterOffset == spare.RegisterOffset);
            if (existing is null)
            {
                // Missing spares are appended at the end, so the draft's order can differ from the
                // catalog's.
                Entries.Add(ProtocolMapEntryDraftItem.FromDefinition(spare));
                continue;
            }

            // A row that is not a target row, or that has any signal or point role set, keeps its
            // current settings.
            if (existing.ValueSource == ProtocolMapEntryValueSource.Target &&
                string.IsNullOrWhiteSpace(existing.SignalId) &&
                string.IsNullOrWhiteSpace(existing.SignalRole) &&
                string.IsNullOrWhiteSpace(existing.EquipmentPointRole))
            {
                existing.ValueSource = ProtocolMapEntryValueSource.RegisterOnly;
                existing.Enabled = true;
                existing.Description = spare.Description ?? string.Empty;
            }
        }

        // The revision is raised even when no row changed, which marks the draft as upgraded.
        Revision = target.Revision;
        return true;
    }

    public static ProtocolMapProfileDraftItem FromDefinition(ProjectProtocolMapProfileDefinition definition)
    {
        // A null Provenance gives a SourceType of "Custom" and empty strings for the other
        // provenance fields.
        var item = new ProtocolMapProfileDraftItem
        {
            Id = definition.Id,
            DisplayName = definition.DisplayName,
            Revision = definition.Revision,
            TargetSystemObjectKind = definition.TargetSystemObjectKind,
            SourceType = definition.Provenance?.SourceType ?? "Custom",
            Manufacturer = definition.Provenance?.Manufacturer ?? string.Empty,
            ProductFamily = definition.Provenance?.ProductFamily ?? string.Empty,
            Firmware = definition.Provenance?.Firmware ?? string.Empty,
            SourceDocument = definition.Provenance?.SourceDocument ?? string.Empty,
            Notes = definition.Provenance?.Notes ?? string.Empty
        };
        // A null Entries or CompatibleEquipmentProfiles list produces an empty collection instead
        // of an exception.
        foreach (var entry in definition.Entries ?? [])
        {
            item.Entries.Add(ProtocolMapEntryDraftItem.FromDefinition(entry));
        }

        foreach (var compatibility in definition.CompatibleEquipmentProfiles ?? [])
        {
            // Each contract is copied into a new object, so editing the draft's list leaves the
            // source definition's objects unchanged.
            item.CompatibleEquipmentProfiles.Add(new ProjectEquipmentProfileCompatibilityDefinition
            {
                ProfileId = compatibility.ProfileId,
                MinimumRevision = compatibility.MinimumRevision,
                MaximumRevision = compatibility.MaximumRevision
            });
        }

        return item;
    }

    public ProjectProtocolMapProfileDefinition ToDefinition()
    {
        // Text is trimmed and nulls become empty strings. Only a null SourceType becomes "Custom".
        // For example, a SourceType of "  " is saved as "", not "Custom". Each entry converts
        // itself through its own ToDefinition.
        return new ProjectProtocolMapProfileDefinition
        {
            Id = Id?.Trim() ?? string.Empty,
            DisplayName = DisplayName?.Trim() ?? string.Empty,
            Revision = Revision,
            TargetSystemObjectKind = TargetSystemObjectKind,
            CompatibleEquipmentProfiles = CompatibleEquipmentProfiles.Select(static contract =>
                new ProjectEquipmentProfileCompatibilityDefinition
                {
                    ProfileId = contract.ProfileId?.Trim() ?? string.Empty,
                    MinimumRevision = contract.MinimumRevision,
                    MaximumRevision = contract.MaximumRevision
                }).ToList(),
            Provenance = new ProjectProtocolMapProfileProvenance
            {
                SourceType = SourceType?.Trim() ?? "Custom",
                Manufacturer = Manufacturer?.Trim() ?? string.Empty,
                ProductFamily = ProductFamily?.Trim() ?? string.Empty,
                Firmware = Firmware?.Trim() ?? string.Empty,
                SourceDocument = SourceDocument?.Trim() ?? string.Empty,
                Notes = Notes?.Trim() ?? string.Empty
            },
            Entries = Entries.Select(static item => item.ToDefinition()).ToList()
        };
    }
}
