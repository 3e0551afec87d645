using BRAVANIA.EqpSemi.Tracking;

namespace BRAVANIA.EqpSemi.Events;

/// <summary>载具行业事实变化，经事件总线以 PubSubEvent 发布。</summary>
public sealed record CarrierTrackingChangedEvent(CarrierTrackingChangedEventArgs Args);

/// <summary>晶圆行业流程状态变化，经事件总线以 PubSubEvent 发布。</summary>
public sealed record WaferProcessStateChangedEvent(WaferProcessStateChangedEventArgs Args);
