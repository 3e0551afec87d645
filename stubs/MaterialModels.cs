// Stand-in for BRAVANIA.Material.Models and BRAVANIA.Material.Commands, the platform's material
// ledger contracts: refs, locations, occupancy and the three commands the Semi plug-in sends.
namespace BRAVANIA.Material.Models
{
    public sealed record MaterialRef(string DomainId, string MaterialTypeId, string MaterialId)
    {
        public bool IsEmpty => string.IsNullOrWhiteSpace(DomainId) || string.IsNullOrWhiteSpace(MaterialTypeId) || string.IsNullOrWhiteSpace(MaterialId);

        public override string ToString() => $"{DomainId}:{MaterialTypeId}:{MaterialId}";
    }

    public sealed record ContainerRef(string DomainId, string ContainerTypeId, string ContainerId)
    {
        public override string ToString() => $"{DomainId}:{ContainerTypeId}:{ContainerId}";
    }

    /// <summary>Who owns a position; here only a container.</summary>
    public sealed record PositionOwnerRef(ContainerRef Container)
    {
        public static PositionOwnerRef FromContainer(ContainerRef container) => new(container);

        public override string ToString() => Container.ToString();
    }

    public enum PositionKind
    {
        Equipment,
        Virtual
    }

    public sealed record PositionRef(PositionOwnerRef OwnerRef, int Index, PositionKind Kind = PositionKind.Equipment)
    {
        public bool IsEmpty => OwnerRef is null;

        public override string ToString() => $"{OwnerRef}#{Index}";
    }

    public abstract record PhysicalLocation;

    public record PositionLocation(PositionRef Position) : PhysicalLocation;

    /// <summary>What the ledger reports for a position owned by a container.</summary>
    public sealed record CarrierSlotLocation(PositionRef Position, string CarrierId, int Slot) : PositionLocation(Position);

    public sealed record DeviceStageLocation(string DeviceInstanceId, string StageKey) : PhysicalLocation;

    public sealed record UnknownLocation(string Reason) : PhysicalLocation;

    public enum LocationConfidence
    {
        Unknown,
        Confirmed
    }

    public sealed record MaterialLocation(PhysicalLocation Location, LocationConfidence Confidence);

    public enum OccupancyState
    {
        Unknown,
        Valid
    }

    public sealed record PositionDef(PositionRef Position, int Capacity);

    public sealed record MaterialEvidence(string Source, string Subject, DateTimeOffset ObservedAt, string Detail);

    /// <summary>The materials a position should hold, against the occupancy version read before.</summary>
    public sealed record OccupancyChange(PositionRef Position, IReadOnlyList<MaterialRef> Materials, long ExpectedVersion);

    public sealed record PositionOccupancy(PositionRef Position, IReadOnlyList<MaterialRef> Materials, long Version);

    public sealed record MaterialResult<T>(bool Succeeded, T? Value, string? ErrorCode, string? Message)
        where T : class
    {
        public static MaterialResult<T> Ok(T value) => new(true, value, null, null);

        public static MaterialResult<T> Fail(string errorCode, string message) => new(false, null, errorCode, message);
    }
}

namespace BRAVANIA.Material.Commands
{
    using BRAVANIA.Material.Models;

    public sealed record RegisterPositionCommand(PositionDef Definition, MaterialEvidence Evidence, OccupancyState State);

    public sealed record RegisterMaterialCommand(MaterialRef Material, PhysicalLocation Location, MaterialEvidence Evidence);

    public sealed record SyncOccupancyCommand(IReadOnlyList<OccupancyChange> Changes, MaterialEvidence Evidence);
}
