/*
 * Decides which saved activation key a release may use and whether the user must activate, keeping
 * two write-once marker files as lasting state. Inspect walks candidate key files and validates
 * each with the supplied delegate. It returns the first valid paid key, restores a machine-bound
 * trial, or reports the first failure together with a notice. The trial receipt records the single
 * trial allowed, and the per-release marker records that activation is required. WriteOnce creates
 * both and never overwrites them.
 */
using System.IO;
using System.Text.Json;

namespace TelteRex.Licensing;

/// <summary>
/// Per-user activation paths and start policy.
/// </summary>
internal sealed class ReleaseActivationStore
{
    private readonly string slot;
    private readonly string legacy;
    private readonly string versions;
    private readonly string receipt;
    private readonly string required;

    internal ReleaseActivationStore(string slot, string legacy)
    {
        this.slot = slot;
        this.legacy = legacy;
        // With a slot from ReleaseKeyPath, versions is the shared Licenses folder. The receipt is
        // therefore shared by all releases, while the marker sits beside this release's key.
        versions = Path.GetDirectoryName(Path.GetDirectoryName(slot))!;
        receipt = Path.Combine(versions, "engineering-trial.key");
        required = Path.Combine(Path.GetDirectoryName(slot)!, "license-required");
    }

    internal bool TrialUsed => File.Exists(receipt);
    internal bool Restricted { get; private set; }
    internal string? SelectedPath { get; private set; }

    private IEnumerable<string> Candidates()
    {
        yield return slot;
        // Only folder names accepted by Version.TryParse are used, newest first. For example,
        // "2.1" comes before "1.10", while "beta" or a bare "2" is skipped.
        if (Directory.Exists(versions))
        {
            var releases = Directory.EnumerateDirectories(versions)
                .Select(dir => (dir, version: Version.TryParse(Path.GetFileName(dir), out var value) ? value : null))
                .Where(item => item.version is not null)
                .OrderByDescending(item => item.version);
            foreach (var release in releases)
            {
                var path = Path.Combine(release.dir, "license.key");
                if (!string.Equals(path, slot, StringComparison.OrdinalIgnoreCase))
                    yield return path;
            }
        }
        yield return legacy;
    }

