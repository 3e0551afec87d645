/*
 * Exercises carrier and wafer tracking through the flow nodes (arrive, map, depart, wafer state)
 * and through WaferTrackingService's notify methods. Each change is checked in the Semi ledger, in
 * the material ledger where mapping places wafers, in the carrier and wafer state machines, on the
 * Prism event bus and, after Restart, in tracking.json. Plant.ArriveAsync puts carrier C1 of LOT1
 * on LP1; LoadAsync also maps it, by default leaving C1.01 and C1.02. The last tests swap in their
 * own ledger or state machines.
 */
using BRAVANIA.EqpSemi.Events;
using BRAVANIA.EqpSemi.Models;
using BRAVANIA.EqpSemi.StateMachines;
using BRAVANIA.EqpSemi.Tracking;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Models;
using BRAVANIA.Material.Abstractions;
using BRAVANIA.Material.Commands;
using BRAVANIA.Material.Models;
using Plugin.Industry.EqpSemi.Nodes;
using Plugin.Industry.EqpSemi.Services;
using Prism.Events;

namespace Plugin.Industry.EqpSemi.Tests;

public sealed class TrackingTests
{
    /// <summary>
    /// The arrive node registers the carrier directly; no ID read or map has run yet.
    /// </summary>
    [Fact]
    public async Task ArrivalNodeRegistersTheCarrierAsArrived()
    {
        using var plant = new Plant();
        var result = await new SemiCarrierArriveNode(plant.Log, plant.Tracking) { LoadPortId = "LP1", CarrierId = "C1", SlotCount = 25, LotId = "LOT1" }
            .ExecuteAsync(plant.Context);

        // The whole result, port "Out" included, is compared, so an extra message would fail it.
        Assert.Equal(new FlowNodeResult(true, null, "Out", null), result);
        // Carriers are looked up by load port, not by carrier id.
        var carrier = plant.Tracking.GetCarrier("LP1")!;
        Assert.Equal(("C1", 25, "LOT1", CarrierState.Arrived), (carrier.CarrierId, carrier.SlotCount, carrier.LotId, carrier.State));
    }

    /// <summary>
    /// A good read may rename the carrier, a failed read moves it to IdFailed, and IdFailed accepts
    /// a later good read.
    /// </summary>
    [Fact]
    public async Task IdReadRenamesFailsAndVerifiesTheCarrier()
    {
        using var plant = new Plant();
        await plant.ArriveAsync(5);

        // C1X differs from the arrived id C1: the read renames the carrier and keeps its slot
        // count and lot.
        await plant.Tracking.NotifyCarrierIdReadAsync("LP1", "C1X", true);
        var renamed = plant.Tracking.GetCarrier("LP1")!;
        Assert.Equal(("C1X", 5, "LOT1", CarrierState.IdVerified), (renamed.CarrierId, renamed.SlotCount, renamed.LotId, renamed.State));
        // A failed read from IdVerified goes to IdFailed.
        await plant.Tracking.NotifyCarrierIdReadAsync("LP1", "C1X", false);
        Assert.Equal(CarrierState.IdFailed, plant.Tracking.GetCarrier("LP1")!.State);
        // IdFailed takes a good read back to IdVerified.
        await plant.Tracking.NotifyCarrierIdReadAsync("LP1", "C1X", true);
        Assert.Equal(CarrierState.IdVerified, plant.Tracking.GetCarrier("LP1")!.State);
    }

