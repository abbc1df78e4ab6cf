namespace Mddso.Core.Common.Dtos;

/// <summary>
/// JSON-serialized cache payload for <c>GET /api/dashboard</c>: the default
/// snapshot plus the scan points needed to compute gapless trends locally
/// for any window. Carrying every scan's start time and severity counts is
/// what lets one cached entry serve both the 30-day and 24-hour dashboard
/// graphs without separate trends-cache entries.
/// </summary>
public sealed record DashboardCachePayload
{
	/// <summary>Gets the default-window dashboard snapshot.</summary>
	public DashboardSummary Summary { get; set; } = null!;
	/// <summary>Gets every counted scan's bucketing fields.</summary>
	public List<DashboardTrendScanPoint> TrendScanPoints { get; set; } = null!;
}
