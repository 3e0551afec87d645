/*
 * Drives Semi process jobs through Plant, a fixture that wires the job entry to the process
 * system, the production flow runner, wafer tracking, the material ledger, a captured log and a
 * state directory. StartAsync hands back a job's pending result once the job is running. The job
 * is then ended by Runner.FinishProduction or Entry.StopAsync/AbortAsync, and the test checks the
 * SemiResult and the projection lines ("投影 ...") the log sink writes. AnswerAsync sends a job and
 * returns its answer, so resending one shows what was stored for its command. Restart opens a
 * second fixture on the same state files to test what survives a restart.
 */
using BRAVANIA.EqpSemi.Jobs;
using BRAVANIA.EqpSemi.Models;
using BRAVANIA.Material.Models;
using BRAVANIA.Process.Models;

namespace Plugin.Industry.EqpSemi.Tests;

public sealed class JobTests
{
    /// <summary>
    /// Completion path: the job is accepted, a flow run and a process run exist while it waits, and
    /// FinishProduction releases the wait.
    /// </summary>
    [Fact]
    public async Task AJobRunsToCompletedWithItsFlowAndProcessRun()
    {
        using var plant = new Plant();
        await plant.LoadAsync();
        // The expected result below carries both the process job id PJ1 and the job id JOB-PJ1.
        var job = Plant.Job("cmd-1", "PJ1", "C1.02", "C1.01");

        var run = await plant.StartAsync(job);
        // Read while the job still waits, so this is the Running flow run whose id the result must
        // carry.
        var flowRun = plant.Runner.Current!;
        // The process run id is taken now; ProcessSystem.End only changes an execution's status,
        // so the id stays the same after the end.
        var processRunId = plant.Process.GetExecution("PM1")!.Run!.ProcessRunId;
        // True only while a flow run is Running; it marks the PM1 execution and the flow run
        // Completed, which completes StartProductionAsync and so the job.
        Assert.True(plant.Runner.FinishProduction());

        var result = await run;
        Assert.Equal(new SemiResult(true, "PJ1", "JOB-PJ1", flowRun.FlowRunId, processRunId, SemiJobStatus.Completed, null, null), result);
        // Two projections: one at acceptance, before either run exists, so LoggingProjectionSink
        // prints "-" for both ids, and one at completion with both ids; material stays Confirmed.
        Assert.Equal(["投影 Semi JOB-PJ1: Running 物料 Confirmed FlowRun - ProcessRun -",
            $"投影 Semi JOB-PJ1: Completed 物料 Confirmed FlowRun {flowRun.FlowRunId} ProcessRun {processRunId}"],
            plant.Log.Lines.Where(line => line.StartsWith("投影")));
        // A replay gets the stored answer and starts nothing.
        Assert.Equal(result, await plant.AnswerAsync(job));
        // Still Completed: had the replay started a flow, Current would be a new Running run.
        Assert.Equal(StateFlowRunStatus.Completed, plant.Runner.Current!.Status);
    }

    /// <summary>
    /// Stop and abort both end the job Stopped; ProcessSystem.StopAsync marks the execution
    /// Completed and AbortAsync marks it Aborted.
    /// </summary>
    [Theory]
    [InlineData(false, StateFlowRunStatus.Stopped, ProcessStatus.Completed)]
    [InlineData(true, StateFlowRunStatus.Aborted, ProcessStatus.Aborted)]
    public async Task StopOrAbortEndsARunningJobStopped(bool abort, StateFlowRunStatus flowStatus, ProcessStatus processStatus)
    {
        using var plant = new Plant();
        await plant.LoadAsync();
        var run = await plant.StartAsync(Plant.Job("cmd-1", "PJ1", "C1.01"));
        // A local function so the identical control, with the same control and correlation ids,
        // can be sent twice.
        Task<SemiResult> Control() => abort ? plant.Entry.AbortAsync("PJ1", "ctl-1", "corr-1") : plant.Entry.StopAsync("PJ1", "ctl-1", "corr-1");

        var result = await Control();

        Assert.Equal((true, SemiJobStatus.Stopped, plant.Runner.Current!.FlowRunId), (result.Success, result.Status, result.FlowRunId));
        Assert.Equal(flowStatus, plant.Runner.Current.Status);
        Assert.Equal(processStatus, plant.Process.GetExecution("PM1")!.Status);
        // The pending start resolves to the same result the control returned.
        Assert.Equal(result, await run);
        // Resending ctl-1 returns the stored answer instead of acting again.
        Assert.Equal(result, await Control());
    }

