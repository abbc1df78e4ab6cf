using Mddso.Common.Caching;
using Mddso.Core.Common.Dashboard;
using Mddso.Core.Common.Dtos;
using Mddso.Core.Common.Models;
using opswat.mdss.caching;

namespace Mddso.Core.Common.Caching;

/// <summary>Caches the pre-aggregated full dashboard response (statistics + trends). Keyed by
/// connection-or-all + window; loaded via the shared <see cref="IDashboardResponseBuilder"/>.
/// Entries expire after one hour and can be invalidated explicitly. Scoped.</summary>
public sealed class DashboardResponseCache : CacheBase<DashboardCachePayload>, IDashboardResponseCache, ICacheInvalidator
{
    /// <summary>Sentinel connection token for the all-installations payload; never a valid GUID.</summary>
    public const string AllConnections = "all";

    private const int CacheTtlHours = 1;
    private const char Separator = ':';

    private readonly IDashboardResponseBuilder dashboardResponseBuilder;

    public DashboardResponseCache(ICacheServiceFactory cacheServiceFactory, IDashboardResponseBuilder dashboardResponseBuilder) : base(cacheServiceFactory)
    {
        this.dashboardResponseBuilder = dashboardResponseBuilder;
    }

    protected override TimeSpan Ttl => TimeSpan.FromHours(CacheTtlHours);

    /// <inheritdoc />
    public Task<DashboardCachePayload> GetAll(DashboardWindow window, CancellationToken cancellationToken)
        => GetOrLoad(Identifier(AllConnections, window), cancellationToken);

    /// <inheritdoc />
    public Task<DashboardCachePayload> GetForConnection(Guid connectionId, DashboardWindow window, CancellationToken cancellationToken)
        => GetOrLoad(Identifier(connectionId.ToString(), window), cancellationToken);

    /// <summary>
    /// Drops every cached entry of a changed connection, across all windows.
    /// </summary>
    public async Task InvalidateForConnection(string connectionId, CancellationToken cancellationToken)
    {
        // One entry exists per window, so every enum value is dropped; a window added to the enum
        // is covered automatically.
        foreach (var window in Enum.GetValues<DashboardWindow>())
        {
            await Invalidate(Identifier(connectionId, window), cancellationToken);
        }
    }

    /// <summary>
    /// Drops every cached all-installations entry, across all windows.
    /// </summary>
    public async Task InvalidateAll(CancellationToken cancellationToken)
    {
        foreach (var window in Enum.GetValues<DashboardWindow>())
        {
            await Invalidate(Identifier(AllConnections, window), cancellationToken);
        }
    }

    protected override Task<DashboardCachePayload> Load(string identifier, CancellationToken cancellationToken)
    {
        // Splits at the first separator only; a GUID or "all" holds no colon, so the rest is
        // always the window name.
        var separatorIndex = identifier.IndexOf(Separator);
        var connectionToken = identifier[..separatorIndex];
        var window = Enum.Parse<DashboardWindow>(identifier[(separatorIndex + 1)..]);
        // "all" can never parse as a GUID, so it safely maps to the all-installations build; any
        // other token must be a valid GUID or Parse throws.
        Guid? connectionId = connectionToken == AllConnections ? null : Guid.Parse(connectionToken);
        return dashboardResponseBuilder.Build(connectionId, window, cancellationToken);
    }

    /// <summary>
    /// Keys look like "3f2504e0-4f89-11d3-9a0c-0305e82c3301:SevenDays" or "all:OneDay"; the enum
    /// name, not its JSON value, is stored, which Load relies on when parsing back.
    /// </summary>
    private static string Identifier(string connectionToken, DashboardWindow window)
        => $"{connectionToken}{Separator}{window}";
}
