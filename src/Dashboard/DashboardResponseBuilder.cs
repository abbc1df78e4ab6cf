using static Mddso.Common.Data.Composites.ScanCompositeBase;
using Mddso.Common.Data.Repositories;
using Mddso.Common.Services.Classes;
using Mddso.Core.Common.Dtos;
using Mddso.Core.Common.Models;
using Mddso.Core.Common.Scans;
using opswat.mdss.core.infrastructure;

namespace Mddso.Core.Common.Dashboard;

/// <summary>
/// Builds the responses for <c>GET /api/trends</c> and <c>GET /api/dashboard</c>
/// around the consistent latest-scan-per-repository snapshot from
/// <see cref="ILatestRepositoryScansProvider"/>. Trends aggregate across the
/// configured window (or every retained per-repo scan when the window is
/// <see cref="DashboardWindow.AllTime"/>) and bucket by time interval instead
/// of repository; the dashboard reports the snapshot, the previous snapshot
/// (change deltas), and the relevant package records.
/// </summary>
public sealed class DashboardResponseBuilder : IDashboardResponseBuilder
{
	internal const int MaxTopRiskyEntries = 5;
	internal const int AllTimeTargetBuckets = 13;

	private readonly ILatestRepositoryScansProvider latestRepositoryScansProvider;
	private readonly IPackageRepository packageRepository;
	private readonly IStorageClient storageClient;
	private readonly bool includeDirectScansInViews;

	/// <summary>
	/// Initializes a new instance of the <see cref="DashboardResponseBuilder"/> class.
	/// </summary>
	public DashboardResponseBuilder(
		ILatestRepositoryScansProvider latestRepositoryScansProvider,
		IPackageRepository packageRepository,
		IStorageClient storageClient)
	{
		this.latestRepositoryScansProvider = latestRepositoryScansProvider;
		this.packageRepository = packageRepository;
		this.storageClient = storageClient;
		// The flag is read once at construction, so a later environment change does not affect an
		// existing instance.
		this.includeDirectScansInViews = CoreEnvironmentVariables.IncludeDirectScansInViews;
	}

	/// <inheritdoc/>
	public async Task<DashboardCachePayload> Build(Guid? connectionId, DashboardWindow window, CancellationToken cancellationToken)
	{
		// Only the current start matters here; the previous-window start is not needed because the
		// previous posture is an as-of snapshot, not a second window.
		var (currentStart, _) = ResolveWindow(window);

		var allRelevantScans = await this.latestRepositoryScansProvider.LoadRelevantScans(connectionId?.ToString(), cancellationToken);
		if (!this.includeDirectScansInViews)
		{
			allRelevantScans = TrendsCommon.ExcludeDirectScans(allRelevantScans);
		}

		// viewScans always drops direct scans, while allRelevantScans keeps them when
		// IncludeDirectScansInViews is set. So repository counts, risk score, critical
		// repositories and top repositories never count direct scans. Package, vulnerability,
		// threat and secret totals do count them when the flag is set.
		var viewScans = TrendsCommon.ExcludeDirectScans(allRelevantScans);
		var latestPerTarget = SelectLatestPerRepo(allRelevantScans);
		// The cutoff is the current window start, so deltas compare against the posture just
		// before the window. For AllTime the cutoff is null, and SelectPostureAsOf falls back to
		// each repository's second-newest scan.
		var previousLatestPerTarget = SelectPostureAsOf(allRelevantScans, currentStart);
		var latestPerRepo = SelectLatestPerRepo(viewScans);
		var previousLatestPerRepo = SelectPostureAsOf(viewScans, currentStart);

		var packageRollup = await this.BuildPackageRollup(latestPerTarget, cancellationToken);
		var totalConnections = await this.ResolveTotalConnections(cancellationToken);

		var summary = BuildSummary(latestPerTarget, previousLatestPerTarget, latestPerRepo, previousLatestPerRepo, packageRollup, totalConnections);
		var trendScanPoints = BuildTrendScanPoints(allRelevantScans);

		return new DashboardCachePayload
		{
			Summary = summary,
			TrendScanPoints = trendScanPoints,
		};
	}

