/*
 * Declares two immutable records: a chart touch point that pairs an x value with its canvas
 * position, and one row of an electrical state check.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Text.Json;
using System.Threading.Channels;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using PidLab.Core;
using TelteRex.Services;
using TelteRex.Models;
using System.Data.Common;
using System.IO.Compression;

namespace TelteRex.ViewModels;

internal readonly record struct SuperheatTemperatureLimitTouch(
    double XValue,
    double CanvasX,
    double CanvasY);

/// <summary>
/// Every field except Critical is a display string, and as a record it compares by value.
/// </summary>
public sealed record ElectricalStateCheck(
    string State,
    string Power,
    string Amps,
    string Calculated,
    string DeltaAmps,
    string DeltaPower,
    string Status,
    string Details,
    bool Critical);
