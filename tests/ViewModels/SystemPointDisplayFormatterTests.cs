/*
 * Under en-US the comma is a group separator, so "3,517 kW" is read as 3517 kW, which is about
 * 1,000 TR.
 */
using TelteRex.ViewModels;

namespace Tests.ViewModels;

public class SystemPointDisplayFormatterTests
{
    [Fact]
    public void Grouped_kilowatts_convert_as_thousands()
    {
        using var culture = new CultureScope("en-US");
        Assert.Equal("1,000 TR", SystemPointDisplayFormatter.FormatKnownEngineeringText("3,517 kW", SystemPointDisplayUnitSystem.Imperial));
    }
}
