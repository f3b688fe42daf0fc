/*
 * Checks a remote manifest for a release newer than the installed product version and suppresses a
 * release the user was already told about. The notice is recorded in a per-version file under
 * local application data. FindAsync fetches the manifest, parses it through
 * PublishedRelease.ParseNewer and turns network, file and JSON failures into null. Inspect hands a
 * found release to the license policy, and MarkSeen writes the version that FindAsync later
 * compares against.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using TelteRex.Licensing;

namespace TelteRex.Services;

internal sealed record PublishedRelease(string Version, DateTime ReleaseDateUtc)
{
    internal Uri Download => new("https://updates.example/downloads/TelteRex_Setup_" + Version + ".exe");

    internal static PublishedRelease? ParseNewer(string json, string installed)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var version = root.GetProperty("version").GetString()!;
        if (!System.Version.TryParse(version, out var release) || release.Build < 0 || release.Revision >= 0 || release.ToString() != version)
            return null;
        if (!System.Version.TryParse(installed, out var current) || new System.Version(release.Major, release.Minor, release.Build, 0) <=
            new System.Version(current.Major, current.Minor, Math.Max(0, current.Build), Math.Max(0, current.Revision)))
            return null;
        // The date must be exactly yyyy-MM-dd and becomes midnight UTC of that day.
        return !DateOnly.TryParseExact(root.GetProperty("releaseDate").GetString(), "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var releaseDate)
            ? null : new PublishedRelease(version, releaseDate.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc));
    }
}

internal static class ReleaseNoticeService
{
    /// <summary>
    /// No redirects, a five-second timeout and an 8192-byte cap on buffered content; a larger body
    /// throws, which FindAsync turns into null.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false })
    { Timeout = TimeSpan.FromSeconds(5), MaxResponseContentBufferSize = 8192 };
    /// <summary>
    /// Keyed by installed version, so after an upgrade no seen record exists yet.
    /// </summary>
    private static readonly string StateDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TelteRex", "Releases", LicenseReleaseInfo.CurrentProductVersion);
    private static readonly string SeenPath = Path.Combine(StateDirectory, "last-release-notice.txt");

    internal static async Task<PublishedRelease?> FindAsync()
    {
        try
        {
            var release = PublishedRelease.ParseNewer(await Client.GetStringAsync("https://updates.example/downloads/latest.json").ConfigureAwait(false),
                LicenseReleaseInfo.CurrentProductVersion);
            // A recorded version equal to the release means it was already shown; a missing file
            // lets the notice through.
            return release is null || File.Exists(SeenPath) && File.ReadAllText(SeenPath) == release.Version ? null : release;
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or IOException
            or UnauthorizedAccessException or JsonException or InvalidOperationException or KeyNotFoundException)
        { return null; }
    }

    /// <summary>
    /// Delegates to ReleaseLicensePolicy.Inspect, passing the release's version and date.
    /// </summary>
    internal static UpdateCoverage Inspect(PublishedRelease release, out LicenseData? license, string? keyPath) => ReleaseLicensePolicy.Inspect(
        keyPath, release.Version, release.ReleaseDateUtc, new LicenseValidator(ReleaseLicensePolicy.PublicKey, true, false), out license);

    internal static void MarkSeen(PublishedRelease release)
    {
        // Failures are swallowed, so the same notice can appear again on the next check.
        try { Directory.CreateDirectory(StateDirectory); File.WriteAllText(SeenPath, release.Version); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
