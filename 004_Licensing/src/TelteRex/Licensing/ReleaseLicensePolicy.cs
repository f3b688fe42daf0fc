/*
 * Builds license key paths under local app data and sorts a key file into an UpdateCoverage
 * category. Inspect reads the file and treats a missing file, or a zero-byte file in a
 * Licenses\<version> folder, as Starter. Anything else is validated against the version and
 * release date. Read errors give Unknown.
 */
namespace TelteRex.Licensing;

internal static class ReleaseLicensePolicy
{
    internal const string PublicKey = "MIIBCgKCAQEAs6MNw2tOCD+BlmEmQe5cGAgNX2s7tbB0d7uR3sNifr81lsIJeAps4gBUsN/7p4kJckiuMZ/T1qIFqsGY2pryS03ltYVTftBHmEQop4OXLZ8sQuFL7Y6dJwhDI6sLRH+F4X6UQwC9q7n9vXlP1LaL/6eRRjuqHgn4RUkD0A3Xm7GCK3i7mM3qs4Y27jDJdHHmpBb74Wl4o4lC4vhz9L7QvO37pd2IbCQS9eZqMin7z+GoRRJjvRujSaLJBw4X3CmrpHprmGMgOkTtbuS8mGvOvCV+FPNNsw31OvwAvjhdp9YYJY8A6kYyh3aCZpvEiFhtbfZL7+fIMQg0V2cxl/8DoQIDAQAB";
    internal static string KeyPath(string localAppData) => Path.Combine(localAppData, "TelteRex", "license.key");
    internal static string ReleaseKeyPath(string localAppData, string version) => Path.Combine(localAppData, "TelteRex", "Licenses", version, "license.key");
    // The new slot supersedes a legacy key only after a file for that
    // release exists.
    internal static string EffectiveKeyPath(string releaseKey, string legacyKey)
        => legacyKey != null && !File.Exists(releaseKey) ? legacyKey : releaseKey;
    internal static UpdateCoverage Inspect(string path, string version, DateTime releaseDateUtc, LicenseValidator validator, out LicenseData? license)
    {
        license = null;
        string key;
        // FileNotFoundException and DirectoryNotFoundException derive from IOException, so they
        // must be caught first to give Starter instead of Unknown.
        try { key = File.ReadAllText(path); } catch (FileNotFoundException) { return UpdateCoverage.Starter; } catch (DirectoryNotFoundException) { return UpdateCoverage.Starter; } catch (IOException) { return UpdateCoverage.Unknown; } catch (UnauthorizedAccessException) { return UpdateCoverage.Unknown; }
        if (key.Length == 0)
        {
            // The release-specific Starter uses a 0-byte marker.
            var directory = Path.GetDirectoryName(Path.GetDirectoryName(path));
            // For ...\Licenses\2.1\license.key the grandparent folder is Licenses; an empty legacy
            // key fails this test and goes on to validation.
            if (directory != null && Path.GetFileName(directory).Equals("Licenses", StringComparison.OrdinalIgnoreCase))
                return UpdateCoverage.Starter;
        }
        var result = validator.Validate(key, version, releaseDateUtc);
        license = result.LicenseData;
        if (result.IsOutsideCoverage) return UpdateCoverage.OutsideCoverage;
        // Checked before IsValid so that an expired trial or evaluation falls back to Starter
        // rather than Unknown.
        if (result.IsExpired && license?.LicenseType is LicenseType.Trial or LicenseType.Evaluation) return UpdateCoverage.Starter;
        if (!result.IsValid || license == null) return UpdateCoverage.Unknown;
        // A Starter edition gives Starter whatever its license type.
        if (string.Equals(license.Edition, "Starter", StringComparison.OrdinalIgnoreCase)) return UpdateCoverage.Starter;
        return license.LicenseType == LicenseType.Trial || license.LicenseType == LicenseType.Evaluation ? UpdateCoverage.Trial : UpdateCoverage.Covered;
    }
}

internal enum UpdateCoverage { Starter, Covered, Trial, OutsideCoverage, Unknown }
public enum LicenseEdition { Starter, Test, Engineering }
public enum LicenseType { Trial, OneYear, Unlimited, Evaluation }
