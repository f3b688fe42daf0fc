/*
 * Runs a validation when the arguments contain a fixed flag. It passes a path ending in
 * "_Communication.png" to Validate, writes the result as JSON and Markdown files sharing one
 * prefix, and prints PASS or FAIL. The exit code is 0 on pass, 1 on fail and 2 on any exception.
 */
using System.IO;
using System.Text.Json;

namespace TelteRex.Services;

public sealed partial class SystemArchitectureValidationCliService
{
    private const string Command = "--validate-system-equipment-protocol-architecture";
    /// <summary>
    /// The flag is matched at any position in the arguments.
    /// </summary>
    public bool CanHandle(string[] args) => Array.IndexOf(args, Command) >= 0;

    public int Run(string[] args)
    {
        // The default prefix uses the local date, so runs on the same day overwrite the same
        // files.
        var outputPrefix =
            GetOptionValue(args, "--output-prefix")
            ??
            Path.Combine(
                "Reports",
                "SystemIntegration",
                "Architecture",
                $"SystemEquipmentProtocolArchitecture_{DateTime.Now:yyyyMMdd}");
        // Making the prefix absolute means GetDirectoryName returns a real directory even for a
        // bare relative name, and the printed paths are absolute.
        outputPrefix = Path.GetFullPath(outputPrefix);

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(outputPrefix)!);
            var result = Validate(outputPrefix + "_Communication.png");
            File.WriteAllText(outputPrefix + ".json", JsonSerializer.Serialize(result, JsonOptions));
            File.WriteAllText(outputPrefix + ".md", Markdown(result));
            Console.WriteLine("System / Equipment / Protocol architecture: " + (result.Passed ? "PASS" : "FAIL"));
            Console.WriteLine("Markdown report: " + outputPrefix + ".md");
            Console.WriteLine("JSON evidence: " + outputPrefix + ".json");
            return result.Passed ? 0 : 1;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"System architecture validation failed: {ex}");
            return 2;
        }
    }
}
