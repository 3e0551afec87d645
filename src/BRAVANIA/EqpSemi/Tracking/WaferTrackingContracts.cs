/*
 * Defines the data shapes and the service contract that load-port and wafer handling use to report
 * carrier and wafer events and to read wafer positions back from Material. A WaferSnapshot pairs a
 * Semi Wafer ledger entry with the Material location read for it, and splits that location into
 * carrier-slot and device-stage views by type test. HasPhysicalDrift flags the pair when they
 * disagree. With no location, any process state other than Unknown counts as drift; for example,
 * an Idle wafer with no Material location is drift. With a location that is not a device stage,
 * drift means the wafer's CarrierId differs, ignoring case, from the slot's carrier ID. Event
 * argument records check their inputs once, at construction.
 */
using BRAVANIA.EqpSemi.Models;
using BRAVANIA.Material.Commands;
using BRAVANIA.Material.Models;

namespace BRAVANIA.EqpSemi.Tracking;

/// <summary>载具行业事实发生变化的原因。</summary>
public enum CarrierTrackingChangeKind
{
    /// <summary>
    /// In WaferTrackingService each value comes from one notify call: Arrived from
    /// NotifyCarrierArrivedAsync, IdentificationRead or IdentificationFailed from
    /// NotifyCarrierIdReadAsync depending on readSucceeded, Mapped from NotifyCarrierMappedAsync,
    /// StateChanged from NotifyCarrierStateChangedAsync, and Departed from
    /// NotifyCarrierDepartedAsync.
    /// </summary>
    Arrived,
    IdentificationRead,
    IdentificationFailed,
    Mapped,
    StateChanged,
    Departed
}

/// <summary>只读 Material 物理位置快照。</summary>
public sealed record WaferPhysicalLocationSnapshot(
    MaterialLocation? Location,
    CarrierSlotLocation? CarrierSlot,
    DeviceStageLocation? DeviceStage
)
{
    /// <summary>Material 没有登记该晶圆的位置。</summary>
    public bool IsUnknown => Location is null;

    /// <summary>晶圆当前位于指定物理载具槽位。</summary>
    public bool IsInCarrier(string carrierId, int slot)
        => CarrierSlot is { } location
        && string.Equals(location.CarrierId, carrierId, StringComparison.OrdinalIgnoreCase)
        && location.Slot == slot;

    /// <summary>晶圆当前位于指定设备工位。</summary>
    public bool IsOnDevice(string deviceInstanceId, string stageKey)
        => DeviceStage is { } location
        && string.Equals(location.DeviceInstanceId, deviceInstanceId, StringComparison.OrdinalIgnoreCase)
        && string.Equals(location.StageKey, stageKey, StringComparison.OrdinalIgnoreCase);
}

/// <summary>晶圆行业账目和 Material 物理位置的一起快照。</summary>
public sealed record WaferSnapshot
{
    /// <summary>使用行业账目和 Material 物理位置构建对象。</summary>
    public WaferSnapshot(Wafer wafer, MaterialRef materialRef, MaterialLocation? location)
    {
        // A null wafer or reference throws here, so consumers of a snapshot can rely on both being
        // present.
        Wafer = wafer ?? throw new ArgumentNullException(nameof(wafer));
        MaterialRef = materialRef ?? throw new ArgumentNullException(nameof(materialRef));
        // Each view is null unless the inner Location is of that type. A null location therefore
        // leaves all three null, and IsUnknown is true.
        PhysicalLocation = new WaferPhysicalLocationSnapshot(
            location,
            location?.Location as CarrierSlotLocation,
            location?.Location as DeviceStageLocation);
    }

    /// <summary>晶圆行业账目。</summary>
    public Wafer Wafer { get; }

    /// <summary>Material 物理事实引用。</summary>
    public MaterialRef MaterialRef { get; }

    /// <summary>Material 物理事实快照。</summary>
    public WaferPhysicalLocationSnapshot PhysicalLocation { get; }

