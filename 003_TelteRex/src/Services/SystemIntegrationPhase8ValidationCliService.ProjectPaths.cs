/*
 * Exercises how the application picks and follows project, Documents and evidence folders, inside
 * a scratch tree under the work directory. Each outcome goes through Add into the shared checks
 * and failures lists rather than throwing. The first part builds ProjectWorkspacePaths directly
 * against fake install, Documents and project folders. The second part builds a full
 * Phase8Environment and drives package save and open, plan export, the tuning job service and a
 * short runner start and stop through the same workspace paths object. Working-directory changes
 * are always undone in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using TelteRex.Models;
using TelteRex.ViewModels;

namespace TelteRex.Services
{
    public sealed partial class SystemIntegrationPhase8ValidationCliService
    {
        /// <summary>
        /// Runs the checks in sequence, and later checks rely on state left by earlier ones: the
        /// project chosen with UseProject and the settings object that remembers the last
        /// directory. Everything is created under work/ProjectPaths, so work must be writable.
        /// </summary>
        static void ValidateProjectPaths(List<Phase8ValidationCheck> checks, List<string> failures, string work)
        {
            // Expected prefix of run evidence folders. The trailing separator stops StartsWith
            // from matching a sibling folder whose name merely begins the same way; for
            // root/Portable A/Plant.quavodor it gives root/Portable A/Reports/PlantTests plus a
            // separator.
            static string EvidenceRootFor(string path) =>
                Path.Combine(Path.GetDirectoryName(path), "Reports", "PlantTests") + Path.DirectorySeparatorChar;

            string root = Path.Combine(work, "ProjectPaths");
            string installed = Path.Combine(root, "InstalledApp");
            string documents = Path.Combine(root, "Documents");
            // Imitates a developer build output folder saved as the last directory, so the next
            // check can show that an installed copy ignores it.
            string legacyConfiguration = Path.Combine(root, "Developer", "bin", "Debug", "net8.0-windows", "Configuration");
            Directory.CreateDirectory(legacyConfiguration);
            MemorySettingsService settings = new MemorySettingsService { LastSystemIntegrationDirectory = legacyConfiguration };
            ProjectWorkspacePaths paths = new ProjectWorkspacePaths(settings, installed, documents, null);
            string installedProjects = Path.Combine(installed, "Configuration", "Projects");
            // Passes only when the project folder is installed/Configuration/Projects and that
            // folder already exists right after construction.
            Add(checks, failures, "Installed project dialogs ignore legacy Debug Configuration preference", paths.ProjectDirectory == installedProjects && Directory.Exists(installedProjects), paths.ProjectDirectory);

            string readOnlyApp = Path.Combine(root, "ReadOnlyApp");
            Directory.CreateDirectory(readOnlyApp);
            // A plain file named Configuration sits where the application's Configuration folder
            // would go, so that folder cannot be created.
            File.WriteAllText(Path.Combine(readOnlyApp, "Configuration"), "Blocked configuration path");
            ProjectWorkspacePaths fallback = new ProjectWorkspacePaths(null, readOnlyApp, documents, null);
            Add(checks, failures, "Unavailable application Configuration falls back to writable Documents", fallback.ProjectDirectory == documents && Directory.Exists(documents), fallback.ProjectDirectory);

            string firstProject = Path.Combine(root, "Portable A", "Plant.quavodor");
            string movedProject = Path.Combine(root, "Portable B", "Moved.quavodor");
            Directory.CreateDirectory(Path.GetDirectoryName(firstProject));
            Directory.CreateDirectory(Path.GetDirectoryName(movedProject));
            // Choosing a project and then importing a test plan from an unrelated folder must
            // leave the project folder as it was. The suggested plan name comes from the project
            // file, so Plant.quavodor gives Plant.modbustest.
            paths.UseProject(firstProject);
            paths.UseTestPlan(Path.Combine(root, "Imported tests", "Load.modbustest"));
            Add(checks, failures, "An imported test does not redirect the System project folder", paths.ProjectDirectory == Path.GetDirectoryName(firstProject) && paths.SuggestedTestPlanName == "Plant.modbustest", paths.ProjectDirectory);
            // A fresh instance with the same settings and install folder should restore the folder
            // saved by UseProject.
            Add(checks, failures, "The same installed copy restores its last project directory", new ProjectWorkspacePaths(settings, installed, documents, null).ProjectDirectory == Path.GetDirectoryName(firstProject), settings.LastSystemIntegrationApplicationDirectory);
            // The same settings seen from a different application folder must not yield that saved
            // folder.
            Add(checks, failures, "Another application copy does not inherit a saved dialog location", new ProjectWorkspacePaths(settings, Path.Combine(root, "OtherApp"), documents, null).ProjectDirectory != Path.GetDirectoryName(firstProject), "Installation-scoped saved folder");

            string originalDirectory = Environment.CurrentDirectory;
            string shortcutDirectory = Path.Combine(root, "ShortcutWorkingDirectory");
            Directory.CreateDirectory(shortcutDirectory);
            // A file named Reports in the working directory blocks any relative Reports folder
            // there, so evidence only succeeds if it is rooted at the project.
            File.WriteAllText(Path.Combine(shortcutDirectory, "Reports"), "Reports cannot be created here");
            try
            {
                Environment.CurrentDirectory = shortcutDirectory;
                // Visits the first project, then the moved one, then the first again, so each
                // switch must re-point the evidence root. Each writer's folder must lie under that
                // project's folder and contain plan.modbustest.
                foreach (string project in new[] { firstProject, movedProject, firstProject })
                {
                    paths.UseProject(project);
                    using PlantTestEvidenceWriter writer = new PlantTestEvidenceWriter(PlantTestPlanService.CreateDefaultPlan(), Guid.NewGuid().ToString("N"), paths.PrepareEvidenceRoot(), null);
                    Add(
                        checks,
                        failures,
                        "Run evidence follows the selected project across folder switches",
                        writer.EvidenceDirectory.StartsWith(Path.GetDirectoryName(project) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                            && File.Exists(Path.Combine(writer.EvidenceDirectory, "plan.modbustest")),
                        writer.EvidenceDirectory);
                }
            }
            finally
            {
                // Restores the working directory even when a writer or check throws.
                Environment.CurrentDirectory = originalDirectory;
            }

            string readOnlyProject = Path.Combine(root, "ReadOnlyProject", "Plant.quavodor");
            Directory.CreateDirectory(Path.GetDirectoryName(readOnlyProject));
            // Blocks the project's Reports folder with a file so PrepareEvidenceRoot cannot create
            // its folders.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(readOnlyProject), "Reports"), "Blocked reports path");
            paths.UseProject(readOnlyProject);
            bool actionable = false;
            try
            {
                paths.PrepareEvidenceRoot();
            }
            catch (IOException ex)
            {
                // Only an IOException mentioning Save project counts. No exception at all leaves
                // actionable false, and any other exception type escapes this method.
                actionable = ex.Message.Contains("Save project", StringComparison.Ordinal);
            }
            Add(checks, failures, "Unwritable project evidence gives an actionable Save project error", actionable, paths.EvidenceRoot);

            using Phase8Environment environment = CreateEnvironment(null, false);
            SystemIntegrationProjectPackageService packages = environment.Packages;
            // Compile and activation results are not checked here; they feed the runner start
            // check further down.
            VisualGraphCompileResult compiled = environment.Graph.CompileDraft();
            bool activated = environment.Graph.ActivateCompiled(out _);
            PlantTestPlan plan = PlantTestPlanService.CreateDefaultPlan();
            plan.RequiredIntegrationProjectId = environment.Graph.ProjectId;
            // Ties the plan to this environment's project id and applies the active topology
            // before it is captured into the package.
            PlantTestSystemDesign.Apply(plan, environment.Topology.Active, true);
            PlantTestPlanService planService = new PlantTestPlanService(environment.Registry, environment.PointConfigFunctions, environment.Topology);
            SystemIntegrationProjectPackage package = packages.CaptureCurrent("Portable path validation", "Folder regression", environment.Graph.ProjectId);
            ProjectSystemDesignService.CaptureTest(package, plan, true);
            ProjectPackageOperationResult saved = packages.SavePending(firstProject, package);
            // Saves the package to the first project file and reopens it as a compiled draft; both
            // must succeed and leave the workspace on that file's folder.
            ProjectPackageOperationResult opened = packages.OpenAsCompiledDraft(firstProject);
            Add(checks, failures, "Successful System project save and open select their actual folder", saved.Succeeded && opened.Succeeded && packages.WorkspacePaths.ProjectDirectory == Path.GetDirectoryName(firstProject), $"save={saved.Succeeded}; open={opened.Succeeded}; folder={packages.WorkspacePaths.ProjectDirectory}");
            string previousPath = packages.WorkspacePaths.ProjectPath;
            // Opening a nonexistent file must fail without replacing the current project path.
            ProjectPackageOperationResult missing = packages.OpenAsCompiledDraft(Path.Combine(root, "Missing.quavodor"));
            Add(checks, failures, "Failed project open retains the previous workspace", !missing.Succeeded && packages.WorkspacePaths.ProjectPath == previousPath, packages.WorkspacePaths.ProjectPath);
            ProjectPackageOperationResult reactivated = packages.ActivatePending();
            // The failed open must not leave the fixture unable to activate its saved System
            // again.
            Add(checks, failures, "Path regression fixture reactivates its isolated saved System", reactivated.Succeeded, reactivated.Message);

            using IoModbusServerService io = new IoModbusServerService(environment.Runtime);
            using CompressorsModbusServerService compressors = new CompressorsModbusServerService(environment.Runtime);
            SystemIntegrationSupervisoryService supervisory = new SystemIntegrationSupervisoryService(environment.Registry, environment.Runtime, environment.Graph, environment.Water, io, compressors);
            PlantTestEvidenceSnapshotService snapshots = new PlantTestEvidenceSnapshotService(environment.Graph, environment.Topology, new PlantTestParameterCatalogService(), environment.Registry, environment.SystemSignals, environment.Runtime);
            using PlantTestRunnerService runner = new PlantTestRunnerService(environment.Runtime, environment.Registry, supervisory, environment.Graph, planService, new PlantTestReportService(), environment.Topology, environment.SystemSignals, snapshots, io, compressors, null, null, packages.WorkspacePaths, null, null, null);

            PlantTestWorkspaceViewModel workspace = new PlantTestWorkspaceViewModel(planService, runner, new ValidationLicense(), null, environment.Topology, null);
            // The plan is loaded from the project package, so PlanPath stays at the .quavodor
            // file even after the separate export below.
            workspace.LoadProjectPlan(package, firstProject, true);
            // Exports beside the project file using the suggested name, which is Plant.modbustest
            // for Plant.quavodor.
            string exportedPlan = Path.Combine(Path.GetDirectoryName(firstProject), packages.WorkspacePaths.SuggestedTestPlanName);
            workspace.SavePlanToPath(exportedPlan);
            PlantTestPlan reloaded = planService.Load(exportedPlan);
            // Passes only if the exported file exists, reloads with the same phase count, and
            // PlanPath still points at the project file.
            Add(checks, failures, "Plant Test exports a separate plan beside the complete portable System project", File.Exists(exportedPlan) && reloaded.Phases.Count == plan.Phases.Count && workspace.PlanPath == firstProject, exportedPlan);

            PlantTestTuningJobService tuning = new PlantTestTuningJobService(runner);
            // Analysis jobs are expected in Reports/PlantTestAnalysis beside the project, sharing
            // the runner's evidence root.
            Add(checks, failures, "Analyze Tune uses the same project reports directory", tuning.JobsRoot == Path.Combine(Path.GetDirectoryName(firstProject), "Reports", "PlantTestAnalysis") && tuning.EvidenceRoot == runner.WorkspacePaths.EvidenceRoot, tuning.JobsRoot);
            string activeJob = Path.Combine(tuning.JobsRoot, "active-worker-probe");
            Directory.CreateDirectory(activeJob);
            // Fakes a running job owned by this process so the service treats it as live.
            PlantTestTuningJobFileStore.WriteAtomic(
                Path.Combine(activeJob, "progress.json"),
                new PlantTestTuningJobProgress { State = PlantTestTuningJobState.Running, WorkerProcessId = Environment.ProcessId });
            // Sets a private field by reflection; if the field or method name below no longer
            // matches, the lookup returns null and the call throws.
            typeof(PlantTestTuningJobService)
                .GetField("_startedJobDirectory", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(tuning, activeJob);
            // After switching projects, a lookup for a new job must still find the job started in
            // the old folder.
            packages.WorkspacePaths.UseProject(movedProject);
            object foundJob = typeof(PlantTestTuningJobService)
                .GetMethod("FindActiveJob", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(tuning, new object[] { Path.Combine(tuning.JobsRoot, "new-job") });
            Add(checks, failures, "Changing project folders retains the single tuning worker guard", (string)foundJob == activeJob, activeJob);
            // Switches back so the runner's evidence lands beside the first project.
            packages.WorkspacePaths.UseProject(firstProject);

            try
            {
                Environment.CurrentDirectory = shortcutDirectory;
                // Starts with the blocked Reports file in the working directory; the check also
                // requires the earlier compile and activation to have succeeded.
                bool started = runner.Start(plan, false, out string startMessage);
                Add(
                    checks,
                    failures,
                    "Plant Test starts with an unwritable Reports path in the shortcut working directory",
                    compiled.Succeeded && activated && started && runner.Snapshot.EvidenceDirectory.StartsWith(EvidenceRootFor(firstProject), StringComparison.OrdinalIgnoreCase),
                    startMessage + " " + runner.Snapshot.EvidenceDirectory);
                if (started)
                {
                    // Fifteen cycles with timestamps one second apart, starting from the current
                    // UTC time, give the run data to write before it is stopped.
                    DateTime start = DateTime.UtcNow;
                    for (int cycle = 0; cycle < 15; cycle++)
                    {
                        environment.Runtime.ExecuteCycle(start.AddSeconds(cycle));
                    }
                    runner.Stop("Stopped by operator");
                    // Stopping must leave samples.csv in the evidence folder while the I/O and
                    // compressor servers remain stopped.
                    Add(checks, failures, "Stopped Plant Test persists evidence beside the project without starting communications", File.Exists(Path.Combine(runner.Snapshot.EvidenceDirectory, "samples.csv")) && !io.IsRunning && !compressors.IsRunning, runner.Snapshot.EvidenceDirectory);
                }
            }
            finally
            {
                Environment.CurrentDirectory = originalDirectory;
            }

            packages.ClearPending();
            // After clearing the draft the project path must be the empty string.
            Add(checks, failures, "Clearing the System draft clears its current project path", packages.WorkspacePaths.ProjectPath == string.Empty, "Folder preference remains available for the next project");
        }
    }
}
