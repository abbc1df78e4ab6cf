/*
 * Narrows scan lists to active workflows or removes direct-file scans, groups scans per repository
 * in start-time order, and maps a TrendInterval to a bucket length. Each helper builds a new
 * collection.
 */
using Mddso.Common.ActivityTracking.Scans;
using Mddso.Common.Constants;
using static Mddso.Common.Data.Composites.ScanCompositeBase;

namespace Mddso.Core.Common.Scans;

public static class TrendsCommon
{
    private static readonly TimeSpan DefaultInterval = TimeSpan.FromDays(7);

    /// <summary>
    /// Unknown values fall back to seven days, the same as Weekly. Monthly and longer are fixed day
    /// counts, not calendar months.
    /// </summary>
    public static TimeSpan GetInterval(TrendInterval interval)
    {
        return interval switch
        {
            TrendInterval.Daily => TimeSpan.FromDays(1),
            TrendInterval.Weekly => DefaultInterval,
            TrendInterval.Monthly => TimeSpan.FromDays(30),
            TrendInterval.ThreeMonths => TimeSpan.FromDays(90),
            TrendInterval.SixMonths => TimeSpan.FromDays(180),
            TrendInterval.Yearly => TimeSpan.FromDays(365),
            _ => DefaultInterval
        };
    }

    public static List<ScanCompositeWithStatistics> FilterToActiveWorkflowScans(
        List<ScanCompositeWithStatistics> scans,
        HashSet<string> activeWorkflowIds)
    {
        return scans
            .Where(scan =>
            {
                var workflowId = scan.ScanExtProps?.WorkflowId;
                // Drops scans that lack extended properties or a workflow id. The default workflow
                // id passes even when it is absent from activeWorkflowIds.
                return workflowId != null &&
                       (workflowId == WorkflowConstants.DefaultWorkflowId || 
                        activeWorkflowIds.Contains(workflowId));
            })
            .ToList();
    }

    public static List<ScanCompositeWithStatistics> ExcludeDirectScans(
        List<ScanCompositeWithStatistics> scans)
    {
        // Scans with null extended properties are kept, because null never equals "DirectFile".
        return scans
            .Where(s => s.ScanExtProps?.ProtocolType != "DirectFile")
            .ToList();
    }

    public static Dictionary<RepoReference, List<ScanCompositeWithStatistics>> GroupScansByRepoKey(
        List<ScanCompositeWithStatistics> scans)
    {
        return scans
            .Where(s => s.ScanExtProps != null)
            .GroupBy(s => new RepoReference(s.ScanExtProps!.RepositoryId ?? ""))
            .ToDictionary(
                g => g.Key,
                g => g.OrderBy(s => s.StartTime).ToList()
            );
    }
}
