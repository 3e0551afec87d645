/*
 * Enumerations for slot, carrier, wafer, size and substrate values. The first member of each is
 * its default, so new Carrier and Wafer objects start with Unknown state and size and with kind
 * Product.
 */
namespace BRAVANIA.EqpSemi.Models;

/// <summary>SlotMap 中单个槽位的检测结果。</summary>
public enum SlotState
{
    Unknown,
    Empty,
    Wafer,
    CrossSlotted,
    Double,
    Error,
    Processed,
    Crossed
}

/// <summary>载具在 LoadPort 上的行业状态，每个载具触发器对应一个目标状态。</summary>
public enum CarrierState
{
    Unknown,
    Arrived,
    IdVerified,
    IdFailed,
    Mapped,
    Departed
}

/// <summary>晶圆行业流程状态。</summary>
public enum WaferProcessState
{
    Unknown,
    Idle,
    Aligned,
    InProcess,
    Processed,
    Crossed,
    Rejected,
    Unprocessed,
    Aborted,
    Skipped
}

/// <summary>晶圆尺寸。</summary>
public enum WaferSize
{
    Unknown,
    Mm200,
    Mm300
}

/// <summary>基板种类。</summary>
public enum SubstrateKind
{
    Product,
    Dummy,
    Monitor
}
