namespace RalvaTec.Local.Statistics;

/// <summary>
/// One bed's counters; UsageSeconds and Sessions cover only the range read, with sessions clipped
/// to it.
/// </summary>
public sealed record BedStatistics(int Number, string Name, bool Active, long Revision, long LifetimeSeconds, long ServiceSeconds, long LimitSeconds,
    long WarningSeconds, long UsageSeconds, long Sessions, string? ResetBy, DateTimeOffset? ResetAt);

public sealed record SalonStatistics(IReadOnlyList<BedStatistics> Beds, int ActiveCustomers, int NewCustomers, int Employees);

/// <summary>
/// A maintenance audit row; LimitSeconds and WarningSeconds are set only for configure events.
/// </summary>
public sealed record MaintenanceEvent(string Action, string Actor, DateTimeOffset OccurredAt, string Reason, long BeforeSeconds, long AfterSeconds, long? LimitSeconds, long? WarningSeconds);
