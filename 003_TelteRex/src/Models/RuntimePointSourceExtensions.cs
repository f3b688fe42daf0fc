namespace TelteRex.Models;

public static class RuntimePointSourceExtensions
{
    /// <summary>Whether this source ranks strictly above the current source; an equal source does not.</summary>
    public static bool HasPriorityOver(this RuntimePointSource candidate, RuntimePointSource current)
        => candidate > current;
}
