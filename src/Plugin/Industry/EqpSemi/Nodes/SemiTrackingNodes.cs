/*
 * Flow nodes that report carrier arrival, slot mapping, carrier departure and wafer process-state
 * changes to an injected IWaferTrackingService. Each node's ExecuteAsync turns its configured
 * parameters into one service call and passes it to the shared RunAsync in the base class.
 * RunAsync fails the node when no service was supplied, and otherwise awaits the call. It maps
 * success to the "Out" port and an InvalidOperationException to a failure result. The mapping node
 * first reads a digit string from a flow variable and converts each character into a SlotState
 * before delegating.
 */
using BRAVANIA.Core.Abstractions;
using BRAVANIA.EqpSemi.Models;
using BRAVANIA.EqpSemi.Tracking;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Abstractions.Metadata;
using BRAVANIA.Flow.Models;

namespace Plugin.Industry.EqpSemi.Nodes;

public abstract class SemiTrackingNodeBase : FlowNodeBase
{
    protected SemiTrackingNodeBase(ILogService? logger, IWaferTrackingService? tracking) : base(logger!)
    {
        Tracking = tracking;
    }

    protected IWaferTrackingService? Tracking { get; }

    /// <summary>
    /// Wraps one tracking call as a flow result, so the derived nodes only build the call itself.
    /// The operation string is used only to prefix the failure message.
    /// </summary>
    protected async Task<FlowNodeResult> RunAsync(
        Func<IWaferTrackingService, CancellationToken, Task> action,
        string operation,
        CancellationToken cancellationToken)
    {
        // A node built with the default null service reaches this check on every run and fails
        // here without throwing.
        if (Tracking is null)
        {
            return Failure("晶圆追踪未执行：追踪服务未就绪。");
        }
        try
        {
            await action(Tracking, cancellationToken).ConfigureAwait(false);
            // The null output value and the "Out" port name are the same for every tracking node.
            return Success(null, "Out");
        }
        catch (InvalidOperationException ex)
        {
            return Failure(operation + "失败：" + ex.Message);
        }
    }
}

[FlowNode("SemiCarrierArrive", FlowNodeGroup.Equipment, "载具到站登记", Icon = "Carrier", IconAsset = "NodeAction.png")]
public sealed class SemiCarrierArriveNode : SemiTrackingNodeBase
{
    public SemiCarrierArriveNode(ILogService? logger = null, IWaferTrackingService? tracking = null)
        : base(logger, tracking)
    {
        Name = "载具到站登记";
    }

    [Param(Label = "LoadPort ID", Group = "载具", Order = 0, Required = true)]
    public string LoadPortId { get; set; } = string.Empty;

    [Param(Label = "载具ID", Group = "载具", Order = 1, Required = true)]
    public string CarrierId { get; set; } = string.Empty;

    /// <summary>
    /// The editor limits this to 1–50, and it becomes the slot capacity of the Carrier handed to
    /// the service.
    /// </summary>
    [Param(Label = "槽位数", Group = "载具", Order = 2)]
    [ParamRange(1, 50, Step = 1)]
    public int SlotCount { get; set; } = 25;

    [Param(Label = "批次ID", Group = "载具", Order = 3)]
    public string LotId { get; set; } = string.Empty;

    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        return RunAsync(
            (t, token) => t.NotifyCarrierArrivedAsync(LoadPortId, new Carrier(CarrierId, SlotCount)
            {
                LotId = LotId
            }, token),
            "载具到站登记",
            ct);
    }
}

[FlowNode("SemiCarrierMap", FlowNodeGroup.Equipment, "载具Mapping登记", Icon = "CarrierMapping", IconAsset = "NodeAction.png")]
public sealed class SemiCarrierMapNode : SemiTrackingNodeBase
{
    public SemiCarrierMapNode(ILogService? logger = null, IWaferTrackingService? tracking = null)
        : base(logger, tracking)
    {
        Name = "载具Mapping登记";
    }

    [Param(Label = "LoadPort ID", Group = "载具", Order = 0, Required = true)]
    public string LoadPortId { get; set; } = string.Empty;

    [Param(Label = "SlotMap变量名", Group = "载具", Order = 1, Required = true)]
    public string SlotMapVariable { get; set; } = "slotMap";

    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        var digits = context.GetVariable<string>(SlotMapVariable);
        if (string.IsNullOrWhiteSpace(digits))
            return Task.FromResult(Failure("流程变量 " + SlotMapVariable + " 中没有 SlotMap 数字串"));
        // The array is as long as the digit string, with no check against the carrier's slot
        // count. For example, "1102" gives Wafer, Wafer, Empty, CrossSlotted. Any other character,
        // including an inner space as in "1 1", maps to Unknown.
        var states = new SlotState[digits.Length];
        for (var i = 0; i < digits.Length; i++)
            states[i] = digits[i] switch
            {
                '0' => SlotState.Empty,
                '1' => SlotState.Wafer,
                '2' => SlotState.CrossSlotted,
                '3' => SlotState.Double,
                _ => SlotState.Unknown
            };
        return RunAsync(
            (t, token) => t.NotifyCarrierMappedAsync(LoadPortId, new SlotMap(states), token),
            "载具 Mapping 登记",
            ct);
    }
}

[FlowNode("SemiCarrierDepart", FlowNodeGroup.Equipment, "载具离站登记", Icon = "Carrier", IconAsset = "NodeAction.png")]
public sealed class SemiCarrierDepartNode : SemiTrackingNodeBase
{
    public SemiCarrierDepartNode(ILogService? logger = null, IWaferTrackingService? tracking = null)
        : base(logger, tracking)
    {
        Name = "载具离站登记";
    }

    [Param(Label = "LoadPort ID", Group = "载具", Order = 0, Required = true)]
    public string LoadPortId { get; set; } = string.Empty;

    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        return RunAsync(
            (t, token) => t.NotifyCarrierDepartedAsync(LoadPortId, token),
            "载具离站登记",
            ct);
    }
}

[FlowNode("SemiWaferState", FlowNodeGroup.Equipment, "晶圆状态登记", Icon = "Wafer", IconAsset = "NodeAction.png")]
public sealed class SemiWaferStateNode : SemiTrackingNodeBase
{
    public SemiWaferStateNode(ILogService? logger = null, IWaferTrackingService? tracking = null)
        : base(logger, tracking)
    {
        Name = "晶圆状态登记";
    }

    [Param(Label = "晶圆ID", Group = "晶圆", Order = 0, Required = true)]
    public string WaferId { get; set; } = string.Empty;

    [Param(Label = "工艺状态", Kind = ParamKind.Select, Group = "晶圆", Order = 1)]
    [ParamOption("Unprocessed", "未加工")]
    [ParamOption("InProcess", "加工中")]
    [ParamOption("Processed", "已完成")]
    [ParamOption("Aborted", "已中止")]
    [ParamOption("Skipped", "跳过")]
    public WaferProcessState State { get; set; } = WaferProcessState.InProcess;

    [Param(Label = "配方名", Group = "晶圆", Order = 2)]
    public string RecipeName { get; set; } = string.Empty;

    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        // State defaults to InProcess, and an empty RecipeName is passed on as is.
        return RunAsync(
            (t, token) => t.NotifyWaferProcessStateChangedAsync(SemiRefs.Wafer(WaferId), State, RecipeName, token),
            "晶圆状态登记",
            ct);
    }
}
