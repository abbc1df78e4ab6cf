namespace Mddso.Core.Common.Dtos;

/// <summary>
/// A package ("name version") with the count of its critical vulnerabilities.
/// </summary>
public sealed record DashboardTopPackage
{
    public required string Name { get; init; }

    public required int CriticalCount { get; init; }
}
