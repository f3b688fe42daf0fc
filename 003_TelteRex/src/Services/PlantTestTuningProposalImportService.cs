/*
 * Checks a tuning proposal against a folder of hashed calibration evidence and, if every check
 * passes, builds a draft copy of the evidence graph with the proposed numeric values applied.
 * PreviewFromFile loads the proposal JSON and passes it to Preview. Preview checks the proposal's
 * own flags and verifies the SHA-256 hashes of the graph and catalog files listed in the evidence
 * manifest. It then recompiles the source graph to confirm its signature, applies each change to a
 * clone, and compiles the clone. Most failures come back as a preview carrying Status and
 * Diagnostics rather than as thrown exceptions, and nothing is written to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelteRex.Models;

namespace TelteRex.Services;

/// <summary>
/// Revalidates a draft-only proposal against its hashed source evidence.
/// The service never writes files and never activates its value changes in runtime behavior.
/// </summary>
public sealed class PlantTestTuningProposalImportService
{
    private readonly ReusableIntegrationGraphCompiler _compiler;
    /// <summary>
    /// Shared by the proposal load, every evidence read and the clone round trip: property names
    /// match case-insensitively and enums are read and written as names; indentation only affects
    /// the serialization inside Clone.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() 
    { 
        PropertyNameCaseInsensitive = true, 
        WriteIndented = true, 
        Converters = { new JsonStringEnumConverter() } 
    };

    public PlantTestTuningProposalImportService(ReusableIntegrationGraphCompiler compiler)
    {
        _compiler = compiler ?? throw new ArgumentNullException(nameof(compiler));
    }

    public PlantTestTuningDraftImportPreview PreviewFromFile(string proposalPath, string evidenceDirectory)
    {
        string fullProposalPath = Path.GetFullPath(proposalPath);
        // A missing proposal file is reported as a failed preview; it does not throw.
        if (!File.Exists(fullProposalPath)) return Failed(evidenceDirectory, "Proposal file '" + fullProposalPath + "' does not exist.", fullProposalPath);

        try
        {
            // A JSON literal null deserializes to null and is turned into an exception here, so
            // that it is reported through Failed like any parse or read error.
            PlantTestTuningProposal proposal = JsonSerializer.Deserialize<PlantTestTuningProposal>(File.ReadAllText(fullProposalPath), JsonOptions) ?? throw new InvalidDataException("Proposal JSON is empty or invalid.");
            return Preview(proposal, evidenceDirectory, fullProposalPath);
        }
        catch (Exception ex) { return Failed(evidenceDirectory, ex.Message, fullProposalPath); }
    }

    public PlantTestTuningDraftImportPreview Preview(PlantTestTuningProposal proposal, string evidenceDirectory, string proposalPath = "")
    {
        ArgumentNullException.ThrowIfNull(proposal);
        string evidencePath = Path.GetFullPath(evidenceDirectory);
        // The preview is given the proposal's identity before any validation runs, so failed
        // previews still report which proposal and source signature were rejected.
        var preview = new PlantTestTuningDraftImportPreview { EvidenceDirectory = evidencePath, ProposalPath = proposalPath, ProposalId = proposal.ProposalId, SourceSignature = proposal.SourceIntegrationPlanSignature };
        try
        {
            // The order matters: both artifacts are hashed before either is parsed, so the graph
            // and catalog used below are the files whose hashes the manifest records.
            ValidateProposalBoundary(proposal);
            PlantTestEvidenceManifest manifest = Read<PlantTestEvidenceManifest>(evidencePath, "evidence-manifest.json");
            VerifyArtifact(evidencePath, manifest, "active-graph.json");
            VerifyArtifact(evidencePath, manifest, "parameter-catalog.json");
            if (!string.Equals(manifest.RunId, proposal.CalibrationRunId, StringComparison.Ordinal)) throw new InvalidDataException($"Proposal calibration run '{proposal.CalibrationRunId}' does not match evidence run '{manifest.RunId}'.");
            if (!string.Equals(manifest.IntegrationPlanSignature, proposal.SourceIntegrationPlanSignature, StringComparison.Ordinal)) throw new InvalidDataException("Proposal source signature does not match the calibration evidence manifest.");

            VisualIntegrationGraphDocument graph = Read<VisualIntegrationGraphDocument>(evidencePath, "active-graph.json");
            var cataloged = Read<List<PlantTestTuningParameterDescriptor>>(evidencePath, "parameter-catalog.json");
            // Recompiling the hashed graph and comparing its signature to the proposal ties the
            // proposal to this exact evidence, not only to what the manifest claims.
            ReusableGraphCompileResult sourceCompile = _compiler.Compile(graph);
            if (!sourceCompile.Succeeded || sourceCompile.Plan is null) throw new InvalidDataException("The hashed source graph no longer compiles: " + string.Join("; ", sourceCompile.Diagnostics.Select(item => item.Message)));
            if (!string.Equals(sourceCompile.Plan.Signature, proposal.SourceIntegrationPlanSignature, StringComparison.Ordinal)) throw new InvalidDataException($"Compiled source signature '{sourceCompile.Plan.Signature}' does not match proposal '{proposal.SourceIntegrationPlanSignature}'.");

            // ToDictionary throws if the catalog repeats an ID; that exception is caught below and
            // becomes a diagnostic.
            var descriptors = cataloged.ToDictionary(item => item.Id, StringComparer.Ordinal);
            // Duplicate proposal entries are rejected before any change is applied; for example,
            // two entries with ID "k1" produce a message listing "k1".
            string[] duplicates = proposal.Parameters.GroupBy(item => item.ParameterId, StringComparer.Ordinal).Where(group => group.Count() > 1).Select(group => group.Key).ToArray();
            if (duplicates.Length != 0) throw new InvalidDataException("Proposal repeats parameter ID(s): " + string.Join(", ", duplicates) + ".");

            // Changes go onto a clone so the source graph stays as hashed; applying them in
            // ordinal ParameterId order makes the change list, and which change fails first,
            // independent of the order in the proposal.
            VisualIntegrationGraphDocument draftGraph = Clone(graph);
            foreach (PlantTestTuningProposalParameter change in proposal.Parameters.OrderBy(item => item.ParameterId, StringComparer.Ordinal))
            {
                if (!descriptors.TryGetValue(change.ParameterId, out PlantTestTuningParameterDescriptor? descriptor)) throw new InvalidDataException($"Parameter '{change.ParameterId}' is absent from the hashed source catalog.");
                ValidateDescriptor(change, descriptor);
                // SingleOrDefault also throws when two nodes share the ID, and that surfaces as a
                // failed preview.
                VisualGraphNode node = draftGraph.Nodes.SingleOrDefault(item => string.Equals(item.Id, change.NodeId, StringComparison.Ordinal)) ?? throw new InvalidDataException($"Source node '{change.NodeId}' does not exist.");
                ApplyChange(node, descriptor, change);
                preview.Changes.Add(new PlantTestTuningDraftChange { ParameterId = change.ParameterId, NodeId = change.NodeId, MemberName = change.MemberName, DisplayName = change.DisplayName, UnitId = change.UnitId, OriginalValue = change.OriginalValue, ProposedValue = change.ProposedValue, MinimumValue = change.MinimumValue, MaximumValue = change.MaximumValue });
            }
            // The clone normally has the source's revision, so this gives source revision plus
            // one; for example, 7 becomes 8.
            draftGraph.Revision = Math.Max(graph.Revision + 1, draftGraph.Revision + 1);
            draftGraph.Comments.Add($"Draft-only tuning proposal {proposal.ProposalId} from evidence run {proposal.CalibrationRunId}; imported {DateTime.UtcNow:O}. Review and compile explicitly; not activated.");
            // The draft must compile as well, and its signature becomes the candidate signature
            // reported next to the source signature.
            ReusableGraphCompileResult compiled = _compiler.Compile(draftGraph);
            if (!compiled.Succeeded || compiled.Plan is null) throw new InvalidDataException("Proposed draft does not compile: " + string.Join("; ", compiled.Diagnostics.Select(item => item.Message)));
            preview.CandidateSignature = compiled.Plan.Signature;
            preview.DraftGraph = draftGraph;
            // Succeeded is set true only here, after every check and both compiles; any earlier
            // exception skips it and leaves DraftGraph and CandidateSignature unset.
            preview.Succeeded = true;
            preview.Status = $"Verified {preview.Changes.Count} bounded parameter change(s) against source {preview.SourceSignature}; candidate draft {preview.CandidateSignature}. No System draft or runtime was changed.";
        }
        catch (Exception exception) { preview.Diagnostics.Add(exception.Message); preview.Status = exception.Message; }
        return preview;
    }


    private static void ValidateProposalBoundary(PlantTestTuningProposal proposal)
    {
        // Plain string inequality is an ordinal comparison, so only the exact text "1.0" is
        // accepted.
        if (proposal.SchemaVersion != "1.0") throw new InvalidDataException("Unsupported proposal schema '" + proposal.SchemaVersion + "'.");
        if (!proposal.DraftOnly || proposal.ActivationAllowed || proposal.ChangesTestDesign) throw new InvalidDataException("Only a draft-only, non-activating proposal that preserves the Plant Test may be imported.");
        if (string.IsNullOrWhiteSpace(proposal.ProposalId) || string.IsNullOrWhiteSpace(proposal.SourceIntegrationPlanSignature) || string.IsNullOrWhiteSpace(proposal.CalibrationRunId)) throw new InvalidDataException("Proposal identity, source signature, and calibration run ID are required.");
        if (proposal.Parameters.Count == 0) throw new InvalidDataException("Proposal contains no parameter changes.");
    }

    /// <summary>
    /// Node and member must match the catalog exactly, but the unit only case-insensitively.
    /// Original value and bounds use the tolerant Same comparison. The proposed value must be
    /// finite and within the bounds plus an absolute slack of 1e-12; with a maximum of 10,
    /// 10.0000000000005 passes and 10.001 fails.
    /// </summary>
    private static void ValidateDescriptor(PlantTestTuningProposalParameter change, PlantTestTuningParameterDescriptor descriptor)
    {
        if (!descriptor.IsTunable) throw new InvalidDataException("Parameter '" + change.ParameterId + "' is frozen in the hashed source catalog.");
        if (!string.Equals(descriptor.NodeId, change.NodeId, StringComparison.Ordinal) || !string.Equals(descriptor.MemberName, change.MemberName, StringComparison.Ordinal) || !string.Equals(descriptor.UnitId, change.UnitId, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Parameter '" + change.ParameterId + "' node/member/unit identity conflicts with the hashed source catalog.");
        if (!Same(descriptor.CurrentValue, change.OriginalValue) || !Same(descriptor.MinimumValue, change.MinimumValue) || !Same(descriptor.MaximumValue, change.MaximumValue)) throw new InvalidDataException("Parameter '" + change.ParameterId + "' original value or bounds conflict with the hashed source catalog.");
        if (!double.IsFinite(change.ProposedValue) || change.ProposedValue < descriptor.MinimumValue - 1e-12 || change.ProposedValue > descriptor.MaximumValue + 1e-12) throw new InvalidDataException("Parameter '" + change.ParameterId + "' proposed value is outside the recorded bounds.");
    }

    /// <summary>
    /// Exactly two shapes are writable: a Constant descriptor whose member is "Value", and a
    /// BlockParameter descriptor. A Constant descriptor for any other member, or any other kind,
    /// falls through to the final throw. Each case also checks the node itself, requiring a boxed
    /// double or an existing parameter that equals the proposal's original value.
    /// </summary>
    private static void ApplyChange(VisualGraphNode node, PlantTestTuningParameterDescriptor descriptor, PlantTestTuningProposalParameter change)
    {
        switch (descriptor.Kind)
        {
            case PlantTestTuningParameterKind.Constant when string.Equals(descriptor.MemberName, "Value", StringComparison.Ordinal):
                if (node.Kind != VisualGraphNodeKind.Constant || node.Value is not double originalValue || !Same(originalValue, change.OriginalValue))
                    throw new InvalidDataException("Constant '" + node.Id + ".Value' conflicts with the proposal source value.");
                node.Value = change.ProposedValue;
                return;
            case PlantTestTuningParameterKind.BlockParameter:
                if (node.Kind != VisualGraphNodeKind.Block || !node.Parameters.TryGetValue(descriptor.MemberName, out double originalMemberValue) || !Same(originalMemberValue, change.OriginalValue))
                    throw new InvalidDataException($"Block member '{node.Id}.{descriptor.MemberName}' conflicts with the proposal source value.");
                node.Parameters[descriptor.MemberName] = change.ProposedValue;
                return;
        }
        throw new InvalidDataException($"Parameter kind '{descriptor.Kind}' and member '{descriptor.MemberName}' are not importable as a numeric tuning draft.");
    }

    private static void VerifyArtifact(string root, PlantTestEvidenceManifest manifest, string name)
    {
        // The manifest entry is matched on its relative path case-insensitively; SingleOrDefault
        // throws if the manifest lists the same path twice.
        PlantTestEvidenceArtifact? artifact = manifest.Artifacts.SingleOrDefault(item => string.Equals(item.RelativePath, name, StringComparison.OrdinalIgnoreCase));
        // A recorded hash must be 64 characters, the length of a hex SHA-256 digest, before the
        // file is even opened.
        if (artifact is null || artifact.Sha256.Length != 64) throw new InvalidDataException("Evidence manifest does not contain a hashed '" + name + "' artifact.");
        string path = Path.Combine(root, name);
        if (!File.Exists(path)) throw new FileNotFoundException("Evidence artifact '" + name + "' is missing.", path);
        using var stream = File.OpenRead(path);
        // The file is hashed as a stream and written as lowercase hex, and the comparison ignores
        // case, so a recorded hash in either case matches.
        string actual = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        if (!string.Equals(actual, artifact.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Evidence artifact '" + name + "' does not match its recorded SHA-256 hash.");
    }

    private static T Read<T>(string root, string name)
    {
        // File.ReadAllText throws for a missing file, so Read only succeeds on an existing file
        // whose JSON does not deserialize to null.
        T? value = JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(root, name)), JsonOptions);
        return value ?? throw new InvalidDataException("Evidence artifact '" + name + "' is empty or invalid.");
    }

    private static VisualIntegrationGraphDocument Clone(VisualIntegrationGraphDocument document)
    {
        // A serialize-and-deserialize round trip gives a deep copy, so edits to the draft's nodes
        // cannot reach the source graph; the copy holds only what the serializer writes.
        string json = JsonSerializer.Serialize(document, JsonOptions);
        return JsonSerializer.Deserialize<VisualIntegrationGraphDocument>(json, JsonOptions)!;
    }

    /// <summary>
    /// Tolerance is 1e-9 relative to the larger magnitude, but never below 1e-9 absolute. For
    /// example, 1000 and 1000.0000005 differ by 5e-7, which is within 1e-6, so they count as the
    /// same. A NaN or infinite value never matches anything, itself included.
    /// </summary>
    private static bool Same(double left, double right) =>
        double.IsFinite(left) && double.IsFinite(right) && Math.Abs(left - right) <= 1e-9 * Math.Max(1.0, Math.Max(Math.Abs(left), Math.Abs(right)));

    /// <summary>
    /// Used only when the proposal file cannot be loaded, so the preview has no proposal ID or
    /// signature; a blank evidence directory is kept empty rather than resolved.
    /// </summary>
    private static PlantTestTuningDraftImportPreview Failed(string evidenceDirectory, string status, string proposalPath) => new()
    {
        EvidenceDirectory = string.IsNullOrWhiteSpace(evidenceDirectory) ? string.Empty : Path.GetFullPath(evidenceDirectory),
        ProposalPath = proposalPath,
        Status = status,
        Diagnostics = new List<string> { status }
    };
}
