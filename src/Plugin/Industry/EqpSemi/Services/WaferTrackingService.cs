/*
 * Keeps the Semi carrier ledger, keyed by load port, and the wafer ledger, keyed by wafer ID, in
 * memory, with a state machine beside each entry. Physical positions live only in the Material
 * ledger: mapping writes slot occupancy there, and the query methods read locations back to build
 * WaferSnapshot objects. Every Notify method follows the same order: check arguments, await
 * _updateGate, change the dictionaries under _gate, persist the whole ledger to JSON, then publish
 * an event. Material calls are awaited outside _gate but inside _updateGate, so two updates never
 * interleave across an await. The constructor restores the JSON file before any call, and rebuilds
 * a machine for each restored entry.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Prism.Events;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.EqpSemi.Events;
using BRAVANIA.EqpSemi.Models;
using BRAVANIA.EqpSemi.StateMachines;
using BRAVANIA.EqpSemi.Tracking;
using BRAVANIA.Material.Abstractions;
using BRAVANIA.Material.Commands;
using BRAVANIA.Material.Models;
using BRAVANIA.Plugin.SDK.Registration;
using Plugin.Industry.EqpSemi.Persistence;

namespace Plugin.Industry.EqpSemi.Services;

/// <summary>
/// Semi 晶圆账目服务。所有物理位置都经由 Material 契约读取和登记；本类只负责
/// 行业语义、状态机和发布改变事件。
/// </summary>
[Singleton<IWaferTrackingService>]
public sealed class WaferTrackingService : IWaferTrackingService, IDisposable
{
    private readonly IMaterialLedger _material;
    private readonly ILogService? _logger;
    private readonly IStoragePathService? _storagePath;
    private readonly IJsonStore? _jsonStore;
    private readonly IEventAggregator? _eventBus;
    private readonly IStateMachineRegistry? _stateMachineRegistry;
    /// <summary>
    /// Guards the four dictionaries and the Carrier and Wafer objects they hold. It is only taken
    /// briefly and is never held across an await.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Lets one Notify call run at a time, including its awaited Material calls. The query methods
    /// do not take it, so they can run during an update.
    /// </summary>
    private readonly SemaphoreSlim _updateGate = new(1, 1);
    /// <summary>
    /// All four dictionaries compare keys case-insensitively, so "LP1" and "lp1" name the same
    /// port. Nothing in this class removes entries from _wafersById or _waferMachinesById; carrier
    /// entries leave only on departure.
    /// </summary>
    private readonly Dictionary<string, Carrier> _carriersByPort = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, CarrierStateMachine> _machinesByPort = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, WaferStateMachine> _waferMachinesById = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Wafer> _wafersById = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>构建晶圆账目服务，并在构造时同步加载 Carrier / Wafer 的持久化账目。</summary>
    public WaferTrackingService(
        IMaterialLedger material,
        IStoragePathService? storagePath = null,
        IJsonStore? jsonStore = null,
        ILogService? logger = null,
        IEventAggregator? eventBus = null,
        IStateMachineRegistry? stateMachineRegistry = null)
    {
        _material = material ?? throw new ArgumentNullException(nameof(material));
        _storagePath = storagePath;
        _jsonStore = jsonStore;
        _logger = logger;
        _eventBus = eventBus;
        _stateMachineRegistry = stateMachineRegistry;
        // Restore runs first so that the loops below create one machine per restored carrier and
        // wafer, each starting from its persisted state.
        TryRestore();
        // Registering these machines at construction means the registry already lists them before
        // any notify call arrives.
        lock (_gate)
        {
            foreach (var pair in _carriersByPort)
            {
                GetOrCreateCarrierMachineLocked(pair.Key, pair.Value.State);
            }

            foreach (var pair in _wafersById)
            {
                GetOrCreateWaferMachineLocked(pair.Key, pair.Value.ProcessState);
            }
        }
    }

    /// <inheritdoc />
    public async Task NotifyCarrierArrivedAsync(string loadPortId, Carrier carrier, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(loadPortId);
        ArgumentNullException.ThrowIfNull(carrier);
        // Arguments are checked before the wait. A cancelled wait throws before the try block, so
        // nothing changes and Release is not called for a slot that was never taken.
        await _updateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (_gate)
            {
                // Only a carrier in Unknown state is driven through ArrivedAtPort; the machine's
                // resulting state is copied back into the carrier.
                if (carrier.State == CarrierState.Unknown)
                {
                    // SyncState is needed because the port may keep a machine from an earlier
                    // carrier in some other state; the machine is created only when the port has
                    // none.
                    var machine = GetOrCreateCarrierMachineLocked(loadPortId, carrier.State);
                    machine.SyncState(carrier.State);
                    machine.Fire(CarrierTrigger.ArrivedAtPort);
                    carrier.State = machine.Current;
                }
                else
                {
                    // Material 可能已经处于持久化物理状态；不能再发 ArrivedAtPort 让状态机回退。
                    GetOrCreateCarrierMachineLocked(loadPortId, carrier.State).SyncState(carrier.State);
                }
                // An arrival on an occupied port replaces the carrier entry. The port's existing
                // state machine is reused, not recreated, and starts from the new carrier's state.
                _carriersByPort[loadPortId] = carrier;
            }
            // Persist takes its own lock to capture the snapshot and writes the file outside
            // _gate.
            Persist();
            _logger?.Info($"载具到站：{loadPortId} ← {carrier.CarrierId}");
            // The event is published after the file write and while _updateGate is still held.
            RaiseCarrierChanged(new CarrierTrackingChangedEventArgs(loadPortId, CarrierTrackingChangeKind.Arrived, carrier));
        }
        finally
        {
            _updateGate.Release();
        }
    }

    /// <inheritdoc />
    public async Task NotifyCarrierIdReadAsync(
        string loadPortId,
        string carrierId,
        bool readSucceeded,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(loadPortId);
        ArgumentException.ThrowIfNullOrWhiteSpace(carrierId);
        await _updateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Carrier carrier;
            lock (_gate)
            {
                // Throws InvalidOperationException when no carrier was registered at the port, so
                // arrival must be reported before the ID read.
                carrier = RequireCarrierLocked(loadPortId);
                var machine = GetOrCreateCarrierMachineLocked(loadPortId, carrier.State);
                // 读到的 ID 与登记的载具不同：以读到的 ID 创建新账目，沿用原有槽位与批次信息。
                if (readSucceeded && !string.Equals(carrier.CarrierId, carrierId, StringComparison.Ordinal))
                {
                    machine.Fire(CarrierTrigger.IdRead);
                    carrier = new Carrier(carrierId, carrier.SlotCount)
                    {
                        LotId = carrier.LotId,
                        Size = carrier.Size,
                        State = machine.Current,
                        SlotMap = carrier.SlotMap
                    };
                    _carriersByPort[loadPortId] = carrier;
                }
                else
                {
                    // A failed read fires IdReadFailedOrDiscordant, and a matching read fires
                    // IdRead. The Fire result is not checked, and the carrier simply takes
                    // whatever state the machine reports.
                    machine.Fire(readSucceeded ? CarrierTrigger.IdRead : CarrierTrigger.IdReadFailedOrDiscordant);
                    carrier.State = machine.Current;
                }
            }
            Persist();
            var kind = readSucceeded
                ? CarrierTrackingChangeKind.IdentificationRead
                : CarrierTrackingChangeKind.IdentificationFailed;
            RaiseCarrierChanged(new CarrierTrackingChangedEventArgs(loadPortId, kind, carrier));
        }
        finally
        {
            _updateGate.Release();
        }
    }

    /// <inheritdoc />
    public async Task NotifyCarrierMappedAsync(string loadPortId, SlotMap slotMap, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(loadPortId);
        ArgumentNullException.ThrowIfNull(slotMap);
        await _updateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Carrier carrier;
            lock (_gate)
            {
                carrier = RequireCarrierLocked(loadPortId);
                // The map must cover exactly the carrier's slots, because the commit below walks
                // 1..carrier.SlotCount and the wafer builder walks 1..slotMap.SlotCount.
                if (carrier.SlotCount != slotMap.SlotCount)
                {
                    throw new InvalidOperationException(
                        $"载具 {carrier.CarrierId} 槽位数为 {carrier.SlotCount}，Mapping 返回 {slotMap.SlotCount}。");
                }
            }

            // These Wafer objects stay outside the ledger until the commit succeeds, so a failed
            // commit leaves the ledger, SlotMap and carrier state unchanged. Registrations already
            // sent to Material are not undone here.
            var mappedWafers = CreateMappedWafers(carrier, loadPortId, slotMap);
            await CommitSlotMapAsync(carrier, loadPortId, slotMap, mappedWafers, cancellationToken)
                .ConfigureAwait(false);

            lock (_gate)
            {
                // Rejects the commit if the port's entry was removed or replaced by a different
                // Carrier object after the first lock was released.
                if (!_carriersByPort.TryGetValue(loadPortId, out var current) || !ReferenceEquals(current, carrier))
                {
                    throw new InvalidOperationException($"LoadPort {loadPortId} 的载具在 Mapping 提交期间发生变化。");
                }
                var machine = GetOrCreateCarrierMachineLocked(loadPortId, carrier.State);
                // The SlotMap and state change are applied together under the lock, only after
                // Material accepted the occupancy.
                carrier.SlotMap = slotMap;
                machine.Fire(CarrierTrigger.MappingDone);
                carrier.State = machine.Current;
                foreach (var wafer in mappedWafers)
                {
                    // Re-mapping the same carrier overwrites wafers with the same derived ID,
                    // resetting their process state from the map. Their existing state machines
                    // are kept and reset to the same state.
                    _wafersById[wafer.WaferId] = wafer;
                    // SyncState brings an existing machine for this wafer ID back to the state
                    // derived from the map.
                    GetOrCreateWaferMachineLocked(wafer.WaferId, wafer.ProcessState).SyncState(wafer.ProcessState);
                }
            }
            Persist();
            _logger?.Info($"载具 Mapping 登记：{loadPortId} {slotMap.ToDigitString()}");
            RaiseCarrierChanged(new CarrierTrackingChangedEventArgs(loadPortId, CarrierTrackingChangeKind.Mapped, carrier));
        }
        finally
        {
            _updateGate.Release();
        }
    }

    /// <inheritdoc />
    public async Task NotifyCarrierDepartedAsync(string loadPortId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(loadPortId);
        await _updateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Carrier carrier;
            lock (_gate)
            {
                carrier = RequireCarrierLocked(loadPortId);
            }

            // Counted before the carrier is removed, by awaiting Material outside the lock. The
            // result only drives a warning, and no wafer entry or Material location is changed.
            var strandedCount = await CountOutsideCarrierAsync(carrier, cancellationToken).ConfigureAwait(false);
            lock (_gate)
            {
                // Fetching, or creating, the machine before removing it gives Depart a machine to
                // fire on. The detached machine still sets carrier.State, so the Departed event
                // carries the final state.
                var machine = GetOrCreateCarrierMachineLocked(loadPortId, carrier.State);
                _carriersByPort.Remove(loadPortId);
                _machinesByPort.Remove(loadPortId);
                _stateMachineRegistry?.Unregister(machine.MachineId);
                machine.Fire(CarrierTrigger.Depart);
                carrier.State = machine.Current;
            }
            // The persisted file no longer holds this port's carrier, but its wafers stay in the
            // wafer ledger.
            Persist();
            if (strandedCount > 0)
            {
                _logger?.Warn($"载具 {carrier.CarrierId} 离站时仍有 {strandedCount} 片晶圆位于载具外，Material 位置保持不变");
            }
            RaiseCarrierChanged(new CarrierTrackingChangedEventArgs(loadPortId, CarrierTrackingChangeKind.Departed, carrier));
        }
        finally
        {
            _updateGate.Release();
        }
    }

    /// <inheritdoc />
    public async Task NotifyCarrierStateChangedAsync(string loadPortId, CarrierState state, CancellationToken cancellationToken = default)
    {
        // No argument check happens here. A null port ID fails inside the dictionary lookup with
        // ArgumentNullException, and an unknown port throws InvalidOperationException.
        await _updateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Carrier carrier;
            lock (_gate)
            {
                carrier = RequireCarrierLocked(loadPortId);
                // The state is set directly without a trigger, and the machine is forced to match,
                // so this can express any transition.
                carrier.State = state;
                GetOrCreateCarrierMachineLocked(loadPortId, state).SyncState(state);
            }
            Persist();
            RaiseCarrierChanged(new CarrierTrackingChangedEventArgs(loadPortId, CarrierTrackingChangeKind.StateChanged, carrier));
        }
        finally
        {
            _updateGate.Release();
        }
    }

    /// <inheritdoc />
    public async Task NotifyWaferProcessStateChangedAsync(
        MaterialRef material,
        WaferProcessState state,
        string recipeName = "",
        CancellationToken cancellationToken = default)
    {
        // Rejects anything but a Semi Wafer reference with a non-blank ID before waiting on the
        // gate.
        ValidateWaferRef(material);
        await _updateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Wafer wafer;
            WaferProcessState previous;
            lock (_gate)
            {
                // The ledger key is the reference's MaterialId, matched case-insensitively.
                wafer = RequireWaferLocked(material.MaterialId);
                previous = wafer.ProcessState;
                var machine = GetOrCreateWaferMachineLocked(wafer.WaferId, previous);
                var trigger = ToWaferTrigger(state);
                // A refused trigger is logged and the machine is forced to the requested state.
                // For example, Idle to Processed, if refused, still ends with ProcessState
                // Processed.
                if (!machine.Fire(trigger))
                {
                    _logger?.Warn($"晶圆 {wafer.WaferId} 状态登记 {previous} → {state} 被状态机拒绝，按行业账目强制对齐");
                    machine.SyncState(state);
                }

                wafer.ProcessState = machine.Current;
                // An empty or null recipe name keeps the wafer's previous recipe.
                if (!string.IsNullOrEmpty(recipeName))
                {
                    wafer.RecipeName = recipeName;
                }
            }
            Persist();
            RaiseWaferProcessStateChanged(new WaferProcessStateChangedEventArgs(wafer, previous, state));
        }
        finally
        {
            _updateGate.Release();
        }
    }

    /// <inheritdoc />
    public Carrier? GetCarrier(string loadPortId)
    {
        // Returns the live Carrier object, which later Notify calls mutate in place (State,
        // SlotMap), not a copy.
        lock (_gate)
        {
            return _carriersByPort.TryGetValue(loadPortId, out var carrier) ? carrier : null;
        }
    }

    /// <inheritdoc />
    public Wafer? FindWafer(MaterialRef material)
    {
        // A foreign or malformed reference yields null here, whereas the Notify path throws for
        // the same input.
        if (!IsWaferRef(material))
        {
            return null;
        }
        lock (_gate)
        {
            return _wafersById.TryGetValue(material.MaterialId, out var wafer) ? wafer : null;
        }
    }

    /// <inheritdoc />
    public async Task<WaferSnapshot?> GetWaferAsync(MaterialRef material, CancellationToken cancellationToken = default)
    {
        // The ledger entry and the location are read at different moments without _updateGate, so
        // a concurrent update can make the pair disagree.
        var wafer = FindWafer(material);
        if (wafer is null)
        {
            return null;
        }
        var location = await _material.GetLocationAsync(material, cancellationToken).ConfigureAwait(false);
        return new WaferSnapshot(wafer, material, location);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<WaferSnapshot>> GetWafersAtAsync(
        PositionRef position,
        CancellationToken cancellationToken = default)
    {
        var occupancy = await _material.GetOccupancyAsync(position, cancellationToken).ConfigureAwait(false);
        if (occupancy is null)
        {
            // A position that Material does not know yields an empty list rather than an error.
            return [];
        }

        var result = new List<WaferSnapshot>(occupancy.Materials.Count);
        foreach (var material in occupancy.Materials)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Occupants that are not Semi wafers, or are absent from the ledger, are left out, so
            // the result can be shorter than occupancy.Materials.
            var wafer = FindWafer(material);
            if (wafer is null)
            {
                continue;
            }
            var location = await _material.GetLocationAsync(material, cancellationToken).ConfigureAwait(false);
            result.Add(new WaferSnapshot(wafer, material, location));
        }
        return result;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<WaferSnapshot>> SnapshotAsync(CancellationToken cancellationToken = default)
    {
        Wafer[] wafers;
        lock (_gate)
        {
            // Copies the wafers under the lock, then reads each location without holding it. The
            // reference is rebuilt from WaferId because the ledger does not store it.
            wafers = [.. _wafersById.Values];
        }
        var result = new List<WaferSnapshot>(wafers.Length);
        foreach (var wafer in wafers)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var material = SemiRefs.Wafer(wafer.WaferId);
            var location = await _material.GetLocationAsync(material, cancellationToken).ConfigureAwait(false);
            result.Add(new WaferSnapshot(wafer, material, location));
        }
        return result;
    }

    /// <summary>
    /// Writes a whole slot map to Material in one synchronisation. For each slot 1..SlotCount it
    /// registers the slot as a capacity-1 Valid position, registers the wafer with an unknown
    /// location if Material has none, and reads the slot's occupancy version. It then sends every
    /// slot's desired contents in one SyncOccupancy call. For example, a 25-slot carrier with
    /// wafers in slots 1 and 3 produces 25 changes: two name one wafer each and 23 are empty, which
    /// clears those slots.
    /// </summary>
    private async Task CommitSlotMapAsync(
        Carrier carrier,
        string loadPortId,
        SlotMap slotMap,
        IReadOnlyList<Wafer> wafers,
        CancellationToken cancellationToken)
    {
        // ToDictionary would throw on a repeated OriginSlot. CreateMappedWafers builds at most one
        // wafer per slot, so the keys stay unique.
        var wafersBySlot = wafers.ToDictionary(static item => item.OriginSlot);
        // All registrations in one commit share this evidence, which records the load port and the
        // map digits.
        var evidence = new MaterialEvidence(
            "Semi.SlotMap",
            $"Carrier:{carrier.CarrierId}",
            DateTimeOffset.UtcNow,
            $"LoadPort={loadPortId};Map={slotMap.ToDigitString()}");
        var changes = new List<OccupancyChange>(carrier.SlotCount);
        for (var slot = 1; slot <= carrier.SlotCount; slot++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var position = SemiRefs.Slot(carrier.CarrierId, slot);
            EnsureSucceeded(
                await _material.RegisterPositionAsync(
                        new RegisterPositionCommand(
                            new PositionDef(position, 1),
                            evidence,
                            OccupancyState.Valid),
                        cancellationToken)
                    .ConfigureAwait(false),
                $"登记载具槽位 {position}");

            // An empty desired list means the slot must hold nothing after the sync, whatever it
            // held before.
            var desired = Array.Empty<MaterialRef>();
            if (wafersBySlot.TryGetValue(slot, out var wafer))
            {
                var material = SemiRefs.Wafer(wafer.WaferId);
                var currentLocation = await _material.GetLocationAsync(material, cancellationToken).ConfigureAwait(false);
                // A wafer that Material already places somewhere is not re-registered; the sync
                // below moves it into this slot.
                if (currentLocation is null)
                {
                    EnsureSucceeded(
                        await _material.RegisterMaterialAsync(
                                new RegisterMaterialCommand(
                                    material,
                                    new UnknownLocation("等待 SlotMap 确认槽位。"),
                                    evidence),
                                cancellationToken)
                            .ConfigureAwait(false),
                        $"登记晶圆 {material}");
                }
                desired = [material];
            }

            // A slot registered just above but not returned by Material aborts the whole commit
            // before anything is synchronised.
            var occupancy = await _material.GetOccupancyAsync(position, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException($"Material Kernel 未返回已登记槽位 {position}。");
            changes.Add(new OccupancyChange(position, desired, occupancy.Version));
        }

        // Any failed Material result, here or above, becomes an InvalidOperationException carrying
        // the operation text, Material's error code and its message.
        EnsureSucceeded(
            await _material.SyncOccupancyAsync(new SyncOccupancyCommand(changes, evidence), cancellationToken)
                .ConfigureAwait(false),
            $"原子提交载具 {carrier.CarrierId} 的 SlotMap 占用");
    }

    /// <summary>
    /// Builds one Wafer per occupied slot. Empty and Error slots are skipped; Processed or Crossed
    /// slots start as Processed, and any other slot state starts as Idle. Wafer.DeriveId gives the
    /// same ID for the same carrier and slot, which is why re-mapping overwrites entries. For
    /// example, slot 3 marked Crossed gives a wafer with OriginSlot 3 and ProcessState Processed.
    /// </summary>
    private static IReadOnlyList<Wafer> CreateMappedWafers(
        Carrier carrier,
        string loadPortId,
        SlotMap slotMap)
    {
        var result = new List<Wafer>();
        for (var slot = 1; slot <= slotMap.SlotCount; slot++)
        {
            var state = slotMap.GetState(slot);
            if (state is SlotState.Empty or SlotState.Error)
            {
                continue;
            }
            var wafer = new Wafer(Wafer.DeriveId(carrier.CarrierId, slot))
            {
                CarrierId = carrier.CarrierId,
                LotId = carrier.LotId,
                OriginLoadPortId = loadPortId,
                OriginSlot = slot,
                Size = carrier.Size,
                ProcessState = state is SlotState.Processed or SlotState.Crossed
                    ? WaferProcessState.Processed
                    : WaferProcessState.Idle
            };
            result.Add(wafer);
        }
        return result;
    }

    /// <summary>
    /// Counts the ledger wafers of this carrier, matched by CarrierId ignoring case, that are not
    /// at a position owned by the carrier. A wafer with no Material location, or at a non-position
    /// location, counts as outside.
    /// </summary>
    private async Task<int> CountOutsideCarrierAsync(Carrier carrier, CancellationToken cancellationToken)
    {
        Wafer[] wafers;
        lock (_gate)
        {
            wafers = [.. _wafersById.Values.Where(item =>
                string.Equals(item.CarrierId, carrier.CarrierId, StringComparison.OrdinalIgnoreCase))];
        }

        var owner = PositionOwnerRef.FromContainer(SemiRefs.Carrier(carrier.CarrierId));
        var count = 0;
        foreach (var wafer in wafers)
        {
            var location = await _material.GetLocationAsync(SemiRefs.Wafer(wafer.WaferId), cancellationToken)
                .ConfigureAwait(false);
            if (location?.Location is not PositionLocation position || position.Position.OwnerRef != owner)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Must be called while holding _gate. An unknown port throws InvalidOperationException.
    /// </summary>
    private Carrier RequireCarrierLocked(string loadPortId)
    {
        return _carriersByPort.TryGetValue(loadPortId, out var carrier)
            ? carrier
            : throw new InvalidOperationException($"LoadPort {loadPortId} 上没有登记载具。");
    }

    private Wafer RequireWaferLocked(string waferId)
    {
        return _wafersById.TryGetValue(waferId, out var wafer)
            ? wafer
            : throw new InvalidOperationException($"晶圆 {waferId} 不在 Semi 行业账目中。");
    }

    /// <summary>
    /// The initial state is used only when the port has no machine yet. Any existing machine is
    /// returned as it is, which is why callers often follow with SyncState.
    /// </summary>
    private CarrierStateMachine GetOrCreateCarrierMachineLocked(string loadPortId, CarrierState initial)
    {
        if (_machinesByPort.TryGetValue(loadPortId, out var machine))
        {
            return machine;
        }
        machine = new CarrierStateMachine(
            CarrierStateMachine.CreateMachineId(loadPortId),
            initial,
            $"载具状态机 {loadPortId}",
            _logger);
        _machinesByPort[loadPortId] = machine;
        // Unregistering the ID first keeps a stale registry entry with the same machine ID from
        // blocking the new registration.
        _stateMachineRegistry?.Unregister(machine.MachineId);
        _stateMachineRegistry?.Register(machine);
        return machine;
    }

    private WaferStateMachine GetOrCreateWaferMachineLocked(string waferId, WaferProcessState initial)
    {
        if (_waferMachinesById.TryGetValue(waferId, out var machine))
        {
            return machine;
        }
        machine = new WaferStateMachine(
            WaferStateMachine.CreateMachineId(waferId),
            initial,
            $"晶圆状态机 {waferId}",
            _logger);
        _waferMachinesById[waferId] = machine;
        _stateMachineRegistry?.Unregister(machine.MachineId);
        _stateMachineRegistry?.Register(machine);
        return machine;
    }

    /// <summary>
    /// Unknown, and any state not listed, maps to Fault.
    /// </summary>
    private static WaferTrigger ToWaferTrigger(WaferProcessState target)
    {
        return target switch
        {
            WaferProcessState.Idle => WaferTrigger.Idle,
            WaferProcessState.Aligned => WaferTrigger.Aligned,
            WaferProcessState.Processed => WaferTrigger.Processed,
            WaferProcessState.Crossed => WaferTrigger.Crossed,
            WaferProcessState.Rejected => WaferTrigger.Reject,
            _ => WaferTrigger.Fault
        };
    }

    private void Persist()
    {
        // Without both a storage path and a JSON store, the service runs in memory only and
        // Restore also does nothing.
        if (_storagePath is null || _jsonStore is null)
        {
            return;
        }
        WaferTrackingSnapshotDto snapshot;
        lock (_gate)
        {
            snapshot = WaferTrackingSnapshotDto.Capture(_carriersByPort, _wafersById);
        }
        // Only I/O and access errors are logged and swallowed. Any other exception reaches the
        // Notify caller after the in-memory change was already made.
        try
        {
            _jsonStore.WriteAtomic(_storagePath.GetStatePath("semi", "tracking.json"), snapshot);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger?.Error($"Semi 行业快照写入失败：{ex.Message}");
        }
    }

    /// <summary>
    /// A missing file, or an I/O, access or JSON error, leaves the dictionaries as they were, so
    /// the service starts from whatever was restored. Other exceptions propagate out of the
    /// constructor.
    /// </summary>
    private void TryRestore()
    {
        if (_storagePath is null || _jsonStore is null)
        {
            return;
        }
        try
        {
            var path = _storagePath.GetStatePath("semi", "tracking.json");
            if (!File.Exists(path))
            {
                return;
            }
            var snapshot = _jsonStore.ReadOrDefault<WaferTrackingSnapshotDto>(path);
            snapshot?.Restore(_carriersByPort, _wafersById);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger?.Warn($"Semi 行业快照恢复失败（按空状态启动）：{ex.Message}");
        }
    }

    /// <summary>
    /// Domain and type are compared case-sensitively, although the MaterialId lookup that follows
    /// ignores case.
    /// </summary>
    private static bool IsWaferRef(MaterialRef material)
    {
        // The type literal must stay equal to the one used by SemiRefs.Wafer, or the service's
        // own refs would fail validation.
        return string.Equals(material.DomainId, SemiMaterialIds.DomainId, StringComparison.Ordinal)
            && string.Equals(material.MaterialTypeId, "Wafer", StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(material.MaterialId);
    }

    private static void ValidateWaferRef(MaterialRef material)
    {
        if (!IsWaferRef(material))
        {
            throw new ArgumentException($"MaterialRef '{material}' 不是有效的 Semi Wafer 引用。", nameof(material));
        }
    }

    private static void EnsureSucceeded<T>(MaterialResult<T> result, string operation)
        where T : class
    {
        if (!result.Succeeded)
        {
            throw new InvalidOperationException($"{operation}失败：{result.ErrorCode} {result.Message}");
        }
    }

    /// <summary>
    /// Publishing is skipped when no event aggregator was supplied, and the same holds for the
    /// wafer event below.
    /// </summary>
    private void RaiseCarrierChanged(CarrierTrackingChangedEventArgs args)
    {
        _eventBus?.GetEvent<PubSubEvent<CarrierTrackingChangedEvent>>().Publish(new CarrierTrackingChangedEvent(args));
    }

    private void RaiseWaferProcessStateChanged(WaferProcessStateChangedEventArgs args)
    {
        _eventBus?.GetEvent<PubSubEvent<WaferProcessStateChangedEvent>>().Publish(new WaferProcessStateChangedEvent(args));
    }

    /// <inheritdoc />
    public void Dispose() => _updateGate.Dispose();
}