    /// <summary>
    /// Restart recovery: a finished job keeps its stored result, while one still running cannot
    /// prove how it ended.
    /// </summary>
    [Fact]
    public async Task AJobStillRunningAtRestartComesBackRecoveryPending()
    {
        using var plant = new Plant();
        await plant.LoadAsync();
        var done = Plant.Job("cmd-1", "PJ1", "C1.01");
        var finished = await plant.StartAsync(done);
        plant.Runner.FinishProduction();
        await finished;
        var active = Plant.Job("cmd-2", "PJ2", "C1.02");
        // PJ2's result task is dropped because the job is still running when the fixture restarts.
        await plant.StartAsync(active);

        // The restarted fixture has a new runner with no flow run, so nothing proves PJ2's end.
        using var again = plant.Restart();
        Assert.Equal(SemiJobStatus.Completed, (await again.AnswerAsync(done)).Status);
        var recovering = await again.AnswerAsync(active);
        // Neither a success nor Faulted: the job waits in RecoveryPending.
        Assert.Equal((false, SemiJobStatus.RecoveryPending, "进程重启后无法证明 FlowRun、ProcessRun 或 Material 终态。"),
            (recovering.Success, recovering.Status, recovering.Reason));
        // A stop on a recovering job returns the same recovery answer and, as the next line shows,
        // starts nothing on the new runner.
        Assert.Equal(recovering, await again.Entry.StopAsync("PJ2", "ctl-1", "corr-1"));
        Assert.Null(again.Runner.Current);
    }

    /// <summary>
    /// The runtime participant after a restart: initialise republishes the last job and reports the
    /// wafer count, start hooks a performance bridge to wafer state changes, and stop unhooks it
    /// and disposes the participant.
    /// </summary>
    [Fact]
    public async Task ParticipantRepublishesTheLatestJobAndRunsThePerformanceBridge()
    {
        using var plant = new Plant();
        await plant.LoadAsync();
        var run = await plant.StartAsync(Plant.Job("cmd-1", "PJ1", "C1.01"));
        plant.Runner.FinishProduction();
        await run;
        using var again = plant.Restart();
        var participant = again.Participant;
        Task Set(string waferId, WaferProcessState state) => again.Tracking.NotifyWaferProcessStateChangedAsync(SemiRefs.Wafer(waferId), state);

        await participant.InitializeAsync(CancellationToken.None);
        // PJ1's Completed projection, read back from storage.
        Assert.StartsWith("投影 Semi JOB-PJ1: Completed", again.Log.Lines[0]);
        // The default LoadAsync registers C1.01 and C1.02, and tracking is restored across the
        // restart.
        Assert.Equal("半导体行业插件初始化完成：当前登记 2 片晶圆", again.Log.Lines[1]);
        await participant.StartAsync(CancellationToken.None);
        // A second start must not add a second handler, or the count below would double.
        await participant.StartAsync(CancellationToken.None);
        await participant.OnApplicationReadyAsync(CancellationToken.None);
        // C1.01 goes through InProcess, so its Processed line carries a takt in seconds; C1.02
        // goes straight to Processed and gets the unknown-takt text.
        await Set("C1.01", WaferProcessState.InProcess);
        await Set("C1.01", WaferProcessState.Processed);
        await Set("C1.02", WaferProcessState.Processed);
        // After stop, the two changes below still reach tracking but log no completion lines.
        await participant.StopAsync(CancellationToken.None);
        await Set("C1.02", WaferProcessState.InProcess);
        await Set("C1.02", WaferProcessState.Processed);

        var counted = again.Log.Lines.Where(line => line.Contains("加工完成")).ToArray();
        Assert.Equal(2, counted.Length);
        Assert.Matches(@"^晶圆 C1\.01 加工完成，节拍 \d+\.\d 秒；启动以来完成 1 片$", counted[0]);
        Assert.Equal("晶圆 C1.02 加工完成，节拍未知；启动以来完成 2 片", counted[1]);
        // Stop disposed the participant, so starting it again throws.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => participant.StartAsync(CancellationToken.None));
    }

