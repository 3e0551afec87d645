// Stand-in for the platform's equipment plug-in (BRAVANIA.Equipment.*): the state-machine
// registry with an in-memory implementation, and the equipment states.
namespace BRAVANIA.Equipment.Abstractions
{
    /// <summary>A state machine that can be registered with the platform.</summary>
    public interface IStateMachine
    {
        string MachineId { get; }
    }

    public interface IStateMachineRegistry
    {
        void Register(IStateMachine machine);

        void Unregister(string machineId);
    }

    public sealed class StateMachineRegistry : IStateMachineRegistry
    {
        private readonly Dictionary<string, IStateMachine> _machines = new(StringComparer.Ordinal);

        public void Register(IStateMachine machine)
        {
            lock (_machines) { _machines[machine.MachineId] = machine; }
        }

        public void Unregister(string machineId)
        {
            lock (_machines) { _machines.Remove(machineId); }
        }
    }
}

namespace BRAVANIA.Equipment.States
{
    public enum EquipmentState
    {
        Idle,
        Running
    }
}
