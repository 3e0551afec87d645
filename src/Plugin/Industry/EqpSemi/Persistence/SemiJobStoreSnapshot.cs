using BRAVANIA.EqpSemi.Jobs;

namespace Plugin.Industry.EqpSemi.Persistence;

/// <summary>EF JSON과 호환되는 SEMI Job/ControlJob 영속 스냅샷.</summary>
internal sealed record SemiJobRecord(
    string CommandId,
    string JobId,
    string PayloadHash,
    string CorrelationId,
    IReadOnlyList<Guid> FlowRunIds,
    Guid? ProcessRunId,
    SemiJobStatus Status,
    Guid ActivationId,
    string FlowBindingSnapshotId,
    string ChamberKey,
    string MaterialStatus,
    string? RecoveryReason = null,
    DateTimeOffset UpdatedAt = default);

/// <summary>ControlJob dedup 호환 (CommandId+JobId+Action).</summary>
internal sealed record SemiControlRecord(
    string CommandId,
    string ProcessJobId,
    string CorrelationId,
    string Action,
    SemiJobStatus Status,
    string? JobId,
    Guid? FlowRunId,
    Guid? ProcessRunId,
    string? ReasonCode,
    string? Reason);

/// <summary>Job/Control 전체 스냅샷 (emulator .../semi-jobs.json의 flat records 및 EF Job/Control 컬렉션과 호환). WfRun 미포함.</summary>
internal sealed record SemiJobStoreSnapshot(
    IReadOnlyDictionary<string, SemiJobRecord>? Jobs,
    IReadOnlyDictionary<string, SemiControlRecord>? Controls);
