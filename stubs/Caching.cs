// Stand-in for the shared caching layer, which is not here. Entries are JSON in the host's
// IDistributedCache; each cache class keys its entries by its own name.
using System.Text.Json;
using Microsoft.Extensions.Caching.Distributed;

namespace Mddso.Common.Caching
{
    public interface ICacheInvalidator
    {
        Task InvalidateForConnection(string connectionId, CancellationToken cancellationToken);

        Task InvalidateAll(CancellationToken cancellationToken);
    }

    public interface IReadCachedProvider<T>;
}

namespace opswat.mdss.caching
{
    public interface ICacheServiceFactory
    {
        IDistributedCache GetDistributedCache();
    }

    public class CacheServiceFactory(IDistributedCache distributedCache) : ICacheServiceFactory
    {
        public IDistributedCache GetDistributedCache() => distributedCache;
    }

    public abstract class CacheBase<T>(ICacheServiceFactory cacheServiceFactory)
    {
        private readonly IDistributedCache cache = cacheServiceFactory.GetDistributedCache();

        protected abstract TimeSpan Ttl { get; }

        protected abstract Task<T> Load(string identifier, CancellationToken cancellationToken);

        /// <summary>The cached value, else <see cref="Load"/>ed and stored for <see cref="Ttl"/>.</summary>
        protected async Task<T> GetOrLoad(string identifier, CancellationToken cancellationToken)
        {
            var cached = await cache.GetAsync(Key(identifier), cancellationToken);
            if (cached is not null)
            {
                return JsonSerializer.Deserialize<T>(cached)!;
            }

            var value = await Load(identifier, cancellationToken);
            await cache.SetAsync(Key(identifier), JsonSerializer.SerializeToUtf8Bytes(value),
                new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = Ttl }, cancellationToken);
            return value;
        }

        protected Task Invalidate(string identifier, CancellationToken cancellationToken)
            => cache.RemoveAsync(Key(identifier), cancellationToken);

        private string Key(string identifier) => $"{GetType().Name}:{identifier}";
    }
}
