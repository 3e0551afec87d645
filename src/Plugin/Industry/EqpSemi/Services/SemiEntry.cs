/*
 * Starts a semiconductor process job in two phases and handles Stop and Abort requests against it.
 * Under a single-permit semaphore, it validates the job, locks it in the job store, checks each
 * wafer against the tracking service and the material ledger, prepares the process start, and
 * binds the job to its chamber and flow snapshot. The semaphore is then released while the
 * production flow runs, so Stop and Abort can get in. Afterwards the semaphore is taken again to
 * settle a final status. If an outcome cannot be proven (cancellation, exceptions, unconfirmed
 * material, missing run ids), the job is written as Faulted with material status "Unknown" instead
 * of succeeded. Most store updates are also published as a production run projection.
 */
using Plugin.Industry.EqpSemi.Persistence;
using BRAVANIA.Material.Abstractions;
using BRAVANIA.EqpSemi.Jobs;
using BRAVANIA.EqpSemi.Tracking;
using BRAVANIA.Equipment.States;
using BRAVANIA.Material.Models;
using BRAVANIA.Plugin.SDK;
using BRAVANIA.Plugin.SDK.Registration;
using BRAVANIA.Process.Abstractions;
using BRAVANIA.Process.Models;
using System.Security.Cryptography;
using System.Text;

namespace Plugin.Industry.EqpSemi.Services;

/// <summary>
/// Registered through the SDK attribute as the ISemiEntry singleton; the gate and the active-job
/// field only serialize callers that share this one instance.
/// </summary>
[Singleton<ISemiEntry>]
internal sealed class SemiEntry : ISemiEntry
{
    private readonly IWaferTrackingService _tracking;
    private readonly IMaterialLedger _material;
    private readonly IProcessStartPreparer _preparer;
    private readonly IProcessSystem _process;
    private readonly IStateFlowRunner _flow;
    private readonly IStateFlowRuntimeMonitor _runtime;
    private readonly SemiJobStore _store;
    private readonly IMachineActivationService _activation;
    private readonly IStateFlowBindingService _bindings;
    private readonly IProductionRunProjectionSink _projection;
    /// <summary>
    /// Single permit held during start preparation, result settlement, control commands and
    /// recovery marking, but not while the production flow itself is running.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set only after BindExecution succeeds, and cleared when this job's result is settled or
    /// recovery is marked. While it is set, a different ProcessJobId is rejected as busy, but the
    /// same id still reaches the store's Accept.
    /// </summary>
    private string? _activeProcessJobId;

    public SemiEntry(
        IWaferTrackingService tracking,
        IMaterialLedger material,
        IProcessStartPreparer preparer,
        IProcessSystem process,
        IStateFlowRunner flow,
        SemiJobStore store,
        IMachineActivationService activation,
        IStateFlowBindingService bindings,
        IProductionRunProjectionSink projection,
        IStateFlowRuntimeMonitor runtimeMonitor)
    {
        _tracking = tracking ?? throw new ArgumentNullException(nameof(tracking));
        _material = material ?? throw new ArgumentNullException(nameof(material));
        _preparer = preparer ?? throw new ArgumentNullException(nameof(preparer));
        _process = process ?? throw new ArgumentNullException(nameof(process));
        _flow = flow ?? throw new ArgumentNullException(nameof(flow));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _activation = activation ?? throw new ArgumentNullException(nameof(activation));
        _bindings = bindings ?? throw new ArgumentNullException(nameof(bindings));
        _projection = projection ?? throw new ArgumentNullException(nameof(projection));
        _runtime = runtimeMonitor ?? throw new ArgumentNullException(nameof(runtimeMonitor));
    }

