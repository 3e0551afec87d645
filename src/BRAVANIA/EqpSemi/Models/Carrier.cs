/*
 * Holds one carrier's identity, slot count, lot, size and state. The slot map starts with every
 * slot Unknown until a caller assigns a measured map.
 */
namespace BRAVANIA.EqpSemi.Models;

/// <summary>LoadPort 上一个载具的行业账目。</summary>
public sealed class Carrier
{
    public Carrier(string carrierId, int slotCount)
    {
        CarrierId = carrierId;
        SlotCount = slotCount;
        // A negative slotCount makes the array allocation throw, so such a carrier cannot be
        // built.
        SlotMap = SlotMap.CreateUnknown(slotCount);
    }

    public string CarrierId { get; }

    public int SlotCount { get; }

    public string LotId { get; set; } = string.Empty;

    public WaferSize Size { get; set; }

    public CarrierState State { get; set; }

    /// <summary>尚未 Mapping 时所有槽位为 Unknown。</summary>
    public SlotMap SlotMap { get; set; }
}
