using TelteRex.Helpers;

namespace TelteRex.Resources;

/// <summary>
/// Keys of Strings.*.xaml that code names through nameof, each reading its text in the active
/// language.
/// </summary>
internal static class Strings
{
    public static string PlantTest_HideRunDetails => LocalizationResourceHelper.GetString(nameof(PlantTest_HideRunDetails), "Hide run details");
    public static string PlantTest_ShowRunDetails => LocalizationResourceHelper.GetString(nameof(PlantTest_ShowRunDetails), "Show run details");
}
