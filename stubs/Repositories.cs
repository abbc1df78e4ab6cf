// Stand-in for the shared data-layer repositories, which are not here: the interfaces in the form
// the library calls them, and implementations over an in-memory store that the host fills.
using System.Linq.Expressions;
using Mddso.Common.Data.Projections;
using opswat.mdss.core.infrastructure;
using static Mddso.Common.Data.Composites.ScanCompositeBase;

namespace Mddso.Common.Data.Repositories;

public interface IScanAdvancedRepository
{
    Task<List<ScanCompositeWithStatistics>> GetScansByCustomFiltersWithStatistics(
        Expression<Func<ScanCompositeWithStatistics, bool>> filter, CancellationToken cancellationToken);

    /// <summary>Each repository's latest finished scan, of one connection or of all, started at or
    /// after <paramref name="windowStart"/> when one is given, highest risk score first, at most
    /// <paramref name="limit"/>. A non-empty <paramref name="repositoryIds"/> keeps only those
    /// repositories.</summary>
    Task<List<ScanCompositeWithStatistics>> GetLatestCompletedScanPerRepoWithStatistics(
        string? connectionId, DateTime? windowStart, IReadOnlyCollection<string> repositoryIds, int limit,
        CancellationToken cancellationToken);
}

public interface IWorkflowRepository
{
    Task<List<Workflow>> GetAll(bool includeDeleted, CancellationToken cancellationToken);
}

public interface IPackageRepository
{
    Task<List<Package>> GetFilteredPackages(Expression<Func<Package, bool>> filter, CancellationToken cancellationToken);
}

/// <summary>The data the repositories read: plain lists that the host fills.</summary>
public class InMemoryDataStore
{
    public List<ScanCompositeWithStatistics> Scans { get; set; } = [];

    public List<Workflow> Workflows { get; set; } = [];

    public List<Package> Packages { get; set; } = [];

    public List<ScanningStorage> Storages { get; set; } = [];
}

public class InMemoryScanAdvancedRepository(InMemoryDataStore store) : IScanAdvancedRepository
{
    public Task<List<ScanCompositeWithStatistics>> GetScansByCustomFiltersWithStatistics(
        Expression<Func<ScanCompositeWithStatistics, bool>> filter, CancellationToken cancellationToken)
        => Task.FromResult(store.Scans.Where(filter.Compile()).ToList());

    public Task<List<ScanCompositeWithStatistics>> GetLatestCompletedScanPerRepoWithStatistics(
        string? connectionId, DateTime? windowStart, IReadOnlyCollection<string> repositoryIds, int limit,
        CancellationToken cancellationToken)
    {
        var ranked = store.Scans
            .Where(s => s.ScanningState == ScanningState.Finished
                        && (connectionId == null || s.StorageId == connectionId)
                        && (windowStart == null || s.StartTime >= windowStart)
                        && (repositoryIds.Count == 0
                            || (s.ScanExtProps?.RepositoryId is { } id && repositoryIds.Contains(id))))
            .GroupBy(s => (s.StorageId, s.ScanExtProps?.RepositoryId))
            .Select(g => g.MaxBy(s => s.StartTime)!)
            .OrderByDescending(s => s.Statistics.RiskScore)
            .Take(limit)
            .ToList();
        return Task.FromResult(ranked);
    }
}

public class InMemoryWorkflowRepository(InMemoryDataStore store) : IWorkflowRepository
{
    public Task<List<Workflow>> GetAll(bool includeDeleted, CancellationToken cancellationToken)
        => Task.FromResult(store.Workflows.Where(w => includeDeleted || !w.IsDeleted).ToList());
}

public class InMemoryPackageRepository(InMemoryDataStore store) : IPackageRepository
{
    public Task<List<Package>> GetFilteredPackages(Expression<Func<Package, bool>> filter, CancellationToken cancellationToken)
        => Task.FromResult(store.Packages.Where(filter.Compile()).ToList());
}