    /// <summary>
    /// Each non-zero digit of "1023" places a wafer, so slots 1, 3 and 4 get wafers and slot 2
    /// none.
    /// </summary>
    [Fact]
    public async Task SlotMapPlacesWafersInTheMaterialLedgerAndTheSemiLedger()
    {
        using var plant = new Plant();
        await plant.LoadAsync("1023");

        var carrier = plant.Tracking.GetCarrier("LP1")!;
        // The carrier keeps the map exactly as given.
        Assert.Equal((CarrierState.Mapped, "1023"), (carrier.State, carrier.SlotMap.ToDigitString()));
        Assert.Null(plant.Tracking.FindWafer(SemiRefs.Wafer("C1.02")));
        // Slot 2's position is registered but holds no material.
        Assert.Empty((await plant.Ledger.GetOccupancyAsync(SemiRefs.Slot("C1", 2)))!.Materials);
        foreach (var slot in new[] { 1, 3, 4 })
        {
            var wafer = plant.Tracking.FindWafer(SemiRefs.Wafer(Wafer.DeriveId("C1", slot)))!;
            // Each wafer records its carrier, lot, origin load port and slot, and starts Idle.
            Assert.Equal(("C1", "LOT1", "LP1", slot, WaferProcessState.Idle), (wafer.CarrierId, wafer.LotId, wafer.OriginLoadPortId, wafer.OriginSlot, wafer.ProcessState));
            var location = (await plant.Ledger.GetLocationAsync(SemiRefs.Wafer(wafer.WaferId)))!;
            // The material ledger holds a confirmed location at the wafer's own slot.
            Assert.Equal(LocationConfidence.Confirmed, location.Confidence);
            Assert.Equal(SemiRefs.Slot("C1", slot), ((PositionLocation)location.Location).Position);
        }
    }

    /// <summary>
    /// Departure forgets the carrier but keeps its wafers; a second departure from the empty port
    /// fails.
    /// </summary>
    [Fact]
    public async Task DepartureNodeRemovesTheCarrierAndKeepsItsWafers()
    {
        using var plant = new Plant();
        await plant.LoadAsync();
        var depart = new SemiCarrierDepartNode(plant.Log, plant.Tracking) { LoadPortId = "LP1" };

        Assert.True((await depart.ExecuteAsync(plant.Context)).Succeeded);
        Assert.Null(plant.Tracking.GetCarrier("LP1"));
        Assert.NotNull(plant.Tracking.FindWafer(SemiRefs.Wafer("C1.01")));
        // Keeping the wafers logs no warning.
        Assert.DoesNotContain(plant.Log.Lines, line => line.StartsWith("WARN"));
        Assert.Equal("载具离站登记失败：LoadPort LP1 上没有登记载具。", (await depart.ExecuteAsync(plant.Context)).Message);
    }

    /// <summary>
    /// A forced carrier state moves the state machine too, so later triggers are judged from the
    /// forced state.
    /// </summary>
    [Fact]
    public async Task ForcedCarrierStateAlsoMovesItsStateMachine()
    {
        using var plant = new Plant();
        await plant.ArriveAsync(5);

        await plant.Tracking.NotifyCarrierStateChangedAsync("LP1", CarrierState.Mapped);
        // Mapped does not take an ID read, so the state stays.
        await plant.Tracking.NotifyCarrierIdReadAsync("LP1", "C1", true);
        Assert.Equal(CarrierState.Mapped, plant.Tracking.GetCarrier("LP1")!.State);
        // A forced state on a port without a carrier throws, unlike the node paths, which return a
        // failure message.
        await Assert.ThrowsAsync<InvalidOperationException>(() => plant.Tracking.NotifyCarrierStateChangedAsync("LP2", CarrierState.Mapped));
    }

    /// <summary>
    /// A transition the wafer state machine refuses is still recorded, with a warning.
    /// </summary>
    [Fact]
    public async Task WaferStateNodeRecordsTheRequestedState()
    {
        using var plant = new Plant();
        await plant.LoadAsync();
        Task<FlowNodeResult> Set(string waferId, WaferProcessState state, string recipe)
            => new SemiWaferStateNode(plant.Log, plant.Tracking) { WaferId = waferId, State = state, RecipeName = recipe }.ExecuteAsync(plant.Context);

        // Idle to InProcess is refused by the state machine but forced in the ledger, so the node
        // succeeds and logs a WARN line.
        Assert.True((await Set("C1.01", WaferProcessState.InProcess, "R1")).Succeeded);
        Assert.Contains("WARN 晶圆 C1.01 状态登记 Idle → InProcess 被状态机拒绝，按行业账目强制对齐", plant.Log.Lines);
        // An empty recipe name keeps the recipe recorded earlier, R1, as checked below.
        Assert.True((await Set("C1.01", WaferProcessState.Processed, "")).Succeeded);
        var wafer = plant.Tracking.FindWafer(SemiRefs.Wafer("C1.01"))!;
        Assert.Equal((WaferProcessState.Processed, "R1"), (wafer.ProcessState, wafer.RecipeName));
        // An unknown wafer fails with a message, not an exception.
        Assert.Equal("晶圆状态登记失败：晶圆 C1.09 不在 Semi 行业账目中。", (await Set("C1.09", WaferProcessState.Processed, "R1")).Message);
    }

