namespace Mddso.Core.Common.Dtos;

/// <summary>
/// A repository with the detections (threats, secrets and vulnerabilities) of its latest scan.
/// </summary>
public sealed record DashboardTopRepository
{
    public required string Name { get; init; }

    public required int DetectionCount { get; init; }
}
