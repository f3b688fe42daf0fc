/*
 * Tests editable drafts of the suction isolation valve protocol map built from the catalog
 * profile. An older draft is upgraded: its unwired spare row takes the catalog's settings, a wired
 * row keeps its role, and the revision is raised to the catalog's. The upgrade reports no change
 * on a second call. Choosing a value source or target field on a row resets the row's dependent
 * fields. Each result must pass profile validation with no error diagnostic.
 */
using TelteRex.Models;
using TelteRex.Services;
using TelteRex.ViewModels;

namespace Tests.ViewModels;

public class ProtocolMapDraftTests
{
    /// <summary>
    /// Keeps only error-severity diagnostics, so warnings do not fail these tests.
    /// </summary>
    private static ProtocolProjectionDiagnostic[] Errors(ProjectProtocolMapProfileDefinition profile) =>
        ProtocolMapProfileFileService.ValidateProfile(profile)
            .Where(item => item.Severity == ProtocolProjectionDiagnosticSeverity.Error).ToArray();

    [Fact]
    public void An_older_suction_valve_draft_gains_the_catalog_spares_and_keeps_a_wired_row()
    {
        var catalog = EquipmentProtocolMapProfileCatalog.CreateSuctionIsoValveProjectProfile();
        var older = ProtocolMapProfileDraftItem.FromDefinition(catalog);
        // Offset 20 is turned into an unwired row set to Target. Offset 21 gets a signal role and
        // so counts as wired.
        older.Revision = 2;
        var unwired = older.Entries.Single(entry => entry.RegisterOffset == 20);
        unwired.ValueSource = ProtocolMapEntryValueSource.Target;
        older.Entries.Single(entry => entry.RegisterOffset == 21).SignalRole = "valve.spare-command";

        Assert.True(older.UpgradeSuctionIsoValveSpares());
        // The first upgrade reports a change. Once the draft matches the catalog, the second
        // reports none.
        Assert.False(older.UpgradeSuctionIsoValveSpares());

        var upgraded = older.ToDefinition();
        var spare = catalog.Entries.Single(entry => entry.RegisterOffset == 20);
        var converted = upgraded.Entries.Single(entry => entry.RegisterOffset == 20);
        Assert.Equal((spare.ValueSource, spare.Flow, spare.Access, spare.Table, spare.ValueType),
            (converted.ValueSource, converted.Flow, converted.Access, converted.Table, converted.ValueType));
        Assert.Equal("valve.spare-command", upgraded.Entries.Single(entry => entry.RegisterOffset == 21).SignalRole);
        Assert.Equal(catalog.Revision, upgraded.Revision);
        Assert.Empty(Errors(upgraded));
    }

    [Fact]
    public void Template_value_rows_publish_read_only_and_a_chosen_target_clears_the_other_target_fields()
    {
        var profile = ProtocolMapProfileDraftItem.FromDefinition(EquipmentProtocolMapProfileCatalog.CreateSuctionIsoValveProjectProfile());
        var constant = profile.Entries[0];
        // A constant row is published outward as read-only with no signal id.
        constant.ValueSource = ProtocolMapEntryValueSource.Constant;
        constant.ConstantValue = 1;
        profile.Entries[1].ValueSource = ProtocolMapEntryValueSource.EndpointUnitId;
        var target = profile.Entries[2];
        var signal = target.SignalId;
        target.ValueSource = ProtocolMapEntryValueSource.RegisterOnly;
        target.SignalRole = "valve.command";
        // Setting the signal id after a role makes the row a Target row again and clears the role.
        target.SignalId = signal;

        Assert.Equal((ProtocolProjectionFlow.Egress, ProtocolProjectionAccess.Read, ""), (constant.Flow, constant.Access, constant.SignalId));
        Assert.Equal((ProtocolMapEntryValueSource.Target, "", signal), (target.ValueSource, target.SignalRole, target.SignalId));
        Assert.Empty(Errors(profile.ToDefinition()));
    }
}
