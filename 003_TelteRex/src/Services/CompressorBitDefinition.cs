using System.Collections.Concurrent;
using System.IO.Ports;
using System.Text.Json;
using System.Windows;

namespace TelteRex.Services;

/// <summary>
/// Represents the definition of a compressor bit, including its bit number,
/// name, and lockout information.
/// </summary>
public readonly record struct CompressorBitDefinition(
    int BitNumber,
    string Name,
    bool IsLockoutRelated = false,
    bool IsLockoutFault = false,
    string LockoutDescription = "");
