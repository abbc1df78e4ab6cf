using Mddso.Common.Caching;
using Mddso.Common.Data.Repositories;
using Mddso.Core.Common.Dtos;
using Mddso.Core.Common.Models;
using opswat.mdss.caching;
using opswat.mdss.core.infrastructure;

namespace Mddso.Core.Common.Caching;

/// <summary>
/// Caches the "top riskiest repositories" lists (per installation, and all-installations per
/// window). Stores the ranked list in bulk; the requested count is applied at read time, in
/// memory, so every count shares one cached entry. Reads without a <c>count</c> fall back to
/// <see cref="DefaultCount"/>; a larger read request is honoured up to
/// <see cref="MaxCachedRepositories"/>. Entries expire after one hour and can be invalidated
/// explicitly. Scoped. The global entries are identified by prefixing the window with
/// "global:", which keeps them distinct from the <c>serviceId</c>-keyed installation entries.
/// </summary>
public sealed class TopRiskyRepositoriesCache : CacheBase<List<TopRiskyRepositoryDto>>, ITopRiskyRepositoriesCache, ICacheInvalidator
{
    /// <summary>
    /// Number of repositories the "top riskiest repositories" list returns when no count is
    /// requested.
    /// </summary>
    public const int DefaultCount = 10;

    private const int CacheTtlHours = 1;

    /// <summary>
    /// Caps the ranked list cached per identity, which is also the maximum of repositories a
    /// single read can return.
    /// </summary>
    private const int MaxCachedRepositories = 50;

    private const string GlobalPrefix = "global:";

    private readonly IScanAdvancedRepository scanAdvancedRepository;

    public TopRiskyRepositoriesCache(ICacheServiceFactory cacheServiceFactory, IScanAdvancedRepository scanAdvancedRepository) : base(cacheServiceFactory)
    {
        this.scanAdvancedRepository = scanAdvancedRepository;
    }

    protected override TimeSpan Ttl => TimeSpan.FromHours(CacheTtlHours);

    /// <summary>
    /// Returns the ranked riskiest repositories of one scanning connection.
    /// </summary>
    /// <param name="serviceId">The scanning connection (<c>ScanningStorage.Id</c>) to rank per.</param>
    /// <param name="count">
    /// How many repositories to return; <c>null</c> or non-positive falls back to
    /// <see cref="DefaultCount"/>; larger counts are capped at <see cref="MaxCachedRepositories"/>.
    /// </param>
    public async Task<IReadOnlyList<TopRiskyRepositoryDto>> GetForConnection(string serviceId, int? count, CancellationToken cancellationToken)
    {
        var items = await GetOrLoad(serviceId, cancellationToken);
        return Bound(items, count);
    }

    /// <summary>
    /// Returns the ranked riskiest repositories across all installations.
    /// </summary>
    /// <param name="window">Bounds how recent "last scanned" must be; the count is applied at
    /// read time like for the per-installation list.</param>
    /// <param name="count">See <see cref="GetForConnection"/>.</param>
    public async Task<IReadOnlyList<TopRiskyRepositoryDto>> GetAll(DashboardWindow window, int? count, CancellationToken cancellationToken)
    {
        var items = await GetOrLoad(GlobalKey(window), cancellationToken);
        return Bound(items, count);
    }

    /// <summary>
    /// Drops any cached risky-repositories list of <paramref name="connectionId"/>, so the next
    /// read reloads it.
    /// </summary>
    public Task InvalidateForConnection(string connectionId, CancellationToken cancellationToken)
        => Invalidate(connectionId, cancellationToken);

    /// <summary>Drops every cached global entry, across all windows.</summary>
    public async Task InvalidateAll(CancellationToken cancellationToken)
    {
        foreach (var window in Enum.GetValues<DashboardWindow>())
        {
            await Invalidate(GlobalKey(window), cancellationToken);
        }
    }

    /// <inheritdoc />
    protected override Task<List<TopRiskyRepositoryDto>> Load(string identifier, CancellationToken cancellationToken)
    {
        // Any identifier not shaped like "global:<window>" is taken as a connection id and ranked
        // without a time bound.
        return TryGetGlobalWindow(identifier, out var window)
            ? LoadRanked(connectionId: null, windowStart: window.ToWindowStart(), cancellationToken)
            : LoadRanked(connectionId: identifier, windowStart: null, cancellationToken);
    }

    private static string GlobalKey(DashboardWindow window) => $"{GlobalPrefix}{window}";

    private static bool TryGetGlobalWindow(string identifier, out DashboardWindow window)
    {
        // Placeholder required by the out parameter; only used when the method returns true.
        window = DashboardWindow.OneDay;
        // The global prefix holds a colon while connection ids passed in are used as-is, so a
        // global key is read as a window only when the suffix parses; otherwise it falls through
        // to the connection branch.
        return identifier != null
               && identifier.StartsWith(GlobalPrefix, StringComparison.Ordinal)
               && Enum.TryParse(identifier[GlobalPrefix.Length..], out window);
    }

    private async Task<List<TopRiskyRepositoryDto>> LoadRanked(string? connectionId, DateTime? windowStart, CancellationToken cancellationToken)
    {
        // Loads at most MaxCachedRepositories, so the cached ranking is the top 50 and every read
        // bound is served from it.
        var ranked = await scanAdvancedRepository.GetLatestCompletedScanPerRepoWithStatistics(
            connectionId, windowStart, [], MaxCachedRepositories, cancellationToken);

        return ranked.Select(TopRiskyRepositoryDto.FromScan).ToList();
    }

    private static List<TopRiskyRepositoryDto> Bound(List<TopRiskyRepositoryDto> items, int? count)
    {
        // Example: count null, 0 or -3 gives 10; 25 gives 25; 200 gives 50, since no more than 50
        // are ever cached.
        var take = count is > 0 ? Math.Min(count.Value, MaxCachedRepositories) : DefaultCount;
        // Returns the cached list itself when it is already short enough, so callers must not
        // modify the result.
        return items.Count > take ? items.Take(take).ToList() : items;
    }
}
