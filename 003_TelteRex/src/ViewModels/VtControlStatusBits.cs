/*
 * Holds a fixed lookup table that names the sixteen control status bits, pairing each bit position
 * from 0 to 15 with a short identifier and a description. Its field has the same name and element
 * type as the compressor table's, so code written against one list can read the other.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TelteRex.ViewModels;

/// <summary>bit 0–15 in Control Status Bits order (Status ID 0).</summary>
internal static class VtControlStatusBits
{
    /// <summary>
    /// Bits 9 and 12 to 15 carry no meaning and are kept as N/A placeholders whose short names
    /// include the bit number. This keeps every position present and every ShortName distinct.
    /// Ascending order again keeps AllBits[n].BitNumber equal to n; for example, index 10 is Fault.
    /// </summary>
    public static readonly List<StatusBitItem> AllBits = new()
    {
        new StatusBitItem { BitNumber =  0, ShortName = "NoSourcePriv", Description = "No Source Privilege" },
        new StatusBitItem { BitNumber =  1, ShortName = "Initializing", Description = "Initializing" },
        new StatusBitItem { BitNumber =  2, ShortName = "Normal",       Description = "Normal" },
        new StatusBitItem { BitNumber =  3, ShortName = "Manual",       Description = "Manual" },
        new StatusBitItem { BitNumber =  4, ShortName = "WaitInterlock",Description = "Waiting for Interlock" },
        new StatusBitItem { BitNumber =  5, ShortName = "Lockout",      Description = "Lockout" },
        new StatusBitItem { BitNumber =  6, ShortName = "BadCtrlMode",  Description = "Bad Control Operational Mode" },
        new StatusBitItem { BitNumber =  7, ShortName = "AtMaxCapacity",Description = "At Max Capacity" },
        new StatusBitItem { BitNumber =  8, ShortName = "AtMinCapacity",Description = "At Min Capacity" },
        new StatusBitItem { BitNumber =  9, ShortName = "NA_9",         Description = "N/A" },
        new StatusBitItem { BitNumber = 10, ShortName = "Fault",        Description = "Fault" },
        new StatusBitItem { BitNumber = 11, ShortName = "MotorTooHot",  Description = "Motor/Stator Too Hot" },
        new StatusBitItem { BitNumber = 12, ShortName = "NA_12",        Description = "N/A" },
        new StatusBitItem { BitNumber = 13, ShortName = "NA_13",        Description = "N/A" },
        new StatusBitItem { BitNumber = 14, ShortName = "NA_14",        Description = "N/A" },
        new StatusBitItem { BitNumber = 15, ShortName = "NA_15",        Description = "N/A" },
    };
}
