/*
 * Turns a scan with statistics into a flat record of its connection, repository and risk score,
 * replacing any missing text value with "N/A".
 */
using static Mddso.Common.Data.Composites.ScanCompositeBase;

namespace Mddso.Core.Common.Dtos;

public sealed record TopRiskyRepositoryDto
{
    public required string ConnectionId { get; init; }
    
    public required string ConnectionName { get; init; }
    
    public required string RepositoryId { get; init; }
    
    public required string RepositoryName { get; init; }
    
    public required int RiskScore {  get; init; }

    public static TopRiskyRepositoryDto FromScan(ScanCompositeWithStatistics scan)
    {
        // ConnectionName takes ServiceName first, then Connection, then "N/A" (ServiceName null
        // and Connection "c1" gives "c1"); a null ScanExtProps makes every extension-based field
        // "N/A".
        return new()
        {
            ConnectionId = scan.StorageId ?? "N/A",
            ConnectionName = scan.ScanExtProps?.ServiceName ?? scan.ScanExtProps?.Connection ?? "N/A",
            RepositoryId = scan.ScanExtProps?.RepositoryId ?? "N/A",
            RepositoryName = scan.ScanExtProps?.RepositoryName ?? "N/A",
            RiskScore = scan.Statistics.RiskScore
        };
    }
}
