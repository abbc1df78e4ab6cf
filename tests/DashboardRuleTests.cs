/*
 * Pins the single rules the dashboard numbers rest on: which scans count, which previous posture
 * all time compares with, how packages roll up, how the top-risky count is bounded and how
 * all-time buckets are sized. Each test seeds a fresh DashboardHost and reads the
 * all-installations results, mostly through the Summary helper.
 */
using Mddso.Common.Constants;
using Mddso.Core.Common.Caching;
using Mddso.Core.Common.Dashboard;
using Mddso.Core.Common.Dtos;
using Mddso.Core.Common.Models;
using opswat.mdss.core.infrastructure;
using static Mddso.Core.Common.Tests.DashboardHost;

namespace Mddso.Core.Common.Tests;

/// <summary>The rules the jobs rest on.</summary>
public class DashboardRuleTests
{
    /// <summary>
    /// Reads the all-installations payload and keeps only its summary.
    /// </summary>
    private static async Task<DashboardSummary> Summary(DashboardHost host, DashboardWindow window)
        => (await host.Get<IDashboardResponseCache>().GetAll(window, CancellationToken.None)).Summary;

    [Fact]
    public async Task OnlyFinishedNonRealTimeScansOnAnActiveOrTheDefaultWorkflowCount()
    {
        using var host = new DashboardHost();
        host.AddScan(ConnectionA, "counted", daysAgo: 1);
        // The default workflow id has no entry in the host's workflow list, yet the test expects
        // its scan to count.
        host.AddScan(ConnectionA, "default-workflow", daysAgo: 1).ScanExtProps!.WorkflowId = WorkflowConstants.DefaultWorkflowId;
        host.AddScan(ConnectionA, "in-progress", daysAgo: 1).ScanningState = ScanningState.InProgress;
        host.AddScan(ConnectionA, "real-time", daysAgo: 1).ScanType = ScanType.RealTime;
        host.AddScan(ConnectionA, "deleted-workflow", daysAgo: 1).ScanExtProps!.WorkflowId = DeletedWorkflow;
        host.AddScan(ConnectionA, "unknown-workflow", daysAgo: 1).ScanExtProps!.WorkflowId = "wf-unknown";
        host.AddScan(ConnectionA, "no-workflow", daysAgo: 1).ScanExtProps!.WorkflowId = null;

        var payload = await host.Get<IDashboardResponseCache>().GetAll(DashboardWindow.SevenDays, CancellationToken.None);

        // Of the seven scans only these two remain. The others are in progress, real-time, or on a
        // deleted, unknown or missing workflow.
        Assert.Equal(["counted", "default-workflow"], payload.TrendScanPoints.Select(p => p.RepositoryId).Order());
    }

    [Fact]
    public async Task AllTimePreviousPostureIsEachRepositorysSecondNewestScan()
    {
        using var host = new DashboardHost();
        host.AddScan(ConnectionA, "rescanned", daysAgo: 3, riskScore: 10);
        host.AddScan(ConnectionA, "rescanned", daysAgo: 2, riskScore: 30);
        host.AddScan(ConnectionA, "rescanned", daysAgo: 1, riskScore: 50);
        host.AddScan(ConnectionA, "once", daysAgo: 1, riskScore: 70);

        var summary = await Summary(host, DashboardWindow.AllTime);

        // There are two repositories now. Before, only rescanned had a second-newest scan, so the
        // trend is 2 - 1 = 1.
        Assert.Equal((2, 1), (summary.TotalScannedRepositories, summary.TotalScannedRepositoriesTrend));
        // The risk score now is (50 + 70) / 2 = 60. Before, it was rescanned's second-newest 30
        // alone, giving a trend of 30.
        Assert.Equal((60, 30), (summary.RiskScore, summary.RiskScoreTrend));
    }

    [Fact]
    public async Task PackageRollupSumsCriticalPackagesOfTheLatestScans()
    {
        using var host = new DashboardHost();
        var older = host.AddScan(ConnectionA, "web", daysAgo: 3);
        var web = host.AddScan(ConnectionA, "web", daysAgo: 1);
        var api = host.AddScan(ConnectionB, "api", daysAgo: 1);
        host.AddPackage("shared", "1.0", web, Severity.Critical, Severity.High);
        host.AddPackage("shared", "1.0", api, Severity.Critical, Severity.Critical);
        host.AddPackage("unversioned", "", api, Severity.Critical);
        // This package is tied only to web's older scan, so it is not counted.
        host.AddPackage("only-older-scan", "2.0", older, Severity.Critical);
        host.AddPackage("not-critical", "3.0", web, Severity.High, Severity.Medium);

        var summary = await Summary(host, DashboardWindow.SevenDays);

        // The two counted packages are shared 1.0 and unversioned; the two shared rows merge by
        // name and version.
        Assert.Equal(2, summary.CriticalPackages);
        // shared sums 1 + 2 critical across both rows. The empty version leaves the name with no
        // version part.
        Assert.Equal(
            [new DashboardTopPackage { Name = "shared 1.0", CriticalCount = 3 }, new DashboardTopPackage { Name = "unversioned", CriticalCount = 1 }],
            summary.TopRiskyPackages);
    }

    [Fact]
    public async Task TopRiskyCountFallsBackToTenAndIsCappedAtFifty()
    {
        using var host = new DashboardHost();
        for (var i = 0; i < 60; i++)
        {
            host.AddScan(ConnectionA, $"repo-{i}", daysAgo: 1, riskScore: i);
        }
        var cache = host.Get<ITopRiskyRepositoriesCache>();

        // A missing or zero count gives 10, and 200 is cut to 50 even though 60 repositories
        // exist.
        Assert.Equal(10, (await cache.GetForConnection(ConnectionA, null, CancellationToken.None)).Count);
        Assert.Equal(10, (await cache.GetForConnection(ConnectionA, 0, CancellationToken.None)).Count);
        Assert.Equal(50, (await cache.GetForConnection(ConnectionA, 200, CancellationToken.None)).Count);
    }

    [Fact]
    public async Task AllTimeBucketsPickTheUnitFromTheSpanAndTheFirstReachesTheEarliestScan()
    {
        using var host = new DashboardHost();
        var earliest = host.AddScan(ConnectionA, "repo", daysAgo: 100, critical: 1);
        host.AddScan(ConnectionA, "repo", daysAgo: 1, critical: 2);
        var payload = await host.Get<IDashboardResponseCache>().GetAll(DashboardWindow.AllTime, CancellationToken.None);

        var trends = host.Get<IDashboardResponseBuilder>().BuildTrends(payload.TrendScanPoints, DashboardWindow.AllTime, TimeZoneInfo.Utc);

        // About 100 days: weekly buckets, 15 of them capped at 13.
        Assert.Equal(13, trends.Count);
        // Buckets after the first are a week long, each ending one tick before the next starts.
        Assert.Equal(TimeSpan.FromDays(7), trends[1].PeriodEnd.AddTicks(1) - trends[1].PeriodStart);
        // The first bucket is stretched back to start at the earliest scan, so it holds that
        // scan's single critical.
        Assert.Equal(earliest.StartTime, trends[0].PeriodStart);
        Assert.Equal(1, trends[0].Critical);
    }
}
