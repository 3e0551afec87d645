/*
 * SemiJobStore keeps process-job records and control-command records in two ordinal-keyed
 * dictionaries guarded by one lock, and persists both together as one JSON snapshot under the
 * "semi" state path. The constructor restores that file and demotes jobs left in an in-flight
 * status to RecoveryPending. Every mutation writes the whole new snapshot first and updates memory
 * only if the write succeeded. After any restore or write failure the store is faulted, and every
 * public member except TryGetFault throws SEMI.STORE.FAULTED. WaferTrackingSnapshotDto flattens
 * carrier and wafer dictionaries into DTO lists and rebuilds them, skipping entries that lack
 * required keys.
 */
using System.IO;
using System.Text.Json;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.EqpSemi.Jobs;
using BRAVANIA.EqpSemi.Models;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Industry.EqpSemi.Persistence;

[Singleton]
internal sealed class SemiJobStore
{
    private readonly IJsonStore _jsonStore;
    private readonly string _path;
    /// <summary>
    /// Guards both dictionaries and _fault; every public member takes it, and SaveJob/Write assume
    /// the caller already holds it.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, SemiJobRecord> _jobs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, SemiControlRecord> _controls = new(StringComparer.Ordinal);
    /// <summary>
    /// Null means healthy; nothing in the class clears it, so once set the instance stays faulted
    /// for its lifetime.
    /// </summary>
    private string? _fault;

    public SemiJobStore(IStoragePathService storagePath, IJsonStore jsonStore, ILogService? logger = null)
    {
        ArgumentNullException.ThrowIfNull(storagePath);
        _jsonStore = jsonStore ?? throw new ArgumentNullException(nameof(jsonStore));
        _path = storagePath.GetStatePath("semi", "process-jobs.json");
        // Restore never throws out of the constructor; a bad file or failed rewrite only sets
        // _fault. If its rewrite fails, Write's fault text is replaced by the restore-failure text
        // that embeds the write message.
        Restore(logger);
    }

    public bool TryGetFault(out string reason)
    {
        // The only member that skips EnsureHealthy; when healthy it reports false with an empty
        // reason.
        lock (_gate) { reason = _fault ?? string.Empty; return _fault is not null; }
    }

    public SemiJobRecord? Get(string processJobId)
    {
        lock (_gate) { EnsureHealthy(); return _jobs.GetValueOrDefault(processJobId); }
    }

    public SemiControlRecord? GetControl(string commandId)
    {
        lock (_gate) { EnsureHealthy(); return _controls.GetValueOrDefault(commandId); }
    }

    public SemiJobRecord? Accept(SemiJob command, string payloadHash)
    {
        lock (_gate)
        {
            EnsureHealthy();
            // The CommandId match scans every record, while the ProcessJobId match is a key
            // lookup; a CommandId match wins when both exist.
            var sameCommand = _jobs.Values.SingleOrDefault(x => StringComparer.Ordinal.Equals(x.CommandId, command.CommandId));
            var sameJob = _jobs.GetValueOrDefault(command.ProcessJobId);
            // Traces: a new CommandId reusing an existing ProcessJobId finds that job, whose
            // CommandId differs, and throws; the same CommandId, JobId and hash under a new
            // ProcessJobId returns the earlier record and stores nothing.
            var existing = sameCommand ?? sameJob;
            if (existing is not null)
            {
                if (!StringComparer.Ordinal.Equals(existing.CommandId, command.CommandId)
                    || !StringComparer.Ordinal.Equals(existing.JobId, command.JobId)
                    || !StringComparer.Ordinal.Equals(existing.PayloadHash, payloadHash))
                    throw new SemiJobStoreException("SEMI.JOB.IDEMPOTENCY_CONFLICT", "CommandId 或 ProcessJobId 已被不同载荷占用。");
                // An exact replay returns the stored record unchanged, letting the caller tell a
                // repeat from a first submission.
                return existing;
            }
            SaveJob(command.ProcessJobId, new SemiJobRecord(command.CommandId, command.JobId, payloadHash,
                command.CorrelationId, Array.Empty<Guid>(), null, SemiJobStatus.Queued, Guid.Empty,
                string.Empty, string.Empty, "Unchanged", null, DateTimeOffset.UtcNow));
            // Null signals that the command was newly queued; the record starts in Queued and
            // waits for BindExecution to fill in activation, snapshot and chamber.
            return null;
        }
    }

