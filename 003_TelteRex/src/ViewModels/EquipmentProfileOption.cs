/*
 * Selectable profile whose Value packs id and revision as "id@revision"; ValueOf builds it, Parse
 * splits it.
 */
using System;
using System.Globalization;

namespace TelteRex.ViewModels;

public sealed record EquipmentProfileOption(string Value, string Display, string DeviceKinds)
{
    public static string ValueOf(string id, int revision) => $"{id}@{revision}";

    public static (string ProfileId, int? Revision) Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return (string.Empty, null);
        }

        // The last '@' splits, so "a@b@3" gives ("a@b", 3).
        var separator = value.LastIndexOf('@');
        // No '@', a leading '@' or a non-integer suffix returns the trimmed text with no revision.
        if (separator <= 0 || !int.TryParse(value[(separator + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var revision))
        {
            return (value.Trim(), null);
        }

        return (value[..separator], revision);
    }
}
