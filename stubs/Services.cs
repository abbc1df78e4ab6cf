// Stand-in for the shared service clients, which are not here. The storage service itself is not
// rebuilt: StorageClient reads the storages from the in-memory store.
using Mddso.Common.Caching;
using Mddso.Common.Data.Projections;
using Mddso.Common.Data.Repositories;

namespace Mddso.Common.Services.Classes;

public interface IStorageClient
{
    /// <summary>The scanning storages, or <c>null</c> when the storage service gives none.</summary>
    Task<List<ScanningStorage>?> GetStoragesInfo(CancellationToken cancellationToken);
}

public class StorageClient(InMemoryDataStore store) : IStorageClient
{
    public Task<List<ScanningStorage>?> GetStoragesInfo(CancellationToken cancellationToken)
        => Task.FromResult<List<ScanningStorage>?>(store.Storages.ToList());
}

/// <summary>Empty: only so that the registration in AddDashboardServices resolves.</summary>
public class AccountDto;

/// <summary>Empty: only so that the registration in AddDashboardServices resolves.</summary>
public class AccountDtoCachedProvider : IReadCachedProvider<AccountDto>;
