/*
 * The phases of a checkout tanning simulation: ready, preparing, tanning and cooling.
 */
namespace RalvaTec.Local.Checkout;

public enum SimulationPhase
{
    Ready = 0,
    Preparing = 1,
    Tanning = 2,
    Cooling = 3,
}