    /// <summary>
    /// Each malformed request is answered with its reason code, and the last line proves none was
    /// recorded under cmd-1.
    /// </summary>
    [Fact]
    public async Task IncompleteOrDuplicateRequestsAreRejectedBeforeTheyAreStored()
    {
        using var plant = new Plant();
        await plant.LoadAsync();
        var job = Plant.Job("cmd-1", "PJ1", "C1.01", "C1.02");

        // A blank correlation id counts as missing.
        Assert.Equal("SEMI.REQUEST.INVALID", (await plant.AnswerAsync(job with { CorrelationId = " " })).ReasonCode);
        Assert.Equal("SEMI.ITEM.INVALID", (await plant.AnswerAsync(job with { Items = [] })).ReasonCode);
        // Giving the second item Order = 1 makes it clash with the first, so the pair is a
        // duplicate even though the wafers differ.
        Assert.Equal("SEMI.ITEM.DUPLICATE", (await plant.AnswerAsync(job with { Items = [job.Items[0], job.Items[1] with { Order = 1 }] })).ReasonCode);
        // Not completed means the valid job under the same cmd-1 is now running, so no rejection
        // was stored against that command.
        Assert.False((await plant.StartAsync(job)).IsCompleted);
    }

    /// <summary>
    /// Each item must name a registered wafer of the job's lot, not assigned to another process
    /// job, on an Equipment position matching its confirmed location. Every case uses new ids so
    /// stored rejections don't collide.
    /// </summary>
    [Fact]
    public async Task WafersThatDoNotProveTheirPlaceAreRejected()
    {
        using var plant = new Plant();
        await plant.LoadAsync();
        // Marks C1.02 as taken by another process job.
        plant.Tracking.FindWafer(SemiRefs.Wafer("C1.02"))!.ProcessJobId = "PJ-OTHER";
        var virtualSlot = SemiRefs.Slot("C1", 1) with { Kind = PositionKind.Virtual };
        async Task<string> Run(Plant on, SemiJob job)
        {
            var result = await on.AnswerAsync(job);
            return $"{result.Status} {result.Reason}";
        }

        // C1.03 is not in the default map, so it has no registered identity.
        Assert.Equal("Rejected Wafer 身份未登记：Semi:Wafer:C1.03。", await Run(plant, Plant.Job("c1", "PJ1", "C1.03")));
        Assert.Equal("Rejected Wafer C1.01 所属 Lot 不一致。", await Run(plant, Plant.Job("c2", "PJ2", "C1.01") with { LotId = "LOT2" }));
        Assert.Equal("Rejected Wafer C1.02 已指派给其他 ProcessJob。", await Run(plant, Plant.Job("c3", "PJ3", "C1.02")));
        Assert.Equal("Rejected 只接受 Equipment Position。", await Run(plant, Plant.Job("c4", "PJ4") with { Items = [Plant.Item("C1.01", virtualSlot, 1)] }));
        // The item names slot 2 while C1.01 sits in slot 1.
        Assert.Equal("Rejected Wafer C1.01 当前位置与 SourcePos 不一致。",
            await Run(plant, Plant.Job("c5", "PJ5") with { Items = [Plant.Item("C1.01", SemiRefs.Slot("C1", 2), 1)] }));
        // A rejected job still publishes a projection, with material status Rejected.
        Assert.Contains(plant.Log.Lines, line => line.StartsWith("投影 Semi JOB-PJ5: Rejected 物料 Rejected"));
        // The in-memory material ledger starts empty after a restart, so no location is confirmed.
        using var again = plant.Restart();
        Assert.Equal("Rejected Wafer C1.01 的权威位置未确认。", await Run(again, Plant.Job("c6", "PJ6", "C1.01")));
        // No rejected job started a flow run on either fixture.
        Assert.Null(plant.Runner.Current);
        Assert.Null(again.Runner.Current);
    }

