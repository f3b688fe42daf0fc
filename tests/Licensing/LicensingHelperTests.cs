/*
 * Runs the licensing setup helper's entry point in-process against a temporary profile and checks
 * its exit codes, its printed release date and which files it writes. 0 marks a passing run, and 2
 * marks every refusal the tests reach, from bad arguments to an unreadable or tampered key.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace Tests.Licensing;

/// <summary>Runs in its own collection because the helper reads LocalApplicationData from the environment.</summary>
[CollectionDefinition(nameof(LicensingHelperTests), DisableParallelization = true)]
public class LicensingHelperCollection { }

[Collection(nameof(LicensingHelperTests))]
public class LicensingHelperTests : IDisposable
{
    private static readonly Assembly Helper = Assembly.Load("TelteRex.Licensing.Setup");
    private readonly string _profile = Directory.CreateTempSubdirectory("licensing-helper").FullName;
    /// <summary>
    /// Kept so Dispose can put the variable back; a null value there removes it again.
    /// </summary>
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public LicensingHelperTests()
    {
        // LocalApplicationData comes from XDG_DATA_HOME here, so the helper sees a fresh profile.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _profile);
        // Fails fast where LocalApplicationData does not follow the variable, instead of letting
        // the helper touch the real profile.
        Assert.Equal(_profile, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Directory.Delete(_profile, true);
    }

    /// <summary>
    /// The entry point takes the argument array as its single parameter and returns the exit code
    /// boxed as an int.
    /// </summary>
    private static int Run(params string[] args) => (int)Helper.EntryPoint!.Invoke(null, [args])!;

    /// <summary>A well-formed key whose signature is not the vendor's, as a tampered key file holds.</summary>
    internal static string UnsignedKey() => Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
    {
        data = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"licenseType\":2,\"edition\":\"Engineering\",\"customerName\":\"x\"}")),
        signature = Convert.ToBase64String(new byte[256])
    })));

    [Fact]
    public void Release_date_prints_the_builds_fixed_date()
    {
        var output = new StringWriter();
        var console = Console.Out;
        // Console output is captured, and the finally block restores the console even when the
        // exit code assertion fails.
        Console.SetOut(output);
        try { Assert.Equal(0, Run("--release-date")); }
        finally { Console.SetOut(console); }

        var fixedDate = (DateTime)Helper.GetType("TelteRex.Licensing.LicenseReleaseInfo")!
            .GetField("CurrentReleaseDateUtc")!.GetValue(null)!;
        // The expected text is that date formatted invariantly as year-month-day with one trailing
        // newline.
        Assert.Equal(fixedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + Environment.NewLine, output.ToString());
    }

    [Fact]
    public void Setup_notice_is_the_stores_notice_and_writes_nothing()
    {
        Assert.Equal(0, Run("--setup-notice", "2.5.0"));
        Assert.Empty(Directory.EnumerateFileSystemEntries(_profile));

        // A key in this release's slot restricts it; with no decodable license the store asks for one.
        var slot = Path.Combine(_profile, "TelteRex", "Licenses", "2.5.0", "license.key");
        Directory.CreateDirectory(Path.GetDirectoryName(slot)!);
        // This content cannot be decoded as a key; the helper refuses it yet still writes no
        // license-required marker beside it.
        File.WriteAllText(slot, "garbled");
        Assert.Equal(2, Run("--setup-notice", "2.5.0"));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(slot)!, "license-required")));

        Assert.Equal(2, Run("--setup-notice", "2.x"));
    }

    [Fact]
    public void User_check_passes_a_profile_without_a_key_and_refuses_a_tampered_one()
    {
        Assert.Equal(0, Run("2.5.0", "user"));

        var legacy = Path.Combine(_profile, "TelteRex", "license.key");
        Directory.CreateDirectory(Path.GetDirectoryName(legacy)!);
        File.WriteAllText(legacy, UnsignedKey());
        // The same profile with a tampered key in the legacy location fails the user check.
        Assert.Equal(2, Run("2.5.0", "user"));
    }

    [Fact]
    public void Wrong_arguments_and_the_shared_scope_without_a_registry_exit_2()
    {
        Assert.Equal(2, Run());
        Assert.Equal(2, Run("2.5.0", "everyone"));
        Assert.Equal(2, Run("latest", "user"));
        Assert.Equal(2, Run("2.5.0", "shared"));
    }
}
