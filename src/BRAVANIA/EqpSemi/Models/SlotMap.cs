/*
 * Stores one detection result per slot and gives read access by 1-based slot number. The
 * constructor copies the caller's array, so later changes to that array do not reach the map. For
 * example, CreateUnknown(3) yields three Unknown slots, written as "999" by ToDigitString; a map
 * of zero slots gives an empty string.
 */
namespace BRAVANIA.EqpSemi.Models;

/// <summary>载具 Mapping 结果，槽位从 1 开始编号。</summary>
public sealed class SlotMap
{
    private readonly SlotState[] _states;

    public SlotMap(SlotState[] states)
    {
        ArgumentNullException.ThrowIfNull(states);
        _states = (SlotState[])states.Clone();
    }

    public int SlotCount => _states.Length;

    public SlotState GetState(int slot)
    {
        // Slot 0 or any slot above SlotCount throws, so a 25-slot map accepts 1 through 25.
        ArgumentOutOfRangeException.ThrowIfLessThan(slot, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(slot, SlotCount);
        return _states[slot - 1];
    }

    /// <summary>
    /// 每个槽位一位数字：0 Empty、1 Wafer、2 CrossSlotted、3 Double；其他状态写作 9，解析回来为 Unknown。
    /// </summary>
    public string ToDigitString()
        => string.Concat(_states.Select(static state => state switch
        {
            SlotState.Empty => '0',
            SlotState.Wafer => '1',
            SlotState.CrossSlotted => '2',
            SlotState.Double => '3',
            _ => '9'
        }));

    public static SlotMap CreateUnknown(int slotCount) => new(new SlotState[slotCount]);
}
