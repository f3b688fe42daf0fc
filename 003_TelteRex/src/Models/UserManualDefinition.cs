/*
 * Records a manual's id, access value and page list, plus a single page's title and body.
 */
namespace TelteRex.Models;

public sealed record UserManualDefinition(string Id, string Access, params string[] Pages);

public sealed class UserManualPage
{
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
}
