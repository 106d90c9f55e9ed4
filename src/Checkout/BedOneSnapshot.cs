/*
 * Immutable record pairing a simulation phase with the time remaining.
 */
namespace RalvaTec.Local.Checkout;

public sealed record BedOneSnapshot(SimulationPhase Phase, TimeSpan Remaining);
