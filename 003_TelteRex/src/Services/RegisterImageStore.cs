/*
 * Keeps one published RegisterImage per device and swaps in a new image on each change, rather
 * than writing into the old one. Writers follow an optimistic cycle: CaptureSnapshot, then
 * CreateStaging per device, then TryCommitBatch. TryCommitBatch accepts a batch only if each
 * touched device's published image is still the very object its staging was based on. Each
 * successful commit or transform increments one shared system version and stamps it on the new
 * images. All state sits behind a single lock, and a device must go through RegisterDevice before
 * it can be transformed, staged or reset.
 */
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>Owns every published register buffer and monotonic system version.</summary>
internal sealed class RegisterImageStore
{
    /// <summary>
    /// Per-device state: the current image, the baseline that reset restores, and a per-offset flag
    /// for registers that ResetTransientState leaves alone.
    /// </summary>
    private sealed class DeviceSlot
    {
        public required RegisterImage Published { get; set; }
        public required ushort[] InitialValues { get; init; }
        public required bool[] PersistentOffsets { get; init; }
    }

    private readonly object _syncRoot = new();
    private readonly Dictionary<SystemDeviceId, DeviceSlot> _devices = [];
    /// <summary>
    /// Shared counter stamped onto images; it starts at 0 and only grows, by one per successful
    /// batch commit or transform.
    /// </summary>
    private long _systemVersion;
    /// <summary>
    /// Simulation time of the last successful commit; newly registered or transformed images take
    /// this value until a commit moves it.
    /// </summary>
    private DateTime _simulationTimestampUtc = DateTime.UnixEpoch;

    public long SystemVersion { get { lock (_syncRoot) return _systemVersion; } }

    /// <summary>
    /// A repeat call with the same register count returns without touching initial values or
    /// persistent offsets, while a different count throws.
    /// </summary>
    public void RegisterDevice(
        SystemDeviceId deviceId, int registerCount,
        IReadOnlyList<ushort>? initialValues = null, IReadOnlyCollection<int>? persistentOffsets = null)
    {
        if (registerCount <= 0) throw new ArgumentOutOfRangeException(nameof(registerCount));
        if (initialValues is not null && initialValues.Count != registerCount)
            throw new ArgumentException("Initial image size must match registerCount.", nameof(initialValues));
        lock (_syncRoot)
        {
            if (_devices.TryGetValue(deviceId, out var existing))
            {
                if (existing.Published.Count != registerCount)
                    throw new InvalidOperationException($"Device '{deviceId}' is already registered with {existing.Published.Count} registers.");
                return;
            }

            var initial = initialValues is null ? new ushort[registerCount] : Copy(initialValues);
            var persistent = new bool[registerCount];
            if (persistentOffsets is not null)
            {
                foreach (var offset in persistentOffsets)
                {
                    // The uint cast folds negative offsets into the same check, e.g. -1 becomes
                    // 4294967295 and fails against any register count.
                    if ((uint)offset >= registerCount) throw new ArgumentOutOfRangeException(nameof(persistentOffsets), $"Persistent offset {offset} is outside device '{deviceId}'.");
                    persistent[offset] = true;
                }
            }

            // The published image gets its own clone, so later changes to the stored initial
            // values cannot reach it; it carries the current version rather than a new one.
            var published = RegisterImage.FromOwnedBuffer(deviceId, _systemVersion, _simulationTimestampUtc, (ushort[])initial.Clone());
            _devices.Add(deviceId, new DeviceSlot { Published = published, InitialValues = initial, PersistentOffsets = persistent });
        }
    }

    /// <summary>
    /// Applies transform over [start, start+count) to both the live image and the reset baseline,
    /// so a later reset restores transformed values; an unknown device is ignored.
    /// </summary>
    public void TransformRegisters(SystemDeviceId deviceId, int start, int count, Func<ushort, ushort> transform)
    {
        lock (_syncRoot)
        {
            if (!_devices.TryGetValue(deviceId, out var slot)) return;
            var buffer = slot.Published.CopyRegisters();
            var initial = (ushort[])slot.InitialValues.Clone();
            for (int i = start; i < start + count; i++)
            {
                buffer[i] = transform(buffer[i]);
                initial[i] = transform(initial[i]);
            }
            // Copying into the existing array updates the init-only baseline in place.
            Array.Copy(initial, slot.InitialValues, initial.Length);
            // The new image replaces the published one without any staleness check, so a staging
            // based on the old image will fail to commit.
            var systemVersion = ++_systemVersion;
            slot.Published = RegisterImage.FromOwnedBuffer(deviceId, systemVersion, _simulationTimestampUtc, buffer);
        }
    }