	/// <summary>
	/// Projects every scan, grouped per repo/storage target, to the narrow
	/// bucketing fields. Consumers filter by window start.
	/// </summary>
	internal static List<DashboardTrendScanPoint> BuildTrendScanPoints(List<ScanCompositeWithStatistics> allScans)
	{
		return [.. TrendsCommon
			.GroupScansByRepoKey(allScans)
			.SelectMany(group => group.Value.Select(scan => new DashboardTrendScanPoint
			{
				RepositoryId = group.Key.RepositoryId,
				StartTime = scan.StartTime,
				TotalVulnerabilities = scan.Statistics.TotalVulnerabilities,
				Critical = scan.Statistics.Critical,
				High = scan.Statistics.High,
				Medium = scan.Statistics.Medium,
				Low = scan.Statistics.Low,
				Unknown = scan.Statistics.Unknown,
			}))];
	}

	/// <summary>
	/// Resolves the current and previous window start cutoffs.
	/// Returns (null, null) for <see cref="DashboardWindow.AllTime"/> so the
	/// caller pulls every per-repo scan currently on disk.
	/// </summary>
	internal static (DateTime? CurrentStart, DateTime? PreviousStart) ResolveWindow(DashboardWindow window)
	{
		var utcNow = DateTime.UtcNow;
		return window switch
		{
			DashboardWindow.OneDay      => (utcNow.AddDays(-1),  utcNow.AddDays(-2)),
			DashboardWindow.SevenDays   => (utcNow.AddDays(-7),  utcNow.AddDays(-14)),
			DashboardWindow.ThirtyDays  => (utcNow.AddDays(-30), utcNow.AddDays(-60)),
			DashboardWindow.NinetyDays  => (utcNow.AddDays(-90), utcNow.AddDays(-180)),
			DashboardWindow.AllTime     => (null, null),
			_                           => (utcNow.AddDays(-30), utcNow.AddDays(-60)),
		};
	}

	/// <summary>
	/// Selects each repository's latest scan as of a cutoff, i.e. ignoring
	/// scans that started at or after it. With a null cutoff it selects each
	/// repository's second-newest scan, skipping repositories with fewer than
	/// two scans. The dashboard passes its window start, so "previous posture"
	/// is the latest-per-repo state as it stood before that window.
	/// </summary>
	internal static List<ScanCompositeWithStatistics> SelectPostureAsOf(
		List<ScanCompositeWithStatistics> scans,
		DateTime? asOfExclusive)
	{
		if (asOfExclusive is { } cutoff)
		{
			// Scans at exactly the cutoff belong to the current window, hence the strict
			// less-than.
			return [.. SelectLatestPerRepo(
				scans.Where(s => s.StartTime < cutoff).ToList())];
		}

		return [.. TrendsCommon
			.GroupScansByRepoKey(scans)
			.Where(g => g.Value.Count >= 2)
			// Indexing [^2] is valid only because the filter above keeps groups with at least
			// two scans; each group is already sorted ascending by StartTime.
			.Select(g => g.Value[^2])];
	}

	/// <summary>
	/// Selects the chronologically newest scan per (RepositoryId, StorageId)
	/// pair from a time-sorted scan list.
	/// </summary>
	internal static List<ScanCompositeWithStatistics> SelectLatestPerRepo(
		List<ScanCompositeWithStatistics> scans)
	{
		return [.. TrendsCommon
			.GroupScansByRepoKey(scans)
			// Each group is already sorted ascending by StartTime.
			.Select(kvp => kvp.Value[^1])];
	}

	private async Task<int> ResolveTotalConnections(CancellationToken cancellationToken)
	{
		var storages = await this.storageClient.GetStoragesInfo(cancellationToken);
		// A null storage list yields 0. Null entries and the storage named "DefaultStorage" are
		// not counted as connections.
		return storages?.Count(s => s is not null && s.Name != "DefaultStorage") ?? 0;
	}

