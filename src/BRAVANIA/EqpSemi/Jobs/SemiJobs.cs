/*
 * Defines the records and statuses that carry a Semi job from the equipment host to the entry and
 * back. SemiJob holds the command, its identifiers, recipe reference and ordered SemiJobItem list.
 * ISemiEntry accepts that job, and later stop or abort commands that name the job only by its
 * process job id. Every call answers with a SemiResult.
 */
using BRAVANIA.Material.Models;

namespace BRAVANIA.EqpSemi.Jobs;

/// <summary>Semi 作业状态。顺序有意义：Accepted 到 Completed 之间都算已接受。</summary>
public enum SemiJobStatus
{
    /// <summary>
    /// Members are numbered by position from 0, so inserting a member between Accepted and
    /// Completed changes which statuses fall inside that range.
    /// </summary>
    Accepted,
    Queued,
    Prepared,
    Validated,
    Running,
    Completed,
    Stopping,
    Aborting,
    Stopped,
    Rejected,
    Faulted,
    RecoveryPending
}

/// <summary>一片要加工的晶圆：物料、来源与归还位置、加工顺序。</summary>
public sealed record SemiJobItem(
    string SelectionId,
    MaterialRef Material,
    PositionRef SourcePos,
    PositionRef ReturnPos,
    int Order);

/// <summary>设备主机下发的 Semi 作业启动命令。</summary>
public sealed record SemiJob(
    string CommandId,
    string JobId,
    string ProcessJobId,
    string LotId,
    Guid ProcessVersionId,
    Guid RecipeId,
    int RecipeVersionNo,
    string EquipmentRef,
    string CapabilityRef,
    string CorrelationId,
    string StartedBy,
    string StartSource,
    IReadOnlyList<SemiJobItem> Items,
    IReadOnlyDictionary<string, string> RecipeOverrides);

/// <summary>Semi 作业或控制命令的应答。</summary>
public sealed record SemiResult(
    bool Success,
    string ProcessJobId,
    string? JobId,
    Guid? FlowRunId,
    Guid? ProcessRunId,
    SemiJobStatus Status,
    string? ReasonCode,
    string? Reason);

/// <summary>设备主机的 Semi 作业命令：运行、停止、中止。</summary>
public interface ISemiEntry
{
    /// <summary>
    /// Only this call carries the whole job; StopAsync and AbortAsync find the job again through
    /// the processJobId given here in command.ProcessJobId.
    /// </summary>
    Task<SemiResult> RunAsync(SemiJob command, CancellationToken cancellationToken = default);

    Task<SemiResult> StopAsync(string processJobId, string commandId, string correlationId, CancellationToken cancellationToken = default);

    Task<SemiResult> AbortAsync(string processJobId, string commandId, string correlationId, CancellationToken cancellationToken = default);
}
