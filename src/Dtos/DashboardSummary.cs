/*
 * Carries the numbers that the dashboard cache returns as the Summary of its payload. Program and
 * the tests read it. Each Trend field pairs with the total before it, and the tests expect it to
 * hold the current value minus the value of the previous posture.
 */
namespace Mddso.Core.Common.Dtos;

/// <summary>
/// The dashboard snapshot of <c>GET /api/dashboard</c>: the current totals and their change
/// against the posture before the window.
/// </summary>
public sealed record DashboardSummary
{
    public required int TotalConnections { get; init; }

    public required int TotalScannedRepositories { get; init; }

    /// <summary>
    /// For example, three repositories now against two before a 30-day window give 1 in the tests.
    /// </summary>
    public required int TotalScannedRepositoriesTrend { get; init; }

    public required int TotalPackages { get; init; }

    public required int TotalPackagesTrend { get; init; }

    /// <summary>
    /// The tests expect the mean of the latest scans' risk scores, rounded: 40, 20 and 80 give
    /// 46.7, shown as 47.
    /// </summary>
    public required int RiskScore { get; init; }

    public required int RiskScoreTrend { get; init; }

    public required int CriticalVulnerabilities { get; init; }

    public required int CriticalPackages { get; init; }

    public required int CriticalRepositories { get; init; }

    public required int TotalVulnerabilities { get; init; }

    public required int TotalVulnerabilitiesTrend { get; init; }

    public required int TotalThreats { get; init; }

    public required int TotalThreatsTrend { get; init; }

    public required int TotalSecrets { get; init; }

    public required int TotalSecretsTrend { get; init; }

    public required DashboardSeverityBreakdown Severity { get; init; }

    public required IReadOnlyList<DashboardTopPackage> TopRiskyPackages { get; init; }

    public required IReadOnlyList<DashboardTopRepository> TopRiskyRepositories { get; init; }
}