	private async Task<PackageRollup> BuildPackageRollup(
		List<ScanCompositeWithStatistics> latestPerTarget,
		CancellationToken cancellationToken)
	{
		// With no latest scans no package can be relevant, so the repository query is skipped.
		if (latestPerTarget.Count == 0)
		{
			return new PackageRollup(0, []);
		}

		var latestScanIds = latestPerTarget.Select(s => s.Id).ToHashSet();

		// Only packages actually linked to a repository and carrying at least
		// one CVE can matter for either metric below.
		var packages = await this.packageRepository.GetFilteredPackages(
			p => p.Repositories != null
				 && p.Repositories.Count > 0
				 && p.Vulnerabilities != null
				 && p.Vulnerabilities.Count > 0,
			cancellationToken);

		// A package is "critical" when at least one of its CVEs is
		// severity-critical; packages are deduplicated by (name, version).
		var packageVersions = new Dictionary<(string Name, string Version), int>();
		foreach (var pkg in packages)
		{
			if (pkg.Repositories is null || pkg.Vulnerabilities is null)
			{
				continue;
			}

			// A package counts only if one of its repositories references a scan ID from the
			// latest-per-target set. Packages seen only in older scans are ignored.
			var isRelevant = pkg.Repositories.Any(r => r.ScanIds.Any(latestScanIds.Contains));
			if (!isRelevant)
			{
				continue;
			}

			var criticalCount = pkg.Vulnerabilities.Count(v => v.Severity == Severity.Critical);
			if (criticalCount == 0)
			{
				continue;
			}

			var key = (pkg.Name, pkg.Version);
			// Several records with the same name and version add their critical counts together,
			// so the top list shows the combined total.
			packageVersions[key] = packageVersions.GetValueOrDefault(key) + criticalCount;
		}

		var topRiskyPackages = packageVersions
			.OrderByDescending(kvp => kvp.Value)
			.ThenBy(kvp => FormatPackageName(kvp.Key.Name, kvp.Key.Version), StringComparer.Ordinal)
			.Take(MaxTopRiskyEntries)
			.Select(kvp => new DashboardTopPackage
			{
				Name = FormatPackageName(kvp.Key.Name, kvp.Key.Version),
				CriticalCount = kvp.Value,
			})
			.ToList();

		// CriticalPackagesCount counts distinct (name, version) pairs with at least one critical
		// CVE, not the five listed.
		return new PackageRollup(packageVersions.Count, topRiskyPackages);
	}

	internal static string FormatPackageName(string name, string version) =>
		string.IsNullOrEmpty(version) ? name : $"{name} {version}";

	internal static DashboardSummary BuildSummary(
		List<ScanCompositeWithStatistics> latestPerTarget,
		List<ScanCompositeWithStatistics> previousLatestPerTarget,
		List<ScanCompositeWithStatistics> latestPerRepo,
		List<ScanCompositeWithStatistics> previousLatestPerRepo,
		PackageRollup packageRollup,
		int totalConnections)
	{
		var currentRepoCount = latestPerRepo.Count;
		var previousRepoCount = previousLatestPerRepo.Count;
		// A scan without a package total contributes 0, not an error.
		var currentTotalPackages = latestPerTarget.Sum(s => s.Statistics.TotalPackages ?? 0);
		var previousTotalPackages = previousLatestPerTarget.Sum(s => s.Statistics.TotalPackages ?? 0);
		var currentTotalVulns = latestPerTarget.Sum(s => s.Statistics.TotalVulnerabilities);
		var previousTotalVulns = previousLatestPerTarget.Sum(s => s.Statistics.TotalVulnerabilities);
		var currentTotalThreats = latestPerTarget.Sum(s => s.Statistics.InfectedFiles);
		var previousTotalThreats = previousLatestPerTarget.Sum(s => s.Statistics.InfectedFiles);
		var currentTotalSecrets = latestPerTarget.Sum(s => s.Statistics.FilesWithSecrets);
		var previousTotalSecrets = previousLatestPerTarget.Sum(s => s.Statistics.FilesWithSecrets);
		var currentRisk = ComputeAverageRiskScore(latestPerRepo);
		var previousRisk = ComputeAverageRiskScore(previousLatestPerRepo);

		var severity = new DashboardSeverityBreakdown
		{
			Critical = latestPerTarget.Sum(s => s.Statistics.Critical),
			High = latestPerTarget.Sum(s => s.Statistics.High),
			Medium = latestPerTarget.Sum(s => s.Statistics.Medium),
			Low = latestPerTarget.Sum(s => s.Statistics.Low),
			Unknown = latestPerTarget.Sum(s => s.Statistics.Unknown),
		};

		// A repository is "critical" when its latest scan reports at least
		// one critical vulnerability.
		var criticalRepositories = latestPerRepo.Count(s => s.Statistics.Critical > 0);

		// Repos with findings: infected files, files with secrets and
		// vulnerabilities.
		var topRiskyRepositories = latestPerRepo
			.Select(s =>
			{
				// A scan with neither name nor ID is listed under an empty name.
				var name = s.ScanExtProps?.RepositoryName ?? s.ScanExtProps?.RepositoryId ?? "";
				return new
				{
					Name = name,
					Detections = s.Statistics.InfectedFiles + s.Statistics.FilesWithSecrets + s.Statistics.TotalVulnerabilities,
				};
			})
			.Where(x => x.Detections > 0)
			.OrderByDescending(x => x.Detections)
			.ThenBy(x => x.Name, StringComparer.Ordinal)
			.Take(MaxTopRiskyEntries)
			.Select(x => new DashboardTopRepository { Name = x.Name, DetectionCount = x.Detections })
			.ToList();

		return new DashboardSummary
		{
			TotalConnections = totalConnections,
			TotalScannedRepositories = currentRepoCount,
			TotalScannedRepositoriesTrend = currentRepoCount - previousRepoCount,
			TotalPackages = currentTotalPackages,
			TotalPackagesTrend = currentTotalPackages - previousTotalPackages,
			RiskScore = currentRisk,
			RiskScoreTrend = currentRisk - previousRisk,
			CriticalVulnerabilities = severity.Critical,
			CriticalPackages = packageRollup.CriticalPackagesCount,
			CriticalRepositories = criticalRepositories,
			TotalVulnerabilities = currentTotalVulns,
			TotalVulnerabilitiesTrend = currentTotalVulns - previousTotalVulns,
			TotalThreats = currentTotalThreats,
			TotalThreatsTrend = currentTotalThreats - previousTotalThreats,
			TotalSecrets = currentTotalSecrets,
			TotalSecretsTrend = currentTotalSecrets - previousTotalSecrets,
			Severity = severity,
			TopRiskyPackages = packageRollup.TopRiskyPackages,
			TopRiskyRepositories = topRiskyRepositories,
		};
	}

