/*
 * Sorts a CSV file into a trend role by looking for fixed substrings in its lowercased file name,
 * with the extension removed. The checks run in a fixed order and the first match wins, so
 * "pump_fault_table.csv" becomes Table, not Fault. A name that matches nothing falls back to
 * Timed. Only the Table role sets PreferDemandAxis.
 */
using System;
using System.IO;

namespace TelteRex.ViewModels;

internal sealed class BehaviorCsvTrendFileRole
{
    /// <summary>
    /// The constructor is private, so every instance comes from Detect and carries one of its six
    /// fixed key and label pairs.
    /// </summary>
    private BehaviorCsvTrendFileRole(string key, string displayName, bool preferDemandAxis)
    {
        Key = key;
        DisplayName = displayName;
        PreferDemandAxis = preferDemandAxis;
    }

    public string Key { get; }
    public string DisplayName { get; }
    public bool PreferDemandAxis { get; }

    public static BehaviorCsvTrendFileRole Detect(string filePath)
    {
        var fileName = Path.GetFileNameWithoutExtension(filePath).ToLowerInvariant();
        // Matching ignores case and accepts the substring anywhere in the name, so "x_tables" also
        // counts as Table.
        if (fileName.Contains("_table", StringComparison.OrdinalIgnoreCase))
        {
            return new BehaviorCsvTrendFileRole("Table", "Demand table CSV", true);
        }

        // The spelling "_starup" is matched as well as "_startup", and "_stpping" as well as
        // "_stopping".
        if (fileName.Contains("_startup", StringComparison.OrdinalIgnoreCase) ||
            fileName.Contains("_starup", StringComparison.OrdinalIgnoreCase))
        {
            return new BehaviorCsvTrendFileRole("Startup", "Startup CSV", false);
        }

        if (fileName.Contains("_powerloss", StringComparison.OrdinalIgnoreCase) ||
            fileName.Contains("_power_loss", StringComparison.OrdinalIgnoreCase))
        {
            return new BehaviorCsvTrendFileRole("PowerLoss", "Power loss CSV", false);
        }

        if (fileName.Contains("_fault", StringComparison.OrdinalIgnoreCase))
        {
            return new BehaviorCsvTrendFileRole("Fault", "Fault CSV", false);
        }

        if (fileName.Contains("_stopping", StringComparison.OrdinalIgnoreCase) ||
            fileName.Contains("_stpping", StringComparison.OrdinalIgnoreCase) ||
            fileName.Contains("_shutdown", StringComparison.OrdinalIgnoreCase))
        {
            return new BehaviorCsvTrendFileRole("Stopping", "Stopping CSV", false);
        }

        return new BehaviorCsvTrendFileRole("Timed", "Timed CSV log", false);
    }
}