    /// <summary>
    /// One job at a time, a known recipe, an active configuration and a Running flow binding are
    /// all needed before a flow run starts.
    /// </summary>
    [Fact]
    public async Task AJobIsRefusedWhileAnotherRunsOrWithoutActivationFlowOrRecipe()
    {
        using var plant = new Plant();
        await plant.LoadAsync();
        var run = await plant.StartAsync(Plant.Job("cmd-1", "PJ1", "C1.01"));
        Assert.Equal("SEMI.JOB.BUSY", (await plant.AnswerAsync(Plant.Job("cmd-2", "PJ2", "C1.02"))).ReasonCode);
        plant.Runner.FinishProduction();
        await run;
        // A new recipe id is not in the preparer's table, so preparation fails and its reason code
        // heads the job's reason.
        var unknownRecipe = await plant.AnswerAsync(Plant.Job("cmd-3", "PJ3", "C1.02") with { RecipeId = Guid.NewGuid() });
        Assert.Equal(SemiJobStatus.Rejected, unknownRecipe.Status);
        Assert.StartsWith("PROCESS.RECIPE.NOT_FOUND: ", unknownRecipe.Reason);

        using var inactive = new Plant(activated: false);
        await inactive.LoadAsync();
        Assert.Equal("没有精确活动配置，禁止启动 Semi Job。", (await inactive.AnswerAsync(Plant.Job("cmd-1", "PJ1", "C1.01"))).Reason);
        using var unbound = new Plant(runningFlow: false);
        await unbound.LoadAsync();
        Assert.Equal("活动配置缺少 Running Flow 绑定。", (await unbound.AnswerAsync(Plant.Job("cmd-1", "PJ1", "C1.01"))).Reason);
        Assert.Null(inactive.Runner.Current);
        Assert.Null(unbound.Runner.Current);
        // A start that throws before its execution is bound is not replayed as accepted.
        using var unnamed = new Plant(snapshotId: " ");
        await unnamed.LoadAsync();
        var job = Plant.Job("cmd-1", "PJ1", "C1.01");
        // A blank snapshot id makes RunAsync throw ArgumentException out of the entry.
        await Assert.ThrowsAsync<ArgumentException>(() => unnamed.Entry.RunAsync(job));
        var replay = await unnamed.AnswerAsync(job);
        // The replay is Faulted, not accepted.
        Assert.Equal((false, SemiJobStatus.Faulted), (replay.Success, replay.Status));
    }

    /// <summary>
    /// A command id is bound to its exact request, a process job to its command, and a control id
    /// to its exact control.
    /// </summary>
    [Fact]
    public async Task ReusedJobOrControlIdentitiesConflict()
    {
        using var plant = new Plant();
        await plant.LoadAsync();
        var job = Plant.Job("cmd-1", "PJ1", "C1.01");
        var run = await plant.StartAsync(job);

        Assert.Equal("SEMI.JOB.IDEMPOTENCY_CONFLICT", (await plant.AnswerAsync(job with { StartedBy = "other" })).ReasonCode);
        // A new command id for the running PJ1 also conflicts.
        Assert.Equal("SEMI.JOB.IDEMPOTENCY_CONFLICT", (await plant.AnswerAsync(job with { CommandId = "cmd-2" })).ReasonCode);
        var replay = await plant.AnswerAsync(job);
        Assert.Equal((true, SemiJobStatus.Running), (replay.Success, replay.Status));
        var stop = await plant.Entry.StopAsync("PJ1", "ctl-1", "corr-1");
        // The stop's answer is also what the pending start returns.
        Assert.Equal(stop, await run);
        // After the job ended, cmd-1 still cannot be reused for another process job.
        Assert.Equal("SEMI.JOB.IDEMPOTENCY_CONFLICT", (await plant.AnswerAsync(job with { ProcessJobId = "PJ2" })).ReasonCode);
        // ctl-1 was a stop, so reusing it for an abort conflicts.
        Assert.Equal("SEMI.CONTROL.IDEMPOTENCY_CONFLICT", (await plant.Entry.AbortAsync("PJ1", "ctl-1", "corr-1")).ReasonCode);
        Assert.Equal("SEMI.CONTROL.INVALID", (await plant.Entry.StopAsync("PJ1", "ctl-2", " ")).ReasonCode);
        // A job that has ended has the command recorded against its state, and nothing is sent.
        Assert.Equal(stop, await plant.Entry.AbortAsync("PJ1", "ctl-3", "corr-1"));
        // Still Stopped: the abort under ctl-3 did not reach the runner.
        Assert.Equal(StateFlowRunStatus.Stopped, plant.Runner.Current!.Status);
        // A control for a process job with no record faults.
        var unknown = await plant.Entry.StopAsync("PJ9", "ctl-4", "corr-1");
        Assert.Equal((SemiJobStatus.Faulted, "SEMI.JOB.RECOVERY_REQUIRED"), (unknown.Status, unknown.ReasonCode));
    }

