using TelteRex.Services;

namespace Tests.Views;

public class UserManualTests
{
    /// <summary>
    /// Load checks every chapter label and page of the fixed chapter list, so a language whose
    /// embedded manual is missing or incomplete throws here.
    /// </summary>
    [Fact]
    public void Every_language_loads_a_complete_embedded_manual()
    {
        var catalog = new UserManualCatalog();
        foreach (var code in new[] { "EN", "FR", "DE", "ES", "ZH" })
        {
            var book = catalog.Load(code);
            Assert.All(new[] { "empty", "empty_hint" }, key => Assert.False(string.IsNullOrWhiteSpace(book.Labels[key])));
        }
    }
}