    /// <summary>
    /// Wafer lookups join the Semi record with the material ledger's location; unknown ids and
    /// empty positions give null or an empty list instead of throwing.
    /// </summary>
    [Fact]
    public async Task QueriesJoinTheSemiLedgerWithTheMaterialLocation()
    {
        using var plant = new Plant();
        await plant.LoadAsync();

        var wafer = (await plant.Tracking.GetWaferAsync(SemiRefs.Wafer("C1.02")))!;
        Assert.True(wafer.PhysicalLocation.IsInCarrier("C1", 2));
        Assert.False(wafer.HasPhysicalDrift);
        // Built by hand with a confirmed device-stage location (EQ1, PM1) to test the stage side
        // of PhysicalLocation.
        var onStage = new WaferSnapshot(wafer.Wafer, wafer.MaterialRef, new(new DeviceStageLocation("EQ1", "PM1"), LocationConfidence.Confirmed));
        Assert.True(onStage.PhysicalLocation.IsOnDevice("EQ1", "PM1"));
        Assert.False(onStage.HasPhysicalDrift);
        Assert.Equal("C1.01", Assert.Single(await plant.Tracking.GetWafersAtAsync(SemiRefs.Slot("C1", 1))).Wafer.WaferId);
        // Slot 3 is empty in the default map.
        Assert.Empty(await plant.Tracking.GetWafersAtAsync(SemiRefs.Slot("C1", 3)));
        Assert.Empty(await plant.Tracking.GetWafersAtAsync(SemiRefs.Slot("C9", 1)));
        // Sorted because the snapshot's order is not what the test checks.
        Assert.Equal(["C1.01", "C1.02"], (await plant.Tracking.SnapshotAsync()).Select(item => item.Wafer.WaferId).Order());
        Assert.Null(await plant.Tracking.GetWaferAsync(SemiRefs.Wafer("C1.03")));
        // A reference with kind Carrier and the wafer's id finds nothing, so kind is part of the
        // match.
        Assert.Null(plant.Tracking.FindWafer(new MaterialRef("Semi", "Carrier", "C1.01")));
        Assert.Null(plant.Tracking.GetCarrier("LP2"));
    }

    /// <summary>
    /// Carrier, map, wafer records and state machines all come back from the state file.
    /// </summary>
    [Fact]
    public async Task TrackingIsRestoredAfterARestart()
    {
        using var plant = new Plant();
        // "10300" on a five-slot carrier gives wafers in slots 1 and 3.
        await plant.LoadAsync("10300");
        await plant.Tracking.NotifyWaferProcessStateChangedAsync(SemiRefs.Wafer("C1.01"), WaferProcessState.Processed, "R1");

        using var again = plant.Restart();
        var carrier = again.Tracking.GetCarrier("LP1")!;
        Assert.Equal(("C1", 5, "LOT1", CarrierState.Mapped, "10300"),
            (carrier.CarrierId, carrier.SlotCount, carrier.LotId, carrier.State, carrier.SlotMap.ToDigitString()));
        var wafer = again.Tracking.FindWafer(SemiRefs.Wafer("C1.01"))!;
        Assert.Equal(("C1", "LOT1", "LP1", 1, WaferProcessState.Processed, "R1"),
            (wafer.CarrierId, wafer.LotId, wafer.OriginLoadPortId, wafer.OriginSlot, wafer.ProcessState, wafer.RecipeName));
        // C1.03 was never changed, so it comes back Idle.
        Assert.Equal(WaferProcessState.Idle, again.Tracking.FindWafer(SemiRefs.Wafer("C1.03"))!.ProcessState);
        // The restored state machine starts from the stored state, which refuses a failed ID read.
        await again.Tracking.NotifyCarrierIdReadAsync("LP1", "C1", false);
        Assert.Equal(CarrierState.Mapped, again.Tracking.GetCarrier("LP1")!.State);
    }

