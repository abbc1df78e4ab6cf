using Mddso.Common.Data.Composites;

namespace Mddso.Core.Common.Dashboard;

/// <summary>Loads the completed scans the dashboard bases on.</summary>
public interface ILatestRepositoryScansProvider
{
    /// <summary>Completed scans run against an active workflow, optionally restricted to one
    /// scanning connection.</summary>
    Task<List<ScanCompositeBase.ScanCompositeWithStatistics>> LoadRelevantScans(string? connectionId, CancellationToken cancellationToken);
}
