// Stand-in for BRAVANIA.Plugin.SDK, the contract between the platform and its plug-ins: the
// runtime participant the host starts, and the registration markers it reads.
namespace BRAVANIA.Plugin.SDK
{
    public enum RuntimeCriticality
    {
        Required,
        BestEffort
    }

    public sealed record RuntimeParticipantDescriptor(
        string PluginId,
        string DisplayName,
        RuntimeCriticality Criticality,
        IReadOnlyList<string> RequiredPluginIds);

    public interface IBravaniaRuntimeParticipant
    {
        RuntimeParticipantDescriptor Descriptor { get; }

        Task InitializeAsync(CancellationToken ct);

        Task StartAsync(CancellationToken ct);

        Task OnApplicationReadyAsync(CancellationToken ct);

        Task StopAsync(CancellationToken ct);
    }
}

namespace BRAVANIA.Plugin.SDK.Registration
{
    /// <summary>Marks a class the host creates once.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SingletonAttribute : Attribute
    {
    }

    /// <summary>Marks a class the host creates once and hands out as TService.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SingletonAttribute<TService> : Attribute
    {
    }
}
