/*
 * Moves a wafer's process state through a fixed transition table. No trigger leads to InProcess,
 * Unprocessed, Aborted or Skipped, so those states are only reached through SyncState. Processed,
 * Crossed and Rejected accept no further trigger.
 */
using BRAVANIA.Core.Abstractions;
using BRAVANIA.EqpSemi.Models;

namespace BRAVANIA.EqpSemi.StateMachines;

public enum WaferTrigger
{
    Idle,
    Aligned,
    Processed,
    Crossed,
    Reject,
    Fault
}

/// <summary>晶圆流程状态机。Fault 没有目标状态，总是被拒绝。</summary>
public sealed class WaferStateMachine : SemiStateMachine<WaferProcessState, WaferTrigger>
{
    public WaferStateMachine(string machineId, WaferProcessState initial, string displayName, ILogService? logger)
        : base(machineId, initial, displayName, logger)
    {
    }

    public static string CreateMachineId(string waferId) => "Semi.Wafer." + waferId;

    /// <summary>
    /// For example, InProcess with Processed gives Processed, and InProcess with Reject gives
    /// Rejected. Idle with Idle returns null, because Idle is reached only from Unknown.
    /// </summary>
    protected override WaferProcessState? Target(WaferProcessState current, WaferTrigger trigger)
        => (trigger, current) switch
        {
            (WaferTrigger.Idle, WaferProcessState.Unknown) => WaferProcessState.Idle,
            (WaferTrigger.Aligned, WaferProcessState.Idle) => WaferProcessState.Aligned,
            (WaferTrigger.Processed, WaferProcessState.Idle or WaferProcessState.Aligned or WaferProcessState.InProcess) => WaferProcessState.Processed,
            (WaferTrigger.Crossed, WaferProcessState.Idle or WaferProcessState.Aligned or WaferProcessState.InProcess) => WaferProcessState.Crossed,
            (WaferTrigger.Reject, not (WaferProcessState.Processed or WaferProcessState.Crossed or WaferProcessState.Rejected)) => WaferProcessState.Rejected,
            _ => null
        };
}