    /// <summary>
    /// A corrupt tracking.json does not stop startup: tracking starts empty and a warning is
    /// logged.
    /// </summary>
    [Fact]
    public async Task AnUnreadableTrackingFileStartsEmptyWithAWarning()
    {
        using var plant = new Plant();
        await plant.LoadAsync();
        // Overwritten after the load, so the restart reads only this broken content.
        File.WriteAllText(plant.StateFile("tracking.json"), "{ not json");

        using var again = plant.Restart();
        Assert.Null(again.Tracking.GetCarrier("LP1"));
        Assert.Contains(again.Log.Lines, line => line.StartsWith("WARN Semi 行业快照恢复失败（按空状态启动）"));
    }

    /// <summary>
    /// Every carrier change publishes CarrierTrackingChangedEvent with its kind and resulting
    /// state; wafer events come only from process-state changes.
    /// </summary>
    [Fact]
    public async Task CarrierAndWaferChangesArePublishedOnTheEventBus()
    {
        using var plant = new Plant();
        var carriers = new List<(CarrierTrackingChangeKind, CarrierState)>();
        var wafers = new List<(string, WaferProcessState, WaferProcessState)>();
        // Subscribed before any change, so every publish is captured.
        plant.Bus.GetEvent<PubSubEvent<CarrierTrackingChangedEvent>>().Subscribe(e => carriers.Add((e.Args.ChangeKind, e.Args.Carrier.State)));
        plant.Bus.GetEvent<PubSubEvent<WaferProcessStateChangedEvent>>().Subscribe(e => wafers.Add((e.Args.Wafer.WaferId, e.Args.PreviousState, e.Args.CurrentState)));

        await plant.ArriveAsync(5);
        await plant.Tracking.NotifyCarrierIdReadAsync("LP1", "C1", true);
        // Maps one wafer into slot 1; the assertion below expects no wafer event from it.
        await plant.MapAsync("10000");
        await plant.Tracking.NotifyWaferProcessStateChangedAsync(SemiRefs.Wafer("C1.01"), WaferProcessState.Aligned);
        // A forced state publishes StateChanged, not IdentificationRead.
        await plant.Tracking.NotifyCarrierStateChangedAsync("LP1", CarrierState.IdFailed);
        await plant.Tracking.NotifyCarrierDepartedAsync("LP1");

        // One carrier event per call, in call order.
        Assert.Equal([(CarrierTrackingChangeKind.Arrived, CarrierState.Arrived), (CarrierTrackingChangeKind.IdentificationRead, CarrierState.IdVerified),
            (CarrierTrackingChangeKind.Mapped, CarrierState.Mapped), (CarrierTrackingChangeKind.StateChanged, CarrierState.IdFailed),
            (CarrierTrackingChangeKind.Departed, CarrierState.Departed)], carriers);
        Assert.Equal([("C1.01", WaferProcessState.Idle, WaferProcessState.Aligned)], wafers);
    }

    /// <summary>
    /// A wrong digit count, a blank map variable or a missing tracking service each fail before
    /// either ledger or the carrier changes.
    /// </summary>
    [Fact]
    public async Task MapNodeFailuresLeaveBothLedgersUntouched()
    {
        using var plant = new Plant();
        await plant.ArriveAsync(5);

        // The map has 3 digits but the carrier has 5 slots.
        Assert.Equal("载具 Mapping 登记失败：载具 C1 槽位数为 5，Mapping 返回 3。", (await plant.MapAsync("110")).Message);
        Assert.Equal("流程变量 slotMap 中没有 SlotMap 数字串", (await plant.MapAsync(" ")).Message);
        // Null, not empty: not even the position was registered.
        Assert.Null(await plant.Ledger.GetOccupancyAsync(SemiRefs.Slot("C1", 1)));
        Assert.Empty(await plant.Tracking.SnapshotAsync());
        Assert.Equal(CarrierState.Arrived, plant.Tracking.GetCarrier("LP1")!.State);
        // A valid map is set so that only the missing tracking service can fail.
        plant.Context.SetVariable("slotMap", "11000");
        // Built with the log only, without a tracking service.
        var unwired = new SemiCarrierMapNode(plant.Log) { LoadPortId = "LP1" };
        Assert.Equal("晶圆追踪未执行：追踪服务未就绪。", (await unwired.ExecuteAsync(plant.Context)).Message);
    }

