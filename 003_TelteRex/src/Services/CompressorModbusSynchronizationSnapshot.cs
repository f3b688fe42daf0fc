/*
 * Immutable counters for Modbus synchronization: calls and register counts for targeted and
 * full-snapshot reads, plus candidate, applied and skipped-unchanged writes, tracked separately
 * for bulk mirroring.
 */
using FluentModbus;
using TelteRex.Models;

namespace TelteRex.Services;

public sealed record CompressorModbusSynchronizationSnapshot(
    long TargetedReadCalls,
    long TargetedReadRegisterCount,
    long FullSnapshotReadCalls,
    long FullSnapshotReadRegisterCount,
    long CandidateRegisterWriteCount,
    long AppliedRegisterWriteCount,
    long SkippedUnchangedRegisterWriteCount,
    long BulkMirrorCandidateWriteCount,
    long BulkMirrorAppliedWriteCount,
    long BulkMirrorSkippedUnchangedWriteCount);
