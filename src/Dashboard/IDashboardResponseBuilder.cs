using Mddso.Core.Common.Dtos;
using Mddso.Core.Common.Models;

namespace Mddso.Core.Common.Dashboard;

/// <summary>Builds the dashboard response (statistics + trends).</summary>
public interface IDashboardResponseBuilder
{
    /// <summary>Builds the payload of one scanning connection, or of all installations when
    /// <paramref name="connectionId"/> is <c>null</c>.</summary>
    Task<DashboardCachePayload> Build(Guid? connectionId, DashboardWindow window, CancellationToken cancellationToken);

    /// <summary>Builds the dashboard's trend chart from the given scan points for
    /// <paramref name="window"/> in <paramref name="timeZone"/>.</summary>
    List<DashboardTrendPeriod> BuildTrends(IReadOnlyList<DashboardTrendScanPoint> scanPoints, DashboardWindow window, TimeZoneInfo timeZone);
}
