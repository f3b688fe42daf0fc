/*
 * Locates license key files and rates a key's coverage for a given release. EffectiveKeyPath
 * prefers the per-version file and uses the legacy one only when the release file is missing.
 * Inspect reads the key and treats an absent file, or an empty one in a release folder, as
 * Starter. Otherwise it maps the validator's verdict to an UpdateCoverage value.
 */
using System.IO;

namespace TelteRex.Licensing;

public sealed record LicenseUsageAction(string Id, string Name, string Description, bool RequiresAuthoring);

internal static class ReleaseLicensePolicy
{
    internal const string PublicKey =
        "MIIBCgKCAQEAs6MNw2tOCD+BlmEmQe5cGAgNX2s7tbB0d7uR3sNifr81lsIJeAps4gBUsN/7p4kJckiuMZ/T1qIFqsGY2pryS03ltYVTftBHmEQop4OXLZ8sQuFL7Y6dJwhDI6sLRH+F4X6UQwC9q7n9vXlP1LaL/6eRRjuqHgn4RUkD0A3Xm7GCK3i7mM3qs4Y27jDJdHHmpBb74Wl4o4lC4vhz9L7QvO37pd2IbCQS9eZqMin7z+GoRRJjvRujSaLJBw4X3CmrpHprmGMgOkTtbuS8mGvOvCV+FPNNsw31OvwAvjhdp9YYJY8A6kYyh3aCZpvEiFhtbfZL7+fIMQg0V2cxl/8DoQIDAQAB";

    internal static string KeyPath(string localAppData) =>
        Path.Combine(localAppData, "TelteRex", "license.key");

    internal static string ReleaseKeyPath(string localAppData, string version) =>
        Path.Combine(localAppData, "TelteRex", "Licenses", version, "license.key");

    internal static string EffectiveKeyPath(string releaseKey, string? legacyKey) =>
        legacyKey is not null && !File.Exists(releaseKey) ? legacyKey : releaseKey;

    internal static UpdateCoverage Inspect(
        string path,
        string version,
        DateTime releaseDateUtc,
        LicenseValidator validator,
        out LicenseData? license)
    {
        license = null;
        string key;
        // The missing-file catches come before IOException, from which both derive, so absence
        // gives Starter while other read failures give Unknown.
        try { key = File.ReadAllText(path); }
        catch (FileNotFoundException) { return UpdateCoverage.Starter; }
        catch (DirectoryNotFoundException) { return UpdateCoverage.Starter; }
        catch (IOException) { return UpdateCoverage.Unknown; }
        catch (UnauthorizedAccessException) { return UpdateCoverage.Unknown; }

        // An empty file counts as Starter only inside a version folder under "Licenses". An empty
        // legacy file goes on to the validator.
        if (key.Length == 0)
        {
            var parent = Path.GetDirectoryName(Path.GetDirectoryName(path));
            if (parent is not null && Path.GetFileName(parent).Equals("Licenses", StringComparison.OrdinalIgnoreCase))
                return UpdateCoverage.Starter;
        }

        var result = validator.Validate(key, version, releaseDateUtc);
        license = result.LicenseData;
        // Outside-coverage is checked first. An expired trial or evaluation then drops to Starter
        // instead of Unknown.
        if (result.IsOutsideCoverage) return UpdateCoverage.OutsideCoverage;
        if (result.IsExpired && license?.LicenseType is LicenseType.Trial or LicenseType.Evaluation)
            return UpdateCoverage.Starter;
        if (!result.IsValid || license is null) return UpdateCoverage.Unknown;
        if (string.Equals(license.Edition, "Starter", StringComparison.OrdinalIgnoreCase))
            return UpdateCoverage.Starter;

        return license.LicenseType switch
        {
            LicenseType.Trial or LicenseType.Evaluation => UpdateCoverage.Trial,
            _ => UpdateCoverage.Covered
        };
    }
}
