/*
 * Stages register writes for one evaluation cycle so that every write lands in a per-device
 * staging image and never in the input snapshot. A read first checks whether the device already
 * has a staging image; if so the value comes from that image, otherwise from the input snapshot. A
 * write passes three checks before anything is staged: the target must exist in the input
 * snapshot, the mask must be non-zero, and the ownership registry must authorize it. The accepted
 * value is then merged into the staging image, which is created lazily from the store. After the
 * cycle, GetStagingImages hands the staged images on.
 */
using System;
using System.Collections.Generic;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// One evaluation cycle: read inputs and write into a staging copy;
/// writes never go into the live image directly.
/// </summary>
public sealed class SystemIntegrationCycleContext
{
    /// <summary>
    /// Holds one staging image per device, added on the first accepted write to that device. A
    /// device with no entry has not been written this cycle.
    /// </summary>
    private readonly Dictionary<SystemDeviceId, StagingRegisterImage> _staging = new();
    private readonly RegisterImageStore _store;
    private readonly OutputOwnershipRegistry _ownership;

    internal SystemIntegrationCycleContext(
        SystemRegisterSnapshot inputs,
        DateTime simulationTimestampUtc,
        RegisterImageStore store,
        OutputOwnershipRegistry ownership,
        IoTemperatureProfile temperatureProfile = IoTemperatureProfile.LegacyPolynomial)
    {
        TemperatureProfile = temperatureProfile;
        Inputs = inputs;
        SimulationTimestampUtc = simulationTimestampUtc;
        _store = store;
        _ownership = ownership;
    }

    public IoTemperatureProfile TemperatureProfile { get; }
    public SystemRegisterSnapshot Inputs { get; }
    public DateTime SimulationTimestampUtc { get; }

    /// <summary>
    /// Reads the current candidate value. Writes staged earlier in the same cycle
    /// are visible here.
    /// </summary>
    public ushort Read(RegisterTarget target)
    {
        // Once a device has a staging image, every offset of that device is read through the
        // image, including offsets nobody wrote. Range checking for this path is left to the
        // image.
        if (_staging.TryGetValue(target.DeviceId, out StagingRegisterImage? image))
        {
            return image.Read(target.RegisterOffset);
        }

        if (!Inputs.Devices.TryGetValue(target.DeviceId, out TelteRex.Models.RegisterImage? inputImage))
        {
            throw new KeyNotFoundException($"Unknown register-image device '{target.DeviceId}'.");
        }

        // Valid offsets are 0 through Count - 1. For a 10-register device, offset 10 throws.
        if (target.RegisterOffset < 0 || target.RegisterOffset >= inputImage.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(target), $"Register offset {target.RegisterOffset} is outside device '{target.DeviceId}'.");
        }

        return inputImage[target.RegisterOffset];
    }

    public bool HasStagedWrite(RegisterTarget target)
    {
        // This is true only when the device has a staging image and that offset is dirty in it.
        // Reading never creates an image, so reading alone cannot make this true.
        return _staging.TryGetValue(target.DeviceId, out StagingRegisterImage? image)
            && image.IsDirty(target.RegisterOffset);
    }

    public bool IsWriteSuperseded(
        RegisterTarget target,
        ushort writeMask,
        OutputOwner owner,
        out OutputOwner overridingOwner)
    {
        // This only queries the registry; nothing is staged or recorded.
        return _ownership.IsSupersededByHigherPriority(
            target,
            owner,
            writeMask,
            out overridingOwner);
    }

    /// <summary>
    /// The mask 0xFFFF lets rawValue replace all 16 bits, provided the owner is authorized for the
    /// full mask.
    /// </summary>
    public bool TryWrite(
        RegisterTarget target,
        ushort rawValue,
        OutputOwner owner,
        out OutputOwnershipDiagnostic diagnostic) =>
        TryWriteMasked(target, rawValue, 0xFFFF, owner, out diagnostic);

    public bool TryWriteMasked(
        RegisterTarget target,
        ushort rawValue,
        ushort writeMask,
        OutputOwner owner,
        out OutputOwnershipDiagnostic diagnostic)
    {
        // The target is checked against the input snapshot, not against staging. The diagnostic is
        // stamped with wall-clock DateTime.UtcNow, not SimulationTimestampUtc.
        if (!Inputs.Devices.TryGetValue(target.DeviceId, out TelteRex.Models.RegisterImage? inputImage) || target.RegisterOffset < 0 || target.RegisterOffset >= inputImage.Count)
        {
            diagnostic = new OutputOwnershipDiagnostic(
                DateTime.UtcNow,
                target,
                "InvalidRegisterTarget",
                $"Writer '{owner.Id}' targeted an unknown device or register offset at '{target}'.");
            return false;
        }

        // An empty mask is rejected before the ownership check.
        if (writeMask == 0)
        {
            diagnostic = new OutputOwnershipDiagnostic(
                DateTime.UtcNow,
                target,
                "InvalidWriteMask",
                $"Writer '{owner.Id}' targeted '{target}' with an empty write mask.");
            return false;
        }

        // Authorization happens before a staging image is created, so a rejected write leaves the
        // device unstaged.
        if (!_ownership.TryAuthorizeWrite(target, owner, writeMask, out diagnostic))
        {
            return false;
        }

        if (!_staging.TryGetValue(target.DeviceId, out StagingRegisterImage? image))
        {
            image = _store.CreateStaging(Inputs, target.DeviceId);
            _staging.Add(target.DeviceId, image);
        }

        // Retain current bits for a non-owned field while preserving the owner's
        // exact raw value for the bits it is allowed to change.
        ushort currentValue = image.Read(target.RegisterOffset);
        // For example, current 0x12F0, raw 0xAB05 and mask 0x00FF give (0x12F0 & 0xFF00) | (0xAB05
        // & 0x00FF) = 0x1200 | 0x0005 = 0x1205.
        ushort maskedValue = unchecked((ushort)((currentValue & ~writeMask) | (rawValue & writeMask)));
        return image.Write(target.RegisterOffset, maskedValue);
    }

    /// <summary>
    /// This returns the dictionary's live Values view, not a snapshot, so devices staged later in
    /// the cycle also appear in it.
    /// </summary>
    internal IReadOnlyCollection<StagingRegisterImage> GetStagingImages() => _staging.Values;
}
