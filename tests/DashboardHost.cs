/*
 * Builds a service provider the way the example host does: the in-memory repositories, a
 * memory-backed distributed cache and the dashboard services. It hands each test one scope to
 * resolve from. Tests fill Store through AddScan and AddPackage, before or after resolving
 * services, because the repositories read the very lists registered here. Disposing the host drops
 * the scope and then the provider, so each new host starts with an empty cache.
 */
using Mddso.Common.Data.Composites;
using Mddso.Common.Data.Projections;
using Mddso.Common.Data.Repositories;
using Mddso.Core.Common.Extensions;
using Microsoft.Extensions.DependencyInjection;
using opswat.mdss.caching;
using opswat.mdss.core.infrastructure;
using static Mddso.Common.Data.Composites.ScanCompositeBase;

// Tests that set MDSSC_INCLUDE_DIRECT_SCANS_IN_VIEWS must not run beside others that build a builder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mddso.Core.Common.Tests;

/// <summary>Joins the library as a host does, over an in-memory store that the test fills.</summary>
internal sealed class DashboardHost : IDisposable
{
    /// <summary>
    /// These are GUID strings because the dashboard cache's GetForConnection takes a Guid, which
    /// the tests parse from these strings. The top-risky cache takes the string itself.
    /// </summary>
    public const string ConnectionA = "0a6c1a52-4c2e-4d07-9f3e-5b1d2c3e4f50";
    public const string ConnectionB = "7d9e8f10-2a3b-4c5d-8e6f-708192a3b4c5";
    public const string ActiveWorkflow = "wf-active";
    public const string DeletedWorkflow = "wf-deleted";

    private readonly ServiceProvider provider;
    private readonly IServiceScope scope;

    public DashboardHost()
    {
        // Store is already set at this point, because property initializers run before the
        // constructor body. So AddSingleton registers the same instance that the tests later fill.
        provider = new ServiceCollection()
            .AddSingleton(Store)
            .AddSingleton<IScanAdvancedRepository, InMemoryScanAdvancedRepository>()
            .AddSingleton<IWorkflowRepository, InMemoryWorkflowRepository>()
            .AddSingleton<IPackageRepository, InMemoryPackageRepository>()
            .AddDistributedMemoryCache()
            .AddSingleton<ICacheServiceFactory, CacheServiceFactory>()
            .AddDashboardServices()
            .BuildServiceProvider();
        scope = provider.CreateScope();
    }

    /// <summary>
    /// There are three storages, one of them with the id "default". The deleted workflow lets the
    /// rule tests check that its scans are left out.
    /// </summary>
    public InMemoryDataStore Store { get; } = new()
    {
        Workflows = [new() { Id = ActiveWorkflow }, new() { Id = DeletedWorkflow, IsDeleted = true }],
        Storages = [new() { Id = ConnectionA, Name = "A" }, new() { Id = ConnectionB, Name = "B" }, new() { Id = "default", Name = "DefaultStorage" }],
    };

    /// <summary>
    /// Resolves from the one scope, so scoped and singleton services come back as the same instance
    /// on each call.
    /// </summary>
    public T Get<T>() where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

    public IEnumerable<T> GetAll<T>() => scope.ServiceProvider.GetServices<T>();

    /// <summary>Adds a finished, manual Git scan on the active workflow.</summary>
    public ScanCompositeWithStatistics AddScan(string connection, string repository, double daysAgo, int riskScore = 0, int critical = 0, int packages = 0)
    {
        // TotalVulnerabilities mirrors critical, so the vulnerability totals in the tests equal
        // the critical counts they pass.
        var scan = new ScanCompositeWithStatistics
        {
            Id = Guid.NewGuid().ToString(),
            StartTime = DateTime.UtcNow.AddDays(-daysAgo),
            StorageId = connection,
            ScanningState = ScanningState.Finished,
            ScanType = ScanType.Manual,
            ScanExtProps = new ScanExtProps { RepositoryId = repository, RepositoryName = repository, WorkflowId = ActiveWorkflow, ProtocolType = "Git" },
            Statistics = new ScanStatistics { RiskScore = riskScore, Critical = critical, TotalVulnerabilities = critical, TotalPackages = packages },
        };
        Store.Scans.Add(scan);
        return scan;
    }

    /// <summary>
    /// Ties the package to one scan by its id. The rule tests expect only packages on each
    /// repository's latest scan to count.
    /// </summary>
    public void AddPackage(string name, string version, ScanCompositeBase scan, params Severity[] severities)
        => Store.Packages.Add(new Package
        {
            Name = name,
            Version = version,
            Repositories = [new PackageRepository { ScanIds = [scan.Id] }],
            Vulnerabilities = [.. severities.Select(s => new PackageVulnerability { Severity = s })],
        });

    public void Dispose()
    {
        // Disposes the scope first, then the provider that created it.
        scope.Dispose();
        provider.Dispose();
    }
}