    private static string? Read(string path)
    {
        // Only a missing file or folder counts as absent. Other read errors propagate to Inspect's
        // exception filter.
        try { return File.ReadAllText(path); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    internal LicenseValidationResult Inspect(
        Func<string, LicenseValidationResult> validate,
        bool record,
        out SetupLicenseNotice notice)
    {
        notice = SetupLicenseNotice.None;
        SelectedPath = null;

        try
        {
            var trial = Read(receipt);
            // A prepared or failed paid activation cannot resurrect an abandoned trial.
            Restricted = trial is not null || Read(required) is not null;
            LicenseValidationResult? invalid = null;
            (string key, string path, LicenseValidationResult result)? restoredTrial = null;
            var explicitStarter = false;
            foreach (var path in Candidates())
            {
                var key = Read(path);
                if (key is null) continue;
                // An empty file in this release's slot stops later trial and paid keys from being
                // adopted.
                if (path == slot && key.Length == 0)
                {
                    explicitStarter = true;
                    Restricted = true;
                }
                if (key.Length == 0) continue;

                var result = validate(key);
                var data = result.LicenseData;
                if (data is { LicenseType: LicenseType.Trial })
                {
                    // An expired bound trial found while no receipt exists becomes the receipt, so
                    // no other trial can claim it later.
                    if (result.IsExpired && IsBoundTrial(data) && trial is null)
                    {
                        trial = key;
                        if (record) RememberTrial(key);
                    }
                    // Only the first valid trial that matches the receipt is kept. The loop goes
                    // on so that a later paid key can still win.
                    if (result.IsValid && IsBoundTrial(data) && !explicitStarter &&
                        (trial is null || SameTrial(trial, key)))
                        restoredTrial ??= (key, path, result);
                }
                else if (result.IsValid && !explicitStarter)
                {
                    Restricted = true;
                    SelectedPath = path;
                    return result;
                }

                // Trials, invalid keys and keys blocked by an empty slot all reach this point. The
                // first such result and path are kept, and a valid but blocked key is turned into
                // an invalid result.
                Restricted = true;
                invalid ??= result.IsValid ? LicenseValidationResult.Invalid("This activation requires a new license.") : result;
                SelectedPath ??= path;
            }

            // A trial slot remains the set-up identity. Its key can only be replaced by another exact copy of that
            // same signed trial.
            if (restoredTrial is { } keep && (trial is null || SameTrial(trial, keep.key)))
            {
                if (record) RememberTrial(keep.key);
                Restricted = true;
                SelectedPath = keep.path;
                notice = SetupLicenseNotice.TrialActive;
                return keep.result;
            }

            // A Starter file intentionally suppresses every trial and inherited paid-activation signal.
            if (Restricted)
            {
                // With record false, Inspect only reads and leaves both marker files untouched.
                if (record) MarkRequired();
                // Never restore or select an expired trial, but require activation when the remaining signal
                // belongs to a decodable paid slot.
                notice = trial is null && invalid?.LicenseData is { } remaining &&
                         !(invalid.IsExpired && remaining.LicenseType == LicenseType.Trial)
                    ? SetupLicenseNotice.LicenseRequired
                    : SetupLicenseNotice.TrialExpired;
            }

            return invalid ?? LicenseValidationResult.Invalid("No active license for this release.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException or JsonException)
        {
            // The IOException from RememberTrial for a different trial also ends here, as does the
            // FormatException or JsonException from SameTrial.
            Restricted = true;
            notice = SetupLicenseNotice.LicenseRequired;
            return LicenseValidationResult.Invalid($"Could not read the saved activation: {exception.Message}");
        }
    }

    /// <summary>
    /// If either trial check throws, the required marker is not written.
    /// </summary>
    internal void PrepareActivation(string key, LicenseData data)
    {
        if (data.LicenseType == LicenseType.Trial)
        {
            if (!IsBoundTrial(data))
                throw new IOException("A signed, machine-bound Engineering trial of up to 14 days is required.");
            RememberTrial(key);
        }
        MarkRequired();
    }

    /// <summary>
    /// The issue time must not lie in the future, and the span must be at most 14 days. Issued at T
    /// and expiring at T plus 14 days passes; one second more fails.
    /// </summary>
    private static bool IsBoundTrial(LicenseData data) =>
        !string.IsNullOrWhiteSpace(data.MachineId) &&
        data.IssueDate <= DateTime.UtcNow &&
        data.ExpirationDate is { } until && until > data.IssueDate &&
        (until - data.IssueDate).TotalDays <= 14;

    private static bool SameTrial(string a, string b)
    {
        // Dashes are stripped before Base64 decoding. Only the Data string is compared, so keys
        // that differ elsewhere in the SignedLicense still count as the same trial.
        static string Payload(string key) =>
            JsonSerializer.Deserialize<SignedLicense>(Convert.FromBase64String(key.Replace("-", "")))?.Data
            ?? throw new FormatException("Invalid saved trial record.");

        return Payload(a) == Payload(b);
    }
    // Identical repeated starts are normal. Once any different trial claims the slot, trials are disabled by policy;
    // keeping the first-claim approach does not require a server or online state.
    private void RememberTrial(string key)
    {
        // WriteOnce returns the stored receipt when one exists, so a mismatch means a different
        // trial claimed it first.
        if (!SameTrial(WriteOnce(receipt, key), key))
            throw new IOException("The Engineering trial has already been used. Request a purchased license.");
    }

    internal void MarkRequired()
    {
        // Inspect only checks that the marker exists, so its content does not matter.
        WriteOnce(required, "1");
        Restricted = true;
    }

    /// <summary>
    /// Returns the previously created value when present, without changing it. Exactly one durable value is kept.
    /// </summary>
    private static string WriteOnce(string path, string value)
    {
        var existing = Read(path);
        if (existing is not null) return existing;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The value goes to a uniquely named temp file before the move, so the final path appears
        // only with full content. File.Move does not overwrite, so a file created meanwhile by
        // another writer is read and returned. The finally deletes the temp file, which is already
        // gone after a successful move.
        try
        {
            File.WriteAllText(temp, value);
            try { File.Move(temp, path); }
            catch (IOException) when (File.Exists(path)) { return File.ReadAllText(path); }
            return value;
        }
        finally { File.Delete(temp); }
    }
}
