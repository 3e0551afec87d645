/*
 * Holds one wafer's industry fields, all settable except the id. DeriveId pads the slot to at
 * least two digits, so carrier C1 slot 7 gives "C1.07" and slot 100 gives "C1.100".
 */
namespace BRAVANIA.EqpSemi.Models;

/// <summary>一片晶圆的行业账目；物理位置只在 Material 中登记。</summary>
public sealed class Wafer
{
    public Wafer(string waferId)
    {
        WaferId = waferId;
    }

    public string WaferId { get; }

    public string CarrierId { get; set; } = string.Empty;

    public string LotId { get; set; } = string.Empty;

    public string OriginLoadPortId { get; set; } = string.Empty;

    /// <summary>
    /// Stays 0 until a caller sets it; slot numbers used elsewhere start at 1.
    /// </summary>
    public int OriginSlot { get; set; }

    public WaferSize Size { get; set; }

    public SubstrateKind Kind { get; set; }

    public WaferProcessState ProcessState { get; set; }

    public string RecipeName { get; set; } = string.Empty;

    public string ProcessJobId { get; set; } = string.Empty;

    /// <summary>由载具和槽位得到稳定晶圆 ID，例如 C1 的 1 号槽位为 "C1.01"。</summary>
    public static string DeriveId(string carrierId, int slot) => $"{carrierId}.{slot:D2}";
}
