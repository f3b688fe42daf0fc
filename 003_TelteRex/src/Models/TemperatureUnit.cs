/*
 * Declares the two temperature unit systems, with Imperial as the default.
 */
using TelteRex.Models;
using TelteRex.Services;

namespace TelteRex.Models;

public enum TemperatureUnit
{
    Imperial,
    Metric
}
