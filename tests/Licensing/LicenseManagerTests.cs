/*
 * Checks the license manager against a temporary profile: what it reports with no key, with a
 * license-required marker beside the slot, and with a tampered key either offered for activation
 * or already stored.
 */
using System.Reflection;
using TelteRex.Licensing;

namespace Tests.Licensing;

public class LicenseManagerTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own profile directory, which Dispose deletes with everything in
    /// it.
    /// </summary>
    private readonly string _profile = Directory.CreateTempSubdirectory("license-manager").FullName;
    private string Slot => Path.Combine(_profile, "TelteRex", "Licenses", "2.5.0", "license.key");

    public void Dispose() => Directory.Delete(_profile, true);

    /// <summary>The manager as the program builds it, over this profile's release slot and legacy key.</summary>
    private LicenseManager Manager()
    {
        // The constructor is not public, so it is called by reflection with the release slot, a
        // false flag and the legacy key path.
        var manager = (LicenseManager)Activator.CreateInstance(typeof(LicenseManager),
            BindingFlags.NonPublic | BindingFlags.Instance, null,
            [Slot, false, Path.Combine(_profile, "TelteRex", "license.key")], null)!;
        // The verification key comes from a private static field of the release policy, so
        // signatures are checked against the same key that policy holds.
        manager.SetPublicKey((string)typeof(LicenseManager).Assembly.GetType("TelteRex.Licensing.ReleaseLicensePolicy")!
            .GetField("PublicKey", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!);
        return manager;
    }

    [Fact]
    public void Fresh_profile_starts_in_Starter_and_a_required_marker_asks_for_a_license()
    {
        var manager = Manager();
        Assert.False(manager.LoadStoredLicense());
        Assert.False(manager.RequiresLicenseForWorkspace);
        Assert.Equal("Starter", manager.Edition.ToString());

        Directory.CreateDirectory(Path.GetDirectoryName(Slot)!);
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(Slot)!, "license-required"), "1");
        manager = Manager();
        Assert.False(manager.LoadStoredLicense());
        Assert.True(manager.RequiresLicenseForWorkspace);
        Assert.Equal("A license covering this release is required.", manager.GetStatusMessage());
    }

    [Fact]
    public void Tampered_key_is_refused_with_the_validators_message_and_a_stored_one_requires_a_license()
    {
        var manager = Manager();
        // A refused activation writes nothing to the slot and by itself does not make the
        // workspace require a license.
        Assert.False(manager.ActivateNewLicense(LicensingHelperTests.UnsignedKey()));
        Assert.Equal("Invalid license signature - license may be tampered", manager.LastValidationResult!.ErrorMessage);
        Assert.False(File.Exists(Slot));
        Assert.False(manager.RequiresLicenseForWorkspace);

        Assert.False(manager.ActivateNewLicense("not a key"));
        Assert.Equal("Invalid license format - not valid base64", manager.LastValidationResult!.ErrorMessage);

        Directory.CreateDirectory(Path.GetDirectoryName(Slot)!);
        // Once the same key sits in the slot, a new manager fails to load it and does require a
        // license.
        File.WriteAllText(Slot, LicensingHelperTests.UnsignedKey());
        manager = Manager();
        Assert.False(manager.LoadStoredLicense());
        Assert.False(manager.HasValidLicense);
        Assert.True(manager.RequiresLicenseForWorkspace);
        Assert.False(manager.HasFeature(LicenseFeatures.IO_MODULE));
    }
}
