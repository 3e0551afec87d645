// Stand-in for BRAVANIA.Process.Models, the process runtime's and production flow runner's
// records and enums that the Semi plug-in builds and reads.
using BRAVANIA.Equipment.States;

namespace BRAVANIA.Process.Models;

public sealed record ProcessStartPreparationRequest(
    Guid ActivationId, Guid RecipeId, int RecipeVersionNo, string EquipmentRef, string JobId, string CorrelationId);

public sealed record ProcessRecipe(Guid RecipeId, string Name);

public sealed record ProcessBinding(string ChamberKey);

public sealed record ProcessStart(ProcessRecipe Recipe, ProcessBinding Binding)
{
    public IReadOnlyList<string> UnitIds { get; init; } = [];
}

public sealed record ProcessStartPreparation(bool Success, ProcessStart? Start, string? ReasonCode, string? Message);

public enum ProcessStatus
{
    Idle,
    Running,
    Completed,
    Aborted,
    Faulted
}

public enum ProcessEndReason
{
    Completed,
    HostRequested
}

public sealed record ProcessRun(Guid ProcessRunId);

public sealed record ProcessExecution(string ChamberKey, ProcessRun? Run, ProcessStatus Status);

public enum StateFlowRunStatus
{
    Running,
    Completed,
    Stopped,
    Aborted,
    Failed,
    Faulted
}

public sealed record StateFlowRun(Guid FlowRunId, StateFlowRunStatus Status);

public sealed record StateFlowRunResult(bool Success, string? Message, string? Error);

public sealed record MachineActivation(Guid ActivationId);

public sealed record StateFlowBinding(string FlowId);

public sealed record StateFlowBindingSnapshot(string SnapshotId, IReadOnlyDictionary<EquipmentState, StateFlowBinding> FlowSlots);

public enum ProductionRunKind
{
    Standard,
    Semi
}

public sealed record ProductionUnitIdentity(
    string UnitId, string MaterialId, string DisplayName, string OriginPosition, int SelectionOrder,
    string TraceId, int Sequence, string SourcePosition, string ReturnPosition);

public sealed record ProductionIdentitySnapshot(
    ProductionRunKind Kind, string RunKey, string CorrelationId, string JobId, string LotId, string RecipeName,
    int UnitCount, string StartedBy, string StartSource, DateTimeOffset StartedAt, IReadOnlyList<ProductionUnitIdentity> Units);

public sealed record ProductionStartContext(
    ProductionIdentitySnapshot Identity, Guid ActivationId, string FlowBindingSnapshotId, string FlowId, ProcessStart Start);

public sealed record ProductionRunProjection(
    string RunKind, string JobId, string CorrelationId, Guid ActivationId, string FlowBindingSnapshotId,
    Guid? FlowRunId, Guid? ProcessRunId, string Status, string MaterialStatus, string? ReasonCode,
    string? Reason, DateTimeOffset UpdatedAt);
