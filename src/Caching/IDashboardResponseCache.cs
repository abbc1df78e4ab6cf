using Mddso.Core.Common.Dtos;
using Mddso.Core.Common.Models;

namespace Mddso.Core.Common.Caching;

/// <summary>Cache of the pre-aggregated full dashboard response (statistics + trends).</summary>
public interface IDashboardResponseCache
{
    /// <summary>Returns the all-installations dashboard payload, loading and caching
    /// it on a miss.</summary>
    Task<DashboardCachePayload> GetAll(DashboardWindow window, CancellationToken cancellationToken);

    /// <summary>Returns the dashboard payload of one scanning connection, loading and caching it on a
    /// miss.</summary>
    Task<DashboardCachePayload> GetForConnection(Guid connectionId, DashboardWindow window, CancellationToken cancellationToken);
}
