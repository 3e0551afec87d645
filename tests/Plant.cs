/*
 * Wires the plug-in's tracking, job entry and runtime participant over one state folder, with a
 * log that records every line in memory so tests can read it back. Tests load carrier C1 through
 * the arrive and map nodes, then build jobs with Job and run them through StartAsync or
 * AnswerAsync. Restart builds a second plant over the same folder, so anything the first wrote
 * there can be read back. Dispose deletes that folder.
 */
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Equipment.States;
using BRAVANIA.EqpSemi.Jobs;
using BRAVANIA.EqpSemi.Models;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Models;
using BRAVANIA.Material.Abstractions;
using BRAVANIA.Material.Models;
using BRAVANIA.Process.Abstractions;
using BRAVANIA.Process.Models;
using Plugin.Industry.EqpSemi.Nodes;
using Plugin.Industry.EqpSemi.Persistence;
using Plugin.Industry.EqpSemi.Services;
using Prism.Events;

namespace Plugin.Industry.EqpSemi.Tests;

/// <summary>
/// The plug-in's classes joined to the stand-ins of stubs/ as example/Program.cs joins them, over
/// a state folder of its own: one recipe R1 on chamber PM1, an activation and a Running flow.
/// </summary>
internal sealed class Plant : IDisposable
{
    /// <summary>
    /// Static, so every plant in the process, including one from Restart, and every job from Job
    /// share this recipe id.
    /// </summary>
    public static readonly Guid RecipeId = Guid.NewGuid();
    public readonly string Root;
    public readonly LogLines Log = new();
    public readonly EventAggregator Bus = new();
    public readonly InMemoryMaterialLedger Ledger = new();
    public readonly WaferTrackingService Tracking;
    public readonly ProcessSystem Process = new();
    public readonly ProductionFlowRunner Runner;
    public readonly SemiEntry Entry;
    public readonly SemiRuntimeParticipant Participant;
    public readonly FlowContext Context = new();

    public Plant(string? root = null, bool activated = true, bool runningFlow = true, string snapshotId = "S1")
    {
        // A fresh folder per plant unless a root is passed; for example, Restart passes its own.
        Root = root ?? Path.Combine(Path.GetTempPath(), "semi-tests-" + Guid.NewGuid().ToString("N"));
        var paths = new StoragePathService(Root);
        var json = new JsonStore();
        Tracking = new WaferTrackingService(Ledger, paths, json, Log, Bus, new StateMachineRegistry());
        Runner = new ProductionFlowRunner(Process);
        var flows = new Dictionary<EquipmentState, StateFlowBinding>();
        // With runningFlow false the snapshot binds no state, so Running has no flow.
        if (runningFlow) flows[EquipmentState.Running] = new("SemiProduction");
        // When not activated, the activation service is given null instead of an activation.
        Entry = new SemiEntry(Tracking, Ledger, new ProcessStartPreparer("PM1", new ProcessRecipe(RecipeId, "R1")), Process, Runner,
            new SemiJobStore(paths, json, Log), new MachineActivationService(activated ? new MachineActivation(Guid.NewGuid()) : null),
            new StateFlowBindingService(new StateFlowBindingSnapshot(snapshotId, flows)), new LoggingProjectionSink(Log), Runner);
        Participant = new SemiRuntimeParticipant(Tracking, Entry, new EqpPerformanceBridge(Bus, Log), Log);
    }

    /// <summary>
    /// Only the root carries over; activated, runningFlow and snapshotId fall back to their
    /// defaults.
    /// </summary>
    public Plant Restart() => new(Root);

    /// <summary>
    /// Builds Root/semi/name, for example Root/semi/jobs.json for "jobs.json".
    /// </summary>
    public string StateFile(string name) => Path.Combine(Root, "semi", name);

    /// <summary>Carrier C1 arrives at LP1 with lot LOT1 and is mapped, both through the nodes.</summary>
    public async Task LoadAsync(string digits = "11000")
    {
        // The slot count is the map's length, so "11000" gives five slots.
        await ArriveAsync(digits.Length);
        var mapped = await MapAsync(digits);
        Assert.True(mapped.Succeeded, mapped.Message);
    }

    public async Task ArriveAsync(int slotCount)
    {
        var arrived = await new SemiCarrierArriveNode(Log, Tracking) { LoadPortId = "LP1", CarrierId = "C1", SlotCount = slotCount, LotId = "LOT1" }
            .ExecuteAsync(Context);
        Assert.True(arrived.Succeeded, arrived.Message);
    }

    public Task<FlowNodeResult> MapAsync(string digits)
    {
        // The map node reads the map from this variable in the shared context.
        Context.SetVariable("slotMap", digits);
        return new SemiCarrierMapNode(Log, Tracking) { LoadPortId = "LP1" }.ExecuteAsync(Context);
    }

    /// <summary>A job on lot LOT1 whose wafers (ids such as C1.01) go from and back to their carrier slot.</summary>
    public static SemiJob Job(string commandId, string processJobId, params string[] waferIds)
        => new(commandId, "JOB-" + processJobId, processJobId, "LOT1", RecipeId, RecipeId, 1, "EQ1", "SemiProcess", "corr-1",
            "operator", "test", [.. waferIds.Select((id, index) => Item(id, SemiRefs.Slot(id[..^3], int.Parse(id[^2..])), index + 1))],
            new Dictionary<string, string>());

    public static SemiJobItem Item(string waferId, PositionRef slot, int order) => new(waferId, SemiRefs.Wafer(waferId), slot, slot, order);

    /// <summary>Starts a job and returns its run once its production Flow runs or the job has ended.</summary>
    public async Task<Task<SemiResult>> StartAsync(SemiJob job, CancellationToken ct = default)
    {
        var before = Runner.Current;
        var run = Entry.RunAsync(job, ct);
        // Polls every 5 ms. Comparing with the runner's earlier Current keeps a previous job's
        // Running flow from ending the wait early.
        while (!run.IsCompleted && (ReferenceEquals(Runner.Current, before) || Runner.Current?.Status != StateFlowRunStatus.Running))
            await Task.Delay(5);
        // The run is handed back unawaited so the caller can act while the flow runs.
        return run;
    }

    /// <summary>Runs a job that must be answered at once, without its production Flow running.</summary>
    public async Task<SemiResult> AnswerAsync(SemiJob job)
    {
        var run = await StartAsync(job);
        Assert.True(run.IsCompleted, $"ProcessJob {job.ProcessJobId} started its production Flow.");
        return await run;
    }

    public void Dispose()
    {
        // Recursive, so disposing one of two plants that share a root removes the other's state as
        // well.
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
    }
}

internal sealed class LogLines : ILogService
{
    private readonly List<string> _lines = [];

    /// <summary>
    /// A copy taken under the lock, so it can be read while nodes log from other threads.
    /// </summary>
    public string[] Lines { get { lock (_lines) { return [.. _lines]; } } }

    public void Info(string message) { lock (_lines) { _lines.Add(message); } }

    public void Warn(string message) { lock (_lines) { _lines.Add("WARN " + message); } }

    /// <summary>
    /// Only the message is kept; the exception is dropped.
    /// </summary>
    public void Error(string message, Exception? exception = null) { lock (_lines) { _lines.Add("ERROR " + message); } }
}