    /// <summary>
    /// When the ledger rejects the occupancy sync, the map applies nothing at all.
    /// </summary>
    [Fact]
    public async Task AStaleOccupancyVersionFailsTheWholeMap()
    {
        var ledger = new InterferingLedger();
        using var tracking = new WaferTrackingService(ledger);
        var context = new FlowContext();
        // A null logger, a three-slot carrier and the map "111".
        await new SemiCarrierArriveNode(null, tracking) { LoadPortId = "LP1", CarrierId = "C1", SlotCount = 3, LotId = "LOT1" }.ExecuteAsync(context);
        context.SetVariable("slotMap", "111");

        var result = await new SemiCarrierMapNode(null, tracking) { LoadPortId = "LP1" }.ExecuteAsync(context);

        // The ledger's stale-version code reaches the node's message.
        Assert.Contains("OCCUPANCY.VERSION_STALE", result.Message);
        Assert.Null(tracking.FindWafer(SemiRefs.Wafer("C1.01")));
        Assert.Equal(CarrierState.Arrived, tracking.GetCarrier("LP1")!.State);
        // Empty, not null: slot 2 is registered, but the rejected sync placed no wafer there
        // either.
        Assert.Empty((await ledger.GetOccupancyAsync(SemiRefs.Slot("C1", 2)))!.Materials);
    }

    /// <summary>
    /// Refused triggers return false, keep the state and log one line each.
    /// </summary>
    [Fact]
    public void StateMachinesRefuseTriggersTheirStateDoesNotAccept()
    {
        var log = new LogLines();
        var carrier = new CarrierStateMachine("Semi.Carrier.LP1", CarrierState.Departed, "carrier", log);
        Assert.False(carrier.Fire(CarrierTrigger.Depart));
        Assert.False(carrier.Fire(CarrierTrigger.MappingDone));
        Assert.Equal(CarrierState.Departed, carrier.Current);
        // From Departed a carrier can arrive again and take one ID read; a second read is refused.
        Assert.True(carrier.Fire(CarrierTrigger.ArrivedAtPort));
        Assert.True(carrier.Fire(CarrierTrigger.IdRead));
        Assert.False(carrier.Fire(CarrierTrigger.IdRead));

        var wafer = new WaferStateMachine("Semi.Wafer.C1.01", WaferProcessState.Processed, "wafer", log);
        Assert.False(wafer.Fire(WaferTrigger.Reject));
        Assert.False(wafer.Fire(WaferTrigger.Aligned));
        Assert.False(wafer.Fire(WaferTrigger.Fault));
        Assert.Equal(WaferProcessState.Processed, wafer.Current);
        // Six refusals, three per machine, each logging once.
        Assert.Equal(6, log.Lines.Count(line => line.Contains("不接受触发器")));
    }

    /// <summary>A material ledger that another writer changes between the service's occupancy read and its sync.</summary>
    private sealed class InterferingLedger : IMaterialLedger
    {
        /// <summary>
        /// Every call except the sync goes straight to this ledger.
        /// </summary>
        private readonly InMemoryMaterialLedger _inner = new();

        public Task<MaterialResult<PositionDef>> RegisterPositionAsync(RegisterPositionCommand command, CancellationToken cancellationToken = default)
            => _inner.RegisterPositionAsync(command, cancellationToken);

        public Task<MaterialResult<MaterialRef>> RegisterMaterialAsync(RegisterMaterialCommand command, CancellationToken cancellationToken = default)
            => _inner.RegisterMaterialAsync(command, cancellationToken);

        /// <summary>
        /// First syncs the first change's position to empty under the same evidence, then forwards
        /// the original command, which was built against the occupancy before that write.
        /// </summary>
        public async Task<MaterialResult<IReadOnlyList<PositionOccupancy>>> SyncOccupancyAsync(SyncOccupancyCommand command, CancellationToken cancellationToken = default)
        {
            var first = command.Changes[0];
            await _inner.SyncOccupancyAsync(new SyncOccupancyCommand([first with { Materials = [] }], command.Evidence), cancellationToken);
            return await _inner.SyncOccupancyAsync(command, cancellationToken);
        }

        public Task<MaterialLocation?> GetLocationAsync(MaterialRef material, CancellationToken cancellationToken = default)
            => _inner.GetLocationAsync(material, cancellationToken);

        public Task<PositionOccupancy?> GetOccupancyAsync(PositionRef position, CancellationToken cancellationToken = default)
            => _inner.GetOccupancyAsync(position, cancellationToken);
    }
}