    public SemiJobRecord BindExecution(string processJobId, Guid activationId, string flowBindingSnapshotId,
        string chamberKey, string materialStatus)
    {
        if (activationId == Guid.Empty) throw new ArgumentException("ActivationId 不能为空。", nameof(activationId));
        ArgumentException.ThrowIfNullOrWhiteSpace(flowBindingSnapshotId);
        ArgumentException.ThrowIfNullOrWhiteSpace(chamberKey);
        lock (_gate)
        {
            EnsureHealthy();
            if (!_jobs.TryGetValue(processJobId, out var old)) throw new SemiJobStoreException("SEMI.JOB.NOT_FOUND", $"ProcessJob {processJobId} 不存在。");
            // Only a Queued job can bind, so a second bind of the same job fails once it is
            // Running.
            if (old.Status != SemiJobStatus.Queued) throw new SemiJobStoreException("SEMI.JOB.STATE_CONFLICT", $"ProcessJob {processJobId} 当前状态 {old.Status}，不能绑定执行快照。");
            var next = old with
            {
                Status = SemiJobStatus.Running,
                ActivationId = activationId,
                FlowBindingSnapshotId = flowBindingSnapshotId,
                ChamberKey = chamberKey,
                MaterialStatus = materialStatus,
                UpdatedAt = DateTimeOffset.UtcNow
            };
            SaveJob(processJobId, next);
            return next;
        }
    }

    public SemiJobRecord Update(string processJobId, SemiJobStatus status, Guid? flowRunId = null,
        Guid? processRunId = null, string? reason = null, string? materialStatus = null)
    {
        lock (_gate)
        {
            EnsureHealthy();
            if (!_jobs.TryGetValue(processJobId, out var old)) throw new SemiJobStoreException("SEMI.JOB.NOT_FOUND", $"ProcessJob {processJobId} 不存在。");
            // Update enforces no status transition. Flow run ids accumulate without duplicates:
            // [a] plus a stays [a], plus b becomes [a, b]. Null processRunId or materialStatus
            // keeps the old value, but reason always overwrites, so a null reason clears
            // RecoveryReason.
            var ids = old.FlowRunIds.ToList();
            if (flowRunId is { } id && !ids.Contains(id)) ids.Add(id);
            var binding = old with
            {
                FlowRunIds = ids,
                ProcessRunId = processRunId ?? old.ProcessRunId,
                Status = status,
                RecoveryReason = reason,
                MaterialStatus = materialStatus ?? old.MaterialStatus,
                UpdatedAt = DateTimeOffset.UtcNow
            };
            SaveJob(processJobId, binding);
            return binding;
        }
    }

    public SemiJobRecord? GetLatest()
    {
        // Picks the record with the latest UpdatedAt, or null when no jobs exist; ties resolve by
        // dictionary enumeration order because the sort is stable.
        lock (_gate) { EnsureHealthy(); return _jobs.Values.OrderByDescending(x => x.UpdatedAt).FirstOrDefault(); }
    }

    public void SaveControl(SemiControlRecord record)
    {
        lock (_gate)
        {
            EnsureHealthy();
            // Replaying an equal record passes and still rewrites the file; a different record
            // under the same CommandId throws.
            if (_controls.TryGetValue(record.CommandId, out var existing) && existing != record)
                throw new SemiJobStoreException("SEMI.CONTROL.IDEMPOTENCY_CONFLICT", "控制 CommandId 已被不同载荷占用。");
            var next = new Dictionary<string, SemiControlRecord>(_controls, StringComparer.Ordinal) { [record.CommandId] = record };
            Write(new SemiJobStoreSnapshot(_jobs, next));
            _controls[record.CommandId] = record;
        }
    }