	internal static int ComputeAverageRiskScore(List<ScanCompositeWithStatistics> latestPerRepo)
	{
		return latestPerRepo.Count == 0
			? 0
			: Math.Clamp((int)Math.Round(latestPerRepo.Average(s => s.Statistics.RiskScore), MidpointRounding.AwayFromZero), 0, 100);
	}

	/// <summary>Buckets a prepared scan-point dataset into trend periods.</summary>
	public List<DashboardTrendPeriod> BuildTrends(IReadOnlyList<DashboardTrendScanPoint> scanPoints, DashboardWindow window, TimeZoneInfo timeZone)
	{
		// With no scan points the result is empty rather than a series of zero buckets.
		if (scanPoints.Count == 0)
		{
			return [];
		}

		var nowLocal = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, timeZone);

		// Anchor the last bucket's end to the next hour for the one-day
		// window and to the next midnight otherwise, both in timeZone, so
		// the current partial period is included.
		var lastBucketEndLocal = window == DashboardWindow.OneDay
			? nowLocal.Date.AddHours(nowLocal.Hour + 1)
			: nowLocal.Date.AddDays(1);

		var anchoredEndUtc = new DateTimeOffset(lastBucketEndLocal, timeZone.GetUtcOffset(lastBucketEndLocal)).UtcDateTime;

		var (bucketSize, totalBuckets, firstBucketDuration) = ResolveTrendBucketing(window);

		// AllTime derives its bucketing from the span of the data.
		if (window == DashboardWindow.AllTime)
		{
			(bucketSize, totalBuckets, firstBucketDuration) = ResolveAllTimeBucketing(scanPoints.Min(s => s.StartTime), anchoredEndUtc);
		}

		var grouped = scanPoints
			.GroupBy(s => s.RepositoryId)
			.ToDictionary(g => g.Key, g => g.OrderBy(s => s.StartTime).ToList());

		var trends = new List<DashboardTrendPeriod>();

		for (var i = totalBuckets - 1; i >= 0; i--)
		{
			// Bucket edges are computed in local time and converted afterwards, so a daily bucket
			// that spans a DST change lasts 23 or 25 real hours. An edge in a skipped hour takes the
			// offset from before the change, so an hourly bucket on that hour lasts none.
			var periodEndLocal = lastBucketEndLocal.Add(-bucketSize * i);
			// Only the oldest bucket uses firstBucketDuration. For fixed windows it equals
			// bucketSize * totalBuckets (OneDay: 24 × 1h = 1 day), so every bucket has the same
			// width. For AllTime it is the whole span, so when the count is capped at 13 the first
			// bucket widens to reach back to the earliest scan.
			var periodStartLocal = (i == totalBuckets - 1)
				? lastBucketEndLocal.Add(-firstBucketDuration)
				: periodEndLocal.Add(-bucketSize);

			var periodEnd = new DateTimeOffset(periodEndLocal, timeZone.GetUtcOffset(periodEndLocal)).UtcDateTime;
			var periodStart = new DateTimeOffset(periodStartLocal, timeZone.GetUtcOffset(periodStartLocal)).UtcDateTime;

			var consideredScans = new List<DashboardTrendScanPoint>();
			foreach (var scansForTarget in grouped.Values)
			{
				// The lists are ascending by StartTime, so this takes each repository's newest
				// scan before the bucket end, even if that scan is in an earlier bucket. Carrying
				// values forward keeps the chart gapless. A repository with no scan before
				// periodEnd adds nothing to that bucket.
				var latestScanBeforeEnd = scansForTarget.LastOrDefault(s => s.StartTime < periodEnd);
				if (latestScanBeforeEnd is not null)
				{
					consideredScans.Add(latestScanBeforeEnd);
				}
			}

			trends.Add(new DashboardTrendPeriod
			{
				PeriodStart = periodStart,
				PeriodEnd = periodEnd.AddTicks(-1),
				TotalVulnerabilities = consideredScans.Sum(s => s.TotalVulnerabilities),
				Critical = consideredScans.Sum(s => s.Critical),
				High = consideredScans.Sum(s => s.High),
				Medium = consideredScans.Sum(s => s.Medium),
				Low = consideredScans.Sum(s => s.Low),
				Unknown = consideredScans.Sum(s => s.Unknown),
				ScansConsidered = consideredScans.Count,
			});
		}

