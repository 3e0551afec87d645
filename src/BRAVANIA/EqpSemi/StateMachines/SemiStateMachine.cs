/*
 * Serves as the base for the carrier and wafer machines. Each instance keeps one current state
 * behind a lock. Fire asks the subclass's Target for the next state and moves only when it is
 * non-null. SyncState writes a state directly, without consulting the table.
 */
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Equipment.Abstractions;

namespace BRAVANIA.EqpSemi.StateMachines;

/// <summary>
/// Semi 状态机的共同部分：触发器按转换表移动当前状态，不允许的触发器被拒绝且状态不变。
/// </summary>
public abstract class SemiStateMachine<TState, TTrigger> : IStateMachine
    where TState : struct, Enum
    where TTrigger : struct, Enum
{
    /// <summary>
    /// Guards _current, so a read through Current never sees a state that is only halfway through a
    /// Fire call.
    /// </summary>
    private readonly object _gate = new();
    private readonly ILogService? _logger;
    private TState _current;

    protected SemiStateMachine(string machineId, TState initial, string displayName, ILogService? logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(machineId);
        MachineId = machineId;
        DisplayName = displayName;
        _current = initial;
        _logger = logger;
    }

    public string MachineId { get; }

    public string DisplayName { get; }

    public TState Current
    {
        get { lock (_gate) { return _current; } }
    }

    /// <summary>触发器在当前状态下允许时移动状态并返回 true；否则返回 false，状态不变。</summary>
    public bool Fire(TTrigger trigger)
    {
        lock (_gate)
        {
            // Target is evaluated inside the lock, so two concurrent Fire calls are judged one
            // after the other against the state each actually sees. A rejection only logs a
            // warning when a logger is present.
            if (Target(_current, trigger) is not { } next)
            {
                _logger?.Warn($"{DisplayName}：状态 {_current} 不接受触发器 {trigger}");
                return false;
            }
            _current = next;
            return true;
        }
    }

    /// <summary>不经触发器，强制状态机与行业账目一致。</summary>
    public void SyncState(TState state)
    {
        // Any value is accepted here, including one that no trigger in the table could reach.
        lock (_gate) { _current = state; }
    }

    /// <summary>返回触发器在该状态下的目标状态；不允许时返回 null。</summary>
    protected abstract TState? Target(TState current, TTrigger trigger);
}
