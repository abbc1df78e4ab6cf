/*
 * Runs each dashboard job end to end over a DashboardHost: it seeds scans, resolves the dashboard
 * or top-risky cache, and checks the numbers they return. Each test makes its own host, so no
 * cache entry carries over between tests. Within a test, the first read of a key stores the
 * result, and later reads return it until an invalidator drops it. Seeds are placed in days before
 * now, so windows of 7 or 30 days fall on fixed sides of each scan.
 */
using Mddso.Common.Caching;
using Mddso.Core.Common.Caching;
using Mddso.Core.Common.Dashboard;
using Mddso.Core.Common.Models;
using static Mddso.Core.Common.Tests.DashboardHost;

namespace Mddso.Core.Common.Tests;

/// <summary>One test per job, through the services that AddDashboardServices registers.</summary>
public class DashboardJobTests
{
    /// <summary>
    /// Connection A's web is scanned both before and inside a 30-day window, old only before it,
    /// and B's api only inside it. The all-installations test derives its before-and-after numbers
    /// from this split.
    /// </summary>
    private static DashboardHost SeedTwoConnections()
    {
        var host = new DashboardHost();
        host.AddScan(ConnectionA, "web", daysAgo: 40, riskScore: 60, critical: 4, packages: 100);
        host.AddScan(ConnectionA, "web", daysAgo: 2, riskScore: 40, critical: 2, packages: 110);
        host.AddScan(ConnectionA, "old", daysAgo: 45, riskScore: 20, packages: 10);
        host.AddScan(ConnectionB, "api", daysAgo: 5, riskScore: 80, critical: 1, packages: 50);
        return host;
    }

    [Fact]
    public async Task AllInstallationsDashboardComparesWithThePostureBeforeTheWindow()
    {
        using var host = SeedTwoConnections();

        var summary = (await host.Get<IDashboardResponseCache>().GetAll(DashboardWindow.ThirtyDays, CancellationToken.None)).Summary;

        Assert.Equal(2, summary.TotalConnections);
        // web, old and api each count through their latest scan, whenever it ran. Before the
        // window only web and old existed, hence the trend of 1.
        Assert.Equal(3, summary.TotalScannedRepositories);
        Assert.Equal(1, summary.TotalScannedRepositoriesTrend);
        // The latest scans give 110 + 10 + 50 = 170. Before the window it was 100 + 10 = 110, so
        // the trend is 60.
        Assert.Equal(170, summary.TotalPackages);
        Assert.Equal(60, summary.TotalPackagesTrend);
        // The mean of the latest risk scores is (40 + 20 + 80) / 3 = 46.7, shown as 47. Before the
        // window it was (60 + 20) / 2 = 40, giving a trend of 7.
        Assert.Equal(47, summary.RiskScore);
        Assert.Equal(7, summary.RiskScoreTrend);
        // The critical counts of the latest scans are 2 + 0 + 1. web and api are the two
        // repositories with any.
        Assert.Equal(3, summary.CriticalVulnerabilities);
        Assert.Equal(2, summary.CriticalRepositories);
    }

    [Fact]
    public async Task ConnectionDashboardCountsOnlyThatConnectionsScans()
    {
        using var host = SeedTwoConnections();

        var payload = await host.Get<IDashboardResponseCache>().GetForConnection(Guid.Parse(ConnectionA), DashboardWindow.ThirtyDays, CancellationToken.None);

        Assert.Equal(2, payload.Summary.TotalScannedRepositories);
        // 110 comes from web's latest scan, plus 10 from old. B's 50 is left out.
        Assert.Equal(120, payload.Summary.TotalPackages);
        // old appears even though its only scan is 45 days old, outside the 30-day window, so
        // trend points reach back before the window.
        Assert.Equal(["old", "web"], payload.TrendScanPoints.Select(p => p.RepositoryId).Distinct().Order());
    }