    public async Task<SemiResult> RunAsync(SemiJob command, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // 验证、映射与 ProcessStart 准备不可并发穿透到 ProcessRun。
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Assigned only when the first try block runs to its end. Every other path there returns
        // or throws, so the flow never starts without a bound context. Cancellation while waiting
        // for the gate throws before the try, so no recovery is attempted and the gate is not
        // released.
        ProductionStartContext startContext;
        try
        {
            // A store that reports a fault rejects every start as Faulted, before the command is
            // even validated.
            if (_store.TryGetFault(out var fault)) return Reject(command.ProcessJobId, SemiJobStatus.Faulted, "SEMI.STORE.FAULTED", fault);
            var invalid = Validate(command);
            if (invalid is not null) return invalid;
            // Example: with "PJ-1" active, a command for "PJ-2" gets SEMI.JOB.BUSY, while a
            // repeated "PJ-1" falls through to Accept.
            if (_activeProcessJobId is not null && !StringComparer.Ordinal.Equals(_activeProcessJobId, command.ProcessJobId))
                return Reject(command.ProcessJobId, SemiJobStatus.Rejected, "SEMI.JOB.BUSY",
                    $"ProcessJob {_activeProcessJobId} 仍在运行，不能并发启动另一 ProcessJob。");
            // SHA-256 over the Newtonsoft JSON of the whole command, as uppercase hex, so changing
            // any serialized field gives a different hash.
            var hash = Hash(command);
            SemiJobRecord? existing;
            try
            {
                // 先持久锁定同一业务身份。
                existing = _store.Accept(command, hash);
            }
            catch (SemiJobStoreException ex)
            {
                // Store errors during Accept become a Rejected result with the store's own code,
                // and nothing is written or published.
                return Reject(command.ProcessJobId, SemiJobStatus.Rejected, ex.Code, ex.Message);
            }

            // A non-null record means the store already holds this job. It is republished and
            // returned as-is, with no wafer checks and no flow run.
            if (existing is not null)
            {
                Publish(existing); return ToResult(command.ProcessJobId, existing);
            }
            // Runs after Accept, so a wafer rejection is persisted with material status "Rejected"
            // rather than only returned.
            var lockVerify = await VerifyItemsAsync(command, cancellationToken).ConfigureAwait(false);
            if (lockVerify is not null) return ToResult(command.ProcessJobId, Update(command, SemiJobStatus.Rejected, reason: lockVerify.Reason, materialStatus: "Rejected"));
            // With no active activation, preparation still runs with Guid.Empty. The empty check
            // comes after it, so a preparer failure reason is reported first.
            var activationId = _activation.ActiveActivation?.ActivationId ?? Guid.Empty;
            var prepared = await _preparer.PrepareAsync(new ProcessStartPreparationRequest(
                activationId, command.RecipeId, command.RecipeVersionNo,
                command.EquipmentRef, command.JobId, command.CorrelationId),
                cancellationToken).ConfigureAwait(false);
            // Wafers have already passed verification here, so the rejection records material as
            // "Confirmed".
            if (!prepared.Success || prepared.Start is null)
                return ToResult(command.ProcessJobId, Update(command, SemiJobStatus.Rejected,
                    reason: $"{prepared.ReasonCode}: {prepared.Message}", materialStatus: "Confirmed"));
            if (activationId == Guid.Empty)
                return ToResult(command.ProcessJobId, Update(command, SemiJobStatus.Rejected, reason: "没有精确活动配置，禁止启动 Semi Job。", materialStatus: "Confirmed"));
            // The frozen chamber key is later the only target for process lookup, Stop and Abort,
            // so a blank key rejects the start.
            var chamberKey = prepared.Start.Binding.ChamberKey;
            if (string.IsNullOrWhiteSpace(chamberKey))
                return ToResult(command.ProcessJobId, Update(command, SemiJobStatus.Rejected,
                    reason: "冻结执行绑定缺少 ChamberKey。", materialStatus: "Confirmed"));
            // The active flow binding snapshot must have a slot for EquipmentState.Running; its
            // FlowId becomes the production flow.
            var flowSnapshot = _bindings.ActiveSnapshot;
            if (flowSnapshot is null || !flowSnapshot.FlowSlots.TryGetValue(EquipmentState.Running, out var flowBinding))
                return ToResult(command.ProcessJobId, Update(command, SemiJobStatus.Rejected,
                    reason: "活动配置缺少 Running Flow 绑定。", materialStatus: "Confirmed"));
            // Units are numbered by sorted Order, not input order. Example: ProcessJobId "PJ7"
            // with items of Order 5 then 2 gives "PJ7-U001" for Order 2 and "PJ7-U002" for Order
            // 5. D3 pads to three digits and widens past 999.
            var units = command.Items
                .OrderBy(item => item.Order)
                .Select((item, index) => new ProductionUnitIdentity(
                    $"{command.ProcessJobId}-U{index + 1:D3}", item.Material.ToString(), item.Material.ToString(),
                    item.SourcePos.ToString(), item.Order, item.Material.ToString(), index + 1,
                    item.SourcePos.ToString(), item.ReturnPos.ToString()))
                .ToArray();
            // The prepared start is copied with its UnitIds replaced by the unit ids above. The
            // start time is local DateTimeOffset.Now.
            startContext = new ProductionStartContext(
                new ProductionIdentitySnapshot(
                    ProductionRunKind.Semi,
                    command.JobId,
                    command.CorrelationId,
                    command.JobId,
                    command.LotId,
                    prepared.Start.Recipe.Name,
                    units.Length,
                    command.StartedBy,
                    command.StartSource,
                    DateTimeOffset.Now,
                    units),
                activationId,
                flowSnapshot.SnapshotId,
                flowBinding.FlowId,
                prepared.Start with { UnitIds = units.Select(unit => unit.UnitId).ToArray() });
            // The job is marked active only after the store binds activation, snapshot and chamber
            // key. The returned record is the one published as running.
            var running = _store.BindExecution(command.ProcessJobId, activationId, flowSnapshot.SnapshotId,
                chamberKey, "Confirmed");
            _activeProcessJobId = command.ProcessJobId;
            Publish(running);
        }
        catch (OperationCanceledException)
        {
            // Runs while the gate is still held, so it cannot interleave with a control command.
            // The original exception is then rethrown.
            TryRecovery(command.ProcessJobId, "作业启动准备被取消，无法证明终态。");
            throw;
        }
        catch (Exception ex)
        {
            TryRecovery(command.ProcessJobId, $"作业启动准备异常，无法证明终态：{ex.Message}");
            throw;
        }
        finally { _gate.Release(); }

        StateFlowRunResult result;
        try
        {
            // The flow runs outside the gate, so Stop or Abort may change the stored status before
            // this returns.
            result = await _flow.StartProductionAsync(startContext, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // MarkRecoveryAsync takes the gate itself, since it was released before the flow
            // started.
            await MarkRecoveryAsync(command.ProcessJobId, "生产 Flow 等待被取消，无法证明终态。").ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            await MarkRecoveryAsync(command.ProcessJobId, $"生产 Flow 异常，实际终态无法证明：{ex.Message}").ConfigureAwait(false);
            throw;
        }

        // CancellationToken.None makes sure the result is settled and the active id cleared even
        // if the caller has cancelled.
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            // A missing record throws, but the finally block still clears the active id and
            // releases the gate.
            var current = _store.Get(command.ProcessJobId) ?? throw new SemiJobStoreException("SEMI.JOB.NOT_FOUND", $"ProcessJob {command.ProcessJobId} 不存在。", null);
            var run = _runtime.Current;
            // The ProcessRunId is read from the job's own chamber slot at settlement time, not
            // taken from the flow result.
            var processRunId = _process.GetExecution(current.ChamberKey)?.Run?.ProcessRunId;
            // 控制/恢复若已抢先进入终态，Flow 迟到结果不得覆盖。
            if (current.Status != SemiJobStatus.Running)
            {
                // Stopping or Aborting left behind means a control command did not settle, so the
                // job becomes Faulted with "Unknown" material. Any other non-Running status is
                // returned unchanged.
                if (current.Status is SemiJobStatus.Stopping or SemiJobStatus.Aborting)
                {
                    current = _store.Update(command.ProcessJobId, SemiJobStatus.Faulted,
                        run?.FlowRunId, processRunId, "控制状态未能收缩到可证明终态。", "Unknown");
                    Publish(current);
                }
                return ToResult(command.ProcessJobId, current);
            }
            // A missing, empty or Faulted FlowRun, any wafer not Confirmed, or a successful flow
            // with no ProcessRunId on the chamber all settle as Faulted. Material is "Unknown"
            // only when the ledger check failed.
            var materialUncertain = await HasUnconfirmedMaterialAsync(command, CancellationToken.None).ConfigureAwait(false);
            // ProcessJob 成功必须来自 Flow 返回的同一 ProcessRunId，不能用“没有当前运行”推断。
            if (run is null || run.FlowRunId == Guid.Empty || run.Status == StateFlowRunStatus.Faulted
                || materialUncertain
                || (result.Success && !processRunId.HasValue))
                return ToResult(command.ProcessJobId, Update(command, SemiJobStatus.Faulted, run?.FlowRunId, processRunId,
                    "FlowRun、ProcessRun 或 Material 结果无法证明。", materialUncertain ? "Unknown" : "Confirmed"));
            // Otherwise the flow result decides: success gives Completed, failure gives Rejected
            // with the flow's Error, or its Message when Error is null.
            return ToResult(command.ProcessJobId, Update(command, result.Success ? SemiJobStatus.Completed : SemiJobStatus.Rejected,
                run?.FlowRunId, processRunId, result.Success ? null : (result.Error ?? result.Message), "Confirmed"));
        }
        finally
        {
            // Cleared only if it still names this job, so another job's marker is left alone.
            if (StringComparer.Ordinal.Equals(_activeProcessJobId, command.ProcessJobId)) _activeProcessJobId = null;
            _gate.Release();
        }
    }

