using System.Globalization;
using TelteRex.ViewModels;

namespace Tests.ViewModels;

public class SystemPointDisplayFormatterTests
{
    [Fact]
    public void Grouped_kilowatts_convert_as_thousands()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
        try
        {
            Assert.Equal("1,000 TR", SystemPointDisplayFormatter.FormatKnownEngineeringText("3,517 kW", SystemPointDisplayUnitSystem.Imperial));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}
