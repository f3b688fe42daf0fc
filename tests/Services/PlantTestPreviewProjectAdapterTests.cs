/*
 * Checks that a compressor selection with a null type is resolved from the device's family without
 * reporting a family conflict.
 */
using TelteRex.Models;
using TelteRex.Services;

namespace Tests.Services;

public class PlantTestPreviewProjectAdapterTests
{
    [Fact]
    public void A_selection_without_a_compressor_type_falls_back_to_the_device_family_without_a_conflict()
    {
        var project = new SystemIntegrationProjectPackage { SchemaVersion = "10.0", System = new() { Id = "chiller", Name = "Chiller" } };
        project.PlantTopology = new() { Compressors = [new() { Number = 1, StableDeviceId = "compressor-1", Model = "TT300", Refrigerant = "R134a" }] };
        project.Devices.Add(new() { StableId = "compressor-1", DeviceKind = "Compressor", Model = "TT300", DeviceMapOverrides = { ["compressorType"] = "TT" } });
        // The selection has no compressor type, while the device map override sets TT for the same
        // device.
        project.EquipmentEnvironment = new() { Compressors = [new() { CompressorNumber = 1, CompressorType = null!, SelectedModel = "TT300", SelectedRefrigerant = "R134a" }] };

        // The plan asks for the chiller project, whose id matches the package's system id.
        var input = PlantTestPreviewProjectAdapter.Capture(project, new PlantTestPlan { RequiredIntegrationProjectId = "chiller" });

        Assert.DoesNotContain(input.Diagnostics, item => item.Code == "EquipmentFamilyConflict");
    }
}
