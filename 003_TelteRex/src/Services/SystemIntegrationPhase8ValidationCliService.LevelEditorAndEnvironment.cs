/*
 * Runs two validation scenarios that each add named pass/fail results to the shared checks and
 * failures lists through Add, and each builds its own in-memory service graph with
 * CreateEnvironment. The level-editor scenario seeds five VT compressors and a two-circuit
 * topology. It then drives the plant configurator view model through Apply, Save, reopen, a
 * duplicate-source rejection and a disable step, inspecting the compiled draft graph after each
 * one. The equipment round-trip scenario saves a package from one environment and opens it into a
 * second one whose settings differ. Within each scenario the steps build on the state left by the
 * previous step, so their order matters.
 */
using System.IO;
using System.Text.Json;
using TelteRex.Models;
using TelteRex.ViewModels;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationPhase8ValidationCliService
{
	/// <summary>
	/// Mutates one designer and one environment in sequence, so each check depends on the edits
	/// made before it. Throws instead of recording a check when the seed topology cannot be
	/// applied. The work directory receives the package files saved here.
	/// </summary>
	private static void ValidateUnifiedLevelEditor(
		string work,
		List<Phase8ValidationCheck> checks,
		List<string> failures)
	{
		// CreateEnvironment seeds only two compressors with a live count of 2, so the count is
		// raised to 5 and every compressor is saved and published again below.
		using var environment = CreateEnvironment();
		environment.Settings.LiveCompressorCount = 5;
		// Compressors 1 to 5 each get the same VTX1600/R134a selection and a published point
		// catalog with no observations; the loop number is also passed as the byte argument.
		for (var number = 1; number <= 5; number++)
		{
			environment.Settings.SaveCompressorSelection(new CompressorSelectionSettings
			{
				CompressorNumber = number,
				CompressorType = "VT",
				SelectedModel = "VTX1600",
				SelectedRefrigerant = "R134a",
				LiftMode = "Standard",
				BehaviorTableSourceMode = "SelectedModel"
			});
			environment.Foundation.PublishCompressor(
				number,
				"VT",
				"VTX1600",
				(byte)number,
				new VTPointCatalog(),
				new Dictionary<string, RuntimePointObservation>(),
				false);
		}

		// The per-compressor array uses circuit numbers 1 and 2, which matches the two-circuit
		// plant named in the later check.
		var topology = CreateTopology("VTX1600", "R134a", 5, [1, 1, 2, 2, 2], "None");
		foreach (var circuit in topology.Circuits)
		{
			var circuitNumber = circuit.Number;
			// These are the legacy evaporator settings that the first check expects to appear in a
			// level card. Circuit 1 gets AnalogInput1 and AnalogOutput4 with 16.31 kg/s, and
			// circuit 2 gets AnalogInput2 and AnalogOutput5 with 24.47 kg/s.
			circuit.Evaporator = new ProjectEvaporatorLevelSettings
			{
				Enabled = true,
				LevelOutputPointId = $"water-loop-io/points/AnalogInput{circuitNumber}",
				ValveCommandPointIds = [$"water-loop-io/points/AnalogOutput{circuitNumber + 3}"],
				VesselModelMode = "StatefulInventory",
				EffectiveLiquidMassSpanKg = 250,
				DesignMassFlowKgPerSecond = circuitNumber == 1 ? 16.31 : 24.47
			};
			// The flash-tank level uses input n+2: AnalogInput3 for circuit 1 and AnalogInput4 for
			// circuit 2. These stay separate from the evaporator inputs AI1 and AI2.
			circuit.Economizers[0].FlashTank = new ProjectFlashTankEconomizerSettings
			{
				ValveCommandPointId = "",
				LevelOutputPointId = $"water-loop-io/points/AnalogInput{circuitNumber + 2}",
				PublishLevelOutput = true,
				PublishPressureOutput = false,
				PublishTemperatureOutput = false
			};
		}

		// A failed seed is a fixture error rather than a validation result, so it throws with
		// every diagnostic message joined into the exception text.
		var applied = environment.Topology.Apply(topology);
		if (!applied.Succeeded)
		{
			throw new InvalidOperationException("Level editor regression fixture: " +
				string.Join("; ", applied.Diagnostics.Select(item => item.Message)));
		}

		// The designer works on the environment's own graph, topology and settings services, so
		// its Apply and Save calls change the same state that the checks read back. The null
		// arguments stand in for dependencies that this scenario does not exercise.
		var designer = new VisualIntegrationDesignerViewModel(
			environment.Graph,
			environment.Library,
			environment.Packages,
			environment.Topology,
			new PlantIntegrationGraphComposer(),
			environment.Registry,
			null,
			null,
			environment.PointConfigFunctions,
			environment.Settings,
			null,
			null);
		// The check expects this card to carry the migrated evaporator values: location
		// Evaporator, AnalogInput1 and a 250 kg span.
		var firstLevel = designer.PlantCircuits[0].CondenserLevels[0];
		Add(
			checks,
			failures,
			"Legacy evaporator settings migrate into a visible editable circuit level card",
			applied.Succeeded &&
				firstLevel.Enabled &&
				firstLevel.MonitoringLocation == "Evaporator" &&
				firstLevel.LevelOutputPointId == "water-loop-io/points/AnalogInput1" &&
				firstLevel.EffectiveLiquidMassSpanKg == 250,
			$"seeded={applied.Succeeded}; location={firstLevel.MonitoringLocation}; AI={firstLevel.LevelOutputPointId}");

		// Switches the plant to a water-cooled condenser before the level cards are moved to the
		// Condenser location.
		designer.SelectedCondenserType = PlantCondenserType.WaterCooled;
		// This is the valid unified scenario: AI-1 belongs to the enabled
		// condenser level, while its stale evaporator setting remains inactive.
		foreach (var compressor in designer.PlantCompressors)
			compressor.EconomizerAssignment = "A";
		// For each circuit, the level card moves to the condenser and its enabled downstream
		// valves are routed to FlashTankA. The flash tank keeps input n+2, and its first feed
		// valve is enabled on output n+5: AO6 for circuit 1 and AO7 for circuit 2. This keeps it
		// clear of the legacy AO4 and AO5.
		foreach (var circuit in designer.PlantCircuits)
		{
			var level = circuit.CondenserLevels[0];
			level.MonitoringLocation = "Condenser";
			foreach (var valve in level.DownstreamValveGroup.Valves.Where(item => item.Enabled))
				valve.RouteDestination = "FlashTankA";
			circuit.Economizers[0].Type = "FlashTank";
			circuit.Economizers[0].FlashLevelOutputPointId =
				$"water-loop-io/points/AnalogInput{circuit.Number + 2}";
			var economizerValve = circuit.Economizers[0].EvaporatorFeedValveGroup.Valves[0];
			economizerValve.Enabled = true;
			economizerValve.CommandPointId = $"water-loop-io/points/AnalogOutput{circuit.Number + 5}";
		}
		// The configurator is opened first so the check can confirm that a successful Apply closes
		// it again.
		designer.IsPlantConfigurationOpen = true;
		designer.ApplyPlantConfiguration();
		// The check requires every stored evaporator to end up disabled with an empty input. It
		// also requires exactly one Output node bound to AnalogInput1, which is the condenser
		// card's copy.
		var compiled = environment.Graph.CompileDraft();
		var compiledSnapshot = environment.Graph.GetDraftSnapshot();
		Add(
			checks,
			failures,
			"Five VTX1600 two-circuit flash-tank plant applies and compiles with condenser AI-1 despite stale evaporator AI-1",
			!designer.IsPlantConfigurationOpen &&
				compiled.Succeeded &&
				environment.Topology.Current.Circuits.All(item => !item.Evaporator.Enabled && item.Evaporator.LevelOutputPointId == string.Empty) &&
				compiledSnapshot.Nodes.Count(item => item.Kind == VisualGraphNodeKind.Output &&
					item.SystemPointId == "water-loop-io/points/AnalogInput1") == 1,
			$"status={designer.PlantConfigurationStatus}; compiled={compiled.Succeeded}; " +
				string.Join("; ", compiled.Diagnostics.Select(item => item.Message)));

		// Replace one visible card's source while keeping it distinct from the
		// other visible card, save the package with its configurator open, then
		// prove the explicit source survives Apply and a full project reopen.
		var firstLevelForSwitch = designer.PlantCircuits[0].CondenserLevels[0];
		// The card is first applied as an evaporator source on AnalogInput5 and then switched
		// back, so the saved package has to hold the latest explicit source and not the earlier
		// one.
		firstLevelForSwitch.MonitoringLocation = "Evaporator";
		firstLevelForSwitch.LevelOutputPointId = "water-loop-io/points/AnalogInput5";
		designer.ApplyPlantConfiguration();
		// The card is fetched again after Apply, so the edits land on the card the designer
		// currently lists rather than on the earlier reference.
		firstLevelForSwitch = designer.PlantCircuits[0].CondenserLevels[0];
		firstLevelForSwitch.MonitoringLocation = "Condenser";
		firstLevelForSwitch.LevelOutputPointId = "water-loop-io/points/AnalogInput1";
		// 16.31 is the same design flow that circuit 1 was seeded with.
		firstLevelForSwitch.DesignMassFlowKgPerSecond = 16.31;
		designer.IsPlantConfigurationOpen = true;
		var switchedPath = Path.Combine(work, "FiveVtxCondenserLevel.quavodor");
		// The configurator is left open on purpose, so Save has to handle pending edits.
		var switchedSaved = designer.SavePortableProjectToPath(switchedPath);
		// The saved file is loaded separately so the check can read its stored topology, in which
		// the circuit 1 evaporator must be disabled, apart from what the reopen puts in the
		// designer.
		var persistedSwitched = switchedSaved ? environment.Packages.Load(switchedPath, true).Package : null;
		// The live count is lowered before the reopen, so a count of 5 afterwards can only come
		// from the project file.
		environment.Settings.LiveCompressorCount = 1;
		var switchedReopened = switchedSaved && designer.OpenPortableProjectFromPath(switchedPath);
		Add(
			checks,
			failures,
			"Evaporator AI-5 to condenser AI-1 switch survives Save with open configurator and project reopen",
			switchedSaved &&
				switchedReopened &&
				environment.Settings.LiveCompressorCount == 5 &&
				persistedSwitched?.PlantTopology.Circuits[0].Evaporator.Enabled == false &&
				designer.PlantCircuits[0].CondenserLevels[0].LevelOutputPointId ==
					"water-loop-io/points/AnalogInput1" &&
				designer.PlantCircuits[0].CondenserLevels[0].MonitoringLocation == "Condenser" &&
				environment.Graph.CompileDraft().Succeeded,
			$"saved={switchedSaved}; opened={switchedReopened}; status={designer.PortableProjectStatus}");

		// The positive fixture above separates two visible sources. A real
		// duplicate must remain actionable: no Apply, no Save and no close.
		designer.PlantCircuits[1].CondenserLevels[0].LevelOutputPointId =
			"water-loop-io/points/AnalogInput1";
		designer.IsPlantConfigurationOpen = true;
		// Circuit 2 now shares AnalogInput1 with circuit 1. The check expects Save to return
		// false, no file at this path, the configurator still open and a status naming multiple
		// integration outputs.
		var duplicatePath = Path.Combine(work, "DuplicateVisibleLevels.quavodor");
		var duplicateSaved = designer.SavePortableProjectToPath(duplicatePath);
		Add(
			checks,
			failures,
			"Genuine conflicts between visible level cards still block Apply and Save",
			!duplicateSaved &&
				!File.Exists(duplicatePath) &&
				designer.IsPlantConfigurationOpen &&
				designer.PlantConfigurationStatus.Contains("multiple integration outputs", StringComparison.Ordinal),
			designer.PlantConfigurationStatus);
		// Restores circuit 2 to its own AnalogInput2, so the disable step starts from a
		// non-conflicting configuration.
		designer.PlantCircuits[1].CondenserLevels[0].LevelOutputPointId =
			"water-loop-io/points/AnalogInput2";

		// Disable the source entirely. Its stale AI-1 must not remain as a
		// hidden active evaporator output.
		designer.PlantCircuits[0].CondenserLevels[0].Enabled = false;
		// Removes every circuit-1 economizer reference: the feed valves are disabled, the
		// economizer type is set to None and the circuit-1 compressors are unassigned.
		foreach (var valve in designer.PlantCircuits[0].Economizers[0].EvaporatorFeedValveGroup.Valves)
			valve.Enabled = false;
		designer.PlantCircuits[0].Economizers[0].Type = "None";
		foreach (var compressor in designer.PlantCompressors.Where(item => item.CircuitNumber == 1))
			compressor.EconomizerAssignment = "None";
		// The check expects Apply to close the configurator, the stored evaporator to stay
		// disabled and no Output node left on AnalogInput1.
		designer.ApplyPlantConfiguration();
		Add(
			checks,
			failures,
			"Disabling the visible level card cannot reactivate a hidden evaporator output",
			!designer.IsPlantConfigurationOpen &&
				!environment.Topology.Current.Circuits[0].Evaporator.Enabled &&
				environment.Graph.GetDraftSnapshot().Nodes.All(item =>
					item.Kind != VisualGraphNodeKind.Output ||
					item.SystemPointId != "water-loop-io/points/AnalogInput1"),
			designer.PlantConfigurationStatus);
	}

	/// <summary>
	/// Saves a package from one environment and opens it into a second, differently configured
	/// environment. It checks what gets restored, that restore events fire, and how a missing
	/// source file, malformed XML, a package without XML and a package without any equipment
	/// section are each handled. The restoredEvents counter is compared against snapshots taken
	/// before each later open.
	/// </summary>
	private static void ValidateEquipmentEnvironmentRoundTrip(
		string work,
		SystemIntegrationProjectPackage template,
		List<Phase8ValidationCheck> checks,
		List<string> failures)
	{
		// The XML holds one AO entry. Later checks compare both this exact string and its Function
		// text.
		var savedPointConfigPath = Path.Combine(work, "SavedEquipmentPointConfig.xml");
		File.WriteAllText(savedPointConfigPath,
			"<Root><HdConfigParam><Type>AO</Type><ID>1</ID><Function>Saved cooling tower</Function></HdConfigParam></Root>");
		// The environment is created with this path as the last point-config file, so the captured
		// equipment environment can refer to it.
		using (var savedEnvironment = CreateEnvironment(savedPointConfigPath))
		{
			// Compressor 1 replaces the seed selection with R513A, GlobalFallback, 460 V and 60
			// Hz, and the restore checks later look for each of these values.
			savedEnvironment.Settings.SaveCompressorSelection(new CompressorSelectionSettings
			{
				CompressorNumber = 1,
				CompressorType = "VT",
				SelectedModel = "VTX1600",
				SelectedRefrigerant = "R513A",
				LiftMode = "Standard",
				BehaviorTableSourceMode = "GlobalFallback",
				ConfiguredVoltage = 460,
				FrequencyHz = 60
			});
			// Replaces the default "off" provider, so the saved package records state-based mode,
			// which the view-model check expects to see as StateBased after Open.
			savedEnvironment.Packages.SimulationModeProvider = () => "state-based";
			// Compressor 2 uses LowLift, which the later check reads from the second displayed
			// compressor.
			savedEnvironment.Settings.SaveCompressorSelection(new CompressorSelectionSettings
			{
				CompressorNumber = 2,
				CompressorType = "TT",
				SelectedModel = "TTS500",
				SelectedRefrigerant = "R134a",
				LiftMode = "LowLift",
				BehaviorTableSourceMode = "SelectedModel"
			});

			// Edits a copy returned by Clone, so the caller's template stays as it was.
			var saveTemplate = Clone(template);
			saveTemplate.EquipmentEnvironment = savedEnvironment.Packages
				.CaptureCurrent("Equipment", "", null)
				.EquipmentEnvironment;
			// Every behavior asset with no table, or whose table fails ValidateTable, gets a
			// minimal replacement. The IDLE and RUNNING states each have one point at demand 50,
			// with ActualPowerKW set to 0 and 75 respectively.
			foreach (var asset in saveTemplate.EquipmentEnvironment.BehaviorAssets)
			{
				if (asset.TableJson is null ||
					ProjectPortableEnvironment.ValidateTable(asset.TableJson) is not null)
				{
					var replacement = new StateSimulationTableSet();
					foreach (var state in new[] { CompressorState.IDLE, CompressorState.RUNNING })
					{
						replacement.SetTable(state, new StateSimulationTable
						{
							DataPoints =
							[
								new StateDataPoint
								{
									Demand = 50,
									Values = new Dictionary<string, double>
									{
										["ActualPowerKW"] =
											state == CompressorState.IDLE ? 0 : 75
									}
								}
							]
						});
					}
					asset.TableJson = JsonSerializer.Serialize(replacement);
					// The digest is computed again from the new JSON so the stored hash matches
					// the replacement table.
					asset.TableSha256 = ProjectPortableEnvironment.Digest(asset.TableJson);
				}
			}
			var environmentPath = Path.Combine(work, "EquipmentEnvironment.quavodor");
			var saved = savedEnvironment.Packages.Save(environmentPath, saveTemplate);

			// Subsequent application instances must adopt the file's
			// equipment settings and point configuration, not injected
			// equivalents from their current launch state.
			File.WriteAllText(savedPointConfigPath, "<Root />");
			// The source file now holds only an empty root, so after Open the original XML can
			// only have come from the package.
			using var restoredEnvironment = CreateEnvironment(savedPointConfigPath);
			// The second environment starts with one live compressor, a TTS300 selection and empty
			// XML, so the checks can tell restored values apart from launch state.
			restoredEnvironment.Settings.LiveCompressorCount = 1;
			restoredEnvironment.Settings.SaveCompressorSelection(new CompressorSelectionSettings
			{
				CompressorNumber = 1,
				CompressorType = "TT",
				SelectedModel = "TTS300",
				SelectedRefrigerant = "R134a"
			});
			var foundation = restoredEnvironment.Foundation;
			var equation = new EquationEngine();
			// Both servers and the view models are built over the restored runtime and released
			// when the using scope ends.
			using var compressorServer = new CompressorsModbusServerService(
				restoredEnvironment.Runtime);
			using var ioServer = new IoModbusServerService(restoredEnvironment.Runtime);
			var localization = new LocalizationService();
			var compressors = new CompressorsViewModel(
				equation,
				new SimulationEngine(equation),
				restoredEnvironment.Simulation,
				new TableDrivenSimulationEngine(new SystemDataLoader()),
				compressorServer,
				restoredEnvironment.Settings,
				new ValidationLicense(),
				localization,
				foundation);
			var io = new IoModuleViewModel(
				ioServer,
				restoredEnvironment.Settings,
				new ValidationLicense(),
				localization,
				foundation,
				restoredEnvironment.PointConfigFunctions);
			// The UI owner must release its hardware-bound baseline before XML
			// is discarded. This simulates reloading another machine's equipment
			// without crossing its restored configuration files.
			restoredEnvironment.Packages.EquipmentEnvironmentRestoring += () =>
			{
				// The Restoring handler runs first and lets both view models give up their current
				// state before the restore replaces settings.
				compressors.PrepareForProjectEnvironmentRestore();
				io.PrepareForProjectEnvironmentRestore();
			};
			restoredEnvironment.Packages.EquipmentEnvironmentRestored += environment =>
			{
				// After the restore, the compressor view model receives the restored environment,
				// while the I/O view model is passed null.
				compressors.RestoreProjectEnvironment(environment);
				io.RestoreProjectEnvironment(null);
			};
			// Opening as a compiled draft must leave the active graph signature unchanged, and the
			// first check compares against this value.
			var signatureBefore = restoredEnvironment.Graph.ActiveSignature;
			var restoredEvents = 0;
			// A separate handler counts restorations, so each later check can compare the counter
			// with a snapshot taken just before its Open.
			restoredEnvironment.Packages.EquipmentEnvironmentRestored += _ => restoredEvents++;
			var opened = restoredEnvironment.Packages.OpenAsCompiledDraft(environmentPath);
			var restoredCompressor = restoredEnvironment.Settings.GetCompressorSelection(1);
			var restoredPointConfiguration = restoredEnvironment.Packages
				.CaptureCurrent("Restored", "", null).EquipmentEnvironment.IoPointConfiguration;
			// Exactly one restore event is expected. The live count should become 2, the values
			// saved for compressor 1 should return, and the XML should match the saved text at its
			// original path even though that file now holds an empty root.
			Add(
				checks,
				failures,
				"Open restores compressor environment and original embedded XML over different current equipment",
				saved.Succeeded &&
					opened.Succeeded &&
					restoredEvents == 1 &&
					restoredEnvironment.Settings.LiveCompressorCount == 2 &&
					restoredCompressor.SelectedModel == "VTX1600" &&
					restoredCompressor.SelectedRefrigerant == "R513A" &&
				restoredCompressor.LiftMode == "Standard" &&
					restoredCompressor.BehaviorTableSourceMode == "GlobalFallback" &&
					restoredCompressor.ConfiguredVoltage == 460 &&
					restoredCompressor.FrequencyHz == 60 &&
					restoredPointConfiguration.XmlContent ==
						"<Root><HdConfigParam><Type>AO</Type><ID>1</ID><Function>Saved cooling tower</Function></HdConfigParam></Root>" &&
					restoredPointConfiguration.SourceFilePath == savedPointConfigPath &&
					restoredEnvironment.Graph.ActiveSignature == signatureBefore,
				$"save={saved.Succeeded}; open={opened.Succeeded}; " +
					$"compressors={restoredEnvironment.Settings.LiveCompressorCount}; XML path={restoredPointConfiguration.SourceFilePath}");
			// Confirms that the restore handlers refreshed the view models: two compressors shown,
			// the restored model, mode and lift, both servers stopped, and the AO label read from
			// the restored XML.
			Add(
				checks,
				failures,
				"Open refreshes displayed compressor properties, behavior mode and I/O function labels",
				opened.Succeeded &&
					compressors.CompressorCount == 2 &&
					compressors.Compressors.Count == 2 &&
					compressors.Compressors[0].SelectedModel == "VTX1600" &&
					compressors.Compressors[0].SelectedRefrigerant.ToString()
						.Equals("R513A", StringComparison.OrdinalIgnoreCase) &&
					compressors.Compressors[0].BehaviorTableSourceMode ==
						CompressorBehaviorTableSourceMode.GlobalFallback &&
					compressors.Compressors[1].BehaviorIdentity.LiftMode == CompressorLiftMode.LowLift &&
					compressors.SelectedSimulationModeType == SimulationModeType.StateBased &&
					!compressors.IsServerRunning &&
					!io.IsServerRunning &&
					io.AnalogOutputs[0].Function == "Saved cooling tower" &&
					io.LoadedPointConfigPath == savedPointConfigPath,
				$"count={compressors.Compressors.Count}; mode={compressors.SelectedSimulationModeType}; " +
					$"model={compressors.Compressors[0].SelectedModel}; lift={compressors.Compressors.Last().BehaviorIdentity.LiftMode}; " +
					$"function={io.AnalogOutputs[0].Function}");

			// With the source file gone, the XML can only come from the package content.
			File.Delete(savedPointConfigPath);
			var sourceDeleted = restoredEnvironment.Packages.OpenAsCompiledDraft(environmentPath);
			Add(
				checks,
				failures,
				"Saved equipment XML remains portable when the original source is missing",
				sourceDeleted.Succeeded &&
					restoredEnvironment.Packages.CaptureCurrent("Restored", "", null)
						.EquipmentEnvironment.IoPointConfiguration.XmlContent ==
					"<Root><HdConfigParam><Type>AO</Type><ID>1</ID><Function>Saved cooling tower</Function></HdConfigParam></Root>",
				$"opened={sourceDeleted.Succeeded}; sourceExists={File.Exists(savedPointConfigPath)}");

			// The invalid package has no prepared snapshot, a changed schema version and truncated
			// XML. It is serialized directly rather than through Save, so the malformed content
			// reaches the file as written.
			var invalidTemplate = Clone(saveTemplate);
			invalidTemplate.PreparedSnapshot = null;
			invalidTemplate.SchemaVersion = "9.0";
			invalidTemplate.EquipmentEnvironment.IoPointConfiguration.XmlContent = "<broken";
			var invalidPath = Path.Combine(work, "InvalidEquipmentEnvironment.quavodor");
			File.WriteAllText(invalidPath, JsonSerializer.Serialize(invalidTemplate, JsonOptions));
			// An unchanged counter shows that rejection happened before any equipment restore
			// event fired.
			var eventsBeforeInvalid = restoredEvents;
			var invalid = restoredEnvironment.Packages.OpenAsCompiledDraft(invalidPath);
			Add(
				checks,
				failures,
				"Malformed embedded XML is rejected before equipment restoration",
				!invalid.Succeeded &&
					restoredEvents == eventsBeforeInvalid &&
					invalid.Diagnostics.Any(item => item.Code == "InvalidEquipmentPointConfiguration"),
				invalid.Message);

			// Project files may legitimately contain no loaded XML. Opening
			// such a file must clear the current process reference too;
			// otherwise the next save could accidentally reuse an unrelated
			// previously loaded configuration.
			saveTemplate.EquipmentEnvironment.IoPointConfiguration = new ProjectPointConfiguration();
			// Overwrites the same package path, now saved with an empty point configuration.
			savedEnvironment.Packages.Save(environmentPath, saveTemplate);
			var emptyConfiguration = restoredEnvironment.Packages.OpenAsCompiledDraft(environmentPath);
			Add(
				checks,
				failures,
				"A project saved without XML clears previously loaded I/O functions",
				emptyConfiguration.Succeeded &&
					restoredEnvironment.Settings.LastPointConfigFilePath == string.Empty &&
					restoredEnvironment.Packages.CaptureCurrent("Cleared", "", null)
						.EquipmentEnvironment.IoPointConfiguration.XmlContent == string.Empty,
				$"opened={emptyConfiguration.Succeeded}; path={restoredEnvironment.Settings.LastPointConfigFilePath}");

			// Older packages are opened for draft migration, but they do not
			// own backend state and must not be represented as restoring it.
			saveTemplate.EquipmentEnvironment = null;
			// With EquipmentEnvironment set to null, the saved package carries no equipment
			// section at all.
			savedEnvironment.Packages.Save(environmentPath, saveTemplate);
			var eventsBeforeLegacy = restoredEvents;
			// The live count is set to 1 just before Open, so any restored value would show up as
			// a change.
			restoredEnvironment.Settings.LiveCompressorCount = 1;
			var legacyOpened = restoredEnvironment.Packages.OpenAsCompiledDraft(environmentPath);
			Add(
				checks,
				failures,
				"Older packages retain draft-only Open behavior without inventing equipment settings",
				legacyOpened.Succeeded &&
					restoredEvents == eventsBeforeLegacy &&
					restoredEnvironment.Settings.LiveCompressorCount == 1,
				$"opened={legacyOpened.Succeeded}; restorationEvents={restoredEvents - eventsBeforeLegacy}");
		}
	}

	/// <summary>
	/// Builds a complete in-memory service graph, seeded with compressors 1 (VT) and 2 (TT) and an
	/// I/O snapshot. Settings are held in memory with a live count of 2. Transports are enabled
	/// unless offlineTransports is set, and the package service starts with simulation mode "off".
	/// </summary>
	private static Phase8Environment CreateEnvironment(
		string? pointConfigPath = null,
		bool offlineTransports = false)
	{
		var runtime = new SystemIntegrationRuntimeService(TimeSpan.FromMilliseconds(100), 512);
		var registry = new SystemPointRegistry();
		var foundation = new SystemPointFoundationService(registry, runtime);
		var now = DateTime.UtcNow;
		// Both seeded compressors publish Demand 0 and SystemState 0, stamped with the same UTC
		// time and labelled Phase8Seed.
		foundation.PublishCompressor(1, "VT", "VTX1600", 1, new VTPointCatalog(), new Dictionary<string, RuntimePointObservation>
		{
			["Demand"] = new(0.0, RuntimePointSource.ActiveSimulationModeOutput, "Phase8Seed", now),
			["SystemState"] = new(0, RuntimePointSource.ActiveSimulationModeOutput, "Phase8Seed", now)
		});
		foundation.PublishCompressor(2, "TT", "TTS500", 2, new TTPointCatalog(), new Dictionary<string, RuntimePointObservation>
		{
			["Demand"] = new(0.0, RuntimePointSource.ActiveSimulationModeOutput, "Phase8Seed", now),
			["SystemState"] = new(0, RuntimePointSource.ActiveSimulationModeOutput, "Phase8Seed", now)
		});
		foundation.PublishIo(new ModbusDataSnapshot(
			new double[12], new bool[12], new double[] { 12, 12, 0, 0, 0, 0, 0, 0 }, new double[8], new bool[24]));

		var water = new WaterLoopIntegrationService(runtime);
		var raw = new VisualIntegrationGraphCompiler(registry);
		var library = new ReusableBlockLibrary();
		var compiler = new ReusableFormulaCompiler();
		// A null pointConfigPath becomes an empty last-path string, which leaves no point
		// configuration loaded.
		var settings = new MemorySettingsService
		{
			LastPointConfigFilePath = pointConfigPath ?? "",
			LiveCompressorCount = 2
		};
		// The compressor connection is stored as TCP, and the I/O connection below as RTU over a
		// serial port.
		settings.SaveCompressorConnectionSettings(new ModbusConnectionSettings
		{
			ConnectionType = "Tcp",
			IpAddress = "127.0.0.1",
			TcpPort = 502,
			BaudRate = 19200,
			DataBits = 8,
			Parity = "None",
			StopBits = "One"
		});
		settings.SaveIoConnectionSettings(new ModbusConnectionSettings
		{
			ConnectionType = "Rtu",
			SerialPortName = "COM14",
			BaudRate = 19200,
			DataBits = 8,
			Parity = "None",
			StopBits = "One"
		});
		// These selections match what was published above, and the scenarios overwrite them as
		// needed.
		settings.SaveCompressorSelection(new CompressorSelectionSettings
		{
			CompressorNumber = 1,
			CompressorType = "VT",
			SelectedModel = "VTX1600",
			SelectedRefrigerant = "R134a",
			LiftMode = "Standard",
			BehaviorTableSourceMode = "SelectedModel"
		});
		settings.SaveCompressorSelection(new CompressorSelectionSettings
		{
			CompressorNumber = 2,
			CompressorType = "TT",
			SelectedModel = "TTS500",
			SelectedRefrigerant = "R134a",
			LiftMode = "Standard",
			BehaviorTableSourceMode = "SelectedModel"
		});
		var loader = new SimulationSettingsLoader();
		var topologyService = new PlantIntegrationTopologyService(settings);
		var signals = new SystemSignalRegistry();
		var signalCatalog = new PlantSystemSignalCatalogService(topologyService, signals);
		var reusable = new ReusableIntegrationGraphCompiler(registry, library, compiler, runtime, signals);
		var reusableRuntime = new ReusableIntegrationRuntimeService(registry, runtime, signals);
		var rawRuntime = new RawIntegrationGraphCompiler(runtime, registry);
		var rawGraphRuntime = new RawIntegrationRuntimeService(runtime);
		var graph = new VisualIntegrationGraphService(
			raw, water, registry, reusable, reusableRuntime, rawRuntime, rawGraphRuntime);
		var programService = new PlantProgramService(registry, library, signals);
		var controlQuality = new PlantControlQualityMonitorService(
			registry, runtime, reusableRuntime, topologyService, graph, signals);
		var bindings = new EquipmentBindingCompiler(signals, registry);
		var bindingRuntime = new EquipmentBindingRuntimeService(runtime, registry, signals, trackPreparationChanges: true);
		var protocolCompiler = new ProtocolProjectionCompiler(signals, registry);
		var protocolRuntime = new ProtocolProjectionRuntimeService(runtime, signals, registry);
		// The final argument is the inverse of offlineTransports, so transports are enabled by
		// default.
		var protocolTransports = new ProtocolEndpointTransportService(runtime, protocolRuntime, !offlineTransports);
		var pointFunctions = new PointConfigFunctionService(settings);
		// The package service depends on most of the services built above; Save, Open and
		// CaptureCurrent in the scenarios go through it. The trailing null is a dependency that is
		// not supplied here.
		var packages = new SystemIntegrationProjectPackageService(
			registry,
			runtime,
			graph,
			raw,
			reusable,
			rawRuntime,
			settings,
			loader,
			topologyService,
			programService,
			controlQuality,
			signals,
			bindings,
			bindingRuntime,
			protocolCompiler,
			protocolRuntime,
			protocolTransports,
			pointFunctions,
			null)
		{
			SimulationModeProvider = () => "off"
		};
		// PointConfigFunctions and Foundation are set through the initializer rather than the
		// constructor, and the scenarios read both from here.
		return new Phase8Environment(
			runtime,
			registry,
			water,
			raw,
			reusable,
			rawRuntime,
			reusableRuntime,
			rawGraphRuntime,
			graph,
			settings,
			loader,
			packages,
			library,
			topologyService,
			signals,
			controlQuality,
			bindingRuntime,
			protocolRuntime,
			protocolTransports)
		{
			PointConfigFunctions = pointFunctions,
			Foundation = foundation
		};
	}
}