    private void SaveJob(string processJobId, SemiJobRecord binding)
    {
        // Builds the next job map on a copy, so a failed write leaves _jobs untouched and memory
        // matches what is on disk.
        var next = new Dictionary<string, SemiJobRecord>(_jobs, StringComparer.Ordinal) { [processJobId] = binding };
        Write(new SemiJobStoreSnapshot(next, _controls));
        _jobs[processJobId] = binding;
    }

    private void Restore(ILogService? logger)
    {
        try
        {
            if (!File.Exists(_path)) return;
            var snapshot = _jsonStore.ReadOrDefault<SemiJobStoreSnapshot>(_path);
            // A missing file means an empty, healthy store, but a present file that yields no
            // snapshot or lacks either section faults it.
            if (snapshot?.Jobs is null || snapshot.Controls is null)
            {
                _fault = "Semi Job 文件无法读取。";
                return;
            }
            foreach (var (processJobId, record) in snapshot.Jobs)
            {
                if (record is null || string.IsNullOrWhiteSpace(processJobId) || string.IsNullOrWhiteSpace(record.CommandId)
                    || string.IsNullOrWhiteSpace(record.JobId) || string.IsNullOrWhiteSpace(record.PayloadHash)
                    || string.IsNullOrWhiteSpace(record.CorrelationId))
                {
                    // Validation stops at the first bad job; jobs already copied stay in memory,
                    // but the fault blocks all access to them.
                    _fault = "Semi Job 文件包含无效记录。";
                    return;
                }
                // Queued, Prepared, Validated and Running jobs cannot be resumed after a restart,
                // so they are parked as RecoveryPending with material status Unknown; other
                // statuses load unchanged.
                _jobs[processJobId] = record.Status is SemiJobStatus.Queued or SemiJobStatus.Prepared or SemiJobStatus.Validated or SemiJobStatus.Running
                    ? record with
                    {
                        Status = SemiJobStatus.RecoveryPending,
                        MaterialStatus = "Unknown",
                        RecoveryReason = "进程重启后无法证明 FlowRun、ProcessRun 或 Material 终态。",
                        UpdatedAt = DateTimeOffset.UtcNow
                    }
                    : record;
            }
            foreach (var (commandId, record) in snapshot.Controls) _controls[commandId] = record;
            // Controls are copied without validation. The file is rewritten whenever any job is
            // RecoveryPending, including jobs already stored in that status.
            if (_jobs.Values.Any(x => x.Status == SemiJobStatus.RecoveryPending)) Write(new SemiJobStoreSnapshot(_jobs, _controls));
        }
        catch (Exception ex)
        {
            _fault = $"Semi Job 恢复失败：{ex.Message}";
            logger?.Error(_fault, ex);
        }
    }

    private void Write(SemiJobStoreSnapshot snapshot)
    {
        try { _jsonStore.WriteAtomic(_path, snapshot); }
        catch (Exception ex)
        {
            // Setting the fault before throwing means one failed write disables the store for all
            // later calls.
            _fault = $"Semi Job 写入失败：{ex.Message}";
            throw new SemiJobStoreException("SEMI.STORE.FAULTED", _fault, ex);
        }
    }

    private void EnsureHealthy()
    {
        if (_fault is not null) throw new SemiJobStoreException("SEMI.STORE.FAULTED", _fault);
    }
}

internal sealed class SemiJobStoreException : InvalidOperationException
{
    /// <summary>
    /// Code carries a stable machine-readable identifier alongside the localized message.
    /// </summary>
    public SemiJobStoreException(string code, string message, Exception? inner = null) : base(message, inner) => Code = code;
    public string Code { get; }
}

public sealed class WaferTrackingSnapshotDto
{
    public List<CarrierEntryDto> Carriers { get; set; } = new();
    public List<WaferEntryDto> Wafers { get; set; } = new();

