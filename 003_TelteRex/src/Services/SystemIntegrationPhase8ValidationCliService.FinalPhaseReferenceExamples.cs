/*
 * Builds three reference plant topologies in code and hands each one, with its expected operating
 * values and point ids, to BuildReferenceExample, collecting one result per example in a fixed
 * order. The output directory and example devices are prepared first. A single set of plan,
 * program and graph services, built from the environment's registry, library and system signals,
 * is then shared by all three examples through one context. The first example is a water-cooled
 * flash-tank plant with three compressors on one circuit. The second and third are air-cooled
 * plants with per-compressor heat exchangers, on one circuit and on two circuits.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationPhase8ValidationCliService
{
    /// <summary>
    /// Returns the example results in build order; the reference package and output directory
    /// travel to each example only inside the shared context.
    /// </summary>
    private static IReadOnlyList<ReferenceExampleResult> CreateFinalPhaseReferenceExamples(
        Phase8Environment environment,
        Models.SystemIntegrationProjectPackage referencePackage,
        string outputDirectory)
    {
        // Directory.CreateDirectory does nothing when the directory already exists, so repeated
        // runs reuse the same folder rather than failing.
        Directory.CreateDirectory(outputDirectory);
        // Runs before any service or topology is created, so whatever it sets up in the
        // environment is already in place for the device points used below, such as water-loop-io
        // and compressor-2.
        EnsureExampleDevices(environment);

        // The services are created once and reused for every example; each one reads from the same
        // environment registry.
        PlantTestPlanService planService = new(environment.Registry);
        PlantProgramService programService = new(environment.Registry, environment.Library, environment.SystemSignals);
        PlantIntegrationGraphComposer composer = new();
        List<ReferenceExampleResult> results = new();
        // Passed by ref to each BuildReferenceExample call, so anything the helper assigns to the
        // context is seen by the examples that follow it.
        ExampleContext context = new() { environment = environment, composer = composer, referencePackage = referencePackage, programService = programService, planService = planService, outputDirectory = outputDirectory };

        // All three compressors sit on circuit 1, which is why only Circuits[0] and its first
        // economizer are customised below.
        ProjectPlantTopologyDefinition modulatingFlashTank = CreateTopology(
            "VTX1600",
            "R134a",
            compressorCount: 3,
            circuitAssignments: new[] { 1, 1, 1 },
            economizerType: "FlashTank");
        // The indexing assumes CreateTopology produced at least one circuit with at least one
        // economizer; otherwise it throws. No solenoid is fitted, which matches the empty
        // SolenoidCommandPointId below.
        modulatingFlashTank.Circuits[0].Economizers[0].HasSolenoidValve = false;
        ProjectEconomizerDefinition circuitLevelFlashTank = modulatingFlashTank.Circuits[0].Economizers[0];
        // Level control uses only the two downstream EXVs to the evaporator, since the inlet group
        // and the valve command are left empty. The published level point AnalogInput6 is the same
        // level point passed to this example's BuildReferenceExample call, and 50% sits midway
        // between the 20% and 80% limits.
        circuitLevelFlashTank.FlashTank = new ProjectFlashTankEconomizerSettings
        {
            ValveCommandPointId = string.Empty,
            InletValveGroup = new ProjectValveActuatorGroupDefinition(),
            EvaporatorFeedValveGroup = ValveGroup(
                "fte-1a-evaporator-feed",
                "Circuit 1 FTE A Downstream EXVs",
                ("fte-1a-line-1-downstream", "Line 1 · FTE 1A to Evaporator", "water-loop-io/points/AnalogOutput5"),
                ("fte-1a-line-2-downstream", "Line 2 · FTE 1A to Evaporator", "water-loop-io/points/AnalogOutput8")),
            SolenoidCommandPointId = string.Empty,
            PublishLevelOutput = true,
            LevelOutputPointId = "water-loop-io/points/AnalogInput6",
            DesignMassFlowKgPerSecond = 24.0,
            NominalLevelPercent = 50.0,
            MassFlowGainPercent = 35.0,
            ValveGainPercent = 35.0,
            MinimumLevelPercent = 20.0,
            MaximumLevelPercent = 80.0,
            LevelResponseSeconds = 20.0
        };
        // Compressor 1 takes no main liquid path; its interstage gas comes from FlashTankA through
        // an on/off solenoid on DigitalOutput1.
        modulatingFlashTank.Compressors[0].MainLiquidPath = "NotUsed";
        modulatingFlashTank.Compressors[0].InterstageConnection = new ProjectCompressorInterstageConnectionDefinition
        {
            Source = "FlashTankA",
            HasSolenoidValve = true,
            SolenoidCommandPointId = "water-loop-io/points/DigitalOutput1",
            DesignInjectionMassFlowKgPerSecond = 1.0,
            CapacityGainAtDesignFlowPercent = 10.0,
            SuperheatSetpointKelvin = 8.0
        };
        // Changing the middle compressor to TTS300 gives the VTX1600/TTS300/VTX1600 mix named in
        // the example title. Instead of a solenoid, it controls interstage flow with a single
        // stepper valve and reads its own temperature and pressure points.
        modulatingFlashTank.Compressors[1].Model = "TTS300";
        modulatingFlashTank.Compressors[1].MainLiquidPath = "NotUsed";
        modulatingFlashTank.Compressors[1].DirectLiquidValveGroup = new ProjectValveActuatorGroupDefinition();
        modulatingFlashTank.Compressors[1].InterstageConnection = new ProjectCompressorInterstageConnectionDefinition
        {
            Source = "FlashTankA",
            ModulatingValveGroup = ValveGroup(
                "compressor-2-interstage",
                "C2 Interstage Gas-branch Modulating Valve",
                ("c2-interstage-valve", "C2 Interstage Gas Valve", "compressor-2/points/Stepper2")),
            UseTemperatureSource = true,
            TemperatureSourcePointId = "compressor-2/points/LeaveTemperature",
            UsePressureSource = true,
            PressureSourcePointId = "compressor-2/points/DischargePressure",
            DesignInjectionMassFlowKgPerSecond = 1.0,
            CapacityGainAtDesignFlowPercent = 10.0,
            SuperheatSetpointKelvin = 8.0
        };
        // Compressor 3 mirrors compressor 1, using the same design flow and gain, but with its
        // solenoid on DigitalOutput4.
        modulatingFlashTank.Compressors[2].MainLiquidPath = "NotUsed";
        modulatingFlashTank.Compressors[2].InterstageConnection = new ProjectCompressorInterstageConnectionDefinition
        {
            Source = "FlashTankA",
            HasSolenoidValve = true,
            SolenoidCommandPointId = "water-loop-io/points/DigitalOutput4",
            DesignInjectionMassFlowKgPerSecond = 1.0,
            CapacityGainAtDesignFlowPercent = 10.0,
            SuperheatSetpointKelvin = 8.0
        };
        // Only side A is enabled. Its three outlet EXVs split the condensed liquid: EXV 1 and EXV
        // 3 route to FlashTankA and EXV 2 goes directly to the evaporator.
        ProjectRefrigerantCircuitDefinition primaryCircuit = modulatingFlashTank.Circuits[0];
        primaryCircuit.CondenserLevels =
        [
            new ProjectCondenserLevelSettings
            {
                Side = "A",
                Enabled = true,
                PublishLevelOutput = true,
                LevelOutputPointId = "water-loop-io/points/AnalogInput5",
                DesignMassFlowKgPerSecond = 12.0,
                MinimumLevelPercent = 20.0,
                MaximumLevelPercent = 80.0,
                DownstreamValveGroup = new ProjectValveActuatorGroupDefinition
                {
                    Id = "circuit-1a-condenser-outlet-liquid",
                    DisplayName = "Circuit 1 Side A Condenser Outlet Liquid EXVs",
                    Valves =
                    [
                        new ProjectPhysicalExvDefinition
                        {
                            Id = "circuit-1a-exv-1",
                            DisplayName = "EXV 1",
                            Enabled = true,
                            CommandPointId = "water-loop-io/points/AnalogOutput4",
                            RouteDestination = "FlashTankA"
                        },
                        new ProjectPhysicalExvDefinition
                        {
                            Id = "circuit-1a-exv-2",
                            DisplayName = "EXV 2",
                            Enabled = true,
                            CommandPointId = "water-loop-io/points/AnalogOutput6",
                            RouteDestination = "DirectEvaporator"
                        },
                        new ProjectPhysicalExvDefinition
                        {
                            Id = "circuit-1a-exv-3",
                            DisplayName = "EXV 3",
                            Enabled = true,
                            CommandPointId = "water-loop-io/points/AnalogOutput7",
                            RouteDestination = "FlashTankA"
                        }
                    ]
                }
            },
            new ProjectCondenserLevelSettings { Side = "B", Enabled = false }
        ];
        // Combined mode wires both a digital proof and an analog flow point. The 138 kg/s normal
        // flow, the AnalogInput1 flow point and the DigitalInput3 ready point are repeated as
        // arguments to this example's BuildReferenceExample call.
        modulatingFlashTank.WaterConfirmation = new ProjectWaterConfirmationDefinition
        {
            Mode = "Combined",
            UseEnableRequest = true,
            EnableRequestPointId = "water-loop-io/points/DigitalInput1",
            UsePumpEnable = false,
            DigitalProofOutputPointId = "water-loop-io/points/DigitalInput2",
            AnalogFlowOutputPointId = "water-loop-io/points/AnalogInput1",
            WriteReadyOutput = true,
            ReadyOutputPointId = "water-loop-io/points/DigitalInput3",
            ProofDelaySeconds = 3.0,
            NormalFlowKgPerSecond = 138.0,
            AnalogFullScaleKgPerSecond = 150.0,
            MinimumFlowKgPerSecond = 20.0
        };
        // The evaporator system takes the plant-level confirmation set just above. The condenser
        // system has its own confirmation, which, unlike the evaporator one, drives a pump enable
        // on DigitalOutput2 and sets a water heat capacity.
        modulatingFlashTank.WaterSystems =
        [
            new ProjectWaterSystemDefinition
            {
                Id = "Evaporator",
                DisplayName = "Evaporator Water System",
                EnteringTemperaturePointId = "water-loop-io/points/EnteringWaterTemperature",
                LeavingTemperaturePointId = "water-loop-io/points/LeavingWaterTemperature",
                Confirmation = modulatingFlashTank.WaterConfirmation
            },
            new ProjectWaterSystemDefinition
            {
                Id = "Condenser",
                DisplayName = "Condenser Water System",
                EnteringTemperaturePointId = "water-loop-io/points/EnteringCondenserWaterTemperature",
                LeavingTemperaturePointId = "water-loop-io/points/LeavingCondenserWaterTemperature",
                Confirmation = new ProjectWaterConfirmationDefinition
                {
                    Mode = "Combined",
                    UseEnableRequest = true,
                    EnableRequestPointId = "water-loop-io/points/DigitalInput4",
                    UsePumpEnable = true,
                    PumpEnablePointId = "water-loop-io/points/DigitalOutput2",
                    DigitalProofOutputPointId = "water-loop-io/points/DigitalInput5",
                    AnalogFlowOutputPointId = "water-loop-io/points/AnalogInput2",
                    WriteReadyOutput = true,
                    ReadyOutputPointId = "water-loop-io/points/DigitalInput6",
                    ProofDelaySeconds = 4.0,
                    NormalFlowKgPerSecond = 75.0,
                    AnalogFullScaleKgPerSecond = 100.0,
                    MinimumFlowKgPerSecond = 15.0,
                    WaterHeatCapacityKjPerKgK = 4.186
                }
            }
        ];
        // A single tower bank, whose wet-bulb input is read from the ambient temperature point and
        // whose bypass valve reports its position back on AnalogInput7.
        modulatingFlashTank.CoolingTowers =
        [
            new ProjectCoolingTowerDefinition
            {
                Number = 1,
                DisplayName = "Cooling Tower Bank 1",
                Enabled = true,
                EnableCommandPointId = "water-loop-io/points/DigitalOutput3",
                CapacityCommandPointId = "water-loop-io/points/AnalogOutput3",
                ResponseSeconds = 10.0,
                RatedHeatRejectionKw = 6000.0,
                HeatRejectionFallbackFactor = 1.22,
                WetBulbTemperaturePointId = "water-loop-io/points/AmbientTemperature",
                DesignWetBulbTemperatureCelsius = 24.0,
                DesignApproachKelvin = 5.5,
                TemperatureResponseSeconds = 30.0,
                MinimumSupplyTemperatureCelsius = 4.0,
                MaximumSupplyTemperatureCelsius = 50.0,
                EquipmentDeviceIds = ["cooling-tower-device-1"],
                BypassValve = new ProjectTowerBypassValveDefinition
                {
                    Enabled = true,
                    CommandPointId = "water-loop-io/points/AnalogOutput2",
                    PositionFeedbackPointId = "water-loop-io/points/AnalogInput7",
                    ResponseSeconds = 5.0,
                    FlowCoefficient = 1.0,
                    EquipmentDeviceId = "tower-bypass-valve-1"
                }
            }
        ];

        // The water-flow and point-id arguments repeat values configured above; the tail of the
        // list differs per example: an empty level point where no flash tank exists, and the final
        // flag is true only for example 3.
        results.Add(BuildReferenceExample(
            "Example 1 · Water-cooled VTX1600 / TTS300 / VTX1600 R134a",
            "WaterCooled_3xVTX1600_R134a_FlashTank1A",
            modulatingFlashTank,
            PlantTestCondenserType.WaterCooled,
            4800.0,
            138.0,
            "water-loop-io/points/AnalogInput1",
            "water-loop-io/points/AnalogInput6",
            "water-loop-io/points/DigitalInput3",
            false,
            ref context));

        // Uses heat-exchanger economizers with all three compressors on one circuit; no flash-tank
        // settings are applied to this topology.
        ProjectPlantTopologyDefinition air350 = CreateTopology(
            "VTS350",
            "R134a",
            compressorCount: 3,
            circuitAssignments: new[] { 1, 1, 1 },
            economizerType: "HeatExchanger");
        // Each compressor gets its own heat-exchanger configuration and its own temperature point.
        // Only compressor 1 is configured with bypass enabled.
        ConfigureHeatInstance(air350.Compressors[0], 1, 1, "EnteringCondenserWaterTemperature", 2, bypass: true);
        ConfigureHeatInstance(air350.Compressors[1], 2, 3, "LeavingCondenserWaterTemperature", 4, bypass: false);
        ConfigureHeatInstance(air350.Compressors[2], 3, 5, "AmbientTemperature", 6, bypass: false);
        // A single six-fan bank serves the one circuit.
        air350.FanBanks =
        [
            new ProjectFanBankDefinition
            {
                Number = 1,
                DisplayName = "Condenser Fan Bank 1",
                CircuitNumber = 1,
                FanCount = 6
            }
        ];
        // AnalogFlow mode needs only the analog flow point, so no digital proof point is set. Its
        // 30 kg/s normal flow and its flow and ready points are the values passed to this
        // example's BuildReferenceExample call.
        air350.WaterConfirmation = new ProjectWaterConfirmationDefinition
        {
            Mode = "AnalogFlow",
            UseEnableRequest = true,
            EnableRequestPointId = "water-loop-io/points/DigitalInput1",
            UsePumpEnable = false,
            AnalogFlowOutputPointId = "water-loop-io/points/AnalogInput7",
            WriteReadyOutput = true,
            ReadyOutputPointId = "water-loop-io/points/DigitalInput3",
            ProofDelaySeconds = 2.0,
            NormalFlowKgPerSecond = 30.0,
            AnalogFullScaleKgPerSecond = 40.0,
            MinimumFlowKgPerSecond = 5.0
        };
        // The level point is empty because this topology has no flash tank.
        results.Add(BuildReferenceExample(
            "Example 2 · Air-cooled 3×VTS350 R134a",
            "AirCooled_3xVTS350_R134a_PerCompressorHeatExchangers",
            air350,
            PlantTestCondenserType.AirCooled,
            1050.0,
            30.0,
            "water-loop-io/points/AnalogInput7",
            string.Empty,
            "water-loop-io/points/DigitalInput3",
            false,
            ref context));

        // Example 3 uses two air-cooled circuits, each with two TTS350 compressors and two heat exchangers.
        ProjectPlantTopologyDefinition tts350 = CreateTopology(
            "TTS350",
            "R515B",
            compressorCount: 4,
            circuitAssignments: new[] { 1, 1, 2, 2 },
            economizerType: "HeatExchanger");
        // None of the four heat-exchanger configurations enables bypass. Compressor 4 reads
        // TemperatureInput6 rather than one of the named water or ambient points.
        ConfigureHeatInstance(tts350.Compressors[0], 1, 1, "EnteringCondenserWaterTemperature", 2, bypass: false);
        ConfigureHeatInstance(tts350.Compressors[1], 2, 3, "LeavingCondenserWaterTemperature", 4, bypass: false);
        ConfigureHeatInstance(tts350.Compressors[2], 3, 5, "AmbientTemperature", 6, bypass: false);
        ConfigureHeatInstance(tts350.Compressors[3], 4, 7, "TemperatureInput6", 8, bypass: false);
        // One fan bank per circuit, whereas circuitAssignments above holds four entries, grouping
        // compressors 1 and 2 and then 3 and 4.
        tts350.FanBanks =
        [
            new() { Number = 1, DisplayName = "Circuit 1 Condenser Fan Bank", CircuitNumber = 1, FanCount = 4 },
            new() { Number = 2, DisplayName = "Circuit 2 Condenser Fan Bank", CircuitNumber = 2, FanCount = 4 }
        ];
        // The analog flow and ready points are on a second device, water-loop-io-2, while the
        // enable request and pump enable stay on water-loop-io. The 40 kg/s normal flow is passed
        // as this example's water flow.
        tts350.WaterConfirmation = new ProjectWaterConfirmationDefinition
        {
            Mode = "AnalogFlow",
            UseEnableRequest = true,
            EnableRequestPointId = "water-loop-io/points/DigitalInput1",
            UsePumpEnable = true,
            PumpEnablePointId = "water-loop-io/points/DigitalOutput1",
            AnalogFlowOutputPointId = "water-loop-io-2/points/AnalogInput1",
            WriteReadyOutput = true,
            ReadyOutputPointId = "water-loop-io-2/points/DigitalInput1",
            ProofDelaySeconds = 5.0,
            NormalFlowKgPerSecond = 40.0,
            AnalogFullScaleKgPerSecond = 50.0,
            MinimumFlowKgPerSecond = 8.0
        };
        // Unlike the first two calls, this one passes true as its final argument.
        results.Add(BuildReferenceExample(
            "Example 3 · Air-cooled 4×TTS350 R515B, two circuits",
            "AirCooled_4xTTS350_R515B_2Circuits_4HeatExchangers",
            tts350,
            PlantTestCondenserType.AirCooled,
            1400.0,
            40.0,
            "water-loop-io-2/points/AnalogInput1",
            string.Empty,
            "water-loop-io-2/points/DigitalInput1",
            true,
            ref context));

        // Results appear in the order the examples were built, from example 1 to example 3.
        return results;
    }
}
