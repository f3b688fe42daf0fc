using TelteRex.ViewModels;

namespace TelteRex.Models;

/// <summary>
/// Converts canonical system point values into the selected display unit system.
/// </summary>
public static class SystemPointDisplayFormatter
{
    /// <summary>
    /// Tons of refrigeration per kilowatt of cooling.
    /// </summary>
    private const double TonsOfRefrigerationPerKilowatt = 0.2843451360939925;

    /// <summary>
    /// Imperial shows cooling power in tons of refrigeration; the other systems keep kilowatts.
    /// </summary>
    public static double PowerFromKilowatts(double kilowatts, SystemPointDisplayUnitSystem units)
        => units == SystemPointDisplayUnitSystem.Imperial ? kilowatts * TonsOfRefrigerationPerKilowatt : kilowatts;

    public static string PowerSymbol(SystemPointDisplayUnitSystem units)
        => units == SystemPointDisplayUnitSystem.Imperial ? "TR" : "kW";
}
