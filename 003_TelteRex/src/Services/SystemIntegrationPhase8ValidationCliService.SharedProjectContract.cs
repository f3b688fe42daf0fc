/*
 * Checks, end to end, the contract of a single portable project file that carries a shared system
 * design, a plant test scenario and embedded equipment behavior. One method works through the
 * steps in order, and each step reuses the packages, file paths and environments made by the steps
 * before it. Three separate environments come into play: a seed used for file round-trips, an
 * "opened" one that loads a moved file as a draft, and a configuration host that drives the
 * designer and workflow view models without activating anything. Each result goes to Add, which
 * records it in checks and failures. The seed's portable equipment environment is captured at the
 * start and restored in a finally block.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using TelteRex.Models;
using TelteRex.ViewModels;

namespace TelteRex.Services;

public sealed partial class SystemIntegrationPhase8ValidationCliService
{
    /// <summary>
    /// The steps depend on each other: the moved file, the loaded package and the staged
    /// configuration package are each used again further down. Moving or dropping a step can
    /// therefore break the checks that follow it.
    /// </summary>
    private static void ValidateSharedProjectContract(List<Phase8ValidationCheck> checks, List<string> failures, string work)
    {
        // Disposed when the method returns. Its Settings, Simulation, Packages and Graph are the
        // basis for the first half of the checks, and the finally block restores into its
        // Simulation.
        using var seed = CreateEnvironment();
        // Holds compressor selections 1 and 2 as they were before any edits. It is passed to
        // Capture before the try block so that the finally block can pass the same object to
        // Restore, putting the seed's portable environment back even if a later step changes it or
        // throws.
        var originalEquipmentEnvironment = new ProjectEquipmentEnvironment
        {
            Compressors =
            [
                seed.Settings.GetCompressorSelection(1),
                seed.Settings.GetCompressorSelection(2)
            ]
        };
        ProjectPortableEnvironment.Capture(originalEquipmentEnvironment, seed.Simulation);
        try
        {
            // The plan has one circuit, one phase and one acceptance criterion.
            // RequiredIntegrationProjectId ties it to the seed graph's project. The circuit duty
            // of 703.37056841334 kW is exactly half of the 1406.74113682668 kW full-load capacity.
            var plan = new PlantTestPlan
            {
                Name = "Portable 400 TR acceptance",
                RequiredIntegrationProjectId = seed.Graph.ProjectId,
                Design = new PlantTestDesignDefinition
                {
                    FullLoadCapacityKw = 1406.74113682668,
                    EvaporatorEnteringCelsius = 31.11111111111111,
                    EvaporatorLeavingCelsius = 23.333333333333332,
                    EvaporatorFlowKgPerSecond = 43.4691453196,
                    Sizing = new PlantTestDesignSizing
                    {
                        TotalElectricalPowerKw = 450,
                        FanPowerKw = 60,
                        EvaporatorFlowUsGpm = 689,
                        CalibrateCoolingCapacity = true,
                        Circuits =
                        [
                            new PlantTestCircuitSizing
                            {
                                CircuitNumber = 1,
                                CoolingDutyKw = 703.37056841334,
                                RefrigeratingEffectKjPerKg = 150
                            }
                        ]
                    }
                },
                Phases = [new PlantTestPhaseDefinition { Id = "design", Name = "Design load", DurationSeconds = 900 }],
                AcceptanceCriteria = [new PlantTestCriterionDefinition { Id = "temperature", Name = "Leaving water" }]
            };
            // Both providers must be set before CaptureCurrent so that the captured package
            // includes this plan and the "Imperial" preference. The round-trip check below reads
            // both back from the reloaded file.
            seed.Packages.PlantTestPlanProvider = () => plan;
            seed.Packages.DisplayUnitSystemProvider = () => "Imperial";
            var package = seed.Packages.CaptureCurrent("Shared design", "Portable system and test");
            // The design is built from the plan and the test is recorded, but the design is never
            // staged. The save is therefore expected to succeed while validation fails with a
            // SystemDesignNotStaged diagnostic.
            ProjectSystemDesignService.Update(package.SystemDesign, ProjectSystemDesignService.FromPlan(plan), "Configurator");
            ProjectSystemDesignService.CaptureTest(package, plan);
            var path = Path.Combine(work, "SharedDesign.quavodor");
            var save = seed.Packages.SavePending(path, package);
            // A successful save and a failed validation are asserted together. This shows that
            // writing the file and passing the design review are separate outcomes.
            Add(checks, failures, "Saving an unstaged design preserves its failed review status while keeping the draft portable",
                save.Succeeded && !package.Validation.Passed &&
                package.Validation.Diagnostics.Any(d => d.Contains("SystemDesignNotStaged")),
                "Save success does not certify design consistency.");
            // Loading a copy from a different path shows that the file does not rely on its
            // original location. This moved copy is also opened later as a draft and used as the
            // target of the corrupt-save attempt.
            var movedPath = Path.Combine(work, "MovedSharedDesign.quavodor");
            File.Copy(path, movedPath);
            var load = seed.Packages.Load(movedPath);
            // RestoreTest runs only when a package was loaded, so a failed load leaves restored
            // null and fails the check instead of throwing.
            var restored = load.Package is null ? null : ProjectSystemDesignService.RestoreTest(load.Package);
            // Besides the values that survive the round trip (689 GPM within 1e-9, 450 kW, 60 kW,
            // 900 s), the test Scenario must not hold "design" or "fluid" keys. The design
            // therefore lives only in SystemDesign.
            Add(checks, failures, "One portable file round-trips design, test scenario and Imperial preference without duplicated design",
                save.Succeeded && load.Succeeded && restored is not null &&
                Math.Abs(restored.Design.Sizing.EvaporatorFlowUsGpm - 689) < 1e-9 &&
                restored.Design.Sizing.TotalElectricalPowerKw == 450 &&
                restored.Design.Sizing.FanPowerKw == 60 &&
                restored.Phases[0].DurationSeconds == 900 &&
                restored.AcceptanceCriteria[0].Id == "temperature" &&
                load.Package!.DisplayUnitSystem == "Imperial" && !load.Package.PlantTest!.Scenario.ContainsKey("design") && !load.Package.PlantTest.Scenario.ContainsKey("fluid"),
                $"save={save.Succeeded}; load={load.Succeeded}; GPM={restored?.Design.Sizing.EvaporatorFlowUsGpm}");
            // SystemDesign was filled in by the Update call above, which is why the null-forgiving
            // operator is used. Both reviews are marked first so the next two checks can see which
            // one an edit invalidates.
            var design = package.SystemDesign!;
            ProjectSystemDesignService.MarkReviewed(design, "electrical");
            ProjectSystemDesignService.MarkReviewed(design, "water");
            var revision = design.Revision;
            // A copy is used so the original plan stays unchanged; later checks compare against
            // plan.Design.FullLoadCapacityKw. Only the ambient temperature and the phase duration
            // (900 to 1200 s) change here.
            var scenarioOnly = ProjectSystemDesignService.Copy(plan);
            scenarioOnly.Design.AmbientCelsius = 42;
            scenarioOnly.Phases[0].DurationSeconds = 1200;
            ProjectSystemDesignService.CaptureTest(package, scenarioOnly, true);
            // Test-only edits must leave the design revision where it was and both reviews
            // current.
            Add(checks, failures, "Test environment and timeline edits do not invalidate System design", design.Revision == revision &&
                ProjectSystemDesignService.IsReviewCurrent(design, "water") && ProjectSystemDesignService.IsReviewCurrent(design, "electrical"), $"revision={design.Revision}");
            // Raising the entering water temperature by 1 (31.11 to 32.11 °C) is expected to move
            // the revision up by exactly one and make the water review stale while the electrical
            // review stays current. The contract validation must also report
            // PlantTestDesignReviewRequired.
            var edited = ProjectSystemDesignService.Copy(design.Basis);
            edited.EvaporatorEnteringCelsius += 1;
            ProjectSystemDesignService.Update(design, edited, "Design editor");
            Add(checks, failures, "Water design changes invalidate dependent reviews and retain electrical review", design.Revision == revision + 1 &&
                !ProjectSystemDesignService.IsReviewCurrent(design, "water") && ProjectSystemDesignService.IsReviewCurrent(design, "electrical") &&
                ProjectSystemDesignService.ValidateContract(package).Any(d => d.Code == "PlantTestDesignReviewRequired"), "Dependency-specific review and test revision check.");
            // The override of 44 is set before the calculation proposes 40. The dependency map
            // links the flow to CoolingCapacityKw. The check expects 44 and the override's reason
            // to remain afterwards.
            ProjectSystemDesignService.SetOverride(design, nameof(ProjectDesignBasis.EvaporatorFlowKgPerSecond), JsonValue.Create(44d), "Measured commissioning flow");
            edited.EvaporatorFlowKgPerSecond = 40;
            ProjectSystemDesignService.ApplyCalculatedValues(design, edited, new Dictionary<string, List<string>> { [nameof(ProjectDesignBasis.EvaporatorFlowKgPerSecond)] = [nameof(ProjectDesignBasis.CoolingCapacityKw)] });
            Add(checks, failures, "Calculation preserves explicit override and its reason", design.Basis.EvaporatorFlowKgPerSecond == 44 &&
                design.Origins[nameof(ProjectDesignBasis.EvaporatorFlowKgPerSecond)].Reason == "Measured commissioning flow", $"flow={design.Basis.EvaporatorFlowKgPerSecond}");
            // Builds an older-schema file by hand: the version is set to "8.0", the design, test
            // and prepared snapshot are removed, and the JSON is written directly with JsonOptions
            // rather than through Packages.Save.
            var legacy = ProjectSystemDesignService.Copy(package);
            legacy.SchemaVersion = "8.0"; legacy.SystemDesign = null; legacy.PlantTest = null; legacy.PreparedSnapshot = null;
            var legacyPath = Path.Combine(work, "LegacyWithoutDesign.quavodor");
            File.WriteAllText(legacyPath, JsonSerializer.Serialize(legacy, JsonOptions));
            var legacyLoad = seed.Packages.Load(legacyPath);
            // Load is expected to report schema "9.0", create a SystemDesign whose entering
            // temperature is null rather than filled in, and leave PlantTest null.
            Add(checks, failures, "Legacy migration retains unknown design inputs and does not invent a Plant Test",
                legacyLoad.Succeeded && legacyLoad.Package!.SchemaVersion == "9.0" && legacyLoad.Package.SystemDesign!.Basis.EvaporatorEnteringCelsius is null && legacyLoad.Package.PlantTest is null,
                "8.x project migrates to 9.0 in memory.");

            // A fresh environment, so that opening the moved file can be compared against a graph
            // that has never seen this project. The active signature recorded before opening is
            // the baseline for the next two checks.
            using var opened = CreateEnvironment();
            var activeBeforeDraftMove = opened.Graph.ActiveSignature;
            TelteRex.Models.SystemIntegrationProjectPackage? draft = null;
            // The event handler keeps the opened package in draft so the check can inspect its
            // PlantTest and activation review.
            opened.Packages.ProjectDraftOpened += package => draft = package;
            var openResult = opened.Packages.OpenAsCompiledDraft(movedPath);
            // PendingProjectPath is compared with Path.GetFullPath because the file was opened by
            // its moved relative-or-absolute path.
            Add(checks, failures, "Moving a combined project restores its draft without activating or starting protocol",
                openResult.Succeeded && draft?.PlantTest is not null && opened.Graph.ActiveSignature == activeBeforeDraftMove &&
                opened.Packages.PendingProjectPath == Path.GetFullPath(movedPath) && !ProjectSystemDesignService.IsReviewCurrent(draft!.SystemDesign!, "activation"), openResult.Message);
            // Activation of the unstaged draft must fail with SystemDesignNotStaged and leave the
            // active signature unchanged.
            var activation = opened.Packages.ActivatePending();
            Add(checks, failures, "Unstaged design can be saved but cannot activate older component values",
                !activation.Succeeded && activation.Diagnostics.Any(d => d.Code == "SystemDesignNotStaged") && opened.Graph.ActiveSignature == activeBeforeDraftMove,
                activation.Message);

            // Uses the first behavior asset of the loaded package. The table and profile are
            // resolved with fresh resolver instances so the check shows what lookup returns after
            // Open.
            var asset = load.Package!.EquipmentEnvironment!.BehaviorAssets![0];
            var identity = asset.Identity!;
            var table = new CompressorBehaviorTableResolver().Resolve(identity, null, asset.SourceMode);
            var profile = new CompressorModelProfileService().Resolve(identity);
            // When the asset embeds a table, the resolved table file must have the same text. When
            // it does not, no table may exist. The model profiles are compared by hash.
            Add(checks, failures, "Portable behavior and model-profile resolution uses embedded content after Open",
                (asset.TableJson is null ? !table.Exists : File.ReadAllText(table.TablePath) == asset.TableJson) &&
                ProjectSystemDesignService.Hash(profile.Profile) == ProjectSystemDesignService.Hash(asset.ModelProfile!), $"embedded table={asset.TableJson is not null}; profile={profile.ProfilePath}");
            // Runs only when a table is embedded. A marker property is added to the JSON and
            // pushed through UpdateEditedTable, and a new capture from the opened environment must
            // contain that exact JSON for the same identity.
            if (asset.TableJson is not null)
            {
                var editedTable = JsonNode.Parse(asset.TableJson)!.AsObject();
                editedTable["projectEditEvidence"] = "Explicit Behavior Editor save";
                ProjectPortableEnvironment.UpdateEditedTable(identity, asset.SourceMode, editedTable.ToJsonString());
                var editedProject = opened.Packages.CaptureCurrent("Edited portable behavior", "");
                Add(checks, failures, "Behavior Editor changes are captured in the next project snapshot", editedProject.EquipmentEnvironment!.BehaviorAssets!.Any(a => a.Identity == identity && a.TableJson == editedTable.ToJsonString()),
                    "Explicit table edit replaces the project snapshot, without reverting to the imported table.");
            }

            // Two compressors share one identity. The copied entry is numbered 2, and the two
            // behavior assets are numbered 1 and 2, so only CompressorNumber tells them apart.
            var multiEquipment = ProjectSystemDesignService.Copy(load.Package.EquipmentEnvironment)!;
            var c1 = ProjectSystemDesignService.Copy(multiEquipment.Compressors[0]);
            c1.CompressorNumber = 2;
            multiEquipment.Compressors = [multiEquipment.Compressors[0], c1];
            var c1Asset = ProjectSystemDesignService.Copy(asset);
            c1Asset.CompressorNumber = 1;
            var c2Asset = ProjectSystemDesignService.Copy(c1Asset);
            c2Asset.CompressorNumber = 2;
            multiEquipment.BehaviorAssets = [c1Asset, c2Asset];
            // Restored into the seed simulation. The finally block later undoes this with the
            // original environment.
            ProjectPortableEnvironment.Restore(multiEquipment, seed.Simulation);
            // An IDLE table and a RUNNING table are built, each with a single point at demand 50,
            // so the serialized JSON is clearly different from the imported table.
            var c1State = new StateSimulationTableSet();
            foreach (var state in new[] { CompressorState.IDLE, CompressorState.RUNNING })
                c1State.SetTable(state, new StateSimulationTable { DataPoints = [new StateDataPoint { Demand = 50, Values = new Dictionary<string, double> { ["ActualPowerKW"] = 137.25 } }] });
            var c1StateJson = JsonSerializer.Serialize(c1State);
            // The edit is passed with compressor number 1 only, so compressor 2 must keep
            // c2Asset's table after capture and restore.
            ProjectPortableEnvironment.UpdateEditedTable(identity, asset.SourceMode, c1StateJson, 1);
            // Capture writes into a copy, and multiEquipment itself is not changed. Restoring that
            // copy then proves the edit survives a full round trip, with no validation errors.
            var capturedMulti = ProjectSystemDesignService.Copy(multiEquipment);
            ProjectPortableEnvironment.Capture(capturedMulti, seed.Simulation);
            ProjectPortableEnvironment.Restore(capturedMulti, seed.Simulation);
            Add(checks, failures, "Identical compressors retain independent behavior edits through portable capture and restore",
                ProjectPortableEnvironment.Find(identity, asset.SourceMode, 1)?.TableJson == c1StateJson &&
                ProjectPortableEnvironment.Find(identity, asset.SourceMode, 2)?.TableJson == c2Asset.TableJson &&
                !ProjectPortableEnvironment.Validate(capturedMulti).Any(d => d.Severity == ProjectDiagnosticSeverity.Error),
                "C1 override is saved independently of C2; identity-only legacy assets remain supported.");

            // A third environment holds the designer and workflow view models, so their staging
            // does not affect the seed or the opened graph.
            using var configurationHost = CreateEnvironment();
            var designWorkspace = new VisualIntegrationDesignerViewModel(configurationHost.Graph, configurationHost.Library,
                configurationHost.Packages, configurationHost.Topology, new PlantIntegrationGraphComposer(), configurationHost.Registry,
                pointConfigFunctions: configurationHost.PointConfigFunctions, settingsService: configurationHost.Settings);
            designWorkspace.OpenPlantConfiguration();
            var designEditor = designWorkspace.SystemDesignEditor;
            // The values match the plan except that FanPower is 0, VolumeFlow takes the plan's
            // kg/s flow value, and the condenser is air cooled. The check after Calculate expects
            // the captured flow within 1e-6 of that value.
            designEditor.Capacity = 1406.74113682668;
            designEditor.EvaporatorEntering = 31.11111111111111;
            designEditor.EvaporatorLeaving = 23.333333333333332;
            designEditor.TotalElectrical = 450; designEditor.FanPower = 0; designEditor.VolumeFlow = 43.4691453196;
            designEditor.CalibrateCapacity = true; designEditor.CondenserType = PlantCondenserType.AirCooled;
            var activeBeforePrepare = configurationHost.Graph.ActiveSignature;
            designEditor.CalculateCommand.Execute(null);
            Add(checks, failures, "Configurator calculates component draft without activation",
                Math.Abs((designEditor.Capture().EvaporatorFlowKgPerSecond ?? 0) - 43.4691453196) < 1e-6 &&
                configurationHost.Graph.ActiveSignature == activeBeforePrepare, designEditor.DisplayStatus);
            // Switches the first compressor's economizer between "HeatExchanger" and "None"; any
            // other value also becomes "HeatExchanger". The capacity review item must need
            // recalculation at once, while the evaporator item must not.
            var economizer = designWorkspace.PlantCompressors[0].EconomizerAssignment;
            designWorkspace.PlantCompressors[0].EconomizerAssignment = economizer == "HeatExchanger" ? "None" : "HeatExchanger";
            Add(checks, failures, "Changing an economizer assignment invalidates its cooling review immediately",
                designEditor.ReviewItems.Single(i => i.Key == "capacity").NeedsCalculation && !designEditor.ReviewItems.Single(i => i.Key == "evaporator").NeedsCalculation, designEditor.ReviewSummary);
            // The original assignment is put back before ApplyPlantConfiguration, so the staged
            // configuration keeps it.
            designWorkspace.PlantCompressors[0].EconomizerAssignment = economizer;
            designWorkspace.ApplyPlantConfiguration();
            var configurationPackage = configurationHost.Packages.PendingPackage;
            // Applying must close the configuration, leave a pending package whose cooling
            // capacity equals the entered value, report no topology errors and leave the active
            // signature unchanged.
            Add(checks, failures, "Configurator stages shared design and matching topology in one operation",
                !designWorkspace.IsPlantConfigurationOpen && configurationPackage is not null &&
                configurationPackage.SystemDesign?.Basis.CoolingCapacityKw == 1406.74113682668 &&
                !ProjectSystemDesignService.CheckTopologyConsistency(configurationPackage).Any(d => d.Severity == ProjectDiagnosticSeverity.Error) &&
                configurationHost.Graph.ActiveSignature == activeBeforePrepare, designWorkspace.PlantConfigurationStatus);

            // The workflow checks need a staged package. If staging failed, the check above has
            // already recorded the failure.
            if (configurationPackage is not null)
            {
                var localization = new LocalizationService();
                // The workflow view model gets validation stubs for license and navigation and
                // null for services these steps do not use. It shares Packages and the designer
                // with the configuration host.
                var systemIntegration = new SystemIntegrationViewModel(configurationHost.Registry, new ValidationLicense(),
                    new ValidationNavigation(), configurationHost.Water, designWorkspace, null, null, localization,
                    configurationHost.SystemSignals, null, null, null, configurationHost.Packages, null);
                systemIntegration.EnsureDesignWorkspace();

                // One reported input error must keep the workflow on the design workspace with the
                // configuration still open. Setting the count back to 0 lets Continue compile and
                // move to workspace 6.
                designWorkspace.SystemDesignEditor.SetInputErrorCount(1);
                systemIntegration.ContinueDesignCommand.Execute(null);
                Add(checks, failures, "Workflow begins in Configurator and invalid design cannot advance", systemIntegration.IsDesignWorkspace &&
                    designWorkspace.IsPlantConfigurationOpen && configurationHost.Graph.ActiveSignature == activeBeforePrepare, systemIntegration.WorkflowStatus);

                designWorkspace.SystemDesignEditor.SetInputErrorCount(0);
                systemIntegration.ContinueDesignCommand.Execute(null);
                // Workspace indices as used here are 5 protocol, 6 equipment, 7 review and 8
                // design, the same pairs as the screenshot calls further down.
                Add(checks, failures, "Design Continue stages and compiles before opening Equipment without activation",
                    systemIntegration.WorkspaceIndex == 6 && designWorkspace.LifecycleState == "Compiled" &&
                    configurationHost.Graph.ActiveSignature == activeBeforePrepare, systemIntegration.WorkflowStatus);

                // A binding with only an Id and a Description is incomplete. Continue must stay on
                // 6, keep the draft dirty and keep the item as entered.
                var incompleteBinding = new EquipmentBindingDraftItem
                {
                    Id = "workflow-incomplete-binding",
                    Description = "Preserve this unfinished mapping"
                };
                systemIntegration.EquipmentBindingDrafts.Add(incompleteBinding);
                systemIntegration.ContinueEquipmentCommand.Execute(null);
                Add(checks, failures, "Equipment Continue retains invalid binding edits and stays on the equipment page",
                    systemIntegration.WorkspaceIndex == 6 && systemIntegration.EquipmentBindingDraftIsDirty &&
                    systemIntegration.EquipmentBindingDrafts.Contains(incompleteBinding) &&
                    incompleteBinding.Description == "Preserve this unfinished mapping", systemIntegration.WorkflowStatus);
                // Removed before the next Continue so that staging can succeed and move to
                // protocol (5) with both equipment drafts clean.
                systemIntegration.EquipmentBindingDrafts.Remove(incompleteBinding);

                systemIntegration.ContinueEquipmentCommand.Execute(null);
                Add(checks, failures, "Equipment Continue stages both editors and opens Protocol directly",
                    systemIntegration.WorkspaceIndex == 5 && !systemIntegration.EquipmentManagementDraftIsDirty &&
                    !systemIntegration.EquipmentBindingDraftIsDirty, systemIntegration.WorkflowStatus);

                systemIntegration.AddProtocolChannelDraftCommand.Execute(null);
                var invalidProtocol = systemIntegration.ProtocolChannelDrafts.Last();
                // A port of "-1" with AutoStart on must block Continue. The draft stays dirty on
                // 5, and the entered value is kept.
                invalidProtocol.AutoStart = true; invalidProtocol.TcpPort = "-1";
                systemIntegration.ContinueProtocolCommand.Execute(null);
                Add(checks, failures, "Protocol Continue retains invalid settings and blocks the review transition",
                    systemIntegration.WorkspaceIndex == 5 && systemIntegration.ProtocolDraftIsDirty && invalidProtocol.TcpPort == "-1", systemIntegration.WorkflowStatus);
                // With a valid port, Continue must open review (7), clear the protocol draft and
                // produce a pending package that passes validation.
                invalidProtocol.TcpPort = "16504";
                systemIntegration.ContinueProtocolCommand.Execute(null);
                Add(checks, failures, "Protocol Continue opens unified review and validates without activation",
                    systemIntegration.WorkspaceIndex == 7 && !systemIntegration.ProtocolDraftIsDirty &&
                    (configurationHost.Packages.PendingPackage?.Validation.Passed ?? false) &&
                    configurationHost.Graph.ActiveSignature == activeBeforePrepare, systemIntegration.WorkflowStatus);

                // Goes back to protocol before renaming, so that PrepareWorkflowSave has a
                // visible, unsaved protocol draft to capture. It must do so without changing the
                // workspace index.
                systemIntegration.OpenProtocolConfigurationWorkspaceCommand.Execute(null);
                var protocolToSave = systemIntegration.ProtocolChannelDrafts.Last();
                protocolToSave.DisplayName = "Saved from Protocol";
                var editorSaveStarted = systemIntegration.PrepareWorkflowSave();
                Add(checks, failures, "Shared Save preparation captures the visible protocol draft without navigating or activating",
                    editorSaveStarted && systemIntegration.WorkspaceIndex == 5 && !systemIntegration.ProtocolDraftIsDirty &&
                    configurationHost.Packages.PendingPackage!.Protocol.Channels.Any(c => c.DisplayName == "Saved from Protocol") &&
                    configurationHost.Graph.ActiveSignature == activeBeforePrepare, systemIntegration.WorkflowStatus);

                // Each screenshot is rendered under work with the index of the workspace it shows.
                // The unit system is switched to Imperial before the two design renders, one in
                // the dark theme and one in the light theme.
                RenderConfigurationWorkspaceScreenshot(systemIntegration, Path.Combine(work, "workflow-protocol.png"), 5, useDarkTheme: true);
                RenderConfigurationWorkspaceScreenshot(systemIntegration, Path.Combine(work, "workflow-equipment.png"), 6, useDarkTheme: true);
                RenderConfigurationWorkspaceScreenshot(systemIntegration, Path.Combine(work, "workflow-review.png"), 7, useDarkTheme: true);
                systemIntegration.SelectedUnitSystem = SystemPointDisplayUnitSystem.Imperial;
                RenderConfigurationWorkspaceScreenshot(systemIntegration, Path.Combine(work, "workflow-design-dark.png"), 8, useDarkTheme: true);
                RenderConfigurationWorkspaceScreenshot(systemIntegration, Path.Combine(work, "workflow-design-light.png"), 8, useDarkTheme: false);

                // The staged design's fingerprint is the reference. A test plan that claims 9999
                // kW capacity is then supplied, and the capture must keep the fingerprint and
                // restore the test with the original plan capacity.
                var reviewedFingerprint = configurationPackage.SystemDesign!.Fingerprint;
                var wrongTestDesign = ProjectSystemDesignService.Copy(plan);
                wrongTestDesign.Design.FullLoadCapacityKw = 9999;
                configurationHost.Packages.PlantTestPlanProvider = () => wrongTestDesign;
                var savedShared = configurationHost.Packages.CaptureCurrent("Scenario ownership", "");
                Add(checks, failures, "Saving a test cannot overwrite the Configurator design", savedShared.SystemDesign!.Fingerprint == reviewedFingerprint &&
                    ProjectSystemDesignService.RestoreTest(savedShared).Design.FullLoadCapacityKw == plan.Design.FullLoadCapacityKw,
                    "Stale or imported test design is ignored during combined project save.");

                var savedWorkflowPath = Path.Combine(work, "WorkflowProject.quavodor");
                // Thanks to the && short-circuit, the file is written only when save preparation
                // succeeded. The combined result is asserted only in the reopen check below.
                var combinedSaveCompleted = systemIntegration.PrepareWorkflowSave() && designWorkspace.SavePortableProjectToPath(savedWorkflowPath);

                // Opening the design step a second time after editing TotalElectrical to 999 must
                // keep the edit rather than reload the configurator.
                systemIntegration.OpenDesignWorkspaceCommand.Execute(null);
                designWorkspace.SystemDesignEditor.TotalElectrical = 999;
                systemIntegration.OpenDesignWorkspaceCommand.Execute(null);
                Add(checks, failures, "Revisiting the Design step preserves its open unsaved edits", designWorkspace.SystemDesignEditor.TotalElectrical == 999, "Step navigation does not reload the open Configurator.");

                // An unsaved rename is made, and then the file saved above is opened.
                // TotalElectrical must return to 450, the saved channel name must be back, and all
                // drafts must be clean, so the unsaved edits from this and the previous step are
                // dropped.
                systemIntegration.ProtocolChannelDrafts.Last().DisplayName = "Discard when another project opens";
                var combinedProjectOpenStarted = designWorkspace.OpenPortableProjectFromPath(savedWorkflowPath);
                Add(checks, failures, "Opening a project refreshes all workflow editors including the visible design basis",
                    combinedSaveCompleted && combinedProjectOpenStarted && designWorkspace.SystemDesignEditor.TotalElectrical == 450 &&
                    systemIntegration.ProtocolChannelDrafts.Any(c => c.DisplayName == "Saved from Protocol") &&
                    !systemIntegration.ProtocolDraftIsDirty && !systemIntegration.EquipmentBindingDraftIsDirty &&
                    configurationHost.Graph.ActiveSignature == activeBeforePrepare, designWorkspace.PortableProjectStatus);

                // Presentation checks reuse the workflow state as it stands after the reopen.
                ValidateEditorPresentation(systemIntegration, localization, checks, failures, work);
            }

            // A copy of the loaded package gets an empty table object and a hash that cannot match
            // it. Saving it over the moved file must fail with InvalidPortableBehavior, and the
            // file at that path must still load afterwards.
            var corrupt = ProjectSystemDesignService.Copy(load.Package)!;
            corrupt.EquipmentEnvironment!.BehaviorAssets![0].TableJson = "{}";
            corrupt.EquipmentEnvironment.BehaviorAssets[0].TableSha256 = "invalid";
            var corruptSave = opened.Packages.Save(movedPath, corrupt);
            Add(checks, failures, "Corrupt embedded behavior cannot overwrite a valid portable project", !corruptSave.Succeeded &&
                corruptSave.Diagnostics.Any(d => d.Code == "InvalidPortableBehavior") && opened.Packages.Load(movedPath).Succeeded, corruptSave.Message);
        }
        finally { ProjectPortableEnvironment.Restore(originalEquipmentEnvironment, seed.Simulation); }
    }
}
