/*
 * Stages register writes for one device on top of a base image, then produces a new versioned
 * image plus the contiguous ranges that changed. The staging map keeps only values that differ
 * from the base, so DirtyCount counts real changes. Build and BuildDirtyRanges both read that map,
 * and the two records carry the per-device and overall commit outcomes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelteRex.Models;

namespace TelteRex.Services;

internal sealed class StagingRegisterImage
{
    private readonly Dictionary<int, ushort> _writes = new();

    public StagingRegisterImage(RegisterImage source)
    {
        BaseImage = source ?? throw new ArgumentNullException(nameof(source));
    }

    public RegisterImage BaseImage { get; }
    public SystemDeviceId DeviceId => BaseImage.DeviceId;
    public int DirtyCount => _writes.Count;
    public bool IsTouched { get; private set; }

    /// <summary>
    /// Casting to uint turns a negative offset into a huge number, so one comparison rejects both
    /// ends.
    /// </summary>
    public ushort Read(int offset)
    {
        if ((uint)offset >= (uint)BaseImage.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        return _writes.TryGetValue(offset, out var value)
            ? value
            : BaseImage[offset];
    }

    public bool IsDirty(int offset) => _writes.ContainsKey(offset);

    /// <summary>
    /// Returns false when the visible value already matches. Writing the base value back drops the
    /// staged entry, so changing a register and then restoring it leaves DirtyCount where it
    /// started.
    /// </summary>
    public bool Write(int offset, ushort value)
    {
        if ((uint)offset >= (uint)BaseImage.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        if (Read(offset) == value)
        {
            return false;
        }

        if (BaseImage[offset] == value)
        {
            _writes.Remove(offset);
        }
        else
        {
            _writes[offset] = value;
        }

        return true;
    }

    /// <summary>
    /// Set only here and never cleared, regardless of whether any write changed a register.
    /// </summary>
    public void Touch() => IsTouched = true;

    /// <summary>
    /// With nothing staged, the base image is reused under the new version. Otherwise a copy of the
    /// base registers is patched and handed to FromOwnedBuffer, and this class keeps no reference
    /// to it.
    /// </summary>
    public RegisterImage Build(long version, DateTime simulationTimestampUtc)
    {
        if (_writes.Count == 0)
        {
            return BaseImage.WithVersion(version, simulationTimestampUtc);
        }

        var values = BaseImage.CopyRegisters();
        foreach (var (offset, value) in _writes)
        {
            values[offset] = value;
        }

        return RegisterImage.FromOwnedBuffer(DeviceId, version, simulationTimestampUtc, values);
    }

    /// <summary>
    /// Staged offsets 3, 4, 5 and 9 yield one range at 3 holding three values and one range at 9
    /// holding one value.
    /// </summary>
    public IReadOnlyList<RegisterWriteRange> BuildDirtyRanges()
    {
        if (DirtyCount == 0)
        {
            return Array.Empty<RegisterWriteRange>();
        }

        var writes = _writes.OrderBy(item => item.Key).ToArray();
        var ranges = new List<RegisterWriteRange>();
        var index = 0;
        while (index < writes.Length)
        {
            var startOffset = writes[index].Key;
            var values = new List<ushort> { writes[index].Value };
            index++;
            while (index < writes.Length && writes[index].Key == startOffset + values.Count)
            {
                values.Add(writes[index].Value);
                index++;
            }

            ranges.Add(new RegisterWriteRange(startOffset, values.ToArray()));
        }

        return ranges;
    }
}

internal sealed record DeviceRegisterCommit(
    SystemDeviceId DeviceId,
    RegisterImage Image,
    IReadOnlyList<RegisterWriteRange> DirtyRanges,
    int DirtyRegisterCount);

internal sealed record RegisterCommitResult(
    bool Succeeded,
    long SystemVersion,
    IReadOnlyList<DeviceRegisterCommit> DeviceCommits,
    string? Failure = null)
{
    /// <summary>
    /// Adds up each device's count, giving 0 when DeviceCommits is empty.
    /// </summary>
    public int DirtyRegisterCount => DeviceCommits.Sum(item => item.DirtyRegisterCount);
}
