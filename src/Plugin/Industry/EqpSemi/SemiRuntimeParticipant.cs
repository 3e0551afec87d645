/*
 * Joins the semiconductor material-tracking plugin to the host runtime lifecycle as a best-effort
 * participant that lists five platform plugins as requirements. Initialization publishes the
 * entry's current projection, then awaits a tracking snapshot and logs how many wafers it holds.
 * Start launches the performance bridge and stop disposes it, so the bridge runs between those two
 * calls.
 */
using Plugin.Industry.EqpSemi.Services;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.EqpSemi.Tracking;
using BRAVANIA.Plugin.SDK;

namespace Plugin.Industry.EqpSemi;

internal sealed class SemiRuntimeParticipant : IBravaniaRuntimeParticipant
{
    private readonly IWaferTrackingService _tracking;
    private readonly SemiEntry _semiEntry;
    private readonly EqpPerformanceBridge _performanceBridge;
    private readonly ILogService _logger;

    public SemiRuntimeParticipant(
        IWaferTrackingService tracking,
        SemiEntry semiEntry,
        EqpPerformanceBridge performanceBridge,
        ILogService logger)
    {
        _tracking = tracking;
        _semiEntry = semiEntry;
        _performanceBridge = performanceBridge;
        _logger = logger;
        // The descriptor is built once here and exposed read-only, so its plugin id and required
        // ids stay fixed for the participant's lifetime.
        Descriptor = new RuntimeParticipantDescriptor(
            PluginId: "Plugin.Industry.EqpSemi",
            DisplayName: "半导体物料追踪",
            Criticality: RuntimeCriticality.BestEffort,
            RequiredPluginIds:
            [
                "Plugin.Platform.Equipment",
                "Plugin.Platform.Flow",
                "Plugin.Platform.Material",
                "Plugin.Platform.Process",
                "Plugin.Platform.Storage",
            ]);
    }

    public RuntimeParticipantDescriptor Descriptor { get; }

    public async Task InitializeAsync(CancellationToken ct)
    {
        _semiEntry.PublishCurrentProjection();
        // ConfigureAwait(false) lets the log call continue on any thread rather than the caller's
        // captured context.
        var snapshot = await _tracking.SnapshotAsync(ct).ConfigureAwait(false);
        _logger.Info($"半导体行业插件初始化完成：当前登记 {snapshot.Count} 片晶圆");
    }

    public Task StartAsync(CancellationToken ct)
    {
        _performanceBridge.Start();
        return Task.CompletedTask;
    }

    /// <summary>
    /// No ready-time work is needed, so this returns an already completed task.
    /// </summary>
    public Task OnApplicationReadyAsync(CancellationToken ct)
        => Task.CompletedTask;

    public Task StopAsync(CancellationToken ct)
    {
        _performanceBridge.Dispose();
        return Task.CompletedTask;
    }
}