    public Task<SemiResult> StopAsync(string processJobId, string commandId, string correlationId, CancellationToken cancellationToken = default)
        => ControlAsync(processJobId, commandId, correlationId, false, cancellationToken);

    public Task<SemiResult> AbortAsync(string processJobId, string commandId, string correlationId, CancellationToken cancellationToken = default)
        => ControlAsync(processJobId, commandId, correlationId, true, cancellationToken);

    /// <summary>
    /// Commands are de-duplicated by commandId. Store exceptions become a Faulted result without a
    /// saved control record, so a retry with the same commandId runs again.
    /// </summary>
    private async Task<SemiResult> ControlAsync(string processJobId, string commandId, string correlationId, bool abort, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Incomplete control fields are rejected without being saved as a control record.
            if (string.IsNullOrWhiteSpace(processJobId) || string.IsNullOrWhiteSpace(commandId) || string.IsNullOrWhiteSpace(correlationId))
                return Reject(processJobId ?? string.Empty, SemiJobStatus.Rejected, "SEMI.CONTROL.INVALID", "控制命令字段不完整。");
            var action = abort ? "Abort" : "Stop";
            // A replay of the same commandId returns the stored outcome. Reuse with a different
            // job, correlation or action is a conflict.
            var prior = _store.GetControl(commandId);
            if (prior is not null)
            {
                if (prior.ProcessJobId != processJobId || prior.CorrelationId != correlationId || prior.Action != action)
                    return Reject(processJobId, SemiJobStatus.Rejected, "SEMI.CONTROL.IDEMPOTENCY_CONFLICT", "控制 CommandId 已被不同命令占用。");
                return ToResult(prior);
            }
            var binding = _store.Get(processJobId);
            // A missing job record cannot prove the job never ran, so it is reported as Faulted
            // instead of being treated as a no-op.
            if (binding is null) return Reject(processJobId, SemiJobStatus.Faulted, "SEMI.JOB.RECOVERY_REQUIRED", "ProcessJob 状态不存在，不能证明未运行。");
            // Jobs outside Accepted, Running, Stopping or Aborting are not touched. The control is
            // only recorded against their current state.
            if (binding.Status is not (SemiJobStatus.Accepted or SemiJobStatus.Running or SemiJobStatus.Stopping or SemiJobStatus.Aborting))
                return SaveControl(commandId, processJobId, correlationId, action, binding);

            // No stop is sent without a chamber key. The job is faulted so that no default process
            // slot is ever used.
            if (string.IsNullOrWhiteSpace(binding.ChamberKey))
            {
                var unbound = _store.Update(processJobId, SemiJobStatus.Faulted, null, binding.ProcessRunId,
                    "Job 缺少冻结 ChamberKey，禁止回退到默认 Process 槽位。", "Unknown");
                Publish(unbound);
                return SaveControl(commandId, processJobId, correlationId, action, unbound);
            }

            // The intermediate status is written before the calls and not published. If a call
            // throws, RunAsync later finds Stopping or Aborting and settles the job as Faulted.
            _store.Update(processJobId, abort ? SemiJobStatus.Aborting : SemiJobStatus.Stopping, null, binding.ProcessRunId, null, null);
            if (abort)
            {
                // 控制目标按 JobId 冻结的 ChamberKey 检查，禁止默认槽位扩权。
                await _flow.AbortProductionAsync(ct).ConfigureAwait(false);
                // The flow calls take no job identity; only the process calls are aimed at the
                // job's frozen chamber key.
                await _process.AbortAsync(binding.ChamberKey, ProcessEndReason.HostRequested, ct).ConfigureAwait(false);
            }
            else
            {
                await _flow.StopProductionAsync(ct).ConfigureAwait(false);
                await _process.StopAsync(binding.ChamberKey, ct).ConfigureAwait(false);
            }
            var flowRun = _runtime.Current;
            var processExecution = _process.GetExecution(binding.ChamberKey);
            // Completed, Stopped, Aborted and Failed all count as a proven end for the flow run.
            var flowProven = flowRun?.Status is StateFlowRunStatus.Completed or StateFlowRunStatus.Stopped or StateFlowRunStatus.Aborted or StateFlowRunStatus.Failed;
            // An empty slot proves an end only if the job never recorded a ProcessRunId; otherwise
            // the slot must be Completed, Aborted or Faulted.
            var processProven = processExecution is null
                ? binding.ProcessRunId is null
                : processExecution.Status is ProcessStatus.Completed or ProcessStatus.Aborted or ProcessStatus.Faulted;
            // Both Stop and Abort settle to Stopped when proven, keeping the prior material
            // status; otherwise the job becomes Faulted with "Unknown" material.
            var proven = flowProven && processProven;
            var updated = _store.Update(processJobId,
                proven ? SemiJobStatus.Stopped : SemiJobStatus.Faulted,
                flowRun?.FlowRunId, processExecution?.Run?.ProcessRunId ?? binding.ProcessRunId,
                proven ? null : "控制已发出，但 FlowRun 或精确 Process 槽位终态无法证明。", proven ? binding.MaterialStatus : "Unknown");
            Publish(updated);
            return SaveControl(commandId, processJobId, correlationId, action, updated);
        }
        catch (SemiJobStoreException ex) { return Reject(processJobId, SemiJobStatus.Faulted, ex.Code, ex.Message); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Stores a snapshot of the record's status, its last flow run id and its reason code under
    /// commandId, then answers from the record itself.
    /// </summary>
    private SemiResult SaveControl(string commandId, string processJobId, string correlationId, string action, SemiJobRecord binding)
    {
        _store.SaveControl(new SemiControlRecord(commandId, processJobId, correlationId, action,
            binding.Status, binding.JobId, binding.FlowRunIds.Count == 0 ? null : binding.FlowRunIds[^1],
            binding.ProcessRunId, ReasonCode(binding.Status), binding.RecoveryReason));
        return ToResult(processJobId, binding);
    }

    /// <summary>
    /// Checks items in input order and returns the first rejection, or null when every wafer
    /// passes. ReturnPos is only checked for its kind.
    /// </summary>
    private async Task<SemiResult?> VerifyItemsAsync(SemiJob command, CancellationToken ct)
    {
        // 禁止 Wafer 串池：每个显式批次 item 都必须位于已确认的物理 Equipment Position。
        foreach (var item in command.Items)
        {
            ct.ThrowIfCancellationRequested();
            // Wafer 身份与批次一致是查找所有权的前提；只看权威位置不足以证明跨批次操作。
            var info = _tracking.FindWafer(item.Material);
            if (info is null) return Reject(command.ProcessJobId, SemiJobStatus.Rejected, "SEMI.WAFER.NOT_FOUND", $"Wafer 身份未登记：{item.Material}。");
            if (info.LotId != command.LotId) return Reject(command.ProcessJobId, SemiJobStatus.Rejected, "SEMI.LOT.MISMATCH", $"Wafer {info.WaferId} 所属 Lot 不一致。");
            // A wafer with no ProcessJobId assigned is accepted; only an assignment to a different
            // job rejects it.
            if (!string.IsNullOrWhiteSpace(info.ProcessJobId) && info.ProcessJobId != command.ProcessJobId) return Reject(command.ProcessJobId, SemiJobStatus.Rejected, "SEMI.PROCESS_JOB.MISMATCH", $"Wafer {info.WaferId} 已指派给其他 ProcessJob。");
            if (item.SourcePos.Kind != PositionKind.Equipment || item.ReturnPos.Kind != PositionKind.Equipment)
                return Reject(command.ProcessJobId, SemiJobStatus.Rejected, "SEMI.POSITION.NOT_EQUIPMENT", "只接受 Equipment Position。");
            // 职责边界：从权威位置账本确认当前物理位置，不读取本地副本。
            var observation = await _material.GetLocationAsync(item.Material, ct).ConfigureAwait(false);
            var current = observation?.Location as PositionLocation;
            // A missing observation, a location that is not a PositionLocation, or any confidence
            // other than Confirmed all reject the start.
            if (current is null || observation!.Confidence != LocationConfidence.Confirmed)
                return Reject(command.ProcessJobId, SemiJobStatus.Rejected, "SEMI.POSITION.NOT_CONFIRMED", $"Wafer {info.WaferId} 的权威位置未确认。");
            if (current.Position != item.SourcePos)
                return Reject(command.ProcessJobId, SemiJobStatus.Rejected, "SEMI.POSITION.MISMATCH", $"Wafer {info.WaferId} 当前位置与 SourcePos 不一致。");
        }
        return null;
    }

    /// <summary>
    /// Returns true at the first wafer that is missing or not Confirmed. Position is not compared
    /// again here.
    /// </summary>
    private async Task<bool> HasUnconfirmedMaterialAsync(SemiJob command, CancellationToken ct)
    {
        // 生产完成必须重新读取物料账本；旧校验或缺失记录都只能作为失败详情保守暴露。
        foreach (var item in command.Items)
        {
            var observation = await _material.GetLocationAsync(item.Material, ct).ConfigureAwait(false);
            if (observation is null || observation.Confidence != LocationConfidence.Confirmed) return true;
        }
        return false;
    }

    /// <summary>
    /// The first failing group decides the code. ProcessJobId can still be null in the first check,
    /// hence the empty fallback.
    /// </summary>
    private static SemiResult? Validate(SemiJob c)
    {
        if (string.IsNullOrWhiteSpace(c.CommandId) || string.IsNullOrWhiteSpace(c.JobId) || string.IsNullOrWhiteSpace(c.ProcessJobId)
            || string.IsNullOrWhiteSpace(c.LotId) || c.ProcessVersionId == Guid.Empty || c.RecipeId == Guid.Empty || c.RecipeVersionNo <= 0
            || string.IsNullOrWhiteSpace(c.EquipmentRef) || string.IsNullOrWhiteSpace(c.CapabilityRef) || string.IsNullOrWhiteSpace(c.CorrelationId)
            || string.IsNullOrWhiteSpace(c.StartedBy) || string.IsNullOrWhiteSpace(c.StartSource) || c.Items is null || c.RecipeOverrides is null)
            return Reject(c.ProcessJobId ?? string.Empty, SemiJobStatus.Rejected, "SEMI.REQUEST.INVALID", "Semi 作业请求字段不完整。");
        // An empty item list is invalid even when every other field is present.
        if (c.Items.Count == 0 || c.Items.Any(x => x is null || string.IsNullOrWhiteSpace(x.SelectionId) || x.Material.IsEmpty || x.SourcePos.IsEmpty || x.ReturnPos.IsEmpty))
            return Reject(c.ProcessJobId, SemiJobStatus.Rejected, "SEMI.ITEM.INVALID", "Semi 作业必须提供完整逐片物料与位置。");
        // Example: two items with Order 1 give SEMI.ITEM.DUPLICATE. Material uniqueness uses the
        // type's default equality.
        if (c.Items.Select(x => x.SelectionId).Distinct(StringComparer.Ordinal).Count() != c.Items.Count ||
            c.Items.Select(x => x.Material).Distinct().Count() != c.Items.Count ||
            c.Items.Select(x => x.Order).Distinct().Count() != c.Items.Count)
            return Reject(c.ProcessJobId, SemiJobStatus.Rejected, "SEMI.ITEM.DUPLICATE", "SelectionId、Material 和 Order 必须唯一。");
        return null;
    }

    /// <summary>
    /// Does nothing when no record exists. The ProcessRunId on the job's chamber slot is preferred,
    /// with the stored one as fallback. Store exceptions are swallowed so that the caller's
    /// original exception is what propagates.
    /// </summary>
    private void TryRecovery(string processJobId, string reason)
    {
        try
        {
            var current = _store.Get(processJobId);
            if (current is null) return;
            // 取消或异常不证明控制已停止；保留当前或已知 ProcessRunId，禁止伪装成功。
            var actual = string.IsNullOrWhiteSpace(current.ChamberKey)
                ? current.ProcessRunId
                : _process.GetExecution(current.ChamberKey)?.Run?.ProcessRunId ?? current.ProcessRunId;
            var updated = _store.Update(processJobId, SemiJobStatus.Faulted, _runtime.Current?.FlowRunId, actual, reason, "Unknown");
            Publish(updated);
        }
        catch (SemiJobStoreException) { }
    }

    /// <summary>
    /// Takes the gate without a token so recovery is never skipped, then clears the active id if it
    /// still names this job.
    /// </summary>
    private async Task MarkRecoveryAsync(string processJobId, string reason)
    {
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try { TryRecovery(processJobId, reason); }
        finally { if (StringComparer.Ordinal.Equals(_activeProcessJobId, processJobId)) _activeProcessJobId = null; _gate.Release(); }
    }

    /// <summary>
    /// Persists and publishes in one step. The "Unchanged" default is passed to the store as-is.
    /// </summary>
    private SemiJobRecord Update(SemiJob command, SemiJobStatus status, Guid? flowRunId = null,
        Guid? processRunId = null, string? reason = null, string materialStatus = "Unchanged")
    {
        var updated = _store.Update(command.ProcessJobId, status, flowRunId, processRunId, reason, materialStatus);
        Publish(updated);
        return updated;
    }

    /// <summary>
    /// Republishes the store's latest record, if there is one, without taking the gate.
    /// </summary>
    internal void PublishCurrentProjection()
    {
        // 恢复侧只补发本地台账，不产生命令，也不触碰 Semi 命令执行串行锁。
        var latest = _store.GetLatest();
        if (latest is not null) Publish(latest);
    }

    /// <summary>
    /// Reports only the last FlowRunId, or null when the job has none.
    /// </summary>
    private void Publish(SemiJobRecord binding)
        => _projection.Publish(new ProductionRunProjection(
            "Semi",
            binding.JobId,
            binding.CorrelationId,
            binding.ActivationId,
            binding.FlowBindingSnapshotId,
            binding.FlowRunIds.Count == 0 ? null : binding.FlowRunIds[^1],
            binding.ProcessRunId,
            binding.Status.ToString(),
            binding.MaterialStatus,
            ReasonCode(binding.Status),
            binding.RecoveryReason,
            binding.UpdatedAt));

    /// <summary>
    /// Only Faulted carries a reason code, telling consumers that recovery is needed.
    /// </summary>
    private static string? ReasonCode(SemiJobStatus status)
        => status == SemiJobStatus.Faulted ? "SEMI.RESULT.RECOVERY_REQUIRED" : null;

    /// <summary>
    /// Success covers the statuses from Accepted to Completed in SemiJobStatus numeric order, plus
    /// Stopped, so its meaning depends on how that enum is declared.
    /// </summary>
    private static SemiResult ToResult(string processJobId, SemiJobRecord x)
        => new(x.Status is >= SemiJobStatus.Accepted and <= SemiJobStatus.Completed or SemiJobStatus.Stopped,
            processJobId, x.JobId, x.FlowRunIds.Count == 0 ? null : x.FlowRunIds[^1],
            x.ProcessRunId, x.Status, ReasonCode(x.Status), x.RecoveryReason);
    /// <summary>
    /// A replayed control counts as success only for Completed or Stopped.
    /// </summary>
    private static SemiResult ToResult(SemiControlRecord x)
        => new(x.Status is SemiJobStatus.Completed or SemiJobStatus.Stopped, x.ProcessJobId, x.JobId, x.FlowRunId,
            x.ProcessRunId, x.Status, x.ReasonCode, x.Reason);
    /// <summary>
    /// Rejections built here are returned to the caller only and are never persisted or published.
    /// </summary>
    private static SemiResult Reject(string processJobId, SemiJobStatus status, string code, string reason)
        => new(false, processJobId, null, null, null, status, code, reason);
    private static string Hash(SemiJob job)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(job))));
}
