/*
 * Describes one day's schedule: whether it is closed, an optional holiday, its numbered shifts and
 * a Custom flag.
 */
namespace RalvaTec.Local.Workforce;

public sealed record WorkShift(int Number, int Starts, int Ends);

public sealed record WorkDay(
    DateOnly Date,
    bool Closed,
    SalonHoliday? Holiday,
    IReadOnlyList<WorkShift> Shifts,
    bool Custom);
