using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TelteRex.Services;

/// <summary>
/// Builds the VT register defaults for one compressor model from VTRegisterDefaults.json, read
/// again on every call: the global registers first, then the model's overrides, one entry per
/// address, sorted by address.
/// </summary>
public sealed class VtRegisterDefaultsService
{
    private const string FileName = "VTRegisterDefaults.json";
    private const int HoldingRegisterBase = 40001;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    /// <summary>Holding register 40001 is runtime register offset 0.</summary>
    public static int ToRegisterOffset(int modbusAddress) => modbusAddress - HoldingRegisterBase;

    public IReadOnlyList<VtRegisterDefaultEntry> GetDefaultsForModel(string model)
    {
        var configuration = LoadOrCreateConfiguration();
        var defaultsByAddress = new Dictionary<int, VtRegisterDefaultEntry>();
        foreach (var entry in configuration.GlobalRegisters ?? [])
            defaultsByAddress[entry.ModbusAddress] = entry;
        // A blank model matches no override, so only the global registers apply.
        if (!string.IsNullOrWhiteSpace(model))
            foreach (var modelOverride in (configuration.ModelOverrides ?? [])
                         .Where(item => string.Equals(item.Model, model, System.StringComparison.OrdinalIgnoreCase)))
                foreach (var entry in modelOverride.Registers ?? [])
                    defaultsByAddress[entry.ModbusAddress] = entry;
        return defaultsByAddress.Values.OrderBy(entry => entry.ModbusAddress).ToArray();
    }

    /// <summary>
    /// A missing file is written with an empty configuration; an unreadable one leaves the file
    /// as it is and yields no defaults.
    /// </summary>
    private static VtRegisterDefaultsConfiguration LoadOrCreateConfiguration()
    {
        var path = ConfigPaths.Get(FileName);
        if (!File.Exists(path))
        {
            var configuration = new VtRegisterDefaultsConfiguration { GlobalRegisters = [], ModelOverrides = [] };
            File.WriteAllText(path, JsonSerializer.Serialize(configuration, JsonOptions));
            return configuration;
        }

        try
        {
            return JsonSerializer.Deserialize<VtRegisterDefaultsConfiguration>(File.ReadAllText(path), JsonOptions)
                   ?? new VtRegisterDefaultsConfiguration();
        }
        catch (System.Exception exception) when (exception is IOException or JsonException or System.UnauthorizedAccessException)
        {
            return new VtRegisterDefaultsConfiguration();
        }
    }
}