    public SystemRegisterSnapshot CaptureSnapshot()
    {
        lock (_syncRoot)
        {
            // Only the dictionary is copied; the images are shared by reference, which is what
            // lets TryCommitBatch detect staleness by identity.
            var devices = _devices.ToDictionary(item => item.Key, item => item.Value.Published);
            return new SystemRegisterSnapshot(_systemVersion, _simulationTimestampUtc,
                new System.Collections.ObjectModel.ReadOnlyDictionary<SystemDeviceId, RegisterImage>(devices));
        }
    }

    public StagingRegisterImage CreateStaging(SystemRegisterSnapshot snapshot, SystemDeviceId deviceId)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (!snapshot.Devices.TryGetValue(deviceId, out var baseImage))
            throw new KeyNotFoundException($"Unknown register-image device '{deviceId}'.");
        // The staging is built from the snapshot's image rather than the current one, so it keeps
        // the exact base it was derived from.
        return new StagingRegisterImage(baseImage);
    }

    public RegisterCommitResult TryCommitBatch(IReadOnlyCollection<StagingRegisterImage> stagingImages, DateTime simulationTimestampUtc)
    {
        ArgumentNullException.ThrowIfNull(stagingImages);
        // Untouched stagings are dropped before locking; if none remain, success is reported with
        // the current version and no new version is consumed.
        var candidates = stagingImages.Where(item => item.DirtyCount > 0 || item.IsTouched).ToArray();
        if (candidates.Length == 0)
            return new RegisterCommitResult(true, SystemVersion, Array.Empty<DeviceRegisterCommit>(), null);

        lock (_syncRoot)
        {
            // Every candidate is validated before anything is published, so a single removed or
            // stale device rejects the whole batch and nothing changes.
            foreach (var staging in candidates)
            {
                if (!_devices.TryGetValue(staging.DeviceId, out var slot))
                    return new RegisterCommitResult(false, _systemVersion, Array.Empty<DeviceRegisterCommit>(), $"Device '{staging.DeviceId}' was removed before commit.");
                if (!ReferenceEquals(slot.Published, staging.BaseImage))
                    return new RegisterCommitResult(false, _systemVersion, Array.Empty<DeviceRegisterCommit>(), $"Device '{staging.DeviceId}' changed after the cycle input snapshot.");
            }

            // All devices in one batch share this single new version and timestamp.
            var systemVersion = ++_systemVersion;
            _simulationTimestampUtc = NormalizeUtc(simulationTimestampUtc);
            var commits = new List<DeviceRegisterCommit>(candidates.Length);
            foreach (var staging in candidates)
            {
                var image = staging.Build(systemVersion, _simulationTimestampUtc);
                var ranges = staging.BuildDirtyRanges();
                _devices[staging.DeviceId].Published = image;
                commits.Add(new DeviceRegisterCommit(staging.DeviceId, image, ranges, staging.DirtyCount));
            }
            return new RegisterCommitResult(true, systemVersion, commits.AsReadOnly(), null);
        }
    }

    public RegisterCommitResult ResetTransientState(DateTime simulationTimestampUtc)
    {
        // Reset is a command-boundary operation. Start from the current published
        // session, preserve consumer-defined persistent offsets, and restore all
        // remaining observable registers in one candidate.
        var snapshot = CaptureSnapshot();
        var stagingImages = new List<StagingRegisterImage>();
        lock (_syncRoot)
        {
            foreach (var (deviceId, slot) in _devices)
            {
                // Each staging is based on the earlier snapshot, so a commit that lands between
                // CaptureSnapshot and this lock makes the final TryCommitBatch fail rather than be
                // overwritten.
                var staging = new StagingRegisterImage(snapshot.Devices[deviceId]);
                for (int i = 0; i < slot.InitialValues.Length; i++)
                    if (!slot.PersistentOffsets[i]) staging.Write(i, slot.InitialValues[i]);
                // Devices whose staging reports no dirty registers are left out; with none left,
                // the commit returns success without a new version.
                if (staging.DirtyCount > 0) stagingImages.Add(staging);
            }
        }
        return TryCommitBatch(stagingImages, simulationTimestampUtc);
    }

    private static ushort[] Copy(IReadOnlyList<ushort> source)
    {
        var values = new ushort[source.Count];
        for (int i = 0; i < source.Count; i++) values[i] = source[i];
        return values;
    }
    /// <summary>
    /// A Local or Unspecified Kind is converted by ToUniversalTime, which treats Unspecified as
    /// local time.
    /// </summary>
    private static DateTime NormalizeUtc(DateTime value) => value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
}
