// The host's part: builds the plug-in's classes on the stand-ins of stubs/, starts the runtime
// participant and runs one command a line from standard input.
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Equipment.States;
using BRAVANIA.EqpSemi.Jobs;
using BRAVANIA.EqpSemi.Models;
using BRAVANIA.EqpSemi.Tracking;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Models;
using BRAVANIA.Material.Abstractions;
using BRAVANIA.Process.Abstractions;
using BRAVANIA.Process.Models;
using Plugin.Industry.EqpSemi;
using Plugin.Industry.EqpSemi.Nodes;
using Plugin.Industry.EqpSemi.Persistence;
using Plugin.Industry.EqpSemi.Services;
using Prism.Events;

var log = new ConsoleLogService();
// The state root is the first command-line argument or "state"; a relative root is resolved
// against the current directory.
var paths = new StoragePathService(args.Length > 0 ? args[0] : "state");
var json = new JsonStore();
var bus = new EventAggregator();
var ledger = new InMemoryMaterialLedger();
// The same ledger goes to SemiEntry and the same aggregator to EqpPerformanceBridge, so these
// objects share one set of material records and one event bus.
var tracking = new WaferTrackingService(ledger, paths, json, log, bus, new StateMachineRegistry());
var process = new ProcessSystem();
// This runner is passed to SemiEntry twice and is also polled through Current by the job command,
// so all three see the same current run.
var runner = new ProductionFlowRunner(process);
var recipe = new ProcessRecipe(Guid.Parse("6f1d2c3e-0000-4000-8000-000000000001"), "R1");
// Only EquipmentState.Running is bound, to the flow named SemiProduction, under binding snapshot
// S1.
var entry = new SemiEntry(tracking, ledger, new ProcessStartPreparer("PM1", recipe), process, runner,
    new SemiJobStore(paths, json, log),
    new MachineActivationService(new MachineActivation(Guid.Parse("6f1d2c3e-0000-4000-8000-000000000002"))),
    new StateFlowBindingService(new StateFlowBindingSnapshot("S1",
        new Dictionary<EquipmentState, StateFlowBinding> { [EquipmentState.Running] = new("SemiProduction") })),
    new LoggingProjectionSink(log), runner);
var participant = new SemiRuntimeParticipant(tracking, entry, new EqpPerformanceBridge(bus, log), log);
// Initialize, start and application-ready run in that order before any command is read; StopAsync
// follows once input ends.
await participant.InitializeAsync(CancellationToken.None);
await participant.StartAsync(CancellationToken.None);
await participant.OnApplicationReadyAsync(CancellationToken.None);

