/*
 * Checks a catalog of system point definitions and collects every problem as a readable message
 * instead of stopping at the first one. Validate returns the full list, which is empty when
 * nothing was found. ValidateAndThrow runs the same checks and raises an exception carrying that
 * list if it is not empty.
 */
using TelteRex.Models;

namespace TelteRex.Services;

public sealed class SystemPointCatalogValidationException : InvalidOperationException
{
    public SystemPointCatalogValidationException(IEnumerable<string> diagnostics)
        : base(string.Join(Environment.NewLine, diagnostics))
    {
        // The message already joins the diagnostics with newlines; this keeps them as separate
        // entries for callers.
        Diagnostics = Array.AsReadOnly(diagnostics.ToArray());
    }

    public IReadOnlyList<string> Diagnostics { get; }
}

public static class SystemPointCatalogValidator
{
    public static IReadOnlyList<string> Validate(IEnumerable<SystemPointDefinition> definitions)
    {
        ArgumentNullException.ThrowIfNull(definitions);

        // The input is copied once because it is read twice, first to group it and then in the
        // per-point loop.
        var points = definitions.ToArray();
        var diagnostics = new List<string>();

        // Reports each repeated ID once, so three points sharing one ID yield one message.
        foreach (var duplicate in points
            .GroupBy(point => point.Id)
            .Where(group => group.Count() > 1))
        {
            diagnostics.Add($"Duplicate stable point ID '{duplicate.Key}'. Stable point IDs must be unique.");
        }

        foreach (var point in points)
        {
            if (point.EngineeringUnit is null)
            {
                diagnostics.Add($"Point '{point.Id}' is missing engineering-unit metadata. Use EngineeringUnits.Unitless for unitless points.");
            }

            if (string.IsNullOrWhiteSpace(point.LocalPointId))
            {
                diagnostics.Add($"Point '{point.Id}' is missing a local point ID.");
                // Without a local ID no expected ID can be built, so the match check is skipped.
                continue;
            }

            try
            {
                var expected = SystemPointId.Create(point.DeviceId, point.LocalPointId);
                if (point.Id != expected)
                {
                    diagnostics.Add($"Point '{point.Id}' does not match device '{point.DeviceId}' and local ID '{point.LocalPointId}'. Expected '{expected}'.");
                }
            }
            catch (ArgumentException exception)
            {
                // An ArgumentException from building the expected ID is recorded as a message and
                // does not leave the method.
                diagnostics.Add($"Point '{point.Id}' has an invalid local point ID: {exception.Message}");
            }
        }

        return diagnostics.AsReadOnly();
    }

    public static void ValidateAndThrow(IEnumerable<SystemPointDefinition> definitions)
    {
        var diagnostics = Validate(definitions);
        if (diagnostics.Count > 0)
        {
            throw new SystemPointCatalogValidationException(diagnostics);
        }
    }
}
