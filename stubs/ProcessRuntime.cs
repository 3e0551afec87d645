// Stand-in for BRAVANIA.Process.Abstractions and the process runtime, production flow runner,
// activation, flow-binding and projection services that drive the chamber on the real platform.
// Plain stand-ins: nothing is run on equipment; FinishProduction plays the equipment's end.
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Process.Models;

namespace BRAVANIA.Process.Abstractions;

public interface IProcessStartPreparer
{
    Task<ProcessStartPreparation> PrepareAsync(ProcessStartPreparationRequest request, CancellationToken cancellationToken = default);
}

public interface IProcessSystem
{
    ProcessExecution? GetExecution(string chamberKey);

    Task StopAsync(string chamberKey, CancellationToken cancellationToken = default);

    Task AbortAsync(string chamberKey, ProcessEndReason reason, CancellationToken cancellationToken = default);
}

public interface IStateFlowRunner
{
    Task<StateFlowRunResult> StartProductionAsync(ProductionStartContext context, CancellationToken cancellationToken = default);

    Task StopProductionAsync(CancellationToken cancellationToken = default);

    Task AbortProductionAsync(CancellationToken cancellationToken = default);
}

public interface IStateFlowRuntimeMonitor
{
    StateFlowRun? Current { get; }
}

public interface IMachineActivationService
{
    MachineActivation? ActiveActivation { get; }
}

public interface IStateFlowBindingService
{
    StateFlowBindingSnapshot? ActiveSnapshot { get; }
}

public interface IProductionRunProjectionSink
{
    void Publish(ProductionRunProjection projection);
}

/// <summary>A recipe table; every known recipe runs on one chamber.</summary>
public sealed class ProcessStartPreparer(string chamberKey, params ProcessRecipe[] recipes) : IProcessStartPreparer
{
    public Task<ProcessStartPreparation> PrepareAsync(ProcessStartPreparationRequest request, CancellationToken cancellationToken = default)
        => Task.FromResult(recipes.FirstOrDefault(recipe => recipe.RecipeId == request.RecipeId) is { } found
            ? new ProcessStartPreparation(true, new ProcessStart(found, new ProcessBinding(chamberKey)), null, null)
            : new ProcessStartPreparation(false, null, "PROCESS.RECIPE.NOT_FOUND", $"配方 {request.RecipeId} 不存在。"));
}

/// <summary>One execution per chamber: a run id and its status.</summary>
public sealed class ProcessSystem : IProcessSystem
{
    private readonly Dictionary<string, ProcessExecution> _executions = new(StringComparer.Ordinal);

    public ProcessExecution? GetExecution(string chamberKey)
    {
        lock (_executions) { return _executions.GetValueOrDefault(chamberKey); }
    }

    public void Begin(string chamberKey)
    {
        lock (_executions) { _executions[chamberKey] = new ProcessExecution(chamberKey, new ProcessRun(Guid.NewGuid()), ProcessStatus.Running); }
    }

    public void End(string chamberKey, ProcessStatus status)
    {
        lock (_executions)
        {
            if (_executions.TryGetValue(chamberKey, out var execution) && execution.Status == ProcessStatus.Running)
                _executions[chamberKey] = execution with { Status = status };
        }
    }

    public Task StopAsync(string chamberKey, CancellationToken cancellationToken = default)
    {
        End(chamberKey, ProcessStatus.Completed);
        return Task.CompletedTask;
    }

    public Task AbortAsync(string chamberKey, ProcessEndReason reason, CancellationToken cancellationToken = default)
    {
        End(chamberKey, ProcessStatus.Aborted);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Starts a Running flow run and a process run on the start's chamber, then waits until the
/// equipment finishes it, or until stop or abort end it.
/// </summary>
public sealed class ProductionFlowRunner(ProcessSystem process) : IStateFlowRunner, IStateFlowRuntimeMonitor
{
    private readonly object _gate = new();
    private TaskCompletionSource<StateFlowRunStatus>? _end;
    private string? _chamberKey;

    public StateFlowRun? Current { get; private set; }

    public async Task<StateFlowRunResult> StartProductionAsync(ProductionStartContext context, CancellationToken cancellationToken = default)
    {
        var end = new TaskCompletionSource<StateFlowRunStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            Current = new StateFlowRun(Guid.NewGuid(), StateFlowRunStatus.Running);
            _end = end;
            _chamberKey = context.Start.Binding.ChamberKey;
            process.Begin(_chamberKey);
        }
        var status = await end.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        return status == StateFlowRunStatus.Completed
            ? new StateFlowRunResult(true, "生产完成。", null)
            : new StateFlowRunResult(false, null, $"生产 Flow 结束：{status}");
    }

    /// <summary>The equipment side finishes the running production; false when none runs.</summary>
    public bool FinishProduction()
    {
        lock (_gate)
        {
            if (_chamberKey is null) return false;
            process.End(_chamberKey, ProcessStatus.Completed);
            return End(StateFlowRunStatus.Completed);
        }
    }

    public Task StopProductionAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate) { End(StateFlowRunStatus.Stopped); }
        return Task.CompletedTask;
    }

    public Task AbortProductionAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate) { End(StateFlowRunStatus.Aborted); }
        return Task.CompletedTask;
    }

    private bool End(StateFlowRunStatus status)
    {
        if (Current is not { Status: StateFlowRunStatus.Running } run) return false;
        Current = run with { Status = status };
        _chamberKey = null;
        return _end!.TrySetResult(status);
    }
}

public sealed class MachineActivationService(MachineActivation? active) : IMachineActivationService
{
    public MachineActivation? ActiveActivation { get; } = active;
}

public sealed class StateFlowBindingService(StateFlowBindingSnapshot? active) : IStateFlowBindingService
{
    public StateFlowBindingSnapshot? ActiveSnapshot { get; } = active;
}

/// <summary>Logs each projection.</summary>
public sealed class LoggingProjectionSink(ILogService logger) : IProductionRunProjectionSink
{
    public void Publish(ProductionRunProjection projection)
        => logger.Info($"投影 {projection.RunKind} {projection.JobId}: {projection.Status} 物料 {projection.MaterialStatus}"
            + $" FlowRun {projection.FlowRunId?.ToString() ?? "-"} ProcessRun {projection.ProcessRunId?.ToString() ?? "-"}"
            + (projection.ReasonCode is null ? string.Empty : $" {projection.ReasonCode}")
            + (projection.Reason is null ? string.Empty : $" {projection.Reason}"));
}
