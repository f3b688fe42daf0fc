using TelteRex.Helpers;

namespace TelteRex.Licensing;

/// <summary>
/// Which edition a signed license grants, what each edition is called and what it allows. Every
/// edition uses the same tools; only Engineering may author or change a preparation.
/// </summary>
public static class LicenseEditionPolicy
{
    public static string AuthoringRequiredMessage => LocalizationResourceHelper.GetString(
        "License_AuthoringRequired", "An Engineering license is required to create or change a preparation.");

    /// <summary>
    /// No license, or one that is no longer valid, is Starter. The signed edition wins; without one
    /// a trial is the Engineering trial, an evaluation key is Evaluation and an older key is Starter.
    /// </summary>
    public static LicenseEdition Resolve(LicenseData? license)
    {
        if (license is null || !license.IsValid()) return LicenseEdition.Starter;
        if (Enum.TryParse(license.Edition, true, out LicenseEdition edition)) return edition;
        return license.LicenseType switch
        {
            LicenseType.Trial => LicenseEdition.Engineering,
            LicenseType.Evaluation => LicenseEdition.Evaluation,
            _ => LicenseEdition.Starter
        };
    }

    public static bool CanAuthorPreparation(LicenseEdition edition) => edition == LicenseEdition.Engineering;

    public static string GetDisplayName(LicenseEdition edition) =>
        LocalizationResourceHelper.GetString("License_Edition_" + edition, edition.ToString());

    public static string GetUsageDescription(LicenseEdition edition) => edition switch
    {
        LicenseEdition.Engineering => LocalizationResourceHelper.GetString("License_Usage_Engineering",
            "Prepare, author and run projects with every tool."),
        LicenseEdition.Test => LocalizationResourceHelper.GetString("License_Usage_Test",
            "Run prepared projects and record their test evidence with every tool."),
        LicenseEdition.Evaluation => LocalizationResourceHelper.GetString("License_Usage_Evaluation",
            "Every tool, for evaluation only."),
        _ => LocalizationResourceHelper.GetString("License_Usage_Starter",
            "Learning and evaluation with every tool. Preparing and authoring projects needs a paid edition.")
    };

    public static string GetCoverageDescription(LicenseEdition edition) => CanAuthorPreparation(edition)
        ? LocalizationResourceHelper.GetString("License_CoverageAuthoring", "All tools, including preparation and authoring")
        : LocalizationResourceHelper.GetString("License_CoverageRunOnly", "All tools; running prepared projects only");
}
