/*
 * Runs a phase-11 system-integration validation from the command line when its flag is present,
 * and writes the result as evidence files. Run builds an output path prefix, passes it to
 * Validate, then serializes the result to JSON and renders it as Markdown under that same prefix.
 * The exit code tells a passing validation from a failing one, and both from a run that threw. The
 * injected services are stored once by the constructor and are never reassigned.
 */
namespace TelteRex.Services;

public sealed partial class SystemIntegrationPhase11ValidationCliService
{
    /// <summary>
    /// CanHandle looks for this flag at any position in the arguments, not only the first.
    /// </summary>
    private const string Command="--validate-system-integration-phase11";
    private readonly ReusableIntegrationGraphCompiler _compiler;
    private readonly PlantTestParameterCatalogService _catalog;
    private readonly PlantTestAnalysisService _analysis;
    private readonly PlantTestReplayService _replay;
    private readonly PlantTestTuningStudyService _tuning;
    private readonly SystemPointFoundationService _foundation;
    private readonly PlantTestTuningJobService _tuningJobs;
    private readonly PlantTestTuningWorkerCliService _tuningWorker;
    private readonly PlantTestTuningTrendService _trends;
    private readonly PlantTestResponseEventService _responseEvents;
    private readonly PlantTestControllerEvidenceService _controllerEvidence;
    private readonly PlantTestThermalEvidenceService _thermalEvidence;
    private readonly PlantTestVesselTrendService _vesselTrends;
    private readonly PlantTestTuningProposalImportService _proposalImports;
    private readonly PlantLoadTimelineDraftService _loadTimelineDrafts;

    public SystemIntegrationPhase11ValidationCliService(
        ReusableIntegrationGraphCompiler compiler,
        PlantTestParameterCatalogService catalog,
        PlantTestAnalysisService analysis,
        PlantTestReplayService replay,
        PlantTestTuningStudyService tuning,
        SystemPointFoundationService foundation,
        PlantTestTuningJobService tuningJobs,
        PlantTestTuningWorkerCliService tuningWorker,
        PlantTestTuningTrendService trends,
        PlantTestResponseEventService responseEvents,
        PlantTestControllerEvidenceService controllerEvidence,
        PlantTestThermalEvidenceService thermalEvidence,
        PlantTestVesselTrendService vesselTrends,
        PlantTestTuningProposalImportService proposalImports,
        PlantLoadTimelineDraftService loadTimelineDrafts)
    {
        _compiler=compiler;_catalog=catalog;_analysis=analysis;_replay=replay;
        _tuning=tuning;_foundation=foundation;_tuningJobs=tuningJobs;
        _tuningWorker=tuningWorker;_trends=trends;_responseEvents=responseEvents;_controllerEvidence=controllerEvidence;_thermalEvidence=thermalEvidence;_vesselTrends=vesselTrends;_proposalImports=proposalImports;_loadTimelineDrafts=loadTimelineDrafts;
    }

    /// <summary>
    /// The match is exact and case-sensitive, because Array.IndexOf returns -1 when no element
    /// equals the flag.
    /// </summary>
    public bool CanHandle(string[] args)=>System.Array.IndexOf(args,Command)>=0;

    public int Run(string[] args)
    {
        // The default is relative and stamped with the local time, so each run gets a new file
        // stem unless --output-prefix is supplied.
        var output=GetOptionValue(args,"--output-prefix")??System.IO.Path.Combine("Reports","SystemIntegration","Phase11","PlantTestAnalysisValidation_"+System.DateTime.Now.ToString("yyyyMMdd_HHmmss"));
        // The prefix is a file stem, not a directory: the .json, .md and .failure.txt extensions
        // are appended to it.
        var prefix=System.IO.Path.GetFullPath(output);
        try
        {
            // The parent folder must exist before any of the three files can be written.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(prefix)!);
            var result=Validate(prefix);
            // JSON is written before Markdown, so if rendering throws, the JSON file still exists
            // alongside the failure file.
            System.IO.File.WriteAllText(prefix+".json",System.Text.Json.JsonSerializer.Serialize(result,JsonOptions),System.Text.Encoding.UTF8);
            System.IO.File.WriteAllText(prefix+".md",Markdown(result),System.Text.Encoding.UTF8);
            System.Console.WriteLine("System Integration Phase 11 validation: "+(result.Passed?"PASS":"FAIL"));
            System.Console.WriteLine("Evidence: "+prefix+".md");
            // Returns 0 for pass and 1 for fail.
            return result.Passed?0:1;
        }
        catch(System.Exception ex)
        {
            // Exit code 2 marks an exception rather than a failed validation, and the full
            // exception text goes to a sibling file.
            System.IO.File.WriteAllText(prefix+".failure.txt",ex.ToString(),System.Text.Encoding.UTF8);
            System.Console.WriteLine(ex);
            return 2;
        }
    }
}
