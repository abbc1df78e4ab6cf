namespace Mddso.Core.Common.Dtos;

/// <summary>
/// One bucket of the trend chart: the vulnerability counts of each repository's newest scan
/// before the bucket end.
/// </summary>
public sealed record DashboardTrendPeriod
{
    public required DateTime PeriodStart { get; init; }

    public required DateTime PeriodEnd { get; init; }

    public required int TotalVulnerabilities { get; init; }

    public required int Critical { get; init; }

    public required int High { get; init; }

    public required int Medium { get; init; }

    public required int Low { get; init; }

    public required int Unknown { get; init; }

    public required int ScansConsidered { get; init; }
}
