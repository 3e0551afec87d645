using BRAVANIA.Material.Models;

namespace BRAVANIA.EqpSemi.Models;

/// <summary>Semi 行业插件拥有的 Material 领域与容器类型常量。</summary>
public static class SemiMaterialIds
{
    /// <summary>跨插件语义的材料领域 ID。</summary>
    public const string DomainId = "Semi";
}

/// <summary>Semi 物理事实引用工厂。</summary>
public static class SemiRefs
{
    /// <summary>构造晶圆 MaterialRef。</summary>
    public static MaterialRef Wafer(string waferId) => new(SemiMaterialIds.DomainId, "Wafer", waferId);

    /// <summary>构造物理载具 ContainerRef。</summary>
    public static ContainerRef Carrier(string carrierId) => new(SemiMaterialIds.DomainId, "Carrier", carrierId);

    /// <summary>构造载具槽位 PositionRef。</summary>
    public static PositionRef Slot(string carrierId, int slot) => new(PositionOwnerRef.FromContainer(Carrier(carrierId)), slot);
}
