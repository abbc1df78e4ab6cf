using Mddso.Common.Data.Composites;
using Mddso.Common.Data.Projections;
using Mddso.Common.Data.Repositories;
using Mddso.Core.Common.Scans;

namespace Mddso.Core.Common.Dashboard;

/// <summary>
/// Loads the completed scans the dashboard bases on, filtered to scans run against an active
/// workflow.
/// </summary>
public sealed class LatestRepositoryScansProvider : ILatestRepositoryScansProvider
{
    private readonly IScanAdvancedRepository scanAdvancedRepository;
    private readonly IWorkflowRepository workflowRepository;

    public LatestRepositoryScansProvider(IScanAdvancedRepository scanAdvancedRepository, IWorkflowRepository workflowRepository)
    {
        this.scanAdvancedRepository = scanAdvancedRepository;
        this.workflowRepository = workflowRepository;
    }

    /// <summary>
    /// Completed scans, other than real-time ones, run against an active workflow, optionally
    /// restricted to one scanning connection.
    /// </summary>
    public async Task<List<ScanCompositeBase.ScanCompositeWithStatistics>> LoadRelevantScans(string? connectionId, CancellationToken cancellationToken)
    {
        // An empty connection id is treated like null, so "" means every connection instead of
        // matching no StorageId.
        var storageFilter = string.IsNullOrEmpty(connectionId) ? null : connectionId;
        var completedScans = await scanAdvancedRepository.GetScansByCustomFiltersWithStatistics(
            s => s.ScanningState == opswat.mdss.core.infrastructure.ScanningState.Finished
                 && s.ScanType != opswat.mdss.core.infrastructure.ScanType.RealTime
                 && (storageFilter == null || s.StorageId == storageFilter),
            cancellationToken);

        // The ids of every workflow GetAll returns here form the active set; scans whose workflow
        // is absent are dropped by the filter below.
        var workflows = await workflowRepository.GetAll(false, cancellationToken);
        var activeWorkflowIds = workflows.Select(w => w.Id).ToHashSet();

        // Only scans whose workflow id is in this set survive, so the result can be empty even
        // when finished scans exist.
        return TrendsCommon.FilterToActiveWorkflowScans(completedScans, activeWorkflowIds);
    }
}
