// Stand-in for the platform's flow engine (BRAVANIA.Flow.*), a host: the node base class, the
// node result, a dictionary-backed flow context, and the metadata attributes the nodes carry.
namespace BRAVANIA.Flow.Models
{
    public sealed record FlowNodeResult(bool Succeeded, object? Output, string? Port, string? Message);
}

namespace BRAVANIA.Flow.Abstractions
{
    using BRAVANIA.Core.Abstractions;
    using BRAVANIA.Flow.Models;

    public interface IFlowContext
    {
        T? GetVariable<T>(string name);
    }

    public sealed class FlowContext : IFlowContext
    {
        private readonly Dictionary<string, object?> _variables = new(StringComparer.Ordinal);

        public void SetVariable(string name, object? value) => _variables[name] = value;

        public T? GetVariable<T>(string name) => _variables.TryGetValue(name, out var value) && value is T typed ? typed : default;
    }

    public abstract class FlowNodeBase
    {
        protected FlowNodeBase(ILogService logger) => Logger = logger;

        protected ILogService Logger { get; }

        public string Name { get; set; } = string.Empty;

        public abstract Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default);

        protected FlowNodeResult Success(object? output, string port) => new(true, output, port, null);

        protected FlowNodeResult Failure(string message) => new(false, null, null, message);
    }
}

namespace BRAVANIA.Flow.Abstractions.Metadata
{
    public enum FlowNodeGroup
    {
        General,
        Equipment
    }

    public enum ParamKind
    {
        Text,
        Select
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class FlowNodeAttribute(string nodeType, FlowNodeGroup group, string displayName) : Attribute
    {
        public string NodeType { get; } = nodeType;
        public FlowNodeGroup Group { get; } = group;
        public string DisplayName { get; } = displayName;
        public string? Icon { get; set; }
        public string? IconAsset { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ParamAttribute : Attribute
    {
        public string? Label { get; set; }
        public string? Group { get; set; }
        public int Order { get; set; }
        public bool Required { get; set; }
        public ParamKind Kind { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ParamRangeAttribute(double min, double max) : Attribute
    {
        public double Min { get; } = min;
        public double Max { get; } = max;
        public double Step { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public sealed class ParamOptionAttribute(string value, string label) : Attribute
    {
        public string Value { get; } = value;
        public string Label { get; } = label;
    }
}
