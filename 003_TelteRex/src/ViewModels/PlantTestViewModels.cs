/*
 * Plant test workflow stages as int constants from 0 to 4, plus the selectable trend chart kinds.
 */
namespace TelteRex.ViewModels;

public static class PlantTestStages
{
    public const int Plan = 0;
    public const int Preview = 1;
    public const int Run = 2;
    public const int Results = 3;
    public const int AnalyzeTune = 4;
}

public enum PlantTestTrendChart
{
    Temperature,
    Load,
    Power
}