    [Fact]
    public async Task TrendsCarryARepositorysLastScanIntoLaterBuckets()
    {
        using var host = new DashboardHost();
        host.AddScan(ConnectionA, "quiet", daysAgo: 10, critical: 5);
        host.AddScan(ConnectionA, "recent", daysAgo: 3, critical: 2);
        var payload = await host.Get<IDashboardResponseCache>().GetAll(DashboardWindow.SevenDays, CancellationToken.None);

        var trends = host.Get<IDashboardResponseBuilder>().BuildTrends(payload.TrendScanPoints, DashboardWindow.SevenDays, TimeZoneInfo.Utc);

        Assert.Equal(7, trends.Count);
        // PeriodEnd is one tick before the next start, so adding a tick gives a span of exactly
        // one day.
        Assert.All(trends, t => Assert.Equal(TimeSpan.FromDays(1), t.PeriodEnd.AddTicks(1) - t.PeriodStart));
        // The first bucket holds only quiet, scanned 10 days ago and carried forward. recent,
        // scanned 3 days ago, is not there yet.
        Assert.Equal((5, 1), (trends[0].Critical, trends[0].ScansConsidered));
        // The last bucket holds both newest scans, with 5 + 2 critical.
        Assert.Equal((7, 2), (trends[^1].Critical, trends[^1].ScansConsidered));

        // A zone that sprang forward an hour three hours ago: one hourly bucket edge is a skipped local time.
        var springHour = DateTime.UtcNow.Date.AddHours(DateTime.UtcNow.Hour - 3);
        // The zone has a base offset of zero and a one-hour daylight delta that starts at
        // springHour today. Daylight ends on the 28th of the next month, and Month % 12 + 1 wraps
        // December to January.
        var springForward = TimeZoneInfo.CreateCustomTimeZone("spring-forward", TimeSpan.Zero, "spring-forward", "standard", "daylight",
            [TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(DateTime.MinValue.Date, DateTime.MaxValue.Date, TimeSpan.FromHours(1),
                TimeZoneInfo.TransitionTime.CreateFixedDateRule(new DateTime(1, 1, 1, springHour.Hour, 0, 0), springHour.Month, springHour.Day),
                TimeZoneInfo.TransitionTime.CreateFixedDateRule(new DateTime(1, 1, 1), springHour.Month % 12 + 1, 28))]);
        var oneDay = host.Get<IDashboardResponseBuilder>().BuildTrends(payload.TrendScanPoints, DashboardWindow.OneDay, springForward);
        Assert.Equal(24, oneDay.Count);
        // The 24 hourly buckets follow the local clock, so they cover only 23 real hours: the
        // skipped local hour has no length.
        Assert.Equal(TimeSpan.FromHours(23), oneDay[^1].PeriodEnd.AddTicks(1) - oneDay[0].PeriodStart);
    }

    private static DashboardHost SeedRiskyRepositories()
    {
        var host = new DashboardHost();
        host.AddScan(ConnectionA, "low", daysAgo: 1, riskScore: 50);
        host.AddScan(ConnectionA, "high", daysAgo: 2, riskScore: 90);
        host.AddScan(ConnectionA, "stale", daysAgo: 10, riskScore: 99);
        host.AddScan(ConnectionB, "other", daysAgo: 3, riskScore: 70);
        return host;
    }

    [Fact]
    public async Task TopRiskyRepositoriesOfAllInstallationsAreRankedWithinTheWindow()
    {
        using var host = SeedRiskyRepositories();

        // stale, at 10 days, falls outside the 7-day window, so the order across both connections
        // is 90, 70, 50.
        var top = await host.Get<ITopRiskyRepositoriesCache>().GetAll(DashboardWindow.SevenDays, null, CancellationToken.None);

        Assert.Equal(["high", "other", "low"], top.Select(r => r.RepositoryName));
        Assert.Equal([ConnectionA, ConnectionB, ConnectionA], top.Select(r => r.ConnectionId));
    }

