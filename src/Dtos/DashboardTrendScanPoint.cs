/*
 * Immutable record holding one repository's vulnerability counts by severity, stamped with a start
 * time, as a single point of a dashboard trend.
 */
namespace Mddso.Core.Common.Dtos;

public sealed record DashboardTrendScanPoint
{
    public required string RepositoryId { get; init; }

    public required DateTime StartTime { get; init; }

    /// <summary>
    /// Set independently of the severity counts below; nothing here keeps it equal to their sum.
    /// </summary>
    public required int TotalVulnerabilities { get; init; }
    
    public required int Critical { get; init; }
    
    public required int High { get; init; }

    public required int Medium { get; init; }
    
    public required int Low { get; init; }

    public required int Unknown { get; init; }
}