    /// <summary>构建快照时是否发现行业与物理位置不一致。</summary>
    public bool HasPhysicalDrift => PhysicalLocation.IsUnknown ? Wafer.ProcessState != WaferProcessState.Unknown : PhysicalLocation.DeviceStage is null && !string.Equals(Wafer.CarrierId, PhysicalLocation.CarrierSlot?.CarrierId, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Semi 行业晶圆账目发生状态变化。</summary>
public sealed record WaferProcessStateChangedEventArgs
{
    /// <summary>使用行业账目变化构建事件参数。</summary>
    public WaferProcessStateChangedEventArgs(Wafer wafer, WaferProcessState previousState, WaferProcessState currentState)
    {
        // The two states are stored as passed. WaferTrackingService passes the requested state as
        // CurrentState, even when its state machine refused the trigger and the state had to be
        // forced.
        Wafer = wafer ?? throw new ArgumentNullException(nameof(wafer));
        PreviousState = previousState;
        CurrentState = currentState;
    }

    /// <summary>更新后的晶圆行业账目。</summary>
    public Wafer Wafer { get; }

    /// <summary>状态变化之前的行业流程状态。</summary>
    public WaferProcessState PreviousState { get; }

    /// <summary>状态变化之后的行业流程状态。</summary>
    public WaferProcessState CurrentState { get; }
}

/// <summary>Semi 行业载具事实发生变化。</summary>
public sealed record CarrierTrackingChangedEventArgs
{
    /// <summary>使用行业账目变化构建事件参数。</summary>
    public CarrierTrackingChangedEventArgs(string loadPortId, CarrierTrackingChangeKind changeKind, Carrier carrier)
    {
        // Blank or whitespace-only port IDs are rejected before the carrier null check, so a call
        // with both faults reports the port ID.
        if (string.IsNullOrWhiteSpace(loadPortId)) throw new ArgumentException("LoadPort 标识不能为空。", nameof(loadPortId));
        LoadPortId = loadPortId;
        ChangeKind = changeKind;
        Carrier = carrier ?? throw new ArgumentNullException(nameof(carrier));
    }

    /// <summary>载具所在 LoadPort。</summary>
    public string LoadPortId { get; }

    /// <summary>变化原因。</summary>
    public CarrierTrackingChangeKind ChangeKind { get; }

    /// <summary>更新后的载具行业账目。</summary>
    public Carrier Carrier { get; }
}

/// <summary>查询和登记 Semi 行业晶圆账目的公开合同。</summary>
public interface IWaferTrackingService
{
    /// <summary>登记载具已到达 LoadPort。</summary>
    Task NotifyCarrierArrivedAsync(string loadPortId, Carrier carrier, CancellationToken cancellationToken = default);

    /// <summary>登记载具 ID 读取成功或失败。</summary>
    Task NotifyCarrierIdReadAsync(
        string loadPortId,
        string carrierId,
        bool readSucceeded,
        CancellationToken cancellationToken = default);

    /// <summary>按 SlotMap 批量登记 Material 物理位置并创建晶圆行业账目。</summary>
    Task NotifyCarrierMappedAsync(string loadPortId, SlotMap slotMap, CancellationToken cancellationToken = default);

    /// <summary>登记载具已离开 LoadPort，但不清除 Material 物理位置。</summary>
    Task NotifyCarrierDepartedAsync(string loadPortId, CancellationToken cancellationToken = default);

    /// <summary>登记载具状态变化。</summary>
    Task NotifyCarrierStateChangedAsync(string loadPortId, CarrierState state, CancellationToken cancellationToken = default);

    /// <summary>通过 Material 契约登记晶圆行业流程状态。</summary>
    Task NotifyWaferProcessStateChangedAsync(
        MaterialRef material,
        WaferProcessState state,
        string recipeName = "",
        CancellationToken cancellationToken = default);

    /// <summary>按 LoadPort 只读查询当前载具行业账目，不创建状态机或设备。</summary>
    Carrier? GetCarrier(string loadPortId);

    /// <summary>只读查询指定 Wafer 的行业账目，不读取或修改 Material 物理位置。</summary>
    Wafer? FindWafer(MaterialRef material);

    /// <summary>只读查询指定 Wafer，并在读取调用时附带最新物理位置。</summary>
    Task<WaferSnapshot?> GetWaferAsync(MaterialRef material, CancellationToken cancellationToken = default);

    /// <summary>只读查询一个物理位置包含的所有 Wafer，并附带最新物理状态。</summary>
    Task<IReadOnlyList<WaferSnapshot>> GetWafersAtAsync(
        PositionRef position,
        CancellationToken cancellationToken = default);

    /// <summary>撷取所有 Wafer 行业账目和当时的物理位置快照。</summary>
    Task<IReadOnlyList<WaferSnapshot>> SnapshotAsync(CancellationToken cancellationToken = default);
}
