using Mddso.Core.Common.Dtos;
using Mddso.Core.Common.Models;

namespace Mddso.Core.Common.Caching;

/// <summary>
/// Cache for the "top riskiest repositories" lists, per scanning connection and across all
/// installations.
/// </summary>
public interface ITopRiskyRepositoriesCache
{
    /// <summary>
    /// Returns the ranked riskiest repositories of one scanning connection.
    /// </summary>
    /// <param name="serviceId">The scanning connection (<c>ScanningStorage.Id</c>).</param>
    /// <param name="count">How many repositories to return; <c>null</c> falls back to the default.</param>
    /// <param name="cancellationToken">Cancellation for the underlying database call.</param>
    Task<IReadOnlyList<TopRiskyRepositoryDto>> GetForConnection(string serviceId, int? count, CancellationToken cancellationToken);

    /// <summary>
    /// Returns the ranked riskiest repositories across all installations.
    /// </summary>
    /// <param name="window">
    /// Time window bounding how recent "last scanned" must be.
    /// </param>
    /// <param name="count">How many repositories to return; <c>null</c> falls back to the default.</param>
    /// <param name="cancellationToken">Cancellation for the underlying database call.</param>
    Task<IReadOnlyList<TopRiskyRepositoryDto>> GetAll(DashboardWindow window, int? count, CancellationToken cancellationToken);
}
