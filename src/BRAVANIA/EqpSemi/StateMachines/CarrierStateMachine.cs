/*
 * Moves a load port's carrier state through arrival, ID reading, mapping and departure using a
 * fixed transition table. The machine id is built from the load port, so one machine serves every
 * carrier placed on that port in turn.
 */
using BRAVANIA.Core.Abstractions;
using BRAVANIA.EqpSemi.Models;

namespace BRAVANIA.EqpSemi.StateMachines;

public enum CarrierTrigger
{
    ArrivedAtPort,
    IdRead,
    IdReadFailedOrDiscordant,
    MappingDone,
    Depart
}

/// <summary>LoadPort 载具状态机。Mapping 不要求先读 ID。</summary>
public sealed class CarrierStateMachine : SemiStateMachine<CarrierState, CarrierTrigger>
{
    public CarrierStateMachine(string machineId, CarrierState initial, string displayName, ILogService? logger)
        : base(machineId, initial, displayName, logger)
    {
    }

    /// <summary>
    /// For load port LP1 this gives "Semi.Carrier.LP1".
    /// </summary>
    public static string CreateMachineId(string loadPortId) => "Semi.Carrier." + loadPortId;

    /// <summary>
    /// Departed accepts ArrivedAtPort again, which lets the next carrier on the port reuse the
    /// machine. IdFailed followed by MappingDone returns null and is rejected, while Mapped accepts
    /// MappingDone again. Depart is accepted from every state except Departed.
    /// </summary>
    protected override CarrierState? Target(CarrierState current, CarrierTrigger trigger)
        => (trigger, current) switch
        {
            (CarrierTrigger.ArrivedAtPort, CarrierState.Unknown or CarrierState.Departed) => CarrierState.Arrived,
            (CarrierTrigger.IdRead, CarrierState.Arrived or CarrierState.IdFailed) => CarrierState.IdVerified,
            (CarrierTrigger.IdReadFailedOrDiscordant, CarrierState.Arrived or CarrierState.IdVerified) => CarrierState.IdFailed,
            (CarrierTrigger.MappingDone, CarrierState.Arrived or CarrierState.IdVerified or CarrierState.Mapped) => CarrierState.Mapped,
            (CarrierTrigger.Depart, not CarrierState.Departed) => CarrierState.Departed,
            _ => null
        };
}
