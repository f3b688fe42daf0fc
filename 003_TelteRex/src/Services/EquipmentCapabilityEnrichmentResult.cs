/*
 * Holds the counts of devices and capabilities from an enrichment pass.
 */
namespace TelteRex.Services;
public sealed record EquipmentCapabilityEnrichmentResult(int DeviceCount, int CapabilityCount);
