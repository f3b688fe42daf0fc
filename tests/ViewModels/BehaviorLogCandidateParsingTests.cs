/*
 * Calls two private static parsing methods by reflection while a German culture is active, and
 * checks that "1,5" reads as 1.5 when a comma is the decimal separator.
 */
using System.Reflection;
using TelteRex.ViewModels;

namespace Tests.ViewModels;

public class BehaviorLogCandidateParsingTests
{
    private static object? Invoke(string typeName, string method, params object?[] args)
    {
        var type = typeof(BehaviorLogCandidateVm).Assembly.GetType("TelteRex.ViewModels." + typeName)!;
        using var culture = new CultureScope("de-DE");
        var result = type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);
        // TryParseDouble returns only a success flag. Reflection writes its out parameter back
        // into the argument array, so args[1] holds the parsed number.
        return method == "TryParseDouble" ? args[1] : result;
    }

    [Fact]
    public void A_comma_decimal_value_in_a_candidate_row_is_read_as_one_and_a_half()
    {
        Assert.Equal(1.5, Invoke("BehaviorLogCandidateCompositeExporter", "TryParseDouble", "1,5", 0.0));
    }

    [Fact]
    public void A_comma_decimal_value_in_a_scanned_log_row_is_read_as_one_and_a_half()
    {
        Assert.Equal(1.5, Invoke("BehaviorLogCandidateScanner", "ReadDouble", new List<string> { "1,5" }, 0));
    }
}
