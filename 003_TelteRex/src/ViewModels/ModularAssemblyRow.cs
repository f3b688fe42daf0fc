namespace TelteRex.ViewModels;

/// <summary>
/// Summarises one modular assembly definition: its name, definition text, revision number, module count,
/// compressor count, and I/O map count.
/// </summary>
public sealed record ModularAssemblyRow(
    string Name,
    string Definition,
    int Revision,
    int Modules,
    int Compressors,
    int IoMaps);
