// Stand-in for the shared activity-tracking reference to a scanned repository, which is not here.
namespace Mddso.Common.ActivityTracking.Scans;

public sealed record RepoReference(string RepositoryId);
