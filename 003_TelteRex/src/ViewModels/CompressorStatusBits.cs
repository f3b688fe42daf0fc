/*
 * Holds a fixed lookup table that names the sixteen compressor status bits. Each bit position from
 * 0 to 15 gets a short identifier and a readable description. Nothing is computed here: the list
 * is built once, when the class is first used, and other code in the assembly reads it.
 */
namespace TelteRex.ViewModels;

/// <summary>bit 0–15 in Compressor Status Bits order (Status ID 12).</summary>
internal static class CompressorStatusBits
{
    /// <summary>
    /// Entries run in ascending bit order, so AllBits[n].BitNumber equals n and an index can stand
    /// in for the bit number; reordering or removing an entry breaks that. For example, a word with
    /// bits 2 and 12 set (0x1004) maps to ReadyToStart and AlarmActive. The readonly modifier fixes
    /// only the reference; the list itself can still be changed.
    /// </summary>
    public static readonly List<StatusBitItem> AllBits = new()
    {
        new StatusBitItem { BitNumber =  0, ShortName = "LocalMode",           Description = "Local Mode" },
        new StatusBitItem { BitNumber =  1, ShortName = "RemoteMode",          Description = "Remote Mode" },
        new StatusBitItem { BitNumber =  2, ShortName = "ReadyToStart",        Description = "Ready To Start" },
        new StatusBitItem { BitNumber =  3, ShortName = "ModbusNetworkMode",   Description = "Modbus Network Mode" },
        new StatusBitItem { BitNumber =  4, ShortName = "VfdReady",            Description = "VFD Ready" },
        new StatusBitItem { BitNumber =  5, ShortName = "PartialVaneOp",       Description = "Partial Vane Operation" },
        new StatusBitItem { BitNumber =  6, ShortName = "IgvExvResetMode",     Description = "IGV/EXV Reset Mode" },
        new StatusBitItem { BitNumber =  7, ShortName = "RampingUp",           Description = "Ramping Up" },
        new StatusBitItem { BitNumber =  8, ShortName = "MaximumCapacity",     Description = "Maximum Capacity" },
        new StatusBitItem { BitNumber =  9, ShortName = "NormalOperations",    Description = "Normal Operations" },
        new StatusBitItem { BitNumber = 10, ShortName = "MinimumIgv",          Description = "Minimum IGV" },
        new StatusBitItem { BitNumber = 11, ShortName = "LoadLimitActive",     Description = "Load Limit Active" },
        new StatusBitItem { BitNumber = 12, ShortName = "AlarmActive",         Description = "Alarm Active" },
        new StatusBitItem { BitNumber = 13, ShortName = "FaultResetMode",      Description = "Fault Reset Mode" },
        new StatusBitItem { BitNumber = 14, ShortName = "DemandEnable",        Description = "Demand Enable" },
        new StatusBitItem { BitNumber = 15, ShortName = "IdleReadyForDemand",  Description = "Idle Ready For Demand" },
    };
}
