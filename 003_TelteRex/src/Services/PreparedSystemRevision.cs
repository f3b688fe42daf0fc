namespace TelteRex.Services;

/// <summary>
/// Monotonic counter for the effective prepared integration/equipment state.
/// </summary>
public static class PreparedSystemRevision
{
    /// <summary>
    /// Read and written only through Interlocked, so the 64-bit value is never torn on 32-bit
    /// platforms.
    /// </summary>
    private static long _revision;
    public static long Current => Interlocked.Read(ref _revision);
    /// <summary>
    /// Callers compare an earlier Current to detect that the prepared system changed.
    /// </summary>
    public static void Changed() => Interlocked.Increment(ref _revision);
}
