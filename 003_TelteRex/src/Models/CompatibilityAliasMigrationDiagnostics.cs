/*
 * Immutable record pairing a compatibility alias with its migration state, a message and an
 * optional suggested binding.
 */
using System.Text.Json;

namespace TelteRex.Models;

public sealed record CompatibilityAliasMigrationEntry(
    SystemSignalCompatibilityAlias Alias,
    CompatibilityAliasMigrationState State,
    string Message,
    EquipmentBindingDefinition? SuggestedBinding = null);
