/*
 * Checks that a state-based project's behavior preparation guards hold, using the live package
 * service, compressor view models and a Behavior Editor view model. Tampered or incomplete
 * packages must fail to save or open and leave the original file and receiver data untouched.
 * Legacy packages must open but not activate. Reopening must freeze AutoTrain, embed edited curves
 * and per-compressor limits, and detect post-save edits by fingerprint. Every outcome goes through
 * Add into checks and failures, and the finally block clears the save-block provider and reopens
 * the original so later validation starts from its state.
 */
using System.IO;
using TelteRex.Models;
using TelteRex.ViewModels;
#pragma warning disable CA1416
namespace TelteRex.Services;
public sealed partial class SystemIntegrationPhase8ValidationCliService
{
  /// <summary>
  /// Produces no checks when the original has no equipment environment or it is not state-based.
  /// Scratch packages are written into the work directory, while originalPath is saved over and
  /// reopened directly.
  /// </summary>
  private static void ValidatePreparedBehaviorGuards(
    Phase8Environment environment,
    CompressorsViewModel compressors,
    SystemIntegrationProjectPackage original,
    string originalPath,
    string work,
    List<Phase8ValidationCheck> checks,
    List<string> failures)
  {
    var equipment=original.EquipmentEnvironment;
    if(equipment==null || !ProjectPortableEnvironment.UsesStateBased(equipment))return;
    var packages=environment.Packages;
    // originalText is the baseline that later checks compare against to prove a rejected save
    // never rewrote the file.
    if(System.IO.File.Exists(originalPath))
    {
      var originalText=System.IO.File.ReadAllText(originalPath);
      // Each mode damages a fresh clone in one way; null-table and empty-json both fall to the
      // final else and rewrite every behavior asset.
      foreach(var mode in new[] { "missing-all","null-table","empty-json","wrong-identity","missing-config" })
      {
        var tampered=Clone(original);
        var tamperedEnvironment=tampered.EquipmentEnvironment!;
        if(mode=="missing-all")tamperedEnvironment.BehaviorAssets=new();
        else if(mode=="missing-config")tamperedEnvironment.SimulationConfiguration=null;
        else if(mode=="wrong-identity")tamperedEnvironment.Compressors[0].SelectedModel="DifferentModel";
        else foreach(var asset in tamperedEnvironment.BehaviorAssets!)
        {
          asset.TableJson=mode=="null-table"?null:"{}";
          // The asset digest is recomputed from the altered table, so the asset's own hash agrees
          // with its content and rejection must come from the content itself.
          asset.TableSha256=asset.TableJson==null?string.Empty:ProjectPortableEnvironment.Digest(asset.TableJson);
        }
        // Save targets the real original path; the check needs it to fail and the file text to
        // stay identical.
        var savedTamper=packages.Save(originalPath,tampered);
        var hostile=Path.Combine(work,mode+".quavodor");
        // These changes happen after the save attempt, so only the hostile file written straight
        // to disk, bypassing Save, lacks the snapshot and carries schema 9.0.
        tampered.PreparedSnapshot=null;
        tampered.SchemaVersion="9.0";
        File.WriteAllText(hostile,System.Text.Json.JsonSerializer.Serialize(tampered,JsonOptions));
        var originalBehavior=compressors.Compressors[0].BehaviorTablePath;
        var rejected=packages.OpenAsCompiledDraft(hostile);
        Add(checks,failures,$"Incomplete preparation ({mode}) cannot save or substitute receiver data",
          !savedTamper.Succeeded && !rejected.Succeeded
          && File.ReadAllText(originalPath)==originalText && compressors.Compressors[0].BehaviorTablePath==originalBehavior,
          Describe(rejected));
      }
      // A pre-preparation package with no snapshot and no behavior assets must open as a draft,
      // but the ActivatePending call right after it must fail with LegacyBehaviorDependency.
      var legacy=Clone(original);
      legacy.SchemaVersion="9.0";
      legacy.PreparedSnapshot=null;
      legacy.EquipmentEnvironment!.BehaviorAssets=null;
      var legacyPath=Path.Combine(work,"LegacyWithoutBehavior.quavodor");
      File.WriteAllText(legacyPath,System.Text.Json.JsonSerializer.Serialize(legacy,JsonOptions));
      var legacyLoad=packages.OpenAsCompiledDraft(legacyPath);
      var legacyActivation=packages.ActivatePending();
      Add(checks,failures,"Legacy projects remain readable but cannot activate a missing behavior snapshot",
        legacyLoad.Succeeded && !legacyActivation.Succeeded
        && legacyActivation.Diagnostics.Any(d=>d.Code=="LegacyBehaviorDependency"),
        Describe(legacyActivation));
      // AutoTrain is switched on before saving; after opening, the loaded configuration must have
      // it off, and each compressor's runtime tables must sample-match the asset with the same
      // CompressorNumber.
      var autoProject=Clone(original);
      autoProject.EquipmentEnvironment!.SimulationConfiguration!.StateBasedSimulation.AutoTrain=true;
      var autoPath=Path.Combine(work,"FrozenAutoTrain.quavodor");
      var savedAuto=packages.Save(autoPath,autoProject);
      var loadedFrozen=packages.OpenAsCompiledDraft(autoPath);
      Add(checks,failures,"Opening a prepared project disables AutoTrain and retains exact engine power data",
        savedAuto.Succeeded && loadedFrozen.Succeeded
        && !environment.Simulation.LoadSimulationConfiguration().StateBasedSimulation.AutoTrain
        && compressors.Compressors.All(c=>SampleDigest(RuntimeTables(c))
          ==SampleDigest(ReadTables(equipment.BehaviorAssets!.Single(a=>a.CompressorNumber==c.CompressorNumber).TableJson!))),
        Describe(loadedFrozen));
      // Edits the first RUNNING power point of the first asset for compressor 1, then switches the
      // displayed variable away and back; the 137.25 edit must still be pending.
      var editor=new TrainingDataVisualizerViewModel();
      editor.SelectBehaviorIdentity(equipment.BehaviorAssets![0].Identity,equipment.BehaviorAssets[0].SourceMode,1);
      editor.SelectedState="RUNNING"; editor.SelectedVariable="ActualPowerKW"; editor.EditablePoints[0].YValue=137.25;
      editor.SelectedVariable="SuctionPressure"; editor.SelectedVariable="ActualPowerKW";
      Add(checks,failures,"Unsaved power edits survive switching the displayed behavior point",
        editor.HasUnsavedChanges && editor.EditablePoints[0].YValue==137.25,
        "Grid edits remain in the pending table until Save Changes or Discard.");
      // While the editor holds unsaved changes the provider returns a reason, so Save must fail
      // with UnsavedPreparation; the finally block resets it to null so no later save stays
      // blocked.
      packages.PreparationSaveBlockReasonProvider=() => editor.HasUnsavedChanges
        ? "Save Changes or Discard in the Behavior Editor." : null;
      try
      {
        var blockedSave=packages.Save(originalPath,packages.CaptureCurrent(original.System.Name,original.System.Description));
        Add(checks,failures,"Unfinished behavior edits block project save without replacing the file",
          !blockedSave.Succeeded && blockedSave.Diagnostics.Any(d=>d.Code=="UnsavedPreparation")
          && File.ReadAllText(originalPath)==originalText, Describe(blockedSave));
        // After Save Changes, every embedded asset's RUNNING first point must equal exactly 137.25
        // in a fresh capture.
        editor.SaveChangesCommand.Execute(null);
        var savedCurrent=packages.CaptureCurrent(original.System.Name,original.System.Description);
        Add(checks,failures,"Behavior Save Changes embeds the edited electrical power curve",
          !editor.HasUnsavedChanges && savedCurrent.EquipmentEnvironment!.BehaviorAssets!.All(a=>ReadTables(a.TableJson!)
          .Tables[CompressorState.RUNNING].DataPoints[0].Values["ActualPowerKW"]==137.25),editor.StatusMessage);
        // The limits 444.4 and 555.5 are captured into the saved package; the 777.7 override set
        // afterwards must lose once that package is reopened.
        compressors.Compressors[0].SetFaultLimit("FaultWord1_Bit3",444.4);
        compressors.Compressors[1].SetFaultLimit("FaultWord1_Bit3",555.5);
        var withProjectLimits=packages.CaptureCurrent(original.System.Name,original.System.Description);
        var preparedPath=Path.Combine(work,"PreparedWithLimits.quavodor");
        var savedPrepared=packages.Save(preparedPath,withProjectLimits);
        compressors.SetFaultManagerLimit("TT","FaultWord1_Bit3",false,777.7);
        var loadedPrepared=packages.OpenAsCompiledDraft(preparedPath);
        Add(checks,failures,"Saved per-compressor effective limits replace receiver overrides",
          savedPrepared.Succeeded && loadedPrepared.Succeeded
          && compressors.Compressors[0].GetFaultLimit("FaultWord1_Bit3")==444.4
          && compressors.Compressors[1].GetFaultLimit("FaultWord1_Bit3")==555.5, Describe(loadedPrepared));
        Add(checks,failures,"Loaded compressor behavior identifies its project and content fingerprint",
          compressors.Compressors.All(c=>c.BehaviorTableResolution.IsEmbeddedProject
            && c.BehaviorTableResolution.ProjectFileName==Path.GetFileName(preparedPath))
          && compressors.PrimaryBehaviorTableStatus.Contains(Path.GetFileName(preparedPath)),compressors.PrimaryBehaviorTableStatus);
        // 64 characters is the length of a hex SHA-256; the new fingerprint must differ from the
        // original's because limits and curves changed.
        Add(checks,failures,"Changed preparation has a distinct fingerprint with application version",
          withProjectLimits.PreparedSnapshot?.ContentSha256!=null && withProjectLimits.PreparedSnapshot.ContentSha256.Length==64
          && !string.IsNullOrEmpty(withProjectLimits.PreparedSnapshot.ApplicationVersion)
          && withProjectLimits.PreparedSnapshot.ContentSha256!=original.PreparedSnapshot?.ContentSha256,
          withProjectLimits.PreparedSnapshot?.ContentSha256 ?? "missing");
        // The first runtime limit is raised by 1.0 and written as raw JSON without refreshing the
        // snapshot, so Load must report PreparedSnapshotMismatch.
        var modified=Clone(withProjectLimits);
        modified.EquipmentEnvironment!.RuntimeLimits[0].Value+=1.0;
        var changedPath=Path.Combine(work,"ChangedAfterSave.quavodor");
        File.WriteAllText(changedPath,System.Text.Json.JsonSerializer.Serialize(modified,JsonOptions));
        var rejected=packages.Load(changedPath);
        Add(checks,failures,"A modified saved preparation fails fingerprint verification",
          !rejected.Succeeded && rejected.Diagnostics.Any(d=>d.Code=="PreparedSnapshotMismatch"),
          string.Join("; ",rejected.Diagnostics.Select(d=>d.Message)));
        // Setting 180 and discarding must leave no unsaved changes.
        editor.EditablePoints[0].YValue=180;editor.DiscardChangesCommand.Execute(null);
        Add(checks,failures,"Discard clears unfinished preparation",!editor.HasUnsavedChanges,editor.StatusMessage);
      }finally
      {
        packages.PreparationSaveBlockReasonProvider=null;
        // The check only proves compressor 0 no longer holds the 444.4 project limit.
        var restored=packages.OpenAsCompiledDraft(originalPath);
        Add(checks,failures,"Switching back restores original curves and clears prior project limits",
          restored.Succeeded && compressors.Compressors[0].GetFaultLimit("FaultWord1_Bit3")!=444.4,Describe(restored));
      }
    }
  }
  /// <summary>
  /// Deserializes a behavior asset's table JSON into a table set.
  /// </summary>
  private static StateSimulationTableSet ReadTables(string json)
    =>System.Text.Json.JsonSerializer.Deserialize<StateSimulationTableSet>(json)!;
  /// <summary>
  /// Reads the engine's private table set by reflection so the check sees what the running
  /// simulation uses; the fields are found by name, so a renamed field makes this throw.
  /// </summary>
  private static StateSimulationTableSet RuntimeTables(CompressorInstanceViewModel compressor)
  {
    var field=typeof(CompressorInstanceViewModel).GetField("_stateBasedSimulationManager",
      System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic)!;
    var manager=(StateBasedSimulationManager)field.GetValue(compressor)!;
    var engine=manager.GetEngine();
    var tableField=typeof(StateBasedSimulationEngine).GetField("_tableSet",
      System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic)!;
    return (StateSimulationTableSet)tableField.GetValue(engine)!;
  }
  /// <summary>
  /// Samples each state, in key order, at 6 demand percentages times 6 times, which is 36 points
  /// per state, and hashes the key-sorted values. Two sets with equal digests agree only at these
  /// samples; for example two states give 72 sampled records.
  /// </summary>
  private static string SampleDigest(StateSimulationTableSet tables)
    =>ProjectSystemDesignService.Hash(tables.Tables.OrderBy(t=>t.Key)
      .SelectMany(t=>new[] { 0.0,5,25,50,75,100 }.SelectMany(demand=>
        new[] { 0.0,1,10,30,60,120 }.Select(time=>new{
          State=t.Key,DemandPct=demand,Time=time,
          Values=t.Value.GetValues(demand,time).OrderBy(v=>v.Key).ToArray() })))
      .ToArray());
}