    /// <summary>
    /// Three broken files: not JSON, JSON without job records, and a job record with an empty
    /// command id; each has its own reason prefix.
    /// </summary>
    [Theory]
    [InlineData("{ not json", "Semi Job 恢复失败：")]
    [InlineData("{}", "Semi Job 文件无法读取。")]
    [InlineData("{\"Jobs\":{\"PJ1\":{\"CommandId\":\"\"}},\"Controls\":{}}", "Semi Job 文件包含无效记录。")]
    public async Task AnUnreadableJobFileFaultsEveryCommand(string content, string reason)
    {
        using var plant = new Plant();
        // Written before any job, so the restarted fixture reads only this content.
        Directory.CreateDirectory(Path.GetDirectoryName(plant.StateFile("process-jobs.json"))!);
        File.WriteAllText(plant.StateFile("process-jobs.json"), content);

        using var again = plant.Restart();
        var run = await again.AnswerAsync(Plant.Job("cmd-1", "PJ1", "C1.01"));
        // Runs are refused instead of starting over an empty store.
        Assert.Equal((SemiJobStatus.Faulted, "SEMI.STORE.FAULTED"), (run.Status, run.ReasonCode));
        Assert.StartsWith(reason, run.Reason);
        Assert.Equal("SEMI.STORE.FAULTED", (await again.Entry.StopAsync("PJ1", "ctl-1", "corr-1")).ReasonCode);
        // The file is left as written, so nothing was saved over it.
        Assert.Equal(content, File.ReadAllText(again.StateFile("process-jobs.json")));
    }

    /// <summary>
    /// Cancelling the caller's wait ends the job Faulted and lets another job start.
    /// </summary>
    [Fact]
    public async Task ACancelledWaitFaultsTheJobAndFreesTheEntry()
    {
        using var plant = new Plant();
        await plant.LoadAsync();
        using var cancel = new CancellationTokenSource();
        var job = Plant.Job("cmd-1", "PJ1", "C1.01");
        var run = await plant.StartAsync(job, cancel.Token);

        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        var stored = await plant.AnswerAsync(job);
        // The wait was cancelled, so the job's end cannot be proven and it is stored as Faulted.
        Assert.Equal((SemiJobStatus.Faulted, "SEMI.RESULT.RECOVERY_REQUIRED", "生产 Flow 等待被取消，无法证明终态。"), (stored.Status, stored.ReasonCode, stored.Reason));
        // Not completed means PJ2 was accepted and runs, so the cancelled job no longer holds the
        // entry.
        Assert.False((await plant.StartAsync(Plant.Job("cmd-2", "PJ2", "C1.02"))).IsCompleted);
    }

    /// <summary>
    /// The flow and process complete, but the wafer is no longer confirmed where the job expected
    /// it.
    /// </summary>
    [Fact]
    public async Task AJobWhoseWaferLeftItsSlotDuringProductionEndsFaulted()
    {
        using var plant = new Plant();
        await plant.LoadAsync();
        var run = await plant.StartAsync(Plant.Job("cmd-1", "PJ1", "C1.01"));
        // A new map finds slot 1 empty, so the ledger takes the wafer out.
        Assert.True((await plant.MapAsync("01000")).Succeeded);
        // Ends the flow run and the process run as Completed.
        plant.Runner.FinishProduction();

        var result = await run;
        // Faulted despite the completed flow, because the material end cannot be proven.
        Assert.Equal((false, SemiJobStatus.Faulted, "FlowRun、ProcessRun 或 Material 结果无法证明。"), (result.Success, result.Status, result.Reason));
        Assert.Contains(plant.Log.Lines, line => line.StartsWith("投影 Semi JOB-PJ1: Faulted 物料 Unknown"));
    }
}
