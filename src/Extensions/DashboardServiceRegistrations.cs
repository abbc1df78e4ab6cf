/*
 * Registers the dashboard services for dependency injection. Most registrations use TryAdd, so a
 * service that is already registered keeps its earlier registration. Each cache class is
 * registered once as itself. Its interface and an ICacheInvalidator entry both forward to that
 * registration, so all three resolve to the same instance within a scope.
 */
using Mddso.Common.Caching;
using Mddso.Common.Services.Classes;
using Mddso.Core.Common.Caching;
using Mddso.Core.Common.Dashboard;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using opswat.mdss.core.infrastructure;

namespace Mddso.Core.Common.Extensions;

/// <summary>
/// Extension methods for registering dashboard-related services.
/// </summary>
public static class DashboardServiceRegistrations
{
    /// <summary>
    /// Registers dashboard services: LatestRepositoryScansProvider, DashboardResponseBuilder,
    /// TopRiskyRepositoriesCache, DashboardResponseCache, and cache invalidators.
    /// </summary>
    public static IServiceCollection AddDashboardServices(this IServiceCollection services)
    {
        services.TryAddTransient<IReadCachedProvider<AccountDto>, AccountDtoCachedProvider>();
        services.TryAddSingleton<IStorageClient, StorageClient>();

        services.TryAddScoped<ILatestRepositoryScansProvider, LatestRepositoryScansProvider>();
        // Plain AddScoped appends instead of skipping, so this builder is the last registration
        // and is the one returned when a single IDashboardResponseBuilder is resolved.
        services.AddScoped<IDashboardResponseBuilder, DashboardResponseBuilder>();

        services.TryAddScoped<TopRiskyRepositoriesCache>();
        // Forwards the interface to the concrete registration, so both resolve to one instance per
        // scope.
        services.TryAddScoped<ITopRiskyRepositoriesCache>(sp => sp.GetRequiredService<TopRiskyRepositoriesCache>());

        services.TryAddScoped<DashboardResponseCache>();
        services.TryAddScoped<IDashboardResponseCache>(sp => sp.GetRequiredService<DashboardResponseCache>());

        // Appended rather than TryAdd'ed, so resolving IEnumerable<ICacheInvalidator> yields both
        // caches.
        services.AddScoped<ICacheInvalidator>(sp => sp.GetRequiredService<TopRiskyRepositoriesCache>());
        services.AddScoped<ICacheInvalidator>(sp => sp.GetRequiredService<DashboardResponseCache>());

        return services;
    }
}
