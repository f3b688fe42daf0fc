using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Shared TT legacy protocol policy. The WPF display/log layer and headless
/// runtime must never duplicate OEM visibility or hidden-write-authority rules.
/// </summary>
internal static class TtCompressorProtocolRules
{
    /// <summary>
    /// TT hides its named access controls behind a numeric password. Known
    /// access values still work, while the configured hidden OEM password is
    /// decoded as OEM.
    /// </summary>
    public static CompressorAccessLevel ResolveAccess(ushort code, int oemCode)
    {
        // Codes 1 to 3 always win over the configured OEM code, so an oemCode of 1 or 2 never
        // grants OEM; any unknown code, including 0, falls back to User rather than failing.
        return code switch
        {
            1 => CompressorAccessLevel.User,
            2 => CompressorAccessLevel.Technician,
            3 => CompressorAccessLevel.Oem,
            _ when code == oemCode => CompressorAccessLevel.Oem,
            _ => CompressorAccessLevel.User
        };
    }

    /// <summary>Actual inclusive write authority for a TT legacy block offset.</summary>
    public static bool CanApply(int offset, CompressorAccessLevel level)
    {
        // Offsets not listed here need only User, so any offset added to the block is writable by
        // everyone until it is given a level.
        var required = offset switch
        {
            397 or 398 or 412 or 415 => CompressorAccessLevel.Oem,
            57 or 58 => CompressorAccessLevel.Technician,
            _ => CompressorAccessLevel.User
        };
        // Relies on the enum values rising from User to Technician to Oem; reordering the enum
        // changes who may write.
        return level >= required;
    }
}
