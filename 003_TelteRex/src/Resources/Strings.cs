namespace TelteRex.Resources;

/// <summary>
/// Keys of the Strings.*.xaml dictionaries that code names with nameof, so a renamed key fails
/// the build instead of showing an empty resource.
/// </summary>
public static class Strings
{
    public const string PlantTest_HideRunDetails = nameof(PlantTest_HideRunDetails);
    public const string PlantTest_ShowRunDetails = nameof(PlantTest_ShowRunDetails);
}
