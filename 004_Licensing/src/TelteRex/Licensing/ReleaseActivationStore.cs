/*
 * Works out which saved activation key applies to a release, and keeps one-time trial and "license
 * required" markers on disk. The constructor derives every path from the slot. Inspect walks the
 * candidate keys and checks each one through the caller's validate delegate. It then sets
 * Restricted and SelectedPath, which callers read afterwards. PrepareActivation and RememberTrial
 * write through WriteOnce, which never replaces an existing file, so the first trial receipt stays
 * for good.
 */
using System.IO;
using System.Text.Json;

namespace TelteRex.Licensing;

// The permanent Engineering trial is a per-user fact: it survives deleting
// any one release.

internal sealed class ReleaseActivationStore
{
    private readonly string slot, legacy, versions, receipt, required;
    internal ReleaseActivationStore(string slot, string legacy)
    {
        this.slot = slot; this.legacy = legacy;
        // With a slot of ...\Licenses\2.1\license.key, versions is ...\Licenses, the receipt is
        // ...\Licenses\engineering-trial.key and the required marker is
        // ...\Licenses\2.1\license-required.
        versions = Path.GetDirectoryName(Path.GetDirectoryName(slot))!;
        receipt = Path.Combine(versions, "engineering-trial.key");
        required = Path.Combine(Path.GetDirectoryName(slot)!, "license-required");
    }
    internal bool TrialUsed => File.Exists(receipt);
    internal bool Restricted { get; private set; }
    internal string? SelectedPath { get; private set; }
    /// <summary>
    /// Yields the slot first, then license.key in each version-named folder from newest to oldest
    /// (2.10 comes before 2.9 because Version compares numerically), then the legacy key. Folders
    /// that do not parse as versions are skipped, and the slot is not yielded twice.
    /// </summary>
    private IEnumerable<string> Candidates()
    {
        yield return slot;
        if (Directory.Exists(versions))
            foreach (var item in Directory.EnumerateDirectories(versions).Select(dir =>
                { Version? v; return (dir, Version.TryParse(Path.GetFileName(dir), out v) ? v : null); })
                .Where(item => item.Item2 != null).OrderByDescending(item => item.Item2!))
            {
                var key = Path.Combine(item.dir, "license.key");
                if (!string.Equals(key, slot, StringComparison.OrdinalIgnoreCase)) yield return key;
            }
        yield return legacy;
    }
    private static string? Read(string path)
    { try { return File.ReadAllText(path); } catch (FileNotFoundException) { return null; } catch (DirectoryNotFoundException) { return null; } }
    internal LicenseValidationResult Inspect(Func<string, LicenseValidationResult> validate, bool record, out SetupLicenseNotice notice)
    {
        notice = SetupLicenseNotice.None; SelectedPath = null;
        try
        {
            // Either marker file existing restricts the release before any key is looked at; the
            // required marker's content is not used.
            var receiptKey = Read(receipt); Restricted = receiptKey != null || Read(required) != null;
            LicenseValidationResult? fallback = null; (string key, string path, LicenseValidationResult result)? convertible = null;
            bool blankPresent = false;
            foreach (var path in Candidates())
            {
                var key = Read(path); if (key == null) continue;
                // A zero-byte slot restricts the release, and because the slot comes first,
                // blankPresent then stops every later key from being selected or converted.
                if (path == slot && key.Length == 0) { blankPresent = true; Restricted = true; continue; }
                if (key.Length == 0) continue;
                var result = validate(key); var data = result.LicenseData;
                if (data?.LicenseType == LicenseType.Trial)
                {
                    // An expired machine-bound trial with no receipt becomes the receipt key, so
                    // any valid trial found later must carry the same payload.
                    if (result.IsExpired && IsBoundTrial(data) && receiptKey == null)
                    { receiptKey = key; if (record) RememberTrial(key); }
                    if (result.IsValid && IsBoundTrial(data) && !blankPresent
                        && (receiptKey == null || SameTrial(receiptKey, key)))
                        convertible ??= (key, path, result);
                }
                else if (result.IsValid && !blankPresent) { Restricted = true; SelectedPath = path; return result; }
                // Trials and invalid keys both restrict; a valid key that cannot be selected is
                // reported as needing a new license, and only the first fallback and path are
                // kept.
                Restricted = true; fallback ??= result.IsValid
                    ? LicenseValidationResult.Invalid("This activation requires a new license.") : result;
                SelectedPath ??= path;
            }
            // The receipt is checked again because a later expired trial may have set it after
            // this trial was captured.
            if (convertible is { } trial && (receiptKey == null || SameTrial(receiptKey, trial.key)))
            { if (record) RememberTrial(trial.key); Restricted = true; SelectedPath = trial.path; notice = SetupLicenseNotice.TrialActive; return trial.result; }
            // TrialAvailable is shown only when no receipt exists and the fallback carried license
            // data that is not an expired trial.
            if (Restricted) { if (record) MarkRequired(); notice = receiptKey == null && fallback?.LicenseData is { } fallbackData && !(fallback.IsExpired && fallbackData.LicenseType == LicenseType.Trial) ? SetupLicenseNotice.TrialAvailable : SetupLicenseNotice.LicenseRequired; }
            return fallback ?? LicenseValidationResult.Invalid("No active license for this release.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or JsonException)
        { Restricted = true; notice = SetupLicenseNotice.LicenseRequired; return LicenseValidationResult.Invalid("Could not read the saved activation: " + ex.Message); }
    }
    internal void PrepareActivation(string key, LicenseData data)
    {
        if (data.LicenseType == LicenseType.Trial)
        { if (!IsBoundTrial(data)) throw new IOException("A signed, machine-bound Engineering trial of up to 14 days is required."); RememberTrial(key); }
        MarkRequired();
    }
    /// <summary>
    /// An issue date of day 1 with expiry on day 15 passes (14 days); expiry at 15.5 days or on the
    /// issue date fails.
    /// </summary>
    private static bool IsBoundTrial(LicenseData data) => !string.IsNullOrWhiteSpace(data.MachineId)
        && data.IssueDate <= DateTime.UtcNow && data.ExpirationDate is { } expires && expires > data.IssueDate
        && (expires - data.IssueDate).TotalDays <= 14;
    private static bool SameTrial(string a, string b)
    {
        // Strips dashes, base64-decodes, and compares only the signed Data payload; a bad record
        // throws FormatException, which Inspect catches.
        static string Payload(string key) => JsonSerializer.Deserialize<SignedLicense>(Convert.FromBase64String(key.Replace("-", "")))?.Data
            ?? throw new FormatException("Invalid saved trial record.");
        return Payload(a) == Payload(b);
    }
    private void RememberTrial(string key)
    {
        // WriteOnce returns an existing receipt rather than the key, so a different payload means
        // another trial was recorded first.
        if (!SameTrial(WriteOnce(receipt, key), key))
            throw new IOException("The Engineering trial has already been used. Request a purchased license.");
    }
    internal void MarkRequired() { WriteOnce(required, "1"); Restricted = true; }
    /// <summary>
    /// Writes to a unique temp file and then moves it into place. If another writer wins the race,
    /// that writer's content is returned. The finally block removes any temp file that was left
    /// behind.
    /// </summary>
    private static string WriteOnce(string path, string value)
    {
        var current = Read(path); if (current != null) return current;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!); var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(tmp, value); try { File.Move(tmp, path); } catch (IOException) when (File.Exists(path)) { return File.ReadAllText(path); } return value; }
        finally { File.Delete(tmp); }
    }
}