		return trends;
	}

	/// <summary>
	/// Returns bucket width, bucket count, and the duration from the first
	/// bucket's start to the end of the last bucket for each fixed window.
	/// <see cref="DashboardWindow.AllTime"/> yields zeros and is resolved
	/// from the data instead.
	/// </summary>
	internal static (TimeSpan BucketSize, int TotalBuckets, TimeSpan FirstBucketDuration) ResolveTrendBucketing(DashboardWindow window)
	{
		return window switch
		{
			DashboardWindow.OneDay     => (TimeSpan.FromHours(1),  24, TimeSpan.FromDays(1)),
			DashboardWindow.SevenDays  => (TimeSpan.FromDays(1),  7, TimeSpan.FromDays(7)),
			DashboardWindow.ThirtyDays => (TimeSpan.FromDays(1), 30, TimeSpan.FromDays(30)),
			DashboardWindow.NinetyDays => (TimeSpan.FromDays(1), 90, TimeSpan.FromDays(90)),
			DashboardWindow.AllTime    => (TimeSpan.Zero, 0, TimeSpan.Zero),
			_                          => (TimeSpan.FromDays(1), 30, TimeSpan.FromDays(30)),
		};
	}

	/// <summary>
	/// Computes bucket width, bucket count, and first-bucket duration for the
	/// All Time window from the span of the known data. Picks a time unit
	/// (day, week, two weeks, month, quarter, year) from the span divided by
	/// 13, then rounds the count up and caps it at 13 buckets.
	/// The endExclusive upper bound is the last bucket's end. The returned
	/// first-bucket duration is the whole span, so the earliest scan always
	/// falls into the first bucket.
	/// </summary>
	internal static (TimeSpan BucketSize, int TotalBuckets, TimeSpan FirstBucketDuration) ResolveAllTimeBucketing(DateTime earliestScan, DateTime endExclusive)
	{
		var span = endExclusive - earliestScan;
		// An empty or negative span, such as a scan stamped after the anchored end, becomes one
		// day so bucketSize and the count stay positive.
		if (span <= TimeSpan.Zero)
		{
			span = TimeSpan.FromDays(1);
		}

		var daysPerBucket = span.TotalDays / AllTimeTargetBuckets;
		var bucketSize = daysPerBucket switch
		{
			< 4   => TimeSpan.FromDays(1),     // <52 days   — daily
			< 10  => TimeSpan.FromDays(7),     // <130 days  — weekly
			< 20  => TimeSpan.FromDays(14),    // <260 days  — biweekly
			< 45  => TimeSpan.FromDays(30),    // <585 days  — monthly
			< 130 => TimeSpan.FromDays(90),    // <1690 days — quarterly
			_     => TimeSpan.FromDays(365),   // otherwise  — yearly
		};
		// Example: a span of 100 days gives 100 / 13 ≈ 7.7 days per bucket, so weekly buckets.
		// ceil(100 / 7) = 15, which the cap below cuts to 13.
		var totalBuckets = (int)Math.Ceiling(span.TotalDays / bucketSize.TotalDays);
		if (totalBuckets < 1)
		{
			totalBuckets = 1;
		}

		// The unit thresholds allow up to about 19 buckets (e.g. 129 days weekly), so the count
		// must be capped here.
		if (totalBuckets > AllTimeTargetBuckets)
		{
			totalBuckets = AllTimeTargetBuckets;
		}

		return (bucketSize, totalBuckets, span);
	}

	internal sealed record PackageRollup(
		int CriticalPackagesCount,
		IReadOnlyList<DashboardTopPackage> TopRiskyPackages);
}
