/*
 * Command-line entry that converts a project package into an integration-logic file or compiles
 * one back onto a template project. CanHandle spots either mode flag. Run reads the paths, calls
 * the package service, and prints its message and each diagnostic. The exit code is 0 on success,
 * 1 for a failed operation and 2 for missing arguments.
 */
namespace TelteRex.Services;

public sealed class IntegrationLogicCliService(SystemIntegrationProjectPackageService packages)
{
    private readonly SystemIntegrationProjectPackageService _packages = packages;

    public bool CanHandle(string[] args) =>
        args.Any(argument => argument.Equals("--export-integration-logic", StringComparison.OrdinalIgnoreCase) ||
                             argument.Equals("--compile-integration-logic", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Export wins when both flags are present. Compile is chosen whenever the export flag is
    /// absent, so callers should check CanHandle first.
    /// </summary>
    public int Run(string[] args)
    {
        TelteRex.Models.ProjectPackageOperationResult result;
        if (Has(args, "--export-integration-logic"))
        {
            var project = Value(args, "--project");
            var output = Value(args, "--output");
            if (string.IsNullOrWhiteSpace(project) || string.IsNullOrWhiteSpace(output))
                return Usage("Export requires --project <input.quavodor> and --output <output.modbuslogic>.");
            result = _packages.ExportProjectLogic(project, output);
        }
        else
        {
            var logic = Value(args, "--logic");
            var template = Value(args, "--template");
            var output = Value(args, "--output");
            if (string.IsNullOrWhiteSpace(logic) || string.IsNullOrWhiteSpace(template) || string.IsNullOrWhiteSpace(output))
                return Usage("Compile requires --logic <input.modbuslogic>, --template <base.quavodor>, and --output <output.quavodor>.");
            result = _packages.CompileLogicToProject(logic, template, output);
        }
        Console.WriteLine(result.Message);
        foreach (var diagnostic in result.Diagnostics) Console.WriteLine($"{diagnostic.Severity}: {diagnostic.Code}: {diagnostic.Message}");
        return result.Succeeded ? 0 : 1;
    }

    /// <summary>
    /// Writes to standard error and returns 2, kept apart from 1, which means the operation itself
    /// failed.
    /// </summary>
    private static int Usage(string message)
    {
        Console.Error.WriteLine(message);
        Console.Error.WriteLine("Export:  --export-integration-logic --project <input.quavodor> --output <output.modbuslogic>");
        Console.Error.WriteLine("Compile: --compile-integration-logic --logic <input.modbuslogic> --template <base.quavodor> --output <output.quavodor>");
        return 2;
    }

    private static bool Has(string[] args, string name) => args.Any(argument => argument.Equals(name, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Returns the token after the first case-insensitive match, taken as it is even if it is
    /// another flag. A name in last position has no value, so the result is null.
    /// </summary>
    private static string? Value(string[] args, string name)
    {
        for (var index = 0; index < args.Length - 1; index++)
            if (args[index].Equals(name, StringComparison.OrdinalIgnoreCase)) return args[index + 1];
        return null;
    }
}