    internal static WaferTrackingSnapshotDto Capture(
        IReadOnlyDictionary<string, Carrier> carriersByPort,
        IReadOnlyDictionary<string, Wafer> wafersById)
    {
        var dto = new WaferTrackingSnapshotDto();
        // Carriers are keyed by load port, so each entry records the port it was captured from.
        foreach (var (port, carrier) in carriersByPort)
            dto.Carriers.Add(new CarrierEntryDto
            {
                LoadPortId = port,
                CarrierId = carrier.CarrierId,
                SlotCount = carrier.SlotCount,
                LotId = carrier.LotId,
                Size = carrier.Size,
                State = carrier.State,
                SlotMapDigits = carrier.SlotMap.ToDigitString()
            });
        foreach (var wafer in wafersById.Values)
            dto.Wafers.Add(new WaferEntryDto
            {
                WaferId = wafer.WaferId,
                CarrierId = wafer.CarrierId,
                LotId = wafer.LotId,
                OriginLoadPortId = wafer.OriginLoadPortId,
                OriginSlot = wafer.OriginSlot,
                Size = wafer.Size,
                Kind = wafer.Kind,
                ProcessState = wafer.ProcessState,
                RecipeName = wafer.RecipeName,
                ProcessJobId = wafer.ProcessJobId
            });
        return dto;
    }

    /// <summary>
    /// Entries are written into the caller's dictionaries by key, overwriting matches and leaving
    /// other existing keys in place. Carriers lacking a port or id or with a non-positive slot
    /// count are skipped, as are wafers without an id.
    /// </summary>
    internal void Restore(
        IDictionary<string, Carrier> carriersByPort,
        IDictionary<string, Wafer> wafersById)
    {
        foreach (var entry in Carriers)
        {
            if (string.IsNullOrWhiteSpace(entry.LoadPortId) || string.IsNullOrWhiteSpace(entry.CarrierId) || entry.SlotCount <= 0) continue;
            var carrier = new Carrier(entry.CarrierId, entry.SlotCount)
            {
                LotId = entry.LotId,
                Size = entry.Size,
                State = entry.State,
                SlotMap = ParseSlotMap(entry.SlotMapDigits, entry.SlotCount)
            };
            carriersByPort[entry.LoadPortId] = carrier;
        }
        foreach (var entry in Wafers)
        {
            if (string.IsNullOrWhiteSpace(entry.WaferId)) continue;
            wafersById[entry.WaferId] = new Wafer(entry.WaferId)
            {
                CarrierId = entry.CarrierId,
                LotId = entry.LotId,
                OriginLoadPortId = entry.OriginLoadPortId,
                OriginSlot = entry.OriginSlot,
                Size = entry.Size,
                Kind = entry.Kind,
                ProcessState = entry.ProcessState,
                RecipeName = entry.RecipeName,
                ProcessJobId = entry.ProcessJobId
            };
        }
    }

    private static SlotMap ParseSlotMap(string? digits, int slotCount)
    {
        // A digit string shorter than the slot count yields an all-Unknown map, and extra
        // characters are ignored. For slotCount 3, "10" gives Unknown ×3, while "1023" gives
        // Wafer, Empty, CrossSlotted.
        if (string.IsNullOrEmpty(digits) || digits.Length < slotCount) return SlotMap.CreateUnknown(slotCount);
        var states = new SlotState[slotCount];
        for (var i = 0; i < slotCount; i++)
            states[i] = digits[i] switch { '0' => SlotState.Empty, '1' => SlotState.Wafer, '2' => SlotState.CrossSlotted, '3' => SlotState.Double, _ => SlotState.Unknown };
        return new SlotMap(states);
    }
}

public sealed class CarrierEntryDto
{
    public string LoadPortId { get; set; } = string.Empty;
    public string CarrierId { get; set; } = string.Empty;
    public int SlotCount { get; set; }
    public string LotId { get; set; } = string.Empty;
    public WaferSize Size { get; set; }
    public CarrierState State { get; set; }
    public string SlotMapDigits { get; set; } = string.Empty;
}

public sealed class WaferEntryDto
{
    public string WaferId { get; set; } = string.Empty;
    public string CarrierId { get; set; } = string.Empty;
    public string LotId { get; set; } = string.Empty;
    public string OriginLoadPortId { get; set; } = string.Empty;
    public int OriginSlot { get; set; }
    public WaferSize Size { get; set; }
    public SubstrateKind Kind { get; set; }
    public WaferProcessState ProcessState { get; set; }
    public string RecipeName { get; set; } = string.Empty;
    public string ProcessJobId { get; set; } = string.Empty;
}