    [Fact]
    public async Task TopRiskyRepositoriesOfAConnectionAreRankedWithoutTimeBound()
    {
        using var host = SeedRiskyRepositories();

        var top = await host.Get<ITopRiskyRepositoriesCache>().GetForConnection(ConnectionA, null, CancellationToken.None);

        // Without a time bound, stale's 99 leads. B's other belongs to a different connection, so
        // it is absent.
        Assert.Equal(["stale", "high", "low"], top.Select(r => r.RepositoryName));
    }

    [Fact]
    public async Task InvalidatorsDropCachedEntriesSoChangesAreSeen()
    {
        using var host = new DashboardHost();
        host.AddScan(ConnectionA, "first", daysAgo: 1);
        var dashboard = host.Get<IDashboardResponseCache>();
        var topRisky = host.Get<ITopRiskyRepositoriesCache>();
        // Reads in a fixed order: connection dashboard, connection top-risky, all-installations
        // dashboard, all-installations top-risky. The first call of each stores its result.
        async Task<(int, int, int, int)> Read() => (
            (await dashboard.GetForConnection(Guid.Parse(ConnectionA), DashboardWindow.SevenDays, CancellationToken.None)).Summary.TotalScannedRepositories,
            (await topRisky.GetForConnection(ConnectionA, null, CancellationToken.None)).Count,
            (await dashboard.GetAll(DashboardWindow.SevenDays, CancellationToken.None)).Summary.TotalScannedRepositories,
            (await topRisky.GetAll(DashboardWindow.SevenDays, null, CancellationToken.None)).Count);
        Assert.Equal((1, 1, 1, 1), await Read());

        host.AddScan(ConnectionA, "second", daysAgo: 1);
        // The second scan stays hidden because all four entries are served from the cache.
        Assert.Equal((1, 1, 1, 1), await Read());

        var invalidators = host.GetAll<ICacheInvalidator>().ToList();
        // Exactly two invalidators are expected, and the loops call every one rather than picking
        // one per cache.
        Assert.Equal(2, invalidators.Count);
        foreach (var invalidator in invalidators)
        {
            await invalidator.InvalidateForConnection(ConnectionA, CancellationToken.None);
        }
        // Dropping connection A's entries refreshes only the connection reads. The
        // all-installations entries keep their old count of 1.
        Assert.Equal((2, 2, 1, 1), await Read());

        foreach (var invalidator in invalidators)
        {
            await invalidator.InvalidateAll(CancellationToken.None);
        }
        // After InvalidateAll, the all-installations reads also see both scans.
        Assert.Equal((2, 2, 2, 2), await Read());
    }

    [Fact]
    public async Task DirectScansSwitchDecidesWhereDirectFileScansCount()
    {
        // Builds a fresh host each time, so the second call does not get the first call's cached
        // summary.
        static async Task<(int Repositories, int Vulnerabilities)> Build()
        {
            using var host = new DashboardHost();
            host.AddScan(ConnectionA, "repo", daysAgo: 1, critical: 3);
            // Marks the second scan as a direct file scan.
            host.AddScan(ConnectionA, "upload.zip", daysAgo: 1, critical: 5).ScanExtProps!.ProtocolType = "DirectFile";
            var summary = (await host.Get<IDashboardResponseCache>().GetAll(DashboardWindow.SevenDays, CancellationToken.None)).Summary;
            return (summary.TotalScannedRepositories, summary.TotalVulnerabilities);
        }

        const string name = "MDSSC_INCLUDE_DIRECT_SCANS_IN_VIEWS";
        // With the variable unset, the direct scan's 5 critical count toward vulnerabilities (3 +
        // 5 = 8), but upload.zip is not counted as a repository.
        Assert.Equal((1, 8), await Build());
        try
        {
            // With false, the direct scan is left out of the vulnerabilities too, so only repo's 3
            // remain.
            Environment.SetEnvironmentVariable(name, "false");
            Assert.Equal((1, 3), await Build());
        }
        finally
        {
            // Clears the variable in finally, so a failed assertion does not leave the switch set
            // for the tests that follow.
            Environment.SetEnvironmentVariable(name, null);
        }
    }
}
