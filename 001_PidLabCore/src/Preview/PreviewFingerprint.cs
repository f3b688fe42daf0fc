using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PidLab.Core.Preview;

/// <summary>
/// SHA-256 (upper-case hex) of a value's JSON form, so any change to a captured project, plan or
/// preview input changes its fingerprint.
/// </summary>
public static class PreviewFingerprint
{
    private static readonly JsonSerializerOptions Options = new()
    {
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string Compute(object? value) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, value?.GetType() ?? typeof(object), Options)));

    /// <summary>The input's own fingerprint field is blanked first, so a sealed input verifies against itself.</summary>
    public static string ForInput(PreviewInput input) =>
        Compute(input with { Identity = input.Identity with { InputFingerprint = "" } });
}
