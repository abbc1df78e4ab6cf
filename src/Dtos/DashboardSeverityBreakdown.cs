namespace Mddso.Core.Common.Dtos;

/// <summary>
/// Vulnerability counts by severity over the latest scans.
/// </summary>
public sealed record DashboardSeverityBreakdown
{
    public required int Critical { get; init; }

    public required int High { get; init; }

    public required int Medium { get; init; }

    public required int Low { get; init; }

    public required int Unknown { get; init; }
}
