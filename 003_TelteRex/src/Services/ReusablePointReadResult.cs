/*
 * Pairs a reusable signal value with optional raw detail from a point read.
 */
using TelteRex.Models;

namespace TelteRex.Services;

internal sealed record ReusablePointReadResult(ReusableSignalValue Value, string? RawDetail = null);
