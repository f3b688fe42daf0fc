using TelteRex.ViewModels;

namespace TelteRex.Services;

/// <summary>
/// Owns the Faults/Warnings bit-panel collection handling: building the
/// collection from bit definitions, syncing it from a register value, and
/// applying a toggle either directly to a register value or through
/// <see cref="FaultManager"/>.
/// </summary>
public sealed class CompressorBitPanelService
{
    /// <summary>
    /// Builds the bit-panel ObservableCollection from definitions, appending
    /// "[lockout]" / "[lockout trigger]" to the names of lockout-related bits.
    /// </summary>
    public void InitializeCollection(
        System.Collections.ObjectModel.ObservableCollection<FaultBitViewModel> collection,
        IReadOnlyList<CompressorBitDefinition> definitions,
        System.Action<FaultBitViewModel> onToggle,
        System.Action<FaultBitViewModel> onClearOverride)
    {
        // Clearing first makes the build idempotent, so re-initialising never leaves stale bits
        // behind; an empty definition list leaves an empty panel.
        collection.Clear();
        foreach (var bit in definitions)
        {
            // Each bit starts inactive; UpdateCollection must run afterwards to reflect the live
            // register value.
            collection.Add(new FaultBitViewModel
            {
                BitNumber = bit.BitNumber,
                Name = bit.IsLockoutRelated && !string.IsNullOrWhiteSpace(bit.Name)
                    ? $"{bit.Name} [{(bit.IsLockoutFault ? "lockout" : "lockout trigger")}]"
                    : bit.Name,
                IsActive = false,
                IsLockoutRelated = bit.IsLockoutRelated,
                IsLockoutFault = bit.IsLockoutFault,
                LockoutDescription = bit.LockoutDescription,
                OnToggle = onToggle,
                OnClearOverride = onClearOverride,
            });
        }
    }

    /// <summary>
    /// Syncs the panel's IsActive flags from a register value.
    /// </summary>
    public void UpdateCollection(System.Collections.ObjectModel.ObservableCollection<FaultBitViewModel> collection, ushort value)
    {
        for (int i = 0; i < collection.Count; i++)
        {
            var bitVm = collection[i];
            // Bit numbers are assumed to be 0..15 for a 16-bit register; for example BitNumber 3
            // tests mask 0x0008, so value 0x000A marks bit 3 active.
            bitVm.IsActive = (value & (1 << bitVm.BitNumber)) != 0;
        }
    }

    /// <summary>
    /// Computes the updated register value for a toggle written directly to
    /// the register (bypasses FaultManager).
    /// </summary>
    public ushort ApplyDirectToggle(ushort currentValue, FaultBitViewModel bitVm)
    {
        // The view model's IsActive already holds the new toggle state, so it decides set or
        // clear; only the one bit changes, e.g. 0x0005 with bit 1 set gives 0x0007.
        return bitVm.IsActive
            ? (ushort)(currentValue | (1 << bitVm.BitNumber))
            : (ushort)(currentValue & ~(1 << bitVm.BitNumber));
    }

    /// <summary>
    /// Sets or clears the bit's fault through FaultManager. Returns false when
    /// the fault manager is missing so the caller can revert the toggle.
    /// </summary>
    public bool ApplyFaultManagerToggle(FaultManager faultManager, string registerName, FaultBitViewModel bitVm)
    {
        // Nothing is written when there is no manager; the false result tells the caller to undo
        // the checkbox change.
        if (faultManager == null) { return false; }

        if (bitVm.IsActive)
        {
            faultManager.SetFaultByBit(registerName, bitVm.BitNumber);
        }
        else
        {
            faultManager.ClearFaultByBit(registerName, bitVm.BitNumber);
        }
        // True means only that the call was made; it does not report whether the manager accepted
        // the bit.
        return true;
    }
}
