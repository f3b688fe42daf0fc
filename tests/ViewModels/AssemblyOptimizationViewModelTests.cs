/*
 * Checks the gates an assembly optimization study passes through, using a view model whose
 * delegate returns false. Verifying without a calibration run, and screening, each set their own
 * status text. A run folder whose evidence manifest lists only a result file is refused: no run is
 * added and no calibration is chosen.
 */
using TelteRex.ViewModels;

namespace Tests.ViewModels;

public class AssemblyOptimizationViewModelTests
{
    [Fact]
    public async Task A_study_needs_tuning_access_a_calibration_run_and_evidence_with_replay_history()
    {
        var viewModel = new AssemblyOptimizationViewModel(() => false);

        await viewModel.VerifyCommand.ExecuteAsync(null);
        Assert.Equal("Choose a calibration run.", viewModel.Status);
        await viewModel.ScreenCommand.ExecuteAsync(null);
        Assert.StartsWith("Engineering tuning and preparation authoring access are required", viewModel.Status);
        Assert.False(viewModel.CanStudy);

        // A run folder whose manifest lists only observation artifacts cannot be replayed.
        var run = Directory.CreateTempSubdirectory().FullName;
        // The manifest names only result.json, which counts as observation evidence and carries no
        // replay history.
        File.WriteAllText(Path.Combine(run, "assembly-evidence-manifest.json"), """{"Files":[{"Name":"result.json","Bytes":2,"Sha256":""}]}""");
        await viewModel.AddEvidenceDirectoryAsync(run);

        Assert.Empty(viewModel.Runs);
        Assert.Null(viewModel.Calibration);
        Assert.Equal("Evidence could not be added: This run has observation evidence only. Record a new assembly test to capture replay history.", viewModel.Status);
    }
}
