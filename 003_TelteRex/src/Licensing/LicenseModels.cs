/*
 * Declares the license edition, license type, update-coverage and setup-notice choices; none has
 * explicit values, so member order sets each number.
 */
namespace TelteRex.Licensing;

public enum LicenseEdition
{
    Starter,
    Test,
    Engineering,
    Evaluation
}

public enum LicenseType
{
    Trial,
    OneYear,
    Unlimited,
    Evaluation
}

internal enum UpdateCoverage
{
    Starter,
    Covered,
    Trial,
    OutsideCoverage,
    Unknown
}

internal enum SetupLicenseNotice
{
    None,
    TrialAvailable,
    LicenseRequired,
    TrialActive
}
