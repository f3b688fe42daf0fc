namespace TelteRex.Models;

/// <summary>
/// One language of the bundled user manual: chapter and interface labels by id, and pages by id.
/// </summary>
public sealed class UserManualBook
{
    public Dictionary<string, string> Labels { get; set; } = new();
    public Dictionary<string, UserManualPage> Pages { get; set; } = new();
}
