/*
 * Reads and checks signed license keys. A key is base64 of a JSON SignedLicense whose Data is
 * base64 of the LicenseData JSON and whose Signature is an RSA SHA-256 PKCS#1 signature over those
 * data bytes. LicenseValidator.Validate unwraps both layers and verifies the signature, then
 * applies edition, type, machine, period and release-coverage checks in that order and wraps the
 * outcome in a LicenseValidationResult. LicenseReleaseInfo supplies the running version and fixed
 * release date that coverage is measured against, and HardwareFingerprint supplies the machine ID.
 * TimeManipulationDetector keeps a timestamp file under local AppData that is compared and
 * rewritten on each validation that enables it.
 */
using System;
using System.Text;
using System.Linq;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO;

namespace TelteRex.Licensing
{
    /// <summary>
    /// Represents license information that is signed and distributed
    /// </summary>
    public class LicenseData
    {
        /// <summary>
        /// Validate rejects any value that is not a defined LicenseType member; Unlimited skips the
        /// expiry check and Trial restricts the edition.
        /// </summary>
        [JsonPropertyName("licenseType")]
        public LicenseType LicenseType { get; set; }

        [JsonPropertyName("edition")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Edition { get; set; }

        /// <summary>
        /// A missing edition counts as known; otherwise only Starter, Test or Engineering match, in
        /// any letter case.
        /// </summary>
        public static bool IsKnownEdition(string? edition) =>
            edition is null || string.Equals(edition, "Starter", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(edition, "Test", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(edition, "Engineering", StringComparison.OrdinalIgnoreCase);

        [JsonPropertyName("customerName")]
        public string CustomerName { get; set; } = string.Empty;

        [JsonPropertyName("licenseId")]
        public string LicenseId { get; set; } = string.Empty;

        [JsonPropertyName("issueDate")]
        public DateTime IssueDate { get; set; }

        /// <summary>
        /// For any type other than Unlimited, a null value makes the license period invalid.
        /// </summary>
        [JsonPropertyName("expirationDate")]
        public DateTime? ExpirationDate { get; set; }

        [JsonPropertyName("durationDays")]
        public int? DurationDays { get; set; }

        /// <summary>
        /// Null or empty turns off the machine check in Validate, even when binding is enabled.
        /// </summary>
        [JsonPropertyName("machineId")]
        public string? MachineId { get; set; }

        [JsonPropertyName("productVersion")]
        public string? ProductVersion { get; set; }

        /// <summary>
        /// When set, it must equal the year of the release date being checked, or coverage fails.
        /// </summary>
        [JsonPropertyName("releaseYear")]
        public int? ReleaseYear { get; set; }

        /// <summary>
        /// Compared as a calendar day through LicenseReleaseInfo.MaintenanceDay, so any time of day
        /// is ignored.
        /// </summary>
        [JsonPropertyName("maintenanceUntil")]
        public DateTime? MaintenanceUntil { get; set; }

        [JsonPropertyName("lastValidationTime")]
        public DateTime? LastValidationTime { get; set; }

        [JsonPropertyName("activationDate")]
        public DateTime? ActivationDate { get; set; }

        [JsonPropertyName("features")]
        public string[] Features { get; set; } = Array.Empty<string>();

        [JsonPropertyName("maxSeats")]
        public int MaxSeats { get; set; } = 1;

        /// <summary>
        /// Extra machine IDs accepted when the current machine differs from MachineId.
        /// </summary>
        [JsonPropertyName("allowedMachines")]
        public string[] AllowedMachines { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Uses the running product version and built-in release date, unlike Validate's overload,
        /// which takes them as arguments.
        /// </summary>
        public bool IsValid()
        {
            if (!IsLicensePeriodValid())
                return false;

            return LicenseReleaseInfo.IsReleaseAllowed(this);
        }

        /// <summary>
        /// Unlimited licenses always pass; others pass only while now (UTC) is at or before
        /// ExpirationDate, inclusive.
        /// </summary>
        public bool IsLicensePeriodValid()
        {
            if (LicenseType == LicenseType.Unlimited)
                return true;

            if (ExpirationDate.HasValue)
            {
                return DateTime.UtcNow <= ExpirationDate.Value;
            }

            return false;
        }

        /// <summary>
        /// Returns -1 for Unlimited and 0 when there is no expiry or it has passed. Otherwise the
        /// remaining time rounds up: 1.2 days left gives 2, and 5 minutes left gives 1.
        /// </summary>
        public int DaysRemaining()
        {
            if (LicenseType == LicenseType.Unlimited)
                return -1;

            if (ExpirationDate == null || DateTime.UtcNow > ExpirationDate.Value)
                return 0;

            // Any remainder is still a remaining day; expiry itself validated above.
            return Math.Max(1, (int)Math.Ceiling((ExpirationDate.Value - DateTime.UtcNow).TotalDays));
        }
    }

    /// <summary>
    /// Wrapper for signed license data
    /// </summary>
    public class SignedLicense
    {
        /// <summary>
        /// Base64 of the UTF-8 LicenseData JSON; the signature covers these decoded bytes, not the
        /// JSON text after re-serialization.
        /// </summary>
        [JsonPropertyName("data")]
        public string Data { get; set; } = string.Empty;

        /// <summary>
        /// Base64 RSA signature over Data's bytes, checked with SHA-256 and PKCS#1 v1.5 padding.
        /// </summary>
        [JsonPropertyName("signature")]
        public string Signature { get; set; } = string.Empty;
    }

    /// <summary>
    /// Provides hardware fingerprinting capabilities to prevent license sharing
    /// </summary>
    public static partial class HardwareFingerprint
    {
        /// <summary>
        /// Gets a unique hardware identifier for this machine            
        /// </summary>
        public static string GetMachineId()
        {
            try
            {
                // The three identifiers are joined with hyphens, so their order is part of the
                // resulting ID.
                var sb = new StringBuilder();
                sb.Append(GetCpuId());
                sb.Append("-");
                sb.Append(GetMotherboardId());
                sb.Append("-");
                sb.Append(GetDiskId());

                using var sha256 = System.Security.Cryptography.SHA256.Create();
                var hash = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(sb.ToString()));
                // A SHA-256 hash is 32 bytes, or 44 base64 characters; only the first 22 are kept
                // as the ID.
                return Convert.ToBase64String(hash).Substring(0, 22);
            }
            catch
            {
                // If any part of reading the hardware throws, the ID is derived from the machine
                // name instead. That gives a different ID, so a license bound to the hardware ID
                // will not match on such a run.
                var fallback = System.Text.Encoding.UTF8.GetBytes(Environment.MachineName);
                var hash = System.Security.Cryptography.SHA256.HashData(fallback);
                return Convert.ToBase64String(hash).Substring(0, 22);
            }
        }
    }

    /// <summary>
    /// Detects system time manipulation attempts
    /// </summary>
    public static class TimeManipulationDetector
    {
        // Stored in local AppData, not in the program directory, so that a
        // standard user can write it.
        private static readonly string TimeTrackFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LicenseSystem", ".timetrack");

        /// <summary>
        /// Detects if system time has been manipulated
        /// </summary>
        /// <returns>true if time manipulation detected, false otherwise</returns>
        public static (bool isManipulated, string details) DetectManipulation()
        {
            // Flags a clock that went backward, or forward by more than 48 hours, relative to the
            // stored time. The file is rewritten only when neither is flagged, so after a flag the
            // stored time stays at the last accepted run.
            try
            {
                // Ensure directory exists
                Directory.CreateDirectory(Path.GetDirectoryName(TimeTrackFile)!);

                var currentTime = DateTime.UtcNow;

                if (File.Exists(TimeTrackFile))
                {
                    // Invariant culture with RoundtripKind reads back the "O" format written below
                    // and keeps its UTC kind. Unparsable content counts as no record and is then
                    // overwritten.
                    var lastTime = DateTime.TryParse(File.ReadAllText(TimeTrackFile), CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind, out var parsedTime)
                        ? parsedTime
                        : (DateTime?)null;

                    if (lastTime.HasValue)
                    {
                        // Check if time went backwards
                        if (currentTime < lastTime.Value)
                        {
                            // For example, a stored 10:00 with a current 09:30 reports 0.5 hours
                            // backward.
                            var drift = lastTime.Value - currentTime;
                            return (true, $"System clock moved backward by {drift.TotalHours:F1} hours. " +
                                         $"Last recorded: {lastTime.Value:yyyy-MM-dd HH:mm:ss}, Current: {currentTime:yyyy-MM-dd HH:mm:ss}");
                        }

                        // Allow for reasonable time advancement (max 48 hours between validations)
                        if (currentTime > lastTime.Value.AddHours(48))
                        {
                            // For example, a stored 08:00 and a current time two days and one
                            // minute later is a 48.0-hour jump, just past the limit, so it is
                            // flagged.
                            var drift = currentTime - lastTime.Value;
                            return (true, $"Suspicious time jump forward by {drift.TotalHours:F1} hours detected.");
                        }
                    }
                }

                // Update tracking time
                File.WriteAllText(TimeTrackFile, currentTime.ToString("O"));
                // Reached on first use, when the file is unreadable as a date, or when the time is
                // within range; all of these store the current time.
                return (false, "No time manipulation detected");
            }
            catch (Exception ex)
            {
                // If we can't track time (permissions, etc.), be permissive and report why
                return (false, $"Time tracking unavailable: {ex.Message}");
            }
        }

        /// <summary>
        /// Resets time tracking (for testing purposes only)
        /// </summary>
        public static void ResetTimeTracking()
        {
            // Deleting the file makes the next DetectManipulation call start fresh and pass, since
            // there is nothing to compare against.
            try
            {
                if (File.Exists(TimeTrackFile))
                {
                    File.Delete(TimeTrackFile);
                }
            }
            catch
            {
                // Ignore errors during reset
            }
        }

        /// <summary>
        /// Gets the last recorded validation time
        /// </summary>
        /// <returns>Last validation time or null if not available</returns>
        public static DateTime? GetLastValidationTime()
        {
            // Parses with the default current-culture rules. It returns null when the file is
            // missing, unparsable or unreadable.
            try
            {
                if (File.Exists(TimeTrackFile))
                {
                    var timeString = File.ReadAllText(TimeTrackFile);
                    if (DateTime.TryParse(timeString, out var lastTime))
                    {
                        return lastTime;
                    }
                }
            }
            catch
            {
                // Ignore errors
            }
            return null;
        }
    }

    public static class LicenseReleaseInfo
    {
        /// <summary>
        /// The version is resolved once per process, on first access, and reused after that.
        /// </summary>
        private static readonly Lazy<string> CurrentProductVersionValue = new(GetCurrentProductVersion);

        public static string CurrentProductVersion => CurrentProductVersionValue.Value;

        /// <summary>The release date, not the time this code runs: never DateTime.Now</summary>
        public static readonly DateTime CurrentReleaseDateUtc = new(2026, 11, 26, 0, 0, 0, DateTimeKind.Utc);


        public static int CurrentReleaseYear => CurrentReleaseDateUtc.Year;

        /// <summary>
        /// UTC and Local values are converted to UTC before the date is taken; Unspecified values
        /// keep their own date. A Local 23:30 in a zone two hours behind UTC becomes 01:30 UTC, so
        /// it counts as the next day.
        /// </summary>
        public static DateTime MaintenanceDay(DateTime value) =>
            value.Kind != DateTimeKind.Unspecified ? value.ToUniversalTime().Date : value.Date;

        public static bool IsReleaseAllowed(LicenseData license) =>
            GetReleaseRestrictionMessage(license) == null;

        public static string? GetReleaseRestrictionMessage(LicenseData license) =>
            GetReleaseRestrictionMessage(license, CurrentProductVersion, CurrentReleaseDateUtc);

        /// <summary>
        /// Checks the version first, then the release year, then maintenance, and returns the first
        /// failure's message; null means the release is covered.
        /// </summary>
        public static string? GetReleaseRestrictionMessage(
            LicenseData license, string version, DateTime releaseDateUtc)
        {
            if (!IsProductVersionAllowed(license.ProductVersion, version))
            {
                return $"License is for product version {license.ProductVersion}, but this application is version {version}.";
            }

            if (license.ReleaseYear.HasValue)
            {
                if (license.ReleaseYear.Value != releaseDateUtc.Year)
                {
                    return $"License is for release year {license.ReleaseYear.Value}, but this application release year is {releaseDateUtc.Year}.";
                }
            }

            // Maintenance is a calendar day, not a time of day on the issue day.
            if (license.MaintenanceUntil.HasValue &&
                releaseDateUtc.Date > MaintenanceDay(license.MaintenanceUntil.Value))
            {
                // For example, maintenance until the release day itself still covers it, because
                // only a later release day fails.
                return $"License maintenance expired on {MaintenanceDay(license.MaintenanceUntil.Value):yyyy-MM-dd}; this application release date is {releaseDateUtc:yyyy-MM-dd}.";
            }

            return null;
        }

        /// <summary>
        /// A blank value or "*" covers any version. Otherwise, numeric fields must match as a
        /// prefix: licensed "2.5" covers 2.5, 2.5.3 and 2.5-beta, but not 2.6 or 2. If either
        /// string has no numeric form, they must match exactly, ignoring case.
        /// </summary>
        private static bool IsProductVersionAllowed(string? licensedProductVersion, string version)
        {
            if (string.IsNullOrWhiteSpace(licensedProductVersion))
                return true;

            var licensed = licensedProductVersion.Trim();
            if (licensed == "*")
                return true;

            // Only the numeric release prefix participates in coverage,
            // never prerelease or build metadata ("2.5-beta" is version 2.5).
            if (TryParseVersionParts(licensed, out var licensedParts) &&
                TryParseVersionParts(version, out var applicationParts))
            {
                if (applicationParts.Length < licensedParts.Length)
                    return false;

                for (var i = 0; i < licensedParts.Length; i++)
                {
                    if (applicationParts[i] != licensedParts[i])
                        return false;
                }

                return true;
            }

            return licensed.Equals(version, StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryParseVersionParts(string version, out int[] parts)
        {
            // Everything from the first '-' or '+' is dropped, so "2.5.1-beta+7" keeps "2.5.1".
            var numericPrefix = version.Split(['-', '+'], StringSplitOptions.None)[0].Trim();
            // Empty fields are dropped, so "2..5" parses as 2 and 5. Any field that is not an
            // integer makes the whole parse fail.
            var fields = numericPrefix.Split(
                '.', StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length == 0)
            {
                parts = Array.Empty<int>();
                return false;
            }

            var result = new int[fields.Length];
            for (var i = 0; i < fields.Length; i++)
            {
                if (!int.TryParse(fields[i], out result[i]))
                {
                    parts = Array.Empty<int>();
                    return false;
                }
            }

            parts = result;
            return true;
        }

        private static string GetCurrentProductVersion()
        {
            try
            {
                // A VERSION file beside the program takes precedence. Read errors are ignored, and
                // the code falls through to the assembly attributes.
                var versionPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VERSION");
                if (File.Exists(versionPath))
                {
                    var version = File.ReadAllText(versionPath).Trim();
                    if (!string.IsNullOrWhiteSpace(version))
                        return version;
                }
            }
            catch
            {
            }

            var assembly = Assembly.GetExecutingAssembly();
            // An informational version may carry "+metadata"; TryParseVersionParts drops it when
            // comparing.
            var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informationalVersion))
                return informationalVersion;

            return assembly.GetName().Version?.ToString() ?? "0.0.0.0";
        }
    }

    /// <summary>
    /// Main license validator class responsible for validating license keys
    /// </summary>
    public class LicenseValidator
    {
        /// <summary>
        /// Holds only the public key and is used solely for VerifyData in Validate.
        /// </summary>
        private readonly RSA _rsa;
        private readonly bool _enableMachineBinding;
        private readonly bool _enableTimeManipulationDetection;

        /// <summary>Creates a validator with a base64 RSA public key</summary>
        public LicenseValidator(string publicKeyBase64, bool enableMachineBinding = true, bool enableTimeManipulationDetection = true)
        {
            // Expects a DER-encoded PKCS#1 RSAPublicKey. Bad base64 or key bytes throw from the
            // constructor itself, outside Validate's handlers.
            _rsa = RSA.Create();
            _rsa.ImportRSAPublicKey(Convert.FromBase64String(publicKeyBase64), out _);
            _enableMachineBinding = enableMachineBinding;
            _enableTimeManipulationDetection = enableTimeManipulationDetection;
        }

        /// <summary>Creates a validator with a DER RSA public key</summary>
        public LicenseValidator(byte[] publicKey, bool enableMachineBinding = true, bool enableTimeManipulationDetection = true)
        {
            _rsa = RSA.Create();
            _rsa.ImportRSAPublicKey(publicKey, out _);
            _enableMachineBinding = enableMachineBinding;
            _enableTimeManipulationDetection = enableTimeManipulationDetection;
        }

        /// <summary>
        /// Validates a license key with hardware binding and time manipulation detection
        /// </summary>
        /// <returns>LicenseValidationResult indicating success/failure and any error messages</returns>
        public LicenseValidationResult Validate(string licenseKey) =>
            Validate(licenseKey, LicenseReleaseInfo.CurrentProductVersion,
                     LicenseReleaseInfo.CurrentReleaseDateUtc);

        /// <summary>
        /// Runs the time check first, so when it is enabled every call updates the tracking file,
        /// even for a malformed key. The signature is verified over the raw data bytes before they
        /// are parsed as LicenseData, so only signed content is ever read. Expiry is checked before
        /// coverage, so an expired license reports Expired even if it would also be outside
        /// coverage.
        /// </summary>
        public LicenseValidationResult Validate(
            string licenseKey, string version, DateTime releaseDateUtc)
        {
            try
            {
                // Check for time manipulation if enabled
                if (_enableTimeManipulationDetection)
                {
                    var (isManipulated, details) = TimeManipulationDetector.DetectManipulation();
                    if (isManipulated)
                    {
                        return LicenseValidationResult.Invalid("Time manipulation detected: " + details);
                    }
                }

                // Decode license key
                var decoded = Convert.FromBase64String(NormalizeLicenseKey(licenseKey));

                // Deserialize to signed license structure
                var signedLicense = JsonSerializer.Deserialize<SignedLicense>(
                    System.Text.Encoding.UTF8.GetString(decoded));

                // Also catches a JSON "null" document or missing properties, which leave the
                // default empty strings.
                if (signedLicense == null || string.IsNullOrEmpty(signedLicense.Data) || string.IsNullOrEmpty(signedLicense.Signature))
                {
                    return LicenseValidationResult.Invalid("Invalid license format");
                }

                // Convert from Base64
                var dataBytes = Convert.FromBase64String(signedLicense.Data);
                var signatureBytes = Convert.FromBase64String(signedLicense.Signature);

                // Verify cryptographic signature
                if (!_rsa.VerifyData(dataBytes, signatureBytes,
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    return LicenseValidationResult.Invalid("Invalid license signature - license may be tampered");
                }

                // Deserialize license data
                var licenseData = JsonSerializer.Deserialize<LicenseData>(
                    System.Text.Encoding.UTF8.GetString(dataBytes));

                if (licenseData == null)
                {
                    return LicenseValidationResult.Invalid("Cannot parse license data");
                }

                if (!LicenseData.IsKnownEdition(licenseData.Edition))
                {
                    return LicenseValidationResult.Invalid("Unknown license edition. Expected Starter, Test, or Engineering.");
                }

                // Rejects numeric values from the JSON that name no member of the enum.
                if (!Enum.IsDefined(licenseData.LicenseType))
                {
                    return LicenseValidationResult.Invalid("Unknown license duration type.");
                }

                // A trial with no edition passes; a named edition must be Engineering.
                if (licenseData.LicenseType == LicenseType.Trial &&
                    licenseData.Edition is not null &&
                    !string.Equals(licenseData.Edition, "Engineering", StringComparison.OrdinalIgnoreCase))
                {
                    return LicenseValidationResult.Invalid("A trial must use the Engineering edition.");
                }

                // Machine binding validation
                if (_enableMachineBinding && !string.IsNullOrEmpty(licenseData.MachineId))
                {
                    var currentMachineId = HardwareFingerprint.GetMachineId();
                    if (licenseData.MachineId != currentMachineId)
                    {
                        // Check if this machine is in the allowed machines list
                        if (licenseData.AllowedMachines.Length == 0 ||
                            !licenseData.AllowedMachines.Contains(currentMachineId))
                        {
                            return LicenseValidationResult.Invalid(
                                $"License is not authorized for this machine. " +
                                $"Current machine ID: {currentMachineId}, " +
                                $"Licensed machine ID: {licenseData.MachineId}");
                        }
                    }
                }

                if (!licenseData.IsLicensePeriodValid())
                {
                    return LicenseValidationResult.Expired(licenseData);
                }

                // Coverage uses the version and release date passed in, which lets callers check a
                // release other than the running one.
                var restrictionMessage =
                    LicenseReleaseInfo.GetReleaseRestrictionMessage(
                        licenseData, version, releaseDateUtc);
                if (restrictionMessage != null)
                {
                    return LicenseValidationResult.OutsideCoverage(licenseData, restrictionMessage);
                }

                return LicenseValidationResult.Valid(licenseData);
            }
            catch (FormatException)
            {
                // Raised by either base64 decode, the outer key or the inner Data and Signature.
                return LicenseValidationResult.Invalid("Invalid license format - not valid base64");
            }
            catch (JsonException)
            {
                return LicenseValidationResult.Invalid("Invalid license format - corrupted data");
            }
            catch (CryptographicException)
            {
                return LicenseValidationResult.Invalid("Cryptographic validation failed");
            }
            catch (Exception ex)
            {
                return LicenseValidationResult.Invalid("Validation error: " + ex.Message);
            }
        }

        private static string NormalizeLicenseKey(string licenseKey)
        {
            return licenseKey
                .Replace("-", "")
                .Replace(" ", "")
                .Replace("\n", "")
                .Replace("\r", "");
        }
    }

    /// <summary>
    /// Represents the result of license validation
    /// </summary>
    public class LicenseValidationResult
    {
        /// <summary>Whether the license is valid</summary>
        public bool IsValid { get; private set; }

        /// <summary>Whether the license is expired</summary>
        public bool IsExpired { get; private set; }

        /// <summary>Error message if validation failed</summary>
        public string? ErrorMessage { get; private set; }

        /// <summary>License data, if it could be read</summary>
        public LicenseData? LicenseData { get; private set; }

        /// <summary>
        /// Only this factory sets IsValid; every other outcome leaves it false.
        /// </summary>
        public static LicenseValidationResult Valid(LicenseData data) =>
            new() { IsValid = true, IsExpired = false, LicenseData = data };

        /// <summary>
        /// Expired keeps the license data so callers can still show its details.
        /// </summary>
        public static LicenseValidationResult Expired(LicenseData data) =>
            new()
            {
                IsValid = false,
                IsExpired = true,
                LicenseData = data,
                ErrorMessage = "License has expired"
            };

        /// <summary>
        /// The license signature is valid, but it does not cover this release.
        /// </summary>
        public bool IsOutsideCoverage { get; private set; }

        /// <summary>
        /// Used when the signature and period are fine but the version, release year or maintenance
        /// date rules reject this release.
        /// </summary>
        public static LicenseValidationResult OutsideCoverage(LicenseData data, string reason) =>
            new()
            {
                IsValid = false,
                IsExpired = false,
                IsOutsideCoverage = true,
                LicenseData = data,
                ErrorMessage = reason
            };

        /// <summary>
        /// Leaves LicenseData null, and both IsExpired and IsOutsideCoverage false.
        /// </summary>
        public static LicenseValidationResult Invalid(string error) =>
            new()
            {
                IsValid = false,
                IsExpired = false,
                ErrorMessage = error
            };
    }
}
