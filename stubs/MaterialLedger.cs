// Stand-in for BRAVANIA.Material.Abstractions and the platform's material ledger: an in-memory
// ledger with positions, capacities, occupants, versions and an all-or-nothing occupancy sync.
using BRAVANIA.Material.Commands;
using BRAVANIA.Material.Models;

namespace BRAVANIA.Material.Abstractions;

public interface IMaterialLedger
{
    Task<MaterialResult<PositionDef>> RegisterPositionAsync(RegisterPositionCommand command, CancellationToken cancellationToken = default);

    Task<MaterialResult<MaterialRef>> RegisterMaterialAsync(RegisterMaterialCommand command, CancellationToken cancellationToken = default);

    Task<MaterialResult<IReadOnlyList<PositionOccupancy>>> SyncOccupancyAsync(SyncOccupancyCommand command, CancellationToken cancellationToken = default);

    Task<MaterialLocation?> GetLocationAsync(MaterialRef material, CancellationToken cancellationToken = default);

    Task<PositionOccupancy?> GetOccupancyAsync(PositionRef position, CancellationToken cancellationToken = default);
}

public sealed class InMemoryMaterialLedger : IMaterialLedger
{
    private readonly object _gate = new();
    private readonly Dictionary<PositionRef, Slot> _positions = [];
    private readonly Dictionary<MaterialRef, MaterialLocation> _locations = [];

    private sealed class Slot(int capacity)
    {
        public int Capacity { get; } = capacity;
        public List<MaterialRef> Occupants { get; set; } = [];
        public long Version { get; set; }
    }

    /// <summary>Registering a known position again succeeds and keeps its occupants.</summary>
    public Task<MaterialResult<PositionDef>> RegisterPositionAsync(RegisterPositionCommand command, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            _positions.TryAdd(command.Definition.Position, new Slot(command.Definition.Capacity));
            return Task.FromResult(MaterialResult<PositionDef>.Ok(command.Definition));
        }
    }

    /// <summary>A new material is held at its given location, not yet confirmed by any sync.</summary>
    public Task<MaterialResult<MaterialRef>> RegisterMaterialAsync(RegisterMaterialCommand command, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            if (!_locations.TryAdd(command.Material, new MaterialLocation(command.Location, LocationConfidence.Unknown)))
                return Task.FromResult(MaterialResult<MaterialRef>.Fail("MATERIAL.DUPLICATE", $"{command.Material} 已登记。"));
            return Task.FromResult(MaterialResult<MaterialRef>.Ok(command.Material));
        }
    }

    public Task<MaterialResult<IReadOnlyList<PositionOccupancy>>> SyncOccupancyAsync(SyncOccupancyCommand command, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            var error = Check(command.Changes);
            if (error is not null)
                return Task.FromResult(MaterialResult<IReadOnlyList<PositionOccupancy>>.Fail(error.Value.Code, error.Value.Message));

            var placed = command.Changes.SelectMany(change => change.Materials).ToHashSet();
            var takenOut = new HashSet<MaterialRef>();
            foreach (var change in command.Changes)
            {
                var slot = _positions[change.Position];
                takenOut.UnionWith(slot.Occupants.Except(change.Materials));
                slot.Occupants = [.. change.Materials];
                slot.Version++;
                foreach (var material in change.Materials)
                {
                    // A material moved here leaves the position it held before.
                    if (_locations[material].Location is PositionLocation old && old.Position != change.Position
                        && _positions.TryGetValue(old.Position, out var previous) && previous.Occupants.Remove(material))
                        previous.Version++;
                    _locations[material] = new MaterialLocation(Locate(change.Position), LocationConfidence.Confirmed);
                }
            }
            foreach (var material in takenOut.Where(material => !placed.Contains(material)))
                _locations[material] = new MaterialLocation(new UnknownLocation("已从位置取出，未登记新位置。"), LocationConfidence.Unknown);

            IReadOnlyList<PositionOccupancy> result = [.. command.Changes.Select(change => Read(change.Position))];
            return Task.FromResult(MaterialResult<IReadOnlyList<PositionOccupancy>>.Ok(result));
        }
    }

    public Task<MaterialLocation?> GetLocationAsync(MaterialRef material, CancellationToken cancellationToken = default)
    {
        lock (_gate) { return Task.FromResult(_locations.GetValueOrDefault(material)); }
    }

    public Task<PositionOccupancy?> GetOccupancyAsync(PositionRef position, CancellationToken cancellationToken = default)
    {
        lock (_gate) { return Task.FromResult(_positions.ContainsKey(position) ? Read(position) : null); }
    }

    private (string Code, string Message)? Check(IReadOnlyList<OccupancyChange> changes)
    {
        foreach (var change in changes)
        {
            if (!_positions.TryGetValue(change.Position, out var slot))
                return ("POSITION.NOT_FOUND", $"位置 {change.Position} 未登记。");
            if (change.Materials.FirstOrDefault(material => !_locations.ContainsKey(material)) is { } unknown)
                return ("MATERIAL.NOT_FOUND", $"物料 {unknown} 未登记。");
            if (slot.Version != change.ExpectedVersion)
                return ("OCCUPANCY.VERSION_STALE", $"位置 {change.Position} 版本 {slot.Version}，请求基于 {change.ExpectedVersion}。");
            if (change.Materials.Count > slot.Capacity)
                return ("OCCUPANCY.OVER_CAPACITY", $"位置 {change.Position} 容量 {slot.Capacity}。");
        }
        return null;
    }

    private PositionOccupancy Read(PositionRef position)
    {
        var slot = _positions[position];
        return new PositionOccupancy(position, [.. slot.Occupants], slot.Version);
    }

    private static PositionLocation Locate(PositionRef position)
        => new CarrierSlotLocation(position, position.OwnerRef.Container.ContainerId, position.Index);
}
