/*
 * Holds one supply port reference with a list of inlet port references.
 */
using System.Collections.Generic;
using FluentModbus;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Record equality compares Inlets by list reference, not element by element.
/// </summary>
public sealed record ModularSeriesValvePath(
    ModuleWaterPortReference Supply,
    IReadOnlyList<ModuleWaterPortReference> Inlets);
