/*
 * Turns wafer state events into throughput figures. Start subscribes once through the Prism
 * aggregator. Each event then runs under the lock: entering InProcess records a start time per
 * wafer, and reaching Processed counts the wafer and logs the time since that start. Dispose uses
 * the same lock, removes the subscription and blocks any later Start.
 */
using Prism.Events;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.EqpSemi.Events;
using BRAVANIA.EqpSemi.Models;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Industry.EqpSemi.Services;

/// <summary>
/// 把晶圆状态事件换算成设备产能：进入 InProcess 开始计时，到达 Processed 计数并记录节拍。
/// </summary>
[Singleton]
internal sealed class EqpPerformanceBridge : IDisposable
{
    private readonly IEventAggregator _eventBus;
    private readonly ILogService _logger;
    private readonly object _gate = new();
    /// <summary>
    /// Wafer ids are compared case-insensitively. An entry is removed only when that wafer reaches
    /// Processed, so a wafer that never does keeps its start time.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _startedAt = new(StringComparer.OrdinalIgnoreCase);
    private SubscriptionToken? _subscription;
    /// <summary>
    /// Counts from construction; Dispose does not reset it.
    /// </summary>
    private int _processedCount;
    private bool _disposed;

    public EqpPerformanceBridge(IEventAggregator eventBus, ILogService logger)
    {
        _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>只订阅一次；Dispose 之后不能再启动。</summary>
    public void Start()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The ??= makes a second Start call a no-op instead of a second subscription.
            _subscription ??= _eventBus.GetEvent<PubSubEvent<WaferProcessStateChangedEvent>>().Subscribe(OnWaferStateChanged);
        }
    }

    private void OnWaferStateChanged(WaferProcessStateChangedEvent change)
    {
        var args = change.Args;
        // An event whose state did not change is ignored. A wafer entering InProcess again from
        // another state overwrites its earlier start time.
        if (args.PreviousState == args.CurrentState) return;
        var now = DateTimeOffset.UtcNow;
        // Prism's default delivery runs the handler on the publishing thread, so the lock keeps
        // events from different threads apart.
        lock (_gate)
        {
            if (args.CurrentState == WaferProcessState.InProcess)
            {
                _startedAt[args.Wafer.WaferId] = now;
                return;
            }
            if (args.CurrentState != WaferProcessState.Processed) return;
            _processedCount++;
            // A wafer that entered InProcess at 10:00:00.0 and was Processed at 10:01:30.5 logs
            // 90.5 seconds. A wafer with no recorded start is still counted but logs an unknown
            // cycle.
            var cycle = _startedAt.Remove(args.Wafer.WaferId, out var started)
                ? $"节拍 {(now - started).TotalSeconds:F1} 秒"
                : "节拍未知";
            _logger.Info($"晶圆 {args.Wafer.WaferId} 加工完成，{cycle}；启动以来完成 {_processedCount} 片");
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _subscription?.Dispose();
            _subscription = null;
        }
    }
}
