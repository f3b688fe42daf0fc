namespace TelteRex.Models;

public static class RuntimePointSourceExtensions
{
    /// <summary>Whether this source keeps priority over the current source.</summary>
    public static bool HasPriorityOver(this RuntimePointSource candidate, RuntimePointSource current)
        => candidate >= current;
}