// One flow context lives for the whole session; the map command stores its digits in it under
// slotMap, and that value stays for later node runs.
var context = new FlowContext();
// Every started job's Print task is kept here so that Settle can wait on all of them.
var jobs = new List<Task>();
// The loop ends when standard input reaches its end and ReadLine returns null.
while (Console.ReadLine() is { } line)
{
    // Arguments are positional and extra spaces are dropped. A missing argument, a bad number or
    // an unknown enum name throws; the catch below prints it as an error line and the loop goes
    // on.
    var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (a.Length == 0) continue;
    Console.WriteLine("> " + line);
    try
    {
        switch (a[0])
        {
            case "arrive":
                // arrive <loadPort> <carrier> <slotCount> <lot>, for example: arrive LP1 C1 25 L1.
                Show(await new SemiCarrierArriveNode(log, tracking) { LoadPortId = a[1], CarrierId = a[2], SlotCount = int.Parse(a[3]), LotId = a[4] }.ExecuteAsync(context));
                break;
            case "idread":
                // The last word counts as a successful read only when it is exactly "ok"; any
                // other word reports a failed read.
                await tracking.NotifyCarrierIdReadAsync(a[1], a[2], a[3] == "ok");
                Console.WriteLine("ok");
                break;
            case "map":
                // map <loadPort> <digits>: the digits go into the shared context before the node
                // runs.
                context.SetVariable("slotMap", a[2]);
                Show(await new SemiCarrierMapNode(log, tracking) { LoadPortId = a[1] }.ExecuteAsync(context));
                break;
            case "carrier-state":
                // Enum names are matched case-sensitively, so Mapped is accepted and mapped
                // throws.
                await tracking.NotifyCarrierStateChangedAsync(a[1], Enum.Parse<CarrierState>(a[2]));
                Console.WriteLine("ok");
                break;
            case "wafer":
                // wafer <waferId> <state> [recipe]; without a fourth word the recipe name is
                // empty.
                Show(await new SemiWaferStateNode(log, tracking) { WaferId = a[1], State = Enum.Parse<WaferProcessState>(a[2]), RecipeName = a.Length > 3 ? a[3] : string.Empty }.ExecuteAsync(context));
                break;
            case "depart":
                Show(await new SemiCarrierDepartNode(log, tracking) { LoadPortId = a[1] }.ExecuteAsync(context));
                break;
            case "carrier":
                var carrier = tracking.GetCarrier(a[1]);
                // One digit is printed per slot, so a 3-slot Carrier that was never mapped shows
                // 999.
                Console.WriteLine(carrier is null ? "no carrier" : $"{carrier.CarrierId} {carrier.State} lot {carrier.LotId} map {carrier.SlotMap.ToDigitString()}");
                break;
            case "wafer-info":
                var wafer = await tracking.GetWaferAsync(SemiRefs.Wafer(a[1]));
                Console.WriteLine(wafer is null ? "no wafer" : Describe(wafer));
                break;
            case "at":
                foreach (var s in await tracking.GetWafersAtAsync(SemiRefs.Slot(a[1], int.Parse(a[2])))) Console.WriteLine(Describe(s));
                break;
            case "snapshot":
                foreach (var s in await tracking.SnapshotAsync()) Console.WriteLine(Describe(s));
                break;
            case "job":
                // job <commandId> <jobId> <processJobId> <lot> <waferId>...: each wafer becomes an
                // item whose order is its 1-based place in the list, with the same slot used as
                // source and return. A wafer the tracking service does not know gets an empty
                // carrier and slot 0. For example, job C1 J1 PJ1 L1 W1 W2 gives orders 1 and 2.
                var items = a[5..].Select((id, i) =>
                {
                    var known = tracking.FindWafer(SemiRefs.Wafer(id));
                    var slot = SemiRefs.Slot(known?.CarrierId ?? string.Empty, known?.OriginSlot ?? 0);
                    return new SemiJobItem(id, SemiRefs.Wafer(id), slot, slot, i + 1);
                }).ToArray();
                // The run that is current before the job starts is kept, so the wait below can
                // tell this job's run from an earlier one.
                var before = runner.Current;
                // RunAsync is not awaited, so the loop keeps reading commands while the job runs;
                // fixed literals fill the rest of the command.
                var run = entry.RunAsync(new SemiJob(a[1], a[2], a[3], a[4], Guid.Parse("6f1d2c3e-0000-4000-8000-000000000003"),
                    recipe.RecipeId, 1, "EQ1", "SemiProcess", "corr-1", "operator", "example", items, new Dictionary<string, string>()));
                // Print observes the job's task, so its result or exception is printed whenever
                // the task ends.
                jobs.Add(Print(a[3], run));
                // The next command waits until the job has ended or its production Flow runs.
                while (!run.IsCompleted && (ReferenceEquals(runner.Current, before) || runner.Current?.Status != StateFlowRunStatus.Running))
                    await Task.Delay(10);
                break;
            case "finish":
                Console.WriteLine(runner.FinishProduction() ? "production finished" : "no production running");
                // Settle gives jobs up to 500 ms; a job still running after that prints its line
                // later, between other output.
                await Settle();
                break;
            case "stop":
                // stop and abort take <processJobId> <commandId> <correlationId> and print the
                // result record they return.
                Console.WriteLine(await entry.StopAsync(a[1], a[2], a[3]));
                await Settle();
                break;
            case "abort":
                Console.WriteLine(await entry.AbortAsync(a[1], a[2], a[3]));
                await Settle();
                break;
            default:
                Console.WriteLine("unknown command " + a[0]);
                break;
        }
    }
    catch (Exception ex)
    {
        // Only the message is printed; the stack trace is dropped.
        Console.WriteLine("error: " + ex.Message);
    }
}
await participant.StopAsync(CancellationToken.None);

// A job's result is printed before the next command once its Flow has ended.
Task Settle() => Task.WhenAny(Task.WhenAll(jobs), Task.Delay(500));

static void Show(FlowNodeResult r) => Console.WriteLine(r.Succeeded ? "ok" : "failed: " + r.Message);

static async Task Print(string processJobId, Task<SemiResult> run)
{
    // An exception from the job task is printed on the same job line instead of going unobserved.
    try { Console.WriteLine($"job {processJobId}: {await run}"); }
    catch (Exception ex) { Console.WriteLine($"job {processJobId}: error: {ex.Message}"); }
}

// A wafer with no ledger location prints "-" for the place and nothing for the confidence.
static string Describe(WaferSnapshot s)
    => $"{s.Wafer.WaferId} carrier {s.Wafer.CarrierId} slot {s.Wafer.OriginSlot} lot {s.Wafer.LotId} {s.Wafer.ProcessState}"
        + $" recipe {s.Wafer.RecipeName} job {s.Wafer.ProcessJobId} at {s.PhysicalLocation.Location?.Location.ToString() ?? "-"}"
        + $" {s.PhysicalLocation.Location?.Confidence} drift {s.HasPhysicalDrift}";
