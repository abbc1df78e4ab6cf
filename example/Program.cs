// Plays the host of the dashboard library: fills the stubs' in-memory store from a JSON file,
// registers the repositories and the cache as the web service does, and prints what it answers
// for GET /api/dashboard, GET /api/trends and the top riskiest repositories.
// Usage: <data.json> [1d|7d|30d|90d|all] [connectionId]
using System.Text.Json;
using System.Text.Json.Serialization;
using Mddso.Common.Data.Repositories;
using Mddso.Core.Common.Caching;
using Mddso.Core.Common.Dashboard;
using Mddso.Core.Common.Extensions;
using Mddso.Core.Common.Models;
using Microsoft.Extensions.DependencyInjection;
using opswat.mdss.caching;

if (args.Length is < 1 or > 3)
{
    Console.Error.WriteLine("usage: <data.json> [1d|7d|30d|90d|all] [connectionId]");
    return 1;
}

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
json.Converters.Add(new JsonStringEnumConverter());

var store = JsonSerializer.Deserialize<InMemoryDataStore>(File.ReadAllText(args[0]), json)!;
var window = JsonSerializer.Deserialize<DashboardWindow>(JsonSerializer.Serialize(args.Length > 1 ? args[1] : "30d"), json);
Guid? connectionId = args.Length > 2 ? Guid.Parse(args[2]) : null;

using var provider = new ServiceCollection()
    .AddSingleton(store)
    .AddSingleton<IScanAdvancedRepository, InMemoryScanAdvancedRepository>()
    .AddSingleton<IWorkflowRepository, InMemoryWorkflowRepository>()
    .AddSingleton<IPackageRepository, InMemoryPackageRepository>()
    .AddDistributedMemoryCache()
    .AddSingleton<ICacheServiceFactory, CacheServiceFactory>()
    .AddDashboardServices()
    .BuildServiceProvider();
using var scope = provider.CreateScope();

var dashboardCache = scope.ServiceProvider.GetRequiredService<IDashboardResponseCache>();
var topRiskyCache = scope.ServiceProvider.GetRequiredService<ITopRiskyRepositoriesCache>();

var payload = connectionId is { } id
    ? await dashboardCache.GetForConnection(id, window, CancellationToken.None)
    : await dashboardCache.GetAll(window, CancellationToken.None);
var trends = scope.ServiceProvider.GetRequiredService<IDashboardResponseBuilder>()
    .BuildTrends(payload.TrendScanPoints, window, TimeZoneInfo.Utc);
var topRiskyRepositories = connectionId is { } connection
    ? await topRiskyCache.GetForConnection(connection.ToString(), null, CancellationToken.None)
    : await topRiskyCache.GetAll(window, null, CancellationToken.None);

Console.WriteLine(JsonSerializer.Serialize(new { payload.Summary, trends, topRiskyRepositories }, json));
return 0;
